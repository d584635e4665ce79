/*
 * The two seams of the catalogue lookup: a source that answers a product search, and the transport
 * that carries queued contributions to the central catalogue and brings its change pages back.
 */
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services.CatalogLookup;

/// <summary>One online reference source; Id names it in the cache and in every result.</summary>
public interface ICatalogLookupProvider
{
    string Id { get; }

    Task<IReadOnlyList<CatalogLookupItem>> SearchAsync(string query, CancellationToken cancellationToken);
}

/// <summary>Reaches the central catalogue at <see cref="Origin"/>; a failed call answers null.</summary>
public interface ICatalogReferenceTransport
{
    string Origin { get; }

    Task<CatalogContributionReceipt?> SubmitAsync(CatalogContribution contribution, CancellationToken ct);

    Task<CatalogReferencePage?> PullAsync(long after, CancellationToken ct);
}
