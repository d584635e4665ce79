namespace Meltedex.Billing.Contracts;

/// <summary>
/// Aggregate operational data for cloud administrators.
/// It contains no personal information or transaction line items.
/// </summary>
public sealed record CloudAdminOverview(
        DateTimeOffset ServerUtc,
        IReadOnlyList<CloudAdminCount> Firms,
        IReadOnlyList<CloudAdminCount> Subscriptions,
        IReadOnlyList<CloudAdminCount> DatabasePool,
        IReadOnlyList<CloudAdminCount> TrialSignups,
        int OwnerAccounts,
        int StaffAccounts,
        int ActiveDevices,
        int RevokedDevices);
