/*
 * What the cloud hands back for a year-end close: the answer to the close request, and the
 * replicated year-end.close.v1 command that every other device applies, carrying the closing
 * journal with its ledger lines and the year's expected and new revisions.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// JournalNumber is null when the close posted no closing entry.
/// </summary>
public sealed record YearEndCloseResponse(string Label, string? JournalNumber);

/// <summary>
/// The closing journal is dated on the year's last day; its lines must balance.
/// </summary>
public sealed record YearEndClosedV1(
    Guid FirmId,
    Guid FinancialYearSyncId,
    long ExpectedRevision,
    long Revision,
    Guid JournalSyncId,
    string JournalNumber,
    DateOnly JournalDate,
    IReadOnlyList<YearEndClosingLineV1> Lines);

/// <summary>
/// SystemLedgerName names a system ledger that a receiving device may create when it does not
/// hold LedgerSyncId yet; null for an ordinary ledger.
/// </summary>
public sealed record YearEndClosingLineV1(
    Guid LedgerSyncId,
    string? SystemLedgerName,
    DecimalText Debit,
    DecimalText Credit);
