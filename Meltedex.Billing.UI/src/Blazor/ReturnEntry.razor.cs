/*
 * Runs a return screen that books goods coming back against one earlier bill: a credit note for a
 * sale, or a debit note when Purchase is set. Typing in the search box fills up to eight bill
 * suggestions. Choosing one rebuilds _lines with one ReturnLine per bill line. Each line's Cap
 * limits the returnable quantity to what is still outstanding and, for purchases, to what is still
 * in stock. Quantities come from a typed number or, for serial-tracked items, from pieces picked
 * in a SerialPanel. Save checks the date and every quantity, asks for confirmation, sends the
 * chosen lines to the note service and resets the page, while SyncDirty keeps the host told
 * whether unsaved work exists.
 */
using System.Globalization;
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

/// <summary>
/// One page for every goods-back-in transaction: a sales return (credit note)
/// or a purchase return (debit note). The Purchase flag picks the bill lookup
/// and the service that saves the document.
/// </summary>
public class ReturnEntry : ComponentBase
{
    /// <summary>
    /// Shortcut registry filled in OnInitialized; OnKey offers every key press to it before any
    /// other handling, and the shortcut bar renders from the same instance.
    /// </summary>
    private readonly HtmlShortcutCoach _shortcuts = new();

    /// <summary>
    /// Set by the host: true loads purchase bills, caps lines by stock on hand and saves debit
    /// notes; false loads sales bills and saves credit notes. It also flips labels and the
    /// direction of cash in the hint texts.
    /// </summary>
    [Parameter] public bool Purchase { get; set; }
    /// <summary>
    /// Optional bridge to the hosting window, always used null-conditionally, so without it no
    /// preload, dirty flag, message request or A4 request happens.
    /// </summary>
    [Parameter] public BlazorHostBridge? Host { get; set; }
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private BatchService Batches { get; set; } = default!;
    [Inject] private SerialService Serials { get; set; } = default!;
    [Inject] private DebitNoteService DebitNotes { get; set; } = default!;
    [Inject] private CreditNoteService CreditNotes { get; set; } = default!;
    [Inject] private InvoiceService Invoices { get; set; } = default!;

    /// <summary>
    /// Captured on render so the first OnAfterRenderAsync can focus the page's root element.
    /// </summary>
    private ElementReference _root;
    private string? _reason;
    private string? _notify;
    private string? _okMsg;
    /// <summary>
    /// Null until a bill is loaded. The date box minimum, the bill strip, the empty-state choice,
    /// Save and HasUnsavedChanges all branch on it.
    /// </summary>
    private int? _billId;
    private int _partyId;
    /// <summary>
    /// Index of the highlighted table row, moved by arrow keys, clicks, focus and the picker.
    /// </summary>
    private int _cur;
    private DateTime _billDate;
    private RefundMode _refund;
    /// <summary>
    /// True only for a sales bill whose party is a system party; it hides the account option and
    /// SetRefund then accepts only cash.
    /// </summary>
    private bool _walkInCustomer;
    private bool _searchFocused;
    /// <summary>
    /// True while a quantity input has focus, so OnKey leaves arrow keys to the input instead of
    /// moving _cur.
    /// </summary>
    private bool _editingCell;
    private bool _saving;
    /// <summary>
    /// Index of the row whose serial picker is open; while set, OnKey ignores all keys.
    /// </summary>
    private int? _pickLine;

    private List<BillHit> _matches = [];
    private readonly List<ReturnLine> _lines = [];
    private string _search = "";
    private string _billNumber = "";
    private string _partyName = "";
    /// <summary>
    /// Highlighted suggestion, -1 when there are none; Enter loads the bill at this index.
    /// </summary>
    private int _sel = -1;
    private DateTime _date = DateTime.Today;
    /// <summary>
    /// Placeholder until OnInitialized loads the stored return print choice for this user and
    /// document kind.
    /// </summary>
    private BillPrintChoice _print = new(false, BillPrintPreference.A4, null);

    /// <summary>
    /// Sums Qty × UnitValue over every line, e.g. 2 × 118 + 1.5 × 40 = 296. ReturnValue and
    /// ReturnRoundOff each pass this same figure through RoundInvoiceTotal, so the round-off row
    /// and the grand total always agree.
    /// </summary>
    private decimal ApproxTotal => Rounding.Money(_lines.Sum(l => l.Qty * l.UnitValue));
    private decimal ReturnValue => Rounding.RoundInvoiceTotal(ApproxTotal).roundedTotal;
    private decimal ReturnRoundOff => Rounding.RoundInvoiceTotal(ApproxTotal).roundOff;
    /// <summary>
    /// Counts as unsaved work any loaded bill, any positive quantity, or non-blank search or reason
    /// text. SyncDirty reports this flag to the host after each change.
    /// </summary>
    private bool HasUnsavedChanges => _billId != null || _lines.Any(l => l.Qty > 0) || !string.IsNullOrWhiteSpace(_search) || !string.IsNullOrWhiteSpace(_reason);
    private BusinessType CurrentBusinessType => Session.CurrentCompany?.BusinessType ?? BusinessType.Retail;
    /// <summary>
    /// The cash wording depends on direction: a purchase return brings supplier money into the
    /// drawer, a sales return pays the customer out. The account wording says no cash moves now.
    /// </summary>
    private string RefundHint => _refund == RefundMode.Cash
        ? (Purchase
            ? $"Supplier gives {Money(ReturnValue)} back — cash comes INTO the drawer."
            : $"Give {Money(ReturnValue)} back — cash goes OUT of the drawer.")
        : (Purchase
            ? "No cash received now; the return amount stays on the supplier's account."
            : "No cash paid now; the return amount stays on the customer's account.");

    /// <summary>
    /// Every element and attribute gets a constant sequence number so the renderer can diff trees.
    /// Rows built inside loops reuse the same numbers on each pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app cb");
        builder.AddAttribute(2, "tabindex", "0");
        // The root's keydown is the single entry point for page keys; see OnKey for the order in
        // which shortcuts, suggestions and row moves are tried.
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddElementReferenceCapture(4, r => _root = r);

        // Title bar
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bar");
        builder.OpenElement(7, "h1");
        builder.AddContent(8, Purchase ? "Purchase Return" : "Sales Return");
        builder.AddMarkupContent(9, "\r\n      ");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "hi");
        builder.AddAttribute(12, "style", "color:var(--dim);font-weight:500;font-size:14px");
        builder.AddContent(13, Purchase ? "खरीद वापसी" : "बिक्री वापसी");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n    <span class=\"sp\"></span>\r\n    ");
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "tbtn");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        builder.AddMarkupContent(18, "◐");
        builder.CloseElement();
        builder.CloseElement();

        if (_notify != null)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "notify");
            builder.AddContent(21, _notify);
            builder.CloseElement();
        }
        if (_okMsg != null)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "notify");
            builder.AddAttribute(24, "style", "background:var(--ok)");
            builder.AddContent(25, _okMsg);
            builder.CloseElement();
        }

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "cbbody");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "cbmain");

        // Header: bill search, return date and refund mode.
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "cbtop pi returnhead");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "field pcombo");
        builder.AddAttribute(34, "style", "grid-column:span 2;position:relative");
        builder.OpenElement(35, "label");
        builder.AddContent(36, "Find original ");
        builder.AddContent(37, Purchase ? "purchase" : "sales");
        builder.AddContent(38, " bill ");
        builder.AddMarkupContent(39, "<span class=\"req\">*</span>");
        builder.CloseElement();
        builder.AddMarkupContent(40, "\r\n          ");
        builder.OpenElement(41, "input");
        builder.AddAttribute(42, "id", "returnBillSearch");
        builder.AddAttribute(43, "value", _search);
        builder.AddAttribute(44, "autocomplete", "off");
        builder.AddAttribute(45, "placeholder", "Bill number or " + (Purchase ? "supplier" : "customer"));
        builder.AddAttribute(46, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SearchChanged));
        builder.AddAttribute(47, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, SearchFocused));
        builder.AddAttribute(48, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, SearchBlurred));
        builder.AddAttribute(49, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, BillSearchKey));
        // Stopping propagation keeps search-box keys from reaching the root handler a second time;
        // BillSearchKey forwards them to OnKey itself.
        builder.AddEventStopPropagationAttribute(50, "onkeydown", true);
        builder.CloseElement();
        // The suggestion list stays visible while _matches has entries, and SetBill or Reset
        // clears it.
        if (_matches.Count > 0)
        {
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "sugg");
            for (var i = 0; i < _matches.Count; i++)
            {
                // Copied per iteration so each row's mouse-down lambda loads its own bill, not the
                // last one in the list.
                var hit = _matches[i];
                var index = i;
                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "sg " + (index == _sel ? "on" : ""));
                // Loads on mouse-down rather than click, so one press of a suggestion replaces all
                // lines and clears the search.
                builder.AddAttribute(55, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadBill(hit.Id)));
                builder.OpenElement(56, "span");
                builder.AddAttribute(57, "class", "sn");
                builder.AddContent(58, hit.Number);
                builder.AddMarkupContent(59, " · ");
                builder.AddContent(60, hit.Party);
                builder.CloseElement();
                builder.OpenElement(61, "span");
                builder.AddAttribute(62, "class", "smeta");
                builder.AddContent(63, hit.Date.ToString("dd-MM-yyyy"));
                builder.AddMarkupContent(64, " · ");
                builder.AddContent(65, Money(hit.Total));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(66, "\r\n        ");
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "field");
        builder.AddMarkupContent(69, "<label>Return date</label>");
        builder.OpenComponent<DateBox>(70);
        builder.AddComponentParameter(71, "Value", _date.ToString("yyyy-MM-dd"));
        // The minimum applies only once a bill is loaded. Save re-checks the same rule, because
        // the date can be set before the bill.
        builder.AddComponentParameter(72, "Min", _billId == null ? null : _billDate.ToString("yyyy-MM-dd"));
        builder.AddComponentParameter(73, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            // An unparsable value leaves the previous date in place, but dirty state is still
            // re-reported.
            if (DateTime.TryParse(e.Value?.ToString(), out var picked)) _date = picked;
            SyncDirty();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(74, "\r\n        ");
        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "field");
        builder.AddMarkupContent(77, "<label>Refund</label>");
        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "modeseg");
        // For a walk-in sales customer only the Cash button renders, matching the guard in
        // SetRefund.
        if (Purchase || !_walkInCustomer)
        {
            builder.OpenElement(80, "button");
            builder.AddAttribute(81, "class", _refund == RefundMode.Refund ? "on" : "");
            builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetRefund(RefundMode.Refund)));
            builder.AddContent(83, "Adjust account");
            builder.CloseElement();
        }
        builder.OpenElement(84, "button");
        builder.AddAttribute(85, "class", _refund == RefundMode.Cash ? "on" : "");
        builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetRefund(RefundMode.Cash)));
        builder.AddContent(87, "Cash");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(88, "\r\n        ");
        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "refundhint");
        builder.AddAttribute(91, "id", "returnRefundHint");
        builder.AddContent(92, RefundHint);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (_billId != null)
        {
            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "returnbill");
            builder.OpenElement(95, "b");
            builder.AddContent(96, _billNumber);
            builder.CloseElement();
            builder.AddMarkupContent(97, " · ");
            builder.AddContent(98, _partyName);
            builder.AddMarkupContent(99, " · ");
            builder.AddContent(100, _billDate.ToString("dd-MM-yyyy"));
            builder.AddMarkupContent(101, "\r\n          ");
            builder.OpenElement(102, "button");
            builder.AddAttribute(103, "class", "tb rall");
            builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReturnAll));
            // Disabled when no line has anything returnable, either because all was returned or
            // because none is in stock.
            builder.AddAttribute(105, "disabled", _lines.All(l => l.Cap <= 0));
            builder.AddAttribute(106, "title", "Fill every line with its full returnable quantity");
            builder.AddMarkupContent(107, "↩ Return ALL · पूरा वापस");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Lines of the original bill.
        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "cbwrap");
        builder.OpenElement(110, "table");
        builder.AddAttribute(111, "class", "cbtbl returntbl");
        builder.AddMarkupContent(112, "<thead><tr><th class=\"l\">Item</th><th>Rate</th><th>Can return</th><th>Return now</th><th>Amount</th></tr></thead>\r\n          ");
        builder.OpenElement(113, "tbody");
        for (var i = 0; i < _lines.Count; i++)
        {
            var line = _lines[i];
            var row = i;
            // A row is closed when its Cap is zero or less; it gets no input, only a status text.
            var closed = line.Cap <= 0;
            builder.OpenElement(114, "tr");
            builder.AddAttribute(115, "class", (row == _cur ? "cur" : "") + " " + (closed ? "rdone" : ""));
            // Clicking anywhere in a row makes it the current row. The serial badge stops its own
            // click from bubbling here and sets _cur itself.
            builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _cur = row; }));

            builder.OpenElement(117, "td");
            builder.AddAttribute(118, "class", "l");
            builder.OpenElement(119, "span");
            builder.AddAttribute(120, "class", "party");
            builder.AddContent(121, line.Name);
            builder.CloseElement();
            // The chip appears only when the line has a batch number or expiry; an expired batch
            // adds a marker.
            if (BatchText(line) is { } batch)
            {
                builder.OpenElement(122, "span");
                builder.AddAttribute(123, "class", "rbatch");
                builder.AddContent(124, batch);
                if (line.Expired) builder.AddMarkupContent(125, "<span class=\"rexp\">Expired</span>");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(126, "\r\n              ");
            builder.OpenElement(127, "td");
            builder.AddAttribute(128, "class", "num");
            builder.AddContent(129, Money(line.Rate));
            builder.CloseElement();

            builder.AddMarkupContent(130, "\r\n              ");
            builder.OpenElement(131, "td");
            builder.AddAttribute(132, "class", "num");
            builder.OpenElement(133, "b");
            builder.AddContent(134, Num0(line.Cap));
            builder.CloseElement();
            builder.AddContent(135, " ");
            builder.OpenElement(136, "span");
            builder.AddAttribute(137, "class", "runit");
            builder.AddContent(138, line.Unit);
            builder.CloseElement();
            // Shown only when stock, not the earlier returns, is what limits Cap. A fully returned
            // line has Remaining 0 and shows no stock warning.
            if (line.StockShort && line.Remaining > 0)
            {
                builder.OpenElement(139, "span");
                builder.AddAttribute(140, "class", "rlow");
                builder.AddContent(141, "only ");
                builder.AddContent(142, Num0(line.Cap));
                builder.AddContent(143, " left in stock");
                builder.CloseElement();
            }
            builder.OpenElement(144, "span");
            builder.AddAttribute(145, "class", "rsub");
            builder.AddContent(146, CanReturnNote(line));
            builder.CloseElement();
            builder.CloseElement();

            // Remaining at or below zero means the bill line is fully returned; otherwise Cap is
            // zero because stock ran out.
            if (closed)
            {
                builder.OpenElement(147, "td");
                builder.AddAttribute(148, "class", "num rsub");
                builder.AddContent(149, line.Remaining <= 0 ? "All returned" : "None in stock");
                builder.CloseElement();
            }
            else if (line.Pieces != null)
            {
                // Serial-tracked lines get a badge instead of a number box. Their quantity is
                // always the count of picked pieces.
                builder.OpenElement(150, "td");
                builder.OpenElement(151, "button");
                builder.AddAttribute(152, "type", "button");
                builder.AddAttribute(153, "id", "returnSerials-" + row);
                builder.AddAttribute(154, "class", "serialbadge " + (line.Picked.Count > 0 ? "ok" : "todo"));
                builder.AddAttribute(155, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenPick(row)));
                builder.AddEventStopPropagationAttribute(156, "onclick", true);
                builder.AddContent(157, PickBadge(line));
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // Typed-quantity cell. The id pattern returnQty-{row} is what QtyKey, Save and
                // NextTypable use to move focus.
                builder.OpenElement(158, "td");
                builder.OpenElement(159, "input");
                builder.AddAttribute(160, "id", "returnQty-" + row);
                builder.AddAttribute(161, "class", "gnum " + (InvalidReturnQty(line) ? "invalidqty" : ""));
                // Items that must be counted whole get a numeric keypad and step 1; others accept
                // three decimals.
                builder.AddAttribute(162, "inputmode", RequiresWholeQuantity(line) ? "numeric" : "decimal");
                builder.AddAttribute(163, "type", "number");
                builder.AddAttribute(164, "min", "0");
                builder.AddAttribute(165, "max", line.Cap.ToString(CultureInfo.InvariantCulture));
                builder.AddAttribute(166, "step", RequiresWholeQuantity(line) ? "1" : "0.001");
                builder.AddAttribute(167, "aria-invalid", InvalidReturnQty(line).ToString().ToLowerInvariant());
                // The raw text is rendered, not Qty, so a half-typed value such as "1." is not
                // rewritten while the user types.
                builder.AddAttribute(168, "value", line.QtyText);
                builder.AddAttribute(169, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _cur = row; _editingCell = true; }));
                // Blur clears the editing flag and shows any error for this line without changing
                // the quantity.
                builder.AddAttribute(170, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => QtyBlur(line, row)));
                builder.AddAttribute(171, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => UpdateQty(line, e)));
                builder.AddAttribute(172, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => QtyKey(e, row)));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(173, "td");
            builder.AddAttribute(174, "class", "num");
            // Amount uses the per-unit share of the original line total, e.g. 1.5 × 118 = 177.00,
            // labelled as including GST.
            builder.AddContent(175, line.Qty > 0 ? Money(line.Qty * line.UnitValue) : "—");
            if (line.Qty > 0) builder.AddMarkupContent(176, "<span class=\"rsub\">with GST</span>");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The checks run in order, so a fully returned bill shows the already-returned message
        // even though every Cap is also zero.
        if (_billId == null)
        {
            builder.AddMarkupContent(177, "<div class=\"empty\"><div class=\"big\">Find the original bill first</div><div>Return quantities and original prices will appear here.</div></div>");
        }
        else if (_lines.All(l => l.Remaining <= 0))
        {
            builder.AddMarkupContent(178, "<div class=\"empty\"><div class=\"big\">Everything is already returned</div></div>");
        }
        else if (_lines.All(l => l.Cap <= 0))
        {
            // Reached when something is still outstanding but no line has stock to send back.
            builder.OpenElement(179, "div");
            builder.AddAttribute(180, "class", "empty");
            builder.OpenElement(181, "div");
            builder.AddAttribute(182, "class", "big");
            builder.AddContent(183, L("Return_NoneInStockTitle"));
            builder.CloseElement();
            builder.OpenElement(184, "div");
            builder.AddContent(185, L("Return_NoneInStockWhy"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Side panel: totals, save and reason.
        builder.AddMarkupContent(186, "\r\n\r\n    ");
        builder.OpenElement(187, "div");
        builder.AddAttribute(188, "class", "cbside");
        builder.OpenElement(189, "div");
        builder.AddAttribute(190, "class", "cbtot");
        builder.OpenElement(191, "div");
        builder.AddAttribute(192, "class", "trow");
        builder.AddMarkupContent(193, "<span>Return quantity</span>");
        builder.OpenElement(194, "b");
        // Adds the raw Qty of all lines, even when rows use different units such as boxes and
        // pieces.
        builder.AddContent(195, Num(_lines.Sum(l => l.Qty)));
        builder.CloseElement();
        builder.CloseElement();
        // The round-off row appears only when RoundInvoiceTotal moved the total.
        if (ReturnRoundOff != 0)
        {
            builder.OpenElement(196, "div");
            builder.AddAttribute(197, "class", "trow");
            builder.AddMarkupContent(198, "<span>Round off</span>");
            builder.OpenElement(199, "b");
            builder.AddContent(200, Money(ReturnRoundOff));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(201, "div");
        builder.AddAttribute(202, "class", "grandrow");
        builder.AddMarkupContent(203, "<span>Return value</span>");
        builder.OpenElement(204, "span");
        builder.AddAttribute(205, "class", "gv");
        builder.AddContent(206, Money(ReturnValue));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(207, "\r\n        ");
        builder.OpenComponent<BillFinish>(208);
        builder.AddComponentParameter(209, "SaveId", "returnSave");
        builder.AddComponentParameter(210, "Busy", _saving);
        builder.AddComponentParameter(211, "Choice", _print);
        builder.AddComponentParameter(212, "A4Only", true);
        builder.AddComponentParameter(213, "OpenDown", true);
        builder.AddComponentParameter(214, "EveryLabel", "Open A4 copy after every return");
        builder.AddComponentParameter(215, "PrintWord", "open A4");
        // The Save button uses the stored "open A4 every time" choice; the P shortcut always opens
        // it.
        builder.AddComponentParameter(216, "OnSave", EventCallback.Factory.Create(this, () => Save(_print.PrintEvery)));
        builder.AddComponentParameter(217, "OnChoice", EventCallback.Factory.Create<(bool, BillPrintPreference)>(this, ChangePrint));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(218, "\r\n      ");
        builder.OpenElement(219, "div");
        builder.AddAttribute(220, "class", "field");
        builder.AddMarkupContent(221, "<label>Reason (optional)</label>");
        builder.OpenElement(222, "textarea");
        builder.AddAttribute(223, "id", "returnReason");
        builder.AddAttribute(224, "rows", "2");
        builder.AddAttribute(225, "value", _reason);
        builder.AddAttribute(226, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _reason = e.Value?.ToString();
            SyncDirty();
        }));
        builder.AddAttribute(227, "placeholder", "Why are the goods being returned?");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(228, "\r\n\r\n  ");
        builder.OpenComponent<HtmlShortcutBar>(229);
        builder.AddComponentParameter(230, "Coach", _shortcuts);
        builder.AddComponentParameter(231, "OnInvoked", EventCallback.Factory.Create(this, ShortcutInvoked));
        builder.CloseComponent();
        builder.CloseElement();

        // The picker renders only for a valid row that has a pieces list. The bounds check means a
        // _pickLine left over after the lines are cleared renders nothing.
        if (_pickLine is { } pick && pick < _lines.Count && _lines[pick].Pieces is { } available)
        {
            var picking = _lines[pick];
            builder.OpenComponent<SerialPanel>(232);
            builder.AddComponentParameter(233, "Mode", SerialPanel.SerialPanelMode.Pick);
            builder.AddComponentParameter(234, "ItemName", picking.Name);
            builder.AddComponentParameter(235, "Tracking", picking.Item.SerialTracking);
            builder.AddComponentParameter(236, "Available", available);
            builder.AddComponentParameter(237, "Picked", picking.Picked);
            builder.AddComponentParameter(238, "PickedChanged", EventCallback.Factory.Create(this, PicksChanged));
            builder.AddComponentParameter(239, "OnClose", EventCallback.Factory.Create(this, ClosePick));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Registers the page shortcuts, each with a letter and a function-key alias, then optionally
    /// preloads a bill the host asked for.
    /// </summary>
    protected override void OnInitialized()
    {
        _shortcuts
            .Add("F", ctrl: true, "Find bill", () => JS.InvokeVoidAsync("dalrovioFocus", "returnBillSearch").AsTask(), "🔍")
            .Alias("F2");
        _shortcuts
            .Add("M", ctrl: true, "Refund mode", () => { SetRefund(_refund == RefundMode.Cash ? RefundMode.Refund : RefundMode.Cash); return Task.CompletedTask; })
            .Alias("F4");
        // Loads the stored A4 choice for this document kind and user. The save shortcuts read
        // _print when they run.
        _print = BillPrintSetup.LoadReturn(Purchase, Session.CurrentUser?.Username);
        _shortcuts
            .Add("S", ctrl: true, "Save return", () => Save(_print.PrintEvery), "💾", primary: true, visible: () => false)
            .Alias("F9");
        _shortcuts
            .Add("P", ctrl: true, "Save & open A4", () => Save(true), "🧾", visible: () => false)
            .Alias("F10");
        _shortcuts
            .Add("N", ctrl: true, "New return", NewEntry, "＋");

        // When the host opens the page for a specific bill, it is loaded at once. A failed load
        // only sets _notify.
        if (Host?.InitialReturnBillId is { } id)
        {
            LoadBill(id);
            // If the host also names one piece, the first line whose pieces contain that number,
            // matched case-insensitively, gets it picked with quantity 1 and becomes the current
            // row.
            if (Host.InitialReturnPiece is { } piece &&
                _lines.FirstOrDefault(l => l.Pieces?.Any(p => string.Equals(
                    p.Number, piece, StringComparison.OrdinalIgnoreCase)) == true) is { } l)
            {
                l.Picked.Add(piece);
                l.Qty = 1m;
                l.QtyText = "1";
                _cur = _lines.IndexOf(l);
            }
        }
    }

    /// <summary>
    /// After the first render only: focus the root so page keys work, then call dalrovioFocus for
    /// the bill search box.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (first)
        {
            await _root.FocusAsync();
            // The return flow starts by typing the original bill/invoice.
            await JS.InvokeVoidAsync("dalrovioFocus", "returnBillSearch");
        }
    }

    private void ShortcutInvoked()
    {
    }

    /// <summary>
    /// Persists the new choice. If storing fails, the error is logged and the flag is kept in
    /// memory only, so the page still follows the user's pick.
    /// </summary>
    private void ChangePrint((bool PrintEvery, BillPrintPreference Preference) choice)
    {
        try { _print = BillPrintSetup.SaveReturn(Purchase, Session.CurrentUser?.Username, choice.PrintEvery); }
        catch (Exception ex)
        {
            UiErrorReporter.Log(ex, "Saving the return's A4 choice");
            _print = _print with { PrintEvery = choice.PrintEvery };
        }
    }

    private void MatchBills() {
     try
     {
        // Fetches at most eight sales or purchase bills matching the text and maps each to a
        // BillHit with number, date, party name (blank when there is no party) and grand total.
        _matches = Purchase
            ? Invoices.SuggestPurchases(_search, 8).Select(i => new BillHit(
                i.Id, i.InvoiceNumber, i.InvoiceDate, i.Party?.Name ?? "", i.GrandTotal)).ToList()
            : Invoices.SuggestSales(_search, 8).Select(i => new BillHit(
                i.Id, i.InvoiceNumber, i.InvoiceDate, i.Party?.Name ?? "", i.GrandTotal)).ToList();
     }
     catch (Exception ex)
     {
        // A lookup failure empties the list and shows the reported error, so stale suggestions
        // never remain.
        _matches = [];
        _notify = UiErrorReporter.Report(ex, "Could not find bills");
     }
        // The first suggestion is preselected so Enter alone loads the top match.
        _sel = _matches.Count > 0 ? 0 : -1;
    }

    private void SearchChanged(ChangeEventArgs e)
    {
        _search = e.Value?.ToString() ?? "";
        MatchBills();
        SyncDirty();
    }

    // Match suggestions follow keyboard focus so Down can move between bill rows
    // without wrestling normal cursor movement inside the search box.
    private void SearchFocused(FocusEventArgs _) => _searchFocused = true;
    private void SearchBlurred(FocusEventArgs _) => _searchFocused = false;

    /// <summary>
    /// Rebuilds _lines from one bill, then calls SetBill. Any exception, including a missing bill
    /// or item, lands in _notify, and the page keeps whatever bill state it had before.
    /// </summary>
    private void LoadBill(int id)
    {
        try
        {
            // Cleared first, so a failure part way leaves fewer or no rows rather than a mix of
            // two bills.
            _lines.Clear();
            if (Purchase)
            {
                var invoice = Invoices.GetPurchaseInvoice(id)
                    ?? throw new InvalidOperationException("Purchase bill not found.");
                // Per-line quantity still returnable in base units, looked up by bill line id.
                // Lines missing from it get 0 and show as fully returned.
                var done = DebitNotes.RemainingByLine(id);
                // Batch stock is fetched once per item and cached here, so several lines of one
                // item cost one BatchesOf call.
                var batches = new Dictionary<int, Dictionary<int, decimal>>();
                foreach (var line in invoice.Items.OrderBy(x => x.Id))
                {
                    var item = line.Item ?? throw new InvalidOperationException("Purchase item not found.");
                    // Services carry no stock, so their Cap is not limited. A batch line uses that
                    // batch's quantity, or 0 if the batch is absent. Other lines use the item's
                    // current stock.
                    decimal? stock = item.IsService ? null
                        : line.BatchId is { } batch
                            ? (batches.TryGetValue(item.Id, out var values) ? values
                                : batches[item.Id] = Batches.BatchesOf(item.Id, true).ToDictionary(t => t.Id, t => t.Quantity)).GetValueOrDefault(batch, 0m)
                            : item.CurrentStockQty;
                    _lines.Add(Row(item, line.Id, line.Quantity, line.BaseUnitsPerDisplayUnit, line.DisplayUnit,
                        line.DisplayRate, line.Rate, line.LineTotal,
                        line.BatchNumber, line.BatchExpiry, line.DisplayMrp, done.GetValueOrDefault(line.Id), stock,
                        IsSerial(item) ? Serials.StillOnDocument(SerialMovementKind.Purchase, new[] { line.Id }, SerialStatus.InStock) : null));
                }
                SetBill(invoice.Id, invoice.InvoiceNumber, invoice.InvoiceDate,
                    invoice.PartyId, invoice.Party?.Name ?? "", invoice.IsCredit, false);
            }
            else
            {
                var invoice = Invoices.GetSalesInvoice(id)
                    ?? throw new InvalidOperationException("Sales bill not found.");
                // Sales lines pass no stock, so their Cap is only the quantity not yet returned.
                var done = CreditNotes.RemainingByLine(id);
                foreach (var line in invoice.Items.OrderBy(x => x.Id))
                {
                    var item = line.Item ?? throw new InvalidOperationException("Sales item not found.");
                    _lines.Add(Row(item, line.Id, line.Quantity, line.BaseUnitsPerDisplayUnit, line.DisplayUnit,
                        line.DisplayRate, line.Rate, line.LineTotal,
                        line.BatchNumber, line.BatchExpiry, line.DisplayMrp, done.GetValueOrDefault(line.Id), null,
                        IsSerial(item) ? Serials.StillOnDocument(SerialMovementKind.Sold, new[] { line.Id }, SerialStatus.Sold) : null));
                }
                SetBill(invoice.Id, invoice.InvoiceNumber, invoice.InvoiceDate,
                    invoice.PartyId, invoice.Party?.Name ?? "", invoice.IsCredit,
                    invoice.Party?.IsSystem == true);
            }
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not load bill"); }
    }

    // Create one row per original invoice line.
    private static ReturnLine Row(Item item, int lineId, decimal qtyBase, decimal billedFactor,
        string displayUnit, decimal displayRate, decimal rate, decimal lineTotal,
        string? batchNumber, DateTime? batchExpiry, decimal displayMrp, decimal remainingBase,
        decimal? stockBase, IReadOnlyList<SerialStockRow>? pieces)
    {
        // A billed factor below 1 is treated as 1, and a negative remaining count as 0, before any
        // division.
        var billed = Math.Max(1m, billedFactor);
        remainingBase = Math.Max(0, remainingBase);
        // Show the billed unit only when both the original and remaining base
        // quantity divide exactly.
        var factor = billed > 1m
            && !string.IsNullOrWhiteSpace(displayUnit)
            && DividesWhole(qtyBase, billed)
            && DividesWhole(remainingBase, billed)
                ? billed
                : 1m;
        // With billed 12, a unit Box, 24 base units billed and 12 remaining, factor is 12 and the
        // row shows 2 Box with 1 remaining. With 18 remaining the division fails, factor falls
        // back to 1 and the label becomes the primary unit symbol.
        var unitLabel = factor > 1m ? displayUnit : (item.PrimaryUnit?.Symbol ?? displayUnit ?? "Unit");
        var qty = qtyBase / factor;
        var remaining = remainingBase / factor;
        var cap = remaining;
        var stockShort = false;
        // Only lines with a stock value are capped. Stock below zero counts as zero, and in pack
        // units only whole packs count: 30 base units ÷ 12 gives a stock limit of 2.
        if (stockBase is { } stock)
        {
            var sellable = Math.Max(0, stock) / factor;
            if (factor > 1m) sellable = Math.Truncate(sellable);
            // The small tolerance keeps rounding noise from flagging a line as short. With 10 in
            // stock and 18 remaining, Cap becomes 10 and StockShort is set.
            if (sellable < remaining - .0005m)
            {
                cap = sellable;
                stockShort = true;
            }
        }
        // UnitValue is the line total ÷ shown quantity, e.g. 236 ÷ 2 = 118, or 0 for a zero
        // quantity. In pack units the rate is the billed display rate, or rate × factor. MRP stays
        // as billed when factor equals the billed factor, else it is divided down: 120 ÷ 12 = 10.
        // LooseMode marks a pack item shown in base units.
        return new ReturnLine
        {
            Item = item, LineId = lineId, Name = item.ItemName,
            OriginalQty = qty, Remaining = remaining, Cap = cap, StockShort = stockShort,
            UnitValue = qty == 0 ? 0 : lineTotal / qty,
            Rate = factor > 1m ? (displayRate > 0 ? displayRate : rate * factor) : rate,
            Factor = factor, Unit = unitLabel,
            LooseMode = PackUnitService.HasPack(item) && factor == 1m,
            BatchNumber = string.IsNullOrWhiteSpace(batchNumber) ? null : batchNumber.Trim(),
            BatchExpiry = batchExpiry,
            Mrp = displayMrp <= 0 ? 0 : factor == billed ? displayMrp : displayMrp / billed,
            Expired = batchExpiry is { } e && e.Date < DateTime.Today,
            Pieces = pieces,
        };
    }

    // Traceability chip: batch, expiry and MRP.
    private static string? BatchText(ReturnLine l)
    {
        // An MRP alone produces no chip; it is only appended after a batch or expiry.
        if (l.BatchNumber == null && l.BatchExpiry == null) return null;
        var parts = new List<string>();
        if (l.BatchNumber != null) parts.Add("Batch " + l.BatchNumber);
        if (l.BatchExpiry is { } e) parts.Add("Exp " + e.ToString("MM/yy", CultureInfo.InvariantCulture));
        // Whole rupee amounts drop the paise, so ₹120.00 shows as ₹120.
        if (l.Mrp > 0) parts.Add("MRP " + Money(l.Mrp).Replace(".00", ""));
        return string.Join(" · ", parts) + " ";
    }

    // What moved out on the bill, and how much of it has already come back.
    private string CanReturnNote(ReturnLine l)
    {
        // Already returned is the original minus the remaining, e.g. 2 sold with 1 remaining reads
        // "2 sold · 1 returned". Tiny differences show no returned part.
        var done = l.OriginalQty - l.Remaining;
        var noun = Purchase ? "bought" : "sold";
        return Num0(l.OriginalQty) + " " + noun
            + (done > .0005m ? " · " + Num0(done) + " returned" : "");
    }
    /// <summary>
    /// Unlike Num, zero prints as "0", and up to two decimals are kept.
    /// </summary>
    private static string Num0(decimal d) => d.ToString("0.##");

    /// <summary>
    /// Records the loaded bill and clears the search, suggestions and errors. The current row is
    /// set to the first line.
    /// </summary>
    private void SetBill(int id, string number, DateTime date, int partyId, string party,
        bool isCredit, bool walkInCustomer)
    {
        _billId = id; _billNumber = number; _billDate = date; _partyId = partyId;
        _partyName = party; _search = ""; _matches = []; _sel = -1; _notify = null;
        _cur = 0;
        _walkInCustomer = walkInCustomer;
        // Walk-in sales always refund in cash; otherwise a credit bill defaults to adjusting the
        // account and a cash bill to cash.
        _refund = walkInCustomer ? RefundMode.Cash : isCredit ? RefundMode.Refund : RefundMode.Cash;
        // A return date earlier than the bill moves up to the bill date; a later date is kept.
        if (_date.Date < date.Date) _date = date.Date;
        SyncDirty();
    }

    /// <summary>
    /// Fills every line with its Cap: typed lines take Cap directly (blank text when Cap is 0),
    /// serial lines pick pieces. Earlier picks and errors are dropped.
    /// </summary>
    private void ReturnAll()
    {
        foreach (var l in _lines)
        {
            if (l.Pieces != null)
            {
                l.Picked.Clear();
                // Takes the first whole-number Cap pieces in list order, e.g. Cap 2.0 with five
                // eligible pieces picks the first two.
                l.Picked.AddRange(l.Pieces.Take((int)decimal.Truncate(l.Cap)).Select(p => p.Number));
                l.Qty = l.Picked.Count;
                l.QtyText = Num(l.Qty);
            }
            else
            {
                l.Qty = l.Cap;
                l.QtyText = l.Cap > 0 ? l.Cap.ToString("0.##") : "";
            }
        }
        _notify = null;
        SyncDirty();
    }

    /// <summary>
    /// Stores the raw text, then parses it invariantly, so "1.5" gives 1.5. If that fails the
    /// current culture is tried, and unparsable text counts as 0. The error shown is recomputed on
    /// every keystroke.
    /// </summary>
    private void UpdateQty(ReturnLine l, ChangeEventArgs e)
    {
        l.QtyText = e.Value?.ToString() ?? "";
        l.Qty = decimal.TryParse(l.QtyText, NumberStyles.Number, CultureInfo.InvariantCulture, out var number)
            ? number
            : (decimal.TryParse(l.QtyText, out number) ? number : 0m);
        _notify = QuantityError(l);
        SyncDirty();
    }

    /// <summary>
    /// Leaving the cell never changes the quantity, only shows or clears its error.
    /// </summary>
    private void QtyBlur(ReturnLine line, int index)
    {
        _editingCell = false;
        _cur = index;
        _notify = QuantityError(line);
    }

    // Enter checks the line, then moves to the next typable quantity or to the reason box.
    private async Task QtyKey(KeyboardEventArgs e, int index)
    {
        // Only Enter acts. An invalid line keeps focus on itself with the error shown; a valid one
        // passes focus to the next row with a typable box, or to the reason.
        if (e.Key != "Enter") return;
        if (QuantityError(_lines[index]) is { } error)
        {
            _notify = error;
            await JS.InvokeVoidAsync("dalrovioFocus", $"returnQty-{index}");
            return;
        }
        await JS.InvokeVoidAsync("dalrovioFocus", NextTypable(index + 1) is { } next ? $"returnQty-{next}" : "returnReason");
    }

    private int? NextTypable(int from)
    {
        // Skips closed rows and serial rows, since neither has a quantity input.
        for (var j = from; j < _lines.Count; j++) if (_lines[j].Cap > 0 && _lines[j].Pieces == null) return j;
        return null;
    }

    private void SetRefund(RefundMode mode)
    {
        // Refuses non-cash modes for walk-in sales customers, so the M shortcut cannot switch them
        // to account adjustment.
        if (_walkInCustomer && !Purchase && mode != RefundMode.Cash) return;
        _refund = mode;
        SyncDirty();
    }

    /// <summary>
    /// Saves lines with a positive quantity as one note. Every failed check sets _notify and
    /// returns before anything is written.
    /// </summary>
    private async Task Save(bool print)
    {
        // Blocks a second save while one is running; the finally block always clears the flag
        // again.
        if (_saving) return;
        if (_billId == null) { _notify = "Find and select the original bill first."; return; }
        if (_date.Date < _billDate.Date)
        {
            _notify = $"Return date cannot be before {_billDate:dd-MM-yyyy}.";
            return;
        }

        // Lines at zero are left out entirely. If none remain, focus goes to the first typable row
        // when there is one.
        var chosen = _lines.Where(l => l.Qty > 0).ToList();
        if (chosen.Count == 0)
        {
            _notify = "Enter a return quantity first.";
            if (NextTypable(0) is { } nextEmpty) await JS.InvokeVoidAsync("dalrovioFocus", $"returnQty-{nextEmpty}");
            return;
        }
        // Finds the first chosen line over Cap, below zero or fractional where whole numbers are
        // required, and shows its error.
        var invalid = _lines.FindIndex(l => l.Qty > 0 && InvalidReturnQty(l));
        if (invalid >= 0) { _notify = QuantityError(_lines[invalid]); await JS.InvokeVoidAsync("dalrovioFocus", $"returnQty-{invalid}"); return; }
        var impact = _refund == RefundMode.Cash
            ? (Purchase ? "Cash will come into the drawer." : "Cash will leave the drawer.")
            : "The original bill/account will be adjusted.";
        // The user must confirm in a browser dialog that names the bill and the cash or account
        // effect; cancelling changes nothing.
        if (!await JS.InvokeAsync<bool>("confirm", "Save this return against " + _billNumber + "?\n" + impact)) return;

        _saving = true;
        try
        {
            if (Purchase)
            {
                var result = DebitNotes.Create(new DebitNoteRequest
                {
                    PartyId = _partyId, NoteDate = _date,
                    AgainstPurchaseInvoiceId = _billId, RefundMode = _refund,
                    Narration = Clean(_reason),
                    Lines = chosen.Select(Input).ToList(),
                });
                // A failed result shows the service error and keeps the page as is, so the user
                // can correct it and save again.
                if (!result.Success) { _notify = result.Error; return; }
                _okMsg = $"✓ {result.Value!.NoteNumber} saved · {Money(result.Value.GrandTotal)}";
                Host?.RequestTransactionMessage(
                    WhatsAppDocumentType.PurchaseReturn,
                    result.Value!.Id);
                // The message request comes first, then an A4 copy is requested when print is
                // true, using the new note's id.
                if (print) Host?.RequestPrintA4(result.Value.Id);
            }
            else
            {
                var result = CreditNotes.Create(new CreditNoteRequest
                {
                    PartyId = _partyId, NoteDate = _date,
                    AgainstSalesInvoiceId = _billId, RefundMode = _refund,
                    Narration = Clean(_reason),
                    Lines = chosen.Select(Input).ToList(),
                });
                if (!result.Success) { _notify = result.Error; return; }
                _okMsg = $"✓ {result.Value!.NoteNumber} saved · {Money(result.Value.GrandTotal)}";
                Host?.RequestTransactionMessage(
                    WhatsAppDocumentType.SalesReturn,
                    result.Value!.Id);
                if (print) Host?.RequestPrintA4(result.Value.Id);
            }
            // Reached only after a successful save. Any exception is reported instead, and the
            // page keeps its data.
            Reset();
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not save return"); }
        finally { _saving = false; }
    }

    /// <summary>
    /// Asks before discarding only when HasUnsavedChanges is true; an empty page resets at once.
    /// </summary>
    private async Task NewEntry()
    {
        if (HasUnsavedChanges &&
            !await JS.InvokeAsync<bool>("confirm", "Clear this unsaved return and start again?\nयह अधूरी वापसी हटाकर नई शुरू करें?")) return;
        Reset();
    }

    /// <summary>
    /// Returns the page to its empty state and the default of account adjustment with today's date.
    /// _okMsg is not cleared, so a just-saved note's message stays visible.
    /// </summary>
    private void Reset()
    {
        _billId = null; _billNumber = ""; _partyName = ""; _partyId = 0;
        _walkInCustomer = false;
        _search = ""; _matches = []; _lines.Clear(); _reason = null;
        _refund = RefundMode.Refund; _date = DateTime.Today;
        _notify = null;
        // Completion or NEW RETURN must never leave a native-quit prompt behind
        // an empty screen.
        SyncDirty();
        // Focus is requested without awaiting, as this method is synchronous.
        _ = JS.InvokeVoidAsync("dalrovioFocus", "returnBillSearch");
    }

    /// <summary>
    /// Order matters: the open picker swallows everything, then shortcuts, then suggestion
    /// navigation, then row movement.
    /// </summary>
    private async Task OnKey(KeyboardEventArgs e)
    {
        if (_pickLine != null) return;
        if (await _shortcuts.HandleAsync(e)) return;
        // While the search box has focus and suggestions exist, arrows move the highlight within
        // the list, Enter loads it, and every other key stops here.
        if (_searchFocused && _matches.Count > 0)
        {
            if (e.Key == "ArrowDown") _sel = Math.Min(_matches.Count - 1, _sel + 1);
            else if (e.Key == "ArrowUp") _sel = Math.Max(0, _sel - 1);
            else if (e.Key == "Enter" && _sel >= 0) LoadBill(_matches[_sel].Id);
            return;
        }
        // Keys typed in a quantity cell must not move rows, so arrows there are left to the input.
        if (_editingCell) return;
        if (e.Key == "ArrowDown") _cur = Math.Min(_lines.Count - 1, _cur + 1);
        else if (e.Key == "ArrowUp") _cur = Math.Max(0, _cur - 1);
    }

    /// <summary>
    /// Called from the search input, whose keydown does not bubble. It marks the box focused first
    /// so OnKey treats the keys as suggestion navigation.
    /// </summary>
    private async Task BillSearchKey(KeyboardEventArgs e)
    {
        _searchFocused = true;
        await OnKey(e);
    }

    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    /// <summary>
    /// Uses Indian digit grouping with two decimals, e.g. 123456.5 becomes ₹1,23,456.50.
    /// </summary>
    private static string Money(decimal d) => "₹" + d.ToString("N2", CultureInfo.GetCultureInfo("en-IN"));
    /// <summary>
    /// Zero prints as a dash, used for totals and serial counts.
    /// </summary>
    private static string Num(decimal d) => d == 0 ? "—" : d.ToString("0.##");

    /// <summary>
    /// True when quantity ÷ factor is whole within a tiny tolerance: 24 ÷ 12 = 2 passes, 18 ÷ 12 =
    /// 1.5 fails. A factor of 1 or less always passes.
    /// </summary>
    private static bool DividesWhole(decimal quantity, decimal factor)
        => factor <= 1 || Math.Abs(quantity / factor - Math.Truncate(quantity / factor)) < .00005m;
    /// <summary>
    /// Whether whole units are required depends on the item and on the current company's business
    /// type, defaulting to general retail.
    /// </summary>
    private bool RequiresWholeQuantity(ReturnLine line) => QuantityUnitRules.RequiresWholeQuantity(line.Item, CurrentBusinessType);
    private bool InvalidWholeQty(ReturnLine line)
        => RequiresWholeQuantity(line) && line.Qty != Math.Truncate(line.Qty);
    /// <summary>
    /// The same 0.0005 tolerance as the stock cap, so a Cap of 2.5 accepts 2.5004 but rejects 2.6.
    /// </summary>
    private bool InvalidReturnQty(ReturnLine line)
        => line.Qty < 0 || line.Qty > line.Cap + .0005m || InvalidWholeQty(line);
    /// <summary>
    /// The whole-number rule is checked first. With Cap 10, Remaining 18 and stock short, a Qty of
    /// 12 gets the out-of-stock message; a Qty of 20 or -1 gets the range message, and 5 gives
    /// null.
    /// </summary>
    private string? QuantityError(ReturnLine line)
    {
        if (InvalidWholeQty(line)) return line.Name + " quantity must be a whole number.";
        return line.StockShort && line.Qty > line.Cap + .0005m && line.Qty <= line.Remaining + .0005m
            ? $"Only {line.Cap:0.##} of {line.Name}{(line.BatchNumber is null ? "" : " (batch " + line.BatchNumber + ")")} is still in stock - the rest has been sold."
            : line.Qty < 0 || line.Qty > line.Cap + .0005m ? $"Return quantity must be between 0 and {line.Cap:0.##}." : null;
    }
    // Tell the host whether this page holds unsaved return work.
    private void SyncDirty() => Host?.SetDirty(HasUnsavedChanges);
    /// <summary>
    /// Services never count as serial items, even when tracking is set.
    /// </summary>
    private static bool IsSerial(Item item) => item.SerialTracking != SerialTracking.None && !item.IsService;
    /// <summary>
    /// Builds the service input from quantity, shown rate and loose mode, then links it to the
    /// original bill line. Serial lines replace any serials with the picked numbers.
    /// </summary>
    private InvoiceLineInput Input(ReturnLine l)
    {
        var input = PackUnitService.ToInput(l.Item, l.Qty, l.Rate, 0, l.LooseMode);
        input.OriginalLineId = l.LineId;
        input.Serials = l.Pieces == null ? input.Serials : l.Picked.Select(n => new SerialPieceInput(n)).ToList();
        return input;
    }

    /// <summary>
    /// Pieces is never null here, because only serial rows render this badge.
    /// </summary>
    private static string PickBadge(ReturnLine l)
    {
        var nouns = l.Item.SerialTracking == SerialTracking.Imei ? "IMEI" : "serial";
        // No eligible pieces at all reads differently from none picked yet.
        if (l.Pieces!.Count == 0) return "Nothing to return";
        return l.Picked.Count switch
        { 0 => l.Item.SerialTracking == SerialTracking.Imei ? "▥ Pick the phones" : "▥ Pick the pieces",
          1 => "▥ …" + SerialNumbers.Tail(l.Picked[0]),
          var n => $"▥ {n} {nouns}s ✓" };
    }
    /// <summary>
    /// Ignores bad indexes and lines with no eligible pieces, so an empty picker never opens.
    /// </summary>
    private void OpenPick(int index)
    {
        if (index < 0 || index >= _lines.Count || _lines[index].Pieces is not { Count: > 0 }) return;
        // Opening the picker from the table also makes that row current.
        _cur = index; _pickLine = index;
    }
    /// <summary>
    /// Runs after the panel reports a change. The line's quantity becomes the number picked, and
    /// any shown error is cleared.
    /// </summary>
    private void PicksChanged()
    {
        if (_pickLine is not { } i || i >= _lines.Count) return;
        var l = _lines[i]; l.Qty = l.Picked.Count; l.QtyText = Num(l.Qty);
        _notify = null; SyncDirty();
    }
    /// <summary>
    /// Closing only clears the open row; picks already made stay on the line.
    /// </summary>
    private void ClosePick() => _pickLine = null;
    private static string L(string key) => UiLocalizer.Bilingual(key, "Return");

    /// <summary>A committed document that can be returned/credited later.</summary>
    private sealed record BillHit(int Id, string Number, DateTime Date, string Party, decimal Total);

    /// <summary>
    /// Per-row state for one original bill line. Every quantity is in the row's shown unit, which
    /// is the billed pack when Factor is above 1, else base units.
    /// </summary>
    private sealed class ReturnLine
    {
        public required Item Item { get; init; }
        public int ItemId => Item.Id;
        public int LineId { get; init; }
        public string Name { get; init; } = "";
        /// <summary>
        /// Original billed quantity, remaining returnable quantity and Cap, all already divided by
        /// Factor.
        /// </summary>
        public decimal OriginalQty { get; init; }
        public decimal Remaining { get; init; }
        public decimal Cap { get; init; }
        /// <summary>
        /// Set only when stock, not earlier returns, lowered Cap below Remaining.
        /// </summary>
        public bool StockShort { get; init; }
        /// <summary>
        /// Per-unit share of the original line total; it drives the Amount column and ApproxTotal.
        /// </summary>
        public decimal UnitValue { get; init; }
        public decimal Rate { get; init; }
        public decimal Factor { get; init; } = 1;
        public string Unit { get; init; } = "Unit";
        public bool LooseMode { get; init; }
        public string? BatchNumber { get; init; }
        public DateTime? BatchExpiry { get; init; }
        public decimal Mrp { get; init; }
        public bool Expired { get; init; }
        /// <summary>
        /// Parsed quantity used for totals and saving; for serial rows it always equals
        /// Picked.Count.
        /// </summary>
        public decimal Qty { get; set; }
        public string QtyText { get; set; } = "";
        /// <summary>
        /// Null for non-serial items. When set, the row takes picks instead of a typed quantity.
        /// </summary>
        public IReadOnlyList<SerialStockRow>? Pieces { get; init; }
        /// <summary>
        /// Numbers chosen for return, passed to the picker and sent with the note.
        /// </summary>
        public List<string> Picked { get; } = new();
    }
}
