/*
 * Reports one manual sync run by pairing the outbound dispatch report with inbound page and change
 * counts, and derives from either direction whether sign-in is needed. Also holds timing settings
 * whose Normalized copy lifts too-small values and clamps the page limit.
 */
using Meltedex.Billing.Api;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public sealed record CloudSyncNowReport(
    CloudSyncDispatchReport Outbound,
    int InboundPages,
    int InboundApplied,
    bool InboundHasMore,
    CloudApiFailure InboundFailure = CloudApiFailure.None,
    string? InboundErrorCode = null)
{
    /// <summary>
    /// True when either direction failed with an authentication error, even if the other direction
    /// succeeded.
    /// </summary>
    public bool NeedsSignIn =>
        Outbound.Failure == CloudSyncTransportFailure.Authentication ||
        InboundFailure == CloudApiFailure.Authentication;
}

public sealed record CloudSyncRunnerOptions
{
    public TimeSpan IdleInterval { get; init; } = TimeSpan.FromMinutes(5);
    public TimeSpan SignInPause { get; init; } = TimeSpan.FromMinutes(2);
    public int SyncNowMaximumPages { get; init; } = 10;
    public TimeSpan MinimumDelay { get; init; } = TimeSpan.FromMilliseconds(250);
    public TimeSpan ShutdownGrace { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan PauseWait { get; init; } = TimeSpan.FromSeconds(15);

    public const int MinimumSyncNowPages = 1;
    public const int MaximumSyncNowPages = 50;

    /// <summary>
    /// Returns a changed copy and leaves this instance as it is. For example, a page limit of 0
    /// becomes 1, 80 becomes 50, and an IdleInterval of 200 ms becomes one second.
    /// </summary>
    public CloudSyncRunnerOptions Normalized() => this with
    {
        IdleInterval = IdleInterval < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : IdleInterval,
        SignInPause = SignInPause < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : SignInPause,
        MinimumDelay = MinimumDelay < TimeSpan.Zero ? TimeSpan.Zero : MinimumDelay,
        ShutdownGrace = ShutdownGrace < TimeSpan.Zero ? TimeSpan.Zero : ShutdownGrace,
        SyncNowMaximumPages = Math.Clamp(
            SyncNowMaximumPages,
            MinimumSyncNowPages,
            MaximumSyncNowPages)
    };
}
