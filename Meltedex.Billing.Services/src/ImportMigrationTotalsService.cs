/*
 * Totals the imported opening position from items, parties, ledgers and opening invoices, then
 * compares it with amounts entered from the old system. CheckAsync validates those amounts, loads
 * the import plan, calls ReadAsync and collects difference messages. It then saves the check time
 * and a JSON copy of the review on the plan in one SaveChangesAsync. ReadAsync reads without
 * change tracking and saves nothing.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>Reads Meltedex's migration position so it can be tied to the old system.</summary>
public static class ImportMigrationTotalsService
{
    public static async Task<Totals> ReadAsync(
        BillingDbContext db, int companyId, CancellationToken ct = default)
    {
        // The result is discarded; the ternary only throws when no company has this id, before any
        // totals are read.
        _ = await db.Companies.AsNoTracking().AnyAsync(x => x.Id == companyId, ct)
            ? true
            : throw new InvalidOperationException("This shop was not found.");
        // Service items are left out, so only goods add to the stock value.
        var stockValue = await db.Items.AsNoTracking().Where(x => !x.IsService).Select(x => x.OpeningStockValue).ToListAsync(ct);
        // Debit party balances sum to Receivables and credit balances to Payables, both as
        // positive amounts.
        var receivables = await db.Parties.AsNoTracking().Select(x =>
            new { x.OpeningBalance, x.OpeningBalanceType }).ToListAsync(ct);
        var ledgers = await db.Ledgers.AsNoTracking().Select(x =>
            new { x.OpeningBalance, x.OpeningBalanceType }).ToListAsync(ct);
        var unpaidSales = await db.SalesInvoices.AsNoTracking()
            .Where(x => x.IsOpeningDocument).Select(x => x.GrandTotal).ToListAsync(ct);
        var unpaidPurchases = await db.PurchaseInvoices.AsNoTracking()
            .Where(x => x.IsOpeningDocument).Select(x => x.GrandTotal).ToListAsync(ct);
        // Rows are summed in memory after loading, and an empty table gives zero for that total.
        return new Totals(
            stockValue.Sum(),
            receivables.Where(x => x.OpeningBalanceType == BalanceType.Debit).Sum(x => x.OpeningBalance),
            receivables.Where(x => x.OpeningBalanceType == BalanceType.Credit).Sum(x => x.OpeningBalance),
            ledgers.Where(x => x.OpeningBalanceType == BalanceType.Debit).Sum(x => x.OpeningBalance),
            ledgers.Where(x => x.OpeningBalanceType == BalanceType.Credit).Sum(x => x.OpeningBalance),
            unpaidSales.Sum(), unpaidPurchases.Sum());
    }

    public static async Task<Review> CheckAsync(
        BillingDbContext db, int companyId, Expected expected, DateTime checkedAtUtc,
        CancellationToken ct = default)
    {
        decimal[] expectedValues = [
            expected.StockValue, expected.Receivables, expected.Payables,
            expected.TrialDebit ?? 0, expected.TrialCredit ?? 0,
        ];
        // A missing trial total counts as zero here and passes. 10.005 fails because rounding to
        // two places changes it.
        if (expectedValues.Any(x => x < 0 || decimal.Round(x, 2) != x))
            throw new ArgumentException(
                "Enter non-negative amounts with at most two decimal places.", nameof(expected));
        // SingleAsync throws if there is no import plan or more than one, before anything is read
        // or saved.
        var plan = await db.ImportMigrationPlans.SingleAsync(x => x.CompanyId == companyId, ct);
        var actual = await ReadAsync(db, companyId, ct);
        var differences = new List<string>();
        void Check(string name, decimal? oldValue, decimal meltedexValue)
        {
            // A null expected value is skipped, so that figure is not compared.
            if (!oldValue.HasValue) return;
            var difference = Math.Abs(oldValue.Value - meltedexValue);
            // A gap of up to 0.01 passes: expected 1000.00 against 1000.01 adds nothing, but
            // against 1000.03 it adds "differs by ₹0.03".
            if (difference > 0.01m)
                differences.Add($"{name} differs by ₹{difference:0.00}");
        }
        Check("Stock value", expected.StockValue, actual.StockValue);
        Check("Receivables", expected.Receivables, actual.Receivables);
        Check("Payables", expected.Payables, actual.Payables);
        Check("Trial balance debit", expected.TrialDebit, actual.TrialDebit);
        Check("Trial balance credit", expected.TrialCredit, actual.TrialCredit);
        // These checks compare Meltedex's own totals exactly, with no tolerance.
        if (actual.TrialDebit != actual.TrialCredit)
            differences.Add("Meltedex's opening trial balance does not tally.");
        if (actual.Receivables != actual.UnpaidSales)
            differences.Add("Customer unpaid bills do not equal customer opening balances.");
        if (actual.Payables != actual.UnpaidPurchases)
            differences.Add("Supplier unpaid bills do not equal supplier opening balances.");
        // A step with no save time is reported even when every amount matches.
        if (plan.ItemsSavedAtUtc is null || plan.StockSavedAtUtc is null ||
            plan.PartiesSavedAtUtc is null || plan.OutstandingSavedAtUtc is null ||
            plan.LedgersSavedAtUtc is null)
            differences.Add("Some import steps have not been added yet.");
        var review = new Review(expected, actual, differences, checkedAtUtc);
        // The time and review are stored even when differences were found.
        plan.TotalsCheckedAtUtc = checkedAtUtc;
        plan.TotalsReviewJson = JsonSerializer.Serialize(review);
        await db.SaveChangesAsync(ct);
        return review;
    }

    public sealed record Totals(
        decimal StockValue, decimal Receivables, decimal Payables,
        decimal TrialDebit, decimal TrialCredit, decimal UnpaidSales, decimal UnpaidPurchases);
    /// <summary>
    /// Trial totals are optional, and the comparison skips them when they are null.
    /// </summary>
    public sealed record Expected(
        decimal StockValue, decimal Receivables, decimal Payables,
        decimal? TrialDebit = null, decimal? TrialCredit = null);
    public sealed record Review(
        Expected Expected, Totals Actual, IReadOnlyList<string> Differences, DateTime CheckedAtUtc);
}
