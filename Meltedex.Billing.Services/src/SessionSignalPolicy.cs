/*
 * Decides what a refused session refresh means for the stored sign-in. The cloud names why it
 * would not take a refresh token; a token that is expired, revoked, reused or unknown can never
 * work again and the stored session is dropped, while a passing refusal (too many attempts, a
 * refresh already under way) leaves it for the next try. A refresh that failed for any other
 * reason than authentication carries no signal at all and never drops anything.
 */
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;

/// <summary>
/// The outcome of one refresh: the call's result and, when the cloud refused the token as an
/// authentication failure, its reason.
/// </summary>
public sealed record CloudRefreshResult(CloudApiResult<CloudTokenResponse> Result, string? AuthenticationFailure)
{
    public override string ToString() => $"{nameof(CloudRefreshResult)}({Result.Failure})";
}

public static class SessionSignalPolicy
{
    /// <summary>The reason recorded when the cloud refused the token without naming one.</summary>
    public const string Unauthorized = "unauthorized";

    /// <summary>Refusals that say "not now" rather than "never".</summary>
    private static readonly HashSet<string> Passing = new(StringComparer.OrdinalIgnoreCase)
    {
        CloudStaffWire.TooManyAttemptsCode,
        "refresh_in_progress",
        "rate_limited",
    };

    /// <summary>True when the stored session can never be refreshed again.</summary>
    public static bool IsPermanent(string? authenticationFailure)
        => authenticationFailure is not null && !Passing.Contains(authenticationFailure);
}
