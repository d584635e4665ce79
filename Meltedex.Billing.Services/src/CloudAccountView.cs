/*
 * Triages a cloud connection's facts into the account card's lead problem, its other problems and
 * a pill. For returns early when there is no connection or setup is unfinished. Otherwise it
 * builds an ordered list of every problem that applies: the first entry becomes the lead and the
 * rest become Also. The pill is chosen from the lead, rereading a few facts for its tone. There is
 * no I/O, so the result depends only on the facts passed in, including NowUtc.
 */
using System.Collections.Generic;
using System.Linq;

namespace Meltedex.Billing.Services;

/// <summary>
/// The settings screen's account card does not summarise one boolean — it
/// triages: the single most important thing wrong with the connection now,
/// what else is wrong, and the pill.
///
/// <para>The order is the whole point and it is a product decision: what the
/// owner must ACT on outranks what the app is doing about it; a password the
/// gateway holds on someone's behalf outranks a sign-in the app can lay out in
/// plain English for them to repeat; an unread year-end outranks a queue the
/// app is about to drain.</para>
/// </summary>
public sealed record CloudAccountView(
    CloudAccountLead Lead,
    IReadOnlyList<CloudAccountLead> Also,
    CloudAccountPill Pill)
{
    /// <summary>When the activation lease is signposted, and how loudly.</summary>
    public const int LeaseWarnDays = 3;
    /// <summary>
    /// A lease ending within LeaseWarnDays makes access a listed problem, and within
    /// LeaseUrgentDays its pill turns from warn to bad. For example, 2.5 days left lists it as
    /// "Connect soon", while 1.5 days gives "Action needed".
    /// </summary>
    public const int LeaseUrgentDays = 2;

    public static CloudAccountView For(CloudAccountFacts facts)
    {
        // A null State is treated the same as NotConnected, and no further problems are listed.
        if (facts.State is null or CloudConnectionState.NotLinked)
            return new CloudAccountView(CloudAccountLead.NotConnected, System.Array.Empty<CloudAccountLead>(), new CloudAccountPill("Not connected", ""));

        if (facts.State == CloudConnectionState.SetupIncomplete)
            return new CloudAccountView(CloudAccountLead.SetupIncomplete, System.Array.Empty<CloudAccountLead>(), new CloudAccountPill("Setup incomplete", "bad"));

        // Read once, so both lease thresholds below see the same day count.
        var leaseDays = facts.LeaseEndsUtc is { } when
            ? (when - facts.NowUtc).TotalDays
            : double.MaxValue;

        var expiringSoon = facts.Access is CloudDesktopAccessState.Expired or CloudDesktopAccessState.ReadOnly
                           || leaseDays <= LeaseWarnDays;

        // Only a backlog held up by a network or timeout error counts as offline, and never while
        // sign-in is needed.
        var offline = !facts.NeedsSignIn
                      && facts.Outstanding > 0
                      && facts.LastErrorCode is "transport.network" or "transport.timeout";

        // The order of these adds is the priority order, so the first problem added becomes the
        // lead.
        var facts_ = new List<CloudAccountLead>();
        if (facts.StaffPasswordOwed) facts_.Add(CloudAccountLead.StaffPassword);
        if (facts.NeedsSignIn) facts_.Add(CloudAccountLead.SignIn);
        if (facts.Onboarding is CloudOnboardingStage.NotStarted or CloudOnboardingStage.Uploading or CloudOnboardingStage.NeedsAttention)
            facts_.Add(CloudAccountLead.Opening);
        if (facts.Refused > 0) facts_.Add(CloudAccountLead.Refused);
        if (facts.InboundFailureCode is not null) facts_.Add(CloudAccountLead.ReceivingStopped);
        if (offline) facts_.Add(CloudAccountLead.Offline);
        if (expiringSoon) facts_.Add(CloudAccountLead.Access);
        if (facts.YearEndDue) facts_.Add(CloudAccountLead.YearEnd);
        // A backlog is shown as sending only when neither sign-in nor offline already accounts for
        // it.
        if (facts.Outstanding > 0 && !facts.NeedsSignIn && !offline) facts_.Add(CloudAccountLead.Waiting);

        // With no problems, UpToDate decides between the healthy lead and the merely linked lead.
        var lead = facts_.Count > 0
            ? facts_[0]
            : facts.UpToDate
                ? CloudAccountLead.UpToDate
                : CloudAccountLead.Linked;

        var also = facts_.Skip(1).ToArray();

        // StaffPassword, Refused and ReceivingStopped have no arm of their own and fall to the
        // default bad pill.
        var pill = lead switch
        {
            CloudAccountLead.SignIn => new CloudAccountPill("Signed out", "bad"),
            CloudAccountLead.Opening => facts.Onboarding == CloudOnboardingStage.NeedsAttention
                ? new CloudAccountPill("Action needed", "bad")
                : new CloudAccountPill("Setting up", "warn"),
            CloudAccountLead.Offline => new CloudAccountPill("Offline", "warn"),
            CloudAccountLead.Access => facts.Access is CloudDesktopAccessState.Expired or CloudDesktopAccessState.ReadOnly
                                              || leaseDays <= LeaseUrgentDays
                ? new CloudAccountPill("Action needed", "bad")
                : new CloudAccountPill("Connect soon", "warn"),
            CloudAccountLead.YearEnd => new CloudAccountPill("Year-end due", "warn"),
            CloudAccountLead.Waiting => new CloudAccountPill("Sending", "warn"),
            CloudAccountLead.UpToDate => new CloudAccountPill("Healthy", "ok"),
            CloudAccountLead.Linked => new CloudAccountPill("Linked", ""),
            // NotConnected / SetupIncomplete return earlier.
            _ => new CloudAccountPill("Action needed", "bad"),
        };

        return new CloudAccountView(lead, also, pill);
    }
}
