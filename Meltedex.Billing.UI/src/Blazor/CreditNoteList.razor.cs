/*
 * Shows one period's sales returns as a keyboard-driven table and sends every action on a selected
 * return to the host bridge. Reload is the only data path. It queries the note service with the
 * From/To dates, the trimmed search and Cap, counts the uncapped matches, and re-applies the
 * chosen column sort. Date edits, typing, Escape and host refreshes all end there. _cur is the
 * shared selection index into the sorted _rows: navigation keys, clicks and sorting move it, and
 * Do reads it for view, print and cancel. Rendering is built by hand with RenderTreeBuilder, and
 * the row ids written there are what the post-render scroll looks for.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// Owns the Return List: the filter strip, the sortable RETURN table and
/// the Return action bar.
///
/// Status is “Posted” / “Cancelled”. Cancelled rows stay in the list
/// (a return doesn't un-happen) but are struck through and left out of
/// the total in the summary — that exclusion is the whole point of the
/// muted row. The total is computed live from the rows in memory rather
/// than re-querying: a void is instant, no flash.
/// </summary>
public class CreditNoteList : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private CreditNoteService Notes { get; set; } = null!;
    /// <summary>
    /// Supplied by the embedding host. The list subscribes to its ReloadRequested in OnInitialized,
    /// unsubscribes in Dispose, and sends view, print, cancel and export requests through it.
    /// </summary>
    [Parameter] public BlazorHostBridge Host { get; set; } = null!;

    /// <summary>
    /// One return flattened from the service result. Status is compared with the literal
    /// "Cancelled" for the strike-through, the badge, the cancelled count and the total, so any
    /// other value is treated as posted.
    /// </summary>
    private record Row(int Id, string Number, DateTime Date,
        string Party, string AgainstBill, decimal Amount, string Status,
        string? Reason);

    private ElementReference _root;
    private List<Row> _rows = new();
    private readonly Meltedex.Billing.UI.Common.TableSort _sort = new();
    /// <summary>
    /// The rows in the order the service returned them. ReSort always starts from this list, and
    /// _rows is the sorted result that the table, _cur and the summary read.
    /// </summary>
    private List<Row> _natural = new();
    /// <summary>
    /// _total is the service's match count without Cap. _cur indexes _rows and is -1 when nothing
    /// can be selected. _cancelledCount is counted over the loaded rows only.
    /// </summary>
    private int _total, _cur, _cancelledCount;
    private bool _capped;
    private string _query = "";
    private bool _typing;
    private string _statusMsg = "";

    /// <summary>
    /// Maps each SortHeader key to the value compared for that column, so these keys must match the
    /// ones passed to SortHeader. Reason falls back to an empty string so rows without a note still
    /// compare. Because the property is expression-bodied, the map is built anew on each access.
    /// </summary>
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
    private void ReSort()
    {
        _rows = _sort.Apply(_natural, SortKeys);
    }

    /// <summary>
    /// Changes the sort column or direction through _sort and re-sorts. It then puts the cursor
    /// back on the first row, because the old index would now point at a different return. An empty
    /// list gives -1.
    /// </summary>
    private void SortNow(string key)
    {
        _sort.By(key);
        ReSort();
        _cur = _rows.Count > 0 ? 0 : -1;
    }

    private DateTime _from, _to;
    /// <summary>
    /// Upper bound on the rows fetched per load. A larger period shows a warning in the summary
    /// instead of more rows.
    /// </summary>
    private const int Cap = 2000;

    /// <summary>Live summary total — Cancelled rows excluded.</summary>
    private decimal LiveTotal =>
        _rows.Where(r => r.Status != "Cancelled").Sum(r => r.Amount);

    protected override void OnInitialized()
    {
        // The default period is the session's financial year. With no current year it falls back
        // to the last three months up to today.
        _from = Session.CurrentFinancialYear?.StartDate ?? DateTime.Today.AddMonths(-3);
        _to = Session.CurrentFinancialYear?.EndDate ?? DateTime.Today;

        // A report screen may hand over its own From/To for this list.
        // Without a handoff this stays the FY default.
        if (Meltedex.Billing.UI.Common.ReportPeriodHandoff.Take("returnlist") is { } handoff)
            (_from, _to) = handoff;

        // Paired with the unsubscribe in Dispose, so the host does not keep calling into a
        // disposed list.
        Host.ReloadRequested += OnHostReload;
        Reload();

        if (Host?.InitialRecordId is { } wanted)
        {
            // Outside the loaded From→To window the grid can't scroll
            // to the wanted return. Move to the date hint first, then
            // reveal.
            var idx = _rows.FindIndex(r => r.Id == wanted);
            if (idx < 0 && Host.InitialRecordDate is { } d)
            {
                // Collapses the period to the single hint day so that the wanted return falls
                // inside the window. The wanted id is then searched again among that day's
                // returns.
                _to = _from = d;
                Reload();
                idx = _rows.FindIndex(r => r.Id == wanted);
            }
            if (idx >= 0)
            {
                _cur = idx;
                // Scrolling needs the row element in the page, and it exists only after the next
                // render, so the reveal waits for OnAfterRenderAsync.
                _revealAfterRender = true;
            }
        }
    }

    public void Dispose() => Host.ReloadRequested -= OnHostReload;

    /// <summary>Post or Cancel changed the register from outside — the
    /// host routes it here so the list is already current when the
    /// operator gets back.</summary>
    private void OnHostReload() => InvokeAsync(() => { Reload(); StateHasChanged(); });

    // ---------------------------------------------------------------
    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Focusing the root div on the first render lets its onkeydown receive arrow keys and
        // shortcuts without a click first. The tabindex of 0 on that div is what makes it
        // focusable.
        if (first) await _root.FocusAsync();
        if (_revealAfterRender)
        {
            _revealAfterRender = false;
            // The element id matches the creditNoteRow-{index} ids written for each table row, so
            // _cur must still index the sorted _rows at this point.
            await JS.InvokeVoidAsync("dalrovioScrollIntoView", $"creditNoteRow-{_cur}");
        }
    }

    /// <summary>
    /// Set only when an initial record was found. It is cleared before the JS call so the scroll
    /// runs once rather than after every later render.
    /// </summary>
    private bool _revealAfterRender;

    private void Reload()
    {
        // When the service throws, the error reporter's text goes to the status chip. If Search
        // itself fails, the previous rows stay on screen.
        try
        {
            // The search joins the period instead of replacing it; Cap
            // bounds the set. Widening the dates to *find* a return stays
            // the From/To fields' job.
            var q = string.IsNullOrWhiteSpace(_query) ? null : _query.Trim();
            // A blank or whitespace-only search is sent as null, so the service filters by period
            // alone; otherwise the trimmed text is sent.
            var rows = Notes.Search(_from, _to, q, Cap)
                .Select(n => new Row(n.Id, n.Number, n.Date, n.Party,
                    n.AgainstBill, n.Amount, n.Status, n.Reason))
                .ToList();
            // Uses the same period and search but no Cap. This count is what the "Showing x of y"
            // line and the cap warning compare against.
            _total = Notes.CountSearch(_from, _to, q);
            _rows = rows;
            // Capped only when the cap was reached and more matches exist. For example, 2000 rows
            // loaded with 2350 matching is capped, while exactly 2000 matching is not.
            _capped = _rows.Count >= Cap && _total > _rows.Count;
            // Counted from the loaded rows, so when the list is capped both this count and
            // LiveTotal cover only the rows on screen.
            _cancelledCount = _rows.Count(r => r.Status == "Cancelled");
            // Search / period / refresh keeps the chosen column order.
            _natural = _rows;
            ReSort();
            // Keeps the cursor in range after the list shrinks: a cursor of 10 over a 4-row result
            // becomes 3. An empty result gives 0, which Do's range check rejects.
            if (_cur >= _rows.Count) _cur = Math.Max(0, _rows.Count - 1);
        }
        catch (Exception ex) { _statusMsg = Meltedex.Billing.UI.Common.UiErrorReporter.Report(ex, "Load failed"); }
    }

    /// <summary>
    /// Each date field reloads only when the text parses. An empty or malformed value leaves both
    /// the period and the list unchanged.
    /// </summary>
    private void SetFrom(string? s) { if (TryDate(s, out var d)) { _from = d; Reload(); } }
    private void SetTo(string? s) { if (TryDate(s, out var d)) { _to = d; Reload(); } }
    /// <summary>
    /// The invariant culture matches the yyyy-MM-dd text that DateFilter writes into the date
    /// boxes, so parsing does not depend on the machine's regional format.
    /// </summary>
    private static bool TryDate(string? s, out DateTime d) =>
        DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out d);

    // ---------------------------------------------------------------
    // Actions
    // ---------------------------------------------------------------

    private void ViewRow(int i) { _cur = i; Do("view"); }

    private void Do(string action)
    {
        // The list keeps its own check on the destructive action.
        if (action == "cancel" && !Session.Can("SalesInvoice", PermissionAction.Edit))
        {
            _statusMsg = "No permission to cancel returns";
            return;
        }

        // This check comes after the permission test, so a cancel without permission reports the
        // permission message even when no row is selected.
        if (_cur < 0 || _cur >= _rows.Count)
        {
            _statusMsg = "Select a return first";
            return;
        }
        var r = _rows[_cur];
        switch (action)
        {
            case "view":
                // View hands the return to the host, which opens it in
                // view mode.
                _statusMsg = "Opening " + r.Number;
                Host.RequestView(r.Id);
                break;
            case "print":
                _statusMsg = "Printing " + r.Number;
                Host.RequestPrintA4(r.Id);
                break;
            case "cancel":
                // No status text is set for cancel. The list itself changes only when the host
                // raises ReloadRequested and Reload runs.
                Host.RequestCancel(r.Id);
                break;
        }
    }

    private void ExportExcel()
    {
        // The export uses the same period and search as the list.
        var q = string.IsNullOrWhiteSpace(_query) ? null : _query.Trim();
        // Only the period and the search travel to the host. The column sort, the cap and the
        // selected row play no part in the export.
        Host.RequestExport(new SalesExportRequest(
            _from, _to, q, "all", null, null, null, null, null));
        // The message is set as soon as the request is handed to the host.
        _statusMsg = "Exported to Excel";
    }

    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    private async Task OnKey(KeyboardEventArgs e)
    {
        // Ctrl+F, F2, Ctrl+P and Ctrl+E are handled before the typing check, so they work even
        // while focus is in the search box or a date box. Letters are tested in both cases because
        // Key reflects Shift and Caps Lock.
        var ctrl = e.CtrlKey;
        if (ctrl && (e.Key == "f" || e.Key == "F")) { await JS.InvokeVoidAsync("dalrovioFocus", "findBox"); return; }
        if (e.Key == "F2") { await JS.InvokeVoidAsync("dalrovioFocus", "returnFrom"); return; }
        if (ctrl && (e.Key == "p" || e.Key == "P")) { Do("print"); return; }
        if (ctrl && (e.Key == "e" || e.Key == "E")) { ExportExcel(); return; }
        // While an input has focus, navigation keys are left to the input so that arrows and
        // Home/End edit the text. Only Escape is acted on here, and only to clear a non-empty
        // search.
        if (_typing)
        {
            if (e.Key == "Escape" && !string.IsNullOrEmpty(_query))
            { _query = ""; Reload(); _statusMsg = "Search cleared"; }
            return;
        }
        switch (e.Key)
        {
            // The page keys move a single row, like the arrows. On an empty list Math.Min gives -1
            // here, End gives -1 and Home gives 0; in every case Do's range check stops any
            // action.
            case "ArrowDown": case "PageDown": _cur = Math.Min(_rows.Count - 1, _cur + 1); break;
            case "ArrowUp": case "PageUp": _cur = Math.Max(0, _cur - 1); break;
            case "Home": _cur = 0; break;
            case "End": _cur = _rows.Count - 1; break;
            case "Enter": Do("view"); break;
            case "Escape":
                if (!string.IsNullOrEmpty(_query)) { _query = ""; Reload(); _statusMsg = "Search cleared"; }
                break;
        }
    }

    // ---------------------------------------------------------------
    // Layout
    // ---------------------------------------------------------------
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The root div carries the keyboard handler for the whole screen and is captured into
        // _root for the first-render focus. Sequence numbers are fixed literals so the renderer's
        // diff can match elements between renders.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app");
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddElementReferenceCapture(4, value => _root = value);

        // Title bar
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bar");
        builder.AddMarkupContent(7,
            "<h1>Return List <span class=\"hi\" style=\"color:var(--dim);font-weight:500;font-size:14px\">बिक्री वापसी</span></h1>\n    <span class=\"sp\"></span>\n    ");
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", "tbtn");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        builder.AddContent(11, "◐");
        builder.CloseElement();
        builder.CloseElement();

        // Filter strip
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "filters");
        // DateFilter is called twice. Each call opens its own region, so the inner sequence
        // numbers repeat without colliding. Only From gets an id, which is the element F2 focuses.
        DateFilter(builder, 14, "<span class=\"lbl\">From <span class=\"k\">F2</span></span>", "returnFrom", _from, SetFrom);
        builder.AddMarkupContent(15, "\n    ");
        DateFilter(builder, 16, "<span class=\"lbl\">To</span>", null, _to, SetTo);
        builder.AddMarkupContent(17, "\n    ");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "fbox");
        builder.AddMarkupContent(20, "<span class=\"lbl\">Find <span class=\"k\">Ctrl+F</span></span>\n      ");
        builder.OpenElement(21, "input");
        builder.AddAttribute(22, "id", "findBox");
        builder.AddAttribute(23, "class", "wide");
        builder.AddAttribute(24, "placeholder", "return no. or customer…");
        builder.AddAttribute(25, "value", _query);
        // _typing tracks focus in the search box, and OnKey reads it to leave navigation keys to
        // the input.
        builder.AddAttribute(26, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _typing = true; }));
        builder.AddAttribute(27, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _typing = false; }));
        // Every keystroke reloads from the service, so the list, the counts and the total follow
        // the search as it is typed.
        builder.AddAttribute(28, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _query = e.Value?.ToString() ?? string.Empty;
            Reload();
        }));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Summary
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "summary");
        builder.OpenElement(31, "span");
        builder.AddContent(32, "Showing ");
        builder.OpenElement(33, "b");
        builder.AddContent(34, _rows.Count);
        builder.CloseElement();
        builder.AddContent(35, " of ");
        builder.OpenElement(36, "b");
        builder.AddContent(37, _total);
        builder.CloseElement();
        builder.AddContent(38, " returns in period");
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n    ");
        builder.OpenElement(40, "span");
        builder.AddContent(41, "Total ");
        builder.OpenElement(42, "b");
        builder.AddContent(43, Money(LiveTotal));
        builder.CloseElement();
        builder.CloseElement();
        // Shown only when the loaded rows include cancelled ones. The number tells the operator
        // how many rows the total leaves out.
        if (_cancelledCount > 0)
        {
            builder.OpenElement(44, "span");
            builder.AddAttribute(45, "class", "warn");
            builder.AddContent(46, _cancelledCount);
            builder.AddContent(47, " cancelled excluded");
            builder.CloseElement();
        }
        if (_capped)
        {
            builder.OpenElement(48, "span");
            builder.AddAttribute(49, "class", "warn");
            builder.AddContent(50, "first ");
            builder.AddContent(51, _rows.Count);
            builder.AddContent(52, " of ");
            builder.AddContent(53, _total);
            builder.AddContent(54, " — narrow the dates");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Return table
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "wrap");
        builder.OpenElement(57, "table");
        builder.AddMarkupContent(58,
            "<colgroup><col class=\"c-date\"><col class=\"c-no\"><col><col class=\"c-no\"><col class=\"c-amt\"><col class=\"c-status\"><col></colgroup>");
        builder.OpenElement(59, "thead");
        builder.OpenElement(60, "tr");
        SortHeader(builder, 61, "Date", "Date ", true);
        SortHeader(builder, 62, "No", "Return No ", true);
        SortHeader(builder, 63, "Party", "Party ", true);
        SortHeader(builder, 64, "Bill", "Against Bill ", true);
        SortHeader(builder, 65, "Amount", "Amount ₹ ", false);
        SortHeader(builder, 66, "Status", "Status ", true);
        SortHeader(builder, 67, "Reason", "Reason / Note ", true);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(68, "tbody");
        // Rows render in sorted order. The loop index serves as both the row id suffix and the
        // _cur value, so the ids change whenever the sort or the search changes.
        for (var i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            // Copied into a local so each click lambda captures this row's index rather than the
            // loop variable's final value.
            var idx = i;
            var cancelled = row.Status == "Cancelled";

            builder.OpenElement(69, "tr");
            builder.AddAttribute(70, "id", "creditNoteRow-" + idx);
            // Only the selected row gets the cur class. A single click just moves the cursor, and
            // a double-click opens the return.
            builder.AddAttribute(71, "class", idx == _cur ? "cur" : "");
            builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _cur = idx; }));
            builder.AddAttribute(73, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewRow(idx)));
            builder.AddAttribute(74, "title", row.Reason);

            builder.OpenElement(75, "td");
            builder.AddAttribute(76, "class", "l num");
            builder.AddContent(77, row.Date.ToString("dd-MM-yyyy"));
            builder.CloseElement();

            builder.OpenElement(78, "td");
            // Cancelled returns stay listed, but their number and amount cells get the strike
            // class, which matches their exclusion from LiveTotal.
            builder.AddAttribute(79, "class", "l num " + (cancelled ? "strike" : ""));
            builder.OpenElement(80, "button");
            builder.AddAttribute(81, "type", "button");
            builder.AddAttribute(82, "class", "idlink");
            // Stops the click and the double-click from bubbling to the row's own handlers, so
            // opening a return through the number link runs only this handler, and only for the
            // first click of a double-click.
            builder.AddEventStopPropagationAttribute(83, "onclick", true);
            builder.AddEventStopPropagationAttribute(130, "ondblclick", true);
            builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) =>
            {
                if (e.Detail > 1) return;
                _cur = idx;
                ViewRow(idx);
            }));
            builder.AddAttribute(85, "title", "Open · यह नोट खोलें");
            builder.AddContent(86, row.Number);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(87, "td");
            builder.AddAttribute(88, "class", "l");
            builder.OpenElement(89, "span");
            builder.AddAttribute(90, "class", "party");
            builder.AddContent(91, row.Party);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(92, "td");
            builder.AddAttribute(93, "class", "l num dim");
            builder.AddContent(94, row.AgainstBill);
            builder.CloseElement();

            builder.OpenElement(95, "td");
            builder.AddAttribute(96, "class", "num " + (cancelled ? "strike" : ""));
            builder.OpenElement(97, "b");
            builder.AddContent(98, Money(row.Amount));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(99, "td");
            builder.AddAttribute(100, "class", "l");
            builder.AddContent(101, StatusBadge(row.Status));
            builder.CloseElement();

            builder.OpenElement(102, "td");
            builder.AddAttribute(103, "class", "l dim");
            builder.AddContent(104, string.IsNullOrWhiteSpace(row.Reason) ? "—" : row.Reason);
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        // The empty message sits inside the scrolling wrap after the table, so the header row
        // still shows.
        if (_rows.Count == 0)
        {
            builder.AddMarkupContent(105,
                "<div class=\"empty\"><div class=\"big\">No returns match</div>\n          <div>Widen the dates with <kbd>F2</kbd>, or clear the search with <kbd>Esc</kbd>.</div></div>");
        }
        builder.CloseElement();

        // Action bar
        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "class", "keys");
        builder.OpenElement(108, "button");
        builder.AddAttribute(109, "class", "hot");
        builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Do("view")));
        builder.AddMarkupContent(111, "<span>👁</span> View <span class=\"hi\">देखें</span> <kbd>Enter</kbd>");
        builder.CloseElement();
        builder.AddMarkupContent(112, "\n    ");
        builder.OpenElement(113, "button");
        builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Do("print")));
        builder.AddMarkupContent(115, "<span>🖨</span> Print (A4) <kbd>Ctrl+P</kbd>");
        builder.CloseElement();
        builder.AddMarkupContent(116, "\n    ");
        builder.OpenElement(117, "button");
        // Disabled when the session lacks Edit on SalesInvoice. Blazor renders the disabled
        // attribute only when the value is true.
        builder.AddAttribute(118, "disabled", !Session.Can("SalesInvoice", PermissionAction.Edit));
        builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Do("cancel")));
        builder.AddAttribute(120, "style", "border-color:var(--danger);color:var(--danger)");
        builder.AddMarkupContent(121, "<span>✖</span> Cancel Return");
        builder.CloseElement();
        builder.AddMarkupContent(122, "\n    ");
        builder.OpenElement(123, "button");
        builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportExcel));
        builder.AddMarkupContent(125, "<span>⬇</span> Excel <kbd>Ctrl+E</kbd>");
        builder.CloseElement();
        builder.AddMarkupContent(126, "\n    <span class=\"sp\"></span>\n    ");
        builder.OpenElement(127, "span");
        builder.AddAttribute(128, "class", "chip");
        // Shows the last message set by Do, the export, search clearing or a load failure. Reload
        // does not clear it, so a later successful load leaves the old text in place.
        builder.AddContent(129, _statusMsg);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    // ---------------------------------------------------------------
    // Render helpers
    // ---------------------------------------------------------------
    private void DateFilter(RenderTreeBuilder builder, int sequence, string labelMarkup,
        string? id, DateTime value, Action<string?> set)
    {
        // Wraps the block in a region so that the caller's single sequence number covers it. The
        // focus and blur callbacks handed to DateBox set _typing the same way the search box does.
        // The set delegate receives the raw text, which SetFrom and SetTo parse.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fbox");
        builder.AddMarkupContent(2, labelMarkup + "\n      ");
        builder.OpenComponent<DateBox>(3);
        if (id != null) builder.AddComponentParameter(4, "id", id);
        // yyyy-MM-dd is the form that TryDate reads back.
        builder.AddComponentParameter(5, "Value", value.ToString("yyyy-MM-dd"));
        builder.AddComponentParameter(6, "OnChange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, e => set(e.Value?.ToString())));
        builder.AddComponentParameter(7, "onfocus",
            EventCallback.Factory.Create<FocusEventArgs>(this, () => { _typing = true; }));
        builder.AddComponentParameter(8, "onblur",
            EventCallback.Factory.Create<FocusEventArgs>(this, () => { _typing = false; }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void SortHeader(RenderTreeBuilder builder, int sequence, string key, string label, bool left)
    {
        // _sort supplies the header's class and marker text for its key. A click goes through
        // SortNow, which also resets the cursor.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "th");
        builder.AddAttribute(1, "class", (left ? "l " : "") + _sort.Class(key));
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow(key)));
        builder.AddContent(3, label);
        builder.AddContent(4, _sort.Mark(key));
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Any status other than Cancelled is shown as Posted with the b-ok style.
    /// </summary>
    private RenderFragment StatusBadge(string status) => builder =>
    {
        string word, css;
        switch (status)
        {
            case "Cancelled": word = "Cancelled"; css = "b-cx"; break;
            default: word = "Posted"; css = "b-ok"; break;
        }
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", $"badge {css}");
        builder.AddContent(2, word);
        builder.CloseElement();
    };

    /// <summary>
    /// Formats with en-IN grouping, which places separators at lakhs and crores: 1234567 shows as
    /// ₹12,34,567. N0 drops the decimals in the display only, since LiveTotal has already summed
    /// the full amounts.
    /// </summary>
    private static string Money(decimal d) =>
        "₹" + d.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("en-IN"));
}
