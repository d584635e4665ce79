/*
 * The cut-off statement CloudCutoverService captures before it queues anything: row counts per
 * category, the open bills that cross and those left behind, the two sides of the opening
 * journal, one content hash over every row in a fixed order, and every mismatch the cross-checks
 * found. A plan with any mismatch is not consistent and is never queued.
 */
namespace Meltedex.Billing.Services;

public sealed record CloudCutoverPlan(
    Guid SnapshotId,
    DateTime AsOfUtc,
    int ItemCount,
    int BatchRows,
    int LedgerRows,
    int PartyRows,
    int OpenDocumentCount,
    decimal TotalDebit,
    decimal TotalCredit,
    int SkippedDocumentCount,
    string ContentHash,
    IReadOnlyList<string> Diagnostics)
{
    public bool IsConsistent => Diagnostics.Count == 0;
}
