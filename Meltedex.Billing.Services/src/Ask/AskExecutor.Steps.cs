/*
 * Runs one step of a checked plan. The step's permission, dataset and dependencies are settled
 * first, then its measures (the dataset's own list for "default", less what the login may not
 * see), then its period. Each filter becomes a row test on a dimension, with every name resolved
 * to the record it means, or a test on a figure, which is applied to each document (the dataset's
 * grain) before the documents are folded into the asked groups. The rows are read once for the
 * period and once for the comparison period, totalled, labelled, ordered, limited and paged.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services.Ask;

public sealed partial class AskExecutor
{
    /// <summary>
    /// Answers one step from the books, or says why it is not answered: denied, waiting on a step
    /// that was not answered, a name that matched no record or several, a period the books do not
    /// cover, or a refusal with its code.
    /// </summary>
    private async Task<AskStepResult> RunStep(AskStep step, AskStepPermission access, IReadOnlyList<AskFinancialYear> years,
        IReadOnlyList<AskStepResult> earlier, AskRunRequest request, CancellationToken ct)
    {
        AskStepResult Result(AskStepStatus status, string? code = null, AskResolvedPeriod? period = null,
            IReadOnlyList<AskEntityResolution>? choices = null) =>
            new(step.Id, step.Dataset, status, code, period, Choices: choices);

        if (access.Access == AskStepAccess.Denied) return Result(AskStepStatus.Denied);
        if (access.Access == AskStepAccess.NotRunDependsOnDenied) return Result(AskStepStatus.NotRun);
        // A catalogue dataset with no reader behind it yet.
        if (!_datasets.TryGetValue(step.Dataset, out var dataset)) return Result(AskStepStatus.NotSupportedYet);

        var filters = step.Filters ?? [];
        // A step that reads another step's rows waits on that step's answer.
        if (filters.Any(f => f.FromStep is { } from && earlier.FirstOrDefault(r => r.StepId == from) is not { Status: AskStepStatus.Ok }))
            return Result(AskStepStatus.NotRun);

        // "default" stands for the dataset's own figures; a figure the login may not see is
        // withheld and named as such.
        var asked = step.Measures.SelectMany(m => m == AskCatalogue.DefaultMeasure ? dataset.DefaultMeasures : [m])
            .Distinct(StringComparer.Ordinal).ToList();
        if (asked.Any(m => !dataset.IsMeasure(m))) return Result(AskStepStatus.Refused, "measure_unknown");
        var withheld = asked.Where(m => access.Dropped.Contains(m) || !AskCapabilityPolicy.FieldVisible(step.Dataset, m, request.CanView)).ToList();
        var measures = asked.Except(withheld).ToList();
        var notRecorded = measures.Where(m => dataset.MeasureKind(m) == AskMeasureKind.NotRecorded).ToList();
        // The figure a step is ranked, compared and composed by: the dataset's headline for its
        // own figures, else the first figure asked.
        var primary = step.Measures.Contains(AskCatalogue.DefaultMeasure) && measures.Contains(dataset.Headline)
            ? dataset.Headline : measures.FirstOrDefault() ?? dataset.Headline;

        var groupBy = (step.GroupBy ?? dataset.DefaultGroupBy ?? []).ToList();
        if (groupBy.Any(g => dataset.Dimension(g) is null)) return Result(AskStepStatus.Refused, "dimension_unknown");

        // A question about one party or one item reads a longer default window.
        bool One(string field) => filters.Any(f => f.Field == field && f.Op == "eq");
        var resolved = PeriodResolver.Resolve(step.Period, step.Compare, _clock.Today, years, request.CloudHistoryStart,
            step.Dataset, One("party") || One("supplier"), One("item"));
        if (resolved.Period is not { } period) return Result(AskStepStatus.Refused, resolved.ErrorCode);
        if (period.FullyUnavailable)
            return Result(AskStepStatus.Unavailable, period.Unavailable.FirstOrDefault()?.Reason, period);
        // A dataset that keeps only the latest state cannot say how things stood on another day.
        if (dataset.CurrentOnly && period.AsOf != _clock.Today.Date)
            return Result(AskStepStatus.Refused, "only_current_state_recorded", period);

        await using var db = await _factory.CreateDbContextAsync(ct);
        if (await dataset.RefusalAsync(db, period, ct) is { } refusal) return Result(AskStepStatus.Refused, refusal, period);

        // ---- filters -------------------------------------------------------------------------
        var rowFilters = new List<AskRowFilter>();
        var figureFilters = new List<MeasureFilter>();
        var applied = new List<AskAppliedFilter>();
        var unresolved = new List<AskEntityResolution>();
        // A document number is looked up within the kind the step names, when it names one.
        var documentKind = filters.FirstOrDefault(f => f.Field == "kind" && f.Op == "eq") is { } kindFilter
            && Strings(kindFilter) is [var onlyKind] ? onlyKind : null;
        foreach (var filter in filters)
        {
            if (dataset.Dimension(filter.Field) is { } dimension)
            {
                var (keys, labels) = FilterKeys(filter, dimension, documentKind, earlier, request, unresolved);
                rowFilters.Add(new AskRowFilter(filter.Field, Predicate(filter.Op, dimension, keys),
                    filter.Op is "eq" or "in" ? keys.ToHashSet(StringComparer.Ordinal) : null));
                applied.Add(new AskAppliedFilter(filter.Field, filter.Op, labels, keys));
            }
            else if (filter.Field == "change" || dataset.IsMeasure(filter.Field))
            {
                if (Number(filter) is not { } bound) return Result(AskStepStatus.Refused, "filter_value_invalid", period);
                figureFilters.Add(new MeasureFilter(filter.Field, filter.Op, bound));
                applied.Add(new AskAppliedFilter(filter.Field, filter.Op, [Amount(bound)]));
            }
            else
            {
                return Result(AskStepStatus.Refused, "filter_field_unknown", period);
            }
        }
        if (unresolved.Where(r => r.Match == AskEntityMatch.NotFound).ToList() is { Count: > 0 } missing)
            return Result(AskStepStatus.NotFound, null, period, missing);
        if (unresolved.Count > 0) return Result(AskStepStatus.NeedsChoice, null, period, unresolved);

        // The login's own row scope, never the plan's.
        if (AskCapabilityPolicy.RowRestriction(step.Dataset, request.CanView) is { } scope)
            rowFilters.Add(new AskRowFilter(scope.Field, k => k is not null && scope.Kinds.Contains(k), scope.Kinds));

        // ---- reading ---------------------------------------------------------------------------
        var needs = measures.Concat(figureFilters.Select(f => f.Field))
            .Concat(step.Sort is { } sort ? [sort.By] : [])
            .ToHashSet(StringComparer.Ordinal);
        var status = dataset.FindsCancelled || groupBy.Contains("status") || filters.Any(f => f.Field == "status")
            ? AskStatusMode.All : AskStatusMode.Posted;
        var budget = new AskRowBudget(_limits.MaxSourceRows);
        var perDocument = figureFilters.Where(f => f.Field != "change").ToList();

        AskScan Scan(AskResolvedPeriod p, IReadOnlyList<string> by) => new(
            // A snapshot is read once over the whole covered window; a flow once per financial year.
            dataset.IsSnapshot
                ? [(p.Years.Min(y => y.From), p.Years.Max(y => y.To))]
                : p.Years.Select(y => (y.From, y.To)).ToList(),
            by, rowFilters, status, needs, _limits.MaxGroups, budget, (p.From, p.To));

        // The groups of one period, keyed as the aggregate keys them. A figure filter is tested on
        // each document before the documents are folded into the asked groups; rows that fall in
        // no group cannot be tested that way and are left out.
        async Task<(Dictionary<string, AskGroup> Groups, AskAccumulator Ungrouped, AskAccumulator Cancelled)> Gather(AskResolvedPeriod p)
        {
            if (perDocument.Count == 0)
            {
                var plain = await dataset.AggregateAsync(db, Scan(p, groupBy), ct);
                return (plain.Groups.ToDictionary(g => g.Key, g => g.Value, StringComparer.Ordinal), plain.Ungrouped, plain.Cancelled);
            }
            var documents = await dataset.AggregateAsync(db, Scan(p, [AskDataset<object>.GrainKey, .. groupBy]), ct);
            var groups = new Dictionary<string, AskGroup>(StringComparer.Ordinal);
            foreach (var document in documents.Groups.Values)
            {
                var values = dataset.Finish(document.Figures);
                if (!perDocument.All(f => values.GetValueOrDefault(f.Field) is { } v && Compare(v, f.Op, f.Value))) continue;
                var keys = document.Keys.Skip(1).ToList();
                var id = string.Join('\u001F', keys);
                if (!groups.TryGetValue(id, out var group)) groups[id] = group = new AskGroup(keys, dataset.Empty());
                group.Figures.Merge(document.Figures);
            }
            return (groups, dataset.Empty(), documents.Cancelled);
        }

        (Dictionary<string, AskGroup> Groups, AskAccumulator Ungrouped, AskAccumulator Cancelled) current;
        Dictionary<string, AskGroup>? previous = null;
        AskAccumulator? previousAll = null;
        try
        {
            if (await dataset.CountAsync(db, Scan(period, groupBy), ct) > _limits.MaxSourceRows)
                return Result(AskStepStatus.Refused, "too_many_rows", period);
            current = await Gather(period);
            if (period.Compare is { FullyUnavailable: false } comparePeriod)
            {
                var before = await Gather(comparePeriod);
                previous = before.Groups;
                previousAll = dataset.Empty();
                foreach (var g in previous.Values) previousAll.Merge(g.Figures);
                previousAll.Merge(before.Ungrouped);
            }
        }
        catch (AskTooManyRowsException)
        {
            return Result(AskStepStatus.Refused, "too_many_rows", period);
        }
        catch (AskTooManyGroupsException)
        {
            return Result(AskStepStatus.Refused, "too_many_groups", period);
        }

        // Only the asked figures are handed on; one the dataset did not compute, or does not
        // record, reads as no value rather than zero.
        IReadOnlyDictionary<string, decimal?> Pick(AskAccumulator figures)
        {
            var values = dataset.Finish(figures);
            return measures.ToDictionary(m => m,
                m => notRecorded.Contains(m) || !dataset.Computed(m, needs) ? null : values.GetValueOrDefault(m),
                StringComparer.Ordinal);
        }
        Dictionary<string, string> TextsOf(AskAccumulator figures) => dataset.Texts(figures)
            .Where(t => measures.Any(m => t.Key == m || t.Key.StartsWith(m + ".", StringComparison.Ordinal)))
            .ToDictionary(t => t.Key, t => t.Value!, StringComparer.Ordinal);

        var all = dataset.Empty();
        foreach (var g in current.Groups.Values) all.Merge(g.Figures);
        all.Merge(current.Ungrouped);
        var totals = Pick(all);

        // ---- rows ------------------------------------------------------------------------------
        var built = new List<(AskRow Key, IReadOnlyDictionary<string, decimal?> Values, decimal? Change)>();
        if (groupBy.Count > 0)
        {
            // A group present only in the comparison period is a row too: it went to nothing.
            var ids = current.Groups.Keys.Concat(previous?.Keys.AsEnumerable() ?? []).Distinct(StringComparer.Ordinal).ToList();
            AskGroup GroupOf(string id) => current.Groups.GetValueOrDefault(id) ?? previous![id];
            var names = groupBy.Select((g, i) => Names(db, dataset, g,
                ids.Select(id => GroupOf(id).Keys[i]).Distinct(StringComparer.Ordinal).ToList(), period)).ToList();
            foreach (var id in ids)
            {
                var group = GroupOf(id);
                var figures = current.Groups.GetValueOrDefault(id)?.Figures ?? dataset.Empty();
                var values = Pick(figures);
                IReadOnlyDictionary<string, decimal?>? before = previous is null ? null
                    : Pick(previous.GetValueOrDefault(id)?.Figures ?? dataset.Empty());
                decimal? change = before is not null && values.GetValueOrDefault(primary) is { } now
                    && before.GetValueOrDefault(primary) is { } then ? now - then : null;
                var keys = groupBy.Select((g, i) => (g, group.Keys[i])).ToDictionary(x => x.g, x => x.Item2, StringComparer.Ordinal);
                var labels = groupBy.Select((g, i) => (g, names[i].TryGetValue(group.Keys[i], out var name) ? name.Label : group.Keys[i]))
                    .ToDictionary(x => x.g, x => x.Item2, StringComparer.Ordinal);
                var tags = groupBy.SelectMany((g, i) => names[i].TryGetValue(group.Keys[i], out var name) ? name.Anchors : []).ToList();
                var row = new AskRow(keys, labels, tags, values, before, change, figures.FirstDate, figures.LastDate, TextsOf(figures));
                built.Add((row, values, change));
            }
        }
        // A changed-since filter reads each row's change against the comparison period.
        built = built.Where(r => figureFilters.Where(f => f.Field == "change")
            .All(f => r.Change is { } c && Compare(c, f.Op, f.Value))).ToList();

        var ordered = Order(built, step.Sort, dataset, groupBy, primary).Select(r => r.Key).ToList();
        var allRows = step.Limit is { } limit ? ordered.Take(limit).ToList() : ordered;
        var size = Math.Clamp(request.PageSize, 1, _limits.MaxPageSize);
        var page = NameReferences(db, dataset, allRows.Skip(request.Page * size).Take(size).ToList());

        // Texts of the whole step belong to a step that is one record, not a list of them.
        IReadOnlyDictionary<string, string>? texts = null;
        if (groupBy.Count == 0)
        {
            var whole = new AskRow(new Dictionary<string, string>(), new Dictionary<string, string>(), [],
                new Dictionary<string, decimal?>(), Texts: TextsOf(all));
            texts = NameReferences(db, dataset, [whole])[0].Texts;
        }

        AskCancelledSummary? cancelled = null;
        if (status == AskStatusMode.Posted && dataset.CancelledSummary is { } summary && current.Cancelled.FirstDate is not null)
        {
            var figures = dataset.Finish(current.Cancelled);
            cancelled = new AskCancelledSummary((int)(figures.GetValueOrDefault(summary.Count) ?? 0), figures.GetValueOrDefault(summary.Value) ?? 0);
        }

        return new AskStepResult(step.Id, step.Dataset, AskStepStatus.Ok, null, period, measures, primary, groupBy, applied,
            totals, previousAll is null ? null : Pick(previousAll), page, ordered.Count, request.Page, size, cancelled,
            groupBy.Count > 0 && current.Ungrouped.FirstDate is not null ? Pick(current.Ungrouped) : null,
            texts, withheld, null, notRecorded, dataset.RowOnly)
        {
            AllRows = allRows,
        };
    }

    /// <summary>
    /// The keys a filter pins on a dimension, with the names they read as. A name on a record
    /// dimension is resolved to its one record; one that matches none, or several, is collected
    /// for the user instead. A context handle gives its keys, and an earlier step its rows' keys.
    /// </summary>
    private (List<string> Keys, List<string> Labels) FilterKeys(AskFilter filter, AskDimensionInfo dimension, string? documentKind,
        IReadOnlyList<AskStepResult> earlier, AskRunRequest request, List<AskEntityResolution> unresolved)
    {
        var keys = new List<string>();
        var labels = new List<string>();

        void Take(string text)
        {
            // A dimension that is not a record is matched by the text itself.
            if (dimension.Entity is not { } kind)
            {
                keys.Add(Normalize(text));
                labels.Add(text);
                return;
            }
            var resolution = _resolver.Resolve(text, kind, request.CanView, kind == AskEntityKind.Document ? documentKind : null);
            if (resolution.Match != AskEntityMatch.Resolved)
            {
                unresolved.Add(resolution);
                return;
            }
            var record = resolution.Candidates[0];
            keys.Add(dimension.KeyIsName || record.Id == 0 ? record.Name
                : record.DocumentKind is { } documentKindOf ? documentKindOf + ":" + record.Id.ToString(CultureInfo.InvariantCulture)
                : record.Id.ToString(CultureInfo.InvariantCulture));
            labels.Add(record.Name);
        }

        if (filter.ContextRef is { } handleKey)
        {
            // The validator let the handle through, so the context holds it.
            var handle = request.Context?.Handles.GetValueOrDefault(handleKey);
            var names = handle?.DisplayNames ?? [];
            for (var i = 0; i < names.Count; i++)
            {
                if (handle!.Keys is { } known && i < known.Count && known[i] is { } key)
                {
                    keys.Add(key);
                    labels.Add(names[i]);
                }
                else Take(names[i]);
            }
        }
        else if (filter.FromStep is { } from)
        {
            // The rows the earlier step kept, keyed on the same field.
            foreach (var row in earlier.First(r => r.StepId == from).AllRows)
                if (row.Keys.TryGetValue(filter.Field, out var key))
                {
                    keys.Add(key);
                    labels.Add(row.Labels.GetValueOrDefault(filter.Field) ?? key);
                }
        }
        else if (filter.Mention is { } mention)
        {
            // Several names travel joined by "|".
            foreach (var name in mention.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                Take(name);
        }
        else
        {
            foreach (var text in Strings(filter)) Take(text);
        }
        return (keys, labels);
    }

    /// <summary>
    /// The label of each key on one grouping. Time buckets read as the span they cover inside the
    /// period; every other dimension is labelled by its dataset, and a key it does not know reads
    /// as itself.
    /// </summary>
    private static IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Anchors)> Names(
        Meltedex.Billing.Data.BillingDbContext db, IAskDataset dataset, string dimension, IReadOnlyCollection<string> keys,
        AskResolvedPeriod period)
    {
        if (dataset.Dimension(dimension) is { IsTime: true })
            return keys.ToDictionary(k => k, k =>
            {
                var (from, to) = BucketDays(dimension, k, period);
                return (AskTime.Label(dimension, from, to), (IReadOnlyList<string>)[]);
            }, StringComparer.Ordinal);
        return dataset.Labels(db, dimension, keys);
    }
}
