/*
 * One immutable value carries the sign-in's results to activation; FromCloudCopy and OwnerLogin
 * are optional and stay false and null unless set in an initializer.
 */
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;

/// <summary>
/// What a cloud sign-in collected that the local activation still
/// needs: the firm pick and the device registration, held between the
/// drawer's sign-in and its activate.
/// </summary>
public sealed record PendingCloudActivation(
    string CloudOrigin,
    CloudFirmChoice Firm,
    string AccountIdentifier,
    CloudTokenResponse Tokens,
    Guid DeviceId,
    string? DeviceCredential,
    DeviceRegistrationResponse Registration,
    MobileFirmResponse Profile)
{
    /// <summary>
    /// True when activation starts from the cloud's copy of the firm.
    /// </summary>
    public bool FromCloudCopy { get; init; }

    /// <summary>
    /// The owner login the sign-in collected, or null when there was none.
    /// </summary>
    public CloudOwnerLoginProof? OwnerLogin { get; init; }

    /// <summary>
    /// A record's generated ToString would print every member, tokens and device credential
    /// included; this override prints only the firm id.
    /// </summary>
    public override string ToString() => $"{nameof(PendingCloudActivation)}({Firm.FirmId})";
}
