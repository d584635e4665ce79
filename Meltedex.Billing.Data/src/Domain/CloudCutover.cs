/*
 * A cutover of these books to a cloud firm: the header of one snapshot and the rows staged for it
 * (stock, batches, ledgers, parties, open documents and their lines, number series, pages of the
 * upload) together with the failures it ran into.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Domain;

/// <summary>
/// The header of one snapshot. The staged rows, pages and failures below carry the same SnapshotId
/// and have no navigation back to this class, so they are found by that Guid, not by Id.
/// </summary>
public class CloudCutover : TransactionalEntity
{
    public int Id { get; set; }
    public Guid SnapshotId { get; set; }
    public Guid CloudFirmId { get; set; }
    public string SourceDatabaseId { get; set; } = string.Empty;
    public string ContentHash { get; set; } = string.Empty;
    public string? Diagnostics { get; set; }
    /// <summary>
    /// CloudCutoverState has only Active (0), so a header whose State is never set is already
    /// Active.
    /// </summary>
    public CloudCutoverState State { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// One page of the upload, numbered within its PageKind, with a ContentHash of its own besides the
/// header's ContentHash.
/// </summary>
public class CloudCutoverPage
{
    public int Id { get; set; }
    public Guid SnapshotId { get; set; }
    public string PageKind { get; set; } = string.Empty;
    public int PageNumber { get; set; }
    public string ContentHash { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Items, batches, parties and documents are named here by their sync Guid rather than a local int
/// Id.
/// </summary>
public class CloudCutoverStockRow
{
    public int Id { get; set; }
    public Guid SnapshotId { get; set; }
    public Guid ItemSyncId { get; set; }
    public decimal Quantity { get; set; }
    public decimal Value { get; set; }
}

public class CloudCutoverBatchRow
{
    public int Id { get; set; }
    public Guid SnapshotId { get; set; }
    public Guid BatchSyncId { get; set; }
    public Guid ItemSyncId { get; set; }
    public decimal Quantity { get; set; }
    /// <summary>
    /// Null for a batch with no expiry. Dates in these rows are DateOnly, while the local documents
    /// use DateTime.
    /// </summary>
    public DateOnly? ExpiryDate { get; set; }
    public decimal Mrp { get; set; }
    public decimal CostBasis { get; set; }
}

public class CloudCutoverLedgerRow
{
    public int Id { get; set; }
    public Guid SnapshotId { get; set; }
    public string LedgerKey { get; set; } = string.Empty;
    public string? SystemLedgerName { get; set; }
    public string? UserLedgerName { get; set; }
    public string? UserLedgerGroupName { get; set; }
    /// <summary>
    /// The ledger's balance is carried as separate Debit and Credit amounts rather than one signed
    /// figure, as a party's is carried as Receivable and Payable.
    /// </summary>
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
}

public class CloudCutoverPartyRow
{
    public int Id { get; set; }
    public Guid SnapshotId { get; set; }
    public Guid PartySyncId { get; set; }
    public decimal Receivable { get; set; }
    public decimal Payable { get; set; }
}

/// <summary>An open document carried over, with the GST and account snapshots it was issued under.</summary>
public class CloudCutoverDocumentRow
{
    public int Id { get; set; }
    public Guid SnapshotId { get; set; }
    public Guid DocumentSyncId { get; set; }
    public VoucherType VoucherType { get; set; }
    public string DocumentNumber { get; set; } = string.Empty;
    public DateOnly DocumentDate { get; set; }
    public Guid PartySyncId { get; set; }
    /// <summary>
    /// GrandTotal, SettledAmount and Outstanding are each stored, and nothing in this class keeps
    /// Outstanding equal to GrandTotal less SettledAmount.
    /// </summary>
    public decimal GrandTotal { get; set; }
    public decimal SettledAmount { get; set; }
    public decimal Outstanding { get; set; }
    public bool ReturnEligible { get; set; }
    /// <summary>
    /// Nullable here, while CreditNote, DebitNote and ExpenseEntry hold a non-nullable
    /// GstSchemeSnapshot.
    /// </summary>
    public GstScheme? GstSchemeSnapshot { get; set; }
    public string? FirmGstinSnapshot { get; set; }
    public string? PaymentAccountJson { get; set; }
}

public class CloudCutoverDocumentLineRow
{
    public int Id { get; set; }
    public Guid SnapshotId { get; set; }
    /// <summary>
    /// Ties the line to the CloudCutoverDocumentRow with the same DocumentSyncId within the
    /// snapshot, and LineNumber numbers it within that document.
    /// </summary>
    public Guid DocumentSyncId { get; set; }
    public int LineNumber { get; set; }
    public Guid ItemSyncId { get; set; }
    /// <summary>
    /// Null for a line that names no batch.
    /// </summary>
    public Guid? BatchSyncId { get; set; }
    public decimal Quantity { get; set; }
    public decimal Rate { get; set; }
    public decimal Taxable { get; set; }
    public decimal CgstRate { get; set; }
    public decimal SgstRate { get; set; }
    public decimal IgstRate { get; set; }
    public decimal CessRate { get; set; }
    public decimal LineTotal { get; set; }
}

/// <summary>
/// Carries an OfflineDocumentSeries's AssignmentId, key, prefix and suffix, but not its PadWidth,
/// NextNumber or validity window.
/// </summary>
public class CloudCutoverSeriesRow
{
    public int Id { get; set; }
    public Guid SnapshotId { get; set; }
    public Guid AssignmentId { get; set; }
    public string SeriesKey { get; set; } = string.Empty;
    public string Prefix { get; set; } = string.Empty;
    public string Suffix { get; set; } = string.Empty;
}

public class CloudCutoverFailure
{
    public int Id { get; set; }
    public Guid SnapshotId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}
