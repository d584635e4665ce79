/*
 * A purchase bill: the supplier's own number and date, the challan it came with, the GST posture
 * and input-credit eligibility, its totals, how it was paid, its lines and its payment parts.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Domain;

public class PurchaseInvoice : TransactionalEntity
{
    public int Id { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public int FinancialYearId { get; set; }
    public int PartyId { get; set; }
    public Party? Party { get; set; }
    public string? SupplierInvoiceNumber { get; set; }
    public DateTime? SupplierInvoiceDate { get; set; }
    public string? DeliveryChallanNumber { get; set; }
    public DateTime? DeliveryChallanDate { get; set; }
    public string? PlaceOfSupplyStateCode { get; set; }
    public TaxType TaxType { get; set; }
    public GstScheme GstSchemeSnapshot { get; set; }
    public string? FirmGstinSnapshot { get; set; }
    public bool IsInputTaxCreditEligible { get; set; }
    public bool IsReverseCharge { get; set; }
    public InvoiceStatus Status { get; set; }
    public PaymentMode PaymentMode { get; set; }
    public bool IsCredit { get; set; }
    public int? CreditDays { get; set; }
    public decimal PaidNowAmount { get; set; }
    public decimal TotalTaxable { get; set; }
    public decimal TotalCgst { get; set; }
    public decimal TotalSgst { get; set; }
    public decimal TotalIgst { get; set; }
    public decimal TotalCess { get; set; }
    public decimal RoundOff { get; set; }
    public decimal GrandTotal { get; set; }
    public string? AmountInWords { get; set; }
    public string? Narration { get; set; }
    public bool IsOpeningDocument { get; set; }
    /// <summary>Set on a cancelled bill that a corrected bill replaced.</summary>
    public int? ReplacedByPurchaseInvoiceId { get; set; }
    public Guid? CloudDocumentSyncId { get; set; }
    public List<PurchaseInvoiceItem> Items { get; set; } = new();
    public List<InvoicePaymentPart> PaymentParts { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}

/// <summary>One line of a purchase bill, in the item's base unit, with the entered unit beside it.</summary>
public class PurchaseInvoiceItem
{
    public int Id { get; set; }
    public int PurchaseInvoiceId { get; set; }
    public PurchaseInvoice? PurchaseInvoice { get; set; }
    public int ItemId { get; set; }
    public Item? Item { get; set; }
    public int SortOrder { get; set; }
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
    public decimal DiscountPercent { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal Taxable { get; set; }
    public decimal CgstRate { get; set; }
    public decimal SgstRate { get; set; }
    public decimal IgstRate { get; set; }
    public decimal CessRate { get; set; }
    public decimal CgstAmount { get; set; }
    public decimal SgstAmount { get; set; }
    public decimal IgstAmount { get; set; }
    public decimal CessAmount { get; set; }
    public decimal LineTotal { get; set; }
    /// <summary>The pieces received on this line while it is being saved; never stored.</summary>
    public List<ItemSerial>? PendingSerials { get; set; }
    public DateTime CreatedAt { get; set; }
}
