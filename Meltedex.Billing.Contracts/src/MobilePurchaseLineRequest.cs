using System;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// A purchase line. Batch / expiry / MRP / sale-price are typed fields.
/// </summary>
public sealed record MobilePurchaseLineRequest(
    Guid ItemSyncId,
    DecimalText Quantity,
    DecimalText Rate,
    DecimalText? DiscountPercent = null,
    DecimalText? GstRatePercent = null,
    string? BatchNumber = null,
    DateOnly? BatchExpiry = null,
    DecimalText? BatchMrp = null,
    DecimalText? SalePrice = null,
    long? ExpectedItemRevision = null);
