using System;
using System.Collections.Generic;

namespace Meltedex.Billing.Services.Ask
{
    /// <summary>
    /// One report row: its key and label per axis, tags, metric values, optional
    /// previous-period values, change, first/last date and free texts.
    /// </summary>
    public sealed record AskRow(
        IReadOnlyDictionary<string, string> Keys,
        IReadOnlyDictionary<string, string> Labels,
        IReadOnlyList<string> Tags,
        IReadOnlyDictionary<string, decimal?> Values,
        IReadOnlyDictionary<string, decimal?>? Previous = null,
        decimal? Change = null,
        DateTime? FirstDate = null,
        DateTime? LastDate = null,
        IReadOnlyDictionary<string, string>? Texts = null);

    /// <summary>One filter the user explicitly chose — field, operator, labels and optional keys.</summary>
    public sealed record AskAppliedFilter(
        string Field,
        string Op,
        IReadOnlyList<string> Labels,
        IReadOnlyList<string>? Keys = null);

    /// <summary>Compact cancelled summary: count and amount.</summary>
    public sealed record AskCancelledSummary(int Count, decimal Amount);
}
