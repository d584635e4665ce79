/*
 * A sales return: the note against a sales bill, with the GST posture snapshotted from it, its
 * totals and the lines taken back.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Domain;

/// <summary>
/// Status, totals and the GST snapshot fields are held on the note itself. AgainstSalesInvoiceId is
/// a bare nullable id with no navigation, so a note may stand without a bill.
/// </summary>
public class CreditNote : TransactionalEntity
{
    public int Id { get; set; }
    public string NoteNumber { get; set; } = string.Empty;
    public DateTime NoteDate { get; set; }
    public int FinancialYearId { get; set; }
    public int PartyId { get; set; }
    public Party? Party { get; set; }
    public int? AgainstSalesInvoiceId { get; set; }
    public string? PlaceOfSupplyStateCode { get; set; }
    public TaxType TaxType { get; set; }
    /// <summary>
    /// GstSchemeSnapshot, CompositionCategorySnapshot and FirmGstinSnapshot hold the posture the
    /// note was made under. They are kept apart from Company.GstScheme and Gstin, which can change
    /// from one CompanyGstSchemePeriod to the next.
    /// </summary>
    public GstScheme GstSchemeSnapshot { get; set; }
    public CompositionCategory CompositionCategorySnapshot { get; set; }
    public string? FirmGstinSnapshot { get; set; }
    public InvoiceStatus Status { get; set; }
    /// <summary>
    /// BillDiscount on the note and AllocatedBillDiscount on each line have no counterpart on
    /// DebitNote.
    /// </summary>
    public decimal BillDiscount { get; set; }
    public decimal TotalTaxable { get; set; }
    public decimal TotalCgst { get; set; }
    public decimal TotalSgst { get; set; }
    public decimal TotalIgst { get; set; }
    public decimal TotalCess { get; set; }
    /// <summary>
    /// The composition turnover and its CGST and SGST amounts are kept apart from TotalCgst and
    /// TotalSgst, and DebitNote has no such fields.
    /// </summary>
    public decimal CompositionTurnover { get; set; }
    public decimal CompositionCgstAmount { get; set; }
    public decimal CompositionSgstAmount { get; set; }
    public decimal RoundOff { get; set; }
    public decimal GrandTotal { get; set; }
    public string? AmountInWords { get; set; }
    public string? Narration { get; set; }
    public Guid? CloudDocumentSyncId { get; set; }
    public List<CreditNoteItem> Items { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}

/// <summary>One line taken back, tied to the sales line it returns when there is one.</summary>
public class CreditNoteItem
{
    public int Id { get; set; }
    public int CreditNoteId { get; set; }
    public CreditNote? CreditNote { get; set; }
    public int ItemId { get; set; }
    public Item? Item { get; set; }
    public int? OriginalSalesInvoiceItemId { get; set; }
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
    /// <summary>
    /// Defaults to 1, so a line that never sets it has one display unit equal to one base unit.
    /// Quantity and Rate are stored beside DisplayQuantity and DisplayRate, not derived from them
    /// here.
    /// </summary>
    public decimal BaseUnitsPerDisplayUnit { get; set; } = 1m;
    public SalePriceTaxMode SalePriceTaxMode { get; set; }
    public decimal AllocatedBillDiscount { get; set; }
    public decimal Taxable { get; set; }
    public decimal CgstRate { get; set; }
    public decimal SgstRate { get; set; }
    public decimal IgstRate { get; set; }
    public decimal CessRate { get; set; }
    /// <summary>
    /// Each tax amount is stored next to its rate rather than worked out from Taxable when read.
    /// </summary>
    public decimal CgstAmount { get; set; }
    public decimal SgstAmount { get; set; }
    public decimal IgstAmount { get; set; }
    public decimal CessAmount { get; set; }
    public decimal CompositionTurnover { get; set; }
    public decimal LineTotal { get; set; }
    /// <summary>The pieces coming back on this line while it is being saved; never stored.</summary>
    public List<ItemSerial>? PendingSerials { get; set; }
    public DateTime CreatedAt { get; set; }
}
