/*
 * One batch of an item, told apart by its number and expiry, with its MRP and the quantity on
 * hand; a master shared with the cloud.
 */
namespace Meltedex.Billing.Domain;

public class ItemBatch : ISyncIdentified
{
    public int Id { get; set; }
    public int ItemId { get; set; }
    public Item? Item { get; set; }
    public string BatchNumber { get; set; } = string.Empty;
    public DateTime? ExpiryDate { get; set; }
    public decimal Mrp { get; set; }
    public decimal Quantity { get; set; }
    public Guid SyncId { get; set; }
    public long SyncRevision { get; set; }
    public long SyncChangeSequence { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ModifiedAt { get; set; }
}
