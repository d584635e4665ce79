/*
 * Shows one goods item's stock movements, with the render tree built by hand. OnInitialized loads
 * the goods list and may preselect an item code passed by the host. Choosing an item through the
 * search picker calls Load. Load fetches the full ledger into _all, takes the last balance as
 * current stock and reapplies the period. Every filter change ends in Reshape, which cuts _all
 * into _rows by date range, movement type and direction. Rendering reads _rows for the table and
 * totals, and export and closing are handed to the host bridge.
 */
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

public class StockLedger : ComponentBase
{
    /// <summary>
    /// Keys here must match the arms of the switch in SetPeriod. Any key not listed, such as
    /// "custom", falls to that switch's default arm and to the fallback caption in PeriodLabel.
    /// </summary>
    private static readonly (string Key, string Caption)[] Periods =
    {
        ("today", "Today"), ("week", "This week"), ("month", "This month"),
        ("year", "This year"), ("all", "All time"),
    };

    private ElementReference _root;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private StockService Stock { get; set; } = default!;
    [Inject] private MasterDataService Data { get; set; } = default!;
    [Inject] private AppSession Session { get; set; } = default!;
    [Parameter] public BlazorHostBridge Host { get; set; } = default!;

    private List<Item> _items = new();
    /// <summary>
    /// _all holds the item's whole ledger as returned by the stock service. _rows is the filtered
    /// subset that the table and the in/out totals read, rebuilt only by Reshape.
    /// </summary>
    private List<StockLedgerRow> _rows = new();
    private List<StockLedgerRow> _all = new();
    private bool _showMore;
    /// <summary>
    /// Starts as "all"; SetFrom and SetTo change it to "custom", which no button in Periods
    /// matches, so no period button shows as selected.
    /// </summary>
    private string _period = "all";
    /// <summary>
    /// An empty string means no filter. Otherwise _type must equal a row's Type exactly, and _flow
    /// is "in" or "out".
    /// </summary>
    private string _type = "";
    private string _flow = "";
    /// <summary>
    /// Both ends are whole dates and both are inclusive in Reshape.
    /// </summary>
    private DateTime _from = DateTime.Today, _to = DateTime.Today;
    /// <summary>
    /// Zero means no item is chosen. It disables Excel, hides the summary figures and makes Load
    /// clear the rows.
    /// </summary>
    private int _itemId;

    // The item field is a typed search box with suggestions.
    private string _itemText = "";
    private bool _pickerOpen;
    private List<Item> _matches = new();
    /// <summary>
    /// Index into _matches of the highlighted suggestion, or -1 when there are no matches.
    /// </summary>
    private int _pick;
    // Set when Escape closed the suggestion list, so the root handler leaves the screen open.
    private bool _escHandled;
    private string? _itemName, _unit;
    /// <summary>
    /// Kept so QtyText can decide between pack text and plain quantity-with-unit formatting.
    /// </summary>
    private Item? _item;
    /// <summary>
    /// The last ledger row's balance, taken before any filter. It stays the same whatever is
    /// filtered.
    /// </summary>
    private decimal _closing;
    /// <summary>
    /// When not null, the message is shown in the notify strip. A successful Load sets it back to
    /// null.
    /// </summary>
    private string? _notify;

    /// <summary>
    /// For a "custom" period, FirstOrDefault returns the default tuple with a null Caption, so the
    /// end-of-table row reads "— end of period —".
    /// </summary>
    private string PeriodLabel => Periods.FirstOrDefault(x => x.Key == _period).Caption ?? "period";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The root div has tabindex 0 so it can take focus on the first render, letting OnKey
        // receive shortcuts before anything else is clicked.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app stmtapp");
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddElementReferenceCapture(4, value => _root = value);

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bar");
        builder.AddMarkupContent(7, "<h1>Stock Ledger <span class=\"hi\" style=\"color:var(--dim);font-weight:500;font-size:14px\">आवक-जावक</span></h1>\r\n    ");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "chip");
        builder.AddAttribute(10, "data-i18n-business-data");
        builder.AddContent(11, _itemName ?? "pick an item");
        builder.CloseElement();
        builder.AddMarkupContent(12, "\r\n    <span class=\"sp\"></span>\r\n    ");
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "class", "tbtn");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        builder.AddMarkupContent(16, "◐");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n\r\n  ");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "filters");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "fbox");
        builder.AddAttribute(22, "style", "position:relative");
        builder.AddMarkupContent(23, "<span class=\"lbl\">Item <span class=\"k\">Ctrl+F</span></span>\r\n      ");
        builder.OpenElement(24, "input");
        builder.AddAttribute(25, "id", "itemSel");
        builder.AddAttribute(26, "style", "min-width:240px");
        builder.AddAttribute(27, "value", _itemText);
        builder.AddAttribute(28, "placeholder", "type a name / code, or ↓ to browse");
        builder.AddAttribute(29, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, OpenPicker));
        builder.AddAttribute(30, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Narrow(e.Value?.ToString())));
        builder.AddAttribute(31, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, ClosePickerSoon));
        builder.AddAttribute(32, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, PickerKey));
        builder.CloseElement();
        // The suggestion list is emitted only while the picker is open and something matches. An
        // empty search result therefore shows no box at all.
        if (_pickerOpen && _matches.Count > 0)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "sugg");
            builder.AddAttribute(35, "role", "listbox");
            for (var n = 0; n < _matches.Count; n++)
            {
                var match = _matches[n];
                // A per-iteration copy, so each suggestion's highlight test uses its own position
                // rather than the loop variable's final value.
                var index = n;
                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "sg " + (index == _pick ? "on" : ""));
                builder.AddAttribute(38, "role", "option");
                // Suggestions react on mousedown, which the browser raises before the input's
                // blur. Together with the 150 ms delay in ClosePickerSoon, the chosen item is
                // handled while the list is still present.
                builder.AddAttribute(39, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => Choose(match)));
                builder.OpenElement(40, "span");
                builder.AddAttribute(41, "class", "sn");
                builder.AddAttribute(42, "data-i18n-business-data");
                builder.AddContent(43, match.ItemName);
                builder.CloseElement();
                builder.AddMarkupContent(44, "\r\n              ");
                builder.OpenElement(45, "span");
                builder.AddAttribute(46, "class", "smeta");
                builder.AddContent(47, match.ItemCode);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(48, "\r\n    ");

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "seg");
        builder.AddAttribute(51, "role", "group");
        builder.AddAttribute(52, "aria-label", "Period");
        foreach (var (key, caption) in Periods)
        {
            builder.OpenElement(53, "button");
            builder.AddAttribute(54, "type", "button");
            builder.AddAttribute(55, "class", _period == key ? "on" : "");
            builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPeriod(key)));
            builder.AddContent(57, caption);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(58, "\r\n    ");

        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "fbox");
        builder.AddMarkupContent(61, "<span class=\"lbl\">From</span>\r\n      ");
        builder.OpenComponent<DateBox>(62);
        builder.AddComponentParameter(63, "Value", _from.ToString("yyyy-MM-dd"));
        builder.AddComponentParameter(64, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetFrom(e.Value?.ToString())));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(65, "\r\n    ");

        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "fbox");
        builder.AddMarkupContent(68, "<span class=\"lbl\">To</span>\r\n      ");
        builder.OpenComponent<DateBox>(69);
        builder.AddComponentParameter(70, "Value", _to.ToString("yyyy-MM-dd"));
        builder.AddComponentParameter(71, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetTo(e.Value?.ToString())));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(72, "\r\n    ");

        builder.OpenElement(73, "button");
        builder.AddAttribute(74, "id", "stockLedgerMore");
        builder.AddAttribute(75, "class", "tb " + (_showMore ? "on" : ""));
        builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showMore = !_showMore));
        builder.AddMarkupContent(77, "⚙ More filters · और छाँटें");
        builder.CloseElement();
        builder.AddMarkupContent(78, "\r\n    <span class=\"sp\" style=\"flex:1\"></span>\r\n    ");
        builder.OpenElement(79, "button");
        builder.AddAttribute(80, "id", "stockLedgerExcel");
        builder.AddAttribute(81, "class", "tb");
        builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportExcel));
        // Export is blocked in the markup until an item is chosen. ExportExcel repeats the check
        // for the Ctrl+E path.
        builder.AddAttribute(83, "disabled", _itemId == 0);
        builder.AddMarkupContent(84, "<kbd>Ctrl+E</kbd> Excel");
        builder.CloseElement();
        builder.CloseElement();

        if (_showMore)
        {
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "filters");
            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "fbox");
            builder.AddMarkupContent(89, "<span class=\"lbl\">Movement · किस्म</span>\r\n        ");
            builder.OpenElement(90, "select");
            builder.AddAttribute(91, "value", _type);
            builder.AddAttribute(92, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _type = e.Value?.ToString() ?? string.Empty; Reshape(); }));
            builder.OpenElement(93, "option");
            builder.AddAttribute(94, "value");
            builder.AddMarkupContent(95, "All movements · सभी");
            builder.CloseElement();
            // Options come from the distinct types in the full ledger, sorted, not from the
            // filtered rows. A type stays selectable even when the current date or direction
            // filter hides all its rows.
            foreach (var type in _all.Select(r => r.Type).Distinct().OrderBy(t => t))
            {
                builder.OpenElement(96, "option");
                builder.AddAttribute(97, "value", type);
                builder.AddContent(98, Labels.Voucher(type));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(99, "\r\n      ");
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "fbox");
            builder.AddMarkupContent(102, "<span class=\"lbl\">Direction · आवक-जावक</span>\r\n        ");
            builder.OpenElement(103, "select");
            builder.AddAttribute(104, "value", _flow);
            builder.AddAttribute(105, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _flow = e.Value?.ToString() ?? string.Empty; Reshape(); }));
            builder.OpenElement(106, "option");
            builder.AddAttribute(107, "value");
            builder.AddContent(108, "Both");
            builder.CloseElement();
            builder.AddMarkupContent(109, "\r\n          ");
            builder.OpenElement(110, "option");
            builder.AddAttribute(111, "value", "in");
            builder.AddMarkupContent(112, "In only · आवक");
            builder.CloseElement();
            builder.AddMarkupContent(113, "\r\n          ");
            builder.OpenElement(114, "option");
            builder.AddAttribute(115, "value", "out");
            builder.AddMarkupContent(116, "Out only · जावक");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(117, "\r\n      <span class=\"sp\" style=\"flex:1\"></span>\r\n      ");
            builder.OpenElement(118, "button");
            builder.AddAttribute(119, "class", "tb");
            builder.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFilters));
            builder.AddMarkupContent(121, "Clear · हटाएँ");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_notify != null)
        {
            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "class", "notify");
            builder.AddContent(124, _notify);
            builder.CloseElement();
        }

        builder.OpenElement(125, "div");
        builder.AddAttribute(126, "class", "summary");
        if (_itemId != 0)
        {
            // Equal counts mean no filter removed anything, so a plain total is shown. Otherwise
            // it reads, for example, "showing 4 of 17 movements".
            if (_rows.Count == _all.Count)
            {
                builder.OpenElement(127, "span");
                builder.OpenElement(128, "b");
                builder.AddContent(129, _rows.Count);
                builder.CloseElement();
                builder.AddContent(130, " movements");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(131, "span");
                builder.AddContent(132, "showing ");
                builder.OpenElement(133, "b");
                builder.AddContent(134, _rows.Count);
                builder.CloseElement();
                builder.AddContent(135, " of ");
                builder.AddContent(136, _all.Count);
                builder.AddContent(137, " movements");
                builder.CloseElement();
            }
            builder.OpenElement(138, "span");
            builder.AddContent(139, "In this period ");
            builder.OpenElement(140, "b");
            // In and out totals sum only the filtered rows. A type or direction filter narrows
            // them as well as the dates, while "Stock now" below ignores all filters.
            builder.AddContent(141, QtyText(_rows.Sum(r => r.QtyIn)));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(142, "\r\n        ");
            builder.OpenElement(143, "span");
            builder.AddContent(144, "Out this period ");
            builder.OpenElement(145, "b");
            builder.AddContent(146, QtyText(_rows.Sum(r => r.QtyOut)));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(147, "span");
            builder.AddContent(148, "Stock now ");
            builder.OpenElement(149, "b");
            // A negative current stock, for example -3 after more went out than came in, gets the
            // warn class.
            builder.AddAttribute(150, "class", _closing < 0 ? "warn" : "");
            builder.AddContent(151, QtyText(_closing));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(152, "<span>Pick an item to see its stock movements.</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(153, "\r\n\r\n  ");

        builder.OpenElement(154, "div");
        builder.AddAttribute(155, "class", "wrap");
        builder.OpenElement(156, "table");
        builder.AddMarkupContent(157, "<thead><tr><th class=\"l\">Date</th><th class=\"l\">Type</th><th class=\"l\">Reference</th>\r\n        <th>In</th><th>Out</th><th>Balance</th></tr></thead>\r\n      ");
        builder.OpenElement(158, "tbody");
        foreach (var row in _rows)
        {
            builder.OpenElement(159, "tr");
            builder.OpenElement(160, "td");
            builder.AddAttribute(161, "class", "l num dim");
            builder.AddContent(162, row.Date.ToString("dd-MM-yyyy"));
            builder.CloseElement();
            builder.AddMarkupContent(163, "\r\n              ");
            builder.OpenElement(164, "td");
            builder.AddAttribute(165, "class", "l");
            builder.AddContent(166, Labels.Voucher(row.Type));
            builder.CloseElement();
            builder.AddMarkupContent(167, "\r\n              ");
            builder.OpenElement(168, "td");
            builder.AddAttribute(169, "class", "l num");
            builder.AddContent(170, row.Reference);
            builder.CloseElement();
            builder.AddMarkupContent(171, "\r\n              ");
            builder.OpenElement(172, "td");
            builder.AddAttribute(173, "class", "num");
            // Zero quantities are left blank, so a row with QtyIn 0 and QtyOut 5 shows only the
            // out column.
            builder.AddContent(174, row.QtyIn != 0 ? QtyText(row.QtyIn) : "");
            builder.CloseElement();
            builder.AddMarkupContent(175, "\r\n              ");
            builder.OpenElement(176, "td");
            builder.AddAttribute(177, "class", "num");
            builder.AddContent(178, row.QtyOut != 0 ? QtyText(row.QtyOut) : "");
            builder.CloseElement();
            builder.AddMarkupContent(179, "\r\n              ");
            builder.OpenElement(180, "td");
            builder.AddAttribute(181, "class", "num");
            builder.OpenElement(182, "b");
            // Each row shows the Balance carried on the ledger row itself. Filtering hides rows
            // but never recomputes balances, so shown balances can jump between adjacent visible
            // rows.
            builder.AddContent(183, QtyText(row.Balance));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        // The closing marker repeats the last shown row's date and balance, which is the balance
        // at the end of the filtered view rather than _closing.
        if (_rows.Count > 0)
        {
            builder.OpenElement(184, "tr");
            builder.AddAttribute(185, "class", "endmark");
            builder.OpenElement(186, "td");
            builder.AddAttribute(187, "class", "l num dim");
            builder.AddContent(188, _rows[^1].Date.ToString("dd-MM-yyyy"));
            builder.CloseElement();
            builder.AddMarkupContent(189, "\r\n            ");
            builder.OpenElement(190, "td");
            builder.AddAttribute(191, "class", "l");
            builder.AddAttribute(192, "colspan", "4");
            builder.AddMarkupContent(193, "— end of ");
            builder.AddContent(194, PeriodLabel);
            builder.AddMarkupContent(195, " —");
            builder.CloseElement();
            builder.AddMarkupContent(196, "\r\n            ");
            builder.OpenElement(197, "td");
            builder.AddAttribute(198, "class", "num");
            builder.OpenElement(199, "b");
            builder.AddContent(200, QtyText(_rows[^1].Balance));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        // The empty notice appears only when an item is chosen and the filters leave no rows.
        if (_itemId != 0 && _rows.Count == 0)
        {
            builder.AddMarkupContent(201, "<div class=\"empty\"><div class=\"big\">No movements</div><div>This item has no stock history yet.</div></div>");
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Reopens the list from the current text without resetting it, so focusing the box again shows
    /// the same narrowed suggestions.
    /// </summary>
    private void OpenPicker() { _pickerOpen = true; Narrow(_itemText, keepText: true); }

    /// <summary>
    /// A typed value replaces _itemText and opens the picker; keepText skips both, for OnPicker's
    /// refocus path. Matching is a culture-aware, case-insensitive substring test on name or code,
    /// capped at 60 results. An empty or blank query lists the first 60 items. The highlight resets
    /// to the first match, or to -1 when nothing matches.
    /// </summary>
    private void Narrow(string? text, bool keepText = false)
    {
        if (!keepText) { _itemText = text ?? ""; _pickerOpen = true; }
        var q = _itemText.Trim();
        _matches = (q.Length == 0
            ? (IEnumerable<Item>)_items
            : _items.Where(i => i.ItemName.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                             || i.ItemCode.Contains(q, StringComparison.CurrentCultureIgnoreCase))).Take(60).ToList();
        _pick = _matches.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// After the delay the picker is closed, and StateHasChanged asks for a render so the list
    /// disappears.
    /// </summary>
    private async Task ClosePickerSoon() { await Task.Delay(150); _pickerOpen = false; StateHasChanged(); }

    /// <summary>
    /// Puts the item's name into the box and clears the suggestions before loading, so the picker
    /// stays closed until the box gains focus again.
    /// </summary>
    private void Choose(Item item)
    {
        _itemId = item.Id;
        _itemText = item.ItemName;
        _pickerOpen = false;
        _matches = new();
        Load();
    }

    /// <summary>
    /// Arrow keys move the highlight but stop at the ends. With 3 matches, ArrowDown from index 2
    /// stays at 2, and ArrowUp from 0 stays at 0. Enter picks the highlighted item, and Escape only
    /// closes the list.
    /// </summary>
    private void PickerKey(KeyboardEventArgs e)
    {
        if (!_pickerOpen || _matches.Count == 0) return;
        switch (e.Key)
        {
            case "ArrowDown": _pick = Math.Min(_matches.Count - 1, _pick + 1); break;
            case "ArrowUp": _pick = Math.Max(0, _pick - 1); break;
            case "Enter": if (_pick >= 0) Choose(_matches[_pick]); break;
            case "Escape": _pickerOpen = false; _escHandled = true; break;
        }
    }

    /// <summary>
    /// Any failure while reading items or preselecting is shown as a notice instead of being thrown
    /// out of initialisation.
    /// </summary>
    protected override void OnInitialized()
    {
        try
        {
            // Goods only — services are left out.
            _items = Data.AllItemsForPicker(true).Where(i => !i.IsService).ToList();
            if (!string.IsNullOrWhiteSpace(Host.InitialStockItemCode))
            {
                // The host's item code is matched case-insensitively. An unknown code leaves
                // _itemId at 0, and the screen opens with no item.
                _itemId = _items.FirstOrDefault(i => i.ItemCode.Equals(Host.InitialStockItemCode, StringComparison.OrdinalIgnoreCase))?.Id ?? 0;
                if (_itemId != 0) { _itemText = _items.First(i => i.Id == _itemId).ItemName; Load(); }
            }
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not load items"); }
    }

    /// <summary>
    /// Only on the first render, once _root has been captured by the element reference.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first) { if (first) await _root.FocusAsync(); }

    /// <summary>
    /// With no item, the rows and name are cleared and the service is not called. Otherwise it sets
    /// _item and _unit, which QtyText needs, before any rows are rendered.
    /// </summary>
    private void Load()
    {
        if (_itemId == 0) { _rows = new(); _itemName = null; return; }
        try
        {
            _item = _items.FirstOrDefault(i => i.Id == _itemId);
            _itemName = _item?.ItemName;
            _unit = _item?.PrimaryUnit?.Symbol ?? "";
            _all = Stock.Ledger(_itemId);
            // An item with no movements gets a current stock of 0.
            _closing = _all.Count > 0 ? _all[^1].Balance : 0;
            // Reapplies the current period key so the new ledger's dates bound the view. A
            // "custom" key falls to SetPeriod's default arm and shows the item's first movement
            // through today.
            SetPeriod(_period);
            _notify = null;
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not load the stock ledger"); }
    }

    /// <summary>
    /// The request carries only the item code and the "stock-ledger" kind, with its first two
    /// arguments left at their defaults. No period, type or direction from the screen is passed,
    /// and the host carries out the export.
    /// </summary>
    private void ExportExcel()
    {
        if (_itemId == 0) return;
        var code = _items.First(i => i.Id == _itemId).ItemCode;
        Host.RequestExport(new SalesExportRequest(default, default, code, "stock-ledger"));
    }

    /// <summary>
    /// Calls a script function on the page and awaits it; the component keeps no theme state.
    /// </summary>
    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    // A pack item reads in packs with the loose remainder beside it; anything else shows its quantity and unit.
    private string QtyText(decimal quantity) =>
        _item is not null && PackUnitService.HasPack(_item)
            ? PackConversionService.StockText(quantity, _item.UnitsPerPack, _item.PackName, _item.PrimaryUnit?.Symbol ?? "unit")
            : $"{quantity:0.##} {_unit}".Trim();

    /// <summary>
    /// Works out the date range for a period key and then refilters. The week starts on Sunday
    /// because DayOfWeek counts Sunday as 0: on a Wednesday (3) it goes back 3 days. The default
    /// arm runs from the first ledger row's date, or today when the ledger is empty. Its end is
    /// today unless that first date is later, so the range never ends before it starts.
    /// </summary>
    private void SetPeriod(string key)
    {
        _period = key;
        var now = DateTime.Today;
        var firstDay = _all.Count > 0 ? _all[0].Date.Date : now;
        (_from, _to) = key switch
        {
            "today" => (now, now),
            "week" => (now.AddDays(-(int)now.DayOfWeek), now),
            "month" => (new DateTime(now.Year, now.Month, 1), now),
            "year" => (Session.CurrentFinancialYear?.StartDate.Date ?? new DateTime(now.Month >= 4 ? now.Year : now.Year - 1, 4, 1), now),
            _ => (firstDay, now >= firstDay ? now : firstDay),
        };
        Reshape();
    }

    /// <summary>
    /// Unparsable text is ignored and leaves the range unchanged. A parsed date is cut to its date
    /// part and marks the period as custom.
    /// </summary>
    private void SetFrom(string? text) { if (DateTime.TryParse(text, out var d)) { _from = d.Date; _period = "custom"; Reshape(); } }
    private void SetTo(string? text) { if (DateTime.TryParse(text, out var d)) { _to = d.Date; _period = "custom"; Reshape(); } }
    /// <summary>
    /// Only type and direction are reset; the date range and period stay as they are.
    /// </summary>
    private void ClearFilters() { _type = ""; _flow = ""; Reshape(); }

    // The opening and closing balances do not change with a filter — the item owns the stock, however the view is cut.
    private void Reshape()
    {
        // Compares date parts only, so a movement at 17:30 on the _to date is still included.
        var shown = _all.Where(r => r.Date.Date >= _from && r.Date.Date <= _to);
        if (_type.Length > 0) shown = shown.Where(r => r.Type == _type);
        // Direction filters test for a non-zero quantity, so a row with both QtyIn and QtyOut set
        // passes either filter.
        if (_flow == "in") shown = shown.Where(r => r.QtyIn != 0);
        else if (_flow == "out") shown = shown.Where(r => r.QtyOut != 0);
        _rows = shown.ToList();
    }

    /// <summary>
    /// Escape asks the host to close this screen. Ctrl+E exports and stops there, and Ctrl+F asks a
    /// page script to focus the element with id itemSel.
    /// </summary>
    private async Task OnKey(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") { if (_escHandled) { _escHandled = false; return; } Host.RequestNavigate("close"); return; }
        if (e.CtrlKey && e.Key is "e" or "E") { ExportExcel(); return; }
        if (e.CtrlKey && e.Key is "f" or "F") await JS.InvokeVoidAsync("dalrovioFocus", "itemSel");
    }
}
