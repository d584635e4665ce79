/*
 * The fixed answer routes of Ask DALROVIO, one per question it can answer from the books.
 */
namespace Meltedex.Billing.Services;

public enum AskDalrovioIntent
{
    SalesSummary,
    PurchaseSummary,
    ExpenseSummary,
    CustomerOutstanding,
    SupplierOutstanding,
    LowStock,
    ExpiringBatches,
    GstSummary,
}
