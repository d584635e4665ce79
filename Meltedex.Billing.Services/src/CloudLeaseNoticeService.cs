/*
 * Turns the desktop's cloud access state into one notice stage for the firm. The service reads the
 * current access from the authority and the time from its clock, and Evaluate maps them. Full
 * access gives a warning only within the last WarnDays before it ends, read-only and expired
 * always give their own stage, and anything else gives None. Read failures of the listed kinds
 * become None instead of an error.
 */
namespace Meltedex.Billing.Services;

/// <summary>
/// What the firm should be told about its cloud licence, decided in one place.
/// </summary>
public sealed record CloudLeaseNotice(CloudLeaseStage Stage, DateTime? EndsAtUtc, DateTime? ReadOnlyUntilUtc)
{
    /// <summary>The access is cared-for, or the firm is not cloud-linked.</summary>
    public static readonly CloudLeaseNotice None = new(CloudLeaseStage.None, null, null);
}

/// <summary>When each stage begins to be worth the firm's attention.</summary>
/// <remarks>
/// <para>Three days before full access ends is the first alert. Until then there is nothing to say.</para>
/// </remarks>
public static class CloudLeaseNotices
{
    /// <summary>The lead time of the first notice.</summary>
    public const int WarnDays = 3;

    /// <summary>What, if anything, the firm should be told about its cloud licence now.</summary>
    public static CloudLeaseNotice Evaluate(CloudDesktopAccess? access, DateTime nowUtc)
    {
        if (access is null)
        {
            return CloudLeaseNotice.None;
        }

        switch (access.State)
        {
            case CloudDesktopAccessState.NotCloudLinked:
                // No cloud, no cloud licence.
                return CloudLeaseNotice.None;

            case CloudDesktopAccessState.Full:

                if (access.FullAccessUntilUtc is DateTime end)
                {
                    // The span may be negative once the end has passed, and it still warns. An end
                    // exactly three days away also warns, since the test is inclusive.
                    return end - nowUtc <= TimeSpan.FromDays(WarnDays)
                        ? new CloudLeaseNotice(CloudLeaseStage.EndingSoon, end, access.ReadOnlyUntilUtc)
                        : CloudLeaseNotice.None;
                }

                // Full access with no end date never warns.
                return CloudLeaseNotice.None;

            case CloudDesktopAccessState.ReadOnly:

                return new CloudLeaseNotice(CloudLeaseStage.ReadOnly, access.FullAccessUntilUtc, access.ReadOnlyUntilUtc);

            case CloudDesktopAccessState.Expired:

                return new CloudLeaseNotice(CloudLeaseStage.Expired, access.FullAccessUntilUtc, access.ReadOnlyUntilUtc);

            // Any state not listed here yields no notice.
            default:
                return CloudLeaseNotice.None;
        }
    }
}

/// <summary>
/// The cloud licence's presence on the desktop, read on demand.
/// </summary>
public sealed class CloudLeaseNoticeService
{
    private readonly CloudDesktopAuthority _authority;
    private readonly TimeProvider _clock;

    /// <summary>Set up to be called by DI.</summary>
    public CloudLeaseNoticeService(CloudDesktopAuthority authority, TimeProvider? clock = null)
    {
        _authority = authority;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>What, if anything, the firm should be told now.</summary>
    /// <remarks>Unreadable state is reported as no notice, so this is never what takes the shell down.</remarks>
    public CloudLeaseNotice Current()
    {
        try
        {
            // The clock's offset time is converted to a UTC DateTime so it can be subtracted from
            // the access end times.
            return CloudLeaseNotices.Evaluate(_authority.Current(), _clock.GetUtcNow().UtcDateTime);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // Only these four exception types are absorbed; any other failure still reaches the
            // caller.
            return CloudLeaseNotice.None;
        }
    }
}
