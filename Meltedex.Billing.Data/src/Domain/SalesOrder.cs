/*
 * A sales order, quotation or delivery challan (one table, told apart by two flags), with its
 * lines and the bill it was converted into.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Domain;

/// <summary>
/// Derives from TransactionalEntity, so this header row carries the RowVersion token;
/// SalesOrderItem below does not, so a line has no token of its own.
/// </summary>
public class SalesOrder : TransactionalEntity
{
    public int Id { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public DateTime OrderDate { get; set; }
    public int FinancialYearId { get; set; }
    public int PartyId { get; set; }
    public Party? Party { get; set; }
    public OrderStatus Status { get; set; }
    public bool IsQuotation { get; set; }
    public DateTime? ValidUntil { get; set; }
    public string? QuotedAs { get; set; }
    /// <summary>
    /// Kind tests this flag before IsQuotation, so a row with both flags set reads as a delivery
    /// challan, not a quotation.
    /// </summary>
    public bool IsDeliveryChallan { get; set; }
    public DeliveryChallanReason? ChallanReason { get; set; }
    public string? VehicleNumber { get; set; }
    /// <summary>
    /// A plain id with no navigation property beside it, so loading an order does not load the bill
    /// it became.
    /// </summary>
    public int? ConvertedInvoiceId { get; set; }
    public string? Narration { get; set; }
    public Guid? CloudDocumentSyncId { get; set; }
    public long SyncRevision { get; set; }
    /// <summary>
    /// Starts as an empty list, never null, so a new order can take lines before it is first saved.
    /// </summary>
    public List<SalesOrderItem> Items { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }

    /// <summary>What the row stands for, read from its flags; not stored.</summary>
    public SalesOrderKind Kind => IsDeliveryChallan ? SalesOrderKind.DeliveryChallan
        : IsQuotation ? SalesOrderKind.Quotation : SalesOrderKind.Order;
}

public class SalesOrderItem
{
    public int Id { get; set; }
    public int SalesOrderId { get; set; }
    public SalesOrder? SalesOrder { get; set; }
    public int ItemId { get; set; }
    public Item? Item { get; set; }
    public decimal Quantity { get; set; }
    public decimal Rate { get; set; }
    public string? DisplayUnit { get; set; }
    public decimal DisplayQuantity { get; set; }
    public decimal DisplayRate { get; set; }
    public decimal DisplayMrp { get; set; }
    /// <summary>
    /// Starts at 1, so a line whose caller never sets it counts one base unit per display unit.
    /// </summary>
    public decimal BaseUnitsPerDisplayUnit { get; set; } = 1m;
    public decimal DiscountPercent { get; set; }
    public decimal DiscountAmount { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
}
