/*
 * Price for one billing period, with a nullable AmountPaise next to a separate ContactForPrice
 * flag.
 */
namespace Meltedex.Billing.Contracts;

public sealed record SubscriptionPlanPriceResponse(
    string BillingPeriod,
    long? AmountPaise,
    bool ContactForPrice);
