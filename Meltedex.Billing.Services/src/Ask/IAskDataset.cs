/*
 * What the executor sees of one dataset whatever its row type: its names and defaults, how its
 * rows are ordered, its measures and dimensions, and the scan, fold and label calls that turn rows
 * into figures. AskDataset is the one implementation; the catalog lists one instance of each.
 */
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services.Ask;

/// <summary>One dataset of the Ask catalog, seen apart from its row type.</summary>
public interface IAskDataset
{
    string Name { get; }
    IReadOnlyList<string> Measures { get; }
    IReadOnlyList<string> DefaultMeasures { get; }
    IReadOnlyList<string> TieBreak { get; }
    string Headline { get; }
    string Grain { get; }
    (string Count, string Value)? CancelledSummary { get; }
    bool IsSnapshot { get; }
    bool CurrentOnly { get; }
    bool Chronological { get; }
    IReadOnlyList<string>? DefaultGroupBy { get; }
    IReadOnlyList<string> RowOnly { get; }
    bool NewestFirst { get; }
    bool FindsCancelled { get; }

    Task<string?> RefusalAsync(BillingDbContext db, AskResolvedPeriod period, CancellationToken ct);
    bool IsMeasure(string name);
    bool Computed(string measure, IReadOnlySet<string> needs);
    AskMeasureKind MeasureKind(string name);
    AskDimensionInfo? Dimension(string name);
    AskAccumulator Empty();
    Task<long> CountAsync(BillingDbContext db, AskScan scan, CancellationToken ct);
    Task<AskAggregate> AggregateAsync(BillingDbContext db, AskScan scan, CancellationToken ct);
    IReadOnlyDictionary<string, decimal?> Finish(AskAccumulator figures);
    IReadOnlyDictionary<string, string?> Texts(AskAccumulator figures);
    IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Anchors)> Labels(
        BillingDbContext db, string dimension, IReadOnlyCollection<string> keys);
}
