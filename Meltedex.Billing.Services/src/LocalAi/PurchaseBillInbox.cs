/*
 * Two positional records hold inbox state; their properties are init-only, so changes mean
 * building a copy.
 */
namespace Meltedex.Billing.Services.LocalAi;

/// <summary>
/// Trailing fields default to null or false, so a fresh import needs only the first nine.
/// </summary>
public sealed record PurchaseBillInboxEntry(
    Guid Id,
    string SourceFileName,
    string StoredFileName,
    string SourcePath,
    long SizeBytes,
    string Sha256,
    PurchaseBillInboxStatus Status,
    DateTimeOffset ImportedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    Guid? DuplicateOfId = null,
    string? Detail = null,
    string? AppliedInvoiceNumber = null,
    DateTimeOffset? SourceDeletedAtUtc = null,
    int? AppliedPurchaseInvoiceId = null,
    Guid? CloudFirmId = null,
    Guid? CloudJobId = null,
    bool CloudApplied = false);

/// <summary>
/// The counts are stored values, not derived from Entries.
/// </summary>
public sealed record PurchaseBillFolderImportResult(
    int Added,
    int Duplicates,
    int Unsupported,
    IReadOnlyList<PurchaseBillInboxEntry> Entries);
