/*
 * Immutable records with value equality that carry an import review and the requests sent back
 * against it; the mapping review and save requests both carry the review's SessionToken.
 */
namespace Meltedex.Billing.Services;

public sealed record CloudImportReview(
    string SessionToken,
    DateTimeOffset ExpiresAtUtc,
    CloudImportSummary Summary);

public sealed record CloudImportCellEdit(int Row, string Field, string Value);

public sealed record CloudImportMatchingFix(string Field, string Original, string Replacement);

public sealed record CloudImportHeaderMapping(int SourceColumn, string NormalizedHeader, string Target);

public sealed record CloudImportMappingReview(string SessionToken, IReadOnlyList<CloudImportHeaderMapping> Mappings);

public sealed record CloudImportSave(
    string SessionToken,
    IReadOnlyList<CloudImportCellEdit> Edits,
    IReadOnlyList<int> SkipRows)
{
    /// <summary>
    /// Options set through init properties rather than positional parameters, so callers set only
    /// what they need; lists left unset default to empty arrays, and flags left unset default to
    /// false.
    /// </summary>
    public IReadOnlyList<CloudImportMatchingFix> FixMatching { get; init; } = Array.Empty<CloudImportMatchingFix>();
    public bool ConfirmedAiMatches { get; init; }
    public bool ConfirmedAiPricesAndGst { get; init; }
    public bool UseMrpForZeroPrice { get; init; }
    public IReadOnlyList<CloudImportIssueGroupKey> SkipGroups { get; init; } = Array.Empty<CloudImportIssueGroupKey>();
    public IReadOnlyList<int> IncludeRows { get; init; } = Array.Empty<int>();
    public bool PreviewOnly { get; init; }
}
