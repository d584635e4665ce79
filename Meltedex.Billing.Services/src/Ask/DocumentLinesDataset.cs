/*
 * Turns sales-side or purchase-side invoice lines, returns included, into a dataset that can be
 * queried. DocumentLineRow is the one row shape both sides project onto. The constructor registers
 * signed measures and readable dimensions. Concrete subclasses supply the bill-line, return-line,
 * count and document-label queries. Rows streams bill lines first and then return lines, both
 * bounded by the same end derived from `to`. Per-row overrides provide each row's date,
 * cancellation flag and grain.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Data;
using static Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions;

namespace Meltedex.Billing.Services.Ask;

/// <summary>The document line shape every sales- and purchase-side line table projects its user's columns onto, tagged with
/// whether it belongs to a return.</summary>
public sealed class DocumentLineRow
{
    public bool IsReturn { get; init; }
    public int LineId { get; init; }
    public int? OriginalLineId { get; init; }
    public int? BillId { get; init; }
    public int NoteId { get; init; }
    public DateTime Date { get; init; }
    public int PartyId { get; init; }
    public bool Cancelled { get; init; }
    public int ItemId { get; init; }
    public int? CategoryId { get; init; }
    public string? Hsn { get; init; }
    public decimal CgstRate { get; init; }
    public decimal SgstRate { get; init; }
    public decimal IgstRate { get; init; }
    public int? BatchId { get; init; }
    public decimal Quantity { get; init; }
    public decimal Rate { get; init; }
    public decimal Taxable { get; init; }
    public decimal Tax { get; init; }
    public decimal LineTotal { get; init; }
    public decimal CurrentPurchaseRate { get; init; }

    /// <summary>A return's lines reverse their bill's, so every measure carries a negative sign.</summary>
    public decimal Sign => IsReturn ? -1 : 1;
}

/// <summary>Document lines — the two line dialects: sales lines and purchase lines.</summary>
public abstract class DocumentLinesDataset : AskDataset<DocumentLineRow>
{
    /// <summary>
    /// Holds the party dimension's name, which is chosen by the subclass, so EntityLabels can route
    /// that dimension to party labels.
    /// </summary>
    private readonly string _party;

    // Measures and dimensions are declared once on the shared base.
    protected DocumentLinesDataset(string party, AskEntityKind partyKind)
    {
        _party = party;
        Sum("quantity", r => r.Sign * r.Quantity);
        Sum("taxableValue", r => r.Sign * r.Taxable);
        Sum("taxAmount", r => r.Sign * r.Tax);
        Sum("lineTotal", r => r.Sign * r.LineTotal);
        // This is computed from the aggregated totals, not by averaging line rates: lines of 100
        // taxable over 4 units and 50 over 1 unit give 150 / 5 = 30, where averaging the two line
        // rates would give 37.5.
        Derived("avgRate", v => Divide(v("taxableValue"), v("quantity")));
        Dimension("item", r => Id(r.ItemId), AskEntityKind.Item);
        // A line with no category gets an empty key, so all such lines fall into one group instead
        // of being dropped; batch works the same way.
        Dimension("category", r => r.CategoryId is { } id ? Id(id) : "", AskEntityKind.Category);
        Dimension("hsn", r => r.Hsn?.Trim() ?? "");
        // IGST when it applies, else CGST+SGST — never both.
        Dimension("gstRate", r => Amount(r.IgstRate > 0 ? r.IgstRate : r.CgstRate + r.SgstRate), numeric: true);
        Dimension("batch", r => r.BatchId is { } id ? Id(id) : "", AskEntityKind.Batch);
        Dimension(party, r => Id(r.PartyId), partyKind);
        // A line's document is its bill, or for a return the note against it.
        Dimension("document", r => r.IsReturn ? DocumentRules.Document(r.BillId, r.NoteId) : "b:" + r.BillId);
    }

    public override IReadOnlyList<string> DefaultMeasures => new[] { "quantity", "taxableValue", "taxAmount", "lineTotal" };
    public override string Headline => "taxableValue";
    public override IReadOnlyList<string> TieBreak => new[] { "quantity" };

    public override string Grain => "line";
    protected override DateTime DateOf(DocumentLineRow row) => row.Date;
    protected override bool IsCancelled(DocumentLineRow row) => row.Cancelled;
    protected override string GrainOf(DocumentLineRow row) =>
        row.IsReturn ? (row.OriginalLineId is { } original ? "l:" + original : "r:" + row.LineId) : "l:" + row.LineId;
    /// <summary>
    /// Counting uses the same DocumentRules.End(to) bound that Rows uses, so the count and the scan
    /// cover one window.
    /// </summary>
    protected override Task<long> CountRows(BillingDbContext db, DateTime from, DateTime to,
        CancellationToken ct) => Count(db, from, DocumentRules.End(to), ct);
    protected override IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Anchors)> EntityLabels(
        BillingDbContext db, string dimension, IReadOnlyCollection<string> keys) =>
        dimension switch
        {
            "item" => AskLabels.Items(db, keys),
            "category" => AskLabels.Categories(db, keys),
            "batch" => AskLabels.Batches(db, keys),
            "document" => Documents(db, keys),
            "gstRate" => keys.ToDictionary(k => k, k => (Label: k + "%", (IReadOnlyList<string>)AskLabels.None)),
            var d when d == _party => AskLabels.Parties(db, keys),
            _ => AskLabels.AsIs(keys),
        };

    protected abstract IQueryable<DocumentLineRow> Lines(BillingDbContext db, DateTime from, DateTime end);
    protected abstract IQueryable<DocumentLineRow> ReturnLines(BillingDbContext db, DateTime from, DateTime end);
    protected abstract Task<long> Count(BillingDbContext db, DateTime from, DateTime end, CancellationToken ct);
    protected abstract IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Tags)> Documents(
        BillingDbContext db, IReadOnlyCollection<string> keys);

    /// <summary>
    /// The two queries run one after the other, never interleaved, and both observe the same
    /// cancellation token. Rows come back untracked by the context.
    /// </summary>
    protected override async IAsyncEnumerable<DocumentLineRow> Rows(BillingDbContext db, DateTime from, DateTime to, AskScan scan,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // The end bound is computed once so bill lines and return lines are filtered by an
        // identical range.
        var end = DocumentRules.End(to);
        await foreach (var row in Lines(db, from, end).AsNoTracking().AsAsyncEnumerable().WithCancellation(ct)) yield return row;
        await foreach (var row in ReturnLines(db, from, end).AsNoTracking().AsAsyncEnumerable().WithCancellation(ct)) yield return row;
    }
}
