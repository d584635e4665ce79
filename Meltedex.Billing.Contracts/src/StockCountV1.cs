/*
 * Defines immutable stock count messages, with one command per count holding its per-item lines.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// Each line carries both the counted quantity and its delta.
/// </summary>
public sealed record StockCountLineV1(
    Guid MovementSyncId,
    Guid ItemSyncId,
    Guid? BatchSyncId,
    DecimalText CountedQuantity,
    DecimalText QuantityDelta,
    DecimalText Rate);

public sealed record StockCountCreateCommandV1(
    Guid CountSyncId,
    Guid CloudFirmId,
    Guid DeviceId,
    DateOnly CountDate,
    string? Reason,
    IReadOnlyList<StockCountLineV1> Lines);
