/*
 * Keeps the shell's chrome in step with the signed-in user and the current company.
 * RefreshCompanyChrome rewrites the firm chip, the search hint, the items label and the GST
 * sidebar entries from the company's scheme and business type, then reapplies visibility,
 * localisation and sidebar mode. RefreshNavigationPreference reloads the user's sidebar
 * preference, which ApplyShellTextSize and ApplyShellAccent read to rescale native controls and
 * retint the sidebar and its page. HookGlobalSearch routes web messages from a screen's WebViews
 * to the guided tour, the tools search, the quote and compare-prices relays, or the quick
 * launcher, and hands a running tour's step to the screen's page once it has loaded. The close
 * handlers ask before losing an unsaved entry, then stop timers and detach event handlers.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.Services.LocalAi;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms.Reports;
using Form = System.Windows.Forms.Form;
using Button = System.Windows.Forms.Button;
using Range = System.Range;

namespace Meltedex.Billing.UI.Forms;

/// <summary>
/// The application shell: sidebar, top bar and the active screen.
/// </summary>
public partial class MainForm : Form
{
    // Walks the screen's own controls and wires every WebView in it. The
    // WebView initialises asynchronously, hence the wait.
    private void HookGlobalSearch(Form form)
    {
        // Descendants walks depth-first, so WebViews nested inside panels are found as well as
        // direct children.
        foreach (var host in Descendants(form).OfType<BlazorWebView>())
        {
            // A local function, so the same attach step can run at once or later from the
            // initialisation event; each call adds one more handler.
            void Wire()
            {
                host.WebView.CoreWebView2.WebMessageReceived += async (_, e) =>
                {
                    try
                    {
                        // A message that is not valid JSON throws JsonException, which the catch
                        // below swallows, and the message is dropped.
                        using var doc = System.Text.Json.JsonDocument.Parse(e.WebMessageAsJson);
                        // The guided-tour card's Back, Next and Stop, and the step it saw done.
                        switch (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.String ? doc.RootElement.GetString() : null)
                        {
                            case "dalrovio:coach:action": CoachScreenAction(); return;
                            case "dalrovio:coach:back": CoachBack(); return;
                            case "dalrovio:coach:next": CoachNext(); return;
                            case "dalrovio:coach:stop": _coach.Stop(); return;
                        }
                        // Other plain string messages belong to the page's own channels (Blazor,
                        // page script), so only an object message is acted on here.
                        if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) return;
                        // Only a "type" property equal to "toolsearch:open" opens the tools
                        // search; any other value goes on to the relays.
                        if (doc.RootElement.TryGetProperty("type", out var t) &&
                            t.ValueKind == System.Text.Json.JsonValueKind.String &&
                            t.GetString() == "toolsearch:open")
                        {
                            OpenCommandPalette();
                            return;
                        }
                        // Quote and compare-prices relays.
                        var quote = await BlazorRouteRelay.TryHandleQuoteMessageAsync(Sp, form, e);
                        if (quote) return;
                        // The compare-prices relay is tried only when the quote relay did not take
                        // the message; when it handles it, the screen is reflowed and the launcher
                        // is skipped.
                        if (!quote && await BlazorRouteRelay.TryHandleComparePricesAsync(Sp, form, e))
                        {
                            ScheduleActiveScreenReflow();
                            return;
                        }
                    }
                    catch (System.Text.Json.JsonException) { return; }
                    // Not a tools action — run the launcher search.
                    QuickLaunch.Show(FindForm() ?? (Form?)this, host.WebView);
                };
            }
            // CoreWebView2 stays null until initialisation finishes, so the handler is attached
            // now if it exists, otherwise when CoreWebView2InitializationCompleted fires.
            if (host.WebView.CoreWebView2 is not null) Wire();
            else host.WebView.CoreWebView2InitializationCompleted += (_, _) => Wire();
            // A tour step that began before this screen opened reaches it once its page has loaded.
            host.WebView.NavigationCompleted += (_, _) => { if (_coach.Current is { } step) PushCoachToHost(host, step); };
        }
    }

    /// <summary>
    /// Yields every control under root in pre-order, each child before its own children; root
    /// itself is not yielded.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (var c in Descendants(child)) yield return c;
        }
    }

    /// <summary>Repaint the firm chip and search hint after the company or its features change.</summary>
    private void RefreshCompanyChrome()
    {
        // With no current company the chip shows an empty string.
        if (_firmChip is not null)
            _firmChip.Text = _session.CurrentCompany?.Name ?? "";
        PublishSidebar();
        if (_globalSearchHint is not null)
            _globalSearchHint.Text = GlobalSearchCaption();

        // Items/Service/Stock label flips for the active company's business type.
        var items = _sidebarItems.FirstOrDefault(x => x.Key == "items");
        // If no item has the "items" key nothing changes; with no company the label falls back to
        // the Retail business type.
        if (items is not null)
        {
            items.Label = Labels.ItemsShort(_session.CurrentCompany?.BusinessType ?? BusinessType.Retail);
            _sidebarTips.SetToolTip(items.Button, items.Label);
        }

        // Both flags are false when there is no company: null never equals Regular, and the
        // pattern test fails on null.
        var registered = _session.CurrentCompany?.GstScheme == GstScheme.Regular;
        var gstFilingAvailable = _session.CurrentCompany?.GstScheme is GstScheme.Regular or GstScheme.Composition;
        // File GST shows only when the company has at least one filing identity choice.
        foreach (var item in _sidebarItems.Where(x => x.Key == "filegst"))
            item.ContextVisible = _session.CurrentCompany is { } company
                && GstFilingIdentity.Choices(company).Count > 0;

        // GSTR-2B needs at least one Regular choice; a company whose only choices are Composition
        // hides it.
        foreach (var item in _sidebarItems.Where(x => x.Key == "gstr2b"))
            item.ContextVisible = _session.CurrentCompany is { } company
                && GstFilingIdentity.Choices(company).Any(x => x.Scheme == GstScheme.Regular);

        // ITC reversal belongs with Regular registrations only.
        foreach (var item in _sidebarItems.Where(x => x.Key == "itcreversal"))
            item.ContextVisible = registered;

        // GSTR-1 / GSTR-3B reconcile sales and purchase ITC, so they stay with Regular and Composition.
        foreach (var item in _sidebarItems.Where(x => x.Key == "gstsummary"))
            item.ContextVisible = gstFilingAvailable;

        // These run only after every label and ContextVisible flag above has been set for the
        // current company.
        ApplyFeatureVisibility();
        UiLocalizer.RefreshOpenForms();
        ApplySidebarMode();
    }

    /// <summary>
    /// Captions go through the localizer under the "Navigation" context.
    /// </summary>
    private static string SidebarCaption(string caption)
        => UiLocalizer.TranslateHtmlCaption(caption, "Navigation");

    private void RefreshNavigationPreference()
    {
        // The preference is stored per username; with no signed-in user, null is passed.
        _sidebarPreference = SidebarPreferenceStore.Load(_session.CurrentUser?.Username);
        // All four calls read _sidebarPreference, so the preference must be loaded before them.
        ApplyFeatureVisibility();
        ApplySidebarMode();
        ApplyShellTextSize();
        ApplyShellAccent();
    }

    /// <summary>
    /// Applies the selected accent: the pages pick up its name, the native
    /// rails take its ground colour and the sidebar page is retinted live.
    /// </summary>
    private void ApplyShellAccent()
    {
        // Pages rendered later read the accent name from HtmlLocalization; the sidebar page that
        // is already loaded is retinted by the script below.
        var name = ApplicationPreferences.AccentName(_sidebarPreference.Accent);
        HtmlLocalization.AccentName = name;
        var ground = AccentGround(_sidebarPreference.Accent);
        if (_sidebar is not null) _sidebar.BackColor = ground;
        if (_sidebarResizeGrip is not null) _sidebarResizeGrip.BackColor = ground;
        try
        {
            // The task is not awaited. Before initialisation CoreWebView2 is null and the call is
            // skipped. The script checks for window.dalrovioAccent, so a page without it does
            // nothing. An InvalidOperationException is ignored, leaving the native colours set
            // above in place.
            _sidebarView?.WebView.CoreWebView2?.ExecuteScriptAsync(
                $"window.dalrovioAccent && window.dalrovioAccent.apply('{name}')");
        }
        catch (InvalidOperationException) { }
    }

    private void ApplyShellTextSize()
    {
        // Scale is 1, 1.15 or 1.30 depending on the text size.
        var scale = ShellTextScale();
        if (_sidebar is not null) ScaleNativeTree(_sidebar, scale);
        if (_topbar is not null) ScaleNativeTree(_topbar, scale);
        // The hint is 190 pixels wide at normal size; Large gives ceil(218.5) = 219 and ExtraLarge
        // gives 247.
        if (_globalSearchHint is not null) _globalSearchHint.Width = (int)Math.Ceiling(190 * scale);
        ApplyMessageStatusChrome(_messageStatus);
    }

    /// <summary>
    /// Any text size not listed keeps the normal scale of 1.
    /// </summary>
    private float ShellTextScale() => _sidebarPreference.TextSize switch
    {
        ApplicationTextSize.Large => 1.15f,
        ApplicationTextSize.ExtraLarge => 1.30f,
        _ => 1f,
    };

    /// <summary>
    /// Each control's size is recorded the first time it is seen, and later calls scale from that
    /// record rather than from the current font, so sizes do not compound. A 9 pt base goes to
    /// 10.35 pt at Large and then to 11.7 pt at ExtraLarge, not 10.35 × 1.3. A control added later
    /// takes its size at first visit as its base.
    /// </summary>
    private void ScaleNativeTree(Control control, float scale)
    {
        if (!_shellBaseFontSizes.TryGetValue(control, out var baseSize))
        {
            baseSize = control.Font.SizeInPoints;
            _shellBaseFontSizes[control] = baseSize;
        }
        var target = baseSize * scale;
        foreach (Control child in control.Controls) ScaleNativeTree(child, scale);
        // The 0.05 pt tolerance avoids building a new Font when the control is already at the
        // target size.
        if (Math.Abs(control.Font.SizeInPoints - target) > 0.05f)
            control.Font = new Font(control.Font.FontFamily, target, control.Font.Style, GraphicsUnit.Point);
    }

    private static string GlobalSearchCaption() => "🔍  Ctrl+K Search";

    private static readonly Padding ChipPadding = new(4, 10, 4, 10);
    /// <summary>
    /// Lookups ignore case, so "Home" matches "home".
    /// </summary>
    private static readonly HashSet<string> EssentialNavigationKeys =
        new(StringComparer.OrdinalIgnoreCase)
    {
        "home", "counter", "newsale", "purchase", "expenses", "reports",
        "saleslist", "salesreturn", "returnlist", "moneyin", "moneyout", "outstanding",
        "purchasereturn", "purchaselist", "purchasereturnlist", "orderlist",
        "items", "stocksummary", "stockledger", "stockcount", "expiry",
        "daybook", "accounts", "cashbook", "pnl", "gstsummary", "filegst", "parties",
        "company", "preferences", "entrylists", "toolshub", "migration", "plans", "transactionmessages", "support",
    };
    private static readonly Color AttentionBack = Color.FromArgb(0xFE, 0xF2, 0xF2);
    private static readonly Color AttentionPulseBack = Color.FromArgb(0xFC, 0xA5, 0xA5);
    private static readonly Color SidebarGround = Color.FromArgb(15, 26, 51);
    /// <summary>
    /// A HashSet of Type matches exact types only; a subclass of one of these forms is not found.
    /// </summary>
    private static readonly HashSet<Type> AccountsReportForms =
    [
        typeof(ProfitLossBlazorForm), typeof(BalanceSheetBlazorForm),
        typeof(TrialBalanceBlazorForm), typeof(AccountStatementBlazorForm),
        typeof(GstSummaryBlazorForm), typeof(FileGstBlazorForm), typeof(Gstr2bReconciliationBlazorForm),
        typeof(ItcReversalRegisterBlazorForm), typeof(DayBookBlazorForm),
    ];

    /// <summary>
    /// Draws the icon, label, chevron and coach badge on top of the base button paint. Compact
    /// centres the icon in the whole button; otherwise the icon sits in a 32-pixel column from x 12
    /// and the label starts at x 52.
    /// </summary>
    private sealed class SidebarMenuButton : Button
    {
        private static readonly Font IconFont = new("Segoe UI Symbol", 12.5f, FontStyle.Regular);
        private static readonly Font CoachPointerFont = new("Segoe UI Symbol", 13f, FontStyle.Bold);
        public string MenuIcon { get; set; } = "";
        public string MenuLabel { get; set; } = "";
        public bool Compact { get; set; }
        public bool ShowChevron { get; set; }
        public bool ChevronExpanded { get; set; }
        public bool CoachActive { get; set; }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var iconBounds = Compact ? ClientRectangle : new Rectangle(12, 0, 32, Height);
            TextRenderer.DrawText(e.Graphics, MenuIcon, IconFont, iconBounds, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            if (!Compact)
            {
                // The chevron takes 30 pixels on the right; without it only 8 are kept. A
                // 220-pixel button with a chevron leaves 220 − 52 − 30 = 138 for the label.
                int reserved = ShowChevron ? 30 : 8;
                // Math.Max keeps the label box at least 1 pixel wide on very narrow buttons.
                var labelBounds = new Rectangle(52, 0, Math.Max(1, Width - 52 - reserved), Height);
                TextRenderer.DrawText(e.Graphics, MenuLabel, Font, labelBounds, ForeColor,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
                    TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                if (ShowChevron)
                {
                    var chevronBounds = new Rectangle(Math.Max(0, Width - 30), 0, 24, Height);
                    TextRenderer.DrawText(e.Graphics, ChevronExpanded ? "⌃" : "⌄", Font,
                        chevronBounds, ForeColor, TextFormatFlags.HorizontalCenter |
                        TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
                        TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                }
            }
            // The ring and badge are drawn only while the coach points at this button.
            if (!CoachActive)
            {
                return;
            }
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using Pen ring = new(Color.FromArgb(125, 211, 252), 3);
            // Inset by 2 pixels and shrunk by 5 so the 3-pixel pen stays inside the client area.
            e.Graphics.DrawRectangle(ring, 2, 2, Math.Max(1, Width - 5), Math.Max(1, Height - 5));
            // A 30-pixel badge placed 38 pixels in from the right and centred vertically, never
            // closer than 5 pixels to the edge; a height of 44 gives y = 7.
            var pointer = new Rectangle(Math.Max(5, Width - 38), Math.Max(5, (Height - 30) / 2), 30, 30);
            using System.Drawing.Drawing2D.LinearGradientBrush badgeFill = new(
                pointer, Color.FromArgb(59, 130, 246), Color.FromArgb(124, 58, 237), 45);
            e.Graphics.FillEllipse(badgeFill, pointer);
            using Pen badgeRing = new(Color.White, 2);
            e.Graphics.DrawEllipse(badgeRing, pointer);
            TextRenderer.DrawText(e.Graphics, "➜", CoachPointerFont, pointer, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }
    }
    /// <summary>
    /// Label can be changed because RefreshCompanyChrome rewrites it for the business type.
    /// ContextVisible starts true and is changed only by the company-dependent checks.
    /// </summary>
    private sealed class SidebarNavItem
    {
        public required string Key { get; init; }
        public required Action Open { get; init; }
        public required string Icon { get; init; }
        public required string Label { get; set; }
        public bool ContextVisible { get; set; } = true;
        public required SidebarMenuButton Button { get; init; }
        public SidebarGroup? Group { get; init; }
        /// <summary>The English part of the localised caption, and the part after " · ".</summary>
        public string Caption => SplitSidebarCaption(Label).Primary;
        public string? Details => SplitSidebarCaption(Label).Secondary;
        /// <summary>True for an entry that opens a window over the shell instead of a screen in it.</summary>
        public bool OpensDialog { get; init; }
    }
    private sealed class SidebarGroup
    {
        public required string Key { get; init; }
        public required string Icon { get; init; }
        public required string Label { get; init; }
        public required FlowLayoutPanel Container { get; init; }
        public required SidebarMenuButton Header { get; init; }
        public required FlowLayoutPanel Body { get; init; }
        public bool Expanded { get; set; }
        public List<SidebarNavItem> Items { get; } = [];
        /// <summary>The localised caption, its English part and the part after " · ".</summary>
        public string Title => SidebarCaption(Label);
        public string Subtitle => SplitSidebarCaption(Label).Primary;
        public string? Details => SplitSidebarCaption(Label).Secondary;
    }

    private void OnShellLayoutChanged(object? a, EventArgs b) => ScheduleActiveScreenReflow();

    /// <summary>
    /// Detaches from the bill reader once closed so it no longer calls back into this form.
    /// </summary>
    private void OnClosedUnhookBillReader(object? a, FormClosedEventArgs b) =>
        _billReader.BillRead -= OnBackgroundBillRead;

    private void OnMainFormClosing(object? a, FormClosingEventArgs e)
    {
        // ClosedByWindows is recorded before the skip check, so it is set even when the unsaved
        // prompt is bypassed.
        if (e.CloseReason is CloseReason.WindowsShutDown or CloseReason.TaskManagerClosing)
            ClosedByWindows = true;
        if (_skipCloseDirtyPrompt)
            return;

        // Asks only when the active screen implements IDirtyAware and reports unsaved changes;
        // answering no cancels the close.
        if (_current is IDirtyAware { HasUnsavedChanges: true }
            && !UiKit.Confirm(
                "This entry is NOT saved — close the app and lose it?\nयह बिल सेव नहीं हुआ — बंद करने पर मिट जाएगा?",
                "Not Saved · सेव नहीं"))
            e.Cancel = true;
    }

    /// <summary>
    /// Each timer is stopped, disposed and set to null, and every service event is unsubscribed, so
    /// nothing fires into the closed form.
    /// </summary>
    private void OnMainFormClosed(object? a, FormClosedEventArgs b)
    {
        _startupScreenTimer?.Stop();
        _startupScreenTimer?.Dispose();
        _startupScreenTimer = null;
        _startupForegroundTimer?.Stop();
        _startupForegroundTimer?.Dispose();
        _startupForegroundTimer = null;
        _messageStatusTimer?.Stop();
        _messageStatusTimer?.Dispose();
        _messageStatusTimer = null;
        _licenseStatusTimer?.Stop();
        _licenseStatusTimer?.Dispose();
        _licenseStatusTimer = null;
        _attentionPulse?.Stop();
        _attentionPulse?.Dispose();
        _attentionPulse = null;
        _messaging.ConnectionStatusChanged -= OnMessageConnectionStatusChanged;
        // The cloud sync and update services may be absent, so they are unhooked only when
        // present.
        if (_cloudSyncStatus is not null)
            _cloudSyncStatus.Changed -= OnCloudSyncChanged;
        if (_updates is not null) _updates.Changed -= OnUpdateChanged;
        _coach.Changed -= OnCoachChanged;
    }

    private void OnHideRequested(object? a, EventArgs b)
    {
        // Once disposed the form is not hidden.
        if (!IsDisposed) Hide();
    }

    /// <summary>
    /// The null-forgiving operator means _updates must be set before this runs.
    /// </summary>
    private Task<bool> RunUpdateAsync() => _updates!.RunAsync(true);

    /// <summary>
    /// The English-only template is filled with args using the current culture.
    /// </summary>
    internal static string FormatEnglish(string key, object?[] args) =>
        string.Format(UiLocalizer.EnglishOnly(key), args);

    /// <summary>
    /// Matches visible right-docked controls other than the update and cloud sync hosts.
    /// </summary>
    private bool IsRightDockedBesideUpdateAndCloud(Control c) =>
        c.Visible && c.Dock == DockStyle.Right && c != _updateHost && c != _cloudSyncHost;

    /// <summary>
    /// Chip width is the measured text width plus 30 pixels of padding.
    /// </summary>
    private int UpdateChipWidth(string words) =>
        TextRenderer.MeasureText(words, _updateButton!.Font).Width + 30;

    private bool IsRightDockedBesideMessagesAndUpdate(Control c) =>
        c.Visible && c.Dock == DockStyle.Right && c != _messageStatusHost && c != _updateHost;

    /// <summary>
    /// BeginInvoke queues the action on the UI thread without waiting. Until the handle exists
    /// BeginInvoke cannot be used, so the action runs inline on the calling thread. After disposal
    /// it is dropped.
    /// </summary>
    private void RunOnUiThread(Action action)
    {
        if (IsDisposed) return;
        if (IsHandleCreated) BeginInvoke(action);
        else action();
    }

    /// <summary>
    /// Splits the localised caption at the first " · ": "Stock · Items" gives ("Stock", "Items"),
    /// and a caption without the separator gives a null secondary.
    /// </summary>
    internal static (string Primary, string? Secondary) SplitSidebarCaption(string caption)
    {
        var visible = SidebarCaption(caption);
        const string separator = " · ";
        var at = visible.IndexOf(separator, StringComparison.Ordinal);
        return at < 0
            ? (visible, null)
            : (visible[..at], visible[(at + separator.Length)..]);
    }
}
