/*
 * Builds and runs the activation or renewal dialog. The constructor lays out one single-column
 * card from top to bottom: a title, a subtitle, an optional panel with the current licence, a
 * hidden trial card, the machine ID row, the key box, the error label and the action buttons.
 * Three paths close the dialog with OK: a valid key saved through LicenseGate, a trial completed
 * in DesktopTrialForm, or nothing at all if the user exits. The trial card starts hidden and is
 * revealed by a trial-availability check, which may answer before or after the form is shown, or
 * by StartTrialOnShow.
 */
using System.Diagnostics;
using System.Drawing;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms;

public sealed class ActivationForm : Form
{
    private readonly string _machineId;
    private readonly SupportChannels _support;
    private readonly TextBox _key;
    private readonly Label _error;
    private readonly TableLayoutPanel _trialCard;
    private Button? _whatsApp;
    private Label? _subtitle;

    /// <summary>
    /// True when the user explicitly chose to start a trial. Once the form is shown, the
    /// trial card is revealed and the trial dialog opens without a further click.
    /// </summary>
    public bool StartTrialOnShow { get; init; }

    /// <summary>
    /// Uses this PC's fingerprint, no reason and no licence. The trial check is an
    /// already-completed false, so the trial card is never revealed by the check.
    /// </summary>
    public ActivationForm() : this(MachineFingerprint.Current(), null, null, () => Task.FromResult(false)) { }

    /// <summary>
    /// <paramref name="reason"/> is shown as the message below the key box. When no
    /// licence is present, the online 30-day trial is offered here too.
    /// </summary>
    public ActivationForm(
        string machineId,
        string? reason,
        Meltedex.Billing.Core.LicenseAccessStatus? currentLicence = null,
        Func<Task<bool>>? trialOffered = null)
    {
        _machineId = machineId;
        // The WhatsApp number and the message links come from the plan catalog snapshot.
        _support = SupportChannels.From(
            new SubscriptionPlanService(null!, null!, null!, null, null).GetCatalogSnapshot().Catalog);

        // Any licence object counts as renewing, whatever its mode. Renewing hides the trial offer
        // and changes the title and button captions.
        bool renewing = currentLicence?.License is not null;
        Text = renewing ? "Renew Meltedex Billing Licence" : "Activate Meltedex Billing";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = Color.FromArgb(247, 248, 252);
        Font = new Font("Segoe UI", 10f);

        var card = new TableLayoutPanel
        {
            ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(30, 22, 30, 22), Dock = DockStyle.Fill
        };
        Controls.Add(card);

        card.Controls.Add(Caption(
            renewing ? "Renew Meltedex Billing Licence" : "Activate Meltedex Billing",
            size: 19, style: FontStyle.Regular, color: UiKit.Primary, font: "Segoe UI Semibold"));
        card.Controls.Add(_subtitle = Caption(
            UiLocalizer.TranslateHtmlCaption(renewing
                ? "Check the current licence below, then paste the renewed activation key. No internet is required."
                : "Ask Meltedex for a free trial key, or paste a key you already have. The app then works without internet.",
                "Activation"), size: 10));

        var license = currentLicence?.License;
        if (license is not null)
        {
            // A null expiry is shown as "Perpetual". A date is formatted as day-month-year.
            string endText = currentLicence!.ExpiresOn?.ToString("dd-MM-yyyy") ?? "Perpetual";
            // Negative remaining days are clamped, so an active licence with DaysRemaining of -3
            // shows "0 day(s) remaining". Any mode other than Active or ReadOnly asks for renewal.
            string statusText = currentLicence.Mode switch
            {
                LicenseAccessMode.Active when currentLicence.ExpiresOn is not null =>
                    $"Active · {Math.Max(0, currentLicence.DaysRemaining)} day(s) remaining",
                LicenseAccessMode.Active => "Active · no expiry",
                LicenseAccessMode.ReadOnlyGrace => "Expired · read-only; books remain available",
                _ => "Renewal required"
            };
            bool hasLicenceId = !string.IsNullOrWhiteSpace(license.LicenseId);
            var details = new TableLayoutPanel
            {
                ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.FromArgb(248, 250, 252), BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(12, 8, 12, 10), Margin = new Padding(0, 10, 0, 4),
                MinimumSize = new Size(600, 0)
            };
            details.Controls.Add(Caption("Current licence", size: 10.5f, style: FontStyle.Regular, color: UiKit.TextDark, font: "Segoe UI Semibold"));
            details.Controls.Add(Caption(
                $"Customer: {license.Customer}   ·   Edition: {license.Edition}\n" +
                $"Start / issued: {license.IssuedUtc.ToLocalTime():dd-MM-yyyy}   ·   End: {endText}\n" +
                $"Status: {statusText}" +
                (hasLicenceId ? $"\nLicence ID: {license.LicenseId}" : ""),
                size: 10, color: currentLicence.Mode == LicenseAccessMode.Active ? UiKit.Success : UiKit.Danger));
            card.Controls.Add(details);
        }

        // The trial card is built in every case but is added to the layout only when no licence
        // exists.
        _trialCard = new TableLayoutPanel                 // shown only once offered
        {
            ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Visible = false,
            BackColor = Color.FromArgb(236, 248, 241),
            BorderStyle = BorderStyle.FixedSingle,
            Padding = new Padding(14, 10, 14, 12),
            Margin = new Padding(0, 12, 0, 2),
            MinimumSize = new Size(600, 0),
        };
        if (!renewing)
        {
            _trialCard.Controls.Add(Caption("Free 30-day trial", size: 11.5f, style: FontStyle.Regular, color: UiKit.TextDark, top: 0, font: "Segoe UI Semibold"));
            _trialCard.Controls.Add(Caption("Verify your mobile number by SMS and start now. No key needed.", size: 10));
            var startButton = Action("Start free trial", UiKit.Success);
            startButton.Margin = new Padding(0, 8, 0, 0);
            startButton.MinimumSize = new Size(200, 42);
            startButton.Click += (_, _) => StartTrial();
            _trialCard.Controls.Add(startButton);
            card.Controls.Add(_trialCard);
        }

        // Machine ID + action buttons
        card.Controls.Add(Caption("1. Send this Machine ID", size: 11, style: FontStyle.Regular, top: 14, font: "Segoe UI Semibold"));
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = true,
                                        Margin = new Padding(0, 4, 0, 0), MaximumSize = new Size(620, 0) };
        var idLabel = new Label
        {
            Text = machineId, AutoSize = true,
            Font = new Font("Consolas", 15f, FontStyle.Bold),
            ForeColor = UiKit.Accent,
            UseMnemonic = false,
        };
        // The frame is 24 pixels wider than the ID text at its preferred width, so the large
        // monospaced ID is never clipped.
        row.Controls.Add(new FieldFrame(idLabel, 48) { Width = idLabel.PreferredWidth + 24,
                                                       Margin = new Padding(0, 0, 10, 6) });
        var copy = Action("Copy Machine ID", UiKit.TextMuted);
        copy.Click += (_, _) =>
        {
            // On success the button caption becomes the confirmation. A clipboard failure is
            // reported in the error label instead of being thrown.
            try { Clipboard.SetText(_machineId); copy.Text = "Copied ✔"; }
            catch { _error.Text = "Could not access the clipboard. Select and copy the ID manually."; }
        };
        var waId = Action(renewing ? "Send on WhatsApp" : "Request free trial",
                          Color.FromArgb(18, 140, 74));
        // Renewal sends a general message carrying the machine ID. Otherwise a trial request is
        // sent.
        waId.Click += (_, _) => Open(renewing ? _support.WhatsAppAbout(null, _machineId, null) : _support.WhatsAppTrial(_machineId));
        _whatsApp = waId;
        row.Controls.Add(copy);
        row.Controls.Add(waId);
        card.Controls.Add(row);
        card.Controls.Add(Caption(
            $"No internet on this PC? Send the copied ID from your phone to {_support.WhatsAppDisplay}.",
            size: 9.5f, color: UiKit.TextMuted));

        // Activation key
        card.Controls.Add(Caption("2. Paste the activation key", size: 11, style: FontStyle.Regular, top: 14, font: "Segoe UI Semibold"));

        // AcceptsReturn is left at its default, so Enter in this multiline box still triggers the
        // default Activate button.
        _key = new TextBox { Width = 600, Height = 96, Multiline = true, ScrollBars = ScrollBars.Vertical, Font = FieldFrame.CodeFont, PlaceholderText = "Paste activation key here", Margin = new Padding(0, 4, 0, 0) };
        _error = new Label { AutoSize = true, MaximumSize = new Size(600, 0), ForeColor = UiKit.Danger,
                             UseMnemonic = false,
                             Margin = new Padding(0, 6, 0, 0) };
        card.Controls.Add(new FieldFrame(_key, _key.Height) { Margin = _key.Margin });
        card.Controls.Add(_error);

        // Buttons: Activate | Pricing | Exit
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false,
                                            Margin = new Padding(0, 16, 0, 0) };
        var activate = Action(renewing ? "✔  Renew licence" : "✔  Activate", UiKit.Success);
        activate.MinimumSize = new Size(200, 42);
        activate.Click += (_, _) => ActivateNow();
        var pricing = Action("View plans & prices", UiKit.Primary);
        pricing.Click += (_, _) =>
        {
            // Once the window handle exists, opening the plans dialog is posted to the message
            // loop, so it starts after this click handler has returned. Without a handle it opens
            // directly.
            if (IsHandleCreated && !IsDisposed) { BeginInvoke(OpenPlansAndPricing); return; }
            OpenPlansAndPricing();
        };
        var exit = Action("Exit", UiKit.TextMuted);
        exit.Click += (_, _) => Close();
        buttons.Controls.Add(activate);
        buttons.Controls.Add(pricing);
        buttons.Controls.Add(exit);
        card.Controls.Add(buttons);

        // Enter activates the key and Escape closes the form.
        AcceptButton = activate;
        CancelButton = exit;
        // The plain "Activation key is required." reason is suppressed so a first-time user sees
        // no error. Any other reason is shown, and null shows nothing.
        _error.Text = reason == "Activation key is required." ? "" : reason ?? "";

        if (!renewing)
        {
            // no licence + online reachable = offer the trial automatically, on screen
            OfferTrialWhenAvailable(trialOffered ?? (() => DesktopTrialClient.IsAvailableAsync(TrialOrigin(), TimeSpan.FromSeconds(5), null)));
        }

        // Shown handlers run in the order they were added. The trial-check handler from
        // OfferTrialWhenAvailable, when one was added, therefore runs before the key box gets
        // focus and before the StartTrialOnShow handler.
        Shown += (_, _) => _key.Focus();
        Shown += (_, _) =>
        {
            if (!StartTrialOnShow) return;            // explicit "Start a Trial" pick: go straight to it
            ShowTrialCard(moveToCenter: true);
            // Posting StartTrial lets the Shown event finish and the form paint before the modal
            // trial dialog opens.
            BeginInvoke(StartTrial);                  // after paint, so the OTP dialog opens centred over us
        };
    }

    /// <summary>
    /// A slow network check must not hold up the form: if the answer is already known the
    /// card is shown at once, otherwise it is revealed once the form is shown and the
    /// answer lands, and the form is re-centred.
    /// </summary>
    private void OfferTrialWhenAvailable(Func<Task<bool>> check)
    {
        // A check that throws synchronously simply means no trial offer. A faulted or false answer
        // means the same.
        Task<bool> answer;
        try { answer = check(); }
        catch { return; }

        // An answer that is already complete is applied before the form is shown, so no
        // re-centring is needed.
        if (answer.IsCompleted)
        {
            if (answer.IsCompletedSuccessfully && answer.Result) ShowTrialCard(moveToCenter: false);
            return;
        }
        // The await returns control at once, so a slow check never blocks the form. The IsDisposed
        // guard covers a form closed while the answer was pending.
        Shown += async (_, _) =>
        {
            bool ok;
            try { ok = await answer; }
            catch { return; }
            if (ok && !IsDisposed) ShowTrialCard(moveToCenter: true);
        };
    }

    /// <summary>
    /// Besides revealing the card, this relabels the WhatsApp button and replaces the subtitle.
    /// Re-centring is needed only when the form is already on screen, because the card makes the
    /// auto-sized form grow.
    /// </summary>
    private void ShowTrialCard(bool moveToCenter)
    {
        _trialCard.Visible = true;
        if (_whatsApp is not null) _whatsApp.Text = "Request on WhatsApp";
        if (_subtitle is not null)
        {
            _subtitle.Text = "Start a free trial now, or paste a key you already have. The app then works without internet.";
        }
        if (moveToCenter) CenterToScreen();
    }

    /// <summary>The trial service's origin: "Licensing:Origin" in the app settings, else the public service.</summary>
    private static string TrialOrigin() => Program.LoadSettings()["Licensing:Origin"] ?? DesktopTrialClient.DefaultOrigin;

    private void StartTrial()
    {
        // The trial dialog is modal and owned by this form. Any result other than OK leaves this
        // form open and unchanged.
        using var form = new DesktopTrialForm(TrialOrigin(), _machineId);
        if (form.ShowDialog(this) != DialogResult.OK) return;

        // The shop name verified for the trial becomes the setup wizard's default.
        FirstRunPrefill.RememberTrialShopName(form.StartedShopName);

        UiKit.Info(
            "Your 30-day free trial has started. Meltedex Billing now works on this PC without internet.",
            "Trial started ✔");
        // Setting OK and closing tells the caller that a licence or trial now exists.
        DialogResult = DialogResult.OK;
        Close();
    }

    private void ActivateNow()
    {
        // Validation and saving happen in one call. On failure the error is shown and the form
        // stays open so the key can be corrected.
        var result = LicenseGate.ValidateAndSave(_key.Text, _machineId);
        if (!result.IsValid) { _error.Text = result.Error!; return; }

        // The expiry here is text. A non-empty value is shown as the end date, and a null or empty
        // value as perpetual.
        string window = result.License!.ExpiresOn is { Length: > 0 } ? "\nValid until: " + result.License.ExpiresOn : "\nPerpetual license";
        UiKit.Info($"Meltedex Billing activated for {result.License.Customer}.\nEdition: {result.License.Edition}{window}",
                      "Activated ✔");
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Open(string url)
    {
        // UseShellExecute hands the link to the system's default handler. Any failure is reported
        // in the error label with the number to contact manually.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { _error.Text = "WhatsApp could not be opened here. Send your Machine ID to " + _support.WhatsAppDisplay + "."; }
    }

    /// <summary>
    /// The 620-pixel maximum width makes long text wrap, and turning off mnemonics keeps an
    /// ampersand literal. The top argument is added to the usual 3-pixel top margin, so 14 gives
    /// 17.
    /// </summary>
    private static Label Caption(string text, float size, FontStyle style = FontStyle.Regular, Color? color = null, int top = 0, string font = "Segoe UI") => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(620, 0),
        UseMnemonic = false,
        Font = new Font(font, size, style), ForeColor = color ?? UiKit.TextDark,
        Margin = new Padding(0, top + 3, 0, 3)
    };

    /// <summary>
    /// Every action button is a flat, borderless, auto-sized button in the given colour with white
    /// text, at least 120 by 40 pixels.
    /// </summary>
    private static Button Action(string text, Color color) => new ModernButton
    {
        Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        MinimumSize = new Size(120, 40), Padding = new Padding(10, 2, 10, 2),
        FlatStyle = FlatStyle.Flat, BackColor = color, ForeColor = Color.White,
        Font = new Font("Segoe UI Semibold", 10f), UseMnemonic = false,
        Margin = new Padding(0, 0, 8, 6),
        FlatAppearance = { BorderSize = 0 },
        Cursor = Cursors.Hand,
    };

    private void OpenPlansAndPricing()
    {
        try
        {
            using var form = new Tools.PlansPricingBlazorForm(Program.Services);
            form.ShowDialog(this);
        }
        catch (Exception ex)
        {
            // Any failure to build or show the plans dialog is reported through UiErrorReporter
            // and shown as an error message, so it never escapes the click handler.
            UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Could not open Plans & Pricing"),
                "Problem");
        }
    }
}
