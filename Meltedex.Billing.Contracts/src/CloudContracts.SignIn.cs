/*
 * Defines the JSON message shapes exchanged with the cloud service for sign-in, staff password
 * changes, two-step staff device enrollment and phone-code password reset. Enrollment runs in two
 * steps: the prepare response returns a Challenge with an expiry, and the complete request sends
 * that Challenge back with a device credential. Every type overrides ToString to return only its
 * type name.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// Nearly every field is nullable or defaulted, so a reader must check RequiresFirmSelection and
/// PasswordChangeRequired before relying on Tokens, FirmId or the proof fields.
/// </summary>
public sealed class CloudLoginResponse
{
    public Guid? OwnerAccountId { get; init; }
    public string? OwnerDisplayName { get; init; }
    public bool RequiresFirmSelection { get; init; }
    public CloudTokenResponse? Tokens { get; init; }
    public bool PasswordChangeRequired { get; init; }
    public Guid? FirmId { get; init; }
    public Guid? DeviceId { get; init; }
    public string? PasswordChangeProof { get; init; }
    public DateTimeOffset? PasswordChangeProofExpiresAtUtc { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a response built without firms gives an empty list instead of
    /// null.
    /// </summary>
    public IReadOnlyList<CloudFirmChoice> Firms { get; init; } = Array.Empty<CloudFirmChoice>();

    /// <summary>
    /// Returns only the type name, so logging or interpolating the object never prints tokens or
    /// proofs.
    /// </summary>
    public override string ToString() => nameof(CloudLoginResponse);
}

public sealed class CloudStaffPasswordChangeRequest
{
    /// <summary>
    /// Like the other fields here, this defaults to an empty string, so an omitted value arrives as
    /// empty rather than null.
    /// </summary>
    public string Proof { get; init; } = string.Empty;
    public string CurrentPassword { get; init; } = string.Empty;
    public string NewPassword { get; init; } = string.Empty;

    public override string ToString() => nameof(CloudStaffPasswordChangeRequest);
}

public sealed class CloudStaffEnrollmentPrepareRequest
{
    /// <summary>
    /// The parameter names match the property names, which lets System.Text.Json bind them through
    /// this constructor when deserializing.
    /// </summary>
    public CloudStaffEnrollmentPrepareRequest(
        string inviteCode,
        string staffUsername,
        string password,
        Guid deviceId,
        string displayName,
        string deviceKind)
    {
        InviteCode = inviteCode;
        StaffUsername = staffUsername;
        Password = password;
        DeviceId = deviceId;
        DisplayName = displayName;
        DeviceKind = deviceKind;
    }

    public string InviteCode { get; init; }
    public string StaffUsername { get; init; }
    public string Password { get; init; }
    public Guid DeviceId { get; init; }
    public string DisplayName { get; init; }
    public string DeviceKind { get; init; }

    public override string ToString() => nameof(CloudStaffEnrollmentPrepareRequest);
}

/// <summary>
/// Challenge is the value that the complete request sends back, and ExpiresAtUtc travels with it.
/// </summary>
public sealed record CloudStaffEnrollmentPrepareResponse(
    Guid FirmId,
    Guid DeviceId,
    string Challenge,
    DateTimeOffset ExpiresAtUtc,
    string FirmDisplayName)
{
    public override string ToString() => nameof(CloudStaffEnrollmentPrepareResponse);
}

public sealed class CloudStaffEnrollmentCompleteRequest
{
    public CloudStaffEnrollmentCompleteRequest(string challenge, string deviceCredential)
    {
        Challenge = challenge;
        DeviceCredential = deviceCredential;
    }

    public string Challenge { get; init; }
    public string DeviceCredential { get; init; }

    public override string ToString() => nameof(CloudStaffEnrollmentCompleteRequest);
}

public sealed record CloudStaffEnrollmentCompleteResponse(
    Guid FirmId,
    Guid DeviceId,
    DeviceRegistrationResponse Registration,
    string FirmDisplayName)
{
    public override string ToString() => nameof(CloudStaffEnrollmentCompleteResponse);
}

public sealed class CloudPasswordResetRequest
{
    public string Phone { get; init; } = string.Empty;

    public override string ToString() => nameof(CloudPasswordResetRequest);
}

public sealed class CloudPasswordResetConfirmRequest
{
    /// <summary>
    /// Sends the same phone as the reset request, together with the code that was received and the
    /// new password.
    /// </summary>
    public string Phone { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string NewPassword { get; init; } = string.Empty;

    public override string ToString() => nameof(CloudPasswordResetConfirmRequest);
}
