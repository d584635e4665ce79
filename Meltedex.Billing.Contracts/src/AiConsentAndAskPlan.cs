/*
 * Declares immutable records exchanged as JSON: the AI consent state and a request to change it,
 * and a versioned ask plan whose steps each query one dataset. JsonPropertyName fixes the property
 * names, so renaming C# members does not change the wire format.
 */
using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// Reports consent together with the disclosure title, text and version; EnabledAtUtc is nullable,
/// so a status can carry no enable time.
/// </summary>
public sealed record AiConsentStatus(
    bool Enabled,
    DateTime? EnabledAtUtc,
    string DisclosureVersion,
    string Title,
    string Disclosure,
    bool CanChange);

/// <summary>
/// Pairs the requested on or off state with a disclosure version, tying the change to one specific
/// disclosure text.
/// </summary>
public sealed record AiConsentChange(
    bool Enabled,
    string DisclosureVersion);

/// <summary>
/// Only V and Outcome are required; every other member defaults to null, so a serialized plan can
/// leave out sections it does not use.
/// </summary>
public sealed record AskPlan(
    [property: JsonPropertyName("v")] int V,
    [property: JsonPropertyName("outcome")] string Outcome,
    [property: JsonPropertyName("steps")] IReadOnlyList<AskStep>? Steps = null,
    [property: JsonPropertyName("compose")] AskCompose? Compose = null,
    [property: JsonPropertyName("clarify")] AskCode? Clarify = null,
    [property: JsonPropertyName("unsupported")] AskCode? Unsupported = null,
    [property: JsonPropertyName("mentions")] AskMentions? Mentions = null,
    [property: JsonPropertyName("understood")] IReadOnlyList<string>? Understood = null,
    [property: JsonPropertyName("unhandled")] IReadOnlyList<string>? Unhandled = null)
{
    /// <summary>
    /// Plan format version that can be compared with V.
    /// </summary>
    public const int CurrentVersion = 1;
}

/// <summary>
/// Dataset and Measures are required, while grouping, filters, period, comparison, sort, Limit and
/// Export default to null when not given.
/// </summary>
public sealed record AskStep(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("dataset")] string Dataset,
    [property: JsonPropertyName("measures")] IReadOnlyList<string> Measures,
    [property: JsonPropertyName("groupBy")] IReadOnlyList<string>? GroupBy = null,
    [property: JsonPropertyName("filters")] IReadOnlyList<AskFilter>? Filters = null,
    [property: JsonPropertyName("period")] AskPeriod? Period = null,
    [property: JsonPropertyName("compare")] AskCompare? Compare = null,
    [property: JsonPropertyName("sort")] AskSort? Sort = null,
    [property: JsonPropertyName("limit")] int? Limit = null,
    [property: JsonPropertyName("export")] string? Export = null);
