/*
 * Maps a stored subscription snapshot and a supplied UTC time to one trial stage: none, ending
 * soon, read-only or closed. CloudTrialNoticeService finds the firm's cloud link, reads that
 * pair's snapshot from the store and passes it, together with the clock's UTC now, to Evaluate.
 * Dates in the result can be formatted for display in the PC's local zone.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services
{
    /// <param name="EndsAtUtc">The trial's end, or null if unknown.</param>
    /// <param name="ReadOnlyUntilUtc">End of the read-only grace, or null if unknown.</param>
    public sealed record CloudTrialNotice(CloudTrialStage Stage, DateTime? EndsAtUtc, DateTime? ReadOnlyUntilUtc)
    {
        /// <summary>
        /// A shared value for "no notice". Records compare by value, so any instance with the None
        /// stage and two null dates equals it.
        /// </summary>
        public static readonly CloudTrialNotice None = new(CloudTrialStage.None, null, null);
    }

    /// <summary>
    /// Which trial notice, if any, to raise on Home. Pure - the caller supplies the snapshot and NOW - so the
    /// thresholds are testable and the clock is never read here.
    /// </summary>
    public static class CloudTrialNotices
    {
        /// <summary>Warn for this many days before the trial ends.</summary>
        public const int WarnDays = 7;

        public static CloudTrialNotice Evaluate(CloudSubscriptionSnapshot? snapshot, DateTime nowUtc)
        {
            // Only the exact, case-sensitive status "Trial" with a known end date can produce a
            // notice. A missing snapshot, any other status or an unknown end gives None.
            if (snapshot is null || !string.Equals(snapshot.Status, "Trial", StringComparison.Ordinal)
                || snapshot.EndsAtUtc is not { } endsUtc)
                return CloudTrialNotice.None;

            var readOnlyUntil = snapshot.ReadOnlyUntilUtc;

            // Examples: with the end 10 days away the result is None, and exactly 7 days away is
            // EndingSoon because the test is <=. At the exact end instant the first test fails, so
            // the trial already counts as ended and falls to the read-only or closed branch.
            if (nowUtc < endsUtc)
                return endsUtc - nowUtc <= TimeSpan.FromDays(WarnDays)
                    ? new(CloudTrialStage.EndingSoon, endsUtc, readOnlyUntil)
                    : CloudTrialNotice.None;

            // Read-only while the grace lasts; closed once it has passed or when there is none.
            return readOnlyUntil is { } until && nowUtc < until
                ? new(CloudTrialStage.ReadOnly, endsUtc, until)
                : new(CloudTrialStage.Closed, endsUtc, readOnlyUntil);
        }
    }

    /// <summary>
    /// Assembles the trial notice from the firm's last-known snapshot.
    /// </summary>
    public sealed class CloudTrialNoticeService
    {
        private readonly CloudFirmLinkService _links;
        private readonly ICloudSubscriptionSnapshotStore _snapshots;
        private readonly IBusinessClock _clock;

        public CloudTrialNoticeService(CloudFirmLinkService links, ICloudSubscriptionSnapshotStore snapshots, IBusinessClock clock)
        {
            _links = links; _snapshots = snapshots; _clock = clock;
        }

        /// <summary>None unless this firm is tied to a Cloud organisation.</summary>
        public CloudTrialNotice Current()
        {
            // An unlinked firm returns None without reading the store.
            var binding = _links.Current();
            return binding is null ? CloudTrialNotice.None
                : CloudTrialNotices.Evaluate(_snapshots.Read(binding.CloudOrigin, binding.CloudFirmId), _clock.UtcNow);
        }

        /// <summary>"dd-MM-yyyy", in the PC's local zone, for display.</summary>
        public static string LocalDate(DateTime? utc) =>
            utc is { } value ? TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(value, DateTimeKind.Utc),
                    TimeZoneInfo.Local).ToString("dd-MM-yyyy") : "";
    }
}
