/*
 * Renders a help page from a list of contact channels, the plan info and the state of the
 * remote-assistance tool, and applies its own inline stylesheet. A bundled contact list is
 * replaced by the saved one at initialization. After the first render a cloud refresh runs with an
 * eight-second limit and re-renders only if the page is still open. The remote-assistance buttons
 * either launch the tool or relaunch this same executable elevated to install it, then open it
 * straight after a successful install. One cancellation source is shared by every background step,
 * and disposal cancels it, waits for the pending refresh and remote tasks, then releases it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>Help &amp; Support page: support contacts, remote assistance and app details.
/// The saved contacts show at once, and a fresh check starts after the first render.</summary>
public class HelpSupport : ComponentBase, IAsyncDisposable
{
    /// <summary>Service container used to find the current subscription reader.</summary>
    [Inject] private IServiceProvider Services { get; set; } = null!;

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private SubscriptionPlanService Plans { get; set; } = null!;
    /// <summary>
    /// Starts as the bundled fallback so Channels, Source and PlanLine always have a catalogue to
    /// read, even before OnInitialized runs; every later assignment replaces the whole snapshot
    /// rather than editing it.
    /// </summary>
    private CatalogSnapshot _snapshot = new(SubscriptionPlanService.ShippingFallback,
        CatalogSource.ShippingFallback, DateTimeOffset.UtcNow);
    /// <summary>
    /// Cancelled only in DisposeAsync; its token flows into the refresh, the wait on the elevated
    /// child and the launcher, so all of them stop when the page closes.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Single status line shared by every action; each handler overwrites it, and it is shown until
    /// the next handler replaces it.
    /// </summary>
    private string? _message;
    /// <summary>
    /// Re-entry guards: _refreshing disables the refresh button and makes Refresh ignore clicks,
    /// and _opening does the same for Open AnyDesk and OpenRemoteCore.
    /// </summary>
    private bool _refreshing, _opening;
    /// <summary>
    /// Kept only so DisposeAsync can await the latest refresh and remote work before releasing
    /// _closing.
    /// </summary>
    private Task _refresh = Task.CompletedTask, _remoteTask = Task.CompletedTask;
    /// <summary>
    /// Null until the first open attempt; while null the remote section shows none of the ID or
    /// state paragraphs.
    /// </summary>
    private RemoteSupportResult? _remote;
    private bool _installing;

    /// <summary>
    /// Rendered with AddContent, so it is escaped as text; the pre-line rule on .ai-note&gt;p turns
    /// each blank line into a visible paragraph break.
    /// </summary>
    private const string AiNote =
        "When you use AI included in your subscription, Meltedex can send two kinds of data to AI services.\n\n"
        + "Questions to Ask Meltedex that its own rules cannot read. Before sending, the names of your customers, suppliers, staff and items that Meltedex recognises from your records are replaced with placeholders. Anything else you type is sent as typed - including a name Meltedex does not recognise, numbers, amounts, dates and bill numbers. This reduces what is shared, but it does not make your questions anonymous. Figures from your books are never sent. Questions go to Google Gemini, and to DeepInfra only if Gemini is unavailable.\n\n"
        + "When cloud purchase-bill reading is used, the complete original is uploaded to Meltedex Cloud for review and attachment to your saved purchase. The phone uploads text-only PDFs too; the desktop keeps bills it can read locally on the PC. Pages Meltedex cannot read from the PDF's own text - a scan or a photo - are sent IN FULL to Google Gemini: the supplier's name, address and GSTIN, the bill number and date, items, quantities, rates, taxes and totals. Nearby headings, invoice details and totals may also be sent as context; a scanned first page may be included when its headings are needed. Bills are never sent to DeepInfra.\n\n"
        + "Meltedex switches these services on only under paid terms that exclude using your data to train or improve their products. Uploaded files and extracted drafts are kept privately for review and recovery. No purchase is posted until you have reviewed the bill and pressed Save.\n\n"
        + "AI access is managed by your subscription plan. Data already sent cannot be taken back. Meltedex's own reports and local bill reading do not require cloud AI.";

    /// <summary>
    /// Added as raw markup at the end of every render; it relies on CSS variables such as --panel
    /// and --focus that it doesn't declare itself.
    /// </summary>
    private const string Styles = "<style>\r\n .ai-note{font-size:13px;color:var(--dim)}\r\n .ai-note>summary{cursor:pointer;color:var(--accent);width:max-content}\r\n .ai-note>p{white-space:pre-line;max-width:80ch}\r\n .support-body{overflow:auto;padding:18px;display:flex;flex-direction:column;gap:14px}\r\n .support-grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(min(100%,340px),1fr));gap:14px}\r\n .support section{background:var(--panel);border:1px solid var(--edge);border-radius:12px;padding:16px}\r\n .support h2{font-size:17px;margin:0 0 10px;color:var(--ink)}\r\n .support p{font-size:14px;color:var(--dim);line-height:1.5;margin:8px 0}\r\n .support .support-phone{font-size:20px;font-weight:700;color:var(--ink)}\r\n .support .support-source{font-size:12px;margin:0}\r\n .support-actions{display:flex;flex-wrap:wrap;gap:8px;margin:10px 0}\r\n .support button{min-height:38px;padding:8px 13px;background:var(--focus-bg);color:var(--focus);border:1px solid var(--edge-2);border-radius:8px;font:600 14px var(--ui);cursor:pointer}\r\n .support button.primary{background:var(--focus);color:white;border-color:var(--focus)}\r\n .support button:disabled{opacity:.6;cursor:wait}\r\n .support button:focus-visible,.support summary:focus-visible{outline:2px solid var(--focus);outline-offset:3px}\r\n .support summary{cursor:pointer;color:var(--focus);font-weight:600}\r\n .support pre{white-space:pre-wrap;overflow-wrap:anywhere;color:var(--ink);font:14px/1.5 var(--ui)}\r\n</style>";

    /// <summary>
    /// Recomputed from _snapshot on every read, so once a refresh swaps the snapshot the next
    /// render and any click handler that calls Channels see the new contacts.
    /// </summary>
    private SupportChannels Channels => SupportChannels.From(_snapshot.Catalog);
    private static string Version => typeof(HelpSupport).Assembly
        .GetName().Version?.ToString(3) ?? "Unknown";

    /// <summary>Text previewed and copied for support: version, firm, device,
    /// machine ID and plan. Nothing else is included.</summary>
    private string SupportDetails
    {
        get
        {
            // Read fresh on every access; the firm falls back to the customer name and the device
            // to This PC, so a plan that isn't cloud-linked gives a line such as Device: This PC.
            var plan = Plans.GetCurrentPlanInfo();
            return $"Meltedex Billing {Version}\nFirm: {plan.CloudFirmName ?? plan.CustomerName}"
                + $"\nDevice: {plan.CloudDeviceCode ?? "This PC"}\nMachine ID: {plan.MachineId}\n{PlanLine}"
                + $"\nBilling access: {plan.Mode}";
        }
    }

    private string PlanLine
    {
        get
        {
            // GetService returns null when no reader is registered; the null-conditional Current()
            // call then yields a null snapshot, which only the cloud-linked check below treats
            // specially.
            var reader = Services.GetService(typeof(CurrentSubscriptionReader))
                as CurrentSubscriptionReader;
            var plan = Plans.GetCurrentPlanInfo();
            var snapshot = reader?.Current();
            // A cloud-linked plan with no fetched subscription gets fixed text instead of a
            // presentation built from missing data.
            if (plan.IsCloudLinked && snapshot is null)
            {
                return "Plan: Meltedex Cloud · not checked on this PC yet"
                    + " (sign in on Cloud Account)";
            }

            var view = CurrentSubscriptionPresentation.Create(
                plan, snapshot, _snapshot.Catalog, DateTime.UtcNow);
            // Joins the presentation fields with middle dots, in the same form as the cloud-linked
            // message above.
            var line = $"Plan: {view.Name} · {view.Status} · {view.DateLabel} {view.DateText}";
            // The device limit is appended only when the presentation has one, for example ending
            // a line with · up to 3 devices.
            return view.MaximumDevices is { } n ? $"{line} · up to {n} devices" : line;
        }
    }

    /// <summary>
    /// Only a cached snapshot shows a date, its load time converted to local time as dd MMM yyyy;
    /// Bundled and any unlisted source share the release text.
    /// </summary>
    private string Source => _snapshot.Source switch
    {
        CatalogSource.Cache => $"Saved support contacts · "
            + $"{_snapshot.LoadedAtUtc.ToLocalTime():dd MMM yyyy}",
        CatalogSource.Server => "Support contacts checked with Meltedex Cloud.",
        _ => "Support contacts included with this release."
    };

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per call site, including inside the conditional blocks, so
        // the renderer's diff can match elements across renders; give any new call its own unused
        // number.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app support");

        // Top bar: title, refresh and theme buttons.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "bar");
        builder.AddMarkupContent(4, "<h1>Help &amp; Support</h1><span class=\"sp\"></span>\r\n    ");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "tbtn");
        builder.AddAttribute(7, "title", "Refresh support contacts");
        builder.AddAttribute(8, "aria-label", "Refresh support contacts");
        // A false value makes Blazor leave the disabled attribute out, so the button is enabled
        // whenever no refresh is running.
        builder.AddAttribute(9, "disabled", _refreshing);
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
        builder.AddMarkupContent(11, "⟳");
        builder.CloseElement();
        builder.AddMarkupContent(12, "\r\n    ");
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "class", "tbtn");
        builder.AddAttribute(15, "title", "Toggle theme");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        builder.AddMarkupContent(17, "◐");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n  ");

        builder.OpenElement(19, "main");
        builder.AddAttribute(20, "class", "support-body");
        // Set by copy, open, install and remote handlers; role=status lets assistive technology
        // announce each change.
        if (_message is not null)
        {
            builder.OpenElement(21, "p");
            builder.AddAttribute(22, "role", "status");
            builder.AddContent(23, _message);
            builder.CloseElement();
        }

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "support-grid");

        // Contact section.
        var channels = Channels;
        // channels is captured once for this render, while the click lambdas below call Channels
        // again so they use the snapshot current at click time.
        builder.OpenElement(26, "section");
        builder.AddMarkupContent(27, "<h2>Contact Meltedex</h2>\r\n        ");
        builder.OpenElement(28, "p");
        builder.AddAttribute(29, "class", "support-phone");
        builder.AddContent(30, channels.PhoneDisplay);
        builder.CloseElement();
        builder.AddMarkupContent(31, "\r\n        ");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "support-actions");
        builder.OpenElement(34, "button");
        builder.AddAttribute(35, "id", "supportWhatsApp");
        builder.AddAttribute(36, "class", "primary");
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, WhatsApp));
        builder.AddContent(38, "WhatsApp");
        builder.CloseElement();
        builder.AddMarkupContent(39, "\r\n          ");
        builder.OpenElement(40, "button");
        // Copy replaces the status message, and the EventCallback re-renders the component after
        // the handler returns, so Copied. shows without an explicit StateHasChanged.
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => Copy(Channels.Phone)));
        builder.AddContent(42, "Copy number");
        builder.CloseElement();
        builder.AddMarkupContent(43, "\r\n          ");
        builder.OpenElement(44, "button");
        builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => Open(SupportContact.CallLink(Channels.Phone))));
        builder.AddContent(46, "Call");
        builder.CloseElement();
        builder.CloseElement();

        // The email, website, video and download buttons appear only when the catalogue supplies a
        // value; missing entries leave no empty button.
        if (channels.Email is { } email)
        {
            builder.OpenElement(47, "p");
            builder.OpenElement(48, "button");
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Open("mailto:" + email)));
            builder.AddContent(50, "Email ");
            builder.AddContent(51, email);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "support-actions");
        if (channels.WebsiteUrl is { } website)
        {
            builder.OpenElement(54, "button");
            builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Open(website)));
            builder.AddMarkupContent(56, "Website ↗");
            builder.CloseElement();
        }

        if (channels.YouTubeUrl is { } youtube)
        {
            builder.OpenElement(57, "button");
            builder.AddAttribute(58, "id", "supportYouTube");
            builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Open(youtube)));
            builder.AddMarkupContent(60, "Video tutorials ↗");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(61, "\r\n      ");

        // Remote assistance section.
        builder.OpenElement(62, "section");
        builder.AddMarkupContent(63, "<h2>Remote assistance</h2>\r\n        ");
        builder.AddMarkupContent(64, "<p>Contact support first. Open AnyDesk and share its ID with our team.</p>\r\n        ");
        builder.AddMarkupContent(65, "<p>You must accept the connection in AnyDesk. You can end it at any time.</p>\r\n        ");
        builder.OpenElement(66, "button");
        builder.AddAttribute(67, "id", "supportRemote");
        builder.AddAttribute(68, "class", "primary");
        // Disabled while OpenRemoteCore runs, including when it is reached from a finished
        // install.
        builder.AddAttribute(69, "disabled", _opening);
        builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenRemote));
        builder.AddContent(71, _opening ? "Opening…" : "Open AnyDesk");
        builder.CloseElement();

        // The ID row and its copy button appear only when the launcher reported an ID.
        if (_remote?.Id is { } remoteId)
        {
            builder.OpenElement(72, "p");
            builder.AddContent(73, "Your AnyDesk ID: ");
            builder.OpenElement(74, "strong");
            builder.AddContent(75, remoteId);
            builder.CloseElement();
            builder.AddContent(76, " ");
            builder.OpenElement(77, "button");
            builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Copy(remoteId)));
            builder.AddContent(79, "Copy ID");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Null before any open attempt, so none of the state-specific paragraphs below render at
        // first.
        var state = _remote?.State;
        if (state == RemoteSupportState.NotInstalled)
        {
            builder.AddMarkupContent(80, "<p>AnyDesk is not installed in a supported location.</p>\r\n          ");
            builder.AddMarkupContent(81, "<p>Meltedex can download it from anydesk.com and install it. Windows will ask your permission.</p>\r\n          ");
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "support-actions");
            builder.OpenElement(84, "button");
            builder.AddAttribute(85, "id", "supportInstallRemote");
            builder.AddAttribute(86, "class", "primary");
            // Disabled during the elevated install; InstallRemoteCore also returns early if it is
            // re-entered.
            builder.AddAttribute(87, "disabled", _installing);
            builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InstallRemote));
            builder.AddContent(89, _installing ? "Installing…" : "Install AnyDesk");
            builder.CloseElement();
            if (channels.RemoteSupportDownloadUrl is { } download)
            {
                builder.OpenElement(90, "button");
                builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => Open(download)));
                builder.AddMarkupContent(92, "Official download page ↗");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // state equals Opened only when _remote is non-null, so the null-forgiving access matches
        // the check above it.
        if (state == RemoteSupportState.Opened && _remote!.Id is null)
            builder.AddMarkupContent(93, "<p>Read your ID in the AnyDesk window.</p>");

        if (state == RemoteSupportState.AlreadyRunning)
            builder.AddMarkupContent(94, "<p id=\"supportRemoteRunning\">AnyDesk is already open. Read your ID in its window and share it with our team.</p>");

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(95, "\r\n    ");

        // App information section.
        builder.OpenElement(96, "section");
        builder.AddMarkupContent(97, "<h2>App information</h2>\r\n      ");
        builder.OpenElement(98, "p");
        builder.AddContent(99, "Meltedex Billing ");
        builder.AddContent(100, Version);
        builder.CloseElement();
        builder.AddMarkupContent(101, "\r\n      ");
        builder.OpenElement(102, "p");
        builder.AddAttribute(103, "id", "supportPlan");
        // Evaluated on every render, so it asks the service container and the plan service again
        // each time the page redraws.
        builder.AddContent(104, PlanLine);
        builder.CloseElement();
        builder.AddMarkupContent(105, "\r\n      ");
        builder.OpenElement(106, "p");
        builder.AddAttribute(107, "class", "support-source");
        builder.AddContent(108, Source);
        builder.CloseElement();
        builder.AddMarkupContent(109, "\r\n      ");
        builder.OpenElement(110, "details");
        builder.AddAttribute(111, "id", "supportDetails");
        builder.AddMarkupContent(112, "<summary>Preview support details</summary>\r\n        ");
        builder.OpenElement(113, "pre");
        // The same getter feeds the copy button, so the preview always matches the text placed on
        // the clipboard.
        builder.AddContent(114, SupportDetails);
        builder.CloseElement();
        builder.AddMarkupContent(115, "\r\n        ");
        builder.OpenElement(116, "button");
        builder.AddAttribute(117, "id", "supportCopy");
        builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => Copy(SupportDetails)));
        builder.AddContent(119, "Copy support details");
        builder.CloseElement();
        builder.AddMarkupContent(120, "\r\n        ");
        builder.AddMarkupContent(121, "<p>Only the details shown above are copied. No passwords, tokens, bills or logs are included.</p>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(122, "\r\n    ");

        // What AI receives.
        builder.OpenElement(123, "details");
        builder.AddAttribute(124, "class", "ai-note");
        builder.AddAttribute(125, "id", "supportAiNote");
        builder.AddMarkupContent(126, "<summary>What AI receives</summary>");
        builder.OpenElement(127, "p");
        builder.AddContent(128, AiNote);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(129, "\r\n\r\n");
        // Emitted last, after the main element closes, so the style block sits beside the page
        // content.
        builder.AddMarkupContent(130, Styles);
    }

    /// <inheritdoc />
    protected override void OnInitialized()
        => _snapshot = Plans.GetCatalogSnapshot();

    /// <summary>Start a fresh check when Help &amp; Support becomes visible.</summary>
    protected override Task OnAfterRenderAsync(bool first)
    {
        // Not awaited here, so the first render is never held up by the network; the task is
        // stored so disposal can wait for it.
        if (first) _refresh = RefreshCore();
        return Task.CompletedTask;
    }

    /// <summary>
    /// While a refresh runs, further clicks return a completed task and _refresh keeps pointing at
    /// the running one.
    /// </summary>
    private Task Refresh() => _refreshing ? Task.CompletedTask : _refresh = RefreshCore();

    /// <summary>Fetch fresh support contacts, keeping the current ones if the
    /// check fails or takes too long.</summary>
    private async Task RefreshCore()
    {
        _refreshing = true;
        try
        {
            // Linked to _closing, so the fetch stops either when the page closes or when the eight
            // seconds below pass, whichever comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
            // A storefront contact catalogue is small. If it does not answer
            // promptly, keep the already verified snapshot: the Help page itself
            // must never appear to hang.
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            // Asks the plan service for a snapshot with its first argument set to true, using the
            // combined token.
            var snapshot = await Plans.GetCatalogSnapshotAsync(true, timeout.Token);
            // Skipped after the page closes so a disposed component is never given new state; on
            // any exception _snapshot stays as it was.
            if (!_closing.IsCancellationRequested) _snapshot = snapshot;
        }
        catch
        {
            // Never block the screen.
        }
        finally
        {
            // Cleared in finally so the refresh button is enabled again after success, timeout or
            // failure alike.
            _refreshing = false;
            // The refresh may finish off the renderer's context, so InvokeAsync schedules the
            // re-render there; it is skipped once the page is closing.
            if (!_closing.IsCancellationRequested) await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>Prefilled help request the person sends themselves.</summary>
    private void WhatsApp() => Open(SupportContact.WhatsAppLink(
        Channels.WhatsApp, "Hello Meltedex, I need help with the desktop app."));

    private void Open(string url)
    {
        // UseShellExecute hands the string to the Windows shell, which opens URLs, mailto: and the
        // call and WhatsApp links with their registered handlers; any failure becomes a status
        // message.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { _message = "Could not open the link. Please contact support using the number shown."; }
    }

    private void Copy(string value)
    {
        try
        {
            // The status line is updated only after SetText returns, so Copied. appears only when
            // the clipboard write did not throw.
            System.Windows.Forms.Clipboard.SetText(value);
            _message = "Copied.";
        }
        catch
        {
            _message = "Could not copy. Please try again.";
        }
    }

    /// <summary>
    /// Both actions store into _remoteTask; since InstallRemoteCore awaits OpenRemoteCore itself,
    /// one stored task covers install followed by open.
    /// </summary>
    private Task OpenRemote() => _remoteTask = OpenRemoteCore();
    private Task InstallRemote() => _remoteTask = InstallRemoteCore();

    /// <summary>The elevated self-install step. The exit code IS the result it
    /// reports to the screen, so a permission refusal can never be read as a
    /// download failure (or the reverse).</summary>
    private async Task InstallRemoteCore()
    {
        // Does nothing while an install is already running or when the running executable's path
        // is unavailable, since the install relaunches that same file.
        if (_installing || Environment.ProcessPath is not { } self) return;
        _installing = true;
        _message = null;
        AnyDeskInstallOutcome outcome;
        try
        {
            // The runas verb asks Windows for elevation, and the flag tells the relaunched copy of
            // this app to run the install step and exit with an outcome code.
            var psi = new ProcessStartInfo(self)
            {
                UseShellExecute = true,                  // elevation needs the shell
                Verb = "runas",
                Arguments = "--install-anydesk",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using var child = Process.Start(psi);
            // Process.Start can return null when no new process is started, which leaves no exit
            // code to read.
            if (child is null)
            {
                _message = "AnyDesk did not install. Use the official download page.";
                return;
            }
            // Cancelled by _closing when the page closes; the OperationCanceledException handler
            // below then returns without a message.
            await child.WaitForExitAsync(_closing.Token);
            // Any exit code that isn't a named outcome falls to the switch's default message.
            outcome = (AnyDeskInstallOutcome)child.ExitCode;
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            // ERROR_CANCELLED: the person said No to the permission prompt.
            // Silence would look like the app broke.
            _message = "AnyDesk was not installed: Windows needs your permission to install it.";
            // The finally block still clears _installing on this and every other early return.
            return;
        }
        catch (OperationCanceledException) { return; }   // the screen went away
        catch { _message = "AnyDesk did not install. Use the official download page."; return; }
        finally { _installing = false; }

        // Only the Installed and AlreadyInstalled codes leave the message null; that null is the
        // signal to open the tool.
        _message = outcome switch
        {
            AnyDeskInstallOutcome.Installed or AnyDeskInstallOutcome.AlreadyInstalled
                => null,
            AnyDeskInstallOutcome.DownloadFailed
                => "Could not download AnyDesk. Check the internet connection, or use the official download page.",
            AnyDeskInstallOutcome.NotSigned
                => "The downloaded file was not signed by AnyDesk, so it was not installed. Use the official download page.",
            _ => "AnyDesk did not install. Use the official download page.",
        };
        // By now _installing is false, so the install button re-enables while OpenRemoteCore sets
        // _opening for the launch.
        if (_message is null) await OpenRemoteCore();     // straight on: one tap, then ID
    }

    private async Task OpenRemoteCore()
    {
        // Ignores a second call while a launch is in progress, whether it came from the button or
        // from a finished install.
        if (_opening) return;
        _opening = true;
        try
        {
            // A new launcher is created for every attempt; the result replaces _remote, and its
            // State and Id decide what the remote section renders next.
            _remote = await new AnyDeskSupportLauncher().OpenAsync(_closing.Token);
            // Only Failed sets a message; the other states are shown by the render tree from
            // _remote.
            if (_remote.State == RemoteSupportState.Failed)
                _message = "Could not open AnyDesk. Please open it from the Start menu.";
        }
        finally { _opening = false; }
    }

    /// <summary>
    /// Calls the page-level JavaScript function by this name; the theme is toggled entirely on the
    /// web side.
    /// </summary>
    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Cancelling first makes the pending refresh, child wait and launcher stop before they are
        // awaited.
        await _closing.CancelAsync();
        // Failures from either task are swallowed here, so disposal always finishes.
        try { await Task.WhenAll(_refresh, _remoteTask); } catch { }
        // Released only after both tasks end, because they read _closing.IsCancellationRequested
        // and its token right up to their last step.
        _closing.Dispose();
    }
}
