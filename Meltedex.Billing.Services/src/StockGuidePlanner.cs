/*
 * Turns a free-text stock request into either a ready update plan or a status that asks the caller
 * to pick an item or a batch. AskMeltedexStockWorkflow screens the question and the user's rights,
 * then hands the stock catalog to StockGuidePlanner.Plan. Plan settles the item, ForItem settles
 * the batch, and Ready builds the StockUpdateGuidePlan. After a confirm status, the caller calls
 * Plan again with the same question plus confirmedItemId or confirmedBatchKey, because a confirmed
 * value is only accepted if the matcher offers it for that question.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public sealed record StockUpdateGuidePlan(
    int ItemId,
    string ItemCode,
    string ItemName,
    StockEntryMode Mode,
    bool TrackBatches,
    string? BatchKey = null,
    string? BatchNumber = null,
    string? BatchDisplay = null,
    bool RequiresBatchExpiry = false)
{
    /// <summary>
    /// True for opening stock on a batch-tracked item. ForItem returns that case with no batch
    /// selected, so new batch details must be entered.
    /// </summary>
    public bool RequiresNewBatchDetails => TrackBatches && Mode == StockEntryMode.OpeningStock;
}

public sealed record StockGuideMatch(
    StockGuideMatchStatus Status,
    string RequestedItem = "",
    StockUpdateGuidePlan? Plan = null,
    IReadOnlyList<StockGuideItemChoice>? Choices = null,
    int? ResolvedItemId = null,
    IReadOnlyList<StockGuideBatchChoice>? Batches = null)
{
    /// <summary>
    /// Null lists become empty, so callers can count or loop over the choices without null checks.
    /// </summary>
    public IReadOnlyList<StockGuideItemChoice> ItemChoices => Choices ?? Array.Empty<StockGuideItemChoice>();
    public IReadOnlyList<StockGuideBatchChoice> BatchChoices => Batches ?? Array.Empty<StockGuideBatchChoice>();
}

public sealed class AskMeltedexStockWorkflow
{
    private readonly StockCountService _stock;
    private readonly IExecutionContext _session;

    public AskMeltedexStockWorkflow(StockCountService stock, IExecutionContext session)
    {
        _stock = stock;
        _session = session;
    }

    public StockGuideMatch Plan(
        string question,
        int? confirmedItemId = null,
        string? confirmedBatchKey = null)
    {
        // Blank questions, questions containing Devanagari text and questions with no item subject
        // return NotApplicable before the rights check. Only requests this workflow would handle
        // can therefore report PermissionDenied.
        if (string.IsNullOrWhiteSpace(question) || AskMeltedexRouter.ContainsDevanagari(question))
            return new(StockGuideMatchStatus.NotApplicable);
        if (StockGuideItemMatcher.Subject(question).Length == 0)
            return new(StockGuideMatchStatus.NotApplicable);
        if (!_session.Can("Items", PermissionAction.Edit))
            return new(StockGuideMatchStatus.PermissionDenied, StockGuideItemMatcher.Subject(question));

        // Batch expiry is required only when the current company's business type is Export. A null
        // company gives false.
        return StockGuidePlanner.Plan(
            question,
            _stock.Catalog(),
            confirmedItemId,
            confirmedBatchKey,
            _session.CurrentCompany?.BusinessType == BusinessType.Pharmacy);
    }
}

public static class StockGuidePlanner
{
    public static StockGuideMatch Plan(
        string question,
        IReadOnlyList<StockCountCatalogItem> catalog,
        int? confirmedItemId = null,
        string? confirmedBatchKey = null,
        bool requireBatchExpiry = false)
    {
        var subject = StockGuideItemMatcher.Subject(question);
        if (subject.Length == 0) return new(StockGuideMatchStatus.NotApplicable);

        var itemMatch = StockGuideItemMatcher.Match(question, catalog);
        StockCountCatalogItem item;
        if (confirmedItemId is not null)
        {
            var selected = (int)confirmedItemId;
            // The confirmed id must still be among the choices matched from this question. The
            // catalog lookup after it also rejects an id that is missing from the catalog.
            if (itemMatch.ItemChoices.All(x => x.ItemId != selected))
                return new(StockGuideMatchStatus.ItemNotFound, subject);
            var selectedItem = catalog.FirstOrDefault(x => x.Id == selected);
            if (selectedItem is null) return new(StockGuideMatchStatus.ItemNotFound, subject);
            item = selectedItem;
        }
        else
        {
            // Without a confirmation, any status other than Ready, or Ready with zero or several
            // choices, goes back to the caller unchanged.
            if (itemMatch.Status != StockGuideMatchStatus.Ready || itemMatch.ItemChoices.Count != 1)
                return itemMatch;
            // Single throws if the catalog has no item with the matched id, or has more than one.
            item = catalog.Single(x => x.Id == itemMatch.ItemChoices[0].ItemId);
        }

        return ForItem(question, item, subject, confirmedBatchKey, requireBatchExpiry);
    }

    private static StockGuideMatch ForItem(
        string question,
        StockCountCatalogItem item,
        string subject,
        string? confirmedBatchKey,
        bool requireBatchExpiry)
    {
        var mode = item.CanEnterOpeningStock ? StockEntryMode.OpeningStock : StockEntryMode.PhysicalStockCount;
        // Untracked items and opening-stock entries need no existing batch. Only a stock
        // adjustment on a batch-tracked item goes on to batch matching.
        if (!item.TrackBatches || mode == StockEntryMode.OpeningStock)
            return Ready(item, subject, null, requireBatchExpiry);

        var batchMatch = StockGuideBatchMatcher.Match(question, item.Batches);
        if (confirmedBatchKey is not null)
        {
            // A batch is confirmed like an item: its key must be among this question's batch
            // choices and must also exist on the item.
            if (batchMatch.Choices.All(x => x.Key != confirmedBatchKey))
                return new(
                    StockGuideMatchStatus.BatchNotFound,
                    subject,
                    ResolvedItemId: item.Id);

            var selected = item.Batches.FirstOrDefault(x =>
                StockGuideBatchMatcher.Key(x) == confirmedBatchKey);
            return selected is null
                ? new(StockGuideMatchStatus.BatchNotFound, subject, ResolvedItemId: item.Id)
                : Ready(item, subject, selected, requireBatchExpiry);
        }

        // ConfirmBatch returns the item id with the batch choices, so the caller can answer with
        // both. Ready resolves only with exactly one choice. Anything else is BatchNotFound,
        // carrying the requested batch text rather than the item subject.
        return batchMatch.Status switch
        {
            StockGuideMatchStatus.ConfirmBatch => new(
                StockGuideMatchStatus.ConfirmBatch,
                subject,
                ResolvedItemId: item.Id,
                Batches: batchMatch.Choices),
            StockGuideMatchStatus.Ready when batchMatch.Choices.Count == 1 => Ready(
                item,
                subject,
                item.Batches.Single(x => StockGuideBatchMatcher.Key(x) == batchMatch.Choices[0].Key),
                requireBatchExpiry),
            _ => new(
                StockGuideMatchStatus.BatchNotFound,
                batchMatch.RequestedBatch,
                ResolvedItemId: item.Id)
        };
    }

    private static StockGuideMatch Ready(
        StockCountCatalogItem item,
        string subject,
        StockCountBatchChoice? batch = null,
        bool requireBatchExpiry = false)
    {
        // Uses the same rule as ForItem, so the plan's mode matches the branch that was taken.
        var mode = item.CanEnterOpeningStock ? StockEntryMode.OpeningStock : StockEntryMode.PhysicalStockCount;
        // The expiry flag is set only for opening stock on a tracked item, the one case in which
        // new batch details are entered.
        return new(
            StockGuideMatchStatus.Ready,
            subject,
            new(
                item.Id,
                item.Code,
                item.Name,
                mode,
                item.TrackBatches,
                batch is null ? null : StockGuideBatchMatcher.Key(batch),
                batch?.Number,
                batch?.Display,
                requireBatchExpiry && item.TrackBatches && item.CanEnterOpeningStock));
    }
}
