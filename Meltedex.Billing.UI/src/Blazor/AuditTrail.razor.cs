/*
 * Holds the audit page's filter state, turns it into an AuditSearchFilter and asks AuditService
 * for at most Cap rows plus a separate total count. Rows come back into _natural in service order,
 * and _rows is rebuilt from them through TableSort, so a column sort never re-queries. Date
 * changes reload the dropdown choices first and then the rows. Dropdown changes reload only the
 * rows, and free-text search reloads after a 200 ms pause. Export and keyboard shortcuts reuse the
 * same filter fields, so the file matches what the table shows.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.UI.Blazor;

public partial class AuditTrail : ComponentBase, IDisposable
{
    /// <summary>
    /// The list the table renders. Load and SortNow replace it through ReSort and never edit it in
    /// place.
    /// </summary>
    private List<AuditLog> _rows = new();
    private readonly TableSort _sort = new();
    /// <summary>
    /// Rows in the order Search returned them. ReSort always starts from this list, so switching
    /// columns does not stack one sort on another.
    /// </summary>
    private List<AuditLog> _natural = new();
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AuditService Audit { get; set; } = null!;
    [Parameter, EditorRequired] public BlazorHostBridge Host { get; set; } = null!;
    private string _query = "";
    private string _user = "";
    private string _machine = "";
    private string _action = "";
    private string _entity = "";
    private ElementReference _root;
    private DateTime _from = DateTime.Today.AddMonths(-1);
    private DateTime _to = DateTime.Today;
    private int _total;
    private bool _capped;
    private string? _notify;
    private string? _optionsNotify;
    /// <summary>
    /// Limits how many rows are fetched. The total comes from CountSearch, so the summary can read
    /// "2000 of 3500".
    /// </summary>
    private const int Cap = 2000;

    /// <summary>
    /// Starts with no choices, so the selects show only their "All" option until ReloadOptions
    /// succeeds. After a failed reload, the previous choices stay.
    /// </summary>
    private AuditFilterOptions _options = new(
        Array.Empty<string>(),
        Array.Empty<string>(),
        Array.Empty<string>(),
        Array.Empty<string>());

    // Action and record columns sort by their shown labels, so they sort the
    // way they read.
    private static Dictionary<string, Func<AuditLog, IComparable>> SortKeys => new()
    {
        ["When"] = a => a.At,
        ["User"] = a => WhoOf(a) ?? "",
        ["Action"] = a => Labels.Action(a.Action),
        ["What"] = a => Labels.Entity(a.Entity),
        ["Ref"] = a => a.Reference ?? "",
        ["Machine"] = a => a.Machine ?? "",
    };

    /// <summary>
    /// Sorts by the column in _sort using the SortKeys selectors. Null text fields become "" so
    /// they can be compared.
    /// </summary>
    private void ReSort() => _rows = _sort.Apply(_natural, SortKeys);

    private void SortNow(string key)
    {
        // A first click on a column asks for ascending order. What later clicks do is up to
        // TableSort.
        _sort.By(key, descendingFirst: false);
        ReSort();
    }

    // Login rows without a Username carry the user in Reference — read it from
    // there so those rows still show who tried to log in.
    private static string? WhoOf(AuditLog a) =>
        !string.IsNullOrEmpty(a.Username) ? a.Username
        : a.Action == "Login" && a.Entity == "User" ? a.Reference
        : a.Username;

    protected override void OnInitialized()
    {
        // One-shot prefill handed over from Reports — must run before the
        // first Load() so the opening table reflects it, not the default.
        var prefill = ReportPeriodHandoff.Take("audit");
        // When a prefill is present, it replaces both dates.
        if (prefill.HasValue) (_from, _to) = prefill.Value;

        // Options load before rows so the dropdowns offer choices for the window being searched.
        ReloadOptions();
        Load();
    }

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Focus the page root so keyboard shortcuts reach OnKey.
        if (first) await _root.FocusAsync();
    }

    /// <summary>Run the search. Everything visible passes through here.</summary>
    private void Load()
    {
        // An inverted window would otherwise query and show a lying
        // "0 entries" with no reason why.
        if (_from > _to)
        {
            // Clears the old rows so results from the previous valid window are not left under the
            // error.
            _natural = new List<AuditLog>();
            _rows = new List<AuditLog>();
            _total = 0;
            _capped = false;
            _notify = "From date cannot be after To date · 'से' तारीख़ 'तक' के बाद नहीं हो सकती।";
            return;
        }

        try
        {
            // Search and CountSearch get the same filter object, so the total counts exactly the
            // rows being paged.
            var filter = CurrentFilter();
            var natural = Audit.Search(filter, Cap);
            var total = Audit.CountSearch(filter);
            _natural = natural;
            ReSort();
            _total = total;
            // Example: Search returns 2000 and the count is 3500, so _capped is true. If the total
            // is exactly 2000, every row is shown and _capped stays false.
            _capped = _rows.Count >= Cap && _total > _rows.Count;
            _notify = _optionsNotify;
        }
        catch (Exception ex)
        {
            // Rows and totals keep their last values, and only the notice changes.
            _notify = UiErrorReporter.Report(ex, "Could not load the audit log");
        }
    }

    /// <summary>
    /// An empty or unparseable value returns false, and callers then keep the previous date.
    /// </summary>
    private static bool TryDate(ChangeEventArgs e, out DateTime d)
        => DateTime.TryParse(e.Value?.ToString(), out d);

    private AuditSearchFilter CurrentFilter()
        => new(_from, _to,
               string.IsNullOrWhiteSpace(_query) ? null : _query.Trim(),
               EmptyToNull(_user),
               EmptyToNull(_machine),
               EmptyToNull(_action),
               EmptyToNull(_entity));

    private static string? EmptyToNull(string value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private void ReloadOptions()
    {
        // An inverted window leaves the last options in place. Load reports the error itself.
        if (_from > _to) return;
        try { _options = Audit.FilterOptions(_from, _to); _optionsNotify = null; }
        catch (Exception ex) { _notify = _optionsNotify = UiErrorReporter.ReportReadOnly(ex, "Could not load audit filters"); }
    }

    /// <summary>
    /// Options reload before rows, so the lists match the new window when the table redraws.
    /// </summary>
    private void FromChanged(ChangeEventArgs e)
        { if (!TryDate(e, out var d)) return; _from = d; ReloadOptions(); Load(); }

    private void ToChanged(ChangeEventArgs e)
        { if (!TryDate(e, out var d)) return; _to = d; ReloadOptions(); Load(); }

    /// <summary>
    /// A missing value becomes "", which EmptyToNull turns into "no filter".
    /// </summary>
    private void UserChanged(ChangeEventArgs e) { _user = e.Value?.ToString() ?? ""; Load(); }
    private void MachineChanged(ChangeEventArgs e) { _machine = e.Value?.ToString() ?? ""; Load(); }
    private void ActionChanged(ChangeEventArgs e) { _action = e.Value?.ToString() ?? ""; Load(); }
    private void EntityChanged(ChangeEventArgs e) { _entity = e.Value?.ToString() ?? ""; Load(); }

    // Text search gets a short debounce — a free-text term can match hundreds
    // of rows, so reloading on every keystroke thrashes.
    private async Task SearchChanged(ChangeEventArgs e)
    {
        _query = e.Value?.ToString() ?? string.Empty;
        // Each keystroke cancels the pending delay, so only the last pause of 200 ms runs Load.
        _searchDelay?.Cancel();
        var delay = _searchDelay = new CancellationTokenSource();
        try { await Task.Delay(200, delay.Token); }
        catch (OperationCanceledException) { return; }
        // Also covers a cancel that arrives after the delay has already finished.
        if (!delay.IsCancellationRequested) Load();
    }

    /// <summary>
    /// Sends the same trimmed query and null-for-empty filters as CurrentFilter, so the file has
    /// the rows on screen.
    /// </summary>
    private void ExportExcel()
        => Host.RequestExport(new SalesExportRequest(
            _from, _to,
            string.IsNullOrWhiteSpace(_query) ? null : _query.Trim(),
            "audit-log",
            EmptyToNull(_user), EmptyToNull(_machine), EmptyToNull(_action), EmptyToNull(_entity),
            GstIdentity: null));

    // Actions that are alarming at a glance — highlighted rows keep ordinary
    // churn (creates, edits) visually quiet and draw the eye to these.
    private static bool IsWarning(AuditLog entry) =>
        entry.Action.Equals("Cancel", StringComparison.OrdinalIgnoreCase) ||
        entry.Action.Equals("LoginFailed", StringComparison.OrdinalIgnoreCase) ||
        entry.Action.Equals("Restore", StringComparison.OrdinalIgnoreCase) ||
        entry.Action.Equals("Reject", StringComparison.OrdinalIgnoreCase) ||
        entry.Action.Equals("Reverse", StringComparison.OrdinalIgnoreCase) ||
        entry.Action.Equals("UnlockBooks", StringComparison.OrdinalIgnoreCase) ||
        entry.Action.Equals("YearEndUndo", StringComparison.OrdinalIgnoreCase) ||
        entry.Action.Equals("Remove attachment", StringComparison.OrdinalIgnoreCase);

    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    private async Task OnKey(KeyboardEventArgs e)
    {
        // Ctrl combinations are checked before the plain F-keys. Each focus call names an element
        // id from the markup.
        if (e.CtrlKey && (e.Key == "e" || e.Key == "E")) ExportExcel();
        else if (e.CtrlKey && (e.Key == "f" || e.Key == "F")) await JS.InvokeVoidAsync("dalrovioFocus", "findBox");
        else if (e.Key == "F2") await JS.InvokeVoidAsync("dalrovioFocus", "auditFrom");
        else if (e.Key == "F3") await JS.InvokeVoidAsync("dalrovioFocus", "auditUser");
        else if (e.Key == "F4") await JS.InvokeVoidAsync("dalrovioFocus", "auditMachine");
        else if (e.Key == "F6") await JS.InvokeVoidAsync("dalrovioFocus", "auditAction");
        else if (e.Key == "F7") await JS.InvokeVoidAsync("dalrovioFocus", "auditEntity");
        else if (e.Key == "F5") Load();
    }

    private CancellationTokenSource? _searchDelay;
    public void Dispose()
    {
        // Stops a pending search delay so it cannot call Load after the page is gone.
        _searchDelay?.Cancel();
        _searchDelay?.Dispose();
    }
}
