/*
 * Describes one reversal by sync identifiers, date, GSTIN text, coded reason and status, with
 * amounts and its allocation list.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// Only BatchSyncId may be null.
/// </summary>
public sealed record ItcReversalSnapshotV1(
    Guid AdjustmentSyncId,
    Guid DeviceId,
    Guid ItemSyncId,
    Guid? BatchSyncId,
    DateOnly AdjustmentDate,
    string GstinSnapshot,
    int ReasonCode,
    int AvailedStatus,
    bool IsEstimated,
    DecimalText Quantity,
    DecimalText TaxableBasis,
    DecimalText Cgst,
    DecimalText Sgst,
    DecimalText Igst,
    DecimalText Cess,
    IReadOnlyList<ItcReversalAllocationSnapshotV1> Allocations);
