/*
 * Renders the purchase return register as a keyboard-driven table and keeps it in step with the
 * period, the find text and the sort order. Every change to the period or the search runs Reload,
 * which queries the service for at most Cap rows, counts all matches, and re-applies the current
 * sort. Column sorting only reorders the loaded rows. The cursor index _cur is shared by the
 * mouse, the arrow keys and the action buttons. View, print, cancel and export are passed to the
 * host bridge by row Id. A caller can ask to open on one return, which is located during
 * initialization and scrolled into view after the first render.
 */
#nullable disable
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor
{
    /// <summary>
    /// Purchase Returns — every return recorded against a purchase bill.
    ///
    /// This is the register: a datasheet of what has been returned, against which bill,
    /// for what, and for how much.
    ///
    /// F2 sets the period (defaults to the current financial year); Ctrl+F is the find box.
    ///
    /// Cancelled returns are KEPT and struck through, and left out of the total.
    /// </summary>
    public class DebitNoteList : ComponentBase, IDisposable
    {
        /// <summary>
        /// Captured on render and focused on the first render, so key presses reach OnKey without a
        /// click.
        /// </summary>
        private ElementReference _root;
        /// <summary>
        /// Count of every match for the period and query from CountSearch, which can exceed the
        /// number of loaded rows.
        /// </summary>
        private int _total;
        /// <summary>
        /// Index into _rows of the highlighted row; Do treats anything outside 0.._rows.Count-1 as
        /// no selection.
        /// </summary>
        private int _cur;
        private int _cancelledCount;
        /// <summary>
        /// True only when the load hit Cap and the server reports more matches, e.g. 2,000 loaded
        /// of 2,500.
        /// </summary>
        private bool _capped;
        /// <summary>
        /// Set while a date box or the find box has focus, so OnKey leaves plain keys to the input.
        /// </summary>
        private bool _typing;
        private DateTime _from;
        private DateTime _to;
        /// <summary>
        /// Row limit passed to every Search call and used to decide _capped.
        /// </summary>
        private const int Cap = 2000;
        /// <summary>
        /// One-shot flag read by OnAfterRenderAsync to scroll the requested row into view.
        /// </summary>
        private bool _revealAfterRender;

        // ———— layout ————

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "app");
            // tabindex makes the container div focusable so it can receive keydown events.
            builder.AddAttribute(2, "tabindex", "0");
            builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
            builder.AddElementReferenceCapture(4, r => _root = r);

            // title bar
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "bar");
            builder.AddMarkupContent(7, "<h1>Purchase Returns <span class=\"hi\" style=\"color:var(--dim);font-weight:500;font-size:14px\">खरीद वापसी</span></h1>\n    <span class=\"sp\"></span>\n    ");
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "class", "tbtn");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
            builder.AddMarkupContent(11, "◐");
            builder.CloseElement();
            builder.CloseElement();

            // filters
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "filters");

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "fbox");
            builder.AddMarkupContent(16, "<span class=\"lbl\">From <span class=\"k\">F2</span></span>\n      ");
            builder.OpenComponent<DateBox>(17);
            // F2 focuses this box through this id.
            builder.AddComponentParameter(18, "id", "returnFrom");
            builder.AddComponentParameter(19, "Value", _from.ToString("yyyy-MM-dd"));
            // The raw input string goes to SetFrom, which ignores values that do not parse.
            builder.AddComponentParameter(20, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetFrom(e.Value?.ToString())));
            // While a date box has focus, _typing suppresses the navigation keys in OnKey.
            builder.AddComponentParameter(21, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => _typing = true));
            builder.AddComponentParameter(22, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => _typing = false));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n    ");

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "fbox");
            builder.AddMarkupContent(26, "<span class=\"lbl\">To</span>\n      ");
            builder.OpenComponent<DateBox>(27);
            builder.AddComponentParameter(28, "Value", _to.ToString("yyyy-MM-dd"));
            builder.AddComponentParameter(29, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetTo(e.Value?.ToString())));
            builder.AddComponentParameter(30, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => _typing = true));
            builder.AddComponentParameter(31, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => _typing = false));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(32, "\n    ");

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "fbox");
            builder.AddMarkupContent(35, "<span class=\"lbl\">Find <span class=\"k\">Ctrl+F</span></span>\n      ");
            builder.OpenElement(36, "input");
            builder.AddAttribute(37, "id", "findBox");
            builder.AddAttribute(38, "class", "wide");
            builder.AddAttribute(39, "placeholder", "return no. or supplier…");
            // Bound one way: oninput writes _query back, and clearing it with Esc re-renders the
            // box empty.
            builder.AddAttribute(40, "value", _query);
            builder.AddAttribute(41, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => _typing = true));
            builder.AddAttribute(42, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => _typing = false));
            builder.AddAttribute(43, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // Every keystroke runs a full Reload with the new text; a null value becomes an
                // empty query.
                _query = e.Value?.ToString() ?? string.Empty;
                Reload();
            }));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // summary
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "summary");
            builder.OpenElement(46, "span");
            builder.AddContent(47, "Showing ");
            builder.OpenElement(48, "b");
            // Loaded rows against all matches; the two differ only when the load was capped.
            builder.AddContent(49, _rows.Count);
            builder.CloseElement();
            builder.AddContent(50, " of ");
            builder.OpenElement(51, "b");
            builder.AddContent(52, _total);
            builder.CloseElement();
            builder.AddContent(53, " returns in period");
            builder.CloseElement();
            builder.AddMarkupContent(54, "\n    ");
            builder.OpenElement(55, "span");
            builder.AddContent(56, "Total ");
            builder.OpenElement(57, "b");
            // LiveTotal covers only the loaded rows, so a capped load shows the total of the first
            // Cap rows.
            builder.AddContent(58, Money(LiveTotal));
            builder.CloseElement();
            builder.CloseElement();
            // Counts cancelled rows among the loaded rows only.
            if (_cancelledCount > 0)
            {
                builder.OpenElement(59, "span");
                builder.AddAttribute(60, "class", "warn");
                builder.AddContent(61, _cancelledCount);
                builder.AddContent(62, " cancelled excluded");
                builder.CloseElement();
            }
            if (_capped)
            {
                builder.OpenElement(63, "span");
                builder.AddAttribute(64, "class", "warn");
                builder.AddContent(65, "first ");
                builder.AddContent(66, _rows.Count);
                builder.AddContent(67, " of ");
                builder.AddContent(68, _total);
                builder.AddContent(69, " — narrow the dates");
                builder.CloseElement();
            }
            builder.CloseElement();

            // register
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "wrap");
            builder.OpenElement(72, "table");
            // Seven columns, one for each header cell and each row cell below.
            builder.AddMarkupContent(73, "<colgroup><col class=\"c-date\"><col class=\"c-no\"><col><col class=\"c-no\"><col class=\"c-amt\"><col class=\"c-status\"><col></colgroup>\n      ");
            builder.OpenElement(74, "thead");
            builder.OpenElement(75, "tr");

            builder.OpenElement(76, "th");
            // The column keys passed to _sort here must match the keys in SortKeys for the click
            // to sort anything.
            builder.AddAttribute(77, "class", "l " + _sort.Class("Date"));
            builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow("Date")));
            builder.AddContent(79, "Date ");
            builder.AddContent(80, _sort.Mark("Date"));
            builder.CloseElement();

            builder.OpenElement(81, "th");
            builder.AddAttribute(82, "class", "l " + _sort.Class("No"));
            builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow("No")));
            builder.AddContent(84, "Return No ");
            builder.AddContent(85, _sort.Mark("No"));
            builder.CloseElement();

            builder.OpenElement(86, "th");
            builder.AddAttribute(87, "class", "l " + _sort.Class("Party"));
            builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow("Party")));
            builder.AddContent(89, "Supplier ");
            builder.AddContent(90, _sort.Mark("Party"));
            builder.CloseElement();
            builder.AddMarkupContent(91, "\n        ");

            builder.OpenElement(92, "th");
            builder.AddAttribute(93, "class", "l " + _sort.Class("Bill"));
            builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow("Bill")));
            builder.AddContent(95, "Against Bill ");
            builder.AddContent(96, _sort.Mark("Bill"));
            builder.CloseElement();

            builder.OpenElement(97, "th");
            builder.AddAttribute(98, "class", _sort.Class("Amount"));
            builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow("Amount")));
            builder.AddMarkupContent(100, "Amount ₹ ");
            builder.AddContent(101, _sort.Mark("Amount"));
            builder.CloseElement();

            builder.OpenElement(102, "th");
            builder.AddAttribute(103, "class", "l " + _sort.Class("Status"));
            builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow("Status")));
            builder.AddContent(105, "Status ");
            builder.AddContent(106, _sort.Mark("Status"));
            builder.CloseElement();

            builder.OpenElement(107, "th");
            builder.AddAttribute(108, "class", "l " + _sort.Class("Reason"));
            builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow("Reason")));
            builder.AddContent(110, "Reason / Note ");
            builder.AddContent(111, _sort.Mark("Reason"));
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(112, "\n      ");

            builder.OpenElement(113, "tbody");
            // Rows render in display order, so row ids follow the sorted position, not the server
            // order.
            for (var i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                // The for loop shares one variable i across iterations, so each closure captures
                // its own copy in idx; capturing i would make every row act on _rows.Count.
                var idx = i;
                // Exact string match; any other status counts as live for the strike-through, the
                // badge and the total.
                var cancelled = row.Status == "Cancelled";

                builder.OpenElement(114, "tr");
                // OnAfterRenderAsync scrolls to a row by this id, built from the same index as
                // _cur.
                builder.AddAttribute(115, "id", "debitNoteRow-" + idx);
                builder.AddAttribute(116, "class", idx == _cur ? "cur" : "");
                builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _cur = idx));
                builder.AddAttribute(118, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewRow(idx)));
                // The reason doubles as the hover tooltip for the whole row.
                builder.AddAttribute(119, "title", row.Reason);

                builder.OpenElement(120, "td");
                builder.AddAttribute(121, "class", "l num");
                builder.AddContent(122, row.Date.ToString("dd-MM-yyyy"));
                builder.CloseElement();

                builder.OpenElement(123, "td");
                builder.AddAttribute(124, "class", "l num " + (cancelled ? "strike" : ""));
                builder.OpenElement(125, "button");
                builder.AddAttribute(126, "type", "button");
                builder.AddAttribute(127, "class", "idlink");
                // Stops the click and the double-click from bubbling to the row's own handlers,
                // since this handler already sets _cur and opens the note on the first click.
                builder.AddEventStopPropagationAttribute(128, "onclick", true);
                builder.AddEventStopPropagationAttribute(175, "ondblclick", true);
                builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) =>
                {
                    if (e.Detail > 1) return;
                    _cur = idx;
                    ViewRow(idx);
                }));
                builder.AddAttribute(130, "title", "Open · यह नोट खोलें");
                builder.AddContent(131, row.Number);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(132, "td");
                builder.AddAttribute(133, "class", "l");
                builder.OpenElement(134, "span");
                builder.AddAttribute(135, "class", "party");
                builder.AddContent(136, row.Party);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(137, "td");
                builder.AddAttribute(138, "class", "l num dim");
                builder.AddContent(139, row.AgainstBill);
                builder.CloseElement();

                builder.OpenElement(140, "td");
                builder.AddAttribute(141, "class", "num " + (cancelled ? "strike" : ""));
                builder.OpenElement(142, "b");
                builder.AddContent(143, Money(row.Amount));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(144, "td");
                builder.AddAttribute(145, "class", "l");
                builder.AddContent(146, StatusBadge(row.Status));
                builder.CloseElement();

                builder.OpenElement(147, "td");
                builder.AddAttribute(148, "class", "l dim");
                // A null or blank reason shows as a dash; SortKeys sorts a null reason as an empty
                // string.
                builder.AddContent(149, string.IsNullOrWhiteSpace(row.Reason) ? "—" : row.Reason);
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            if (_rows.Count == 0)
            {
                // Shown below the empty table whenever no rows loaded, including after a failed
                // load.
                builder.AddMarkupContent(150, "<div class=\"empty\"><div class=\"big\">No returns match</div>\n          <div>Widen the dates with <kbd>F2</kbd>, or clear the search with <kbd>Esc</kbd>.</div></div>");
            }
            builder.CloseElement();

            // action keys
            builder.OpenElement(151, "div");
            builder.AddAttribute(152, "class", "keys");

            builder.OpenElement(153, "button");
            builder.AddAttribute(154, "class", "hot");
            builder.AddAttribute(155, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Do("view")));
            builder.AddMarkupContent(156, "<span>👁</span> View <span class=\"hi\">देखें</span> <kbd>Enter</kbd>");
            builder.CloseElement();
            builder.AddMarkupContent(157, "\n    ");

            builder.OpenElement(158, "button");
            builder.AddAttribute(159, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Do("print")));
            builder.AddMarkupContent(160, "<span>🖨</span> Print (A4) <kbd>Ctrl+P</kbd>");
            builder.CloseElement();
            builder.AddMarkupContent(161, "\n    ");

            builder.OpenElement(162, "button");
            // Blazor omits a false disabled attribute, so the button is enabled only with Delete
            // permission on PurchaseInvoice; Do checks the same permission again.
            builder.AddAttribute(163, "disabled", !Session.Can("PurchaseInvoice", PermissionAction.Delete));
            builder.AddAttribute(164, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Do("cancel")));
            builder.AddAttribute(165, "style", "border-color:var(--danger);color:var(--danger)");
            builder.AddMarkupContent(166, "<span>✖</span> Cancel Return");
            builder.CloseElement();
            builder.AddMarkupContent(167, "\n    ");

            builder.OpenElement(168, "button");
            // Export runs on the server-side query, not on the rows shown, so sort order is not
            // passed.
            builder.AddAttribute(169, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportExcel));
            builder.AddMarkupContent(170, "<span>⬇</span> Excel <kbd>Ctrl+E</kbd>");
            builder.CloseElement();
            builder.AddMarkupContent(171, "\n    <span class=\"sp\"></span>\n    ");

            builder.OpenElement(172, "span");
            builder.AddAttribute(173, "class", "chip");
            // Single status line written by Do, ExportExcel, Esc and load failures; each message
            // replaces the last.
            builder.AddContent(174, _statusMsg);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // ———— Sales-master bridge wiring ————

        [Parameter] public BlazorHostBridge Host { get; set; }

        // ———— sortable columns ————

        private static Dictionary<string, Func<Row, IComparable>> SortKeys => new()
        {
            ["Date"] = r => r.Date,
            ["No"] = r => r.Number,
            ["Party"] = r => r.Party,
            ["Bill"] = r => r.AgainstBill,
            ["Amount"] = r => r.Amount,
            ["Status"] = r => r.Status,
            ["Reason"] = r => r.Reason ?? "",
        };

        /// <summary>
        /// SortKeys is an expression-bodied property, so each call builds a fresh dictionary.
        /// ReSort always starts from _natural, never from _rows, so repeated sorts never compound.
        /// </summary>
        private void ReSort() => _rows = _sort.Apply(_natural, SortKeys);

        /// <summary>
        /// Whatever row was highlighted, the cursor moves to the top after a sort, or to -1 when
        /// nothing is loaded.
        /// </summary>
        private void SortNow(string key)
        {
            _sort.By(key);
            ReSort();
            _cur = _rows.Count > 0 ? 0 : -1;
        }

        // ———— injected services ————

        [Inject] private IJSRuntime JS { get; set; }
        /// <summary>
        /// Provides the financial year for the default period and the permission check for cancel.
        /// </summary>
        [Inject] private AppSession Session { get; set; }
        [Inject] private DebitNoteService Notes { get; set; }

        // ———— display row ————

        private record Row(int Id, string Number, DateTime Date, string Party, string AgainstBill, decimal Amount, string Status, string Reason);

        /// <summary>
        /// Rows in display order; _natural keeps the order the server returned.
        /// </summary>
        private List<Row> _rows = new();

        // Sort state, and the unsorted page the server handed back. We sort a copy of that page for
        // display — sorting only ever reorders what is already loaded, so it asks the server for
        // nothing and can never conflict with the find box or the date fields.
        private readonly TableSort _sort = new();
        private List<Row> _natural = new();
        private string _query = "";
        private string _statusMsg = "";

        /// <summary>
        /// Example: loaded rows of ₹500 Posted, ₹300 Cancelled and ₹200 Posted give ₹700.
        /// </summary>
        private decimal LiveTotal => _rows.Where(r => r.Status != "Cancelled").Sum(r => r.Amount);

        // ———— lifecycle ————

        protected override void OnInitialized()
        {
            // With no current financial year the period falls back to the last three months up to
            // today.
            _from = Session.CurrentFinancialYear?.StartDate ?? DateTime.Today.AddMonths(-3);
            _to = Session.CurrentFinancialYear?.EndDate ?? DateTime.Today;

            // A period handed over by another report is used instead. Checked before the first
            // query so it doesn't run for the financial year at all when a period is waiting.
            var handoff = ReportPeriodHandoff.Take("purchasereturnlist");
            // The handoff replaces both dates together.
            if (handoff != null) (_from, _to) = handoff.Value;

            // Subscribed before the first load and removed in Dispose, so the host can ask for a
            // reload at any later time.
            Host.ReloadRequested += OnHostReload;
            Reload();

            // A caller may ask to open on a given return, which can lie outside the current
            // period or beyond the first 2,000 rows. A row that never renders cannot be focused.
            var wanted = Host?.InitialRecordId;
            if (wanted.HasValue)
            {
                // Searches the loaded rows only, in display order, so the index is ready to use as
                // _cur.
                var at = _rows.FindIndex(r => r.Id == wanted.Value);

                // Not among the loaded rows — narrow the period to the return's own date and look
                // again, rather than opening on the wrong row.
                if (at < 0 && Host.InitialRecordDate is DateTime d)
                {
                    // A single-day period on the return's date; the date boxes then show that
                    // date.
                    _from = _to = d;
                    Reload();
                    at = _rows.FindIndex(r => r.Id == wanted.Value);
                }

                // If the return is still not found, the cursor stays where Reload left it and
                // nothing is scrolled.
                if (at >= 0)
                {
                    _cur = at;
                    _revealAfterRender = true;
                }
            }
        }

        /// <summary>
        /// Unhooks the host event, so the host no longer calls into a removed component.
        /// </summary>
        public void Dispose() => Host.ReloadRequested -= OnHostReload;

        /// <summary>
        /// The host event does not come from a UI event, so the reload is run through InvokeAsync
        /// and a re-render is requested by hand.
        /// </summary>
        private void OnHostReload() => InvokeAsync(() => { Reload(); StateHasChanged(); });

        protected override async Task OnAfterRenderAsync(bool first)
        {
            // Focus goes to the container only on the first render, so later renders don't steal
            // focus from the find or date boxes.
            if (first) await _root.FocusAsync();

            // Focus the row the caller asked for, once, after it has actually been rendered —
            // scrollIntoView is a no-op against a row that doesn't exist yet.
            if (_revealAfterRender)
            {
                _revealAfterRender = false;
                // The JS function is given the row id built from _cur, the index set in
                // OnInitialized.
                await JS.InvokeVoidAsync("dalrovioScrollIntoView", $"debitNoteRow-{_cur}");
            }
        }

        private void Reload()
        {
            try
            {
                // A blank or whitespace query is sent as null; any other query is trimmed before
                // it is sent.
                var q = string.IsNullOrWhiteSpace(_query) ? null : _query.Trim();
                var rows = Notes.Search(_from, _to, q, Cap)
                             .Select(n => new Row(n.Id, n.Number, n.Date, n.Party, n.AgainstBill, n.Amount, n.Status, n.Reason))
                             .ToList();
                _total = Notes.CountSearch(_from, _to, q);
                _rows = rows;
                // Example: Cap 2,000, 2,000 rows loaded, total 2,500 gives true; 1,200 loaded of
                // 1,200 gives false.
                _capped = _rows.Count >= Cap && _total > _rows.Count;
                _cancelledCount = _rows.Count(r => r.Status == "Cancelled");
                // Keeps the server order before ReSort replaces _rows with the sorted list.
                _natural = _rows;
                ReSort();
                // Pulls the cursor back when the new result is shorter; with no rows it becomes 0,
                // which Do still rejects as out of range.
                if (_cur >= _rows.Count) _cur = Math.Max(0, _rows.Count - 1);
            }
            catch (Exception ex) { _statusMsg = UiErrorReporter.Report(ex, "Load failed"); }
        }

        /// <summary>
        /// An unparsable date leaves the period as it was and runs no query.
        /// </summary>
        private void SetFrom(string s) { if (TryDate(s, out var d)) { _from = d; Reload(); } }
        private void SetTo(string s) { if (TryDate(s, out var d)) { _to = d; Reload(); } }
        /// <summary>
        /// Parsed with the invariant culture, so the result does not depend on the machine's
        /// regional settings.
        /// </summary>
        private static bool TryDate(string s, out DateTime d) => DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d);

        /// <summary>
        /// Used by double-click and the number button; it sets the cursor first so Do acts on the
        /// clicked row.
        /// </summary>
        private void ViewRow(int i) { _cur = i; Do("view"); }

        /// <summary>
        /// Permission is checked before selection, so a user without rights gets the permission
        /// message even with no row selected.
        /// </summary>
        private void Do(string action)
        {
            // Only cancel is gated; view and print need only a selected row.
            if (action == "cancel" && !Session.Can("PurchaseInvoice", PermissionAction.Delete))
            { _statusMsg = "No permission to cancel returns"; return; }
            if (_cur < 0 || _cur >= _rows.Count) { _statusMsg = "Select a return first"; return; }
            var r = _rows[_cur];
            switch (action)
            {
                case "view":
                    _statusMsg = "Opening " + r.Number;
                    // The register passes only the row's Id; opening the return is left to the
                    // host.
                    Host.RequestView(r.Id);
                    break;

                case "print":
                    _statusMsg = "Printing " + r.Number;
                    Host.RequestPrintA4(r.Id);
                    break;

                // Cancel sets no status message here.
                case "cancel":
                    Host.RequestCancel(r.Id);
                    break;
            }
        }

        private void ExportExcel()
        {
            // Sends the period and the trimmed find text, or null when blank, with state "all".
            Host.RequestExport(new SalesExportRequest(
                _from, _to,
                Text: string.IsNullOrWhiteSpace(_query) ? null : _query.Trim(),
                Filter: "all"));
            _statusMsg = "Exported to Excel";
        }

        /// <summary>
        /// Theme switching is handled in script; no component state changes.
        /// </summary>
        private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

        // ———— keyboard ————

        private async Task OnKey(KeyboardEventArgs e)
        {
            // The pattern "is "f" or "F"" binds to e.Key alone, so Ctrl is required for either
            // case. These shortcuts come before the _typing check and work even inside an input.
            if (e.CtrlKey && e.Key is "f" or "F") { await JS.InvokeVoidAsync("dalrovioFocus", "findBox"); return; }
            // Moves focus to the From date box, whose id is set in BuildRenderTree.
            if (e.Key == "F2") { await JS.InvokeVoidAsync("dalrovioFocus", "returnFrom"); return; }
            if (e.CtrlKey && e.Key is "p" or "P") { Do("print"); return; }
            if (e.CtrlKey && e.Key is "e" or "E") { ExportExcel(); return; }

            // While typing, arrows, Home, End and Enter stay with the input instead of moving the
            // cursor.
            if (_typing)
            {
                // Esc clears the find box — only when there is something to clear, so a stray
                // Escape on an empty box doesn't cost a query round-trip.
                if (e.Key == "Escape" && !string.IsNullOrEmpty(_query)) { _query = ""; Reload(); _statusMsg = "Search cleared"; }
                // Every other key while typing is left to the input.
                return;
            }
            switch (e.Key)
            {
                // PageDown and PageUp move one row, like the arrows. Example: 10 rows, cursor on 9
                // stays on 9; with no rows the result is -1.
                case "ArrowDown": case "PageDown": _cur = Math.Min(_rows.Count - 1, _cur + 1); break;
                case "ArrowUp": case "PageUp": _cur = Math.Max(0, _cur - 1); break;
                case "Home": _cur = 0; break;
                // With no rows this sets -1, which Do treats as no selection.
                case "End": _cur = _rows.Count - 1; break;
                case "Enter": Do("view"); break;
                // Outside an input, Esc clears a non-empty search the same way as inside the find
                // box.
                case "Escape":
                    if (!string.IsNullOrEmpty(_query)) { _query = ""; Reload(); _statusMsg = "Search cleared"; }
                    break;
            }
        }

        // ———— view helpers ————

        private RenderFragment StatusBadge(string status) => builder =>
        {
            // 2-state badge: Posted (green) / Cancelled (red).
            var (label, css) = status switch
            {
                "Cancelled" => ("Cancelled", "b-cx"),
                _ => ("Posted", "b-ok"),
            };
            // Any status other than "Cancelled", including null, falls to the Posted badge.
            builder.OpenElement(0, "span"); builder.AddAttribute(1, "class", "badge " + css);
            builder.AddContent(2, label); builder.CloseElement();
        };

        /// <summary>
        /// N0 rounds to whole rupees, and en-IN groups digits in the Indian style, e.g. 1234567.4
        /// gives "₹12,34,567".
        /// </summary>
        private static string Money(decimal d) => "₹" + d.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("en-IN"));
    }
}
