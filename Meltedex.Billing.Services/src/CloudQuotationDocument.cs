/*
 * Renders a sales order as a one-off PDF quotation and returns the file bytes. Render works out
 * three status flags once and passes them to Header, which picks the banner, and to the page
 * foreground, which picks the watermark. Content computes every line's taxable amount, tax and
 * total up front, then draws the items table and the totals from that list. The small helpers keep
 * cell, total and money formatting the same in every place. Footer adds page numbering to each
 * page.
 */
using System.Globalization;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Meltedex.Billing.Services;

public static class CloudQuotationDocument
{
    static CloudQuotationDocument()
    {
        // A static constructor runs once, on first use of the type, so the QuestPDF license is set
        // before any Render call builds a document.
        QuestPDF.Settings.License = LicenseType.Community;
    }

    public static byte[] Render(SalesOrder order, Company company)
    {
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(company);

        // A quote counts as expired only while it is a pending quotation with a validity date
        // earlier than today's local date. A ValidUntil equal to today is still valid.
        bool isExpired = order.IsQuotation && order.Status == OrderStatus.Pending && order.ValidUntil.HasValue && order.ValidUntil.Value < DateTime.Today;
        bool isConverted = order.Status == OrderStatus.Converted;
        bool isCancelled = order.Status == OrderStatus.Cancelled;

        // A single page definition is enough here. QuestPDF flows the content across as many pages
        // as it needs and repeats the header, footer and watermark on each page.
        return Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        page.Size(PageSizes.A4);
                        page.Margin(24);
                        page.DefaultTextStyle(x => CloudPdfFonts.Base(x.FontSize(9)));

                        // The three flags can't overlap, because expiry needs Draft status while
                        // the other two need Confirmed or Cancelled. At most one watermark is
                        // drawn.
                        if (isCancelled)
                        {
                            page.Foreground().AlignCenter().AlignMiddle().Text("CANCELLED")
                                .FontSize(72).Bold().FontColor(Colors.Red.Lighten3);
                        }
                        else if (isConverted)
                        {
                            page.Foreground().AlignCenter().AlignMiddle().Text("CONVERTED")
                                .FontSize(60).Bold().FontColor(Colors.Green.Lighten3);
                        }
                        else if (isExpired)
                        {
                            page.Foreground().AlignCenter().AlignMiddle().Text("EXPIRED")
                                .FontSize(72).Bold().FontColor(Colors.Grey.Lighten2);
                        }

                        page.Header().Element(x => Header(x, order, company, isExpired, isConverted, isCancelled));
                        page.Content().Element(x => Content(x, order, company));
                        page.Footer().Element(Footer);
                    });
                })
                .GeneratePdf();
    }

    /// <summary>
    /// Draws the title, an optional status banner, then seller details beside the quote facts, then
    /// the customer block, with thin rules between them.
    /// </summary>
    private static void Header(IContainer container, SalesOrder order, Company company, bool isExpired, bool isConverted, bool isCancelled)
    {
        container.Column(col =>
        {
            col.Item().AlignCenter().Text("QUOTATION / ESTIMATE").Bold().FontSize(14);
            
            if (isCancelled)
            {
                col.Item().PaddingTop(2).AlignCenter()
                    .Text("*** CANCELLED QUOTATION ***")
                    .Bold().FontSize(11).FontColor(Colors.Red.Medium);
            }
            else if (isConverted)
            {
                col.Item().PaddingTop(2).AlignCenter()
                    .Text("BILLED · INVOICE ISSUED")
                    .Bold().FontSize(11).FontColor(Colors.Green.Medium);
            }
            else if (isExpired)
            {
                col.Item().PaddingTop(2).AlignCenter()
                    .Text("*** EXPIRED QUOTATION — PRICES SUBJECT TO REVISION ***")
                    .Bold().FontSize(11).FontColor(Colors.Orange.Medium);
            }

            col.Item().PaddingTop(6).Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text(company.Name).Bold().FontSize(12);
                    if (!string.IsNullOrWhiteSpace(company.Address)) c.Item().Text(company.Address);
                    // Joins only the non-blank parts, so City "Pune" with Pincode "411001" gives
                    // "Pune - 411001". A single part gives no dash, and two blanks skip the line.
                    var place = string.Join(" - ", new[] { company.City, company.Pincode }.Where(x => !string.IsNullOrWhiteSpace(x)));
                    if (!string.IsNullOrWhiteSpace(place)) c.Item().Text(place);
                    if (!string.IsNullOrWhiteSpace(company.Gstin)) c.Item().Text("GSTIN: " + company.Gstin).Bold();
                    if (!string.IsNullOrWhiteSpace(company.Phone)) c.Item().Text("Phone: " + company.Phone);
                });

                row.ConstantItem(210).Column(c =>
                {
                    c.Item().Text("Quote No: " + order.OrderNumber).Bold();
                    c.Item().Text($"Date: {order.OrderDate:dd-MM-yyyy}");
                    if (order.ValidUntil.HasValue)
                    {
                        // The date is shown red when the isExpired flag is set, so it matches the
                        // orange banner above.
                        c.Item().Text($"Valid Until: {order.ValidUntil.Value:dd-MM-yyyy}")
                            .Bold().FontColor(isExpired ? Colors.Red.Medium : Colors.Black);
                    }
                    c.Item().Text($"Status: {order.Status}");
                });
            });

            col.Item().PaddingTop(8).LineHorizontal(.5f).LineColor(Colors.Grey.Lighten1);

            col.Item().PaddingTop(6).Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text("Quoted To / Customer:").Bold().FontSize(10);
                    // A null Party prints as a cash customer. The blank checks below use ?. first,
                    // so Party is known to be non-null by the time Party.Address or the others are
                    // read.
                    c.Item().Text(order.Party?.Name ?? "Cash Customer").Bold();
                    if (!string.IsNullOrWhiteSpace(order.Party?.Address)) c.Item().Text(order.Party.Address);
                    if (!string.IsNullOrWhiteSpace(order.Party?.Phone)) c.Item().Text("Phone: " + order.Party.Phone);
                    if (!string.IsNullOrWhiteSpace(order.Party?.Gstin)) c.Item().Text("GSTIN: " + order.Party.Gstin);
                });
            });

            col.Item().PaddingTop(8).LineHorizontal(.5f).LineColor(Colors.Grey.Lighten1);
        });
    }

    private static void Content(IContainer container, SalesOrder order, Company company)
    {
        // Any scheme other than Regular forces the rate to zero for every line. As a result
        // taxable equals the net amount, and the Total Tax row is hidden.
        bool isCompositionOrUnregistered = company.GstScheme != GstScheme.Regular;

        var computedLines = order.Items.Select((line, index) =>
        {
            var slab = line.Item?.TaxSlab;
            // The line rate is the IGST rate plus cess. It is zero when the item or its slab is
            // missing.
            decimal gstRate = slab == null || isCompositionOrUnregistered ? 0m : slab.IgstRate + slab.CessRate;

            decimal gross = line.Quantity * line.Rate;
            // Despite its name, discountAmt holds the net amount after discount. For example, 2 ×
            // 500 gives 1000, and a 10% discount takes off 100, leaving 900. A flat DiscountAmount
            // is subtracted only when no percent is set, so 1000 with 50 flat gives 950.
            decimal discountAmt = Rounding.Money(gross - Rounding.Money(gross * line.DiscountPercent / 100m) - (line.DiscountAmount > 0 && line.DiscountPercent == 0 ? line.DiscountAmount : 0));

            bool isInclusive = line.Item?.SalePriceTaxMode == SalePriceTaxMode.Inclusive;
            // For inclusive prices the tax is backed out of the net. At 18%, 1180 × 100 / 118
            // gives 1000 taxable, then 180 tax and a 1180 total. Exclusive prices use the net as
            // taxable and add the tax on top.
            decimal taxable = isInclusive && gstRate > 0 ? Rounding.Money((discountAmt * 100m) / (100m + gstRate)) : discountAmt;
            decimal tax = Rounding.Money((taxable * gstRate) / 100m);
            decimal lineTotal = Rounding.Money(taxable + tax);

            // The display values only change what is printed. Tax and totals above always come
            // from Quantity and Rate. The display rate is used only when both DisplayQuantity and
            // DisplayRate are positive.
            var displayUnit = line.DisplayUnit ?? line.Item?.PrimaryUnit?.Symbol ?? "";
            decimal displayQty = line.DisplayQuantity > 0 ? line.DisplayQuantity : line.Quantity;
            decimal displayRate = line.DisplayQuantity > 0 && line.DisplayRate > 0 ? line.DisplayRate : line.Rate;

            return (
                Index: index + 1,
                Name: line.Item?.ItemName ?? "Item",
                Hsn: line.Item?.HsnCode ?? "-",
                Quantity: displayQty,
                Unit: displayUnit,
                Rate: displayRate,
                Discount: line.DiscountAmount,
                Taxable: taxable,
                Tax: tax,
                LineTotal: lineTotal
            );
        }).ToList();

        // The grand total comes from the summed taxable and tax amounts, not from adding up the
        // LineTotal column.
        decimal totalTaxable = Rounding.Money(computedLines.Sum(x => x.Taxable));
        decimal totalTax = Rounding.Money(computedLines.Sum(x => x.Tax));
        decimal grandTotal = Rounding.Money(totalTaxable + totalTax);

        container.PaddingTop(10).Column(col =>
        {
            col.Item().Table(table =>
            {
                // The nine columns must match the nine HeaderCell calls and the nine Cell calls
                // per line. A different count shifts cells into the wrong columns. The fixed
                // widths add up to 389 points, so on A4 minus 48 points of margin the description
                // column gets about 158.
                table.ColumnsDefinition(cols =>
                {
                    cols.ConstantColumn(24);
                    cols.RelativeColumn(4);
                    cols.ConstantColumn(45);
                    cols.ConstantColumn(45);
                    cols.ConstantColumn(35);
                    cols.ConstantColumn(60);
                    cols.ConstantColumn(50);
                    cols.ConstantColumn(65);
                    cols.ConstantColumn(65);
                });

                // QuestPDF repeats a table header on each page the table spans.
                table.Header(h =>
                {
                    HeaderCell(h, "#");
                    HeaderCell(h, "Item Description");
                    HeaderCell(h, "HSN");
                    HeaderCell(h, "Qty", true);
                    HeaderCell(h, "Unit");
                    HeaderCell(h, "Rate (₹)", true);
                    HeaderCell(h, "Disc (₹)", true);
                    HeaderCell(h, "Taxable (₹)", true);
                    HeaderCell(h, "Total (₹)", true);
                });

                foreach (var line in computedLines)
                {
                    Cell(table, line.Index.ToString());
                    Cell(table, line.Name);
                    Cell(table, line.Hsn);
                    // The format "0.##" shows up to two decimals, so 2.5 prints as "2.5" and 3
                    // prints as "3".
                    Cell(table, line.Quantity.ToString("0.##"), true);
                    Cell(table, line.Unit);
                    Cell(table, Money(line.Rate), true);
                    // This column shows the line's flat DiscountAmount field, or a dash when that
                    // field is zero or negative.
                    Cell(table, line.Discount > 0 ? Money(line.Discount) : "-", true);
                    Cell(table, Money(line.Taxable), true);
                    Cell(table, Money(line.LineTotal), true, true);
                }
            });

            col.Item().PaddingTop(10).Row(row =>
            {
                row.RelativeItem(3).Column(c =>
                {
                    if (!string.IsNullOrWhiteSpace(order.Narration))
                    {
                        c.Item().Text("Notes / Narration:").Bold().FontSize(8);
                        c.Item().Text(order.Narration).FontSize(8);
                    }
                    c.Item().PaddingTop(6).Text("Terms: This is a commercial quotation and not a Tax Invoice. Goods will be supplied against confirmation. Prices valid until validity date.")
                        .FontSize(7).FontColor(Colors.Grey.Darken1);
                });

                row.RelativeItem(2).Column(c =>
                {
                    Total(c, "Taxable Amount:", totalTaxable);
                    // The tax row appears only for the Regular scheme with some tax due. Taxable
                    // Amount and Grand Total are always shown.
                    if (!isCompositionOrUnregistered && totalTax > 0)
                    {
                        Total(c, "Total Tax:", totalTax);
                    }
                    c.Item().PaddingTop(4).LineHorizontal(1);
                    c.Item().PaddingTop(4).Row(r =>
                    {
                        r.RelativeItem().Text("Grand Total:").Bold().FontSize(11);
                        r.ConstantItem(80).AlignRight().Text("₹ " + Money(grandTotal)).Bold().FontSize(11);
                    });
                });
            });

            col.Item().PaddingTop(30).Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text("Customer Acceptance").FontSize(8).FontColor(Colors.Grey.Darken1);
                    c.Item().PaddingTop(25).Text("Signature / Seal").FontSize(8);
                });
                row.RelativeItem().Column(c =>
                {
                    c.Item().AlignRight().Text("Authorized Signatory").FontSize(8).FontColor(Colors.Grey.Darken1);
                    c.Item().PaddingTop(25).AlignRight().Text("For Store / Business").FontSize(8);
                });
            });
        });
    }

    /// <summary>
    /// AlignRight returns a new container, so the text goes into either the aligned container or
    /// the plain padded one. The grey background applies in both cases.
    /// </summary>
    private static void HeaderCell(TableCellDescriptor header, string text, bool right = false)
    {
        IContainer cell = header.Cell().Background(Colors.Grey.Lighten3).Padding(3);
        (right ? cell.AlignRight() : cell).Text(text).Bold().FontSize(8);
    }

    /// <summary>
    /// Body cells differ from header cells by a bottom border in place of a background. Bold is
    /// applied after the text is created, and is used only for the line total.
    /// </summary>
    private static void Cell(TableDescriptor table, string text, bool right = false, bool bold = false)
    {
        IContainer cell = table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(3);
        var t = (right ? cell.AlignRight() : cell).Text(text).FontSize(8);
        if (bold) t.Bold();
    }

    /// <summary>
    /// The label takes the remaining width and the amount sits in a fixed 80-point right-aligned
    /// slot, so figures line up under the Grand Total.
    /// </summary>
    private static void Total(ColumnDescriptor column, string label, decimal amount)
    {
        column.Item().Row(r =>
        {
            r.RelativeItem().Text(label).FontSize(9);
            r.ConstantItem(80).AlignRight().Text("₹ " + Money(amount)).FontSize(9);
        });
    }

    /// <summary>
    /// The invariant culture keeps the output the same on any machine, so 1234.5 always prints as
    /// "1,234.50".
    /// </summary>
    private static string Money(decimal value) => value.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// The page number and total pages are filled in by QuestPDF during layout, once the final page
    /// count is known.
    /// </summary>
    private static void Footer(IContainer container)
    {
        container.AlignCenter().Text(x =>
        {
            x.Span("Generated by Meltedex Billing App · Page ");
            x.CurrentPageNumber();
            x.Span(" of ");
            x.TotalPages();
        });
    }
}
