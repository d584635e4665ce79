/*
 * Immutable catalogue record grouping catalogue-wide billing settings with its feature list, plan
 * list and an optional support contact.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// Support is the only parameter with a default (null), so callers may leave it out.
/// </summary>
public sealed record SubscriptionPlanCatalogResponse(
    int SchemaVersion,
    string CatalogVersion,
    string Currency,
    bool PriceIncludesTax,
    int TaxRateBasisPoints,
    string DefaultBillingPeriod,
    int TrialDays,
    int GraceDays,
    int OfflineLeaseDays,
    string SupportContactLabel,
    IReadOnlyList<SubscriptionPlanFeatureResponse> Features,
    IReadOnlyList<SubscriptionPlanResponse> Plans,
    SubscriptionSupportContactResponse? Support = null);
