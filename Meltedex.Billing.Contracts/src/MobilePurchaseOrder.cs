using System;
using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// Compact purchase-order projection.
/// </summary>
public sealed record MobilePurchaseOrderSummary(
    [property: JsonPropertyName("syncId")] Guid SyncId,
    [property: JsonPropertyName("orderNumber")] string OrderNumber,
    [property: JsonPropertyName("date")] DateOnly Date,
    [property: JsonPropertyName("expectedDate")] DateOnly? ExpectedDate,
    [property: JsonPropertyName("supplierName")] string SupplierName,
    [property: JsonPropertyName("supplierSyncId")] Guid SupplierSyncId,
    [property: JsonPropertyName("totalTaxable")] DecimalText TotalTaxable,
    [property: JsonPropertyName("totalTax")] DecimalText TotalTax,
    [property: JsonPropertyName("grandTotal")] DecimalText GrandTotal,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("lineCount")] int LineCount,
    [property: JsonPropertyName("orderedQuantity")] DecimalText OrderedQuantity,
    [property: JsonPropertyName("receivedQuantity")] DecimalText ReceivedQuantity,
    [property: JsonPropertyName("pendingQuantity")] DecimalText PendingQuantity,
    [property: JsonPropertyName("isTaxEstimated")] bool IsTaxEstimated = true);

/// <summary>
/// Compact purchase-order line projection.
/// </summary>
public sealed record MobilePurchaseOrderLine(
    [property: JsonPropertyName("itemSyncId")] Guid ItemSyncId,
    [property: JsonPropertyName("itemName")] string ItemName,
    [property: JsonPropertyName("unitName")] string UnitName,
    [property: JsonPropertyName("quantity")] DecimalText Quantity,
    [property: JsonPropertyName("receivedQuantity")] DecimalText ReceivedQuantity,
    [property: JsonPropertyName("pendingQuantity")] DecimalText PendingQuantity,
    [property: JsonPropertyName("rate")] DecimalText Rate,
    [property: JsonPropertyName("taxable")] DecimalText Taxable,
    [property: JsonPropertyName("taxAmount")] DecimalText TaxAmount,
    [property: JsonPropertyName("lineTotal")] DecimalText LineTotal,
    [property: JsonPropertyName("displayQuantity")] DecimalText? DisplayQuantity = null,
    [property: JsonPropertyName("displayReceivedQuantity")] DecimalText? DisplayReceivedQuantity = null,
    [property: JsonPropertyName("displayPendingQuantity")] DecimalText? DisplayPendingQuantity = null,
    [property: JsonPropertyName("displayUnit")] string? DisplayUnit = null,
    [property: JsonPropertyName("displayRate")] DecimalText? DisplayRate = null,
    [property: JsonPropertyName("displayMrp")] DecimalText? DisplayMrp = null,
    [property: JsonPropertyName("baseUnitsPerDisplayUnit")] DecimalText? BaseUnitsPerDisplayUnit = null);
