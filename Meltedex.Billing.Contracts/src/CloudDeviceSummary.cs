/*
 * Immutable record of one device: identity, UTC timestamps, revocation state, an IsThisDevice
 * flag, and optional replacement and printing fields.
 */
namespace Meltedex.Billing.Contracts;

public sealed record CloudDeviceSummary(
    Guid DeviceId,
    string DisplayName,
    string DeviceKind,
    string DeviceCode,
    DateTime RegisteredAtUtc,
    DateTime LastSeenAtUtc,
    DateTime OfflineLeaseExpiresAtUtc,
    DateTime? RevokedAtUtc,
    bool IsThisDevice,
    DateTime? ReplacedAtUtc = null,
    bool PrintsBillAccount = false);
