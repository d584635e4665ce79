/*
 * Describes what one scan reads (spans, grouping fields, row filters, a group cap and a row
 * budget) and what it accumulates per group. Filters that carry an Only set pin a field to fixed
 * keys, which KeysOf intersects and IdsOf turns into numeric ids. The budget is one shared counter
 * that throws once the rows spent pass its limit. Each group's accumulator holds slot arrays sized
 * at construction, and Merge folds another accumulator of the same shape in slot by slot.
 */
using System.Globalization;

namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// Accepts tests a field value; Only, when set, also pins the field to exactly those keys for
/// KeysOf.
/// </summary>
public sealed record AskRowFilter(
    string Field,
    Func<string, bool> Accepts,
    IReadOnlySet<string>? Only = null);

/// <summary>What the scan reads, and from where — the definition and the clock
/// the question fixed once.</summary>
public sealed record AskScan(
    IReadOnlyList<(DateTime From, DateTime To)> Spans,
    IReadOnlyList<string> GroupBy,
    IReadOnlyList<AskRowFilter> Filters,
    AskStatusMode Status,
    IReadOnlySet<string> Needs,
    int MaxGroups,
    AskRowBudget Budget,
    (DateTime From, DateTime To)? Period = null)
{
    /// <summary>The keys the filters on a field pin, intersected across every
    /// such filter.</summary>
    /// <returns><c>null</c> when no filter on the field pins its keys.</returns>
    public IReadOnlySet<string>? KeysOf(string field)
    {
        IReadOnlySet<string>? keys = null;
        foreach (var f in Filters.Where(f => f.Field == field && f.Only is not null))
        {
            // The first pinning filter's set is kept as it is, and each later one narrows it with
            // an ordinal intersection, e.g. {"1","2"} and {"2","3"} give {"2"}. A disjoint pair
            // yields an empty set, not null.
            keys = keys is null
                ? f.Only
                : keys.Intersect(f.Only!, StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
        }
        return keys;
    }

    /// <summary>The entity ids the question asked about, when its filters pin
    /// them, so the engine reads just those rather than scanning the table.</summary>
    /// <returns><c>null</c> when the filters leave the ids open, so the scan
    /// must read every id there is.</returns>
    public List<int>? IdsOf(string field)
    {
        var keys = KeysOf(field);
        // NumberStyles.None allows no sign or whitespace, so "7" becomes 7 while "-7" and " 7" map
        // to -1 and are dropped. Keys that all fail give an empty list, not null.
        return keys?.Select(k => int.TryParse(k, NumberStyles.None,
                CultureInfo.InvariantCulture, out var id) ? id : -1)
            .Where(id => id >= 0)
            .ToList();
    }

    /// <summary>The instant the answer is as of: the end of the period, or when
    /// none was asked for, the last instant the scan might read.</summary>
    public DateTime AsOf => Period is { } p ? p.To : Spans.Max(s => s.To);

    /// <summary>
    /// When no Period is given, Min here and Max in AsOf throw on an empty Spans list.
    /// </summary>
    public DateTime PeriodFrom => Period is { } p ? p.From : Spans.Min(s => s.From);
}

/// <summary>How many rows the scan reads, once, across every group it feeds —
/// a ceiling on the work, where the group cap is only a ceiling on the output.</summary>
public sealed class AskRowBudget(long limit)
{
    public long Limit { get; } = limit;
    public long Used { get; private set; }

    public void Spend()
    {
        // Used is incremented before the check, so with a limit of 3 the fourth call throws and
        // leaves Used at 4.
        if (++Used > Limit) throw new AskTooManyRowsException();
    }

    public static AskRowBudget Unlimited() => new(long.MaxValue);
}

/// <summary>A figure together with the date and order it was read at, so the
/// latest of several can be picked.</summary>
public sealed record AskLatestFact(
    DateTime Date,
    long Order,
    decimal Value,
    IReadOnlyDictionary<string, string>? Refs = null);

/// <summary>What an accumulator holds for a group.</summary>
public sealed class AskAccumulator
{
    internal readonly decimal[] Sums;
    internal readonly decimal?[] Maxima;
    internal readonly HashSet<string>[] Sets;
    internal readonly AskLatestFact?[] Latest;
    /// <summary>The first text seen for each slot.</summary>
    internal readonly string?[] Texts;
    // The span of the dates of the rows folded in.
    internal DateTime? FirstDate;
    internal DateTime? LastDate;

    /// <summary>
    /// Merge loops over this instance's lengths and indexes the other's arrays with them, so both
    /// must be built with the same counts.
    /// </summary>
    internal AskAccumulator(int sums, int maxima, int sets, int latest, int texts)
    {
        Sums = new decimal[sums];
        Maxima = new decimal?[maxima];
        // Each slot gets its own set so that unions in one slot never touch another.
        Sets = Enumerable.Range(0, sets).Select(_ => new HashSet<string>(StringComparer.Ordinal)).ToArray();
        Latest = new AskLatestFact?[latest];
        Texts = new string?[texts];
    }

    internal void Merge(AskAccumulator other)
    {
        for (var i = 0; i < Sums.Length; i++) Sums[i] += other.Sums[i];
        for (var i = 0; i < Maxima.Length; i++) Maxima[i] = Max(Maxima[i], other.Maxima[i]);
        for (var i = 0; i < Sets.Length; i++) Sets[i].UnionWith(other.Sets[i]);
        for (var i = 0; i < Latest.Length; i++) Latest[i] = Later(Latest[i], other.Latest[i]);
        // The text already held wins, and the other's text only fills an empty slot.
        for (var i = 0; i < Texts.Length; i++) Texts[i] ??= other.Texts[i];
        // Feeding both ends of the other's range through See widens this range to cover it.
        See(other.FirstDate);
        See(other.LastDate);
    }

    internal void See(DateTime? date)
    {
        // A null date is skipped, so rows without dates leave the range unchanged.
        if (date is not { } d) return;

        if (FirstDate is null || d < FirstDate) FirstDate = d;
        if (LastDate is null || d > LastDate) LastDate = d;
    }

    /// <summary>
    /// Null means no value yet, so Max(null, 5) is 5 and only two values are compared.
    /// </summary>
    internal static decimal? Max(decimal? a, decimal? b) =>
        a is null ? b : b is null ? a : Math.Max(a.Value, b.Value);

    // The later figure by date, then by order; on a tie the one already held
    // stays.
    internal static AskLatestFact? Later(AskLatestFact? a, AskLatestFact? b) =>
        a is null ? b : b is null ? a
            : (b.Date, b.Order).CompareTo((a.Date, a.Order)) > 0 ? b : a;
}

/// <summary>One group of the answer — its keys, and every figure read off its
/// rows.</summary>
public sealed record AskGroup(IReadOnlyList<string> Keys, AskAccumulator Figures);
