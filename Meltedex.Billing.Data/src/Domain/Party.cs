/*
 * A customer or supplier, a master shared with the cloud, with its own ledger, contact and GST
 * details, credit terms and opening balance.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Domain;

public class Party : TransactionalEntity, ISyncIdentified
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public PartyType PartyType { get; set; }
    public int LedgerId { get; set; }
    public Ledger? Ledger { get; set; }
    public string? ContactPerson { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? Pincode { get; set; }
    public string? StateCode { get; set; }
    public string? Gstin { get; set; }
    public string? Pan { get; set; }
    public decimal CreditLimit { get; set; }
    public int CreditDays { get; set; }
    public bool IsWholesale { get; set; }
    public decimal OpeningBalance { get; set; }
    public BalanceType OpeningBalanceType { get; set; }
    /// <summary>The built-in walk-in customer, which can't be edited or deleted.</summary>
    public bool IsSystem { get; set; }
    public bool IsActive { get; set; } = true;
    public Guid SyncId { get; set; }
    public long SyncRevision { get; set; }
    public long SyncChangeSequence { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}
