/*
 * Holds one catalog plan as an immutable positional record with display text, sales flags, device
 * and firm limits, prices and feature codes.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// The last five parameters default to null, so callers may omit entitlement, per-device, per-firm
/// and AI-fee pricing, and readers must handle null.
/// </summary>
public sealed record SubscriptionPlanResponse(
    string Code,
    string Edition,
    string DisplayName,
    string Tagline,
    string Description,
    string? Badge,
    int SortOrder,
    bool AvailableForNewSales,
    string PurchaseMode,
    string? CallToActionLabel,
    bool TrialAvailable,
    bool RequiresCloudAccount,
    bool SupportsOfflineBilling,
    int MaximumDevices,
    int MaximumFirms,
    IReadOnlyList<SubscriptionPlanPriceResponse> Prices,
    IReadOnlyList<string> FeatureCodes,
    IReadOnlyList<string>? ProductEntitlements = null,
    IReadOnlyList<SubscriptionDevicePriceResponse>? DevicePrices = null,
    int? IncludedFirms = null,
    IReadOnlyList<SubscriptionFirmPriceResponse>? AdditionalFirmPrices = null,
    long? AnnualAiFeePaise = null);
