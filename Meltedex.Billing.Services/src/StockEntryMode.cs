/*
 * The three ways the stock entry sheet records stock: the opening stock on the shelf when the
 * books start, a physical count whose differences are posted, and a correction of a known stock
 * mistake.
 */
namespace Meltedex.Billing.Services;

public enum StockEntryMode
{
    OpeningStock,
    PhysicalStockCount,
    StockCorrection
}
