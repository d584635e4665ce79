/*
 * Turns the licence information, an optional cached cloud snapshot and the plan catalogue into the
 * texts and values shown for the current subscription. The factory branches on whether the
 * business is cloud-linked, and the catalogue supplies plan names and codes in both branches.
 */
namespace Meltedex.Billing.Services;

using System;
using System.Globalization;
using System.Linq;
using Meltedex.Billing.Contracts;

public sealed record CurrentSubscriptionPresentation(
    string Name,
    string Status,
    string DateLabel,
    string DateText,
    int? MaximumDevices,
    DateTime? ObservedAtUtc,
    string? CurrentPlanCode)
{
    public static CurrentSubscriptionPresentation Create(
        CurrentLicensePlanInfo info,
        CloudSubscriptionSnapshot? snapshot,
        SubscriptionPlanCatalogResponse catalog,
        DateTime nowUtc)
    {
        if (!info.IsCloudLinked)
        {
            // For a local licence, a missing expiry reads as no expiry only for an active licence
            // with an id. The plan code comes from the first catalogue plan that needs no cloud
            // account and whose edition matches, ignoring case.
            return new(
                info.DisplayName,
                info.StatusText,
                "Valid until",
                info.ExpiresOn?.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)
                    ?? (info.LicenseId is not null && info.IsActive ? "No expiry" : "Not available"),
                null,
                null,
                info.IsActive && info.LicenseId is not null
                    ? catalog.Plans.FirstOrDefault(x => !x.RequiresCloudAccount &&
                        string.Equals(x.Edition, info.Edition, StringComparison.OrdinalIgnoreCase))?.Code
                    : null);
        }

        // A linked account with no snapshot gets fixed placeholder texts and no devices, time or
        // plan code.
        if (snapshot is null)
        {
            return new("Meltedex Cloud", "Plan details unavailable", "Valid until", "Not available", null, null, null);
        }

        var isTrial = string.Equals(snapshot.Status, "Trial", StringComparison.OrdinalIgnoreCase);
        var plan = catalog.Plans.FirstOrDefault(x => x.Code == snapshot.PlanCode);
        var name = !isTrial
            ? plan?.DisplayName ?? (string.IsNullOrWhiteSpace(snapshot.PlanCode)
                ? "Meltedex Cloud"
                : "Cloud plan (" + snapshot.PlanCode + ")")
            : "Cloud trial";
        // The end instant itself counts as expired: with an end of 10:00 UTC, a nowUtc of exactly
        // 10:00 already gives Expired, which overrides both the trial label and the snapshot
        // status.
        var expired = snapshot.EndsAtUtc.HasValue && nowUtc >= snapshot.EndsAtUtc.Value;
        var status = expired ? "Expired" : !isTrial ? snapshot.Status ?? "Plan details unavailable" : "Trial";
        // The stored end is marked as UTC before ToLocalTime, so the shown day follows the
        // machine's zone.
        var date = snapshot.EndsAtUtc.HasValue
            ? DateTime.SpecifyKind(snapshot.EndsAtUtc.Value, DateTimeKind.Utc)
                .ToLocalTime()
                .ToString("dd MMM yyyy", CultureInfo.InvariantCulture)
            : "Not available";
        // A device limit of zero or below becomes null, and trials never report a plan code.
        return new(
            name,
            status,
            expired ? "Expired on" : isTrial ? "Trial ends" : "Valid until",
            date,
            snapshot.MaximumDevices is > 0 ? snapshot.MaximumDevices : null,
            snapshot.ObservedAtUtc,
            isTrial ? null : plan?.Code);
    }
}
