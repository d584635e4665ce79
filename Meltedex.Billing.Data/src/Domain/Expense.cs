/*
 * An expense booked against an expense ledger, with the supplier's bill, its GST and any amount
 * paid at once, and the later payments that settle the rest; each may be split across accounts.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Domain;

/// <summary>
/// A single-rate bill: one GstRate and one set of CGST, SGST and IGST amounts for the whole entry,
/// with no lines and no cess.
/// </summary>
public class ExpenseEntry : TransactionalEntity
{
    public int Id { get; set; }
    public string ExpenseNumber { get; set; } = string.Empty;
    public DateTime ExpenseDate { get; set; }
    public int FinancialYearId { get; set; }
    public int ExpenseLedgerId { get; set; }
    public Ledger? ExpenseLedger { get; set; }
    /// <summary>
    /// Optional, so an expense can be booked without a supplier, while ExpenseLedgerId is required.
    /// </summary>
    public int? PartyId { get; set; }
    public Party? Party { get; set; }
    public string? SupplierBillNumber { get; set; }
    public DateTime? SupplierBillDate { get; set; }
    public DateTime? DueDate { get; set; }
    public TaxType TaxType { get; set; }
    public GstScheme GstSchemeSnapshot { get; set; }
    public string? FirmGstinSnapshot { get; set; }
    /// <summary>
    /// Whether the GST on this bill is claimed as input tax. The choice is kept per entry, not per
    /// amount.
    /// </summary>
    public bool ClaimInputTax { get; set; }
    public decimal GstRate { get; set; }
    public decimal TaxableAmount { get; set; }
    public decimal CgstAmount { get; set; }
    public decimal SgstAmount { get; set; }
    public decimal IgstAmount { get; set; }
    public decimal TotalAmount { get; set; }
    /// <summary>
    /// The part of TotalAmount paid with the entry. The rest is settled through Payments, and
    /// nothing here checks their sum against TotalAmount.
    /// </summary>
    public decimal PaidNowAmount { get; set; }
    public PaymentMode PaymentMode { get; set; }
    /// <summary>The bank or cash account the amount paid at once came from.</summary>
    public int? PaidFromLedgerId { get; set; }
    public Ledger? PaidFromLedger { get; set; }
    public string? Narration { get; set; }
    public InvoiceStatus Status { get; set; }
    public Guid? CloudDocumentSyncId { get; set; }
    public List<ExpensePayment> Payments { get; set; } = new();
    /// <summary>
    /// Lets the amount paid at once be split across accounts, beside the single PaidFromLedgerId.
    /// </summary>
    public List<AccountPaymentPart> PaymentParts { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}

/// <summary>A later payment against an expense entry.</summary>
public class ExpensePayment : TransactionalEntity
{
    public int Id { get; set; }
    public string PaymentNumber { get; set; } = string.Empty;
    public DateTime PaymentDate { get; set; }
    public int FinancialYearId { get; set; }
    public int ExpenseEntryId { get; set; }
    public ExpenseEntry? ExpenseEntry { get; set; }
    public decimal Amount { get; set; }
    public PaymentMode PaymentMode { get; set; }
    /// <summary>
    /// Non-nullable here, unlike the entry's PaidFromLedgerId, so a later payment always carries a
    /// ledger id.
    /// </summary>
    public int PaidFromLedgerId { get; set; }
    public Ledger? PaidFromLedger { get; set; }
    public string? RefNumber { get; set; }
    public string? Narration { get; set; }
    public InvoiceStatus Status { get; set; }
    public Guid? CloudDocumentSyncId { get; set; }
    /// <summary>
    /// Lets this payment be split across accounts, as the entry's paid-now amount can be.
    /// </summary>
    public List<AccountPaymentPart> PaymentParts { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}
