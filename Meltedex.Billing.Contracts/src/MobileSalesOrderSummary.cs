/*
 * An immutable positional record, so two summaries are equal only when every field, including all
 * totals and quantities, matches.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// Callers that omit IsTaxEstimated get true, so the tax is marked estimated unless they pass
/// false.
/// </summary>
public sealed record MobileSalesOrderSummary(
    Guid SyncId,
    string OrderNumber,
    DateOnly Date,
    string CustomerName,
    Guid PartySyncId,
    DecimalText TotalTaxable,
    DecimalText TotalTax,
    DecimalText GrandTotal,
    string Status,
    int LineCount,
    DecimalText OrderedQuantity,
    DecimalText FulfilledQuantity,
    DecimalText PendingQuantity,
    bool IsTaxEstimated = true);
