/*
 * Shows purchase suggestions for a chosen sales period as a searchable, sortable, tickable table.
 * It turns the ticked rows into either a draft purchase bill handed to the host or a purchase
 * order created on the spot. Load fetches the full list into _natural, and ReSort derives the
 * visible _rows from it by search text and column sort. Every action reads the selection back
 * through _rows, so ticked items hidden by the search are never acted on. Begin checks permission
 * and supplier agreement, then either runs at once or opens a supplier picker whose OK goes
 * through ConfirmSupplier into Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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

public class PurchasePlan : ComponentBase, IDisposable
{
    /// <summary>
    /// Supplied by the hosting window; the bill draft and the Excel export are handed to it rather
    /// than done here.
    /// </summary>
    [Parameter, EditorRequired] public BlazorHostBridge Host { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private MasterDataService Data { get; set; } = default!;
    [Inject] private PurchaseOrderService PurchaseOrders { get; set; } = default!;
    [Inject] private PurchasePlanningService Planning { get; set; } = default!;

    /// <summary>
    /// The visible rows: _natural after the search filter and the current sort. The table, the
    /// summary count and both actions read from it.
    /// </summary>
    private List<PurchaseSuggestion> _rows = new();

    private readonly TableSort _sort = new();

    /// <summary>
    /// The full suggestion list for _days as returned by the planning service, before any search;
    /// the summary compares its count with _rows to tell whether a search is narrowing the view.
    /// </summary>
    private List<PurchaseSuggestion> _natural = new();
    private string _query = "";
    private int _days = 30;
    /// <summary>
    /// Ticked item ids, keyed by item rather than row position, so ticks survive re-sorting and
    /// searching; Load drops ids that are no longer in _rows.
    /// </summary>
    private readonly HashSet<int> _selected = new();
    private List<Party> _askSuppliers = new();
    /// <summary>
    /// Non-null while the supplier picker is open, and it records which action the picker's OK will
    /// run; _askSuppliers fills the picker and _askSupplierId holds its current choice.
    /// </summary>
    private PlanAction? _ask;
    private int _askSupplierId;
    /// <summary>
    /// Message shown above the table, or nothing when null; load errors, permission refusals and
    /// purchase order results all land here.
    /// </summary>
    private string? _notify;
    /// <summary>
    /// Captured so the root div, made focusable by its tabindex of 0, can take focus after the
    /// first render and receive the keyboard shortcuts.
    /// </summary>
    private ElementReference _root;

    private enum PlanAction
    {
        Bill,
        Order,
    }

    /// <summary>
    /// Sequence numbers are fixed literals per call site so the diff can match elements between
    /// renders; rows in the loop reuse the same numbers, and each column header gets its own region
    /// through SortHeader.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "app stmtapp");
        b.AddAttribute(2, "tabindex", "0");
        b.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        b.AddElementReferenceCapture(4, element => _root = element);

        // Title bar
        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "bar");
        b.AddMarkupContent(7, "<h1>Order List <span class=\"hi\" style=\"color:var(--dim);font-weight:500;font-size:14px\">क्या मंगवाएँ</span></h1>\n");
        b.OpenElement(8, "span");
        b.AddAttribute(9, "class", "chip");
        b.AddContent(10, $"last {_days} days' sales");
        b.CloseElement();
        b.AddMarkupContent(11, "\n<span class=\"chip\">Live data · ताज़ा जानकारी</span>\n<span class=\"sp\"></span>\n");
        b.OpenElement(12, "button");
        b.AddAttribute(13, "class", "tbtn");
        b.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        b.AddMarkupContent(15, "◐");
        b.CloseElement();
        b.CloseElement();

        // Filters
        b.OpenElement(20, "div");
        b.AddAttribute(21, "class", "filters");
        b.OpenElement(22, "div");
        b.AddAttribute(23, "class", "fbox");
        b.AddMarkupContent(24, "<span class=\"lbl\">Sales period · बिक्री अवधि</span>\n");
        b.OpenElement(25, "select");
        b.AddAttribute(26, "value", _days);
        b.AddAttribute(27, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            // The option values below are written with the invariant culture from a fixed list, so
            // parsing here gets 15, 30, 60 or 90; a new period reloads from the service rather
            // than just re-filtering.
            _days = int.Parse(e.Value!.ToString()!);
            Load();
        }));
        foreach (var days in new[] { 15, 30, 60, 90 })
        {
            b.OpenElement(28, "option");
            b.AddAttribute(29, "value", days.ToString(System.Globalization.CultureInfo.InvariantCulture));
            b.AddContent(30, $"{days} days");
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(31, "div");
        b.AddAttribute(32, "class", "fbox");
        b.AddMarkupContent(33, "<span class=\"lbl\">Find <span class=\"k\">Ctrl+F</span></span>\n");
        b.OpenElement(34, "input");
        b.AddAttribute(35, "id", "orderListFind");
        b.AddAttribute(36, "class", "wide");
        b.AddAttribute(37, "placeholder", "item or supplier…");
        b.AddAttribute(38, "value", _query);
        b.AddAttribute(39, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            // Search only re-filters and re-sorts the list already loaded; it does not call the
            // service.
            _query = e.Value?.ToString() ?? string.Empty;
            ReSort();
        }));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(40, "\n<span class=\"sp\" style=\"flex:1\"></span>\n");
        b.OpenElement(41, "button");
        b.AddAttribute(42, "id", "orderListRefresh");
        b.AddAttribute(43, "class", "tb");
        b.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
        b.AddMarkupContent(45, "⟳ Refresh <kbd>F5</kbd>");
        b.CloseElement();
        b.CloseElement();

        if (_notify is not null)
        {
            b.OpenElement(50, "div");
            b.AddAttribute(51, "class", "notify");
            b.AddContent(52, _notify);
            b.CloseElement();
        }

        if (_ask is { } askAction)
        {
            b.OpenElement(60, "div");
            b.AddAttribute(61, "class", "scrim");
            // Clicking the dimmed backdrop closes the picker without running anything; the dialog
            // below stops click propagation so clicks inside it do not reach this handler.
            b.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _ask = null));
            b.OpenElement(63, "div");
            b.AddAttribute(64, "class", "dlg");
            b.AddEventStopPropagationAttribute(65, "onclick", true);
            b.AddMarkupContent(66, "<p>Who are you buying from?<br>\n"
                + "<span class=\"hint\">Some of the ticked items have not been bought before, so the shop has no\n"
                + "supplier remembered for them. · किससे खरीदना है चुनें।</span></p>\n");
            b.OpenElement(67, "div");
            b.AddAttribute(68, "class", "fgrid");
            b.AddAttribute(69, "style", "text-align:left");
            b.OpenElement(70, "div");
            b.AddAttribute(71, "class", "f wide");
            b.AddMarkupContent(72, "<label for=\"planSupplier\">Supplier · सप्लायर</label>\n");
            b.OpenElement(73, "select");
            b.AddAttribute(74, "id", "planSupplier");
            b.AddAttribute(75, "value", _askSupplierId);
            b.AddAttribute(76, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // A value that does not parse becomes 0, which ConfirmSupplier refuses, so OK does
                // nothing until a real supplier id is chosen.
                _askSupplierId = int.TryParse(e.Value?.ToString(), out var id) ? id : 0;
            }));
            foreach (var s in _askSuppliers)
            {
                b.OpenElement(77, "option");
                b.AddAttribute(78, "value", s.Id);
                b.AddContent(79, s.Name);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(80, "div");
            b.AddAttribute(81, "class", "dlgrow");
            b.OpenElement(82, "button");
            b.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _ask = null));
            b.AddMarkupContent(84, "Cancel · रहने दें");
            b.CloseElement();
            b.OpenElement(85, "button");
            b.AddAttribute(86, "class", "save");
            b.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmSupplier));
            b.AddContent(88, askAction == PlanAction.Bill ? "Prepare purchase · खरीद तैयार करें" : "Create PO · खरीद ऑर्डर");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        // Summary line
        b.OpenElement(90, "div");
        b.AddAttribute(91, "class", "summary");
        b.OpenElement(92, "span");
        // Equal counts mean the search hides nothing; if 12 of 40 rows match, the line reads
        // "showing 12 of 40 items to reorder".
        if (_rows.Count == _natural.Count)
        {
            b.OpenElement(93, "b");
            b.AddContent(94, _rows.Count);
            b.CloseElement();
            b.AddContent(95, " items to reorder");
        }
        else
        {
            b.AddContent(96, "showing ");
            b.OpenElement(97, "b");
            b.AddContent(98, _rows.Count);
            b.CloseElement();
            b.AddContent(99, $" of {_natural.Count} items to reorder");
        }
        b.CloseElement();
        b.AddMarkupContent(100, "\n<span>Quantities use the supplier's pack · मात्रा सप्लायर के पैक में है</span>");
        b.CloseElement();

        // The list
        b.OpenElement(110, "div");
        b.AddAttribute(111, "class", "wrap");
        b.OpenElement(112, "table");
        b.AddAttribute(113, "class", "planlist");
        b.OpenElement(114, "thead");
        b.OpenElement(115, "tr");
        b.AddMarkupContent(116, "<th class=\"c-box\"></th>");
        SortHeader(b, 117, "l", "Item", "Item · माल");
        SortHeader(b, 118, "c-fig", "Stock", "Stock");
        SortHeader(b, 119, "c-fig c-opt", "Reorder", "Reorder · सीमा");
        SortHeader(b, 120, "c-fig", "Sold", $"Sold · बिका ({_days} d)");
        SortHeader(b, 121, "c-days c-opt", "Days", "Days left · दिन");
        SortHeader(b, 122, "c-fig", "Qty", "Order qty · मँगाएँ");
        SortHeader(b, 123, "l c-sup", "Supplier", "Last supplier · सप्लायर");
        SortHeader(b, 124, "c-rate", "Rate", "Last rate ₹");
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(130, "tbody");
        foreach (var r in _rows)
        {
            b.OpenElement(131, "tr");

            b.OpenElement(132, "td");
            b.OpenElement(133, "input");
            b.AddAttribute(134, "type", "checkbox");
            // Tick state is read from _selected on every render, so a row keeps its tick when the
            // list is re-sorted or re-filtered.
            b.AddAttribute(135, "checked", _selected.Contains(r.ItemId));
            b.AddAttribute(136, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Toggle(r.ItemId, (bool)(e.Value ?? false))));
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(137, "td");
            b.AddAttribute(138, "class", "l");
            b.OpenElement(139, "span");
            b.AddAttribute(140, "class", "party");
            b.AddAttribute(141, "title", r.Item);
            b.AddContent(142, r.Item);
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(143, "td");
            // Zero or negative stock gets the warning style.
            b.AddAttribute(144, "class", "num " + (r.Stock <= 0 ? "warnval" : ""));
            b.AddContent(145, r.StockText);
            b.CloseElement();

            b.OpenElement(146, "td");
            b.AddAttribute(147, "class", "num dim c-opt");
            b.AddContent(148, r.ReorderText);
            b.CloseElement();

            b.OpenElement(149, "td");
            b.AddAttribute(150, "class", "num");
            b.AddContent(151, r.SoldText);
            b.CloseElement();

            b.OpenElement(152, "td");
            // A DaysLeft of 999 or more means the item is not selling enough to count down, so it
            // shows a dash and is never highlighted; below that, 7 days or fewer is highlighted,
            // e.g. 4 shows as "4" and 2.5 as "2.5", both highlighted.
            b.AddAttribute(153, "class", "num c-opt " + (r.DaysLeft is < 999m and <= 7 ? "warnval" : ""));
            b.AddContent(154, r.DaysLeft >= 999m ? "—" : r.DaysLeft.ToString("0.#"));
            b.CloseElement();

            b.OpenElement(155, "td");
            b.AddAttribute(156, "class", "num");
            b.OpenElement(157, "b");
            b.AddContent(158, r.SuggestedText);
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(159, "td");
            b.AddAttribute(160, "class", "l dim");
            // Supplier id 0 means no remembered supplier; ticking such a row makes Begin open the
            // picker.
            if (r.SupplierId == 0)
            {
                b.AddMarkupContent(161, "<span class=\"badge b-due\" title=\"Tick this row and the screen will ask who to buy from\">ask on order · पूछेंगे</span>");
            }
            else
            {
                b.AddContent(162, r.Supplier);
            }
            b.CloseElement();

            b.OpenElement(163, "td");
            b.AddAttribute(164, "class", "num dim");
            // The rate shows only when LastRate is positive, and then as DisplayLastRate per order
            // unit, formatted through Money.
            b.AddContent(165, r.LastRate > 0 ? Money(r.DisplayLastRate) + " / " + r.OrderUnit : "—");
            b.CloseElement();

            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        if (_rows.Count == 0)
        {
            b.AddMarkupContent(170, "<div class=\"empty\"><div class=\"big\">Nothing to reorder</div>\n"
                + "<div>Everything is above its reorder level and selling slowly enough. 👍</div></div>");
        }
        b.CloseElement();

        // Action keys
        b.OpenElement(180, "div");
        b.AddAttribute(181, "class", "keys");
        b.OpenElement(182, "button");
        b.AddAttribute(183, "id", "orderListPrepare");
        b.AddAttribute(184, "class", "hot");
        // Disabled while nothing is ticked; Begin still re-checks, because ticked ids may belong
        // to rows the search now hides.
        b.AddAttribute(185, "disabled", _selected.Count == 0);
        b.AddAttribute(186, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreparePurchase));
        b.AddMarkupContent(187, "Prepare purchase <span class=\"hi\">खरीद तैयार करें</span> <kbd>Ctrl+Enter</kbd>");
        b.CloseElement();
        b.OpenElement(188, "button");
        b.AddAttribute(189, "id", "orderListCreatePo");
        b.AddAttribute(190, "disabled", _selected.Count == 0);
        b.AddAttribute(191, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreatePo));
        b.AddMarkupContent(192, "<span>📝</span> Create PO <span class=\"hi\">खरीद ऑर्डर</span>");
        b.CloseElement();
        b.OpenElement(193, "button");
        b.AddAttribute(194, "id", "orderListExcel");
        b.AddAttribute(195, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportExcel));
        b.AddMarkupContent(196, "<span>⬇</span> Excel <kbd>Ctrl+E</kbd>");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>One sortable column header: label, the sort arrow and the click that sorts.</summary>
    private void SortHeader(RenderTreeBuilder b, int sequence, string css, string key, string label)
    {
        // The region gives this header its own sequence space, so the inner numbers 0 to 4 repeat
        // for every header without clashing with the caller's numbers.
        b.OpenRegion(sequence);
        b.OpenElement(0, "th");
        b.AddAttribute(1, "class", css + " " + _sort.Class(key));
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow(key)));
        b.AddContent(3, label + " ");
        b.AddContent(4, _sort.Mark(key));
        b.CloseElement();
        b.CloseRegion();
    }

    // The sort columns are the row's own properties, so they show what a row shows.
    private static Dictionary<string, Func<PurchaseSuggestion, IComparable?>> SortKeys => new()
    {
        ["Item"]     = r => r.Item,
        ["Stock"]    = r => r.Stock,
        ["Reorder"]  = r => r.ReorderLevel,
        ["Sold"]     = r => r.SoldRecently,
        ["Days"]     = r => r.DaysLeft,   // ≥ 999 = not selling to count down
        ["Qty"]      = r => r.SuggestedQty,   // what they will buy
        ["Supplier"] = r => r.Supplier ?? "",
        ["Rate"]     = r => r.DisplayLastRate,
    };

    /// <summary>
    /// Filter the list by the search box, then order it through
    /// <see cref="TableSort.Apply{TRow}"/> by the chosen column.
    /// </summary>
    private void ReSort()
    {
        // Trimmed, so a search of only spaces shows every row.
        var q = _query.Trim();
        var rows = _natural;
        if (q.Length > 0)
        {
            // Matches item or supplier name, case-insensitive in the current culture, with a
            // missing supplier treated as an empty name; a query of "oil" keeps an item named
            // "Mustard Oil" and also any row whose supplier name contains "oil".
            rows = rows.Where(r =>
                r.Item.Contains(q, StringComparison.CurrentCultureIgnoreCase) ||
                (r.Supplier ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
        }
        // Assigned to _rows only after filtering, so the sort sees just the matching rows.
        _rows = _sort.Apply(rows, SortKeys);
    }

    /// <summary>A header click is a request to look at that column.</summary>
    private void SortNow(string key) { _sort.By(key); ReSort(); }

    /// <summary>
    /// Loads once when the component starts; after that the period picker, Refresh, F5, a created
    /// order and the window's reload (once the purchase entry it opened closes) reload.
    /// </summary>
    protected override void OnInitialized() { Host.ReloadRequested += OnReload; Load(); }

    private void OnReload() => InvokeAsync(() => { Load(); StateHasChanged(); });

    public void Dispose() => Host.ReloadRequested -= OnReload;

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Focus goes to the root div once, after the first render, so the keyboard shortcuts work
        // without a click first.
        if (first) await _root.FocusAsync();
    }

    /// <summary>Recompute the list. Refresh and F5 call this.</summary>
    private void Load()
    {
        try
        {
            // If the service throws, the lines after it are skipped, so the previous list stays on
            // screen beside the error message.
            _natural = Planning.Suggestions(_days);
            ReSort();
            // Prunes ticks to visible items; because _rows is already filtered here, ticks on rows
            // hidden by an active search are dropped as well.
            _selected.RemoveWhere(id => _rows.All(r => r.ItemId != id));
            // A successful load clears any earlier message.
            _notify = null;
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not build the order list"); }
    }

    private void Toggle(int itemId, bool selected)
    {
        if (selected) _selected.Add(itemId); else _selected.Remove(itemId);
    }

    /// <summary>PreparePurchase — hand the set to Purchase as a draft.</summary>
    private void PreparePurchase() => Begin(PlanAction.Bill);

    /// <summary>
    /// Create a PO — in place, not across the screen.
    ///
    /// A purchase order creates nothing downstream — no invoice, no stock, no need to
    /// inspect it before committing — so the cross-screen prefill exists to serve a
    /// problem this path does not have.
    /// </summary>
    private void CreatePo() => Begin(PlanAction.Order);

    /// <summary>
    /// Everything Prepare and Create PO go through before diverging only at the create
    /// call.
    /// </summary>
    private void Begin(PlanAction action)
    {
        // Both actions are gated on the same purchase invoice insert permission; only the refusal
        // wording differs by action.
        if (!Session.Can("PurchaseInvoice", PermissionAction.Create))
        {
            _notify = action == PlanAction.Bill
                ? "You cannot create purchase bills. Ask the administrator. · खरीद बनाने की अनुमति नहीं है।"
                : "You cannot create purchase orders. Ask the administrator. · खरीद ऑर्डर बनाने की अनुमति नहीं है।";
            return;
        }
        // Only ticked rows that are also visible count; if every ticked row is hidden by the
        // search, nothing happens.
        var chosen = _rows.Where(r => _selected.Contains(r.ItemId)).ToList();
        if (chosen.Count == 0) return;

        // Distinct known suppliers among the chosen rows, ignoring rows with supplier id 0.
        var suppliers = chosen.Where(r => r.SupplierId != 0).Select(r => r.SupplierId).Distinct().ToList();
        if (suppliers.Count > 1) { _notify = "One supplier at a time. Select rows that share a supplier. · एक बार में एक ही सप्लायर चुनें।"; return; }
        // Runs at once only when every chosen row shares one known supplier. If one row has
        // supplier 4 and another has none, suppliers is [4] but not all rows are known, so the
        // picker opens with 4 preselected.
        if (suppliers.Count == 1 && chosen.All(r => r.SupplierId != 0))
        {
            Run(action, suppliers[0]);
            return;
        }

        try
        {
            // Loads up to 2000 supplier parties to fill the picker.
            _askSuppliers = Data.Parties(null, PartyType.Supplier, 2000).ToList();
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not load suppliers"); return; }
        if (_askSuppliers.Count == 0)
        {
            _notify = "Add a supplier first, under Parties. · पहले Parties में सप्लायर जोड़ें।";
            return;
        }
        // FirstOrDefault with a default value: the one known supplier if there is one, otherwise
        // the first party in the list.
        _askSupplierId = suppliers.FirstOrDefault(_askSuppliers[0].Id);
        // Setting _ask opens the picker on the next render; nothing is created until
        // ConfirmSupplier.
        _ask = action;
    }

    /// <summary>The supplier picker's OK.</summary>
    private void ConfirmSupplier()
    {
        // Ignores OK when the picker is not open or no positive supplier id is chosen; the picker
        // is closed before running, so it is gone whatever Run does.
        if (_ask is not { } action || _askSupplierId <= 0) return;
        _ask = null;
        Run(action, _askSupplierId);
    }

    private void Run(PlanAction action, int supplierId)
    {
        // The selection is read again from _rows rather than passed in from Begin, so the direct
        // path and the picker path both use the current set.
        var chosen = _rows.Where(r => _selected.Contains(r.ItemId)).ToList();
        if (chosen.Count == 0) return;
        // The name comes from a visible row already tied to that supplier, else from the picker's
        // list, else it is empty.
        var supplierName = _rows.FirstOrDefault(r => r.SupplierId == supplierId)?.Supplier
            ?? _askSuppliers.FirstOrDefault(p => p.Id == supplierId)?.Name ?? "";

        if (action == PlanAction.Bill) RunBill(chosen, supplierId, supplierName);
        else RunOrder(chosen, supplierId, supplierName);
    }

    /// <summary>
    /// The rate shown on the row if it is positive, else the item's purchase rate, else 0 when the
    /// item is not found.
    /// </summary>
    private decimal RateFor(PurchaseSuggestion r) => r.DisplayLastRate > 0
        ? r.DisplayLastRate
        : (Data.GetItem(r.ItemId)?.PurchaseRate ?? 0);

    private void RunBill(List<PurchaseSuggestion> chosen, int supplierId, string supplierName)
    {
        // Pack items are rounded up to whole packs: a suggestion of 25 with 12 per pack gives
        // 25/12 ≈ 2.08, which becomes 3. Items without a pack keep the suggested quantity.
        var lines = chosen.Select(r => new PurchaseDraftLine(r.Item,
            r.HasPack ? Math.Ceiling(r.SuggestedQty / r.UnitsPerPack) : r.SuggestedQty,
            RateFor(r))).ToList();
        // The draft goes to the host to open elsewhere; nothing is saved here and the ticks are
        // kept.
        Host.RequestBulkPurchase(new BulkPurchasePrefill(supplierId, supplierName, lines));
    }

    private void RunOrder(List<PurchaseSuggestion> chosen, int supplierId, string supplierName)
    {
        var lines = new List<InvoiceLineInput>();
        foreach (var r in chosen)
        {
            var item = Data.GetItem(r.ItemId);
            // Items that can no longer be found are skipped; only an entirely empty result is
            // reported.
            if (item is null) continue;
            var qty = r.HasPack ? Math.Ceiling(r.SuggestedQty / r.UnitsPerPack) : r.SuggestedQty;
            // Uses the same whole-pack rounding as the bill path before converting through
            // PackUnitService.
            lines.Add(PackUnitService.ToInput(item, qty, RateFor(r), 0m, !r.HasPack));
        }
        if (lines.Count == 0) { _notify = "Nothing to order."; return; }

        var result = PurchaseOrders.Create(new PurchaseOrderRequest
        {
            PartyId = supplierId, Narration = "From What to Order", Lines = lines,
        });
        // On failure the service's error is shown and the ticks are kept, so the user can try
        // again.
        if (!result.Success) { _notify = result.Error; return; }

        // Ticks are cleared before the reload, so ordered items are not left selected; the notice
        // is set after it, since a successful load clears the message.
        _selected.Clear();
        Load();
        _notify = $"✓ Purchase order {result.Value!.OrderNumber} created for {supplierName} · {lines.Count} item(s). Receive it from Purchase Orders.";
    }

    private void ExportExcel()
    {
        // Only the sales period is passed, as an invariant-culture string, with the first two
        // fields at their defaults and the tag "order-list"; the host does the export.
        Host.RequestExport(new SalesExportRequest(default, default, _days.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "order-list"));
    }

    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    private async Task OnKey(KeyboardEventArgs e)
    {
        // Either letter case is accepted, since Key reports "E" when Shift or Caps Lock is on.
        if (e.CtrlKey && (e.Key == "e" || e.Key == "E")) { ExportExcel(); return; }
        // Ctrl+Enter runs Prepare purchase, the same as its button; Create PO has no shortcut.
        if (e.CtrlKey && e.Key == "Enter") { PreparePurchase(); return; }
        if (e.Key == "F5") Load();
        // Keeps the method async for the event callback; no other work waits here.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Two decimals with Indian digit grouping: 123456.5 becomes ₹1,23,456.50.
    /// </summary>
    private static string Money(decimal d) => "₹" + d.ToString("N2", new System.Globalization.CultureInfo("en-IN"));
}
