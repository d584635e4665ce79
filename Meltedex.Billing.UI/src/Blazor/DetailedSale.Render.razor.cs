/*
 * Renders the detailed sale screen as a Blazor render tree. Every value shown comes from the
 * component's fields, and every user action goes to a handler method on the same partial class.
 * The page runs from top to bottom: a title bar with the date, column chooser and today's-bills
 * button; status banners; the customer, address and supply-state fields; the item search with its
 * suggestion list; the line grid; then a side panel with who-paid choices, payment, totals and
 * save. Modal dialogs for customers, MRP, expiry, zero price, confirmation, split payment, today's
 * bills and serial picking come last. Many handlers set a field and then call Recalc or SyncDirty,
 * and the next render shows the new state. Whether the screen is billing a new sale or correcting
 * a saved one is decided throughout by whether _correctingId is null.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

public partial class DetailedSale : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Builds the whole markup again on every render. The first integer in each builder call is a
    /// sequence number, and the renderer diffs frames by it, so each call site must keep the same
    /// number on every render. Inside loops the same numbers repeat for every row. Rows are matched
    /// by position because no key is set. Any new element needs its own unused number, and
    /// renumbering existing calls makes the renderer treat the old frames as replaced.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The root div has tabindex 0 so it can take focus and receive keydown events; OnKey gets
        // every key that an inner element does not stop from bubbling. The element reference is
        // stored in _root whenever this div is rendered.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "app cb");
        __builder.AddAttribute(2, "tabindex", "0");
        __builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        __builder.AddElementReferenceCapture(4, __value => { _root = __value; });
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "bar");
        __builder.OpenElement(7, "h1");
        // The title reads "Sale" for a new bill, or "Correct " plus _correctingNumber when a saved
        // bill is being corrected. The Hindi subtitle below switches on the same null test.
        __builder.AddContent(8, _correctingId is null ? "Sale" : "Correct " + _correctingNumber);
        __builder.AddContent(9, " ");
        __builder.OpenElement(10, "span");
        __builder.AddAttribute(11, "class", "hi");
        __builder.AddAttribute(12, "style", "color:var(--dim);font-weight:500;font-size:14px");
        __builder.AddContent(13, _correctingId is null ? "बिक्री" : "बिल सुधार");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(14, "\r\n    ");
        __builder.OpenElement(15, "label");
        __builder.AddAttribute(16, "class", "txn-date");
        __builder.AddMarkupContent(17, "<span>Date · तारीख</span>\r\n      ");
        __builder.OpenComponent<DateBox>(18);
        __builder.AddComponentParameter(19, "id", "saleDate");
        __builder.AddComponentParameter(20, "Value", _date.ToString("yyyy-MM-dd"));
        // The date box gets and sends text in yyyy-MM-dd form. A change is parsed with
        // DateTime.TryParse. Empty or unparsable text leaves _date as it was, but Recalc runs
        // either way, so totals are refreshed even when the date did not change.
        __builder.AddComponentParameter(21, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { if (DateTime.TryParse(e.Value?.ToString(), out var d)) _date = d; Recalc(); }));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(22, "\r\n    <span class=\"sp\"></span>\r\n    ");
        __builder.OpenElement(23, "div");
        __builder.AddAttribute(24, "class", "detailcolumnwrap");
        __builder.OpenElement(25, "button");
        __builder.AddAttribute(26, "id", "detailColumns");
        __builder.AddAttribute(27, "type", "button");
        __builder.AddAttribute(28, "class", "tbtn detailcolumnbutton");
        __builder.AddAttribute(29, "title", "Choose bill columns");
        // This flips _showDetailColumns, so clicking the same button a second time closes the
        // chooser it opened.
        __builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showDetailColumns = !_showDetailColumns));
        __builder.AddMarkupContent(31, "\r\n        ＋ Columns · कॉलम\r\n      ");
        __builder.CloseElement();
        // While the chooser is open, a backdrop button is drawn next to the menu. Clicking it sets
        // the flag to false instead of toggling it, so the backdrop can only close the menu. The
        // menu stops click propagation so clicks on its checkboxes never bubble to the enclosing
        // elements.
        if (_showDetailColumns)
        {
            __builder.OpenElement(32, "button");
            __builder.AddAttribute(33, "type", "button");
            __builder.AddAttribute(34, "class", "detailcolumnbackdrop");
            __builder.AddAttribute(35, "aria-label", "Close column chooser");
            __builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showDetailColumns = false));
            __builder.CloseElement();
            __builder.AddMarkupContent(37, "\r\n        ");
            __builder.OpenElement(38, "div");
            __builder.AddAttribute(39, "class", "detailcolumnmenu");
            __builder.AddAttribute(40, "role", "dialog");
            __builder.AddAttribute(41, "aria-modal", "true");
            __builder.AddAttribute(42, "aria-label", "Detailed bill columns");
            __builder.AddEventStopPropagationAttribute(43, "onclick", true);
            __builder.AddMarkupContent(44, "<b>Show in entry table · टेबल में दिखाएँ</b>");
            // One checkbox is drawn per entry in DetailColumnOptions, ticked according to
            // ColumnVisible. option is the foreach variable, which is fresh on each pass, so each
            // lambda toggles its own key.
            foreach (var option in DetailColumnOptions)
            {
                __builder.OpenElement(45, "label");
                __builder.OpenElement(46, "input");
                __builder.AddAttribute(47, "type", "checkbox");
                __builder.AddAttribute(48, "checked", ColumnVisible(option.Key));
                // The change value is cast straight to bool, which works because a checkbox change
                // event carries a boolean and not text.
                __builder.AddAttribute(49, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleDetailColumn(option.Key, (bool)e.Value!)));
                __builder.CloseElement();
                __builder.AddMarkupContent(50, "\r\n              ");
                __builder.OpenElement(51, "span");
                __builder.AddContent(52, option.Label);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.AddMarkupContent(53, "<small>Rack is for staff only and is not printed. The earliest-expiry batch is used first. · रैक केवल कर्मचारी के लिए है।</small>");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        // The today's-bills button appears only on a new bill; in correction mode it is left out.
        // Its count comes from _todayCount, and the Ctrl+B hint matches the title text.
        if (_correctingId is null)
        {
            __builder.OpenElement(54, "button");
            __builder.AddAttribute(55, "type", "button");
            __builder.AddAttribute(56, "class", "billscount");
            __builder.AddAttribute(57, "id", "todayBillsOpen");
            __builder.AddAttribute(58, "title", "Today's bills (Ctrl+B)");
            __builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenBills));
            __builder.AddMarkupContent(60, "\r\n        Today's bills ");
            __builder.OpenElement(61, "b");
            __builder.AddContent(62, _todayCount);
            __builder.CloseElement();
            __builder.AddContent(63, " ");
            __builder.AddMarkupContent(64, "<kbd>Ctrl</kbd>");
            __builder.AddMarkupContent(65, "<kbd>B</kbd>");
            __builder.CloseElement();
        }
        __builder.OpenElement(66, "button");
        __builder.AddAttribute(67, "class", "tbtn");
        __builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        __builder.AddMarkupContent(69, "◐");
        __builder.CloseElement();
        __builder.CloseElement();
        // The general banner is green only when the message starts with ✓. Otherwise the style
        // value is null, Blazor leaves the attribute off, and the default banner colour applies.
        // The text is passed through UiLocalizer.TranslateIfRegistered before it is shown.
        if (_notify != null)
        {
            __builder.OpenElement(70, "div");
            __builder.AddAttribute(71, "class", "notify");
            __builder.AddAttribute(72, "role", "status");
            __builder.AddAttribute(73, "aria-live", "polite");
            __builder.AddAttribute(74, "style", _notify.StartsWith('✓') ? "background:var(--ok)" : null);
            __builder.AddContent(75, Meltedex.Billing.UI.Common.UiLocalizer.TranslateIfRegistered(_notify));
            __builder.CloseElement();
        }
        // _okMsg always gets the ok background and is shown as given, without the translation step
        // used for _notify.
        if (_okMsg != null)
        {
            __builder.OpenElement(76, "div");
            __builder.AddAttribute(77, "class", "notify");
            __builder.AddAttribute(78, "style", "background:var(--ok)");
            __builder.AddContent(79, _okMsg);
            __builder.CloseElement();
        }
        // The saved-bill bar needs all three conditions: a bill was just saved, the grid is empty,
        // and this is not a correction. Adding a line hides the bar without clearing _lastSaved,
        // so removing every line shows it again. Only OnClose clears it.
        if (_lastSaved is { } saved && _lines.Count == 0 && _correctingId is null)
        {
            __builder.OpenComponent<SavedBillBar>(80);
            __builder.AddComponentParameter(81, "Number", saved.Number);
            __builder.AddComponentParameter(82, "Total", saved.Total);
            __builder.AddComponentParameter(83, "Printed", saved.Printed);
            __builder.AddComponentParameter(84, "Printing", saved.Printing);
            __builder.AddComponentParameter(85, "PrintedOn", saved.PrintedOn);
            __builder.AddComponentParameter(86, "Paper", _print.Paper);
            __builder.AddComponentParameter(87, "Printer", _print.Printer);
            __builder.AddComponentParameter(88, "OnPrint", EventCallback.Factory.Create(this, PrintLastSaved));
            // The A4 and WhatsApp callbacks capture the saved pattern variable from this render,
            // so they act on that bill's Id. When Host is null the null-conditional call does
            // nothing.
            __builder.AddComponentParameter(89, "OnA4", EventCallback.Factory.Create(this, () => Host?.RequestPrintA4(saved.Id)));
            __builder.AddComponentParameter(90, "OnWhatsApp", EventCallback.Factory.Create(this, () => Host?.RequestWhatsAppAfterSave(saved.Id)));
            __builder.AddComponentParameter(91, "OnClose", EventCallback.Factory.Create(this, () => _lastSaved = null));
            __builder.CloseComponent();
        }
        // In correction mode a brown banner names the bill being replaced. It is shown alongside
        // any _notify or _okMsg banners above it.
        if (_correctingId != null)
        {
            __builder.OpenElement(92, "div");
            __builder.AddAttribute(93, "class", "notify");
            __builder.AddAttribute(94, "style", "background:#8a5a00");
            __builder.AddMarkupContent(95, "✏ Correcting ");
            __builder.AddContent(96, _correctingNumber);
            __builder.AddMarkupContent(97, " ·\r\n        ");
            __builder.AddMarkupContent(98, "<span class=\"hi\">Save creates a replacement and safely reverses the old bill. · पुराना बिल सुरक्षित तरीके से बदल जाएगा।</span>");
            __builder.CloseElement();
        }

        __builder.OpenElement(99, "div");
        __builder.AddAttribute(100, "class", "cbbody");
        __builder.OpenElement(101, "div");
        __builder.AddAttribute(102, "class", "cbmain");
        __builder.OpenElement(103, "div");
        __builder.AddAttribute(104, "class", "cbtop ds");
        __builder.OpenElement(105, "div");
        __builder.AddAttribute(106, "class", "field pcombo");
        __builder.AddAttribute(107, "style", "position:relative");
        __builder.AddMarkupContent(108, "<label>Customer <span class=\"req\">*</span></label>\r\n          ");
        // The customer box shows _partyQuery as its value and is disabled while CustomerLocked is
        // true. Each keystroke stores the text, with null turned into an empty string, and calls
        // MatchParty.
        __builder.OpenElement(109, "input");
        __builder.AddAttribute(110, "id", "dsParty");
        __builder.AddAttribute(111, "data-guard-typing");
        __builder.AddAttribute(112, "placeholder", "Type name or phone");
        __builder.AddAttribute(113, "autocomplete", "off");
        __builder.AddAttribute(114, "value", _partyQuery);
        __builder.AddAttribute(115, "disabled", CustomerLocked);
        __builder.AddAttribute(116, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _partyQuery = e.Value?.ToString() ?? string.Empty; MatchParty(); }));
        // Focus marks both _partySearchFocused and _editingCell and runs MatchParty once, so
        // suggestions can appear as soon as the box is entered, before anything is typed.
        __builder.AddAttribute(117, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _partySearchFocused = true; _editingCell = true; MatchParty(); }));
        __builder.AddAttribute(118, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnPartyBlur));
        __builder.AddAttribute(119, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, PartySearchKey));
        // Keydown is stopped here, so keys typed in the customer box reach only PartySearchKey and
        // not the root OnKey shortcut handler.
        __builder.AddEventStopPropagationAttribute(120, "onkeydown", true);
        __builder.CloseElement();
        // When the customer is locked, a note explains why using LinkedReturnText and
        // _origPartyName. The verb follows LinkedReturns.Count: one linked return reads "is", two
        // or more read "are".
        if (CustomerLocked)
        {
            __builder.OpenElement(121, "div");
            __builder.AddAttribute(122, "class", "fieldnote");
            __builder.AddAttribute(123, "id", "customerLockedNote");
            __builder.AddContent(124, "Customer can't change: ");
            __builder.AddContent(125, LinkedReturnText);
            __builder.AddContent(126, " ");
            __builder.AddContent(127, LinkedReturns.Count == 1 ? "is" : "are");
            __builder.AddContent(128, " linked to this bill, and those goods came back from ");
            __builder.AddContent(129, _origPartyName);
            __builder.AddContent(130, ".");
            __builder.CloseElement();
        }
        // The suggestion area is drawn only while the add-customer dialog is closed and either the
        // box has focus, or no party is chosen (_partyId is 0) and the trimmed query is not empty.
        // For example, after a party is picked and the box loses focus, nothing is shown. With
        // focus but an empty query and no matches, the inner test still draws nothing.
        if (!_showAddCustomer && (_partySearchFocused || (_partyId == 0 && _partyQuery.Trim().Length > 0)))
        {
            if (_partyMatches.Count > 0 || _partyQuery.Trim().Length > 0)
            {
                __builder.OpenElement(131, "div");
                __builder.AddAttribute(132, "class", "sugg");
                for (int pi = 0; pi < _partyMatches.Count; pi++)
                {
                    // p and i are copied from the loop so each row's lambda keeps its own party.
                    // The for-loop variable pi is shared across passes and would hold its final
                    // value by the time of the click.
                    var p = _partyMatches[pi]; var i = pi;
                    __builder.OpenElement(133, "div");
                    __builder.AddAttribute(134, "class", "sg " + (i == _partySel ? "on" : ""));
                    // The pick is bound to mousedown instead of click because mousedown fires
                    // before the input's blur handler. The selection therefore lands before the
                    // box reacts to losing focus.
                    __builder.AddAttribute(135, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SelectParty(p); }));
                    __builder.OpenElement(136, "span");
                    __builder.AddAttribute(137, "class", "sn");
                    __builder.OpenElement(138, "span");
                    __builder.AddAttribute(139, "data-i18n-business-data");
                    __builder.AddContent(140, Meltedex.Billing.UI.Common.PartyNames.Shown(p));
                    __builder.CloseElement();
                    __builder.AddContent(141, p.IsWholesale ? " · wholesale" : "");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(142, "\r\n                      ");
                    __builder.OpenElement(143, "span");
                    __builder.AddAttribute(144, "class", "smeta");
                    __builder.AddAttribute(145, "data-i18n-business-data");
                    // The second line shows the phone number, or the party's state code when the
                    // phone is null, empty or whitespace.
                    __builder.AddContent(146, string.IsNullOrWhiteSpace(p.Phone) ? p.StateCode : p.Phone);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // The "Add …" row is offered only when the trimmed query is not empty and
                // CustomerNameExists reports no party by that name. Typing an exact existing name
                // therefore hides it. Like the party rows, it uses mousedown so it fires before
                // blur.
                if (_partyQuery.Trim().Length > 0 && !CustomerNameExists(_partyQuery))
                {
                    __builder.OpenElement(147, "div");
                    __builder.AddAttribute(148, "class", "sg addnew");
                    __builder.AddAttribute(149, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddCustomer));
                    __builder.AddMarkupContent(150, "<span class=\"addicon\">＋</span>\r\n                      ");
                    __builder.OpenElement(151, "span");
                    __builder.AddAttribute(152, "class", "addtext");
                    __builder.OpenElement(153, "b");
                    __builder.AddContent(154, "Add \"");
                    __builder.AddContent(155, _partyQuery.Trim());
                    __builder.AddContent(156, "\"");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(157, "\r\n                        ");
                    __builder.AddMarkupContent(158, "<span>New customer · नया ग्राहक</span>");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(159, "\r\n        ");
        __builder.OpenElement(160, "div");
        __builder.AddAttribute(161, "class", "field");
        __builder.AddMarkupContent(162, "<label>Bill address (optional) · बिल का पता (वैकल्पिक)</label>\r\n          ");
        __builder.OpenElement(163, "input");
        __builder.AddAttribute(164, "id", "billingAddress");
        __builder.AddAttribute(165, "value", _billingAddress);
        __builder.AddAttribute(166, "autocomplete", "street-address");
        // Edits to the bill address update _billingAddress and call SyncDirty only. No Recalc is
        // run, so the address does not affect any total.
        __builder.AddAttribute(167, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _billingAddress = e.Value?.ToString() ?? string.Empty; SyncDirty(); }));
        __builder.AddAttribute(168, "placeholder", "Address to print on this bill");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(169, "\r\n        ");
        __builder.OpenElement(170, "div");
        __builder.AddAttribute(171, "class", "field");
        __builder.AddMarkupContent(172, "<label title=\"This state decides whether the bill uses CGST/SGST or IGST.\">Supply state <span class=\"term-hint\">(place of supply)</span></label>\r\n          ");
        // The supply state decides, through CurrentTaxType further down, whether the totals show
        // CGST and SGST or IGST. That is why a change stores _pos and calls Recalc.
        __builder.OpenElement(173, "select");
        __builder.AddAttribute(174, "id", "salePlaceOfSupply");
        __builder.AddAttribute(175, "title", "State used to decide CGST/SGST or IGST");
        __builder.AddAttribute(176, "value", _pos);
        __builder.AddAttribute(177, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _pos = e.Value?.ToString(); Recalc(); }));
        __builder.OpenElement(178, "option");
        // The first option carries a value attribute with nothing in it, so choosing it stores no
        // state code in _pos. Its label says the party's state is used in that case.
        __builder.AddAttribute(179, "value");
        __builder.AddMarkupContent(180, "— party's state —");
        __builder.CloseElement();
        // One option per entry in GstStateCodes.All, each labelled as code · name and valued by
        // the code alone, which is what _pos holds.
        foreach (var st in GstStateCodes.All)
        {
            __builder.OpenElement(181, "option");
            __builder.AddAttribute(182, "value", st.Code);
            __builder.AddContent(183, st.Code);
            __builder.AddMarkupContent(184, " · ");
            __builder.AddContent(185, st.Name);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.AddMarkupContent(186, "\r\n\r\n      ");
        __builder.OpenElement(187, "div");
        __builder.AddAttribute(188, "class", "cbfind");
        __builder.OpenElement(189, "input");
        __builder.AddAttribute(190, "id", "itemSearch");
        // The item search holds _search as its value. Each keystroke stores the text, with null
        // turned into an empty string, and calls Match to rebuild _matches.
        __builder.AddAttribute(191, "data-guard-typing");
        __builder.AddAttribute(192, "placeholder", "Type item name / code to add (Ctrl+F) — ↓ pick, Enter add");
        __builder.AddAttribute(193, "value", _search);
        __builder.AddAttribute(194, "autocomplete", "off");
        __builder.AddAttribute(195, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _search = e.Value?.ToString() ?? string.Empty; Match(); }));
        __builder.AddAttribute(196, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => _searchFocused = true));
        // Leaving the box clears _searchFocused, empties _matches and resets _sel to -1. Together
        // these hide the whole suggestion list below, because both of its display conditions
        // become false.
        __builder.AddAttribute(197, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _searchFocused = false; _matches = new(); _sel = -1; }));
        __builder.AddAttribute(198, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnItemSearchKey));
        // Keydown is stopped so arrow keys and Enter in the search box go only to OnItemSearchKey
        // and never trigger the root shortcuts.
        __builder.AddEventStopPropagationAttribute(199, "onkeydown", true);
        __builder.CloseElement();
        // The list is drawn when there are matches, or when CanCreateFromSearch holds while the
        // box has focus. The second case lets the "add as new item" row show even when nothing
        // matched.
        if (_matches.Count > 0 || (CanCreateFromSearch && _searchFocused))
        {
            __builder.OpenElement(200, "div");
            __builder.AddAttribute(201, "class", "sugg");
            for (int mi = 0; mi < _matches.Count; mi++)
            {
                // m and idx are per-pass copies for the lambdas, as in the party list. CostText is
                // computed once per row and used twice: a null result drops the "withcost" class
                // and the cost span together.
                var m = _matches[mi]; var idx = mi;
                var cost = CostText(m);
                __builder.OpenElement(202, "div");
                __builder.AddAttribute(203, "id", "detailItemSuggestion-" + idx.ToString());
                // The class is built from three parts. For example, row 2 with _sel at 2 and a
                // cost text renders "sg on withcost". The same row with no cost and _sel at -1
                // renders "sg  " with blank parts.
                __builder.AddAttribute(204, "class", "sg " + (idx == _sel ? "on" : "") + " " + (cost == null ? "" : "withcost"));
                // Adding an item is on mousedown so it fires before the search box's blur handler
                // empties _matches, which would otherwise remove the row before the click
                // completed.
                __builder.AddAttribute(205, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddItem(m)));
                __builder.OpenElement(206, "span");
                __builder.AddAttribute(207, "class", "sn");
                __builder.AddAttribute(208, "data-i18n-business-data");
                __builder.AddContent(209, m.ItemName);
                __builder.CloseElement();
                // When _serialHits holds an entry for this item's Id, the row also shows
                // SerialNoun, the tail of the stored serial from SerialNumbers.Tail, and "In
                // stock".
                if (_serialHits.TryGetValue(m.Id, out var shelf))
                {
                    __builder.OpenElement(210, "span");
                    __builder.AddAttribute(211, "class", "shit");
                    __builder.AddContent(212, SerialNoun(m));
                    __builder.AddMarkupContent(213, " …");
                    __builder.AddContent(214, Meltedex.Billing.Core.SerialNumbers.Tail(shelf));
                    __builder.AddMarkupContent(215, " · In stock");
                    __builder.CloseElement();
                }
                __builder.OpenElement(216, "span");
                __builder.AddAttribute(217, "class", "smeta");
                __builder.AddAttribute(218, "data-i18n-business-data");
                // The price line shows DisplaySaleRate per DisplayUnit. The MRP part is included
                // only when the item's raw Mrp is above zero, even though the amount shown comes
                // from DisplayMrp. Stock comes from DisplayStock.
                __builder.AddContent(219, Money(DisplaySaleRate(m)));
                __builder.AddContent(220, " / ");
                __builder.AddContent(221, DisplayUnit(m));
                __builder.AddContent(222, " ");
                __builder.AddContent(223, m.Mrp > 0m ? "· MRP " + Money(DisplayMrp(m)) : "");
                __builder.AddMarkupContent(224, " · Stock ");
                __builder.AddContent(225, DisplayStock(m));
                // Pack items also show the conversion, for example "1 <pack> = 10 <unit>".
                // UnitsPerPack is formatted with no decimal places, and a null PrimaryUnit leaves
                // the symbol blank.
                if (IsPackItem(m))
                {
                    __builder.OpenElement(226, "span");
                    __builder.AddMarkupContent(227, " · 1 ");
                    __builder.AddContent(228, m.PackName);
                    __builder.AddContent(229, " = ");
                    __builder.AddContent(230, m.UnitsPerPack.ToString("0"));
                    __builder.AddContent(231, " ");
                    __builder.AddContent(232, m.PrimaryUnit?.Symbol);
                    __builder.CloseElement();
                }
                // The rack location is added to the suggestion only when it has non-whitespace
                // text.
                if (!string.IsNullOrWhiteSpace(m.RackLocation))
                {
                    __builder.OpenElement(233, "span");
                    __builder.AddMarkupContent(234, " · Rack ");
                    __builder.AddContent(235, m.RackLocation);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                if (cost != null)
                {
                    __builder.OpenElement(236, "span");
                    __builder.AddAttribute(237, "class", "scost");
                    __builder.AddContent(238, cost);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            // The add-new-item row repeats the trimmed search text inside the quotes and, like the
            // others, runs on mousedown.
            if (CanCreateFromSearch)
            {
                __builder.OpenElement(239, "div");
                __builder.AddAttribute(240, "id", "detailAddNewItem");
                __builder.AddAttribute(241, "class", "sg addnew");
                __builder.AddAttribute(242, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, OpenNewItem));
                __builder.AddMarkupContent(243, "<span class=\"addicon\">＋</span>");
                __builder.OpenElement(244, "span");
                __builder.AddAttribute(245, "class", "addtext");
                __builder.OpenElement(246, "b");
                __builder.AddMarkupContent(247, "Add “");
                __builder.AddContent(248, _search.Trim());
                __builder.AddMarkupContent(249, "” as a new item");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();

        __builder.AddMarkupContent(250, "\r\n\r\n      ");
        __builder.OpenElement(251, "div");
        __builder.AddAttribute(252, "class", "cbwrap");
        __builder.OpenElement(253, "table");
        // The table gets the "hasdetails" class when at least one detail column is chosen. Its
        // inline style comes from DetailTableStyle.
        __builder.AddAttribute(254, "class", "cbtbl salegrid detailbilltbl " + (_detailColumns.Count > 0 ? "hasdetails" : ""));
        __builder.AddAttribute(255, "style", DetailTableStyle);
        // The colgroup, header row and body cells must list the same columns in the same order:
        // Item, then Batch, Expiry, Rack, Mrp and Hsn when visible, then the fixed Qty, Rate,
        // Disc, GST, Amount and remove columns. All three use the same ColumnVisible tests, so a
        // new detail column has to be added in all three places, or cells slide under the wrong
        // headers.
        __builder.OpenElement(256, "colgroup");
        __builder.AddMarkupContent(257, "<col>");
        if (ColumnVisible("Batch")) { __builder.AddMarkupContent(258, "<col class=\"c-detail c-batch\">"); }
        if (ColumnVisible("Expiry")) { __builder.AddMarkupContent(259, "<col class=\"c-detail c-exp\">"); }
        if (ColumnVisible("Rack")) { __builder.AddMarkupContent(260, "<col class=\"c-detail c-rack\">"); }
        if (ColumnVisible("Mrp")) { __builder.AddMarkupContent(261, "<col class=\"c-detail c-mrp\">"); }
        if (ColumnVisible("Hsn")) { __builder.AddMarkupContent(262, "<col class=\"c-detail c-hsn\">"); }
        __builder.AddMarkupContent(263, "<col class=\"c-q\"><col class=\"c-r\"><col class=\"c-d\"><col class=\"c-gst\"><col class=\"c-t\"><col class=\"c-x\">");
        __builder.CloseElement();
        __builder.AddMarkupContent(264, "\r\n          ");
        __builder.OpenElement(265, "thead");
        __builder.OpenElement(266, "tr");
        __builder.AddMarkupContent(267, "<th class=\"l\">Item <span class=\"hi\">माल</span></th>");
        if (ColumnVisible("Batch")) { __builder.AddMarkupContent(268, "<th class=\"l\">Batch<br><span class=\"hi\">बैच</span></th>"); }
        if (ColumnVisible("Expiry")) { __builder.AddMarkupContent(269, "<th class=\"l\">Expiry<br><span class=\"hi\">एक्सपायरी</span></th>"); }
        if (ColumnVisible("Rack")) { __builder.AddMarkupContent(270, "<th class=\"l\">Rack<br><span class=\"hi\">रैक</span></th>"); }
        if (ColumnVisible("Mrp")) { __builder.AddMarkupContent(271, "<th>MRP ₹</th>"); }
        if (ColumnVisible("Hsn")) { __builder.AddMarkupContent(272, "<th class=\"l\">HSN</th>"); }
        __builder.AddMarkupContent(273, "<th>Qty</th>");
        __builder.AddMarkupContent(274, "<th>Rate ₹</th>");
        __builder.AddMarkupContent(275, "<th>Disc %</th>");
        __builder.AddMarkupContent(276, "<th>GST %</th>");
        __builder.AddMarkupContent(277, "<th>Amount ₹</th><th></th>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(278, "\r\n          ");
        __builder.OpenElement(279, "tbody");
        // One row is drawn per entry in _lines. li is copied from the shared loop counter so each
        // row's handlers keep their own index. The row marked "cur" is the one at _cur, and
        // clicking anywhere on a row makes it current.
        for (int ri = 0; ri < _lines.Count; ri++)
        {
            var ln = _lines[ri]; var li = ri;
            __builder.OpenElement(280, "tr");
            __builder.AddAttribute(281, "class", li == _cur ? "cur" : "");
            __builder.AddAttribute(282, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { if (li < _lines.Count) _cur = li; }));
            __builder.OpenElement(283, "td");
            __builder.AddAttribute(284, "class", "l");
            __builder.OpenElement(285, "span");
            __builder.AddAttribute(286, "class", "party");
            __builder.AddAttribute(287, "data-i18n-business-data");
            __builder.AddContent(288, ln.Item.ItemName);
            __builder.CloseElement();
            if (IsSerialItem(ln.Item))
            {
                __builder.OpenElement(289, "div");
                __builder.OpenElement(290, "button");
                __builder.AddAttribute(291, "type", "button");
                __builder.AddAttribute(292, "id", "saleSerials-" + li.ToString());
                __builder.AddAttribute(293, "class", "serialbadge " + (ln.Serials.Count > 0 && ln.Serials.Count == ln.Qty ? "ok" : "todo"));
                __builder.AddAttribute(294, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenSerialPick(li)));
                // The badge stops click propagation, so opening the serial picker does not also
                // run the row's handler and _cur is not moved by this click.
                __builder.AddEventStopPropagationAttribute(295, "onclick", true);
                __builder.AddContent(296, SerialBadge(ln));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // Only the current row is expanded. It shows the pack/loose selector with stock for
            // pack items and the rack note. Every other row shows the shorter CompactMeta text
            // when that is not null.
            if (li == _cur)
            {
                if (IsPackItem(ln.Item))
                {
                    __builder.OpenElement(297, "div");
                    __builder.AddAttribute(298, "class", "sale-unit-row");
                    __builder.OpenComponent<PackUnitSelector>(299);
                    __builder.AddComponentParameter(300, "Enabled", true);
                    __builder.AddComponentParameter(301, "LooseMode", ln.LooseMode);
                    __builder.AddComponentParameter(302, "PackUnit", ln.Item.PackName);
                    // The loose unit label falls back to "unit" when the item has no primary unit.
                    // A change to loose mode goes to SetLooseMode with both the line and its
                    // index.
                    __builder.AddComponentParameter(303, "LooseUnit", ln.Item.PrimaryUnit?.Symbol ?? "unit");
                    __builder.AddComponentParameter(304, "UnitsPerPack", ln.Item.UnitsPerPack);
                    __builder.AddComponentParameter(305, "LooseModeChanged", EventCallback.Factory.Create<bool>(this, loose => SetLooseMode(ln, li, loose)));
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(306, "\r\n                                ");
                    __builder.OpenElement(307, "span");
                    __builder.AddAttribute(308, "class", "sale-unit-stock");
                    __builder.AddContent(309, "Stock ");
                    __builder.OpenElement(310, "b");
                    __builder.AddContent(311, DisplayStock(ln.Item));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                if (!string.IsNullOrWhiteSpace(ln.Item.RackLocation))
                {
                    __builder.OpenElement(312, "span");
                    __builder.AddAttribute(313, "class", "lnote");
                    __builder.AddAttribute(314, "data-i18n-business-data");
                    __builder.AddContent(315, "Rack ");
                    __builder.AddContent(316, ln.Item.RackLocation);
                    __builder.CloseElement();
                }
            }
            else if (CompactMeta(ln) is { } meta)
            {
                __builder.OpenElement(317, "span");
                __builder.AddAttribute(318, "class", "lnote compactmeta");
                __builder.AddContent(319, meta);
                __builder.CloseElement();
            }
            // A line note, when set, is shown on every row, whether it is current or not.
            if (ln.Note != null)
            {
                __builder.OpenElement(320, "span");
                __builder.AddAttribute(321, "class", "lnote");
                __builder.AddContent(322, ln.Note);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // The detail cells follow the visible columns. Rack and HSN go through Dash, and
            // batch, expiry and MRP use their Display helpers for the line.
            if (ColumnVisible("Batch"))
            {
                __builder.OpenElement(323, "td");
                __builder.AddAttribute(324, "class", "l detailcell");
                __builder.AddContent(325, DisplayBatch(ln));
                __builder.CloseElement();
            }
            if (ColumnVisible("Expiry"))
            {
                __builder.OpenElement(326, "td");
                __builder.AddAttribute(327, "class", "l detailcell");
                __builder.AddContent(328, DisplayExpiry(ln));
                __builder.CloseElement();
            }
            if (ColumnVisible("Rack"))
            {
                __builder.OpenElement(329, "td");
                __builder.AddAttribute(330, "class", "l detailcell");
                __builder.AddContent(331, Dash(ln.Item.RackLocation));
                __builder.CloseElement();
            }
            if (ColumnVisible("Mrp"))
            {
                __builder.OpenElement(332, "td");
                __builder.AddAttribute(333, "class", "num detailcell");
                __builder.AddContent(334, Money(DisplayMrp(ln)));
                __builder.CloseElement();
            }
            if (ColumnVisible("Hsn"))
            {
                __builder.OpenElement(335, "td");
                __builder.AddAttribute(336, "class", "l detailcell");
                __builder.AddContent(337, Dash(ln.Item.HsnCode));
                __builder.CloseElement();
            }
            __builder.OpenElement(338, "td");
            __builder.OpenElement(339, "input");
            __builder.AddAttribute(340, "id", "saleQty-" + li.ToString());
            // The quantity box is flagged invalid when InvalidQty holds or EntryErrors has a "Qty"
            // entry. aria-invalid uses the same test, turned into the lowercase text "true" or
            // "false".
            __builder.AddAttribute(341, "class", "gnum " + (InvalidQty(ln) || ln.EntryErrors.ContainsKey("Qty") ? "invalidqty" : ""));
            // RequiresWholeQuantity sets both the keyboard hint and the step. A whole-quantity
            // item gets numeric input with step 1. Any other item gets decimal input with step
            // 0.001, so 1.25 kg is accepted.
            __builder.AddAttribute(342, "inputmode", RequiresWholeQuantity(ln) ? "numeric" : "decimal");
            __builder.AddAttribute(343, "type", "number");
            __builder.AddAttribute(344, "min", "1");
            __builder.AddAttribute(345, "step", RequiresWholeQuantity(ln) ? "1" : "0.001");
            __builder.AddAttribute(346, "aria-invalid", (InvalidQty(ln) || ln.EntryErrors.ContainsKey("Qty")).ToString().ToLowerInvariant());
            __builder.AddAttribute(347, "value", ln.QtyText);
            // Focus makes this the current row and sets _editingCell, and blur clears it. These
            // handlers are repeated on the rate, discount and GST cells.
            __builder.AddAttribute(348, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _cur = li; _editingCell = true; }));
            __builder.AddAttribute(349, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => _editingCell = false));
            __builder.AddAttribute(350, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => UpdateQty(ln, e)));
            // OnLineKey is told which column the key came from. This keydown is not stopped, so
            // the event still bubbles to the root OnKey afterwards.
            __builder.AddAttribute(351, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnLineKey(e, li, LineCol.Qty)));
            __builder.CloseElement();
            __builder.AddMarkupContent(352, "\r\n                        ");
            __builder.OpenElement(353, "span");
            __builder.AddAttribute(354, "class", "sale-cell-unit");
            __builder.AddContent(355, DisplayUnit(ln));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(356, "\r\n                    ");
            __builder.OpenElement(357, "td");
            __builder.OpenElement(358, "input");
            __builder.AddAttribute(359, "id", "saleRate-" + li.ToString());
            // The rate box has no type attribute, so it is a plain text input. Its limits are
            // carried as data attributes (minimum 0, up to 4 decimals) and not as native min or
            // step. EntryClass adds the error style when the line has a "Rate" entry error.
            __builder.AddAttribute(360, "class", "gnum " + EntryClass(ln, "Rate"));
            __builder.AddAttribute(361, "inputmode", "decimal");
            __builder.AddAttribute(362, "data-min", "0");
            __builder.AddAttribute(363, "data-decimals", "4");
            __builder.AddAttribute(364, "value", ln.RateText);
            __builder.AddAttribute(365, "aria-invalid", ln.EntryErrors.ContainsKey("Rate").ToString().ToLowerInvariant());
            __builder.AddAttribute(366, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _cur = li; _editingCell = true; }));
            __builder.AddAttribute(367, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => _editingCell = false));
            __builder.AddAttribute(368, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => UpdateRate(ln, e)));
            __builder.AddAttribute(369, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnLineKey(e, li, LineCol.Rate)));
            __builder.CloseElement();
            __builder.AddMarkupContent(370, "\r\n                        ");
            __builder.OpenElement(371, "span");
            __builder.AddAttribute(372, "class", "sale-cell-unit sale-rate-meta");
            __builder.OpenElement(373, "span");
            __builder.AddContent(374, "/ ");
            __builder.AddContent(375, DisplayUnit(ln));
            __builder.CloseElement();
            // A second rate line appears under the unit only when AlternateRateText returns text
            // for this line.
            if (AlternateRateText(ln) is { } alternateRate)
            {
                __builder.OpenElement(376, "span");
                __builder.AddAttribute(377, "class", "sale-alt-rate");
                __builder.AddContent(378, alternateRate);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(379, "\r\n                    ");
            __builder.OpenElement(380, "td");
            __builder.OpenElement(381, "input");
            __builder.AddAttribute(382, "id", "saleDisc-" + li.ToString());
            // The discount box is a percentage limited by data attributes to 0 to 100 with 2
            // decimals. Its error state is read from EntryErrors under "Disc".
            __builder.AddAttribute(383, "class", "gnum " + EntryClass(ln, "Disc"));
            __builder.AddAttribute(384, "inputmode", "decimal");
            __builder.AddAttribute(385, "data-min", "0");
            __builder.AddAttribute(386, "data-max", "100");
            __builder.AddAttribute(387, "data-decimals", "2");
            __builder.AddAttribute(388, "value", ln.DiscText);
            __builder.AddAttribute(389, "aria-invalid", ln.EntryErrors.ContainsKey("Disc").ToString().ToLowerInvariant());
            __builder.AddAttribute(390, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _cur = li; _editingCell = true; }));
            __builder.AddAttribute(391, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => _editingCell = false));
            __builder.AddAttribute(392, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => UpdateDisc(ln, e)));
            __builder.AddAttribute(393, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnLineKey(e, li, LineCol.Disc)));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(394, "\r\n                    ");
            __builder.OpenElement(395, "td");
            // GST is editable only when ChargesOutputGst holds. Otherwise the cell shows a fixed
            // 0% with a tooltip saying this document charges no output GST.
            if (ChargesOutputGst)
            {
                __builder.OpenElement(396, "select");
                __builder.AddAttribute(397, "id", "saleGst-" + li.ToString());
                __builder.AddAttribute(398, "class", "gnum gstselect");
                __builder.AddAttribute(399, "title", "GST for this bill only; Item Master is unchanged");
                __builder.AddAttribute(400, "aria-label", "GST rate for " + ln.Item.ItemName);
                // The select's value is EffectiveTaxSlabId and each option's value is a slab Id,
                // so the chosen option follows the line's override when there is one. The tooltip
                // notes that a change applies to this bill only.
                __builder.AddAttribute(401, "value", EffectiveTaxSlabId(ln));
                __builder.AddAttribute(402, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _cur = li; _editingCell = true; }));
                __builder.AddAttribute(403, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => _editingCell = false));
                __builder.AddAttribute(404, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => UpdateGst(ln, e)));
                __builder.AddAttribute(405, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnLineKey(e, li, LineCol.Gst)));
                // Slabs are ordered by IGST rate, then by cess. For example, slabs with IGST 28
                // and cess 12, IGST 5, and IGST 28 with no cess list as 5, 28 with no cess, then
                // 28 with cess 12.
                foreach (var slab in _slabs.Values.OrderBy((TaxSlab s) => s.IgstRate).ThenBy((TaxSlab s) => s.CessRate))
                {
                    __builder.OpenElement(406, "option");
                    __builder.AddAttribute(407, "value", slab.Id);
                    __builder.AddContent(408, TaxSlabLabel(slab));
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                // The "This bill" tag appears only when the line carries SalesTaxSlabOverrideId,
                // marking a rate that differs from the item's own slab.
                if (ln.SalesTaxSlabOverrideId != null)
                {
                    __builder.AddMarkupContent(409, "<span class=\"sale-cell-unit gstoverride\">This bill</span>");
                }
            }
            else
            {
                __builder.AddMarkupContent(410, "<span class=\"gstnotcharged\" title=\"This document does not charge output GST\">0%</span>");
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(411, "\r\n                    ");
            __builder.OpenElement(412, "td");
            __builder.AddAttribute(413, "class", "num");
            __builder.OpenElement(414, "b");
            // The amount cell shows ShownTotal in bold, with LineMath under it to show how the
            // amount was reached.
            __builder.AddContent(415, Money(ln.ShownTotal));
            __builder.CloseElement();
            __builder.OpenElement(416, "span");
            __builder.AddAttribute(417, "class", "sale-line-math");
            __builder.AddContent(418, LineMath(ln));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(419, "\r\n                    ");
            __builder.OpenElement(420, "td");
            __builder.OpenElement(421, "button");
            __builder.AddAttribute(422, "class", "xr");
            __builder.AddAttribute(423, "title", "Remove (Del)");
            // The remove button passes this row's copied index to Remove; its title points to the
            // Del key as an alternative.
            __builder.AddAttribute(424, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(li)));
            __builder.AddMarkupContent(425, "✕");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        // With no lines, an empty-bill prompt is drawn below the table, which still renders its
        // header row.
        if (_lines.Count == 0)
        {
            __builder.AddMarkupContent(426, "<div class=\"empty\"><div class=\"big\">Empty bill</div>\r\n              <div>Type an item above and press <kbd>Enter</kbd> to add the first line.</div></div>");
        }
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.AddMarkupContent(427, "\r\n\r\n    ");
        __builder.OpenElement(428, "div");
        __builder.AddAttribute(429, "class", "cbside");
        // The who-paid section appears only when AskWhoPaid holds. It gathers the payer choices
        // for money already received on the bill being corrected. The due amount in its header is
        // hidden while CounterBlocked is true.
        if (AskWhoPaid)
        {
            __builder.OpenElement(430, "section");
            __builder.AddAttribute(431, "class", "billpay whopaid");
            __builder.AddAttribute(432, "id", "whoPaid");
            __builder.AddAttribute(433, "aria-labelledby", "whoPaidTitle");
            __builder.OpenElement(434, "div");
            __builder.AddAttribute(435, "class", "billpay-head");
            __builder.AddMarkupContent(436, "<div class=\"billpay-title\"><b id=\"whoPaidTitle\">Who paid?</b><span>Money already received on this bill</span></div>");
            if (!CounterBlocked)
            {
                __builder.OpenElement(437, "div");
                __builder.AddAttribute(438, "class", "whopaid-due");
                __builder.AddAttribute(439, "id", "whoPaidDue");
                __builder.AddMarkupContent(440, "<span>Due</span>");
                __builder.OpenElement(441, "b");
                __builder.AddContent(442, Money(BalanceDue));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // The counter row offers two radio-style buttons: Keep, labelled with _origPartyName,
            // or reassign to the selected customer. Each button's aria-checked and "on" class come
            // from the same comparison with _counterChoice.
            if (AskCounter)
            {
                __builder.OpenElement(443, "div");
                __builder.AddAttribute(444, "class", "whopaid-row");
                __builder.AddAttribute(445, "role", "radiogroup");
                __builder.AddAttribute(446, "aria-label", "Who paid " + Money(_origPaidNow) + " at the counter");
                __builder.OpenElement(447, "div");
                __builder.AddAttribute(448, "class", "whopaid-what");
                __builder.OpenElement(449, "b");
                __builder.AddContent(450, Money(_origPaidNow));
                __builder.CloseElement();
                __builder.AddMarkupContent(451, "<span>at the counter</span>");
                __builder.CloseElement();
                __builder.AddMarkupContent(452, "\r\n                ");
                __builder.OpenElement(453, "button");
                __builder.AddAttribute(454, "type", "button");
                __builder.AddAttribute(455, "id", "whoPaid-counter-old");
                __builder.AddAttribute(456, "role", "radio");
                __builder.AddAttribute(457, "aria-checked", _counterChoice == ReceiptMoveKind.Keep ? "true" : "false");
                __builder.AddAttribute(458, "class", "whopaid-opt " + (_counterChoice == ReceiptMoveKind.Keep ? "on" : ""));
                __builder.AddAttribute(459, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseCounter(ReceiptMoveKind.Keep)));
                __builder.AddContent(460, _origPartyName);
                __builder.CloseElement();
                __builder.AddMarkupContent(461, "\r\n                ");
                __builder.OpenElement(462, "button");
                __builder.AddAttribute(463, "type", "button");
                __builder.AddAttribute(464, "id", "whoPaid-counter-new");
                __builder.AddAttribute(465, "role", "radio");
                __builder.AddAttribute(466, "aria-checked", _counterChoice == ReceiptMoveKind.ReassignToSelectedCustomer ? "true" : "false");
                __builder.AddAttribute(467, "class", "whopaid-opt " + (_counterChoice == ReceiptMoveKind.ReassignToSelectedCustomer ? "on" : ""));
                __builder.AddAttribute(468, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseCounter(ReceiptMoveKind.ReassignToSelectedCustomer)));
                __builder.AddContent(469, Meltedex.Billing.UI.Common.PartyNames.Shown(SelectedParty));
                __builder.CloseElement();
                // While Keep is chosen, CounterBlockText is shown as an alert under the two
                // buttons.
                if (_counterChoice == ReceiptMoveKind.Keep)
                {
                    __builder.OpenElement(470, "div");
                    __builder.AddAttribute(471, "class", "whopaid-block");
                    __builder.AddAttribute(472, "id", "whoPaid-counter-why");
                    __builder.AddAttribute(473, "role", "alert");
                    __builder.AddContent(474, CounterBlockText);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            for (int rowIndex = 0; rowIndex < _linkedReceipts.Count; rowIndex++)
            {
                // receipt and index are per-pass copies for the lambdas. ChoiceFor is called once
                // per row and that result drives both buttons' state.
                var receipt = _linkedReceipts[rowIndex]; var index = rowIndex;
                var oldChoice = ChoiceFor(receipt);
                __builder.OpenElement(475, "div");
                __builder.AddAttribute(476, "class", "whopaid-row");
                __builder.AddAttribute(477, "role", "radiogroup");
                __builder.AddAttribute(478, "aria-label", "Who paid " + Money(receipt.AllocatedToThisBill) + ", " + receipt.Number);
                __builder.OpenElement(479, "div");
                __builder.AddAttribute(480, "class", "whopaid-what");
                __builder.OpenElement(481, "b");
                __builder.AddContent(482, Money(receipt.AllocatedToThisBill));
                __builder.CloseElement();
                __builder.AddMarkupContent(483, "\r\n                  ");
                __builder.OpenElement(484, "span");
                // The receipt date is formatted as "dd MMM" with the invariant culture, so it
                // reads like "05 Mar" whatever the machine's culture is.
                __builder.AddContent(485, receipt.Date.ToString("dd MMM", System.Globalization.CultureInfo.InvariantCulture));
                __builder.AddMarkupContent(486, " · ");
                __builder.AddContent(487, receipt.Number);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(488, "\r\n                ");
                __builder.OpenElement(489, "button");
                __builder.AddAttribute(490, "type", "button");
                __builder.AddAttribute(491, "id", "whoPaid-" + index.ToString() + "-old");
                __builder.AddAttribute(492, "role", "radio");
                __builder.AddAttribute(493, "aria-checked", oldChoice == ReceiptMoveKind.Keep ? "true" : "false");
                __builder.AddAttribute(494, "class", "whopaid-opt " + (oldChoice == ReceiptMoveKind.Keep ? "on" : ""));
                __builder.AddAttribute(495, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseWhoPaid(receipt, ReceiptMoveKind.Keep)));
                __builder.AddContent(496, _origPartyName);
                __builder.CloseElement();
                __builder.AddMarkupContent(497, "\r\n                ");
                __builder.OpenElement(498, "button");
                __builder.AddAttribute(499, "type", "button");
                __builder.AddAttribute(500, "id", "whoPaid-" + index.ToString() + "-new");
                __builder.AddAttribute(501, "role", "radio");
                __builder.AddAttribute(502, "aria-checked", oldChoice == ReceiptMoveKind.ReassignToSelectedCustomer ? "true" : "false");
                __builder.AddAttribute(503, "class", "whopaid-opt " + (oldChoice == ReceiptMoveKind.ReassignToSelectedCustomer ? "on" : ""));
                // The reassign button is disabled when the receipt does not allow transfer. A
                // false value leaves the disabled attribute off, and the reason from
                // TransferBlockedReason is shown below.
                __builder.AddAttribute(504, "disabled", !receipt.TransferAllowed);
                __builder.AddAttribute(505, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseWhoPaid(receipt, ReceiptMoveKind.ReassignToSelectedCustomer)));
                __builder.AddContent(506, Meltedex.Billing.UI.Common.PartyNames.Shown(SelectedParty));
                __builder.CloseElement();
                if (!receipt.TransferAllowed)
                {
                    __builder.OpenElement(507, "div");
                    __builder.AddAttribute(508, "class", "whopaid-why");
                    __builder.AddAttribute(509, "id", "whoPaid-" + index.ToString() + "-why");
                    __builder.AddContent(510, receipt.TransferBlockedReason);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        // When CounterBlocked holds, the whole payment area is skipped. The received and balance
        // rows in the totals below are skipped as well.
        if (!CounterBlocked)
        {
            if (CorrectionMoney)
            {
                /* A price correction whose purchase is unpaid: the money the customer already gave us
                   stays on the bill, it is shown and preselected, never typed again. */
                if (_earlierParts.Count > 0)
                {
                    // The paid-earlier card appears only when _earlierParts has entries. Its
                    // header amount is _origPaidNow, not a sum of the parts.
                    __builder.OpenElement(511, "section");
                    __builder.AddAttribute(512, "class", "billpay earlier");
                    __builder.AddAttribute(513, "id", "paidEarlierCard");
                    __builder.AddAttribute(514, "aria-label", "Paid earlier");
                    __builder.OpenElement(515, "div");
                    __builder.AddAttribute(516, "class", "billpay-head");
                    __builder.AddMarkupContent(517, "<div class=\"billpay-title\"><b>Paid earlier</b></div>\r\n              ");
                    __builder.OpenElement(518, "b");
                    __builder.AddAttribute(519, "class", "billpay-amt");
                    __builder.AddContent(520, Money(_origPaidNow));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    // A single earlier part is edited with a row of mode buttons. Several parts
                    // each get their own select. In both cases the choices come from EarlierModes
                    // for that part's current mode, and changes go to SetEarlierMode with the
                    // part's index.
                    if (_earlierParts.Count == 1)
                    {
                        __builder.OpenElement(521, "div");
                        __builder.AddAttribute(522, "class", "billpay-grid three");
                        __builder.AddAttribute(523, "role", "group");
                        __builder.AddAttribute(524, "aria-label", "How it was paid");
                        foreach (var mode in EarlierModes(_earlierParts[0].PaymentMode))
                        {
                            __builder.OpenElement(525, "button");
                            __builder.AddAttribute(526, "id", "earlier-" + ModeKey(mode));
                            __builder.AddAttribute(527, "class", _earlierParts[0].PaymentMode == mode ? "on" : "");
                            __builder.AddAttribute(528, "aria-pressed", _earlierParts[0].PaymentMode == mode ? "true" : "false");
                            __builder.AddAttribute(529, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetEarlierMode(0, mode)));
                            __builder.OpenElement(530, "b");
                            __builder.AddContent(531, ModeName(mode));
                            __builder.CloseElement();
                            __builder.OpenElement(532, "span");
                            __builder.AddContent(533, ModeLocal(mode));
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                    }
                    else
                    {
                        for (int earlierIndex = 0; earlierIndex < _earlierParts.Count; earlierIndex++)
                        {
                            // index is copied before it is captured so each select updates its own
                            // part.
                            var index = earlierIndex; var it = _earlierParts[index];
                            __builder.OpenElement(534, "div");
                            __builder.AddAttribute(535, "class", "earlier-part");
                            __builder.OpenElement(536, "select");
                            __builder.AddAttribute(537, "id", "earlierMode-" + index.ToString());
                            __builder.AddAttribute(538, "aria-label", "How " + Money(it.Amount) + " was paid");
                            __builder.AddAttribute(539, "value", (int)it.PaymentMode);
                            // Option values are the PaymentMode enum cast to int, and ParseMode
                            // turns the selected value back into a mode.
                            __builder.AddAttribute(540, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetEarlierMode(index, ParseMode(e))));
                            foreach (var mode in EarlierModes(it.PaymentMode))
                            {
                                __builder.OpenElement(541, "option");
                                __builder.AddAttribute(542, "value", (int)mode);
                                __builder.AddContent(543, ModeName(mode));
                                __builder.CloseElement();
                            }
                            __builder.CloseElement();
                            __builder.AddMarkupContent(544, "\r\n                  ");
                            __builder.OpenElement(545, "b");
                            __builder.AddContent(546, Money(it.Amount));
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                    }
                    // When EarlierWas has text, the card adds a "was …" line under the modes.
                    if (EarlierWas is { } earlierWas)
                    {
                        __builder.OpenElement(547, "div");
                        __builder.AddAttribute(548, "class", "earlier-was");
                        __builder.AddAttribute(549, "id", "paidEarlierWas");
                        __builder.AddContent(550, "was ");
                        __builder.AddContent(551, earlierWas);
                        __builder.CloseElement();
                    }
                    // The pay-back row appears only when CorrectionRefund is above 0.005. For
                    // example, 0.004 hides it and 0.01 shows it. Its label and amount come from
                    // PayBackLabel and PayBackAmount.
                    if (CorrectionRefund > 0.005m)
                    {
                        __builder.OpenElement(552, "div");
                        __builder.AddAttribute(553, "class", "earlier-back");
                        __builder.AddAttribute(554, "id", "correctionRefund");
                        __builder.OpenElement(555, "span");
                        __builder.AddContent(556, PayBackLabel);
                        __builder.CloseElement();
                        __builder.OpenElement(557, "b");
                        __builder.AddContent(558, PayBackAmount);
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                // The collect-now panel appears only when CorrectionExtra is above 0.005. It
                // reuses BillPaymentPanel with split turned off (IsSplit and ShowSplit are false).
                // Credit is disabled only when the selected party is a system party; with no party
                // selected, the ?? makes it false.
                if (CorrectionExtra > 0.005m)
                {
                    __builder.OpenComponent<BillPaymentPanel>(559);
                    __builder.AddComponentParameter(560, "SplitButtonId", "saleSplitPayment");
                    __builder.AddComponentParameter(561, "Mode", _mode);
                    __builder.AddComponentParameter(562, "IsCredit", _credit);
                    __builder.AddComponentParameter(563, "IsSplit", false);
                    __builder.AddComponentParameter(564, "CreditDisabled", SelectedParty?.IsSystem ?? false);
                    __builder.AddComponentParameter(565, "Title", "Collect now");
                    __builder.AddComponentParameter(566, "Hint", "");
                    __builder.AddComponentParameter(567, "ShowSplit", false);
                    __builder.AddComponentParameter(568, "OnModeSelected", EventCallback.Factory.Create<PaymentMode>(this, SelectPaymentMode));
                    __builder.AddComponentParameter(569, "OnSplit", EventCallback.Factory.Create(this, OpenSplitPayment));
                    // HeadEnd is a render fragment with its own builder. It puts the collect
                    // amount input in the panel header, and that input is disabled while _credit
                    // is set.
                    __builder.AddAttribute(570, "HeadEnd", (RenderFragment)(__builder2 =>
                    {
                        __builder2.OpenElement(571, "input");
                        __builder2.AddAttribute(572, "id", "collectExtra");
                        __builder2.AddAttribute(573, "class", "gnum billpay-amt-in");
                        __builder2.AddAttribute(574, "inputmode", "decimal");
                        __builder2.AddAttribute(575, "data-min", "0");
                        __builder2.AddAttribute(576, "data-decimals", "2");
                        __builder2.AddAttribute(577, "aria-label", "Amount to collect now");
                        __builder2.AddAttribute(578, "value", Num(_collectExtra));
                        __builder2.AddAttribute(579, "disabled", _credit);
                        __builder2.AddAttribute(580, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => _editingCell = true));
                        __builder2.AddAttribute(581, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => _editingCell = false));
                        __builder2.AddAttribute(582, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, UpdateCollectExtra));
                        __builder2.CloseElement();
                    }));
                    __builder.CloseComponent();
                }
            }
            else
            {
                // The normal payment panel passes the split state and the number of parts. UPI
                // details are passed on only when there are fewer than two bill accounts. For
                // example, with two accounts UsesUpi is false even when UPI is the mode.
                __builder.OpenComponent<BillPaymentPanel>(583);
                __builder.AddComponentParameter(584, "SplitButtonId", "saleSplitPayment");
                __builder.AddComponentParameter(585, "Mode", _mode);
                __builder.AddComponentParameter(586, "IsCredit", _credit);
                __builder.AddComponentParameter(587, "IsSplit", _splitMode);
                __builder.AddComponentParameter(588, "CreditDisabled", SelectedParty?.IsSystem ?? false);
                __builder.AddComponentParameter(589, "SplitPartCount", _paymentParts.Count);
                __builder.AddComponentParameter(590, "SplitDetail", SplitSummary);
                __builder.AddComponentParameter(591, "UsesUpi", UsesUpi && _acctChoice.Accounts.Count < 2);
                __builder.AddComponentParameter(592, "UpiInto", UpiInto);
                __builder.AddComponentParameter(593, "OnModeSelected", EventCallback.Factory.Create<PaymentMode>(this, SelectPaymentMode));
                __builder.AddComponentParameter(594, "OnSplit", EventCallback.Factory.Create(this, OpenSplitPayment));
                __builder.CloseComponent();
            }
        }

        __builder.OpenElement(595, "div");
        __builder.AddAttribute(596, "class", "cbtot");
        // Credit days and due date appear for a credit sale unless CounterBlocked holds. Credit
        // days go to SetCreditDays. Its tooltip reads due date = bill date + these days.
        if (IsCreditSale && !CounterBlocked)
        {
            __builder.OpenElement(597, "div");
            __builder.AddAttribute(598, "class", "trow disc");
            __builder.OpenElement(599, "span");
            __builder.AddContent(600, L("BI_CreditDays"));
            __builder.CloseElement();
            __builder.AddMarkupContent(601, "\r\n            ");
            __builder.OpenElement(602, "input");
            __builder.AddAttribute(603, "class", "gnum");
            __builder.AddAttribute(604, "id", "creditDays");
            __builder.AddAttribute(605, "inputmode", "numeric");
            __builder.AddAttribute(606, "value", _creditDays);
            __builder.AddAttribute(607, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SetCreditDays));
            __builder.AddAttribute(608, "title", "Due date = bill date + these days");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(609, "\r\n          ");
            __builder.OpenElement(610, "div");
            __builder.AddAttribute(611, "class", "trow dim");
            __builder.OpenElement(612, "span");
            __builder.AddContent(613, L("BI_DueOn"));
            __builder.CloseElement();
            __builder.AddMarkupContent(614, "\r\n            ");
            __builder.OpenComponent<DateBox>(615);
            __builder.AddComponentParameter(616, "Class", "gnum duedate");
            __builder.AddComponentParameter(617, "id", "saleDueDate");
            // The due date box shows DueDate as yyyy-MM-dd text. Changes go to SetDueDate, and its
            // tooltip says a new date updates the credit days.
            __builder.AddComponentParameter(618, "Value", DueDate.ToString("yyyy-MM-dd"));
            __builder.AddComponentParameter(619, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetDueDate));
            __builder.AddComponentParameter(620, "title", "Due date. Changing it updates the credit days.");
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        __builder.OpenElement(621, "div");
        __builder.AddAttribute(622, "class", "trow");
        __builder.AddMarkupContent(623, "<span>Items</span>");
        __builder.OpenElement(624, "b");
        // Only lines with Qty above zero are counted. For example, three lines with quantities 2,
        // 0 and 1 show 2 items.
        __builder.AddContent(625, _lines.Count(l => l.Qty > 0));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(626, "\r\n        ");
        __builder.OpenElement(627, "div");
        __builder.AddAttribute(628, "class", "trow");
        __builder.AddMarkupContent(629, "<span title=\"The lines added up, before the bill discount\">Subtotal</span>");
        __builder.OpenElement(630, "b");
        __builder.AddAttribute(631, "id", "saleSubtotal");
        __builder.AddContent(632, Money(_subtotal));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(633, "\r\n        ");
        __builder.OpenElement(634, "div");
        __builder.AddAttribute(635, "class", "trow disc");
        __builder.AddMarkupContent(636, "<span>Bill discount ₹</span>\r\n          ");
        __builder.OpenElement(637, "input");
        __builder.AddAttribute(638, "id", "billDiscount");
        __builder.AddAttribute(639, "class", "gnum");
        __builder.AddAttribute(640, "inputmode", "decimal");
        __builder.AddAttribute(641, "data-min", "0");
        __builder.AddAttribute(642, "data-decimals", "2");
        __builder.AddAttribute(643, "placeholder", "0");
        // The bill discount box shows _billDiscount through Num. Each keystroke parses it with Dec
        // and runs Recalc, and the taxable amount below reflects it after the next render.
        __builder.AddAttribute(644, "value", Num(_billDiscount));
        __builder.AddAttribute(645, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => _editingCell = true));
        __builder.AddAttribute(646, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => _editingCell = false));
        __builder.AddAttribute(647, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _billDiscount = Dec(e); Recalc(); }));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(648, "\r\n        ");
        __builder.OpenElement(649, "div");
        __builder.AddAttribute(650, "class", "trow sub");
        __builder.AddMarkupContent(651, "<span title=\"Amount before GST is added, after the bill discount\">Amount before GST</span>");
        __builder.OpenElement(652, "b");
        __builder.AddContent(653, Money(_taxable));
        __builder.CloseElement();
        __builder.CloseElement();
        // CGST and SGST rows are shown only for an intrastate tax type. Any other result of
        // CurrentTaxType shows a single IGST row.
        if (CurrentTaxType() == TaxType.IntraState)
        {
            __builder.OpenElement(654, "div");
            __builder.AddAttribute(655, "class", "trow sub");
            __builder.AddMarkupContent(656, "<span>CGST</span>");
            __builder.OpenElement(657, "b");
            __builder.AddContent(658, Money(_cgst));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(659, "\r\n          ");
            __builder.OpenElement(660, "div");
            __builder.AddAttribute(661, "class", "trow sub");
            __builder.AddMarkupContent(662, "<span>SGST</span>");
            __builder.OpenElement(663, "b");
            __builder.AddContent(664, Money(_sgst));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(665, "div");
            __builder.AddAttribute(666, "class", "trow sub");
            __builder.AddMarkupContent(667, "<span>IGST</span>");
            __builder.OpenElement(668, "b");
            __builder.AddContent(669, Money(_igst));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The cess row is shown only when _cess is not zero.
        if (_cess != 0m)
        {
            __builder.OpenElement(670, "div");
            __builder.AddAttribute(671, "class", "trow sub");
            __builder.AddMarkupContent(672, "<span>Cess</span>");
            __builder.OpenElement(673, "b");
            __builder.AddContent(674, Money(_cess));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The OPD fee field exists only when IsPharma holds. Negative input is clamped with
        // Math.Max, so -50 is stored as 0. Recalc then SyncDirty run after each change.
        if (IsPharma)
        {
            __builder.OpenElement(675, "div");
            __builder.AddAttribute(676, "class", "trow disc");
            __builder.AddMarkupContent(677, "<span>OPD / consultation fee ₹ · डॉक्टर फीस</span>\r\n            ");
            __builder.OpenElement(678, "input");
            __builder.AddAttribute(679, "id", "opdFee");
            __builder.AddAttribute(680, "class", "gnum");
            __builder.AddAttribute(681, "inputmode", "decimal");
            __builder.AddAttribute(682, "data-min", "0");
            __builder.AddAttribute(683, "data-decimals", "2");
            __builder.AddAttribute(684, "value", Num(_opdFee));
            __builder.AddAttribute(685, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => _editingCell = true));
            __builder.AddAttribute(686, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => _editingCell = false));
            __builder.AddAttribute(687, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _opdFee = Math.Max(0m, Dec(e)); Recalc(); SyncDirty(); }));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The round-off row is shown only when _roundOff is not zero; a negative value is shown as
        // is.
        if (_roundOff != 0m)
        {
            __builder.OpenElement(688, "div");
            __builder.AddAttribute(689, "class", "trow");
            __builder.AddMarkupContent(690, "<span>Round off</span>");
            __builder.OpenElement(691, "b");
            __builder.AddContent(692, Money(_roundOff));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.OpenElement(693, "div");
        __builder.AddAttribute(694, "class", "grandrow");
        __builder.AddMarkupContent(695, "<span>Grand Total</span>");
        __builder.OpenElement(696, "span");
        __builder.AddAttribute(697, "class", "gv");
        __builder.AddContent(698, Money(_grand));
        __builder.CloseElement();
        __builder.CloseElement();
        if (!CounterBlocked)
        {
            // For a correction with money moves, the amount received is not typed. A read-only
            // "Received later" row shows SettledKept when it is above 0.005. A normal bill gets
            // the paid-now input.
            if (CorrectionMoney)
            {
                if (SettledKept > 0.005m)
                {
                    __builder.OpenElement(699, "div");
                    __builder.AddAttribute(700, "class", "trow corrpaid");
                    __builder.AddMarkupContent(701, "<span>Received later</span>");
                    __builder.OpenElement(702, "b");
                    __builder.AddContent(703, Money(SettledKept));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            else
            {
                __builder.OpenElement(704, "div");
                __builder.AddAttribute(705, "class", "trow disc paidnow");
                __builder.AddMarkupContent(706, "<span>Received now · मिली रकम ₹</span>\r\n          ");
                __builder.OpenElement(707, "input");
                __builder.AddAttribute(708, "id", "paidNow");
                __builder.AddAttribute(709, "class", "gnum");
                __builder.AddAttribute(710, "inputmode", "decimal");
                __builder.AddAttribute(711, "data-min", "0");
                __builder.AddAttribute(712, "data-decimals", "2");
                __builder.AddAttribute(713, "value", Num(_paidNow));
                // Paid now is disabled on a credit sale or in split mode.
                __builder.AddAttribute(714, "disabled", _credit || _splitMode);
                __builder.AddAttribute(715, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => _editingCell = true));
                __builder.AddAttribute(716, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => _editingCell = false));
                __builder.AddAttribute(717, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, UpdatePaidNow));
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        if (!CounterBlocked)
        {
            __builder.OpenElement(718, "div");
            __builder.AddAttribute(719, "class", "trow");
            __builder.AddMarkupContent(720, "<span>Balance due · बाकी</span>");
            __builder.OpenElement(721, "b");
            __builder.AddContent(722, Money(BalanceDue));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The save bar receives _saving as Busy and the print preference in _print. SaveLabel is
        // null for a new bill and "Save correction" otherwise. Both buttons go through
        // RequestSave: plain save passes SaveAfter, and print-once passes DefaultPrintAfterSave.
        __builder.OpenComponent<BillFinish>(723);
        __builder.AddComponentParameter(724, "Host", Host);
        __builder.AddComponentParameter(725, "SaveId", "saleSave");
        __builder.AddComponentParameter(726, "Busy", _saving);
        __builder.AddComponentParameter(727, "Choice", _print);
        __builder.AddComponentParameter(728, "SaveLabel", _correctingId is null ? null : "Save correction");
        __builder.AddComponentParameter(729, "OnSave", EventCallback.Factory.Create(this, () => RequestSave(SaveAfter)));
        __builder.AddComponentParameter(730, "OnPrintOnce", EventCallback.Factory.Create(this, () => RequestSave(DefaultPrintAfterSave)));
        __builder.AddComponentParameter(731, "OnChoice", EventCallback.Factory.Create<(bool, BillPrintPreference)>(this, ChangePrint));
        __builder.AddComponentParameter(732, "OnPrinter", EventCallback.Factory.Create<string>(this, ChangePrinter));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(733, "\r\n      ");
        // The account picker shows _acctChoice with _acctId selected and _acctKeepName as the
        // fixed name. A new pick goes to SetBillAccount as a string id.
        __builder.OpenComponent<BillAccountPicker>(734);
        __builder.AddComponentParameter(735, "Id", "saleBillAccount");
        __builder.AddComponentParameter(736, "Choice", _acctChoice);
        __builder.AddComponentParameter(737, "SelectedId", _acctId);
        __builder.AddComponentParameter(738, "FixedName", _acctKeepName);
        __builder.AddComponentParameter(739, "SelectedIdChanged", EventCallback.Factory.Create<string>(this, SetBillAccount));
        __builder.CloseComponent();
        __builder.AddMarkupContent(740, "\r\n      ");
        __builder.OpenElement(741, "div");
        __builder.AddAttribute(742, "class", "field");
        __builder.AddAttribute(743, "style", "margin-top:12px");
        __builder.AddMarkupContent(744, "<label>Narration</label>\r\n        ");
        __builder.OpenElement(745, "input");
        __builder.AddAttribute(746, "id", "saleNarration");
        __builder.AddAttribute(747, "value", _narration);
        // Narration changes store the text as given, which may be null, and call SyncDirty. They
        // do not touch the totals.
        __builder.AddAttribute(748, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _narration = e.Value?.ToString(); SyncDirty(); }));
        __builder.AddAttribute(749, "placeholder", "optional note on the bill");
        __builder.CloseElement();
        __builder.CloseElement();
        // The hint lines below are each drawn only when their text is not null. The stock hint
        // adds the "short" class when _stockShort is set.
        if (_balanceLine != null)
        {
            __builder.OpenElement(750, "div");
            __builder.AddAttribute(751, "class", "cbbal");
            __builder.AddContent(752, _balanceLine);
            __builder.CloseElement();
        }
        if (_taxHint != null)
        {
            __builder.OpenElement(753, "div");
            __builder.AddAttribute(754, "class", "cbhint");
            __builder.AddContent(755, _taxHint);
            __builder.CloseElement();
        }
        if (_stockHint != null)
        {
            __builder.OpenElement(756, "div");
            __builder.AddAttribute(757, "class", "cbstock " + (_stockShort ? "short" : ""));
            __builder.AddContent(758, _stockHint);
            __builder.CloseElement();
        }
        if (_batchNote != null)
        {
            __builder.OpenElement(759, "div");
            __builder.AddAttribute(760, "class", "cbbatch");
            __builder.AddContent(761, _batchNote);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();

        // The add-customer dialog sits on a scrim whose click cancels. The dialog itself stops
        // click propagation, so clicks inside it never reach the scrim and never cancel.
        if (_showAddCustomer)
        {
            __builder.OpenElement(762, "div");
            __builder.AddAttribute(763, "class", "scrim");
            __builder.AddAttribute(764, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAddCustomer));
            __builder.OpenElement(765, "div");
            __builder.AddAttribute(766, "class", "addparty");
            __builder.AddAttribute(767, "role", "dialog");
            __builder.AddAttribute(768, "aria-modal", "true");
            __builder.AddAttribute(769, "aria-label", "Add new customer");
            __builder.AddEventStopPropagationAttribute(770, "onclick", true);
            __builder.OpenElement(771, "div");
            __builder.AddAttribute(772, "class", "aphead");
            __builder.AddMarkupContent(773, "<span class=\"apicon\">🧑\u200D💼</span>\r\n            ");
            __builder.AddMarkupContent(774, "<div class=\"aptitle\"><div class=\"ch\">Add new customer <span class=\"hi\" style=\"color:var(--dim);font-weight:600;font-size:13px\">नया ग्राहक जोड़ें</span></div>\r\n              <div class=\"aplead\">Saved to your parties and put straight onto this bill.</div></div>\r\n            ");
            __builder.OpenElement(775, "button");
            __builder.AddAttribute(776, "type", "button");
            __builder.AddAttribute(777, "class", "apclose");
            __builder.AddAttribute(778, "data-modal-close");
            __builder.AddAttribute(779, "aria-label", "Close");
            __builder.AddAttribute(780, "title", "Close (Esc)");
            __builder.AddAttribute(781, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAddCustomer));
            __builder.AddMarkupContent(782, "✕");
            __builder.CloseElement();
            __builder.CloseElement();
            // Any error from the last save attempt is shown above the fields. OnChanged below
            // clears it as soon as a field is edited.
            if (_addCustomerError is not null)
            {
                __builder.OpenElement(783, "div");
                __builder.AddAttribute(784, "class", "notify");
                __builder.AddAttribute(785, "style", "margin:0 22px 10px");
                __builder.AddContent(786, _addCustomerError);
                __builder.CloseElement();
            }
            __builder.OpenElement(787, "div");
            __builder.AddAttribute(788, "class", "apbody scroll");
            // PartyFields edits _newParty in place with the party type locked and a mobile number
            // required for a customer. Save & use hands off to SaveNewCustomer.
            __builder.OpenComponent<PartyFields>(789);
            __builder.AddComponentParameter(790, "Model", _newParty);
            __builder.AddComponentParameter(791, "IdPrefix", "newCustomer");
            __builder.AddComponentParameter(792, "TypeLocked", true);
            __builder.AddComponentParameter(793, "CustomerMobileRequired", true);
            __builder.AddComponentParameter(794, "OnChanged", EventCallback.Factory.Create(this, () => _addCustomerError = null));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(795, "\r\n          ");
            __builder.OpenElement(796, "div");
            __builder.AddAttribute(797, "class", "cact");
            __builder.OpenElement(798, "button");
            __builder.AddAttribute(799, "class", "no");
            __builder.AddAttribute(800, "data-modal-close");
            __builder.AddAttribute(801, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAddCustomer));
            __builder.AddContent(802, "Cancel ");
            __builder.AddMarkupContent(803, "<kbd>Esc</kbd>");
            __builder.CloseElement();
            __builder.AddMarkupContent(804, "\r\n            ");
            __builder.OpenElement(805, "button");
            __builder.AddAttribute(806, "class", "go");
            __builder.AddAttribute(807, "data-modal-default");
            __builder.AddAttribute(808, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveNewCustomer));
            __builder.AddContent(809, "Save & use ");
            __builder.AddMarkupContent(810, "<kbd>Enter</kbd>");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // The batch-MRP dialog shows _mrpOverrideMsg with line breaks kept (pre-line). Everyone
        // can go back and enter the MRP. Only when IsAdmin holds is the override button drawn;
        // otherwise a notice says only an Admin can override.
        if (_showMrpOverride)
        {
            __builder.OpenElement(811, "div");
            __builder.AddAttribute(812, "class", "scrim");
            __builder.AddAttribute(813, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelMrpOverride));
            __builder.OpenElement(814, "div");
            __builder.AddAttribute(815, "class", "zerodlg");
            __builder.AddEventStopPropagationAttribute(816, "onclick", true);
            __builder.AddMarkupContent(817, "<h2>⚠ Batch MRP missing · बैच MRP नहीं</h2>\r\n        ");
            __builder.OpenElement(818, "p");
            __builder.AddAttribute(819, "style", "white-space:pre-line");
            __builder.AddContent(820, _mrpOverrideMsg);
            __builder.CloseElement();
            __builder.AddMarkupContent(821, "\r\n        ");
            __builder.OpenElement(822, "div");
            __builder.AddAttribute(823, "class", "zerobtns");
            __builder.OpenElement(824, "button");
            __builder.AddAttribute(825, "class", "ghostbtn");
            __builder.AddAttribute(826, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelMrpOverride));
            __builder.AddMarkupContent(827, "Enter MRP first · पहले MRP भरें");
            __builder.CloseElement();
            if (IsAdmin)
            {
                __builder.OpenElement(828, "button");
                __builder.AddAttribute(829, "class", "okbtn");
                __builder.AddAttribute(830, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmMrpOverride));
                __builder.AddMarkupContent(831, "Authorised override · अधिकृत ओवरराइड");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            if (!IsAdmin)
            {
                __builder.AddMarkupContent(832, "<p class=\"q\" style=\"color:var(--danger)\">Only an Admin can override this. · केवल एडमिन ओवरराइड कर सकता है।</p>");
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The expired-batch dialog appears while any rows are waiting and receives them as a
        // read-only list. Each corrected row goes to ExpiryCorrected, and Cancel goes to
        // CloseExpiryFix.
        if (_expiryFix.Count > 0)
        {
            __builder.OpenComponent<ExpiryFixDialog>(833);
            __builder.AddComponentParameter(834, "Rows", (System.Collections.Generic.IReadOnlyList<ExpiredBatchOnBill>)_expiryFix);
            __builder.AddComponentParameter(835, "SourceScreen", "Sale");
            __builder.AddComponentParameter(836, "ReasonPlaceholder", "e.g. pack reads 12/27");
            __builder.AddComponentParameter(837, "OnCorrected", EventCallback.Factory.Create<ExpiredBatchOnBill>(this, ExpiryCorrected));
            __builder.AddComponentParameter(838, "OnCancel", EventCallback.Factory.Create(this, CloseExpiryFix));
            __builder.AddAttribute(839, "Lead", (RenderFragment)(__builder2 =>
            {
                __builder2.AddContent(840, "This bill is held up by an expired batch");
            }));
            __builder.AddAttribute(841, "LeadHint", (RenderFragment)(__builder2 =>
            {
                __builder2.AddMarkupContent(842, "If the pack in your hand shows a different date, correct it here and save the bill\r\n        again. · पैक पर तारीख़ अलग हो तो यहाँ सुधारें, फिर दोबारा सेव करें।");
            }));
            __builder.CloseComponent();
        }
        // The zero-price dialog lists each entry of _zeroLines as text. Continue goes to
        // ConfirmZeroPrice, while Go back or a scrim click goes to CancelZeroPrice.
        if (_showZeroConfirm)
        {
            __builder.OpenElement(843, "div");
            __builder.AddAttribute(844, "class", "scrim");
            __builder.AddAttribute(845, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelZeroPrice));
            __builder.OpenElement(846, "div");
            __builder.AddAttribute(847, "class", "zerodlg");
            __builder.AddEventStopPropagationAttribute(848, "onclick", true);
            __builder.AddMarkupContent(849, "<h2>⚠ Zero-price item · मुफ़्त वस्तु?</h2>\r\n        ");
            __builder.AddMarkupContent(850, "<p>These will be billed at <b>₹0</b>:</p>\r\n        ");
            __builder.OpenElement(851, "ul");
            foreach (var l in _zeroLines)
            {
                __builder.OpenElement(852, "li");
                __builder.AddContent(853, l);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(854, "\r\n        ");
            __builder.AddMarkupContent(855, "<p class=\"q\">Continue as a free item? · क्या इन्हें मुफ़्त बेचें?</p>\r\n        ");
            __builder.OpenElement(856, "div");
            __builder.AddAttribute(857, "class", "zerobtns");
            __builder.OpenElement(858, "button");
            __builder.AddAttribute(859, "class", "ghostbtn");
            __builder.AddAttribute(860, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelZeroPrice));
            __builder.AddMarkupContent(861, "Go back · वापस");
            __builder.CloseElement();
            __builder.AddMarkupContent(862, "\r\n          ");
            __builder.OpenElement(863, "button");
            __builder.AddAttribute(864, "class", "okbtn");
            __builder.AddAttribute(865, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmZeroPrice));
            __builder.AddMarkupContent(866, "Continue · मुफ़्त बेचें");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The save confirmation shows a different set of rows for a new bill, a correction, and a
        // correction with money moves. Yes goes to ConfirmSave, and No or a scrim click goes to
        // CancelConfirm.
        if (_showConfirm)
        {
            __builder.OpenElement(867, "div");
            __builder.AddAttribute(868, "class", "scrim");
            __builder.AddAttribute(869, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelConfirm));
            __builder.OpenElement(870, "div");
            __builder.AddAttribute(871, "class", "askbox");
            __builder.AddAttribute(872, "role", "dialog");
            __builder.AddAttribute(873, "aria-modal", "true");
            __builder.AddAttribute(874, "aria-label", "Save bill confirmation");
            __builder.AddEventStopPropagationAttribute(875, "onclick", true);
            __builder.OpenElement(876, "div");
            __builder.AddAttribute(877, "class", "ch");
            __builder.AddContent(878, _correctingId is null ? "Save this bill?" : "Save this correction?");
            __builder.AddMarkupContent(879, "\r\n            ");
            __builder.OpenElement(880, "span");
            __builder.AddAttribute(881, "class", "hi");
            __builder.AddAttribute(882, "style", "color:var(--dim);font-weight:600;font-size:13px");
            __builder.AddContent(883, _correctingId is null ? "बिल पक्का करें?" : "सुधार पक्का करें?");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(884, "\r\n          ");
            __builder.OpenElement(885, "div");
            __builder.AddAttribute(886, "class", "cbody");
            // A correction shows which bill number it replaces, then the customer. A new bill
            // shows the customer row only.
            if (_correctingId is not null)
            {
                __builder.OpenElement(887, "div");
                __builder.AddAttribute(888, "class", "crow");
                __builder.AddMarkupContent(889, "<span>Replaces</span>");
                __builder.OpenElement(890, "b");
                __builder.AddContent(891, _correctingNumber);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(892, "\r\n              ");
                __builder.OpenElement(893, "div");
                __builder.AddAttribute(894, "class", "cname");
                __builder.AddMarkupContent(895, "<span>Customer · ग्राहक</span>");
                __builder.OpenElement(896, "b");
                __builder.AddContent(897, Meltedex.Billing.UI.Common.PartyNames.Shown(SelectedParty));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(898, "div");
                __builder.AddAttribute(899, "class", "crow");
                __builder.AddMarkupContent(900, "<span>Customer · ग्राहक</span>");
                __builder.OpenElement(901, "b");
                __builder.AddContent(902, Meltedex.Billing.UI.Common.PartyNames.Shown(SelectedParty));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            if (AskCounter)
            {
                __builder.OpenElement(903, "div");
                __builder.AddAttribute(904, "class", "crow");
                __builder.OpenElement(905, "span");
                __builder.AddContent(906, Money(_origPaidNow));
                __builder.AddContent(907, " at the counter paid by");
                __builder.CloseElement();
                __builder.OpenElement(908, "b");
                __builder.AddContent(909, Meltedex.Billing.UI.Common.PartyNames.Shown(SelectedParty));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // Each linked receipt row names its payer from ChoiceFor: the selected customer when
            // reassigned, or _origPartyName when kept.
            if (AskReceipts)
            {
                foreach (var r in _linkedReceipts)
                {
                    __builder.OpenElement(910, "div");
                    __builder.AddAttribute(911, "class", "crow");
                    __builder.OpenElement(912, "span");
                    __builder.AddContent(913, Money(r.AllocatedToThisBill));
                    __builder.AddContent(914, " (");
                    __builder.AddContent(915, r.Number);
                    __builder.AddContent(916, ") paid by");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(917, "\r\n                      ");
                    __builder.OpenElement(918, "b");
                    __builder.AddContent(919, ChoiceFor(r) == ReceiptMoveKind.ReassignToSelectedCustomer ? Meltedex.Billing.UI.Common.PartyNames.Shown(SelectedParty) : _origPartyName);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            // The item count, payment mode and account rows are left out for corrections with
            // money moves. The account row appears only when there are two or more accounts.
            if (!CorrectionMoney)
            {
                __builder.OpenElement(920, "div");
                __builder.AddAttribute(921, "class", "crow");
                __builder.AddMarkupContent(922, "<span>Items · माल</span>");
                __builder.OpenElement(923, "b");
                __builder.AddContent(924, _lines.Count(l => l.Qty > 0));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(925, "\r\n              ");
                __builder.OpenElement(926, "div");
                __builder.AddAttribute(927, "class", "crow");
                __builder.AddMarkupContent(928, "<span>Pay by · भुगतान</span>");
                __builder.OpenElement(929, "b");
                __builder.AddContent(930, ModeLabel);
                __builder.CloseElement();
                __builder.CloseElement();
                if (_acctChoice.Accounts.Count > 1)
                {
                    __builder.OpenElement(931, "div");
                    __builder.AddAttribute(932, "class", "crow");
                    __builder.OpenElement(933, "span");
                    __builder.AddContent(934, Meltedex.Billing.UI.Common.UiLocalizer.Bilingual("BillAccount_ConfirmRow"));
                    __builder.CloseElement();
                    __builder.OpenElement(935, "b");
                    __builder.AddContent(936, BillAccountName);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            __builder.OpenElement(937, "div");
            __builder.AddAttribute(938, "class", "crow cgrand");
            __builder.AddMarkupContent(939, "<span>Grand Total</span>");
            __builder.OpenElement(940, "b");
            __builder.AddContent(941, Money(_grand));
            __builder.CloseElement();
            __builder.CloseElement();
            if (CorrectionMoney)
            {
                if (_earlierParts.Count > 0)
                {
                    __builder.OpenElement(942, "div");
                    __builder.AddAttribute(943, "class", "crow");
                    __builder.AddAttribute(944, "id", "askPaidEarlier");
                    __builder.AddMarkupContent(945, "<span>Paid earlier</span>\r\n                  ");
                    __builder.OpenElement(946, "b");
                    // The paid-earlier row uses CorrectionPayment.Describe over all parts and adds
                    // the EarlierWas text in small type when there is any.
                    __builder.AddContent(947, Meltedex.Billing.Services.CorrectionPayment.Describe(_earlierParts));
                    if (EarlierWas is { } earlierWasText)
                    {
                        __builder.OpenElement(948, "small");
                        __builder.AddContent(949, "was ");
                        __builder.AddContent(950, earlierWasText);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                if (SettledKept > 0.005m)
                {
                    __builder.OpenElement(951, "div");
                    __builder.AddAttribute(952, "class", "crow");
                    __builder.AddMarkupContent(953, "<span>Received later</span>");
                    __builder.OpenElement(954, "b");
                    __builder.AddContent(955, Money(SettledKept));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // Pay back and collect now are exclusive, and pay back wins when CorrectionRefund
                // is above 0.005. The property pattern on _corrPlan also checks it for null, so
                // collect now needs a plan whose Collected is above 0.005.
                if (CorrectionRefund > 0.005m)
                {
                    __builder.OpenElement(956, "div");
                    __builder.AddAttribute(957, "class", "crow cmove give");
                    __builder.AddAttribute(958, "id", "askPayBack");
                    __builder.AddMarkupContent(959, "<span>Pay back</span>");
                    __builder.OpenElement(960, "b");
                    __builder.AddContent(961, PayBackText);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else if (_corrPlan is { Collected: > 0.005m })
                {
                    __builder.OpenElement(962, "div");
                    __builder.AddAttribute(963, "class", "crow cmove take");
                    __builder.AddAttribute(964, "id", "askCollectNow");
                    __builder.AddMarkupContent(965, "<span>Collect now</span>");
                    __builder.OpenElement(966, "b");
                    __builder.AddContent(967, ShortMode);
                    __builder.AddContent(968, " ");
                    __builder.AddContent(969, Money(_corrPlan.Collected));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.OpenElement(970, "div");
                __builder.AddAttribute(971, "class", "crow");
                __builder.AddMarkupContent(972, "<span>Balance due · बाकी</span>");
                __builder.OpenElement(973, "b");
                __builder.AddContent(974, Money(BalanceDue));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(975, "div");
                __builder.AddAttribute(976, "class", "crow");
                __builder.AddMarkupContent(977, "<span>Amount received now · अभी मिली रकम</span>");
                __builder.OpenElement(978, "b");
                __builder.AddContent(979, Money(_paidNow));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(980, "\r\n              ");
                __builder.OpenElement(981, "div");
                __builder.AddAttribute(982, "class", "crow");
                __builder.AddMarkupContent(983, "<span>Balance due · बाकी</span>");
                __builder.OpenElement(984, "b");
                __builder.AddContent(985, Money(BalanceDue));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // A credit warning, when set, is shown above the ConfirmWhat summary, which always
            // closes the dialog body.
            if (_creditWarning != null)
            {
                __builder.OpenElement(986, "div");
                __builder.AddAttribute(987, "class", "cwarn");
                __builder.AddContent(988, _creditWarning);
                __builder.CloseElement();
            }
            __builder.OpenElement(989, "div");
            __builder.AddAttribute(990, "class", "cwhat");
            __builder.AddContent(991, ConfirmWhat);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(992, "\r\n          ");
            __builder.OpenElement(993, "div");
            __builder.AddAttribute(994, "class", "cact");
            __builder.OpenElement(995, "button");
            __builder.AddAttribute(996, "id", "askNo");
            __builder.AddAttribute(997, "class", "no");
            __builder.AddAttribute(998, "data-modal-close");
            __builder.AddAttribute(999, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelConfirm));
            __builder.AddMarkupContent(1000, "No · नहीं ");
            __builder.AddMarkupContent(1001, "<kbd>Esc</kbd>");
            __builder.CloseElement();
            __builder.AddMarkupContent(1002, "\r\n            ");
            __builder.OpenElement(1003, "button");
            __builder.AddAttribute(1004, "id", "askYes");
            __builder.AddAttribute(1005, "class", "go");
            __builder.AddAttribute(1006, "data-modal-default");
            __builder.AddAttribute(1007, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmSave));
            __builder.AddContent(1008, "Yes, proceed ");
            __builder.AddMarkupContent(1009, "<kbd>Enter</kbd>");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The split editor starts from SplitSeed and totals against _grand. A balance is allowed
        // unless the selected party is a system party. A null party compares as not true, so it
        // allows a balance. ApplySplitPayment receives the edited parts list.
        if (_showSplitPayment)
        {
            __builder.OpenComponent<SplitPaymentEditor>(1010);
            __builder.AddComponentParameter(1011, "Total", _grand);
            __builder.AddComponentParameter(1012, "InitialParts", SplitSeed);
            __builder.AddComponentParameter(1013, "AllowBalance", SelectedParty?.IsSystem != true);
            __builder.AddComponentParameter(1014, "BalanceCaption", "Balance due · बाकी");
            __builder.AddComponentParameter(1015, "OnApply", EventCallback.Factory.Create<System.Collections.Generic.List<PaymentPartInput>>(this, ApplySplitPayment));
            __builder.AddComponentParameter(1016, "OnCancel", EventCallback.Factory.Create(this, CloseSplitPayment));
            __builder.CloseComponent();
        }
        // Today's bills drawer gets _billsVersion as Version, alongside Host and the paper
        // setting, and closes through CloseBills.
        if (_billsOpen)
        {
            __builder.OpenComponent<TodaysBillsDrawer>(1017);
            __builder.AddComponentParameter(1018, "Host", Host);
            __builder.AddComponentParameter(1019, "Paper", _print.Paper);
            __builder.AddComponentParameter(1020, "Version", _billsVersion);
            __builder.AddComponentParameter(1021, "OnClose", EventCallback.Factory.Create(this, CloseBills));
            __builder.CloseComponent();
        }
        __builder.OpenComponent<HtmlShortcutBar>(1022);
        __builder.AddComponentParameter(1023, "Coach", _shortcuts);
        // The shortcut bar shows the _shortcuts coach. After a shortcut runs, OnInvoked calls
        // StateHasChanged so the page renders again.
        __builder.AddComponentParameter(1024, "OnInvoked", EventCallback.Factory.Create(this, StateHasChanged));
        __builder.CloseComponent();
        __builder.CloseElement();
        // The serial panel is rendered after the root div is closed, so its key presses do not
        // bubble into OnKey. The bounds check hides it when _serialLine points past the grid. For
        // example, index 3 with three lines draws nothing.
        if (_serialLine is { } pickLine && pickLine < _lines.Count)
        {
            var pl = _lines[pickLine];
            __builder.OpenComponent<SerialPanel>(1025);
            __builder.AddComponentParameter(1026, "Mode", SerialPanel.SerialPanelMode.Pick);
            __builder.AddComponentParameter(1027, "ItemName", pl.Item.ItemName);
            __builder.AddComponentParameter(1028, "Tracking", pl.Item.SerialTracking);
            __builder.AddComponentParameter(1029, "Available", _serialStock);
            __builder.AddComponentParameter(1030, "Picked", pl.Serials);
            __builder.AddComponentParameter(1031, "PickedChanged", EventCallback.Factory.Create(this, SerialPicksChanged));
            __builder.AddComponentParameter(1032, "OnClose", EventCallback.Factory.Create(this, CloseSerialPick));
            __builder.CloseComponent();
        }
    }
}
