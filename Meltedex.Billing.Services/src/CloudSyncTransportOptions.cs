/*
 * Holds the HTTPS sync upload settings as an immutable record set at initialization. Normalized
 * and Validate are independent and neither calls the other. Normalized returns a clamped copy: a
 * zero timeout becomes 30 seconds, and a cap of 1,000 bytes becomes 65,536 while 20,000,000
 * becomes 8,388,608. Validate changes nothing and throws ArgumentException naming the rejected
 * property.
 */
namespace Meltedex.Billing.Services;

/// <summary>
/// Configuration for the outbound HTTPS sync transport.
/// </summary>
/// <remarks>
/// A null <see cref="BaseAddress"/> keeps automatic upload disabled. The transport never creates a
/// default cloud endpoint, so a machine that has not been deliberately associated with a hosted
/// service cannot start transmitting data when sync is enabled.
/// </remarks>
public sealed record CloudSyncTransportOptions
{
    /// <summary>
    /// Absolute HTTPS origin of the sync service, or null until a verified per-machine service address is configured.
    /// </summary>
    public Uri? BaseAddress { get; init; }

    /// <summary>Root-relative path, on <see cref="BaseAddress"/>, that the upload POSTs to.</summary>
    public string UploadPath { get; init; } = "/sync/commands";

    /// <summary>Upper bound a single upload may take before it is abandoned and retried.</summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Largest response body the transport will read from the server.
    /// </summary>
    /// <remarks>
    /// Buffering is bounded so that a hostile or broken endpoint returning an unbounded body
    /// cannot exhaust the machine's memory.
    /// </remarks>
    public int MaxResponseBytes { get; init; } = 1024 * 1024;

    /// <summary>
    /// Returns a copy with the two guards rewritten so the rest of the transport cannot ever see
    /// a value it was never built to handle.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item><description><see cref="RequestTimeout"/>: zero or negative → 30 seconds, the documented default.</description></item>
    /// <item><description><see cref="MaxResponseBytes"/>: clamped into [64 KiB, 8 MiB].</description></item>
    /// </list>
    /// <para>Idempotent: normalizing an already normalized copy changes nothing.</para>
    /// </remarks>
    public CloudSyncTransportOptions Normalized() => this with
    {
        RequestTimeout = RequestTimeout <= TimeSpan.Zero ? TimeSpan.FromSeconds(30) : RequestTimeout,
        MaxResponseBytes = MaxResponseBytes < 65536
            ? 65536
            : MaxResponseBytes > 8 * 1024 * 1024 ? 8 * 1024 * 1024 : MaxResponseBytes
    };

    /// <summary>
    /// Rejects address metadata that could not initialize or that would expose bearer-token sync over
    /// an unprotected transport.
    /// </summary>
    /// <remarks>
    /// When <see cref="BaseAddress"/> is null the address checks are skipped and sync stays off,
    /// which is the supported default. A relative or non-HTTPS <see cref="BaseAddress"/> is refused,
    /// and so is an <see cref="UploadPath"/> that is not root-relative.
    /// </remarks>
    public void Validate()
    {
        // A null address skips only the address checks. The upload path is still checked below, so
        // a bad path throws even while sync is off.
        if (BaseAddress is not null)
        {
            // Checked first because Uri.Scheme throws InvalidOperationException on a relative Uri,
            // which would replace the intended ArgumentException.
            if (!BaseAddress.IsAbsoluteUri)
            {
                throw new ArgumentException("The cloud address must be absolute.", nameof(BaseAddress));
            }

            // Uri reports schemes in lower case, so an address written with "HTTPS" still passes,
            // while http or any other scheme is refused.
            if (!string.Equals(BaseAddress.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "The cloud address must use HTTPS: sync carries a bearer token and a device credential.",
                    nameof(BaseAddress));
            }
        }

        // New URI(base, path) silently discards the base address for an absolute path, so a
        // misconfigured client would sync somewhere other than the one the operator chose. A
        // rooted path that Uri reads as a local file name (as it does "/sync/commands" outside
        // Windows) still resolves beneath the base, so only a non-file absolute URI is refused.
        if (!UploadPath.StartsWith('/') || UploadPath.StartsWith("//", StringComparison.Ordinal)
            || Uri.TryCreate(UploadPath, UriKind.Absolute, out var absolute) && !absolute.IsFile)
        {
            // Reached for a path without a leading slash, a protocol-relative path starting with
            // two slashes, or text that parses as an absolute URI. Any of these could resolve to a
            // different host or root than BaseAddress.
            throw new ArgumentException(
                "The upload path must be a root-relative path on the configured cloud address.",
                nameof(UploadPath));
        }
    }
}
