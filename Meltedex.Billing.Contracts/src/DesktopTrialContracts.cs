/*
 * Carries a desktop trial signup: a code request yields a challenge token or an error with a retry
 * delay, and the confirm request sends that token back with the code.
 */
namespace Meltedex.Billing.Contracts;

public sealed record DesktopTrialStatus(bool Available);

public sealed record DesktopTrialCodeRequest(string Phone, string ShopName, string MachineId)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print every property, so the phone and
    /// shop name stay out of text output.
    /// </summary>
    public override string ToString() => "DesktopTrialCodeRequest [redacted]";
}

public sealed record DesktopTrialCodeResult(string? ChallengeToken = null, string? Error = null, int RetryAfterSeconds = 0)
{
    public override string ToString() => "DesktopTrialCodeResult [redacted]";
}

public sealed record DesktopTrialConfirmRequest(
    string ChallengeToken,
    string Code,
    string MachineId,
    bool FollowUpConsent,
    string NoticeVersion,
    string AppVersion)
{
    public override string ToString() => "DesktopTrialConfirmRequest [redacted]";
}
