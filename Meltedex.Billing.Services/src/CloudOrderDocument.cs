/*
 * Renders a purchase order as A4 PDF bytes through QuestPDF's fluent layout. Render reads the
 * order status once, picks a watermark and then hands off to Header for the business, order and
 * supplier blocks. It hands off to Content for the item table, totals, receipts and signature
 * areas, and to a shared page-numbered footer. Content takes every quantity, amount and total from
 * OrderFinancialProjection and only decides which figures to show and how to format them.
 * CloudOrderDocumentHelpers keeps cell styling, total rows and money formatting the same across
 * the document.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Holds no state, so every Render call builds a separate document from its arguments.
/// </summary>
public static class CloudPurchaseOrderDocument
{
    static CloudPurchaseOrderDocument()
    {
        // The license is a global QuestPDF setting. Assigning it in the static constructor puts it
        // in place before the first Render call creates a document.
        QuestPDF.Settings.License = LicenseType.Community;
    }

    /// <summary>
    /// Throws ArgumentNullException when either argument is null. The two status flags are computed
    /// once so that the watermark and the header banner always agree.
    /// </summary>
    public static byte[] Render(PurchaseOrder order, Company company)
    {
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(company);

        var isCompleted = order.Status == OrderStatus.Converted;
        var isCancelled = order.Status == OrderStatus.Cancelled;

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(24);
                // Any text that sets no size of its own inherits 9 points, with the style passed
                // through CloudPdfFonts.Base.
                page.DefaultTextStyle(x => CloudPdfFonts.Base(x.FontSize(9)));

                // Watermarks for Cancelled / Completed status
                if (isCancelled)
                {
                    // The foreground layer is drawn over the page content. Status holds one value,
                    // so at most one watermark appears, and any other status gets none.
                    page.Foreground().AlignCenter().AlignMiddle().Text("CANCELLED").FontSize(72).Bold().FontColor(Colors.Red.Lighten3);
                }
                else if (isCompleted)
                {
                    page.Foreground().AlignCenter().AlignMiddle().Text("COMPLETED").FontSize(60).Bold().FontColor(Colors.Green.Lighten3);
                }

                // QuestPDF repeats the header and footer on every page, while Content flows onto
                // further pages as needed.
                page.Header().Element(x => Header(x, order, company, isCompleted, isCancelled));
                page.Content().Element(x => Content(x, order, company));
                page.Footer().Element(CloudOrderDocumentHelpers.Footer);
            });
        }).GeneratePdf();
    }

    private static void Header(IContainer container, PurchaseOrder order, Company company, bool isCompleted, bool isCancelled)
    {
        container.Column(col =>
        {
            col.Item().AlignCenter().Text("PURCHASE ORDER").FontSize(14).Bold();

            if (isCancelled)
            {
                col.Item().PaddingTop(2).AlignCenter().Text("*** CANCELLED PURCHASE ORDER ***").FontSize(11).Bold().FontColor(Colors.Red.Medium);
            }
            else if (isCompleted)
            {
                col.Item().PaddingTop(2).AlignCenter().Text("COMPLETED · FULLY RECEIVED").FontSize(11).Bold().FontColor(Colors.Green.Medium);
            }

            col.Item().PaddingTop(6).Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text(company.Name).FontSize(12).Bold();
                    if (!string.IsNullOrWhiteSpace(company.Address)) c.Item().Text(company.Address);
                    // City "Pune" with Pincode "411001" gives "Pune - 411001". A blank pincode
                    // leaves "Pune". If both are blank the result is empty and the line is
                    // skipped.
                    var line = string.Join(" - ", new[] { company.City, company.Pincode }.Where(x => !string.IsNullOrWhiteSpace(x)));
                    if (!string.IsNullOrWhiteSpace(line)) c.Item().Text(line);
                    if (!string.IsNullOrWhiteSpace(company.Gstin)) c.Item().Text("GSTIN: " + company.Gstin).Bold();
                    if (!string.IsNullOrWhiteSpace(company.Phone)) c.Item().Text("Phone: " + company.Phone);
                });
                // The order details get a fixed 210-point column, and the company block takes the
                // remaining width.
                row.ConstantItem(210).Column(c =>
                {
                    c.Item().Text("PO No: " + order.OrderNumber).Bold();
                    c.Item().Text($"Date: {order.OrderDate:dd-MM-yyyy}");
                    if (order.ExpectedDate.HasValue)
                    {
                        c.Item().Text($"Expected Date: {order.ExpectedDate.Value:dd-MM-yyyy}").Bold();
                    }
                    c.Item().Text($"Status: {order.Status}");
                });
            });

            col.Item().PaddingTop(8).LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten1);

            col.Item().PaddingTop(6).Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text("Issued To / Supplier:").FontSize(10).Bold();
                    // Party may be null, and then the name falls back to "Supplier" and every
                    // optional line is skipped. The null-forgiving operators run only after
                    // IsNullOrWhiteSpace has confirmed a non-empty value.
                    c.Item().Text(order.Party?.Name ?? "Supplier").Bold();
                    if (!string.IsNullOrWhiteSpace(order.Party?.Address)) c.Item().Text(order.Party!.Address!);
                    if (!string.IsNullOrWhiteSpace(order.Party?.Phone)) c.Item().Text("Phone: " + order.Party!.Phone!);
                    if (!string.IsNullOrWhiteSpace(order.Party?.Gstin)) c.Item().Text("GSTIN: " + order.Party!.Gstin!);
                });
            });

            col.Item().PaddingTop(8).LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten1);
        });
    }

    private static void Content(IContainer container, PurchaseOrder order, Company company)
    {
        // Any scheme other than Regular suppresses the estimated tax row in the totals.
        var isCompositionOrUnregistered = company.GstScheme != GstScheme.Regular;
        // The projection supplies the table lines and all totals, so this method does no money
        // arithmetic of its own.
        var projection = OrderFinancialProjection.ProjectPurchaseOrder(order, company);

        container.PaddingTop(10).Column(col =>
        {
            col.Item().Table(table =>
            {
                // The nine fixed columns take 375 points, and the Item column takes what remains
                // of the page width. This column order must match the order of the HeaderCell and
                // Cell calls below, because cells fill left to right.
                table.ColumnsDefinition(cols =>
                {
                    cols.ConstantColumn(20);    // #
                    cols.RelativeColumn(4);      // Item
                    cols.ConstantColumn(40);    // HSN
                    cols.ConstantColumn(40);    // Ordered
                    cols.ConstantColumn(40);    // Recv'd
                    cols.ConstantColumn(40);    // Pending
                    cols.ConstantColumn(30);    // Unit
                    cols.ConstantColumn(55);    // Rate
                    cols.ConstantColumn(55);    // Taxable
                    cols.ConstantColumn(55);    // Total
                });

                table.Header(h =>
                {
                    CloudOrderDocumentHelpers.HeaderCell(h, "#");
                    CloudOrderDocumentHelpers.HeaderCell(h, "Item Description");
                    CloudOrderDocumentHelpers.HeaderCell(h, "HSN");
                    CloudOrderDocumentHelpers.HeaderCell(h, "Ordered", true);
                    CloudOrderDocumentHelpers.HeaderCell(h, "Recv'd", true);
                    CloudOrderDocumentHelpers.HeaderCell(h, "Pending", true);
                    CloudOrderDocumentHelpers.HeaderCell(h, "Unit");
                    CloudOrderDocumentHelpers.HeaderCell(h, "Rate (₹)", true);
                    CloudOrderDocumentHelpers.HeaderCell(h, "Taxable (₹)", true);
                    CloudOrderDocumentHelpers.HeaderCell(h, "Total (₹)", true);
                });

                var index = 1;
                foreach (var line in projection.Lines)
                {
                    // Display figures are used only when both a display unit and a display
                    // quantity exist. Received, pending and rate then each fall back to their base
                    // value when their own display value is null. The "0.##" format trims zeros,
                    // so 3 prints as "3" and 12.50 as "12.5". It uses the current culture's
                    // separator.
                    var useDisplay = !string.IsNullOrEmpty(line.DisplayUnit) && line.DisplayQuantity.HasValue;
                    var ordered = (useDisplay ? line.DisplayQuantity!.Value : line.Quantity).ToString("0.##");
                    var received = (useDisplay && line.DisplayReceivedQuantity.HasValue ? line.DisplayReceivedQuantity.Value : line.ReceivedQuantity).ToString("0.##");
                    var pending = (useDisplay && line.DisplayPendingQuantity.HasValue ? line.DisplayPendingQuantity.Value : line.PendingQuantity).ToString("0.##");
                    // A null base unit leaves the Unit cell empty.
                    var unit = useDisplay ? line.DisplayUnit! : (line.BaseUnit ?? "");
                    var rate = useDisplay && line.DisplayRate.HasValue ? line.DisplayRate.Value : line.Rate;

                    CloudOrderDocumentHelpers.Cell(table, index++.ToString());
                    CloudOrderDocumentHelpers.Cell(table, line.ItemName);
                    // A missing HSN code is printed as "-".
                    CloudOrderDocumentHelpers.Cell(table, line.HsnCode ?? "-");
                    CloudOrderDocumentHelpers.Cell(table, ordered, true);
                    CloudOrderDocumentHelpers.Cell(table, received, true);
                    CloudOrderDocumentHelpers.Cell(table, pending, true);
                    CloudOrderDocumentHelpers.Cell(table, unit);
                    CloudOrderDocumentHelpers.Cell(table, CloudOrderDocumentHelpers.Money(rate), true);
                    CloudOrderDocumentHelpers.Cell(table, CloudOrderDocumentHelpers.Money(line.Taxable), true);
                    // The last two flags right-align the line total and make it bold.
                    CloudOrderDocumentHelpers.Cell(table, CloudOrderDocumentHelpers.Money(line.LineTotal), true, true);
                }
            });

            col.Item().PaddingTop(10).Row(row =>
            {
                // The row is split 3 to 2, giving narration and terms the wider share and totals
                // the narrower one.
                row.RelativeItem(3).Column(c =>
                {
                    if (!string.IsNullOrWhiteSpace(order.Narration))
                    {
                        c.Item().Text("Notes / Narration:").Bold().FontSize(8);
                        c.Item().Text(order.Narration).FontSize(8);
                    }
                    c.Item().PaddingTop(6).Text("Terms: This is a Purchase Order issued to the supplier and not a Tax Invoice or proof of payment. Tax and totals are estimates based on current GST settings; final bill figures are determined upon receipt and billing.").FontSize(7).FontColor(Colors.Grey.Darken1);
                });

                row.RelativeItem(2).Column(c =>
                {
                    CloudOrderDocumentHelpers.Total(c, "Taxable Amount:", projection.TotalTaxable);
                    // Estimated tax shows only for the Regular scheme with a positive tax. The
                    // grand total row is always printed.
                    if (!isCompositionOrUnregistered && projection.TotalTax > 0)
                    {
                        CloudOrderDocumentHelpers.Total(c, "Est. Tax:", projection.TotalTax);
                    }
                    c.Item().PaddingTop(4).LineHorizontal(1);
                    c.Item().PaddingTop(4).Row(r =>
                    {
                        r.RelativeItem().Text("Est. Grand Total:").Bold().FontSize(11);
                        r.ConstantItem(80).AlignRight().Text("₹ " + CloudOrderDocumentHelpers.Money(projection.GrandTotal)).Bold().FontSize(11);
                    });
                });
            });

            // Receipts History
            if (order.Receipts.Count > 0)
            {
                col.Item().PaddingTop(10).Column(rc =>
                {
                    rc.Item().Text("Receipts History:").FontSize(8).Bold();
                    // Receipts are listed oldest first by ReceivedOn. Quantities here always come
                    // from the receipt in base units, even when the table above shows display
                    // units.
                    foreach (var r in order.Receipts.OrderBy(x => x.ReceivedOn))
                    {
                        // A receipt without a linked purchase invoice is labelled "Bill", which
                        // prints as "Bill #Bill".
                        var invoiceRef = r.PurchaseInvoice?.InvoiceNumber ?? "Bill";
                        rc.Item().Text($"• Bill #{invoiceRef} on {r.ReceivedOn:dd-MM-yyyy}: {r.Quantity:0.##} base units received").FontSize(7.5f);
                    }
                });
            }

            // The signature area comes after all other content, left for the preparer and right
            // for the authorized signatory. The 25-point padding leaves room to sign.
            col.Item().PaddingTop(25).Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text("Prepared By").FontSize(8).FontColor(Colors.Grey.Darken1);
                    c.Item().PaddingTop(25).Text("Signature").FontSize(8);
                });
                row.RelativeItem().Column(c =>
                {
                    c.Item().AlignRight().Text("Authorized Signatory").FontSize(8).FontColor(Colors.Grey.Darken1);
                    c.Item().PaddingTop(25).AlignRight().Text("For Store / Business").FontSize(8);
                });
            });
        });
    }
}

internal static class CloudOrderDocumentHelpers
{
    public static void HeaderCell(QuestPDF.Fluent.TableCellDescriptor header, string text, bool right = false)
    {
        // Header cells share a light grey background. Numeric columns pass right = true so their
        // headings line up with the right-aligned values.
        var cell = header.Cell().Background(Colors.Grey.Lighten3).Padding(3);
        (right ? cell.AlignRight() : cell).Text(text).Bold().FontSize(8);
    }

    public static void Cell(TableDescriptor table, string text, bool right = false, bool bold = false)
    {
        // The bottom border on every body cell draws the row separators, since the table defines
        // no other borders.
        var cell = table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(3);
        var textBlock = (right ? cell.AlignRight() : cell).Text(text).FontSize(8);
        // Bold is applied to the text descriptor after it is created, so bold and non-bold cells
        // share the same size and alignment.
        if (bold) textBlock.Bold();
    }

    public static void Total(ColumnDescriptor column, string label, decimal amount)
    {
        column.Item().Row(r =>
        {
            r.RelativeItem().Text(label).FontSize(9);
            // The fixed 80-point amount column matches the grand total column in Content, so all
            // totals line up on the right.
            r.ConstantItem(80).AlignRight().Text("₹ " + Money(amount)).FontSize(9);
        });
    }

    /// <summary>
    /// Formats with the invariant culture, two decimals and thousands grouping. For example,
    /// 1234567.5 becomes "1,234,567.50" and -12 becomes "-12.00", whatever the machine's culture.
    /// </summary>
    public static string Money(decimal value) => value.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

    public static void Footer(IContainer container)
    {
        // CurrentPageNumber and TotalPages are filled in by QuestPDF at layout time, producing
        // text like "Page 2 of 3".
        container.AlignCenter().Text(x =>
        {
            x.Span("Generated by Meltedex Billing App · Page ");
            x.CurrentPageNumber();
            x.Span(" of ");
            x.TotalPages();
        });
    }
}
