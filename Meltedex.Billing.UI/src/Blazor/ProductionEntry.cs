/*
 * Builds a production-voucher entry screen as a hand-written Blazor render tree. Header fields
 * choose the output item, quantity, date and narration; a search box adds raw-material lines; a
 * side panel totals material cost from each item's purchase rate. All state lives in private
 * fields. Every handler changes those fields and calls SyncDirty, so the host knows whether there
 * is unsaved work, and Blazor re-renders after each callback. Save checks the entry, sends a
 * ProductionRequest to ProductionService.Create and, on success, calls Reset to clear the card and
 * the host's dirty flag. Keys reach the shortcut coach first, then the suggestion list while the
 * search box has focus, and otherwise move the current row.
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
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

public class ProductionEntry : ComponentBase
{
    /// <summary>
    /// The same instance is handed to HtmlShortcutBar, so the bar and OnKey share one set of
    /// bindings.
    /// </summary>
    private readonly HtmlShortcutCoach _shortcuts = new();
    /// <summary>
    /// One consumed material. Qty starts at 1, so a newly added line already counts toward the cost
    /// and the save.
    /// </summary>
    private sealed class Line
    {
        public required Item Item { get; init; }
        public decimal Qty { get; set; } = 1m;
    }

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ProductionService Production { get; set; } = null!;
    [Inject] private MasterDataService Data { get; set; } = null!;
    /// <summary>
    /// Optional. Every call through it uses ?., so without a host the screen still works and dirty
    /// tracking is skipped.
    /// </summary>
    [Parameter] public BlazorHostBridge? Host { get; set; }

    // Production makes a finishable item and consumes raw materials. It is not sales, stock
    // transfer, or customer billing; it therefore does not expose invoice/tax/outward settings.
    private ElementReference _root;
    /// <summary>
    /// Items allowed in production, loaded once in OnInitialized. The list feeds the output
    /// dropdown and is also used to resolve OutputName.
    /// </summary>
    private List<Item> _items = new();
    /// <summary>
    /// At most eight suggestions. The list is emptied on blur, after a line is added, and on
    /// Escape.
    /// </summary>
    private List<Item> _matches = new();
    private readonly List<Line> _inputs = new();
    /// <summary>
    /// An _outputId of 0 means no output is chosen, which matches the placeholder option. _cur is
    /// the highlighted input row and _sel the highlighted suggestion; _sel is -1 when none is
    /// highlighted.
    /// </summary>
    private int _outputId, _cur, _sel = -1;
    private decimal _outputQty;
    private string _search = "";
    private DateTime _date = DateTime.Today;
    private string? _narration, _notify, _okMsg;
    private bool _searchFocused, _editingCell;
    private bool _saving;

    /// <summary>
    /// Empty when no output is chosen or when the id is not among the loaded items.
    /// </summary>
    private string OutputName => _items.FirstOrDefault(i => i.Id == _outputId)?.ItemName ?? "";
    /// <summary>
    /// Lines with zero or negative quantity are skipped, the same lines Save leaves out. Example:
    /// 2.5 at rate 40 plus 1 at rate 15 gives 115.
    /// </summary>
    private decimal MaterialCost => _inputs.Where(l => l.Qty > 0m).Sum(l => l.Qty * l.Item.PurchaseRate);
    /// <summary>
    /// Anything that differs from the state Reset leaves counts as unsaved: a chosen output, a
    /// nonzero quantity, any line (even one with zero quantity), a date other than today, or a
    /// non-blank narration.
    /// </summary>
    private bool HasUnsavedChanges => _outputId > 0 || _outputQty != 0m || _inputs.Count > 0
        || _date.Date != DateTime.Today || !string.IsNullOrWhiteSpace(_narration);

    /// <summary>
    /// Sequence numbers must stay fixed per source position so Blazor's diff can match elements
    /// across renders. Loops reuse the same numbers on each pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "app cb");
        // The tabindex makes the root div focusable, so OnAfterRenderAsync can focus it and
        // keydown reaches OnKey before any field is clicked.
        b.AddAttribute(2, "tabindex", "0");
        b.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        b.AddElementReferenceCapture(4, r => _root = r);

        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "bar");
        b.AddMarkupContent(7, "<h1>Production <span class=\"hi\" style=\"color:var(--dim);font-weight:500;font-size:14px\">उत्पादन</span></h1>\r\n    <span class=\"sp\"></span>\r\n    ");
        b.OpenElement(8, "button");
        b.AddAttribute(9, "class", "tbtn");
        b.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        b.AddMarkupContent(11, "◐");
        b.CloseElement();
        b.CloseElement();

        if (_notify != null)
        {
            b.OpenElement(12, "div");
            b.AddAttribute(13, "class", "notify");
            b.AddContent(14, _notify);
            b.CloseElement();
        }
        if (_okMsg != null)
        {
            b.OpenElement(15, "div");
            b.AddAttribute(16, "class", "notify");
            b.AddAttribute(17, "style", "background:var(--ok)");
            b.AddContent(18, _okMsg);
            b.CloseElement();
        }

        b.OpenElement(19, "div");
        b.AddAttribute(20, "class", "cbbody");
        b.OpenElement(21, "div");
        b.AddAttribute(22, "class", "cbmain");
        RenderHeaderFields(b);
        RenderFinder(b);
        RenderInputTable(b);
        b.CloseElement();
        RenderSide(b);
        b.CloseElement();

        b.OpenComponent<HtmlShortcutBar>(168);
        b.AddComponentParameter(169, "Coach", _shortcuts);
        // Passes StateHasChanged, so an action run from the bar is followed by a re-render of this
        // component.
        b.AddComponentParameter(170, "OnInvoked", EventCallback.Factory.Create(this, StateHasChanged));
        b.CloseComponent();
        b.CloseElement();
    }

    private void RenderHeaderFields(RenderTreeBuilder b)
    {
        b.OpenElement(23, "div");
        b.AddAttribute(24, "class", "cbtop pi");

        b.OpenElement(25, "div");
        b.AddAttribute(26, "class", "field");
        b.AddMarkupContent(27, "<label>Make (output) <span class=\"req\">*</span></label>");
        b.OpenElement(28, "select");
        b.AddAttribute(29, "id", "outputSel");
        // Binding to _outputId lets Reset return the dropdown to the placeholder option, whose
        // value is 0.
        b.AddAttribute(30, "value", _outputId);
        b.AddAttribute(31, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            // Option values are item ids or 0, so the parsed text maps straight to _outputId.
            _outputId = int.Parse(e.Value!.ToString()!);
            SyncDirty();
        }));
        b.OpenElement(32, "option");
        b.AddAttribute(33, "value", "0");
        b.AddMarkupContent(34, "— finished item —");
        b.CloseElement();
        foreach (var item in _items)
        {
            b.OpenElement(35, "option");
            b.AddAttribute(36, "value", item.Id);
            b.AddAttribute(37, "data-i18n-business-data");
            b.AddContent(38, item.ItemName);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(40, "div");
        b.AddAttribute(41, "class", "field");
        b.AddMarkupContent(42, "<label>Quantity made <span class=\"req\">*</span></label>");
        b.OpenElement(43, "input");
        b.AddAttribute(44, "class", "amt");
        b.AddAttribute(45, "inputmode", "decimal");
        b.AddAttribute(46, "data-min", "0");
        b.AddAttribute(47, "data-decimals", "3");
        // Num shows zero as an empty box so the placeholder appears.
        b.AddAttribute(48, "value", Num(_outputQty));
        b.AddAttribute(49, "placeholder", "0");
        b.AddAttribute(50, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            // Text that does not parse becomes 0 through Dec, and Save then rejects it as no
            // quantity.
            _outputQty = Dec(e);
            SyncDirty();
        }));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(52, "div");
        b.AddAttribute(53, "class", "field");
        b.AddMarkupContent(54, "<label>Date</label>");
        b.OpenComponent<DateBox>(55);
        // DateBox takes a yyyy-MM-dd string and reports changes as text.
        b.AddComponentParameter(56, "Value", _date.ToString("yyyy-MM-dd"));
        b.AddComponentParameter(57, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            // A value that fails to parse leaves the previous date in place, but the dirty flag is
            // still resynced.
            if (DateTime.TryParse(e.Value?.ToString(), out var picked)) _date = picked;
            SyncDirty();
        }));
        b.CloseComponent();
        b.CloseElement();

        b.OpenElement(59, "div");
        b.AddAttribute(60, "class", "field");
        b.AddMarkupContent(61, "<label>Narration</label>");
        b.OpenElement(62, "input");
        b.AddAttribute(63, "value", _narration);
        b.AddAttribute(64, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _narration = e.Value?.ToString();
            SyncDirty();
        }));
        b.AddAttribute(65, "placeholder", "batch / job note");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderFinder(RenderTreeBuilder b)
    {
        b.OpenElement(67, "div");
        b.AddAttribute(68, "class", "cbfind");
        b.OpenElement(69, "input");
        b.AddAttribute(70, "id", "itemSearch");
        b.AddAttribute(71, "data-guard-typing");
        b.AddAttribute(72, "placeholder", "Add a raw material consumed (Ctrl+F) — ↓ pick, Enter add");
        b.AddAttribute(73, "value", _search);
        b.AddAttribute(74, "autocomplete", "off");
        b.AddAttribute(75, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _search = e.Value?.ToString() ?? "";
            // Every keystroke reruns the search and resets the highlighted suggestion.
            Match();
        }));
        b.AddAttribute(76, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _searchFocused = true; }));
        b.AddAttribute(77, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () =>
        {
            _searchFocused = false;
            _matches = new();
            _sel = -1;
        }));
        b.CloseElement();

        if (_matches.Count > 0)
        {
            b.OpenElement(78, "div");
            b.AddAttribute(79, "class", "sugg");
            for (var i = 0; i < _matches.Count; i++)
            {
                var match = _matches[i];
                // Copies the loop variable so each handler captures its own index, not the final
                // value of i.
                var index = i;
                b.OpenElement(80, "div");
                b.AddAttribute(81, "class", "sg " + (index == _sel ? "on" : ""));
                // Uses mousedown because it fires before the search box's blur, and that blur
                // would otherwise empty _matches before the pick is made.
                b.AddAttribute(82, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => { AddInput(match); }));
                b.OpenElement(83, "span");
                b.AddAttribute(84, "class", "sn");
                b.AddAttribute(85, "data-i18n-business-data");
                b.AddContent(86, match.ItemName);
                b.CloseElement();
                b.OpenElement(88, "span");
                b.AddAttribute(89, "class", "smeta");
                b.AddAttribute(90, "data-i18n-business-data");
                b.AddContent(91, "Stock ");
                b.AddContent(92, match.CurrentStockQty.ToString("0.##"));
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void RenderInputTable(RenderTreeBuilder b)
    {
        b.OpenElement(94, "div");
        b.AddAttribute(95, "class", "cbwrap");
        b.OpenElement(96, "table");
        b.AddAttribute(97, "class", "cbtbl");
        b.AddMarkupContent(98, "<colgroup><col><col class=\"c-q\"><col class=\"c-r\"><col class=\"c-x\"></colgroup>");
        b.AddMarkupContent(99, "<thead><tr><th class=\"l\">Raw material used <span class=\"hi\">कच्चा माल</span></th><th>Qty used</th><th>Cost (auto) ₹</th><th></th></tr></thead>");
        b.OpenElement(100, "tbody");
        for (var i = 0; i < _inputs.Count; i++)
        {
            var line = _inputs[i];
            // Captured per row so the focus, click and remove handlers act on this row's position.
            var index = i;
            b.OpenElement(101, "tr");
            b.AddAttribute(102, "class", index == _cur ? "cur" : "");
            b.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { if (index < _inputs.Count) _cur = index; }));

            b.OpenElement(104, "td");
            b.AddAttribute(105, "class", "l");
            b.OpenElement(106, "span");
            b.AddAttribute(107, "class", "party");
            b.AddAttribute(108, "data-i18n-business-data");
            b.AddContent(109, line.Item.ItemName);
            b.CloseElement();
            b.OpenElement(111, "span");
            b.AddAttribute(112, "class", "lnote");
            b.AddContent(113, "stock ");
            b.AddContent(114, line.Item.CurrentStockQty.ToString("0.##"));
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(116, "td");
            b.OpenElement(117, "input");
            b.AddAttribute(118, "class", "gnum");
            b.AddAttribute(119, "inputmode", "decimal");
            b.AddAttribute(120, "data-min", "0");
            b.AddAttribute(121, "data-decimals", "3");
            b.AddAttribute(122, "value", Num(line.Qty));
            b.AddAttribute(123, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () =>
            {
                _cur = index;
                _editingCell = true;
            }));
            b.AddAttribute(124, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _editingCell = false; }));
            b.AddAttribute(125, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // Writes into the Line object captured for this row, so the row's cost cell and
                // MaterialCost update on the next render.
                line.Qty = Dec(e);
                SyncDirty();
            }));
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(127, "td");
            b.AddAttribute(128, "class", "num");
            // Shown for every row, including zero quantity, whereas the totals skip non-positive
            // lines.
            b.AddContent(129, Money(line.Qty * line.Item.PurchaseRate));
            b.CloseElement();

            b.OpenElement(131, "td");
            b.OpenElement(132, "button");
            b.AddAttribute(133, "class", "xr");
            b.AddAttribute(134, "title", "Remove");
            b.AddAttribute(135, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Remove(index); }));
            b.AddMarkupContent(136, "✕");
            b.CloseElement();
            b.CloseElement();

            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        // The empty-state message is placed after the table, inside the same wrapper.
        if (_inputs.Count == 0)
        {
            b.AddMarkupContent(137, "<div class=\"empty\"><div class=\"big\">No raw materials yet</div>\r\n              <div>Add the items consumed to make the output.</div></div>");
        }
        b.CloseElement();
    }

    private void RenderSide(RenderTreeBuilder b)
    {
        b.OpenElement(139, "div");
        b.AddAttribute(140, "class", "cbside");
        b.OpenElement(141, "div");
        b.AddAttribute(142, "class", "cbtot");

        b.OpenElement(143, "div");
        b.AddAttribute(144, "class", "trow");
        b.AddMarkupContent(145, "<span>Making</span>");
        b.OpenElement(146, "b");
        b.AddAttribute(147, "data-i18n-business-data");
        b.AddContent(148, _outputQty.ToString("0.##"));
        b.AddContent(149, " ");
        b.AddContent(150, OutputName);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(152, "div");
        b.AddAttribute(153, "class", "trow");
        b.AddMarkupContent(154, "<span>Raw materials</span>");
        b.OpenElement(155, "b");
        // Counts only positive-quantity lines, the same filter that MaterialCost and Save use.
        b.AddContent(156, _inputs.Count(l => l.Qty > 0m));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(158, "div");
        b.AddAttribute(159, "id", "productionMaterialCost");
        b.AddAttribute(160, "class", "grandrow");
        b.AddMarkupContent(161, "<span>Material cost</span>");
        b.OpenElement(162, "span");
        b.AddAttribute(163, "class", "gv");
        b.AddContent(164, Money(MaterialCost));
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.AddMarkupContent(166, "<div class=\"cbhint\">Inputs leave stock and the output enters stock together. Cost is calculated automatically from each material's purchase rate.</div>");
        b.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Shortcuts are registered before the item load, so they exist even if loading fails.
        BuildShortcuts();
        try
        {
            // If loading fails, _items stays empty, leaving only the placeholder in the dropdown,
            // and the error appears in the notify banner.
            _items = Data.AllItemsForPicker(true).Where(CanUseInProduction).ToList();
        }
        catch (Exception ex)
        {
            _notify = UiErrorReporter.Report(ex, "Could not load items");
        }
    }

    private void BuildShortcuts()
    {
        // Gives the coach live access to the saving flag.
        _shortcuts.Busy = () => _saving;
        // F or F2 focuses the search box through the JS helper, S or F9 runs Save, and N runs
        // NewEntry, which may ask for confirmation first.
        _shortcuts.Add("F", true, "Add material", () => JS.InvokeVoidAsync("dalrovioFocus", "itemSearch").AsTask(), "🔍")
            .Alias("F2");
        _shortcuts.Add("S", true, "Save", () => { Save(); return Task.CompletedTask; }, "💾", primary: true)
            .Alias("F9");
        _shortcuts.Add("N", true, "New", NewEntry, "↺");
    }

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Focuses the root once after the first render so shortcuts work immediately.
        if (first) await _root.FocusAsync();
    }

    private void Match()
    {
        var q = _search.Trim();
        try
        {
            // An empty query clears the list without calling the service. A one-character query
            // asks for 40 results and a longer one for 20. That limit applies before the
            // production filter, so fewer than eight may remain.
            _matches = q.Length == 0 ? new() : Data.SearchItems(q, q.Length == 1 ? 40 : 20, true)
                .Where(CanUseInProduction).Take(8).ToList();
        }
        catch (Exception ex)
        {
            _matches = new();
            _notify = UiErrorReporter.Report(ex, "Search failed");
        }
        // Preselects the first suggestion so Enter adds it at once.
        _sel = _matches.Count > 0 ? 0 : -1;
    }

    private void AddInput(Item item)
    {
        // Adding the same item again creates a separate line; lines are not merged.
        _inputs.Add(new Line { Item = item });
        // The new line becomes the current row.
        _cur = _inputs.Count - 1;
        _search = "";
        _matches = new();
        _sel = -1;
        SyncDirty();
        // Sends focus back to the search box so several materials can be added in a row.
        JS.InvokeVoidAsync("dalrovioFocus", "itemSearch");
    }

    private void Remove(int i)
    {
        // Indexes outside the list are ignored, which covers Delete on an empty table.
        if (i < 0 || i >= _inputs.Count) return;
        _inputs.RemoveAt(i);
        // Keeps the cursor on a valid row. Removing the last of three lines (index 2) moves _cur
        // to 1; removing the only line leaves it at 0.
        if (_cur >= _inputs.Count) _cur = Math.Max(0, _inputs.Count - 1);
        SyncDirty();
    }

    private void Save()
    {
        // The flag blocks a second Save while one is running, and the shortcut coach reads it
        // through Busy.
        if (_saving) return;
        // The checks run in order and stop at the first failure, each putting its message in the
        // notify banner.
        if (_outputId == 0) { _notify = "Choose the item you are making."; return; }
        if (_outputQty <= 0m) { _notify = "Enter how much you made."; return; }
        // Zero-quantity lines are dropped rather than rejected, so at least one positive line is
        // required.
        var inputs = _inputs.Where(l => l.Qty > 0m).ToList();
        if (inputs.Count == 0) { _notify = "Add at least one raw material consumed."; return; }
        // Only the filtered lines are compared, so a zero-quantity line for the output item does
        // not block the save.
        if (inputs.Any(l => l.Item.Id == _outputId)) { _notify = "An item can't be both a raw material and the output."; return; }
        _saving = true;
        try
        {
            // Only item ids and quantities are sent. The cost shown on screen is not part of the
            // request.
            var request = new ProductionRequest
            {
                OutputItemId = _outputId, OutputQty = _outputQty, Date = _date,
                Narration = string.IsNullOrWhiteSpace(_narration) ? null : _narration.Trim(),
                Inputs = inputs.Select(l => new InvoiceLineInput { ItemId = l.Item.Id, Quantity = l.Qty }).ToList()
            };
            var r = Production.Create(request);
            // On failure the entry is kept so it can be corrected, and the service's error is
            // shown.
            if (!r.Success) { _notify = r.Error; return; }
            // Built before Reset, because Reset clears _outputQty and _outputId, which OutputName
            // depends on. Reset leaves _okMsg alone, so the confirmation stays visible.
            _okMsg = $"✓ Production {r.Value!.VoucherNumber} · made {_outputQty:0.##} {OutputName}";
            Reset();
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not save production"); }
        finally { _saving = false; }
    }

    /// Clears the card for a new entry.
    private void Reset()
    {
        _inputs.Clear();
        _outputId = 0;
        _outputQty = 0m;
        _cur = 0;
        _search = "";
        _matches = new();
        _sel = -1;
        _narration = null;
        // Setting the date back to today is required for HasUnsavedChanges to report clean.
        _date = DateTime.Today;
        _notify = null;
        // Set directly, because the cleared state is exactly what HasUnsavedChanges treats as
        // clean.
        Host?.SetDirty(false);
    }

    private async Task NewEntry()
    {
        // Asks only when something would be lost. Declining the browser confirm leaves the entry
        // untouched.
        if (HasUnsavedChanges && !await JS.InvokeAsync<bool>("confirm",
            "Clear this unsaved production entry and start a new one?\nयह अधूरा उत्पादन हटाकर नया शुरू करें?")) return;
        Reset();
    }

    /// <summary>
    /// Inactive, service and batch-tracked items are excluded from both the output list and the
    /// material search.
    /// </summary>
    private static bool CanUseInProduction(Item item) => item.IsActive && !item.IsService && !item.TrackBatches;

    /// <summary>
    /// Called after every edit so the host always holds the current HasUnsavedChanges value.
    /// </summary>
    private void SyncDirty() => Host?.SetDirty(HasUnsavedChanges);

    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    private async Task OnKey(KeyboardEventArgs e)
    {
        // If the shortcut coach handles the key, nothing else runs.
        if (await _shortcuts.HandleAsync(e)) return;

        // While suggestions are open, the arrow keys move within the list and stop at its ends.
        // Enter adds the highlighted item, and Escape clears the text and the list. Every key
        // stops here.
        if (_searchFocused && _matches.Count > 0)
        {
            switch (e.Key)
            {
                case "ArrowDown": _sel = Math.Min(_matches.Count - 1, _sel + 1); break;
                case "ArrowUp": _sel = Math.Max(0, _sel - 1); break;
                case "Enter": if (_sel >= 0) AddInput(_matches[_sel]); break;
                case "Escape": _search = ""; _matches = new(); _sel = -1; break;
            }
            return;
        }
        // While the search box or a quantity cell is being edited, plain keys belong to that
        // field, so row navigation and Delete are skipped.
        if (_searchFocused || _editingCell) return;
        switch (e.Key)
        {
            // Row movement stops at both ends, and Delete removes the current row through Remove.
            case "ArrowDown": _cur = Math.Min(_inputs.Count - 1, _cur + 1); break;
            case "ArrowUp": _cur = Math.Max(0, _cur - 1); break;
            case "Delete": Remove(_cur); break;
        }
    }

    /// <summary>
    /// Zero renders as an empty string so inputs show their placeholder. 1.5 shows as 1.5 and 2.000
    /// shows as 2.
    /// </summary>
    private static string Num(decimal d) => d == 0 ? "" : d.ToString("0.###");
    /// <summary>
    /// Uses Indian digit grouping, so 123456.5 becomes ₹1,23,456.50.
    /// </summary>
    private static string Money(decimal d) => "₹" + d.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("en-IN"));
    /// <summary>
    /// Any text that is not a decimal, including empty or null, becomes 0.
    /// </summary>
    private static decimal Dec(ChangeEventArgs e) => decimal.TryParse(e.Value?.ToString(), out var d) ? d : 0m;
}
