/*
 * Subclasses declare their measures and dimensions by calling the protected Sum, Maximum,
 * CountDistinct, Derived, Latest, Attribute and Dimension methods, and every accumulator is sized
 * from the counts those calls leave. AggregateAsync streams the rows of each span in the scan and
 * spends budget on each row. It drops rows the filters reject and sets excluded cancelled rows
 * apart. It builds a group key from the group-by dimensions and folds each row into that group's
 * accumulator. Finish turns an accumulator into numbers, computing derived ones last, and Texts
 * adds attribute text and the details of each latest fact.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// A base for what the register describes, for AskDataset. A module's <c>AskDataset</c>
/// declares, once, what its rows measure - and how to read those rows - through
/// typed methods.
/// </summary>
public abstract class AskDataset<TRow> : IAskDataset
{
    /// <summary>
    /// Holds measures in declaration order, which is the order Add folds them and Finish derives
    /// them.
    /// </summary>
    private readonly List<Measure> _measures = [];
    /// <summary>
    /// Maps a measure name to its slot within the array for its own kind, so a Sum and a Max may
    /// both hold slot 0; Derived, DerivedAttribute and NotRecorded measures get no entry.
    /// </summary>
    private readonly Dictionary<string, int> _index = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (AskDimensionInfo Info, Func<TRow, string?> Key)> _dimensions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string[]> _onRequest = new(StringComparer.Ordinal);
    /// <summary>
    /// Each counter is the next free slot for its kind, and Empty hands these counts to every new
    /// accumulator, so all declarations must come before the first Empty call.
    /// </summary>
    private int _sums, _maxima, _sets, _latest, _texts;

    /// <summary>The one time bucket a row always carries.</summary>
    public const string GrainKey = "__grain";

    public abstract string Name { get; }
    /// <summary>
    /// Lists every declared name, including derived and not-recorded ones, and builds a new list on
    /// each access.
    /// </summary>
    public IReadOnlyList<string> Measures => _measures.Select(m => m.Name).ToList();
    public abstract IReadOnlyList<string> DefaultMeasures { get; }
    public virtual IReadOnlyList<string> TieBreak => [];
    public abstract string Headline { get; }
    public abstract string Grain { get; }
    public virtual (string Count, string Value)? CancelledSummary => null;

    /// <summary>
    /// DateOf feeds the date, day, week, month and quarter keys and the accumulator's See call;
    /// GrainOf feeds GrainKey.
    /// </summary>
    protected abstract DateTime DateOf(TRow row);
    protected abstract string GrainOf(TRow row);

    protected abstract IAsyncEnumerable<TRow> Rows(
        BillingDbContext db, DateTime from, DateTime to, AskScan scan, CancellationToken ct);

    protected abstract Task<long> CountRows(BillingDbContext db, DateTime from, DateTime to, CancellationToken ct);

    protected abstract IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Anchors)> EntityLabels(
        BillingDbContext db, string dimension, IReadOnlyCollection<string> keys);

    /// <summary>True when the dataset carries its subject's state as it stands
    /// now rather than as it stood when a row was written.</summary>
    public virtual bool IsSnapshot => false;

    /// <summary>True when a row always keeps the latest state.</summary>
    public virtual bool CurrentOnly => false;

    /// <summary>True when the rows are read in their own order.</summary>
    public virtual bool Chronological => false;

    /// <summary>The whole run's section order when the assistant says nothing -
    /// null defers to the route's own default.</summary>
    public virtual IReadOnlyList<string>? DefaultGroupBy => null;

    public virtual IReadOnlyList<string> RowOnly => [];

    public virtual bool NewestFirst => false;

    public virtual bool FindsCancelled => false;

    protected virtual bool IsCancelled(TRow row) => false;

    public virtual Task<string?> RefusalAsync(BillingDbContext db, AskResolvedPeriod period, CancellationToken ct)
        => Task.FromResult<string?>(null);

    /// <summary>
    /// These internal wrappers let callers in the same assembly reach the protected row, count and
    /// cancellation members.
    /// </summary>
    internal IAsyncEnumerable<TRow> RowsOf(BillingDbContext db, DateTime from, DateTime to, AskScan scan, CancellationToken ct)
        => Rows(db, from, to, scan, ct);

    internal Task<long> CountOf(BillingDbContext db, DateTime from, DateTime to, CancellationToken ct)
        => CountRows(db, from, to, ct);

    internal bool CancelledRow(TRow row) => IsCancelled(row);

    /// <summary>
    /// Post-increment hands out the current slot: two Sum calls get slots 0 and 1 and leave _sums
    /// at 2.
    /// </summary>
    private void Add(Measure measure, ref int counter)
    {
        _index[measure.Name] = counter++;
        _measures.Add(measure);
    }

    protected void Sum(string name, Func<TRow, decimal> value) => Add(new Measure(name, AskMeasureKind.Sum, Value: value), ref _sums);
    protected void Maximum(string name, Func<TRow, decimal?> value) => Add(new Measure(name, AskMeasureKind.Max, Maximum: value), ref _maxima);
    protected void CountDistinct(string name, Func<TRow, string?> document) => Add(new Measure(name, AskMeasureKind.DistinctCount, Distinct: document), ref _sets);
    /// <summary>
    /// Derived, DerivedAttribute and NotRecorded skip Add, so they take no accumulator slot and are
    /// only computed from other values in Finish or Texts.
    /// </summary>
    protected void Derived(string name, Func<Func<string, decimal?>, decimal?> derive) => _measures.Add(new Measure(name, AskMeasureKind.Derived, Derive: derive));
    protected void Latest(string name, Func<TRow, AskLatestFact?> latest) => Add(new Measure(name, AskMeasureKind.Latest, Latest: latest), ref _latest);
    protected void Attribute(string name, Func<TRow, string?> text) => Add(new Measure(name, AskMeasureKind.Attribute, Text: text), ref _texts);
    /// <summary>
    /// Kind is Attribute but Text stays null, which is how Texts tells a derived attribute from a
    /// row attribute.
    /// </summary>
    protected void DerivedAttribute(string name, Func<Func<string, decimal?>, string?> derive) => _measures.Add(new Measure(name, AskMeasureKind.Attribute, DeriveText: derive));
    /// <summary>A measure named only so a question that asks for it is
    /// answered empty rather than refused.</summary>
    protected void NotRecorded(string name) => _measures.Add(new Measure(name, AskMeasureKind.NotRecorded));

    public bool IsMeasure(string name) => _measures.Any(m => m.Name == name);

    /// <summary>
    /// A later call for the same measure replaces its triggers.
    /// </summary>
    protected void ComputedOnlyFor(string[] measures, params string[] triggers)
    {
        foreach (var m in measures) _onRequest[m] = triggers;
    }

    /// <summary>
    /// A measure with no triggers always counts as computed; otherwise one trigger in needs is
    /// enough. For example, after ComputedOnlyFor(["margin"], "cost"), a needs set of {"cost"}
    /// gives true and {"total"} gives false.
    /// </summary>
    public bool Computed(string measure, IReadOnlySet<string> needs)
        => !_onRequest.TryGetValue(measure, out var needed) || needed.Any(needs.Contains);

    /// <summary>
    /// First throws for an unknown name, so the name must be a declared measure.
    /// </summary>
    public AskMeasureKind MeasureKind(string name) => _measures.First(m => m.Name == name).Kind;

    /// <summary>
    /// Time names and "status" are checked before declared dimensions, so a declared dimension with
    /// one of those names is never returned here.
    /// </summary>
    public AskDimensionInfo? Dimension(string name) =>
        TimeDimensions.Contains(name) ? new AskDimensionInfo(name, null, false, false, true, false)
        : name == "status" ? new AskDimensionInfo(name, null, false, false, false, false)
        : _dimensions.TryGetValue(name, out var d) ? d.Info : null;

    /// <summary>
    /// Redeclaring a name replaces the earlier key function; dimensions declared this way never
    /// count as time dimensions.
    /// </summary>
    protected void Dimension(string name, Func<TRow, string?> key, AskEntityKind? entity = null,
        bool keyIsName = false, bool numeric = false, bool isDate = false)
        => _dimensions[name] = (new AskDimensionInfo(name, entity, keyIsName, numeric, false, isDate), key);

    private static readonly string[] TimeDimensions = ["date", "day", "week", "month", "quarter"];

    public AskAccumulator Empty() => new(_sums, _maxima, _sets, _latest, _texts);

    /// <summary>
    /// Counts are added span by span, so a scan with no spans counts zero.
    /// </summary>
    public async Task<long> CountAsync(BillingDbContext db, AskScan scan, CancellationToken ct)
    {
        var count = 0L;

        foreach (var (from, to) in scan.Spans)
        {
            count += await CountRows(db, from, to, ct);
        }

        return count;
    }

    public async Task<AskAggregate> AggregateAsync(BillingDbContext db, AskScan scan, CancellationToken ct)
    {
        var groups = new Dictionary<string, AskGroup>(StringComparer.Ordinal);
        var cancelled = Empty();
        var ungrouped = Empty();
        var read = 0L;
        // This buffer is reused for every row, which is why a new group takes a copy of it on
        // creation.
        var keys = new string[scan.GroupBy.Count];
        foreach (var (from, to) in scan.Spans)
        {
            await foreach (var row in Rows(db, from, to, scan, ct).WithCancellation(ct))
            {
                read++;
                // Budget is spent on every row read, before filtering, so rejected rows still use
                // it up.
                scan.Budget.Spend();

                // Filters read the same keys as grouping, time buckets and status included; with
                // no filters every row passes.
                if (!scan.Filters.All(f => f.Accepts(KeyOf(f.Field, row)))) continue;

                var isCancelled = IsCancelled(row);
                // Any mode other than Posted or Cancelled keeps both kinds of row.
                var included = scan.Status switch
                {
                    AskStatusMode.Posted => !isCancelled,
                    AskStatusMode.Cancelled => isCancelled,
                    _ => true,
                };
                // An excluded cancelled row is still totalled in cancelled, but a posted row
                // excluded in Cancelled mode is dropped and only counted in read.
                if (!included)
                {
                    if (isCancelled) Add(cancelled, row);
                    continue;
                }

                var grouped = true;
                // The loop stops at the first null key, and the row then goes to ungrouped. With
                // no group-by dimensions every row joins a single group whose id is an empty
                // string.
                for (var i = 0; i < keys.Length && grouped; i++)
                {
                    var key = KeyOf(scan.GroupBy[i], row);
                    if (key is null) grouped = false;
                    else keys[i] = key;
                }
                if (!grouped)
                {
                    Add(ungrouped, row);
                    continue;
                }

                // The unit separator keeps ids apart: keys ["1","23"] and ["12","3"] join to
                // different strings.
                var id = string.Join('\u001F', keys);
                if (!groups.TryGetValue(id, out var group))
                {
                    // The limit is checked only when a new group would be created, so existing
                    // groups keep taking rows until a new key appears past the limit.
                    if (groups.Count >= scan.MaxGroups) throw new AskTooManyGroupsException();
                    groups[id] = group = new AskGroup(keys.ToArray(), Empty());
                }
                Add(group.Figures, row);
            }
        }

        return new AskAggregate(groups, cancelled, ungrouped, read);
    }

    /// <summary>
    /// Week and quarter are keyed by their start dates, so every day of a quarter shares one key. A
    /// name that is neither built in nor declared throws from the dictionary lookup.
    /// </summary>
    private string? KeyOf(string dimension, TRow row) => dimension switch
    {
        GrainKey => GrainOf(row),
        "date" or "day" => DateOf(row).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        "week" => AskTime.WeekStart(DateOf(row)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        "month" => DateOf(row).ToString("yyyy-MM", CultureInfo.InvariantCulture),
        "quarter" => AskTime.QuarterStart(DateOf(row)).ToString("yyyy-MM", CultureInfo.InvariantCulture),
        "status" => IsCancelled(row) ? "cancelled" : "posted",
        _ => _dimensions[dimension].Key(row),
    };

    private void Add(AskAccumulator figures, TRow row)
    {
        figures.See(DateOf(row));

        foreach (var measure in _measures)
        {
            switch (measure.Kind)
            {
                case AskMeasureKind.Sum:
                    figures.Sums[_index[measure.Name]] += measure.Value!(row);
                    break;
                case AskMeasureKind.Max:
                    figures.Maxima[_index[measure.Name]] =
                        AskAccumulator.Max(figures.Maxima[_index[measure.Name]], measure.Maximum!(row));
                    break;
                case AskMeasureKind.DistinctCount:
                    {
                        // A null document is skipped, and adding the same document again leaves
                        // the set's count unchanged.
                        var document = measure.Distinct!(row);
                        if (document is not null) figures.Sets[_index[measure.Name]].Add(document);
                    }
                    break;
                case AskMeasureKind.Latest:
                    {
                        // A row with no fact leaves the slot as it is; otherwise Later chooses
                        // between the held fact and the new one.
                        var fact = measure.Latest!(row);
                        if (fact is not null)
                            figures.Latest[_index[measure.Name]] =
                                AskAccumulator.Later(figures.Latest[_index[measure.Name]], fact);
                    }
                    break;
                case AskMeasureKind.Attribute:
                    if (measure.Text is not null)
                    {
                        ref var slot = ref figures.Texts[_index[measure.Name]];
                        // A slot that already holds a value keeps it: the first row
                        // a group reports stands, and a row whose value is absent
                        // never takes it.
                        slot ??= measure.Text(row) is { Length: > 0 } text ? text : null;
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// In this first pass, Attribute, NotRecorded and Derived measures all map to null.
    /// </summary>
    public IReadOnlyDictionary<string, decimal?> Finish(AskAccumulator figures)
    {
        var values = new Dictionary<string, decimal?>(StringComparer.Ordinal);

        foreach (var measure in _measures)
        {
            values[measure.Name] = measure.Kind switch
            {
                AskMeasureKind.Sum => figures.Sums[_index[measure.Name]],
                AskMeasureKind.Max => figures.Maxima[_index[measure.Name]],
                AskMeasureKind.DistinctCount => figures.Sets[_index[measure.Name]].Count,
                AskMeasureKind.Latest => figures.Latest[_index[measure.Name]]?.Value,
                _ => null,
            };
        }

        // Derived after every base figure they read, in declaration order -
        // a ratio of two sums is not itself summable.
        foreach (var measure in _measures.Where(m => m.Kind == AskMeasureKind.Derived))
        {
            // A derived measure sees the values of base measures and of earlier derived ones. A
            // later derived measure still reads null at this point, as does any undeclared name.
            values[measure.Name] = measure.Derive!(name => values.TryGetValue(name, out var value) ? value : null);
        }

        return values;
    }

    public IReadOnlyDictionary<string, string?> Texts(AskAccumulator figures)
    {
        // Finish runs first so that derived attributes can read numeric results, derived ones
        // included.
        var values = Finish(figures);
        var texts = new Dictionary<string, string?>(StringComparer.Ordinal);

        foreach (var measure in _measures)
        {
            if (measure.Kind == AskMeasureKind.Attribute)
            {
                texts[measure.Name] = measure.Text is not null
                    ? figures.Texts[_index[measure.Name]]
                    : measure.DeriveText!(name => values.TryGetValue(name, out var value) ? value : null);
            }
            else if (measure.Kind == AskMeasureKind.Latest && figures.Latest[_index[measure.Name]] is { } fact)
            {
                // A latest fact adds a "name.date" entry plus one "name.key" entry per reference.
                // A measure whose slot holds no fact adds nothing.
                texts[measure.Name + ".date"] = fact.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                foreach (var (key, value) in fact.Refs ?? new Dictionary<string, string> { })
                    texts[measure.Name + "." + key] = value;
            }
        }

        return texts;
    }

    /// <summary>
    /// Status labels are built here with no anchors; every other dimension, time ones included,
    /// goes to EntityLabels.
    /// </summary>
    public IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Anchors)> Labels(
        BillingDbContext db, string dimension, IReadOnlyCollection<string> keys)
        => dimension == "status"
            ? keys.ToDictionary(k => k, k => (k == "cancelled" ? "Cancelled" : "Posted", (IReadOnlyList<string>)[]))
            : EntityLabels(db, dimension, keys);

    protected static string Id(int id) => id.ToString(CultureInfo.InvariantCulture);
    protected static string? Id(int? id) => id is null ? null : id.Value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Up to four decimals with trailing zeros dropped: 12.50 gives "12.5", 3 gives "3" and 1.23456
    /// gives "1.2346".
    /// </summary>
    protected static string Amount(decimal value) => value.ToString("0.####", CultureInfo.InvariantCulture);
    protected static string Day(DateTime value) => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>A ratio, or null where either part is, and where the divisor
    /// reads zero.</summary>
    protected static decimal? Divide(decimal? a, decimal? b)
        => a is not null && b is not null and not 0 ? Math.Round(a.Value / b.Value, 2, MidpointRounding.AwayFromZero) : null;

    /// <summary>
    /// Streams a subclass's extra query while spending one unit of budget per item.
    /// EnumeratorCancellation lets a token passed through WithCancellation reach the loop.
    /// </summary>
    protected static async IAsyncEnumerable<T> Supporting<T>(IQueryable<T> query, AskScan scan,
        [EnumeratorCancellation] CancellationToken ct)
    {
        await foreach (var item in query.AsAsyncEnumerable().WithCancellation(ct))
        {
            scan.Budget.Spend();
            yield return item;
        }
    }

    /// <summary>
    /// Only the delegate matching Kind is set, and the fold and finish steps rely on that with
    /// their null-forgiving calls.
    /// </summary>
    private sealed record Measure(
        string Name,
        AskMeasureKind Kind,
        Func<TRow, decimal>? Value = null,
        Func<TRow, decimal?>? Maximum = null,
        Func<TRow, string?>? Distinct = null,
        Func<Func<string, decimal?>, decimal?>? Derive = null,
        Func<TRow, AskLatestFact?>? Latest = null,
        Func<TRow, string?>? Text = null,
        Func<Func<string, decimal?>, string?>? DeriveText = null);
}
