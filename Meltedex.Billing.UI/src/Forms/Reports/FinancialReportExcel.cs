/*
 * Builds Excel workbooks for the trial balance, profit and loss, and balance sheet, each as on a
 * given date. Each report has a public entry that passes a file name and a writer to
 * ExcelReport.Export. Each also has a Write method that takes its figures from ReportService and
 * lays out one sheet: a titled header, a strip of headline figures, then one or more tables.
 */
using System.Globalization;
using System.Windows.Forms;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms.Reports;

/// <summary>Excel exports of the financial reports. Read-only: it writes a workbook and changes nothing.</summary>
internal static class FinancialReportExcel
{
    /// <summary>
    /// Subtitle shown under each sheet title. The invariant culture keeps month names in English
    /// whatever the user's culture.
    /// </summary>
    private static string AsOn(DateTime upto) =>
        $"As on {upto.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)}";

    // Trial balance
    public static void TrialBalance(IWin32Window owner, ReportService reports, DateTime upto) =>
        ExcelReport.Export(owner, $"Trial Balance - {upto:dd-MMM-yyyy}.xlsx", report => WriteTrialBalance(report, reports, upto));

    public static void WriteTrialBalance(ExcelReport report, ReportService reports, DateTime upto)
    {
        List<TrialBalanceRow> rows = reports.TrialBalance(upto);
        ClosedXML.Excel.IXLWorksheet sheet = report.Sheet("Trial Balance", "Trial Balance", AsOn(upto),
            columns: 4);

        decimal debit = rows.Sum(x => x.Debit);
        decimal credit = rows.Sum(x => x.Credit);
        // Debit and credit count as tallied when they differ by less than 0.01. A gap of 0.005
        // reads Tallied, while 0.01 reads Does not tally, and the figure's last argument is then
        // true.
        const decimal tally = 0.01m;
        report.Figures(sheet,
        [
            new ExcelReport.Figure("Total debit", debit),
            new ExcelReport.Figure("Total credit", credit),
            new ExcelReport.Figure("Difference", Math.Abs(debit - credit), Math.Abs(debit - credit) < tally ? "Tallied" : "Does not tally - check entries", Math.Abs(debit - credit) >= tally)
        ]);

        // Zero debit or credit amounts are written as blank cells, so each ledger shows only the
        // side it falls on.
        report.Table(sheet,
            [
                new ExcelReport.Column("Ledger", ExcelReport.Kind.Text, false, 38),
                new ExcelReport.Column("Group", ExcelReport.Kind.Text, false, 26),
                new ExcelReport.Column("Debit (₹)", ExcelReport.Kind.Money, true),
                new ExcelReport.Column("Credit (₹)", ExcelReport.Kind.Money, true)
            ],
            rows.Select(r => new object?[] { r.Ledger, r.Group, r.Debit == 0 ? null : r.Debit, r.Credit == 0 ? null : r.Credit }),
            totalLabel: "Grand total");
    }

    // Profit & loss
    public static void ProfitLoss(IWin32Window owner, ReportService reports, DateTime upto) =>
        ExcelReport.Export(owner, $"Profit and Loss - {upto:dd-MMM-yyyy}.xlsx", report => WriteProfitLoss(report, reports, upto));

    public static void WriteProfitLoss(ExcelReport report, ReportService reports, DateTime upto)
    {
        ProfitLossResult result = reports.ProfitAndLoss(upto);
        ClosedXML.Excel.IXLWorksheet sheet = report.Sheet("Profit & Loss", "Profit & Loss", AsOn(upto), columns: 3);

        // The net result is shown as a positive amount labelled by its sign: a NetProfit of -1200
        // appears as Net loss 1200.
        report.Figures(sheet,
        [
            new ExcelReport.Figure("Income", result.Incomes.Sum(x => x.Amount)),
            new ExcelReport.Figure("Gross profit", result.GrossProfit),
            new ExcelReport.Figure(result.NetProfit >= 0 ? "Net profit" : "Net loss", Math.Abs(result.NetProfit), null, true)
        ]);

        // The main table lists incomes, then closing stock as one trading adjustment row, then
        // expenses, each tagged in the Section column.
        var body = new List<object?[]>();
        body.AddRange(result.Incomes.Select(x => new object?[] { "Income", x.Name, x.Amount }));
        body.Add(new object?[] { "Trading adjustment", "Stock still on hand (not sales income)", result.ClosingStock });
        body.AddRange(result.Expenses.Select(x => new object?[] { "Expense", x.Name, x.Amount }));
        report.Table(sheet,
            [
                new ExcelReport.Column("Section", ExcelReport.Kind.Text, false, 20),
                new ExcelReport.Column("Particulars", ExcelReport.Kind.Text, false, 42),
                new ExcelReport.Column("Amount (₹)", ExcelReport.Kind.Money)
            ],
            body,
            totalLabel: "Total");

        // A second table repeats gross profit and the net result under its own heading, using the
        // same sign-based label as the headline strip.
        report.Heading(sheet, "Result");
        report.Table(sheet,
            [
                new ExcelReport.Column("Section", ExcelReport.Kind.Text, false, 20),
                new ExcelReport.Column("Particulars", ExcelReport.Kind.Text, false, 42),
                new ExcelReport.Column("Amount (₹)", ExcelReport.Kind.Money)
            ],
            [
                ["Result", "Gross profit", result.GrossProfit],
                ["Result", result.NetProfit >= 0 ? "Net profit" : "Net loss", Math.Abs(result.NetProfit)]
            ],
            totalLabel: "Total");
    }

    // Balance sheet
    public static void BalanceSheet(IWin32Window owner, ReportService reports, DateTime upto) =>
        ExcelReport.Export(owner, $"Balance Sheet - {upto:dd-MMM-yyyy}.xlsx", report => WriteBalanceSheet(report, reports, upto));

    public static void WriteBalanceSheet(ExcelReport report, ReportService reports, DateTime upto)
    {
        BalanceSheetResult result = reports.BalanceSheet(upto);
        ClosedXML.Excel.IXLWorksheet sheet = report.Sheet("Balance Sheet", "Balance Sheet", AsOn(upto), columns: 3);

        const decimal settle = 0.01m;
        // The gap is the absolute difference, and the sheet counts as balanced when it is below
        // 0.01.
        decimal gap = Math.Abs(result.TotalAssets - result.TotalLiabilities);
        report.Figures(sheet,
        [
            new ExcelReport.Figure("Total liabilities", result.TotalLiabilities),
            new ExcelReport.Figure("Total assets", result.TotalAssets),
            new ExcelReport.Figure("Difference", gap, gap < settle ? "Balanced" : "Does not balance", gap >= settle)
        ]);

        // Both balance sheet tables use these columns; the narrow untitled third column stays
        // empty on every row.
        var columns = new[]
        {
            new ExcelReport.Column("Particulars", ExcelReport.Kind.Text, false, 46),
            new ExcelReport.Column("Amount (₹)", ExcelReport.Kind.Money),
            new ExcelReport.Column("", ExcelReport.Kind.Text, false, 4)
        };

        report.Heading(sheet, "Liabilities");
        var liabilities = result.Liabilities.Select(x => new object?[] { x.Name, x.Amount, null }).ToList();
        // Net profit is added to liabilities only when positive; a zero or negative value adds no
        // row here.
        if (result.ReportedNetProfit > 0) liabilities.Add(new object?[] { "Net profit", result.ReportedNetProfit, null });
        // The override keyed 1 targets the Amount column of the total row, setting
        // TotalLiabilities from the report service so it matches the headline figure.
        report.Table(sheet, columns, liabilities, "Total liabilities", totalOverrides: new Dictionary<int, object?> { [1] = result.TotalLiabilities });

        report.Heading(sheet, "Assets");
        var assets = result.Assets.Select(x => new object?[] { x.Name, x.Amount, null }).ToList();
        // Closing stock is always listed under assets, even when it is zero.
        assets.Add(new object?[] { "Closing stock", result.ClosingStock, null });
        if (result.NetLoss > 0) assets.Add(new object?[] { "Net loss", result.NetLoss, null });
        report.Table(sheet, columns, assets, "Total assets", totalOverrides: new Dictionary<int, object?> { [1] = result.TotalAssets });
    }
}
