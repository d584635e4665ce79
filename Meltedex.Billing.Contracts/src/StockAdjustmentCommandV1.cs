/*
 * Defines an immutable message recording one item's stock quantity and rate change, sent from a
 * device for a firm.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// The trailing tax fields have defaults, so callers may omit them.
/// </summary>
public sealed record StockAdjustmentCommandV1(
    Guid AdjustmentSyncId,
    Guid CloudFirmId,
    Guid DeviceId,
    DateOnly AdjustmentDate,
    Guid ItemSyncId,
    Guid? BatchSyncId,
    DecimalText QuantityDelta,
    DecimalText Rate,
    string Reason,
    int? GstReversalReasonCode = null,
    bool TreatedAsScheduleISupply = false,
    int? GstSchemeCode = null,
    string? GstinSnapshot = null);
