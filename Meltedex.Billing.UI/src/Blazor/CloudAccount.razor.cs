/*
 * Runs the cloud account screen: it copies account, link, onboarding and sync state from injected
 * services into fields, and the markup draws from those fields and from the View value built out
 * of them. Almost every action ends in Reload, which rereads status, onboarding and the firm
 * binding; the actions that can change who is signed in also call RefreshIdentityAsync, which
 * learns the role and loads the device list. Sync-status and licence changes arrive as events that
 * are subscribed at start, marshalled back with InvokeAsync and unsubscribed in Dispose. Owner
 * sign-in goes through a capability check, then sign-in, then an optional firm choice, then a
 * confirmation and finally Complete. Staff sign-in may detour through a forced password change
 * that is saved to a pending store, so a restart can resume it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Meltedex.Billing.Core;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Data;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

public partial class CloudAccount : IDisposable
{
    /// <summary>
    /// The component framework fills these injected services before OnInitialized runs; the null!
    /// initialisers only quiet the nullability warnings until then.
    /// </summary>
    [Inject] private ICloudStaffAdminClient StaffAdmin { get; set; } = null!;
    [Inject] private IExecutionContext Session { get; set; } = null!;
    [Inject] private IDeviceIdentityProvider Identity { get; set; } = null!;
    [Inject] private ICloudStaffPasswordPendingStore StaffPending { get; set; } = null!;
    [Inject] private DesktopCloudStaffService Staff { get; set; } = null!;
    [Inject] private CloudDevicesClient Devices { get; set; } = null!;
    [Inject] private CloudYearEndClient YearEnd { get; set; } = null!;
    [Inject] private CloudTrialNoticeService Trial { get; set; } = null!;
    [Inject] private CloudFirmLinkService Links { get; set; } = null!;
    [Inject] private AuthService OwnerAuth { get; set; } = null!;
    [Inject] private CloudLinkService Linking { get; set; } = null!;
    [Inject] private CloudOnboardingService Onboarding { get; set; } = null!;
    [Inject] private CloudSyncBackgroundRunner Sender { get; set; } = null!;
    [Inject] private CloudSyncProblemService SyncProblems { get; set; } = null!;
    [Inject] private CloudSyncStatusService SyncStatus { get; set; } = null!;
    [Inject] private CloudAccountService Accounts { get; set; } = null!;

    /// <summary>
    /// Invoked by OnKey on Escape; when the host leaves it null, Escape does nothing.
    /// </summary>
    [Parameter] public Action? RequestClose { get; set; }
    /// <summary>
    /// Given the current cloud address; returns the verified account identifier, or null or blank
    /// when signup did not finish, which OpenSignup treats as no change.
    /// </summary>
    [Parameter] public Func<string, Task<string?>>? RequestSignup { get; set; }
    /// <summary>
    /// Given the password-change proof; when set, a forced staff password change is handed to the
    /// host instead of being shown as the inline card.
    /// </summary>
    [Parameter] public Action<string>? RequestStaffPasswordStep { get; set; }

    /// <summary>
    /// The outer div, focused after the first render so that key presses reach OnKey.
    /// </summary>
    private ElementReference _root;
    /// <summary>
    /// Null until the first Reload; Linked and Live then read as not linked.
    /// </summary>
    private CloudAccountStatus? _status;
    /// <summary>
    /// Set during sign-in, linking, signup, opening and sign-out; it disables their buttons and
    /// makes Escape and Enter do nothing.
    /// </summary>
    private bool _busy;
    private bool _failed;
    private string? _message;
    /// <summary>
    /// The firm picked with a radio button, or the only firm returned; SignIn passes its id back to
    /// the cloud on the next attempt, so that attempt targets that firm.
    /// </summary>
    private CloudFirmChoice? _chosen;
    /// <summary>
    /// When not null, the confirm card is shown; Confirm then finishes with _chosen and the tokens
    /// held since SignIn.
    /// </summary>
    private CloudLinkConfirmation? _confirmation;
    /// <summary>
    /// Tokens from an owner sign-in, held only between SignIn and Confirm; Complete and Cancel both
    /// drop them.
    /// </summary>
    private CloudTokenResponse? _tokens;
    /// <summary>
    /// The owner-login proof from the same sign-in, consumed by Complete to refresh the offline
    /// password.
    /// </summary>
    private CloudOwnerLoginProof? _ownerLogin;
    private bool _syncing;
    /// <summary>
    /// First half of a two-click confirmation: the first click only shows the warning and the real
    /// button.
    /// </summary>
    private bool _confirmOpening;
    private bool _confirmAbandon;
    private bool _problemsLoading;
    private bool _problemsFailed;
    private CloudSyncProblems? _problems;
    private string? _resetMessage;
    private bool _resetFailed;
    private bool _resetBusy;
    private bool _staffMode;
    /// <summary>
    /// When not null, the staff password-change card is shown, and View reports a staff sign-in in
    /// progress.
    /// </summary>
    private StaffChange? _staffChange;
    private CloudDeviceListResponse? _devices;
    private bool _devicesNotYours;
    /// <summary>
    /// The current firm binding, used as the key for LastKnownDevices; without it nothing is cached
    /// or restored.
    /// </summary>
    private CloudFirmBinding? _binding;
    private bool _devicesBusy;
    /// <summary>
    /// The device whose remove confirmation is open; only one can be open at a time.
    /// </summary>
    private Guid? _removing;
    private string? _devicesMessage;
    /// <summary>
    /// Set once in OnInitializedAsync; YearEndDue can never be true while it is false.
    /// </summary>
    private bool _offerYearEnd;
    /// <summary>
    /// Null both before loading and after a failed load; _yearEndMessage tells the two apart on
    /// screen.
    /// </summary>
    private YearEndStatusResponse? _yearEnd;
    private bool _yearEndBusy;
    private bool _confirmClose;
    private string? _yearEndMessage;
    /// <summary>
    /// Once set, it replaces the close buttons for the rest of this page's life.
    /// </summary>
    private string? _yearEndDone;
    private bool _editingAddress;
    private bool _showOldDevices;
    private string _staffUser = "";
    private string _staffPassword = "";

    /// <summary>
    /// The default cloud address, used until Reload replaces it with the origin saved for a linked
    /// firm.
    /// </summary>
    private string _address = "https://api.cloudbooks.example";
    private string _account = "";
    private string _password = "";
    /// <summary>
    /// A non-empty list shows the firm picker; SignIn empties it at the start of each attempt.
    /// </summary>
    private List<CloudFirmChoice> _firms = new();
    private CloudSyncStatus _sync = CloudSyncStatus.Empty;
    /// <summary>
    /// A placeholder with zero counts until Reload reads the real onboarding status.
    /// </summary>
    private CloudOnboardingStatus _onboarding = new(CloudOnboardingStage.NotLinked, null,
        0, 0, 0, null);
    /// <summary>Last-known device list per firm, kept for this session. Static on purpose: a new
    /// visit to this page constructs a new instance, and the list must survive that visit.</summary>
    private static readonly Dictionary<Guid, (CloudDeviceListResponse Screen, DateTime At)>
        LastKnownDevices = [];
    /// <summary>
    /// Cancelled in Dispose so a pending reset request stops; the reset handlers swallow only the
    /// cancellations it caused.
    /// </summary>
    private readonly CancellationTokenSource _resetCancellation = new();
    /// <summary>
    /// Its Step decides whether the reset dialog shows and which half of it shows; Open and Close
    /// switch it.
    /// </summary>
    [Inject] private CloudPasswordResetWorkflow PasswordReset { get; set; } = null!;
    /// <summary>
    /// The reset inputs are cleared whenever the dialog opens or closes, so a typed code or
    /// password never lingers into the next use.
    /// </summary>
    private string _resetPhone = "";
    private string _resetCode = "";
    private string _resetNewPassword = "";
    private string _resetConfirmation = "";

    /// <summary>
    /// Escape is ignored while _busy is set, so the screen stays open during sign-in, linking or
    /// opening changes.
    /// </summary>
    private void OnKey(KeyboardEventArgs e)
    { if (e.Key == "Escape" && !_busy) RequestClose?.Invoke(); }

    /// <summary>
    /// Enter in either sign-in field submits; it is ignored while busy so the same sign-in is not
    /// sent twice.
    /// </summary>
    private async Task OnSignInKey(KeyboardEventArgs e)
    { if (e.Key == "Enter" && !_busy) await SignIn(); }

    private async Task OnStaffKey(KeyboardEventArgs e)
    { if (e.Key == "Enter" && !_busy) await StaffSignIn(); }

    /// <summary>
    /// Clears role and device flags first, so values learnt for a previous account do not survive
    /// even when the method returns early.
    /// </summary>
    private async Task RefreshIdentityAsync()
    {
        _role = null;
        _devicesMessage = null;
        _devicesNotYours = false;
        // Only a linked, signed-in PC asks the cloud; otherwise the role stays null and the device
        // list is left as it was.
        if (_status?.State is not (CloudConnectionState.LinkedSessionReady or CloudConnectionState.LinkedNotChecked) || NeedsSignIn) return;
        // "Not yours" means the cloud positively said so. An indeterminate answer falls
        // through to the device load, so its error shows and the caller can retry.
        var access = await StaffAdmin.AccessAsync(CancellationToken.None);
        // The role is kept even when this person may not manage devices, so the Signed in as cell
        // can still show it.
        if (access.Success) _role = access.Value.Role;
        if (access.Success && !access.Value.MayManage)
        {
            _devicesNotYours = true;
            _devices = null;
            _devicesStale = false;
            return;
        }
        // Reached both when managing is allowed and when the access call failed, so a failure
        // surfaces through the device load's own error.
        await LoadDevices();
    }
    /// <summary>
    /// Owner identifiers are masked for display; staff identifiers keep their username after the
    /// prefix, so "staff:counter1" shows as "counter1 (staff)".
    /// </summary>
    private static string WhoIs(string identifier)
    {
        if (!DesktopCloudStaffService.IsStaffIdentifier(identifier))
            return CloudIdentityFormat.MaskForDisplay(identifier);
        var username = identifier["staff:".Length..];
        return username + " (staff)";
    }

    private async Task StaffSignIn()
    {
        // The password is copied and its bound field is cleared before any await, so it leaves the
        // input even when the sign-in fails.
        var password = _staffPassword;
        _staffPassword = "";
        var link = Links.Current();
        // A staff sign-in needs an existing firm link, because the cloud origin and firm id are
        // taken from it.
        if (link is null)
        {
            Fail("Link this firm to Meltedex Cloud before a staff member signs in.");
            return;
        }

        _busy = true;
        _message = null;
        try
        {
            var result = await Staff.SignInAsync(
                link.CloudOrigin, link.CloudFirmId, _staffUser, password);
            if (!result.Success) { Fail(result.Error); return; }

            var signIn = result.Value;
            // The temporary password was accepted, but the cloud requires a new one before this PC
            // may use the account.
            if (signIn.PasswordChangeRequired)
            {
                // Persisted before anything else, so a restart can continue the change.
                StaffPending.Save(new CloudStaffPasswordChangeMarker(
                    signIn.FirmId, signIn.DeviceId, _staffUser.Trim()));
                if (RequestStaffPasswordStep is not null)
                {
                    // The only change is a forced one, so the desktop moves to its
                    // own guided restart step instead of leaving the person to find
                    // Change password for themselves.
                    RequestStaffPasswordStep(signIn.PasswordChangeProof);
                    return;
                }
                // Without a host step the change is shown inline; the staff form is hidden so that
                // only the change card stays in view.
                _staffChange = new StaffChange(
                    link.CloudOrigin,
                    signIn.FirmId,
                    _staffUser.Trim(),
                    signIn.PasswordChangeProof);
                _staffMode = false;
            }
            else
            {
                // No change is required, so the sign-in becomes this PC's cloud session at once.
                await AdoptStaff(signIn, _staffUser.Trim());
            }
        }
        finally { _busy = false; Reload(); }
    }

    /// <summary>
    /// Called by the password-change card once the new password is set; the string returned is
    /// shown by the card, and null means success. It does nothing when no change is in progress.
    /// </summary>
    private async Task<string?> StaffSignedIn(DesktopCloudStaffSignIn signIn)
    {
        if (_staffChange is null) return null;
        var error = await AdoptStaff(signIn, _staffChange.Username);
        Reload();
        await RefreshIdentityAsync();
        // Needed because this work finishes after the child's event has already been rendered.
        StateHasChanged();
        return error;
    }

    /// <summary>Adopts a staff sign-in - used by both the plain flow and the restart step
    /// so the two cannot drift apart again.</summary>
    private async Task<string?> AdoptStaff(DesktopCloudStaffSignIn signIn, string username)
    {
        // Both the binding and the tokens are needed to store the session; a sign-in without
        // tokens cannot be adopted.
        var link = Links.Current();
        if (link is null || signIn.Tokens is null)
        {
            Fail("Sign in again to finish.");
            return "Sign in again to finish.";
        }
        // Stores the staff session under the staff form of the account identifier, against the
        // firm the sign-in named.
        var completion = await Linking.CompleteLinkAsync(link.CloudOrigin, signIn.Firm,
            DesktopCloudStaffService.AccountIdentifierFor(username),
            signIn.Tokens);
        if (!completion.Success) { Fail(completion.Error); return completion.Error; }

        // The pending marker is cleared only after the link is completed, so a failure leaves it
        // for RestoreStaffChange to pick up.
        StaffPending.Clear();
        _staffChange = null;
        _staffUser = "";
        _failed = false;
        _message = "This PC is now signed in to Meltedex Cloud as " + username + " (staff).";
        return null;
    }

    /// <summary>
    /// Only hides the card; the pending marker stays in the store, so the card comes back the next
    /// time the screen opens.
    /// </summary>
    private void CancelStaffChange() => _staffChange = null;

    /// <summary>Continues an interrupted staff password change after a restart.
    /// Only the username survived - the link and the device identity are read from disk
    /// once more.</summary>
    private void RestoreStaffChange()
    {
        // Nothing to restore when no marker is saved or a change card is already showing.
        var marker = StaffPending.Read();
        var link = Links.Current();
        if (marker is null || _staffChange is not null) return;

        Guid deviceId;
        // If the device identity cannot be read, the marker is left as it is and no card is shown.
        try { deviceId = Identity.GetOrCreate().DeviceId; }
        catch (Exception e) when (e is IOException or InvalidOperationException
            or UnauthorizedAccessException or PlatformNotSupportedException)
        { return; }

        // A marker is dropped when it no longer matches the linked firm or this device's identity.
        if (CloudStaffPasswordGate.IsStale(marker, link?.CloudFirmId, deviceId))
        {
            StaffPending.Clear();
            return;
        }
        // With no link, the marker is kept but no card can be built, because the origin comes from
        // the link.
        if (link is null) return;
        // The proof is null because it was never saved; the card has to work from the username
        // alone.
        _staffChange = new StaffChange(link.CloudOrigin, marker.FirmId, marker.Username, null);
    }

    // ---------------- PCs and phones ----------------

    /// <summary>When the device list on screen was read from the cloud.</summary>
    private DateTime? _devicesAtUtc;
    /// <summary>True when the list on hand is the one remembered from an earlier page view -
    /// a refresh failed, or this session has not read the cloud yet. Shown as such, never as
    /// if it had just come back.</summary>
    private bool _devicesStale;
    /// <summary>The signed-in person's role in this firm. Null until it has been learnt.</summary>
    private string? _role;
    /// <summary>
    /// On success the list is shown, timestamped and cached under the firm id. On failure the error
    /// is shown and the cached list, if any, is shown marked stale; with no cache, _devices keeps
    /// whatever it held.
    /// </summary>
    private async Task LoadDevices()
    {
        _devicesBusy = true;
        _devicesMessage = null;
        try
        {
            var result = await Devices.ListAsync(CancellationToken.None);
            if (result.Success)
            {
                _devices = result.Value;
                _devicesAtUtc = DateTime.UtcNow;
                _devicesStale = false;
                if (_binding is not null)
                    LastKnownDevices[_binding.CloudFirmId] = (result.Value, _devicesAtUtc.Value);
            }
            else
            {
                _devicesMessage = result.Error;
                ShowLastKnownDevices();
            }
        }
        finally { _devicesBusy = false; }
    }

    /// <summary>Shows the list a previous visit of this page left for this firm.</summary>
    private void ShowLastKnownDevices()
    {
        // Marks the list stale, which hides the Remove buttons and the "all places in use" note in
        // the markup.
        if (_binding is not null && LastKnownDevices.TryGetValue(_binding.CloudFirmId, out var known))
        {
            _devices = known.Screen;
            _devicesAtUtc = known.At;
            _devicesStale = true;
        }
    }

    /// <summary>
    /// A failed removal returns before the reload, leaving the confirmation open with the error
    /// under it.
    /// </summary>
    private async Task RemoveDevice(Guid deviceId)
    {
        _devicesBusy = true;
        _devicesMessage = null;
        try
        {
            var result = await Devices.RemoveAsync(deviceId, CancellationToken.None);
            if (!result.Success) { _devicesMessage = result.Error; return; }
            _removing = null;
        }
        finally { _devicesBusy = false; }
        // Reloads after success so the place count and the removed row reflect the cloud.
        await LoadDevices();
    }

    // ---------------- year end ----------------

    /// <summary>Rupees and paise, without the sign.</summary>
    private string YearEndAmount => Math.Abs(_yearEnd?.ProfitToTransfer?.Value ?? 0).ToString("N2");

    /// <summary>
    /// An open year names profit or loss by the sign; for example -12500.5 reads as a loss of
    /// 12,500.50 in the local number format. A closed year shows what arrived after the close.
    /// </summary>
    private string YearEndAmountLabel => _yearEnd is null ? ""
        : !_yearEnd.IsClosed ? (_yearEnd.ProfitToTransfer?.Value >= 0)
            ? "Profit to move into Retained Earnings:"
            : "Loss to move into Retained Earnings:"
        : "Arrived since the close:";

    /// <summary>
    /// A null profit counts as zero here, so it is worded as a profit.
    /// </summary>
    private string YearEndWarning => _yearEnd is null ? ""
        : !_yearEnd.IsClosed
            ? $"This moves the {((_yearEnd.ProfitToTransfer?.Value ?? 0) >= 0 ? "profit" : "loss")} " +
              $"of ₹ {YearEndAmount} into Retained Earnings and locks {_yearEnd.Label} on " +
              $"every PC and the phone. It cannot be undone from here."
            : $"This posts ₹ {YearEndAmount} that reached {_yearEnd.Label} after it was " +
              $"closed into Retained Earnings, on every PC and the phone.";

    /// <summary>
    /// LastSeenUtc is an offset time converted to UTC first; a missing value prints as "—".
    /// </summary>
    private static string DeviceNote(YearEndDeviceStatus device) =>
        device.ReportedSinceYearEnd
            ? "has been in touch since the year ended"
            : "not in touch since the year ended (last seen " +
              Date(device.LastSeenUtc?.UtcDateTime) + ") - its last bills of the " +
              "year may still be on it";

    /// <summary>
    /// Conflicts and failures count one each, and a stopped inbound stream counts once; for example
    /// 2 conflicted, 1 failed and an inbound code give 4.
    /// </summary>
    private int ProblemCount =>
        _sync.Conflicted + _sync.Failed + (_sync.InboundFailureCode is null ? 0 : 1);

    /// <summary>
    /// Checked in order: signed out, then rejected entries, then stopped receiving, then waiting
    /// entries, then up to date, and the first match wins.
    /// </summary>
    private Verdict SyncVerdict
    {
        get
        {
            if (NeedsSignIn) return new Verdict("bad",
                "Paused - this PC is not signed in",
                BillingAccess.CanBill
                    ? "Saved bills will sync after sign-in."
                    : "Sign in to verify billing access. Your saved data is safe.",
                "Sign in to Meltedex Cloud again on this screen.");
            // Local sync conflict/failure (a bill numbered the same as a cloud entry, or a
            // rejected upload) is distinct from a missing heartbeat and needs its own message.
            var stuck = _sync.Conflicted + _sync.Failed;
            // For example 3 rejected entries give "3 entries were not accepted". Any inbound code
            // rides along as the support reference, because this case hides the inbound verdict.
            if (stuck > 0) return new Verdict("bad",
                stuck == 1 ? "1 entry was not accepted by Meltedex Cloud"
                    : $"{stuck} entries were not accepted by Meltedex Cloud",
                "They are saved on this PC, but not in the cloud. Do not make them again.",
                "Open the details below and send their reference to Meltedex support.",
                _sync.InboundFailureCode);
            // Only reached when nothing outgoing was rejected; the code itself picks the advice
            // and is shown as the reference.
            if (_sync.InboundFailureCode is { } inbound) return new Verdict("bad",
                "Changes from other PCs and the phone are not arriving",
                "Everything made on this PC is safe and is still being sent. What other devices " +
                "make will not show here until this is cleared.", InboundAction(inbound), inbound);
            // Waiting entries are normal, so the tone is neutral rather than bad.
            if (_sync.Outstanding > 0) return new Verdict("",
                $"{_sync.Outstanding} waiting to send",
                "Saved entries will sync when the connection returns.");

            // Shows when the last pull happened, or asks for a check when nothing has been pulled
            // yet.
            if (_sync.UpToDate) return new Verdict("ok",
                "No pending sync changes",
                _sync.InboundLastPullAtUtc is { } pulled
                    ? "Last synced: " + Date(pulled) + "."
                    : "Check now to refresh.");
            return new Verdict("", "Nothing waiting to send",
                "Sending and receiving happen by themselves.");
        }
    }

    /// <summary>Advice keyed to the inbound failure code - a retry can never clear some of them.</summary>
    private static string InboundAction(string code) => code switch
    {
        // A cursor ahead of the cloud can resolve itself - one more check may fetch the gap.
        "cursor_ahead" => "Press Check again below. If this stays, update Meltedex Billing, " +
            "then WhatsApp support with the reference.",
        "pull.sequence-gap" or "pull.cursor-mismatch" or "pull.reserved-invalid" =>
            "Update Meltedex Billing, then press Check again below.",
        _ when code.Contains("conflict", StringComparison.Ordinal) =>
            "WhatsApp Meltedex support with the reference. Do not enter the other device's bills here again.",
        _ => "Press Check again below in a few minutes. If this stays, WhatsApp support with the reference."
    };

    /// <summary>
    /// While signed out only the local waiting count is shown, because acceptance cannot be known.
    /// </summary>
    private string SendingLine
    {
        get
        {
            if (NeedsSignIn) return _sync.Outstanding > 0
                ? $"{_sync.Outstanding} waiting on this PC"
                : "Nothing waiting";

            // For example 1 conflicted, 2 failed and none waiting give "3 not accepted · others
            // sent".
            if (_sync.Conflicted + _sync.Failed > 0) return
                $"{_sync.Conflicted + _sync.Failed} not accepted · " +
                (_sync.Outstanding > 0 ? $"{_sync.Outstanding} waiting" : "others sent");
            if (_sync.Outstanding > 0)
            {
                // For example 5 waiting of which 2 are retrying give "5 waiting (2 being
                // retried)".
                return $"{_sync.Outstanding} waiting" +
                    (_sync.Retrying > 0 ? $" ({_sync.Retrying} being retried)" : "");
            }

            return _sync.LastSuccessfulContactUtc is { } sent
                ? "All sent · last " + Date(sent)
                : "All sent";
        }
    }

    /// <summary>
    /// Stated in order of precedence: paused, stopped, still catching up, last pull time, never
    /// checked.
    /// </summary>
    private string ReceivingLine =>
        NeedsSignIn ? "Paused"
        : _sync.InboundFailureCode is not null ? "Stopped - see above"
        : _sync.InboundHasMore ? "Catching up"
        : _sync.InboundLastPullAtUtc is { } recv ? "Last received: " + Date(recv)
        : "Not checked yet";

    /// <summary>
    /// Runs before the first render with synchronous reads only; the slower cloud calls come later.
    /// </summary>
    protected override void OnInitialized()
    {
        // First, so that _binding and the link are known before the restore and the cached-device
        // steps that use them.
        Reload();
        // Subscribed synchronously, so a license change landing while the page is still
        // loading repaints this screen.
        LicenseRuntime.Changed += OnAccessChanged;
        RestoreStaffChange();
        ShowLastKnownDevices();   // before the first render, so what a reopened screen
                                  // draws first is the last KNOWN answer - not silence
    }

    /// <summary>
    /// Subscribed before the refresh so that a change landing during the refresh still reaches this
    /// page.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        SyncStatus.Changed += OnSyncChanged;
        try
        {
            // A failure here turns the status into Unavailable instead of leaving the screen
            // blank.
            await RefreshSync();
        }
        catch (Exception ex)
        {
            // Thrown before first render, the whole screen was lost - cloud sign-in, linking,
            // staff and password reset all live here.
            ReportInitialLoadFailure(ex);
        }
        // Asked once per page view; the answer stays fixed until the page is opened again.
        _offerYearEnd = YearEnd.ShouldOffer();
        // Status is fetched only for a signed-in PC; otherwise the card shows "Checking…" until
        // Check again is pressed.
        if (_offerYearEnd && !NeedsSignIn) await LoadYearEnd();
    }

    /// <summary>
    /// A failed read clears any earlier status, so the card falls back to its message and retry
    /// button.
    /// </summary>
    private async Task LoadYearEnd()
    {
        _yearEndBusy = true;
        _yearEndMessage = null;
        try
        {
            var result = await YearEnd.StatusAsync(CancellationToken.None);
            _yearEnd = result.Success ? result.Value : null;
            _yearEndMessage = result.Success ? null : result.Error;
        }
        finally { _yearEndBusy = false; }
    }

    /// <summary>
    /// Needs the year's sync id from the last status read; without one nothing is sent.
    /// </summary>
    private async Task CloseYear()
    {
        if (_yearEnd?.FinancialYearSyncId is not { } id) return;
        _yearEndBusy = true;
        _yearEndMessage = null;
        try
        {
            var result = await YearEnd.CloseAsync(id, CancellationToken.None);
            // A failure keeps the confirmation open and shows the error under it.
            if (!result.Success) { _yearEndMessage = result.Error; return; }
            _confirmClose = false;
            // Names the closing journal when the cloud returned a number, otherwise only reports
            // the year as closed.
            _yearEndDone =
                result.Value.JournalNumber is { } number
                    ? $"Done - closing entry {number} for {result.Value.Label} is on its " +
                      $"way to every PC and the phone."
                    : "Done - " + result.Value.Label + " is closed on every PC and the phone.";
        }
        finally { _yearEndBusy = false; }
    }

    /// <summary>
    /// Raised outside the render context, so the reload and repaint are marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnAccessChanged(LicenseAccessStatus status)
        => InvokeAsync(() => { Reload(); StateHasChanged(); });

    private void OnSyncChanged(CloudSyncStatus status)
        => InvokeAsync(async () =>
        {
            // The problem list is reloaded only when the count changed and is above zero; at zero
            // the list is hidden instead.
            var before = ProblemCount;
            _sync = status;
            // A long-lived page would otherwise keep a failure the next sync already cleared.
            if (ProblemCount > 0 && ProblemCount != before) await RefreshProblems();
            StateHasChanged();
        });

    /// <summary>
    /// Unsubscribes from both events so the closed page no longer receives and renders changes.
    /// </summary>
    public void Dispose()
    {
        SyncStatus.Changed -= OnSyncChanged;
        LicenseRuntime.Changed -= OnAccessChanged;
        _resetCancellation.Cancel(); _resetCancellation.Dispose();
        // The workflow is closed and the fields cleared so that no reset state outlives the page.
        PasswordReset.Close(); ClearPasswordResetFields();
    }

    /// <summary>
    /// Starts each reset with empty fields and no message left from the last one.
    /// </summary>
    private void OpenPasswordReset()
    {
        ClearPasswordResetFields();
        _resetMessage = null; _resetFailed = false;
        PasswordReset.Open();
    }
    /// <summary>
    /// The host part of a valid absolute address, otherwise the raw text as typed.
    /// </summary>
    private string AddressHost =>
        Uri.TryCreate(_address, UriKind.Absolute, out var uri) ? uri.Host : _address;
    /// <summary>
    /// Opens the account page in the default browser; a failure leaves a message naming where to
    /// go.
    /// </summary>
    private void OpenAccount()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "https://cloudbooks.example/account/profile") { UseShellExecute = true });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception
            or InvalidOperationException or IOException)
        { _message = "Could not open the browser. Go to https://cloudbooks.example/account/profile."; }
    }

    /// <summary>
    /// Guarded by _busy so that a second click cannot open a second signup form.
    /// </summary>
    private async Task OpenSignup()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            // The host owns opening and closing this desktop state. The page only asks for a
            // beginner account form and receives the completed identifier after verification.
            if (RequestSignup is null)
            {
                Fail("Close and reopen Cloud account to create an account.");
                return;
            }
            var account = await RequestSignup(_address);
            if (!string.IsNullOrWhiteSpace(account))
            {
                // The new identifier fills the sign-in field and the password is cleared, so the
                // next step is only typing the password.
                _account = account;
                _password = "";
                _failed = false;
                _message = "Account ready. Sign in to continue.";
            }
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Fail("Could not open signup. Close and reopen Cloud account.");
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Ignored while a reset request is running, for both the Close button and a backdrop click.
    /// </summary>
    private void ClosePasswordReset()
    {
        if (_resetBusy) return;
        PasswordReset.Close(); ClearPasswordResetFields();
        _resetMessage = null; _resetFailed = false;
    }

    /// <summary>
    /// On success the phone field is cleared. A terminal answer closes the dialog and carries its
    /// message to the main screen as a failure.
    /// </summary>
    private async Task RequestPasswordReset()
    {
        if (_resetBusy) return;
        _resetBusy = true; _resetMessage = null; _resetFailed = false;
        try
        {
            var action = await PasswordReset.RequestCodeAsync(
                _address, _resetPhone, _resetCancellation.Token);
            _resetMessage = action.Message;
            _resetFailed = !action.Success;
            if (action.Success) _resetPhone = "";
            if (action.Terminal)
            {
                PasswordReset.Close();
                ClearPasswordResetFields(); _message = action.Message; _failed = true;
            }
        }
        catch (OperationCanceledException) when (_resetCancellation.IsCancellationRequested) { }
        finally { _resetBusy = false; }
    }

    /// <summary>
    /// The workflow decides whether to clear the code and password fields; success or a terminal
    /// answer closes the dialog and shows the outcome on the main screen.
    /// </summary>
    private async Task ConfirmPasswordReset()
    {
        if (_resetBusy) return;
        _resetBusy = true; _resetMessage = null; _resetFailed = false;
        try
        {
            var action = await PasswordReset.ConfirmAsync(
                _address, _resetCode, _resetNewPassword, _resetConfirmation, _resetCancellation.Token);
            _resetMessage = action.Message; _resetFailed = !action.Success;
            if (action.ClearConfirmationFields) ClearPasswordResetConfirmation();
            if (action.Success || action.Terminal)
            {
                PasswordReset.Close(); ClearPasswordResetFields();
                _message = action.Message; _failed = !action.Success;
            }
        }
        catch (OperationCanceledException) when (_resetCancellation.IsCancellationRequested) { }
        finally { _resetBusy = false; }
    }

    /// <summary>
    /// Clears only the second half of the form, so the phone number survives a wrong code.
    /// </summary>
    private void ClearPasswordResetConfirmation()
    {
        _resetCode = ""; _resetNewPassword = ""; _resetConfirmation = "";
    }

    private void ClearPasswordResetFields()
    {
        _resetPhone = "";
        ClearPasswordResetConfirmation();
    }

    /// <summary>
    /// Problems are reread only when there are any; otherwise the old list stays in the field but
    /// is hidden by the ProblemCount check.
    /// </summary>
    private async Task RefreshSync()
    {
        var status = await SyncStatus.RefreshAsync();
        _sync = status;
        if (ProblemCount > 0) await RefreshProblems();
    }

    /// <summary>
    /// Runs one pass, renews licence access, then rereads sync, onboarding and account status
    /// before the message is chosen from the new values.
    /// </summary>
    private async Task SyncNow()
    {
        _syncing = true; _message = null; _failed = false;
        try
        {
            var report = await Sender.SyncNowAsync();
            // Sync learns of a cloud-withdrawn sign-in immediately - license
            // authority must follow on the same action, not on the next hourly
            // verification.
            LicenseGate.RefreshAccess();
            await RefreshSync();
            _onboarding = Onboarding.Status();
            Reload();
            // A sign-in refusal wins, then partial receiving, then the up-to-date, still-paused,
            // needs-a-person and nothing-waiting cases.
            if (report.NeedsSignIn) { _failed = true; _message = "The cloud did not accept this PC's sign-in. Sign in again to resume. · दोबारा साइन इन करें।"; }
            else if (report.InboundHasMore) _message =
                $"Ran one sending pass and received {report.InboundApplied} change(s). " +
                "More are still coming — this keeps running in the background. " +
                "Check the counts above for what is still waiting.";
            else _message = _sync.UpToDate
                ? "No pending sync changes. Last received: " + Date(_sync.InboundLastPullAtUtc) + "."
                : _sync.PausedForSignIn
                    ? "The cloud still will not accept this PC's sign-in. Sign in again above to start sending."
                    : _sync.NeedsAttention
                        ? "Sync ran. Some items need a person — see the counts above."
                        : "Sync ran. Nothing was waiting.";
            // Report a still-blocked billing state rather than a false "access restored".
            if (!report.NeedsSignIn && !BillingAccess.CanBill)
            {
                // Replaces any earlier message, so a pass that ran never reads as restored access
                // while billing is still blocked.
                _failed = true;
                _message = "Billing access could not be renewed. "
                    + "Check your connection or sign in again.";
            }
        }
        // A timeout or connection refusal lands here instead of propagating.
        catch (Exception)
        {
            // Any exception from the pass or the rereads ends here; the syncing flag is still
            // reset by finally.
            _failed = true;
            _message = "Could not reach the cloud just now. Everything is saved on this PC and "
                + "will be sent later. · सब कुछ इसी PC पर सुरक्षित है।";
        }
        finally { _syncing = false; }
    }

    /// <summary>A compact one-line summary of the sync state.</summary>
    private string SyncLabel =>
        NeedsSignIn ? "Paused — not signed in"
        : _sync.InboundFailureCode is not null ? "Receiving stopped"
        : _sync.Conflicted + _sync.Failed > 0 ? $"{_sync.Conflicted + _sync.Failed} not accepted"
        : _sync.UpToDate ? "Up to date"
        : _sync.Outstanding > 0 ? $"{_sync.Outstanding} waiting to send"
        : _sync.InboundHasMore ? "More to receive"
        : "Nothing waiting";

    /// <summary>True when this PC cannot sync until someone signs in.</summary>
    private bool NeedsSignIn => _sync.PausedForSignIn
        || _status?.State is CloudConnectionState.SessionExpired or CloudConnectionState.Unavailable;

    /// <summary>Whether a "Sign in again" action could work for the current state.</summary>
    private bool ShowSignInAgain => NeedsSignIn
        && _status?.State is not (null or CloudConnectionState.Unavailable or CloudConnectionState.NotLinked);

    private string SyncTone => NeedsSignIn || _sync.NeedsAttention ? "bad"
        : _sync.UpToDate ? "ok" : "";

    /// <summary>Loads up to 25 unresolved sync failures for display.</summary>
    private async Task RefreshProblems()
    {
        // At most 25 entries; the footer compares what is shown with the outbound total to tell
        // the reader how many are left out.
        _problemsLoading = true;
        _problemsFailed = false;
        try
        {
            _problems = await SyncProblems.LoadAsync(25);
        }
        catch
        {
            _problems = null;
            _problemsFailed = true;
        }
        finally
        {
            _problemsLoading = false;
        }
    }

    /// <summary>
    /// Focus and the role and device loading wait for the first render, so the screen draws before
    /// these cloud calls.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (first)
        {
            await _root.FocusAsync();
            if (_status?.State is CloudConnectionState.LinkedSessionReady or CloudConnectionState.LinkedNotChecked && !NeedsSignIn)
            {
                await RefreshIdentityAsync();
                // Needed because a change made in OnAfterRenderAsync does not trigger a render by
                // itself.
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// True for every known state except NotLinked, including Unavailable and SessionExpired.
    /// </summary>
    private bool Linked => _status?.State is not null and not CloudConnectionState.NotLinked;

    private string LeaseTone => !BillingAccess.CanBill ? "bad"
        : BillingAccess.BillingUntilUtc is { } until && (until - DateTime.UtcNow).TotalDays <= 2 ? "bad"
        : BillingAccess.BillingUntilUtc is { } u1 && (u1 - DateTime.UtcNow).TotalDays <= 3 ? "warn"
        : "";

    /// <summary>
    /// Reads only local services; any exception becomes the Unavailable status that
    /// ReportInitialLoadFailure builds.
    /// </summary>
    private void Reload()
    {
        try
        {
            _status = Accounts.Status();
            _onboarding = Onboarding.Status();
            _binding = Links.Current();
            // Never reset to the production default while linked - that would
            // silently rebind the next API call or sign-in.
            if (_status.CloudOrigin is { Length: > 0 } saved) _address = saved;
        }
        catch (Exception ex)
        {
            ReportInitialLoadFailure(ex);
        }
    }

    /// <summary>Shown instead of an empty screen when the account status cannot be read.</summary>
    private void ReportInitialLoadFailure(Exception ex)
    {
        // The Unavailable state makes NeedsSignIn true and Live false, so the screen offers the
        // connect card instead of sync panels.
        _status = new CloudAccountStatus(
            CloudConnectionState.Unavailable,
            null, null, null, null, null, null,
            "Cloud account status could not be read on this PC.",
            null);
        _onboarding = new CloudOnboardingStatus(
            CloudOnboardingStage.NotLinked, null, 0, 0, 0, null);
        _failed = true;
        // The reporter returns the text to show; the fixed wording says that nothing was changed.
        _message = UiErrorReporter.ReportReadOnly(ex,
            "Could not open the Cloud Account screen. Nothing was changed");
    }

    /// <summary>Queues the opening checkpoint.</summary>
    private void StartOpening()
    {
        // Start only queues the checkpoint locally; QueueChanged nudges the background runner to
        // start sending it.
        _busy = true;
        _message = null;
        try
        {
            var plan = Onboarding.Start();
            if (!plan.Success) { Fail(plan.Error); return; }
            _confirmOpening = false;
            _failed = false;
            _message = $"Opening checkpoint queued: {plan.Value.ItemCount} item(s), " +
                $"{plan.Value.OpenDocumentCount} open document(s). Sync will continue in the background.";
            Sender.QueueChanged();
        }
        finally { _busy = false; Reload(); }
    }

    /// <summary>Stops a checkpoint that cannot be completed.</summary>
    private void AbandonOpening()
    {
        // A failed stop keeps the warning open with its error; a successful one closes it.
        _busy = true;
        _message = null;
        try
        {
            var result = Onboarding.Abandon();
            if (!result.Success) { Fail(result.Error); return; }
            _confirmAbandon = false;
            _failed = false;
            _message = "The opening checkpoint was stopped. Local book changes are available again.";
        }
        finally { _busy = false; Reload(); }
    }

    /// <summary>
    /// Asks the cloud what it supports before sending credentials, then signs in, then links at
    /// once or asks for a firm choice or a confirmation.
    /// </summary>
    private async Task SignIn()
    {
        // Any firm list or confirmation from an earlier attempt is dropped, so the screen shows
        // only this attempt's next step.
        _busy = true; _message = null; _firms = new();
        _confirmation = null; _ownerLogin = null;
        var password = _password; _password = "";
        try
        {
            var capabilities = await Linking.CheckAsync(_address);
            if (!capabilities.Success) { Fail(capabilities.Error); return; }

            var signIn = await Linking
                .SignInAsync(_address, _account, password, _chosen?.FirmId);
            if (!signIn.Success) { Fail(signIn.Error); return; }
            var result = signIn.Value;
            // The field takes the identifier the cloud returned, which Complete then stores with
            // the link.
            _account = result.AccountIdentifier;

            // The cloud wants a firm chosen first; the next SignIn sends the chosen firm's id.
            if (result.RequiresFirmSelection)
            {
                _firms = result.Firms.ToList();
                _message = "Choose which firm these books belong to.";
                _failed = false;
                return;
            }

            _tokens = result.Tokens;
            _ownerLogin = result.OwnerLogin;
            // With exactly one firm it is chosen without asking.
            if (result.Firms.Count == 1) _chosen = result.Firms[0];

            var existing = Links.Current() ?? Links.Pending();
            // With nothing chosen, an existing or pending link supplies the firm; with neither,
            // there is nothing to link to.
            var selection = _chosen ?? (existing is null ? null
                : new CloudFirmChoice(existing.CloudFirmId, existing.CloudDisplayName, ""));
            if (selection is null) { Fail("The cloud did not say which firm to link."); return; }

            // Only a first link is confirmed, because it cannot be undone; a PC that is already
            // linked or pending completes directly.
            if (Links.Current() is null && Links.Pending() is null)
            {
                var description = Linking.Describe(_address, selection);
                if (!description.Success) { Fail(description.Error); return; }
                _confirmation = description.Value;
                _chosen = selection;
                return;
            }
            await Complete(selection);
        }
        finally { _busy = false; Reload(); await RefreshIdentityAsync(); }
    }

    /// <summary>
    /// Completes with the firm shown on the confirm card; it does nothing when no firm is chosen.
    /// </summary>
    private async Task Confirm()
    {
        if (_chosen is null) return;
        _busy = true;
        try { await Complete(_chosen); }
        finally { _busy = false; Reload(); await RefreshIdentityAsync(); }
    }

    /// <summary>
    /// The tokens and the owner proof are consumed whether or not linking succeeds, so a retry
    /// needs a fresh sign-in.
    /// </summary>
    private async Task Complete(CloudFirmChoice choice)
    {
        if (_tokens is null) { Fail("Sign in again to finish linking."); return; }
        var completed = await Linking.CompleteLinkAsync(_address, choice, _account, _tokens);
        var ownerLogin = _ownerLogin;
        _ownerLogin = null;
        _tokens = null;
        _confirmation = null;
        if (!completed.Success) { Fail(completed.Error); return; }

        // Only now - after the tokens are held and the binding exists.
        if (ownerLogin is not null && Links.Current() is { } binding)
        {
            // The offline password is refreshed only when this local profile is already
            // bound to this cloud owner account.
            var currentUser = Session.CurrentUser?.Username ?? "";
            // The cloud owner account this local user is already bound to, for this origin and
            // firm.
            var rebind = OwnerAuth.BoundCloudOwnerAccount(currentUser, binding.CloudOrigin, binding.CloudFirmId);
            // Only when that account matches the one just signed in is the offline password
            // updated; a failed update is reported, not ignored.
            if (rebind == ownerLogin.AccountId
                && !OwnerAuth.ApplyCloudOwnerLogin(ownerLogin,
                    binding.CloudOrigin, binding.CloudFirmId, allowCreate: false).Success)
            { Fail("Cloud sign-in succeeded, but the offline password was not updated. " +
                   "Sign in again to retry."); return; }
        }

        _failed = false;
        _message = "This firm is linked. Bills are saved here first and sent afterwards.";
    }

    /// <summary>
    /// Drops everything held for the pending link, so Confirm can no longer complete it.
    /// </summary>
    private void Cancel() { _confirmation = null; _tokens = null; _ownerLogin = null; _message = null; }

    /// <summary>
    /// After sign-out, RefreshIdentityAsync clears the role and device flags, because the PC is no
    /// longer signed in.
    /// </summary>
    private async Task SignOut()
    {
        _busy = true;
        try
        {
            await Linking.SignOutAsync();
            _failed = false;
            _message = "Signed out of the cloud. Local billing is unaffected.";
        }
        finally { _busy = false; Reload(); await RefreshIdentityAsync(); }
    }

    /// <summary>
    /// A null error still shows a generic message, so a failure is never silent.
    /// </summary>
    private void Fail(string? error) { _failed = true; _message = error ?? "That did not work. Try again."; }

    /// <summary>The whole screen as one reviewable value. Everything the page can SAY comes
    /// out of this one thing, so the acceptance criteria are then tests against a value,
    /// not against a rendered page.</summary>
    private CloudAccountView View => CloudAccountView.For(new(
        State: _status?.State,
        NeedsSignIn: NeedsSignIn,
        StaffPasswordOwed: _staffChange is not null,
        Onboarding: _onboarding.Stage,
        Refused: _sync.Conflicted + _sync.Failed,
        InboundFailureCode: _sync.InboundFailureCode,
        Outstanding: _sync.Outstanding,
        UpToDate: _sync.UpToDate,
        LastErrorCode: _sync.LastErrorCode,
        Access: _status?.DesktopAccess?.State,
        LeaseEndsUtc: BillingAccess.BillingUntilUtc,
        YearEndDue: YearEndDue,
        NowUtc: DateTime.UtcNow));

    /// <summary>Offered only when there is a year to close or late entries to post.</summary>
    private bool YearEndDue => _offerYearEnd
        && (_yearEnd is null || !_yearEnd.IsClosed || _yearEnd.CanClose);

    /// <summary>Linked, and the last status read did not fail.</summary>
    private bool Live => Linked && _status!.State != CloudConnectionState.Unavailable;

    /// <summary>
    /// Sign-in and opening use their own tones, with opening bad only when it needs attention;
    /// other leads take the verdict's tone.
    /// </summary>
    private string PanelTone(CloudAccountLead lead, Verdict verdict) => lead switch
    {
        CloudAccountLead.SignIn => "signlead",
        CloudAccountLead.Opening => _onboarding.Stage == CloudOnboardingStage.NeedsAttention ? "bad" : "warn",
        CloudAccountLead.YearEnd => "warn",
        _ => verdict.Tone
    };

    /// <summary>
    /// Staff-password and unreachable leads have fixed texts, access has the billing-access
    /// verdict, and every other lead falls back to the sync verdict.
    /// </summary>
    private Verdict LeadVerdict(CloudAccountLead lead) => lead switch
    {
        CloudAccountLead.StaffPassword => new Verdict("bad", "Choose your own password first",
            "This PC signed in with the temporary password the owner gave. Nothing is sent until the step above is done."),
        CloudAccountLead.Offline => new Verdict("warn", "Meltedex Cloud cannot be reached right now",
            $"{_sync.Outstanding} saved entries waiting to sync. " +
            (BillingAccess.CanBill ? "You can keep billing." : "Billing is read-only until access is verified."),
            "Check this PC's internet connection, then press Check now."),
        CloudAccountLead.Access => AccessVerdict,
        _ => SyncVerdict
    };

    /// <summary>
    /// Rebuilt with the current time on every read, so expiry is judged when the page renders.
    /// </summary>
    private CloudBillingAccessView BillingAccess =>
        CloudBillingAccessView.For(_status?.DesktopAccess, DateTime.UtcNow);

    /// <summary>
    /// Warn while billing still works, bad once it does not.
    /// </summary>
    private Verdict AccessVerdict =>
        new(BillingAccess.CanBill ? "warn" : "bad", BillingAccess.Headline, BillingAccess.Detail);

    /// <summary>
    /// One short line for each further issue beneath the lead; an unknown lead gives an empty line.
    /// </summary>
    private string AlsoLine(CloudAccountLead item) => item switch
    {
        CloudAccountLead.SignIn => "sending is paused until this PC signs in.",
        CloudAccountLead.Opening => "the opening cloud copy is not finished - it continues once the item above is sorted.",
        CloudAccountLead.Refused => $"{_sync.Conflicted + _sync.Failed} entries were not accepted by Meltedex Cloud - see Synchronization below.",
        CloudAccountLead.ReceivingStopped => "changes from other PCs and the phone are not arriving.",
        CloudAccountLead.Offline => "Meltedex Cloud could not be reached on the last try.",
        CloudAccountLead.Access => AccessVerdict.Headline + ".",
        CloudAccountLead.YearEnd => "closing the old financial year is due - it comes up here once the item above is sorted.",
        CloudAccountLead.Waiting => $"{_sync.Outstanding} waiting to send - they go by themselves.",
        _ => ""
    };

    /// <summary>
    /// A linked firm shows its link day, plus the cloud name when it differs from the local firm
    /// name ignoring case; without a binding it shows the status's cloud name.
    /// </summary>
    private string FirmNote =>
        Linked ? _binding is { } b
            ? "This PC linked " + b.LinkedAtUtc.ToLocalTime().ToString("d MMM") +
              (string.Equals(b.CloudDisplayName, Session.CurrentCompany?.Name,
                    StringComparison.OrdinalIgnoreCase) ? "" : " · as " + b.CloudDisplayName)
            : "Cloud firm " + (_status!.CloudDisplayName ?? "—")
        : "kept on this PC only";

    /// <summary>Day-level date for a heartbeat that may be months old.</summary>
    private static string DayShort(DateTime? value) => value is { } d
        ? d.ToLocalTime().ToString("d MMM") : "—";

    // ---- PCs and phones screen ----

    private static bool HoldsPlace(CloudDeviceSummary device) =>
        device.RevokedAtUtc is null && device.ReplacedAtUtc is null;

    /// <summary>Whether this firm's printing settings give more than one account for
    /// bills to choose between.</summary>
    private bool ManyBillAccounts
    {
        // More than one effective payment account means bills can choose between them, so devices
        // that cannot print the account are flagged.
        get
        {
            var company = Session.CurrentCompany;
            return company is not null
                && PaymentAccounts.Effective(
                    company.PaymentAccountsJson, company.InvoiceTemplateJson).Count > 1;
        }
    }

    /// <summary>One line next to the heading: places used, or "last known" while signed out
    /// or not refreshed.</summary>
    private string DevicesNote
    {
        // Today's read shows only the time, an older one shows day and time, and no read leaves
        // the time empty.
        get
        {
            var local = _devicesAtUtc is { } at ? at.ToLocalTime() : (DateTime?)null;
            var when = local is null ? ""
                : local.Value.Date == DateTime.Today
                    ? local.Value.ToString("HH:mm")
                    : local.Value.ToString("d MMM HH:mm");
            if (NeedsSignIn) return "last known, as of " + when + " · Sign in to change";
            if (_devicesStale) return "last known, as of " + when + " · not refreshed";
            // Called by the markup only when _devices is set, which the null-forgiving operator
            // relies on.
            return $"{_devices!.SlotsUsed} of {_devices.MaximumDevices} places used";
        }
    }

    private string StateLabel => View.Pill.Label;

    private string StateTone => View.Pill.Tone;

    /// <summary>
    /// Any stage not listed, including NotLinked, reads as "Not linked".
    /// </summary>
    private string OnboardingLabel => _onboarding.Stage switch
    {
        CloudOnboardingStage.NotStarted => "Not started",
        CloudOnboardingStage.Uploading => "Uploading",
        CloudOnboardingStage.NeedsAttention => "Needs attention",
        CloudOnboardingStage.Active => "Active",
        _ => "Not linked"
    };

    private string OnboardingTone => _onboarding.Stage switch
    {
        CloudOnboardingStage.NeedsAttention => "bad",
        CloudOnboardingStage.Active => "ok",
        _ => ""
    };

    // ---------- formatting helpers ----------

    private static string Date(DateTime? value) =>
        value is { } d ? d.ToLocalTime().ToString("dd-MM-yyyy HH:mm") : "—";

    private static string Ago(DateTime? value)
    {
        if (value is not { } d) return "never yet";
        var span = DateTime.UtcNow - d;
        if (span.TotalHours < 1) return "within the hour";
        if (span.TotalHours < 24) return $"{(int)span.TotalHours}h ago";
        return $"{(int)span.TotalDays}d ago";
    }

    /// <summary>
    /// A missing date prints as "—".
    /// </summary>
    private static string DayOnly(DateTime? value) =>
        value is { } d ? d.ToLocalTime().ToString("dd MMM yyyy") : "—";

    /// <summary>
    /// Both read-only states give the same text; any other or missing state gives "—".
    /// </summary>
    private static string AccessText(CloudDesktopAccess? access) =>
        access?.State switch
        {
            CloudDesktopAccessState.Full =>
                "Full access until " + DayOnly(access.FullAccessUntilUtc),
            CloudDesktopAccessState.ReadOnly =>
                "Read-only - connect and check billing access",
            CloudDesktopAccessState.Expired =>
                "Read-only - connect and check billing access",
            _ => "—"
        };

    /// <summary>
    /// Proof is null when the change was restored after a restart.
    /// </summary>
    private sealed record StaffChange(string Origin, Guid FirmId, string Username, string? Proof);

    /// <summary>
    /// Tone is a CSS class: empty, ok, warn or bad.
    /// </summary>
    private sealed record Verdict(string Tone, string Headline, string Meaning,
        string? Action = null, string? Reference = null);
}
