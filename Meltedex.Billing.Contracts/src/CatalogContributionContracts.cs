/*
 * Describes a product catalog entry sent to the cloud, a wrapper that adds an id and a fetch time,
 * and the status receipt that comes back.
 */
using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// The property: target puts the converter on the generated Mrp property, which is where
/// System.Text.Json reads it. RxRequired is null when omitted.
/// </summary>
public sealed record CatalogReference(
    string Source,
    string SourceId,
    string ItemName,
    string Brand,
    string Barcode,
    [property: JsonConverter(typeof(LegacyNumberDecimalTextConverter))]
    DecimalText? Mrp,
    string PackLabel,
    string Composition,
    string SourceUrl,
    bool? RxRequired = null);

public sealed record CatalogContribution(
    Guid Id,
    CatalogReference Reference,
    DateTimeOffset FetchedAtUtc);

public sealed record CatalogContributionReceipt(
    Guid Id,
    string Status);
