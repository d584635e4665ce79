/*
 * Turns one sales order into PDF bytes in a single pass. Render works out from the order whether
 * it is cancelled or converted, then uses those two flags both for the page watermark and for the
 * status line in the header. Content asks OrderFinancialProjection for every figure it prints, so
 * the item table and the totals always come from the same projection. CloudOrderDocumentHelpers
 * supplies the cells, money formatting, total rows and footer. Each call builds a new document and
 * keeps no state between calls.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public static class CloudSalesOrderDocument
{
    /// <summary>
    /// Runs once, before the first call to Render, so the QuestPDF license is set before any
    /// document is generated.
    /// </summary>
    static CloudSalesOrderDocument()
    {
        QuestPDF.Settings.License = LicenseType.Community;
    }

    public static byte[] Render(SalesOrder order, Company company, string? convertedInvoiceNumber = null)
    {
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(company);

        // Either signal alone marks the order as converted. An order whose status is not Converted
        // but which has a ConvertedInvoiceId still gets the converted watermark and header note.
        bool isConverted = order.ConvertedInvoiceId.HasValue || order.Status == OrderStatus.Converted;
        bool isCancelled = order.Status == OrderStatus.Cancelled;

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(24);
                page.DefaultTextStyle(x => CloudPdfFonts.Base(x.FontSize(9)));

                // Cancelled is checked first, so an order that is both cancelled and converted
                // shows only CANCELLED, and Header follows the same order. The foreground layer is
                // drawn on top of the page content.
                if (isCancelled)
                {
                    page.Foreground().AlignCenter().AlignMiddle().Text("CANCELLED")
                        .Bold().FontSize(72).FontColor(Colors.Red.Lighten3);
                }
                else if (isConverted)
                {
                    page.Foreground().AlignCenter().AlignMiddle().Text("CONVERTED TO INVOICE")
                        .Bold().FontSize(48).FontColor(Colors.Green.Lighten3);
                }

                // The header repeats on every page. The same flags reach Header, so the header
                // note always agrees with the watermark.
                page.Header().Element(x => Header(x, order, company, isConverted, isCancelled, convertedInvoiceNumber));
                page.Content().Element(x => Content(x, order, company));
                page.Footer().Element(CloudOrderDocumentHelpers.Footer);
            });
        }).GeneratePdf();
    }

    private static void Header(IContainer container, SalesOrder order, Company company, bool isConverted, bool isCancelled, string? convertedInvoiceNumber)
    {
        container.Column(col =>
        {
            col.Item().AlignCenter().Text("SALES ORDER").Bold().FontSize(14);
            if (isCancelled)
            {
                col.Item().PaddingTop(2).AlignCenter().Text("*** CANCELLED SALES ORDER ***").Bold().FontSize(11).FontColor(Colors.Red.Medium);
            }
            else if (isConverted)
            {
                // The invoice number is added only when it is not blank. Null, empty or whitespace
                // falls back to the plain text.
                string convertedText = !string.IsNullOrWhiteSpace(convertedInvoiceNumber)
                    ? $"CONVERTED TO INVOICE · #{convertedInvoiceNumber}"
                    : "CONVERTED TO INVOICE";
                col.Item().PaddingTop(2).AlignCenter().Text(convertedText).Bold().FontSize(11).FontColor(Colors.Green.Medium);
            }

            col.Item().PaddingTop(6).Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text(company.Name).Bold().FontSize(12);
                    if (!string.IsNullOrWhiteSpace(company.Address)) c.Item().Text(company.Address);
                    // Only the non-blank parts are joined. City "Kochi" with a blank Pincode gives
                    // "Kochi", both filled give "Kochi - 682001", and both blank give an empty
                    // string, so the next line skips it.
                    var city = string.Join(" - ", new[] { company.City, company.Pincode }.Where(x => !string.IsNullOrWhiteSpace(x)));
                    if (!string.IsNullOrWhiteSpace(city)) c.Item().Text(city);
                    if (!string.IsNullOrWhiteSpace(company.Gstin)) c.Item().Text($"GSTIN: {company.Gstin}").Bold();
                    if (!string.IsNullOrWhiteSpace(company.Phone)) c.Item().Text($"Phone: {company.Phone}");
                });

                // The order block has a fixed width of 210 points, and the company column takes
                // whatever width is left.
                row.ConstantItem(210).Column(c =>
                {
                    c.Item().Text($"Order No: {order.OrderNumber}").Bold();
                    c.Item().Text($"Date: {order.OrderDate:dd-MM-yyyy}");
                    // The status enum is printed by its member name.
                    c.Item().Text($"Status: {order.Status}");
                    if (!string.IsNullOrWhiteSpace(order.QuotedAs))
                        c.Item().Text($"Quoted As: {order.QuotedAs}");
                });
            });
            col.Item().PaddingTop(8).LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten1);

            col.Item().PaddingTop(6).Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text("Customer / Bill To:").Bold().FontSize(10);
                    // A null Party prints "Cash Customer". The ?. checks below then fail, so the
                    // plain order.Party access inside each one only runs once Party is known to be
                    // non-null.
                    c.Item().Text(order.Party?.Name ?? "Cash Customer").Bold();
                    if (!string.IsNullOrWhiteSpace(order.Party?.Address)) c.Item().Text(order.Party.Address);
                    if (!string.IsNullOrWhiteSpace(order.Party?.Phone)) c.Item().Text($"Phone: {order.Party.Phone}");
                    if (!string.IsNullOrWhiteSpace(order.Party?.Gstin)) c.Item().Text($"GSTIN: {order.Party.Gstin}");
                });
            });
            col.Item().PaddingTop(8).LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten1);
        });
    }

    private static void Content(IContainer container, SalesOrder order, Company company)
    {
        // Every scheme other than Regular counts here, and for those the estimated-tax line is
        // hidden further down.
        bool isCompositionOrUnregistered = company.GstScheme != GstScheme.Regular;
        // All line and total figures are read from this projection, never straight from the order
        // lines.
        SalesOrderProjection projection = OrderFinancialProjection.ProjectSalesOrder(order, company);

        container.PaddingTop(10).Column(col =>
        {
            // Items Table
            col.Item().Table(table =>
            {
                // The fixed columns add up to 389 points. On A4 (595 points wide) with 24-point
                // margins the page body is about 547 points, which leaves roughly 158 points for
                // the Item column.
                table.ColumnsDefinition(cols =>
                {
                    cols.ConstantColumn(24);    // #
                    cols.RelativeColumn(4);     // Item
                    cols.ConstantColumn(45);    // HSN
                    cols.ConstantColumn(45);    // Qty
                    cols.ConstantColumn(35);    // Unit
                    cols.ConstantColumn(60);    // Rate
                    cols.ConstantColumn(50);    // Discount
                    cols.ConstantColumn(65);    // Taxable
                    cols.ConstantColumn(65);    // Total
                });

                // A QuestPDF table fills its cells left to right, so these headers and the nine
                // Cell calls in each row must stay in the same order as the column definitions.
                table.Header(h =>
                {
                    CloudOrderDocumentHelpers.HeaderCell(h, "#", false);
                    CloudOrderDocumentHelpers.HeaderCell(h, "Item Description", false);
                    CloudOrderDocumentHelpers.HeaderCell(h, "HSN", false);
                    CloudOrderDocumentHelpers.HeaderCell(h, "Qty", true);
                    CloudOrderDocumentHelpers.HeaderCell(h, "Unit", false);
                    CloudOrderDocumentHelpers.HeaderCell(h, "Rate (₹)", true);
                    CloudOrderDocumentHelpers.HeaderCell(h, "Disc (₹)", true);
                    CloudOrderDocumentHelpers.HeaderCell(h, "Taxable (₹)", true);
                    CloudOrderDocumentHelpers.HeaderCell(h, "Total (₹)", true);
                });

                int i = 1;
                foreach (SalesOrderLineProjection line in projection.Lines)
                {
                    // The display unit is used only when the line has both a display unit and a
                    // display quantity. A line with DisplayUnit "BOX" but DisplayQuantity null
                    // falls back to the base quantity and BaseUnit.
                    bool isDisplayMatched = !string.IsNullOrEmpty(line.DisplayUnit) && line.DisplayQuantity.HasValue;
                    // "0.##" drops trailing zeros and keeps at most two decimal places: 2.50
                    // prints as "2.5", 3 as "3" and 1.234 as "1.23".
                    string qtyDisplay = (isDisplayMatched ? line.DisplayQuantity!.Value : line.Quantity).ToString("0.##");
                    string unitDisplay = isDisplayMatched ? line.DisplayUnit! : (line.BaseUnit ?? "");
                    // DisplayRate is used only when the line is display-matched and DisplayRate
                    // has a value. Otherwise the base Rate is printed.
                    decimal rateDisplay = isDisplayMatched && line.DisplayRate.HasValue ? line.DisplayRate.Value : line.Rate;

                    // The post-increment numbers the rows 1, 2, 3 in the order of
                    // projection.Lines.
                    CloudOrderDocumentHelpers.Cell(table, i++.ToString(), false, false);
                    CloudOrderDocumentHelpers.Cell(table, line.ItemName, false, false);
                    CloudOrderDocumentHelpers.Cell(table, line.HsnCode ?? "-", false, false);
                    CloudOrderDocumentHelpers.Cell(table, qtyDisplay, true, false);
                    CloudOrderDocumentHelpers.Cell(table, unitDisplay, false, false);
                    CloudOrderDocumentHelpers.Cell(table, CloudOrderDocumentHelpers.Money(rateDisplay), true, false);
                    // A zero or negative discount is printed as "-" instead of an amount.
                    CloudOrderDocumentHelpers.Cell(table, line.DiscountAmount > 0 ? CloudOrderDocumentHelpers.Money(line.DiscountAmount) : "-", true, false);
                    CloudOrderDocumentHelpers.Cell(table, CloudOrderDocumentHelpers.Money(line.Taxable), true, false);
                    CloudOrderDocumentHelpers.Cell(table, CloudOrderDocumentHelpers.Money(line.LineTotal), true, true);
                }
            });

            // Totals and Terms
            col.Item().PaddingTop(10).Row(row =>
            {
                // The terms column and the totals column share the width in a 3:2 ratio.
                row.RelativeItem(3).Column(c =>
                {
                    // Notes / Narration
                    if (!string.IsNullOrWhiteSpace(order.Narration))
                    {
                        c.Item().Text("Notes / Narration:").Bold().FontSize(8);
                        c.Item().Text(order.Narration).FontSize(8);
                    }

                    // This fixed wording is printed on every order, whatever its status.
                    c.Item().PaddingTop(6).Text("Terms: This is a Sales Order confirmation and not a Tax Invoice or proof of payment. Tax and totals are estimates based on current GST settings; final invoice figures require cashier approval upon conversion.").FontSize(7).FontColor(Colors.Grey.Darken1);
                });

                row.RelativeItem(2).Column(c =>
                {
                    CloudOrderDocumentHelpers.Total(c, "Taxable Amount:", projection.TotalTaxable);
                    // The tax line appears only for a Regular scheme with a positive projected
                    // tax. The grand total below is printed either way.
                    if (!isCompositionOrUnregistered && projection.TotalTax > 0)
                    {
                        CloudOrderDocumentHelpers.Total(c, "Est. Tax:", projection.TotalTax);
                    }
                    c.Item().PaddingTop(4).LineHorizontal(1);
                    c.Item().PaddingTop(4).Row(r =>
                    {
                        r.RelativeItem().Text("Est. Grand Total:").Bold().FontSize(11);
                        // The grand total sits in a fixed 80-point column, right-aligned with the
                        // ₹ prefix added here.
                        r.ConstantItem(80).AlignRight().Text("₹ " + CloudOrderDocumentHelpers.Money(projection.GrandTotal)).Bold().FontSize(11);
                    });
                });
            });

            // Signature Block (No IRN, No QR)
            col.Item().PaddingTop(30).Row(row =>
            {
                // Two equal columns give the customer's confirmation on the left and the seller's
                // signatory on the right. The 25-point padding leaves room for a handwritten
                // signature.
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text("Customer Confirmation").FontSize(8).FontColor(Colors.Grey.Darken1);
                    c.Item().PaddingTop(25).Text("Signature / Seal").FontSize(8);
                });
                row.RelativeItem().Column(c =>
                {
                    c.Item().AlignRight().Text("Authorized Signatory").FontSize(8).FontColor(Colors.Grey.Darken1);
                    c.Item().AlignRight().PaddingTop(25).Text("For Store / Business").FontSize(8);
                });
            });
        });
    }
}
