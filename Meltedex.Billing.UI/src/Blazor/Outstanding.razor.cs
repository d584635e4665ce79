/*
 * Shows one of three outstanding lists and forwards every open, pay or export action to the Host
 * bridge. The markup is built by hand in a render-tree builder. Load fetches the chosen view into
 * _natural. ApplySort then derives everything shown from it: the search filter and column sort
 * produce _rows, and _rows alone feeds the count, total, overdue sum, ageing cells and selection
 * clamp. Any change to the query, sort or view must end in ApplySort, directly or through Load, or
 * the summary and table drift apart. Keyboard shortcuts work because the root div is focusable and
 * gets focus after the first render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>Outstanding — who owes, who is owed, overdue buckets, collect/pay.</summary>
public class Outstanding : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private ExpenseService Expenses { get; set; } = null!;
    [Inject] private SettlementService Settlements { get; set; } = null!;
    /// <summary>
    /// Supplied by the embedding page and must be set, because every navigation, export and
    /// money-entry request goes through it.
    /// </summary>
    [Parameter, EditorRequired] public BlazorHostBridge Host { get; set; } = null!;

    /// <summary>
    /// What the table shows: _natural after search filtering and sorting. ApplySort rebuilds it
    /// wholesale rather than editing it in place.
    /// </summary>
    private List<OutstandingRow> _rows = new();
    // Sortable header state. Balance/Age/Total open descending: the users care
    // most about the largest overdue bill, then the oldest overdue bill.
    private readonly TableSort _sort = new();
    /// <summary>
    /// Kept untouched so that filtering always starts from here, not from _rows, and clearing the
    /// search brings back every loaded row.
    /// </summary>
    private List<OutstandingRow> _natural = new();   // raw server order
    private string _query = "";
    /// <summary>
    /// After ApplySort this always holds five entries in fixed order, each summing the Balance of
    /// the filtered rows only.
    /// </summary>
    private List<(string Bucket, decimal Amount)> _buckets = new();
    /// <summary>
    /// Chooses which service Load calls and which labels, buttons and export key render; only these
    /// three strings are recognised anywhere.
    /// </summary>
    private string _view = "receive";      // receive | purchase | expense
    private ElementReference _root;

    /// <summary>
    /// Sequence numbers are fixed per source position so the diff can match elements across
    /// renders; a number reused inside a loop is expected, since each iteration emits the same
    /// structure.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app stmtapp");
        // tabindex makes the div focusable, so its onkeydown receives keys once OnAfterRenderAsync
        // focuses it.
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddElementReferenceCapture(4, value => _root = value);

        // Title bar
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bar");
        builder.AddMarkupContent(7, "<h1>Outstanding <span class=\"hi\" style=\"color:var(--dim);font-weight:500;font-size:14px\">बकाया</span></h1>\r\n    ");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "chip");
        // Any value other than receive or purchase falls through to the expense label.
        builder.AddContent(10, _view == "receive" ? "To collect · वसूलना"
            : _view == "purchase" ? "Suppliers to pay · सप्लायर को देना"
            : "Expenses to pay · खर्च देना");
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n    ");
        builder.AddMarkupContent(12, "<span class=\"chip\">Live data · ताज़ा जानकारी</span>\r\n    <span class=\"sp\"></span>\r\n    ");
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "class", "tbtn");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        builder.AddMarkupContent(16, "◐");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n\r\n  ");

        // View switch, search and actions
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "filters");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "seg");
        builder.OpenElement(22, "button");
        // Each segment marks itself on when it matches _view; clicking calls SetView, which
        // reloads from the service rather than filtering the rows already held.
        builder.AddAttribute(23, "class", _view == "receive" ? "on" : "");
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetView("receive")));
        builder.AddMarkupContent(25, "Customers · ग्राहकों से लेना");
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n      ");
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "class", _view == "purchase" ? "on" : "");
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetView("purchase")));
        builder.AddMarkupContent(30, "Suppliers · सप्लायर को देना");
        builder.CloseElement();
        builder.AddMarkupContent(31, "\r\n      ");
        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "class", _view == "expense" ? "on" : "");
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetView("expense")));
        builder.AddMarkupContent(35, "Expenses · खर्च देना");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(36, "\r\n    ");
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "fbox");
        builder.AddMarkupContent(39, "<span class=\"lbl\">Find <span class=\"k\">Ctrl+F</span></span>\r\n      ");
        builder.OpenElement(40, "input");
        builder.AddAttribute(41, "id", "outstandingFind");
        builder.AddAttribute(42, "class", "wide");
        builder.AddAttribute(43, "placeholder", "party or bill no…");
        // The value is written back from _query on each render, so the box keeps its text across
        // view switches and reloads.
        builder.AddAttribute(44, "value", _query);
        builder.AddAttribute(45, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
        {
            // Each keystroke re-filters from _natural and re-sorts at once; a null value becomes
            // an empty query, which shows all rows.
            _query = e.Value?.ToString() ?? string.Empty;
            ApplySort();
        }));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(46, "\r\n    <span class=\"sp\" style=\"flex:1\"></span>\r\n    ");
        builder.OpenElement(47, "button");
        builder.AddAttribute(48, "id", "outstandingRefresh");
        builder.AddAttribute(49, "class", "tb");
        // Refresh re-queries the service for the current view and keeps the search text and sort.
        builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
        builder.AddMarkupContent(51, "⟳ Refresh ");
        builder.AddMarkupContent(52, "<kbd>F5</kbd>");
        builder.CloseElement();
        builder.AddMarkupContent(53, "\r\n    ");
        builder.OpenElement(54, "button");
        builder.AddAttribute(55, "id", "outstandingExcel");
        builder.AddAttribute(56, "class", "tb");
        builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportExcel));
        builder.AddMarkupContent(58, "<kbd>Ctrl+E</kbd> Excel");
        builder.CloseElement();
        builder.CloseElement();

        // _notify holds the last load error message, and the next successful Load clears it.
        if (_notify != null)
        {
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "notify");
            builder.AddContent(61, _notify);
            builder.CloseElement();
        }

        // Summary line
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "summary");
        builder.OpenElement(64, "span");
        // The counts match only when the search hides nothing: 12 of 12 prints Showing 12 open
        // bills, while a filter leaving 3 prints Showing 3 of 12 open bills, worded by the full
        // count.
        if (_rows.Count == _natural.Count)
        {
            builder.AddContent(65, "Showing ");
            builder.OpenElement(66, "b");
            builder.AddContent(67, _rows.Count);
            builder.CloseElement();
            builder.AddContent(68, " ");
            builder.AddContent(69, OpenWord(_rows.Count));
        }
        else
        {
            builder.AddContent(70, "Showing ");
            builder.OpenElement(71, "b");
            builder.AddContent(72, _rows.Count);
            builder.CloseElement();
            builder.AddContent(73, " of ");
            builder.AddContent(74, _natural.Count);
            builder.AddContent(75, " ");
            builder.AddContent(76, OpenWord(_natural.Count));
        }
        builder.CloseElement();
        builder.AddMarkupContent(77, "\r\n    ");
        builder.OpenElement(78, "span");
        builder.AddContent(79, "Total ");
        builder.AddContent(80, _view == "receive" ? "बाकी लेना" : "देना");
        builder.AddContent(81, " ");
        builder.OpenElement(82, "b");
        // The total and the overdue figure both cover the filtered rows only, so searching for one
        // party shows that party's figures.
        builder.AddContent(83, Money(_rows.Sum(r => r.Balance)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(84, "\r\n    ");
        builder.OpenElement(85, "span");
        builder.AddContent(86, "Overdue ");
        builder.OpenElement(87, "b");
        // warnval highlights the overdue amount only when it is above zero.
        builder.AddAttribute(88, "class", _overdue > 0m ? "warnval" : "");
        builder.AddContent(89, Money(_overdue));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(90, "\r\n    ");
        builder.OpenElement(91, "span");
        builder.AddAttribute(92, "class", "dim");
        builder.AddContent(93, _view == "expense"
            ? "Enter / double-click: open the expense"
            : "Enter / double-click: Account Statement · खाता");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(94, "\r\n\r\n  ");

        // Ageing buckets
        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "agebar");
        // _buckets is empty until the first ApplySort; after that this always yields five cells,
        // zero amounts included.
        foreach (var (bucket, amount) in _buckets)
        {
            builder.OpenElement(97, "div");
            builder.AddAttribute(98, "class", "agecell");
            builder.OpenElement(99, "span");
            builder.AddAttribute(100, "class", "agelbl");
            builder.AddContent(101, bucket);
            builder.CloseElement();
            builder.OpenElement(102, "span");
            builder.AddAttribute(103, "class", "ageval");
            builder.AddContent(104, Money(amount));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(105, "\r\n\r\n  ");

        // Bill table
        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "class", "wrap outwrap");
        builder.OpenElement(108, "table");
        builder.AddAttribute(109, "class", "outtbl");
        builder.AddMarkupContent(110, "<colgroup><col class=\"c-no\"><col><col class=\"c-date opt-wide\"><col class=\"c-date\">\r\n        <col class=\"c-amt opt-wide\"><col class=\"c-amt opt-mid\"><col class=\"c-amt\"><col class=\"c-age\"><col class=\"c-act\"></colgroup>\r\n      ");
        builder.OpenElement(111, "thead");
        builder.OpenElement(112, "tr");

        builder.OpenElement(113, "th");
        // Each header passes the same key to SortBy, SortClass and SortMark, and that key must
        // match an entry in SortKeys.
        builder.AddAttribute(114, "class", "l " + SortClass("Number"));
        builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortBy("Number")));
        builder.AddMarkupContent(116, "Bill No · बिल ");
        builder.AddContent(117, SortMark("Number"));
        builder.CloseElement();
        builder.AddMarkupContent(118, "\r\n        ");

        builder.OpenElement(119, "th");
        builder.AddAttribute(120, "class", "l " + SortClass("Party"));
        builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortBy("Party")));
        builder.AddContent(122, "Party ");
        builder.AddContent(123, SortMark("Party"));
        builder.CloseElement();
        builder.AddMarkupContent(124, "\r\n        ");

        builder.OpenElement(125, "th");
        builder.AddAttribute(126, "class", "l opt-wide " + SortClass("Date"));
        builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortBy("Date")));
        builder.AddMarkupContent(128, "Bill date · तारीख ");
        builder.AddContent(129, SortMark("Date"));
        builder.CloseElement();
        builder.AddMarkupContent(130, "\r\n        ");

        builder.OpenElement(131, "th");
        builder.AddAttribute(132, "class", "l " + SortClass("Due"));
        builder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortBy("Due")));
        builder.AddMarkupContent(134, "Due date · देय तारीख ");
        builder.AddContent(135, SortMark("Due"));
        builder.CloseElement();
        builder.AddMarkupContent(136, "\r\n        ");

        builder.OpenElement(137, "th");
        builder.AddAttribute(138, "class", "opt-wide " + SortClass("Total"));
        builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortBy("Total")));
        builder.AddMarkupContent(140, "Total ₹ ");
        builder.AddContent(141, SortMark("Total"));
        builder.CloseElement();
        builder.AddMarkupContent(142, "\r\n        ");

        builder.OpenElement(143, "th");
        builder.AddAttribute(144, "class", "opt-mid " + SortClass("Paid"));
        builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortBy("Paid")));
        builder.AddMarkupContent(146, "Paid ₹ ");
        builder.AddContent(147, SortMark("Paid"));
        builder.CloseElement();
        builder.AddMarkupContent(148, "\r\n        ");

        builder.OpenElement(149, "th");
        builder.AddAttribute(150, "class", SortClass("Balance"));
        builder.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortBy("Balance")));
        builder.AddMarkupContent(152, "Balance ₹ ");
        builder.AddContent(153, SortMark("Balance"));
        builder.CloseElement();
        builder.AddMarkupContent(154, "\r\n        ");

        builder.OpenElement(155, "th");
        builder.AddAttribute(156, "class", "l " + SortClass("Age"));
        builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortBy("Age")));
        builder.AddContent(158, "Ageing ");
        builder.AddContent(159, SortMark("Age"));
        builder.CloseElement();
        builder.AddMarkupContent(160, "\r\n        ");
        // The action column has no sort key and no click handler.
        builder.AddMarkupContent(161, "<th class=\"l\">Action · काम</th>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(162, "\r\n      ");

        builder.OpenElement(163, "tbody");
        for (var i = 0; i < _rows.Count; i++)
        {
            // A for-loop variable is shared by all iterations, so the lambdas below capture this
            // per-row copy; capturing i would give every row the value left after the loop.
            var rowIndex = i;
            var r = _rows[i];
            builder.OpenElement(164, "tr");
            builder.AddAttribute(165, "class", rowIndex == _cur ? "cur" : "");
            // A single click only moves the highlight, which Enter then opens; a double-click
            // opens the row straight away.
            builder.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _cur = rowIndex));
            builder.AddAttribute(167, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenRow(r)));

            builder.OpenElement(168, "td");
            builder.AddAttribute(169, "class", "l num");
            builder.AddContent(170, r.Number);
            builder.CloseElement();
            builder.AddMarkupContent(171, "\r\n              ");
            builder.OpenElement(172, "td");
            builder.AddAttribute(173, "class", "l");
            builder.AddAttribute(174, "title", r.Party);
            builder.OpenElement(175, "span");
            builder.AddAttribute(176, "class", "party cliptext");
            builder.AddContent(177, r.Party);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(178, "\r\n              ");
            builder.OpenElement(179, "td");
            builder.AddAttribute(180, "class", "l num dim opt-wide");
            builder.AddContent(181, r.Date.ToString("dd-MM-yyyy"));
            builder.CloseElement();
            builder.AddMarkupContent(182, "\r\n              ");
            builder.OpenElement(183, "td");
            builder.AddAttribute(184, "class", "l num dim");
            builder.AddContent(185, r.DueDate.ToString("dd-MM-yyyy"));
            builder.CloseElement();
            builder.AddMarkupContent(186, "\r\n              ");
            builder.OpenElement(187, "td");
            builder.AddAttribute(188, "class", "num opt-wide");
            builder.AddContent(189, Money(r.Total));
            builder.CloseElement();
            builder.AddMarkupContent(190, "\r\n              ");
            builder.OpenElement(191, "td");
            builder.AddAttribute(192, "class", "num dim opt-mid");
            builder.AddContent(193, Money(r.Paid));
            builder.CloseElement();
            builder.AddMarkupContent(194, "\r\n              ");
            builder.OpenElement(195, "td");
            builder.AddAttribute(196, "class", "num");
            builder.OpenElement(197, "b");
            builder.AddContent(198, Money(r.Balance));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(199, "\r\n              ");
            builder.OpenElement(200, "td");
            builder.AddAttribute(201, "class", "l");
            builder.AddContent(202, AgeBadge(r));
            builder.CloseElement();
            builder.AddMarkupContent(203, "\r\n              ");

            builder.OpenElement(204, "td");
            builder.AddAttribute(205, "class", "l");
            // The view button needs a real bill id; rows without one show only the money-entry
            // button or the notice.
            if (_view != "expense" && r.InvoiceId > 0)
            {
                builder.OpenElement(206, "button");
                builder.AddAttribute(207, "class", "tb");
                // Stopping propagation keeps the button click from reaching the row's onclick, so
                // pressing it does not also move the highlight.
                builder.AddEventStopPropagationAttribute(208, "onclick", true);
                builder.AddAttribute(209, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenBill(r)));
                builder.AddAttribute(210, "title", "Open this bill · यह बिल देखें");
                builder.AddAttribute(211, "aria-label", "View this bill");
                builder.AddMarkupContent(212, "👁");
                builder.AddMarkupContent(213, "<span class=\"vlbl\"> View · देखें</span>");
                builder.CloseElement();
            }
            // Receive or Pay is offered only with create permission on vouchers. Without it, sale
            // and purchase rows show a notice instead, and expense rows never check the
            // permission.
            if (_view != "expense" && Session.Can("Vouchers", PermissionAction.Create))
            {
                builder.OpenElement(214, "button");
                builder.AddAttribute(215, "class", "tb");
                builder.AddEventStopPropagationAttribute(216, "onclick", true);
                builder.AddAttribute(217, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenMoneyEntry(r)));
                builder.AddContent(218, _view == "receive" ? "Receive · वसूलें" : "Pay · भुगतान");
                builder.CloseElement();
            }
            else if (_view != "expense")
            {
                builder.AddMarkupContent(219, "<span class=\"dim\">Ask administrator · एडमिन से कहें</span>");
            }
            else
            {
                builder.OpenElement(220, "button");
                builder.AddAttribute(221, "class", "tb");
                builder.AddEventStopPropagationAttribute(222, "onclick", true);
                builder.AddAttribute(223, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenExpense(r)));
                builder.AddAttribute(224, "title", "Open this expense to pay or check it");
                builder.AddMarkupContent(225, "Open Expense · खर्च खोलें");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The empty message appears whenever _rows is empty, including when the search filters out
        // every row of a non-empty list.
        if (_rows.Count == 0)
        {
            builder.OpenElement(226, "div");
            builder.AddAttribute(227, "class", "empty");
            builder.AddMarkupContent(228, "<div class=\"big\">Nothing outstanding</div>\r\n          ");
            builder.OpenElement(229, "div");
            builder.AddContent(230, _view == "receive" ? "Everyone has paid up. 👍" : "You owe nobody right now. 👍");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    // Columns sort on the BILL values, not the display strings.
    private void SortBy(string key) { _sort.By(key, key is "Balance" or "Age" or "Total"); ApplySort(); }
    private string SortClass(string key) => _sort.Class(key);
    private MarkupString SortMark(string key) => _sort.Mark(key);

    /// <summary>
    /// An expression-bodied property, so a new dictionary is built on every access. The values are
    /// boxed as IComparable, and Age sorts by DaysOld, not by the badge text.
    /// </summary>
    private static Dictionary<string, Func<OutstandingRow, IComparable?>> SortKeys => new()
    {
        ["Number"] = r => r.Number,
        ["Party"] = r => r.Party,
        ["Date"] = r => r.Date,
        ["Due"] = r => r.DueDate,
        ["Total"] = r => r.Total,
        ["Paid"] = r => r.Paid,
        ["Balance"] = r => r.Balance,
        ["Age"] = r => r.DaysOld,
    };

    /// <summary>Customer or bill-number search.</summary>
    private IEnumerable<OutstandingRow> Matching(IEnumerable<OutstandingRow> rows)
    {
        // Surrounding spaces are ignored and a blank query returns the rows unchanged. Otherwise a
        // row matches when its party or bill number contains the text, ignoring case, so inv
        // matches INV-104.
        var q = _query.Trim();
        return q.Length == 0
            ? rows
            : rows.Where(r => r.Party.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                           || r.Number.Contains(q, StringComparison.CurrentCultureIgnoreCase));
    }

    private void OpenBill(OutstandingRow row)
    {
        if (row.InvoiceId <= 0)
        {
            return;
        }
        // For bill id 42 the target is view-sale:42 in the receive view and view-purchase:42
        // otherwise; only sale and purchase rows render this button.
        Host.RequestNavigate($"view-{(_view == "receive" ? "sale" : "purchase")}:{row.InvoiceId}");
    }

    private void ApplySort()
    {
        // Filtering runs before sorting, so the sort sees only matching rows.
        _rows = _sort.Apply(Matching(_natural), SortKeys);
        // Keeps the highlight on an existing row after the list shrinks: _cur 7 with 3 rows
        // becomes 2, and with no rows it becomes 0.
        _cur = Math.Clamp(_cur, 0, Math.Max(0, _rows.Count - 1));
        // The overdue figure sums Balance over the filtered rows flagged IsOverdue.
        _overdue = _rows.Where(r => r.IsOverdue).Sum(r => r.Balance);
        // Cells appear in this order whatever the sort. A row whose Bucket is none of these labels
        // adds to the total but to no cell.
        var bucketOrder = new[] { "Not Due", "0-30", "31-60", "61-90", "90+" };
        _buckets = bucketOrder
            .Select(b => (b, _rows.Where(r => r.Bucket == b).Sum(r => r.Balance)))
            .ToList();
    }

    /// <summary>
    /// _cur indexes _rows, not _natural, so after any re-filter or re-sort it can point at a
    /// different bill.
    /// </summary>
    private int _cur;
    private decimal _overdue;
    private string? _notify;

    protected override void OnInitialized()
    {
        // Only the three known view names are accepted from the handoff; anything else, null
        // included, leaves the default receive view.
        var requested = ReportPeriodHandoff.TakeView("outstanding");
        if (requested is "receive" or "purchase" or "expense")
        {
            _view = requested;
        }
        Host.ReloadRequested += OnReload;
        // Loading synchronously here means the first render already has rows, buckets and totals.
        Load();
    }

    /// <summary>The host saved money against a bill; the rows, buckets and totals follow.</summary>
    private void OnReload() => InvokeAsync(() => { Load(); StateHasChanged(); });

    public void Dispose() => Host.ReloadRequested -= OnReload;

    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (first)
        {
            // Focusing the root once lets F5, Enter, the arrows and Ctrl+E work without first
            // clicking the screen; later renders leave focus where the user put it.
            await _root.FocusAsync();
        }
    }

    /// <summary>
    /// (Re)load the current view. The refresh action comes back to here, so a
    /// credit note issued since the last open shows without leaving or relying
    /// on any event — this is the cross-module change notification.
    /// </summary>
    private void Load()
    {
        try
        {
            // Sales and purchases arrive ready as rows. Expenses are mapped into the same row
            // shape so sorting, ageing and the table work unchanged. An expense without a due date
            // is aged from its own date, and its Id is passed last, which OpenExpense reads back
            // as InvoiceId.
            _natural = _view switch
            {
                "receive" => Settlements.OutstandingSales(),
                "purchase" => Settlements.OutstandingPurchases(),
                _ => Expenses.Outstanding().Select(x => new OutstandingRow(
                    x.Number, x.Date, x.Vendor, x.Total, x.Paid, x.Balance,
                    x.DueDate ?? x.Date, x.PartyLedgerId, x.Id)).ToList(),
            };
            ApplySort();
            // The error notice clears only after both the load and ApplySort succeed.
            _notify = null;
        }
        catch (Exception ex)
        {
            // On failure _natural and _rows keep their previous contents, so the last loaded list
            // stays on screen under the notice.
            _notify = UiErrorReporter.Report(ex, "Could not load outstanding");
        }
    }

    private void SetView(string view)
    {
        // The search text, sort and highlight carry over to the new view, and Load re-filters with
        // them.
        var previous = _view;
        _view = view;
        Load();
        if (_notify != null)
        {
            _view = previous;
        }
    }

    private RenderFragment AgeBadge(OutstandingRow r) => builder =>
    {
        // Due today wins over overdue. An overdue bill shows its day count and bucket: 45 days in
        // 31-60 gives 45d · 31-60 with class b-late, while anything in 0-30 uses b-due, the same
        // class as due today.
        var (txt, cls) = r.IsDueToday ? ("Due today · आज", "b-due")
            : r.IsOverdue ? (r.Bucket == "0-30" ? $"{r.DaysOverdue}d · 0-30" : $"{r.DaysOverdue}d · {r.Bucket}",
                             r.Bucket == "0-30" ? "b-due" : "b-late")
            : ("Not due", "b-ok");
        // Sequence numbers restart at 0 because the fragment has its own builder.
        builder.OpenElement(0, "span"); builder.AddAttribute(1, "class", "badge " + cls);
        builder.AddContent(2, txt); builder.CloseElement();
    };

    /// <summary>
    /// The request carries only a report key per view plus default and null values; it passes
    /// neither the rows nor the search text.
    /// </summary>
    private void ExportExcel() => Host.RequestExport(new SalesExportRequest(
        default, default, null,
        _view == "receive" ? "outstanding-receivable" : _view == "purchase" ? "outstanding-payable" : "outstanding-expenses"));

    /// <summary>Customer/supplier statement — and money entry from there. Works for
    /// both sale and purchase bills: the statement is per ledger, shows them all.</summary>
    private void OpenStatement(OutstandingRow row)
    {
        // In the sale and purchase views, a row without a ledger id does nothing on Enter or
        // double-click.
        if (row.LedgerId > 0)
        {
            Host.RequestNavigate("account-statement:" + row.LedgerId);
        }
    }

    /// <summary>
    /// Picks the noun by view and singular or plural by count: 1 in the expense view gives unpaid
    /// expense, and 5 in the others gives open bills.
    /// </summary>
    private string OpenWord(int count) => _view == "expense"
        ? count == 1 ? "unpaid expense" : "unpaid expenses"
        : count == 1 ? "open bill" : "open bills";

    /// <summary>Open the selected row by context: expenses open the expense
    /// document, while sale/purchase rows keep the account statement workflow.</summary>
    private void OpenRow(OutstandingRow row)
    {
        // Enter and double-click both come here, so they always open the same target.
        if (_view == "expense")
        {
            OpenExpense(row);
        }
        else
        {
            OpenStatement(row);
        }
    }

    private void OpenExpense(OutstandingRow row)
    {
        // An expense row without an id is ignored; the row date goes along with the id in the
        // document target.
        if (row.InvoiceId > 0)
        {
            Host.RequestOpenRecord("expenses", new DocumentTarget(
                DocumentKind.Expense, row.InvoiceId, row.Date));
        }
    }

    /// <summary>Receive or pay against a specific bill — the same Voucher page the
    /// Account Statement uses, reached from the row the user is already on.</summary>
    private void OpenMoneyEntry(OutstandingRow row) => Host.RequestMoneyEntry(
        _view == "receive",
        row.LedgerId,
        row.Balance,
        row.InvoiceId);

    /// <summary>
    /// Calls a global script function by name, so the host page must define it or the call throws a
    /// JSException.
    /// </summary>
    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    private async Task OnKey(KeyboardEventArgs e)
    {
        // The or pattern binds to Key alone, so this means Ctrl plus e in either case.
        if (e.CtrlKey && e.Key is "e" or "E"){ ExportExcel(); return; }
        if (e.Key == "F5") { Load(); return; }
        // PageDown and PageUp move one row, like the arrows. The upper bound keeps _cur on the
        // last row; with no rows it drops to -1 and nothing is highlighted until ApplySort clamps
        // it back to 0.
        if (e.Key is "ArrowDown" or "PageDown") { _cur = Math.Min(_rows.Count - 1, _cur + 1); return; }
        if (e.Key is "ArrowUp" or "PageUp") { _cur = Math.Max(0, _cur - 1); return; }
        // The count check keeps Enter from indexing an empty list.
        if (e.Key == "Enter" && _rows.Count > 0) OpenRow(_rows[_cur]);
        // Awaiting a completed task keeps the async signature without doing any work.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Uses Indian digit grouping with two decimals, so 1234567.5 becomes ₹12,34,567.50.
    /// </summary>
    private static string Money(decimal d) => "₹" + d.ToString("N2", CultureInfo.GetCultureInfo("en-IN"));
}
