namespace Meltedex.Billing.Contracts;

/// <summary>A registered mobile device.</summary>
/// <param name="DeviceId">Device identifier.</param>
/// <param name="DisplayName">User-visible device name.</param>
/// <param name="DeviceCode">Administrator-facing support identifier.</param>
/// <param name="RegisteredAtUtc">Registration timestamp.</param>
/// <param name="LastSeenAtUtc">Most recent device activity.</param>
/// <param name="IsActive">Whether the device currently consumes capacity.</param>
/// <param name="RevokedAtUtc">Revocation timestamp if revoked.</param>
/// <param name="IsThisDevice">Whether this is the authenticated device.</param>
/// <param name="ReplacedAtUtc">Timestamp when another device revoked this device, otherwise <see langword="null"/>.</param>
/// <param name="DeviceKind">Kind of device, if known.</param>
/// <param name="LooksLikeThisDevice">Whether the device appears to match the calling device.</param>
/// <param name="PrintsBillAccount">Whether the device prints bill account details.</param>
public sealed record MobileDeviceSummary(
    Guid DeviceId,
    string DisplayName,
    string DeviceCode,
    DateTimeOffset RegisteredAtUtc,
    DateTimeOffset LastSeenAtUtc,
    bool IsActive,
    DateTimeOffset? RevokedAtUtc,
    bool IsThisDevice,
    DateTimeOffset? ReplacedAtUtc = null,
    string? DeviceKind = null,
    bool LooksLikeThisDevice = false,
    bool PrintsBillAccount = false);

/// <summary>Mobile device list with subscription capacity.</summary>
/// <param name="Devices">Registered devices for the account.</param>
/// <param name="ActiveCount">Number of active devices.</param>
/// <param name="MaximumDevices">Licensed maximum.</param>
/// <param name="CanManage">Whether the caller may revoke devices.</param>
/// <param name="NextCursor">Cursor for the next page, otherwise <see langword="null"/>.</param>
/// <param name="HasMore">Whether more devices are available.</param>
public sealed record MobileDevicesResponse(
    IReadOnlyList<MobileDeviceSummary> Devices,
    int ActiveCount,
    int MaximumDevices,
    bool CanManage,
    string? NextCursor = null,
    bool HasMore = false);
