/*
 * Sets this PC up from a Meltedex Cloud account before the program opens, for the "Cloud" and
 * "Cloud trial" start choices. The owner signs in with the account's mobile number (or e-mail) and
 * password, or first creates the account in CloudSignupForm when StartWithSignup is set. The
 * dialog then walks CloudActivationService's steps in order: pick the firm when the account has
 * several, check what the firm's plan allows (which device this PC replaces, and consent to copy
 * books that have already begun), and register this PC. The prepared activation, with the owner
 * login the sign-in collected, is left in CloudActivationSession.Pending for Program to finish
 * after the database opens, and the dialog closes with OK. Nothing local is written here.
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
    private readonly ListBox _choices;
    private readonly Label _choiceCaption;
    private readonly Button _continue;
    private readonly Label _message;
    private Step _step = Step.SignIn;
    private CloudSignInResult? _signIn;
    private CloudFirmChoice? _firm;
    private CloudActivationCheck? _check;
    private bool _busy;

    private enum Step { SignIn, Firm, Device }

    /// <summary>Opens the cloud sign-up first, then signs in with the account it made.</summary>
    public bool StartWithSignup { get; init; }

    public CloudActivationForm()
    {
        Text = "Start with Meltedex Cloud · क्लाउड से शुरू करें";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(520, 520);
        BackColor = Color.White;

        Label Caption(string text, int top) => new() { Text = text, Left = 24, Top = top, AutoSize = true, ForeColor = UiKit.TextMuted };
        var title = new Label
        {
            Text = "Sign in with the Meltedex Cloud account the shop's phone uses.",
            Left = 24, Top = 16, Width = 472, Height = 40, Font = new Font("Segoe UI Semibold", 11F), ForeColor = UiKit.TextDark,
        };
        _account = new TextBox { Width = 472, PlaceholderText = "Mobile number (or the account's e-mail)" };
        _password = new TextBox { Width = 472, UseSystemPasswordChar = true, PlaceholderText = "Password" };
        _address = new TextBox { Width = 472, Text = DefaultCloudAddress, Font = new Font("Segoe UI", 9F) };
        _choiceCaption = new Label { Left = 24, Top = 268, Width = 472, Height = 20, ForeColor = UiKit.TextMuted, Visible = false };
        _choices = new ListBox { Left = 24, Top = 292, Width = 472, Height = 120, Visible = false, IntegralHeight = false };
        _continue = UiKit.Button("Sign in", 24, 424, 150, primary: true);
        var signup = UiKit.Button("Create an account", 184, 424, 170);
        var cancel = UiKit.Button("Back", 396, 424, 100);
        _message = new Label { Left = 24, Top = 470, Width = 472, Height = 44, ForeColor = UiKit.Danger };

        _continue.Click += async (_, _) => await ContinueAsync();
        signup.Click += async (_, _) => await SignupAsync();
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        AcceptButton = _continue;
        CancelButton = cancel;
        Controls.AddRange([title,
            Caption("Mobile number · मोबाइल नंबर", 64), new FieldFrame(_account) { Left = 24, Top = 86, Width = 472 },
            Caption("Password · पासवर्ड", 130), new FieldFrame(_password) { Left = 24, Top = 152, Width = 472 },
            Caption("Cloud address", 198), new FieldFrame(_address, 30) { Left = 24, Top = 220, Width = 472 },
            _choiceCaption, _choices, _continue, signup, cancel, _message]);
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

    private void ShowChoices(Step step, string caption, IEnumerable<string> rows)
    {
        _step = step;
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
        _account.Enabled = _password.Enabled = _address.Enabled = !busy && _step == Step.SignIn;
        UseWaitCursor = busy;
        if (text is not null) { _message.ForeColor = UiKit.TextMuted; _message.Text = text; }
    }
}
