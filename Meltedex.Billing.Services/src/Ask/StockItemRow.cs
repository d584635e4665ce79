/*
 * Holds one stock item's figures as a row whose properties can be set only in an object
 * initializer, so they stay fixed once built.
 */
namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// One row off the Stock &amp; Inventory lens's fact query.
/// </summary>
public sealed class StockItemRow
{
    public int ItemId { get; init; }
    /// <summary>
    /// Null when the row has no category.
    /// </summary>
    public int? CategoryId { get; init; }
    public string? Rack { get; init; }
    public bool TrackBatches { get; init; }
    public decimal Quantity { get; init; }
    public decimal PurchaseRate { get; init; }
    public decimal ReorderLevel { get; init; }
    public decimal SoldLast30Days { get; init; }
    public bool SoldInPeriod { get; init; }
    public DateTime AsOf { get; init; }
}
