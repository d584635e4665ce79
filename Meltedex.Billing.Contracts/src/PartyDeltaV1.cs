/*
 * Immutable record carrying a trading party's full state, with tax, contact and credit fields.
 */
namespace Meltedex.Billing.Contracts;

public sealed record PartyDeltaV1(
    System.Guid SyncId,
    System.Guid LedgerSyncId,
    long ExpectedRevision,
    long Revision,
    string Name,
    int PartyType,
    string StateCode,
    string Gstin,
    string Phone,
    string Email,
    string Address,
    DecimalText CreditLimit,
    int CreditDays,
    bool IsWholesale,
    bool IsSystem,
    bool IsActive,
    string? City = null);
