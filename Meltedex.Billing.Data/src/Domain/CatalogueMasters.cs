/*
 * The small masters an item points at: its unit of measure, its category and its GST slab. Units
 * and categories are shared with the cloud and carry sync identities.
 */
namespace Meltedex.Billing.Domain;

public class UnitOfMeasure : ISyncIdentified
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string Symbol { get; set; } = string.Empty;
    public Guid SyncId { get; set; }
    public long SyncRevision { get; set; }
    public long SyncChangeSequence { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class ItemCategory : ISyncIdentified
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid SyncId { get; set; }
    public long SyncRevision { get; set; }
    public long SyncChangeSequence { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>A GST rate slab: the central, state, integrated and cess rates in per cent.</summary>
public class TaxSlab
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal CgstRate { get; set; }
    public decimal SgstRate { get; set; }
    public decimal IgstRate { get; set; }
    public decimal CessRate { get; set; }
    public DateTime CreatedAt { get; set; }
}
