/*
 * Holds the wire contract for firm-staff calls: fixed route strings, per-account routes built from
 * a staff id, a device-credential header name, a lockout error code, and username, password and
 * role checks. Callers build paths from CloudStaffWire and send the request records. The records
 * override ToString so passwords, display names and one-time codes stay out of text output. The
 * checks hold no state, so either host can call them in any order.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// Fixed wire paths of the firm-staff slice — the on-prem one-time login
/// enrolment and the customer-admin CloudStaffController. Carried as constants
/// so both hosts can never drift on a path (local Gotcha: a path constant must
/// not live only in the API host).
/// </summary>
public static class CloudStaffWire
{
    /// <summary>
    /// These routes are fixed strings, while the staff-scoped routes below are built per call
    /// because they embed the account id.
    /// </summary>
    public const string LoginPath = "/auth/login";
    public const string PasswordChangePath = "/auth/staff/password-change";
    public const string EnrollmentPreparePath = "/auth/staff/enrollment/prepare";
    public const string EnrollmentCompletePath = "/auth/staff/enrollment/complete";
    public const string StaffPath = "/staff";

    /// <summary>
    /// The D format gives the hyphenated 36-character lowercase form with no braces, so a staff id
    /// renders as /staff/xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx/password the same way on both hosts.
    /// </summary>
    public static string PasswordResetPath(Guid staffId) => $"/staff/{staffId:D}/password";
    public static string InvitesPath(Guid staffId) => $"/staff/{staffId:D}/invites";
    public static string DeactivatePath(Guid staffId) => $"/staff/{staffId:D}/deactivate";

    /// <summary>Header on every enrolment call carrying the Setup Center's
    /// persisted device credential. A Setup-Center secret like the trial gate —
    /// the paired firm key is deliberately NOT reachable from the cash registers
    /// (DeviceEnrollmentController.IsAuthorized).</summary>
    public const string DeviceCredentialHeader = "X-Meltedex-Device-Credential";

    /// <summary>Machine code of the enrolment lockout's 429 — the Setup Center
    /// reads it off the error envelope's <c>code</c>, never off the message.</summary>
    public const string TooManyAttemptsCode = "too_many_attempts";

    /// <summary>Max 16: matches CloudAuthOptions.MaxStaffUsernameLength and
    /// cashier-login's UsernameField.MaximumLength — validated here once at the
    /// contract seam rather than only deep inside the account service.</summary>
    public static bool IsUsableUsername(string username) =>
        !string.IsNullOrWhiteSpace(username)
        && username.Trim().Length is >= 3 and <= 16
        && username.Trim().All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-' or '.' or '+');

    /// <summary>customer.staff.write-gated — matches
    /// CloudAuthAccountService.AssignableStaffRoles (the Owner/customer.admin
    /// is reserved: immutable, non-lockout-able, set only by signup/GA approval).</summary>
    public static readonly IReadOnlyList<string> AssignableRoles =
        [Roles.Administrator, Roles.Accountant, Roles.Cashier, Roles.Viewer];

    /// <summary>The staff roles an owner may assign, as the cloud names them.</summary>
    public static class Roles
    {
        public const string Administrator = "Administrator";
        public const string Accountant = "Accountant";
        public const string Cashier = "Cashier";
        public const string Viewer = "Viewer";
    }

    /// <summary>
    /// Unlike the username check, the length is counted without trimming. Whitespace-only input
    /// fails, "  ab    " (8 chars) passes, and 129 chars fails.
    /// </summary>
    public static bool IsUsablePassword(string password) =>
        !string.IsNullOrWhiteSpace(password) && password.Length is >= 8 and <= 128;
}

/// <summary>One-time login-enrolment code and its expiry. The code is never
/// written out by <c>ToString</c>.</summary>
public sealed record CloudStaffInviteResponse(
    string Code,
    DateTimeOffset ExpiresAtUtc)
{
    /// <summary>
    /// Returns only the type name, so the code and its expiry never appear in logs or interpolated
    /// strings.
    /// </summary>
    public override string ToString() => nameof(CloudStaffInviteResponse);
}

/// <summary>Text form leaves out the display name and the password.</summary>
public sealed record CloudAddStaffRequest(
    string Username,
    string DisplayName,
    string Role,
    string Password)
{
    /// <summary>
    /// Keeps the username and role for tracing. For example, ("clerk1", "Front Desk", "Cashier",
    /// secret) prints CloudAddStaffRequest(clerk1, Cashier).
    /// </summary>
    public override string ToString() => $"{nameof(CloudAddStaffRequest)}({Username}, {Role})";
}

/// <summary>A reset carries only the replacement secret — the account id is the
/// route segment (AddStaffRequest's convention).</summary>
public sealed record CloudResetStaffPasswordRequest(string Password)
{
    /// <summary>
    /// Prints the type name only, because the sole member is the replacement password.
    /// </summary>
    public override string ToString() => nameof(CloudResetStaffPasswordRequest);
}
