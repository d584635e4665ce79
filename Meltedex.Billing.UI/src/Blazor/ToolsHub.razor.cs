/*
 * Builds the Tools page's state and its list of cards. The required ToolsActions parameter
 * supplies the status lines, and together with the licence and the company's lock date it decides
 * which cards appear. Every card press goes through Do to Actions.RunAsync, and one page-wide busy
 * key lets only one action run at a time. OnInitialized looks up the optional DesktopUpdateService
 * and re-renders the page whenever that service raises Changed; Dispose drops the subscription
 * again. OnAfterRenderAsync focuses the root element on the first render, which needs the render
 * tree to have captured _root first.
 */
using Microsoft.AspNetCore.Components;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// The retailer-facing Tools centre. Everything here is about keeping the
/// shop's own data safe and how it reaches Google Drive; none of it an
/// administrative back office.
///
/// The page is a thin view over <see cref="ToolsActions"/>: the actions and
/// what they do are defined once, there, and this component only decides how
/// they are laid out and when a button is busy (Standard 8) - so a second
/// tap while a backup is in flight does nothing.
/// </summary>
public partial class ToolsHub : ComponentBase, IDisposable
{
    /// <summary>
    /// Must be set by the parent. Groups and Do read it without a null check.
    /// </summary>
    [EditorRequired]
    [Parameter]
    public ToolsActions Actions { get; set; } = null!;

    /// <summary>
    /// Card copy follows the one shared language setting.
    /// </summary>
    private static bool SecondLanguage =>
        UiLocalizer.CurrentLanguageCode != "en";

    /// <summary>
    /// Filled by the render tree's root div and usable only after the first render, which is why
    /// focusing waits for OnAfterRenderAsync.
    /// </summary>
    private ElementReference _root;
    /// <summary>
    /// Key of the card whose action is running, or null when idle. One value for the whole page is
    /// what disables every card, not just the one pressed.
    /// </summary>
    private string? _busyKey;

    // The desktop self-updater gets a check button and a status line here.
    private DesktopUpdateService? _updates;
    /// <summary>
    /// _checking is true only while CheckForUpdates awaits the service. _checked stays true once
    /// any check has finished, and it lets the idle line switch from empty to the up-to-date text.
    /// </summary>
    private bool _checking;
    private bool _checked;

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Focus is taken only on the first render, so later re-renders from busy changes or update
        // events don't pull focus back from a control the user moved to.
        if (first) await _root.FocusAsync();
    }

    protected override void OnInitialized()
    {
        // If Program.Services is null or lacks the service, _updates stays null and the render
        // tree leaves out the update line and its button.
        _updates = Program.Services?.GetService(typeof(DesktopUpdateService)) as DesktopUpdateService;
        // Pairs with the unsubscribe in Dispose; without that, the service's event would keep a
        // reference to this component after the page closes.
        if (_updates is not null) _updates.Changed += OnUpdateChanged;
    }

    /// <summary>
    /// Changed can be raised from the thread-pool work that CheckForUpdates starts, so InvokeAsync
    /// routes the re-render onto the renderer's context. The state argument is unused because the
    /// render tree reads _updates.State afresh.
    /// </summary>
    private void OnUpdateChanged(DesktopUpdateState state) =>
        InvokeAsync(StateHasChanged);

    /// <summary>
    /// What the update line says right now. Failures stay quiet: a shop that cannot
    /// reach the update server must never see scary text about it.
    /// </summary>
    private string UpdateLine(DesktopUpdateState state) => state.Stage switch
    {
        DesktopUpdateStage.Downloading => FormatText(
            "Update_ToolsDownloading", new object[] { state.Version, state.Percent }),
        DesktopUpdateStage.Ready => FormatText(
            "Update_ToolsReady", new object[] { state.Version }),
        DesktopUpdateStage.Deferred => FormatText(
            "Update_ToolsStopped", Array.Empty<object>()),
        _ when _checking => FormatText("Update_Checking", Array.Empty<object>()),
        _ when _checked => FormatText("Update_UpToDate", Array.Empty<object>()),
        _ => ""
    };

    /// <summary>
    /// Blazor re-renders when a click handler first yields and again when it completes, so the line
    /// shows the checking text during the await and the finished text after it.
    /// </summary>
    private async Task CheckForUpdates()
    {
        // A press while a check is running returns at once. This guard holds even for a click that
        // arrives before the disabled button has rendered.
        if (_updates is null || _checking) return;
        _checking = true;
        try
        {
            // The true argument goes straight to the service. Task.Run keeps the service's work
            // off the renderer's thread.
            await Task.Run(() => _updates.RunAsync(true));
        }
        finally
        {
            // The finally block resets the flag even when the check throws, so the check button
            // enables again.
            _checking = false;
            _checked = true;
        }
    }

    public void Dispose()
    {
        // Undoes the subscription made in OnInitialized. There is nothing to undo when the service
        // was never found.
        if (_updates is not null) _updates.Changed -= OnUpdateChanged;
    }

    // Every card's Hindi line is the same rule applied once: show it only when
    // the shared language setting is not English-only.
    private IReadOnlyList<CardGroup> Groups()
    {
        // Three texts: not configured, configured but signed out, configured and signed in.
        var cloudState = Actions.Cloud.IsConfigured
            ? (Actions.Cloud.IsSignedIn ? "On - the daily backup also goes to your Google Drive."
                                        : "Sign in once, like WhatsApp backup.")
            : "Setup needed - press for the steps.";

        // This one licence flag drives the whole layout: which cards appear, whether they sit in
        // the main grid or under More, and whether the financial-year group exists.
        var onCloud = LicenseRuntime.Current.IsCloudSubscription;
        // A lock date is shown in dd-MM-yyyy form. No company, or no lock date, gives the prompt
        // text instead.
        var lockedTill = Actions.Session.CurrentCompany?.BooksLockedUpto is { } locked
            ? $"Locked till {locked:dd-MM-yyyy}."
            : "Freeze the months you have filed GST for.";
        // The cloud note is appended to whichever of the two texts was chosen.
        if (onCloud) lockedTill += " On this PC only, not the phone app.";

        // These four cards are built once so the same instances can go all in the main list for
        // offline installs, or be split between the main list and More for cloud ones. Each key
        // lands in only one list, which keeps the tool- ids unique.
        var backup = new Card("💾  Backup Data", "बैकअप लें",
            Actions.BackupShortLine(), "focus", "backup");
        var openFolder = new Card("📂  Open Backup Folder", "बैकअप फोल्डर खोलें",
            "Your backup files.", "focus", "openfolder");
        var restore = new Card("♻  Restore from PC / OneDrive", "बैकअप वापस लाएँ",
            "Bring back a backup. A safety copy is made first.", "danger", "restore");
        var recovery = new Card("🔐  Recovery Code", "रिकवरी कोड",
            "Needed to open your backups on another computer.", "warn", "recovery");

        // Cards are listed in display order. Each Key string is what Do hands to Actions.RunAsync.
        return new List<CardGroup>
        {
            new("Keep data safe", "डेटा सुरक्षित रखें",
                onCloud
                    // A cloud subscriber's backups live in Meltedex Cloud - the folder,
                    // the PC restore and the recovery code are about running the
                    // software offline, so they sit under "More backup options".
                    // The plain local backup stays up front.
                    ? new List<Card> { backup }
                    : new List<Card>
                    {
                        backup,
                        openFolder,
                        new Card("☁  Google Drive Backup", "गूगल ड्राइव पर बैकअप",
                            cloudState, "ok", "drive"),
                        // One software on two computers: bring back a backup
                        // from Drive - nothing to move by hand.
                        new Card("☁  Restore from Google Drive", "ड्राइव से बैकअप वापस लाएँ",
                            "Bring back a backup from your Google Drive.", "danger", "cloudrestore"),
                        restore,
                        recovery
                    },
                onCloud ? new List<Card> { openFolder, restore, recovery } : null),

            new("Business setup", "व्यापार की सेटिंग",
                new List<Card>
                {
                    // A cloud subscriber belongs to a Meltedex Cloud subscription, not
                    // a paid licence - the card says so. The licence card stays
                    // for offline installs.
                    onCloud
                        ? new Card("☁  Cloud Account", "क्लाउड खाता",
                            "Subscription, sync, PCs and phones.", "ok", "cloudaccount")
                        : new Card("🔑  Renew Licence", "लाइसेंस नवीनीकरण",
                            Actions.LicenseStatusLine(), "ok", "license"),
                    new Card("🔒  Lock Books", "बही लॉक करें",
                        lockedTill, "danger", "lock"),
                    new Card("🧾  Invoice Studio", "बिल डिज़ाइन स्टूडियो",
                        "Your bill design, logo and details.", "credit", "studio"),
                    new Card("AI  Local Bill Reader", "स्थानीय बिल रीडर",
                        Actions.LocalAiStatusLine(), "focus", "localai"),
                    // Visible, not buried in the top bar.
                    new Card("🏢  New Firm", "नई फर्म बनाएँ",
                        "A second firm with its own books.", "focus", "addfirm")
                }),

            // Year-end is meaningful only for an offline company.
            !onCloud ? new CardGroup("Financial year", "वित्तीय वर्ष",
                new List<Card>
                {
                    new Card("📅  Close last year", "पिछला साल बंद करें",
                        Actions.YearStatusLine(), "focus", "yearend"),
                    new Card("↩  Reopen last year", "पिछला साल फिर खोलें",
                        "Opens a closed year again for late entries.", "warn", "yearundo")
                }) : null!,

            new("Help", "सहायता",
                onCloud
                    ? new List<Card>
                    {
                        new Card("🛠  Open Error Logs", "तकनीकी लॉग खोलें",
                            "Send these to Meltedex support when they ask.", "focus", "errorlogs")
                    }
                    : new List<Card>
                    {
                        // A cloud company already reaches its account from the
                        // Business setup group.
                        new Card("☁  Cloud Account", "क्लाउड खाता",
                            "Connect this shop to Meltedex Cloud.", "focus", "cloudaccount"),
                        new Card("🛠  Open Error Logs", "तकनीकी लॉग खोलें",
                            "Send these to Meltedex support when they ask.", "focus", "errorlogs")
                    }),

            // Both go through ToolsActions.RunAsync like every other card -
            // never a second code path.
            new("Fresh start", "नई शुरुआत",
                onCloud
                    // A cloud subscriber gets no demo data on this PC.
                    ? new List<Card>
                    {
                        new Card("⚠  Factory Reset", "सब मिटाकर नई शुरुआत",
                            "Deletes this PC's copy. Your books in Meltedex Cloud stay.", "danger", "reset")
                    }
                    : new List<Card>
                    {
                        new Card("🧪  Load Demo Data", "सीखने के लिए डेमो डेटा",
                            "Practice items, parties and bills.", "warn", "demo"),
                        new Card("⚠  Factory Reset", "सब मिटाकर नई शुरुआत",
                            "Deletes every firm and entry on this PC.", "danger", "reset")
                    })
        }.Where(g => g is not null).ToList()!;
    }

    /// <summary>
    /// Runs one action at a time for the whole page. A press while any key is busy is dropped, not
    /// queued.
    /// </summary>
    private async Task Do(string key)
    {
        if (_busyKey is not null) return;          // Standard 8 - no double click
        // Setting the key before the await lets the render during the await disable every card and
        // show the wait text on this one.
        _busyKey = key;
        // The finally block clears the key even when the action throws, so the page never stays
        // locked.
        try { await Actions.RunAsync(key); }
        finally { _busyKey = null; }
    }

    /// <summary>
    /// Tone becomes the t- CSS class. Key becomes the button id, the data attribute and the action
    /// key.
    /// </summary>
    private record Card(string Title, string Hindi, string Detail, string Tone, string Key);

    /// <summary>
    /// More holds cards shown in a collapsed section under the main grid. Null or empty means no
    /// section.
    /// </summary>
    private record CardGroup(string Title, string Hindi, IReadOnlyList<Card> Cards,
        IReadOnlyList<Card>? More = null);
}
