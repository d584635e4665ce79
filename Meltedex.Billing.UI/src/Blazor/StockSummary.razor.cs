/*
 * Drives the stock screen by loading every item's stock summary into one list. On each read it
 * derives from that list the filtered and sorted rows, the card counts, the column layout and the
 * selection. The find text and the chosen card narrow the rows, and the shared sort state orders
 * them. The current row, kept by item code, and the ticked rows, kept by item id, sit apart from
 * the row list so they survive filtering and sorting. Most actions hand off to the host bridge by
 * route name, export request or adjustment request. Retiring goes through the stock service and
 * then reloads.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// Stock Summary — what is on the shelf, item by item.
///
/// <para>Three stock cards at the top, a find box, one table with an action
/// per row, bulk operations on the ticked items (stock entry, export,
/// retire) and a column chooser.</para>
/// </summary>
public partial class StockSummary : ComponentBase, IDisposable
{
    /// <summary>
    /// The three cards map to these values. The field starts at All, its default, so the full list
    /// shows first.
    /// </summary>
    private enum View { All, Low, Out }

    // --- Columns ---------------------------------------------------------
    // The operator can hide an optional column and show it again later.
    // Name and Qty are the two things you cannot live without.

    private static readonly (string Key, string En, string Hi, bool Required)[] ColumnChoices =
    {
        ("Item", "Item name", "माल का नाम", true),
        ("Qty", "Quantity", "मात्रा", true),
        ("Code", "Code", "कोड", false),
        ("Rack", "Rack / location", "रैक / जगह", false),
        ("Sales", "Avg. daily sales", "रोज़ बिक्री", false),
        ("Reorder", "Reorder point", "पुनःक्रम", false),
        ("Value", "Stock value ₹", "माल की कीमत", false),
        ("Turnover", "Turnover", "चाल", false),
        ("Expiry", "Nearest expiry", "एक्सपायरी", false),
    };

    /// <summary>
    /// Computed once from ColumnChoices as Code, Rack, Sales, Reorder, Value, Turnover and Expiry.
    /// Only these keys ever enter the draft or the hidden set, so Item and Qty can never be hidden.
    /// </summary>
    private static readonly string[] OptionalKeys = ColumnChoices.Where(c => !c.Required).Select(c => c.Key).ToArray();

    /// <summary>
    /// The full list from the last successful load. Rows, the card counts, the totals and Picked
    /// are all derived from it, so replacing it refreshes all of them.
    /// </summary>
    private List<StockSummaryRow> _all = new();
    private string _query = "";
    /// <summary>
    /// Holds ItemIds, while the current row is held by ItemCode. Ticks therefore persist across
    /// searches, card changes and sorts, even for rows that are not shown.
    /// </summary>
    private readonly HashSet<int> _picked = new();
    /// <summary>
    /// Reorder starts hidden. The default table width therefore leaves out its 116 px, and the Qty
    /// cell shows "reorder at" text in its place.
    /// </summary>
    private readonly HashSet<string> _hidden = new(StringComparer.OrdinalIgnoreCase) { "Reorder" };
    /// <summary>
    /// The column dialog edits only this working copy. Cancel simply closes it, and only
    /// ApplyColumns copies it into _hidden.
    /// </summary>
    private readonly HashSet<string> _columnDraft = new(StringComparer.OrdinalIgnoreCase);
    private readonly TableSort _sort = new();

    [Inject] private Meltedex.Billing.Services.AppSession Session { get; set; } = null!;
    [Inject] private StockService Stock { get; set; } = null!;
    /// <summary>
    /// Export, navigation and adjustment calls dereference this with !, so they need a host. Only
    /// the reload hook tolerates null.
    /// </summary>
    [Parameter] public BlazorHostBridge? Host { get; set; }
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>Stock value is shown only to those who may view the accounts reports.</summary>
    private bool CanSeeStockValue => Session.Can("AccountsReports", PermissionAction.View);

    /// <summary>
    /// How wide the Stock Summary table wants to be — the minimum that keeps
    /// its columns legible; below it the wrap around the table scrolls
    /// sideways. Hiding a column narrows it.
    /// </summary>
    private int TableMinWidth =>
        804 + (Col("Code") ? 104 : 0) + (Col("Rack") ? 92 : 0)
            + (Col("Sales") ? 120 : 0) + (Col("Reorder") ? 116 : 0)
            + (Col("Value") ? 124 : 0) + (Col("Turnover") ? 116 : 0)
            + (ShowExpiry && Col("Expiry") ? 104 : 0);

    /// <summary>
    /// Whether a column is shown. Stock value is force-hidden for anyone
    /// without the Accounts Reports permission, whatever the operator chose,
    /// and the Rack column only appears when somebody has actually filed a rack.
    /// </summary>
    private bool Col(string key) =>
        (key != nameof(StockSummaryRow.Value) || CanSeeStockValue)
        && !_hidden.Contains(key)
        && (key != nameof(StockSummaryRow.Rack) || _all.Any(r => !string.IsNullOrWhiteSpace(r.Rack)));

    private void OpenColumns()
    {
        _columnDraft.Clear();
        foreach (var key in OptionalKeys)
        {
            // The draft is built from Col, meaning what is actually shown, not from _hidden. A
            // column that is forced out, such as Rack when no rack is filed or Value without
            // permission, enters unticked. It is then added to _hidden on Apply unless it is
            // ticked again.
            if (Col(key)) _columnDraft.Add(key);
        }

        _showColumns = true;
    }

    private void CloseColumns() => _showColumns = false;

    private void ToggleDraftColumn(string key, bool on)
    {
        if (on) _columnDraft.Add(key);
        else _columnDraft.Remove(key);
    }

    private void ResetColumnDraft()
    {
        _columnDraft.Clear();
        // Recommended ticks every optional column, including Reorder, which starts hidden. Value
        // stays hidden anyway through Col for users without the permission.
        foreach (var key in OptionalKeys) _columnDraft.Add(key);
    }

    private void ApplyColumns()
    {
        // The set is rebuilt from scratch, so it holds exactly the unticked optional keys after
        // Apply.
        _hidden.Clear();
        foreach (var key in OptionalKeys)
        {
            if (!_columnDraft.Contains(key)) _hidden.Add(key);
        }

        _showColumns = false;
    }

    /// <summary>
    /// Both counts run over the whole loaded list, not the shown rows. The cards therefore ignore
    /// the find text and the current card.
    /// </summary>
    private int LowCount => _all.Count(r => r.LowStock);
    private int OutCount => _all.Count(r => r.OutOfStock);
    private View _view;
    private bool _typing;
    private bool _showColumns;
    private bool _confirmRetire;
    private ElementReference _root;
    private string? _selectedCode;

    /// <summary>
    /// Follows the loaded order and drops ids that are no longer in the list, for example after a
    /// reload.
    /// </summary>
    private List<StockSummaryRow> Picked => _all.Where(r => _picked.Contains(r.ItemId)).ToList();
    /// <summary>
    /// False on an empty list, so the header checkbox is unticked when nothing is shown.
    /// </summary>
    private bool AllShownSelected => Rows.Count > 0 && Rows.All(r => _picked.Contains(r.ItemId));
    /// <summary>
    /// Without any batch-tracked item, the Expiry column and its 104 px are left out whatever the
    /// column choice says.
    /// </summary>
    private bool ShowExpiry => _all.Any(r => r.TracksBatches);

    private string? _notify;

    // --- Browsing ---------------------------------------------------------
    //
    // Click a column header to sort; double-click a row to open that item's
    // movements.

    private void SortBy(string key) => _sort.By(key);

    private string SortClass(string key) => _sort.Class(key);

    private MarkupString SortMark(string key) => _sort.Mark(key);

    /// <summary>
    /// A new map is built on every read. Its keys are the strings the headers pass to SortBy, so
    /// the item name sorts under "Name", not "Item". Turnover is cast to int, so it sorts in the
    /// enum's declared order.
    /// </summary>
    private static Dictionary<string, Func<StockSummaryRow, IComparable>> SortKeys => new()
    {
        ["Code"] = r => r.ItemCode,
        ["Name"] = r => r.ItemName,
        // An empty rack sorts before every letter.
        [nameof(StockSummaryRow.Rack)] = r => r.Rack ?? "",
        ["Sales"] = r => r.AvgDailySales,
        ["Reorder"] = r => r.ReorderLevel,
        ["Qty"] = r => r.Quantity,
        [nameof(StockSummaryRow.Value)] = r => r.Value,
        [nameof(StockSummaryRow.Turnover)] = r => (int)r.Turnover,
        // Items with no expiry sink to the bottom; soonest first.
        ["Expiry"] = r => r.NearestExpiry ?? DateTime.MaxValue,
        // Worst first when ascending: out of stock, then low, then the rest.
        ["Status"] = r => r.OutOfStock ? 0 : r.LowStock ? 1 : 2,
    };

    private List<StockSummaryRow> ApplySort(List<StockSummaryRow> rows) => _sort.Apply(rows, SortKeys);

    // --- Data -------------------------------------------------------------

    private List<StockSummaryRow> Rows
    {
        get
        {
            // Recomputed on every read in three steps: the card filter, then the find text against
            // name, code or rack (a null rack counts as empty), then the sort. The text is matched
            // as typed, without trimming, and whitespace-only text matches everything. Callers
            // that need it twice take a local copy.
            var rows = _all
                .Where(r => _view switch
                {
                    View.Low => r.LowStock,
                    View.Out => r.OutOfStock,
                    _ => true,
                })
                .Where(r => string.IsNullOrWhiteSpace(_query)
                    || r.ItemName.Contains(_query, StringComparison.OrdinalIgnoreCase)
                    || r.ItemCode.Contains(_query, StringComparison.OrdinalIgnoreCase)
                    || (r.Rack ?? "").Contains(_query, StringComparison.OrdinalIgnoreCase))
                .ToList();
            return ApplySort(rows);
        }
    }

    protected override void OnInitialized()
    {
        // Subscribed before the first load and removed in Dispose, so the host stops calling into
        // this component once it is gone.
        if (Host != null) Host.ReloadRequested += OnReload;
        Load();
    }

    public void Dispose()
    {
        if (Host != null) Host.ReloadRequested -= OnReload;
    }

    /// <summary>
    /// The reload event can arrive outside the renderer's context. InvokeAsync moves the work onto
    /// it, and StateHasChanged is needed because no UI event triggered the change.
    /// </summary>
    private void OnReload() => InvokeAsync(() => { Load(); StateHasChanged(); });

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // The element reference exists only after the first render. Focusing the root there lets
        // OnKey receive keys without a click.
        if (!first) return;
        await _root.FocusAsync();
        try { await JS.InvokeVoidAsync("meltedexMotion.enterOnce", _root); }
        catch (JSException) { /* motion is decoration, not function */ }
    }

    private void Load()
    {
        try
        {
            // The 30 matches the "last 30 days' rate of sale" wording in the turnover tooltip.
            _all = Stock.Summary(30);
            // The reload can remove the current item, so the selection is checked again against
            // the new rows.
            EnsureSelection();
            _notify = null;
        }
        catch (Exception ex)
        {
            // On failure _all keeps the previous list, and only the message changes.
            _notify = UiErrorReporter.Report(ex, "Could not load stock");
        }
    }

    private RenderFragment StatusBadge(StockSummaryRow r) => builder =>
    {
        // The first matching arm wins, so the order sets the priority. An item with zero quantity
        // and expired batches shows "Out of stock", and an expired item that is also below reorder
        // shows "Expired stock".
        var (text, css) = r switch
        {
            { Quantity: <= 0 } => ("Out of stock", "b-out"),
            { HasExpiredStock: true } => ("Expired stock · एक्सपायर", "b-out"),
            { BelowReorder: true } => ("Low — reorder", "b-due"),
            { ExpiringSoon: true } => ("Expiring soon · जल्द एक्सपायरी", "b-due"),
            _ => ("OK", "b-ok"),
        };

        // The fixed sequence numbers 0–3 let the renderer diff this span in place between renders.
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "badge " + css);
        builder.AddContent(2, text);
        builder.CloseElement();
    };

    private void ExportExcel()
    {
        // The find text travels as the filter; any card but All is exported
        // under the low-stock name.
        Host!.RequestExport(new(
            default,
            default,
            string.IsNullOrWhiteSpace(_query) ? null : _query.Trim(),
            _view == View.All ? "stock-summary-all" : "stock-summary-low"));
    }

    /// <summary>
    /// The items currently ticked, as an Excel file.
    ///
    /// <para>The only difference from <see cref="ExportExcel"/> is what
    /// travels: the ticked items' codes, in place of the find text.</para>
    /// </summary>
    private void ExportPicked()
    {
        // The ticked codes travel comma-joined, so items A1 and B2 export as "A1,B2". The bulk bar
        // that carries this button appears only while something is ticked.
        Host!.RequestExport(new(
            default,
            default,
            string.Join(",", Picked.Select(r => r.ItemCode)),
            "stock-summary-picked"));
    }

    private void OpenLedger()
    {
        // Does nothing when no row is current, for example when no rows are shown.
        if (_selectedCode != null) OpenLedger(_selectedCode);
    }

    private void OpenLedger(string code) => Host!.RequestNavigate("stock-ledger:" + code);

    private void OpenOpeningStock() => Host!.RequestNavigate("stockcount-opening");

    /// <summary>
    /// The three stock cards. Picking one filters the list; picking the same
    /// one again returns to all items.
    /// </summary>
    private void SetView(View view)
    {
        // If Low is already chosen, picking Low returns to All, while picking Out switches
        // straight to Out. The visible rows change, so the selection is checked again.
        _view = _view == view ? View.All : view;
        EnsureSelection();
    }

    private void TogglePick(int itemId)
    {
        // Remove returns false when the id is absent, so one call decides between untick and tick.
        if (!_picked.Remove(itemId)) _picked.Add(itemId);
    }

    /// <summary>
    /// Tick every row currently shown, or untick them all when they already are.
    ///
    /// <para>Acts on the <em>shown</em> rows only, so a filtered list never
    /// ticks items the screen is not displaying.</para>
    /// </summary>
    private void ToggleAll()
    {
        var ids = Rows.Select(r => r.ItemId).ToList();
        // Ticks outside the shown rows are left alone in both branches. With no rows shown, All is
        // true and nothing is removed.
        if (ids.All(_picked.Contains)) ids.ForEach(id => _picked.Remove(id));
        else ids.ForEach(id => _picked.Add(id));
    }

    private void ClearPicks() => _picked.Clear();

    /// <summary>
    /// How fast this item moves, with the days of stock left at the last
    /// 30 days' rate of sale as its tooltip.
    /// </summary>
    private RenderFragment TurnoverBadge(StockSummaryRow r) => builder =>
    {
        var (text, css) = r.Turnover switch
        {
            StockTurnover.Fast => ("Fast · तेज़", "b-ok"),
            StockTurnover.Medium => ("Medium · ठीक", "b-due"),
            StockTurnover.Slow => ("Slow · धीमा", "b-ed"),
            StockTurnover.Zero => ("Zero · नहीं बिका", "b-zero"),
            _ => ("—", "b-ok"),
        };

        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "badge " + css);
        // DaysOfCover is null when there were no sales, which selects the second text. Otherwise
        // the days are formatted to a whole number.
        builder.AddAttribute(2, "title", r.DaysOfCover is { } days
            ? $"About {days:0} day(s) of stock left at the last 30 days' rate of sale"
            : "No sales in the last 30 days");
        builder.AddContent(3, text);
        builder.CloseElement();
    };

    // --- Row actions --------------------------------------------------------
    //
    // Reorder opens the order list; Adjust opens the stock adjustment for
    // this item.

    private void OpenReorderPlan() => Host!.RequestNavigate("orderlist");

    private void OpenAdjust(StockSummaryRow r)
    {
        // Makes this row the current one, so it stays highlighted and Enter opens this same item.
        _selectedCode = r.ItemCode;
        Host!.RequestStockAdjustment(r.ItemId, null, StockAdjustmentReason.PhysicalCount);
    }

    // Opens the Item Master at this item, keyed on its Id rather than on a
    // grid position.
    private void OpenItem(StockSummaryRow r)
    {
        _selectedCode = r.ItemCode;

        // The record is handed to the host first, and the navigation is requested second.
        Host!.StartAtRecord(r.ItemId);
        Host.RequestNavigate("itemmaster");
    }

    /// <summary>
    /// Enter the stock an item already has on the shelf, from the row of an
    /// item that is out of stock.
    /// </summary>
    private void OpenOpeningStock(StockSummaryRow r)
    {
        // Only the highlight follows the item. The opening stock route carries no item id.
        _selectedCode = r.ItemCode;
        Host!.RequestNavigate("stockcount-opening");
    }

    /// <summary>
    /// Stock entry for the ticked items — the same opening stock screen.
    /// </summary>
    private void OpenBulkStock() => Host!.RequestNavigate("stockcount-opening");

    /// <summary>
    /// Opens the expiry register, where the item's batches can be seen.
    /// </summary>
    private void OpenExpiryFor() => Host!.RequestNavigate("expiry");

    /// <summary>
    /// Retire the ticked items. They stay on old bills and reports.
    /// </summary>
    private void RetirePicked()
    {
        // The ids are taken from the still-loaded ticked items before the call. On failure the
        // ticks stay, so the user can try again.
        var ids = Picked.Select(r => r.ItemId).ToList();
        try
        {
            // Success, Error and Value come from the outcome. Value is the retired count shown in
            // the message.
            var outcome = Stock.RetireItems(ids);
            if (!outcome.Success) _notify = outcome.Error;
            else
            {
                // Ticks are cleared before the reload, so no id of a retired item stays ticked.
                ClearPicks();
                Load();
                _notify = $"{outcome.Value} item(s) retired. They stay on old bills and reports. · हटाए गए माल पुराने बिलों में बने रहते हैं।";
            }
        }
        catch (Exception ex)
        {
            _notify = UiErrorReporter.Report(ex, "Could not retire those items");
        }
    }

    private void EnsureSelection()
    {
        var rows = Rows;
        // Keeps the current item while it is still shown. Otherwise it moves to the first shown
        // row, or to null when nothing is shown.
        if (_selectedCode == null || rows.All(r => r.ItemCode != _selectedCode))
            _selectedCode = rows.FirstOrDefault()?.ItemCode;
    }

    private void MoveSelection(int delta)
    {
        var rows = Rows;
        if (rows.Count == 0)
        {
            _selectedCode = null;
            return;
        }

        // FindIndex gives -1 when the current item is not shown. ArrowDown then lands on row 0 (-1
        // + 1), and ArrowUp clamps -2 up to 0. With 5 rows and the last one current, ArrowDown
        // clamps 5 back to 4.
        var index = rows.FindIndex(r => r.ItemCode == _selectedCode);
        _selectedCode = rows[Math.Clamp(index + delta, 0, rows.Count - 1)].ItemCode;
    }

    // --- Theme ------------------------------------------------------------

    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    // --- Keyboard ----------------------------------------------------------

    private async Task OnKey(KeyboardEventArgs e)
    {
        // Ctrl+Shift+C opens or closes the column chooser.
        if (e.CtrlKey && e.ShiftKey && e.Key is "c" or "C")
        {
            // The same shortcut opens and closes the chooser. Opening rebuilds the draft from what
            // is shown right now.
            if (_showColumns) CloseColumns(); else OpenColumns();
            return;
        }

        // Ctrl+E exports to Excel.
        if (e.CtrlKey && e.Key is "e" or "E")
        {
            ExportExcel();
            return;
        }

        if (e.CtrlKey && e.Key is "f" or "F")
        {
            // There is no return here, so handling falls through. An "f" key matches none of the
            // list keys below.
            await JS.InvokeVoidAsync("dalrovioFocus", "findBox");
        }

        // While the find box has focus the arrows and Enter belong to the
        // text being typed, not to the list.
        if (_typing) return;

        // ArrowDown and ArrowUp move the current row within the shown rows. Enter acts only with
        // zero or one item ticked.
        if (e.Key == "ArrowDown") MoveSelection(1);
        else if (e.Key == "ArrowUp") MoveSelection(-1);
        // Enter opens ONE item's movements, so it waits while several items
        // are ticked.
        else if (e.Key == "Enter" && _picked.Count <= 1) OpenLedger();
    }

    // --- Formatting -------------------------------------------------------

    private static string Money(decimal d)
        => (d < 0 ? "-₹" : "₹") + Math.Abs(d).ToString("N2", CultureInfo.GetCultureInfo("en-IN"));

    /// <summary>
    /// The stock on hand as a 0–100 bar width. The scale ends at double the
    /// reorder level; anything past it pins at full. A row with no reorder
    /// level draws no bar.
    /// </summary>
    private static string BarWidth(StockSummaryRow r) =>
        r.ReorderLevel <= 0
            ? "0"
            : Math.Clamp(r.Quantity / (r.ReorderLevel * 2) * 100, 0, 100)
                .ToString("0", CultureInfo.InvariantCulture);
}
