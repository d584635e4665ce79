/*
 * Declares an immutable positional record that carries one item's master data to the mobile
 * client. The twelve parameters through IsLowStock are required, and every later one has a
 * default, so a caller can leave out the change sequence, unit, tax, pack, category and variant
 * fields.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// As a record, two summaries are equal when every component is equal under its default equality
/// comparer, and a with expression copies one with changed fields. When left out, UnitSyncId is
/// Guid.Empty, SyncChangeSequence and SalePriceTaxMode are zero, and the nullable fields stay null.
/// </summary>
public sealed record MobileItemSummary(
    Guid SyncId,
    long SyncRevision,
    bool IsActive,
    string ItemCode,
    string ItemName,
    string UnitName,
    DecimalText SaleRate,
    DecimalText Mrp,
    DecimalText CurrentStock,
    bool TracksBatches,
    bool IsService,
    bool IsLowStock,
    long SyncChangeSequence = 0,
    Guid UnitSyncId = default,
    /// <summary>The item's CGST rate, percent. Null = rate not configured.</summary>
    DecimalText? CgstRate = null,
    /// <summary>The item's SGST rate, percent. See CgstRate.</summary>
    DecimalText? SgstRate = null,
    /// <summary>IGST rate, percent. See CgstRate.</summary>
    DecimalText? IgstRate = null,
    /// <summary>Compensation cess rate, percent.</summary>
    DecimalText? CessRate = null,
    /// <summary>Whether sale_rate/MRP are entered excluding or including GST.</summary>
    int SalePriceTaxMode = 0,
    /// <summary>HSN/SAC code.</summary>
    string? HsnCode = null,
    /// <summary>Name of the item's default sale unit (same purpose as MobilePricingOption.PackName).</summary>
    string? PackName = null,
    /// <summary>Pack size for PackName (same purpose as MobilePricingOption.UnitsPerPack).</summary>
    DecimalText? UnitsPerPack = null,
    /// <summary>Category reference key — null when the item has no category set.</summary>
    Guid? CategorySyncId = null,
    /// <summary>Denormalized category name.</summary>
    string? CategoryName = null,
    /// <summary>Variant group id — null when the item belongs to no variant group.</summary>
    Guid? VariantGroupId = null);
