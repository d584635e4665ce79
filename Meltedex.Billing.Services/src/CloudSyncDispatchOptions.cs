/*
 * Sending limits are init-only properties with defaults. Normalized returns a clamped copy through
 * a with expression and leaves the original untouched. The floor on encoded batch bytes is one
 * largest allowed command plus the envelope reserve.
 */
namespace Meltedex.Billing.Services;

/// <summary>Limits for sending queued commands to the cloud: batch size, encoded batch size and retry timing.</summary>
public sealed record CloudSyncDispatchOptions
{
    /// <summary>Room kept in a batch for the request envelope around the commands.</summary>
    public const int EnvelopeOverheadBytes = 1024;

    public int MaxCommandsPerBatch { get; init; } = 100;

    public int MaxEncodedBytesPerBatch { get; init; } = 512 * 1024;

    public TimeSpan BaseRetryDelay { get; init; } = TimeSpan.FromSeconds(5);

    public TimeSpan MaxRetryDelay { get; init; } = TimeSpan.FromMinutes(15);

    public double JitterFraction { get; init; } = 0.2;

    public TimeSpan StaleInFlightAfter { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>Returns a copy with every value pulled into its supported range.</summary>
    public CloudSyncDispatchOptions Normalized()
    {
        // A non-positive base delay becomes one second. MaxRetryDelay is then raised to at least
        // that base, so a base of 0 and a maximum of 0 both end up as 1s.
        var baseRetryDelay = BaseRetryDelay <= TimeSpan.Zero ? TimeSpan.FromSeconds(1) : BaseRetryDelay;
        // Batch bytes are clamped to 263168..524288, so one 256 KB command plus 1024 envelope
        // bytes always fits. Jitter is capped at 0.9, and a non-positive stale time becomes one
        // minute.
        return this with
        {
            MaxCommandsPerBatch = Math.Clamp(MaxCommandsPerBatch, 1, 100),
            MaxEncodedBytesPerBatch = Math.Clamp(MaxEncodedBytesPerBatch, 256 * 1024 + EnvelopeOverheadBytes, 512 * 1024),
            JitterFraction = Math.Clamp(JitterFraction, 0d, 0.9),
            BaseRetryDelay = baseRetryDelay,
            MaxRetryDelay = MaxRetryDelay < baseRetryDelay ? baseRetryDelay : MaxRetryDelay,
            StaleInFlightAfter = StaleInFlightAfter <= TimeSpan.Zero ? TimeSpan.FromMinutes(1) : StaleInFlightAfter
        };
    }
}
