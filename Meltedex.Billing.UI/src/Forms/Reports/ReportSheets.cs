/*
 * Builds the Excel sheets for the billing reports, one sheet per call, on the ExcelReport passed
 * in. Each public method gets its services from Program.Services and reads fresh data, so no state
 * is shared between calls. It then calls Sheet, Figures for the headline numbers, Table and
 * sometimes Note, in that order, and a matching ...File method names the download. The bill
 * reports fetch the bills first, then look up returns, replacement numbers, outstanding balances
 * and attached files by bill id in one go, so each row is built from dictionaries. Cash book and
 * bank statements hand their sheet to OperationalReportExcel.WriteAccountStatement instead of
 * building a table here.
 */
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;
using static Meltedex.Billing.UI.Common.ExcelReport;

namespace Meltedex.Billing.UI.Forms.Reports;

// Every report's Excel download: one sheet per report, with its headline figures, its table and
// its totals.
internal static class ReportSheets
{
    /// <summary>
    /// The file name uses day, abbreviated month and year joined by hyphens, while the sheet
    /// subtitles use spaces.
    /// </summary>
    public static string SalesListFile(DateTime from, DateTime to) =>
        $"Sales List - {from:dd-MMM-yyyy} to {to:dd-MMM-yyyy}.xlsx";

    // Every sales bill between the two dates. Cancelled bills are listed at zero; corrected bills
    // are listed with the bill that replaced them and are left out of the column totals. What a
    // party returned against a bill is a column, not a deduction.
    public static void SalesList(ExcelReport report, DateTime from, DateTime to, string? text = null, SalesListScope scope = SalesListScope.All)
    {
        // The bills found here include cancelled and corrected ones, and every lookup below is
        // keyed by their ids.
        var invoices = Program.Services.GetRequiredService<InvoiceService>().SearchSales(from, to, text, scope: scope);
        // This holds the amount returned per bill id. A bill with no credit note is absent and
        // reads as zero further down.
        var returnedByInvoice = Program.Services.GetRequiredService<CreditNoteService>().ReturnedByInvoice(invoices.Select(i => i.Id));
        // Replacement bill numbers are fetched in one batch, and only for bills that were
        // replaced.
        var replacementNumbers = Program.Services.GetRequiredService<InvoiceService>()
                                     .SalesNumbersOf(invoices.Where(i => i.ReplacedByInvoiceId.HasValue).Select(i => i.ReplacedByInvoiceId!.Value));
        // Outstanding balances are summed per bill id, and entries without a positive bill id are
        // dropped. A bill with several open entries gets one total. A bill missing from this list
        // reads as zero due, which shows a credit bill as Paid.
        var outstanding = Program.Services.GetRequiredService<SettlementService>().OutstandingSales()
                                     .Where(o => o.InvoiceId > 0).GroupBy(o => o.InvoiceId)
                                     .ToDictionary(g => g.Key, g => g.Sum(o => o.Balance));
        // This is the label for the filter line. It is null for All, the same way a blank search
        // passes null.
        string? showing = scope switch
        {
            SalesListScope.Credit => "Credit bills",
            SalesListScope.Returned => "Returned bills",
            SalesListScope.Cancelled => "Cancelled bills",
            _ => null
        };
        // The 10 equals the number of table columns below, so change both together.
        var sheet = report.Sheet("Sales List", "Sales List", $"{from:dd MMM yyyy} to {to:dd MMM yyyy}", 10,
            new (string Label, string? Value)[] { ("Showing", showing), ("Search", string.IsNullOrWhiteSpace(text) ? null : text) });

        // The headline figures use only bills whose status is not Cancelled, and the bill count
        // note also gets the number left out.
        var current = invoices.Where(i => i.Status != InvoiceStatus.Cancelled).ToList();
        report.Figures(sheet,
            new ExcelReport.Figure("Sales", current.Sum(i => i.GrandTotal), ExcelReport.BillCountNote(current.Count, invoices.Count - current.Count, "bill"), Highlight: true),
            new ExcelReport.Figure("Taxable value", current.Sum(i => i.TotalTaxable)),
            new ExcelReport.Figure("GST collected", current.Sum(i => i.TotalCgst + i.TotalSgst + i.TotalIgst + i.TotalCess)),
            new ExcelReport.Figure("On credit", current.Where(i => i.IsCredit).Sum(i => i.GrandTotal),
                $"{current.Count(i => i.IsCredit)} credit bills"));

        // Column order matters, because the selector at the end reads the status from index 9 to
        // pick out Cancelled and Corrected rows.
        report.Table(sheet,
            [new("Date", Kind.Date), new("Bill No."), new("Party", Width: 30), new("Party GSTIN", Width: 18), new("GST type"),
             new("Taxable (₹)", Kind.Money, Total: true), new("GST (₹)", Kind.Money, Total: true), new("Total (₹)", Kind.Money, Total: true),
             new("Returned (₹)", Kind.Money, Total: true), new("Status")],
            invoices.Select(inv =>
            {
                var cancelled = inv.Status == InvoiceStatus.Cancelled;
                // This is zero when no credit note exists for the bill.
                var returned = returnedByInvoice.GetValueOrDefault(inv.Id);
                // A cancelled bill keeps its date, number, party and status but shows zero money.
                // Returned is a blank cell, not zero, when the bill is cancelled or nothing came
                // back.
                return new object?[]
                {
                    inv.InvoiceDate, inv.InvoiceNumber, inv.Party?.Name ?? "Cash", inv.Party?.Gstin,
                    inv.TaxType == TaxType.IntraState ? "Within state" : "Other state",
                    cancelled ? 0m : inv.TotalTaxable,
                    cancelled ? 0m : ExportGst(inv),
                    cancelled ? 0m : inv.GrandTotal,
                    cancelled || returned <= 0m ? null : returned,
                    ExportStatus(inv, returned, replacementNumbers, outstanding.GetValueOrDefault(inv.Id))
                };
            }),
            emphasis: values => values[9] is string s && (s == "Cancelled" || s.StartsWith("Corrected", StringComparison.Ordinal)));

        // This note is written every time, whether or not any listed bill is cancelled.
        report.Note(sheet, "Cancelled bills are listed at zero and are not in any total.");
    }

    /// <summary>
    /// All four tax heads are summed, so one GST column serves both within-state and other-state
    /// bills.
    /// </summary>
    private static decimal ExportGst(SalesInvoice invoice) =>
        invoice.TotalCgst + invoice.TotalSgst + invoice.TotalIgst + invoice.TotalCess;

    /// <summary>
    /// The checks run in a fixed order: replacement, then cancellation, then returns, then payment.
    /// For example, on a bill total of 1000, a return of 999.995 meets the 999.99 threshold and
    /// gives Returned, while 500 gives Part returned.
    /// </summary>
    private static string ExportStatus(SalesInvoice invoice, decimal returnedAmount, IReadOnlyDictionary<int, string> replacementNumbers, decimal due)
    {
        // A corrected bill is named with the bill that replaced it.
        if (invoice.ReplacedByInvoiceId.HasValue)
            return "Corrected → " + replacementNumbers.GetValueOrDefault(invoice.ReplacedByInvoiceId.Value, "?");
        // Because this comes after the replacement check, a bill that is both replaced and
        // cancelled reads as Corrected.
        if (invoice.Status == InvoiceStatus.Cancelled) return "Cancelled";
        // "Returned" only when the return covers the whole bill, within a paisa.
        if (returnedAmount > 0.005m)
            return returnedAmount >= invoice.GrandTotal - 0.01m ? "Returned" : "Part returned";

        // A cash bill shows Posted whatever the outstanding list holds.
        if (!invoice.IsCredit) return "Posted";
        // With a total of 1000, a due of 0.004 gives Paid, a due of 400 gives Part paid, and a due
        // of 999.995 or more gives Credit.
        return due <= 0.005m ? "Paid" : due < invoice.GrandTotal - 0.005m ? "Part paid" : "Credit";
    }

    public static string PurchaseListFile(DateTime from, DateTime to) =>
        $"Purchase List - {from:dd-MMM-yyyy} to {to:dd-MMM-yyyy}.xlsx";

    public static void PurchaseList(ExcelReport report, DateTime from, DateTime to, string? text = null)
    {
        // Cancelled and corrected bills are listed but left out of the column totals.
        var invoices = Program.Services.GetRequiredService<InvoiceService>().SearchPurchases(from, to, text);
        // This holds the attached file count per bill id, and a bill with none shows 0 in Files.
        var documentCounts = Program.Services.GetRequiredService<DocumentService>().PurchaseCounts(invoices.Select(i => i.Id));
        // Replacement purchase numbers are fetched in one batch, only for replaced bills. A number
        // not found shows as a question mark.
        var replacementNumbers = Program.Services.GetRequiredService<InvoiceService>()
                                     .PurchaseNumbersOf(invoices.Where(i => i.ReplacedByPurchaseInvoiceId.HasValue)
                                                                .Select(i => i.ReplacedByPurchaseInvoiceId!.Value));
        // Only purchases that are not cancelled feed the headline figures, and the cancelled count
        // goes into the bill note.
        var current = invoices.Where(i => i.Status != InvoiceStatus.Cancelled).ToList();
        // Outstanding balances are summed per purchase id in the same way as for sales.
        var outstanding = Program.Services.GetRequiredService<SettlementService>().OutstandingPurchases()
                                     .Where(o => o.InvoiceId > 0).GroupBy(o => o.InvoiceId)
                                     .ToDictionary(g => g.Key, g => g.Sum(o => o.Balance));
        // Unlike sales, there is no credit check here. Every live purchase gets Paid, Part paid or
        // Credit from its balance, using the same half-paisa thresholds.
        string PaymentStatus(PurchaseInvoice inv)
        {
            var due = outstanding.GetValueOrDefault(inv.Id);
            return due <= 0.005m ? "Paid" : due < inv.GrandTotal - 0.005m ? "Part paid" : "Credit";
        }

        // The 11 matches the columns below, with Status at index 9 and Challan at index 10.
        var sheet = report.Sheet("Purchase List", "Purchase List", $"{from:dd MMM yyyy} to {to:dd MMM yyyy}", 11,
            new (string Label, string? Value)[] { ("Search", string.IsNullOrWhiteSpace(text) ? null : text) });

        report.Figures(sheet,
            new ExcelReport.Figure("Purchases", current.Sum(i => i.GrandTotal), ExcelReport.BillCountNote(current.Count, invoices.Count - current.Count, "bill"), Highlight: true),
            new ExcelReport.Figure("Taxable value", current.Sum(i => i.TotalTaxable)),
            new ExcelReport.Figure("GST on purchases", current.Sum(i => i.TotalCgst + i.TotalSgst + i.TotalIgst + i.TotalCess)));

        // Status must stay at index 9, the position the selector at the end reads.
        report.Table(sheet,
            [new("Date", Kind.Date), new("Bill No."), new("Supplier bill"), new("Supplier", Width: 30), new("GST type"),
             new("Files", Kind.Integer), new("Taxable (₹)", Kind.Money, Total: true), new("GST (₹)", Kind.Money, Total: true),
             new("Total (₹)", Kind.Money, Total: true), new("Status"), new("Challan")],
            invoices.Select(inv =>
            {
                var cancelled = inv.Status == InvoiceStatus.Cancelled;
                var gst = inv.TotalCgst + inv.TotalSgst + inv.TotalIgst + inv.TotalCess;
                // Status follows the sales order without the return step: replacement first, then
                // cancellation, then payment.
                return new object?[]
                {
                    inv.InvoiceDate, inv.InvoiceNumber, inv.SupplierInvoiceNumber, inv.Party?.Name,
                    inv.TaxType == TaxType.IntraState ? "Within state" : "Other state",
                    documentCounts.GetValueOrDefault(inv.Id), cancelled ? 0m : inv.TotalTaxable,
                    cancelled ? 0m : gst, cancelled ? 0m : inv.GrandTotal,
                    inv.ReplacedByPurchaseInvoiceId.HasValue ? "Corrected → " + replacementNumbers.GetValueOrDefault(inv.ReplacedByPurchaseInvoiceId.Value, "?") : cancelled ? "Cancelled" : PaymentStatus(inv),
                    inv.DeliveryChallanNumber
                };
            }),
            emphasis: values => values[9] is string s && (s == "Cancelled" || s.StartsWith("Corrected", StringComparison.Ordinal)));
    }

    public static string SalesReturnsFile(DateTime from, DateTime to) =>
        $"Sales Returns - {from:dd-MMM-yyyy} to {to:dd-MMM-yyyy}.xlsx";

    public static void SalesReturns(ExcelReport report, DateTime from, DateTime to, string? text = null)
    {
        // Credit note status is plain text, and only the exact word Cancelled is left out of the
        // figures.
        var service = Program.Services.GetRequiredService<CreditNoteService>();
        var notes = service.Search(from, to, text);
        var current = notes.Where(n => n.Status != "Cancelled").ToList();

        var sheet = report.Sheet("Sales Returns", "Sales Returns (Credit Notes)", $"{from:dd MMM yyyy} to {to:dd MMM yyyy}", 7,
            new (string Label, string? Value)[] { ("Search", string.IsNullOrWhiteSpace(text) ? null : text) });
        // DefaultIfEmpty gives one null when no return is current, so Largest return shows 0
        // instead of Max failing on an empty sequence.
        report.Figures(sheet,
            new ExcelReport.Figure("Returned value", current.Sum(n => n.Amount), ExcelReport.BillCountNote(current.Count, notes.Count - current.Count, "return"), Highlight: true),
            new ExcelReport.Figure("Largest return", current.DefaultIfEmpty().Select(n => n?.Amount ?? 0m).Max()),
            new ExcelReport.Figure("Parties", current.Select(n => n.Party).Distinct().Count(), "Different parties", Count: true));
        // The selector reads Status at index 5, and cancelled rows carry a zero amount.
        report.Table(sheet,
            [new("Date", Kind.Date), new("Return No."), new("Party", Width: 30), new("Against bill"),
             new("Amount (₹)", Kind.Money, Total: true), new("Status"), new("Reason", Width: 34)],
            notes.Select(n => new object?[] { n.Date, n.Number, n.Party, n.AgainstBill, n.Status == "Cancelled" ? 0m : n.Amount, n.Status, n.Reason }),
            emphasis: values => values[5] as string == "Cancelled");
        // The note appears only when at least one listed return is cancelled.
        if (notes.Count > current.Count) report.Note(sheet, "Cancelled returns are listed at zero and are not in the total.");
    }

    public static string PurchaseReturnsFile(DateTime from, DateTime to) =>
        $"Purchase Returns - {from:dd-MMM-yyyy} to {to:dd-MMM-yyyy}.xlsx";

    public static void PurchaseReturns(ExcelReport report, DateTime from, DateTime to, string? text = null)
    {
        // This works like SalesReturns but over debit notes, with supplier wording on the figures
        // and the column.
        var notes = Program.Services.GetRequiredService<DebitNoteService>().Search(from, to, text);
        var current = notes.Where(n => n.Status != "Cancelled").ToList();
        var sheet = report.Sheet("Purchase Returns", "Purchase Returns (Debit Notes)", $"{from:dd MMM yyyy} to {to:dd MMM yyyy}", 7,
            new (string Label, string? Value)[] { ("Search", string.IsNullOrWhiteSpace(text) ? null : text) });
        report.Figures(sheet,
            new ExcelReport.Figure("Returned value", current.Sum(n => n.Amount), ExcelReport.BillCountNote(current.Count, notes.Count - current.Count, "return"), Highlight: true),
            new ExcelReport.Figure("Largest return", current.DefaultIfEmpty().Select(n => n?.Amount ?? 0m).Max()),
            new ExcelReport.Figure("Suppliers", current.Select(n => n.Party).Distinct().Count(), "Different suppliers", Count: true));
        report.Table(sheet,
            [new("Date", Kind.Date), new("Return No."), new("Supplier", Width: 30), new("Against bill"),
             new("Amount (₹)", Kind.Money, Total: true), new("Status"), new("Reason", Width: 34)],
            notes.Select(n => new object?[] { n.Date, n.Number, n.Party, n.AgainstBill, n.Status == "Cancelled" ? 0m : n.Amount, n.Status, n.Reason }),
            emphasis: values => values[5] as string == "Cancelled");
        if (notes.Count > current.Count) report.Note(sheet, "Cancelled returns are listed at zero and are not in the total.");
    }

    /// <summary>
    /// The stock file is named for today rather than a date range.
    /// </summary>
    public static string StockSummaryFile() => $"Stock Summary - {DateTime.Today:dd-MMM-yyyy}.xlsx";

    public static void StockSummary(ExcelReport report, string? query = null, bool lowOnly = false)
    {
        var service = Program.Services.GetRequiredService<StockService>();
        var session = Program.Services.GetRequiredService<AppSession>();
        // Users without view rights on AccountsReports get no Stock value figure and no Value
        // column, and the sheet width drops from 9 to 8.
        var includeValue = session.Can("AccountsReports", PermissionAction.View);
        // lowOnly keeps only rows below their reorder level, and a query matches name, code or
        // rack in any letter case. Filtering happens before the figures, so the figures describe
        // only the listed rows.
        var rows = service.Summary().Where(r => !lowOnly || r.BelowReorder)
                          .Where(r => string.IsNullOrWhiteSpace(query)
                                      || r.ItemName.Contains(query, StringComparison.OrdinalIgnoreCase)
                                      || r.ItemCode.Contains(query, StringComparison.OrdinalIgnoreCase)
                                      || r.Rack.Contains(query, StringComparison.OrdinalIgnoreCase))
                          .ToList();
        // The invariant culture keeps English month names and AM/PM whatever the machine's
        // culture.
        var sheet = report.Sheet("Stock Summary", lowOnly ? "Stock Summary - Low Stock" : "Stock Summary",
            "As on " + DateTime.Now.ToString("dd MMM yyyy, hh:mm tt", System.Globalization.CultureInfo.InvariantCulture),
            includeValue ? 9 : 8, new (string Label, string? Value)[] { ("Search", string.IsNullOrWhiteSpace(query) ? null : query) });
        // The counts cover only the listed rows, and a zero or negative quantity counts as out of
        // stock.
        var figures = new List<ExcelReport.Figure>
        {
            new("Items", rows.Count, "In this list", Count: true),
            new("Low stock", rows.Count(r => r.LowStock), "Below reorder level", rows.Any(r => r.LowStock), true),
            new("Out of stock", rows.Count(r => r.Quantity <= 0), "Nothing on the shelf", Count: true)
        };
        // Inserting at index 1 places Stock value right after Items.
        if (includeValue) figures.Insert(1, new ExcelReport.Figure("Stock value", rows.Sum(r => r.Value), "At purchase cost", Highlight: true));
        report.Figures(sheet, figures.ToArray());
        var columns = new List<ExcelReport.Column> { new("Code"), new("Item", Width: 34), new("Rack"), new("Unit"), new("Quantity", Kind.Quantity), new("In packs", Width: 18), new("Reorder level", Kind.Quantity), new("Status", Width: 18) };
        // Index 7 puts Value just before Status. The row values are inserted at the same index, so
        // each cell stays under its header.
        if (includeValue) columns.Insert(7, new ExcelReport.Column("Value (₹)", Kind.Money, Total: true));
        report.Table(sheet, columns, rows.Select(row =>
        {
            // Status takes the first case that matches: out of stock, then expired stock, then
            // below reorder, then expiring soon. A zero reorder level and an item without packs
            // leave blank cells.
            var values = new List<object?> { row.ItemCode, row.ItemName, row.Rack, row.Unit, row.Quantity, row.HasPack ? row.QuantityText : null, row.ReorderLevel > 0 ? row.ReorderLevel : null,
                row.Quantity <= 0 ? "Out of stock" : row.HasExpiredStock ? "Has expired stock" : row.BelowReorder ? "Low - reorder" : row.ExpiringSoon ? "Expiring soon" : "OK" };
            if (includeValue) values.Insert(7, row.Value);
            return values.ToArray();
        }));
    }

    public static string CashBookFile(DateTime from, DateTime to) =>
        $"Cash Book - {from:dd-MMM-yyyy} to {to:dd-MMM-yyyy}.xlsx";

    public static void CashBook(ExcelReport report, DateTime from, DateTime to)
    {
        var masters = Program.Services.GetRequiredService<MasterDataService>();
        var reports = Program.Services.GetRequiredService<ReportService>();
        // The cash book uses the first bank-or-cash ledger named Cash, in any letter case. If
        // there is none, the method returns without writing a sheet.
        var cash = masters.Ledgers().FirstOrDefault(l => l.IsBankCash && string.Equals(l.Name, "Cash", StringComparison.OrdinalIgnoreCase));
        if (cash == null) return;
        var statement = reports.LedgerStatement(cash.Id, from, to);
        OperationalReportExcel.WriteAccountStatement(report, cash.Name, null, statement, from, to,
            cashBook: true, title: "Cash Book");
    }

    /// <summary>
    /// Writes the statement of any bank or cash ledger. An id not among those ledgers writes
    /// nothing.
    /// </summary>
    public static void BankStatement(ExcelReport report, int ledgerId, DateTime from, DateTime to)
    {
        var masters = Program.Services.GetRequiredService<MasterDataService>();
        var reports = Program.Services.GetRequiredService<ReportService>();
        var ledger = masters.BankCashLedgers().FirstOrDefault(l => l.Id == ledgerId);
        if (ledger == null) return;
        var statement = reports.LedgerStatement(ledger.Id, from, to);
        // The short name serves as the title, the subtitle and the account name alike.
        var name = ReportCatalog.ShortName(ledger.Name);
        OperationalReportExcel.WriteAccountStatement(report, name, null, statement, from, to,
            cashBook: true, title: $"Bank statement · {name}");
    }

    public static string GstSummaryFile(DateTime from, DateTime to) =>
        $"GST Summary - {from:dd-MMM-yyyy} to {to:dd-MMM-yyyy}.xlsx";

    public static void GstSummary(ExcelReport report, DateTime from, DateTime to)
    {
        var reports = Program.Services.GetRequiredService<ReportService>();
        var outward = reports.GstOutwardSummary(from, to);
        var inward = reports.GstInwardSummary(from, to);
        // A row's tax is the sum of CGST, SGST, IGST and cess.
        decimal Tax(GstSummaryRow r) => r.Cgst + r.Sgst + r.Igst + r.Cess;
        var sheet = report.Sheet("GST Summary", "GST Summary", Period(from, to), 7, null);
        // Difference is output less input, so 18,000 on sales and 12,000 on purchases shows 6,000.
        // A negative figure means purchase GST was larger than sales GST.
        report.Figures(sheet,
            new ExcelReport.Figure("GST on sales", outward.Sum(Tax), "Output tax"),
            new ExcelReport.Figure("GST on purchases", inward.Sum(Tax), "Input tax credit"),
            new ExcelReport.Figure("Difference", outward.Sum(Tax) - inward.Sum(Tax), "Sales GST less purchase GST", Highlight: true));
        // One column set serves both tables, and the sheet width of 7 matches it.
        var columns = new[]
        {
            new ExcelReport.Column("HSN / SAC"), new ExcelReport.Column("Taxable (₹)", Kind.Money, Total: true),
            new ExcelReport.Column("CGST (₹)", Kind.Money, Total: true), new ExcelReport.Column("SGST (₹)", Kind.Money, Total: true),
            new ExcelReport.Column("IGST (₹)", Kind.Money, Total: true), new ExcelReport.Column("Cess (₹)", Kind.Money, Total: true),
            new ExcelReport.Column("Total (₹)", Kind.Money, Total: true)
        };
        // Sales come first and purchases second, each under its own heading on the same sheet.
        report.Heading(sheet, "Sales (outward, GSTR-1)");
        report.Table(sheet, columns, outward.Select(r => new object?[] { r.Hsn, r.Taxable, r.Cgst, r.Sgst, r.Igst, r.Cess, r.Total }), "Total");
        report.Heading(sheet, "Purchases (inward, input tax credit)");
        report.Table(sheet, columns, inward.Select(r => new object?[] { r.Hsn, r.Taxable, r.Cgst, r.Sgst, r.Igst, r.Cess, r.Total }), "Total");
        report.Note(sheet, "File returns on the GST portal. File GST in Meltedex checks the period and makes the portal files.");
    }

    /// <summary>
    /// This gives the same text as the other subtitles, but with the invariant culture fixed so
    /// month names do not follow the machine's settings.
    /// </summary>
    private static string Period(DateTime from, DateTime to) =>
        from.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) + " to " + to.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
}
