/*
 * Lays out and drives the main window's sidebar menu. It sizes the rows, shows the top-bar toggle
 * while the menu is hidden, tracks the selected entry and the one expanded group, and publishes a
 * snapshot of visible rows through _sidebarBridge, whose callbacks lead back into the same
 * selection methods. Every path checks ShouldShowFeatureItem, so entries filtered out by feature
 * mode are never activated, highlighted or published. Tour changes go through OnCoachChanged,
 * which clears the old highlight, reveals and pulses the target menu entry for sidebar steps, and
 * sends each step as JSON to every BlazorWebView on the current screen. Expansion choices are
 * saved per user, and the public ForEvaluation members expose layout and tour state for automated
 * checks.
 */
using System;
using System.CodeDom.Compiler;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Forms;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms.Reports;
using Meltedex.Billing.UI.Forms.Transactions;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;

namespace Meltedex.Billing.UI.Forms
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Gives every direct row of the flow panel, and every group's container, header and body,
        /// one shared width so all rows line up; body children get that width minus the body
        /// padding.
        /// </summary>
        private void LayoutSidebarChildren()
        {
            const int leftGap = 3;

            if (_sidebar == null || _sidebarFlow == null) return; // not built yet

            // The visible scroll bar reduces the width available to rows.
            var scrollBarWidth = _sidebarFlow.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0;

            const int minWidth = 38;
            // Example: client width 240, horizontal padding 8, a visible 17-pixel scroll bar and
            // the 3-pixel gap give 212; a very narrow panel floors at 38.
            var width = Math.Max(minWidth, _sidebarFlow.ClientSize.Width - _sidebarFlow.Padding.Horizontal - scrollBarWidth - leftGap);

            foreach (Control c in _sidebarFlow.Controls)
                c.Width = width;

            foreach (var group in _sidebarGroups)
            {
                group.Container.Width = width;
                group.Header.Width = width;
                group.Body.Width = width;

                const int minBodyChildWidth = 42;
                // Example: width 212 with body padding 24 gives 188; width 38 with padding 24
                // would give 14, which floors at 42, so children can end up wider than their body.
                var bodyChildWidth = Math.Max(minBodyChildWidth, width - group.Body.Padding.Horizontal);
                foreach (Control child in group.Body.Controls)
                    child.Width = bodyChildWidth;
            }
        }

        /// <summary>
        /// The toggle, the firm chip and the search hint are visible only while the sidebar is
        /// hidden and are hidden again when it returns.
        /// </summary>
        private void UpdateSidebarTogglePosition()
        {
            if (_sidebarToggle == null) return;
            var hidden = _sidebarPreference.Mode == SidebarDisplayMode.Hidden;
            _sidebarToggle.Visible = hidden;
            _sidebarTips.SetToolTip(_sidebarToggle, "Show the menu · मेनू दिखाएँ");
            // The first column is sized only when the left top-bar table has exactly three
            // columns: toggle text width plus 40 pixels while hidden, and zero otherwise so the
            // column takes no space.
            if (_topbarLeft is { ColumnStyles.Count: 3 })
                _topbarLeft.ColumnStyles[0].Width = hidden
                    ? TextRenderer.MeasureText(_sidebarToggle.Text, _sidebarToggle.Font).Width + 40
                    : 0;
            if (_firmChip != null) _firmChip.Visible = hidden;
            if (_globalSearchHint != null) _globalSearchHint.Visible = hidden;
        }

        /// <summary>
        /// Blank or whitespace captions leave the label untouched; otherwise the text before the
        /// first " · " becomes the title, so "Sales · X" shows "Sales".
        /// </summary>
        private void SetScreenTitle(string caption)
        {
            if (_companyLabel == null || string.IsNullOrWhiteSpace(caption)) return;
            var sidebarCaption = SidebarCaption(caption);
            var separator = sidebarCaption.IndexOf(" · ", StringComparison.Ordinal);
            // When the current screen hosts a web view anywhere in its tree, the label is emptied
            // and then hidden by the next line.
            _companyLabel.Text = _current != null && HostsWebPage(_current)
                ? ""
                : separator < 0 ? sidebarCaption : sidebarCaption[..separator];
            _companyLabel.Visible = _companyLabel.Text.Length > 0;
        }

        /// <summary>
        /// Depth-first search of the child tree that returns true at the first BlazorWebView at any
        /// depth; the control passed in is not itself tested.
        /// </summary>
        private static bool HostsWebPage(Control control)
        {
            foreach (Control child in control.Controls)
            {
                if (child is BlazorWebView || HostsWebPage(child))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps the accordion rule of at most one expanded group. shouldOpen is computed before
        /// everything collapses, because afterwards group.Expanded is always false. With
        /// collapseIfAlreadyOpen true an open group closes and the saved ExpandedGroup becomes
        /// null; otherwise the group always ends open. The result is applied and then persisted.
        /// </summary>
        private void ExpandSidebarGroup(SidebarGroup group, bool collapseIfAlreadyOpen)
        {
            var shouldOpen = !collapseIfAlreadyOpen || !group.Expanded;
            foreach (var candidate in _sidebarGroups)
                candidate.Expanded = false;

            group.Expanded = shouldOpen;
            _sidebarPreference.ExpandedGroup = shouldOpen ? group.Key : null;
            ApplySidebarMode();
            SaveSidebarPreference();
        }

        /// <summary>
        /// Returns only whether the coach accepted the tour id; no screen is opened here.
        /// </summary>
        public bool StartCoach(string tourId) => _coach.Start(tourId).Success;

        /// <summary>
        /// The order matters: the coach must accept the plan first, then the stock count screen
        /// opens. If that open fails, the tour is stopped so no step is left pointing at a screen
        /// that is not showing. The sidebar selection moves to "stockcount" only after success.
        /// </summary>
        public bool StartStockGuide(StockUpdateGuidePlan plan)
        {
            if (!_coach.StartStock(plan).Success)
                return false;

            // The callback hands the same plan to the newly opened form so it can start its guided
            // flow.
            Open(typeof(StockCountBlazorForm), form => ((StockCountBlazorForm)form).StartGuided(plan));
            if (!_lastOpenSucceeded)
            {
                _coach.Stop();
                return false;
            }

            SelectSidebarKey("stockcount");
            return true;
        }

        /// <summary>
        /// Coach changes may arrive on another thread, so the method re-posts itself to the UI
        /// thread and returns. The old highlight is cleared first so at most one button pulses. A
        /// null step tells the web screens to hide the guide. Sidebar steps go to the web screen
        /// and also highlight their menu entry; every other surface only goes to the web screen.
        /// </summary>
        private void OnCoachChanged()
        {
            if (InvokeRequired) { BeginInvoke(new Action(OnCoachChanged)); return; }
            ClearSidebarCoachHighlight();

            var step = _coach.Current;
            if (step is null)
            {
                PushCoachToScreen(null);
                return;
            }

            if (step.Surface == CoachSurface.SidebarKey)
            {
                PushCoachToScreen(step);
                HighlightSidebarForCoach(step.Target);
                return;
            }

            PushCoachToScreen(step);
        }

        /// <summary>
        /// A target key that is missing or filtered out by feature mode cannot be shown, so the
        /// tour is stopped. Otherwise the group is revealed, the button is painted accent on white,
        /// and the pulse timer starts.
        /// </summary>
        private void HighlightSidebarForCoach(string key)
        {
            var item = _sidebarItems.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            if (item is null || !ShouldShowFeatureItem(item)) { _coach.Stop(); return; }

            RevealSidebarForCoach(item);
            _coachHighlighted = item.Button;
            _coachHighlighted.CoachActive = true;
            _coachHighlighted.BackColor = UiKit.Accent;
            _coachHighlighted.ForeColor = Color.White;
            _coachHighlighted.Invalidate();
            // The timer is created once and reused. Removing the handler before adding it means
            // repeated highlights never attach it twice, which would flip the colour twice per
            // tick and cancel the pulse.
            _coachPulse ??= new System.Windows.Forms.Timer { Interval = 700 };
            _coachPulse.Tick -= CoachPulseTick;
            _coachPulse.Tick += CoachPulseTick;
            _coachPulse.Start();
            // Republishes because the reveal may have changed the mode and the expanded group.
            PublishSidebar();
        }

        /// <summary>
        /// A hidden sidebar is expanded for the tour with persist false, so the user's saved mode
        /// is not changed by the tour.
        /// </summary>
        private void RevealSidebarForCoach(SidebarNavItem item)
        {
            if (_sidebarPreference.Mode == SidebarDisplayMode.Hidden)
                SetSidebarMode(SidebarDisplayMode.Expanded, persist: false);

            // A highlighted menu item is useless if its accordion group remains
            // unexpanded. The coach can open the group, but the sidebar-only
            // expansion model still allows one expanded group and nothing else.
            if (item.Group is not null && !item.Group.Expanded)
            {
                // Opens the item's group and closes all others, keeping the one-group rule;
                // ExpandedGroup is changed in memory only and is not saved here.
                foreach (var group in _sidebarGroups)
                    group.Expanded = ReferenceEquals(group, item.Group);
                _sidebarPreference.ExpandedGroup = item.Group.Key;
            }

            ApplySidebarMode();
            // Scrolling runs after ApplySidebarMode so the button's Visible flag already reflects
            // the newly expanded group.
            ScrollSidebarItemIntoViewForCoach(item);
        }

        private void ScrollSidebarItemIntoViewForCoach(SidebarNavItem item)
        {
            // Scrolls only when the button is visible, and any exception is swallowed so a failed
            // scroll never stops the tour step.
            try
            {
                if (item.Button.Visible)
                    _sidebarFlow?.ScrollControlIntoView(item.Button);
            }
            catch
            {
                // The visual scroll is best effort.
            }
        }

        /// <summary>
        /// Uses the same case-insensitive lookup and feature filter as the UI paths, so checks see
        /// exactly what a user could reach.
        /// </summary>
        public bool CanRevealSidebarKeyForEvaluation(string key)
        {
            var item = _sidebarItems.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            return item is not null && ShouldShowFeatureItem(item);
        }

        /// <summary>
        /// True only when activation actually opened the screen, as recorded in _lastOpenSucceeded
        /// by the open.
        /// </summary>
        public bool OpenSidebarKeyForEvaluation(string key)
        {
            var item = _sidebarItems.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            if (item is null || !ShouldShowFeatureItem(item))
                return false;

            ActivateSidebarItem(item);
            return _lastOpenSucceeded;
        }

        public string? CoachTargetForEvaluation => _coach.Current?.Target;

        /// <summary>
        /// True while a sidebar button carries the coach highlight; ClearSidebarCoachHighlight
        /// resets it.
        /// </summary>
        public bool CoachSidebarPointerVisibleForEvaluation => _coachHighlighted?.CoachActive == true;

        /// <summary>
        /// Each 700 ms tick alternates the button between Accent and Primary; with no highlighted
        /// button the timer stops itself.
        /// </summary>
        private void CoachPulseTick(object? sender, EventArgs e)
        {
            if (_coachHighlighted is null) { _coachPulse?.Stop(); return; }
            _coachPulseOn = !_coachPulseOn;
            _coachHighlighted.BackColor = _coachPulseOn ? UiKit.Accent : UiKit.Primary;
            _coachHighlighted.Invalidate();
        }

        /// <summary>
        /// Stops the timer before dropping the reference. RefreshSidebarSelectionColors then
        /// repaints every button, restoring the selection colours that the highlight and the pulse
        /// overwrote.
        /// </summary>
        private void ClearSidebarCoachHighlight()
        {
            _coachPulse?.Stop();
            if (_coachHighlighted is not null)
            {
                _coachHighlighted.CoachActive = false;
                _coachHighlighted.Invalidate();
            }
            _coachHighlighted = null;
            RefreshSidebarSelectionColors();
        }

        /// <summary>
        /// Sends the step to every BlazorWebView at any depth under the current screen; with no
        /// current screen nothing is sent.
        /// </summary>
        private void PushCoachToScreen(CoachStep? step)
        {
            if (_current is null) return;
            foreach (var host in Descendants(_current).OfType<BlazorWebView>())
                PushCoachToHost(host, step);
        }

        /// <summary>
        /// A view whose CoreWebView2 is not initialised yet is skipped, and the step is not queued
        /// for it. Each script is guarded with a window.dalrovioCoach… &amp;&amp; check, so a page
        /// without that function ignores the call. Calls are fire and forget: the task is discarded
        /// and script errors are not observed.
        /// </summary>
        private void PushCoachToHost(BlazorWebView host, CoachStep? step)
        {
            var core = host.WebView?.CoreWebView2;
            if (core is null) return;
            if (step is null) { _ = core.ExecuteScriptAsync("window.dalrovioCoachHide && window.dalrovioCoachHide()"); return; }

            // selector is filled only for Control-surface steps, since sidebar targets are sidebar
            // keys. All texts are bilingual strings from the "Coach" category, and completion is
            // sent as the enum name.
            var model = new
            {
                selector = step.Surface == CoachSurface.HtmlSelector ? step.Target : null,
                text = UiLocalizer.Bilingual(step.InstructionKey, "Coach"),
                guideTitle = UiLocalizer.Bilingual("Coach_GuideTitle", "Coach"),
                tourTitle = _coach.Tour is null ? "" : UiLocalizer.Bilingual(_coach.Tour.TitleKey, "Coach"),
                nowLabel = UiLocalizer.Bilingual("Coach_Now", "Coach"),
                hint = UiLocalizer.Bilingual(step.Surface == CoachSurface.SidebarKey ? "Coach_HintMenu" : "Coach_HintControl", "Coach"),
                stepNo = _coach.StepNumber,
                stepCount = _coach.StepCount,
                completion = step.Completion.ToString(),
                completionTarget = step.CompletionTarget,
                allowNext = step.AllowNext,
                final = step.Final,
                backLabel = UiLocalizer.Bilingual("Coach_Back", "Coach"),
                nextLabel = UiLocalizer.Bilingual("Coach_Next", "Coach"),
                doneLabel = UiLocalizer.Bilingual("Coach_Done", "Coach"),
                stopLabel = UiLocalizer.Bilingual("Coach_Stop", "Coach")
            };
            // JSON output is also a valid JavaScript object literal, so it is embedded directly as
            // the argument; the property names keep their camelCase spelling from the anonymous
            // type.
            var payload = JsonSerializer.Serialize(model);
            var script = $"window.dalrovioCoachShow && window.dalrovioCoachShow({payload})";
            _ = core.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// A screen action completes only a Control-surface step, reporting that step's own target;
        /// steps on other surfaces ignore it.
        /// </summary>
        private void CoachScreenAction()
        {
            var step = _coach.Current;
            if (step?.Surface == CoachSurface.HtmlSelector)
                _coach.Complete(CoachSurface.HtmlSelector, step.Target);
        }

        private void CoachBack() => _coach.Back();

        private void CoachNext() => _coach.Next();

        /// <summary>
        /// Reports the key to the coach as a sidebar completion before updating the selection and
        /// title. The item's group is expanded only in Expanded mode; in other modes the expansion
        /// state is left as it was. Nothing is persisted here.
        /// </summary>
        private void SelectSidebarItem(SidebarNavItem item)
        {
            _coach.Complete(CoachSurface.SidebarKey, item.Key);
            _selectedNav = item.Button;
            SetScreenTitle(item.Label);
            if (item.Group != null && _sidebarPreference.Mode == SidebarDisplayMode.Expanded)
            {
                foreach (var group in _sidebarGroups)
                    group.Expanded = ReferenceEquals(group, item.Group);
                _sidebarPreference.ExpandedGroup = item.Group.Key;
            }
            ApplySidebarMode();
        }

        private void SelectSidebarKey(string key)
        {
            var item = _sidebarItems.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
            if (item != null) SelectSidebarItem(item);
        }

        /// <summary>
        /// The selected button is Primary on white and the others are Sidebar on light grey. A
        /// group header is marked only in Compact mode, and only when one of its items is the
        /// selected one. The result is then republished.
        /// </summary>
        private void RefreshSidebarSelectionColors()
        {
            foreach (var item in _sidebarItems)
            {
                var selected = ReferenceEquals(item.Button, _selectedNav);
                item.Button.BackColor = selected ? UiKit.Primary : UiKit.Sidebar;
                item.Button.ForeColor = selected ? Color.White : Color.FromArgb(203, 213, 225);
            }
            foreach (var group in _sidebarGroups)
            {
                var selected = _sidebarPreference.Mode == SidebarDisplayMode.Compact &&
                               group.Items.Any(x => ReferenceEquals(x.Button, _selectedNav));
                group.Header.BackColor = selected ? UiKit.Primary : UiKit.Sidebar;
                group.Header.ForeColor = selected ? Color.White : Color.FromArgb(203, 213, 225);
            }

            PublishSidebar();
        }

        /// <summary>
        /// Picks a dark ground colour per accent; any other accent falls back to SidebarGround.
        /// </summary>
        private static Color AccentGround(AppAccent accent) => accent switch
        {
            AppAccent.Green => Color.FromArgb(12, 42, 30),
            AppAccent.Saffron => Color.FromArgb(43, 22, 8),
            AppAccent.Teal => Color.FromArgb(11, 42, 46),
            _ => SidebarGround
        };

        /// <summary>
        /// Callbacks from the web sidebar are each run through InUiThread before touching controls.
        /// Activate and FirmClicked repeat the feature filter, so a key for a filtered-out entry
        /// opens nothing.
        /// </summary>
        private void WireSidebarBridge()
        {
            _sidebarBridge.Activate = key => InUiThread(() =>
            {
                var item = _sidebarItems.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
                if (item != null && ShouldShowFeatureItem(item)) ActivateSidebarItem(item);
            });
            // Outside Expanded mode the sidebar is switched to Expanded, saved, and the group
            // always opens; in Expanded mode clicking an open group closes it.
            _sidebarBridge.ToggleModule = key => InUiThread(() =>
            {
                var group = _sidebarGroups.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
                if (group == null) return;
                if (_sidebarPreference.Mode != SidebarDisplayMode.Expanded)
                {
                    SetSidebarMode(SidebarDisplayMode.Expanded, persist: true);
                    ExpandSidebarGroup(group, collapseIfAlreadyOpen: false);
                }
                else ExpandSidebarGroup(group, collapseIfAlreadyOpen: group.Expanded);
            });
            // Fold switches only between Compact and Expanded; from Hidden it goes to Compact,
            // because Hidden is not Compact.
            _sidebarBridge.Fold = () => InUiThread(() => SetSidebarMode(
                _sidebarPreference.Mode == SidebarDisplayMode.Compact ? SidebarDisplayMode.Expanded : SidebarDisplayMode.Compact, persist: true));
            _sidebarBridge.Search = () => InUiThread(OpenCommandPalette);
            _sidebarBridge.FirmClicked = () => InUiThread(() =>
            {
                // Unlike the other lookups, this key match is case-sensitive.
                var company = _sidebarItems.FirstOrDefault(x => x.Key == "company");
                if (company != null && ShouldShowFeatureItem(company)) ActivateSidebarItem(company);
            });
        }

        /// <summary>
        /// Selection follows only a successful open, so a failed open keeps the previous selection
        /// and title.
        /// </summary>
        private void ActivateSidebarItem(SidebarNavItem item)
        {
            item.Open();
            if (_lastOpenSucceeded)
                SelectSidebarItem(item);
        }

        /// <summary>
        /// Builds the web snapshot through the same feature filter. Grouped items become module
        /// rows, and modules left with no rows are dropped. Ungrouped items other than "support"
        /// become favourites, and "support" alone forms the help list. Selected is found by
        /// reference comparison with _selectedNav.
        /// </summary>
        private void PublishSidebar()
        {
            if (_sidebarView == null) return;
            var visible = _sidebarItems.Where(ShouldShowFeatureItem).ToList();
            var compact = _sidebarPreference.Mode == SidebarDisplayMode.Compact;
            var modules = _sidebarGroups
                .Select(group => (group, rows: group.Items.Where(ShouldShowFeatureItem).Select(item => new SidebarRow {
                    Key = item.Key, Label = item.Label, Caption = SidebarCaption(item.Label),
                    EnglishCaption = item.Caption, HinglishCaption = item.Details, Icon = item.Icon,
                    OpensDialog = item.OpensDialog, Selected = ReferenceEquals(item.Button, _selectedNav)
                }).ToList()))
                .Where(x => x.rows.Count > 0)
                .Select(x => new SidebarModule { Key = x.group.Key, Title = x.group.Title,
                    EnglishCaption = x.group.Subtitle, HinglishCaption = x.group.Details,
                    Icon = x.group.Icon, Expanded = x.group.Expanded, Rows = x.rows
                }).ToList();

            var selectedKey = visible.FirstOrDefault(x => ReferenceEquals(x.Button, _selectedNav))?.Key;
            // The row the guided tour points at, if any; the menu rings it and scrolls to it.
            var coachKey = _coachHighlighted is null ? null
                : visible.FirstOrDefault(x => ReferenceEquals(x.Button, _coachHighlighted))?.Key;
            var favourites = visible.Where(x => x.Group == null && x.Key != "support").Select(x => new SidebarRow {
                Key = x.Key, Label = x.Label, Caption = SidebarCaption(x.Label), EnglishCaption = x.Caption,
                HinglishCaption = x.Details, Icon = x.Icon,
                OpensDialog = x.OpensDialog,
                Selected = ReferenceEquals(x.Button, _selectedNav)
            }).ToList();
            var help = visible.Where(x => x.Key == "support").Select(x => new SidebarRow {
                Key = x.Key, Label = x.Label, Caption = SidebarCaption(x.Label), EnglishCaption = x.Caption,
                HinglishCaption = x.Details, Icon = x.Icon,
                OpensDialog = x.OpensDialog,
                Selected = ReferenceEquals(x.Button, _selectedNav)
            }).ToList();
            // Only the first part of each bilingual title is sent.
            var quickWorkTitle = SplitSidebarCaption("Quick Work · रोज़ का काम").Primary;
            var modulesTitle = SplitSidebarCaption("Modules · विभाग").Primary;

            // Fallbacks when nothing is set: the role name, then the username, then empty; the
            // year label is empty.
            _sidebarBridge.Publish(new SidebarSnapshot(compact, selectedKey, coachKey,
                _session.CurrentCompany?.Name ?? "Meltedex Billing",
                _session.CurrentUser?.Role?.Name ?? _session.CurrentUser?.Username ?? "",
                _session.CurrentFinancialYear?.Label ?? "",
                ShellTextScale(),
                quickWorkTitle,
                modulesTitle,
                "Search screens, items, bills", "Fold to icons", "Open the full menu",
                favourites, modules, help));
        }

        /// <summary>
        /// Loads the stored record, overwrites only the mode, the width and the expanded group, and
        /// saves it. The stored object then becomes the current preference, so any other stored
        /// fields survive this save.
        /// </summary>
        private void SaveSidebarPreference()
        {
            var username = _session.CurrentUser?.Username;
            var shared = SidebarPreferenceStore.Load(username);
            shared.Mode = _sidebarPreference.Mode;
            shared.ExpandedWidth = _sidebarPreference.ExpandedWidth;
            shared.ExpandedGroup = _sidebarPreference.ExpandedGroup;
            SidebarPreferenceStore.Save(username, shared);
            _sidebarPreference = shared;
        }

        /// <summary>
        /// A group container is hidden when none of its items passes the filter.
        /// </summary>
        private void ApplyFeatureVisibility()
        {
            foreach (var item in _sidebarItems)
                item.Button.Visible = ShouldShowFeatureItem(item);

            foreach (var group in _sidebarGroups)
                group.Container.Visible = group.Items.Any(ShouldShowFeatureItem);
        }

        /// <summary>
        /// An item must be ContextVisible; in any mode other than AllFeatures its key must also be
        /// in EssentialNavigationKeys.
        /// </summary>
        private bool ShouldShowFeatureItem(SidebarNavItem item) =>
            item.ContextVisible
            && (EffectiveFeatureMode == NavigationFeatureMode.AllFeatures || EssentialNavigationKeys.Contains(item.Key));

        public SidebarDisplayMode SidebarModeForEvaluation => _sidebarPreference.Mode;
        public string? ActiveScreenNameForEvaluation => _current?.GetType().Name;
        /// <summary>
        /// True when the current screen has a ScreenLoadingCover as a direct child; false when
        /// there is no screen.
        /// </summary>
        public bool ScreenCoverVisibleForEvaluation => _current?.Controls
            .OfType<ScreenLoadingCover>()
            .Any() == true;
        /// <summary>
        /// Zero when the sidebar is hidden or has not been built.
        /// </summary>
        public int SidebarWidthForEvaluation => _sidebar?.Visible == true ? _sidebar.Width : 0;
        public int SidebarNavigationCountForEvaluation => _sidebarItems.Count;
        public int SidebarVisibleNavigationCountForEvaluation => _sidebarItems.Count(x => x.Button.Visible);
        public NavigationFeatureMode NavigationFeatureModeForEvaluation => EffectiveFeatureMode;
        public int SidebarGroupCountForEvaluation => _sidebarGroups.Count;
        public bool SidebarHasHorizontalScrollForEvaluation =>
            _sidebar?.Visible == true && _sidebarFlow?.HorizontalScroll.Visible == true;
        public int SidebarToggleWidthForEvaluation => _sidebarToggle?.Width ?? 0;
        public bool SidebarResizeGripVisibleForEvaluation => _sidebarResizeGrip?.Visible == true;
        /// <summary>
        /// Compares exact types, so a subclass of SidebarMenuButton counts as not aligned.
        /// </summary>
        public bool SidebarRowsAlignedForEvaluation =>
            _sidebarItems.All(x => x.Button.GetType() == typeof(SidebarMenuButton)) &&
            _sidebarGroups.All(x => x.Header.GetType() == typeof(SidebarMenuButton));
        /// <summary>
        /// Returns 0 for an empty menu, because Min would throw on an empty list.
        /// </summary>
        public float SidebarMinimumMenuFontSizeForEvaluation =>
            _sidebarItems.Count == 0 ? 0 : _sidebarItems.Min(x => x.Button.Font.Size);
        /// <summary>
        /// Requires Expanded mode and at least one non-compact button whose label matches its
        /// item's label exactly.
        /// </summary>
        public bool SidebarLabelsVisibleForEvaluation =>
            _sidebarPreference.Mode == SidebarDisplayMode.Expanded
            && _sidebarItems.Any(x => !x.Button.Compact
                && string.Equals(x.Button.MenuLabel, x.Label, StringComparison.Ordinal));
        public bool SidebarToggleVisibleForEvaluation => _sidebarToggle?.Visible == true;
        public int ContentWidthForEvaluation => _content.ClientSize.Width;
        public int ActiveScreenWidthForEvaluation => _current?.ClientSize.Width ?? 0;
        /// <summary>
        /// Uses the first web view found depth-first; 0 when there is no screen or no web view.
        /// </summary>
        public int ActiveWebViewWidthForEvaluation =>
            (_current == null ? null : Descendants(_current).OfType<BlazorWebView>().FirstOrDefault())
                ?.ClientSize.Width ?? 0;
    }
}
