/*
 * One voucher of a day, summarised from its ledger lines: the accounts debited and credited and
 * the totals on each side.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed class DayBookRow
{
    public DateTime Date { get; set; }
    public VoucherType VoucherType { get; set; }
    public string VoucherTypeLabel { get; set; } = "";
    public string? VoucherNumber { get; set; }
    public int VoucherId { get; set; }
    public string DebitAccount { get; set; } = "";
    public string CreditAccount { get; set; } = "";
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public string? Particulars { get; set; }
}
