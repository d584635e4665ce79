using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// One opening stock line.
/// </summary>
public sealed record OpeningStockLineV1(
    Guid MovementSyncId,
    Guid? BatchSyncId,
    string? BatchNumber,
    DateOnly? BatchExpiry,
    DecimalText? BatchMrp,
    DecimalText Quantity,
    DecimalText? Rate,
    DecimalText? Value);
