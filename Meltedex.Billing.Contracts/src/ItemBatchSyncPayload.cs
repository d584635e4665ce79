using System;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// The ItemBatch record pushed to a customer's Desktop (ERP).
///
/// Decimal fields (Mrp, Quantity) are sent as text via <see cref="DecimalText"/>.
/// </summary>
public sealed record ItemBatchSyncPayload(
    Guid SyncId,
    Guid ItemSyncId,
    string BatchNumber,
    DateOnly? ExpiryDate,
    DecimalText Mrp,
    DecimalText Quantity
);
