/*
 * Immutable records hold one firm's administration detail: a firm summary plus lists of its people
 * and devices. Record equality compares the lists by reference, not by their contents.
 */
using System;
using System.Collections.Generic;

namespace Meltedex.Billing.Contracts;

public sealed record CloudAdminFirmDetail(
    CloudAdminFirmSummary Firm,
    IReadOnlyList<CloudAdminPerson> People,
    IReadOnlyList<CloudAdminDevice> Devices);

public sealed record CloudAdminPerson(
    Guid UserId,
    string DisplayName,
    string Role,
    bool IsActive,
    string? Phone,
    bool PhoneVerified,
    string? Email,
    bool EmailConfirmed,
    string? StaffUsername,
    bool MustChangePassword,
    DateTimeOffset? LastLoginAtUtc,
    DateTimeOffset? LockedUntilUtc);

/// <summary>
/// ReplacedAtUtc defaults to null, so callers may omit it, while RevokedAtUtc has no default and
/// must always be passed.
/// </summary>
public sealed record CloudAdminDevice(
    Guid DeviceId,
    string DeviceCode,
    string DisplayName,
    string DeviceKind,
    bool IsActive,
    DateTimeOffset RegisteredAtUtc,
    DateTimeOffset LastSeenAtUtc,
    DateTimeOffset OfflineLeaseExpiresAtUtc,
    DateTimeOffset? RevokedAtUtc,
    DateTimeOffset? ReplacedAtUtc = null);
