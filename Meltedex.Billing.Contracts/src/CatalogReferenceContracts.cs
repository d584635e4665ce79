/*
 * Records for a paged feed of catalog-reference changes, each change carrying a sequence number.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// One ordered catalog-reference change.
/// </summary>
public sealed record CatalogReferenceChange(
    long Sequence,
    CatalogReference Reference,
    DateTimeOffset FetchedAtUtc,
    DateTimeOffset PublishedAtUtc,
    string Attribution);

/// <summary>
/// Holds one batch of changes together with its NextCursor value.
/// </summary>
public sealed record CatalogReferencePage(
    long NextCursor,
    IReadOnlyList<CatalogReferenceChange> Changes);
