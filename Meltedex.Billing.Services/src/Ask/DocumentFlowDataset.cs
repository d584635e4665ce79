/*
 * Totals bill and sales-return rows into sales, returns, tax, net and still-owed measures, grouped
 * by party, party city, payment mode, credit or cash, tax type and document. The constructor
 * registers every measure and dimension once. Subclasses supply the bill, return, note and
 * settlement queries that Rows, CountRows and EntityLabels run. Rows reads settlements first, and
 * only when the due amount is requested, so each bill's outstanding balance can be set as the bill
 * streams past. Returns follow the bills and carry no due.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services.Ask;

/// <summary>The shared arithmetic of the lists of bills. One row is one bill, or one sales
/// return; the subclasses supply the queries that differ.</summary>
public abstract class DocumentFlowDataset : AskDataset<DocumentRow>
{
    /// <summary>
    /// Name of the party dimension, kept so EntityLabels can recognise that dimension and its City
    /// companion.
    /// </summary>
    private readonly string _party;

    protected DocumentFlowDataset(string party, AskEntityKind partyKind, string paidAtBill)
    {
        _party = party;

        // Each bill-side sum contributes zero for a return row, and each return-side sum
        // contributes zero for a bill, so one row stream feeds both families without filtering.
        Sum("billCount", r => r.IsReturn ? 0 : 1);
        Sum("taxableValue", r => r.IsReturn ? 0 : r.Taxable);
        Sum("taxAmount", r => r.IsReturn ? 0 : r.Tax);
        Sum("grossAmount", r => r.IsReturn ? 0 : r.Total);
        Sum("returnsAmount", r => r.IsReturn ? r.Total : 0);
        Sum("returnsTaxableValue", r => r.IsReturn ? r.Taxable : 0);
        Sum("returnsTaxAmount", r => r.IsReturn ? r.Tax : 0);

        // Derived kinds are computed from the base sums the engine has already evaluated.
        Derived("netAmount", v =>
        {
            var g = v("grossAmount");
            var r = v("returnsAmount");
            // Yields null unless both inputs have values; for example, gross 500 and returns 120
            // give a net of 380.
            return g.HasValue && r.HasValue ? g - r : null;
        });
        Derived("netTaxableValue", v =>
        {
            var t = v("taxableValue");
            var r = v("returnsTaxableValue");
            return t.HasValue && r.HasValue ? t - r : null;
        });
        Derived("netTaxAmount", v =>
        {
            var t = v("taxAmount");
            var r = v("returnsTaxAmount");
            return t.HasValue && r.HasValue ? t - r : null;
        });

        // The measure name comes from the subclass, and only bills count toward it.
        Sum(paidAtBill, r => r.IsReturn ? 0 : r.PaidNow);
        Sum("dueAmount", r => r.IsReturn ? 0 : r.Due);

        ComputedOnlyFor(["dueAmount"], ["dueAmount"]);

        Dimension(party, r => Id(r.PartyId), partyKind);
        Dimension(party + "City", r => r.PartyCity?.Trim() ?? "");
        Dimension("paymentMode", r => DocumentRules.Tender(r.IsCredit, r.PartModes, r.PartMode, r.Mode));
        // A null IsCredit groups under an empty key rather than being forced into credit or cash.
        Dimension("creditOrCash", r => r.IsCredit is not { } c ? "" : c ? "credit" : "cash");
        Dimension("taxType", r => DocumentRules.TaxTypeName(r.TaxType));
        // Bills are keyed as "b:" plus their id. GrainOf builds the same key, and the two must
        // stay identical for document grouping and grain to agree.
        Dimension("document", r => r.IsReturn ? DocumentRules.Document(r.BillId, r.DocumentId) : "b:" + r.DocumentId);
    }

    /// <summary>The voucher type of the settlements that close these documents.</summary>
    protected abstract VoucherType Settles { get; }

    /// <summary>The ids of this list's bills in the period.</summary>
    protected abstract IQueryable<int> BillIds(BillingDbContext db, DateTime from, DateTime end);

    /// <summary>The bill rows — no return.</summary>
    protected abstract IQueryable<DocumentRow> Bills(BillingDbContext db, DateTime from, DateTime end);

    /// <summary>The sales returns against this list's bills.</summary>
    protected abstract IQueryable<DocumentRow> Returns(BillingDbContext db, DateTime from, DateTime end);

    /// <summary>The number of notes against this list's bills in the period.</summary>
    protected abstract Task<long> CountNotes(BillingDbContext db, DateTime from, DateTime end, CancellationToken ct);

    /// <summary>The labels of the given document keys.</summary>
    protected abstract IReadOnlyDictionary<string, (string Heading, IReadOnlyList<string> Labels)> Documents(
        BillingDbContext db, IReadOnlyCollection<string> keys);

    public override IReadOnlyList<string> DefaultMeasures => ["billCount", "taxableValue", "taxAmount", "grossAmount", "returnsAmount", "netAmount"];

    public override string Headline => "netAmount";

    public override IReadOnlyList<string> TieBreak => ["grossAmount", "billCount"];

    public override (string Count, string Value)? CancelledSummary => ("billCount", "grossAmount");

    public override string Grain => "document";

    // ---- shared scan engine -------------------------------------------------

    protected override DateTime DateOf(DocumentRow row) => row.Date;

    protected override bool IsCancelled(DocumentRow row) => row.Cancelled;

    /// <summary>
    /// Must match the expression used by the document dimension in the constructor.
    /// </summary>
    protected override string GrainOf(DocumentRow row) => row.IsReturn ? DocumentRules.Document(row.BillId, row.DocumentId) : "b:" + row.DocumentId;

    protected override async Task<long> CountRows(BillingDbContext db, DateTime from, DateTime to, CancellationToken ct)
    {
        // Notes and bills are counted against the same adjusted end, so the count covers the same
        // period as Rows.
        var end = DocumentRules.End(to);
        return await BillIds(db, from, end).CountAsync(ct)
            + await CountNotes(db, from, end, ct);
    }

    protected override IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Anchors)> EntityLabels(
        BillingDbContext db, string dimension, IReadOnlyCollection<string> keys)
    {
        // The party and document dimensions are resolved through lookups, creator and city keys
        // are shown unchanged, and every other dimension falls back to choice labels.
        if (dimension == _party) return AskLabels.Parties(db, keys);
        if (dimension == "document") return Documents(db, keys);
        if (dimension == "createdBy" || dimension == _party + "City") return AskLabels.AsIs(keys);
        return AskLabels.Choices(keys);
    }

    // ---- fact collection ----------------------------------------------------

    protected override async IAsyncEnumerable<DocumentRow> Rows(
        BillingDbContext db, DateTime from, DateTime to, AskScan scan, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var end = DocumentRules.End(to);

        // one round-trip for every bill's settlements, summed per bill in memory.
        Dictionary<int, decimal>? paid = null;

        // When no measure needs dueAmount, paid stays null, the settlement query is skipped
        // entirely, and Due is left untouched.
        if (scan.Needs.Contains("dueAmount"))
        {
            paid = new();

            var ids = BillIds(db, from, end);
            // Only settlements of this list's voucher type that point at a bill id in the period
            // are read.
            await foreach (var s in Supporting(db.InvoiceSettlements.AsNoTracking()
                .Where(s => s.InvoiceType == Settles && ids.Contains(s.InvoiceId))
                .Select(s => new { s.InvoiceId, s.Amount }), scan, ct))
            {
                // Several settlements against one bill accumulate into a single total.
                paid[s.InvoiceId] = paid.GetValueOrDefault(s.InvoiceId) + s.Amount;
            }
        }

        // The bill query starts only after the settlement loop has finished, so every bill's
        // settled total is already known.
        await foreach (var row in Bills(db, from, end).AsNoTracking().AsAsyncEnumerable().WithCancellation(ct))
        {
            if (paid != null && !row.Cancelled)
            {
                // The result is clamped at zero. For example, a total of 1000 with 300 paid at the
                // bill and 800 settled gives -100, which is stored as 0. Cancelled bills keep
                // their original Due.
                row.Due = Math.Max(0, row.Total - row.PaidNow - paid.GetValueOrDefault(row.DocumentId));
            }

            yield return row;
        }

        // Returns are streamed after all bills and get no due calculation.
        await foreach (var row in Returns(db, from, end).AsNoTracking().AsAsyncEnumerable().WithCancellation(ct))
        {
            yield return row;
        }
    }
}
