/*
 * A sales bill: its party and place of supply, the GST posture snapshotted when it was saved, its
 * totals, how it was paid, its lines and its payment parts.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Domain;

public class SalesInvoice : TransactionalEntity
{
    public int Id { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public int FinancialYearId { get; set; }
    public int PartyId { get; set; }
    public Party? Party { get; set; }
    public string? CustomerPhone { get; set; }
    public string? BillingAddress { get; set; }
    public string? ShippingAddress { get; set; }
    public string? PlaceOfSupplyStateCode { get; set; }
    public TaxType TaxType { get; set; }
    public GstScheme GstSchemeSnapshot { get; set; }
    public CompositionCategory CompositionCategorySnapshot { get; set; }
    /// <summary>The firm's GSTIN on the bill's date; blank for an unregistered firm.</summary>
    public string? FirmGstinSnapshot { get; set; }
    public InvoiceStatus Status { get; set; }
    public PaymentMode PaymentMode { get; set; }
    public bool IsCredit { get; set; }
    public int? CreditDays { get; set; }
    public decimal PaidNowAmount { get; set; }
    /// <summary>The firm's payment account printed on the bill, as JSON.</summary>
    public string? PaymentAccountJson { get; set; }
    public decimal BillDiscount { get; set; }
    public decimal TotalTaxable { get; set; }
    public decimal TotalCgst { get; set; }
    public decimal TotalSgst { get; set; }
    public decimal TotalIgst { get; set; }
    public decimal TotalCess { get; set; }
    public decimal CompositionTurnover { get; set; }
    public decimal CompositionCgstAmount { get; set; }
    public decimal CompositionSgstAmount { get; set; }
    public decimal RoundOff { get; set; }
    public decimal GrandTotal { get; set; }
    public string? AmountInWords { get; set; }
    public string? Narration { get; set; }
    /// <summary>An unpaid bill brought over from the books kept before this program.</summary>
    public bool IsOpeningDocument { get; set; }
    /// <summary>Set on a cancelled bill that a corrected bill replaced.</summary>
    public int? ReplacedByInvoiceId { get; set; }
    public Guid? CloudDocumentSyncId { get; set; }
    public List<SalesInvoiceItem> Items { get; set; } = new();
    public List<InvoicePaymentPart> PaymentParts { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}

/// <summary>
/// One line of a sales bill. Quantity and Rate are in the item's base unit; the Display fields keep
/// the unit the line was entered in.
/// </summary>
public class SalesInvoiceItem
{
    public int Id { get; set; }
    public int SalesInvoiceId { get; set; }
    public SalesInvoice? SalesInvoice { get; set; }
    public int ItemId { get; set; }
    public Item? Item { get; set; }
    public int? BatchId { get; set; }
    public string? BatchNumber { get; set; }
    public DateTime? BatchExpiry { get; set; }
    public string? HsnCode { get; set; }
    public decimal Quantity { get; set; }
    public decimal Rate { get; set; }
    public int? UnitId { get; set; }
    public string? DisplayUnit { get; set; }
    public decimal DisplayQuantity { get; set; }
    public decimal DisplayRate { get; set; }
    public decimal DisplayMrp { get; set; }
    public decimal BaseUnitsPerDisplayUnit { get; set; } = 1m;
    public SalePriceTaxMode SalePriceTaxMode { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal AllocatedBillDiscount { get; set; }
    public decimal Taxable { get; set; }
    public decimal CgstRate { get; set; }
    public decimal SgstRate { get; set; }
    public decimal IgstRate { get; set; }
    public decimal CessRate { get; set; }
    public decimal CgstAmount { get; set; }
    public decimal SgstAmount { get; set; }
    public decimal IgstAmount { get; set; }
    public decimal CessAmount { get; set; }
    public decimal CompositionTurnover { get; set; }
    public decimal LineTotal { get; set; }
    /// <summary>The pieces chosen for this line while it is being saved; never stored.</summary>
    public List<ItemSerial>? PendingSerials { get; set; }
    public DateTime CreatedAt { get; set; }
}
