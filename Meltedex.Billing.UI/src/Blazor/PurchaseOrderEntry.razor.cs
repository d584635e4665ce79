/*
 * Builds a purchase-order entry form by hand with a RenderTreeBuilder and keeps the whole draft in
 * private fields of one component. Header fields, the item search, the quick add-item dialog and
 * the line grid each write into those fields through event callbacks, and most edits end in
 * SyncDirty so the host learns whether the draft differs from a blank form. Items reach the grid
 * from search results through AddItem, or from the dialog through SaveQuickItem, which creates the
 * item, looks it up again and then calls AddItem. Save sends the lines with a positive quantity,
 * creating or updating depending on whether an existing order was loaded, then calls Reset. Every
 * key arrives at one root handler, OnKey, which hands it to the dialog, the shortcut coach, the
 * search list or the grid, in that order.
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

// Purchase ORDER entry for the Blazor host.
//
// Editing: the host passes InitialRecordId to open an existing order. Load
// that order, replace the draft lines, and save through
// PurchaseOrderService.Update.
public class PurchaseOrderEntry : ComponentBase
{
    // ── deps ──────────────────────────────────────────────────────────────
    [Inject] IJSRuntime JS { get; set; } = null!;
    [Inject] AppSession Session { get; set; } = null!;
    [Inject] PurchaseOrderService Orders { get; set; } = null!;
    [Inject] MasterDataService Data { get; set; } = null!;

    /// <summary>
    /// Every use of Host is null-conditional, so without a host the screen still works but never
    /// opens an existing order and reports no dirty state.
    /// </summary>
    [Parameter] public BlazorHostBridge? Host { get; set; }

    /// <summary>
    /// Filled once by BuildShortcuts and passed to HtmlShortcutBar for display; outside the dialog,
    /// OnKey offers every key to it before its own routing.
    /// </summary>
    private readonly HtmlShortcutCoach _shortcuts = new();

    private List<Party> _parties = [];
    private List<Item> _matches = [];
    /// <summary>
    /// Draft lines in grid order. Row indexes used by Remove, _cur and the input ids are positions
    /// in this list, so removing a line shifts every later row up by one.
    /// </summary>
    private readonly List<Line> _lines = [];
    /// <summary>
    /// Index of the highlighted suggestion in _matches, or -1 when nothing is highlighted; Enter in
    /// the search box adds the item at this index.
    /// </summary>
    private int _sel = -1;
    private string _search = "";

    private DateTime _date = DateTime.Today;

    private ElementReference _root;
    /// <summary>
    /// Set only by LoadForEdit after the order passes CanEdit. While it has a value, Save calls
    /// Update instead of Create and shows the updated message; Reset clears it.
    /// </summary>
    private int? _editingId;
    private string? _editingNumber;
    private int _partyId;
    /// <summary>
    /// Current grid row for arrow keys, Delete and F8. It becomes -1 when ArrowDown is pressed on
    /// an empty grid, since Math.Min(-1, 1) is -1; Remove and CanTogglePack both reject values
    /// outside the list.
    /// </summary>
    private int _cur;
    private string? _narration;
    /// <summary>
    /// Text for the error banner; it stays until Reset clears it or another message replaces it.
    /// </summary>
    private string? _notify;
    /// <summary>
    /// Success banner text. Reset does not clear it, so after a save the message remains on the
    /// fresh form.
    /// </summary>
    private string? _okMsg;
    /// <summary>
    /// Together with _editingCell, decides in OnKey whether arrow keys and Delete drive the grid;
    /// both flags are kept by focus and blur handlers on the search box and the grid inputs.
    /// </summary>
    private bool _searchFocused;
    private bool _editingCell;
    /// <summary>
    /// Stops Save from running twice and is reported to the shortcut coach as its Busy state.
    /// </summary>
    private bool _saving;
    private DateTime? _expected;

    // Quick "add new item" dialog; it saves through the same master service
    // as the Item Master screen.
    private string _quickName = "", _quickBuy = "", _quickSell = "";
    /// <summary>
    /// Units and tax slabs are loaded each time the add-item dialog opens, not at start-up.
    /// </summary>
    private List<UnitOfMeasure> _units = [];
    private List<TaxSlab> _slabs = [];

    /// <summary>
    /// The draft counts as changed when any field differs from what Reset leaves: a chosen
    /// supplier, any line (even one at zero quantity), an order date other than today, an expected
    /// date, or a note that is not blank. NewEntry asks before discarding when this is true, and
    /// SyncDirty reports it to the host.
    /// </summary>
    private bool HasUnsavedChanges =>
        _partyId > 0
        || _lines.Count > 0
        || _date.Date != DateTime.Today
        || _expected.HasValue
        || !string.IsNullOrWhiteSpace(_narration);

    /// <summary>
    /// Blazor matches elements between renders by the sequence number on each builder call, so each
    /// number must stay fixed for its place in the code. Loops reuse the same numbers for every
    /// row, and new markup needs new unique numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app cb");
        // tabindex makes the root div focusable, so OnAfterRenderAsync can focus it and its
        // onkeydown receives the keys that bubble up from every input inside.
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddElementReferenceCapture(4, r => _root = r);

        // ── title bar ──
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bar");
        builder.AddMarkupContent(7, "<h1>Purchase Order <span class=\"hi\" style=\"color:var(--dim);font-weight:500;font-size:14px\">खरीद ऑर्डर</span></h1>");
        if (_editingNumber != null)
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "chip b-ed");
            builder.AddContent(10, "Editing ");
            builder.AddContent(11, _editingNumber);
            builder.AddMarkupContent(12, " · बदल रहे हैं");
            builder.CloseElement();
        }
        builder.AddMarkupContent(13, "<span class=\"chip\">not received yet</span> <span class=\"sp\"></span> ");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "tbtn");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        builder.AddMarkupContent(17, "◐");
        builder.CloseElement();
        builder.CloseElement();

        if (_notify != null)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "notify");
            builder.AddContent(20, _notify);
            builder.CloseElement();
        }
        if (_okMsg != null)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "notify");
            builder.AddAttribute(23, "style", "background:var(--ok)");
            builder.AddContent(24, _okMsg);
            builder.CloseElement();
        }

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "cbbody");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "cbmain");

        // ── header fields ──
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "cbtop so");

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "field");
        builder.AddMarkupContent(33, "<label>Supplier <span class=\"req\">*</span></label> ");
        builder.OpenElement(34, "select");
        builder.AddAttribute(35, "id", "orderParty");
        // The select reflects _partyId; 0 selects the placeholder option, and Save refuses to
        // continue while it is 0.
        builder.AddAttribute(36, "value", _partyId);
        builder.AddAttribute(37, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPartyChanged));
        builder.OpenElement(38, "option");
        builder.AddAttribute(39, "value", "0");
        builder.AddMarkupContent(40, "— choose supplier —");
        builder.CloseElement();
        foreach (var party in _parties)
        {
            builder.OpenElement(41, "option");
            builder.AddAttribute(42, "value", party.Id);
            builder.AddContent(43, party.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(44, " ");

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "field");
        builder.AddMarkupContent(47, "<label>Order date</label> ");
        builder.OpenComponent<DateBox>(48);
        builder.AddComponentParameter(49, "Value", _date.ToString("yyyy-MM-dd"));
        builder.AddComponentParameter(50, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            // A value that does not parse leaves the order date unchanged, so the order date is
            // never empty.
            if (DateTime.TryParse(e.Value?.ToString(), out var v)) _date = v;
            SyncDirty();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(51, " ");

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "field");
        builder.AddMarkupContent(54, "<label>Expected date</label> ");
        builder.OpenComponent<DateBox>(55);
        builder.AddComponentParameter(56, "Optional", true);
        builder.AddComponentParameter(57, "Value", _expected?.ToString("yyyy-MM-dd"));
        builder.AddComponentParameter(58, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            // A value that does not parse, including a cleared box, sets the expected date to
            // null, which removes it from the order.
            _expected = DateTime.TryParse(e.Value?.ToString(), out var v) ? v : null;
            SyncDirty();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(59, " ");

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "field note");
        builder.AddMarkupContent(62, "<label>Note (optional)</label> ");
        builder.OpenElement(63, "input");
        builder.AddAttribute(64, "value", _narration);
        builder.AddAttribute(65, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _narration = e.Value?.ToString();
            SyncDirty();
        }));
        builder.AddAttribute(66, "placeholder", "delivery note, terms…");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(67, " ");

        // ── item search ──
        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "cbfind");
        builder.OpenElement(70, "input");
        builder.AddAttribute(71, "id", "itemSearch");
        builder.AddAttribute(72, "data-guard-typing");
        builder.AddAttribute(73, "placeholder", "Type item name / code to add (Ctrl+F) — ↓ pick, Enter add");
        builder.AddAttribute(74, "value", _search);
        builder.AddAttribute(75, "autocomplete", "off");
        // Every keystroke runs a new search through Match, which also moves the highlight back to
        // the first result.
        builder.AddAttribute(76, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _search = e.Value?.ToString() ?? string.Empty;
            Match();
        }));
        builder.AddAttribute(77, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _searchFocused = true; }));
        // Blur empties the suggestion list. Suggestions use onmousedown rather than onclick
        // because a browser fires mousedown before the input loses focus, so the pick is handled
        // before the list is cleared.
        builder.AddAttribute(78, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () =>
        {
            _searchFocused = false;
            _matches = [];
            _sel = -1;
        }));
        builder.CloseElement();

        // The box also shows when there are no matches but text is typed, so the add-as-new-item
        // row can always be reached.
        if (_matches.Count > 0 || _search.Trim().Length > 0)
        {
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "sugg");
            for (var i = 0; i < _matches.Count; i++)
            {
                var match = _matches[i];
                // The loop variable is copied because a C# for-loop variable is shared by all
                // iterations; a lambda capturing i itself would see its final value.
                var index = i;
                builder.OpenElement(81, "div");
                builder.AddAttribute(82, "class", "sg " + (index == _sel ? "on" : ""));
                builder.AddAttribute(83, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddItem(match)));
                builder.OpenElement(84, "span");
                builder.AddAttribute(85, "class", "sn");
                builder.AddAttribute(86, "data-i18n-business-data");
                builder.AddContent(87, match.ItemName);
                builder.CloseElement();
                builder.AddMarkupContent(88, " ");
                builder.OpenElement(89, "span");
                builder.AddAttribute(90, "class", "smeta");
                builder.AddAttribute(91, "data-i18n-business-data");
                builder.AddContent(92, "Buy ");
                // The rate and unit shown are per pack for pack items and per primary unit
                // otherwise, the same rate AddItem pre-fills for a new line.
                builder.AddContent(93, Money(DisplayPurchaseRate(match)));
                builder.AddContent(94, " / ");
                builder.AddContent(95, DisplayUnit(match));
                builder.AddMarkupContent(96, " · Stock ");
                builder.AddContent(97, DisplayStock(match));
                builder.CloseElement();
                builder.CloseElement();
            }
            if (_search.Trim().Length > 0)
            {
                builder.OpenElement(98, "div");
                builder.AddAttribute(99, "class", "sg addnew");
                builder.AddAttribute(100, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddNewItem));
                builder.AddMarkupContent(101, "<span class=\"addicon\">＋</span> ");
                builder.OpenElement(102, "span");
                builder.AddAttribute(103, "class", "addtext");
                builder.OpenElement(104, "b");
                builder.AddContent(105, "Add \"");
                builder.AddContent(106, _search.Trim());
                builder.AddContent(107, "\" as new item");
                builder.CloseElement();
                builder.AddMarkupContent(108, " ");
                builder.AddMarkupContent(109, "<span>Create it now · नया माल बनाएँ</span>");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // ── quick add-item dialog ──
        if (_showAddItem)
        {
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "scrim");
            // Clicking the dimmed backdrop cancels the dialog; the section inside stops click
            // propagation, so clicks within the dialog never reach the backdrop.
            builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAddItem));
            builder.OpenElement(113, "section");
            builder.AddAttribute(114, "class", "quickitem");
            builder.AddAttribute(115, "role", "dialog");
            builder.AddAttribute(116, "aria-modal", "true");
            builder.AddAttribute(117, "aria-labelledby", "poQuickItemTitle");
            builder.AddEventStopPropagationAttribute(118, "onclick", true);

            builder.OpenElement(119, "header");
            builder.AddMarkupContent(120, "<div><h2 id=\"poQuickItemTitle\">Add new item <span>नया माल जोड़ें</span></h2> <p>Just enough to order it. Complete the rest in Item Master, or when the goods arrive.</p></div> ");
            builder.OpenElement(121, "button");
            builder.AddAttribute(122, "type", "button");
            builder.AddAttribute(123, "class", "iconclose");
            builder.AddAttribute(124, "data-modal-close");
            builder.AddAttribute(125, "aria-label", "Close");
            builder.AddAttribute(126, "title", "Close (Esc)");
            builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAddItem));
            builder.AddMarkupContent(128, "×");
            builder.CloseElement();
            builder.CloseElement();

            if (_quickError != null)
            {
                builder.OpenElement(129, "div");
                builder.AddAttribute(130, "class", "quickerror actionnotify");
                builder.AddAttribute(131, "role", "alert");
                builder.OpenElement(132, "span");
                builder.AddContent(133, _quickError);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "class", "quickbody");

            builder.OpenElement(136, "label");
            builder.AddAttribute(137, "class", "wide");
            builder.AddMarkupContent(138, "<b>Name <span>नाम</span> *</b> ");
            builder.OpenElement(139, "input");
            builder.AddAttribute(140, "id", "poQuickName");
            builder.AddAttribute(141, "value", _quickName);
            builder.AddAttribute(142, "maxlength", "200");
            builder.AddAttribute(143, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                _quickName = e.Value?.ToString() ?? string.Empty;
            }));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(144, " ");

            builder.OpenElement(145, "label");
            builder.AddMarkupContent(146, "<b>Unit <span>इकाई</span> *</b> ");
            builder.OpenElement(147, "select");
            builder.AddAttribute(148, "id", "poQuickUnit");
            builder.AddAttribute(149, "value", _quickUnitId);
            builder.AddAttribute(150, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // An unparsable choice stores 0, which SaveQuickItem rejects with a message.
                _quickUnitId = int.TryParse(e.Value?.ToString(), out var v) ? v : 0;
            }));
            foreach (var unit in _units)
            {
                builder.OpenElement(151, "option");
                builder.AddAttribute(152, "value", unit.Id);
                builder.AddContent(153, unit.Symbol);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(154, " ");

            builder.OpenElement(155, "label");
            builder.AddMarkupContent(156, "<b>GST rate <span>जीएसटी</span> *</b> ");
            builder.OpenElement(157, "select");
            builder.AddAttribute(158, "id", "poQuickGst");
            builder.AddAttribute(159, "value", _quickSlabId);
            builder.AddAttribute(160, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                _quickSlabId = int.TryParse(e.Value?.ToString(), out var v) ? v : 0;
            }));
            foreach (var slab in _slabs)
            {
                builder.OpenElement(161, "option");
                builder.AddAttribute(162, "value", slab.Id);
                builder.AddContent(163, "GST ");
                builder.AddContent(164, slab.IgstRate.ToString("0.##"));
                builder.AddContent(165, "%");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(166, " ");

            builder.OpenElement(167, "label");
            builder.AddMarkupContent(168, "<b>Buy rate ₹ <span>खरीद भाव</span></b> ");
            builder.OpenElement(169, "input");
            builder.AddAttribute(170, "id", "poQuickBuy");
            builder.AddAttribute(171, "inputmode", "decimal");
            builder.AddAttribute(172, "value", _quickBuy);
            builder.AddAttribute(173, "placeholder", "0.00");
            builder.AddAttribute(174, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                _quickBuy = e.Value?.ToString() ?? string.Empty;
            }));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(175, " ");

            builder.OpenElement(176, "label");
            builder.AddMarkupContent(177, "<b>Selling ₹ <span>बिक्री भाव</span> *</b> ");
            builder.OpenElement(178, "input");
            builder.AddAttribute(179, "id", "poQuickSell");
            builder.AddAttribute(180, "inputmode", "decimal");
            builder.AddAttribute(181, "value", _quickSell);
            builder.AddAttribute(182, "placeholder", "0.00");
            builder.AddAttribute(183, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                _quickSell = e.Value?.ToString() ?? string.Empty;
            }));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(184, " ");

            builder.OpenElement(185, "footer");
            builder.OpenElement(186, "button");
            builder.AddAttribute(187, "type", "button");
            builder.AddAttribute(188, "class", "no");
            builder.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAddItem));
            builder.AddContent(190, "Cancel ");
            builder.AddMarkupContent(191, "<kbd>Esc</kbd>");
            builder.CloseElement();
            builder.AddMarkupContent(192, " ");
            builder.OpenElement(193, "button");
            builder.AddAttribute(194, "type", "button");
            builder.AddAttribute(195, "class", "go");
            // Disabled while SaveQuickItem runs; the _quickSaving check inside that method also
            // covers the Enter key path from OnKey.
            builder.AddAttribute(196, "disabled", _quickSaving);
            builder.AddAttribute(197, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveQuickItem));
            builder.AddContent(198, _quickSaving ? "Saving…" : "Save & add · सेव कर जोड़ें");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // ── line grid ──
        builder.OpenElement(199, "div");
        builder.AddAttribute(200, "class", "cbwrap");
        builder.OpenElement(201, "table");
        builder.AddAttribute(202, "class", "cbtbl");
        builder.AddMarkupContent(203, "<colgroup><col><col class=\"c-q\"><col class=\"c-r\"><col class=\"c-t\"><col class=\"c-x\"></colgroup> ");
        builder.AddMarkupContent(204, "<thead><tr><th class=\"l\">Item <span class=\"hi\">माल</span></th><th>Qty</th><th>Buy Rate ₹</th><th>Amount ₹</th><th></th></tr></thead> ");
        builder.OpenElement(205, "tbody");
        for (var i = 0; i < _lines.Count; i++)
        {
            var line = _lines[i];
            var row = i;
            builder.OpenElement(206, "tr");
            builder.AddAttribute(207, "class", row == _cur ? "cur" : "");
            // Clicking a row makes it current, so F8 and Delete act on it.
            builder.AddAttribute(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { if (row < _lines.Count) _cur = row; }));

            builder.OpenElement(209, "td");
            builder.AddAttribute(210, "class", "l");
            builder.OpenElement(211, "span");
            builder.AddAttribute(212, "class", "party");
            builder.AddContent(213, line.Item.ItemName);
            builder.CloseElement();
            var hint = PackHint(line);
            if (hint != null)
            {
                builder.OpenElement(214, "span");
                builder.AddAttribute(215, "class", "lnote");
                builder.AddContent(216, hint);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(217, " ");

            builder.OpenElement(218, "td");
            builder.OpenElement(219, "input");
            builder.AddAttribute(220, "id", "orderQty-" + row);
            builder.AddAttribute(221, "class", "gnum");
            // Lines that need whole numbers get step 1 and a numeric keypad; others accept up to
            // three decimals.
            builder.AddAttribute(222, "inputmode", RequiresWholeQuantity(line) ? "numeric" : "decimal");
            builder.AddAttribute(223, "type", "number");
            builder.AddAttribute(224, "min", "1");
            builder.AddAttribute(225, "step", RequiresWholeQuantity(line) ? "1" : "0.001");
            builder.AddAttribute(226, "value", Num(line.Qty));
            builder.AddAttribute(227, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _cur = row; _editingCell = true; }));
            builder.AddAttribute(228, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _editingCell = false; }));
            builder.AddAttribute(229, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // Dec turns empty or unparsable input into 0; a line at 0 stays in the grid but
                // the totals and Save both skip it.
                line.Qty = Dec(e);
                SyncDirty();
            }));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(230, " ");

            builder.OpenElement(231, "td");
            builder.OpenElement(232, "input");
            builder.AddAttribute(233, "id", "orderRate-" + row);
            builder.AddAttribute(234, "class", "gnum");
            builder.AddAttribute(235, "inputmode", "decimal");
            builder.AddAttribute(236, "data-min", "0");
            builder.AddAttribute(237, "data-decimals", "4");
            builder.AddAttribute(238, "value", Num(line.Rate));
            builder.AddAttribute(239, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _cur = row; _editingCell = true; }));
            builder.AddAttribute(240, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _editingCell = false; }));
            builder.AddAttribute(241, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                line.Rate = Dec(e);
                SyncDirty();
            }));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(242, " ");

            builder.OpenElement(243, "td");
            builder.AddAttribute(244, "class", "num");
            builder.OpenElement(245, "b");
            // The amount is quantity times rate in the line's current mode; for example, 3 at a
            // rate of 120 shows ₹360.00.
            builder.AddContent(246, Money(line.Qty * line.Rate));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(247, " ");

            builder.OpenElement(248, "td");
            builder.OpenElement(249, "button");
            builder.AddAttribute(250, "class", "xr");
            builder.AddAttribute(251, "title", "Remove");
            builder.AddAttribute(252, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(row)));
            builder.AddMarkupContent(253, "✕");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        if (_lines.Count == 0)
        {
            builder.AddMarkupContent(254, "<div class=\"empty\"><div class=\"big\">Empty order</div> <div>Type an item above and press <kbd>Enter</kbd> to add the first line.</div></div>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(255, " ");

        // ── totals side panel ──
        builder.OpenElement(256, "div");
        builder.AddAttribute(257, "class", "cbside");
        builder.OpenElement(258, "div");
        builder.AddAttribute(259, "class", "cbtot");
        builder.OpenElement(260, "div");
        builder.AddAttribute(261, "class", "trow");
        builder.AddMarkupContent(262, "<span>Items</span>");
        builder.OpenElement(263, "b");
        // Only lines with a positive quantity are counted and summed, the same filter Save
        // applies, so the panel matches what a save would send.
        builder.AddContent(264, _lines.Count(l => l.Qty > 0));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(265, " ");
        builder.OpenElement(266, "div");
        builder.AddAttribute(267, "class", "grandrow");
        builder.AddMarkupContent(268, "<span>Order Total</span>");
        builder.OpenElement(269, "span");
        builder.AddAttribute(270, "class", "gv");
        builder.AddContent(271, Money(_lines.Where(l => l.Qty > 0).Sum(l => l.Qty * l.Rate)));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(272, " ");
        builder.AddMarkupContent(273, "<div class=\"cbhint plain\">Order only · stock and accounts update when the goods arrive on a purchase bill.</div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(274, " ");

        builder.OpenComponent<HtmlShortcutBar>(275);
        builder.AddComponentParameter(276, "Coach", _shortcuts);
        builder.AddComponentParameter(277, "OnInvoked", EventCallback.Factory.Create(this, StateHasChanged));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Shortcuts are built before anything can fail. If loading suppliers throws, the list stays
    /// empty and a banner shows instead of an exception, and LoadForEdit still runs afterwards.
    /// </summary>
    protected override void OnInitialized()
    {
        BuildShortcuts();
        try
        {
            _parties = Data.Parties(null, PartyType.Supplier, 2000);
        }
        catch (Exception ex)  // DB can fail at Initialize; don't throw
        {
            _notify = UiErrorReporter.Report(ex, "Could not load suppliers");
        }

        LoadForEdit();
    }

    /// <summary>
    /// Acts only when the host supplies an initial record id. A missing order, or one that CanEdit
    /// rejects, leaves the form blank with a banner and _editingId unset, so a later Save creates a
    /// new order and never changes the old one.
    /// </summary>
    private void LoadForEdit()
    {
        if (Host?.InitialRecordId is not { } orderId) return;

        try
        {
            var o = Orders.Get(orderId);
            if (o is null)
            {
                _notify = "That purchase order could not be found. · वह ऑर्डर नहीं मिला।";
                return;
            }
            if (!PurchaseOrderService.CanEdit(o))
            {
                _notify = "Goods have already arrived against this order, so it can no longer be changed. · इस ऑर्डर का माल आ चुका है।";
                return;
            }

            _editingId = o.Id;
            _editingNumber = o.OrderNumber;
            _partyId = o.PartyId;
            _date = o.OrderDate;
            _expected = o.ExpectedDate;
            _narration = o.Narration;

            // Lines whose Item did not load are skipped, because every grid line needs its item
            // for the name, the pack rules and the save request.
            _lines.Clear();
            foreach (var li in o.Items)
                if (li.Item is not null)
                {
                    // Lines stored in base units come back loose; pack lines
                    // show the typed display quantity and rate.
                    var loose = li.BaseUnitsPerDisplayUnit <= 1m;
                    // For example, a line with BaseUnitsPerDisplayUnit 12 comes back in pack mode
                    // with its DisplayQuantity and DisplayRate, while one at 1 comes back loose
                    // with its base Quantity and Rate.
                    _lines.Add(new()
                    {
                        Item = li.Item,
                        Qty  = loose ? li.Quantity : li.DisplayQuantity,
                        Rate = loose ? li.Rate : li.DisplayRate,
                        LooseMode = loose,
                    });
                }
            // _cur is set to 0 even when every line was skipped and the grid is empty.
            _cur = 0;
        }
        catch (Exception ex)
        {
            _notify = UiErrorReporter.Report(ex, "Could not open that purchase order");
        }
        finally
        {
            // Clear here so a read failure cannot leave the next New Order
            // screen pointing at the old record.
            Host?.StartAtRecord(0);
        }
    }

    /// <summary>
    /// Registers the keys the coach handles before OnKey's own routing. Busy reports _saving to the
    /// coach while a save runs. F8 is enabled only while the current row holds a pack item, and the
    /// Find entry moves focus into the search box through the JS helper by element id.
    /// </summary>
    private void BuildShortcuts()
    {
        _shortcuts.Busy = () => _saving;
        _shortcuts.Add("F", true, "Find item", async () => await JS.InvokeVoidAsync("dalrovioFocus", "itemSearch"), icon: "🔍")
            .Alias("F2");
        _shortcuts.Add("F8", false, "Pack / loose · पैक / खुली", () => { TogglePack(); return Task.CompletedTask; }, enabled: () => CanTogglePack);
        _shortcuts.Add("S", true, "Save order", () => { Save(); return Task.CompletedTask; }, icon: "💾", primary: true).Alias("F9");
        _shortcuts.Add("N", true, "New", NewEntry, icon: "↺");
    }

    /// <summary>
    /// On first render the root is focused first so keystrokes reach OnKey, and then focus moves
    /// into the search box through the JS helper.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (first)
        {
            await _root.FocusAsync();
            await JS.InvokeVoidAsync("dalrovioFocus", "itemSearch");
        }
    }

    /// <summary>
    /// A blank query clears the list without calling the service. A one-character query passes 40
    /// to SearchItems and a longer one passes 8. A failed search empties the list and shows a
    /// banner. The highlight starts on the first match, or -1 when there is none, which makes Enter
    /// open the add-item dialog instead.
    /// </summary>
    private void Match()
    {
        var q = _search.Trim();
        try
        {
            _matches = q.Length == 0 ? [] : Data.SearchItems(q, q.Length == 1 ? 40 : 8);
        }
        catch (Exception ex)
        {
            _matches = [];
            _notify = UiErrorReporter.Report(ex, "Search failed");
        }
        _sel = _matches.Count > 0 ? 0 : -1;
    }

    // ── Add an item on the fly ──────────────────────────────────────────
    // Typing a name that isn't in the master yet opens a small dialog that
    // creates the item with just name, unit, GST rate and prices. The rest
    // is completed in Item Master.
    private bool _showAddItem;
    /// <summary>
    /// _quickError holds the message shown inside the dialog above its fields; it is cleared when
    /// the dialog opens or is cancelled.
    /// </summary>
    private bool _quickSaving;
    private string? _quickError;
    private int _quickUnitId, _quickSlabId;

    /// <summary>
    /// Refills the dialog every time it opens, with the name taken from the trimmed search text.
    /// The unit defaults to the one with symbol PCS, else the first unit, else 0; the GST slab
    /// defaults to the one with a zero IGST rate, else the first slab, else 0. A zero id is caught
    /// by SaveQuickItem. The suggestion list is closed so it cannot stay open behind the dialog.
    /// </summary>
    private void OpenAddNewItem()
    {
        var q = _search.Trim();
        if (q.Length == 0) return;

        try
        {
            _units = Data.Units();
            _slabs = Data.TaxSlabs();
            _quickName = q;
            _quickUnitId = _units.FirstOrDefault(u => u.Symbol == "PCS")?.Id ?? _units.FirstOrDefault()?.Id ?? 0;
            _quickSlabId = _slabs.FirstOrDefault(s => s.IgstRate == 0)?.Id ?? _slabs.FirstOrDefault()?.Id ?? 0;
            _quickBuy = "";
            _quickSell = "";
            _quickError = null;
            _searchFocused = false;
            _matches = [];
            _sel = -1;
            _showAddItem = true;
            _ = JS.InvokeVoidAsync("dalrovioFocus", "poQuickName");
        }
        catch (Exception ex)
        {
            _notify = UiErrorReporter.Report(ex, "Could not open item setup");
        }
    }

    /// <summary>
    /// Closes the dialog and drops its error. The typed values stay in the fields, but
    /// OpenAddNewItem overwrites them the next time the dialog opens.
    /// </summary>
    private void CancelAddItem()
    {
        _showAddItem = false;
        _quickError = null;
    }

    /// <summary>
    /// Validates in a fixed order and stops at the first problem, showing it inside the dialog.
    /// Parse turns a blank buy rate into 0, which is allowed, while a blank selling price also
    /// becomes 0 and is rejected. The item takes the next code from the master service, and on
    /// success the dialog closes and the item is added as a line.
    /// </summary>
    private void SaveQuickItem()
    {
        if (_quickSaving) return;
        var name = _quickName.Trim();
        if (name.Length == 0) { _quickError = "Enter the item name. · माल का नाम भरें।"; return; }
        if (_quickUnitId == 0) { _quickError = "Choose a unit. · इकाई चुनें।"; return; }
        if (_quickSlabId == 0) { _quickError = "Choose the GST rate. · जीएसटी दर चुनें।"; return; }

        var buy = Parse(_quickBuy);
        var sell = Parse(_quickSell);
        if (sell <= 0) { _quickError = "Enter the selling price. · बिक्री भाव भरें।"; return; }
        if (buy < 0) { _quickError = "Buy rate cannot be negative. · खरीद भाव ऋणात्मक नहीं हो सकता।"; return; }

        _quickSaving = true;
        try
        {
            var it = new Item
            {
                ItemCode = Data.NextItemCode(),
                ItemName = name,
                PrimaryUnitId = _quickUnitId,
                TaxSlabId = _quickSlabId,
                PurchaseRate = buy,
                SaleRate = sell,
            };
            // A failed save keeps the dialog open with the service's error, and the finally block
            // still clears _quickSaving.
            var saved = Data.SaveItem(it);
            if (!saved.Success)
            {
                _quickError = saved.Error;
                return;
            }

            // The new item is fetched again by name, preferring an exact name match and otherwise
            // taking the first result, so the line holds the item as the search returns it.
            var found = Data.SearchItems(name, 20).FirstOrDefault(i => i.ItemName == name)
                     ?? Data.SearchItems(name, 20).FirstOrDefault();
            if (found is null)
            {
                _quickError = "Item saved, but could not be loaded. Search for it.";
                return;
            }

            _showAddItem = false;
            AddItem(found);
            _okMsg = "✓ " + found.ItemName + " created · complete its details in Item Master when you have time";
        }
        catch (Exception ex)
        {
            _quickError = UiErrorReporter.Report(ex, "Could not create the item");
        }
        finally
        {
            _quickSaving = false;
        }
    }

    /// <summary>
    /// New lines start at quantity 1, the Line default, and in pack mode for pack items because
    /// LooseMode defaults to false. The search is cleared and focus returns to it so the next item
    /// can be typed straight away.
    /// </summary>
    private void AddItem(Item item)
    {
        // Pre-fill the item's purchase rate in the selected quantity unit —
        // ordering at the last buy price is the common case (edit after).
        var rate = PackUnitService.RoundRate(DisplayPurchaseRate(item));
        // DisplayPurchaseRate gives the pack rate for a pack item, which fits the pack mode the
        // new line starts in.
        _lines.Add(new() { Item = item, Rate = rate });
        _cur = _lines.Count - 1;
        _search = "";
        _matches = [];
        _sel = -1;
        SyncDirty();
        _ = JS.InvokeVoidAsync("dalrovioFocus", "itemSearch");
    }

    private void OnPartyChanged(ChangeEventArgs e)
    {
        // Anything that does not parse, as well as the placeholder's 0, leaves no supplier chosen.
        _partyId = int.TryParse(e.Value?.ToString(), out var v) ? v : 0;
        SyncDirty();
    }

    /// <summary>
    /// Indexes outside the list are ignored. After removal _cur moves back to the last row if it
    /// points past the end, or to 0 when the grid is empty; for example, removing row 2 of 3 while
    /// _cur is 2 sets _cur to 1.
    /// </summary>
    private void Remove(int i)
    {
        if (i < 0 || i >= _lines.Count) return;
        _lines.RemoveAt(i);
        if (_cur >= _lines.Count) _cur = Math.Max(0, _lines.Count - 1);
        SyncDirty();
    }

    /// <summary>
    /// Requires a supplier and at least one line with a positive quantity; lines at zero or below
    /// are left out of the request. Each line goes through PackUnitService.ToInput with its
    /// quantity, rate and mode, so pack and loose lines are sent as entered. A failed result or an
    /// exception keeps the draft and shows a banner; only success resets the form.
    /// </summary>
    private void Save()
    {
        if (_saving) return;
        if (_partyId == 0) { _notify = "Choose a supplier first."; return; }
        var active = _lines.Where(l => l.Qty > 0).ToList();
        if (active.Count == 0) { _notify = "Add at least one item."; return; }

        _saving = true;
        try
        {
            var req = new PurchaseOrderRequest
            {
                PartyId      = _partyId,
                OrderDate    = _date,
                ExpectedDate = _expected,
                Narration    = string.IsNullOrWhiteSpace(_narration) ? null : _narration.Trim(),
                Lines = active.Select(l => PackUnitService.ToInput(l.Item, l.Qty, l.Rate, 0m, l.LooseMode)).ToList(),
            };

            Result<PurchaseOrder> r = _editingId is { } orderId
                ? Orders.Update(orderId, req)
                : Orders.Create(req);

            if (!r.Success)
            {
                _notify = r.Error;
                return;
            }

            // Both messages count only the lines actually sent, not the rows in the grid.
            _okMsg = _editingId is null
                ? $"✓ Purchase order {r.Value!.OrderNumber} saved · {active.Count} item(s)"
                : $"✓ Purchase order {r.Value!.OrderNumber} updated · {active.Count} item(s)";

            // Reset runs after _okMsg is set and leaves it, so the confirmation stays visible on
            // the blank form.
            Reset();
        }
        catch (Exception ex)
        {
            _notify = UiErrorReporter.Report(ex, "Could not save the order");
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// Returns every draft field to the state HasUnsavedChanges treats as clean, ends edit mode and
    /// tells the host directly that nothing is unsaved. The quick-item fields are left as they are,
    /// since OpenAddNewItem refills them.
    /// </summary>
    private void Reset()
    {
        _lines.Clear();
        _partyId = 0;
        _cur = 0;
        _search = ""; _matches = []; _sel = -1;
        _narration = null; _date = DateTime.Today; _expected = null;
        _notify = null;
        _editingId = null;
        _editingNumber = null;
        Host?.SetDirty(false);
        _ = JS.InvokeVoidAsync("dalrovioFocus", "itemSearch");
    }

    /// <summary>
    /// Asks through the browser's confirm dialog only when there is something to lose; an untouched
    /// form resets without asking.
    /// </summary>
    private async Task NewEntry()
    {
        if (HasUnsavedChanges &&
            !await JS.InvokeAsync<bool>("confirm", "Clear this unsaved order and start a new one?\nयह अधूरा ऑर्डर हटाकर नया शुरू करें?"))
            return;

        Reset();
    }

    /// <summary>
    /// Called after each edit so the host always holds the current HasUnsavedChanges value.
    /// </summary>
    private void SyncDirty() => Host?.SetDirty(HasUnsavedChanges);

    // ── chrome ──
    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    // ── keys ──
    private async Task OnKey(KeyboardEventArgs e)
    {
        // While the dialog is open it takes every key, acting only on Escape and Enter, so grid
        // and search keys cannot reach the page behind it.
        if (_showAddItem)
        {
            if (e.Key == "Escape") CancelAddItem();
            else if (e.Key == "Enter" && !_quickSaving) SaveQuickItem();
            return;
        }

        // Keys the coach handles go no further; the remaining keys go to the search list while
        // text is typed, and otherwise to the grid.
        if (await _shortcuts.HandleAsync(e)) return;

        // Search mode
        if (_searchFocused && _search.Trim().Length > 0)
        {
            switch (e.Key)
            {
                // With no matches ArrowDown leaves _sel at -1, since Math.Min(-1, 0) is -1, so
                // Enter opens the add-item dialog; ArrowUp never goes below 0.
                case "ArrowDown": _sel = Math.Min(_matches.Count - 1, _sel + 1); return;
                case "ArrowUp":   _sel = Math.Max(0, _sel - 1); return;
                case "Enter":
                    if (_sel >= 0 && _sel < _matches.Count) AddItem(_matches[_sel]);
                    else OpenAddNewItem();
                    return;
                case "Escape":    _search = ""; _matches = []; _sel = -1; return;
            }
            return;   // typing goes to the search box — keep grid shortcuts off
        }

        if (_searchFocused || _editingCell) return;   // grid shortcuts only when nothing is being typed

        switch (e.Key)
        {
            // On an empty grid ArrowDown sets _cur to -1 and ArrowUp brings it back to 0; Delete
            // goes through Remove, which ignores an invalid index.
            case "ArrowDown": _cur = Math.Min(_lines.Count - 1, _cur + 1); break;
            case "ArrowUp":   _cur = Math.Max(0, _cur - 1); break;
            case "Delete":    Remove(_cur); break;
        }
    }

    // ── field format / parse ──
    private static string Money(decimal d) => $"₹{d.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("en-IN"))}";
    /// <summary>
    /// Zero shows as an empty box so fresh fields look blank; other values show at most four
    /// decimals, so 2.50 shows as 2.5 and 1.2345 as 1.2345.
    /// </summary>
    private static string Num(decimal d) => d == 0 ? "" : d.ToString("0.####");
    /// <summary>
    /// Parses with the current culture; empty or unparsable input yields 0.
    /// </summary>
    private static decimal Dec(ChangeEventArgs e) => decimal.TryParse(e.Value?.ToString(), out var d) ? d : 0m;
    /// <summary>
    /// Tries the invariant culture first and then the current one, so 12.5 is always accepted;
    /// blank or unparsable text yields 0.
    /// </summary>
    private static decimal Parse(string? s) =>
        decimal.TryParse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d) ||
        decimal.TryParse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out d)
            ? d : 0m;

    private bool IsPackItem(Item item) => PackUnitService.HasPack(item);

    /// <summary>
    /// A line needs whole numbers when it is a pack item ordered in packs, or when
    /// QuantityUnitRules says so for the item and the company's business type, which falls back to
    /// Wholesale when no company is set.
    /// </summary>
    private bool RequiresWholeQuantity(Line line) =>
        (!line.LooseMode && IsPackItem(line.Item))
        || QuantityUnitRules.RequiresWholeQuantity(line.Item, Session.CurrentCompany?.BusinessType ?? BusinessType.Retail);

    /// <summary>
    /// True only while _cur points at a real row whose item has a pack; this gates both TogglePack
    /// and the F8 shortcut.
    /// </summary>
    private bool CanTogglePack => _cur >= 0 && _cur < _lines.Count && IsPackItem(_lines[_cur].Item);

    private decimal DisplayFactor(Line line) => PackUnitService.DisplayFactor(line.Item, line.LooseMode);
    private string DisplayUnit(Line line) => PackUnitService.DisplayUnit(line.Item, line.LooseMode);
    /// <summary>
    /// Used for suggestions, where no line mode exists yet, so a pack item always shows its pack
    /// name.
    /// </summary>
    private string DisplayUnit(Item item) => IsPackItem(item) ? item.PackName! : item.PrimaryUnit?.Symbol ?? "unit";
    /// <summary>
    /// Pack items show their purchase rate converted to the display rate, other items show it
    /// unchanged.
    /// </summary>
    private decimal DisplayPurchaseRate(Item item) => IsPackItem(item)
        ? PackUnitService.ToDisplayRate(item, item.PurchaseRate, false)
        : item.PurchaseRate;
    /// <summary>
    /// Pack items show stock through PackConversionService with the pack size and names; others
    /// show the quantity and unit symbol, trimmed when the symbol is missing.
    /// </summary>
    private string DisplayStock(Item item) => IsPackItem(item)
        ? PackConversionService.StockText(item.CurrentStockQty, item.UnitsPerPack, item.PackName, item.PrimaryUnit?.Symbol ?? "unit")
        : $"{item.CurrentStockQty:0.##} {item.PrimaryUnit?.Symbol}".Trim();

    /// <summary>
    /// Items without a pack get no hint; pack items show the mode the line is in and what F8
    /// switches it to.
    /// </summary>
    private string? PackHint(Line line)
    {
        if (!IsPackItem(line.Item)) return null;
        return line.LooseMode
            ? "LOOSE · Qty/rate per " + DisplayUnit(line) + " · F8 = " + line.Item.PackName
            : "PACK · Qty in " + line.Item.PackName + " · full-pack rate · F8 = loose";
    }

    /// <summary>
    /// Converts the rate through the base unit: the current rate is divided by the current display
    /// factor, the mode flips, and the base rate is multiplied by the new factor, rounding at each
    /// step. With a factor of 12 in pack mode and 1 loose, a pack rate of 120 becomes a base rate
    /// of 10 and a loose rate of 10, and switching back gives 120. Only the rate is converted; the
    /// quantity stays as typed.
    /// </summary>
    private void TogglePack()
    {
        if (!CanTogglePack) return;
        var line = _lines[_cur];
        var baseRate = PackUnitService.RoundRate(line.Rate / DisplayFactor(line));
        line.LooseMode = !line.LooseMode;
        line.Rate = PackUnitService.RoundRate(baseRate * DisplayFactor(line));
        _notify = line.LooseMode
            ? "Loose order: quantity and rate are per " + DisplayUnit(line) + "."
            : "Pack order: quantity and rate are per " + DisplayUnit(line) + ".";
        SyncDirty();
    }

    /// <summary>
    /// One editable grid row. Qty and Rate are in the line's display unit, and Save passes them
    /// with LooseMode to PackUnitService.ToInput, which turns them into the order's stored
    /// quantities.
    /// </summary>
    private sealed class Line
    {
        public required Item Item { get; init; }
        /// <summary>
        /// New lines start at quantity 1, so an added item is a usable line at once.
        /// </summary>
        public decimal Qty { get; set; } = 1m;
        public decimal Rate { get; set; }
        public bool LooseMode { get; set; }
    }
}
