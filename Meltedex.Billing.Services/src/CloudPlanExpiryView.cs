/*
 * Turns a subscription snapshot into expiry text, a tone of calm, warn or danger, and a detail
 * line, showing UTC times in the given zone.
 */
using System;
using System.Globalization;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;
public sealed record CloudPlanExpiryView(string Text, string Tone, string Detail)
{
    public static CloudPlanExpiryView For(
        CloudSubscriptionSnapshot? snapshot,
        DateTime nowUtc,
        TimeZoneInfo zone)
    {
        // A missing snapshot or end date gives a neutral calm message.
        if (snapshot?.EndsAtUtc is not { } endsAt)
            return new CloudPlanExpiryView("Plan details unavailable", "calm", "Open Cloud Account to check your plan.");
        // SpecifyKind marks the stored values as UTC, since ConvertTimeFromUtc throws on
        // Local-kind input.
        var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(endsAt, DateTimeKind.Utc), zone)
            .ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
        var observed = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(snapshot.ObservedAtUtc, DateTimeKind.Utc), zone)
            .ToString("dd MMM yyyy, h:mm tt", CultureInfo.InvariantCulture);
        bool trial = string.Equals(snapshot.Status, "Trial", StringComparison.OrdinalIgnoreCase);
        // A plan counts as ended at its exact end instant.
        bool expired = endsAt <= nowUtc;
        return new CloudPlanExpiryView(
            (trial ? expired ? "Trial ended" : "Trial ends" : expired ? "Plan ended" : "Plan valid until") + " " + local,
            expired ? "danger" : (endsAt - nowUtc <= TimeSpan.FromDays(7) ? "warn" : "calm"),
            "Last checked " + observed + ". This is the plan date, not this PC's offline billing limit.");
    }
}
