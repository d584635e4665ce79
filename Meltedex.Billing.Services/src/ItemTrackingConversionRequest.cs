/*
 * Holds the inputs for converting one item's stock tracking, as an immutable value-compared
 * record.
 */
namespace Meltedex.Billing.Services;

/// <summary>
/// Positional parameters become init-only properties and a deconstructor.
/// </summary>
public sealed record ItemTrackingConversionRequest(
    int ItemId,
    decimal ExpectedStockQty,
    long ExpectedItemRevision,
    ItemTrackingTarget Target,
    IReadOnlyList<TrackingBatchAllocation> Batches,
    IReadOnlyList<TrackingNumberAllocation> Numbers);
