/*
 * Immutable record describing one feature by its code, display name and description.
 */
namespace Meltedex.Billing.Contracts;

public sealed record SubscriptionPlanFeatureResponse(
    string Code,
    string DisplayName,
    string Description);
