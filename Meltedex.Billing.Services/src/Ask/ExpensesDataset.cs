/*
 * Builds a reporting dataset of expense vouchers on the generic ask-dataset base. The constructor
 * registers measures and dimensions as lambdas over each row, and the overrides supply the rows,
 * the row counts and the labels. Rows streams non-draft vouchers in the date window from the one
 * shared query. When the unpaid measure or the payment status is needed, it first totals posted
 * payments per voucher, so each row's Paid is set before any measure or dimension reads it.
 * Cancelled vouchers stay in the rows and are told apart by IsCancelled.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Data;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services.Ask;

/// <summary>Operational expense vouchers.
/// <c>amount</c> is the gross incl. GST; <c>count</c> counts entries;
/// <c>unpaid</c> is the voucher's residual after what was paid at entry and its posted payments.</summary>
public sealed class ExpensesDataset : AskDataset<ExpenseRow>
{
    public ExpensesDataset()
    {
        Sum("amount", r => r.Total);
        // Input tax adds to the measure only when the voucher claims it; otherwise the voucher
        // adds zero.
        Sum("gstItc", r => r.ClaimInputTax ? r.Tax : 0);
        // Each voucher adds 1, so the measure is the number of vouchers in a group.
        Sum("count", _ => 1);
        // Residual from the ledger, never read back off a derived column.
        Sum("unpaid", r => Math.Max(0, r.Total - r.Paid));
        ComputedOnlyFor(["unpaid"], ["unpaid"]);

        Dimension("expenseHead", r => Id(r.HeadId), AskEntityKind.ExpenseHead);

        // A tolerance of 0.005 absorbs rounding. With Total 100, Paid 99.996 is "paid", Paid 0.004
        // is "unpaid" and Paid 50 is "partPaid".
        Dimension("paidStatus", r =>
            r.Paid >= r.Total - 0.005m ? "paid"
                : r.Paid <= 0.005m ? "unpaid" : "partPaid");

        Dimension("supplier", r => Id(r.PartyId), AskEntityKind.Supplier);
        // The "e:" prefix matches GrainOf and the prefix passed to AskLabels.Vouchers, so document
        // keys line up with the grain and with their labels.
        Dimension("document", r => "e:" + r.Id);
    }

    public override string Name => "expenses";
    public override IReadOnlyList<string> DefaultMeasures => ["amount", "count"];
    public override string Headline => "amount";
    public override IReadOnlyList<string> TieBreak => ["count"];

    public override (string Count, string Value)? CancelledSummary => ("count", "amount");

    public override string Grain => "document";

    protected override DateTime DateOf(ExpenseRow row) => row.Date;
    protected override bool IsCancelled(ExpenseRow row) => row.Cancelled;
    protected override string GrainOf(ExpenseRow row) => "e:" + row.Id;

    /// <summary>The screen's immovable frame — non-draft, in the window, voids included so the
    /// summary can face them. One clause: every place that builds this is the same query by
    /// construction.</summary>
    static IQueryable<ExpenseRow> Entries(BillingDbContext db, DateTime from, DateTime end)
        => db.ExpenseEntries
            .Where(e => e.ExpenseDate >= from && e.ExpenseDate < end
                     && e.Status != InvoiceStatus.Draft)
            .Select(e => new ExpenseRow
            {
                Id = e.Id,
                Date = e.ExpenseDate,
                HeadId = e.ExpenseLedgerId,
                PartyId = e.PartyId,
                Cancelled = e.Status == InvoiceStatus.Cancelled,
                Total = e.TotalAmount,
                ClaimInputTax = e.ClaimInputTax,
                Tax = e.CgstAmount + e.SgstAmount + e.IgstAmount,
                PaidNow = e.PaidNowAmount,
            });

    /// <summary>
    /// Counts the same filtered query that Rows streams, so cancelled vouchers are included.
    /// Entries compares with &lt;, so the bound from DocumentRules.End is exclusive.
    /// </summary>
    protected override Task<long> CountRows(BillingDbContext db, DateTime from, DateTime to,
        CancellationToken ct) => Entries(db, from, DocumentRules.End(to)).LongCountAsync(ct);

    protected override IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Anchors)>
        EntityLabels(BillingDbContext db, string dimension, IReadOnlyCollection<string> keys)
        => dimension switch
        {
            "expenseHead" => AskLabels.Ledgers(db, keys),
            "supplier" => AskLabels.Parties(db, keys),
            "document" => AskLabels.Vouchers(keys, ids => db.ExpenseEntries.AsNoTracking()
                .Where(e => ids.Contains(e.Id))
                .Select(e => new { e.Id, e.ExpenseNumber })
                .ToList()
                .Select(e => (e.Id, (string?)e.ExpenseNumber)), "e:", null),
            "paidStatus" => keys.ToDictionary(k => k, k => (k switch
            {
                "paid" => "Paid",
                "unpaid" => "Unpaid",
                _ => "Part paid",
            }, (IReadOnlyList<string>)AskLabels.None)),
            _ => AskLabels.AsIs(keys),
        };

    protected override async IAsyncEnumerable<ExpenseRow> Rows(
        BillingDbContext db, DateTime from, DateTime to, AskScan scan,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        DateTime end = DocumentRules.End(to);

        // Payments are loaded only when the unpaid measure, a paidStatus grouping or a paidStatus
        // filter needs them. Otherwise paid stays null and Paid is just PaidNow.
        Dictionary<int, decimal>? paid = null;
        if (scan.Needs.Contains("unpaid")
            || scan.GroupBy.Contains("paidStatus")
            || scan.Filters.Any(f => f.Field == "paidStatus"))
        {
            paid = new();
            // This stays an unexecuted query, so Contains becomes a subquery over the same voucher
            // window instead of a list held in memory.
            IQueryable<int> ids = Entries(db, from, end).Select(e => e.Id);
            var payments = db.ExpensePayments.AsNoTracking()
                .Where(p => p.Status == InvoiceStatus.Active && ids.Contains(p.ExpenseEntryId))
                .Select(p => new { p.ExpenseEntryId, p.Amount });

            // Adds up several payments for one voucher, with GetValueOrDefault starting from 0.
            // For example, payments of 30 and 20 give 50.
            await foreach (var cmd in Supporting(payments, scan, ct))
                paid[cmd.ExpenseEntryId] = paid.GetValueOrDefault(cmd.ExpenseEntryId) + cmd.Amount;
        }

        // Runs the window query again. A voucher with no posted payments adds 0, so its Paid
        // equals PaidNow.
        await foreach (ExpenseRow row in Entries(db, from, end).AsNoTracking().AsAsyncEnumerable()
            .WithCancellation(ct))
        {
            // What was paid at entry plus the posted payments against the voucher.
            row.Paid = row.PaidNow + (paid?.GetValueOrDefault(row.Id) ?? 0m);
            yield return row;
        }
    }
}
