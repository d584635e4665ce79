/*
 * Serves books that are not synced to the cloud: it reports itself inactive and accepts every
 * opening stock, balance or document request without touching the database or queuing anything.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed class StandaloneOpeningPosting : ICloudOpeningPosting
{
    /// <summary>
    /// False for whatever database is passed, and each method below returns Ok with its arguments
    /// unused.
    /// </summary>
    public bool IsActive(BillingDbContext db) => false;

    public Result EnqueueOpeningStock(
        BillingDbContext db,
        Item item,
        DateTime asOfDate,
        IReadOnlyList<(
            StockTransaction Transaction,
            ItemBatch? Batch
        )> lines) => Result.Ok();

    public Result EnqueueOpeningBalance(
        BillingDbContext db,
        Ledger ledger,
        decimal previousAmount,
        BalanceType previousType) => Result.Ok();

    public Result EnqueueOpeningDocument(
        BillingDbContext db,
        Guid documentSyncId,
        Party party,
        FinancialYear year,
        int documentType,
        string number,
        DateOnly documentDate,
        DateOnly dueDate,
        DateOnly migrationStartDate,
        decimal outstandingAmount) => Result.Ok();
}
