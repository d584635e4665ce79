/*
 * A record of one firm's plan, subscription, device limit and usage figures for cloud
 * administrators.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// SubscriptionEndsAtUtc is nullable, so it can hold no end time.
/// </summary>
public sealed record CloudAdminFirmSummary(
        Guid FirmId,
        string DisplayName,
        string Status,
        string DatabaseName,
        string PlanCode,
        string SubscriptionStatus,
        DateTimeOffset? SubscriptionEndsAtUtc,
        int MaximumDevices,
        int DevicesUsed,
        int People,
        DateTimeOffset CreatedAtUtc);
