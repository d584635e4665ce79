/*
 * Declares two immutable positional records that carry purchase-order data and hold no logic; each
 * gets value equality, ToString and deconstruction from the record feature.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public sealed record PurchaseOrderPendingLine(int ItemId, string ItemName, decimal PendingQuantity, decimal OrderedQuantity, decimal ReceivedQuantity, decimal Rate, decimal Factor, string DisplayUnit);

/// <summary>
/// Equality compares BillNumbers by list reference, so two rows holding the same bill numbers in
/// separate lists are not equal.
/// </summary>
public sealed record PurchaseOrderRow(int Id, string OrderNumber, DateTime OrderDate, DateTime? ExpectedDate,
    int SupplierId, string Supplier, OrderStatus Status, int ItemCount, decimal OrderedValue, decimal PendingValue,
    IReadOnlyList<string> BillNumbers, string? Narration);
