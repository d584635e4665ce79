namespace Meltedex.Billing.Contracts;

/// <summary>Current mobile subscription and device capacity.</summary>
/// <param name="PlanCode">Active subscription plan code.</param>
/// <param name="Status">Active, Expired, Suspended, Cancelled, or Revoked.</param>
/// <param name="StartsAtUtc">Current-period start.</param>
/// <param name="EndsAtUtc">Current-period end; <see langword="null"/> for non-expiring subscriptions.</param>
/// <param name="GraceEndsAtUtc">Expiry grace end; <see langword="null"/> when grace is unavailable.</param>
/// <param name="MaximumDevices">Maximum gateway-capacity units.</param>
/// <param name="ActiveDevices">Consumed capacity units.</param>
/// <param name="CanWrite">Whether write workflows are enabled by subscription state.</param>
public sealed record MobileSubscriptionResponse(
    string PlanCode,
    string Status,
    DateTimeOffset StartsAtUtc,
    DateTimeOffset? EndsAtUtc,
    DateTimeOffset? GraceEndsAtUtc,
    int MaximumDevices,
    int ActiveDevices,
    bool CanWrite);
