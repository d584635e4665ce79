/*
 * Shows the ITC reversal rows from ItcReversalService in a filterable, searchable and sortable
 * table, and lets the user approve, reject or reverse one row at a time through a confirmation
 * bar. Load reads the status-filtered list, the pending count, the two permission flags and the
 * Table 4(B)(1) totals from the service. ReSort then narrows that list by the search text and
 * orders it through TableSort into _rows, which the table, the totals line and the CSV export all
 * read. StartAction opens the bar by setting _actionRow and _actionKind, and ConfirmAction calls
 * the matching service method, then closes the bar and reloads. The render tree is built by hand,
 * with a region around each section so every helper can number its frames from zero.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor
{
    /// <summary>
    /// The ITC reversal register. Where posting is allowed it is the <b>decision</b>
    /// queue (approve, reject, correct a posted row); elsewhere pending rows can only
    /// be rejected. GSTR-3B Table 4(B)(1) totals are read from the posted rows.
    /// </summary>
    public class ItcReversalRegister : ComponentBase
    {
        /// <summary>
        /// Used only for the page-side download and theme functions; focusing the root goes through
        /// the ElementReference instead.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private ItcReversalService Itc { get; set; } = default!;

        /// <summary>
        /// Filled by the capture in BuildRenderTree; it can only be focused after the first render,
        /// which is why OnAfterRenderAsync does it rather than OnInitialized.
        /// </summary>
        private ElementReference _root;

        /// <summary>
        /// The list the table, the totals line and the export all read. ReSort replaces it as a
        /// whole rather than editing it.
        /// </summary>
        private List<ItcReversalRow> _rows = new();
        /// <summary>
        /// Lives across reloads, so the clicked column and direction still apply after Load brings
        /// fresh rows.
        /// </summary>
        private readonly TableSort _sort = new();
        /// <summary>Every row the store returned, before the in-page search narrows it.</summary>
        private List<ItcReversalRow> _natural = new();
        /// <summary>
        /// Search text. ReSort trims it, so an empty or spaces-only value shows every row of
        /// _natural.
        /// </summary>
        private string _query = "";
        /// <summary>
        /// Fetched on every Load whatever the filter, but drawn only while _show4b is set.
        /// </summary>
        private List<Table4B1Summary> _summary = new();
        /// <summary>
        /// Comes from PendingCount rather than from _rows, so it counts pending rows even while the
        /// filter shows Posted or Rejected.
        /// </summary>
        private int _pending;

        /// <summary>
        /// Must match the values in FilterOptions and the switch in Load; any other value maps to
        /// no status there. It also appears in the empty-table text and the export file name.
        /// </summary>
        private string _filter = "Pending";            // Pending | Posted | Rejected | All
        private bool _show4b;
        /// <summary>
        /// Both flags start true until Load reads them from the service. They decide which row
        /// buttons appear, and _canPost also picks the success text in ConfirmAction.
        /// </summary>
        private bool _canPost = true;
        private bool _canCorrect = true;
        /// <summary>
        /// Set for the span of ConfirmAction; it disables the confirm button and makes a second
        /// call return at once.
        /// </summary>
        private bool _busy;

        // act on a row — approving posts it, rejecting closes it as not a
        // reversal, reversing undoes a posted one. Exactly one at a time.
        private ItcReversalRow? _actionRow;
        /// <summary>
        /// Picks the title, the button label, which input the bar shows and which service call
        /// runs. Any value other than approve or reject is handled as reverse.
        /// </summary>
        private string _actionKind = "";      // "approve" | "reject" | "reverse"
        private string _reasonText = "";
        /// <summary>
        /// Kept as yyyy-MM, the value format of the HTML month input it feeds; StartAction resets
        /// it for each row.
        /// </summary>
        private string _period = DateTime.Today.ToString("yyyy-MM");
        /// <summary>
        /// _notify carries errors and warnings and _okMsg carries success text. StartAction clears
        /// both, while Load clears only _notify, so a success message survives the reload that
        /// follows it.
        /// </summary>
        private string? _notify, _okMsg;

        /// <summary>
        /// Value is what gets stored in _filter and matched in Load; Label is only what the
        /// dropdown shows.
        /// </summary>
        private static readonly (string Value, string Label)[] FilterOptions =
        {
            ("Pending", "Pending (to review)"),
            ("Posted", "Posted"),
            ("Rejected", "Rejected"),
            ("All", "All"),
        };

        // -- sorting: the sortable columns ------------------------------------
        private static Dictionary<string, Func<ItcReversalRow, IComparable?>> SortKeys => new()
        {
            ["Date"]    = r => r.AdjustmentDate,
            ["Item"]    = r => r.ItemName,
            ["Qty"]     = r => r.Quantity,
            ["Reason"]  = r => r.ReasonLabel,
            ["Taxable"] = r => r.TaxableBasis,
            ["Reverse"] = r => r.TotalReversal,
            ["Period"]  = r => r.ReturnPeriod ?? "",
            ["Status"]  = r => r.StatusLabel,
        };

        /// <summary>Filters the rows the store returned and sorts them the way they
        /// are clicked.</summary>
        private void ReSort()
        {
            // Trimming means a query of only spaces counts as no search.
            var q = _query.Trim();
            IEnumerable<ItcReversalRow> seq = _natural;
            if (q.Length > 0)
                seq = seq.Where(r => r.ItemName.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                                  || (r.ReturnPeriod ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase));
            // Builds a new list in the current sort order; whatever order Apply chooses, the
            // result replaces _rows.
            _rows = _sort.Apply(seq, SortKeys);
        }

        /// <summary>A column header was clicked.</summary>
        private void SortNow(string key) { _sort.By(key, false); ReSort(); }

        /// <summary>
        /// The default arm covers "reverse" and any other kind.
        /// </summary>
        private string ActionTitle => _actionKind switch
        {
            "approve" => "Approve & post this ITC reversal",
            "reject"  => "Reject this ITC reversal",
            _         => "Reverse this posted ITC reversal",
        };

        private string ConfirmLabel => _actionKind switch
        {
            "approve" => "Approve & Post",
            "reject"  => "Reject",
            _         => "Reverse",
        };

        /// <summary>
        /// Loads synchronously, so the first render already shows either the rows or an error in
        /// _notify.
        /// </summary>
        protected override void OnInitialized() => Load();

        protected override async Task OnAfterRenderAsync(bool first)
        {
            // Only on the first render, which gives the root focus so key presses reach OnKey
            // without a click first.
            if (first) await _root.FocusAsync();
        }

        // -- layout -------------------------------------------------------------
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "app stmtapp");
            // tabindex 0 makes the div focusable; without it the onkeydown handler would not
            // receive keys.
            builder.AddAttribute(2, "tabindex", "0");
            builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
            builder.AddElementReferenceCapture(4, el => { _root = el; });

            // Each region gives its helper a separate sequence space, so the helpers can all start
            // numbering at 0 without clashing with the parent's numbers.
            builder.OpenRegion(5);
            RenderTopBar(builder);
            builder.CloseRegion();

            builder.OpenRegion(6);
            RenderFilters(builder);
            builder.CloseRegion();

            builder.OpenRegion(7);
            RenderMessages(builder);
            builder.CloseRegion();

            // The bar appears only while a row is chosen; Cancel, Escape or a successful confirm
            // remove it again.
            if (_actionRow != null)
            {
                builder.OpenRegion(8);
                RenderActionBar(builder, _actionRow);
                builder.CloseRegion();
            }

            builder.OpenRegion(9);
            RenderSummary(builder);
            builder.CloseRegion();

            builder.OpenRegion(10);
            RenderTable(builder);
            builder.CloseRegion();

            // The totals table is added or dropped on each render by this flag alone.
            if (_show4b)
            {
                builder.OpenRegion(11);
                RenderTable4B1(builder);
                builder.CloseRegion();
            }

            builder.CloseElement();
        }

        private void RenderTopBar(RenderTreeBuilder b)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "bar");
            b.AddMarkupContent(2, "<h1>ITC Reversal Register <span class=\"hi\" style=\"color:var(--dim);font-weight:500;font-size:14px\">ITC वापसी</span></h1> ");
            b.AddMarkupContent(3, "<span class=\"chip\">GSTR-3B · Table 4(B)(1)</span> <span class=\"sp\"></span> ");
            b.OpenElement(4, "button");
            b.AddAttribute(5, "class", "tbtn");
            // The handler only calls the page-side theme function; the component keeps no theme
            // state.
            b.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
            b.AddContent(7, "◐");
            b.CloseElement();
            b.CloseElement();
        }

        private void RenderFilters(RenderTreeBuilder b)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "filters");

            b.OpenElement(2, "div");
            b.AddAttribute(3, "class", "fbox");
            b.AddMarkupContent(4, "<span class=\"lbl\">Show</span> ");
            b.OpenElement(5, "select");
            // The select's value is set from _filter. A change stores the new value and reloads
            // from the service, because Itc.List applies the status filter, not ReSort.
            b.AddAttribute(6, "value", _filter);
            b.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // A null value keeps the current filter instead of clearing it.
                _filter = e.Value?.ToString() ?? _filter;
                Load();
            }));
            foreach (var (value, label) in FilterOptions)
            {
                b.OpenElement(8, "option");
                b.AddAttribute(9, "value", value);
                b.AddContent(10, label);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();

            b.AddMarkupContent(11, " <span class=\"sp\" style=\"flex:1\"></span> ");

            b.OpenElement(12, "button");
            b.AddAttribute(13, "class", "tb");
            // Only flips the flag; _summary was already read by Load.
            b.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _show4b = !_show4b; }));
            b.AddContent(15, "Σ Table 4(B)(1)");
            b.CloseElement();

            b.AddMarkupContent(16, " ");

            b.OpenElement(17, "button");
            b.AddAttribute(18, "class", "tb");
            b.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportCsv));
            // The label points to the Ctrl+E shortcut that OnKey handles.
            b.AddMarkupContent(20, "<kbd>Ctrl+E</kbd> Export CSV");
            b.CloseElement();

            b.CloseElement();
        }

        private void RenderMessages(RenderTreeBuilder b)
        {
            // An error and a success message can show at the same time, each in its own box.
            if (_notify != null)
            {
                b.OpenElement(0, "div");
                b.AddAttribute(1, "class", "notify");
                b.AddContent(2, _notify);
                b.CloseElement();
            }
            if (_okMsg != null)
            {
                b.OpenElement(3, "div");
                b.AddAttribute(4, "class", "notify");
                b.AddAttribute(5, "style", "background:var(--ok)");
                b.AddContent(6, _okMsg);
                b.CloseElement();
            }
            // Shown when posting is not allowed here and pending rows exist, since in that mode
            // the rows offer Reject only.
            if (!_canPost && _pending > 0)
            {
                b.AddMarkupContent(7, "<div class=\"notify\" style=\"background:var(--warn-bg);color:var(--warn)\">Confirm GST credit in File GST. Reject a row here only when no reversal is due.</div>");
            }
        }

        private void RenderActionBar(RenderTreeBuilder b, ItcReversalRow row)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "actionbar");
            b.AddAttribute(2, "style", "border:1px solid var(--warn);background:var(--warn-bg);border-radius:10px;padding:12px 14px;margin:8px 0;display:flex;gap:14px;align-items:flex-end;flex-wrap:wrap");

            b.OpenElement(3, "div");
            b.AddAttribute(4, "style", "flex:1;min-width:220px");
            b.OpenElement(5, "div");
            b.AddAttribute(6, "style", "font-weight:700;font-size:13px");
            b.AddContent(7, ActionTitle);
            b.CloseElement();
            b.OpenElement(8, "div");
            b.AddAttribute(9, "style", "font-size:12.5px;color:var(--dim);margin-top:3px");
            b.AddContent(10, row.ItemName);
            b.AddContent(11, " · ");
            // The "0.##" format drops trailing zeros: 2.50 shows as "2.5" and 3.00 as "3".
            b.AddContent(12, row.Quantity.ToString("0.##"));
            b.AddContent(13, " · reverse ");
            b.AddContent(14, Money(row.TotalReversal));
            b.AddContent(15, row.IsEstimated ? " (estimated)" : "");
            b.CloseElement();
            b.CloseElement();

            // Approve asks for the return period; reject and reverse ask for a reason instead.
            if (_actionKind == "approve")
            {
                b.OpenElement(16, "div");
                b.AddAttribute(17, "class", "fbox");
                b.AddMarkupContent(18, "<span class=\"lbl\">GSTR-3B period</span> ");
                b.OpenElement(19, "input");
                b.AddAttribute(20, "type", "month");
                b.AddAttribute(21, "value", _period);
                // Only updates the field without reloading. ConfirmAction sends this value to
                // Approve.
                b.AddAttribute(22, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                {
                    _period = e.Value?.ToString() ?? _period;
                }));
                b.CloseElement();
                b.CloseElement();
            }
            else
            {
                b.OpenElement(23, "div");
                b.AddAttribute(24, "class", "fbox");
                b.AddAttribute(25, "style", "flex:1;min-width:220px");
                b.AddMarkupContent(26, "<span class=\"lbl\">Reason</span> ");
                b.OpenElement(27, "input");
                b.AddAttribute(28, "value", _reasonText);
                b.AddAttribute(29, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                {
                    // A null value becomes an empty reason, which is then passed to Reject or
                    // Reverse unchanged.
                    _reasonText = e.Value?.ToString() ?? string.Empty;
                }));
                b.AddAttribute(30, "placeholder", _actionKind == "reject"
                    ? "why this is not a reversal"
                    : "why the posted reversal is being undone");
                b.CloseElement();
                b.CloseElement();
            }

            b.OpenElement(31, "button");
            b.AddAttribute(32, "class", "tb");
            b.AddAttribute(33, "style", "background:var(--warn);color:#fff;border-color:var(--warn)");
            // Stops a second confirm while the first is running.
            b.AddAttribute(34, "disabled", _busy);
            b.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAction));
            b.AddContent(36, ConfirmLabel);
            b.CloseElement();

            b.AddMarkupContent(37, " ");

            b.OpenElement(38, "button");
            b.AddAttribute(39, "class", "tb");
            // Only hides the bar. The typed reason and period stay until StartAction resets them.
            b.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _actionRow = null; }));
            b.AddContent(41, "Cancel");
            b.CloseElement();

            b.CloseElement();
        }

        private void RenderSummary(RenderTreeBuilder b)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "summary");

            b.OpenElement(2, "span");
            b.AddContent(3, "Showing ");
            b.OpenElement(4, "b");
            // Counts _rows after the search, not everything the store returned.
            b.AddContent(5, _rows.Count);
            b.CloseElement();
            b.AddContent(6, " entries");
            b.CloseElement();

            b.AddMarkupContent(7, " ");

            b.OpenElement(8, "span");
            b.AddContent(9, "Pending ");
            b.OpenElement(10, "b");
            // Adds the warning style only when something is pending.
            b.AddAttribute(11, "class", _pending > 0 ? "warnval" : "");
            b.AddContent(12, _pending);
            b.CloseElement();
            b.CloseElement();

            b.AddMarkupContent(13, " ");

            b.OpenElement(14, "span");
            b.AddContent(15, "Reversal in view ");
            b.OpenElement(16, "b");
            // Sums the rows in view: rows reversing 100.00 and 18.50 show ₹118.50.
            b.AddContent(17, Money(_rows.Sum(r => r.TotalReversal)));
            b.CloseElement();
            b.CloseElement();

            b.CloseElement();
        }

        private void RenderTable(RenderTreeBuilder b)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "wrap");
            b.OpenElement(2, "table");

            b.OpenElement(3, "thead");
            b.OpenElement(4, "tr");
            SortHeader(b, 5, "Date", "Date", left: true);
            SortHeader(b, 6, "Item", "Item", left: true);
            SortHeader(b, 7, "Qty", "Qty", left: false);
            SortHeader(b, 8, "Reason", "Reason", left: true);
            // The ITC column and the tax-split columns are plain markup with no sort key, so they
            // cannot be clicked to sort.
            b.AddMarkupContent(9, "<th class=\"l\">ITC</th>");
            SortHeader(b, 10, "Taxable", "Taxable ₹", left: false);
            b.AddMarkupContent(11, "<th>CGST</th><th>SGST</th><th>IGST</th><th>Cess</th>");
            SortHeader(b, 12, "Reverse", "Reverse ₹", left: false);
            SortHeader(b, 13, "Period", "Period", left: true);
            SortHeader(b, 14, "Status", "Status", left: true);
            b.AddMarkupContent(15, "<th class=\"l\">Action</th>");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(16, "tbody");
            foreach (var r in _rows)
            {
                // Each row sits in its own region so RenderRow can restart its numbering at 0 on
                // every pass.
                b.OpenRegion(17);
                RenderRow(b, r);
                b.CloseRegion();
            }
            b.CloseElement();

            b.CloseElement();

            // The text uses the filter in lower case: "Pending" gives "No pending ITC reversals…".
            if (_rows.Count == 0)
            {
                b.OpenElement(18, "div");
                b.AddAttribute(19, "class", "empty");
                b.AddMarkupContent(20, "<div class=\"big\">Nothing here</div>");
                b.OpenElement(21, "div");
                b.AddContent(22, "No ");
                b.AddContent(23, _filter.ToLower());
                b.AddContent(24, " ITC reversals. Reversals are raised from Stock Adjustment when goods are removed for breakage, expiry, theft, write-off or a free sample.");
                b.CloseElement();
                b.CloseElement();
            }

            b.CloseElement();
        }

        /// <summary>A clickable column header showing the sort mark of its key.</summary>
        private void SortHeader(RenderTreeBuilder b, int seq, string key, string label, bool left)
        {
            // The caller's seq keys the region, so every header reuses 0 to 4 inside it.
            b.OpenRegion(seq);
            b.OpenElement(0, "th");
            // Adds "l" in front of the sort class for left-aligned columns.
            b.AddAttribute(1, "class", left ? "l " + _sort.Class(key) : _sort.Class(key));
            // Each header's lambda captures its own key, so a click sorts by that column.
            b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow(key)));
            b.AddContent(3, label + " ");
            b.AddContent(4, _sort.Mark(key));
            b.CloseElement();
            b.CloseRegion();
        }

        private void RenderRow(RenderTreeBuilder b, ItcReversalRow r)
        {
            b.OpenElement(0, "tr");

            b.OpenElement(1, "td");
            b.AddAttribute(2, "class", "l num dim");
            // Shown as dd-MM-yyyy here, while the export writes yyyy-MM-dd.
            b.AddContent(3, r.AdjustmentDate.ToString("dd-MM-yyyy"));
            b.CloseElement();

            b.OpenElement(4, "td");
            b.AddAttribute(5, "class", "l");
            b.OpenElement(6, "span");
            b.AddAttribute(7, "class", "party");
            b.AddContent(8, r.ItemName);
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(9, "td");
            b.AddAttribute(10, "class", "num");
            b.AddContent(11, r.Quantity.ToString("0.##"));
            b.CloseElement();

            b.OpenElement(12, "td");
            b.AddAttribute(13, "class", "l");
            b.AddContent(14, r.ReasonLabel);
            b.CloseElement();

            b.OpenElement(15, "td");
            b.AddAttribute(16, "class", "l dim");
            b.AddContent(17, r.AvailedLabel);
            b.AddContent(18, r.IsEstimated ? " · est." : "");
            b.CloseElement();

            b.OpenElement(19, "td");
            b.AddAttribute(20, "class", "num dim");
            // Num prints a dash for zero, so empty tax heads read as blanks.
            b.AddContent(21, Num(r.TaxableBasis));
            b.CloseElement();

            b.OpenElement(22, "td");
            b.AddAttribute(23, "class", "num");
            b.AddContent(24, Num(r.Cgst));
            b.CloseElement();

            b.OpenElement(25, "td");
            b.AddAttribute(26, "class", "num");
            b.AddContent(27, Num(r.Sgst));
            b.CloseElement();

            b.OpenElement(28, "td");
            b.AddAttribute(29, "class", "num");
            b.AddContent(30, Num(r.Igst));
            b.CloseElement();

            b.OpenElement(31, "td");
            b.AddAttribute(32, "class", "num");
            b.AddContent(33, Num(r.Cess));
            b.CloseElement();

            b.OpenElement(34, "td");
            b.AddAttribute(35, "class", "num");
            b.OpenElement(36, "b");
            b.AddContent(37, Num(r.TotalReversal));
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(38, "td");
            b.AddAttribute(39, "class", "l num dim");
            // A row with no return period shows an em dash.
            b.AddContent(40, r.ReturnPeriod ?? "—");
            b.CloseElement();

            b.OpenElement(41, "td");
            b.AddAttribute(42, "class", "l");
            // StatusBadge returns a RenderFragment, which is rendered in place inside the cell.
            b.AddContent(43, StatusBadge(r));
            b.CloseElement();

            b.OpenElement(44, "td");
            b.AddAttribute(45, "class", "l");
            // Pending rows get Approve only when posting is allowed, and Reject always. Posted
            // rows get Reverse only when correction is allowed. Rejected rows, and posted rows
            // without correction rights, get a dash.
            if (r.Status == ItcReversalStatus.Pending)
            {
                if (_canPost)
                    RowButton(b, 46, "Approve", () => StartAction(r, "approve"));
                RowButton(b, 47, "Reject", () => StartAction(r, "reject"));
            }
            else if (r.Status == ItcReversalStatus.Posted && _canCorrect)
            {
                RowButton(b, 48, "Reverse", () => StartAction(r, "reverse"));
            }
            else
            {
                b.AddMarkupContent(49, "<span class=\"dim\">—</span>");
            }
            b.CloseElement();

            b.CloseElement();
        }

        /// <summary>A small button in the Action column.</summary>
        private void RowButton(RenderTreeBuilder b, int seq, string text, Action onClick)
        {
            b.OpenRegion(seq);
            b.OpenElement(0, "button");
            b.AddAttribute(1, "class", "tb");
            b.AddAttribute(2, "style", "padding:3px 9px;font-size:12px");
            // Wrapping the Action in an EventCallback makes the component re-render after the
            // click, so the bar opened by StartAction appears.
            b.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            b.AddContent(4, text);
            b.CloseElement();
            b.CloseRegion();
        }

        /// <summary>
        /// Reads _summary only; neither the status filter nor the search touches these totals.
        /// </summary>
        private void RenderTable4B1(RenderTreeBuilder b)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "wrap");
            b.AddAttribute(2, "style", "margin-top:14px");
            b.AddMarkupContent(3, "<div style=\"padding:8px 12px;font-weight:700;font-size:13px\">GSTR-3B Table 4(B)(1) — ITC reversed per return period <span class=\"dim\" style=\"font-weight:500\">(posted only)</span></div>");

            b.OpenElement(4, "table");
            b.AddMarkupContent(5, "<thead><tr><th class=\"l\">Period</th><th>Entries</th><th>CGST ₹</th><th>SGST ₹</th><th>IGST ₹</th><th>Cess ₹</th><th>Total ₹</th></tr></thead>");
            b.OpenElement(6, "tbody");
            foreach (var f in _summary)
            {
                // The same sequence numbers repeat on every pass of the loop, and no keys are set,
                // so rows are matched by position when the list changes.
                b.OpenElement(7, "tr");

                b.OpenElement(8, "td");
                b.AddAttribute(9, "class", "l num");
                b.OpenElement(10, "b");
                b.AddContent(11, f.ReturnPeriod);
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(12, "td");
                b.AddAttribute(13, "class", "num dim");
                b.AddContent(14, f.EntryCount);
                b.CloseElement();

                b.OpenElement(15, "td");
                b.AddAttribute(16, "class", "num");
                b.AddContent(17, Num(f.Cgst));
                b.CloseElement();

                b.OpenElement(18, "td");
                b.AddAttribute(19, "class", "num");
                b.AddContent(20, Num(f.Sgst));
                b.CloseElement();

                b.OpenElement(21, "td");
                b.AddAttribute(22, "class", "num");
                b.AddContent(23, Num(f.Igst));
                b.CloseElement();

                b.OpenElement(24, "td");
                b.AddAttribute(25, "class", "num");
                b.AddContent(26, Num(f.Cess));
                b.CloseElement();

                b.OpenElement(27, "td");
                b.AddAttribute(28, "class", "num");
                b.OpenElement(29, "b");
                b.AddContent(30, Num(f.Total));
                b.CloseElement();
                b.CloseElement();

                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();

            // The empty note is drawn after the closed table, under the header row.
            if (_summary.Count == 0)
                b.AddMarkupContent(31, "<div class=\"empty\"><div>No posted reversals yet.</div></div>");

            b.CloseElement();
        }

        // -- data ---------------------------------------------------------------
        private void Load()
        {
            try
            {
                // The cast on the first arm gives the switch a nullable type, so the default arm
                // can return null, meaning every status.
                var status = _filter switch
                {
                    "Pending"  => (ItcReversalStatus?)ItcReversalStatus.Pending,
                    "Posted"   => ItcReversalStatus.Posted,
                    "Rejected" => ItcReversalStatus.Rejected,
                    _          => null,
                };
                // The list comes first and ReSort runs right after, so _rows reflects the new data
                // under the current search and sort.
                _natural = Itc.List(status);
                ReSort();
                _pending = Itc.PendingCount();
                _canPost = Itc.CanPostHere();
                _canCorrect = Itc.CanCorrectPosted();
                _summary = Itc.Table4B1();
                // Cleared only after every call succeeds. If a later call throws, the fields set
                // before it keep their new values and the rest keep their old ones.
                _notify = null;
            }
            catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not load the register"); }
        }

        /// <summary>Opens the confirmation bar for one row and the intended action.</summary>
        private void StartAction(ItcReversalRow r, string kind)
        {
            _actionRow = r;
            _actionKind = kind;
            _reasonText = "";
            // Suggests the row's own period if it has one, otherwise the current month as yyyy-MM.
            _period = r.ReturnPeriod ?? DateTime.Today.ToString("yyyy-MM");
            // Clears any old messages so they do not sit next to the newly opened bar.
            _okMsg = null; _notify = null;
        }

        private void ConfirmAction()
        {
            // Nothing to confirm without a row, and nothing new starts while a call is still
            // running.
            if (_actionRow == null || _busy) return;
            _busy = true;
            try
            {
                // Calls exactly one service method; reverse is the fallback for any other kind.
                var result = _actionKind switch
                {
                    "approve" => Itc.Approve(_actionRow.Id, _period),
                    "reject"  => Itc.Reject(_actionRow.Id, _reasonText),
                    _         => Itc.Reverse(_actionRow.Id, _reasonText),
                };
                // On failure the error is shown and the bar stays open with its input intact. The
                // early return skips the reload, but finally still clears _busy.
                if (!result.Success) { _notify = result.Error; return; }
                // Built before _actionRow is cleared because it reads the item name. Without
                // posting rights, reject and reverse show a syncing notice instead of a
                // confirmation.
                _okMsg = _actionKind switch
                {
                    "approve" => $"✓ Reversal posted for {_actionRow.ItemName} · period {_period}",
                    "reject"  => _canPost ? $"✓ Reversal rejected for {_actionRow.ItemName}"
                                          : "Decision syncing. This list updates when it reaches Meltedex Cloud.",
                    _         => _canPost ? $"✓ Posted reversal for {_actionRow.ItemName} corrected"
                                          : "Correction syncing. This list updates when it reaches Meltedex Cloud.",
                };
                // Closes the bar and reloads, so the row's new status and the counts appear; the
                // reload clears _notify but keeps _okMsg.
                _actionRow = null;
                Load();
            }
            catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Action failed"); }
            finally { _busy = false; }
        }

        private RenderFragment StatusBadge(ItcReversalRow r) => builder =>
        {
            // Maps each status to a badge class; any status not listed falls to b-late.
            var cls = r.Status switch
            {
                ItcReversalStatus.Pending  => "b-due",
                ItcReversalStatus.Posted   => "b-ok",
                ItcReversalStatus.Rejected => "b-cx",
                _                          => "b-late",
            };
            builder.OpenElement(0, "span"); builder.AddAttribute(1, "class", $"badge {cls}");
            builder.AddContent(2, r.StatusLabel); builder.CloseElement();
        };

        /// <summary>Exports every row on screen.</summary>
        private async Task ExportCsv()
        {
            // Exports _rows, so the current filter, search and sort all carry into the file.
            var csv = new System.Text.StringBuilder();
            csv.AppendLine("Date,Item,Qty,Reason,ITC,Estimated,Taxable,CGST,SGST,IGST,Cess,Reversal,Period,Status");
            // Text fields are quoted with inner quotes doubled, and numbers go through I. For
            // example, 1234.5 is written as "1234.5", not "1,234.50". The flag prints as True or
            // False, and a missing period leaves an empty field.
            foreach (var r in _rows)
                csv.AppendLine($"{r.AdjustmentDate:yyyy-MM-dd},\"{Csv(r.ItemName)}\",{I(r.Quantity)},\"{Csv(r.ReasonLabel)}\",\"{Csv(r.AvailedLabel)}\",{r.IsEstimated},{I(r.TaxableBasis)},{I(r.Cgst)},{I(r.Sgst)},{I(r.Igst)},{I(r.Cess)},{I(r.TotalReversal)},{r.ReturnPeriod},\"{Csv(r.StatusLabel)}\"");
            // Hands the file name, MIME type and CSV text to the page's dalrovioDownload function. The
            // name includes the filter and today's date.
            await JS.InvokeVoidAsync("dalrovioDownload", $"ItcReversalRegister_{_filter}_{DateTime.Today:yyyy-MM-dd}.csv",
                "text/csv", csv.ToString());
        }

        /// <summary>
        /// Doubles every quote, so a"b becomes a""b; the caller adds the surrounding quotes.
        /// </summary>
        private static string Csv(string s) => s.Replace("\"", "\"\"");
        /// <summary>
        /// Invariant culture keeps "." as the decimal point and adds no grouping, whatever the
        /// machine's culture.
        /// </summary>
        private static string I(decimal d) => d.ToString(CultureInfo.InvariantCulture);

        private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

        private async Task OnKey(KeyboardEventArgs e)
        {
            // Ctrl+E works with either letter case. Escape only closes the bar, and only when it
            // is open.
            if (e.CtrlKey && (e.Key == "e" || e.Key == "E")) await ExportCsv();
            else if (e.Key == "Escape" && _actionRow != null) _actionRow = null;
        }

        /// <summary>
        /// en-IN grouping with two decimals: 123456.7 shows as "1,23,456.70"; zero shows as a dash.
        /// </summary>
        private static string Num(decimal d) => d == 0 ? "—" : d.ToString("N2", CultureInfo.GetCultureInfo("en-IN"));
        /// <summary>
        /// Unlike Num, a zero still prints as a number, so 0 shows as "₹0.00".
        /// </summary>
        private static string Money(decimal d) => "₹" + d.ToString("N2", CultureInfo.GetCultureInfo("en-IN"));
    }
}
