/*
 * Names the plan catalog, its capability-filtered form and the quote route, with the problem codes
 * a refused quote can return. Both other paths are built from CatalogPath, so changing it moves
 * every route: CapableCatalogPath resolves to "/plans?capabilities=annual-ai-fee-v1" and QuotePath
 * to "/plans/quote".
 */
namespace Meltedex.Billing.Contracts;

public static class SubscriptionPlansWire
{
    /// <summary>The full plan catalog.</summary>
    public const string CatalogPath = "/plans";

    /// <summary>Capability token for plans sold with an annual AI fee.</summary>
    public const string AnnualAiFeeCapability = "annual-ai-fee-v1";

    /// <summary>
    /// The catalog narrowed to plans carrying the annual AI fee capability.
    /// </summary>
    public const string CapableCatalogPath = CatalogPath + "?capabilities=" + AnnualAiFeeCapability;

    /// <summary>
    /// POST here with a plan, a billing period and a quantity. The server — never a shipped
    /// price list — decides what that costs.
    /// </summary>
    public const string QuotePath = CatalogPath + "/quote";
}

/// <summary>
/// Why a sales quote was refused. Each corresponds one-for-one to a sentence the
/// quote page must be able to say; there is no "unknown error" member.
/// </summary>
public static class SubscriptionQuoteProblems
{
    public const string UnknownPlan = "unknown_plan";
    public const string PlanNotForSale = "plan_not_for_sale";
    public const string UnknownPeriod = "unknown_period";

    /// <summary>The plan exists but does not sell in the period asked for.</summary>
    public const string PeriodNotAvailable = "period_not_available";

    public const string PeriodNotOnSale = "period_not_on_sale";
    public const string InvalidQuantity = "invalid_quantity";
    /// <summary>
    /// NoDevices and TooManyDevices cover the two ends of a device count.
    /// </summary>
    public const string NoDevices = "no_devices";
    public const string TooManyDevices = "too_many_devices";
    public const string DeviceKindNotInPlan = "device_kind_not_in_plan";
    public const string FirmsOutOfRange = "firms_out_of_range";
}
