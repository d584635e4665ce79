/*
 * Hosts two Blazor pages inside native windows and turns events from their bridge objects into
 * dialog results. Each form subscribes to its bridge in the constructor. When an event fires, the
 * form closes itself on the UI thread, using BeginInvoke if the event arrives on another thread.
 * The login form keeps pushing keyboard focus into the WebView2, and through script into the
 * loginUser element, until the window holds focus or about three seconds pass. The lock form fills
 * a screen's working area. Its Outcome records which bridge event ended it, and stays Exit if it
 * closes any other way.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Web.WebView2.WinForms;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms;

public enum LockOutcome { Unlocked, SwitchUser, Exit }

/// <summary>Session ↔ Blazor bridge for the lock: current user, unlock and switch-user requests.
/// Events may cross threads → the lock screen marshals them onto the UI thread.</summary>
public sealed class LockBridge
{
    public required string Username { get; init; }
    public required string Name { get; init; }
    public required string Firm { get; init; }
    public bool HasPin { get; init; }
    public bool OnlyThem { get; init; }   // sole active user → Switch user disabled

    public event Action? Unlocked, SwitchRequested;

    public void Unlock() => Unlocked?.Invoke();
    /// <summary>
    /// When OnlyThem is true, a switch request is dropped silently, so the lock screen stays open
    /// and Outcome is unchanged.
    /// </summary>
    public void RequestSwitch() { if (!OnlyThem) SwitchRequested?.Invoke(); }
}

/// <summary>The login's Blazor host.</summary>
public sealed class LoginBlazorForm : Form
{
    private WebView2? _browser;
    /// <summary>
    /// Created once per form and passed to the Login component as its Host parameter; Dispose
    /// unsubscribes from it.
    /// </summary>
    private readonly LoginBridge _bridge = new();

    public LoginBlazorForm(IServiceProvider services)
    {
        Text = "Meltedex Billing — Login";
        ClientSize = new Size(960, 700); MinimumSize = new Size(760, 620);
        StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = false; MaximizeBox = false;
        var host = new BlazorWebView { Dock = DockStyle.Fill, HostPage = "wwwroot\\index.html", Services = services };
        host.RootComponents.Add<Login>("#app", new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(host);
        host.BlazorWebViewInitialized += (_, e) =>
        {
            _browser = e.WebView;
            // Focus is claimed again once CoreWebView2 exists, because until then CoreWebView2 is
            // null, the script call is skipped, and only the native control receives focus.
            _browser.CoreWebView2InitializationCompleted += (_, _) => TakeKeyboardFocus();
            TakeKeyboardFocus();
        };
        Shown += (_, _) => { TakeKeyboardFocus(); StartFocusRetry(); };
        // Re-focuses the user field whenever the window comes back to the front.
        Activated += (_, _) => TakeKeyboardFocus();
        _bridge.Succeeded += OnSucceeded; _bridge.Cancelled += OnCancelled;
    }

    private void StartFocusRetry()
    {
        var attempts = 0;
        // With 120 ms ticks and a cap of 25 attempts, the loop gives up after roughly 3 seconds
        // (25 × 120 ms).
        var timer = new System.Windows.Forms.Timer { Interval = 120 };
        timer.Tick += (_, _) =>
        {
            attempts++;
            // The timer stops and disposes itself here, either because the form is gone or on the
            // 26th tick, even if focus was never gained.
            if (IsDisposed || attempts > 25) { timer.Stop(); timer.Dispose(); return; }
            if (!ContainsFocus) UiKit.ClaimForeground(this);
            TakeKeyboardFocus();
            // The loop ends only when the window has focus and the WebView exists, so focus gained
            // before initialization keeps it running.
            if (ContainsFocus && _browser is not null) { timer.Stop(); timer.Dispose(); }
        };
        timer.Start();
    }

    private void TakeKeyboardFocus()
    {
        try
        {
            if (_browser is not null)
            {
                ActiveControl = _browser; _browser.Focus();
                // The script result is not awaited; the element is focused only if the page has
                // already rendered it.
                _ = _browser.CoreWebView2?.ExecuteScriptAsync("(function(){var u=document.getElementById('loginUser');if(u){window.focus();u.focus();}})()");
            }
            else if (Controls.Count > 0) Controls[0].Focus();
        }
        catch (ObjectDisposedException) { }
    }

    private void OnSucceeded()
    {
        void Complete() { DialogResult = DialogResult.OK; Close(); }
        // Setting DialogResult ends a modal form; BeginInvoke queues this on the UI thread without
        // waiting.
        if (InvokeRequired) { BeginInvoke(Complete); return; }
        Complete();
    }

    private void OnCancelled()
    {
        void Cancel() { DialogResult = DialogResult.Cancel; Close(); }
        if (InvokeRequired) { BeginInvoke(Cancel); return; }
        Cancel();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _bridge.Succeeded -= OnSucceeded; _bridge.Cancelled -= OnCancelled; }
        base.Dispose(disposing);
    }
}

/// <summary>The lock/unlock screen: a borderless Blazor takeover of the given screen's working area.
/// Outcome tells the caller what to do next: Unlocked resumes the session; SwitchUser → login;
/// otherwise exit.</summary>
public sealed class LockScreenForm : Form
{
    /// <summary>Standalone evaluation harness — builds the real LockScreenForm with a demo user on the primary
    /// screen, so the takeover can be reviewed without an interrupted session.</summary>
    public static LockScreenForm CreateForEvaluation(IServiceProvider services)
        => new(services, new LockBridge { Username = "admin", Name = "Demo User", Firm = "Sample Mart", HasPin = true }, Screen.PrimaryScreen!);

    public LockOutcome Outcome { get; private set; } = LockOutcome.Exit;

    public LockScreenForm(IServiceProvider services, LockBridge bridge, Screen screen)
    {
        Text = "Meltedex Billing — Locked";
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual;
        // The working area excludes the taskbar, and ShowInTaskbar keeps the window reachable from
        // it.
        Bounds = screen.WorkingArea; BackColor = Color.FromArgb(13, 23, 48);
        ShowInTaskbar = true; KeyPreview = true;

        var host = new BlazorWebView { Dock = DockStyle.Fill, HostPage = "wwwroot\\index.html", Services = services };
        host.RootComponents.Add<LockScreen>("#app", new Dictionary<string, object?> { ["Host"] = bridge });
        Controls.Add(host);

        // Whichever bridge event fires first sets Outcome and closes the form through Finish.
        bridge.Unlocked += () => Finish(LockOutcome.Unlocked);
        bridge.SwitchRequested += () => Finish(LockOutcome.SwitchUser);

        host.BlazorWebViewInitialized += (_, e) => e.WebView.CoreWebView2InitializationCompleted += (_, _) =>
        {
            Activate(); e.WebView.Focus(); // keystrokes must reach the PIN box from the first tick
        };
        Shown += (_, _) =>
        {
            UiKit.ClaimForeground(this);
        };
    }

    private void Finish(LockOutcome outcome)
    {
        // DialogResult is OK for every outcome, so callers must read Outcome to tell unlock,
        // switch and exit apart.
        if (InvokeRequired) { BeginInvoke(() => { Outcome = outcome; DialogResult = DialogResult.OK; Close(); }); return; }
        Outcome = outcome; DialogResult = DialogResult.OK; Close();
    }
}
