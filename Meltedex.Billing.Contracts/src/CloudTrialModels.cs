/*
 * Carries trial signup between the Setup Center and the cloud. The start request goes out, and the
 * status record comes back from both the start call and later polls. A separate request checks a
 * Google ID token. The request records override ToString so passwords, contact data and tokens
 * stay out of text output. The status record keeps the default record ToString, which prints every
 * member. The optional start fields default to null, so callers can omit them.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// POST /trial/start (pre-gate path; Bearer is the Setup Center's
/// Cloud:Onboarding:TrialSecret — disjoint from the USER trial token, so
/// users.read is never granted off the signup gate). Maps 1:1 onto
/// TrialAccountService.StartAsync(TrialStartInput).
/// </summary>
public sealed record CloudTrialStartRequest(
    Guid SignupId,
    string Phone,
    string Email,
    string OwnerName,
    string Password,
    string CompanyName,
    string StateCode,
    int GstScheme,
    int CompositionCategory,
    int BusinessType,
    string? GoogleIdToken = null,
    DateTimeOffset? PhoneVerifiedAtUtc = null)
{
    /// <summary>Only the signup id — contact data, password and token stay out of logs.</summary>
    public override string ToString() => $"{nameof(CloudTrialStartRequest)} {SignupId:D}";
}

/// <summary>
/// Shared by POST /trial/start (202) and GET /trial (200) — StartAsync returns
/// the same TrialSignupResult shape the GET returns
/// (TrialSignup.Received/Provisioning are persisted; Ready/Failed are only
/// ever returned, never stored — Ready deletes the row). Firm stubs for
/// Ready/Failed are built by the Billing client's resolver (Guid.Empty in this
/// service — the Setup Center only forwards FirmId downstream).
/// </summary>
public sealed record CloudTrialStatusResponse(
    Guid SignupId,
    Guid FirmId,
    string State,
    string Message,
    DateTimeOffset CreatedAtUtc,
    string? OpeningPosition = null);

/// <summary>
/// Holds only the token to be checked, with no signup id.
/// </summary>
public sealed record CloudTrialGoogleCheckRequest(string IdToken)
{
    /// <summary>
    /// Prints the type name only, so the ID token never reaches logs.
    /// </summary>
    public override string ToString() => nameof(CloudTrialGoogleCheckRequest);
}
