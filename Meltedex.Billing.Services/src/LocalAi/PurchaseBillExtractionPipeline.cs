/*
 * Describes a pipeline that turns one inbox entry into a result holding that entry, the extracted
 * bill, the validator's verdict and an optional error, and reports progress as it goes. The
 * repository keeps these results and finds, removes or renames them by source identity. The inbox
 * source lists the entries and renders one page at a time as bytes with a media type.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Meltedex.Billing.Services.LocalAi;

public sealed record PurchaseExtractionValidationResult(
    ExtractionReviewState State,
    IReadOnlyList<ExtractionValidationIssue> Issues)
{
    /// <summary>
    /// Only the Invalid state blocks draft use; every other review state still counts as usable.
    /// </summary>
    public bool CanUseAsDraft => State != ExtractionReviewState.Invalid;
}

public sealed record PurchaseBillExtractionResult(
    PurchaseBillInboxEntry InboxEntry,
    ExtractedPurchaseBill Bill,
    PurchaseExtractionValidationResult Validation,
    string? Error = null);

public sealed record PurchaseBillExtractionProgress(
    string Message,
    int? Page = null,
    int? TotalPages = null);

public interface IPurchaseBillExtractionPipeline
{
    Task<PurchaseBillExtractionResult> ProcessAsync(
        PurchaseBillInboxEntry inboxEntry,
        IProgress<PurchaseBillExtractionProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

public interface IPurchaseBillInboxSource
{
    Task<IReadOnlyList<PurchaseBillInboxEntry>> ListAsync(CancellationToken cancellationToken = default);

    Task<PurchaseBillReviewPage> RenderReviewPageAsync(
        PurchaseBillInboxEntry entry,
        int pageNumber,
        CancellationToken cancellationToken = default);
}

public sealed record PurchaseBillReviewPage(
    int PageNumber,
    int PageCount,
    string MediaType,
    byte[] Bytes);

public interface IPurchaseBillExtractionValidator
{
    PurchaseExtractionValidationResult Validate(ExtractedPurchaseBill bill);
}

public interface IPurchaseBillExtractionRepository
{
    Task SaveAsync(PurchaseBillExtractionResult result, CancellationToken cancellationToken = default);

    /// <summary>
    /// The top argument caps how many results come back, and is 50 when omitted.
    /// </summary>
    IReadOnlyList<PurchaseBillExtractionResult> List(int top = 50);

    /// <summary>
    /// The return type is nullable, so callers must handle a null result for an identity.
    /// </summary>
    PurchaseBillExtractionResult? FindLatest(string sourceIdentity);

    bool Remove(string sourceIdentity);

    bool Rename(string sourceIdentity, string newDisplayName);
}
