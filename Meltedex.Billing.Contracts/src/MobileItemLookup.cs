/*
 * Immutable records hold one stock item's codes, prices, tax rates, stock, variant and detail
 * data, plus a summary list of its batches.
 */
using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// Every parameter from PrimaryUnitSyncId on has a default, so callers may omit them, leaving the
/// tax rates, details and variants null; Batches has no default and must be passed.
/// </summary>
public sealed record MobileItemDetail(
    Guid SyncId,
    string? ItemCode,
    string ItemName,
    string? Barcode,
    string? HsnCode,
    string? UnitName,
    string? PackName,
    DecimalText UnitsPerPack,
    DecimalText SaleRate,
    DecimalText PurchaseRate,
    DecimalText Mrp,
    DecimalText WholesaleRate,
    DecimalText CurrentStock,
    DecimalText ReorderLevel,
    string? RackLocation,
    string? CategoryName,
    DecimalText GstRate,
    bool TracksBatches,
    bool IsService,
    bool IsActive,
    IReadOnlyList<MobileBatchSummary> Batches,
    Guid PrimaryUnitSyncId = default,
    long SyncRevision = 0,
    DecimalText? CgstRate = null,
    DecimalText? SgstRate = null,
    DecimalText? CessRate = null,
    int? SalePriceTaxMode = null,
    ItemDetailsV1? Details = null,
    ItemVariantV1? Variant = null,
    IReadOnlyList<ItemVariantV1>? VariantCombinations = null);

/// <summary>
/// ExpiryDate may be null, and IsExpired is its own value rather than being computed here from
/// ExpiryDate.
/// </summary>
public sealed record MobileBatchSummary(
    Guid SyncId,
    string BatchNumber,
    DateOnly? ExpiryDate,
    DecimalText Mrp,
    DecimalText Quantity,
    bool IsExpired);
