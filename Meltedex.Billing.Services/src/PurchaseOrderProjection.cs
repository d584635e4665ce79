using System.Collections.Generic;

namespace Meltedex.Billing.Services;

/// <summary>
/// In-memory representation of a Purchase Order, calculated from PO lines and GRN data.
/// </summary>
public sealed record PurchaseOrderProjection(
    decimal TotalTaxable,
    decimal TotalTax,
    decimal GrandTotal,
    decimal OrderedQuantity,
    decimal ReceivedQuantity,
    decimal PendingQuantity,
    decimal PhysicalPendingQuantity,
    IReadOnlyList<PurchaseOrderLineProjection> Lines,
    bool IsTaxEstimated = true
);
