/*
 * Renders the trial balance screen as a hand-built Blazor render tree. Load pulls ledger rows and
 * grand totals from ReportService for the as-on date, groups the rows by group name with per-group
 * debit and credit sums, and opens every group. BuildRenderTree walks the groups in the same order
 * as Flat, so the running row index it assigns matches the focus index held in _cur. Keyboard,
 * click and button handlers only move _cur or change the set of open group names, and Blazor
 * re-renders after each event. Export goes out through the host bridge, and theme and focus
 * changes go to named JavaScript functions.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

public class TrialBalance : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ReportService Reports { get; set; } = null!;
    [Parameter] public BlazorHostBridge Host { get; set; } = null!;

    /// <summary>
    /// _root is filled by the element reference capture during rendering and is only usable after
    /// the first render, which is why focusing waits for OnAfterRenderAsync.
    /// </summary>
    private ElementReference _root;
    /// <summary>
    /// Holds the names of expanded groups; a group whose name is absent from the set is collapsed.
    /// </summary>
    private readonly HashSet<string> _open = new();   // TB starts fully expanded
    private List<Group> _groups = new();
    private DateTime _upto = DateTime.Today;
    /// <summary>
    /// _cur is an index into Flat(), not into _groups. _leafCount counts ledger rows whether or not
    /// their group is open. _tallies comes from exact decimal equality of the two grand totals.
    /// </summary>
    private int _cur = 0; private int _leafCount; private decimal _grandDr, _grandCr; private bool _tallies;

    // Focus index space: each group header followed by its leaves when open.
    private record Group(string Name, List<TrialBalanceRow> Rows, decimal Debit, decimal Credit);

    /// <summary>
    /// Builds the focus list fresh on each call from _groups and _open. Example: group A open with
    /// two ledgers and group B closed gives A, A's first ledger, A's second ledger, then B, so
    /// indices 0 to 3 with B at index 3.
    /// </summary>
    private List<(bool IsGroup, Group G, TrialBalanceRow? Row)> Flat()
    {
        var f = new List<(bool, Group, TrialBalanceRow?)>();
        foreach (var g in _groups)
        {
            f.Add((true, g, null));
            if (_open.Contains(g.Name)) foreach (var r in g.Rows) f.Add((false, g, r));
        }
        return f;
    }

    protected override void OnInitialized()
    {
        // If a handed-off period is waiting for this report, its second item becomes the as-on
        // date; otherwise the date stays at today.
        if (ReportPeriodHandoff.Take("trialbalance") is { } h) _upto = h.Item2;
        Load();
    }
    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Focusing the root div once lets its onkeydown handler receive keys without a click; the
        // tabindex attribute is what makes the div focusable.
        if (first) await _root.FocusAsync();
    }

    // ---- markup ----
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "app tbapp");
        b.AddAttribute(2, "tabindex", "0");
        b.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        b.AddElementReferenceCapture(4, r => _root = r);

        // title bar
        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "bar");
        b.AddMarkupContent(7, "<h1>Trial Balance <span class=\"hi\" style=\"color:var(--dim);font-weight:500;font-size:14px\">तलपट</span></h1>\r\n    <span class=\"sp\"></span>\r\n    ");
        b.AddMarkupContent(8, "<span class=\"chip\"><kbd>→</kbd> expand · <kbd>←</kbd> collapse</span>\r\n    ");
        b.OpenElement(9, "button");
        b.AddAttribute(10, "class", "tbtn");
        b.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        b.AddMarkupContent(12, "◐");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(13, "\r\n\r\n  ");

        // filters
        b.OpenElement(14, "div");
        b.AddAttribute(15, "class", "filters");
        b.OpenElement(16, "div");
        b.AddAttribute(17, "class", "fbox");
        b.AddMarkupContent(18, "<span class=\"lbl\">As on <span class=\"k\">F2</span></span>\r\n      ");
        b.OpenComponent<DateBox>(19);
        b.AddComponentParameter(20, "id", "asOn");
        // DateBox is given the date in ISO form, while the summary line shows it as
        // day-month-year.
        b.AddComponentParameter(21, "Value", _upto.ToString("yyyy-MM-dd"));
        b.AddComponentParameter(22, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
        {
            // Text that does not parse is ignored, leaving the previous date and data in place; a
            // valid date reloads everything, which also re-expands all groups.
            if (DateTime.TryParse(e.Value?.ToString(), out var d)) { _upto = d; Load(); }
        }));
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(23, "\r\n    ");
        b.OpenElement(24, "button");
        b.AddAttribute(25, "class", "tb");
        b.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExpandAll(true)));
        b.AddMarkupContent(27, "<kbd>*</kbd> Expand all");
        b.CloseElement();
        b.AddMarkupContent(28, "\r\n    ");
        b.OpenElement(29, "button");
        b.AddAttribute(30, "class", "tb");
        b.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExpandAll(false)));
        b.AddContent(32, "Collapse all");
        b.CloseElement();
        b.AddMarkupContent(33, "\r\n    <span class=\"sp\" style=\"flex:1\"></span>\r\n    ");
        b.OpenElement(34, "button");
        b.AddAttribute(35, "id", "trialBalanceExcel");
        b.AddAttribute(36, "class", "tb");
        b.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportExcel));
        b.AddMarkupContent(38, "<kbd>Ctrl+E</kbd> Excel");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(39, "\r\n\r\n  ");

        // summary line
        b.OpenElement(40, "div");
        b.AddAttribute(41, "class", "summary");
        b.OpenElement(42, "span");
        b.OpenElement(43, "b");
        b.AddContent(44, _leafCount);
        b.CloseElement();
        b.AddContent(45, " ledgers across ");
        b.OpenElement(46, "b");
        b.AddContent(47, _groups.Count);
        b.CloseElement();
        b.AddContent(48, " groups");
        b.CloseElement();
        b.AddMarkupContent(49, "\r\n    ");
        b.OpenElement(50, "span");
        b.AddContent(51, "As on ");
        b.OpenElement(52, "b");
        b.AddContent(53, _upto.ToString("dd-MM-yyyy"));
        b.CloseElement();
        b.CloseElement();
        if (!_tallies)
            b.AddMarkupContent(54, "<span class=\"warn\">NOT tallied — investigate</span>");
        b.CloseElement();
        b.AddMarkupContent(55, "\r\n\r\n  ");

        // grid
        b.OpenElement(56, "div");
        b.AddAttribute(57, "class", "wrap");
        b.OpenElement(58, "table");
        b.AddAttribute(59, "class", "tbl");
        b.AddMarkupContent(60, "<colgroup><col><col class=\"c-dr\"><col class=\"c-cr\"></colgroup>\r\n      ");
        b.AddMarkupContent(61, "<thead><tr><th class=\"l\">Particulars <span class=\"hi\">विवरण</span></th><th>Debit ₹</th><th>Credit ₹</th></tr></thead>\r\n      ");
        b.OpenElement(62, "tbody");
        // idx must advance in exactly the order Flat() produces (each header, then its ledgers
        // only when open), or the highlighted row would not match the _cur that the keyboard
        // moves.
        int idx = 0;
        foreach (var g in _groups)
        {
            // gi and li are copied per row so that each click lambda captures its own index rather
            // than the shared, still-changing idx.
            int gi = idx++;
            bool open = _open.Contains(g.Name);
            // Rows carry no key, so Blazor matches them by position across renders; the loop
            // reuses the same sequence numbers on every pass.
            b.OpenElement(63, "tr");
            b.AddAttribute(64, "class", "grp " + (gi == _cur ? "cur" : ""));
            b.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _cur = gi; }));
            b.AddAttribute(66, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(g)));
            b.OpenElement(67, "td");
            b.AddAttribute(68, "class", "l");
            b.OpenElement(69, "span");
            b.AddAttribute(70, "class", "tw");
            b.OpenElement(71, "span");
            b.AddAttribute(72, "class", "tri " + (open ? "open" : ""));
            b.AddMarkupContent(73, "▸");
            b.CloseElement();
            b.AddMarkupContent(74, "\r\n                    ");
            b.OpenElement(75, "span");
            b.AddContent(76, g.Name);
            b.CloseElement();
            // A collapsed group shows its ledger count in place of its hidden rows.
            if (!open)
            {
                b.OpenElement(77, "span");
                b.AddAttribute(78, "class", "cnt");
                b.AddContent(79, g.Rows.Count);
                b.AddContent(80, " ledgers");
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(81, "\r\n                ");
            b.OpenElement(82, "td");
            // Zero or negative amounts show as a blank cell rather than as 0.00.
            b.AddContent(83, g.Debit > 0 ? Money(g.Debit) : "");
            b.CloseElement();
            b.AddMarkupContent(84, "\r\n                ");
            b.OpenElement(85, "td");
            b.AddContent(86, g.Credit > 0 ? Money(g.Credit) : "");
            b.CloseElement();
            b.CloseElement();

            if (!open) continue;
            foreach (var row in g.Rows)
            {
                int li = idx++;
                b.OpenElement(87, "tr");
                b.AddAttribute(88, "class", li == _cur ? "cur" : "");
                b.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _cur = li; }));
                b.OpenElement(90, "td");
                b.AddAttribute(91, "class", "l");
                b.OpenElement(92, "span");
                b.AddAttribute(93, "style", "padding-left:26px");
                b.AddContent(94, row.Ledger);
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(95, "\r\n                        ");
                b.OpenElement(96, "td");
                b.AddContent(97, row.Debit > 0 ? Money(row.Debit) : "");
                b.CloseElement();
                b.AddMarkupContent(98, "\r\n                        ");
                b.OpenElement(99, "td");
                b.AddContent(100, row.Credit > 0 ? Money(row.Credit) : "");
                b.CloseElement();
                b.CloseElement();
            }
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(101, "\r\n\r\n  ");

        // grand totals
        b.OpenElement(102, "div");
        b.AddAttribute(103, "class", "grand");
        b.OpenElement(104, "div");
        b.AddAttribute(105, "class", "g l");
        b.AddContent(106, "Grand Total ");
        b.AddMarkupContent(107, "<span class=\"hi\" style=\"opacity:.75\">कुल</span>\r\n      ");
        b.OpenElement(108, "span");
        b.AddAttribute(109, "class", "pill " + (_tallies ? "ok tm-tally" : "bad"));
        // Example: a debit of 1,000 and a credit of 950 show "✗ OUT BY 50.00"; the absolute value
        // keeps the figure positive whichever side is larger.
        b.AddContent(110, _tallies ? "✓ Balanced" : "✗ OUT BY " + Money(Math.Abs(_grandDr - _grandCr)));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(111, "\r\n    ");
        b.OpenElement(112, "div");
        b.AddAttribute(113, "class", "g");
        b.AddAttribute(114, "style", "color:var(--focus)");
        b.AddContent(115, Money(_grandDr));
        b.CloseElement();
        b.AddMarkupContent(116, "\r\n    ");
        b.OpenElement(117, "div");
        b.AddAttribute(118, "class", "g");
        b.AddAttribute(119, "style", "color:var(--ok)");
        b.AddContent(120, Money(_grandCr));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(121, "\r\n\r\n  ");

        // key bar
        b.OpenElement(122, "div");
        b.AddAttribute(123, "class", "keys");
        b.OpenElement(124, "button");
        b.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FocusDate));
        b.AddMarkupContent(126, "<kbd>F2</kbd>Date");
        b.CloseElement();
        b.AddMarkupContent(127, "\r\n    ");
        b.OpenElement(128, "button");
        b.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExpandCur));
        b.AddMarkupContent(130, "<kbd>→</kbd>Expand");
        b.CloseElement();
        b.AddMarkupContent(131, "\r\n    ");
        b.OpenElement(132, "button");
        b.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CollapseCur));
        b.AddMarkupContent(134, "<kbd>←</kbd>Collapse");
        b.CloseElement();
        b.AddMarkupContent(135, "\r\n    ");
        b.OpenElement(136, "button");
        b.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportExcel));
        b.AddMarkupContent(138, "<kbd>Ctrl+E</kbd>Excel");
        b.CloseElement();
        b.AddMarkupContent(139, "\r\n    <span class=\"sp\"></span>\r\n    ");
        b.AddMarkupContent(140, "<span class=\"chip\">Read-only report</span>");
        b.CloseElement();

        b.CloseElement();
    }

    // ---- data ----
    private void Load()
    {
        // The row count is taken before grouping, so the summary counts every ledger row returned.
        var rows = Reports.TrialBalance(_upto);
        _leafCount = rows.Count;
        // Null or empty group keys are gathered under "(Ungrouped)", and groups are ordered by
        // this display name.
        _groups = rows.GroupBy(r => r.Group ?? "")
            .Select(gr => new Group(string.IsNullOrEmpty(gr.Key) ? "(Ungrouped)" : gr.Key,
                                    gr.ToList(), gr.Sum(x => x.Debit), gr.Sum(x => x.Credit)))
            .OrderBy(g => g.Name).ToList();
        // Grand totals come from a separate service call rather than from summing the group
        // totals, so the footer and the balanced check reflect whatever that call returns.
        var (dr, cr) = Reports.TrialBalanceTotals(_upto);
        _grandDr = dr; _grandCr = cr;
        _tallies = dr == cr;
        _open.Clear();                                          // always expanded on load/refresh
        foreach (var g in _groups) _open.Add(g.Name);
        // Because every group is open at this point, Flat() is at its longest; _cur is kept if it
        // is still in range and is otherwise sent back to the first row.
        if (_cur >= Flat().Count) _cur = 0;
    }

    /// <summary>
    /// Remove returns false when the name was absent, so a single call closes an open group or
    /// opens a closed one.
    /// </summary>
    private void Toggle(Group g) { if (!_open.Remove(g.Name)) _open.Add(g.Name); }
    /// <summary>
    /// Focus returns to index 0 because rows before _cur may appear or vanish; whenever any group
    /// exists, index 0 is the first group header.
    /// </summary>
    private void ExpandAll(bool on) { _open.Clear(); if (on) foreach (var g in _groups) _open.Add(g.Name); _cur = 0; }
    /// <summary>
    /// On a closed header it opens the group and keeps focus there; on an open header or a ledger
    /// it steps one row down, unless focus is already on the last row.
    /// </summary>
    private void ExpandCur()
    {
        var f = Flat(); if (_cur < 0 || _cur >= f.Count) return;
        var (isG, g, _) = f[_cur];
        if (isG && !_open.Contains(g.Name)) _open.Add(g.Name);   // open, stay on header
        else if (_cur < f.Count - 1) _cur++;                    // on an open header or a leaf → move in
    }
    /// <summary>
    /// On an open header the group closes and focus stays put. Otherwise the loop walks back to the
    /// nearest earlier header. Example with group A open and two ledgers: from index 2 it checks
    /// index 1, a ledger, then index 0, A's header, and stops there.
    /// </summary>
    private void CollapseCur()
    {
        var f = Flat(); if (_cur < 0 || _cur >= f.Count) return;
        var (isG, g, _) = f[_cur];
        if (isG && _open.Contains(g.Name)) { _open.Remove(g.Name); return; } // stay, now collapsed
        for (int i = _cur - 1; i >= 0; i--)                      // else to the containing group header
            if (f[i].IsGroup) { _cur = i; break; }
    }

    // ---- export to Excel ----
    private void ExportExcel()
    {
        // Hands the export to Host.RequestExport with the as-on date and the "trial-balance" tag;
        // the component builds no file itself.
        Host.RequestExport(new SalesExportRequest(default, _upto, null, "trial-balance"));
    }
    /// <summary>
    /// Both helpers call page-level JavaScript functions by name; "asOn" is the id given to the
    /// DateBox above.
    /// </summary>
    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");
    private async Task FocusDate()   => await JS.InvokeVoidAsync("dalrovioFocus", "asOn");

    // ---- keyboard ----
    private async Task OnKey(KeyboardEventArgs e)
    {
        // Ctrl+E is handled before the switch and ends the handler there; both letter cases are
        // accepted because Shift changes the reported key.
        if (e.CtrlKey && (e.Key is "e" or "E")) { ExportExcel(); return; }
        switch (e.Key)
        {
            // ArrowDown stops at the last row and ArrowUp at the first; with a flat list of length
            // 4, ArrowDown at index 3 stays at 3.
            case "ArrowDown": _cur = Math.Min(Flat().Count - 1, _cur + 1); break;
            case "ArrowUp":   _cur = Math.Max(0, _cur - 1); break;
            case "Home": _cur = 0; break;
            case "End":  _cur = Flat().Count - 1; break;
            case "ArrowRight": ExpandCur(); break;
            case "ArrowLeft":  CollapseCur(); break;
            case "*": ExpandAll(true); break;
            case "F2": await FocusDate(); break;
            // Enter toggles only when focus is on a group header; on a ledger it does nothing.
            case "Enter": { var f = Flat(); if (_cur >= 0 && _cur < f.Count && f[_cur].IsGroup) Toggle(f[_cur].G); } break;
        }
    }

    /// <summary>
    /// The en-IN culture groups digits in the Indian style with two decimals, so 1234567.5 becomes
    /// 12,34,567.50.
    /// </summary>
    private static string Money(decimal d) => d.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("en-IN"));
}
