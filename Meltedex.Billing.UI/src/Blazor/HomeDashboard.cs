/*
 * Builds the shop owner's home page as a hand-written Blazor render tree. It has a top bar with a
 * period slicer and licence chip, a first-day setup checklist, urgent and routine actions, KPI
 * tiles, chart cards drawn as inline SVG strings, and a backup status strip. Reload pulls every
 * figure from the dashboard, notification, maintenance and preference services into private fields
 * for the chosen period. BuildRenderTree only reads those fields, so every period change, refresh
 * or outside event must first update them and then render. Sync, licence and test-print events are
 * subscribed in OnInitialized and removed in Dispose. Each event handler moves onto the renderer
 * through InvokeAsync before it touches state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// Shop owner's command centre. Renders its own markup and never sets a global DOM
/// attribute (which would also theme the desktop grids).
/// </summary>
public class HomeDashboard : ComponentBase, IDisposable
{
    /// <summary>
    /// All injected services are assigned by the framework before OnInitialized runs. That is why
    /// they are declared default! and used without null checks everywhere below.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private ICloudSubscriptionSnapshotStore SubscriptionSnapshots { get; set; } = default!;
    [Inject] private CloudFirmLinkService FirmLinks { get; set; } = default!;
    [Inject] private CloudSyncStatusService SyncStatus { get; set; } = default!;
    [Inject] private CloudCopyStatusService CloudCopy { get; set; } = default!;
    [Inject] private CloudBackupService CloudBackup { get; set; } = default!;
    [Inject] private MaintenanceService Maintenance { get; set; } = default!;
    [Inject] private CompanyService Companies { get; set; } = default!;
    [Inject] private NotificationService Notify { get; set; } = default!;
    [Inject] private DashboardService Dash { get; set; } = default!;

    /// <summary>Bridge for launching features. Null means launchers do nothing.</summary>
    [Parameter] public BlazorHostBridge? Host { get; set; }

    /// <summary>
    /// Captured on every render by AddElementReferenceCapture. It is given focus after the first
    /// render so F5 reaches OnKey, and it is passed to the motion script as the element to animate.
    /// </summary>
    private ElementReference _root;
    /// <summary>
    /// These four snapshots stay null until the first Reload that gets past the dashboard service
    /// calls. The markup checks each one before it draws the matching section.
    /// </summary>
    private HomeKpis? _kpis;
    private PaymentBreakdown? _pay;
    private CollectionProgress? _collect;
    private FirstDayFacts? _firstDay;
    private bool _setupDismissed;
    /// <summary>
    /// Each backup tuple is null when the service reports no backup. The strip uses that to choose
    /// between the "ready" and "missing" classes and between a timestamp and a "not found"
    /// sentence.
    /// </summary>
    private (DateTime Time, string Path)? _localBackup;
    private (DateTime Time, string Path)? _oneDriveBackup;
    private (DateTime Time, string Path)? _googleBackup;
    private CloudCopyStatus? _cloudCopy;
    /// <summary>
    /// Set by TestPrint and cleared only by OnTestPrintCompleted. While it is true, both test-print
    /// buttons render disabled and further TestPrint calls return at once.
    /// </summary>
    private bool _printBusy;
    /// <summary>
    /// Text for the single notice bar under the top bar. A successful Reload and a successful test
    /// print clear it. A failed load or a failed test print fills it.
    /// </summary>
    private string? _notify;
    private bool _printSkipped;
    /// <summary>
    /// The last sync-status signature that was acted on. OnSyncChanged compares each new status
    /// against it so repeated events with the same fields cause no re-read and no render.
    /// </summary>
    private string? _syncSignature;
    private NotificationService.NewYearNotice? _newYearBanner;

    /// <summary>
    /// All chart lists start empty rather than null, so the markup can call Any, Count and Max
    /// guards before the first Reload. _busy holds the longest window, 84 days, and _trend is cut
    /// from it.
    /// </summary>
    private List<DaySales> _trend = new(), _profitTrend = new(), _busy = new();
    private List<MonthFlow> _flow = new();
    private List<CategorySales> _cats = new();
    private List<AgingBucket> _aging = new();
    private List<TopItem> _top = new();
    private List<RecentBill> _recent = new();
    private List<LowStockRow> _low = new();
    private List<ActionItem> _actions = new();
    /// <summary>
    /// Starts with no recorded test-print times. Reload replaces it from the per-database
    /// preference store, and a successful test print reloads it again.
    /// </summary>
    private FirstDayPrintProgress _printProgress = new(null, null);
    /// <summary>
    /// Key for every per-database preference flag. It holds this initial value until Reload reads
    /// the real database name, so flags set before the first Reload are written under it.
    /// </summary>
    private string _databaseName = "default";
    private Period _period = Period.Month;
    /// <summary>
    /// An initial licence view built with no cloud snapshot. RefreshPlanExpiry replaces it on every
    /// Reload, sync change and licence change, so the chip follows the stored snapshot.
    /// </summary>
    private CloudPlanExpiryView _planExpiry = CloudPlanExpiryView.For(null, DateTime.UtcNow, TimeZoneInfo.Local);

    /// <summary>
    /// Category bars take colours by index modulo six. A seventh category therefore reuses the
    /// first colour, teal.
    /// </summary>
    private static readonly string[] Palette = { "--hm-teal", "--hm-sky", "--hm-purple", "--hm-pink", "--hm-orange", "--hm-lime" };
    /// <summary>
    /// Ageing rows take colours by index, clamped to the last entry. A fifth or later bucket stays
    /// rose instead of indexing past the array.
    /// </summary>
    private static readonly string[] AgeColour = { "--hm-lime", "--hm-amber", "--hm-orange", "--hm-rose" };
    /// <summary>
    /// The Indian English culture gives lakh and crore digit grouping for N0. For example, 1234567
    /// formats as 12,34,567, and Money and Compact rely on that.
    /// </summary>
    private static readonly CultureInfo In = CultureInfo.GetCultureInfo("en-IN");

    /// <summary>
    /// Result of MoM. Text is a percentage or the "new" label, Cls and Arrow give the direction,
    /// and VsPrev says whether the "vs last …" caption makes sense beside it.
    /// </summary>
    private readonly record struct Delta(string Text, string Cls, string Arrow, bool VsPrev);

    /// <summary>
    /// The four slicer choices. PeriodRange, PeriodLabel and VsLabel all switch on this, and each
    /// treats any value not listed explicitly as Month.
    /// </summary>
    private enum Period { Today, Week, Month, Quarter }

    // ---- markup -------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The root element has tabindex 0 so it can take focus and get the F5 keydown. Sequence
        // numbers are fixed literals so the diff can match frames between renders, and loops reuse
        // the same numbers on each pass.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app dash");
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddElementReferenceCapture(4, value => _root = value);

        // Top bar: title, firm mode, date, period slicer, licence chip, refresh, theme.
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bar");
        builder.OpenElement(7, "h1");
        builder.AddContent(8, LE("Dashboard_Title"));
        builder.CloseElement();
        // These whitespace markup nodes keep the gaps between inline chips and buttons the same as
        // in normal hand-written markup. Without them, adjacent inline elements would touch.
        builder.AddMarkupContent(9, "\r\n    ");
        builder.OpenComponent<FirmModeIndicator>(10);
        builder.CloseComponent();
        builder.AddMarkupContent(11, "\r\n    ");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "chip");
        // The date is rendered twice, long and short, and the stylesheet picks one by class. The
        // title keeps the long form available on hover.
        builder.AddAttribute(14, "title", Today);
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "dlong");
        builder.AddContent(17, Today);
        builder.CloseElement();
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "dshort");
        builder.AddContent(20, TodayShort);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n    ");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "slicer tm-slider");
        builder.AddAttribute(24, "role", "group");
        builder.AddAttribute(25, "aria-label", "Period");
        // The pill is a decorative slider behind the active button. The button whose period
        // matches _period gets the "on" class, so exactly one is marked.
        builder.AddMarkupContent(26, "<span class=\"tm-pill\" aria-hidden=\"true\"></span>\r\n      ");
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "class", _period == Period.Today ? "on" : "");
        // SetPeriod reloads every figure for the new range. After the handler returns, Blazor
        // re-renders the component automatically.
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPeriod(Period.Today)));
        builder.AddContent(30, LE("Dashboard_PeriodToday"));
        builder.CloseElement();
        builder.AddMarkupContent(31, "\r\n      ");
        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "class", _period == Period.Week ? "on" : "");
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPeriod(Period.Week)));
        builder.AddContent(35, LE("Dashboard_PeriodWeek"));
        builder.CloseElement();
        builder.AddMarkupContent(36, "\r\n      ");
        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "class", _period == Period.Month ? "on" : "");
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPeriod(Period.Month)));
        builder.AddContent(40, LE("Dashboard_PeriodMonth"));
        builder.CloseElement();
        builder.AddMarkupContent(41, "\r\n      ");
        builder.OpenElement(42, "button");
        builder.AddAttribute(43, "class", _period == Period.Quarter ? "on" : "");
        builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPeriod(Period.Quarter)));
        builder.AddContent(45, LE("Dashboard_PeriodQuarter"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(46, "\r\n    <span class=\"sp\"></span>");
        // Computed once per render. The click lambda captures this value, so the chip opens the
        // same target it shows, cloud account or licence screen.
        var licence = LicenceChip();
        builder.OpenElement(47, "button");
        builder.AddAttribute(48, "type", "button");
        builder.AddAttribute(49, "class", "licchip " + licence.Tone + " " + LinkClass(licence.NavKey));
        builder.AddAttribute(50, "title", licence.Title);
        builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(licence.NavKey)));
        builder.AddMarkupContent(52, "<span aria-hidden=\"true\">🔑</span> ");
        builder.OpenElement(53, "span");
        builder.AddContent(54, licence.Text);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(55, "\r\n    ");
        builder.OpenElement(56, "button");
        builder.AddAttribute(57, "class", "tb");
        // Same path as the F5 key: a full Reload followed by a fresh Google Drive check.
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        builder.AddMarkupContent(59, "<kbd>F5</kbd> ");
        builder.AddContent(60, LE("Common_Refresh"));
        builder.CloseElement();
        builder.AddMarkupContent(61, "\r\n    ");
        builder.OpenElement(62, "button");
        builder.AddAttribute(63, "class", "tbtn");
        builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        builder.AddMarkupContent(65, "◐");
        builder.CloseElement();
        builder.CloseElement();

        if (_notify is not null)
        {
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "notify");
            builder.AddContent(68, _notify);
            builder.CloseElement();
        }

        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "dashscroll");
        // One fragment is shared by two hosts. The setup row only appears when ShowWelcome is
        // false, so the steps render at most once per page.
        RenderFragment steps = SetupSteps;

        // Welcome band with the step chips.
        if (ShowWelcome)
        {
            // The numbering jumps here because the range skipped over is used by the literals
            // inside SetupSteps.
            builder.OpenElement(208, "section");
            builder.AddAttribute(209, "class", "setupwelcome compact");
            builder.AddAttribute(210, "aria-label", L("Setup_WelcomeTitle"));
            // Exposes the step currently chosen for display, either picked or next pending, so the
            // stylesheet can show just that step's panel.
            builder.AddAttribute(211, "data-show", ShownStep);
            builder.OpenElement(212, "div");
            builder.AddAttribute(213, "class", "setupwelcome-head");
            builder.OpenElement(214, "h3");
            builder.AddContent(215, L("Setup_WelcomeTitle"));
            builder.CloseElement();
            builder.OpenElement(216, "span");
            builder.AddContent(217, LF("Dashboard_SetupProgress", CompletedFirstDaySteps));
            builder.CloseElement();
            builder.AddMarkupContent(218, "\r\n          ");
            builder.OpenElement(219, "button");
            builder.AddAttribute(220, "type", "button");
            builder.AddAttribute(221, "class", "setupwelcome-hide");
            builder.AddAttribute(222, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideWelcome));
            builder.AddContent(223, L("SetupCard_HideForNow"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(224, "\r\n        ");
            builder.OpenElement(225, "div");
            builder.AddAttribute(226, "class", "setupchips");
            builder.AddAttribute(227, "role", "tablist");
            builder.AddAttribute(228, "aria-label", L("Setup_WelcomeTitle"));
            // One chip per step in the fixed order of SetupChips. A done chip shows a tick,
            // otherwise its number, and the chip matching ShownStep is marked selected and "cur".
            foreach (var (no, key, done) in SetupChips)
            {
                builder.OpenElement(229, "button");
                builder.AddAttribute(230, "type", "button");
                builder.AddAttribute(231, "role", "tab");
                builder.AddAttribute(232, "id", $"setupChip{no}");
                builder.AddAttribute(233, "aria-selected", ShownStep == no ? "true" : "false");
                builder.AddAttribute(234, "class", "setupchip " + (done ? "done" : "") + " " + (ShownStep == no ? "cur" : ""));
                // Only changes which panel is shown, never completion data. Nothing is persisted,
                // so the next render after a Reload shows the picked step until the component is
                // recreated.
                builder.AddAttribute(235, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _pickedStep = no; }));
                builder.OpenElement(236, "span");
                builder.AddAttribute(237, "class", "setupchip-mark");
                builder.AddAttribute(238, "aria-hidden", "true");
                builder.AddContent(239, done ? "✓" : no.ToString());
                builder.CloseElement();
                builder.AddContent(240, L(key));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(241, "\r\n        ");
            builder.AddContent(242, steps);
            builder.CloseElement();
        }

        // Up to three urgent actions, above everything else.
        var urgent = ActionAttention.Urgent(_actions);
        if (urgent.Count > 0)
        {
            builder.OpenElement(243, "section");
            builder.AddAttribute(244, "class", "mustact");
            builder.AddAttribute(245, "id", "homeMustAct");
            builder.AddAttribute(246, "role", "alert");
            builder.AddAttribute(247, "aria-label", "Needs your attention");
            builder.OpenElement(248, "div");
            builder.AddAttribute(249, "class", "mustact-head");
            builder.AddMarkupContent(250, "<b>Needs your attention</b>");
            if (urgent.Count > 3)
            {
                builder.OpenElement(251, "span");
                builder.AddContent(252, "+");
                builder.AddContent(253, urgent.Count - 3);
                builder.AddContent(254, " more in Today's Actions");
                builder.CloseElement();
            }
            builder.CloseElement();
            foreach (var action in urgent.Take(3))
            {
                // A null fix label means the item gets neither a button nor the administrator
                // note, only its text.
                var fix = ActionAttention.FixLabel(action.NavKey);
                builder.OpenElement(255, "div");
                builder.AddAttribute(256, "class", "mustact-row");
                // ActionParts gives an English line and an optional second-language line. The
                // second line is shown in smaller type only when it exists.
                var (text, sub) = ActionParts(action);
                builder.OpenElement(257, "span");
                builder.AddAttribute(258, "class", "mustact-text");
                builder.AddContent(259, text);
                if (sub is not null)
                {
                    builder.OpenElement(260, "small");
                    builder.AddAttribute(261, "class", "asub");
                    builder.AddContent(262, sub);
                    builder.CloseElement();
                }
                builder.CloseElement();
                // The fix button needs both a label and permission for the target. With a label
                // but no permission, the row says to ask an administrator instead.
                if (fix is not null && CanOpen(action.NavKey))
                {
                    builder.OpenElement(263, "button");
                    builder.AddAttribute(264, "type", "button");
                    builder.AddAttribute(265, "class", "tb primary");
                    builder.AddAttribute(266, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(action.NavKey)));
                    builder.AddContent(267, fix);
                    builder.CloseElement();
                }
                else if (fix is not null)
                {
                    builder.OpenElement(268, "span");
                    builder.AddAttribute(269, "class", "ago");
                    builder.AddContent(270, L("Dashboard_AskAdministrator"));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Set only by LoadNewYearBanner, which already decided whether this database should see
        // the notice. Closing it goes through DismissNewYear.
        if (_newYearBanner is { } notice)
        {
            builder.OpenElement(271, "section");
            builder.AddAttribute(272, "class", "newyearbanner");
            builder.AddAttribute(273, "id", "homeNewYear");
            builder.AddAttribute(274, "role", "status");
            builder.AddMarkupContent(275, "<span aria-hidden=\"true\">🎉</span>\r\n          ");
            builder.OpenElement(276, "span");
            builder.OpenElement(277, "b");
            builder.AddContent(278, "New year ");
            builder.AddContent(279, notice.Label);
            builder.AddContent(280, " has started.");
            builder.CloseElement();
            builder.AddMarkupContent(281, " Bill numbers start again from 1.\r\n            ");
            builder.OpenElement(282, "small");
            builder.AddContent(283, "A late bill dated ");
            // The previous year's last day is printed with a fixed day-month-year pattern,
            // independent of the current culture.
            builder.AddContent(284, notice.PreviousEnd.ToString("dd-MM-yyyy"));
            builder.AddContent(285, " or earlier still goes into ");
            builder.AddContent(286, notice.PreviousLabel);
            builder.AddContent(287, " (the owner can enter it).");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(288, "\r\n          ");
            builder.OpenElement(289, "button");
            builder.AddAttribute(290, "type", "button");
            builder.AddAttribute(291, "class", "newyear-x");
            builder.AddAttribute(292, "aria-label", "Close");
            builder.AddAttribute(293, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissNewYear));
            builder.AddMarkupContent(294, "✕");
            builder.CloseElement();
            builder.CloseElement();
        }

        // KPI row.
        if (_kpis is not null)
        {
            builder.OpenElement(295, "div");
            builder.AddAttribute(296, "class", "kpis");

            // Compares the summary's SalesMonth with SalesLastMonth. Both come from HomeSummary
            // called with the current and previous ranges of the chosen period.
            var salesDelta = MoM(_kpis.SalesMonth, _kpis.SalesLastMonth);
            builder.OpenElement(297, "div");
            builder.AddAttribute(298, "class", "kpi " + LinkClass("sales"));
            // NavAttrs returns an empty dictionary when the target is locked. The tile then has no
            // click, key or role attributes and only the "locked" class from LinkClass.
            builder.AddMultipleAttributes(299, NavAttrs("sales"));
            builder.OpenElement(300, "div");
            builder.AddAttribute(301, "class", "klabel");
            builder.AddContent(302, L("Dashboard_SalesMonth"));
            builder.CloseElement();
            builder.AddMarkupContent(303, "\r\n            ");
            builder.OpenElement(304, "div");
            builder.AddAttribute(305, "class", "krow");
            builder.OpenElement(306, "div");
            builder.AddAttribute(307, "class", "kval");
            builder.AddContent(308, KpiMoney(_kpis.SalesMonth));
            builder.CloseElement();
            builder.AddMarkupContent(309, "\r\n              ");
            builder.OpenElement(310, "svg");
            builder.AddAttribute(311, "class", "kspark");
            builder.AddAttribute(312, "viewBox", "0 0 80 24");
            builder.AddAttribute(313, "preserveAspectRatio", "none");
            builder.AddAttribute(314, "aria-hidden", "true");
            builder.OpenElement(315, "polyline");
            // The sparkline uses the last 14 entries of the 30-day trend, whatever the chosen
            // period, scaled to their own low and high.
            builder.AddAttribute(316, "points", SparkPoints(_trend.TakeLast(14).Select(d => d.Total)));
            builder.AddAttribute(317, "fill", "none");
            builder.AddAttribute(318, "stroke", "var(--hm-teal)");
            builder.AddAttribute(319, "stroke-width", "2");
            builder.AddAttribute(320, "stroke-linecap", "round");
            builder.AddAttribute(321, "stroke-linejoin", "round");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(322, "\r\n            ");
            builder.OpenElement(323, "div");
            builder.AddAttribute(324, "class", "kpills");
            // No pill is drawn when MoM returns null, which happens when both periods are zero or
            // below. The comparison caption is added only for a real percentage.
            if (salesDelta is { } sales)
            {
                builder.OpenElement(325, "span");
                builder.AddAttribute(326, "class", "kdelta " + sales.Cls);
                builder.AddContent(327, sales.Arrow);
                builder.AddContent(328, " ");
                builder.AddContent(329, sales.Text);
                builder.CloseElement();
                if (sales.VsPrev)
                {
                    builder.OpenElement(330, "span");
                    builder.AddAttribute(331, "class", "kvs");
                    builder.AddContent(332, VsLabel);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.AddMarkupContent(333, "\r\n            ");
            builder.OpenElement(334, "div");
            builder.AddAttribute(335, "class", "kfoot");
            builder.AddContent(336, LF("Dashboard_BillCount", _kpis.InvoicesThisMonth));
            // The guard avoids dividing by zero. For example, 45,000 in sales over 12 bills shows
            // "₹3,750 per bill" after rounding to whole rupees.
            if (_kpis.InvoicesThisMonth > 0)
            {
                builder.AddMarkupContent(337, " · ");
                builder.AddContent(338, Money(Math.Round(_kpis.SalesMonth / _kpis.InvoicesThisMonth)));
                builder.AddContent(339, " per bill");
            }
            builder.CloseElement();
            builder.CloseElement();

            // Profit and stock value are shown only to operators who may view accounts reports.
            // Without that permission the KPI row has three tiles.
            if (Session.Can(ModuleArea.AccountsReports, PermissionAction.View))
            {
                var profitDelta = MoM(_kpis.GrossProfitMonth, _kpis.GrossProfitLastMonth);
                // For example, 12,500 profit on 50,000 sales gives 25.0, printed as "25" by the
                // 0.# format. With zero or negative sales the margin is 0 rather than a division
                // error.
                var margin = _kpis.SalesMonth > 0 ? Math.Round(_kpis.GrossProfitMonth / _kpis.SalesMonth * 100, 1) : 0m;
                builder.OpenElement(340, "div");
                builder.AddAttribute(341, "class", "kpi " + LinkClass("pnl"));
                builder.AddMultipleAttributes(342, NavAttrs("pnl"));
                builder.OpenElement(343, "div");
                builder.AddAttribute(344, "class", "klabel");
                builder.AddContent(345, L("Dashboard_GrossProfit"));
                builder.CloseElement();
                builder.AddMarkupContent(346, "\r\n            ");
                builder.OpenElement(347, "div");
                builder.AddAttribute(348, "class", "krow");
                builder.OpenElement(349, "div");
                // A loss adds the "neg" class to the figure, and the sparkline below turns rose
                // instead of lime.
                builder.AddAttribute(350, "class", "kval " + (_kpis.GrossProfitMonth < 0 ? "neg" : ""));
                builder.AddContent(351, KpiMoney(_kpis.GrossProfitMonth));
                builder.CloseElement();
                builder.AddMarkupContent(352, "\r\n              ");
                builder.OpenElement(353, "svg");
                builder.AddAttribute(354, "class", "kspark");
                builder.AddAttribute(355, "viewBox", "0 0 80 24");
                builder.AddAttribute(356, "preserveAspectRatio", "none");
                builder.AddAttribute(357, "aria-hidden", "true");
                builder.OpenElement(358, "polyline");
                builder.AddAttribute(359, "points", SparkPoints(_profitTrend.TakeLast(14).Select(d => d.Total)));
                builder.AddAttribute(360, "fill", "none");
                builder.AddAttribute(361, "stroke", _kpis.GrossProfitMonth >= 0 ? "var(--hm-lime)" : "var(--hm-rose)");
                builder.AddAttribute(362, "stroke-width", "2");
                builder.AddAttribute(363, "stroke-linecap", "round");
                builder.AddAttribute(364, "stroke-linejoin", "round");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(365, "\r\n            ");
                builder.OpenElement(366, "div");
                builder.AddAttribute(367, "class", "kpills");
                if (profitDelta is { } profit)
                {
                    builder.OpenElement(368, "span");
                    builder.AddAttribute(369, "class", "kdelta " + profit.Cls);
                    builder.AddContent(370, profit.Arrow);
                    builder.AddContent(371, " ");
                    builder.AddContent(372, profit.Text);
                    builder.CloseElement();
                    if (profit.VsPrev)
                    {
                        builder.OpenElement(373, "span");
                        builder.AddAttribute(374, "class", "kvs");
                        builder.AddContent(375, VsLabel);
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                builder.AddMarkupContent(376, "\r\n            ");
                builder.OpenElement(377, "div");
                builder.AddAttribute(378, "class", "kfoot");
                builder.AddContent(379, LF("Dashboard_MarginPct", margin.ToString("0.#", In)));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(380, "div");
            builder.AddAttribute(381, "class", "kpi " + LinkClass("outstanding"));
            builder.AddMultipleAttributes(382, NavAttrs("outstanding"));
            builder.OpenElement(383, "div");
            builder.AddAttribute(384, "class", "klabel");
            builder.AddContent(385, L("Dashboard_ToCollect"));
            builder.CloseElement();
            builder.AddMarkupContent(386, "\r\n            ");
            builder.OpenElement(387, "div");
            builder.AddAttribute(388, "class", "krow");
            builder.OpenElement(389, "div");
            builder.AddAttribute(390, "class", "kval");
            builder.AddContent(391, KpiMoney(_kpis.Receivables));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(392, "\r\n            ");
            builder.OpenElement(393, "div");
            builder.AddAttribute(394, "class", "kpills");
            // An overdue amount takes precedence. "Nothing overdue" shows only when something is
            // owed. With nothing receivable, the pill area stays empty.
            if (_kpis.ReceivablesOverdue > 0)
            {
                builder.OpenElement(395, "span");
                builder.AddAttribute(396, "class", "kdelta warn");
                builder.AddContent(397, LF("Dashboard_OverdueAmt", Money(_kpis.ReceivablesOverdue)));
                builder.CloseElement();
            }
            else if (_kpis.Receivables > 0)
            {
                builder.AddMarkupContent(398, "<span class=\"kdelta up\">Nothing overdue</span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(399, "\r\n            ");
            builder.OpenElement(400, "div");
            builder.AddAttribute(401, "class", "kfoot");
            // Exactly one party uses the singular key. Every other count, including zero, uses the
            // formatted plural key.
            builder.AddContent(402, _kpis.ReceivableParties == 1 ? L("Dashboard_PartyCountOne") : LF("Dashboard_PartyCount", _kpis.ReceivableParties));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(403, "\r\n\r\n          ");

            // The payables tile links to the same outstanding screen as receivables. Its locked
            // state therefore always matches the tile before it.
            builder.OpenElement(404, "div");
            builder.AddAttribute(405, "class", "kpi " + LinkClass("outstanding"));
            builder.AddMultipleAttributes(406, NavAttrs("outstanding"));
            builder.OpenElement(407, "div");
            builder.AddAttribute(408, "class", "klabel");
            builder.AddContent(409, L("Dashboard_ToPay"));
            builder.CloseElement();
            builder.AddMarkupContent(410, "\r\n            ");
            builder.OpenElement(411, "div");
            builder.AddAttribute(412, "class", "krow");
            builder.OpenElement(413, "div");
            builder.AddAttribute(414, "class", "kval");
            builder.AddContent(415, KpiMoney(_kpis.Payables));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(416, "\r\n            ");
            builder.OpenElement(417, "div");
            builder.AddAttribute(418, "class", "kpills");
            if (_kpis.PayablesOverdue > 0)
            {
                builder.OpenElement(419, "span");
                builder.AddAttribute(420, "class", "kdelta warn");
                builder.AddContent(421, LF("Dashboard_OverdueAmt", Money(_kpis.PayablesOverdue)));
                builder.CloseElement();
            }
            else if (_kpis.Payables > 0)
            {
                builder.AddMarkupContent(422, "<span class=\"kdelta up\">Nothing overdue</span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(423, "\r\n            ");
            builder.OpenElement(424, "div");
            builder.AddAttribute(425, "class", "kfoot");
            builder.AddContent(426, _kpis.PayableParties == 1 ? L("Dashboard_SupplierCountOne") : LF("Dashboard_SupplierCount", _kpis.PayableParties));
            builder.CloseElement();
            builder.CloseElement();

            if (Session.Can(ModuleArea.AccountsReports, PermissionAction.View))
            {
                // The item count comes from the first-day facts, not the KPI summary. It reads 0
                // when those facts have not loaded.
                var itemCount = _firstDay?.ActiveItemCount ?? 0;
                builder.OpenElement(427, "div");
                builder.AddAttribute(428, "class", "kpi " + LinkClass("stock"));
                builder.AddMultipleAttributes(429, NavAttrs("stock"));
                builder.OpenElement(430, "div");
                builder.AddAttribute(431, "class", "klabel");
                builder.AddContent(432, L("Dashboard_StockValue"));
                builder.CloseElement();
                builder.AddMarkupContent(433, "\r\n            ");
                builder.OpenElement(434, "div");
                builder.AddAttribute(435, "class", "krow");
                builder.OpenElement(436, "div");
                builder.AddAttribute(437, "class", "kval");
                builder.AddContent(438, KpiMoney(_kpis.StockValue));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(439, "\r\n            ");
                builder.OpenElement(440, "div");
                builder.AddAttribute(441, "class", "kpills");
                builder.OpenElement(442, "span");
                builder.AddAttribute(443, "class", "kdelta " + (_kpis.LowStockCount > 0 ? "warn" : "up"));
                builder.AddContent(444, _kpis.LowStockCount > 0 ? LF("Dashboard_LowOnStock", _kpis.LowStockCount) : L("Dashboard_AllStocked"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(445, "\r\n            ");
                builder.OpenElement(446, "div");
                builder.AddAttribute(447, "class", "kfoot");
                builder.AddContent(448, itemCount.ToString("N0", In));
                builder.AddContent(449, " ");
                builder.AddContent(450, itemCount == 1 ? "item" : "items");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Card grid.
        builder.OpenElement(451, "div");
        builder.AddAttribute(452, "class", "hm-grid");

        builder.OpenElement(453, "div");
        builder.AddAttribute(454, "class", "card actcard hm-w5");
        // The three rows already shown in the urgent strip are removed from the card by the set's
        // equality. This keeps any action from appearing twice on the page.
        var shownAbove = urgent.Take(3).ToHashSet();
        var rest = _actions.Where(a => !shownAbove.Contains(a)).ToList();
        // The setup row replaces the welcome band whenever the checklist is allowed but the band
        // is hidden. It counts as an open task only while fewer than five steps are done. For
        // example, four remaining actions plus an open setup gives a badge of 5.
        var setupRow = ShowSetupPill && !ShowWelcome;
        var setupOpen = setupRow && CompletedFirstDaySteps < 5;
        var count = rest.Count + (setupOpen ? 1 : 0);
        builder.OpenElement(455, "div");
        builder.AddAttribute(456, "class", "ctitle");
        builder.OpenElement(457, "span");
        builder.AddAttribute(458, "class", "hm-bell " + (count > 0 ? "ring" : ""));
        builder.AddAttribute(459, "aria-hidden", "true");
        builder.AddMarkupContent(460, "🔔");
        builder.CloseElement();
        builder.AddContent(461, " ");
        builder.AddContent(462, L("Dashboard_TodayActions"));
        if (count > 0)
        {
            builder.OpenElement(463, "span");
            builder.AddAttribute(464, "class", "hm-count");
            builder.AddContent(465, count);
            builder.CloseElement();
        }
        builder.CloseElement();
        if (setupRow)
        {
            // A native details element lets the checklist expand without component state. The
            // stylesheet swaps the "Continue"/"See steps" and "Hide steps" labels by open state.
            builder.OpenElement(466, "details");
            builder.AddAttribute(467, "class", "setuprow");
            builder.OpenElement(468, "summary");
            builder.AddAttribute(469, "class", "setuprow-head");
            builder.AddAttribute(470, "aria-label", L("Dashboard_FinishSetup"));
            builder.OpenElement(471, "span");
            builder.AddAttribute(472, "class", "setup-ring " + (CompletedFirstDaySteps >= 5 ? "done" : ""));
            // The ring's fill is a fraction of five. Three steps done gives 0.6, written with the
            // invariant culture so the CSS value always uses a dot.
            builder.AddAttribute(473, "style", "--p:" + (CompletedFirstDaySteps / 5d).ToString(CultureInfo.InvariantCulture));
            builder.AddAttribute(474, "aria-hidden", "true");
            builder.CloseElement();
            builder.AddMarkupContent(475, "\r\n                ");
            builder.OpenElement(476, "div");
            builder.AddAttribute(477, "class", "setuprow-copy");
            builder.OpenElement(478, "b");
            builder.AddContent(479, L("Dashboard_FinishSetup"));
            builder.CloseElement();
            builder.OpenElement(480, "span");
            builder.AddContent(481, LF("Dashboard_SetupProgress", CompletedFirstDaySteps));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(482, "\r\n                ");
            builder.OpenElement(483, "span");
            builder.AddAttribute(484, "class", "abtn go-closed");
            builder.AddContent(485, setupOpen ? "Continue" : "See steps");
            builder.CloseElement();
            builder.AddMarkupContent(486, "<span class=\"abtn quiet go-open\">Hide steps</span>\r\n                ");
            builder.OpenElement(487, "button");
            builder.AddAttribute(488, "type", "button");
            builder.AddAttribute(489, "class", "setuprow-x");
            builder.AddAttribute(490, "title", L("Dashboard_Dismiss"));
            builder.AddAttribute(491, "aria-label", L("Dashboard_Dismiss"));
            builder.AddAttribute(492, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissSetup));
            // Stops the click at the dismiss button so it reaches only DismissSetup and does not
            // bubble into the surrounding summary.
            builder.AddEventStopPropagationAttribute(493, "onclick", true);
            builder.AddMarkupContent(494, "✕");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(495, "\r\n              ");
            builder.AddContent(496, steps);
            builder.CloseElement();
        }
        // With no actions at all, the all-good line is shown unless the open setup row is already
        // the one task. That keeps a cheerful "all good" from sitting next to unfinished setup.
        if (_actions.Count == 0)
        {
            if (!setupOpen)
            {
                builder.OpenElement(497, "div");
                builder.AddAttribute(498, "class", "allgood");
                builder.AddMarkupContent(499, "✔ ");
                builder.AddContent(500, L("Dashboard_AllGood"));
                builder.AddMarkupContent(501, " 👍");
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(502, "div");
            builder.AddAttribute(503, "class", "actlist");
            // The list can be non-empty while every item has moved to the urgent strip. In that
            // case the all-good line fills the list instead of leaving it blank.
            if (rest.Count == 0 && !setupOpen)
            {
                builder.OpenElement(504, "div");
                builder.AddAttribute(505, "class", "allgood");
                builder.AddMarkupContent(506, "✔ ");
                builder.AddContent(507, L("Dashboard_AllGood"));
                builder.CloseElement();
            }
            foreach (var action in rest)
            {
                var canOpen = CanOpen(action.NavKey);
                var buttonLabel = ActionAttention.ButtonLabel(action);
                builder.OpenElement(508, "div");
                // The severity name is lower-cased into a class. For example, a value named
                // Warning gives "s-warning". Locked rows get "locked" in place of "dashlink".
                builder.AddAttribute(509, "class", "act s-" + action.Severity.ToString().ToLower() + " " + (canOpen ? "dashlink" : "locked"));
                // Blazor leaves out attributes whose value is null, so locked rows get no role,
                // nav key or title. The click and key handlers stay, but Open rechecks permission
                // and does nothing for them.
                builder.AddAttribute(510, "role", canOpen ? "button" : null);
                builder.AddAttribute(511, "tabindex", canOpen ? 0 : -1);
                builder.AddAttribute(512, "data-nav", canOpen ? action.NavKey : null);
                builder.AddAttribute(513, "title", canOpen ? "Open details" : null);
                builder.AddAttribute(514, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(action.NavKey)));
                builder.AddAttribute(515, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => OpenFromKey(e, action.NavKey)));
                var (text, sub) = ActionParts(action);
                builder.OpenElement(516, "span");
                builder.AddAttribute(517, "class", "atext");
                builder.AddContent(518, text);
                if (sub is not null)
                {
                    builder.OpenElement(519, "small");
                    builder.AddAttribute(520, "class", "asub");
                    builder.AddContent(521, sub);
                    builder.CloseElement();
                }
                builder.CloseElement();
                // Only opening-balance reminders carry a bank account id. The dismiss button needs
                // company-setup edit rights, and DismissBankOpening checks them again.
                var bankAccountId = action.DismissBankAccountId;
                if (bankAccountId is not null && Session.Can(ModuleArea.CompanySetup, PermissionAction.Edit))
                {
                    builder.OpenElement(522, "button");
                    builder.AddAttribute(523, "type", "button");
                    builder.AddAttribute(524, "class", "abtn quiet");
                    builder.AddAttribute(525, "title", "Remind me no more");
                    builder.AddAttribute(526, "aria-label", "Dismiss opening balance reminder");
                    builder.AddAttribute(527, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DismissBankOpening(bankAccountId)));
                    // Stopping both click and keydown propagation keeps the row's own Open
                    // handlers from firing when the operator dismisses the reminder.
                    builder.AddEventStopPropagationAttribute(528, "onclick", true);
                    builder.AddEventStopPropagationAttribute(529, "onkeydown", true);
                    builder.AddContent(530, "Dismiss");
                    builder.CloseElement();
                }
                // Year-close rows get their fixed "Close year" label. Other rows use
                // ActionAttention's label, and either label shows only when the target can be
                // opened.
                if (action.NavKey == "yearclose" && canOpen)
                {
                    builder.AddMarkupContent(531, "<span class=\"abtn yearclose\">Close year</span>");
                }
                else if (buttonLabel is not null && canOpen)
                {
                    builder.OpenElement(532, "span");
                    builder.AddAttribute(533, "class", "abtn");
                    builder.AddContent(534, buttonLabel);
                    builder.CloseElement();
                }
                // The "none" key marks an action with no screen behind it. It therefore never gets
                // the administrator note, even though CanOpen is false for it.
                if (action.NavKey != "none" && !canOpen)
                {
                    builder.OpenElement(535, "span");
                    builder.AddAttribute(536, "class", "ago");
                    builder.AddContent(537, L("Dashboard_AskAdministrator"));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(538, "\r\n\r\n      ");

        // How the money came in.
        builder.OpenElement(539, "div");
        builder.AddAttribute(540, "class", "card hm-w4 " + LinkClass("sales"));
        builder.AddMultipleAttributes(541, NavAttrs("sales"));
        builder.OpenElement(542, "div");
        builder.AddAttribute(543, "class", "ctitle");
        builder.AddContent(544, L("Dashboard_HowPaid"));
        builder.AddMarkupContent(545, "<span class=\"sp\"></span>");
        builder.OpenElement(546, "span");
        builder.AddAttribute(547, "class", "hm-when");
        builder.AddContent(548, PeriodLabel());
        builder.CloseElement();
        builder.CloseElement();
        // The chart needs a positive total to scale against. Otherwise the card shows the no-data
        // text instead of calling MoneyFlowSvg.
        if (_pay is not null && _pay.Collected + _pay.CreditUnpaid > 0)
        {
            // The SVG string is inserted as raw markup without escaping. That is why every label
            // inside the chart builders goes through E first.
            builder.AddContent(549, (MarkupString)MoneyFlowSvg());
            if (_pay.CreditUnpaid > 0)
            {
                builder.OpenElement(550, "div");
                builder.AddAttribute(551, "class", "hm-note");
                builder.OpenElement(552, "b");
                builder.AddContent(553, Money(_pay.CreditUnpaid));
                builder.CloseElement();
                builder.AddContent(554, " of these bills is still unpaid.");
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(555, "div");
            builder.AddAttribute(556, "class", "cempty");
            builder.AddContent(557, L("Dashboard_NoData"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(558, "\r\n\r\n      ");

        // Daily sales, last 30 days.
        builder.OpenElement(559, "div");
        builder.AddAttribute(560, "class", "card hm-w6 " + LinkClass("sales"));
        builder.AddMultipleAttributes(561, NavAttrs("sales"));
        builder.OpenElement(562, "div");
        builder.AddAttribute(563, "class", "ctitle");
        builder.AddContent(564, L("Dashboard_SalesTrend"));
        builder.AddMarkupContent(565, "<span class=\"sp\"></span>");
        builder.AddMarkupContent(566, "<span class=\"hm-when\">Last 30 days</span>");
        builder.CloseElement();
        // A window with no positive day is treated as empty. This also guarantees DailyBarsSvg a
        // non-empty list with a positive maximum.
        if (_trend.Any(d => d.Total > 0))
        {
            var last30 = _trend.Sum(d => d.Total);
            // Compares the 30-day total with _prev30, the 30 days before it, using the same
            // percentage and "new" rules as the KPI tiles.
            var trendDelta = MoM(last30, _prev30);
            builder.OpenElement(567, "div");
            builder.AddAttribute(568, "class", "hm-head");
            builder.OpenElement(569, "span");
            builder.AddAttribute(570, "class", "hm-big");
            builder.AddContent(571, Money(last30));
            builder.CloseElement();
            if (trendDelta is { } trend)
            {
                builder.OpenElement(572, "span");
                builder.AddAttribute(573, "class", "kdelta " + trend.Cls);
                builder.AddContent(574, trend.Arrow);
                builder.AddContent(575, " ");
                builder.AddContent(576, trend.Text);
                builder.CloseElement();
                if (trend.VsPrev)
                    builder.AddMarkupContent(577, "<span class=\"kvs\">vs the 30 days before</span>");
            }
            builder.CloseElement();
            builder.AddContent(578, (MarkupString)DailyBarsSvg());
        }
        else
        {
            builder.OpenElement(579, "div");
            builder.AddAttribute(580, "class", "cempty");
            builder.AddContent(581, L("Dashboard_NoData"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(582, "\r\n\r\n      ");

        // Udhaar collected in the period.
        builder.OpenElement(583, "div");
        builder.AddAttribute(584, "class", "card hm-w3 " + LinkClass("outstanding"));
        builder.AddMultipleAttributes(585, NavAttrs("outstanding"));
        builder.OpenElement(586, "div");
        builder.AddAttribute(587, "class", "ctitle");
        builder.AddMarkupContent(588, "Udhaar collected<span class=\"sp\"></span>");
        builder.OpenElement(589, "span");
        builder.AddAttribute(590, "class", "hm-when");
        builder.AddContent(591, PeriodLabel());
        builder.CloseElement();
        builder.CloseElement();
        // The gauge shows when either something was owed at the start or something was collected.
        // Money collected with nothing owed at the start still draws, with the "owed nothing"
        // note.
        if (_collect is { } collect && (collect.OwedAtStart > 0 || collect.Collected > 0))
        {
            builder.AddContent(592, (MarkupString)GaugeSvg(collect));
            builder.OpenElement(593, "div");
            builder.AddAttribute(594, "class", "hm-note");
            builder.AddContent(595, collect.OwedAtStart > 0
                ? $"Of {Money(collect.OwedAtStart)} customers owed on {PeriodRange().From:d MMMM}."
                : "Customers owed nothing when this period began.");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(596, "<div class=\"cempty\">No udhaar to collect.</div>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(597, "\r\n\r\n      ");

        // Sales and purchases by month.
        builder.OpenElement(598, "div");
        builder.AddAttribute(599, "class", "card hm-w6 " + LinkClass("purchases"));
        builder.AddMultipleAttributes(600, NavAttrs("purchases"));
        builder.OpenElement(601, "div");
        builder.AddAttribute(602, "class", "ctitle");
        builder.AddContent(603, L("Dashboard_MoneyInOut"));
        builder.AddMarkupContent(604, "<span class=\"sp\"></span>\r\n          ");
        builder.OpenElement(605, "span");
        builder.AddAttribute(606, "class", "hm-legend");
        builder.OpenElement(607, "span");
        builder.AddMarkupContent(608, "<i style=\"background:var(--hm-teal)\"></i>");
        builder.AddContent(609, L("Dashboard_SalesLabel"));
        builder.CloseElement();
        builder.OpenElement(610, "span");
        builder.AddMarkupContent(611, "<i style=\"background:var(--hm-orange)\"></i>");
        builder.AddContent(612, L("Dashboard_PurchasesLabel"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // Months where both sides are zero still count as data if any other month has a value. The
        // card only goes empty when all six are zero.
        if (_flow.Any(f => f.SalesIn > 0 || f.PurchasesOut > 0))
        {
            builder.AddContent(613, (MarkupString)SixMonthsSvg());
        }
        else
        {
            builder.OpenElement(614, "div");
            builder.AddAttribute(615, "class", "cempty");
            builder.AddContent(616, L("Dashboard_NoData"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(617, "\r\n\r\n      ");

        // Sales by category.
        builder.OpenElement(618, "div");
        builder.AddAttribute(619, "class", "card hm-w3 " + LinkClass("stock"));
        builder.AddMultipleAttributes(620, NavAttrs("stock"));
        builder.OpenElement(621, "div");
        builder.AddAttribute(622, "class", "ctitle");
        builder.AddContent(623, L("Dashboard_SalesByCategory"));
        builder.AddMarkupContent(624, "<span class=\"sp\"></span>");
        builder.OpenElement(625, "span");
        builder.AddAttribute(626, "class", "hm-when");
        builder.AddContent(627, PeriodLabel());
        builder.CloseElement();
        builder.CloseElement();
        if (_cats.Count > 0)
        {
            // Each bar width is a share of the largest category, with a 4% floor. For example, 200
            // against a largest of 10,000 would be 2% and is drawn at 4%.
            var largestCat = _cats.Max(c => c.Amount);
            builder.OpenElement(628, "div");
            builder.AddAttribute(629, "class", "hm-bl");
            for (var i = 0; i < _cats.Count; i++)
            {
                var cat = _cats[i];
                // Category names go through the localizer for display, and the same text fills the
                // title used when the name is cut off.
                var name = UiLocalizer.CategoryName(cat.Category);
                builder.OpenElement(630, "div");
                builder.AddAttribute(631, "class", "hm-blr");
                builder.AddAttribute(632, "style", "--w:" + F(largestCat > 0 ? Math.Max(4, (double)(cat.Amount / largestCat) * 100) : 0)
                    + "%;--tint:var(" + Palette[i % Palette.Length] + ")");
                builder.OpenElement(633, "span");
                builder.AddAttribute(634, "data-i18n-business-data");
                builder.AddAttribute(635, "title", name);
                builder.AddContent(636, name);
                builder.CloseElement();
                builder.OpenElement(637, "b");
                builder.AddContent(638, Money(cat.Amount));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(639, "div");
            builder.AddAttribute(640, "class", "cempty");
            builder.AddContent(641, L("Dashboard_NoSalesMonth"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(642, "\r\n\r\n      ");

        // Top sellers.
        builder.OpenElement(643, "div");
        builder.AddAttribute(644, "class", "card hm-w3 " + LinkClass("stock"));
        builder.AddMultipleAttributes(645, NavAttrs("stock"));
        builder.OpenElement(646, "div");
        builder.AddAttribute(647, "class", "ctitle");
        builder.AddContent(648, L("Dashboard_TopSellers"));
        builder.CloseElement();
        if (_top.Count > 0)
        {
            // Top sellers use the same share-of-largest widths and 4% floor as categories, all in
            // teal.
            var best = _top.Max(t => t.Amount);
            builder.OpenElement(649, "div");
            builder.AddAttribute(650, "class", "hm-bl");
            foreach (var item in _top)
            {
                builder.OpenElement(651, "div");
                builder.AddAttribute(652, "class", "hm-blr");
                builder.AddAttribute(653, "style", "--w:" + F(best > 0 ? Math.Max(4, (double)(item.Amount / best) * 100) : 0) + "%;--tint:var(--hm-teal)");
                builder.OpenElement(654, "span");
                builder.AddAttribute(655, "data-i18n-business-data");
                builder.AddAttribute(656, "title", item.Name);
                builder.AddContent(657, item.Name);
                builder.CloseElement();
                builder.OpenElement(658, "b");
                builder.AddContent(659, Money(item.Amount));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(660, "div");
            builder.AddAttribute(661, "class", "cempty");
            builder.AddContent(662, L("Dashboard_NoSalesMonth"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(663, "\r\n\r\n      ");

        // Receivables aging.
        builder.OpenElement(664, "div");
        builder.AddAttribute(665, "class", "card hm-w3 " + LinkClass("outstanding"));
        builder.AddMultipleAttributes(666, NavAttrs("outstanding"));
        builder.OpenElement(667, "div");
        builder.AddAttribute(668, "class", "ctitle");
        builder.AddContent(669, L("Dashboard_ReceivablesAging"));
        builder.CloseElement();
        // The headline prefers the KPI receivables total and falls back to the sum of the buckets
        // when the KPI summary has not loaded.
        if (_aging.Any(a => a.Amount > 0))
        {
            var largest = _aging.Max(a => a.Amount);
            builder.OpenElement(670, "div");
            builder.AddAttribute(671, "class", "hm-big");
            builder.AddContent(672, Money(_kpis?.Receivables ?? _aging.Sum(a => a.Amount)));
            builder.CloseElement();
            builder.AddMarkupContent(673, "\r\n            ");
            builder.OpenElement(674, "div");
            builder.AddAttribute(675, "class", "hm-age");
            for (var i = 0; i < _aging.Count; i++)
            {
                var bucket = _aging[i];
                builder.OpenElement(676, "div");
                builder.AddAttribute(677, "class", "hm-ager");
                builder.OpenElement(678, "span");
                // A hyphen in the bucket label becomes an en dash, so "31-60" reads "31–60 days".
                builder.AddContent(679, bucket.Label.Replace("-", "–"));
                builder.AddContent(680, " days");
                builder.CloseElement();
                builder.AddMarkupContent(681, "\r\n                    ");
                builder.OpenElement(682, "span");
                builder.AddAttribute(683, "class", "hm-track");
                builder.OpenElement(684, "i");
                // Non-zero buckets get at least 5% width so a small amount stays visible. Zero
                // buckets get no bar.
                builder.AddAttribute(685, "style", "width:" + F(bucket.Amount > 0 && largest > 0 ? Math.Max(5, (double)(bucket.Amount / largest) * 100) : 0)
                    + "%;background:var(" + AgeColour[Math.Min(i, AgeColour.Length - 1)] + ")");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(686, "\r\n                    ");
                builder.OpenElement(687, "b");
                // Only the last bucket, taken here as the oldest, is highlighted, and only when it
                // holds money.
                builder.AddAttribute(688, "class", i == _aging.Count - 1 && bucket.Amount > 0 ? "warnval" : "");
                builder.AddContent(689, Money(bucket.Amount));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(690, "<div class=\"cempty\">No udhaar to collect.</div>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(691, "\r\n\r\n      ");

        // Low stock.
        builder.OpenElement(692, "div");
        builder.AddAttribute(693, "class", "card hm-w3 " + LinkClass("stock"));
        builder.AddMultipleAttributes(694, NavAttrs("stock"));
        builder.OpenElement(695, "div");
        builder.AddAttribute(696, "class", "ctitle");
        builder.AddContent(697, L("Dashboard_LowStock"));
        builder.AddMarkupContent(698, "<span class=\"sp\"></span>");
        builder.OpenElement(699, "span");
        builder.AddAttribute(700, "class", "hm-when");
        builder.AddContent(701, L("Dashboard_ReorderSoon"));
        builder.CloseElement();
        builder.CloseElement();
        if (_low.Count > 0)
        {
            builder.OpenElement(702, "div");
            builder.AddAttribute(703, "class", "hm-low");
            foreach (var row in _low)
            {
                builder.OpenElement(704, "div");
                builder.AddAttribute(705, "class", "hm-lowr");
                builder.OpenElement(706, "span");
                builder.AddAttribute(707, "data-i18n-business-data");
                builder.AddAttribute(708, "title", row.Name);
                builder.AddContent(709, row.Name);
                builder.CloseElement();
                builder.AddMarkupContent(710, "\r\n                    ");
                builder.OpenElement(711, "small");
                builder.OpenElement(712, "b");
                // Items at zero or below are highlighted. Quantities print with up to two
                // decimals, so 2.50 shows "2.5".
                builder.AddAttribute(713, "class", row.Qty <= 0 ? "warnval" : "");
                builder.AddContent(714, row.Qty.ToString("0.##", In));
                builder.CloseElement();
                builder.AddMarkupContent(715, " left · ");
                builder.AddContent(716, LE("Dashboard_Reorder"));
                builder.AddContent(717, " at ");
                builder.AddContent(718, row.Reorder.ToString("0.##", In));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(719, "div");
            builder.AddAttribute(720, "class", "cempty");
            builder.AddContent(721, L("Dashboard_StockHealthy"));
            builder.AddMarkupContent(722, " 👍");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(723, "\r\n\r\n      ");

        // Recent bills.
        builder.OpenElement(724, "div");
        builder.AddAttribute(725, "class", "card hm-w6 " + LinkClass("sales"));
        builder.AddMultipleAttributes(726, NavAttrs("sales"));
        builder.OpenElement(727, "div");
        builder.AddAttribute(728, "class", "ctitle");
        builder.AddContent(729, L("Dashboard_RecentBills"));
        builder.CloseElement();
        if (_recent.Count > 0)
        {
            builder.OpenElement(730, "table");
            builder.AddAttribute(731, "class", "dtbl");
            builder.OpenElement(732, "tbody");
            foreach (var bill in _recent)
            {
                builder.OpenElement(733, "tr");
                builder.OpenElement(734, "td");
                // Cancelled bills stay in the list but their number and total are struck through.
                builder.AddAttribute(735, "class", "l num " + (bill.Cancelled ? "strike" : ""));
                builder.AddContent(736, bill.Number);
                builder.CloseElement();
                builder.AddMarkupContent(737, "\r\n                      ");
                builder.OpenElement(738, "td");
                builder.AddAttribute(739, "class", "l");
                builder.OpenElement(740, "span");
                builder.AddAttribute(741, "class", "party");
                builder.AddAttribute(742, "data-i18n-business-data");
                builder.AddContent(743, PartyName(bill));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(744, "\r\n                      ");
                builder.OpenElement(745, "td");
                builder.AddAttribute(746, "class", "l num dim");
                // Only day and month are shown. Recent bills are expected to fall within a short
                // span.
                builder.AddContent(747, bill.Date.ToString("dd/MM"));
                builder.CloseElement();
                builder.AddMarkupContent(748, "\r\n                      ");
                builder.OpenElement(749, "td");
                builder.AddAttribute(750, "class", "num " + (bill.Cancelled ? "strike" : ""));
                builder.OpenElement(751, "b");
                builder.AddContent(752, Money(bill.Total));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(753, "div");
            builder.AddAttribute(754, "class", "cempty");
            builder.AddContent(755, L("Dashboard_NoBills"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(756, "\r\n\r\n      ");

        // Busy days heatmap.
        builder.OpenElement(757, "div");
        builder.AddAttribute(758, "class", "card hm-w3 " + LinkClass("sales"));
        builder.AddMultipleAttributes(759, NavAttrs("sales"));
        builder.AddMarkupContent(760, "<div class=\"ctitle\">Busy days<span class=\"sp\"></span><span class=\"hm-when\">12 weeks</span></div>");
        // The heading is static markup. The heatmap and the busiest-day note appear only when at
        // least one of the 84 days had sales.
        if (_busy.Any(d => d.Total > 0))
        {
            builder.AddContent(761, (MarkupString)BusyDaysSvg());
            builder.OpenElement(762, "div");
            builder.AddAttribute(763, "class", "hm-note");
            builder.OpenElement(764, "b");
            builder.AddContent(765, BusiestDay());
            builder.CloseElement();
            builder.AddContent(766, " is your busiest day.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(767, "div");
            builder.AddAttribute(768, "class", "cempty");
            builder.AddContent(769, L("Dashboard_NoData"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(770, "\r\n\r\n    ");

        // Backup protection strip.
        builder.OpenElement(771, "section");
        // The "cloud" class widens the strip only when the cloud-copy status was read. A failed
        // read leaves _cloudCopy null and drops that item entirely.
        builder.AddAttribute(772, "class", "safety-strip " + (_cloudCopy is null ? "" : "cloud"));
        builder.AddAttribute(773, "aria-label", "Backup protection status");
        builder.AddMarkupContent(774, "<div class=\"safety-title\"><b>Data protection</b><span>Separate local and cloud recovery status</span></div>");
        if (_cloudCopy is { } cloud)
        {
            builder.OpenElement(775, "button");
            builder.AddAttribute(776, "type", "button");
            builder.AddAttribute(777, "class", "safety-item " + CloudCopyClass(cloud.Tone));
            builder.AddAttribute(778, "title", cloud.Tooltip);
            builder.AddAttribute(779, "aria-label", "Open Cloud Account");
            builder.AddAttribute(780, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open("cloudaccount")));
            builder.AddMarkupContent(781, "<span aria-hidden=\"true\">●</span>");
            builder.OpenElement(782, "div");
            builder.OpenElement(783, "b");
            builder.AddMarkupContent(784, "Cloud copy · ");
            builder.AddContent(785, cloud.Headline);
            builder.CloseElement();
            builder.OpenElement(786, "small");
            builder.AddContent(787, cloud.Detail);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(788, "button");
        builder.AddAttribute(789, "type", "button");
        // The three backup items always render, whatever the permissions. Their clicks go through
        // Open, which ignores the tools screen when it is locked.
        builder.AddAttribute(790, "class", "safety-item " + (_localBackup.HasValue ? "ready" : "missing"));
        builder.AddAttribute(791, "title", "Open backup details");
        builder.AddAttribute(792, "aria-label", "Open local backup details");
        builder.AddAttribute(793, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open("tools")));
        builder.AddMarkupContent(794, "<span aria-hidden=\"true\">●</span>");
        builder.OpenElement(795, "div");
        builder.AddMarkupContent(796, "<b>Local recovery</b>");
        builder.OpenElement(797, "small");
        builder.AddContent(798, LocalBackupText);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(799, "\r\n      ");
        builder.OpenElement(800, "button");
        builder.AddAttribute(801, "type", "button");
        builder.AddAttribute(802, "class", "safety-item " + (_googleBackup.HasValue ? "ready" : "missing"));
        builder.AddAttribute(803, "title", "Open backup details");
        builder.AddAttribute(804, "aria-label", "Open Google Drive backup details");
        builder.AddAttribute(805, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open("tools")));
        builder.AddMarkupContent(806, "<span aria-hidden=\"true\">●</span>");
        builder.OpenElement(807, "div");
        builder.AddMarkupContent(808, "<b>Google Drive</b>");
        builder.OpenElement(809, "small");
        builder.AddContent(810, GoogleBackupText);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(811, "\r\n      ");
        builder.OpenElement(812, "button");
        builder.AddAttribute(813, "type", "button");
        builder.AddAttribute(814, "class", "safety-item " + (_oneDriveBackup.HasValue ? "ready" : "missing"));
        builder.AddAttribute(815, "title", "Open backup details");
        builder.AddAttribute(816, "aria-label", "Open OneDrive backup details");
        builder.AddAttribute(817, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open("tools")));
        builder.AddMarkupContent(818, "<span aria-hidden=\"true\">●</span>");
        builder.OpenElement(819, "div");
        builder.AddMarkupContent(820, "<b>OneDrive folder</b>");
        builder.OpenElement(821, "small");
        builder.AddContent(822, OneDriveBackupText);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        // The explicit settings button is hidden without tools access. This avoids a visible
        // button that would do nothing.
        if (CanOpen("tools"))
        {
            builder.OpenElement(823, "button");
            builder.AddAttribute(824, "type", "button");
            builder.AddAttribute(825, "class", "tb");
            builder.AddAttribute(826, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open("tools")));
            builder.AddContent(827, "Backup settings");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The five first-day steps, shared by the welcome band and the actions card.</summary>
    private void SetupSteps(RenderTreeBuilder builder)
    {
        // When the first-day facts are missing, every step reads as not done. The same null
        // handling is repeated in SetupChips, NextStep and CompletedFirstDaySteps.
        var companyReady = _firstDay?.CompanyReady ?? false;
        var hasItems = (_firstDay?.ActiveItemCount ?? 0) > 0;
        var stockReady = _firstDay?.StockReady ?? false;
        var firstBill = _firstDay?.FirstBillCreated ?? false;

        builder.AddMarkupContent(71, "\r\n        ");
        builder.OpenElement(72, "ol");
        builder.AddAttribute(73, "class", "setup-steps");

        builder.OpenElement(74, "li");
        // Each step gets "done" or "pending" plus "next" when it is the first incomplete step.
        // PrimaryIfNext gives that step's main button the primary style.
        builder.AddAttribute(75, "class", "setup-step " + DoneClass(companyReady) + " " + NextClass(1));
        builder.AddContent(76, StepMark(1, companyReady));
        builder.AddMarkupContent(77, "\r\n            ");
        builder.OpenElement(78, "div");
        builder.OpenElement(79, "b");
        builder.AddContent(80, L("SetupCard_ShopTitle"));
        builder.CloseElement();
        builder.OpenElement(81, "span");
        builder.AddContent(82, L(companyReady ? "SetupCard_ShopSaved" : "SetupCard_ShopIncomplete"));
        builder.CloseElement();
        builder.CloseElement();
        // The shop-details button is hidden once the company is ready, so a finished step has no
        // action.
        if (!companyReady && CanOpen("company"))
        {
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "setup-actions");
            builder.OpenElement(85, "button");
            builder.AddAttribute(86, "type", "button");
            builder.AddAttribute(87, "class", "tb " + PrimaryIfNext(1));
            builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open("company")));
            builder.AddContent(89, L("CompanySetup_Title"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(90, "\r\n          ");

        builder.OpenElement(91, "li");
        builder.AddAttribute(92, "class", "setup-step " + DoneClass(hasItems) + " " + NextClass(2));
        builder.AddContent(93, StepMark(2, hasItems));
        builder.AddMarkupContent(94, "\r\n            ");
        builder.OpenElement(95, "div");
        builder.OpenElement(96, "b");
        builder.AddContent(97, L("SetupCard_ItemsTitle"));
        builder.CloseElement();
        builder.OpenElement(98, "span");
        // The null-forgiving operator holds here because hasItems can only be true when _firstDay
        // is not null.
        builder.AddContent(99, hasItems ? LF("SetupCard_ItemsAdded", _firstDay!.ActiveItemCount) : L("SetupCard_ItemsHint"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(100, "\r\n            ");
        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "setup-actions");
        // Adding items stays available after the step is done. Migration and sample data are
        // offered only while there are no items.
        if (CanOpen("itemsmaster"))
        {
            builder.OpenElement(103, "button");
            builder.AddAttribute(104, "type", "button");
            builder.AddAttribute(105, "class", "tb " + PrimaryIfNext(2));
            builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open("itemsmaster")));
            builder.AddContent(107, L("Dashboard_AddItems"));
            builder.CloseElement();
        }
        if (!hasItems && CanOpen("migration"))
        {
            builder.OpenElement(108, "button");
            builder.AddAttribute(109, "type", "button");
            builder.AddAttribute(110, "class", "tb");
            builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open("migration")));
            builder.AddContent(112, L("SetupCard_BringOld"));
            builder.CloseElement();
        }
        if (!hasItems && CanOpen("tools"))
        {
            builder.OpenElement(113, "button");
            builder.AddAttribute(114, "type", "button");
            builder.AddAttribute(115, "class", "tb");
            builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open("tools")));
            builder.AddContent(117, L("SetupCard_TrySample"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(118, "\r\n          ");

        builder.OpenElement(119, "li");
        builder.AddAttribute(120, "class", "setup-step " + DoneClass(stockReady) + " " + NextClass(3));
        builder.AddContent(121, StepMark(3, stockReady));
        builder.AddMarkupContent(122, "\r\n            ");
        builder.OpenElement(123, "div");
        builder.OpenElement(124, "b");
        builder.AddContent(125, L("SetupCard_StockTitle"));
        builder.CloseElement();
        builder.OpenElement(126, "span");
        builder.AddContent(127, StockStepText);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(128, "\r\n            ");
        builder.OpenElement(129, "div");
        builder.AddAttribute(130, "class", "setup-actions");
        if (CanOpen("stockcount"))
        {
            builder.OpenElement(131, "button");
            builder.AddAttribute(132, "type", "button");
            builder.AddAttribute(133, "class", "tb");
            builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open("stockcount")));
            builder.AddContent(135, L("SetupCard_OpeningStock"));
            builder.CloseElement();
        }
        if (CanOpen("purchase"))
        {
            builder.OpenElement(136, "button");
            builder.AddAttribute(137, "type", "button");
            builder.AddAttribute(138, "class", "tb " + PrimaryIfNext(3));
            builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open("purchase")));
            builder.AddContent(140, L("SetupCard_PurchaseBill"));
            builder.CloseElement();
            builder.AddMarkupContent(141, "\r\n                                         ");
            builder.OpenElement(142, "button");
            builder.AddAttribute(143, "type", "button");
            builder.AddAttribute(144, "class", "tb showme");
            // "Show me" buttons start a coach tour through the host, not a screen. They appear
            // only when the related screen can be opened.
            builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowMe("change-stock")));
            builder.AddContent(146, L("SetupCard_ShowMe"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(147, "\r\n          ");

        builder.OpenElement(148, "li");
        // The print step is done when any test print succeeded or the operator chose to skip. The
        // line shows the last A4 and thermal test times separately.
        builder.AddAttribute(149, "class", "setup-step " + DoneClass(PrintDone) + " " + NextClass(4));
        builder.AddContent(150, StepMark(4, PrintDone));
        builder.AddMarkupContent(151, "\r\n            ");
        builder.OpenElement(152, "div");
        builder.OpenElement(153, "b");
        builder.AddContent(154, L("SetupCard_PrintTitle"));
        builder.CloseElement();
        builder.AddMarkupContent(155, "\r\n              ");
        builder.OpenElement(156, "span");
        builder.AddContent(157, "A4: ");
        builder.AddContent(158, PrintStatus(_printProgress.A4PreparedAt));
        builder.AddMarkupContent(159, " · Thermal: ");
        builder.AddContent(160, PrintStatus(_printProgress.ThermalPreparedAt));
        builder.CloseElement();
        builder.AddMarkupContent(161, "\r\n              ");
        builder.OpenElement(162, "small");
        builder.AddContent(163, L("SetupCard_PrintHint"));
        builder.CloseElement();
        builder.CloseElement();
        if (CanOpen("tools"))
        {
            builder.OpenElement(164, "div");
            builder.AddAttribute(165, "class", "setup-actions");
            builder.OpenElement(166, "button");
            builder.AddAttribute(167, "type", "button");
            builder.AddAttribute(168, "class", "tb");
            // Both test buttons are disabled during a test. TestPrint also refuses a second
            // request while _printBusy is set.
            builder.AddAttribute(169, "disabled", _printBusy);
            builder.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TestPrint(PrinterTestKind.A4)));
            builder.AddContent(171, L("SetupCard_TestA4"));
            builder.CloseElement();
            builder.AddMarkupContent(172, "\r\n                ");
            builder.OpenElement(173, "button");
            builder.AddAttribute(174, "type", "button");
            builder.AddAttribute(175, "class", "tb");
            builder.AddAttribute(176, "disabled", _printBusy);
            builder.AddAttribute(177, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TestPrint(PrinterTestKind.Thermal)));
            builder.AddContent(178, L("SetupCard_TestThermal"));
            builder.CloseElement();
            // Skip is offered only until the step counts as done, whether by a test or an earlier
            // skip.
            if (!PrintDone)
            {
                builder.OpenElement(179, "button");
                builder.AddAttribute(180, "type", "button");
                builder.AddAttribute(181, "class", "tb showme");
                builder.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SkipPrintTest));
                builder.AddContent(183, L("SetupCard_Skip"));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(184, "\r\n          ");

        builder.OpenElement(185, "li");
        builder.AddAttribute(186, "class", "setup-step " + DoneClass(firstBill) + " " + NextClass(5));
        builder.AddContent(187, StepMark(5, firstBill));
        builder.AddMarkupContent(188, "\r\n            ");
        builder.OpenElement(189, "div");
        builder.OpenElement(190, "b");
        builder.AddContent(191, L("SetupCard_FirstBillTitle"));
        builder.CloseElement();
        builder.OpenElement(192, "span");
        builder.AddContent(193, L(firstBill ? "SetupCard_FirstBillSaved" : "SetupCard_FirstBillPrompt"));
        builder.CloseElement();
        builder.CloseElement();
        if (CanOpen("counter"))
        {
            builder.OpenElement(194, "div");
            builder.AddAttribute(195, "class", "setup-actions");
            builder.OpenElement(196, "button");
            builder.AddAttribute(197, "type", "button");
            builder.AddAttribute(198, "class", "tb " + PrimaryIfNext(5));
            builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open("counter")));
            builder.AddContent(200, L("Dashboard_CreateFirstBill"));
            builder.CloseElement();
            builder.AddMarkupContent(201, "\r\n              ");
            builder.OpenElement(202, "button");
            builder.AddAttribute(203, "type", "button");
            builder.AddAttribute(204, "class", "tb showme");
            builder.AddAttribute(205, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowMe("make-bill")));
            builder.AddContent(206, L("SetupCard_ShowMe"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(207, "\r\n    ");
    }

    /// <summary>
    /// Rechecks edit permission and the current company before calling the service. On success only
    /// the action list is re-read. A failed result changes nothing on screen.
    /// </summary>
    private void DismissBankOpening(string accountId)
    {
        if (!Session.Can(ModuleArea.CompanySetup, PermissionAction.Edit)) return;
        if (Session.CurrentCompany is not { } firm) return;
        var result = Companies.DismissBankOpeningBalanceReminder(firm.Id, accountId);
        if (result.Success) _actions = Notify.Actions();
    }

    /// <summary>
    /// Uses the current culture's day and month names, unlike the numeric dates elsewhere on the
    /// page.
    /// </summary>
    private string Today => DateTime.Today.ToString("dddd, dd MMM yyyy");
    private string TodayShort => DateTime.Today.ToString("dd MMM");

    // Bilingual through the shared localizer.
    private static string L(string key) => UiLocalizer.Bilingual(key, "Dashboard");
    /// <summary>
    /// LE returns the English text only and is used where bilingual text would not fit, such as
    /// chips, chart labels and the slicer. LF is the bilingual form with format arguments.
    /// </summary>
    private static string LE(string key) => UiLocalizer.EnglishOnly(key);
    private static string LF(string key, params object[] args) => UiLocalizer.BilingualFormat(key, "Dashboard", args);

    // Action-queue messages are keys rather than pre-bilingual strings.
    // The cloud-lease ones embed a raw date/count, so they use the English-only
    // form rather than a Devanagari line that could never
    // be translated faithfully.
    private static (string English, string? Hindi) ActionParts(ActionItem action)
    {
        // Cloud-lease and trial messages are formatted in English only with the current culture.
        // Other keyed messages are split into English and second-language parts with the same
        // arguments. A null argument list becomes an empty array.
        if (action.MessageKey is { } key)
        {
            return key.StartsWith("Dashboard_ActionCloudLease", StringComparison.Ordinal)
                   || key.StartsWith("Dashboard_ActionTrial", StringComparison.Ordinal)
                ? (string.Format(System.Globalization.CultureInfo.CurrentCulture, UiLocalizer.EnglishOnly(key), action.MessageArgs ?? Array.Empty<object>()), null)
                : UiLocalizer.BilingualParts(key, "Dashboard", action.MessageArgs ?? Array.Empty<object>());
        }

        // Items without a message key carry ready text, which is translated as a caption and has
        // no second line.
        return (UiLocalizer.TranslateHtmlCaption(action.Text, "Dashboard"), null);
    }

    // Contact masters migrated from a product with no walk-in row carry no
    // is_system_party flag, so the seeded system party is not enough to name a
    // party-less bill in Hindi. Shows the localized label.
    private static string PartyName(RecentBill bill)
        => !bill.IsSystemParty && !string.IsNullOrWhiteSpace(bill.Party)
            ? bill.Party ?? ""
            : LE("Party_WalkIn");

    // ---- first-day progress checklist -------------------------------------

    /// <summary>
    /// Whether this operator can act on the checklist at all. Read-only users get
    /// no checklist — showing them incomplete steps they cannot finish is noise.
    /// </summary>
    private bool CanShowSetupChecks =>
        _firstDay is not null
            && (CanOpen("itemsmaster") || CanOpen("counter") || CanOpen("tools"));

    /// <summary>Pill on whenever checks are visible and not dismissed.</summary>
    private bool ShowSetupPill => CanShowSetupChecks && !_setupDismissed;

    /// <summary>Expanded checklist re-expands until all five steps are done.</summary>
    private bool ShowGettingStarted => ShowSetupPill && CompletedFirstDaySteps < 5;

    // Checklist opens on the next pending step; the step chips let the operator
    // switch panels to inspect or revisit without changing completion data.
    private int? _pickedStep;
    /// <summary>
    /// Shows the step picked on a chip, else the first pending step. When every step is done
    /// NextStep is 0, and step 5 is shown so the panel is never blank.
    /// </summary>
    private int ShownStep => _pickedStep ?? (NextStep is 0 ? 5 : NextStep);

    /// <summary>
    /// These five done tests must stay identical to NextStep and CompletedFirstDaySteps. Otherwise
    /// chips, the "next" highlight and the progress count would disagree.
    /// </summary>
    private IEnumerable<(int No, string Key, bool Done)> SetupChips => new[]
    {
        (1, "SetupCard_ShopTitle", _firstDay?.CompanyReady == true),
        (2, "SetupCard_ItemsTitle", (_firstDay?.ActiveItemCount ?? 0) > 0),
        (3, "SetupCard_StockTitle", _firstDay?.StockReady == true),
        (4, "SetupCard_PrintTitle", PrintDone),
        (5, "SetupCard_FirstBillTitle", _firstDay?.FirstBillCreated == true),
    };

    /// <summary>A4 or thermal proven this database's output works -- the receipt step can finish.</summary>
    private bool PrintDone => _printProgress.AnyCompleted || _printSkipped;

    // Hides only WELCOME (the torn-page band), not the checklist: CanShowSetupChecks
    // implies the checklist is visible, and hiding that too would make the persisted
    // "welcome hidden" flag a dead end, replaced only by a reload.
    private bool ShowWelcome => ShowSetupPill && !_welcomeHidden && _firstDay?.FirstBillCreated != true;

    /// <summary>First incomplete step (1–5), or 0 when all are done.</summary>
    private int NextStep
    {
        get
        {
            // The order of these checks is the step order. An earlier unfinished step always wins,
            // even if later ones are already done.
            if (_firstDay?.CompanyReady != true) return 1;
            if ((_firstDay?.ActiveItemCount ?? 0) == 0) return 2;
            if (_firstDay?.StockReady != true) return 3;
            if (!PrintDone) return 4;
            if (_firstDay?.FirstBillCreated != true) return 5;
            return 0;
        }
    }

    /// <summary>
    /// Both helpers re-evaluate NextStep on each call. They are only a few field reads, so calling
    /// them per element is cheap.
    /// </summary>
    private string NextClass(int step) => NextStep == step ? "next" : "";
    private string PrimaryIfNext(int step) => NextStep == step ? "primary" : "";

    /// <summary>
    /// The "coach:" prefix sends a tour id through the same navigate request as screen keys.
    /// Without a host nothing happens.
    /// </summary>
    private void ShowMe(string tourId) => Host?.RequestNavigate($"coach:{tourId}");

    /// <summary>
    /// The skip is stored per database, so Reload restores it and the print step stays done for
    /// this database only.
    /// </summary>
    private void SkipPrintTest()
    {
        _printSkipped = true;
        SetupChecklistPreferenceStore.SetFlag(_databaseName, "print-skipped", true);
    }

    /// <summary>
    /// Loaded per database in Reload. Hiding removes only the welcome band; the checklist moves
    /// into the actions card as the setup row.
    /// </summary>
    private bool _welcomeHidden;

    /// <summary>
    /// Hides the band for this render and stores the flag so later reloads keep it hidden.
    /// </summary>
    private void HideWelcome()
    {
        _welcomeHidden = true;
        SetupChecklistPreferenceStore.SetFlag(_databaseName, "welcome-hidden", true);
    }

    /// <summary>0–5 shop steps complete, including the print-test step once proven.</summary>
    private int CompletedFirstDaySteps =>
        (_firstDay?.CompanyReady == true ? 1 : 0)
        + ((_firstDay?.ActiveItemCount ?? 0) > 0 ? 1 : 0)
        + (_firstDay?.StockReady == true ? 1 : 0)
        + (PrintDone ? 1 : 0)
        + (_firstDay?.FirstBillCreated == true ? 1 : 0);

    /// <summary>
    /// The patterns are checked in order. A services-only shop reads as not needing stock even when
    /// StockReady is false. A null _firstDay matches none of the property patterns and falls to the
    /// discard, "stock needed".
    /// </summary>
    private string StockStepText => _firstDay switch
    {
        { StockNotRequired: true } => L("SetupCard_ServicesOnly"),
        { StockReady: true } => L("SetupCard_StockReady"),
        { ActiveItemCount: 0 } => L("SetupCard_NoItems"),
        _ => L("SetupCard_StockNeeded")
    };
    /// <summary>
    /// The local recovery text has two states: a formatted backup time, or a not-found sentence
    /// when Maintenance reported no backup.
    /// </summary>
    private string LocalBackupText => _localBackup is { } backup
        ? $"Recovery point {BackupTime(backup.Time)}"
        : "No local recovery point found";

    /// <summary>
    /// Any tone not listed, including values added later, maps to "unknown" so the item still gets
    /// a style class.
    /// </summary>
    private static string CloudCopyClass(CloudCopyTone tone) => tone switch
    {
        CloudCopyTone.Ready => "ready",
        CloudCopyTone.NeedsSetup => "missing",
        CloudCopyTone.NeedsAttention => "bad",
        _ => "unknown",
    };

    // Three independent protections for the same counter-PC database.
    private string OneDriveBackupText => _oneDriveBackup is { } onedrive
        ? $"Copy ready for OneDrive sync {BackupTime(onedrive.Time)}"
        : "No synced-folder copy found";

    /// <summary>
    /// _googleChecked turns the "Not checked yet" text into a definite result once any check has
    /// finished. _googleChecking covers the wait.
    /// </summary>
    private bool _googleChecked;
    private bool _googleChecking;

    /// <summary>
    /// Configuration and sign-in are tested first, so those messages win over any stored check
    /// result. Only a signed-in installation shows checking, confirmed or not-found text.
    /// </summary>
    private string GoogleBackupText
    {
        get
        {
            if (!CloudBackup.IsConfigured) return "Not configured in this installation";
            if (!CloudBackup.IsSignedIn) return "Not connected";
            if (_googleChecking) return "Checking confirmed Drive backup…";
            return _googleBackup is { } backup
                ? $"Confirmed in Drive {BackupTime(backup.Time)}"
                : _googleChecked ? "No confirmed backup found (or Drive unavailable)" : "Not checked yet";
        }
    }

    /// <summary>
    /// The current range runs to today and the previous range is the whole prior period. On a
    /// Wednesday, Week starts two days back at Monday and compares with the previous Monday to
    /// Sunday. On a Sunday, (0+6)%7 goes six days back. In August, Quarter starts on 1 July and
    /// compares with 1 April to 30 June.
    /// </summary>
    private (DateTime From, DateTime To, DateTime PrevFrom, DateTime PrevTo) PeriodRange()
    {
        var t = DateTime.Today;
        return _period switch
        {
            Period.Today => (t, t, t.AddDays(-1), t.AddDays(-1)),
            Period.Week => (t.AddDays(-(((int)t.DayOfWeek + 6) % 7)), t,
                            t.AddDays(-(((int)t.DayOfWeek + 6) % 7)).AddDays(-7), t.AddDays(-(((int)t.DayOfWeek + 6) % 7)).AddDays(-1)),
            Period.Quarter => (new DateTime(t.Year, (t.Month - 1) / 3 * 3 + 1, 1), t,
                            new DateTime(t.Year, (t.Month - 1) / 3 * 3 + 1, 1).AddMonths(-3), new DateTime(t.Year, (t.Month - 1) / 3 * 3 + 1, 1).AddDays(-1)),
            _ => (new DateTime(t.Year, t.Month, 1), t,
                            new DateTime(t.Year, t.Month, 1).AddMonths(-1), new DateTime(t.Year, t.Month, 1).AddDays(-1)),
        };
    }

    /// <summary>
    /// English-only labels for card headers, matching the slicer's button text keys.
    /// </summary>
    private string PeriodLabel() => _period switch
    {
        Period.Today => LE("Dashboard_PeriodToday"),
        Period.Week => LE("Dashboard_PeriodWeek"),
        Period.Quarter => LE("Dashboard_PeriodQuarter"),
        _ => LE("Dashboard_PeriodMonth")
    };

    /// <summary>
    /// Choosing the active period again does nothing. Otherwise every figure reloads for the new
    /// range, and the flag makes the next render replay the motion script.
    /// </summary>
    private void SetPeriod(Period p)
    {
        if (_period == p) return;
        _period = p;
        Reload();
        _motionAfterReload = true;   // figures changed → animate, same as the theme flip
    }

    /// <summary>
    /// The test-print handler is hooked only when a host is supplied. The starting sync signature
    /// is captured before subscribing, so an event repeating the current status is ignored.
    /// </summary>
    protected override void OnInitialized()
    {
        if (Host is not null) Host.TestPrintCompleted += OnTestPrintCompleted;
        Reload();
        _syncSignature = SyncSignature(SyncStatus.Current);
        SyncStatus.Changed += OnSyncChanged;
        LicenseRuntime.Changed += OnAccessChanged;
    }

    /// <summary>
    /// Re-read the paid-until date from the shared snapshot store (updated by
    /// SyncCoordinator on every successful pull, including the fast sales-side
    /// poll) instead of computing it once in Reload and never again. Without
    /// this the licence chip could be hours or days stale even after the store
    /// itself had correctly moved over.
    /// </summary>
    private void RefreshPlanExpiry()
    {
        // Any failure reading the firm link or snapshot is swallowed. The view is then built from
        // a null snapshot rather than stopping the dashboard.
        CloudSubscriptionSnapshot? snapshot = null;
        try
        {
            var link = FirmLinks.Current();
            if (link is not null)
                snapshot = SubscriptionSnapshots.Read(link.CloudOrigin, link.CloudFirmId);
        }
        catch
        {
            // Denormalized display data only — never block the dashboard on it.
        }
        _planExpiry = CloudPlanExpiryView.For(snapshot, DateTime.UtcNow, TimeZoneInfo.Local);
    }

    /// <summary>
    /// Licence changes can arrive from outside the renderer, so the work is marshalled with
    /// InvokeAsync. A failing action feed leaves an empty list rather than stale items.
    /// </summary>
    private void OnAccessChanged(LicenseAccessStatus status) => InvokeAsync(() =>
    {
        RefreshPlanExpiry();
        // The plan's status lives in the unified NotificationService feed
        // (see LicenseAccessNotifications), so a Cloud sign-in / lease change
        // must re-read it, not just the one source count below watches.
        try { _actions = Notify.Actions(); } catch { _actions = new(); }
        StateHasChanged();
    });

    /// <summary>
    /// For example, one conflict and two failures give a leading "3", so only the total matters.
    /// Outstanding is reduced to zero or not, so a changing queue count alone triggers no reload.
    /// </summary>
    private static string SyncSignature(CloudSyncStatus s) =>
        $"{s.Conflicted + s.Failed}|{s.InboundFailureCode}|{s.PausedForSignIn}|{s.Unreachable}|{s.Outstanding > 0}|{s.NoCredentials}|{s.InboundLastPullAtUtc}";

    /// <summary>
    /// Runs before switching threads. Only a changed signature schedules the re-read of cloud copy,
    /// actions and plan expiry. Each read catches its own failure so one cannot block the others.
    /// </summary>
    private void OnSyncChanged(CloudSyncStatus status)
    {
        var signature = SyncSignature(status);
        if (signature == _syncSignature) return;
        _syncSignature = signature;

        InvokeAsync(() =>
        {
            try { _cloudCopy = CloudCopy.Current(); } catch { _cloudCopy = null; }
            // Failed-count used to feed the action queue via SyncStatus.
            // SyncFailureNotifications now surfaces failures directly —
            // re-read it here rather than leaving it out of the feed until relaunch.
            try { _actions = Notify.Actions(); } catch { _actions = new(); }
            RefreshPlanExpiry();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Set by SetPeriod and consumed by the next OnAfterRenderAsync. It is the only way a later
    /// render replays the motion script.
    /// </summary>
    private bool _motionAfterReload;

    /// <summary>
    /// The first render calls the entry animation and later flagged renders call the refresh one.
    /// Script errors are ignored. Focus and the Google Drive check happen only once, after the
    /// first render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (first || _motionAfterReload)
        {
            var replace = !first;
            _motionAfterReload = false;
            try { await JS.InvokeVoidAsync(replace ? "meltedexMotion.refresh" : "meltedexMotion.enter", _root); }
            catch (JSException) { /* motion is decoration — never break the dashboard */ }
        }
        if (!first) return;
        await _root.FocusAsync();
        // One conditional Google Drive list after the shell is interactive; not per-KPI polling.
        await RefreshGoogleBackupAsync();
    }

    /// <summary>
    /// Order matters: the database name is read before the preference flags and the new-year check
    /// that use it as their key. A throwing dashboard call skips all later assignments, keeping the
    /// previous values, and fills the notice bar instead.
    /// </summary>
    private void Reload()
    {
        RefreshPlanExpiry();
        try
        {
            var (from, to, pfrom, pto) = PeriodRange();
            _kpis = Dash.HomeSummary(from, to, pfrom, pto);
            _busy = Dash.LastNDays(84);
            _trend = _busy.TakeLast(30).ToList();
            // From 84 days, skipping the last 30 leaves 54, and the last 30 of those are days 31
            // to 60 before the newest entry. Their sum is the baseline for the trend card.
            _prev30 = _busy.SkipLast(30).TakeLast(30).Sum(d => d.Total);
            _profitTrend = Dash.ProfitLastNDays(30);
            _pay = Dash.PaymentMix(from, to);
            _collect = Dash.Collections(from, to);
            _flow = Dash.MoneyInOut(6);
            _cats = Dash.SalesByCategory(from, to, 6);
            _aging = Dash.ReceivablesAging();
            _top = Dash.TopItems(from, to, 5);
            _recent = Dash.RecentBills(5);
            _low = Dash.LowStock(6);
            _firstDay = Dash.FirstDayProgress();
            _databaseName = Maintenance.DatabaseName();
            _printProgress = FirstDayPrintPreferenceStore.Load(_databaseName);
            _setupDismissed = SetupChecklistPreferenceStore.IsDismissed(_databaseName);
            _printSkipped = SetupChecklistPreferenceStore.IsFlagSet(_databaseName, "print-skipped");
            _welcomeHidden = SetupChecklistPreferenceStore.IsFlagSet(_databaseName, "welcome-hidden");
            LoadNewYearBanner();
            _localBackup = Maintenance.LastBackup();
            _oneDriveBackup = Maintenance.LastOneDriveBackup();
            try { _cloudCopy = CloudCopy.Current(); } catch { _cloudCopy = null; }
            try { _actions = Notify.Actions(); } catch { _actions = new(); }
            _notify = null;
        }
        catch (Exception ex)
        {
            _notify = UiErrorReporter.Report(ex, "Could not load the dashboard");
        }
    }

    /// <summary>
    /// A refresh reloads everything and then re-checks Google Drive, which Reload alone never does.
    /// </summary>
    private async Task RefreshAsync()
    {
        Reload();
        await RefreshGoogleBackupAsync();
    }

    /// <summary>
    /// Without configuration or sign-in, the check is only marked done; the text getter already
    /// explains why. Otherwise two renders are pushed: one showing "checking", and one with the
    /// result, or null after any failure.
    /// </summary>
    private async Task RefreshGoogleBackupAsync()
    {
        if (!CloudBackup.IsConfigured || !CloudBackup.IsSignedIn)
        {
            _googleChecked = true;
            return;
        }

        _googleChecking = true;
        await InvokeAsync(StateHasChanged);
        try { _googleBackup = await CloudBackup.LastCloudBackupAsync(_databaseName); }
        catch { _googleBackup = null; }
        _googleChecking = false;
        _googleChecked = true;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The decision uses three per-database flags keyed by the year label. On the first day the
    /// notice is met, "seen" and that day's key are stamped and the banner shows on every reload
    /// that day. On a later day, "seen" without today's key marks the notice done and it stays
    /// hidden.
    /// </summary>
    private void LoadNewYearBanner()
    {
        _newYearBanner = null;
        var notice = Notify.NewYearJustStarted();
        if (notice is null) return;
        // All three keys embed the year label, so a new year starts with none of its flags set.
        var doneKey = $"newyear-{notice.Label}-done";
        var seenKey = $"newyear-{notice.Label}-seen";
        // Always today, never whichever new year happens to be overdue: the
        // notice is recomputed every load only for as long as *someone* keeps
        // dismissing it, so dating the key when it was first written
        // would leave every later year's banner muted from its first day.
        var dayKey = $"newyear-{notice.Label}-day-{DateTime.Today:yyyyMMdd}";

        if (SetupChecklistPreferenceStore.IsFlagSet(_databaseName, doneKey))
            return;

        if (SetupChecklistPreferenceStore.IsFlagSet(_databaseName, seenKey)
            && !SetupChecklistPreferenceStore.IsFlagSet(_databaseName, dayKey))
        {
            // Already saw it in an older build (before the per-day re-prompt).
            // Step (a) only: reload home is the user's new arrival context, not
            // necessarily their first settlement of this year.
            SetupChecklistPreferenceStore.SetFlag(_databaseName, doneKey, true);
            return;
        }

        // First settlement this calendar day: stamp seen+day, then show. A
        // dismissal before settlement completes writes neither flag (step (b)).
        SetupChecklistPreferenceStore.SetFlag(_databaseName, seenKey, true);
        SetupChecklistPreferenceStore.SetFlag(_databaseName, dayKey, true);
        _newYearBanner = notice;
    }

    /// <summary>
    /// Closing the banner writes the "done" flag, so the notice never returns for that year label
    /// in this database.
    /// </summary>
    private void DismissNewYear()
    {
        if (_newYearBanner is not null)
        {
            // Explicit close: permanent for this label, the calendar's one-shot
            // fiscal notice pattern -- deliberately not re-prompted
            // daily the way a notice that was seen but never settled could be.
            SetupChecklistPreferenceStore.SetFlag(
                _databaseName, $"newyear-{_newYearBanner.Label}-done", true);
        }
        _newYearBanner = null;
    }

    /// <summary>
    /// Hiding an unfinished checklist lasts only until the next Reload, which re-reads the stored
    /// flag. Only a dismissal after all five steps are done is persisted.
    /// </summary>
    private void DismissSetup()
    {
        _setupDismissed = true;
        if (CompletedFirstDaySteps >= 5)
            SetupChecklistPreferenceStore.SetDismissed(_databaseName, true);
    }

    /// <summary>
    /// A test print needs no test already running, a current company and a host to print through.
    /// The busy flag stays set until the host reports completion.
    /// </summary>
    private void TestPrint(PrinterTestKind kind)
    {
        if (_printBusy || Session.CurrentCompany is null || Host is null) return;
        _printBusy = true;
        Host.RequestTestPrint(kind, Session.CurrentCompany);
    }

    /// <summary>
    /// Completion may be reported off the renderer, so the render is queued through InvokeAsync.
    /// Only a success reloads the stored print progress. A failure puts the host's message in the
    /// notice bar.
    /// </summary>
    private void OnTestPrintCompleted(PrinterTestKind kind, bool success, string? message) => InvokeAsync(() =>
    {
        _printBusy = false;
        if (success)
            _printProgress = FirstDayPrintPreferenceStore.Load(_databaseName);
        _notify = success ? null : message;
        StateHasChanged();
    });

    /// <summary>
    /// These two classes drive each step's styling and pair with the "next" class from NextClass.
    /// </summary>
    private static string DoneClass(bool done) => done ? "done" : "pending";

    /// <summary>
    /// An untested printer shows the "not tested" text. A tested one shows its time in the same
    /// short form as backup times.
    /// </summary>
    private static string PrintStatus(DateTime? time)
        => !time.HasValue ? L("SetupCard_PrintNotTested") : LF("SetupCard_PrintTested", BackupTime(time.Value));

    /// <summary>
    /// Day, short month and 24-hour time with no year, for example "05 Mar, 14:30", using the
    /// current culture's month names.
    /// </summary>
    private static string BackupTime(DateTime time) => time.ToString("dd MMM, HH:mm");

    /// <summary>
    /// Shares the markup of the welcome chips' marks: a tick when done, else the step number. Its
    /// own sequence numbers start at zero because a fragment has its own frame scope.
    /// </summary>
    private static RenderFragment StepMark(int number, bool done) => builder =>
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "setup-mark");
        builder.AddAttribute(2, "aria-hidden", "true");
        builder.AddContent(3, done ? "✓" : number.ToString());
        builder.CloseElement();
    };

    // ---- KPI math (pure) ----------------------------------------------------

    private decimal _prev30;

    /// <summary>Month-on-month delta as a payoff, never a mood. Null when nothing to say.</summary>
    private static Delta? MoM(decimal now, decimal prev)
    {
        // With no earlier positive figure there is nothing to divide by: a positive now shows
        // "new", otherwise nothing. For example, 12,000 against 10,000 gives "20%" up, 0 against
        // 5,000 gives "100%" down, and 100 to 1,200 is 1100%, shown as "new" without the caption.
        if (prev <= 0) return now > 0 ? new Delta(L("Dashboard_New"), "up", "↑", false) : null;
        var pct = Math.Round((now - prev) / prev * 100, 0);
        var abs = Math.Abs(pct);
        var up = pct >= 0;
        return abs >= 1000
            ? new Delta(L("Dashboard_New"), up ? "up" : "down", up ? "↑" : "↓", false)
            : new Delta(abs.ToString("0", In) + "%", up ? "up" : "down", up ? "↑" : "↓", true);
    }

    /// <summary>
    /// `points` as an SVG polyline string in a 0 0 80 24 viewBox, scaled against its
    /// OWN min/max.
    /// </summary>
    private static string SparkPoints(IEnumerable<decimal> series)
    {
        // Fewer than two points draws nothing. Otherwise x is spread over 80 and y over 20 with a
        // 2-unit margin. Values 0, 50, 100 give 0,22 40,12 80,2. A flat series uses a span of 1,
        // so every point sits at y 22.
        var v = series.Select(x => (double)x).ToList();
        if (v.Count < 2) return "";
        const double w = 80, h = 24;
        var min = v.Min(); var max = v.Max(); var span = max - min == 0 ? 1 : max - min;
        return string.Join(" ", v.Select((x, i) => F(i / (double)(v.Count - 1) * w) + "," + F(h - 2 - ((x - min) / span) * (h - 4))));
    }

    /// <summary>
    /// Caption for percentage pills, naming the previous period that PeriodRange compares against.
    /// </summary>
    private string VsLabel => _period switch
    {
        Period.Today => "vs yesterday",
        Period.Week => "vs last week",
        Period.Quarter => "vs last quarter",
        _ => "vs last month"
    };

    /// KPI figure that can be longer than a grid cell (₹1.23Cr). ASCII everywhere.
    private static string KpiMoney(decimal d) => Math.Abs(d) >= 10_000_000 ? Compact(d) : Money(d);

    // ---- inline-SVG formatting ---------------------------------------------
    // Color comes from `var(--hm-…)` tokens resolved per render.

    private static string E(string text) => WebUtility.HtmlEncode(text);
    /// <summary>
    /// Colours are written as inline style variables rather than fill attributes so theme tokens
    /// resolve when the SVG renders.
    /// </summary>
    private static string Fill(string token) => "style=\"fill:var(" + token + ")\"";

    /// <summary>Round the curve's max up to a clean ₹ number so gridlines land on labels.</summary>
    private static double NiceMax(double v)
    {
        // Picks the smallest of 1, 2, 2.5, 5 or 10 times a power of ten that covers a third of the
        // peak, then triples it so three gridlines land on round amounts. For example, 1,000 gives
        // a step of 333, magnitude 100, multiplier 5, so the axis tops at 1,500. Zero or below
        // gives 3 so later divisions stay finite.
        if (v <= 0) return 3;
        var step = v / 3;
        var mag = Math.Pow(10, Math.Floor(Math.Log10(step)));
        foreach (var m in new[] { 1.0, 2, 2.5, 5, 10 })
            if (m * mag >= step) return m * mag * 3;
        return 30 * mag;
    }

    /// <summary>Four gridlines (0 plus thirds) with the left-axis amounts. ₹ in Latin text is allowed on the dashboard.</summary>
    private static string AxisLines(double max, double top, double bottom, double left, double right, int steps)
    {
        // Draws steps plus one lines from the bottom upward with Compact labels. A 1,500 axis with
        // three steps is labelled 0, ₹500, ₹1k and ₹1.5k.
        var sb = new StringBuilder();
        for (var i = 0; i <= steps; i++)
        {
            var v = max * i / steps;
            var y = bottom - (bottom - top) * i / steps;
            sb.Append($"<line x1=\"{F(left)}\" x2=\"{F(right)}\" y1=\"{F(y)}\" y2=\"{F(y)}\" class=\"gridline\"/>");
            sb.Append($"<text x=\"{F(left - 6)}\" y=\"{F(y + 4)}\" text-anchor=\"end\" class=\"ytick\">{E(i == 0 ? "0" : Compact((decimal)v))}</text>");
        }
        return sb.ToString();
    }

    /// <summary>
    /// How the period's sales came in: one ribbon per payment mode, on-credit included.
    /// </summary>
    private string MoneyFlowSvg()
    {
        // The caller only draws this when _pay is loaded, which the null-forgiving operator relies
        // on. The left bar is one solid stack and the right column separates modes with 8-unit
        // gaps. Both fit in 138 units, so k is the height per rupee after the gaps.
        var p = _pay!;
        var sales = new List<(string Name, decimal Amount, string Tint)>
        {
            ("Cash", p.Cash, "--hm-teal"), ("UPI", p.Upi, "--hm-sky"),
            ("Card", p.Card, "--hm-purple"), ("Cheque / bank", p.Other, "--hm-amber"),
            (LE("Dashboard_OnCredit"), p.CreditUnpaid, "--hm-pink"),
        };
        // Modes with nothing in them are dropped before scaling, so they get neither a ribbon nor
        // a label nor a gap. For example, three remaining modes totalling 10,000 give k = 122 /
        // 10,000.
        sales.RemoveAll(s => s.Amount <= 0);
        var inTotal = sales.Sum(s => s.Amount);
        var k = (138d - 8d * (sales.Count - 1)) / (double)inTotal;   // live height per rupee, In column
        var sb = new StringBuilder();
        sb.Append("<svg class=\"hm-svg\" viewBox=\"0 0 520 150\" role=\"img\" aria-label=\"How the money came in\">");

        var inH = (double)inTotal * k;
        // The Sales bar and its name and total are centred on the full stacked height of the left
        // column.
        sb.Append($"<rect x=\"{F(106)}\" y=\"{F(6)}\" width=\"{F(12)}\" height=\"{F(inH)}\" rx=\"4\" {Fill("--ink")}/>");
        sb.Append($"<text x=\"{F(98)}\" y=\"{F(6 + inH / 2d - 3)}\" text-anchor=\"end\" class=\"hm-t b\">Sales</text>");
        sb.Append($"<text x=\"{F(98)}\" y=\"{F(6 + inH / 2d + 14)}\" text-anchor=\"end\" class=\"hm-t d\">{E(Money(inTotal))}</text>");

        // Each in-segment is a ribbon (fill opacity .32) to its own segment on the
        // right. Labels start at each segment's natural midpoint and are then pushed
        // apart so adjacent labels never overlap.
        var inY = 6d;
        var rightY = 6d;
        var labels = new List<double>();
        var ribbons = new StringBuilder();

        foreach (var (Name, Amount, Tint) in sales)
        {
            // Tiny amounts still get a 2-unit segment so every listed mode stays visible. Each
            // ribbon leaves the left stack at inY and lands at rightY, which runs 8 units further
            // per mode.
            double h = Math.Max(2, (double)Amount * k);
            const double cIn = 209, cOut = 209;
            // Ribbon out of this in-segment into the same-height out-segment.
            ribbons.Append($"<path d=\"M{F(118)} {F(inY)} C{F(cIn)} {F(inY)} {F(cOut)} {F(rightY)} {F(300)} {F(rightY)} L{F(300)} {F(rightY + h)} C{F(cOut)} {F(rightY + h)} {F(cIn)} {F(inY + h)} {F(118)} {F(inY + h)} Z\" style=\"fill:var({Tint});opacity:.32\"><title>{E(Name + " " + Money(Amount))}</title></path>");
            ribbons.Append($"<rect x=\"{F(300)}\" y=\"{F(rightY)}\" width=\"{F(12)}\" height=\"{F(h)}\" rx=\"4\" {Fill(Tint)}/>");
            // A label first sits 4 units below its segment's midpoint so its text baseline looks
            // centred.
            labels.Add(rightY + h / 2 + 4);   // first pass: label at ribbon's natural midpoint
            inY += h;
            rightY += h + 8;
        }

        // Prevent collisions by pushing each label down until it clears the one above.
        for (var i = 1; i < labels.Count; i++)
            labels[i] = Math.Max(labels[i], labels[i - 1] + 17);

        // Shift the whole stack up only as much as needed so the bottom label stays
        // in the viewBox -- preserving the relative spacing of the natural midpoints.
        var overflow = labels.Count > 0 ? labels[labels.Count - 1] - (150 - 2) : 0;
        // Labels are first pushed at least 17 units apart. If the last one then sits below 148,
        // the whole stack moves up by the excess. For example, a last label at 152 moves every
        // label up 4.
        if (overflow > 0)
            for (var i = 0; i < labels.Count; i++)
                labels[i] -= overflow;

        sb.Append(ribbons);
        for (var i = 0; i < sales.Count; i++)
        {
            var (name, amount, tint) = sales[i];
            // Each share is rounded on its own, so the printed percentages may not add up to
            // exactly 100.
            var share = inTotal > 0 ? Math.Round(amount * 100 / inTotal) : 0;
            sb.Append($"<text x=\"{F(320)}\" y=\"{F(labels[i])}\" class=\"hm-t\"><tspan class=\"b\">{E(name)}</tspan> <tspan class=\"d\">{E(Money(amount))} · {share:0}%</tspan></text>");
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    private string DailyBarsSvg()
    {
        // Thirty days over 592 units give a slot of about 19.7 and bars of about 13, under the 14
        // cap. Zero days draw no bar. The last entry gets the dark colour and the "Today" tick.
        // Other ticks fall every fifth day counting back from it.
        var max = NiceMax((double)_trend.Max(d => d.Total));
        var slot = 592d / _trend.Count;
        var bw = Math.Min(14, slot * 0.66);
        var sb = new StringBuilder();
        sb.Append("<svg class=\"chart hm-svg\" viewBox=\"0 0 640 146\" role=\"img\" aria-label=\"Daily sales, last 30 days\">");
        sb.Append(AxisLines(max, 8, 126, 44, 636, 3));
        for (var i = 0; i < _trend.Count; i++)
        {
            var d = _trend[i];
            var isToday = i == _trend.Count - 1;
            var x = 44 + i * slot + (slot - bw) / 2;
            var h = (double)d.Total / max * 118;
            if (h > 0)
                sb.Append($"<rect x=\"{F(x)}\" y=\"{F(126 - h)}\" width=\"{F(bw)}\" height=\"{F(Math.Max(2, h))}\" rx=\"4\" {Fill(isToday ? "--hm-teal-dark" : "--hm-teal")}><title>{E($"{d.Date:ddd dd MMM} — {Money(d.Total)}")}</title></rect>");
            if (isToday || (_trend.Count - 1 - i) % 5 == 0)
                sb.Append($"<text x=\"{F(x + bw / 2)}\" y=\"143\" text-anchor=\"middle\" class=\"xtick\">{(isToday ? "Today" : d.Date.Day.ToString(In))}</text>");
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>Sales against purchases by month, the current one so far.</summary>
    private string SixMonthsSvg()
    {
        // Each month slot holds a sales bar left of centre and a purchases bar right of centre, 4
        // units apart. With six months a slot is about 98.7 units, so the bar width hits the 24
        // cap. The last month is marked "(so far)".
        var max = NiceMax(_flow.SelectMany(f => new[] { (double)f.SalesIn, (double)f.PurchasesOut }).DefaultIfEmpty(0).Max());
        var slot = 592d / _flow.Count;
        var bw = Math.Min(24, slot * 0.30);
        var sb = new StringBuilder();
        sb.Append("<svg class=\"chart hm-svg\" viewBox=\"0 0 640 142\" role=\"img\" aria-label=\"Sales and purchases by month\">");
        sb.Append(AxisLines(max, 8, 120, 44, 636, 3));
        for (var i = 0; i < _flow.Count; i++)
        {
            var f = _flow[i];
            var x = 44 + i * slot + slot / 2;
            foreach (var (amount, token, name, offset) in new[] { (f.SalesIn, "--hm-teal", LE("Dashboard_SalesLabel"), -bw - 2), (f.PurchasesOut, "--hm-orange", LE("Dashboard_PurchasesLabel"), 2.0) })
            {
                var h = (double)amount / max * 112;
                if (h <= 0) continue;
                sb.Append($"<rect x=\"{F(x + offset)}\" y=\"{F(120 - h)}\" width=\"{F(bw)}\" height=\"{F(Math.Max(2, h))}\" rx=\"6\" {Fill(token)}><title>{E($"{f.Label} · {name} {Money(amount)}")}</title></rect>");
            }
            sb.Append($"<text x=\"{F(x)}\" y=\"139\" text-anchor=\"middle\" class=\"xtick\">{E(f.Label + (i == _flow.Count - 1 ? " (so far)" : ""))}</text>");
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    // ---- page-specific figures ---------------------------------------------

    /// <summary>Half-arc gauge for collections. Flat "₹ collected of ₹ owed" bars read as a typo.</summary>
    private static string GaugeSvg(CollectionProgress c)
    {
        // The track is a half circle of radius 100 from 30,128 to 230,128. The filled arc ends at
        // angle π(1 − p): 50% ends at the top, 130,28, and 100% at the right end. A zero percent
        // draws no arc.
        var p = c.Percent / 100d;
        var sb = new StringBuilder();
        sb.Append($"<svg class=\"hm-svg hm-gauge\" viewBox=\"0 0 260 146\" role=\"img\" aria-label=\"{E(Money(c.Collected) + " collected")}\">");
        sb.Append("<path d=\"M30 128 A100 100 0 0 1 230 128\" fill=\"none\" style=\"stroke:var(--hm-track)\" stroke-width=\"22\" stroke-linecap=\"round\"/>");
        if (p > 0)
        {
            // End of a 180° sweep that bulges upward, chord length 200·sin(90p).
            var theta = Math.PI * (1 - p);
            var ex = 130 + 100 * Math.Cos(theta);
            var ey = 128 - 100 * Math.Sin(theta);
            sb.Append($"<path d=\"M30 128 A100 100 0 0 1 {F(ex)} {F(ey)}\" fill=\"none\" style=\"stroke:var(--hm-lime)\" stroke-width=\"22\" stroke-linecap=\"round\"/>");
        }
        sb.Append($"<text x=\"130\" y=\"104\" text-anchor=\"middle\" class=\"hm-t gaugev\">{E(Money(c.Collected))}</text>");
        if (c.OwedAtStart > 0)
            sb.Append($"<text x=\"130\" y=\"128\" text-anchor=\"middle\" class=\"hm-t d\">{c.Percent}% of old udhaar</text>");
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>12 weeks × 7 days. Colour is bucketed into five levels against the busiest day.</summary>
    private string BusyDaysSvg()
    {
        // Pad back to a Monday so the columns are real weeks.
        var start = _busy[0].Date;
        // The first day is padded back to Monday so each column is a real week. A Wednesday start
        // pads 2, giving (83 + 2) / 7 + 1 = 13 columns for 84 days and a width of 16 + 13 × 23. A
        // Monday start gives 12 columns.
        var pad = ((int)start.DayOfWeek + 6) % 7;
        var cols = (_busy.Count - 1 + pad) / 7 + 1;
        var max = (double)_busy.Max(d => d.Total);
        const int cell = 23, pitch = 17, lab = 16;
        var width = lab + cols * cell;
        var sb = new StringBuilder();
        sb.Append($"<svg class=\"hm-svg hm-heat\" viewBox=\"0 0 {width} 120\" role=\"img\" aria-label=\"Sales by day, last 12 weeks\">");
        var names = new[] { "M", "T", "W", "T", "F", "S", "S" };
        for (var r = 0; r < 7; r++)
            sb.Append($"<text x=\"0\" y=\"{r * pitch + 11}\" class=\"xtick\">{names[r]}</text>");
        for (var i = 0; i < _busy.Count; i++)
        {
            var d = _busy[i];
            var idx = i + pad;
            var col = idx / 7;
            var row = idx % 7;
            // Level is the day's share of the busiest day in fifths, rounded up: 30% gives 1.5, so
            // level 2, and the busiest day is level 5. Zero days use level 0, so six colour tokens
            // are used in all.
            var level = d.Total <= 0 || max <= 0 ? 0 : (int)Math.Ceiling((double)d.Total / max * 5);
            sb.Append($"<rect x=\"{lab + col * cell}\" y=\"{row * pitch}\" width=\"19\" height=\"14\" rx=\"4\" style=\"fill:var(--hm-heat{level})\"><title>{E($"{d.Date:ddd dd MMM} — {Money(d.Total)}")}</title></rect>");
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>The busiest weekday over those 12 weeks — a fact, not a verdict on the owner.</summary>
    private string BusiestDay() =>
        _busy.GroupBy(d => d.Date.DayOfWeek).OrderByDescending(g => g.Average(d => d.Total)).First().Key
            .ToString();

    // ---- licence status chip -------------------------------------------------

    private readonly record struct LicenceBadge(string Text, string Tone, string Title, string NavKey);

    /// <summary>
    /// `calm`/`warn`/`danger` from the same status the grace banner uses, so the
    /// chip and the banner can never disagree -- and present while still healthy,
    /// which the dented banner deliberately is not.
    /// Clicking through is already permitted while grace is unlocked (LicensesWindow),
    /// so this adds no new capability -- only a persistent way to get there.
    /// </summary>
    private LicenceBadge LicenceChip()
    {
        // Cloud subscriptions always show the plan-expiry view and link to the cloud account. For
        // the rest, checks run in this order: no licence, grace, no end date, and a dated licence
        // that shows its end date until a reminder is due and then days remaining.
        var status = LicenseRuntime.Current;
        if (status.IsCloudSubscription)
            return new LicenceBadge(_planExpiry.Text, _planExpiry.Tone, _planExpiry.Detail + " · Open Cloud Account", "cloudaccount");

        if (status.License is null)
            return new LicenceBadge(LE("Dashboard_LicenceChipNone"), "danger", LE("Dashboard_LicenceNone") + " · Open the licence screen", "license");

        if (status.Mode == LicenseAccessMode.ReadOnlyGrace)
        {
            var detail = status.ExpiresOn is { } expired
                ? string.Format(In, LE("Dashboard_LicenceExpired"), expired.ToString("dd-MM-yyyy"))
                : LE("Dashboard_LicenceNone");
            return new LicenceBadge(LE("Dashboard_LicenceChipGrace"), "danger", detail + " · Open the licence screen", "license");
        }
        if (status.ExpiresOn is not { } end)
        {
            return new LicenceBadge(LE("Dashboard_LicencePerpetual"), "calm",
                LE("Dashboard_LicencePerpetual") + " · Open the licence screen", "license");
        }

        var untilTitle = string.Format(In, LE("Dashboard_LicenceUntil"), end.ToString("dd-MM-yyyy")) + " · Open the licence screen";
        if (!status.ShouldRemind)
            return new LicenceBadge(string.Format(In, LE("Dashboard_LicenceUntil"), end.ToString("dd-MM-yyyy")), "calm", untilTitle, "license");
        return new LicenceBadge(string.Format(In, LE("Dashboard_LicenceChipEnding"), status.DaysRemaining), "warn", untilTitle, "license");
    }

    /// <summary>
    /// All permission checks for navigation go through this one shared rule, so links, buttons and
    /// Open always agree.
    /// </summary>
    private bool CanOpen(string navKey) =>
        DashboardNavigation.CanOpen(navKey, Session);

    /// <summary>Launcher styling only — never a global DOM attribute (desktop grids).</summary>
    private string LinkClass(string navKey) => CanOpen(navKey) ? "dashlink" : "locked";

    /// <summary>Splats clickable affordances onto kpi / cards / tiles. Empty when locked.</summary>
    private Dictionary<string, object> NavAttrs(string navKey)
    {
        // A locked target returns an empty dictionary, so AddMultipleAttributes adds nothing and
        // the element is not interactive.
        var attrs = new Dictionary<string, object>();
        if (!CanOpen(navKey)) return attrs;

        // The button role and tab index make card and tile links reachable by keyboard.
        // OpenFromKey then treats Enter and Space as a click.
        attrs["role"] = "button";
        attrs["tabindex"] = 0;
        attrs["title"] = "Open details";
        attrs["data-nav"] = navKey;
        attrs["onclick"] = EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(navKey));
        attrs["onkeydown"] = EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => OpenFromKey(e, navKey));
        return attrs;
    }

    /// <summary>
    /// Checks permission again at click time and does nothing without a host. This covers locked
    /// rows that still carry handlers.
    /// </summary>
    private void Open(string navKey)
    {
        if (CanOpen(navKey)) Host?.RequestNavigate(navKey);
    }

    /// <summary>
    /// Only Enter and Space open a target, matching how native buttons respond, so Tab and arrow
    /// keys keep moving focus.
    /// </summary>
    private void OpenFromKey(KeyboardEventArgs e, string navKey)
    {
        if (e.Key is "Enter" or " ")
            Open(navKey);
    }

    // ---- mechanism ----------------------------------------------------------

    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    /// <summary>
    /// F5 starts RefreshAsync from the root's keydown handler. The root only gets keys once it has
    /// focus, which OnAfterRenderAsync gives it on first render.
    /// </summary>
    private void OnKey(KeyboardEventArgs e)
    {
        if (e.Key == "F5") RefreshAsync();
    }

    /// <summary>
    /// Removes the same three handlers that OnInitialized added, so a disposed dashboard no longer
    /// reacts to host, sync or licence events.
    /// </summary>
    public void Dispose()
    {
        if (Host is not null) Host.TestPrintCompleted -= OnTestPrintCompleted;
        SyncStatus.Changed -= OnSyncChanged;
        LicenseRuntime.Changed -= OnAccessChanged;
    }

    /// <summary>
    /// The sign goes before the rupee sign and the amount is rounded to whole rupees with Indian
    /// grouping. For example, −1234567.4 prints as "-₹12,34,567".
    /// </summary>
    private static string Money(decimal d) => (d < 0 ? "-₹" : "₹") + Math.Abs(d).ToString("N0", In);

    /// Invariant culture, so fractional SVG coordinates and widths always use a dot.
    private static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Axis label, agreeing with <see cref="Money"/> on the sign (`-₹2.5k`, not `₹-2.5k`).</summary>
    private static string Compact(decimal d)
    {
        // Crore, lakh and thousand thresholds are tested from largest down. 2,500,000 prints
        // "₹25L", 12,345,678 prints "₹1.23Cr", −2,500 prints "-₹2.5k", and amounts under 1,000
        // print whole.
        var neg = d < 0;
        d = Math.Abs(d);
        var s = d >= 10_000_000 ? "₹" + (d / 10_000_000).ToString("0.##", In) + "Cr"
              : d >= 100_000 ? "₹" + (d / 100_000).ToString("0.##", In) + "L"
              : d >= 1000 ? "₹" + (d / 1000).ToString("0.#", In) + "k"
              : "₹" + d.ToString("0", In);
        return neg ? "-" + s : s;
    }
}
