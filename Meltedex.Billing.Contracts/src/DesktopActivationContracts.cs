/*
 * Shapes the device roster returned for an account: the opening state, whether another device may
 * be added, the device limit and count in use, and one entry per activated device.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// Account-visible device roster. It deliberately excludes certificate serial
/// numbers, fingerprints and signed certificate payloads: the roster is only a
/// way for an owner to distinguish machines, not proof material.
/// </summary>
public sealed record DesktopActivationCheckResponse(
    string OpeningState,
    bool MayAddDevice,
    bool ThisDeviceRegistered,
    int MaximumDevices,
    int DevicesInUse,
    IReadOnlyList<DesktopActivationDevice> Devices);

public sealed record DesktopActivationDevice(
    Guid DeviceId,
    string DeviceCode,
    string? DisplayName,
    string DeviceKind,
    DateTimeOffset LastSeenAtUtc,
    bool SameComputer);
