/*
 * Maps an account status and a sync status to one sidebar chip by checking cases in a fixed
 * priority: hidden states, attention needed, inbound changes waiting for a newer app, outstanding
 * local items, up to date, receiving, and finally not checked. The first case that matches
 * returns, so reordering the checks changes which fact the user sees when several are true at
 * once. Every visible tooltip except the attention one ends with the last contact time when one is
 * known.
 */
namespace Meltedex.Billing.Services;

/// <summary>The visual weight of the sync indicator, in words rather than hex colours so the UI can theme it.</summary>
public enum CloudSyncBadgeTone
{
    /// <summary>Sync is not the whole story here — the account view explains it.</summary>
    Neutral,
    /// <summary>Everything that matters is in the cloud and nothing is waiting from other devices.</summary>
    Ok,
    /// <summary>Local work is queued; it will go up on its own when the internet is reachable.</summary>
    Waiting,
    /// <summary>A sync is in progress right now.</summary>
    Busy,
    /// <summary>Something needs the user: a change that could not be applied, or a server-side rejection.</summary>
    Bad
}

/// <summary>
/// What the sync status chip shows: a label, a compact label, a tone and a tooltip. The chip reports the most important fact and leaves the detail to Cloud Account.
/// </summary>
public sealed record CloudSyncBadge(string Text, string CompactText, CloudSyncBadgeTone Tone, string Tooltip);

/// <summary>Turns a <see cref="CloudAccountStatus"/> + <see cref="CloudSyncStatus"/> pair into the sidebar chip.</summary>
public static class CloudSyncBadges
{
    /// <summary>
    /// Returns the chip for the current state, or <c>null</c> when the chip should stay hidden — while local-only, before sign-in or before device setup — because a sync claim is
    /// meaningless until the account view has decided sync is in play. <paramref name="updateChipShown"/> is whether the "Update app" chip is already taking
    /// the header slot: it names exactly the same problem, and two chips saying it is the duplication this avoids.
    /// </summary>
    public static CloudSyncBadge? For(CloudAccountStatus? account, CloudSyncStatus sync, bool signInRequired, Func<DateTime, string>? localTime = null, bool updateChipShown = false)
    {
        if (account is null || signInRequired || account.State is CloudConnectionState.NotLinked or CloudConnectionState.SetupIncomplete) return null;

        // The default formatter converts the UTC instant to the machine's local zone and formats
        // it with the current culture, giving text such as "05 Mar, 14:30". Callers may pass their
        // own formatter instead.
        localTime ??= static utc => utc.ToLocalTime().ToString("dd MMM, HH:mm");
        // Prefers the last successful contact and falls back to the last inbound pull. When both
        // are null the contact sentence is empty, so tooltips simply end without it.
        var lastContact = sync.LastSuccessfulContactUtc ?? sync.InboundLastPullAtUtc;
        var contact = lastContact.HasValue ? " Last contact with the cloud: " + localTime(lastContact.Value) + "." : "";

        // A device that cannot be moved forward needs the user; nothing else is more urgent.
        if (sync.NeedsAttention)
        {
            // Conflicted and failed counts are summed, so 2 conflicted plus 1 failed reads "3
            // item(s)". When the sum is zero, the other wording about a change from another device
            // is used.
            var problems = sync.Conflicted + sync.Failed;
            var detail = problems > 0 ? $"{problems} item(s) were not accepted by the cloud." : "A change from another device could not be applied here.";
            return new CloudSyncBadge("Cloud · sync problem", "☁ Sync problem", CloudSyncBadgeTone.Bad,
                $"{detail} Everything is still saved on this PC. Click to see which on Cloud Account.");
        }

        // Skipped when the standing "Update app" chip occupies the slot: it is the same problem said once here in the header and once in the panel above.
        if (sync.InboundWaitingForUpdate > 0 && !updateChipShown)
        {
            return new CloudSyncBadge("Cloud · update app", "☁ Update app", CloudSyncBadgeTone.Waiting,
                $"{sync.InboundWaitingForUpdate} change(s) from your other devices need a newer Meltedex Billing. " +
                $"They are kept safely and apply by themselves once this PC is updated. Everything else keeps syncing.{contact}");
        }

        if (sync.Outstanding > 0)
        {
            var unsent = sync.Outstanding;
            // RunActive only picks the wording; the count is the same either way. With Outstanding
            // 7 the chip reads "Cloud · sending 7" during a run and "Cloud · 7 to send" otherwise.
            return sync.RunActive
                ? new CloudSyncBadge($"Cloud · sending {unsent}", $"☁ Sending {unsent}", CloudSyncBadgeTone.Busy,
                    $"Sending {unsent} item(s) to the cloud now.{contact}")
                : new CloudSyncBadge($"Cloud · {unsent} to send", $"☁ {unsent} to send", CloudSyncBadgeTone.Waiting,
                    $"{unsent} item(s) are saved on this PC and not yet in the cloud. They send by themselves " +
                    $"when the internet is available - keep billing as usual.{contact}");
        }

        if (sync.UpToDate)
            return new CloudSyncBadge("Cloud · up to date", "☁ Up to date", CloudSyncBadgeTone.Ok,
                "Everything from this PC is in the cloud, and nothing is waiting from your other devices." + contact);

        // Reached only when nothing is outstanding and UpToDate is false, so an active run here
        // can only be bringing changes in.
        if (sync.InboundHasMore || sync.RunActive)
            return new CloudSyncBadge("Cloud · receiving", "☁ Receiving", CloudSyncBadgeTone.Busy,
                "Bringing in changes made on your other devices." + contact);

        // This is the fallback when nothing is queued, the state is not up to date, and neither a
        // run nor a further inbound page is pending.
        return new CloudSyncBadge("Cloud · not checked", "☁ Not checked", CloudSyncBadgeTone.Neutral,
            "Nothing is waiting on this PC. The cloud has not been reached since Meltedex Billing opened, so changes from your other devices are not confirmed yet." + contact);
    }
}
