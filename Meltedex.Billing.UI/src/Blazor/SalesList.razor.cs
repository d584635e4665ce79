/*
 * Lists a period's sales bills and lets the user act on the highlighted row. OnInitialized picks
 * the period, attaches the host's reload handler and calls Reload. Reload fills dictionaries keyed
 * by invoice id: returned amounts, replacement numbers and outstanding balances. The render tree
 * and status badges only read those dictionaries. Row actions go through Do, which checks
 * permissions and the selected index _cur before handing the bill id to the host. The collect
 * sheet has its own fields: OpenCollect fills them, and DoCollect saves a receipt and calls Reload
 * so the due column updates.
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

/// <summary>
/// Implements IDisposable only to detach the ReloadRequested handler attached in OnInitialized;
/// without Dispose that handler would stay attached to the host after the component is gone.
/// </summary>
public class SalesList : ComponentBase, IDisposable
{
    /// <summary>
    /// Receives every navigation request (view, correct, print, thermal print, return, cancel,
    /// export); this list never opens, edits or prints a bill itself. It is also read for
    /// InitialRecordId and the ReloadRequested event.
    /// </summary>
    [Parameter] public BlazorHostBridge Host { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private VoucherService Vouchers { get; set; } = null!;
    [Inject] private SettlementService Settle { get; set; } = null!;
    [Inject] private CreditNoteService CreditNotes { get; set; } = null!;
    [Inject] private InvoiceService Invoices { get; set; } = null!;

    /// <summary>
    /// Captured during render so OnAfterRenderAsync can focus the root div; the keydown handler
    /// sits on that div, so shortcuts only arrive while focus is inside it.
    /// </summary>
    private ElementReference _root;
    private List<SalesInvoice> _rows = new();
    /// <summary>
    /// Maps invoice id to the amount already returned through credit notes, filled only for the
    /// loaded rows; IsFullyReturned, StatusBadge and the return checks all read it.
    /// </summary>
    private Dictionary<int, decimal> _returnedByInvoice = new();
    /// <summary>
    /// Raw search text as typed; Reload and ExportExcel trim it and send null when it is blank.
    /// </summary>
    private string _query = "";
    private string Filter = "all";
    private string _statusMsg = "";
    /// <summary>
    /// _total is the full match count for the period and filters, from CountSales; _cur is the
    /// index of the highlighted row in _rows, not an invoice id, so it is checked against
    /// _rows.Count before any use.
    /// </summary>
    private int _total, _cur;
    /// <summary>
    /// Count and value of cancelled bills among the loaded rows only, not across the whole period.
    /// </summary>
    private int _cancelledCount;
    private decimal _cancelledValue;
    /// <summary>
    /// True when the query hit Cap and more bills match than were loaded; drives the "narrow the
    /// dates" warning.
    /// </summary>
    private bool _capped;
    /// <summary>
    /// Invoice id to the summed balance still to collect; a bill with no entry reads as zero, which
    /// the due column shows as paid.
    /// </summary>
    private Dictionary<int, decimal> _outstanding = new();
    /// <summary>
    /// Replacement invoice id to its bill number, used by the corrected badge; an id missing here
    /// shows as "?".
    /// </summary>
    private Dictionary<int, string> _replacementNumbers = new();
    /// <summary>
    /// Upper limit on rows fetched per Reload; the summary compares the loaded count with the
    /// unlimited count from CountSales.
    /// </summary>
    private const int Cap = 2000;
    private readonly TableSort _sort = new();
    /// <summary>
    /// Rows in the order SearchSales returned them; ReSort always passes this list to the sorter,
    /// so each sort starts from the query's order.
    /// </summary>
    private List<SalesInvoice> _natural = new();

    /// <summary>
    /// True while a date box or the find box has focus; OnKey then leaves arrows, Enter and other
    /// plain keys to the input and only handles Ctrl shortcuts and Escape.
    /// </summary>
    private bool _typing;
    /// <summary>
    /// _from and _to bound the query period; they are set in OnInitialized and change only through
    /// SetFrom and SetTo.
    /// </summary>
    private DateTime _from;
    private DateTime _to;

    // Pay-now sheet on a sales bill: records a Money In receipt against the bill.
    private bool _showCollect;
    /// <summary>
    /// Set only while DoCollect saves; DoCollect returns at once if it finds it already set.
    /// </summary>
    private bool _collecting;
    private PaymentMode _collectMode;
    /// <summary>
    /// Raw text from the amount box, parsed only when Collect is pressed, so partial input such as
    /// "12." is kept as typed.
    /// </summary>
    private string _collectAmount = "";
    /// <summary>
    /// Zero means no account chosen: DoCollect refuses to save in that state, and the select offers
    /// a "Choose bank account" option only then.
    /// </summary>
    private int _collectAccountId;
    private string _collectError = "";
    private List<Ledger> _collectAccounts = new();
    /// <summary>
    /// The bill the sheet was opened for, fixed when OpenCollect runs, so moving the highlight
    /// afterwards does not change which bill is paid.
    /// </summary>
    private SalesInvoice? _collectBill;
    private DateTime _collectDate = DateTime.Today;

    /// <summary>
    /// Blazor diffs output by these sequence numbers, so each call keeps a constant number tied to
    /// its source position; the row loop reuses the same numbers for every bill.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app sales-list");
        builder.AddAttribute(2, "tabindex", "0");
        // One keydown handler serves the whole screen; tabindex 0 lets this div take focus so that
        // the handler receives keys.
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddElementReferenceCapture(4, value => _root = value);

        // ---------------------------------------------------- header bar
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bar");
        builder.AddMarkupContent(7, "<h1>Sales List <span class=\"hi\" style=\"color:var(--dim);font-weight:500;font-size:14px\">बिक्री सूची</span></h1>\r\n    ");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "chip");
        builder.AddContent(10, "FY ");
        builder.AddContent(11, FyLabel);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\r\n    <span class=\"sp\"></span>\r\n    ");
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "class", "tbtn");
        builder.AddAttribute(15, "title", "Light / dark");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        builder.AddMarkupContent(17, "◐");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n\r\n  ");

        // ---------------------------------------------------- filters
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "filters");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "fbox");
        builder.AddMarkupContent(23, "<span class=\"lbl\">From <span class=\"k\">F2</span></span>\r\n      ");
        builder.OpenComponent<DateBox>(24);
        // DateBox gets yyyy-MM-dd text; SetFrom parses what comes back and ignores text that does
        // not parse, keeping the old date and list.
        builder.AddComponentParameter(25, "Value", _from.ToString("yyyy-MM-dd"));
        builder.AddComponentParameter(26, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetFrom(e.Value?.ToString())));
        // Focus and blur flip _typing so arrow keys and Enter go to the box instead of moving the
        // selection.
        builder.AddComponentParameter(27, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _typing = true; }));
        builder.AddComponentParameter(28, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _typing = false; }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(29, "\r\n    ");

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "fbox");
        builder.AddMarkupContent(32, "<span class=\"lbl\">To</span>\r\n      ");
        builder.OpenComponent<DateBox>(33);
        builder.AddComponentParameter(34, "Value", _to.ToString("yyyy-MM-dd"));
        builder.AddComponentParameter(35, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetTo(e.Value?.ToString())));
        builder.AddComponentParameter(36, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _typing = true; }));
        builder.AddComponentParameter(37, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _typing = false; }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(38, "\r\n    ");

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "fbox");
        builder.AddMarkupContent(41, "<span class=\"lbl\">Find <span class=\"k\">Ctrl+F</span></span>\r\n      ");
        builder.OpenElement(42, "input");
        builder.AddAttribute(43, "id", "findBox");
        builder.AddAttribute(44, "class", "wide");
        builder.AddAttribute(45, "placeholder", "bill no, party, amount…");
        builder.AddAttribute(46, "value", _query);
        builder.AddAttribute(47, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _typing = true; }));
        builder.AddAttribute(48, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _typing = false; }));
        // Every keystroke re-queries with the new text; Reload trims it and treats a blank box as
        // no search.
        builder.AddAttribute(49, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _query = e.Value?.ToString() ?? string.Empty;
            Reload();
        }));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(50, "\r\n    ");

        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "seg");
        builder.OpenElement(53, "button");
        // Each button highlights when Filter holds its key; Reload maps these same strings to
        // SalesListScope, and any other value falls back to All.
        builder.AddAttribute(54, "class", Filter == "all" ? "on" : "");
        builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilter("all")));
        builder.AddContent(56, "All");
        builder.CloseElement();
        builder.AddMarkupContent(57, "\r\n      ");
        builder.OpenElement(58, "button");
        builder.AddAttribute(59, "class", Filter == "credit" ? "on" : "");
        builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilter("credit")));
        builder.AddContent(61, "Credit");
        builder.CloseElement();
        builder.AddMarkupContent(62, "\r\n      ");
        builder.OpenElement(63, "button");
        builder.AddAttribute(64, "class", Filter == "returned" ? "on" : "");
        builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilter("returned")));
        builder.AddMarkupContent(66, "Returned · वापसी");
        builder.CloseElement();
        builder.AddMarkupContent(67, "\r\n      ");
        builder.OpenElement(68, "button");
        builder.AddAttribute(69, "class", Filter == "cancelled" ? "on" : "");
        builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilter("cancelled")));
        builder.AddContent(71, "Cancelled");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(72, "\r\n\r\n  ");

        // ---------------------------------------------------- summary
        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "summary");
        builder.OpenElement(75, "span");
        builder.AddContent(76, "Showing ");
        builder.OpenElement(77, "b");
        // Both counts follow the current filters: _rows.Count is what was loaded, at most Cap, and
        // _total is everything that matches.
        builder.AddContent(78, _rows.Count);
        builder.CloseElement();
        builder.AddContent(79, " of ");
        builder.OpenElement(80, "b");
        builder.AddContent(81, _total);
        builder.CloseElement();
        builder.AddContent(82, " bills in period");
        builder.CloseElement();
        builder.AddMarkupContent(83, "\r\n    ");
        builder.OpenElement(84, "span");
        builder.AddContent(85, "Total ");
        builder.OpenElement(86, "b");
        // LiveTotal and LiveGst skip cancelled bills; the cancelled count and value appear
        // separately in the warning below.
        builder.AddContent(87, Money(LiveTotal));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(88, "\r\n    ");
        builder.OpenElement(89, "span");
        builder.AddContent(90, "GST ");
        builder.OpenElement(91, "b");
        builder.AddContent(92, Money(LiveGst));
        builder.CloseElement();
        builder.CloseElement();
        if (_cancelledCount > 0)
        {
            builder.OpenElement(93, "span");
            builder.AddAttribute(94, "class", "warn");
            builder.AddContent(95, _cancelledCount);
            builder.AddContent(96, " cancelled (");
            builder.AddContent(97, Money(_cancelledValue));
            builder.AddContent(98, ") excluded from totals");
            builder.CloseElement();
        }
        // With Cap 2000, 2000 rows loaded and _total 2500, this reads "first 2000 of 2500".
        if (_capped)
        {
            builder.OpenElement(99, "span");
            builder.AddAttribute(100, "class", "warn");
            builder.AddContent(101, "first ");
            builder.AddContent(102, _rows.Count);
            builder.AddContent(103, " of ");
            builder.AddContent(104, _total);
            builder.AddMarkupContent(105, " — narrow the dates");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(106, "\r\n\r\n  ");

        // ---------------------------------------------------- table
        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "class", "wrap");
        builder.OpenElement(109, "table");
        builder.AddMarkupContent(110, "<colgroup><col class=\"c-date\"><col class=\"c-no\"><col><col class=\"c-amt\"><col class=\"c-amt\"><col class=\"c-status-wide\"></colgroup>\r\n      ");
        builder.OpenElement(111, "thead");
        builder.OpenElement(112, "tr");
        builder.OpenElement(113, "th");
        builder.AddAttribute(114, "class", "l " + _sort.Class("Date"));
        builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow("Date")));
        builder.AddContent(116, "Date ");
        builder.AddContent(117, _sort.Mark("Date"));
        builder.CloseElement();
        builder.OpenElement(118, "th");
        builder.AddAttribute(119, "class", "l " + _sort.Class("No"));
        builder.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow("No")));
        builder.AddContent(121, "Bill No ");
        builder.AddContent(122, _sort.Mark("No"));
        builder.CloseElement();
        builder.OpenElement(123, "th");
        builder.AddAttribute(124, "class", "l " + _sort.Class("Party"));
        builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow("Party")));
        builder.AddContent(126, "Party ");
        builder.AddMarkupContent(127, "<span class=\"hi\">ग्राहक</span> ");
        builder.AddContent(128, _sort.Mark("Party"));
        builder.CloseElement();
        builder.AddMarkupContent(129, "\r\n        ");
        builder.OpenElement(130, "th");
        builder.AddAttribute(131, "class", _sort.Class("Total"));
        builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow("Total")));
        builder.AddMarkupContent(133, "Total ₹ ");
        builder.AddContent(134, _sort.Mark("Total"));
        builder.CloseElement();
        builder.OpenElement(135, "th");
        builder.AddAttribute(136, "class", _sort.Class("Due"));
        builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow("Due")));
        builder.AddMarkupContent(138, "To collect ₹ · बकाया ");
        builder.AddContent(139, _sort.Mark("Due"));
        builder.CloseElement();
        builder.OpenElement(140, "th");
        builder.AddAttribute(141, "class", "l " + _sort.Class("Status"));
        builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow("Status")));
        builder.AddContent(143, "Status ");
        builder.AddContent(144, _sort.Mark("Status"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(145, "\r\n      ");
        builder.OpenElement(146, "tbody");
        // idx copies i for the lambdas below; a for loop shares one i, so capturing it directly
        // would give every row's handlers its final value.
        for (int i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            int idx = i;
            bool cancelled = row.Status == InvoiceStatus.Cancelled;
            builder.OpenElement(147, "tr");
            builder.AddAttribute(148, "class", idx == _cur ? "cur" : "");
            // A single click only moves the highlight; opening happens on double-click, Enter or
            // the bill-number link.
            builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _cur = idx; }));
            builder.AddAttribute(150, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewRow(idx)));

            builder.OpenElement(151, "td");
            builder.AddAttribute(152, "class", "l num sales-date");
            builder.AddContent(153, row.InvoiceDate.ToString("dd-MM-yyyy"));
            builder.CloseElement();
            builder.AddMarkupContent(154, "\r\n                ");

            builder.OpenElement(155, "td");
            builder.AddAttribute(156, "class", "l num " + (cancelled ? "strike" : ""));
            builder.OpenElement(157, "button");
            builder.AddAttribute(158, "type", "button");
            builder.AddAttribute(159, "class", "idlink");
            // Stops the link's click and double-click from reaching the row's handlers; this
            // handler sets _cur itself before opening the bill, on the first click only.
            builder.AddEventStopPropagationAttribute(160, "onclick", true);
            builder.AddEventStopPropagationAttribute(342, "ondblclick", true);
            builder.AddAttribute(161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) =>
            {
                if (e.Detail > 1) return;
                _cur = idx;
                ViewRow(idx);
            }));
            builder.AddAttribute(162, "title", "Open this bill · यह बिल खोलें");
            builder.AddContent(163, row.InvoiceNumber);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(164, "\r\n                ");

            builder.OpenElement(165, "td");
            builder.AddAttribute(166, "class", "l");
            // A bill without a party shows as Cash, here and in the Party sort key.
            builder.AddAttribute(167, "title", row.Party?.Name ?? "Cash");
            builder.OpenElement(168, "span");
            builder.AddAttribute(169, "class", "party cliptext");
            builder.AddContent(170, row.Party?.Name ?? "Cash");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(171, "\r\n                ");

            builder.OpenElement(172, "td");
            builder.AddAttribute(173, "class", "num " + (cancelled ? "strike" : ""));
            builder.OpenElement(174, "b");
            builder.AddContent(175, Money(row.GrandTotal));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(176, "\r\n                ");

            builder.OpenElement(177, "td");
            builder.AddAttribute(178, "class", "num");
            // A cancelled bill shows an empty cell whatever its balance. Anything at or below half
            // a paisa counts as settled, so 0.004 shows "— paid" and 0.01 shows as due.
            decimal due = cancelled ? 0m : _outstanding.GetValueOrDefault(row.Id);
            if (due > 0.005m)
            {
                builder.OpenElement(179, "b");
                builder.AddAttribute(180, "class", "warnval");
                builder.AddContent(181, Money(due));
                builder.CloseElement();
            }
            else if (!cancelled)
            {
                builder.AddMarkupContent(182, "<span class=\"dim\">— paid</span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(183, "\r\n                ");

            builder.OpenElement(184, "td");
            builder.AddAttribute(185, "class", "l");
            builder.AddContent(186, StatusBadge(row));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        // The empty message sits outside the table, so the header row still shows when there are
        // no bills.
        if (_rows.Count == 0)
        {
            builder.AddMarkupContent(187, "<div class=\"empty\"><div class=\"big\">No bills match</div>\r\n          <div>Widen the dates with <kbd>F2</kbd>, or clear the search with <kbd>Esc</kbd>.</div></div>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(188, "\r\n\r\n  ");

        // ---------------------------------------------------- action keys
        builder.OpenElement(189, "div");
        builder.AddAttribute(190, "class", "keys");
        builder.OpenElement(191, "button");
        builder.AddAttribute(192, "class", "hot");
        // These disabled states mirror the checks in Do, CanReturnSelected and CanCollectSelected.
        // Do repeats them because keyboard shortcuts reach it without any button.
        builder.AddAttribute(193, "disabled", !HasBill);
        builder.AddAttribute(194, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Do("view")));
        builder.AddMarkupContent(195, "<span>👁</span> View ");
        builder.AddMarkupContent(196, "<span class=\"hi\">देखें</span> ");
        builder.AddMarkupContent(197, "<kbd>Enter</kbd>");
        builder.CloseElement();
        builder.AddMarkupContent(198, "\r\n    ");
        builder.OpenElement(199, "button");
        builder.AddAttribute(200, "disabled", !HasBill || !Session.Can("SalesInvoice", PermissionAction.Edit));
        builder.AddAttribute(201, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Do("correct")));
        builder.AddMarkupContent(202, "<span>✏</span> Correct ");
        builder.AddMarkupContent(203, "<span class=\"hi\">सुधारें</span> ");
        builder.AddMarkupContent(204, "<kbd>Ctrl+Shift+C</kbd>");
        builder.CloseElement();
        builder.AddMarkupContent(205, "\r\n    ");
        builder.OpenElement(206, "button");
        builder.AddAttribute(207, "disabled", !CanReturnSelected);
        builder.AddAttribute(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Do("return")));
        builder.AddMarkupContent(209, "<span>↩</span> Return ");
        builder.AddMarkupContent(210, "<span class=\"hi\">वापसी</span> ");
        builder.AddMarkupContent(211, "<kbd>Ctrl+R</kbd>");
        builder.CloseElement();
        builder.AddMarkupContent(212, "\r\n    ");
        builder.OpenElement(213, "button");
        builder.AddAttribute(214, "id", "salesCollect");
        // Collect needs a non-cancelled bill with more than half a paisa outstanding, plus rights
        // to create vouchers.
        builder.AddAttribute(215, "disabled", !CanCollectSelected);
        builder.AddAttribute(216, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCollect));
        builder.AddAttribute(217, "style", "border-color:var(--ok);color:var(--ok)");
        builder.AddMarkupContent(218, "<span>₹</span> Collect");
        builder.CloseElement();
        builder.AddMarkupContent(219, "\r\n    ");
        builder.OpenElement(220, "button");
        builder.AddAttribute(221, "disabled", !HasBill);
        builder.AddAttribute(222, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Do("print")));
        builder.AddMarkupContent(223, "<span>🖨</span> Print (A4) ");
        builder.AddMarkupContent(224, "<kbd>Ctrl+P</kbd>");
        builder.CloseElement();
        builder.AddMarkupContent(225, "\r\n    ");
        builder.OpenElement(226, "button");
        builder.AddAttribute(227, "disabled", !HasBill);
        builder.AddAttribute(228, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Do("thermal")));
        builder.AddMarkupContent(229, "<span>🧾</span> Small ");
        builder.AddMarkupContent(230, "<span class=\"hi\">पर्ची</span> ");
        builder.AddMarkupContent(231, "<kbd>Ctrl+Shift+P</kbd>");
        builder.CloseElement();
        builder.AddMarkupContent(232, "\r\n    ");
        builder.OpenElement(233, "button");
        builder.AddAttribute(234, "disabled", !HasBill || !Session.Can("SalesInvoice", PermissionAction.Delete));
        builder.AddAttribute(235, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Do("cancel")));
        builder.AddAttribute(236, "style", "border-color:var(--danger);color:var(--danger)");
        builder.AddMarkupContent(237, "<span>✖</span> Cancel Bill ");
        builder.AddMarkupContent(238, "<kbd>Ctrl+Shift+X</kbd>");
        builder.CloseElement();
        builder.AddMarkupContent(239, "\r\n    ");
        builder.OpenElement(240, "button");
        // Export is never disabled because it uses the period, search text and filter rather than
        // the selected row.
        builder.AddAttribute(241, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportExcel));
        builder.AddMarkupContent(242, "<span>⬇</span> Excel ");
        builder.AddMarkupContent(243, "<kbd>Ctrl+E</kbd>");
        builder.CloseElement();
        builder.AddMarkupContent(244, "\r\n    <span class=\"sp\"></span>");
        // _statusMsg keeps the last action's text until another action replaces it; blank text
        // shows no chip.
        if (!string.IsNullOrWhiteSpace(_statusMsg))
        {
            builder.OpenElement(245, "span");
            builder.AddAttribute(246, "class", "chip");
            builder.AddContent(247, _statusMsg);
            builder.CloseElement();
        }
        builder.CloseElement();

        // ---------------------------------------------------- collect sheet
        if (_showCollect && _collectBill != null)
        {
            builder.OpenElement(248, "div");
            builder.AddAttribute(249, "class", "scrim");
            // Clicking the dimmed backdrop closes the sheet; the panel stops click propagation, so
            // clicks inside it never reach this handler.
            builder.AddAttribute(250, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelCollect));
            builder.OpenElement(251, "div");
            builder.AddAttribute(252, "class", "addparty paypanel");
            builder.AddAttribute(253, "role", "dialog");
            builder.AddAttribute(254, "aria-modal", "true");
            builder.AddAttribute(255, "aria-label", "Collect from customer");
            builder.AddEventStopPropagationAttribute(256, "onclick", true);

            builder.OpenElement(257, "div");
            builder.AddAttribute(258, "class", "aphead");
            builder.AddMarkupContent(259, "<span class=\"apicon\">₹</span>\r\n          ");
            builder.OpenElement(260, "div");
            builder.AddAttribute(261, "class", "aptitle");
            builder.AddMarkupContent(262, "<div class=\"ch\">Collect</div>\r\n            ");
            builder.OpenElement(263, "div");
            builder.AddAttribute(264, "class", "aplead");
            builder.AddContent(265, _collectBill.Party?.Name ?? "Cash");
            builder.AddMarkupContent(266, " · Bill ");
            builder.AddContent(267, _collectBill.InvoiceNumber);
            builder.AddMarkupContent(268, " · Outstanding ");
            // Reads the current balance from _outstanding on each render rather than a value
            // stored when the sheet opened.
            builder.AddContent(269, Money(_outstanding.GetValueOrDefault(_collectBill.Id)));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(270, "\r\n          ");
            builder.OpenElement(271, "button");
            builder.AddAttribute(272, "type", "button");
            builder.AddAttribute(273, "class", "apclose");
            builder.AddAttribute(274, "aria-label", "Close");
            builder.AddAttribute(275, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelCollect));
            builder.AddMarkupContent(276, "✕");
            builder.CloseElement();
            builder.CloseElement();

            if (_collectError.Length > 0)
            {
                builder.OpenElement(277, "div");
                builder.AddAttribute(278, "class", "notify");
                builder.AddAttribute(279, "style", "margin:0 22px 10px");
                builder.AddAttribute(280, "role", "alert");
                builder.AddContent(281, _collectError);
                builder.CloseElement();
            }

            builder.OpenElement(282, "div");
            builder.AddAttribute(283, "class", "apbody scroll");

            builder.OpenElement(284, "label");
            builder.AddAttribute(285, "class", "fld");
            builder.AddMarkupContent(286, "<span>Amount · रकम</span>\r\n            ");
            builder.OpenElement(287, "input");
            builder.AddAttribute(288, "id", "collectAmount");
            builder.AddAttribute(289, "type", "text");
            builder.AddAttribute(290, "inputmode", "decimal");
            builder.AddAttribute(291, "value", _collectAmount);
            // Only stores the text; validation waits for DoCollect, so typing never shows an
            // error.
            builder.AddAttribute(292, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCollectAmountInput));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(293, "\r\n          ");

            builder.OpenElement(294, "label");
            builder.AddAttribute(295, "class", "fld");
            builder.AddMarkupContent(296, "<span>Date · तारीख़</span>\r\n            ");
            builder.OpenComponent<DateBox>(297);
            builder.AddComponentParameter(298, "Value", _collectDate.ToString("yyyy-MM-dd"));
            builder.AddComponentParameter(299, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // A value that does not parse is ignored and the previous date stays; any time of
                // day is dropped.
                if (DateTime.TryParse(e.Value?.ToString(), out var picked))
                    _collectDate = picked.Date;
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(300, "\r\n          ");

            builder.OpenElement(301, "div");
            builder.AddAttribute(302, "class", "fld");
            builder.AddMarkupContent(303, "<span>Received by · माध्यम</span>\r\n            ");
            builder.OpenElement(304, "div");
            builder.AddAttribute(305, "class", "paymodes");
            // The sheet offers these five modes in this order; picking one reloads the account
            // list for that mode through SelectCollectMode.
            var modes = new[] { PaymentMode.Cash, PaymentMode.Upi, PaymentMode.Card, PaymentMode.Cheque, PaymentMode.Bank };
            foreach (var mode in modes)
            {
                builder.OpenElement(306, "button");
                builder.AddAttribute(307, "type", "button");
                builder.AddAttribute(308, "class", _collectMode == mode ? "on" : "");
                builder.AddAttribute(309, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCollectMode(mode)));
                builder.AddContent(310, ModeLabel(mode));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(311, "\r\n          ");

            builder.OpenElement(312, "label");
            builder.AddAttribute(313, "class", "fld");
            builder.AddMarkupContent(314, "<span>Into account · किस खाते में</span>\r\n            ");
            builder.OpenElement(315, "select");
            builder.AddAttribute(316, "id", "collectAccount");
            // A choice that does not parse as a number sets zero, which DoCollect treats as no
            // account.
            builder.AddAttribute(317, "value", _collectAccountId);
            builder.AddAttribute(318, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                _collectAccountId = int.TryParse(e.Value?.ToString(), out var id) ? id : 0;
            }));
            if (_collectAccountId == 0)
            {
                builder.OpenElement(319, "option");
                builder.AddAttribute(320, "value", "0");
                builder.AddContent(321, "Choose bank account");
                builder.CloseElement();
            }
            foreach (var account in _collectAccounts)
            {
                builder.OpenElement(322, "option");
                builder.AddAttribute(323, "value", account.Id);
                builder.AddContent(324, account.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            // Shown only for a bank mode with no accounts listed, the case where no valid account
            // can be chosen.
            if (VoucherService.IsBankMode(_collectMode) && _collectAccounts.Count == 0)
            {
                builder.AddMarkupContent(325, "<span class=\"paynote\" style=\"color:var(--warn)\">No bank account yet. Add it under Ledgers (group Bank Accounts) to record a cheque or bank transfer.</span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(326, "\r\n          ");
            builder.AddMarkupContent(327, "<p class=\"paynote\">Records a Money In receipt against this bill and updates the outstanding. For a split receipt, use the full Money In screen.</p>");
            builder.CloseElement();
            builder.AddMarkupContent(328, "\r\n        ");

            builder.OpenElement(329, "div");
            builder.AddAttribute(330, "class", "cact");
            builder.OpenElement(331, "button");
            builder.AddAttribute(332, "class", "no");
            builder.AddAttribute(333, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelCollect));
            builder.AddContent(334, "Cancel ");
            builder.AddMarkupContent(335, "<kbd>Esc</kbd>");
            builder.CloseElement();
            builder.AddMarkupContent(336, "\r\n          ");
            builder.OpenElement(337, "button");
            builder.AddAttribute(338, "class", "go");
            // Disabled while _collecting so a second click cannot start another save.
            builder.AddAttribute(339, "disabled", _collecting);
            builder.AddAttribute(340, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoCollect));
            builder.AddContent(341, _collecting ? "Saving…" : "Collect");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    // Financial year runs April–March.
    private string FyLabel => _from.Month < 4
        ? $"{_from.Year - 1}–{_from.Year % 100:00}"
        : $"{_from:yyyy}–{(_from.Year + 1) % 100:00}";

    /// <summary>
    /// Sums only loaded rows, so when the list is capped the total covers the first Cap bills, not
    /// the whole period.
    /// </summary>
    private decimal LiveTotal => _rows
        .Where(r => r.Status != InvoiceStatus.Cancelled)
        .Sum(r => r.GrandTotal);

    /// <summary>
    /// Adds CGST, SGST, IGST and cess per bill: a bill with CGST 90, SGST 90, IGST 0 and cess 0
    /// adds 180.
    /// </summary>
    private decimal LiveGst => _rows
        .Where(r => r.Status != InvoiceStatus.Cancelled)
        .Sum(r => r.TotalCgst + r.TotalSgst + r.TotalIgst + r.TotalCess);

    /// <summary>
    /// The period defaults to the session's financial year, or else the last three months up to
    /// today; a span handed off for "saleslist" replaces both ends. The handler is attached before
    /// the first Reload. FocusRequestedRecord runs after Reload because it searches the loaded
    /// rows.
    /// </summary>
    protected override void OnInitialized()
    {
        _from = Session.CurrentFinancialYear?.StartDate ?? DateTime.Today.AddMonths(-3);
        _to = Session.CurrentFinancialYear?.EndDate ?? DateTime.Today;
        if (ReportPeriodHandoff.Take("saleslist") is { } span)
            (_from, _to) = span;
        Host.ReloadRequested += OnHostReload;
        Reload();
        FocusRequestedRecord();
    }

    /// <summary>
    /// Moves the highlight to the host's requested record if it is among the loaded rows; a bill
    /// outside the period, filters or cap leaves the highlight where it was.
    /// </summary>
    private void FocusRequestedRecord()
    {
        if (Host?.InitialRecordId is not { } wanted) return;
        int idx = _rows.FindIndex(r => r.Id == wanted);
        if (idx >= 0) _cur = idx;
    }

    public void Dispose() => Host.ReloadRequested -= OnHostReload;

    /// <summary>
    /// Runs through InvokeAsync so the reload happens on the renderer's context, whatever thread
    /// raises the event. It calls StateHasChanged directly because no UI event handler triggers the
    /// redraw.
    /// </summary>
    private void OnHostReload() => InvokeAsync(() => { Reload(); StateHasChanged(); });

    /// <summary>
    /// Focuses the root only after the first render, so shortcuts work as soon as the screen opens
    /// without pulling focus from inputs on later renders.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (first) await _root.FocusAsync();
    }

    /// <summary>
    /// Rebuilds every derived collection from scratch for the current period, search and filter.
    /// Order matters here. _outstanding must be filled before ReSort, since the Due sort key reads
    /// it. The clamp at the end keeps _cur within the new row count.
    /// </summary>
    private void Reload()
    {
        string? q = string.IsNullOrWhiteSpace(_query) ? null : _query.Trim();
        SalesListScope scope = Filter switch
        {
            "credit" => SalesListScope.Credit,
            "returned" => SalesListScope.Returned,
            "cancelled" => SalesListScope.Cancelled,
            _ => SalesListScope.All
        };
        var found = Invoices.SearchSales(_from, _to, q, Cap, scope);
        // Asks only about the loaded ids, so returned amounts exist only for bills in _rows.
        _returnedByInvoice = CreditNotes.ReturnedByInvoice(found.Select(r => r.Id));
        // Counted with the same filters as the query, so the header count matches the
        // rows the list actually shows.
        _total = Invoices.CountSales(_from, _to, q, scope);
        // The list counts as capped only if the limit was reached and more bills match: 2000 found
        // of 2000 matching is not capped, while 2000 of 2001 is.
        _capped = found.Count >= Cap && _total > found.Count;
        _rows = found;
        _natural = _rows;
        _cancelledCount = _rows.Count(r => r.Status == InvoiceStatus.Cancelled);
        _cancelledValue = _rows.Where(r => r.Status == InvoiceStatus.Cancelled).Sum(r => r.GrandTotal);
        // Collects the ids of bills that replaced a loaded bill, so the corrected badge can show
        // the new bill number.
        _replacementNumbers = Invoices.SalesNumbersOf(_rows
            .Where(r => r.ReplacedByInvoiceId != null).Select(r => r.ReplacedByInvoiceId!.Value));
        // Entries without an invoice (id 0 or less) are dropped; several entries for one bill are
        // summed, so balances of 300 and 200 give 500.
        _outstanding = Settle.OutstandingSales()
            .Where(o => o.InvoiceId > 0)
            .GroupBy(o => o.InvoiceId)
            .ToDictionary(g => g.Key, g => g.Sum(o => o.Balance));
        ReSort();
        // If the new list is shorter than the old position, the highlight moves to the last row.
        // With no rows it becomes 0, which HasBill still rejects.
        if (_cur >= _rows.Count) _cur = Math.Max(0, _rows.Count - 1);
    }

    /// <summary>
    /// Built anew on each read, so the Due lambda sees the current _outstanding. Due mirrors the
    /// table cell, and cancelled bills sort as zero.
    /// </summary>
    private Dictionary<string, Func<SalesInvoice, IComparable>> SortKeys => new()
    {
        ["Date"]   = r => r.InvoiceDate,
        ["No"]     = r => r.InvoiceNumber,
        ["Party"]  = r => r.Party?.Name ?? "Cash",
        ["Total"]  = r => r.GrandTotal,
        ["Due"]    = r => r.Status == InvoiceStatus.Cancelled ? 0m
                        : _outstanding.GetValueOrDefault(r.Id),
        ["Status"] = r => Labels.Voucher(r.Status.ToString()),
    };

    /// <summary>
    /// Applies the current sort state to _natural; key and direction come from earlier _sort.By
    /// calls.
    /// </summary>
    private void ReSort() => _rows = _sort.Apply(_natural, SortKeys);

    /// <summary>
    /// Changing the sort resets the highlight to the top row, or to -1 when the list is empty,
    /// because the old index would point at a different bill after reordering.
    /// </summary>
    private void SortNow(string key)
    {
        _sort.By(key);
        ReSort();
        _cur = _rows.Count > 0 ? 0 : -1;
    }

    // ---------------------------------------------------- quick filters
    private void SetFilter(string f) { Filter = f; _cur = 0; Reload(); }
    /// <summary>
    /// SetFilter resets the highlight to the first row before reloading; date changes keep _cur and
    /// rely on Reload's clamp. A date that fails TryDate changes nothing and skips the reload.
    /// </summary>
    private void SetFrom(string? s) { if (TryDate(s, out var d)) { _from = d; Reload(); } }
    private void SetTo(string? s) { if (TryDate(s, out var d)) { _to = d; Reload(); } }
    /// <summary>
    /// The invariant culture matches the yyyy-MM-dd text DateBox is given, so parsing does not
    /// depend on the machine's regional format.
    /// </summary>
    private static bool TryDate(string? s, out DateTime d)
        => DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                             System.Globalization.DateTimeStyles.None, out d);

    /// <summary>
    /// Selects the row first, so Do acts on the clicked bill rather than the previous selection.
    /// </summary>
    private void ViewRow(int i) { _cur = i; Do("view"); }

    /// <summary>
    /// The correct and cancel permission checks come before the selection check, so a user without
    /// rights sees the permission message even with nothing selected. Each case hands only the bill
    /// id to the host. The return case adds its own permission, status and already-returned checks,
    /// the same ones CanReturnSelected uses for its button.
    /// </summary>
    private void Do(string action)
    {
        bool correct = action == "correct";
        bool cancel = action == "cancel";
        if (correct && !Session.Can("SalesInvoice", PermissionAction.Edit)) { _statusMsg = "No permission to correct bills"; return; }
        if (cancel && !Session.Can("SalesInvoice", PermissionAction.Delete)) { _statusMsg = "No permission to cancel bills"; return; }
        if (_cur < 0 || _cur >= _rows.Count) { _statusMsg = "Select a bill first"; return; }
        var r = _rows[_cur];
        switch (action)
        {
            case "view":    _statusMsg = $"Opening {r.InvoiceNumber}"; Host.RequestView(r.Id); break;
            case "correct": Host.RequestCorrect(r.Id); break;
            case "print":   _statusMsg = $"Printing {r.InvoiceNumber}"; Host.RequestPrintA4(r.Id); break;
            case "thermal": Host.RequestPrintThermal(r.Id); break;
            case "return":
                if (!Session.Can("SalesInvoice", PermissionAction.Create))
                { _statusMsg = "No permission to create a return"; break; }
                // Any status other than Posted stops here with a message, before the return screen
                // is requested.
                if (r.Status != InvoiceStatus.Active)
                { _statusMsg = "Only a posted bill can be returned"; break; }
                if (IsFullyReturned(r))
                { _statusMsg = "This bill is already fully returned"; break; }
                Host.RequestSalesReturn(r.Id);
                break;
            // The host asks for the reason, runs the cancel and then asks this list to reload.
            case "cancel": Host.RequestCancel(r.Id); break;
        }
    }

    /// <summary>
    /// Sends the raw Filter string rather than the scope enum, with the same trimmed-or-null query
    /// that Reload uses.
    /// </summary>
    private void ExportExcel()
    {
        string? q = string.IsNullOrWhiteSpace(_query) ? null : _query.Trim();
        Host.RequestExport(new SalesExportRequest(_from, _to, q, Filter));
        _statusMsg = "Exported to Excel";
    }

    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    /// <summary>
    /// The order of checks matters. An open collect sheet swallows every key except Escape. Ctrl
    /// shortcuts run before the _typing check, so they work inside inputs. The Ctrl+Shift+P thermal
    /// case must come before plain Ctrl+P, which does not test Shift and would otherwise catch it
    /// too.
    /// </summary>
    private async Task OnKey(KeyboardEventArgs e)
    {
        if (_showCollect) { if (e.Key == "Escape") CancelCollect(); return; }
        // The pattern "f" or "F" applies to e.Key before && is evaluated, so this means Ctrl
        // together with either case of the letter.
        if (e.CtrlKey && e.Key is "f" or "F") { await JS.InvokeVoidAsync("dalrovioFocus", "findBox"); return; }
        if (e.CtrlKey && e.ShiftKey && e.Key is "c" or "C") { Do("correct"); return; }
        // Shift is excluded here, so Ctrl+Shift+R does nothing in this list.
        if (e.CtrlKey && !e.ShiftKey && e.Key is "r" or "R") { Do("return"); return; }
        if (e.CtrlKey && e.ShiftKey && e.Key is "p" or "P") { Do("thermal"); return; }
        if (e.CtrlKey && e.ShiftKey && e.Key is "x" or "X") { Do("cancel"); return; }
        if (e.CtrlKey && e.Key is "p" or "P") { Do("print"); return; }
        if (e.CtrlKey && e.Key is "e" or "E") { ExportExcel(); return; }

        // While a box has focus, only Escape acts, and only to clear a non-empty search; other
        // keys go to the input.
        if (_typing)
        {
            if (e.Key == "Escape" && !string.IsNullOrEmpty(_query)) { _query = ""; Reload(); _statusMsg = "Search cleared"; }
            return;
        }

        switch (e.Key)
        {
            // PageDown and PageUp step one row, the same as the arrows, and stop at the last and
            // first row.
            case "ArrowDown": case "PageDown": _cur = Math.Min(_rows.Count - 1, _cur + 1); break;
            case "ArrowUp": case "PageUp": _cur = Math.Max(0, _cur - 1); break;
            case "Home": _cur = 0; break;
            case "End": _cur = _rows.Count - 1; break;
            case "Enter": Do("view"); break;
            case "Escape":
                // Escape first clears the search; only when the search is already empty does it
                // set the back-to-menu text.
                if (!string.IsNullOrEmpty(_query)) { _query = ""; Reload(); _statusMsg = "Search cleared"; }
                else _statusMsg = "Back to menu";
                break;
        }
    }

    // Shows the bill's status as a badge in its own column.
    private RenderFragment StatusBadge(SalesInvoice r) => builder =>
    {
        // The order of the branches decides the badge: replaced, then cancelled, fully returned,
        // part returned, credit, else paid. For a credit bill of 1000, a due of 0 reads paid, 400
        // reads part paid and 1000 reads credit, with half a paisa of slack at each edge.
        decimal due = _outstanding.GetValueOrDefault(r.Id);
        string text;
        string cls;
        // A replaced bill shows as corrected even if it is also cancelled, since this test runs
        // first; the replacement's number comes from _replacementNumbers.
        if (r.ReplacedByInvoiceId is { } newId)
        {
            text = UiLocalizer.Bilingual("BillStatus_Corrected") + " → " + _replacementNumbers.GetValueOrDefault(newId, "?");
            cls = "b-ed"; // exists, but it isn't the current version
        }
        else if (r.Status == InvoiceStatus.Cancelled)
        {
            text = UiLocalizer.Bilingual("BillStatus_Cancelled");
            cls = "b-cx";
        }
        else if (IsFullyReturned(r))
        {
            text = UiLocalizer.Bilingual("BillStatus_Returned");
            cls = "b-ed";
        }
        else if (_returnedByInvoice.GetValueOrDefault(r.Id) > 0.005m)
        {
            text = UiLocalizer.Bilingual("BillStatus_PartReturned");
            cls = "b-ed";
        }
        else if (r.IsCredit)
        {
            // A credit bill's payment status follows its outstanding balance.
            if (due <= 0.005m) { text = UiLocalizer.Bilingual("BillStatus_Paid"); cls = "b-ok"; }
            else if (due < r.GrandTotal - 0.005m) { text = UiLocalizer.Bilingual("BillStatus_PartPaid"); cls = "b-due"; }
            else { text = UiLocalizer.Bilingual("BillStatus_Credit"); cls = "b-cr"; }
        }
        else
        {
            text = UiLocalizer.Bilingual("BillStatus_Paid");
            cls = "b-ok";
        }
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "badge " + cls);
        // Any returned amount adds a hover title with the sum, whichever badge was chosen.
        decimal returned = _returnedByInvoice.GetValueOrDefault(r.Id);
        if (returned > 0.005m) builder.AddAttribute(2, "title", "Returned amount: " + Money(returned));
        builder.AddContent(3, text);
        builder.CloseElement();
    };

    /// <summary>
    /// Null when _cur is out of range, including -1 after sorting an empty list.
    /// </summary>
    private SalesInvoice? SelectedInvoice => _cur >= 0 && _cur < _rows.Count ? _rows[_cur] : null;

    /// <summary>
    /// Uses the same conditions Do checks for the return action, so the button and Ctrl+R agree.
    /// </summary>
    private bool CanReturnSelected
    {
        get
        {
            if (!Session.Can("SalesInvoice", PermissionAction.Create)) return false;
            var invoice = SelectedInvoice;
            return invoice != null
                && invoice.Status == InvoiceStatus.Active
                && !IsFullyReturned(invoice);
        }
    }

    /// <summary>
    /// A bill with a positive total counts as fully returned when returns come within one paisa of
    /// it: with a total of 500, returns of 499.99 qualify and 499.98 do not. A zero-total bill
    /// counts as returned once any return over half a paisa exists.
    /// </summary>
    private bool IsFullyReturned(SalesInvoice invoice)
        => invoice.GrandTotal > 0.005m
           ? _returnedByInvoice.GetValueOrDefault(invoice.Id) >= invoice.GrandTotal - 0.01m
           : _returnedByInvoice.GetValueOrDefault(invoice.Id) > 0.005m;

    /// <summary>
    /// True only when _cur indexes a loaded row; gates the view, correct, print and cancel buttons.
    /// </summary>
    private bool HasBill => _cur >= 0 && _cur < _rows.Count;

    // A cancelled bill and one with nothing left to collect are both refused.
    private bool CanCollectSelected =>
        _cur >= 0 && _cur < _rows.Count
        && _rows[_cur].Status != InvoiceStatus.Cancelled
        && _outstanding.GetValueOrDefault(_rows[_cur].Id) > 0.005m
        && Session.Can("Vouchers", PermissionAction.Create);

    /// <summary>
    /// Fills the sheet afresh for the highlighted bill. The amount defaults to the whole
    /// outstanding (1250.50 becomes "1250.5" in the invariant format), the date to today and the
    /// mode to Cash. The account id is zeroed before SelectCollectMode so an earlier bill's choice
    /// is not carried over.
    /// </summary>
    private void OpenCollect()
    {
        if (!CanCollectSelected) { _statusMsg = "Select a bill with an outstanding balance to collect."; return; }
        _collectBill = _rows[_cur];
        _collectAmount = _outstanding.GetValueOrDefault(_collectBill.Id).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        _collectDate = DateTime.Today;
        _collectError = "";
        _collectAccountId = 0;
        SelectCollectMode(PaymentMode.Cash);
        _showCollect = true;
    }

    /// <summary>
    /// Reloads the account list for the mode. Bank modes pick the account through BankAccountFor,
    /// starting from the current id. Other modes keep the current id if it is still listed, else
    /// take the first account, or 0 when the list is empty.
    /// </summary>
    private void SelectCollectMode(PaymentMode mode)
    {
        _collectMode = mode;
        _collectAccounts = Vouchers.PaymentAccounts(mode);
        if (VoucherService.IsBankMode(mode))
            _collectAccountId = VoucherService.BankAccountFor(_collectAccounts, _collectAccountId);
        else if (_collectAccountId == 0 || _collectAccounts.All(a => a.Id != _collectAccountId))
            _collectAccountId = _collectAccounts.FirstOrDefault()?.Id ?? 0;
    }

    /// <summary>
    /// Closes without clearing _collectBill or the typed values; OpenCollect resets them the next
    /// time it runs.
    /// </summary>
    private void CancelCollect()
    {
        _showCollect = false;
        _collectError = "";
    }

    private void OnCollectAmountInput(ChangeEventArgs e) => _collectAmount = e.Value?.ToString() ?? "";

    /// <summary>
    /// Validation runs before _collecting is set, so every early return leaves the flag clear. The
    /// amount is parsed as plain invariant digits first, then with the current culture, then with
    /// invariant grouping, so "1,250.50" and a locally formatted amount both work. On success the
    /// sheet closes and Reload pulls the new outstanding; on a failed result or an exception the
    /// sheet stays open with the message.
    /// </summary>
    private void DoCollect()
    {
        if (_collecting || _collectBill == null) return;
        if (!decimal.TryParse(_collectAmount, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands,
                              System.Globalization.CultureInfo.InvariantCulture, out var amount)
            && !decimal.TryParse(_collectAmount, System.Globalization.NumberStyles.Number,
                                 System.Globalization.CultureInfo.CurrentCulture, out amount)
            && !decimal.TryParse(_collectAmount, System.Globalization.NumberStyles.Number,
                                 System.Globalization.CultureInfo.InvariantCulture, out amount))
        { _collectError = "Enter a valid amount · सही रकम भरें।"; return; }
        if (amount <= 0) { _collectError = "Amount must be more than zero · रकम शून्य से अधिक रखें।"; return; }

        // The receipt is posted against the bill's party ledger; a bill with no party has no such
        // ledger, so it cannot be collected here.
        int partyLedger = _collectBill.Party?.LedgerId ?? 0;
        if (partyLedger == 0) { _collectError = "This customer has no ledger to collect into · इस ग्राहक का खाता नहीं है।"; return; }
        if (_collectAccountId == 0)
        { _collectError = "Choose the cash or bank account the money came into · कौन से खाते में आया, चुनें।"; return; }

        // From here the finally block clears the flag on every path, including the early return
        // after a failed result.
        _collecting = true;
        try
        {
            var receipt = new ReceiptVoucher
            {
                VoucherDate = _collectDate,
                AgainstLedgerId = partyLedger,
                Amount = amount,
                PaymentMode = _collectMode,
                BankCashLedgerId = _collectAccountId,
                Narration = "Receipt for " + _collectBill.InvoiceNumber,
            };
            // againstInvoiceId passes this bill's id so the receipt is booked against it.
            var result = Vouchers.CreateReceipt(receipt, againstInvoiceId: _collectBill.Id);
            if (!result.Success) { _collectError = result.Error ?? "Could not save the receipt."; return; }

            // The message rounds the amount to whole rupees with N0 in the current culture, while
            // the receipt keeps the exact amount.
            _statusMsg = $"✓ {result.Value!.VoucherNumber} · ₹{amount:N0} collected from {_collectBill.Party?.Name}";
            _showCollect = false;
            Reload();
        }
        catch (Exception ex) { _collectError = UiErrorReporter.Report(ex, "Could not save the receipt"); }
        finally { _collecting = false; }
    }

    /// <summary>
    /// Values other than these five fall back to the enum name.
    /// </summary>
    private static string ModeLabel(PaymentMode m) => m switch
    {
        PaymentMode.Cash => "Cash · नकद",
        PaymentMode.Upi => "UPI",
        PaymentMode.Card => "Card · कार्ड",
        PaymentMode.Cheque => "Cheque · चेक",
        PaymentMode.Bank => "NEFT",
        _ => m.ToString(),
    };

    // Amounts are shown with Indian digit grouping.
    private static string Money(decimal d) => "₹" + d.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("en-IN"));
}
