namespace Meltedex.Billing.Contracts;

/// <summary>
/// Lightweight summary of an expense ledger used by mobile flows.
/// </summary>
public sealed record MobileExpenseLedger(
    Guid SyncId,
    string Name,
    bool IsDirect);

/// <summary>
/// Set of frequently used items of one kind over a number of days.
/// </summary>
public sealed record MobileFrequentItems(
    string Kind,
    int Days,
    IReadOnlyList<Guid> ItemSyncIds);

/// <summary>
/// Day-close aggregate for the mobile shell: sales, payment modes,
/// customer receipts, expenses, returns and expected cash in hand for one date.
/// </summary>
public sealed record MobileDayCloseResponse(
    DateOnly Date,
    int InvoiceCount,
    DecimalText GrossSales,
    DecimalText TaxAmount,
    DecimalText DiscountAmount,
    DecimalText RoundOff,
    DecimalText NetSales,
    DecimalText CashSales,
    DecimalText UpiSales,
    DecimalText CardSales,
    DecimalText CreditSales,
    DecimalText OtherSales,
    DecimalText CustomerReceiptsCash,
    DecimalText CustomerReceiptsUpi,
    DecimalText CustomerReceiptsOther,
    DecimalText TotalCustomerReceipts,
    DecimalText TotalCashCollected,
    DecimalText TotalUpiCollected,
    DecimalText CashExpensesPaid,
    DecimalText TotalExpenses,
    DecimalText NetCashInHandExpected,
    DecimalText ReturnsAmount,
    int ReturnsCount);
