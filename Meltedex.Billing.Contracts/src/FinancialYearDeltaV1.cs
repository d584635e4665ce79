/*
 * Immutable record carrying one financial year's full state alongside its expected and new
 * revisions.
 */
namespace Meltedex.Billing.Contracts;

public sealed record FinancialYearDeltaV1(
    System.Guid SyncId,
    long ExpectedRevision,
    long Revision,
    string Label,
    System.DateOnly StartDate,
    System.DateOnly EndDate,
    bool IsCurrent,
    bool IsLocked);
