/*
 * Builds the PDF bytes for one sales bill in a single QuestPDF pass. Render works out the
 * cancelled, inter-state, tax-shown and discount flags once, then passes them to Header, Content
 * and Footer so the columns and totals stay consistent. Content reads the company's invoice
 * template JSON through PaymentDisplay and lays the bill's own payment account over it, which
 * decides whether bank details and a UPI QR are printed. The small formatting helpers (Money,
 * TaxCell, Quantity, LineName, PaymentText) keep every cell in the same text form.
 */
using System.Globalization;

using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// The cloud bill PDF, written with QuestPDF.
/// </summary>
public static class CloudInvoiceDocument
{
    /// <summary>
    /// Returns the finished PDF as a byte array. Only invoice and company are required; the other
    /// arguments add a balance line, a correction banner or a "replaced by" notice.
    /// </summary>
    public static byte[] Render(
        SalesInvoice invoice,
        Company company,
        decimal? amountDue = null,
        CorrectionNotice? correction = null,
        string? replacedBy = null)
    {
        // Both objects are read all through the header and content, so null is rejected here
        // before any layout starts.
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(company);

        var cancelled = invoice.Status == InvoiceStatus.Cancelled;
        var interState = invoice.TaxType == TaxType.InterState;
        var showsTax = invoice.GstSchemeSnapshot == GstScheme.Regular;
        // The flag covers the whole bill: if any single line has a discount, every row gets a
        // Disc% cell, left blank on lines with none.
        var hasDiscount = invoice.Items.Any(x => x.DiscountPercent > 0);

        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(24);
                page.DefaultTextStyle(x => CloudPdfFonts.Base(x.FontSize(9)));

                // A cancelled bill gets a large pale "CANCELLED" drawn over the page content, in
                // addition to the red notice in the header.
                if (cancelled)
                    page.Foreground()
                        .AlignMiddle()
                        .AlignCenter()
                        .Text("CANCELLED")
                        .FontSize(72).Bold()
                        .FontColor(Colors.Red.Lighten3);

                page.Header().Element(x => Header(x, invoice, company, showsTax, cancelled, correction, replacedBy));
                // The balance due is worked out once here and passed in, because the totals block
                // and the QR caption both depend on it. For example, a live credit bill with
                // GrandTotal 1000 and PaidNowAmount 400 shows 600. An overpaid bill is clamped to
                // 0 by Math.Max. A value passed by the caller is used as it stands, even on a
                // cancelled bill.
                page.Content().Element(x =>
                    Content(
                        x,
                        invoice,
                        company,
                        interState,
                        showsTax,
                        hasDiscount,
                        // The caller's balance due, else the unpaid part of a live credit bill.
                        amountDue ?? (invoice.IsCredit && !cancelled
                            ? Math.Max(0, invoice.GrandTotal - invoice.PaidNowAmount) : 0),
                        correction));
                page.Footer().Element(Footer);
            });
        }).GeneratePdf();
    }

    /// <summary>
    /// The heading follows the GST scheme snapshotted on the bill: Composition gives "BILL OF
    /// SUPPLY", Unregistered gives "INVOICE", and every other scheme gives "TAX INVOICE".
    /// </summary>
    internal static string Title(GstScheme scheme) => scheme switch
    {
        GstScheme.Composition => "BILL OF SUPPLY",
        GstScheme.Unregistered => "INVOICE",
        _ => "TAX INVOICE",
    };

    private static void Header(
        IContainer container,
        SalesInvoice invoice,
        Company company,
        bool showsTax,
        bool cancelled,
        CorrectionNotice? correction,
        string? replacedBy)
    {
        container.Column(col =>
        {
            col.Item().AlignCenter().Text(Title(invoice.GstSchemeSnapshot)).FontSize(14).Bold();

            // When replacedBy is given, the cancelled banner names the replacing bill through
            // CorrectionNotice.ReplacedByLine instead of the generic notice.
            if (cancelled)
                col.Item().PaddingTop(2).AlignCenter()
                    .Text(replacedBy == null
                        ? "*** CANCELLED — NOT A VALID BILL ***"
                        : $"*** {CorrectionNotice.ReplacedByLine(replacedBy)} ***")
                    .FontSize(12).Bold().FontColor(Colors.Red.Medium);

            // A corrected bill says, in the document itself, what it corrects — so a
            // customer holding both the old and the new copy can tell which one counts.
            if (correction is not null)
            {
                col.Item().PaddingTop(2).AlignCenter()
                    .Text(correction.Headline.ToUpperInvariant())
                    .FontSize(11).Bold().FontColor(Colors.Blue.Darken2);
                col.Item().AlignCenter()
                    .Text(correction.Sentence).FontSize(8.5f).FontColor(Colors.Blue.Darken3);
            }

            col.Item().PaddingTop(6).Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text(company.Name).FontSize(12).Bold();
                    if (!string.IsNullOrWhiteSpace(company.Address)) c.Item().Text(company.Address);

                    // Blank parts are dropped, so City "Pune" with Pincode "411001" gives "Pune -
                    // 411001", one part gives just that part, and neither gives an empty string.
                    // In that last case the line starts directly with "State:".
                    var cityLine = string.Join(" - ", new[] { company.City, company.Pincode }
                        .Where(x => !string.IsNullOrWhiteSpace(x)));
                    c.Item().Text($"{(cityLine.Length > 0 ? cityLine + "   " : "")}" +
                                  $"State: {GstStateCodes.NameForCode(company.StateCode)} ({company.StateCode})");

                    // The GSTIN printed is the one snapshotted with the bill (see FirmGstIdentity).
                    var firmGstin = FirmGstIdentity.ForPrint(
                        invoice.GstSchemeSnapshot, invoice.FirmGstinSnapshot, company);
                    // Nothing is printed when ForPrint returns a blank GSTIN, so a seller without
                    // one gets no empty "GSTIN:" label.
                    if (!string.IsNullOrWhiteSpace(firmGstin))
                        c.Item().Text("GSTIN: " + firmGstin).Bold();

                    // PAN too — derived, shown only when the GSTIN it derives from is there.
                    var pan = invoice.GstSchemeSnapshot == GstScheme.Unregistered
                        ? null
                        : Gstin.FillMissingPan(null, invoice.FirmGstinSnapshot);
                    // PAN is never printed for an Unregistered bill, because pan is set to null for that
                    // scheme before this check.
                    if (!string.IsNullOrWhiteSpace(pan)) c.Item().Text("PAN: " + pan);

                    if (!string.IsNullOrWhiteSpace(company.Phone)) c.Item().Text("Phone: " + company.Phone);
                });

                row.ConstantItem(200).Column(c =>
                {
                    // The right-hand block has a fixed width of 200 points, and the seller block
                    // takes whatever width is left.
                    c.Item().Text("Invoice No: " + invoice.InvoiceNumber).Bold();
                    c.Item().Text($"Date: {invoice.InvoiceDate:dd-MM-yyyy}");
                    c.Item().Text("Place of Supply: " + GstStateCodes.NameForCode(invoice.PlaceOfSupplyStateCode) +
                                  " (" + invoice.PlaceOfSupplyStateCode + ")");
                    c.Item().Text("Payment: " + PaymentText(invoice));
                });
            });
        });
    }

    /// <summary>
    /// Builds the Payment line shown in the header. Parts of 0.005 or less are ignored. The settled
    /// amount is the sum of the remaining parts, or PaidNowAmount when no parts are left.
    /// </summary>
    internal static string PaymentText(SalesInvoice invoice)
    {
        var parts = invoice.PaymentParts.Where(p => p.Amount > 0.005m).ToList();
        var settled = parts.Count > 0 ? parts.Sum(p => p.Amount) : invoice.PaidNowAmount;
        // At or below half a paisa the bill counts as fully on credit, so tiny rounding amounts
        // never print as a payment.
        if (settled <= 0.005m) return "Credit";

        // Split payments list every mode with its amount, e.g. "UPI ₹300.00 + Cash ₹200.00". This
        // branch does not add a "rest on credit" suffix.
        if (parts.Count > 1)
            return string.Join(" + ", parts.Select(p => $"{PaymentModeText(p.PaymentMode)} ₹{p.Amount:N2}"));

        // A single part or no parts: the mode comes from that part, or from invoice.PaymentMode.
        // With GrandTotal 1000 and 400 settled by cash, the text is "Cash ₹400.00, rest on
        // credit".
        var mode = PaymentModeText(parts.Count == 1 ? parts[0].PaymentMode : invoice.PaymentMode);
        return invoice.GrandTotal - settled > 0.005m
            ? $"{mode} ₹{settled:N2}, rest on credit"
            : mode;
    }

    private static void Content(
        IContainer container,
        SalesInvoice invoice,
        Company company,
        bool interState,
        bool showsTax,
        bool hasDiscount,
        decimal amountDue,
        CorrectionNotice? correction)
    {
        // Lays out the buyer box, the item table, words and totals, and then the optional payment
        // row, from top to bottom.
        container.PaddingVertical(8).Column(col =>
        {
            col.Item().Border(1).Padding(6).Column(c =>
            {
                c.Item().Text("Bill To:").Bold();
                c.Item().Text(invoice.Party?.Name ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(invoice.BillingAddress)) c.Item().Text(invoice.BillingAddress);
                if (!string.IsNullOrWhiteSpace(invoice.CustomerPhone)) c.Item().Text("Mobile: " + invoice.CustomerPhone);
                // The null-conditional check makes sure Party is not null before Party.Gstin is
                // read on the next part of the line.
                if (!string.IsNullOrWhiteSpace(invoice.Party?.Gstin)) c.Item().Text("GSTIN: " + invoice.Party.Gstin);
                if (!string.IsNullOrWhiteSpace(invoice.Party?.StateCode))
                    c.Item().Text($"State: {GstStateCodes.NameForCode(invoice.Party.StateCode)} " +
                                  $"({invoice.Party.StateCode})");
            });

            col.Item().PaddingTop(8).Table(table =>
            {
                // QuestPDF fills table cells left to right and starts a new row after as many
                // cells as there are columns. The optional Disc% and tax columns must therefore be
                // added under the same conditions, and in the same order, here, in the header and
                // in each row. If they differ, every later cell moves into the wrong column.
                table.ColumnsDefinition(cols =>
                {
                    cols.ConstantColumn(22);   // #
                    cols.RelativeColumn(3);    // Item — flexes for any page width
                    cols.ConstantColumn(50);   // HSN
                    cols.ConstantColumn(45);   // Qty
                    cols.ConstantColumn(52);   // Rate
                    if (hasDiscount) cols.ConstantColumn(36);
                    cols.ConstantColumn(58);  // Taxable
                    if (showsTax)
                    {
                        // Inter-state bills get one IGST column; intra-state bills get separate
                        // CGST and SGST columns. When tax is not shown, neither is added.
                        if (interState) cols.ConstantColumn(62);
                        else
                        {
                            cols.ConstantColumn(56);
                            cols.ConstantColumn(56);
                        }
                    }
                    cols.ConstantColumn(62);  // Amount — always last
                });

                table.Header(header =>
                {
                    HeaderCell(header, "#");
                    HeaderCell(header, "Item");
                    HeaderCell(header, "HSN");
                    HeaderCell(header, "Qty", right: true);
                    HeaderCell(header, "Rate", right: true);
                    if (hasDiscount) HeaderCell(header, "Disc%", right: true);
                    HeaderCell(header, "Taxable", right: true);
                    if (showsTax)
                    {
                        if (interState) HeaderCell(header, "IGST", right: true);
                        else
                        {
                            HeaderCell(header, "CGST", right: true);
                            HeaderCell(header, "SGST", right: true);
                        }
                    }
                    HeaderCell(header, "Amount", right: true);
                });

                // The serial number counts lines in the order they appear in Items, starting at 1.
                var serial = 1;
                foreach (var line in invoice.Items)
                {
                    Cell(table, serial.ToString());
                    Cell(table, LineName(line));
                    Cell(table, line.HsnCode ?? string.Empty);
                    Cell(table, Quantity(line), right: true);
                    // The rate uses the same unit as the quantity cell, so quantity times rate
                    // matches what is printed.
                    Cell(table, Money(DisplayRate(line)), right: true);
                    if (hasDiscount) Cell(table, line.DiscountPercent > 0 ? $"{line.DiscountPercent:0.##}" : "", right: true);
                    Cell(table, Money(line.Taxable), right: true);
                    if (showsTax)
                    {
                        if (interState)
                        {
                            Cell(table, TaxCell(line.IgstAmount, line.IgstRate), right: true);
                        }
                        else
                        {
                            Cell(table, TaxCell(line.CgstAmount, line.CgstRate), right: true);
                            Cell(table, TaxCell(line.SgstAmount, line.SgstRate), right: true);
                        }
                    }
                    Cell(table, Money(line.LineTotal), right: true);
                    serial++;
                }
            });

            col.Item().PaddingTop(8).Row(row =>
            {
                row.RelativeItem().PaddingRight(8).Column(c =>
                {
                    c.Item().Text("Amount in words:").Bold();
                    c.Item().Text(invoice.AmountInWords);
                    // When a correction banner is already shown in the header, a narration that
                    // starts with the automatic "Corrected bill · replaces" text is left out so it
                    // is not printed twice. Any other narration is still printed.
                    if (!string.IsNullOrWhiteSpace(invoice.Narration) &&
                        (correction is null ||
                         !invoice.Narration.StartsWith("Corrected bill · replaces", StringComparison.Ordinal)))
                        c.Item().PaddingTop(6).Text(invoice.Narration);
                });

                row.ConstantItem(220).Column(c =>
                {
                    Total(c, "Taxable", invoice.TotalTaxable);
                    if (showsTax)
                    {
                        // Tax totals that are zero are hidden, so an intra-state bill shows no
                        // IGST row. Cess appears only when it is non-zero.
                        if (invoice.TotalIgst != 0) Total(c, "IGST", invoice.TotalIgst);
                        if (invoice.TotalCgst != 0) Total(c, "CGST", invoice.TotalCgst);
                        if (invoice.TotalSgst != 0) Total(c, "SGST", invoice.TotalSgst);
                        if (invoice.TotalCess != 0) Total(c, "Cess", invoice.TotalCess);
                    }
                    // The bill discount is negated so it shows as a deduction in the list.
                    if (invoice.BillDiscount != 0) Total(c, "Discount", -invoice.BillDiscount);
                    if (invoice.RoundOff != 0) Total(c, "Round off", invoice.RoundOff);

                    c.Item().PaddingTop(2).BorderTop(1).PaddingTop(2).Row(r =>
                    {
                        r.RelativeItem().Text("Total").FontSize(11).Bold();
                        r.ConstantItem(110).AlignRight().Text(Money(invoice.GrandTotal)).FontSize(11).Bold();
                    });

                    // A bill with nothing owing gets no Balance due row at all.
                    if (amountDue > 0) Total(c, "Balance due", amountDue);
                });
            });

            // Payment acceptance — the toggles and bank details come from the company's own
            // invoice template, overlaid with the account the bill pays into. The UPI QR is
            // offered only on an issued bill.
            var payment = PaymentDisplay.From(company.InvoiceTemplateJson)
                .WithAccount(PaymentAccounts.ForBill(invoice.PaymentAccountJson, company.InvoiceTemplateJson));
            // The QR is only built for an Active bill when the template allows it. The link for
            // the exact amount due is tried first. When that returns null, a plain shop link is
            // used instead.
            var link = invoice.Status == InvoiceStatus.Active && payment.ShowQr
                ? UpiPaymentLink.ForAmount(payment.UpiId, company.Name, amountDue) ??
                  UpiPaymentLink.ForShop(payment.UpiId, company.Name)
                : null;
            // The whole payment row is skipped when there are no bank details to show and no QR.
            if (payment.ShowBank || link is not null)
                col.Item().PaddingTop(10).Row(row =>
                {
                    row.RelativeItem().Column(bank =>
                    {
                        // Returning early leaves an empty flexible column, which keeps the QR
                        // pushed to the right even when bank details are hidden.
                        if (!payment.ShowBank) return;
                        if (!string.IsNullOrWhiteSpace(payment.AccountName))
                            bank.Item().Text("A/c name: " + payment.AccountName).FontSize(8);
                        if (!string.IsNullOrWhiteSpace(payment.BankName))
                            bank.Item().Text("Bank: " + payment.BankName).FontSize(8);
                        if (!string.IsNullOrWhiteSpace(payment.BankAccount))
                            bank.Item().Text("A/c: " + payment.BankAccount).FontSize(8);
                        if (!string.IsNullOrWhiteSpace(payment.BankIfsc))
                            bank.Item().Text("IFSC: " + payment.BankIfsc).FontSize(8);
                        if (!string.IsNullOrWhiteSpace(payment.BankBranch))
                            bank.Item().Text("Branch: " + payment.BankBranch).FontSize(8);
                    });

                    if (link is not null)
                        row.ConstantItem(90).Column(qr =>
                        {
                            qr.Item().Width(76).Height(76).Image(UpiPaymentLink.Png(link, 6));
                            // With a balance due the caption asks the customer to pay it;
                            // otherwise it shows the UPI ID to pay to.
                            qr.Item().Text(amountDue > 0 ? "Scan to pay balance" : "Pay by UPI · " + payment.UpiId).FontSize(7);
                        });
                });
        });
    }

    private static void Footer(IContainer container)
    {
        container.PaddingTop(6).Row(row =>
        {
            // The footer repeats on every page, with the page counter at the right, e.g. "2 / 3".
            row.RelativeItem().Text(x => x.Span("Computer-generated invoice.").FontSize(7));
            row.ConstantItem(120).AlignRight().Text(x =>
            {
                x.CurrentPageNumber().FontSize(7);
                x.Span(" / ").FontSize(7);
                x.TotalPages().FontSize(7);
            });
        });
    }

    /// <summary>
    /// Item name, with the batch and its expiry printed under it.
    /// </summary>
    private static string LineName(SalesInvoiceItem line)
    {
        // A line whose item is not loaded prints an empty name instead of throwing.
        var name = line.Item?.ItemName ?? string.Empty;
        if (string.IsNullOrWhiteSpace(line.BatchNumber)) return name;
        // The expiry is added only when the batch has one. The batch text goes on its own indented
        // line under the item name.
        var expiry = line.BatchExpiry is { } exp ? $" exp {exp:MM/yy}" : string.Empty;
        return name + "\n  batch " + line.BatchNumber + expiry;
    }

    private static string Quantity(SalesInvoiceItem line)
    {
        // A positive DisplayQuantity takes priority over the stored quantity. Up to four decimals
        // are shown with trailing zeros dropped, so 2.5 in "box" prints "2.5 box".
        var qty = line.DisplayQuantity > 0 ? line.DisplayQuantity : line.Quantity;
        var unit = string.IsNullOrWhiteSpace(line.DisplayUnit) ? string.Empty : " " + line.DisplayUnit;
        return $"{qty:0.####}{unit}";
    }

    /// <summary>
    /// DisplayRate is used only when both the display quantity and the display rate are positive.
    /// Otherwise the base rate is shown with whatever quantity is printed.
    /// </summary>
    private static decimal DisplayRate(SalesInvoiceItem line) =>
        line.DisplayQuantity > 0 && line.DisplayRate > 0 ? line.DisplayRate : line.Rate;

    /// <summary>
    /// A zero rate prints just the amount. Otherwise the rate goes on a second line, e.g. "45.00"
    /// followed by "9%".
    /// </summary>
    private static string TaxCell(decimal amount, decimal rate) =>
        rate == 0 ? Money(amount) : $"{Money(amount)}\n{rate:0.##}%";

    /// <summary>
    /// The invariant culture always gives a comma for thousands and a dot for decimals, e.g. 1234.5
    /// gives "1,234.50", whatever the server's culture is.
    /// </summary>
    private static string Money(decimal value) => value.ToString("N2", CultureInfo.InvariantCulture);

    private static void Total(ColumnDescriptor column, string label, decimal amount) =>
        column.Item().Row(row =>
        {
            row.RelativeItem().Text(label);
            // The 110-point amount column matches the width of the grand total row, so all figures
            // in the block line up.
            row.ConstantItem(110).AlignRight().Text(Money(amount));
        });

    /// <summary>
    /// Element either adds right alignment or passes the container through unchanged, so one helper
    /// serves both text and number columns.
    /// </summary>
    private static void HeaderCell(TableCellDescriptor header, string text, bool right = false) =>
        header.Cell().Background(Colors.Grey.Lighten3).Padding(3)
            .Element(x => right ? x.AlignRight() : x)
            .Text(text).FontSize(8).Bold();

    private static void Cell(TableDescriptor table, string text, bool right = false) =>
        table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(3)
            .Element(x => right ? x.AlignRight() : x)
            .Text(text).FontSize(8);
    /// <summary>
    /// Any mode not listed here, including a new enum value, prints as "Cash".
    /// </summary>
    internal static string PaymentModeText(PaymentMode mode) => mode switch
    {
        PaymentMode.Upi => "UPI",
        PaymentMode.Card => "Card",
        PaymentMode.Cheque => "Cheque",
        PaymentMode.Bank => "Bank transfer",
        _ => "Cash",
    };

    /// <summary>
    /// Two independent toggles, both taken from the serving company's own invoice template —
    /// <c>ShowBank</c> and <c>ShowPaymentQr</c>. The bank-detail fields alongside them are
    /// the template's bank account.
    /// </summary>
    private sealed record PaymentDisplay(
        bool ShowBank,
        bool ShowQr,
        string? BankName,
        string? BankAccount,
        string? BankIfsc,
        string? BankBranch,
        string? UpiId,
        string? AccountName = null)
    {
        /// <summary>A missing or unreadable template shows both.</summary>
        public static PaymentDisplay From(string? json)
        {
            // A missing template turns both toggles on, with no bank fields or UPI ID yet. Those
            // come from WithAccount.
            if (string.IsNullOrWhiteSpace(json))
                return new PaymentDisplay(true, true, null, null, null, null, null);
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                var root = doc.RootElement;
                // ToString returns a JSON string's text as it is, and the raw text for numbers or
                // other values.
                static string? Str(string name, in System.Text.Json.JsonElement r) =>
                    r.TryGetProperty(name, out var p) ? p.ToString() : null;
                // Defaults to showing when the property is absent.
                static bool On(string name, in System.Text.Json.JsonElement r) =>
                    !r.TryGetProperty(name, out var p) || p.ValueKind != System.Text.Json.JsonValueKind.False;
                // The account name is not read from the template here. It keeps its default of
                // null until WithAccount sets it.
                return new PaymentDisplay(
                    On("ShowBank", root), On("ShowPaymentQr", root),
                    Str("BankName", root), Str("BankAccount", root),
                    Str("BankIfsc", root), Str("BankBranch", root), Str("UpiId", root));
            }
            catch
            {
                // A template that cannot be parsed is treated the same as a missing one, so a bad
                // template never stops a bill from rendering.
                return new PaymentDisplay(true, true, null, null, null, null, null);
            }
        }

        /// <summary>Each bank account carries its own beneficiary and UPI target, so the block
        /// printed under the bill must follow whichever account the bill pays into.</summary>
        public PaymentDisplay WithAccount(PaymentAccount? account) => this with
        {
            BankName = account?.BankName,
            BankAccount = account?.BankAccount,
            BankIfsc = account?.BankIfsc,
            BankBranch = account?.BankBranch,
            UpiId = account?.UpiId,
            AccountName = account?.AccountName,
        };
    }
}
