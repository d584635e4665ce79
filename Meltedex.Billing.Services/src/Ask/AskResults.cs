using System;
using System.Collections.Generic;

namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// A step's structured result — what the model sees. A null figure in
/// <c>Totals</c>, <c>PreviousTotals</c> or <c>Ungrouped</c> is a measure with no value, not a zero.
/// </summary>
public sealed record AskStepResult(
    string StepId,
    string Dataset,
    AskStepStatus Status,
    string? Code = null,
    AskResolvedPeriod? Period = null,
    IReadOnlyList<string>? Measures = null,
    string? Primary = null,
    IReadOnlyList<string>? GroupBy = null,
    IReadOnlyList<AskAppliedFilter>? Filters = null,
    IReadOnlyDictionary<string, decimal?>? Totals = null,
    IReadOnlyDictionary<string, decimal?>? PreviousTotals = null,
    IReadOnlyList<AskRow>? Rows = null,
    int TotalRows = 0,
    int Page = 0,
    int PageSize = 0,
    AskCancelledSummary? Cancelled = null,
    IReadOnlyDictionary<string, decimal?>? Ungrouped = null,
    IReadOnlyDictionary<string, string>? Texts = null,
    IReadOnlyList<string>? Withheld = null,
    IReadOnlyList<AskEntityResolution>? Choices = null,
    IReadOnlyList<string>? NotRecorded = null,
    IReadOnlyList<string>? RowOnly = null)
{
    /// <summary>The whole result set — every row, on one page or many.</summary>
    internal IReadOnlyList<AskRow> AllRows { get; init; } = Array.Empty<AskRow>();
}

/// <summary>One composed result — what the model sees.</summary>
public sealed record AskComposeResult(
    string Op,
    string Status,
    decimal? Value = null,
    decimal? Percent = null,
    decimal? Left = null,
    decimal? Right = null,
    IReadOnlyList<AskRow>? Rows = null,
    string? Code = null);
