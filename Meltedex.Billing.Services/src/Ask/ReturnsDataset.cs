/*
 * Defines reporting over return notes: the constructor registers measures and dimensions, and the
 * overrides supply rows, dates, cancellation and labels. Rows are whole notes unless a scan
 * involves items, when they are note lines from the derived class. Document keys use the same "n:"
 * note-id form for distinct counts, grain and document labels.
 */
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services.Ask;

public abstract class ReturnsDataset : AskDataset<ReturnRow>
{
    private readonly string _party;

    protected ReturnsDataset(string party, AskEntityKind partyKind)
    {
        _party = party;
        // Counting distinct note keys means a note read as three lines still counts once.
        CountDistinct("noteCount", r => "n:" + r.NoteId);
        Sum("taxableValue", r => r.Taxable);
        Sum("taxAmount", r => r.Tax);
        Sum("amount", r => r.Amount);
        // This dimension is named by the constructor argument, and EntityLabels matches that name
        // first.
        Dimension(party, r => Id(r.PartyId), partyKind, false, false, false);
        Dimension("item", r => Id(r.ItemId), AskEntityKind.Item, false, false, false);
        Dimension("document", r => "n:" + r.NoteId, null, false, false, false);
    }

    public override IReadOnlyList<string> DefaultMeasures { get; } = ["noteCount", "taxableValue", "taxAmount", "amount"];
    public override string Headline => "amount";
    public override IReadOnlyList<string> TieBreak { get; } = ["noteCount"];
    public override (string Count, string Value)? CancelledSummary { get; } = ("noteCount", "amount");
    public override string Grain => "document";
    protected override DateTime DateOf(ReturnRow row) => row.Date;
    protected override bool IsCancelled(ReturnRow row) => row.Cancelled;
    protected override string GrainOf(ReturnRow row) => "n:" + row.NoteId;

    /// <summary>
    /// Counts line rows over the same DocumentRules.End bound that Rows uses.
    /// </summary>
    protected override async Task<long> CountRows(BillingDbContext db, DateTime from, DateTime to, CancellationToken ct)
        => await NoteLines(db, from, DocumentRules.End(to)).LongCountAsync(ct);

    /// <summary>
    /// For documents, the keys are the "n:"-prefixed note ids built above.
    /// </summary>
    protected override IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Anchors)> EntityLabels(BillingDbContext db, string dimension, IReadOnlyCollection<string> keys) => dimension switch
    {
        _ when dimension == _party => AskLabels.Parties(db, keys),
        "item" => AskLabels.Items(db, keys),
        "document" => Documents(db, keys),
        _ => AskLabels.AsIs(keys)
    };

    protected abstract IQueryable<ReturnRow> Notes(BillingDbContext db, DateTime from, DateTime end);
    protected abstract IQueryable<ReturnRow> NoteLines(BillingDbContext db, DateTime from, DateTime end);
    protected abstract IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Refs)> Documents(BillingDbContext db, IReadOnlyCollection<string> keys);

    protected override async IAsyncEnumerable<ReturnRow> Rows(BillingDbContext db, DateTime from, DateTime to, AskScan scan, [EnumeratorCancellation] CancellationToken ct)
    {
        var end = DocumentRules.End(to);
        // For example, grouping by party with an item filter reads lines, while grouping by party
        // alone reads whole notes.
        var item = scan.GroupBy.Contains("item") || scan.Filters.Any(f => f.Field == "item");
        IQueryable<ReturnRow> query = item ? NoteLines(db, from, end) : Notes(db, from, end);
        // Rows are only read here, so they are streamed untracked and stop when ct is cancelled.
        await foreach (var row in query.AsNoTracking().AsAsyncEnumerable().WithCancellation(ct))
            yield return row;
    }
}
