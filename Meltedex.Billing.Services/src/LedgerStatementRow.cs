namespace Meltedex.Billing.Services;

/// <summary>One transaction line of the Ledger Statement, with a running balance.</summary>
/// <param name="Date">Voucher date.</param>
/// <param name="VoucherType">Voucher type name.</param>
/// <param name="VoucherNumber">Voucher number.</param>
/// <param name="Narration">Voucher narration.</param>
/// <param name="Debit">Amount debited for THIS ledger (0 if a Credit line).</param>
/// <param name="Credit">Amount credited for THIS ledger (0 if a Debit line).</param>
/// <param name="Balance">Running signed balance after this line.</param>
/// <param name="LinkKind">The bill's supersede state. <c>None</c> when the bill has no link.
/// <c>Cancelled</c>/<c>ReplacedBy</c> on an invoice that was superseded. <c>Replaces</c> on a
/// replacement that supersedes its source.</param>
/// <param name="LinkNumber">The counterpart bill number (source/replacement); null when there is no counterpart (cancelled).</param>
/// <param name="VoucherId">The underlying <c>Voucher.Id</c>, so a bill line can be opened without re-querying by number.</param>
public record LedgerStatementRow(DateTime Date, string VoucherType, string VoucherNumber,
    string Narration, decimal Debit, decimal Credit, decimal Balance,
    BillLinkKind LinkKind = BillLinkKind.None, string? LinkNumber = null, int VoucherId = 0)
{
    /// <summary>True when this bill was superseded (cancelled or replaced).</summary>
    public bool Superseded => LinkKind is BillLinkKind.Cancelled or BillLinkKind.ReplacedBy;

    /// <summary>Display link text for the Particulars cell, or null when there is no link.</summary>
    public string? Link => LinkKind switch
    {
        BillLinkKind.ReplacedBy => "Replaced by " + LinkNumber,
        BillLinkKind.Cancelled => "Cancelled",
        BillLinkKind.Replaces => "Replaces " + LinkNumber,
        _ => null
    };
}
