/*
 * Immutable records that describe a user account: contact details and their verification flags,
 * sign-in and lock times, and its firm memberships nested as a list.
 */
namespace Meltedex.Billing.Contracts;

public sealed record CloudAdminUserSummary(
    Guid UserId,
    string DisplayName,
    string Phone,
    bool PhoneVerified,
    string? Email,
    bool EmailConfirmed,
    bool IsActive,
    string? StaffUsername,
    Guid? StaffFirmId,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? LastLoginAtUtc,
    DateTimeOffset? LockedUntilUtc,
    IReadOnlyList<CloudAdminMembershipSummary> Firms);

/// <summary>
/// One firm membership, whose IsActive flag is kept apart from the account's own.
/// </summary>
public sealed record CloudAdminMembershipSummary(
    Guid FirmId,
    string FirmName,
    string Role,
    bool IsActive);
