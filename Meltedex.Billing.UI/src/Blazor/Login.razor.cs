/*
 * Runs the sign-in card: it checks a username and password, or a four-digit PIN, through
 * AuthService, and on success stores the user in AppSession and calls Host.Complete. When a
 * mobile-number identifier fails locally on a cloud-linked PC, the same credentials are retried
 * against the cloud owner account before the attempt counts as failed. The _recovery value picks
 * which forgotten-password panel the markup shows: a choice of path, the SMS path through
 * CloudPasswordResetWorkflow, or the support path of administrator, Request ID and signed key.
 * Handlers only set _focusNext, and OnAfterRenderAsync moves focus there after the next render.
 * _busy blocks overlapping async checks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.UI.Blazor;

public partial class Login : ComponentBase
{
    private const string SupportPhone = "+915550100100";

    /// <summary>
    /// Handed to ResetAdminPassword in ApplyRecovery together with the pasted key and the machine
    /// ID. Nothing else in this class reads it, so it must stay exactly as written.
    /// </summary>
    private const string RecoveryPublicKey =
        "-----BEGIN PUBLIC KEY-----\r\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEP09a5tyX3eAz34lz9oLku7vSab13\r\nnSHrZXhH5IBOC6Q2igM56J17+MB/lncfv/R8ybMiBOdvB+S1TWQF/9Q9XQ==\r\n-----END PUBLIC KEY-----";

    /// <summary>
    /// The window hosting this page. Complete is called after any successful sign-in, and Cancel
    /// only when Escape is pressed on the plain sign-in form.
    /// </summary>
    [Parameter, EditorRequired] public LoginBridge Host { get; set; } = default!;
    [Inject] private CloudPasswordResetWorkflow SmsReset { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private MaintenanceService Maintenance { get; set; } = default!;
    [Inject] private CloudLinkService CloudLogin { get; set; } = default!;
    [Inject] private CloudFirmLinkService CloudLinks { get; set; } = default!;
    [Inject] private CompanyService Company { get; set; } = default!;
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private AuthService Auth { get; set; } = default!;
    /// <summary>
    /// Only changes the username label and placeholder so they accept a mobile number; the sign-in
    /// path does not read it.
    /// </summary>
    private bool _mobileLogin;
    private bool _showPassword;
    private bool _busy;
    private bool _changingPassword;
    private bool _defaultPassword;
    private bool _pinMode;
    /// <summary>
    /// True when the PIN form was reached by picking a tile or by pre-selecting the last user;
    /// together with PIN mode it shows the Switch user button.
    /// </summary>
    private bool _pinFirst;
    /// <summary>
    /// Holds the user between a default-password sign-in and SavePassword. That user enters the
    /// session only after the new password is saved.
    /// </summary>
    private User? _pendingUser;
    private string? _firmName;
    private string _username = "";
    private string _password = "";
    private string _newPassword = "";
    private string _confirmPassword = "";
    private string _error = "";
    private string _notice = "";
    private string _recoveryUsername = "";
    private string _recoveryMachine = "";
    private string _recoveryRequestId = "";
    private string _recoveryKey = "";
    /// <summary>
    /// Active administrators as (Username, Name) pairs. StartSupport fills it, and the Which
    /// administrator panel lists it.
    /// </summary>
    private List<(string Username, string Name)> _admins = new();
    private Recovery _recovery = Recovery.None;
    /// <summary>
    /// Owner phone from AuthService, read only when recovery starts on a linked PC. A null value
    /// makes the markup show the generic SMS text without a masked number.
    /// </summary>
    private string? _ownerPhone;
    private string _smsPhone = "";
    private string _smsCode = "";
    private string _pin = "";
    /// <summary>
    /// Usernames that have a quick PIN. An empty list hides the PIN toggle and leaves no tiles.
    /// </summary>
    private List<string> _pinUsers = new();
    private List<Person> _people = new();

    // The element to focus after the next render.
    private string? _focusNext;

    /// <summary>
    /// Every visible text key is resolved in the Login group through UiLocalizer.Bilingual.
    /// </summary>
    private static string L(string key) => UiLocalizer.Bilingual(key, "Login");

    protected override void OnInitialized()
    {
        // A missing or unreadable company only hides the firm line; it never stops the page from
        // loading.
        try { _firmName = Company.GetCurrentCompany()?.Name; }
        catch { _firmName = null; }
    }

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Focus is applied after every render, but the one-time data load further down runs only
        // on the first render, where JS interop is available.
        var step = _focusNext;
        if (step is not null)
        {
            // Cleared before the await, so the render requested later in this method cannot focus
            // the same element a second time.
            _focusNext = null;
            await JS.InvokeVoidAsync("dalrovioFocus", step);
        }

        if (!first)
        {
            return;
        }
        // The sign-in page always shows the blue accent, whatever accent was active before it
        // opened.
        HtmlLocalization.AccentName = null;
        try { await JS.InvokeVoidAsync("eval", "window.dalrovioAccent && window.dalrovioAccent.apply('blue')"); }
        catch (JSException) { /* the skin CSS's blue values stand */ }
        _defaultPassword = Auth.IsDefaultAdminPassword();
        // The label accepts a mobile number when the PC has a local mobile owner login or is
        // linked to a cloud firm.
        _mobileLogin = Auth.HasMobileOwnerLogin() || CloudLinks.Current() is not null;

        try { _pinUsers = Auth.QuickPinUsernames(); } catch { _pinUsers = new List<string>(); }

        try
        {
            // Tiles show at most eight active users who have a PIN, matched without regard to
            // case, and a blank full name falls back to the username. Example: users a (PIN,
            // active), b (no PIN) and c (PIN, inactive) give one tile, so the markup shows that
            // one person's name instead of a row of tiles.
            _people = Auth.ListUsers()
                .Where(u => u.IsActive && _pinUsers.Contains(u.Username, StringComparer.OrdinalIgnoreCase))
                .Take(8)
                .Select(u => new Person(u.Username, string.IsNullOrWhiteSpace(u.FullName) ? u.Username : u.FullName))
                .ToList();
        }
        catch { _people = new List<Person>(); }

        try
        {
            // The last user stored for this database goes through QuickPinStartUser. A non-null
            // answer fills the username and opens straight on the PIN form, with Switch user
            // offered.
            var last = Auth.QuickPinStartUser(LastLoginStore.LastUser(Maintenance.DatabaseName()));
            if (last is not null) { _username = last; _pinMode = _pinFirst = true; }
        }
        catch { /* a failure to pre-select never stops the login form */ }

        // Fields changed after the first render, so a render is requested before focusing the PIN
        // box or the username box.
        StateHasChanged();
        await JS.InvokeVoidAsync("dalrovioFocus", _pinMode ? "loginPin" : "loginUser");
    }

    /// <summary>
    /// Escape steps back one level at a time: out of recovery, out of the password change, from PIN
    /// to password, and only on the plain password form does it cancel the sign-in. Enter runs the
    /// main action of the support, SMS and password-change panels, and SignIn otherwise.
    /// </summary>
    private async Task OnKey(KeyboardEventArgs e)
    {
        if (e.Key == "Escape")
        {
            if (_recoveringPassword) { CancelRecovery(); return; }
            if (_changingPassword) { CancelPasswordChange(); return; }
            if (_pinMode) { TogglePinMode(); return; }
            Host.Cancel();
        }
        else if (e.Key == "Enter")
        {
            if (_recovery == Recovery.Support)
            {
                ApplyRecovery();
                return;
            }
            if (_recovery == Recovery.Sms)
            {
                // The workflow's Step decides whether Enter confirms or sends a code, matching the
                // SMS form that the markup shows for that step.
                if (SmsReset.Step == CloudPasswordResetStep.ConfirmCode)
                {
                    await ConfirmSms();
                }
                else
                {
                    await SendSmsCode();
                }
                return;
            }
            if (_changingPassword) { SavePassword(); return; }
            await SignIn();
        }
    }

    /// <summary>
    /// Drops the signed-in but unchanged user, so leaving the change form returns to the sign-in
    /// form with nothing pending.
    /// </summary>
    private void CancelPasswordChange()
    {
        _changingPassword = false;
        _pendingUser = null;
        _password = "";
        _newPassword = "";
        _confirmPassword = "";
        _error = "";
    }

    /// <summary>Switches the login between the username + password form and the quick 4-digit form.</summary>
    /// <remarks>When the cashier picked a person and opened with a PIN, switching goes to a typed password for
    /// that same username.</remarks>
    private void TogglePinMode()
    {
        // Switching forms while a PIN check is running would race its result.
        if (_busy) { return; }
        // Both secrets are cleared on every switch, so nothing typed in one form carries into the
        // other.
        _pinMode = !_pinMode;
        _focusNext = _pinMode ? "loginPin" : "loginPassword";
        _pin = "";
        _password = "";
        _error = "";
        // With exactly one PIN user and an empty username box, opening the PIN form fills in that
        // user.
        if (_pinMode && string.IsNullOrWhiteSpace(_username) && _pinUsers.Count == 1)
        {
            _username = _pinUsers[0];
        }
    }

    /// <summary>Leaves the chosen person: back to the username box and a cleared PIN.</summary>
    private void SwitchUser()
    {
        if (_busy) { return; }
        // Clearing _pinFirst hides the Switch user button, and emptying the username leaves no
        // tile highlighted.
        _pinFirst = _pinMode = false;
        _username = "";
        _pin = "";
        _password = "";
        _error = "";
        _focusNext = "loginUser";
    }

    private async Task SignIn()
    {
        if (_busy)
        {
            return;
        }
        // While this flag is set the buttons and tiles are disabled; the finally block clears it
        // whatever the outcome.
        _busy = true;
        _error = "";
        try
        {
            if (_pinMode)
            {
                var quick = Auth.LoginWithPin(_username.Trim(), _pin);
                _pin = "";                                  // never leave the entered PIN in the object
                // Every PIN outcome ends at the return below, so a PIN attempt never falls through
                // to the password path.
                switch (quick.Outcome)
                {
                    case AuthService.QuickPinOutcome.SignedIn:
                        Session.CurrentUser = quick.User;
                        Session.SignedInWithPin = true;
                        Host.Complete();
                        break;
                    case AuthService.QuickPinOutcome.Wrong:
                        // Login_WrongPin is a format string that receives the number of attempts
                        // left.
                        _error = string.Format(L("Login_WrongPin"), quick.AttemptsLeft);
                        break;
                    case AuthService.QuickPinOutcome.Locked:
                        _error = L("Login_PinLocked");
                        // Too many wrong PINs: fall back to the full password form.
                        _pinMode = false;
                        break;
                    default:
                        // Any other outcome: offer the full form instead.
                        _error = L("Login_WrongCredentials");
                        _pinMode = false;
                        break;
                }
                return;
            }
            var username = _username.Trim();
            var r = Auth.Login(username, _password);
            string? error = null;
            // True when the username reads as a cloud identifier that carries a phone. Only then
            // is a failed local login retried in the cloud.
            var savedMobileSignInWrong = CloudAccountIdentifier.TryRead(username, out var mobileId) && mobileId.Phone is not null;
            if (!r.Success && CloudLinks.Current() is { } cloudLink && savedMobileSignInWrong)
            {
                // Any account already bound to this username, cloud origin and firm is read first.
                // The cloud answer is accepted only when its owner account matches that binding,
                // or when nothing is bound yet.
                var boundBefore = Auth.BoundCloudOwnerAccount(
                    username,
                    cloudLink.CloudOrigin,
                    cloudLink.CloudFirmId);
                var cloud = await CloudLogin.SignInForLocalLoginAsync(
                    cloudLink.CloudOrigin,
                    username,
                    _password,
                    cloudLink.CloudFirmId);
                var accepted = cloud.Success && cloud.Value?.OwnerLogin is { } owner
                    && (boundBefore is null || owner.AccountId == boundBefore.Value);
                if (accepted)
                {
                    // The first accepted mobile sign-in asks for the binding to be claimed, since
                    // boundBefore is null then. The result replaces r, so a success carries on to
                    // the ordinary completion below.
                    r = Auth.ApplyCloudOwnerLogin(
                        cloud.Value!.OwnerLogin!,
                        cloudLink.CloudOrigin,
                        cloudLink.CloudFirmId,
                        allowCreate: boundBefore is null,
                        true);
                    if (!r.Success)
                    {
                        error = r.Error;
                    }
                }
                else
                {
                    // A cloud success without a matching owner means the number is not this shop's
                    // owner. A cloud failure shows the cloud's error, with a hint added while no
                    // binding exists yet.
                    error = cloud.Success
                        ? "This mobile number is not the owner of this shop. Sign in with this PC's username."
                        : cloud.Error + (boundBefore is null
                            ? " The first mobile sign-in on this PC needs the internet; or use this PC's username (often admin)."
                            : "");
                }
            }
            if (!r.Success)
            {
                // A cloud-specific error wins. Otherwise a mobile-shaped username on an unlinked
                // PC gets its own hint, and anything else gets the generic wrong-credentials text.
                _error = error ?? (savedMobileSignInWrong && CloudLinks.Current() is null
                    ? "This PC does not sign in with a mobile number. Use this PC's username (often admin), or Forgot password."
                    : L("Login_WrongCredentials"));
                return;
            }
            _pendingUser = r.Value!;
            // Signing in as admin with the password admin opens the change form instead of
            // finishing; _pendingUser carries that user to SavePassword.
            if (_pendingUser.Username == "admin" && _password == "admin")
            {
                _changingPassword = true;
                _error = "";
                _focusNext = "loginNewPassword";
                return;
            }
            Session.CurrentUser = _pendingUser;
            Session.SignedInWithPin = false;
            Host.Complete();
        }
        finally
        {
            _busy = false;               // also after Host.Complete(), which may leave this page
        }
    }

    /// <summary>
    /// Reached only from the change form that SignIn opened. A mismatch stops before AuthService is
    /// called, and a password the service rejects shows the service's error. On success the session
    /// gets the pending user with SignedInWithPin false.
    /// </summary>
    private void SavePassword()
    {
        _error = "";
        if (_newPassword != _confirmPassword)
        {
            _error = L("Login_PasswordMismatch");
            return;
        }
        if (_pendingUser is null)
        {
            return;
        }
        var r = Auth.ChangePassword(_pendingUser.Id, _newPassword);
        if (!r.Success)
        {
            _error = r.Error ?? "Could not change password";
            return;
        }
        Session.CurrentUser = _pendingUser;
        Session.SignedInWithPin = false;
        Host.Complete();
    }

    /// <summary>
    /// Clears every recovery field, then offers the SMS-or-support choice only on a cloud-linked
    /// PC. An unlinked PC goes straight to the support path.
    /// </summary>
    private void BeginRecovery()
    {
        _error = "";
        _notice = "";
        _newPassword = "";
        _confirmPassword = "";
        _recoveryKey = "";
        if (CloudLinks.Current() is not null)
        {
            _ownerPhone = Auth.CloudOwnerPhone();
            _recovery = Recovery.Choose;
            return;
        }
        StartSupport();
    }

    /// <summary>Opens the Meltedex support path: picks the administrator, then asks for a Request ID.</summary>
    private void StartSupport()
    {
        _error = "";
        _notice = "";
        try { _admins = Auth.ActiveAdministrators(); }
        catch { _admins = new List<(string Username, string Name)>(); }
        // The administrator whose username is already typed is picked without asking. The default
        // tuple has a null Username, which is how "no match" is detected.
        var matching = _admins.FirstOrDefault(a => string.Equals(a.Username, _username.Trim(), StringComparison.OrdinalIgnoreCase));
        if (matching.Username is not null) { ChooseAdmin(matching.Username); return; }
        if (_admins.Count == 1) { ChooseAdmin(_admins[0].Username); return; }   // nothing to choose
        if (_admins.Count == 0)
        {
            _recovery = Recovery.None;
            _error = "There is no administrator on this PC. Call Meltedex support.";
            return;
        }
        _recovery = Recovery.Who;
    }

    /// <summary>Creates the Request ID for the chosen administrator, then shows the three values the cashier
    /// passes on.</summary>
    private void ChooseAdmin(string username)
    {
        _error = "";
        _notice = "";
        // The fingerprint is taken here and kept, because ApplyRecovery passes this same value
        // along with the key.
        _recoveryMachine = MachineFingerprint.Current();
        var request = Auth.GetAdminPasswordResetRequest(username, _recoveryMachine);
        if (!request.Success)
        {
            _error = request.Error ?? "Administrator not found.";
            _recovery = Recovery.None;
            return;
        }
        var r = request.Value!;
        // Shows the username that the service returned, not the one passed in.
        _recoveryUsername = r.Username;
        _recoveryRequestId = r.RequestId;
        _newPassword = "";
        _confirmPassword = "";
        _recoveryKey = "";
        _recovery = Recovery.Support;
        _focusNext = "recoveryKey";
    }

    /// <summary>Opens WhatsApp with a message to support that carries the recovery IDs.</summary>
    private void SendRecoveryOnWhatsApp()
    {
        // Builds the message with one value per line: firm, username, machine ID and Request ID.
        // The firm line is left out when the company name is blank.
        var lines = new List<string>
        {
            "Hello Meltedex, I forgot the administrator password on my PC.",
        };
        if (!string.IsNullOrWhiteSpace(_firmName))
        {
            lines.Add("Firm: " + _firmName);
        }
        lines.Add("Username: " + _recoveryUsername);
        lines.Add("Machine ID: " + _recoveryMachine);
        lines.Add("Request ID: " + _recoveryRequestId);
        var message = string.Join(Environment.NewLine, lines);
        OpenLink(SupportContact.WhatsAppLink(SupportPhone, message));
    }

    /// <summary>
    /// UseShellExecute hands the URL to the Windows shell so the default handler opens it. When
    /// nothing can start, the notice points to Copy all instead.
    /// </summary>
    private void OpenLink(string url)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            _notice = "WhatsApp could not open here. Use Copy all and send the IDs to " + SupportContact.Display(SupportPhone) + ".";
        }
    }

    private void StartSms()
    {
        _error = "";
        _notice = "";
        _smsCode = "";
        _newPassword = "";
        _confirmPassword = "";
        // The number box is refilled with the local digits of the owner's phone, or of what was
        // typed before. The Send a new code button runs this same method.
        _smsPhone = LocalDigits(_ownerPhone ?? _smsPhone);
        SmsReset.Open();
        _recovery = Recovery.Sms;
        _focusNext = "smsPhone";
    }

    /// <summary>Sends the code to the owner's handset.</summary>
    private async Task SendSmsCode()
    {
        // Does nothing while busy, or when the PC is no longer linked, because the code request
        // needs the cloud origin.
        if (_busy || CloudLinks.Current() is not { } link)
        {
            return;
        }
        _busy = true;
        _error = "";
        try
        {
            var action = await SmsReset.RequestCodeAsync(link.CloudOrigin, _smsPhone);
            if (!action.Success)
            {
                _error = action.Message;
                // A terminal failure calls Open again, as StartSms does, before the next try.
                if (action.Terminal)
                {
                    SmsReset.Open();
                }
                return;
            }
            _focusNext = "smsCode";
        }
        catch (Exception ex)
        {
            _error = UiErrorReporter.ReportReadOnly(ex, "The code could not be sent");
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Ten or more characters with at least three of: lower case, upper case, digits, symbols.</summary>
    private bool StrongPassword => _newPassword.Length >= 10
        && new Func<char, bool>[] { char.IsLower, char.IsUpper, char.IsDigit, c => !char.IsLetterOrDigit(c) }
            .Count(k => _newPassword.Any(k)) >= 3;

    /// <summary>Sets the new password once Cloud has accepted the SMS code. The screen then returns to the
    /// ordinary sign-in, with the mobile number already filled, so the owner signs in with what he just made.</summary>
    private async Task ConfirmSms()
    {
        if (_busy || CloudLinks.Current() is not { } link)
        {
            return;
        }
        _error = "";
        // The code length and the password match are checked locally, so these mistakes never
        // reach the cloud.
        if (_smsCode.Length != 6)
        {
            _error = "Enter the 6-digit code from the SMS.";
            _focusNext = "smsCode";
            return;
        }
        if (_newPassword != _confirmPassword)
        {
            _error = L("Login_PasswordMismatch");
            return;
        }
        _busy = true;
        try
        {
            var action = await SmsReset.ConfirmAsync(
                link.CloudOrigin,
                _smsCode,
                _newPassword,
                _confirmPassword);
            if (!action.Success)
            {
                _error = action.Message;
                // When the workflow asks for it, only the code is cleared and focused; the typed
                // passwords stay.
                if (action.ClearConfirmationFields)
                {
                    _smsCode = "";
                    _focusNext = "smsCode";
                }
                if (action.Terminal)
                {
                    SmsReset.Open();
                }
                return;
            }
            // Success returns to the sign-in form with the local phone digits as the username and
            // PIN mode off, so the owner signs in by mobile number.
            _recovery = Recovery.None;
            _username = _smsPhone;
            _password = "";
            _newPassword = "";
            _confirmPassword = "";
            _smsCode = "";
            _pinMode = false;
            _notice = "Password changed. Sign in with your mobile number and the new password.";
            _focusNext = "loginPassword";
        }
        catch (Exception ex)
        {
            _error = UiErrorReporter.ReportReadOnly(ex, "The password could not be changed");
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>"+91 •••••" followed by the last five digits of the number.</summary>
    private static string MaskedPhone(string phone)
    {
        // Example: "+91 90000 12345" gives 9000012345 and shows "+91 •••••12345". Fewer than five
        // digits are shown unmasked.
        var n = LocalDigits(phone);
        return n.Length < 5 ? "+91 " + n : $"+91 •••••{n[^5..]}";
    }

    /// <summary>The digits of an entry, without a leading 91 country code when more than ten remain.</summary>
    private static string LocalDigits(string? phone)
    {
        var raw = new string((phone ?? "").Where(char.IsAsciiDigit).ToArray());
        // Example: "+91-90000-12345" gives 919000012345, which has twelve digits and starts with
        // 91, so the last ten, 9000012345, are kept. A ten-digit entry starting with 91 stays
        // whole.
        return raw.Length > 10 && raw.StartsWith("91", StringComparison.Ordinal) ? raw[^10..] : raw;
    }

    private async Task CopyRecoveryRequest()
    {
        // Carries the same three values as the WhatsApp message. If the clipboard call throws, a
        // different notice key is shown instead of the copied one.
        var text = $"Machine ID: {_recoveryMachine}\nUsername: {_recoveryUsername}\nRequest ID: {_recoveryRequestId}";
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            _notice = L("Login_Copied");
        }
        catch
        {
            _notice = L("Login_CopyIds");
        }
    }

    private void ApplyRecovery()
    {
        _error = "";
        _notice = "";
        if (_newPassword != _confirmPassword)
        {
            _error = L("Login_PasswordMismatch");
            return;
        }
        // The reset gets the administrator's username, the new password, the pasted key, the kept
        // machine ID and the public key. On success the sign-in form opens with that username
        // filled in.
        var r = Auth.ResetAdminPassword(_recoveryUsername, _newPassword, _recoveryKey, _recoveryMachine, RecoveryPublicKey);
        if (!r.Success)
        {
            _error = r.Error ?? "Could not reset the password.";
            return;
        }
        _recovery = Recovery.None;
        _username = _recoveryUsername;
        _password = "";
        _newPassword = "";
        _confirmPassword = "";
        _recoveryKey = "";
        _notice = L("Login_PasswordChanged");
    }

    /// <summary>
    /// Closes the SMS workflow as well as clearing the fields, whichever recovery panel was
    /// showing. The typed username is kept.
    /// </summary>
    private void CancelRecovery()
    {
        _recovery = Recovery.None;
        _error = "";
        _notice = "";
        _newPassword = "";
        _confirmPassword = "";
        _recoveryKey = "";
        _smsCode = "";
        SmsReset.Close();
    }

    /// <summary>
    /// Any value other than None hides the tiles, the help line and the ordinary sign-in form.
    /// </summary>
    private bool _recoveringPassword => _recovery != Recovery.None;

    /// <summary>The cashier's tile, if they have picked one.</summary>
    private Person? Chosen =>
        _people.FirstOrDefault(p => string.Equals(p.Username, _username.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>One to two letters for the tile, taken from the name.</summary>
    private static string Initials(string name)
    {
        // Examples: "front desk" gives FD from the first and last words, "cashier" gives CA, and a
        // blank name gives ?.
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            0 => "?",
            1 => parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant(),
            _ => $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[^1][0])}",
        };
    }

    /// <summary>Picks someone from the tiles and lands them on the PIN form.</summary>
    private void ChoosePerson(string username)
    {
        if (_busy)
        {
            // a second finger during the check would queue a second one behind it
            return;
        }
        // A tile always opens the PIN form for that user with both secrets cleared, and sets
        // _pinFirst so Switch user is offered.
        _username = username;
        _pinMode = _pinFirst = true;
        _pin = "";
        _password = "";
        _error = "";
        _focusNext = "loginPin";
    }

    /// <summary>One person who appears in the Who's working tile list.</summary>
    private sealed record Person(string Username, string Name);

    /// <summary>
    /// None means the ordinary sign-in or password-change form; every other value selects exactly
    /// one recovery panel in the markup.
    /// </summary>
    private enum Recovery
    {
        None,
        /// <summary>Choose between SMS and support; offered when the PC is linked to the cloud.</summary>
        Choose,
        /// <summary>Online: a code to the owner's handset.</summary>
        Sms,
        /// <summary>Support: we have not narrowed which administrator it is.</summary>
        Who,
        /// <summary>Support: showing the IDs and collecting the recovery key.</summary>
        Support,
    }
}
