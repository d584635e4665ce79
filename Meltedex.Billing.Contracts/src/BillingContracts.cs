/*
 * Carries submitted tax registration details, and a reply listing whichever required fields remain
 * missing.
 */
namespace Meltedex.Billing.Contracts;

public sealed record CompleteBillingSetupRequest(
    int? GstScheme,
    string? Gstin = null,
    int? CompositionCategory = null);

public sealed record BillingSetupResult(
    bool BillingSetupRequired,
    string[] MissingFields,
    string? Error = null);
