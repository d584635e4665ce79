/*
 * The chart of accounts: ledger groups in a tree, the ledgers in them (a master shared with the
 * cloud) and every posting made to a ledger by a voucher.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Domain;

public class LedgerGroup
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public LedgerNature Nature { get; set; }
    public int? ParentGroupId { get; set; }
    public LedgerGroup? ParentGroup { get; set; }
    public List<LedgerGroup> Children { get; set; } = new();
    public List<Ledger> Ledgers { get; set; } = new();
    public bool IsSystem { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class Ledger : ISyncIdentified
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int LedgerGroupId { get; set; }
    public LedgerGroup? LedgerGroup { get; set; }
    public decimal OpeningBalance { get; set; }
    public BalanceType OpeningBalanceType { get; set; }
    public bool IsBankCash { get; set; }
    public bool IsPartyLedger { get; set; }
    public bool IsSystem { get; set; }
    public bool IsActive { get; set; } = true;
    public List<LedgerTransaction> Transactions { get; set; } = new();
    public Guid SyncId { get; set; }
    public long SyncRevision { get; set; }
    public long SyncChangeSequence { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}

/// <summary>One posting: a debit or credit to a ledger by one voucher.</summary>
public class LedgerTransaction
{
    public int Id { get; set; }
    public int LedgerId { get; set; }
    public Ledger? Ledger { get; set; }
    public DateTime TransactionDate { get; set; }
    public VoucherType VoucherType { get; set; }
    public int VoucherId { get; set; }
    public string? VoucherNumber { get; set; }
    public int FinancialYearId { get; set; }
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public string? Narration { get; set; }
    public DateTime CreatedAt { get; set; }
}
