/*
 * Both records are positional, so instances with equal fields compare equal, and any change needs
 * a with-expression copy.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public sealed record PlanActionInfo(
    PlanActionKind Kind,
    string Label,
    string HindiLabel,
    bool IsPrimary,
    bool IsDisabled);

/// <summary>
/// ExpiresOn and several strings are nullable, but DaysRemaining is a plain int that always holds a
/// value.
/// </summary>
public sealed record CurrentLicensePlanInfo(
    string DisplayName,
    string Edition,
    string StatusText,
    LicenseAccessMode Mode,
    bool IsActive,
    bool IsReadOnlyGrace,
    string? MachineId,
    string? CustomerName,
    DateOnly? ExpiresOn,
    int DaysRemaining,
    string? LicenseId,
    bool IsCloudLinked,
    string? CloudFirmName,
    string? CloudDeviceCode,
    bool SubscriptionStatusKnown);
