/*
 * Builds the list of reports the Reports screen offers and says how each one names and writes its
 * Excel file. The fixed table All holds every standard report. BankEntries reads the bank and cash
 * ledgers from MasterDataService and makes one statement row per account, and WithBanks splices
 * those rows in right after the cash book. Shown keeps only rows whose menu key is in the given
 * set and turns the GST summary into a screen-only row outside the regular scheme, and WritePack
 * runs every packable writer in that list into one workbook. Services come from Program.Services
 * when a writer runs, not when the table is built.
 */
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms.Reports;

/// <summary>
/// What each report produces - and what it's even worth offering.
/// </summary>
internal static class ReportCatalog
{
    /// <summary>Each bank is its own Reports row and its own file.
    /// "bank:" + the ledger's id.</summary>
    public const string BankPrefix = "bank:";

    /// <summary>The last row in the list - the way to add another account.</summary>
    public const string NewBankView = "newbank";

    /// <summary>The description a plain statement carries.</summary>
    internal const string BankHint = "Money in and out, with the balance after each entry";

    /// <summary>
    /// GetRequiredService throws when the type is not registered. The writers in All call this
    /// lazily, so a missing registration shows up only when that report is exported.
    /// </summary>
    private static T Service<T>() where T : notnull =>
        Program.Services.GetRequiredService<T>();

    /// <summary>True until there is a bank account with a statement on it.</summary>
    public static bool NoBankYet(IReadOnlyList<ReportEntry> banks) =>
        !banks.Any(b => b.HintText == BankHint);

    /// <summary>Every bank account but Cash, one report each. The two collection heads
    /// come last, and are listed only once they have entries.</summary>
    public static IReadOnlyList<ReportEntry> BankEntries()
    {
        var master = Service<MasterDataService>();
        // Every bank or cash ledger becomes a candidate except the one named Cash, matched in any
        // letter case.
        var lives = master.BankCashLedgers().Where(l => !string.Equals(l.Name, "Cash", StringComparison.OrdinalIgnoreCase)).ToList();
        // Only the two collection ledgers that BankIsNotYet names are sent to LedgersWithEntries,
        // and the result is used as the set of those ids that have postings. If only the card
        // ledger has entries, used holds just its id.
        var used = master.LedgersWithEntries(lives.Where(BankIsNotYet).Select(l => l.Id).ToList());
        // Ordinary banks always stay, and a collection ledger stays only when its id is in used.
        // OrderBy on a bool puts false before true, so real banks come first and collection
        // ledgers last, each part sorted by name ignoring case. With banks "SBI" and "hdfc" and a
        // card ledger that has entries, the order is hdfc, SBI, then the card ledger.
        var banks = lives.Where(l => !BankIsNotYet(l) || used.Contains(l.Id)).OrderBy(BankIsNotYet).ThenBy(l => l.Name, StringComparer.OrdinalIgnoreCase);

        return banks.Select(l =>
        {
            // The label is the ledger name cut at the first " · ", so the part after the separator
            // never shows in the row title or file name.
            var name = ShortName(l.Name);
            // The collection ledgers get their own descriptions, and every other account gets
            // BankHint, which is the text NoBankYet looks for.
            var hint = l.Name == "UPI Collection · यूपीआई" ? "UPI money not linked to a bank account"
                     : l.Name == "Card Collection · कार्ड" ? "Card payments not yet in the bank"
                     : BankHint;

            // The id is BankPrefix plus the ledger id, which is how the form tells a bank row from
            // a fixed one. Each lambda captures its own l, so every row writes only its own
            // ledger's statement for the chosen from and to.
            return new ReportEntry(BankPrefix + l.Id, "cashbook", "money", "",
                ReportTime.Period,
                (from, to) => $"{name} statement - {from:dd-MMM-yyyy} to {to:dd-MMM-yyyy}.xlsx",
                (r, from, to) => ReportSheets.BankStatement(r, l.Id, from, to), true,
                null, null, null, name + " statement", HintText: hint);
        }).ToList();
    }

    /// <summary>
    /// Split on " · " and keep the first piece, trimmed. A name without the separator comes back
    /// whole, trimmed.
    /// </summary>
    public static string ShortName(string ledgerName) =>
        ledgerName.Split(" · ")[0].Trim();

    /// <summary>All of them, with the banks right after the cash book.</summary>
    public static IReadOnlyList<ReportEntry> WithBanks(IReadOnlyList<ReportEntry> banks)
    {
        // Works on a copy, so the shared static table All is never changed.
        var list = All.ToList();
        // FindIndex returns -1 when no "cashbook" row exists, and the banks then go to the very
        // front at index 0.
        var daybook = list.FindIndex(e => e.Id == "cashbook");
        // With the cash book at index k, the bank rows land at k+1 onward, in the order
        // BankEntries gave them.
        list.InsertRange(daybook + 1, banks);
        return list;
    }

    /// <summary>
    /// When banks is omitted, only the fixed table is filtered.
    /// </summary>
    public static IReadOnlyList<ReportEntry> Shown(IEnumerable<string> menuKeys, GstScheme? scheme, IReadOnlyList<ReportEntry>? banks = null)
    {
        // The set compares ordinally, so a menu key must match exactly, including letter case.
        var menu = menuKeys.ToHashSet(StringComparer.Ordinal);
        // Rows whose menu key is missing are dropped entirely, and the rest keep the WithBanks
        // order. The with expression makes a changed copy, so All keeps its exportable GST
        // summary. A null scheme, as when there is no current company, also counts as not Regular.
        return WithBanks(banks ?? Array.Empty<ReportEntry>()).Where(e => menu.Contains(e.MenuKey)).Select(e =>
            // A report the scheme does not use - the GST summary outside the regular scheme - stays on
            // the list, but only on screen.
            e.Id == "gstsummary" && scheme != GstScheme.Regular
                ? e with { Time = ReportTime.ScreenOnly, Write = null, FileName = null, InPack = false, ScreenOnlyKey = "Reports_ExcelOnScreen" }
                : e).ToList();
    }

    /// <summary>
    /// Writers run in the order of shown, all into the caller's single report. A row that is marked
    /// for the pack but has no writer is skipped.
    /// </summary>
    public static void WritePack(ExcelReport report, IEnumerable<ReportEntry> shown, DateTime from, DateTime to)
    {
        foreach (var entry in shown.Where(e => e.InPack && e.Write != null))
            entry.Write!(report, from, to);
    }

    /// <summary>
    /// Both dates are formatted as dd-MMM-yyyy: a two-digit day, a short month name and a
    /// four-digit year.
    /// </summary>
    public static string PackFile(DateTime from, DateTime to) =>
        $"Month-end pack - {from:dd-MMM-yyyy} to {to:dd-MMM-yyyy}.xlsx";

    /// <summary>
    /// Each pair is a group key and the text key of its title. Every group used by a row in All,
    /// and "money" used by the bank rows, appears here.
    /// </summary>
    public static readonly (string Key, string TitleKey)[] Groups =
    {
        ("sales", "Reports_GroupSales"), ("purchases", "Reports_GroupPurchases"), ("stock", "Stock"),
        ("money", "Reports_GroupMoney"), ("gst", "GST"), ("other", "Reports_GroupOther"),
    };

    /// <summary>
    /// Period rows use both dates, and AsOn rows use only the end date. Now rows ignore the dates
    /// and stamp DateTime.Today into the file name. ScreenOnly rows have no file name or writer, so
    /// nothing ever exports them. The order list looks 30 days ahead and the expiry report 90 days.
    /// Rows marked InPack: false are left out of the month-end pack.
    /// </summary>
    public static readonly IReadOnlyList<ReportEntry> All = new[]
    {
        new ReportEntry("saleslist", "saleslist", "sales", "Reports_HintSalesList", ReportTime.Period, ReportSheets.SalesListFile,
            (r, from, to) => ReportSheets.SalesList(r, from, to, null, SalesListScope.GstOnly)),

        new ReportEntry("salesreturns", "returnlist", "sales", "Reports_HintSalesReturns", ReportTime.Period, ReportSheets.SalesReturnsFile,
            (r, from, to) => ReportSheets.SalesReturns(r, from, to, null)),

        // The money owed TO you - the mirror of Payables. This is what most people mean when
        // they say "outstanding".
        new ReportEntry("receivables", "outstanding", "sales", "Reports_HintReceivables", ReportTime.Now,
            (_, _) => OperationalReportExcel.OutstandingFile(true), (r, _, _) => OperationalReportExcel.WriteOutstanding(r, Service<SettlementService>(), true),
            TitleKey: "Reports_TitleReceivables", ScreenView: "receive"),

        new ReportEntry("purchaselist", "purchaselist", "purchases", "Reports_HintPurchaseList", ReportTime.Period, ReportSheets.PurchaseListFile,
            (r, from, to) => ReportSheets.PurchaseList(r, from, to)),

        new ReportEntry("purchasereturns", "purchasereturnlist", "purchases", "Reports_HintPurchaseReturns", ReportTime.Period, ReportSheets.PurchaseReturnsFile,
            (r, from, to) => ReportSheets.PurchaseReturns(r, from, to)),

        new ReportEntry("payables", "outstanding", "purchases", "Reports_HintPayables", ReportTime.Now,
            (_, _) => OperationalReportExcel.OutstandingFile(false), (r, _, _) => OperationalReportExcel.WriteOutstanding(r, Service<SettlementService>(), false),
            TitleKey: "Reports_TitlePayables", ScreenView: "purchase"),

        new ReportEntry("orderlist", "orderlist", "purchases", "Reports_HintOrderList", ReportTime.Now,
            (from, to) => $"Order List - 30 days - {DateTime.Today:dd-MMM-yyyy}.xlsx",
            (r, _, _) => OperationalReportExcel.WriteOrderList(r, Service<PurchasePlanningService>(), 30), InPack: false),

        new ReportEntry("stocksummary", "stocksummary", "stock", "Reports_HintStockSummary", ReportTime.Now,
            (_, _) => ReportSheets.StockSummaryFile(), (r, _, _) => ReportSheets.StockSummary(r)),

        new ReportEntry("stockledger", "stockledger", "stock", "Reports_HintStockLedger", ReportTime.ScreenOnly,
            null, null, InPack: false, ScreenOnlyKey: "Reports_ExcelOneItem"),

        new ReportEntry("expiry", "expiry", "stock", "Reports_HintExpiry", ReportTime.Now,
            (from, to) => $"Expiry Report - 90 days - {DateTime.Today:dd-MMM-yyyy}.xlsx",
            (r, _, _) => OperationalReportExcel.WriteExpiry(r, Service<BatchService>(), 90), InPack: false),

        new ReportEntry("daybook", "daybook", "money", "Reports_HintDayBook", ReportTime.Period,
            (from, to) => $"Day Book - {from:dd-MMM-yyyy} to {to:dd-MMM-yyyy}.xlsx",
            (r, from, to) => OperationalReportExcel.WriteDayBook(r, Service<ReportService>(), from, to, DayBookFilter.All, null)),

        // One account over a date range - the statement a cash or bank account is asked for,
        // with the opening and running balance.
        new ReportEntry("cashbook", "cashbook", "money", "Reports_HintCashBook", ReportTime.Period,
            ReportSheets.CashBookFile, ReportSheets.CashBook),

        new ReportEntry("ledgers", "accounts", "money", "Reports_HintLedgers", ReportTime.ScreenOnly,
            null, null, InPack: false, ScreenOnlyKey: "Reports_ExcelOneAccount"),

        new ReportEntry("expensesdue", "outstanding", "money", "Reports_HintExpensesDue", ReportTime.Now,
            (_, _) => $"Outstanding Expenses - {DateTime.Today:dd-MMM-yyyy}.xlsx",
            (r, _, _) => OperationalReportExcel.WriteExpenseOutstanding(r, Service<ExpenseService>()),
            InPack: false, TitleKey: "Reports_TitleExpensesDue", ScreenView: "expense"),

        new ReportEntry("pnl", "pnl", "money", "Reports_HintProfitLoss", ReportTime.AsOn,
            (from, to) => $"Profit and Loss - {to:dd-MMM-yyyy}.xlsx", (r, _, to) => FinancialReportExcel.WriteProfitLoss(r, Service<ReportService>(), to)),

        new ReportEntry("trialbalance", "trialbalance", "money", "Reports_HintTrialBalance", ReportTime.AsOn,
            (from, to) => $"Trial Balance - {to:dd-MMM-yyyy}.xlsx", (r, _, to) => FinancialReportExcel.WriteTrialBalance(r, Service<ReportService>(), to)),

        new ReportEntry("balancesheet", "balancesheet", "money", "Reports_HintBalanceSheet", ReportTime.AsOn,
            (from, to) => $"Balance Sheet - {to:dd-MMM-yyyy}.xlsx", (r, _, to) => FinancialReportExcel.WriteBalanceSheet(r, Service<ReportService>(), to), InPack: false),

        new ReportEntry("gstsummary", "gstsummary", "gst", "Reports_HintGstSummary", ReportTime.Period,
            ReportSheets.GstSummaryFile, ReportSheets.GstSummary),

        new ReportEntry("gstr2b", "gstr2b", "gst", "Reports_HintGstr2b", ReportTime.ScreenOnly, null, null, InPack: false, ScreenOnlyKey: "Reports_ExcelPortalFile"),

        new ReportEntry("itcreversal", "itcreversal", "gst", "Reports_HintItcReversal", ReportTime.ScreenOnly, null, null, InPack: false, ScreenOnlyKey: "Reports_ExcelOnScreen"),

        new ReportEntry("audit", "audit", "other", "Reports_HintAudit", ReportTime.Period,
            (from, to) => $"Audit Log - {from:dd-MMM-yyyy} to {to:dd-MMM-yyyy}.xlsx",
            (r, from, to) => OperationalReportExcel.WriteAuditLog(r, Service<AuditService>(), new AuditSearchFilter(from, to, null, null, null, null, null)), InPack: false),
    };

    /// <summary>
    /// The two collection ledgers are recognised by exact full name, including the text after " ·
    /// ". A ledger with any other spelling is treated as an ordinary bank.
    /// </summary>
    internal static bool BankIsNotYet(Ledger l) =>
        l.Name == "UPI Collection · यूपीआई" || l.Name == "Card Collection · कार्ड";
}
