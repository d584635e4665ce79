/*
 * Renders documents through the QuestPDF fluent API and reads the written PDF back with PdfPig to
 * check the text on each page. The first test renders a saved sales invoice through
 * CloudInvoiceDocument. The second builds a 90-row bill with Bill to check page breaks, the
 * repeated table header, the page counter, row order and the PNG preview. The third checks that a
 * continuous 80 mm receipt stays one page taller than A4. The xUnit collection keeps these tests
 * from running in parallel with the other tests in "LicenseRuntime".
 */
using Meltedex.Billing.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using UglyToad.PdfPig;

namespace Meltedex.Billing.Tests;

/// The layout jobs the bill, order and receipt documents rely on, through the QuestPDF replacement
/// in stubs/, read back from the PDF it writes.
[Collection("LicenseRuntime")]
public class QuestPdfReplacementTests
{
    /// An A4 bill shaped as CloudInvoiceDocument lays it out: header, an item table with a header
    /// row, and a page counter in the footer.
    static Document Bill(IEnumerable<(string Item, decimal Amount)> lines) => Document.Create(container =>
        container.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(24);
            page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Lato", "Meltedex Hind"));
            page.Header().Column(col =>
            {
                col.Item().AlignCenter().Text("TAX INVOICE").FontSize(14).Bold();
                col.Item().PaddingTop(6).Row(row =>
                {
                    row.RelativeItem().Text("Meltedex Stores").FontSize(12).Bold();
                    // The fixed 200-point item holds the invoice number, and the relative item
                    // takes the rest of the row width.
                    row.ConstantItem(200).Text("Invoice No: INV/26/7").Bold();
                });
            });
            page.Content().PaddingVertical(8).Column(col =>
            {
                col.Item().Table(table =>
                {
                    table.ColumnsDefinition(cols =>
                    {
                        // The serial (22 pt) and amount (62 pt) columns are fixed, so the item
                        // column gets whatever width the A4 page leaves after the margins and
                        // these two columns.
                        cols.ConstantColumn(22);
                        cols.RelativeColumn(3);
                        cols.ConstantColumn(62);
                    });
                    // Table header cells repeat at the top of every page the table spans, and the
                    // long-table test asserts "# Item Amount" on each page.
                    table.Header(header =>
                    {
                        foreach (var title in new[] { "#", "Item", "Amount" })
                            header.Cell().Background(Colors.Grey.Lighten3).Padding(3).Text(title).FontSize(8).Bold();
                    });
                    // The serial counts from 1 across all rows and is incremented after each use,
                    // so it never restarts on a new page.
                    var serial = 1;
                    foreach (var (item, amount) in lines)
                    {
                        table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(3).Text((serial++).ToString());
                        table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(3).Text(item);
                        table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(3)
                            .Element(x => x.AlignRight()).Text(amount.ToString("N2")).FontSize(8);
                    }
                });
            });
            // The footer prints "Page n of N", which the long-table test matches page by page.
            page.Footer().AlignCenter().Text(x =>
            {
                x.Span("Page ");
                x.CurrentPageNumber();
                x.Span(" of ");
                x.TotalPages();
            });
        }));

    /// <summary>
    /// Returns one string per page, with the page's words joined by single spaces, so assertions
    /// match phrases no matter how the words were positioned.
    /// </summary>
    static List<string> PageTexts(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        return document.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToList();
    }

    [Fact]
    public void A_saved_bill_renders_through_CloudInvoiceDocument_with_its_party_both_lines_and_the_total_on_the_page()
    {
        using var books = new TestBooks();
        var saved = books.Get<InvoiceService>().CreateSalesInvoice(Bills.TwoLines(books));
        Assert.True(saved.Success, saved.Error);
        var invoice = books.Get<InvoiceService>().GetSalesInvoice(saved.Value!.Id)!;

        // Assert.Single requires the two-line bill to fit on one page.
        var text = Assert.Single(PageTexts(CloudInvoiceDocument.Render(invoice, books.Get<CompanyService>().GetCurrentCompany()!)));

        Assert.Contains("TAX INVOICE", text);
        Assert.Contains("Test Traders", text);
        Assert.Contains($"Invoice No: {invoice.InvoiceNumber}", text);
        Assert.Contains("Asha Traders", text);
        Assert.Contains("Steel bolts 10mm", text);
        Assert.Contains("Copper wire", text);
        // Formats the total with invariant N2 so it is independent of test culture, e.g. 1234.5
        // becomes "1,234.50".
        Assert.Contains($"{invoice.GrandTotal.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)}", text);
    }

    [Fact]
    public void A_long_table_breaks_onto_further_pages_with_its_header_on_each_and_no_row_lost()
    {
        // Builds rows "Line item 001" to "Line item 090" with amounts 10 to 900, which is too many
        // rows for one A4 page.
        var lines = Enumerable.Range(1, 90).Select(i => ($"Line item {i:000}", i * 10m)).ToList();
        var document = Bill(lines);

        var pages = PageTexts(document.GeneratePdf());
        Assert.True(pages.Count >= 2);
        Assert.All(pages, p => Assert.Contains("# Item Amount", p));
        Assert.All(pages.Select((p, i) => (p, i)), x => Assert.Contains($"Page {x.i + 1} of {pages.Count}", x.p));
        // Collects every row label in page order; comparing the list to the input proves no row
        // was lost, duplicated or reordered across page breaks.
        var rows = pages.SelectMany(p => System.Text.RegularExpressions.Regex.Matches(p, @"Line item \d{3}").Select(m => m.Value)).ToList();
        Assert.Equal(lines.Select(l => l.Item1), rows);
        // The preview draws the same pages as PNG images.
        var images = document.GenerateImages(new ImageGenerationSettings { ImageFormat = ImageFormat.Png, RasterDpi = 144 }).ToList();
        Assert.Equal(pages.Count, images.Count);
        // Checks that each image starts with the PNG signature bytes 0x89 'P' 'N' 'G'.
        Assert.All(images, png => Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png.Take(4)));
    }

    [Fact]
    public void A_continuous_receipt_page_grows_past_an_A4_page_with_its_content()
    {
        var receipt = Document.Create(doc => doc.Page(page =>
        {
            // Fixes the width at 80 mm and lets the height grow with the content, so the whole
            // receipt stays on a single page.
            page.ContinuousSize(80, Unit.Millimetre);
            page.Margin(4, Unit.Millimetre);
            page.DefaultTextStyle(t => t.FontSize(8));
            page.Content().Column(col =>
            {
                col.Item().Background(Colors.Black).Padding(4).AlignCenter().Text("Meltedex Stores").Bold().FontColor(Colors.White);
                col.Item().PaddingVertical(3).LineHorizontal(0.5f);
                // 120 rows are enough to push the content past the height of an A4 page.
                for (var i = 1; i <= 120; i++)
                    col.Item().Row(r =>
                    {
                        r.RelativeItem().Text($"Item {i}");
                        r.RelativeItem().AlignRight().Text("₹ 10.00");
                    });
                col.Item().AlignCenter().Text("Thank You! Visit Again");
            });
        }));

        using var document = PdfDocument.Open(receipt.GeneratePdf());
        var page = Assert.Single(document.GetPages());
        // 80 mm in points is 80 × 72 / 25.4 ≈ 226.77, and the width must match within 0.5.
        Assert.Equal(80 * 72 / 25.4, page.Width, 0.5);
        Assert.True(page.Height > PageSizes.A4.Height);
        Assert.Contains("Thank You! Visit Again", string.Join(" ", page.GetWords().Select(w => w.Text)));
    }
}
