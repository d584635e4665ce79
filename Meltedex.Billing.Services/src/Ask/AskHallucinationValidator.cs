/*
 * Records for the handles an answer may cite, single issues, and a validation outcome in which
 * only errors decide validity and leftover qualifiers call for confirmation.
 */
namespace Meltedex.Billing.Services.Ask;

public sealed record AskContextHandle(
    string Kind,
    IReadOnlyList<string> DisplayNames,
    IReadOnlyList<string>? Keys = null);

public sealed record AskContext(
    IReadOnlyDictionary<string, AskContextHandle> Handles)
{
    public static readonly AskContext Empty = new(new Dictionary<string, AskContextHandle>());
}

public sealed record AskIssue(string Code, string Path);

public sealed record AskValidationResult(
    IReadOnlyList<AskIssue> Errors,
    IReadOnlyList<AskIssue> Warnings,
    IReadOnlyList<string>? UnresolvedQualifiers = null)
{
    /// <summary>
    /// Warnings never affect validity.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
    /// <summary>
    /// Null and empty lists both mean nothing needs confirming.
    /// </summary>
    public bool NeedsConfirmation => UnresolvedQualifiers is { Count: > 0 };
}
