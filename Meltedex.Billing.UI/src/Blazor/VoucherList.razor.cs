/*
 * Shows receipts, payments and journal vouchers in one list. Every filter change (dates, kind,
 * debounced search) goes through Load, which asks VoucherService for at most RowLimit rows plus an
 * uncapped summary, keeps the server order in _natural and sorts a copy into _rows. _cur indexes
 * _rows and is shared by keyboard moves, row clicks and AskCancel, so every reload or resort
 * resets or clamps it. Cancelling takes two steps: AskCancel copies the selected id and type into
 * _cancelId and _cancelType, which opens the picker, and RunCancel uses them up, calls the
 * matching cancel method and reloads.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// Voucher List – the All Vouchers browse over Receipts, Payments and Journals as one
/// list.
///
/// Where this sits differs from the Sales, Purchase and Expenses lists, and the
/// difference is the point of it: those browses own ONE table and their record is
/// editable, so their Delete is a hard delete. A voucher here belongs to three
/// different tables and its record is not editable at all — the only way to undo one
/// is Cancel, which leaves an audit trail. So there is no Delete; Cancel Voucher
/// opens the reason picker and cancels through the voucher service.
/// </summary>
public partial class VoucherList : ComponentBase
{
    /// <summary>
    /// Optional bridge that supplies the record to select on open and receives export requests.
    /// </summary>
    [Parameter] public BlazorHostBridge? Host { get; set; }

    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private VoucherService Vouchers { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Caps the rows fetched per query; Summary takes no limit, so the markup compares _rows.Count
    /// with _summary.Total to show the latest-shown note.
    /// </summary>
    private const int RowLimit = 2000;
    private const string NoCancelPermission =
        "You do not have permission to cancel vouchers. · वाउचर रद्द करने की अनुमति नहीं है।";

    private ElementReference _root;
    private List<VoucherRow> _rows = new();
    private readonly TableSort _sort = new();
    /// <summary>
    /// Server order as last loaded; ReSort always starts from here, so repeated header clicks never
    /// stack one order on another.
    /// </summary>
    private List<VoucherRow> _natural = new();
    VoucherSearchSummary _summary = new(0, 0, 0, 0, 0m);
    /// <summary>
    /// Index into _rows, not _natural; it can be -1 after sorting or moving in an empty list.
    /// </summary>
    private int _cur;
    private string _kind = "All";              // All / Receipt / Payment / Journal
    private string _query = "";
    private DateTime _from, _to;               // bound to the two DateBoxes
    /// <summary>
    /// True while the Find box has focus, so arrow, Home and End keys edit the text instead of
    /// moving the selection.
    /// </summary>
    private bool _typing;

    // Debounce for the Find box: each keystroke cancels the pending wait.
    private CancellationTokenSource? _searchDelay;

    // Cancel picker — set to open it, cleared on Escape/close or once a cancel is attempted.
    // The picker is a child component and hands back the chosen reason.
    private int? _cancelId;
    private string? _cancelType;

    private string? _notify;                   // red
    private string? _okMsg;                    // green
    private string? _statusMsg;
    // Set when navigation in selected a row; the next render scrolls it into view.
    private bool _revealAfterRender;

    /// <summary>
    /// Checked when the button renders, in AskCancel and again in RunCancel, so losing permission
    /// while the picker is open still blocks the cancel.
    /// </summary>
    private bool CanCancel => Session.Can("Vouchers", PermissionAction.Delete);

    // Navigation in: if InitialRecordId is set and the voucher is on the page we just
    // loaded, put the selection on it and scroll it into view after rendering.
    protected override void OnInitialized()
    {
        // Defaults to the current financial year; with none, the last three months up to today.
        _from = Session.CurrentFinancialYear?.StartDate ?? DateTime.Today.AddMonths(-3);
        _to   = Session.CurrentFinancialYear?.EndDate ?? DateTime.Today;
        Load();

        if (Host?.InitialRecordId is { } wanted)
        {
            var wantedKind = Host.InitialRecordKind;
            // Match id + voucher type.
            if (wantedKind is not null)
            {
                // Matching the type as well as the id keeps a voucher of another kind with the
                // same id from being selected.
                var target = _rows.FindIndex(r => r.Id == wanted && r.Type == wantedKind);
                // If the caller passed the voucher's date, narrow the range to that date
                // and look again.
                if (target < 0 && Host.InitialRecordDate is { } initialDate)
                {
                    // The first load spans the whole range and is capped at RowLimit, so an older
                    // voucher can be missing; a one-day range gives it a much better chance to
                    // fit. The filters then stay on that day.
                    _from = _to = initialDate;
                    Load();
                    target = _rows.FindIndex(r => r.Id == wanted && r.Type == wantedKind);
                }
                // The selection moves only when the voucher is found; otherwise it stays on row 0.
                if (target >= 0) { _cur = target; _revealAfterRender = true; }
            }
        }
    }

    /// <summary>
    /// Focus goes to the root div on first render so keys reach OnKey; the scroll waits for after
    /// render because the voucherRow-N element must exist first.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (first) await _root.FocusAsync();
        if (_revealAfterRender)
        {
            // Cleared before the await so a render that happens meanwhile does not scroll again.
            _revealAfterRender = false;
            await JS.InvokeVoidAsync("dalrovioScrollIntoView", $"voucherRow-{_cur}");
        }
    }

    // ---------------------------------------------------------------- data

    /// <summary>Switch between All and one kind of voucher, then load that list.</summary>
    private void SetKind(string k)
    {
        _kind = k;
        // The old index points into a different list, so the selection goes back to the top.
        _cur = 0;
        // Any open picker holds an id from the previous list, so it is closed.
        CloseCancel();
        Load();
    }

    // Search box: typing would run a query per keystroke, so it waits until the box is
    // idle for 200 ms. A new keystroke cancels the pending wait.
    private async Task SearchChanged(ChangeEventArgs e)
    {
        _query = e.Value?.ToString() ?? string.Empty;
        // Example: typing "ab" quickly, "a" starts a 200 ms wait and "b" cancels it and starts its
        // own, so one Load runs, 200 ms after "b".
        _searchDelay?.Cancel();
        // A local reference lets this call wait on its own token even after a later keystroke
        // replaces the field.
        var delay = _searchDelay = new CancellationTokenSource();
        try
        {
            await Task.Delay(200, delay.Token);
        }
        catch (OperationCanceledException)
        {
            // A newer keystroke now owns the search, so this call does nothing.
            return;
        }
        Load();
    }

    private void Load()
    {
        try
        {
            // Blank or whitespace text means no text filter (null); anything else is trimmed.
            var q = string.IsNullOrWhiteSpace(_query) ? null : _query.Trim();
            // Any kind other than All, Payment or Journal loads receipts.
            _rows = _kind switch
            {
                "All"     => Vouchers.SearchAll(_from, _to, q, RowLimit),
                "Payment" => Vouchers.SearchPayments(_from, _to, q, RowLimit),
                "Journal" => Vouchers.SearchJournals(_from, _to, q, RowLimit),
                _         => Vouchers.SearchReceipts(_from, _to, q, RowLimit),
            };
            _natural = _rows;
            ReSort();
            _summary = Vouchers.Summary(_from, _to, q, _kind);
            // Clamps the selection when a reload shrinks the list: _cur 9 with 4 rows becomes 3,
            // and with 0 rows becomes 0.
            if (_cur >= _rows.Count) _cur = Math.Max(0, _rows.Count - 1);
            _notify = null;
        }
        catch (Exception ex)
        {
            // On failure _rows, _natural and _summary keep their previous values and the error
            // shows in the red banner.
            _notify = UiErrorReporter.Report(ex, "Could not load vouchers");
        }
    }

    /// <summary>
    /// Bad or empty input leaves the filter unchanged, because the callers assign and reload only
    /// when parsing succeeds.
    /// </summary>
    private static bool TryDate(ChangeEventArgs e, out DateTime d) =>
        DateTime.TryParse(e.Value?.ToString(), out d);

    // ---------------------------------------------------------------- columns

    // The numeric key for a column, so clicking Amount sorts by money and not by the
    // neutral `N2` (1,234,567.89) string, which orders as text.
    private static Dictionary<string, Func<VoucherRow, IComparable>> SortKeys => new()
    {
        ["Type"]    = r => Labels.Voucher(r.Type),
        ["No"]      = r => r.Number,
        ["Date"]    = r => r.Date,
        ["Account"] = r => r.Account,
        ["Against"] = r => r.Against,
        ["Amount"]  = r => r.Amount,
        ["Status"]  = r => r.Status,
    };

    // Re-order whatever the server returned. Clicking a header only calls this —
    // the query and the date band are untouched.
    private void ReSort()
    {
        // Type sorts by the Labels.Voucher text, so rows follow the badge text rather than the raw
        // Type value.
        _rows = _sort.Apply(_natural, SortKeys);
    }

    /// <summary>
    /// Put a column in charge. The shared primitive decides the direction — same
    /// column again reverses, a new column starts ascending — and never leaves two
    /// columns believing they own the order at once.
    /// </summary>
    void SortNow(string key)
    {
        _sort.By(key, false);
        ReSort();
        // After a resort the old index points at a different voucher, so the selection goes to the
        // top row, or -1 when the list is empty.
        _cur = _rows.Count > 0 ? 0 : -1;
    }

    // ---------------------------------------------------------------- cancel

    private void AskCancel()
    {
        if (!CanCancel)
        {
            _notify = NoCancelPermission;
            return;
        }
        // Catches -1 from an empty list and any index past the end.
        if (_cur < 0 || _cur >= _rows.Count)
        {
            _statusMsg = "Select a voucher first";
            return;
        }
        if (_rows[_cur].Status == "Cancelled")
        {
            _statusMsg = "Already cancelled";
            return;
        }
        // Setting _cancelId renders the picker and makes OnKey ignore every key but Escape.
        _cancelId = _rows[_cur].Id;
        _cancelType = _rows[_cur].Type;
    }

    private void CloseCancel()
    {
        _cancelId = null;
        _cancelType = null;
    }

    private void RunCancel(string reason)
    {
        if (!CanCancel)
        {
            CloseCancel();
            _notify = NoCancelPermission;
            return;
        }
        // The values are copied before CloseCancel clears them, so the picker closes even when the
        // service call fails.
        var id = _cancelId;
        var type = _cancelType;
        CloseCancel();
        if (id is null) return;

        try
        {
            // Any type other than Payment or Journal is cancelled as a receipt, the same fallback
            // Load uses.
            var result = type switch
            {
                "Payment" => Vouchers.CancelPayment(id.Value, reason),
                "Journal" => Vouchers.CancelJournal(id.Value, reason),
                _         => Vouchers.CancelReceipt(id.Value, reason),
            };
            if (!result.Success)
            {
                // A refused cancel leaves the list as it is, with no reload.
                _notify = result.Error;
                return;
            }
            _okMsg = type + " cancelled.";
            // The reload shows the row as Cancelled, with its number and amount struck through.
            Load();
        }
        catch (Exception ex)
        {
            _notify = UiErrorReporter.Report(ex, "Cancel failed");
        }
    }

    // A cancelled voucher shows its state instead of being removed.
    // Posted green, Cancelled red.
    private RenderFragment StatusBadge(string status) => builder =>
    {
        // Any status other than Cancelled is shown as Posted.
        var cancelled = status == "Cancelled";
        var text = cancelled ? "Cancelled" : "Posted";
        var cls = cancelled ? "b-cx" : "b-ok";
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "badge " + cls);
        builder.AddContent(2, text);
        builder.CloseElement();
    };

    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    // ---------------------------------------------------------------- excel

    // Exports through the host with the list's dates, search and voucher type.
    private void ExportExcel()
    {
        // Sends the same trimmed query and kind that Load uses, so the export matches the filters;
        // the column sort is not passed.
        Host?.RequestExport(new SalesExportRequest(
            _from, _to,
            string.IsNullOrWhiteSpace(_query) ? null : _query.Trim(),
            _kind));
    }

    // Listen on the root div so arrows work wherever focus actually is — row clicks
    // and label clicks move focus away from the table, and @onkeydown on the table
    // alone stops hearing the user after the first click.

    /// <summary>
    /// While the cancel picker is open only Escape is handled here; otherwise Ctrl+F,
    /// Ctrl+E and the arrow, Home and End keys.
    /// </summary>
    private async Task OnKey(KeyboardEventArgs e)
    {
        if (_cancelId is not null)
        {
            if (e.Key == "Escape") CloseCancel();   // Escape steps back one level at a time
            return;                                 // the table never sees the keys
        }
        // Ctrl shortcuts are handled before the _typing check so they also work from inside the
        // Find box.
        if (e.CtrlKey && (e.Key is "f" or "F"))
        {
            await JS.InvokeVoidAsync("dalrovioFocus", "findBox");
            return;
        }
        if (e.CtrlKey && (e.Key is "e" or "E"))
        {
            ExportExcel();
            return;
        }
        if (_typing) return;

        switch (e.Key)
        {
            // With 5 rows and _cur at 4, ArrowDown stays at 4; ArrowUp from 0 stays at 0.
            case "ArrowDown": _cur = Math.Min(_rows.Count - 1, _cur + 1); break;
            case "ArrowUp":   _cur = Math.Max(0, _cur - 1); break;
            case "Home":      _cur = 0; break;
            case "End":       _cur = _rows.Count - 1; break;
        }
    }

    /// <summary>
    /// Uses Indian digit grouping: 1234567.5 shows as ₹12,34,567.50.
    /// </summary>
    private static string Money(decimal d) => "₹" + d.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("en-IN"));
}
