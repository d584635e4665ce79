/*
 * Checks error codes from the server against one fixed pattern and maps the client's own transport
 * failures to codes. The constants are the codes this client can emit or compare against, and
 * anything that fails the pattern collapses to Unknown.
 */
using System.Text.RegularExpressions;

namespace Meltedex.Billing.Services;

/// <summary>
/// Server error codes are lower-case dotted tokens (`deactivation.operator-mismatch`), not English sentences. The
/// stored code is the only thing that survives: the shell assembles the display line from it for the current
/// language, so a review written in one language is still legible — and identical — the day the app is translated.
/// The allow-list keeps an arbitrary server string off any screen verbatim.
/// </summary>
public static class CloudSyncErrorCodes
{
    // Transport failures the client invents: the request never became an acknowledgement.
    public const string Unconfigured = "transport.unconfigured";
    public const string Authentication = "transport.auth";
    public const string Network = "transport.network";
    public const string Timeout = "transport.timeout";
    public const string Server = "transport.server";
    public const string Protocol = "transport.protocol";
    public const string AcknowledgementMissing = "ack.missing";
    public const string StaleInFlight = "dispatch.stale";
    public const string TooLarge = "dispatch.too-large";

    // The enduring server outcomes.
    public const string Conflict = "conflict";
    public const string Rejected = "rejected";
    public const string Retryable = "retryable";
    public const string Unknown = "unknown";

    public const string CancelledOnAnotherDevice = "cancel.done-elsewhere";

    /// <summary>
    /// This caps the whole code: the pattern allows one leading letter plus up to MaximumLength − 1
    /// more characters, so 40 in total.
    /// </summary>
    public const int MaximumLength = 40;

    /// <summary>
    /// The first character must be a lower-case ASCII letter, and the rest may be lower-case
    /// letters, digits, underscore, dot or hyphen; the pattern is built once and reused by every
    /// call.
    /// </summary>
    private static readonly Regex Shape = new($"^[a-z][a-z0-9_.-]{{0,{MaximumLength - 1}}}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string Sanitize(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return Unknown;
        }

        // Trimming first lets " conflict " pass as "conflict", while "Conflict", "9x" or a
        // 41-character code still become Unknown.
        var candidate = code.Trim();
        return Shape.IsMatch(candidate) ? candidate : Unknown;
    }

    /// <summary>
    /// Any failure without its own arm, such as None, maps to Unknown.
    /// </summary>
    public static string For(CloudSyncTransportFailure failure)
    {
        return failure switch
        {
            CloudSyncTransportFailure.Unconfigured => Unconfigured,
            CloudSyncTransportFailure.Authentication => Authentication,
            CloudSyncTransportFailure.Network => Network,
            CloudSyncTransportFailure.Timeout => Timeout,
            CloudSyncTransportFailure.Server => Server,
            CloudSyncTransportFailure.Protocol => Protocol,
            _ => Unknown,
        };
    }
}
