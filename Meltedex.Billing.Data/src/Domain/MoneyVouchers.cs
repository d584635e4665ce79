/*
 * Money in and money out: receipt and payment vouchers against a party or ledger, through one or
 * more bank or cash accounts, and the parts that split a voucher or an expense across accounts.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Domain;

public class ReceiptVoucher : TransactionalEntity
{
    public int Id { get; set; }
    public string VoucherNumber { get; set; } = string.Empty;
    public DateTime VoucherDate { get; set; }
    public int FinancialYearId { get; set; }
    public int? PartyId { get; set; }
    public Party? Party { get; set; }
    /// <summary>The ledger the money is received against.</summary>
    public int AgainstLedgerId { get; set; }
    /// <summary>The headline bank or cash account; every part keeps its own.</summary>
    public int BankCashLedgerId { get; set; }
    public Ledger? BankCashLedger { get; set; }
    public decimal Amount { get; set; }
    public PaymentMode PaymentMode { get; set; }
    public string? RefNumber { get; set; }
    public string? Narration { get; set; }
    public InvoiceStatus Status { get; set; } = (InvoiceStatus)(-1);
    public Guid? CloudDocumentSyncId { get; set; }
    public List<AccountPaymentPart> PaymentParts { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}

public class PaymentVoucher : TransactionalEntity
{
    public int Id { get; set; }
    public string VoucherNumber { get; set; } = string.Empty;
    public DateTime VoucherDate { get; set; }
    public int FinancialYearId { get; set; }
    public int? PartyId { get; set; }
    public Party? Party { get; set; }
    /// <summary>The ledger the money is paid against.</summary>
    public int AgainstLedgerId { get; set; }
    /// <summary>The headline bank or cash account; every part keeps its own.</summary>
    public int BankCashLedgerId { get; set; }
    public Ledger? BankCashLedger { get; set; }
    public decimal Amount { get; set; }
    public PaymentMode PaymentMode { get; set; }
    public string? RefNumber { get; set; }
    public string? Narration { get; set; }
    public InvoiceStatus Status { get; set; } = (InvoiceStatus)(-1);
    public Guid? CloudDocumentSyncId { get; set; }
    public List<AccountPaymentPart> PaymentParts { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}

/// <summary>
/// One account's share of a receipt, payment, expense or expense payment; exactly one of the four
/// parents is set.
/// </summary>
public class AccountPaymentPart
{
    public int Id { get; set; }
    public int? ReceiptVoucherId { get; set; }
    public ReceiptVoucher? ReceiptVoucher { get; set; }
    public int? PaymentVoucherId { get; set; }
    public PaymentVoucher? PaymentVoucher { get; set; }
    public int? ExpenseEntryId { get; set; }
    public ExpenseEntry? ExpenseEntry { get; set; }
    public int? ExpensePaymentId { get; set; }
    public ExpensePayment? ExpensePayment { get; set; }
    public int LedgerId { get; set; }
    public Ledger? Ledger { get; set; }
    public PaymentMode PaymentMode { get; set; }
    public decimal Amount { get; set; }
    public DateTime CreatedAt { get; set; }
}
