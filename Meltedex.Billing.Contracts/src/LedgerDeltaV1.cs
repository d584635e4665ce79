/*
 * Immutable record carrying a ledger's full state; its party link, PartySyncId, may be null.
 */
namespace Meltedex.Billing.Contracts;

public sealed record LedgerDeltaV1(
    System.Guid SyncId,
    System.Guid? PartySyncId,
    long ExpectedRevision,
    long Revision,
    string Name,
    string GroupName,
    bool IsPartyLedger,
    bool IsBankCash,
    bool IsSystem,
    bool IsActive);
