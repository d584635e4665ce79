/*
 * A journal voucher and its lines, each a debit or a credit to one ledger.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Domain;

/// <summary>
/// Holds a journal voucher's header, which owns its lines through Lines. Each line carries both the
/// voucher's id and a navigation back to it, so the link is set from either side.
/// </summary>
public class JournalVoucher : TransactionalEntity
{
    public int Id { get; set; }
    public string VoucherNumber { get; set; } = string.Empty;
    public DateTime VoucherDate { get; set; }
    public int FinancialYearId { get; set; }
    public string? Narration { get; set; }
    /// <summary>
    /// Starts as the number -1 cast to InvoiceStatus rather than the enum's zero default, so a
    /// voucher whose status is never set keeps that value.
    /// </summary>
    public InvoiceStatus Status { get; set; } = (InvoiceStatus)(-1);
    public Guid? CloudDocumentSyncId { get; set; }
    public List<JournalVoucherLine> Lines { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}

public class JournalVoucherLine
{
    public int Id { get; set; }
    public int JournalVoucherId { get; set; }
    public JournalVoucher? JournalVoucher { get; set; }
    public int LedgerId { get; set; }
    public Ledger? Ledger { get; set; }
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public string? Narration { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
}
