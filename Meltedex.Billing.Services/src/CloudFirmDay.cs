/*
 * Converts instants to India wall time and calendar date through one zone resolved when the type
 * is first used; Of builds on ToIndia by dropping the time part.
 */
namespace Meltedex.Billing.Services;

/// <summary>
/// The one instant → firm-day conversion for every cloud/portal date:
/// "Today" follows the firm's operating time zone, not the device
/// clock. It is India-fixed, so every caller shares this resolution
/// instead of re-deriving it, and instead of taking the UTC `Date` of
/// <see cref="DateTimeOffset.UtcNow"/>.
///
/// IST never observes DST, so the instant-based conversion is exact:
/// every valid instant has exactly one India wall time.
/// Wall-clock user input (a date picker value) must not use this;
/// it is already the firm's day as a date with no time part.
/// </summary>
public static class CloudFirmDay
{
    /// <summary>
    /// Resolved once; every later conversion reuses this zone.
    /// </summary>
    private static readonly TimeZoneInfo India = Resolve();

    /// <summary>The firm's (India) calendar date of the instant.</summary>
    public static DateTime Of(DateTimeOffset instant) => ToIndia(instant).Date;

    /// <summary>The firm's (India) time of the instant.</summary>
    public static DateTime ToIndia(DateTimeOffset instant) =>
        TimeZoneInfo.ConvertTime(instant, India).DateTime;

    private static TimeZoneInfo Resolve()
    {
        // Try the IANA id, then the Windows spelling, then a constant
        // +05:30 zone, rather than a date throwing on a platform quirk.
        foreach (string id in new[] { "Asia/Kolkata", "India Standard Time" })
        {
            // Each failed lookup is swallowed so the next id is tried.
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (TimeZoneNotFoundException) { }
            catch (InvalidTimeZoneException) { }
        }
        // 330 minutes is +05:30 with no adjustment rules. For example, an instant at 20:00 UTC
        // becomes 01:30 here, so Of returns the next calendar day.
        return TimeZoneInfo.CreateCustomTimeZone("IST",
            TimeSpan.FromMinutes(330), "India Standard Time",
            "India Standard Time");
    }
}
