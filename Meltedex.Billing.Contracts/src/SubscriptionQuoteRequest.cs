/*
 * Asks for a price for one plan, billing period, device count and firm count, where firms defaults
 * to one.
 */
namespace Meltedex.Billing.Contracts;

public sealed record SubscriptionQuoteRequest(
    string PlanCode,
    string BillingPeriod,
    int Desktops,
    int Phones,
    int Firms = 1);
