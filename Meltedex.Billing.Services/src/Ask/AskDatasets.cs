/*
 * Gathers one instance of every dataset type into a single read-only list, so the whole catalogue
 * can be enumerated from one place.
 */
namespace Meltedex.Billing.Services.Ask;

/// <summary>The Ask dataset catalog.</summary>
public static class AskDatasets
{
    /// <summary>
    /// The list is built once, when the class is first used, and every caller then shares the same
    /// dataset instances.
    /// </summary>
    public static IReadOnlyList<IAskDataset> All { get; } =
    [
        new SalesDataset(), new SalesLinesDataset(), new SalesReturnsDataset(),
        new PurchasesDataset(), new PurchaseLinesDataset(), new PurchaseReturnsDataset(),
        new ReceiptsDataset(), new PaymentsDataset(), new ExpensesDataset(), new CashBankDataset(),
        new OutstandingDataset(), new PartyStatementDataset(),
        new StockDataset(), new StockMovementsDataset(), new BatchesDataset(),
        new ItemCardDataset(), new PartyCardDataset(),
        new GstDataset(), new ProfitLossDataset(), new BalancesDataset(), new DayCloseDataset(),
        new DocumentsDataset()
    ];
}
