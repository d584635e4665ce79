/*
 * Bundles a desktop staff member's cloud sign-in result for one firm and device.
 */
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;

public sealed record DesktopCloudStaffSignIn(
    Guid FirmId,
    Guid DeviceId,
    CloudFirmChoice Firm,
    CloudTokenResponse Tokens,
    string? PasswordChangeProof,
    DateTimeOffset? PasswordChangeProofExpiresAtUtc)
{
    public bool PasswordChangeRequired => PasswordChangeProof is not null;

    /// <summary>
    /// The text holds only the type name and FirmId, never the tokens or proof.
    /// </summary>
    public override string ToString() => $"{nameof(DesktopCloudStaffSignIn)}({FirmId})";
}
