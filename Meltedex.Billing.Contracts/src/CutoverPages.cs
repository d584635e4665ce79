/*
 * Records for the paged part of a cutover: one priced line of an open document, the page envelope
 * that carries a slice of rows of any kind with its checksum, the number series a device hands on,
 * and the Complete payload that closes the snapshot with its page counts and totals.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>One line of an open cutover document, priced and taxed as it was posted. A null
/// BatchSyncId means the line names no batch.</summary>
public sealed record CutoverDocumentLine(
    Guid ItemSyncId,
    Guid? BatchSyncId,
    DecimalText Quantity,
    DecimalText Rate,
    DecimalText Taxable,
    DecimalText CgstRate,
    DecimalText SgstRate,
    DecimalText IgstRate,
    DecimalText CessRate,
    DecimalText LineTotal);

/// <summary>One page of cutover rows. Pages of each kind are numbered from 1, and the last one
/// carries IsFinalPage; Checksum is the hash of the rows as sent.</summary>
public sealed record CutoverPagePayload<T>(
    Guid SnapshotId,
    int PageNumber,
    bool IsFinalPage,
    string Checksum,
    IReadOnlyList<T> Rows);

/// <summary>One active document-number series of the sending device, with the next number it
/// would issue. SeriesType is the voucher type as an integer.</summary>
public sealed record CutoverNumberSeriesRow(
    Guid AssignmentId,
    int SeriesType,
    string SeriesKey,
    string Prefix,
    string Suffix,
    int PadWidth,
    int NextNumber);

/// <summary>Closes a cutover snapshot: the number of pages sent for each kind, the ledger totals
/// the pages must add up to, and the device's number series.</summary>
public sealed record CutoverCompletePayload(
    Guid SnapshotId,
    int StockPages,
    int BatchPages,
    int LedgerPages,
    int PartyPages,
    int DocumentPages,
    DecimalText TotalDebit,
    DecimalText TotalCredit,
    IReadOnlyList<CutoverNumberSeriesRow> NumberSeries);
