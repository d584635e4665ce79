/*
 * Turns completed sales, credit notes, ITC-eligible purchases and debit notes, claimed expenses
 * and posted or filed ITC reversals into GST rows, then registers the measures and dimensions
 * computed over them. Rows streams one source after another, and each line passes through Expand,
 * which gives a taxable row plus one row per non-zero head, with notes and reversals negated.
 * CountRows applies the same document filters to estimate the row count in advance. RefusalAsync
 * checks the company's scheme periods before any of this runs. The scan's direction grouping and
 * filters decide which side carries the taxable measure and the plain per-head sums.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// Ask's GST dataset: outward tax (sales invoices, less credit notes) against inward credit (eligible purchase
/// invoices, less eligible debit notes, plus claimed manual expenses, less ITC reversals), one row per document
/// line for its taxable value and one per non-zero head (CGST/SGST/IGST/CESS).
///
/// <para><c>payable = Σ max(0, output.h − input.h)</c>, <c>carryForward = Σ max(0, input.h − output.h)</c>
/// — per-head, never net of the other heads.</para>
/// </summary>
public sealed class GstDataset : AskDataset<GstRow>
{
    /// <summary>
    /// These strings must match the head names Expand emits; the derived measures loop over this
    /// array to pair output and input per head.
    /// </summary>
    private static readonly string[] Heads = { "cgst", "sgst", "igst", "cess" };

    public GstDataset()
    {
        // outputTax and itc ignore OnAskedSide, so both totals stay complete whichever side the
        // scan asks for.
        Sum("outputTax", r => r.Direction == "outward" ? r.Tax : 0m);
        Sum("itc", r => r.Direction == "inward" ? r.Tax : 0m);
        Sum("taxable", r => r.OnAskedSide ? r.Taxable : 0m);
        foreach (var h in Heads)
        {
            var captured = h;
            // The plain head measures honour OnAskedSide, while the output and input variants
            // below always count their whole side, so payable and carryForward stay correct under
            // a direction filter.
            Sum(captured, r => r.OnAskedSide && r.Head == captured ? r.Tax : 0m);           // filtered (on-side only)
            Sum("output." + captured, r => r.Direction == "outward" && r.Head == captured ? r.Tax : 0m);
            Sum("input." + captured, r => r.Direction == "inward" && r.Head == captured ? r.Tax : 0m);
        }

        // Per-head payable, summed — never clamp the net first (see the type doc).
        Derived(
            "payable",
            v => Heads.Sum(h => Math.Max(0m, (v("output." + h) ?? 0m) - (v("input." + h) ?? 0m))));
        // Example: output CGST 100 and input CGST 60, with output IGST 0 and input IGST 50, give
        // payable 40 and carryForward 50. Netting the totals first would give 150 against 110, so
        // payable would be 40 and carryForward 0, which hides the IGST credit.
        Derived(
            "carryForward",
            v => Heads.Sum(h => Math.Max(0m, (v("input." + h) ?? 0m) - (v("output." + h) ?? 0m))));

        Dimension("direction", r => r.Direction);
        Dimension("head", r => r.Head);
        // Blank HSNs become "-" in Expand, and reversal rows carry a null HSN.
        Dimension("hsn", r => r.Hsn);
        // Rates are keyed with at most two decimals in invariant culture, so 18m becomes "18" and
        // 2.5m becomes "2.5". Reversal rows have a null rate and so a null key.
        Dimension(
            "rate",
            r => r.Rate is { } rate ? rate.ToString("0.##", CultureInfo.InvariantCulture) : null,
            null,
            false,
            true);
    }

    public override string Name => "gst";

    public override IReadOnlyList<string> DefaultMeasures => new[] { "outputTax", "itc", "payable", "carryForward" };

    public override string Headline => "payable";

    public override string Grain => "document";

    protected override DateTime DateOf(GstRow row) => row.Date;

    /// <summary>
    /// Document keys carry a source prefix such as "sb:" or "cn:", so equal ids from different
    /// tables stay distinct at document grain.
    /// </summary>
    protected override string GrainOf(GstRow row) => row.Document;

    /// <summary>Refuses the period unless the company was a Regular GST filer on at least one of its bounds or
    /// scheme boundaries inside it.</summary>
    public override async Task<string?> RefusalAsync(BillingDbContext db, AskResolvedPeriod period, CancellationToken ct)
    {
        // Reads only the first company row with its scheme periods. With no company the period is
        // never refused.
        var company = await db.Companies.AsNoTracking().Include(c => c.GstSchemePeriods)
            .FirstOrDefaultAsync(ct);
        if (company is null) return null;
        // Candidates are the period bounds, each scheme start, and the day after each scheme end,
        // so a scheme that begins mid-period is sampled.
        var bounds = new List<DateTime> { period.From, period.To };
        foreach (var schemePeriod in company.GstSchemePeriods)
        {
            bounds.Add(schemePeriod.EffectiveFrom.Date);
            if (schemePeriod.EffectiveTo is { } t)
                bounds.Add(t.Date.AddDays(1));
        }
        // Only candidates inside the period are tested. For example, a quarter spent under another
        // scheme until mid-May and Regular from the next day is allowed, because that next day is
        // a candidate resolving to Regular.
        return bounds.Where(d => d >= period.From && d <= period.To)
            .Any(d => GstSchemePeriodPolicy.ForDocument(company, d).GstScheme == GstScheme.Regular)
            ? null
            : "gst_not_regular";
    }

    /// <summary>Each document line expands to a taxable row plus up to four head rows; each reversal to up to
    /// four head rows.</summary>
    protected override async Task<long> CountRows(BillingDbContext db, DateTime from, DateTime to, CancellationToken ct)
    {
        // End(to) is used as an exclusive upper bound, matching the filters in Rows.
        var end = DocumentRules.End(to);
        var lines = await db.SalesInvoiceItems.LongCountAsync(l
                => l.SalesInvoice.Status == InvoiceStatus.Active && l.SalesInvoice.InvoiceDate >= from && l.SalesInvoice.InvoiceDate < end, ct)
            + await db.CreditNoteItems.LongCountAsync(l
                => l.CreditNote.Status == InvoiceStatus.Active && l.CreditNote.NoteDate >= from && l.CreditNote.NoteDate < end, ct)
            + await db.PurchaseInvoiceItems.LongCountAsync(l
                => l.PurchaseInvoice.Status == InvoiceStatus.Active && l.PurchaseInvoice.IsInputTaxCreditEligible
                    && l.PurchaseInvoice.InvoiceDate >= from && l.PurchaseInvoice.InvoiceDate < end, ct)
            + await db.DebitNoteItems.LongCountAsync(l
                => l.DebitNote.Status == InvoiceStatus.Active && l.DebitNote.IsInputTaxCreditEligible
                    && l.DebitNote.NoteDate >= from && l.DebitNote.NoteDate < end, ct)
            + await db.ExpenseEntries.LongCountAsync(e
                => e.Status == InvoiceStatus.Active && e.ClaimInputTax && e.ExpenseDate >= from && e.ExpenseDate < end, ct);
        // Reversals are counted across every return period, because Rows filters them by month
        // only after loading.
        var reversals = await db.ItcReversals.LongCountAsync(r
            => (r.Status == ItcReversalStatus.Posted || r.Status == ItcReversalStatus.Reversed) && r.ReturnPeriod != null, ct);
        // Each line yields at most five rows and each reversal at most four, since zero heads are
        // skipped. The result is an upper bound: 10 lines and 3 reversals give 62.
        return lines * 5 + reversals * 4;
    }

    protected override IReadOnlyDictionary<string, (string, IReadOnlyList<string>)> EntityLabels(
        BillingDbContext db, string dimension, IReadOnlyCollection<string> keys)
    {
        switch (dimension)
        {
            case "head":
                // A head key such as "cgst" is shown as "CGST".
                return keys.ToDictionary(k => k, k => (k.ToUpperInvariant(), AskLabels.None));
            case "rate":
                // A rate key "18" is shown as "18%".
                return keys.ToDictionary(k => k, k => (k + "%", AskLabels.None));
            case "direction":
                return keys.ToDictionary(k => k, k => (k == "outward" ? "Sales (outward)" : "Purchases (inward)", AskLabels.None));
            default:
                return AskLabels.AsIs(keys);
        }
    }

    protected override async IAsyncEnumerable<GstRow> Rows(
        BillingDbContext db,
        DateTime from,
        DateTime to,
        AskScan scan,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var end = DocumentRules.End(to);
        // The side the scan's own direction filters ask for carries the taxable measure and the per-head sums.
        var filtered = scan.Filters.Where(f => f.Field == "direction").ToList();
        // Grouping by direction puts both sides on-side, so asked is null. Otherwise asked is
        // "inward" only when there is at least one direction filter and every one accepts inward
        // and rejects outward. No filter, or a mixed one, falls back to "outward".
        string? asked = scan.GroupBy.Contains("direction") ? null : filtered.Count > 0 && filtered.All(f => f.Accepts("inward") && !f.Accepts("outward")) ? "inward" : "outward";

        IEnumerable<GstRow> Expand(Line l, string direction, int sign)
        {
            var onSide = asked is null || asked == direction;
            // Whitespace or missing HSNs collapse to "-", so they group under one key.
            var hsn = string.IsNullOrWhiteSpace(l.Hsn) ? "-" : l.Hsn.Trim();
            // The taxable row has no Head, so only the taxable measure picks it up; the head rows
            // below carry Tax instead.
            yield return new GstRow { Date = l.Date, Direction = direction, Taxable = sign * l.Taxable, Hsn = hsn, Rate = l.Rate, Document = l.Document, OnAskedSide = onSide };
            foreach (var (head, amount) in new[] { ("cgst", l.Cgst), ("sgst", l.Sgst), ("igst", l.Igst), ("cess", l.Cess) })
                if (amount != 0m)
                    yield return new GstRow { Date = l.Date, Direction = direction, Head = head, Tax = sign * amount, Hsn = hsn, Rate = l.Rate, Document = l.Document, OnAskedSide = onSide };
        }

        // Rate is the sum of the three component rates; for example, 9 + 9 + 0 gives 18.
        var outward = db.SalesInvoiceItems.AsNoTracking()
            .Where(l => l.SalesInvoice.Status == InvoiceStatus.Active && l.SalesInvoice.InvoiceDate >= from && l.SalesInvoice.InvoiceDate < end)
            .Select(l => new Line(l.SalesInvoice.InvoiceDate, "sb:" + l.SalesInvoiceId, l.HsnCode, l.CgstRate + l.SgstRate + l.IgstRate, l.Taxable, l.CgstAmount, l.SgstAmount, l.IgstAmount, l.CessAmount))
            .AsAsyncEnumerable();
        await foreach (var line in outward.WithCancellation(ct))
            foreach (var row in Expand(line, "outward", 1))
                yield return row;

        // Credit notes reduce outward tax.
        var noteLines = db.CreditNoteItems.AsNoTracking()
            .Where(l => l.CreditNote.Status == InvoiceStatus.Active && l.CreditNote.NoteDate >= from && l.CreditNote.NoteDate < end)
            .Select(l => new Line(l.CreditNote.NoteDate, "cn:" + l.CreditNoteId, l.HsnCode, l.CgstRate + l.SgstRate + l.IgstRate, l.Taxable, l.CgstAmount, l.SgstAmount, l.IgstAmount, l.CessAmount))
            .AsAsyncEnumerable();
        await foreach (var line in noteLines.WithCancellation(ct))
            foreach (var row in Expand(line, "outward", -1))
                yield return row;

        var purchaseLines = db.PurchaseInvoiceItems.AsNoTracking()
            .Where(l => l.PurchaseInvoice.Status == InvoiceStatus.Active && l.PurchaseInvoice.IsInputTaxCreditEligible && l.PurchaseInvoice.InvoiceDate >= from && l.PurchaseInvoice.InvoiceDate < end)
            .Select(l => new Line(l.PurchaseInvoice.InvoiceDate, "pb:" + l.PurchaseInvoiceId, l.HsnCode, l.CgstRate + l.SgstRate + l.IgstRate, l.Taxable, l.CgstAmount, l.SgstAmount, l.IgstAmount, l.CessAmount))
            .AsAsyncEnumerable();
        await foreach (var line in purchaseLines.WithCancellation(ct))
            foreach (var row in Expand(line, "inward", 1))
                yield return row;

        // Debit notes reduce inward credit.
        var debitNoteLines = db.DebitNoteItems.AsNoTracking()
            .Where(l => l.DebitNote.Status == InvoiceStatus.Active && l.DebitNote.IsInputTaxCreditEligible && l.DebitNote.NoteDate >= from && l.DebitNote.NoteDate < end)
            .Select(l => new Line(l.DebitNote.NoteDate, "dn:" + l.DebitNoteId, l.HsnCode, l.CgstRate + l.SgstRate + l.IgstRate, l.Taxable, l.CgstAmount, l.SgstAmount, l.IgstAmount, l.CessAmount))
            .AsAsyncEnumerable();
        await foreach (var line in debitNoteLines.WithCancellation(ct))
            foreach (var row in Expand(line, "inward", -1))
                yield return row;

        // Expenses carry no HSN and no cess, and use the entry's own GstRate.
        var expenses = db.ExpenseEntries.AsNoTracking().Where(e => e.Status == InvoiceStatus.Active && e.ClaimInputTax && e.ExpenseDate >= from && e.ExpenseDate < end)
            .Select(e => new Line(e.ExpenseDate, "ex:" + e.Id, (string?)null, e.GstRate, e.TaxableAmount, e.CgstAmount, e.SgstAmount, e.IgstAmount, decimal.Zero))
            .AsAsyncEnumerable();
        await foreach (var line in expenses.WithCancellation(ct))
            foreach (var row in Expand(line, "inward", 1))
                yield return row;

        // ITC reversals: negative input in their return period's month, clamped to the window start.
        var fromMonth = from.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        var toMonth = to.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        var reversals = db.ItcReversals.AsNoTracking()
            .Where(r => (r.Status == ItcReversalStatus.Posted || r.Status == ItcReversalStatus.Reversed) && r.ReturnPeriod != null)
            .Select(r => new { r.Id, r.ReturnPeriod, r.CgstAmount, r.SgstAmount, r.IgstAmount, r.CessAmount });
        await foreach (var reversal in Supporting(reversals, scan, ct))
        {
            // Reversals outside the window's months, or with a ReturnPeriod that does not parse as
            // a month, are dropped.
            if (string.CompareOrdinal(reversal.ReturnPeriod, fromMonth) < 0
                || string.CompareOrdinal(reversal.ReturnPeriod, toMonth) > 0
                || !DateTime.TryParseExact(reversal.ReturnPeriod + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var periodStart))
                continue;
            // A reversal dated to its month's first day is moved to the window start when the
            // window begins mid-month, so it still falls inside the window.
            var line = new Line(periodStart < from ? from : periodStart, "itcr:" + reversal.Id, null, decimal.Zero, decimal.Zero, reversal.CgstAmount, reversal.SgstAmount, reversal.IgstAmount, reversal.CessAmount);
            // The taxable row is dropped because reversals have no taxable value. HSN and rate are
            // cleared so reversals group under blank keys rather than "-" or "0".
            foreach (var row in Expand(line, "inward", -1).Where(x => x.Head != null))
                yield return row with { Hsn = null, Rate = null };
        }
    }

    /// <summary>
    /// The common shape every source is projected into before Expand. Document already includes the
    /// source prefix.
    /// </summary>
    private sealed record Line(DateTime Date, string Document, string? Hsn, decimal Rate, decimal Taxable, decimal Cgst, decimal Sgst, decimal Igst, decimal Cess);
}
