/*
 * Records that carry the outcome of checking an import: issue groups with their row numbers,
 * preview rows of field values, source-to-target column mappings, and a summary that joins counts
 * with optional details set through init properties.
 */
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using ExcelDataReader;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>
/// Count is set apart from Rows, so nothing here keeps the two equal.
/// </summary>
public sealed record CloudImportIssueGroup(string Field, string Value, string Message, int Count, IReadOnlyList<int> Rows);
/// <summary>
/// Record value equality on Field and Value lets this serve as a grouping key.
/// </summary>
public sealed record CloudImportIssueGroupKey(string Field, string Value);

/// <summary>
/// Values stays a mutable dictionary, and record equality compares it by reference, not by
/// contents.
/// </summary>
public sealed record CloudImportPreviewRow(
    int SourceRow,
    Dictionary<string, string> Values
);

public sealed record CloudImportColumn(
    int SourceColumn,
    string SourceHeader,
    string NormalizedHeader,
    string Target
);

public sealed record CloudImportSummary(
    string Entity,
    int DataRows,
    int ValidRows,
    IReadOnlyList<CloudImportIssue> Issues,
    IReadOnlyList<CloudImportPreviewRow> Preview)
{
    /// <summary>
    /// Init properties default to zero or empty collections, so a summary built from positional
    /// arguments alone has no nulls except SourceSoftware.
    /// </summary>
    public int SkippedRows { get; init; }
    public int TotalAttentionRows { get; init; }
    public IReadOnlyList<CloudImportPreviewRow> AttentionRows { get; init; } = Array.Empty<CloudImportPreviewRow>();
    public IReadOnlyDictionary<string, int> ZeroDefaults { get; init; } = new Dictionary<string, int>();
    public int NegativeStockDefaults { get; init; }
    public int ZeroPriceWithMrpRows { get; init; }
    public IReadOnlyList<CloudImportIssueGroup> IssueGroups { get; init; } = Array.Empty<CloudImportIssueGroup>();
    public string? SourceSoftware { get; init; }
    public IReadOnlyList<CloudImportColumn> Columns { get; init; } = Array.Empty<CloudImportColumn>();
    public IReadOnlyList<int> AiMatchedSourceColumns { get; init; } = Array.Empty<int>();
    public IReadOnlyList<int> EditableSourceColumns { get; init; } = Array.Empty<int>();
    public IReadOnlyList<string> AvailableTargets { get; init; } = Array.Empty<string>();
}
