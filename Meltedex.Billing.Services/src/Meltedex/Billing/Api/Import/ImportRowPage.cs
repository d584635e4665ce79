/*
 * Builds one page of an import preview from a dry-run result. All rows are tagged with their
 * issues and left-out state and counted over the whole import. They are then narrowed by show
 * mode, issue field and search text. The result is either a page of rows or, when only row numbers
 * are asked for, a capped list of matching row numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Meltedex.Billing.Api.Import;

public static class ImportRowPage
{
    public const int MaxPageSize = 200;
    public const int MaxChangedRows = 10000;

    static readonly string[] SearchFields =
        { "item.name", "party.name", "ledger.name", "item.code", "item.hsn", "item.barcode", "party.phone", "opening.number" };

    public static ImportRowPageResult Build(ImportDryRunResult result, ImportRowQuery query)
    {
        // Groups issues by row, then by field, keeping only the first message per field, so a row
        // never lists one field twice.
        var issues = result.AllIssues.GroupBy(i => i.Row).ToDictionary(
            g => g.Key,
            g => g.GroupBy(i => i.Field).Select(f => new ImportRowIssue(f.Key, f.First().Message)).ToArray());
        // Left-out rows carry an empty issue list, so they never count as blocking or feed the
        // per-field counts.
        var rows = result.AllRows.Select(r =>
            new ImportGridRow(r.SourceRow, r.Values,
                issues.TryGetValue(r.SourceRow, out var m) && !result.LeftOutRows.Contains(r.SourceRow) ? m : Array.Empty<ImportRowIssue>(),
                result.LeftOutRows.Contains(r.SourceRow))).OrderBy(r => r.SourceRow).ToArray();
        var blockingRows = rows.Count(r => !r.LeftOut && r.Issues.Count > 0);
        var leftOutRows = rows.Count(r => r.LeftOut);
        // Exact overview counts over the full import, independent of every filter below.
        var fields = rows.Where(r => !r.LeftOut).SelectMany(r => r.Issues.Select(i => i.Field))
            .GroupBy(f => f).OrderByDescending(g => g.Count())
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        // A null or unknown Show value falls back to every row, and matching ignores case.
        IEnumerable<ImportGridRow> filtered = (query.Show ?? "all").ToLowerInvariant() switch
        {
            "fix" => rows.Where(r => !r.LeftOut && r.Issues.Count > 0),
            "ready" => rows.Where(r => !r.LeftOut && r.Issues.Count == 0),
            "left" => rows.Where(r => r.LeftOut),
            _ => rows,
        };
        if (!string.IsNullOrWhiteSpace(query.Field))
            filtered = filtered.Where(r => r.Issues.Any(i => i.Field == query.Field));
        var search = query.Search?.Trim();
        // Matches a substring in any search field, ignoring case, or the exact row number, so "12"
        // finds row 12 and any phone containing 12.
        if (!string.IsNullOrEmpty(search))
            filtered = filtered.Where(r =>
                SearchFields.Any(f => r.Values.TryGetValue(f, out var v) && v.Contains(search, StringComparison.OrdinalIgnoreCase))
                || r.SourceRow.ToString() == search);
        var matching = filtered.ToArray();

        // The page size is clamped to 1–200 and a negative page becomes 0, so page 2 with size 50
        // skips 100 rows.
        var pageSize = Math.Clamp(query.PageSize, 1, MaxPageSize);
        var page = Math.Max(0, query.Page);
        // A column counts as empty only if no row, left-out ones included, has a non-blank value
        // and it has no issue.
        var emptyFields = rows
            .SelectMany(r => r.Values.Keys)
            .Distinct(StringComparer.Ordinal)
            .Where(field => !fields.ContainsKey(field) && rows.All(r => string.IsNullOrWhiteSpace(r.Values.GetValueOrDefault(field))))
            .Order(StringComparer.Ordinal)
            .ToArray();
        // Ready rows are the rest after blocking and left-out rows. RowNumbersOnly ignores paging
        // and returns at most 10000 numbers.
        return new ImportRowPageResult(matching.Length, rows.Length, blockingRows,
            rows.Length - blockingRows - leftOutRows, leftOutRows, fields,
            query.RowNumbersOnly
                ? Array.Empty<ImportGridRow>()
                : matching.Skip(page * pageSize).Take(pageSize).ToArray(),
            query.RowNumbersOnly
                ? matching.Take(MaxChangedRows).Select(r => r.SourceRow).ToArray()
                : Array.Empty<int>()) { EmptyFields = emptyFields };
    }
}
