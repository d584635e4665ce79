/*
 * Where a sales line's rate came from. Manual: the rate on the line is the price, as typed or kept.
 * AutomaticSuggestion: the line's rate was not set by hand, so the bill takes the item's rate for
 * the customer and quantity (retail, wholesale or a quantity tier) from WholesalePricingService.
 */
namespace Meltedex.Billing.Services;

public enum SaleRateSource
{
    Manual,
    AutomaticSuggestion
}
