/*
 * Records passed through account signup and phone code verification. Those holding passwords,
 * phone numbers, codes or tokens override ToString, so printing them shows only a fixed label.
 */
namespace Meltedex.Billing.Contracts;

public sealed record SignupAccountRequest(
    string OwnerName,
    string CompanyName,
    string StateCode,
    int BusinessType,
    string Email,
    string Password,
    string ConfirmPassword)
{
    /// <summary>
    /// Without this override the record's built-in ToString would list every property, Password and
    /// ConfirmPassword included.
    /// </summary>
    public override string ToString() => "SignupAccountRequest [redacted]";
}

/// <summary>
/// There is no override here, so printing shows State, BillingSetupRequired and Error in full.
/// </summary>
public sealed record SignupAccountResult(
    string State,
    bool BillingSetupRequired = true,
    string? Error = null);

public sealed record SignupCodeRequest(string Phone, bool TermsConsent)
{
    public override string ToString() => "SignupCodeRequest [redacted]";
}

public sealed record SignupVerifyRequest(string ChallengeToken, string Code)
{
    public override string ToString() => "SignupVerifyRequest [redacted]";
}

public sealed record SignupCodeResult(
    string? ChallengeToken = null,
    string? Error = null,
    int RetryAfterSeconds = 0)
{
    public override string ToString() => "SignupCodeResult [redacted]";
}

public sealed record SignupVerifyResult(
    string? SignupSessionToken = null,
    DateTimeOffset? ExpiresAtUtc = null,
    string? Error = null)
{
    public override string ToString() => "SignupVerifyResult [redacted]";
}
