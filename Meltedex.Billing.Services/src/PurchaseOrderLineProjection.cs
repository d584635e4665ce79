using System;

namespace Meltedex.Billing.Services;

/// <summary>
/// In-memory representation of a Purchase Order line, calculated from PO lines and GRN data.
/// </summary>
public sealed record PurchaseOrderLineProjection(
    Guid ItemSyncId,
    string ItemName,
    string HsnCode,
    string BaseUnit,
    decimal Quantity,
    decimal ReceivedQuantity,
    decimal PendingQuantity,
    decimal PhysicalPendingQuantity,
    decimal Rate,
    decimal Taxable,
    decimal TaxRate,
    decimal TaxAmount,
    decimal LineTotal,
    decimal? DisplayQuantity = null,
    decimal? DisplayReceivedQuantity = null,
    decimal? DisplayPendingQuantity = null,
    string? DisplayUnit = null,
    decimal? DisplayRate = null,
    decimal? DisplayMrp = null,
    decimal? BaseUnitsPerDisplayUnit = null,
    string? BaseUnitName = null
);
