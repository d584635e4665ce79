/*
 * Builds the dashboard's list of things needing attention and returns it sorted by severity.
 * Actions() polls the injected services and runs a few direct queries, turning each condition into
 * an ActionItem: a severity, English and Hindi text, a navigation key, and sometimes a further key
 * with values. Wording sits in public static For* methods that take already-read status values, so
 * they run without a database or clock. The private *Action wrappers read live state and turn IO
 * or invalid-operation failures into "no item". Items that should also light the navigation corner
 * are copied with HasTopBarSignal set. Each query uses its own short-lived context from the
 * factory.
 */
using System.Globalization;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>Action-centre: small things that need the user's attention, ordered by severity.</summary>
public class NotificationService
{
    /// <summary>
    /// No context is held between calls; every query below creates one from this factory and
    /// disposes it in the same method.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly MaintenanceService _maintenance;
    private readonly CloudBackupService _cloud;
    private readonly BackupProtectionService _backupProtection;
    private readonly PurchasePlanningService _planning;
    private readonly SettlementService _settlements;
    private readonly BatchService _batches;
    private readonly IExecutionContext _session;
    /// <summary>
    /// The four cloud services are optional constructor arguments. When one is null, the notices it
    /// feeds are never raised, rather than failing.
    /// </summary>
    private readonly CloudTrialNoticeService? _trial;
    private readonly CloudLeaseNoticeService? _lease;
    private readonly CloudSyncStatusService? _sync;
    private readonly CloudAccountService? _account;

    public NotificationService(
        IDbContextFactory<BillingDbContext> factory,
        MaintenanceService maintenance,
        CloudBackupService cloud,
        BackupProtectionService backupProtection,
        PurchasePlanningService planning,
        SettlementService settlements,
        BatchService batches,
        IExecutionContext session,
        CloudTrialNoticeService? trial = null,
        CloudLeaseNoticeService? lease = null,
        CloudSyncStatusService? sync = null,
        CloudAccountService? account = null)
    {
        _factory = factory;
        _maintenance = maintenance;
        _cloud = cloud;
        _backupProtection = backupProtection;
        _planning = planning;
        _settlements = settlements;
        _batches = batches;
        _session = session;
        _trial = trial;
        _lease = lease;
        _sync = sync;
        _account = account;
    }

    /// <summary>
    /// A missing trial service is read as CloudTrialNotice.None. An IO or invalid-operation failure
    /// while reading gives no item, so one unreadable file cannot break the whole list.
    /// </summary>
    private ActionItem? TrialAction()
    {
        CloudTrialNotice notice;
        try
        {
            notice = _trial?.Current() ?? CloudTrialNotice.None;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            return null;
        }

        return ForTrial(notice);
    }

    /// <summary>
    /// Same shape as TrialAction, for the lease: a null service becomes CloudLeaseNotice.None, and
    /// a read failure gives no item.
    /// </summary>
    private ActionItem? LeaseAction()
    {
        CloudLeaseNotice notice;
        try
        {
            notice = _lease?.Current() ?? CloudLeaseNotice.None;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            return null;
        }

        return ForLease(notice);
    }

    /// The cloud access notices, as they reach the two places that show them - the alerts list and
    /// the navigation corner. Only the most severe one reaches the corner: at most one cloud
    /// warning there, so a day able to raise both the trial and the lease notice speaks once.
    public static IEnumerable<ActionItem> CloudAccessActions(ActionItem? trial, ActionItem? lease)
    {
        if (trial is not null)
        {
            // A trial notice always passes through when present, and it is the first one yielded.
            yield return trial with { HasTopBarSignal = true };
        }

        // The lease is dropped only when the trial item is Danger. For example, a read-only trial
        // plus an expired lease yields just the trial. A Warn trial plus an ending lease yields
        // both, and a missing trial lets the lease through.
        if (lease is not null && trial?.Severity != ActionSeverity.Danger)
        {
            yield return lease with { HasTopBarSignal = true };
        }
    }

    /// <summary>
    /// The licence notice, shaped like the cloud trial or lease one - which is the point: these
    /// five days used to rely on the company's own holiday banner alone, which a demo machine's
    /// free-demo company never shows and a read-only company hides behind its own wording. Only a
    /// local licence reaches here (a cloud subscription IS the lease), and only the five-day
    /// window raises anything.
    /// </summary>
    public static ActionItem? ForLicence(LicenseAccessStatus status)
    {
        // A cloud subscription never gets a licence notice here. Outside the reminder window,
        // ShouldRemind is false and nothing is raised either.
        if (status.IsCloudSubscription || !status.ShouldRemind)
        {
            return null;
        }

        // A licence with no expiry date leaves the date blank in the text instead of throwing.
        var date = status.ExpiresOn?.ToString("dd-MM-yyyy") ?? string.Empty;
        // ReadOnlyGrace means already expired and read-only, so Danger. Active (inside the reminder
        // window) means still usable but ending, so Warn. Any other mode gives nothing.
        return status.Mode switch
        {
            LicenseAccessMode.ReadOnlyGrace => new ActionItem(
                ActionSeverity.Danger,
                $"🔑 Licence expired on {date} — billing is read-only until it is renewed. Your books are safe · लाइसेंस {date} को खत्म हुआ",
                "tools",
                "Dashboard_ActionLicenceGrace",
                date),
            LicenseAccessMode.Active => new ActionItem(
                ActionSeverity.Warn,
                $"🔑 Licence ends on {date} — renew it to keep billing · लाइसेंस {date} को खत्म होगा",
                "tools",
                "Dashboard_ActionLicenceEnding",
                date),
            _ => null
        };
    }

    /// <summary>
    /// Reads the process-wide LicenseRuntime.Current, so this needs no instance state and
    /// ForLicence stays testable with any status.
    /// </summary>
    private static ActionItem? LicenceAction() => ForLicence(LicenseRuntime.Current);

    /// <summary>
    /// The five-day cloud lease notice. Same Warn/Danger language as the trial ones (an action
    /// sits in the top bar exactly when it is Danger); `cloudaccount` and nothing else - one owner
    /// cannot connect from another PC, so there is no report either. The renew time is showed in
    /// this computer's own date, never shifted to the cloud's UTC instant.
    /// </summary>
    public static ActionItem? ForLease(CloudLeaseNotice notice)
    {
        // The date is converted before the switch, so it is computed even for stages that end up
        // returning null.
        var date = CloudTrialNoticeService.LocalDate(notice.EndsAtUtc);
        // EndingSoon asks to connect before the date. ReadOnly says since when access needs
        // verification. Expired carries no date at all, so it passes no date value after its key.
        return notice.Stage switch
        {
            CloudLeaseStage.EndingSoon => new ActionItem(
                ActionSeverity.Warn,
                $"Connect by {date} to keep billing.",
                "cloudaccount",
                "Dashboard_ActionCloudLeaseEnding",
                date),
            CloudLeaseStage.ReadOnly => new ActionItem(
                ActionSeverity.Danger,
                $"Reconnect to continue billing. Access needs verification since {date}.",
                "cloudaccount",
                "Dashboard_ActionCloudLeaseReadOnly",
                date),
            CloudLeaseStage.Expired => new ActionItem(
                ActionSeverity.Danger,
                "Reconnect to continue billing. Your saved data is safe.",
                "cloudaccount",
                "Dashboard_ActionCloudLeaseLapsed"),
            _ => null
        };
    }

    /// <summary>
    /// One message for "bills made here are not reaching the cloud, and are not on the PC that
    /// signed in". The first-sign-in-on-a-paired-install case is the one that lost the most - see
    /// <see cref="CloudSyncStatus.PausedForSignIn"/> - so it reads ahead of a failed bill: a paused
    /// queue is what notices a wrong sign-in, and Do-not-make-it-again is the wrong comfort while
    /// sending is stopped for every entry.
    /// </summary>
    public static ActionItem? ForSyncSignIn(CloudSyncStatus status)
    {
        // Only the pause flag is read; counts and failure codes in the status play no part in this
        // notice.
        if (status.PausedForSignIn)
        {
            return new ActionItem(
                ActionSeverity.Danger,
                "☁ Sending has stopped — the cloud did not accept this PC's sign-in. Sign in again on Cloud Account; your bills are safe here meanwhile · क्लाउड में दोबारा साइन इन करें",
                "cloudaccount");
        }

        return null;
    }

    public static ActionItem? ForSyncProblem(CloudSyncStatus status)
    {
        // Conflicted and failed entries are counted together. For example, 2 conflicted and 1
        // failed give "3 entries were not accepted"; exactly 1 switches to the singular sentence.
        var bad = status.Conflicted + status.Failed;
        if (bad > 0)
        {
            return new ActionItem(
                ActionSeverity.Danger,
                bad == 1
                    ? "☁ 1 entry was not accepted by Meltedex Cloud - it is only on this PC. Do not make it again."
                    : $"☁ {bad} entries were not accepted by Meltedex Cloud - it is only on this PC. Do not make it again.",
                "cloudaccount");
        }

        // Hints from another PC or the phone are missing - raised once the pull has tried and the
        // server said no. Unreachable hints are the offline case, not a question for the user.
        if (status.InboundFailureCode != null)
        {
            // Reached only when nothing outbound is bad, so this method returns at most one item.
            // A non-null inbound failure code alone decides it, whatever the code says.
            return new ActionItem(
                ActionSeverity.Danger,
                "☁ Changes from other PCs and the phone are not arriving. Bills made here are safe and still sent.",
                "cloudaccount");
        }

        return null;
    }

    /// <summary>
    /// One item when arrival ordering had to put entries into already-closed periods. Raised from
    /// the repository's own audit count, not from an apply-result flag: that flag is volatile in
    /// memory and would reset on app restart. The count is durable and already audits itself, so
    /// the notice is exactly "there is something the accountant has not seen".
    /// </summary>
    private ActionItem? LateLockedEntryAction()
    {
        try
        {
            using var db = _factory.CreateDbContext();
            // Only audit rows from the last 30 days, measured from local now, count. An older late
            // entry stops raising the notice on its own.
            var since = DateTime.Now.AddDays(-30);
            // Matches the audit action text exactly; a row written under any other spelling is not
            // counted.
            var count = db.AuditLogs.Count(x => x.Action == "LateLockedEntry" && x.At >= since);
            return ForLateLockedEntries(count);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            // A corrupt local database must not turn the whole alerts list into an exception.
            return null;
        }
    }

    /// <summary>The wording of the late-entry notice; null when there is nothing to say.</summary>
    public static ActionItem? ForLateLockedEntries(int count)
    {
        // Zero or a negative count means nothing to review.
        if (count <= 0)
        {
            return null;
        }

        // Warn rather than Danger, and the item goes to the audit log; exactly 1 picks the
        // singular sentence.
        return new ActionItem(
            ActionSeverity.Warn,
            count == 1
                ? "🔒 A late-synced entry affects a locked period — review with your accountant (kept in the Audit Log)"
                : $"🔒 {count} late-synced entries affect a locked period — review with your accountant (kept in the Audit Log)",
            "audit");
    }

    private ActionItem? SyncProblemAction()
    {
        try
        {
            // With no sync service there is no status to read, so no item is raised.
            return _sync is null ? null : ForSyncProblem(_sync.Current);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            // The cloud queue file is written from two processes; a busy read is not a noticeable condition.
            return null;
        }
    }

    private ActionItem? SyncSignInAction()
    {
        try
        {
            // The pause is hint-only now - bills still save and queue while it is set. The top-bar
            // dot is this notice, and it must carry on in that case or there is no signal at all.
            var paused = _sync?.Current.PausedForSignIn == true;
            // A missing account service passes null. CloudSignInNeed.Required then decides from
            // that and the pause flag alone.
            return ForCloudSignIn(_account?.Status(), paused);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            // The session file is written on connect, sign-in and restore; a busy read is not a
            // noticeable condition, and the dot is only a reminder to go look.
            return null;
        }
    }

    /// <summary>
    /// The sign-in-required signal. The trigger is `SignInNeed.Required` - which already encodes
    /// the phone-only carve-out - so the dot, the trial copy and the notice all agree (the alerts
    /// accordion's HasTopBarSignal keeps the dot - accessshell.js).
    /// </summary>
    public static ActionItem? ForCloudSignIn(CloudAccountStatus? account, bool pausedForSignIn)
    {
        // Required is the single trigger, so this notice agrees with every other place that asks
        // the same question.
        var missing = CloudSignInNeed.Required(account, pausedForSignIn);

        if (!missing)
        {
            return null;
        }

        // When paused, a throwaway CloudSyncStatus is built only so ForSyncSignIn's wording is
        // reused. ForSyncSignIn reads nothing but PausedForSignIn, so the value passed for that
        // flag must stay true or the notice disappears. When not paused, a plain not-signed-in
        // Danger item is raised instead.
        return pausedForSignIn
            ? ForSyncSignIn(new CloudSyncStatus(
                0,
                0,
                0,
                0,
                0,
                null,
                null,
                false,
                true,
                0L,
                null,
                false,
                null,
                null,
                null,
                0,
                false,
                false))
            : new ActionItem(
                ActionSeverity.Danger,
                "☁ This PC is not signed in to Meltedex Cloud — bills are saved here and send once you sign in on Cloud Account · क्लाउड में साइन इन करें",
                "cloudaccount");
    }

    public static ActionItem? ForTrial(CloudTrialNotice notice)
    {
        // Both dates are converted up front: EndingSoon shows the trial end, ReadOnly shows the
        // end of read-only access, and Closed shows neither.
        var trialDate = CloudTrialNoticeService.LocalDate(notice.EndsAtUtc);
        var writeDate = CloudTrialNoticeService.LocalDate(notice.ReadOnlyUntilUtc);
        return notice.Stage switch
        {
            CloudTrialStage.EndingSoon => new ActionItem(ActionSeverity.Warn, $"☁ Free trial ends on {trialDate} — choose a plan to keep cloud sync · ट्रायल {trialDate} को खत्म होगा", "cloudaccount", "Dashboard_ActionTrialEnding", trialDate),
            CloudTrialStage.ReadOnly => new ActionItem(ActionSeverity.Danger, $"☁ Trial ended — cloud is read-only until {writeDate}. New bills stay on this PC and sync after you choose a plan · ट्रायल खत्म — {writeDate} तक केवल देखें", "cloudaccount", "Dashboard_ActionTrialReadOnly", writeDate),
            CloudTrialStage.Closed => new ActionItem(ActionSeverity.Danger, "☁ Cloud trial has closed — your data is safe. Choose a plan to reconnect · क्लाउड ट्रायल बंद — डेटा सुरक्षित है", "cloudaccount", "Dashboard_ActionTrialClosed"),
            _ => null
        };
    }

    /// <summary>The alerts prefix for an own-organisation bank account. The account's stable
    /// identity reaches the frontend gate as dismissKey - every limb finds the prefix case-
    /// insensitively and says nothing when the tail is malformed or not this table's kind.</summary>
    public const string LedgerNavPrefix = "ledger:";

    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits with no hyphens, so the key is the prefix
    /// followed by those digits.
    /// </summary>
    public static string BankLedgerNavKey(Guid ledgerSyncId) => LedgerNavPrefix + ledgerSyncId.ToString("N");

    /// <summary>
    /// One ask per own-organisation bank account that has no opening balance yet. Common
    /// complaint: "why doesn't my bank chart match my passbook" - the balance IS the opening
    /// balance plus the recorded movements, so the chart agrees the day the opening is saved.
    /// Accounts with movements but no opening still ask ("what you do not have in your books yet")
    /// because that is the commonest real state: a bank used from day one never typed one.
    /// </summary>
    private IReadOnlyList<ActionItem> BankOpeningBalanceActions()
    {
        // Takes the payment-accounts JSON from the first company row the query returns; only that
        // one company's accounts are considered.
        using var db = _factory.CreateDbContext();
        var payments = db.Companies.AsNoTracking().Select(c => c.PaymentAccountsJson).FirstOrDefault();
        // Despite its name, this list holds every account linked to a ledger. Whether the opening
        // balance is missing is decided by the ledger query below.
        var missing = PaymentAccounts.Parse(payments)
            .Where(a => a.LedgerSyncId != null)
            .ToList();
        if (missing.Count == 0)
        {
            return Array.Empty<ActionItem>();
        }

        var ids = missing.Select(a => a.LedgerSyncId!.Value).ToList();
        // A ledger qualifies only if it is active and its opening balance is exactly zero. An
        // inactive ledger, or a linked id with no ledger row, raises no ask, while a ledger with
        // movements but a zero opening still does.
        var zero = db.Ledgers.AsNoTracking()
            .Where(l => ids.Contains(l.SyncId) && l.IsActive && l.OpeningBalance == 0)
            .Select(l => l.SyncId)
            .ToHashSet();
        // Keeps the payment accounts' own order. DismissBankAccountId carries the account's Id so
        // a single ask can be dismissed on its own.
        return missing
            .Where(a => zero.Contains(a.LedgerSyncId!.Value))
            .Select(a => new ActionItem(
                ActionSeverity.Info,
                "🏦 Set the opening balance of " + a.DisplayName,
                BankLedgerNavKey(a.LedgerSyncId!.Value),
                "Dashboard_ActionBankOpening",
                a.DisplayName)
            {
                DismissBankAccountId = a.Id
            })
            .ToList();
    }

    /// <summary>
    /// The order of the additions below matters only for ties. The final sort is stable, so items
    /// of equal severity keep the order in which they are added here.
    /// </summary>
    public List<ActionItem> Actions()
    {
        var items = new List<ActionItem>();
        items.AddRange(BankOpeningBalanceActions());
        // The clock is judged against the session's current financial year; any non-null warning
        // raises one Danger item with nowhere to navigate.
        var clockWarning = _maintenance.ClockWarning(_session.CurrentFinancialYear);
        if (clockWarning is not null)
        {
            // No navigation - there is nothing in the app to fix a clock.
            items.Add(new ActionItem(ActionSeverity.Danger, "⏰ Computer date looks wrong — fix the Windows clock · कंप्यूटर की तारीख जाँचें", "none", "Dashboard_ActionClock"));
        }

        // No backup at all is Danger. A last backup dated any day other than today is Warn and
        // shows that date, for example a backup two days ago. A backup taken today raises nothing.
        var lastBackup = _maintenance.LastBackup();
        if (lastBackup is null)
        {
            items.Add(new ActionItem(ActionSeverity.Danger, "💾 No backup exists yet — take one now · अभी तक कोई बैकअप नहीं", "tools", "Dashboard_ActionNoBackup"));
        }
        else if (lastBackup.Value.Item1.Date != DateTime.Today)
        {
            items.Add(new ActionItem(ActionSeverity.Warn, $"💾 Last backup {lastBackup.Value.Item1:dd-MM-yyyy} — today's is pending · आज का बैकअप बाकी", "tools", "Dashboard_ActionBackupPending", lastBackup.Value.Item1.ToString("dd-MM-yyyy")));
        }

        var backupProtectionWarning = _backupProtection.LastWarning;
        if (backupProtectionWarning is not null)
        {
            // The protection service's own warning text is appended to the message as it stands.
            items.Add(new ActionItem(ActionSeverity.Danger, "⚠ Backup protection needs attention — " + backupProtectionWarning, "tools"));
        }

        // Trial and lease items arrive already flagged for the top bar, with the lease possibly
        // suppressed by a Danger trial.
        items.AddRange(CloudAccessActions(TrialAction(), LeaseAction()));
        var signInAction = SyncSignInAction();
        if (signInAction is not null)
        {
            // Danger, not Info: only an action sits in the top bar, and this notice lives there
            // (the accordion takes its copy - accessshell.js). Nothing is lost either way - bills
            // still save and queue (SqliteDataService.PushLedgerAsync).
            items.Add(signInAction with { HasTopBarSignal = true });
        }

        // Can appear alongside the sign-in item: they read different parts of the sync status.
        var syncProblem = SyncProblemAction();
        if (syncProblem is not null)
        {
            // The detailed problem stays on Tools' Cloud backup section; the
            // navigation corner gets one icon that opens the app's one list.
            items.Add(syncProblem with { HasTopBarSignal = true });
        }

        var lateLocked = LateLockedEntryAction();
        if (lateLocked is not null)
        {
            // Not a failure - nothing failed, and it has nothing to do in the top bar.
            items.Add(lateLocked);
        }

        // Null outside the licence reminder window or for a cloud subscription.
        var licenceAction = LicenceAction();
        if (licenceAction is not null)
        {
            // Renewable here and on the activation screen itself; the navigation corner gets one
            // icon that opens the app's one list (accessshell.js).
            items.Add(licenceAction with { HasTopBarSignal = true });
        }

        // Offer backups to the user's own Google Drive until they have signed in
        // - from then on it is silent, automatic, and costs the business no rupees.
        if (_cloud.IsConfigured && !_cloud.IsSignedIn && MaintenanceService.GetOneDriveBackupFolder() == null)
        {
            items.Add(new ActionItem(ActionSeverity.Info, "☁ Connect Google Drive backup — like WhatsApp backup · गूगल ड्राइव जोड़ें", "tools", "Dashboard_ActionDrive"));
        }

        // Planning looks 30 days ahead; only the number of suggestions is shown, and a count of 1
        // switches both the text and the key.
        var toOrder = _planning.Suggestions(30);
        if (toOrder.Count > 0)
        {
            items.Add(new ActionItem(ActionSeverity.Warn, toOrder.Count == 1 ? "🛒 1 item needs ordering · 1 चीज़ मँगानी है" : $"🛒 {toOrder.Count} items need ordering · {toOrder.Count} चीज़ें मँगानी हैं", "orderlist", toOrder.Count == 1 ? "Dashboard_ActionOrderOne" : "Dashboard_ActionOrder", toOrder.Count));
        }

        // Only rows past their due day count, and customers are counted once each however many
        // bills they have. For example, balances of 1000, 2500 and 500 across two parties give
        // "₹4,000 overdue from 2 customers".
        var pastDue = _settlements.OutstandingSales().Where(r => r.DaysOverdue > 0).ToList();
        var pastDueCustomers = pastDue.Select(r => r.Party).Distinct().Count();
        if (pastDue.Count > 0)
        {
            // The sum uses N0 in the current culture, so it shows no decimals, and the same
            // formatted total is passed again after the key.
            items.Add(new ActionItem(ActionSeverity.Warn, $"🤝 ₹{pastDue.Sum(r => r.Balance):N0} overdue from {pastDueCustomers} customer{(pastDueCustomers == 1 ? "" : "s")} · पुरानी उधारी वसूलें", "outstanding", pastDueCustomers == 1 ? "Dashboard_ActionCustomerOverdueOne" : "Dashboard_ActionCustomerOverdue", pastDue.Sum(r => r.Balance).ToString("N0"), pastDueCustomers));
        }

        // Mirrors the customer rule for purchase balances owed to suppliers, with the singular and
        // plural chosen by distinct supplier count.
        var pastDuePurchases = _settlements.OutstandingPurchases().Where(r => r.DaysOverdue > 0).ToList();
        var pastDueSuppliers = pastDuePurchases.Select(r => r.Party).Distinct().Count();
        if (pastDuePurchases.Count > 0)
        {
            items.Add(new ActionItem(ActionSeverity.Warn, $"📤 ₹{pastDuePurchases.Sum(r => r.Balance):N0} due to {pastDueSuppliers} supplier{(pastDueSuppliers == 1 ? "" : "s")} · सप्लायर का भुगतान", "outstanding", pastDueSuppliers == 1 ? "Dashboard_ActionSupplierDueOne" : "Dashboard_ActionSupplierDue", pastDuePurchases.Sum(r => r.Balance).ToString("N0"), pastDueSuppliers));
        }

        // The 30-day report includes batches already expired. For example, 5 rows with 2 expired
        // give a Danger item for 2 and a Warn item for the other 3.
        var expiring = _batches.ExpiryReport(30);
        var expired = expiring.Count(r => r.Expired);
        if (expired > 0)
        {
            items.Add(new ActionItem(ActionSeverity.Danger, $"⏳ {expired} batch(es) EXPIRED on the shelf — pull them now · एक्सपायर्ड माल हटाएँ", "expiry", "Dashboard_ActionExpired", expired));
        }

        if (expiring.Count > expired)
        {
            items.Add(new ActionItem(ActionSeverity.Warn, $"⏳ {expiring.Count - expired} batch(es) expire within 30 days · जल्दी बेचें या लौटाएँ", "expiry", "Dashboard_ActionExpiring", expiring.Count - expired));
        }

        // One negative batch is named with its item and batch number; two or more are only
        // counted, to keep the line short.
        var negative = _batches.BelowZero();
        if (negative.Count == 1)
        {
            items.Add(new ActionItem(ActionSeverity.Warn, $"📦 Check batch stock: {negative[0].ItemName}, batch {negative[0].BatchNumber} is below zero — count it", "stockcount"));
        }
        else if (negative.Count > 1)
        {
            items.Add(new ActionItem(ActionSeverity.Warn, $"📦 Check batch stock: {negative.Count} batches are below zero — count them", "stockcount"));
        }

        // Only companies on the Regular GST scheme get the filing reminder.
        if (_session.CurrentCompany is { GstScheme: GstScheme.Regular })
        {
            var currentMonthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // Last day of the previous month: for a date of 15 March the start is 1 March, so this
            // is the last day of February.
            var prevEnd = currentMonthStart.AddDays(-1);
            // A company that never locked books compares as DateTime.MinValue, so it is always
            // checked. A lock reaching the previous month's end suppresses the reminder.
            if ((_session.CurrentCompany.BooksLockedUpto ?? DateTime.MinValue) < prevEnd)
            {
                using var db = _factory.CreateDbContext();
                var prevStart = new DateTime(prevEnd.Year, prevEnd.Month, 1);
                // The reminder needs at least one active sales invoice dated within the previous
                // month; a month with no sales raises nothing.
                if (db.SalesInvoices.Any(i => i.Status == InvoiceStatus.Active
                    && i.InvoiceDate >= prevStart && i.InvoiceDate <= prevEnd))
                {
                    items.Add(new ActionItem(ActionSeverity.Warn,
                        $"🧾 GST for {prevEnd:MMMM} not filed/locked yet · {prevEnd:MMMM} की GST बाकी",
                        "filegst", "Dashboard_ActionGstPending", prevEnd.ToString("MMMM")));
                }
            }
        }

        // An ITC reversal decided AFTER the month is filed changes the saved return, so it
        // waits for the next one. The amount is shown on the FILE GST page, not here: figuring
        // it runs every rule for every affected invoice, and this runs each time the bell is opened.
        if (_session.CurrentCompany is { GstScheme: GstScheme.Regular })
        {
            using var db = _factory.CreateDbContext();
            // Only pending reversals count; no amount is computed here.
            var pending = db.ItcReversals.Count(r => r.Status == ItcReversalStatus.Pending);
            if (pending > 0)
            {
                var what = pending == 1 ? "1 stock removal" : $"{pending} stock removals";
                // The wording depends on whether the user may view AccountsReports: such users are
                // told to confirm it themselves, others that the owner will.
                items.Add(new ActionItem(ActionSeverity.Warn,
                    _session.Can("AccountsReports", PermissionAction.View)
                        ? $"🧾 GST credit to reverse on {what} - confirm it when you file GST"
                        : $"🧾 GST credit to reverse on {what} - the owner confirms it when filing GST",
                    "filegst"));
            }
        }

        // The year notices are raised only while the company has no cloud link; the close-year
        // one only for the built-in Admin role.
        using (var db = _factory.CreateDbContext())
        {
            // Any cloud link row at all turns off both year notices.
            if (!db.CloudFirmLinks.Any())
            {
                // The owner flag is true only for the built-in system role named exactly "Admin";
                // any other role sees just the rollover notice.
                items.AddRange(ForFinancialYear(
                    db.FinancialYears.AsNoTracking().ToList(),
                    DateTime.Today,
                    _session.CurrentUser?.Role is { IsSystem: true, Name: "Admin" }));
            }
        }

        // Sorted by the severity enum's underlying value, highest first.
        return items.OrderByDescending(a => a.Severity).ToList();
    }

    /// <summary>
    /// The "a new year turned itself over" notice - null when it should not be said.
    /// Said only while the PREVIOUS year is the one still open, on the new year's first
    /// two months, and only when last year actually existed. A company that has never used year
    /// close shows nothing: "a year turned over" over a company that has never seen a row is
    /// exactly the drama this notice exists to replace with one quiet line.
    /// </summary>
    public sealed record NewYearNotice(string Label, string PreviousLabel, DateTime PreviousEnd);

    public NewYearNotice? NewYearJustStarted()
    {
        // Only checks for a cloud link here, then hands the materialised years and today's date to
        // the pure overload.
        using var db = _factory.CreateDbContext();
        // Once the company links to the cloud, year-close and year-seeding move to the cloud
        // host, so the local last-year stream stops receiving FY rows and correctly looks
        // abandoned for Jan-Mar each year. The cloud notice owns the account flow instead
        // (CloudFinancialYearService), so this old local intermediate year notice must
        // quietly retire once that link exists.
        if (db.CloudFirmLinks.Any())
        {
            return null;
        }
        return NewYearJustStarted(db.FinancialYears.AsNoTracking().ToList(), DateTime.Today);
    }

    /// <summary>
    /// The pure core of <see cref="NewYearJustStarted()"/> - today passed in, years
    /// materialised, so the window and the boundary are tested without a db or a clock.
    /// </summary>
    public static NewYearNotice? NewYearJustStarted(IReadOnlyList<FinancialYear> years, DateTime today)
    {
        // The current year is the first one that is marked current and not locked; with none,
        // there is nothing to announce.
        var current = years.FirstOrDefault(x => x.IsCurrent && !x.IsLocked);
        // The notice is said from the start date up to, but not including, 60 days later. A year
        // starting 1 April shows it through 30 May and not on 31 May.
        if (current is null || today.Date < current.StartDate.Date || today.Date >= current.StartDate.Date.AddDays(60))
        {
            return null;
        }

        // The previous year must end exactly the day before the current one starts, for example 31
        // March before 1 April; a gap means no notice.
        var previous = years.FirstOrDefault(x => x.EndDate.Date == current.StartDate.Date.AddDays(-1));
        return previous is null
            ? null
            : new NewYearNotice(current.Label, previous.Label, previous.EndDate.Date);
    }

    /// <summary>
    /// The two year notices as pure yields. Years are materialised and the owner flag passed
    /// in so this is tested without a db or a clock.
    /// </summary>
    public static IEnumerable<ActionItem> ForFinancialYear(IReadOnlyList<FinancialYear> years, DateTime today, bool owner)
    {
        // With no open current year, neither notice is yielded.
        var current = years.FirstOrDefault(x => x.IsCurrent && !x.IsLocked);
        if (current is null)
        {
            yield break;
        }

        // The rollover notice covers the last seven days of the year, both ends included. For a
        // year ending 31 March that is 25 to 31 March.
        if (today.Date >= current.EndDate.Date.AddDays(-6) && today.Date <= current.EndDate.Date)
        {
            // The next year starts the day after the end. The invariant culture fixes the date
            // text, for example "1 April", whatever the machine's culture.
            var next = current.EndDate.Date.AddDays(1);
            yield return new ActionItem(
                ActionSeverity.Info,
                $"📅 New year {FinancialYearRollover.LabelFor(next)} starts by itself on {next.ToString("d MMMM", CultureInfo.InvariantCulture)}. Nothing to do.",
                "none");
        }

        // Raised only for the owner and only when YearEndService reports a year that can be
        // closed; it opens the year-close screen.
        if (owner && YearEndService.YearToClose(years, today) is { } closable)
        {
            yield return new ActionItem(ActionSeverity.Info, $"📅 Close year {closable.Label} when your accountant has finished.", CloseYearNavKey);
        }
    }

    /// <summary>alertsCardForAction's years card (accessshell.js) - the action already
    /// says what it wants in words, so it stays grey rather than an opinionated red.</summary>
    public const string CloseYearNavKey = "yearclose";
}
