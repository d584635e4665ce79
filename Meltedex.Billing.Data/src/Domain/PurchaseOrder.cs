/*
 * A purchase order, its lines with the quantity received so far, and the receipts that record
 * which purchase bill brought how much of it.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Domain;

/// <summary>
/// Tracks an order placed with a supplier party and how it gets filled. Each PurchaseOrderItem
/// pairs the ordered Quantity with the ReceivedQuantity so far. Each PurchaseOrderReceipt ties an
/// amount received on a day to one purchase bill, so several bills can fill one order while
/// ConvertedPurchaseInvoiceId holds only one of them. Lines keep quantity and rate beside the
/// display unit and a conversion factor.
/// </summary>
public class PurchaseOrder : TransactionalEntity
{
    public int Id { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public DateTime OrderDate { get; set; }
    public DateTime? ExpectedDate { get; set; }
    public int FinancialYearId { get; set; }
    public int PartyId { get; set; }
    public Party? Party { get; set; }
    public OrderStatus Status { get; set; }
    /// <summary>The last purchase bill linked to the order.</summary>
    public int? ConvertedPurchaseInvoiceId { get; set; }
    public string? Narration { get; set; }
    public Guid? CloudDocumentSyncId { get; set; }
    /// <summary>
    /// Carries a SyncRevision but not the SyncId or change sequence that the shared masters have;
    /// the order links to the cloud only through CloudDocumentSyncId.
    /// </summary>
    public long SyncRevision { get; set; }
    public List<PurchaseOrderItem> Items { get; set; } = new();
    public List<PurchaseOrderReceipt> Receipts { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}

public class PurchaseOrderItem
{
    public int Id { get; set; }
    public int PurchaseOrderId { get; set; }
    public PurchaseOrder? PurchaseOrder { get; set; }
    public int ItemId { get; set; }
    public Item? Item { get; set; }
    public decimal Quantity { get; set; }
    public decimal ReceivedQuantity { get; set; }
    public decimal Rate { get; set; }
    public string? DisplayUnit { get; set; }
    public decimal DisplayQuantity { get; set; }
    public decimal DisplayRate { get; set; }
    public decimal DisplayMrp { get; set; }
    /// <summary>
    /// Defaults to 1, the factor for a line entered in the item's own base unit.
    /// </summary>
    public decimal BaseUnitsPerDisplayUnit { get; set; } = 1m;
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
}

/// <summary>A quantity of the order received on a purchase bill.</summary>
public class PurchaseOrderReceipt
{
    public int Id { get; set; }
    public int PurchaseOrderId { get; set; }
    public PurchaseOrder? PurchaseOrder { get; set; }
    public int PurchaseInvoiceId { get; set; }
    public PurchaseInvoice? PurchaseInvoice { get; set; }
    public DateTime ReceivedOn { get; set; }
    /// <summary>
    /// A receipt has no item link, so this is one quantity for the whole order rather than for a
    /// single line.
    /// </summary>
    public decimal Quantity { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
}
