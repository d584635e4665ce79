/*
 * Turns the stored desktop access state into on-screen billing wording at a given moment. For
 * picks one of three fixed outcomes: not checked, active with a day count, or read-only. Only the
 * active outcome allows billing and carries an end time.
 */
namespace Meltedex.Billing.Services;

/// <summary>
/// Customer-facing interpretation of local read-only access. This view
/// deliberately avoids internal product jargon because the screens built on
/// it are shown to the user who merely wants to keep billing.
/// </summary>
public sealed record CloudBillingAccessView(
    bool CanBill,
    DateTime? BillingUntilUtc,
    string Status,
    string Note,
    string Headline,
    string Detail)
{
    public static CloudBillingAccessView For(CloudDesktopAccess? access, DateTime nowUtc)
    {
        // A missing record and an Unknown state are handled the same way, so billing stays blocked
        // until access has been checked.
        if (access is null || access.State == CloudDesktopAccessState.Unknown)
        {
            return new CloudBillingAccessView(
                false,
                null,
                "Not checked",
                "Check access",
                "Check billing access",
                "Connect to the internet and check access on this PC.");
        }

        if (access.State == CloudDesktopAccessState.Full
            && access.FullAccessUntilUtc is { } grantedUntil
            && grantedUntil > nowUtc)
        {
            var remaining = grantedUntil - nowUtc;
            // Partial days round up, so 36 hours left gives 1.5, shown as 2 days, and exactly 24
            // hours shows 1 day.
            var days = (int)Math.Ceiling(remaining.TotalDays);
            return new CloudBillingAccessView(
                true,
                grantedUntil,
                "Active",
                $"Can bill offline for {days} {(days == 1 ? "day" : "days")}",
                "Connect to keep billing",
                "Billing access renews when this PC connects to Meltedex Cloud.");
        }

        // Also reached when Full access has no end time or its end time is at or before nowUtc, so
        // expired access blocks billing.
        return new CloudBillingAccessView(
            false,
            null,
            "Read-only",
            "Cannot save changes",
            "Reconnect to continue billing",
            "This PC needs to verify your access. Your saved data is safe.");
    }
}
