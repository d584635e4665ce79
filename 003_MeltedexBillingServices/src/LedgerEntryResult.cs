/*
 * One line of a ledger listing: the date, the voucher it came from and its debit or credit.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed class LedgerEntryResult
{
    public DateTime TransactionDate { get; set; }
    public VoucherType VoucherType { get; set; }
    public string? VoucherNumber { get; set; }
    public string? Particulars { get; set; }
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
}
