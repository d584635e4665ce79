/*
 * A stock item or service, a master shared with the cloud: its codes, unit, tax slab, pack, the
 * rates and the rule the sale price follows, its tracking choices, its running stock and opening
 * position, and its wholesale price tiers.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Domain;

public class Item : TransactionalEntity, ISyncIdentified
{
    public int Id { get; set; }
    public string ItemCode { get; set; } = string.Empty;
    public string ItemName { get; set; } = string.Empty;
    public string? Barcode { get; set; }
    public string? SearchAlias { get; set; }
    public string? HsnCode { get; set; }
    public int? CategoryId { get; set; }
    public ItemCategory? Category { get; set; }
    public int PrimaryUnitId { get; set; }
    public UnitOfMeasure? PrimaryUnit { get; set; }
    public int TaxSlabId { get; set; }
    public TaxSlab? TaxSlab { get; set; }
    public bool IsService { get; set; }
    public bool IsActive { get; set; } = true;
    public bool TrackBatches { get; set; }
    public SerialTracking SerialTracking { get; set; }
    public bool AskSecondImei { get; set; } = true;
    public string? PackName { get; set; }
    public decimal UnitsPerPack { get; set; } = 1m;
    public decimal PurchaseRate { get; set; }
    public decimal SaleRate { get; set; }
    public decimal Mrp { get; set; }
    public decimal WholesaleRate { get; set; }
    public SalePriceMethod SalePriceMethod { get; set; }
    public decimal MrpDiscountPercent { get; set; }
    public SalePriceTaxMode SalePriceTaxMode { get; set; }
    public decimal ReorderLevel { get; set; }
    public decimal CurrentStockQty { get; set; }
    public decimal OpeningStockQty { get; set; }
    public decimal OpeningStockValue { get; set; }
    public DateTime? OpeningStockDate { get; set; }
    public string? RackLocation { get; set; }
    public string? DosageForm { get; set; }
    public int? WarrantyMonths { get; set; }
    /// <summary>Shared by the variants of one item family.</summary>
    public Guid? VariantGroupId { get; set; }
    /// <summary>The variant's attribute values, as ItemVariants writes them.</summary>
    public string? VariantAttributes { get; set; }
    public List<WholesalePriceTier> WholesalePriceTiers { get; set; } = new();
    public Guid SyncId { get; set; }
    public long SyncRevision { get; set; }
    public long SyncChangeSequence { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}

/// <summary>A lower rate from a minimum quantity up, as a percentage off or an amount off.</summary>
public class WholesalePriceTier
{
    public int Id { get; set; }
    public int ItemId { get; set; }
    public Item? Item { get; set; }
    public decimal MinQuantity { get; set; }
    public WholesaleTierMode Mode { get; set; }
    public decimal Value { get; set; }
    public DateTime CreatedAt { get; set; }
}
