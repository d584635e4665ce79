/*
 * Records for batch allocations, number allocations with an optional second number, and found
 * pieces tied to an expected item revision.
 */
namespace Meltedex.Billing.Services;

public sealed record TrackingBatchAllocation(string Number, DateTime? ExpiryDate, decimal Quantity, decimal Mrp);

public sealed record TrackingNumberAllocation(string Number, string? SecondNumber = null);

public sealed record ItemPiecesFound(IReadOnlyList<SerialPieceInput> Pieces, long ExpectedItemRevision);
