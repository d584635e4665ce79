/*
 * Sets this PC up from a Meltedex Cloud account before the program opens, for the "Cloud" and
 * "Cloud trial" start choices. The owner signs in with the account's mobile number (or e-mail) and
 * password, or first creates the account in CloudSignupForm when StartWithSignup is set. The
 * dialog then walks CloudActivationService's steps in order: pick the firm when the account has
 * several, check what the firm's plan allows (which device this PC replaces, and consent to copy
 * books that have already begun), and register this PC. The prepared activation, with the owner
 * login the sign-in collected, is left in CloudActivationSession.Pending for Program to finish
 * after the database opens, and the dialog closes with OK. Nothing local is written here.
 * "Set up with a staff invite" takes a staff member instead through DesktopCloudStaffService: the
 * invite code, staff username and the password the owner handed over enrol this PC, the staff
 * member signs in (choosing their own password first when the cloud asks), and
 * CloudActivationService.PrepareFromStaffEnrollmentAsync prepares the activation left in
 * CloudActivationSession.Pending, with the staff account and no owner login.
 */
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms;

public sealed class CloudActivationForm : Form
{
    private const string DefaultCloudAddress = "https://api.cloudbooks.example";

    private readonly CloudActivationService _activation = new(
        new FileDeviceIdentityProvider(), new ProtectedDeviceCredentialProvider(),
        new DesktopEntitlementKeeper(new FileDesktopEntitlementStore()));
    private readonly TextBox _address;
    private readonly TextBox _account;
    private readonly TextBox _password;
    private readonly DesktopCloudStaffService _staff = new(new FileDeviceIdentityProvider(), new ProtectedDeviceCredentialProvider());
    private readonly TextBox _inviteCode;
    private readonly TextBox _staffUser;
    private readonly TextBox _staffPassword;
    private readonly TextBox _pcName;
    private readonly TextBox _newPassword;
    private readonly TextBox _newPasswordAgain;
    private readonly Label _title;
    private readonly Button _staffInvite;
    private readonly Control[] _ownerControls;
    private readonly Control[] _inviteControls;
    private readonly Control[] _newPasswordControls;
    private readonly ListBox _choices;
    private readonly Label _choiceCaption;
    private readonly Button _continue;
    private readonly Label _message;
    private Step _step = Step.SignIn;
    private CloudSignInResult? _signIn;
    private CloudFirmChoice? _firm;
    private CloudActivationCheck? _check;
    private CloudStaffEnrollmentCompleteResponse? _enrolled;
    private string? _proof;
    private bool _busy;

    private enum Step { SignIn, Firm, Device, StaffInvite, StaffPassword }

    /// <summary>Opens the cloud sign-up first, then signs in with the account it made.</summary>
    public bool StartWithSignup { get; init; }

    public CloudActivationForm()
    {
        Text = "Start with Meltedex Cloud · क्लाउड से शुरू करें";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(520, 560);
        BackColor = Color.White;

        Label Caption(string text, int top) => new() { Text = text, Left = 24, Top = top, AutoSize = true, ForeColor = UiKit.TextMuted };
        _title = new Label
        {
            Text = "Sign in with the Meltedex Cloud account the shop's phone uses.",
            Left = 24, Top = 16, Width = 472, Height = 40, Font = new Font("Segoe UI Semibold", 11F), ForeColor = UiKit.TextDark,
        };
        _account = new TextBox { Width = 472, PlaceholderText = "Mobile number (or the account's e-mail)" };
        _password = new TextBox { Width = 472, UseSystemPasswordChar = true, PlaceholderText = "Password" };
        _address = new TextBox { Width = 472, Text = DefaultCloudAddress, Font = new Font("Segoe UI", 9F) };
        _choiceCaption = new Label { Left = 24, Top = 268, Width = 472, Height = 20, ForeColor = UiKit.TextMuted, Visible = false };
        _choices = new ListBox { Left = 24, Top = 292, Width = 472, Height = 120, Visible = false, IntegralHeight = false };
        _inviteCode = new TextBox { Width = 472, PlaceholderText = "Invite code the owner gave you", Font = FieldFrame.CodeFont };
        _staffUser = new TextBox { Width = 472, PlaceholderText = "Staff username" };
        _staffPassword = new TextBox { Width = 472, UseSystemPasswordChar = true, PlaceholderText = "Password the owner gave you" };
        // A blank name is sent as the computer's name, so the field starts with it.
        _pcName = new TextBox { Width = 472, Text = Environment.MachineName };
        _newPassword = new TextBox { Width = 472, UseSystemPasswordChar = true, PlaceholderText = "8 to 128 characters" };
        _newPasswordAgain = new TextBox { Width = 472, UseSystemPasswordChar = true };
        _continue = UiKit.Button("Sign in", 24, 424, 150, primary: true);
        var signup = UiKit.Button("Create an account", 184, 424, 170);
        var cancel = UiKit.Button("Back", 396, 424, 100);
        _staffInvite = UiKit.Button("Set up with a staff invite", 24, 468, 230);
        _message = new Label { Left = 24, Top = 510, Width = 472, Height = 44, ForeColor = UiKit.Danger };

        _continue.Click += async (_, _) => await ContinueAsync();
        signup.Click += async (_, _) => await SignupAsync();
        _staffInvite.Click += (_, _) => SwitchStaffInvite();
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        AcceptButton = _continue;
        CancelButton = cancel;
        _ownerControls = [
            Caption("Mobile number · मोबाइल नंबर", 64), new FieldFrame(_account) { Left = 24, Top = 86, Width = 472 },
            Caption("Password · पासवर्ड", 130), new FieldFrame(_password) { Left = 24, Top = 152, Width = 472 },
            signup];
        _inviteControls = [
            Caption("Invite code · आमंत्रण कोड", 64), new FieldFrame(_inviteCode) { Left = 24, Top = 86, Width = 472 },
            Caption("Staff username · स्टाफ यूज़रनेम", 130), new FieldFrame(_staffUser) { Left = 24, Top = 152, Width = 472 },
            Caption("Password the owner gave you · मालिक का दिया पासवर्ड", 268), new FieldFrame(_staffPassword) { Left = 24, Top = 290, Width = 472 },
            Caption("Name of this PC · इस पीसी का नाम", 334), new FieldFrame(_pcName) { Left = 24, Top = 356, Width = 472 }];
        _newPasswordControls = [
            Caption("Your own new password · अपना नया पासवर्ड", 268), new FieldFrame(_newPassword) { Left = 24, Top = 290, Width = 472 },
            Caption("New password again · नया पासवर्ड दोबारा", 334), new FieldFrame(_newPasswordAgain) { Left = 24, Top = 356, Width = 472 }];
        foreach (var control in _inviteControls.Concat(_newPasswordControls)) control.Visible = false;
        Controls.AddRange([_title, .. _ownerControls, .. _inviteControls, .. _newPasswordControls,
            Caption("Cloud address", 198), new FieldFrame(_address, 30) { Left = 24, Top = 220, Width = 472 },
            _choiceCaption, _choices, _continue, cancel, _staffInvite, _message]);
        FormClosing += (_, e) => { if (_busy) e.Cancel = true; };
        Shown += async (_, _) =>
        {
            if (StartWithSignup) await SignupAsync();
            else _account.Focus();
        };
    }

    /// <summary>Creates the account in the sign-up dialog, then signs in with it.</summary>
    private async Task SignupAsync()
    {
        if (_busy) return;
        using var signup = new CloudSignupForm(_address.Text.Trim());
        var created = signup.ShowDialog(this) == DialogResult.OK;
        var password = signup.TakePassword();
        if (!created || signup.ReadyPhone is null || password is null) return;
        ResetToSignIn();
        _account.Text = signup.ReadyPhone;
        _password.Text = password;
        await ContinueAsync();
    }

    private async Task ContinueAsync()
    {
        if (_busy) return;
        SetBusy(true, "Please wait…");
        try
        {
            switch (_step)
            {
                case Step.SignIn: await SignInAsync(null); break;
                case Step.Firm:
                    if (_choices.SelectedIndex < 0 || _signIn is null) { ShowError("Choose the firm to set up on this PC."); return; }
                    await SignInAsync(_signIn.Firms[_choices.SelectedIndex].FirmId);
                    break;
                case Step.Device:
                    if (_choices.SelectedIndex < 0 || _check is null) { ShowError("Choose the device this PC replaces."); return; }
                    await PrepareAsync(_check.Replaceable[_choices.SelectedIndex].DeviceId);
                    break;
                case Step.StaffInvite: await EnrolAsync(); break;
                case Step.StaffPassword: await ChangeStaffPasswordAsync(); break;
            }
        }
        catch (Exception ex)
        {
            ShowError(UiErrorReporter.ReportReadOnly(ex, "Meltedex Cloud could not set up this PC"));
        }
        finally
        {
            if (!IsDisposed) SetBusy(false, null);
        }
    }

    private async Task SignInAsync(Guid? firmId)
    {
        var signedIn = await _activation.SignInAsync(_address.Text.Trim(), _account.Text.Trim(), _password.Text, firmId);
        if (!signedIn.Success) { ShowError(signedIn.Error); return; }
        _signIn = signedIn.Value!;
        if (_signIn.RequiresFirmSelection)
        {
            if (_signIn.Firms.Count == 0) { ShowError("This account has no firm yet. Create the firm in the phone app, then sign in again."); return; }
            ShowChoices(Step.Firm, "Which firm does this PC keep the books of?",
                _signIn.Firms.Select(f => f.DisplayName + (string.IsNullOrWhiteSpace(f.Role) ? "" : "  ·  " + f.Role)));
            return;
        }
        _firm = firmId is { } chosen ? _signIn.Firms.FirstOrDefault(f => f.FirmId == chosen) : _signIn.Firms.FirstOrDefault();
        if (_firm is null || _signIn.Tokens is null) { ShowError("The cloud did not say which firm this account keeps."); return; }

        var checkedPlan = await _activation.CheckAsync(_address.Text.Trim(), _firm, _signIn.Tokens);
        if (!checkedPlan.Success) { ShowError(checkedPlan.Error); return; }
        _check = checkedPlan.Value!;
        if (_check.ShouldAskWhichItReplaces)
        {
            ShowChoices(Step.Device, "Your plan's devices are in use. Which one does this PC replace?",
                _check.Replaceable.Select(d => (d.DisplayName ?? d.DeviceCode) + (d.SameComputer ? "  ·  this computer" : "")
                    + "  ·  last seen " + d.LastSeenAtUtc.ToLocalTime().ToString("dd MMM yyyy")));
            return;
        }
        await PrepareAsync(null);
    }

    /// <summary>Registers this PC; books the firm already began are copied only with the owner's consent.</summary>
    private async Task PrepareAsync(Guid? replacesDeviceId)
    {
        if (_signIn?.Tokens is null || _firm is null || _check is null) return;
        var copy = false;
        if (_check.BooksBegun)
        {
            copy = UiKit.Confirm(
                _firm.DisplayName + " already has entries in Meltedex Cloud.\n\nCopy the firm's books from the cloud to this PC and keep working on them here?\nफर्म का डेटा क्लाउड से इस पीसी पर कॉपी करें?",
                "Copy the firm's books · डेटा कॉपी करें");
            if (!copy) { ShowError("Nothing was changed on this PC."); return; }
        }
        var prepared = await _activation.PrepareAsync(_address.Text.Trim(), _firm, _signIn.AccountIdentifier ?? _account.Text.Trim(),
            _signIn.Tokens, replacesDeviceId: replacesDeviceId, fromCloudCopy: copy);
        if (!prepared.Success) { ShowError(prepared.Error); return; }
        CloudActivationSession.Pending = prepared.Value! with { OwnerLogin = _signIn.OwnerLogin };
        _busy = false;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Enrols this PC with the owner's invite, once: the cloud registers it for the invite's firm
    /// with this PC's protected key. A retry after that only signs in again, as the invite works once.
    /// </summary>
    private async Task EnrolAsync()
    {
        var address = _address.Text.Trim();
        if (_enrolled is null)
        {
            var prepared = await _staff.PrepareEnrollmentAsync(address, _inviteCode.Text, _staffUser.Text, _staffPassword.Text, _pcName.Text);
            if (!prepared.Success) { ShowError(prepared.Error); return; }
            var enrolled = await _staff.CompleteEnrollmentAsync(address, prepared.Value!);
            if (!enrolled.Success) { ShowError(enrolled.Error); return; }
            _enrolled = enrolled.Value!;
            _staffInvite.Visible = false;
        }
        await StaffSignInAsync(_staffPassword.Text);
    }

    /// <summary>Signs the staff member in on the enrolled PC; a password the owner gave must be replaced first.</summary>
    private async Task StaffSignInAsync(string password)
    {
        var signedIn = await _staff.SignInAsync(_address.Text.Trim(), _enrolled!.FirmId, _staffUser.Text, password);
        if (!signedIn.Success) { ShowError(signedIn.Error); return; }
        if (signedIn.Value!.PasswordChangeRequired)
        {
            _proof = signedIn.Value.PasswordChangeProof;
            _step = Step.StaffPassword;
            // The owner's password and the PC name make way for the new password.
            foreach (var control in _inviteControls[4..]) control.Visible = false;
            foreach (var control in _newPasswordControls) control.Visible = true;
            _title.Text = "Choose your own password. Nobody else, not even the owner, will know it.";
            _continue.Text = "Save and continue";
            _message.Text = "";
            return;
        }
        await PrepareStaffAsync(signedIn.Value);
    }

    /// <summary>
    /// Replaces the owner's password with the staff member's own, then signs in with it. The
    /// cloud's proof is spent on its first use; a retry asks for a fresh one with the owner's password.
    /// </summary>
    private async Task ChangeStaffPasswordAsync()
    {
        if (!string.Equals(_newPassword.Text, _newPasswordAgain.Text, StringComparison.Ordinal))
        {
            ShowError("The two new passwords do not match. · दोनों पासवर्ड एक जैसे नहीं हैं।");
            return;
        }
        var address = _address.Text.Trim();
        var proof = _proof;
        _proof = null;
        if (proof is null)
        {
            var again = await _staff.SignInAsync(address, _enrolled!.FirmId, _staffUser.Text, _staffPassword.Text);
            if (!again.Success) { ShowError(again.Error); return; }
            if (!again.Value!.PasswordChangeRequired) { await PrepareStaffAsync(again.Value); return; }
            proof = again.Value.PasswordChangeProof!;
        }
        var changed = await _staff.ChangePasswordAsync(address, proof, _staffPassword.Text, _newPassword.Text);
        if (!changed.Success) { ShowError(changed.Error); return; }
        // The new password is now the one that signs in, also for a retry after a failed sign-in.
        _staffPassword.Text = _newPassword.Text;
        await StaffSignInAsync(_newPassword.Text);
    }

    /// <summary>
    /// Prepares the activation from the enrolment's registration; the firm's books are copied.
    /// A staff sign-in carries no owner login, so Program applies none on this PC.
    /// </summary>
    private async Task PrepareStaffAsync(DesktopCloudStaffSignIn signIn)
    {
        var prepared = await _activation.PrepareFromStaffEnrollmentAsync(_address.Text.Trim(), signIn, _staffUser.Text, _enrolled!.Registration);
        if (!prepared.Success) { ShowError(prepared.Error); return; }
        CloudActivationSession.Pending = prepared.Value!;
        _busy = false;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>Switches between the owner's sign-in and the staff invite, before any step has begun.</summary>
    private void SwitchStaffInvite()
    {
        if (_busy) return;
        var staff = _step != Step.StaffInvite;
        _step = staff ? Step.StaffInvite : Step.SignIn;
        foreach (var control in _ownerControls) control.Visible = !staff;
        foreach (var control in _inviteControls) control.Visible = staff;
        _title.Text = staff
            ? "Set up this PC with the staff invite the shop's owner gave you."
            : "Sign in with the Meltedex Cloud account the shop's phone uses.";
        _staffInvite.Text = staff ? "Sign in as the owner instead" : "Set up with a staff invite";
        _continue.Text = staff ? "Set up this PC" : "Sign in";
        _message.Text = "";
        (staff ? _inviteCode : _account).Focus();
    }

    private void ShowChoices(Step step, string caption, IEnumerable<string> rows)
    {
        _step = step;
        _staffInvite.Visible = false;
        _choiceCaption.Text = caption;
        _choices.Items.Clear();
        foreach (var row in rows) _choices.Items.Add(row);
        _choices.SelectedIndex = _choices.Items.Count > 0 ? 0 : -1;
        _choiceCaption.Visible = _choices.Visible = true;
        _continue.Text = "Continue";
        _message.Text = "";
    }

    private void ResetToSignIn()
    {
        _step = Step.SignIn;
        _signIn = null; _firm = null; _check = null;
        _choiceCaption.Visible = _choices.Visible = false;
        _staffInvite.Visible = true;
        _continue.Text = "Sign in";
    }

    private void ShowError(string? message)
    {
        _message.ForeColor = UiKit.Danger;
        _message.Text = message ?? "";
    }

    private void SetBusy(bool busy, string? text)
    {
        _busy = busy;
        _continue.Enabled = !busy;
        _account.Enabled = _password.Enabled = !busy && _step == Step.SignIn;
        // The invite's fields are fixed once the cloud has enrolled this PC with them.
        _inviteCode.Enabled = _staffUser.Enabled = _staffPassword.Enabled = _pcName.Enabled = !busy && _enrolled is null;
        _address.Enabled = !busy && (_step == Step.SignIn || _step == Step.StaffInvite && _enrolled is null);
        _newPassword.Enabled = _newPasswordAgain.Enabled = _staffInvite.Enabled = !busy;
        UseWaitCursor = busy;
        if (text is not null) { _message.ForeColor = UiKit.TextMuted; _message.Text = text; }
    }
}
