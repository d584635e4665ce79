/*
 * Builds the main window's top bar and handles the per-user, licence and financial-year events of
 * the running shell. BuildTopBar creates one hidden or visible host panel per status pill, docks
 * them to the right and keeps the firm name refitted as they change. A one-minute timer started by
 * StartLicenseStatusMonitoring calls RefreshLicenseStatus, which redraws the pills and routes a
 * blocked or newly read-only licence to the handlers that renew, close or restart. LockScreen and
 * SwitchUser share _skipCloseDirtyPrompt and Next with the licence paths, so whoever closes the
 * form can tell a sign-in from a plain exit.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;
using UiKit = Meltedex.Billing.UI.Common.UiKit;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms.VisualStyles;

namespace Meltedex.Billing.UI.Forms;

public partial class MainForm : Form
{
    Panel BuildTopBar()
    {
        _topbar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 56,
            BackColor = Color.White,
        };
        // Draws a one-pixel divider on the bar's last pixel row; Height - 1 is used because a line
        // at Height would fall outside the client area.
        _topbar.Paint += (_, e) =>
        {
            using var border = new Pen(UiKit.Divider);
            e.Graphics.DrawLine(border, 0, _topbar.Height - 1, _topbar.Width, _topbar.Height - 1);
        };

        _companyLabel = new Label
        {
            Text = "Home",
            Tag = "EnglishOnly",
            ForeColor = UiKit.TextDark,
            Font = new Font("Segoe UI Semibold", 14),
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(12, 0, 0, 0),
            UseMnemonic = false,
        };
        // Starts hidden and fills the leftover width of its column, with the ellipsis cutting a
        // firm name that is too long.
        _firmChip = new Label
        {
            Text = _session.CurrentCompany?.Name ?? "",
            Tag = "EnglishOnly",
            ForeColor = UiKit.TextMuted,
            Font = new Font("Segoe UI", 11),
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            Height = 26,
            AutoSize = false,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Padding = new Padding(14, 0, 0, 0),
            UseMnemonic = false,
            Visible = false,
        };

        _userLabel = new UserChip { Text = UserLine(), Tag = "EnglishOnly", Dock = DockStyle.Right };
        // Adds 14 logical pixels of slack to the chip's own width, scaled by DPI; at 144 DPI that
        // is 14 * 144 / 96 = 21 pixels.
        _userLabel.Width = _userLabel.PreferredChipWidth() +
            (int)(14 * DeviceDpi / 96f);
        _topbarTips.SetToolTip(_userLabel, UserDetail());
        _userLabel.Click += (_, _) => ShowUserMenu(_userLabel);
        // Space opens the same menu as a click; the key is marked handled and suppressed so it
        // does not reach the control's default key handling as well.
        _userLabel.KeyDown += (_, e) => { if (e.KeyCode == Keys.Space) { e.Handled = e.SuppressKeyPress = true; ShowUserMenu(_userLabel!); } };

        var searchHint = new Label
        {
            Text = GlobalSearchCaption(),
            Dock = DockStyle.Right,
            Width = 190,
            Cursor = Cursors.Hand,
            ForeColor = UiKit.Accent,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI Semibold", 10.5f),
            UseMnemonic = false,
            AutoEllipsis = true,
        };
        _globalSearchHint = searchHint;
        _topbarTips.SetToolTip(searchHint, UiLocalizer.Bilingual("Common_Search", "Navigation") + " (Ctrl+K)");
        searchHint.Click += (_, _) => OpenCommandPalette();

        // Ask Meltedex — the AI chat pill.
        var askHost = new Panel
        {
            Dock = DockStyle.Right,
            Width = 150,
            BackColor = Color.White,
            Padding = ChipPadding,
            Visible = _session.Can("Reports", PermissionAction.View),
        };
        _askHost = askHost;
        var askButton = new TopBarPill
        {
            Text = "Ask Meltedex",
            Leading = "✨",
            Badge = "AI",
            AccessibleName = "Ask Meltedex",
            Tag = "EnglishOnly",
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(0x4F, 0x46, 0xE5),
            GradientTo = Color.FromArgb(0xA8, 0x55, 0xF7),
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 10.5f),
        };
        _askButton = askButton;
        askButton.FlatAppearance.BorderSize = 0;
        askButton.Click += (_, _) => AiAssistantShortcut.Toggle();
        askHost.Controls.Add(askButton);
        // Sizes the host to the pill's preferred width plus the host padding, so the pill never
        // gets clipped by the padding.
        askHost.Width = askButton.PreferredPillWidth() + askHost.Padding.Horizontal;
        _topbarTips.SetToolTip(askButton, "Ask about sales, stock and payments");

        var updateHost = new Panel
        {
            Dock = DockStyle.Right,
            Width = 150,
            BackColor = Color.White,
            Padding = ChipPadding,
            Visible = false,
        };
        _updateHost = updateHost;
        _updateButton = new TopBarPill
        {
            Tag = "EnglishOnly",
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI Semibold", 10.5f),
            TabStop = false,
        };
        _updateButton.FlatAppearance.BorderSize = 1;
        _updateButton.Click += async (_, _) => await RunUpdateAction();
        // GetService returns null when no update service is registered, so _updates may be null
        // from here on.
        _updates = Program.Services?.GetService<DesktopUpdateService>();
        updateHost.Controls.Add(_updateButton);

        // Message Status.
        var messageStatusHost = new Panel
        {
            Dock = DockStyle.Right,
            Width = 120,
            BackColor = Color.White,
            Padding = ChipPadding,
        };
        _messageStatusHost = messageStatusHost;
        // Starts in the red style; ApplyMessageStatusChrome below restyles it from the current
        // message status.
        _messageStatusButton = new TopBarPill
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(254, 242, 242),
            ForeColor = Color.FromArgb(185, 28, 28),
            Font = new Font("Segoe UI Semibold", 10.5f),
            TabStop = false,
            Dot = true,
            Text = "WhatsApp",
        };
        messageStatusHost.Controls.Add(_messageStatusButton);
        _messageStatusButton.FlatAppearance.BorderColor = Color.FromArgb(254, 202, 202);
        _messageStatusButton.FlatAppearance.BorderSize = 1;
        _messageStatusButton.Click += (_, _) => ShowCloudSyncStatus(
            BridgeMessageStrings.MessageStatusTip, _messageStatus.Detail);

        // Licence status, hidden until there is something to show.
        var licenseStatusHost = new Panel
        {
            Dock = DockStyle.Right,
            Width = 132,
            BackColor = Color.White,
            Padding = ChipPadding,
            Visible = false,
        };
        _licenseStatusHost = licenseStatusHost;
        _licenseStatusButton = new TopBarPill
        {
            Tag = "EnglishOnly",
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(255, 251, 235),
            ForeColor = Color.FromArgb(180, 83, 9),
            Font = new Font("Segoe UI Semibold", 10.5f),
            Cursor = Cursors.Hand,
            TabStop = false,
            UseMnemonic = false,
        };
        _licenseStatusButton.FlatAppearance.BorderColor = Color.FromArgb(253, 230, 138);
        _licenseStatusButton.FlatAppearance.BorderSize = 1;
        _licenseStatusButton.Click += (_, _) => RenewLicenceFromShell();
        licenseStatusHost.Controls.Add(_licenseStatusButton);

        // Cloud Sync, hidden until there is something to show.
        var cloudSyncHost = new Panel
        {
            Dock = DockStyle.Right,
            Width = 132,
            BackColor = Color.White,
            Padding = ChipPadding,
            Visible = false,
        };
        _cloudSyncHost = cloudSyncHost;
        _cloudSyncButton = new TopBarPill
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI Semibold", 10.5f),
            Cursor = Cursors.Hand,
            TabStop = false,
            UseMnemonic = false,
        };
        _cloudSyncButton.FlatAppearance.BorderSize = 1;
        _cloudSyncButton.Click += (_, _) => ShowCloudSyncStatus();
        cloudSyncHost.Controls.Add(_cloudSyncButton);

        // Attention (needs you) — its own host, hidden until there is work.
        var attentionHost = new Panel
        {
            Dock = DockStyle.Right,
            Width = 160,
            BackColor = Color.White,
            Padding = ChipPadding,
            Visible = false,
        };
        _attentionHost = attentionHost;
        _attentionButton = new TopBarPill
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI Semibold", 10.5f),
            Cursor = Cursors.Hand,
            TabStop = false,
            UseMnemonic = false,
            BackColor = AttentionBack,
            ForeColor = Color.FromArgb(0xB9, 0x1C, 0x1C),
        };
        _attentionButton.FlatAppearance.BorderColor = Color.FromArgb(254, 202, 202);
        _attentionButton.FlatAppearance.BorderSize = 1;
        _attentionButton.Click += (_, _) => OpenAttentionWorkspace();
        attentionHost.Controls.Add(_attentionButton);

        // Column 0 holds the sidebar toggle at a fixed width of 0, column 1 sizes to the page
        // title and column 2 gives all remaining width to the firm chip.
        var left = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            BackColor = Color.White,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
        };
        _topbarLeft = left;
        left.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0));
        left.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        left.Controls.Add(_sidebarToggle, 0, 0);
        left.Controls.Add(_companyLabel, 1, 0);
        left.Controls.Add(_firmChip, 2, 0);

        // The Fill panel is added first and the user chip last; WinForms docks from the last-added
        // control inward, so the user chip takes the far right edge and the other pills line up to
        // its left in reverse order of adding, with the left panel filling what remains.
        _topbar.Controls.Add(left);
        _topbar.Controls.Add(searchHint);
        _topbar.Controls.Add(askHost);
        _topbar.Controls.Add(updateHost);
        _topbar.Controls.Add(_attentionHost);
        _topbar.Controls.Add(cloudSyncHost);
        _topbar.Controls.Add(licenseStatusHost);
        _topbar.Controls.Add(messageStatusHost);
        _topbar.Controls.Add(_userLabel);

        _topbar.Resize += (_, _) => EnsureFirmNameFits();
        // Both pills are styled once here so the bar shows current state before the first timer
        // tick.
        ApplyMessageStatusChrome(_messageStatus);
        ApplyLicenseStatusChrome(LicenseRuntime.Current);

        // Refit the firm name whenever a right-docked pill resizes or shows/hides.
        EventHandler relevel = (_, _) =>
        {
            if (IsDisposed || Disposing) return;
            EnsureFirmNameFits();
        };
        // Runs only after every pill is added, because it subscribes to the right-docked controls
        // present at this moment, the search hint and user chip included.
        foreach (var col in _topbar.Controls.Cast<Control>().Where(c => c.Dock == DockStyle.Right))
        {
            col.SizeChanged += relevel;
            col.VisibleChanged += relevel;
        }

        return _topbar;
    }

    /// <summary>
    /// Prefers the full name, falls back to the username when the full name is null or empty, and
    /// returns an empty string when no user is signed in.
    /// </summary>
    private string UserLine()
    {
        string? fullName = _session.CurrentUser?.FullName;
        return string.IsNullOrEmpty(fullName) ? _session.CurrentUser?.Username ?? "" : fullName;
    }

    /// <summary>
    /// Set to SignIn only by the switch-user paths; every other close leaves the default value for
    /// the code that shows the form.
    /// </summary>
    public ShellNext Next { get; private set; }

    private void ShowUserMenu(Control anchor)
    {
        string caption = _session.CurrentUser?.Role?.Name + " · FY " + _session.CurrentFinancialYear?.Label;
        string name = _session.CurrentUser?.FullName ?? _session.CurrentUser?.Username ?? "";
        // Each action is posted with BeginInvoke so it runs after the menu's click handling has
        // returned instead of inside it.
        var menu = new UserMenuPopup(name, caption)
            .Add("\uE72E", "Lock", "Ctrl+L", () => BeginInvoke(new Action(LockScreen)))
            .Add("\uE748", "Switch user", null, () => BeginInvoke(new Action(SwitchUser)));
        // Disposal is posted as well, so the popup is not disposed while its own FormClosed event
        // is still running.
        menu.FormClosed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        menu.ShowUnder(anchor);
    }

    /// <summary>
    /// False whenever the current page does not implement IDirtyAware.
    /// </summary>
    private bool HasUnsavedWork => _current is IDirtyAware dirty && dirty.HasUnsavedChanges;

    internal void LockScreen()
    {
        // _locked stops a second lock request, such as a repeated Ctrl+L, from opening another
        // lock screen while one is already showing.
        if (_locked || IsDisposed) return;
        var user = _session.CurrentUser;
        if (user is null) return;

        _locked = true;
        // Read before the lock screen opens, so it reflects the page as it was when locking began.
        bool onlyThem = HasUnsavedWork;
        try
        {
            var auth = Program.Services.GetRequiredService<AuthService>();
            var bridge = new LockBridge
            {
                Username = user.Username,
                Name = string.IsNullOrWhiteSpace(user.FullName) ? user.Username : user.FullName,
                Firm = _session.CurrentCompany?.Name ?? "Meltedex Billing",
                HasPin = auth.QuickPinUsernames().Contains(user.Username, StringComparer.OrdinalIgnoreCase),
                OnlyThem = onlyThem,
            };
            var screen = Screen.FromControl(this);
            using var lockForm = new LockScreenForm(Program.Services, bridge, screen);
            // The main window is hidden only once the lock form is on screen, so the desktop is
            // never left uncovered in between.
            lockForm.Shown += (_, _) =>
            {
                if (!IsDisposed) Hide();
            };
            lockForm.ShowDialog();
            switch (lockForm.Outcome)
            {
                case LockOutcome.Unlocked:
                    Show();
                    Activate();
                    if (_current != null) QueueEmbeddedWebViewFocus(_current);
                    return;
                // Closing for a user switch skips the unsaved-changes prompt and leaves Next as
                // SignIn for the code that shows the shell.
                case LockOutcome.SwitchUser:
                    Next = ShellNext.SignIn;
                    _skipCloseDirtyPrompt = true;
                    Close();
                    return;
                // Any other outcome shows the window again and closes it without setting Next or
                // skipping the dirty prompt, so the normal close path runs.
                default:
                    Show();
                    Close();
                    return;
            }
        }
        finally
        {
            // Reset in finally so an exception from the lock screen does not leave every later
            // lock request ignored.
            _locked = false;
        }
    }

    internal void SwitchUser()
    {
        if (IsDisposed) return;
        // The confirmation appears only when the current page reports unsaved changes; declining
        // keeps the user signed in.
        if (HasUnsavedWork && !UiKit.Confirm("This entry is NOT saved. Switch user and lose it?", "Not Saved · सेव नहीं"))
            return;
        Next = ShellNext.SignIn;
        // The user has already confirmed above, so the close must not ask a second time.
        _skipCloseDirtyPrompt = true;
        Close();
    }

    private string UserDetail() =>
        $"{_session.CurrentUser?.FullName}, {_session.CurrentUser?.Role?.Name}, FY {_session.CurrentFinancialYear?.Label}";

    /// <summary>
    /// Moves the company into the next financial year only after today's date has passed the
    /// current year's end date; before that, or with no company or year, it returns at once.
    /// </summary>
    private void KeepFinancialYearCurrent()
    {
        var year = _session.CurrentFinancialYear;
        var company = _session.CurrentCompany;
        if (year == null || company == null || DateTime.Today <= year.EndDate.Date || IsDisposed) return;

        try
        {
            var companies = Program.Services.GetRequiredService<CompanyService>();
            // A null result from the roll-over means nothing was created, and the session keeps
            // its year.
            if (companies.RollOverFinancialYear(company.Id) == null) return;
            var current = companies.GetCurrentFinancialYear(company.Id);
            // Nothing changes when the lookup still returns the same year, so no toast is shown on
            // repeated ticks.
            if (current == null || current.Id == year.Id) return;

            // The session, the user chip text and its tooltip, and the sidebar are all updated
            // together so each shows the new year label; the toast stays for 8000 ms.
            _session.CurrentFinancialYear = current;
            if (_userLabel != null)
            {
                _userLabel.Text = UserLine();
                _topbarTips.SetToolTip(_userLabel, UserDetail());
            }
            PublishSidebar();
            UiKit.Toast(this, "Bills now go into the new financial year " + current.Label + ".",
                UiKit.Success, "New financial year · नया वित्त वर्ष", 8000, null);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed so a failed roll-over does not stop the timer tick
            // that called it.
            UiErrorReporter.Log(ex, "Move into the new financial year");
        }
    }

    private void StartLicenseStatusMonitoring()
    {
        // Interval is in milliseconds, so 60000 gives one check per minute; each tick refreshes
        // the licence first and then checks the financial year.
        _licenseStatusTimer ??= new System.Windows.Forms.Timer { Interval = 60000 };
        _licenseStatusTimer.Tick += (_, _) =>
        {
            RefreshLicenseStatus();
            KeepFinancialYearCurrent();
        };
        _licenseStatusTimer.Start();
        // Posts one immediate refresh so the licence pill does not wait a full minute for its
        // first update.
        BeginInvoke(new Action(RefreshLicenseStatus));
    }

    private void RefreshLicenseStatus()
    {
        // The handlers below open modal message boxes, which keep pumping messages so the timer
        // can tick again; this flag drops those nested refreshes until the current one finishes.
        if (_licenseStatusRefreshBusy || IsDisposed || Disposing) return;
        _licenseStatusRefreshBusy = true;
        try
        {
            // The status is captured before refreshing so a change from Full to ReadOnly during
            // this tick can be detected.
            var before = LicenseRuntime.Current;
            var now = LicenseGate.RefreshAccess(null);
            ApplyLicenseStatusChrome(now);
            RefreshAttentionPill();
            // A blocked licence is handled first and ends the refresh, whatever the previous mode
            // was.
            if (now.Mode == LicenseAccessMode.Blocked)
            {
                HandleLicenceBlocked(now);
                return;
            }
            // Only a change from Full to ReadOnly on this tick triggers a prompt; staying
            // read-only on later ticks does not repeat it.
            if (before.Mode == LicenseAccessMode.Active && now.Mode == LicenseAccessMode.ReadOnlyGrace)
            {
                if (now.IsCloudSubscription)
                {
                    HandleCloudAccessEndedWhileRunning();
                    return;
                }
                HandleLicenceExpiredWhileRunning(now);
            }
        }
        finally
        {
            _licenseStatusRefreshBusy = false;
        }
    }

    private void HandleLicenceExpiredWhileRunning(LicenseAccessStatus status)
    {
        // The shell stays open only when the user picks Yes and renewal succeeds; No, or a failed
        // renewal, falls through to a read-only restart.
        if (MessageBox.Show(this,
                "The licence expired while Meltedex Billing was open.\n\nThe current licence can no longer save changes. Renew now, or reopen in read-only mode. Reports, backup and licence renewal remain available after expiry.\n\nIf an entry is unfinished, renew now to preserve and save it.\n\nऐप खुला रहते लाइसेंस समाप्त हो गया। अभी नवीनीकरण करें, या केवल देखने के मोड में दोबारा खोलें।",
                "Licence expired · लाइसेंस समाप्त",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) == DialogResult.Yes
            && LicenseGate.TryRenew(this))
        {
            ApplyLicenseStatusChrome(LicenseRuntime.Current);
            return;
        }
        RestartAfterLicenceChange("Meltedex Billing will reopen in read-only mode. Any unfinished entry cannot be saved and will be discarded.");
    }

    private void HandleCloudAccessEndedWhileRunning()
    {
        RestartAfterLicenceChange("Cannot save changes. Connect to the internet and open Cloud Account to check access. Your saved data is safe.\n\nMeltedex Billing will reopen in read-only mode. Any unfinished entry cannot be saved and will be discarded.\nट्रेडो बिलिंग केवल देखने के मोड में दोबारा खुलेगा।");
    }

    private void HandleLicenceBlocked(LicenseAccessStatus status)
    {
        // The timer is stopped first so no further tick can raise another licence dialog while
        // this one is open or the form is closing.
        _licenseStatusTimer?.Stop();
        // A detected clock rollback closes the app without offering renewal, since the user is
        // told to correct the date and time first.
        if (status.ClockRollbackDetected)
        {
            MessageBox.Show(this,
                (status.Error ?? "The computer clock could not be verified.") +
                "\n\nCorrect the Windows date and time, then reopen Meltedex Billing. Your saved business data is unchanged.",
                "Check computer date and time", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _skipCloseDirtyPrompt = true;
            Close();
            return;
        }

        MessageBox.Show(this,
            (status.Error ?? "The licence is no longer valid.") +
            "\n\nRenew the licence to continue. Your saved business data is unchanged.\nजारी रखने के लिए लाइसेंस नवीनीकरण करें। आपका सहेजा हुआ डेटा सुरक्षित है।",
            "Licence renewal required · लाइसेंस नवीनीकरण", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // A successful renewal restarts the app; otherwise the shell closes without the
        // unsaved-changes prompt.
        if (LicenseGate.TryRenew(this))
        {
            RestartAfterLicenceChange("Licence renewed. Meltedex Billing will reopen.");
            return;
        }
        _skipCloseDirtyPrompt = true;
        Close();
    }

    private void RenewLicenceFromShell()
    {
        // Captured before renewing because renewal changes the runtime state; only a shell that
        // was read-only needs a restart to regain full access.
        bool wasReadOnly = LicenseRuntime.IsReadOnly;
        if (!LicenseGate.TryRenew(this)) return;
        ApplyLicenseStatusChrome(LicenseRuntime.Current);
        if (wasReadOnly)
            RestartAfterLicenceChange("Licence renewed. Meltedex Billing will reopen with full access.");
    }

    /// <summary>
    /// Shows the message, suppresses the unsaved-changes prompt, asks Program to restart the
    /// desktop app and then closes this window, in that order.
    /// </summary>
    private void RestartAfterLicenceChange(string message)
    {
        MessageBox.Show(this, message, "Meltedex Billing", MessageBoxButtons.OK, MessageBoxIcon.Information);
        _skipCloseDirtyPrompt = true;
        Program.RestartDesktop();
        Close();
    }

    internal static string ShortVersion()
    {
        var version = typeof(MainForm).Assembly.GetName().Version;
        // Keeps Major.Minor.Build and drops the revision part; returns an empty string when the
        // assembly has no version.
        return version is null ? "" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    /// <summary>
    /// Treats a missing service provider or missing services as not requiring sign-in.
    /// </summary>
    static bool CloudSignInRequired()
    {
        try
        {
            var services = Program.Services;
            if (services == null) return false;
            var service = services.GetService<CloudAccountService>();
            var status = service?.Status();
            // Counts as paused only when the sync status service exists and reports
            // PausedForSignIn as true.
            bool pausedForSignIn = services.GetService<CloudSyncStatusService>()
                ?.Current.PausedForSignIn == true;
            return CloudSignInNeed.Required(status, pausedForSignIn);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
                                   or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
