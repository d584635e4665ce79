/*
 * Answers a checked question plan over billing data. RunAsync loads the financial years once, runs
 * the steps in plan order, and then hands all step results to Compose. Permission comes from one
 * policy check, and each step gets its own slice of it. Each step also receives the results
 * gathered before it. The remaining static helpers are step-level tools: BucketDays, Order,
 * Predicate and NameReferences shape and label grouped rows, and Strings, Number, Compare and
 * Amount read filter values and format numbers.
 */
using System.Globalization;
using System.Runtime.ExceptionServices;

using Microsoft.EntityFrameworkCore;

using Meltedex.Billing.Contracts;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// Executes a checked plan against the authoritative billing tables.
/// </summary>
public sealed partial class AskExecutor
{
    /// <summary>
    /// Every database context, including the resolver's, comes from this one factory, so each unit
    /// of work opens and disposes its own context.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly IBusinessClock _clock;
    private readonly EntityResolver _resolver;
    private readonly AskExecutorLimits _limits;
    private readonly IReadOnlyDictionary<string, IAskDataset> _datasets;

    public AskExecutor(
        IDbContextFactory<BillingDbContext> factory,
        IBusinessClock clock,
        AskExecutorLimits? limits = null,
        IEnumerable<IAskDataset>? datasets = null)
    {
        _factory = factory;
        _clock = clock;
        // The resolver is built over the same factory, so its lookups open their own contexts
        // rather than sharing one.
        _resolver = new EntityResolver(factory);
        _limits = limits ?? AskExecutorLimits.Default;
        // Datasets are looked up by exact, case-sensitive name; two datasets with the same name
        // make ToDictionary throw at construction.
        _datasets = (datasets ?? AskDatasets.All)
            .ToDictionary(d => d.Name, StringComparer.Ordinal);
    }

    /// <summary>
    /// Runs a plan. The permission is checked once for the whole plan, and every step runs
    /// with its own share of it. Steps are independent: one may refuse or withhold while the
    /// rest answer. The composition, if any, runs last over the step results.
    /// </summary>
    public async Task<AskRunResult> RunAsync(AskRunRequest request, CancellationToken ct = default)
    {
        // The view check cannot run without a callback, so a null one fails before any database
        // work.
        ArgumentNullException.ThrowIfNull(request.CanView);
        var plan = request.Plan;

        // Permission is decided once for the whole plan here; the per-step entries and
        // ComposeAllowed below only read this result.
        var permission = AskCapabilityPolicy.Check(plan, request.CanView);

        List<AskFinancialYear> years;
        await using (var db = await _factory.CreateDbContextAsync(ct))
        {
            // Only the four year columns are fetched, and the conversion to dates with the time
            // part removed happens in memory after the query.
            years = (await db.FinancialYears.AsNoTracking()
                    .Select(y => new { y.Id, y.Label, y.StartDate, y.EndDate })
                    .ToListAsync(ct))
                .Select(y => new AskFinancialYear(y.Id, y.Label, y.StartDate.Date, y.EndDate.Date))
                .ToList();
        }

        var results = new List<AskStepResult>();
        // A plan with no steps yields an empty result list, and Compose then finds no operands.
        foreach (var step in plan.Steps ?? [])
        {
            // Single throws unless the permission holds exactly one entry for this step id.
            var access = permission.Steps.Single(s => s.StepId == step.Id);
            // Steps run one at a time, and each receives the results list as it stands, holding
            // only the steps run before it.
            results.Add(await RunStep(step, access, years, results, request, ct));
        }

        var compose = plan.Compose is null
            ? null
            : Compose(plan.Compose, results, permission.ComposeAllowed);

        return new AskRunResult(results, compose);
    }

    private static (System.DateTime From, System.DateTime To) BucketDays(
        string by, string key, AskResolvedPeriod period)
    {
        // A seven-character key is a year and month, so day 01 is added before parsing as a full
        // date.
        var broken = key.Length == 7 ? key + "-01" : key;
        var from = DateTime.ParseExact(broken, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Week spans seven days and month or quarter ends the day before the next period starts;
        // any other grouping is a single day.
        var to = by switch
        {
            "week" => from.AddDays(6),
            "month" => from.AddMonths(1).AddDays(-1),
            "quarter" => from.AddMonths(3).AddDays(-1),
            _ => from,
        };
        // The bucket is clipped to the resolved period, so a month bucket at the edge of the
        // period covers only the days inside it.
        return (from < period.From ? period.From : from, to > period.To ? period.To : to);
    }

    /// <summary>
    /// Orders grouped rows. Without a sort, newest-first and chronological datasets order
    /// by date; otherwise the chosen measure (empty amounts last) or dimension leads, the
    /// dataset's tiebreak measures follow, and the first grouping's label and key close it.
    /// </summary>
    private static IEnumerable<(AskRow Key, IReadOnlyDictionary<string, decimal?> Values, decimal? Change)> Order(
        List<(AskRow Key, IReadOnlyDictionary<string, decimal?> Values, decimal? Change)> rows,
        AskSort? sort, IAskDataset dataset, List<string> groupBy, string primary)
    {
        // Ungrouped results are a single row, so their order is kept as is.
        if (groupBy.Count == 0)
        {
            return rows;
        }

        if (sort is null && dataset.NewestFirst)
        {
            // Rows without a last date sort as MinValue, so they come last. Ties are broken by
            // each grouping's label, or its key when no label exists, joined with a unit
            // separator.
            return rows
                .OrderByDescending(r => r.Key.LastDate ?? DateTime.MinValue)
                .ThenBy(r => string.Join('\u001F', groupBy.Select(g => r.Key.Labels!.GetValueOrDefault(g) ?? r.Key.Keys[g])),
                    StringComparer.Ordinal);
        }

        if (sort is null && dataset.Chronological)
        {
            return rows
                .OrderBy(r => r.Key.LastDate ?? DateTime.MinValue)
                .ThenBy(r => r.Key.FirstDate ?? DateTime.MinValue)
                .ThenBy(r => string.Join('\u001F', groupBy.Select(g => r.Key.Keys[g])),
                    StringComparer.Ordinal);
        }

        // With no sort, a time dimension in first place orders by itself; otherwise the primary
        // measure leads.
        var by = sort?.By ?? (dataset.Dimension(groupBy[0])!.IsTime ? groupBy[0] : primary);
        // Default direction is descending, largest first, except for time dimensions, which run
        // oldest first.
        var desc = sort is null ? !(dataset.Dimension(by)?.IsTime ?? false) : sort.Dir == "desc";
        var first = groupBy[0];
        IOrderedEnumerable<(AskRow Key, IReadOnlyDictionary<string, decimal?> Values, decimal? Change)> ordered;
        if (by == "change" || dataset.IsMeasure(by))
        {
            decimal? Value((AskRow Key, IReadOnlyDictionary<string, decimal?> Values, decimal? Change) r) =>
                by == "change" ? r.Change : r.Values.GetValueOrDefault(by);

            // Ordering on "is null" first puts rows with an empty amount after all rows with a
            // value, whichever direction follows.
            ordered = rows.OrderBy(r => Value(r) is null);
            ordered = desc ? ordered.ThenByDescending(r => Value(r)) : ordered.ThenBy(r => Value(r));
        }
        else
        {
            var dimension = dataset.Dimension(by) ?? dataset.Dimension(first)!;
            var name = groupBy.Contains(by) ? by : first;
            Func<(AskRow Key, IReadOnlyDictionary<string, decimal?> Values, decimal? Change), string> key =
                dimension.IsTime && !groupBy.Contains(by)
                    ? r => r.Key.LastDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? ""
                    : dimension.IsTime
                        ? r => r.Key.Keys[name]
                        : r => r.Key.Labels!.GetValueOrDefault(name) ?? r.Key.Keys[name];
            ordered = desc
                ? rows.OrderByDescending(key, StringComparer.OrdinalIgnoreCase)
                : rows.OrderBy(key, StringComparer.OrdinalIgnoreCase);
        }

        // Equal keys keep relation order; a total, deterministic result sorts on.
        var ties = dataset.TieBreak.Where(t => t != by).ToList();
        foreach (var tie in ties)
        {
            // Tiebreak measures always sort descending, and the measure already sorted on is
            // skipped.
            ordered = ordered.ThenByDescending(r => r.Values.GetValueOrDefault(tie));
        }
        // The first grouping's label, then its exact key, close the order, so rows that agree on
        // every earlier key still come out in a fixed sequence.
        return ordered.ThenBy(r => r.Key.Labels!.GetValueOrDefault(first), StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.Key.Keys.GetValueOrDefault(first), StringComparer.Ordinal);
    }

    /// <summary>
    /// The fixed composition algebra over two steps. Seven operations: change, share,
    /// complementShare and ratio work on the two totals; setDifference, intersect and
    /// compareColumns name the left rows that survive. A withheld, missing or unanswered
    /// operand is itself the result.
    /// </summary>
    private static AskComposeResult Compose(
        AskCompose compose, IReadOnlyList<AskStepResult> steps, bool allowed)
    {
        // ROUND_HALF_UP of bad ÷ commands × 100 at two decimals.
        static decimal? Pct(decimal? bad, decimal? cmd) => bad is null || cmd is null or 0
            ? null : decimal.Round(bad.Value / cmd.Value * 100, 2, MidpointRounding.AwayFromZero);

        // A withheld compose is reported before its shape is looked at, so an operation that was
        // not allowed gives nothing away about its operands.
        if (!allowed)
        {
            return new AskComposeResult(compose.Op, "withheld", null, null, null, null, null,
                "compose_input_withheld");
        }
        if (compose.Of.Count != 2)
        {
            return new AskComposeResult(compose.Op, "refused", null, null, null, null, null,
                "compose_needs_two_steps");
        }

        var left = steps.FirstOrDefault(s => s.StepId == compose.Of[0]);
        var right = steps.FirstOrDefault(s => s.StepId == compose.Of[1]);
        if (left is null || right is null)
        {
            return new AskComposeResult(compose.Op, "refused", null, null, null, null, null,
                "compose_step_missing");
        }
        // Any operand step that did not answer makes the whole composition not_run, rather than
        // part of it.
        if (left.Status != AskStepStatus.Ok || right.Status != AskStepStatus.Ok)
        {
            return new AskComposeResult(compose.Op, "not_run", null, null, null, null, null,
                "compose_input_unanswered");
        }

        var leftTotal = left.Totals!.GetValueOrDefault(left.Primary!);
        var rightTotal = right.Totals!.GetValueOrDefault(right.Primary!);

        if (compose.Op == "change")
        {
            // Example: left 150, right 120 gives delta 30 and percentage Pct(30, 120) = 25.00, a
            // change measured against the right total.
            var delta = leftTotal is not null && rightTotal is not null
                ? leftTotal.Value - rightTotal.Value : (decimal?)null;
            return new AskComposeResult(compose.Op, "answered", delta, Pct(delta, rightTotal),
                leftTotal, rightTotal, null, null);
        }
        if (compose.Op == "share")
        {
            // The share fills both the value and the percentage.
            return new AskComposeResult(compose.Op, "answered", Pct(leftTotal, rightTotal), Pct(leftTotal, rightTotal),
                leftTotal, rightTotal, null, null);
        }
        if (compose.Op == "complementShare")
        {
            // share = bad ÷ commands × 100 and complementShare = 100 - that, never a
            // re-division of the inverted fraction.
            var share = Pct(leftTotal, rightTotal);
            // With the same 3 and 8, the complement is 100 - 37.50 = 62.50, carried over the
            // rounded share.
            var complement = share is null ? (decimal?)null : 100 - share.Value;
            var ratio = Pct(leftTotal, rightTotal);
            var complementRatio = ratio is null ? (decimal?)null : 100 - ratio.Value;
            return new AskComposeResult(compose.Op, "answered", complement, complementRatio,
                leftTotal, rightTotal, null, null);
        }
        if (compose.Op == "ratio")
        {
            // Ratio keeps four decimals, so 1 over 3 gives 0.3333; a zero or empty right total
            // gives null.
            var value = leftTotal is not null && rightTotal is not null && rightTotal != 0
                ? decimal.Round(leftTotal.Value / rightTotal.Value, 4, MidpointRounding.AwayFromZero)
                : (decimal?)null;
            return new AskComposeResult(compose.Op, "answered", value, null,
                leftTotal, rightTotal, null, null);
        }

        // A set operation is a fixed row survival, not an algebra over two totals: both
        // steps share one grouping, only rows with a non-zero primary amount take part, and
        // the survivors are the left's rows the right lacks, the right also has, or whose
        // amount is greater (or, with keep "less", smaller) than the right's.
        if (left.GroupBy is not { Count: > 0 } || right.GroupBy is not { Count: > 0 } ||
            !left.GroupBy.SequenceEqual(right.GroupBy, StringComparer.Ordinal))
        {
            // This check runs before the operation name is matched, so an unknown operation over
            // steps with mismatched groupings is reported as not comparable.
            return new AskComposeResult(compose.Op, "refused", null, null, null, null, null,
                "compose_rows_not_comparable");
        }

        var dims = left.GroupBy;
        // The row key joins the grouping keys with a unit separator, so two groupings compare only
        // when every key matches.
        static string KeyOf(AskRow row, IReadOnlyList<string> dims) =>
            string.Join('\u001F', dims.Select(d => row.Keys[d]));

        // Rows with an empty or zero amount are dropped first. Right keys must be unique, since
        // ToDictionary throws on a duplicate.
        var rightRows = right.AllRows!
            .Where(r => HasAmount(r, right.Primary!))
            .ToDictionary(r => KeyOf(r, dims), StringComparer.Ordinal);
        var leftRows = left.AllRows!.Where(r => HasAmount(r, left.Primary!)).ToList();

        List<AskRow>? surviving = compose.Op switch
        {
            "setDifference" => leftRows.Where(r => !rightRows.ContainsKey(KeyOf(r, dims))).ToList(),
            "intersect" => leftRows.Where(r => rightRows.ContainsKey(KeyOf(r, dims))).ToList(),
            "compareColumns" => leftRows.Where(r =>
            {
                var a = r.Values.GetValueOrDefault(left.Primary!) ?? 0m;
                // A left row with no right counterpart compares against 0, so a left row with a
                // positive amount survives the default "greater" test and fails "less".
                var b = rightRows.GetValueOrDefault(KeyOf(r, dims))?.Values.GetValueOrDefault(right.Primary!) ?? 0m;
                return compose.Keep == "less" ? a < b : a > b;
            }).ToList(),
            _ => null,
        };

        if (surviving is not null)
        {
            return new AskComposeResult(compose.Op, "answered", null, null, null, null, surviving, null);
        }

        return new AskComposeResult(compose.Op, "refused", null, null, null, null, null,
            "compose_op_unknown");
    }

    private static Func<string, bool> Predicate(string op, AskDimensionInfo dimension, IReadOnlyList<string> keys)
    {
        // Ordering against a date compares the texts character by character against one bound;
        // with zero or several values given, no key matches.
        if ((op is "gt" or "ge" or "lt" or "le") && dimension.IsDate)
        {
            var bound = keys.Count == 1 ? keys[0] : null;
            return key => bound is not null && key is not null && Compare(string.CompareOrdinal(key, bound), op, 0m);
        }

        if (op is "gt" or "ge" or "lt" or "le")
        {
            // An unparsable bound, or a key that is not a number, never matches, so the filter
            // keeps nothing rather than everything.
            var bound = keys.Count == 1 && decimal.TryParse(keys[0], NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : (decimal?)null;
            return key => bound is not null && decimal.TryParse(key, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) && Compare(value, op, bound.Value);
        }

        Func<string, bool> contains;
        if (dimension.Numeric)
        {
            // Numbers are compared as decimals, so a key "1.0" matches a filter value "1"; values
            // that do not parse become null and match no key.
            var numbers = keys.Select(k => decimal.TryParse(k, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? (decimal?)n : null).ToHashSet();
            contains = key => decimal.TryParse(key, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) && numbers.Contains(value);
        }
        else
        {
            // Matching ignores case for dimensions with no entity or whose key is a name. Keys of
            // dimensions with no entity are trimmed before the lookup.
            var set = keys.ToHashSet(dimension.Entity is null || dimension.KeyIsName ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            contains = key => key is not null && set.Contains(dimension.Entity is null ? Normalize(key) : key);
        }

        // Only "ne" inverts membership; "eq" and any other operator fall through to plain
        // membership.
        return op == "ne" ? key => !contains(key) : contains;
    }

    /// <summary>
    /// Replaces each single-level reference text of a row with the label the dataset
    /// resolves for it, keeping the stored text under the field's own `.key` entry.
    /// </summary>
    private static List<AskRow> NameReferences(
        Meltedex.Billing.Data.BillingDbContext db, IAskDataset dataset, List<AskRow> rows)
    {
        // One label lookup per reference kind.
        var wanted = rows.SelectMany(r => r.Texts ?? new Dictionary<string, string>())
            .Where(t => t.Key.Count(c => c == '.') == 1 &&
                !t.Key.EndsWith(".date", StringComparison.Ordinal) && t.Value is not null)
            .GroupBy(t => t.Key.Split('.')[1], StringComparer.Ordinal).ToDictionary(
                g => g.Key, g => dataset.Labels(db, g.Key, g.Select(t => t.Value!).Distinct(StringComparer.Ordinal).ToList()),
                StringComparer.Ordinal);
        // With no text that takes part, rows come back unchanged and Labels is never called.
        if (wanted.Count == 0)
        {
            return rows;
        }

        return rows.Select(r =>
        {
            if (r.Texts is null)
            {
                return r;
            }
            // Texts are copied before editing, so the incoming rows keep their own dictionaries
            // and the change reaches only the new record.
            var texts = new Dictionary<string, string>(r.Texts, StringComparer.Ordinal);
            foreach (var (field, value) in r.Texts.Where(
                t => t.Key.Count(c => c == '.') == 1 && !t.Key.EndsWith(".date", StringComparison.Ordinal) &&
                    t.Value is not null))
            {
                // The stored text under the field's own key (ids under `.key`), then the
                // label it reads as.
                texts[field + ".key"] = value!;
                // Example: a field "a.b" holding "42" leaves "42" under "a.b.key" and the "b"
                // label under "a.b", or keeps "42" if no label was resolved.
                texts[field] = wanted[field.Split('.')[1]]
                    .TryGetValue(value!, out var label) ? label.Item1 : value!;
            }
            return r with { Texts = texts };
        }).ToList();
    }

    /// <summary>
    /// An empty amount and zero both count as having no amount, so such rows never take part in set
    /// operations.
    /// </summary>
    internal static bool HasAmount(AskRow row, string primary) =>
        row.Values.GetValueOrDefault(primary) is { } amount && amount != 0;

    private sealed record MeasureFilter(string Field, string Op, decimal Value);

    /// <summary>
    /// Same record set: the first three entity kinds name one top-level record and meet
    /// each other; every other kind meets only itself.
    /// </summary>
    private static bool SameRecords(AskEntityKind a, AskEntityKind b) =>
        a == b || a is AskEntityKind.Aircraft or AskEntityKind.Item or AskEntityKind.Part &&
            b is AskEntityKind.Aircraft or AskEntityKind.Item or AskEntityKind.Part;

    /// <summary>
    /// An unknown operator tests equality.
    /// </summary>
    private static bool Compare(decimal value, string op, decimal bound) => op switch
    {
        "gt" => value > bound,
        "ge" => value >= bound,
        "lt" => value < bound,
        "le" => value <= bound,
        "ne" => value != bound,
        _ => value == bound,
    };

    private static string Normalize(string text) => text.Trim();

    /// <summary>
    /// An explicit value list wins. A single value becomes one text, with booleans in lowercase and
    /// null JSON as an empty string, and no value gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> Strings(AskFilter filter) => filter.Values ?? (filter.Value is { } v
        ? [v.ValueKind switch
        {
            System.Text.Json.JsonValueKind.True => "true",
            System.Text.Json.JsonValueKind.False => "false",
            System.Text.Json.JsonValueKind.Number => v.GetDecimal().ToString(CultureInfo.InvariantCulture),
            _ => v.GetString() ?? "",
        }]
        : []);

    /// <summary>
    /// A numeric value wins, then a numeric string. Last comes the mention with the ₹ sign and "rs"
    /// in any case removed, so "Rs 1,500" reads as 1500, since thousands separators are allowed.
    /// </summary>
    private static decimal? Number(AskFilter filter) => filter.Value is { ValueKind: System.Text.Json.JsonValueKind.Number } n
        ? n.GetDecimal()
        : filter.Value is { ValueKind: System.Text.Json.JsonValueKind.String } s && decimal.TryParse(s.GetString(),
            NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : filter.Mention is { } m && decimal.TryParse(m.Replace("₹", "").Replace("rs", "", StringComparison.OrdinalIgnoreCase).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount)
                ? amount
                : null;

    /// <summary>
    /// At most two decimals with trailing zeros dropped, so 12.50 prints as "12.5" and 3 as "3".
    /// </summary>
    private static string Amount(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
