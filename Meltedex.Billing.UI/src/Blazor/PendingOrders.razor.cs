/*
 * Lists the open sales orders, quotations and delivery challans, and lets staff confirm or start
 * actions on the row under the cursor. OrderService supplies the list once per Load. Visible
 * derives the shown rows from it by kind, search text and sort on every read, and Selected picks
 * one of them by the index _cur. Every action goes through Ask, which sets a pending action and a
 * question; RunPending runs it only after Yes and then reloads. Work that leaves this screen, such
 * as view, print, edit, export and reload notices, goes through the BlazorHostBridge parameter.
 * Permissions are read from AppSession at each check, not cached.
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

public class PendingOrders : ComponentBase, IDisposable
{
    /// <summary>
    /// Rows from the last successful Load; a failed load leaves the previous list in place.
    /// Filtering, search and sort never change it, so the counts in the summary strip always cover
    /// every open record.
    /// </summary>
    private List<SalesOrder> _orders = new();

    /// <summary>
    /// The segmented filter choices; All shows every kind.
    /// </summary>
    private enum Show { All, Orders, Quotations, Challans }

    /// <summary>
    /// Set by the host page. Most calls use Host?., so a missing host turns those actions into
    /// no-ops, but ExportExcel calls it directly.
    /// </summary>
    [Parameter] public BlazorHostBridge Host { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AppSession Session { get; set; } = null!;

    /// <summary>
    /// Accepting a quotation is gated by this same Create right on SalesInvoice, in RunPending,
    /// even though it creates no bill.
    /// </summary>
    private bool CanConvert => Session.Can("SalesInvoice", PermissionAction.Create);

    [Inject] private OrderService Orders { get; set; } = null!;
    private bool CanCancel => Session.Can("SalesInvoice", PermissionAction.Delete);
    /// <summary>
    /// CanAct adds the need for a selected row to the Create right; it enables the main Enter
    /// button, whether that button reads as accept or convert.
    /// </summary>
    private bool CanAct => CanConvert && Selected != null;
    private bool CanCancelSelected => CanCancel && Selected != null;

    /// <summary>
    /// Needs a selected row, the Edit right and OrderService.CanEdit on that row. EditSelected uses
    /// the same value to pick its refusal message.
    /// </summary>
    private bool CanEditSelected =>
        Selected is { } s && Session.Can("SalesInvoice", PermissionAction.Edit) && OrderService.CanEdit(s);

    /// <summary>
    /// Holds the chosen sort column and direction across renders; Visible passes it the key
    /// functions from SortKeys.
    /// </summary>
    private readonly TableSort _sort = new();
    private string _query = "";
    /// <summary>
    /// Index into Visible, not into _orders, so it names a different record whenever the filter,
    /// search or sort changes; those paths reset it to 0. It can be -1 after End on an empty list,
    /// and Selected then returns null.
    /// </summary>
    private int _cur;
    /// <summary>
    /// Error line shown in red. A successful Load clears it.
    /// </summary>
    private string? _notify;
    /// <summary>
    /// Success line shown on a green background. Load does not clear it, so the last success
    /// message stays up until another action replaces it.
    /// </summary>
    private string? _okMsg;

    /// <summary>
    /// The question shown in the dialog. A non-null value both opens the dialog and makes OnKey
    /// ignore every key but Escape.
    /// </summary>
    private string? _confirm;
    private string? _pending;      // "convert" | "accept" | "cancel"
    private SalesOrder? _pendingOrder;
    /// <summary>
    /// Text for the status chip. The chip shows it only while a row is selected; otherwise it shows
    /// the select prompt.
    /// </summary>
    private string? _statusMsg;
    private Show _show = Show.All;

    /// <summary>
    /// Rebuilt from _orders on every read, and Selected reads it twice, so code that needs it
    /// several times in one pass, like BuildRenderTree, keeps a local copy.
    /// </summary>
    private List<SalesOrder> Visible
    {
        get
        {
            // Step one narrows by kind; the default arm covers Show.All.
            IEnumerable<SalesOrder> q = _show switch
            {
                Show.Orders => _orders.Where(o => o.Kind == SalesOrderKind.Order),
                Show.Quotations => _orders.Where(o => o.Kind == SalesOrderKind.Quotation),
                Show.Challans => _orders.Where(o => o.Kind == SalesOrderKind.DeliveryChallan),
                _ => _orders,
            };
            // Step two is the search. Surrounding spaces are trimmed, and a blank or all-space
            // query skips the filter.
            var s = _query.Trim();
            if (s.Length != 0)
            {
                // Case-insensitive substring match against the order number or the party name; a
                // missing party counts as an empty name. For example, the query " so-17 " becomes
                // "so-17" and matches order "SO-170" or "SO-0017"-style numbers containing it, or
                // any customer whose name contains it.
                q = q.Where(o => o.OrderNumber.Contains(s, StringComparison.CurrentCultureIgnoreCase)
                    || (o.Party?.Name ?? "").Contains(s, StringComparison.CurrentCultureIgnoreCase));
            }
            // Step three hands the filtered rows to TableSort with the key table, so sorting
            // always comes after filtering.
            return _sort.Apply(q, SortKeys);
        }
    }

    /// <summary>
    /// Built fresh on each access. Keys must match the strings passed to SortNow and to _sort.Class
    /// and _sort.Mark in the header. Type sorts by its label text, so challans ("Delivery Challan")
    /// come before orders and orders before quotations. Value is computed with OrderValue, so it
    /// agrees with the Value column.
    /// </summary>
    private Dictionary<string, Func<SalesOrder, IComparable>> SortKeys => new()
    {
        ["Number"] = o => o.OrderNumber,
        ["Type"] = o => o.Kind switch
        {
            SalesOrderKind.Quotation => "Quotation",
            SalesOrderKind.DeliveryChallan => "Delivery Challan",
            _ => "Order",
        },
        ["Date"] = o => o.OrderDate,
        ["Party"] = o => o.Party?.Name ?? "",
        ["Items"] = o => o.Items.Count,
        ["Value"] = o => OrderValue(o),
        ["Valid"] = o => o.ValidUntil,
    };

    /// <summary>
    /// The cursor goes back to the first row because after a resort the old index points at a
    /// different record.
    /// </summary>
    private void SortNow(string key) { _sort.By(key); _cur = 0; }

    /// <summary>
    /// Returns null for any index outside Visible, which covers an empty list, a cursor of -1 and a
    /// list that shrank after a search.
    /// </summary>
    private SalesOrder? Selected => _cur < 0 || _cur >= Visible.Count ? null : Visible[_cur];

    /// <summary>
    /// Resets the cursor for the same reason as SortNow: the row at the old index may no longer be
    /// shown.
    /// </summary>
    private void SetShow(Show show) { _show = show; _cur = 0; }

    /// <summary>
    /// Tooltip text for a challan's Type badge; an unmapped reason falls back to a plain challan
    /// label.
    /// </summary>
    private static string ChallanNote(SalesOrder o)
    {
        var reason = o.ChallanReason switch
        {
            DeliveryChallanReason.JobWork => "Job work · जॉब वर्क",
            DeliveryChallanReason.OnApproval => "On approval · अप्रूवल पर",
            DeliveryChallanReason.Other => "Other · अन्य",
            _ => "Delivery challan",
        };
        // The vehicle number is appended only when it has visible text. For example, OnApproval
        // with vehicle number V yields the on-approval label, " · ", then V; with a blank vehicle
        // number only the label is returned.
        return string.IsNullOrWhiteSpace(o.VehicleNumber) ? reason : $"{reason} · {o.VehicleNumber}";
    }

    /// <summary>
    /// Shared by Enter and double-click. A quotation asks to accept; an order, a challan or no
    /// selection asks to convert, and Ask then refuses the missing row or the missing right.
    /// </summary>
    private void RowAction()
    {
        var o = Selected;
        Ask(o != null && o.IsQuotation ? "accept" : "convert");
    }

    private static decimal OrderValue(SalesOrder o) => o.Items.Sum(i => i.Quantity * i.Rate);

    /// <summary>
    /// Clears the pending fields together so a dismissed dialog leaves no action that RunPending could
    /// later run.
    /// </summary>
    private void ClearConfirm() { _confirm = null; _pending = null; _pendingOrder = null; }

    private void OpenView()
    {
        var o = Selected;
        if (o == null) { _statusMsg = "Select a row first · पहले चुनें"; return; }
        // Only the record id crosses to Host; showing the record is up to the host.
        Host?.RequestView(o.Id);
    }

    /// <summary>
    /// Used by the Print button and Ctrl+P.
    /// </summary>
    private void PrintSelected()
    {
        var o = Selected;
        if (o == null) { _statusMsg = "Select a row first · पहले चुनें"; return; }
        Host?.RequestPrintA4(o.Id);
        // The chip reports preparation only; nothing here waits for the print to finish.
        _statusMsg = "Preparing " + o.OrderNumber + "…";
    }

    /// <summary>
    /// Used by the Edit button, which is already disabled when CanEditSelected is false. The checks
    /// still run here so the chip can say why editing is refused.
    /// </summary>
    private void EditSelected()
    {
        var o = Selected;
        if (o == null) { _statusMsg = "Select a row first · पहले चुनें"; return; }
        if (!CanEditSelected)
        {
            // A record with ConvertedInvoiceId set gets the sales-return hint. Any other refusal,
            // whether from a missing right or from OrderService.CanEdit, gets the general message.
            _statusMsg = o.ConvertedInvoiceId != null
                ? "Already billed — use a sales return · बिल बन चुका है"
                : "This can no longer be changed · अब बदलाव नहीं";
            return;
        }
        // The record id goes to Host before the request to navigate to the "salesorder" page.
        Host?.StartAtRecord(o.Id);
        Host?.RequestNavigate("salesorder");
    }

    protected override void OnInitialized()
    {
        // Subscribes before the first Load so a reload raised by another screen can refresh this
        // list. Dispose removes the same handler.
        if (Host != null) Host.ReloadRequested += OnReload;
        Load();
    }

    /// <summary>
    /// Unsubscribing keeps Host from calling into a component that has been removed.
    /// </summary>
    public void Dispose()
    {
        if (Host != null) Host.ReloadRequested -= OnReload;
    }

    /// <summary>
    /// InvokeAsync moves the reload onto the renderer's dispatcher, because the event may be raised
    /// outside a UI event. StateHasChanged is needed because only UI event callbacks re-render on
    /// their own.
    /// </summary>
    private void OnReload() => InvokeAsync(() => { Load(); StateHasChanged(); });

    private ElementReference _root;
    /// <summary>
    /// On the first render, focus goes to the root div, which has tabindex 0 and carries the
    /// keydown handler, so the keyboard works before any click.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (first) await _root.FocusAsync();
    }

    /// <summary>
    /// Written against RenderTreeBuilder by hand. The sequence numbers are fixed per call site, and
    /// repeat for every table row, so the diff can match elements between renders. Branches that
    /// may or may not render keep their own numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app stmtapp");
        builder.AddAttribute(2, "tabindex", "0");
        // All keyboard handling comes in through this one handler on the root element; see OnKey.
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddElementReferenceCapture(4, r => _root = r);

        // Title bar with the kind filter and theme switch
        builder.OpenElement(5, "div");
        // Title bar: heading, the four kind buttons, a spacer and the theme toggle.
        builder.AddAttribute(6, "class", "bar");
        builder.AddMarkupContent(7, "<h1>Orders &amp; Quotations <span class=\"hi\" style=\"color:var(--dim);font-weight:500;font-size:14px\">ऑर्डर/कोटेशन</span></h1>\r\n    ");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "seg");
        builder.AddAttribute(10, "role", "group");
        builder.AddAttribute(11, "aria-label", "Show");

        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        // The "on" class marks the active filter; each button calls SetShow, which also resets the
        // cursor.
        builder.AddAttribute(14, "class", _show == Show.All ? "on" : "");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetShow(Show.All)));
        builder.AddMarkupContent(16, "All · सभी");
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n      ");

        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", _show == Show.Orders ? "on" : "");
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetShow(Show.Orders)));
        builder.AddContent(22, "Orders");
        builder.CloseElement();
        builder.AddMarkupContent(23, "\r\n      ");

        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "type", "button");
        builder.AddAttribute(26, "class", _show == Show.Quotations ? "on" : "");
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetShow(Show.Quotations)));
        builder.AddContent(28, "Quotations");
        builder.CloseElement();
        builder.AddMarkupContent(29, "\r\n      ");

        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "type", "button");
        builder.AddAttribute(32, "class", _show == Show.Challans ? "on" : "");
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetShow(Show.Challans)));
        builder.AddContent(34, "Challans");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(35, "\r\n    <span class=\"sp\"></span>\r\n    ");
        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "class", "tbtn");
        // ToggleTheme runs script in the page, so this click is awaited as a Task.
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        builder.AddMarkupContent(39, "◐");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(40, "\r\n\r\n  ");

        // Search box
        builder.OpenElement(41, "div");
        // Search box bound one way: value comes from _query and oninput writes it back.
        builder.AddAttribute(42, "class", "filters");
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "fbox");
        builder.AddMarkupContent(45, "<span class=\"lbl\">Find <span class=\"k\">Ctrl+F</span></span>\r\n      ");
        builder.OpenElement(46, "input");
        builder.AddAttribute(47, "id", "ordersFind");
        builder.AddAttribute(48, "class", "wide");
        builder.AddAttribute(49, "placeholder", "order no or customer…");
        builder.AddAttribute(50, "value", _query);
        // Every keystroke updates the query and resets the cursor to the first match, and the
        // callback re-renders the list.
        builder.AddAttribute(51, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _query = e.Value?.ToString() ?? string.Empty;
            _cur = 0;
        }));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(52, "\r\n    <span class=\"sp\" style=\"flex:1\"></span>");
        builder.CloseElement();

        // The error and success lines are separate blocks, so both can be shown at once.
        if (_notify != null)
        {
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "notify");
            builder.AddContent(55, _notify);
            builder.CloseElement();
        }
        if (_okMsg != null)
        {
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "notify");
            builder.AddAttribute(58, "style", "background:var(--ok)");
            builder.AddContent(59, _okMsg);
            builder.CloseElement();
        }

        // Summary strip
        var visible = Visible;
        // Showing and Total value use the filtered rows, while the kind counts and the expired
        // count use every loaded row. For example, with 10 open records and a search matching 2 of
        // them, this reads "Showing 2 of 10" and totals only those 2.
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "summary");
        builder.OpenElement(62, "span");
        builder.AddContent(63, "Showing ");
        builder.OpenElement(64, "b");
        builder.AddContent(65, visible.Count);
        builder.CloseElement();
        builder.AddContent(66, " of ");
        builder.OpenElement(67, "b");
        builder.AddContent(68, _orders.Count);
        builder.CloseElement();
        builder.AddContent(69, " open");
        builder.CloseElement();
        builder.AddMarkupContent(70, "\r\n    ");
        builder.OpenElement(71, "span");
        builder.AddContent(72, "Orders ");
        builder.OpenElement(73, "b");
        builder.AddContent(74, _orders.Count(o => o.Kind == SalesOrderKind.Order));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(75, "\r\n    ");
        builder.OpenElement(76, "span");
        builder.AddContent(77, "Quotations ");
        builder.OpenElement(78, "b");
        builder.AddContent(79, _orders.Count(o => o.Kind == SalesOrderKind.Quotation));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(80, "\r\n    ");
        builder.OpenElement(81, "span");
        builder.AddContent(82, "Challans ");
        builder.OpenElement(83, "b");
        builder.AddContent(84, _orders.Count(o => o.Kind == SalesOrderKind.DeliveryChallan));
        builder.CloseElement();
        builder.CloseElement();
        // The expired figure only appears when at least one loaded record is an expired quotation;
        // OrderService.IsExpiredQuotation decides which.
        if (_orders.Any(OrderService.IsExpiredQuotation))
        {
            builder.OpenElement(85, "span");
            builder.AddAttribute(86, "class", "warnval");
            builder.AddContent(87, "Expired ");
            builder.OpenElement(88, "b");
            builder.AddContent(89, _orders.Count(OrderService.IsExpiredQuotation));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(90, "span");
        builder.AddContent(91, "Total value ");
        builder.OpenElement(92, "b");
        // The sum of OrderValue over the filtered rows, formatted by Money.
        builder.AddContent(93, Money(visible.Sum(OrderValue)));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(94, "\r\n\r\n  ");

        // Order table
        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "wrap");
        builder.OpenElement(97, "table");
        builder.OpenElement(98, "thead");
        builder.OpenElement(99, "tr");

        builder.OpenElement(100, "th");
        // Every sortable header gets its class and arrow from TableSort, and a click calls SortNow
        // with the same key used in SortKeys.
        builder.AddAttribute(101, "class", "l " + _sort.Class("Number"));
        builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow("Number")));
        builder.AddContent(103, "Number ");
        builder.AddContent(104, _sort.Mark("Number"));
        builder.CloseElement();

        builder.OpenElement(105, "th");
        builder.AddAttribute(106, "class", "l " + _sort.Class("Type"));
        builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow("Type")));
        builder.AddMarkupContent(108, "Type · प्रकार ");
        builder.AddContent(109, _sort.Mark("Type"));
        builder.CloseElement();

        builder.OpenElement(110, "th");
        builder.AddAttribute(111, "class", "l " + _sort.Class("Date"));
        builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow("Date")));
        builder.AddContent(113, "Date ");
        builder.AddContent(114, _sort.Mark("Date"));
        builder.CloseElement();

        builder.OpenElement(115, "th");
        builder.AddAttribute(116, "class", "l " + _sort.Class("Party"));
        builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow("Party")));
        builder.AddContent(118, "Customer ");
        builder.AddContent(119, _sort.Mark("Party"));
        builder.CloseElement();
        builder.AddMarkupContent(120, "\r\n        ");

        builder.OpenElement(121, "th");
        builder.AddAttribute(122, "class", _sort.Class("Items"));
        builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow("Items")));
        builder.AddContent(124, "Items ");
        builder.AddContent(125, _sort.Mark("Items"));
        builder.CloseElement();

        builder.OpenElement(126, "th");
        builder.AddAttribute(127, "class", _sort.Class("Value"));
        builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow("Value")));
        builder.AddMarkupContent(129, "Value ₹ ");
        builder.AddContent(130, _sort.Mark("Value"));
        builder.CloseElement();

        builder.OpenElement(131, "th");
        builder.AddAttribute(132, "class", "l " + _sort.Class("Valid"));
        builder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow("Valid")));
        builder.AddMarkupContent(134, "Valid to · कब तक ");
        builder.AddContent(135, _sort.Mark("Valid"));
        builder.CloseElement();

        builder.AddMarkupContent(136, "<th class=\"l\">Note</th>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(137, "\r\n      ");

        builder.OpenElement(138, "tbody");
        // Iterates the local snapshot, so the rows drawn, the cursor highlight and the summary all
        // come from one evaluation of Visible.
        for (var i = 0; i < visible.Count; i++)
        {
            var c = visible[i];
            // A copy of the loop index for the lambdas below. Without it every row's click would
            // capture the shared loop variable and select one past the last row.
            var idx = i;
            builder.OpenElement(139, "tr");
            builder.AddAttribute(140, "class", idx == _cur ? "cur" : "");
            // A single click only moves the cursor; a double-click also runs RowAction on the row
            // already selected by that click.
            builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _cur = idx));
            builder.AddAttribute(142, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, RowAction));

            builder.OpenElement(143, "td");
            builder.AddAttribute(144, "class", "l num");
            builder.AddContent(145, c.OrderNumber);
            // Rows with QuotedAs set also show that value after "from" beside the number.
            if (c.QuotedAs != null)
            {
                builder.OpenElement(146, "span");
                builder.AddAttribute(147, "class", "lnote");
                builder.AddContent(148, "from ");
                builder.AddContent(149, c.QuotedAs);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(150, "\r\n              ");

            builder.OpenElement(151, "td");
            builder.AddAttribute(152, "class", "l");
            // The Type badge is chosen by kind, and only challans carry a tooltip, from
            // ChallanNote. Any kind other than challan or quotation is drawn as an order.
            switch (c.Kind)
            {
                case SalesOrderKind.DeliveryChallan:
                    builder.OpenElement(153, "span");
                    builder.AddAttribute(154, "class", "badge b-due");
                    builder.AddAttribute(155, "title", ChallanNote(c));
                    builder.AddContent(156, "Challan");
                    builder.CloseElement();
                    break;
                case SalesOrderKind.Quotation:
                    builder.AddMarkupContent(157, "<span class=\"badge b-ed\">Quotation</span>");
                    break;
                default:
                    builder.AddMarkupContent(158, "<span class=\"badge b-ok\">Order</span>");
                    break;
            }
            builder.CloseElement();
            builder.AddMarkupContent(159, "\r\n              ");

            builder.OpenElement(160, "td");
            builder.AddAttribute(161, "class", "l num dim");
            // Dates are shown day-month-year, for example 05-03-2025 for 5 March 2025.
            builder.AddContent(162, c.OrderDate.ToString("dd-MM-yyyy"));
            builder.CloseElement();
            builder.AddMarkupContent(163, "\r\n              ");

            builder.OpenElement(164, "td");
            builder.AddAttribute(165, "class", "l");
            builder.OpenElement(166, "span");
            builder.AddAttribute(167, "class", "party");
            builder.AddContent(168, c.Party?.Name ?? "");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(169, "\r\n              ");

            builder.OpenElement(170, "td");
            builder.AddAttribute(171, "class", "num");
            builder.AddContent(172, c.Items.Count);
            builder.CloseElement();
            builder.AddMarkupContent(173, "\r\n              ");

            builder.OpenElement(174, "td");
            builder.AddAttribute(175, "class", "num");
            builder.OpenElement(176, "b");
            builder.AddContent(177, Money(OrderValue(c)));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(178, "\r\n              ");

            // Computed once per row and used for both the cell colour and the expired note.
            var expired = OrderService.IsExpiredQuotation(c);
            builder.OpenElement(179, "td");
            builder.AddAttribute(180, "class", "l num " + (expired ? "warnval" : "dim"));
            // Non-quotations always show a dash, and so does a quotation with no ValidUntil.
            builder.AddContent(181, c.IsQuotation ? c.ValidUntil?.ToString("dd-MM-yyyy") ?? "—" : "—");
            if (expired)
            {
                builder.AddMarkupContent(182, "<span class=\"lnote\">expired · बीत गया</span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(183, "\r\n              ");

            builder.OpenElement(184, "td");
            builder.AddAttribute(185, "class", "l");
            builder.OpenElement(186, "span");
            builder.AddAttribute(187, "class", "meta");
            builder.AddContent(188, c.Narration);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        // Shown only when nothing is open at all. A filter or search that hides every row leaves
        // the table empty without this message.
        if (_orders.Count == 0)
        {
            builder.AddMarkupContent(189, "<div class=\"empty\"><div class=\"big\">Nothing open here</div><div>Every order has been billed or cancelled, and no quotation is waiting on a customer. 👍</div></div>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(190, "\r\n\r\n  ");

        // Action keys
        var selected = Selected;
        // Action bar. Its buttons follow the selected row captured once above, together with the
        // permission properties.
        builder.OpenElement(191, "div");
        builder.AddAttribute(192, "class", "keys");
        // The main button turns into "Customer accepted" when the selected row is a quotation,
        // matching what RowAction does on Enter.
        if (selected != null && selected.IsQuotation)
        {
            builder.OpenElement(193, "button");
            builder.AddAttribute(194, "class", "hot");
            builder.AddAttribute(195, "disabled", !CanAct);
            builder.AddAttribute(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ask("accept")));
            builder.AddMarkupContent(197, "<span>✓</span> Customer accepted ");
            builder.AddMarkupContent(198, "<span class=\"hi\">ग्राहक ने माना</span> ");
            builder.AddMarkupContent(199, "<kbd>Enter</kbd>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(200, "button");
            builder.AddAttribute(201, "class", "hot");
            builder.AddAttribute(202, "disabled", !CanAct);
            builder.AddAttribute(203, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ask("convert")));
            builder.AddMarkupContent(204, "<span>🧾</span> Convert to Bill ");
            builder.AddMarkupContent(205, "<span class=\"hi\">बिल बनाएँ</span> ");
            builder.AddMarkupContent(206, "<kbd>Enter</kbd>");
            builder.CloseElement();
        }

        builder.OpenElement(207, "button");
        builder.AddAttribute(208, "id", "pendingView");
        // View and Print only need a selected row, not any permission.
        builder.AddAttribute(209, "disabled", selected == null);
        builder.AddAttribute(210, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenView));
        builder.AddMarkupContent(211, "<span>👁</span> View ");
        builder.AddMarkupContent(212, "<span class=\"hi\">देखें</span> ");
        builder.AddMarkupContent(213, "<kbd>F3</kbd>");
        builder.CloseElement();
        builder.AddMarkupContent(214, "\r\n    ");

        builder.OpenElement(215, "button");
        builder.AddAttribute(216, "id", "pendingEdit");
        // Disabled whenever CanEditSelected is false, so a billed or locked record cannot reach
        // EditSelected from here.
        builder.AddAttribute(217, "disabled", !CanEditSelected);
        builder.AddAttribute(218, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EditSelected));
        builder.AddMarkupContent(219, "<span>✎</span> Edit ");
        builder.AddMarkupContent(220, "<span class=\"hi\">बदलें</span>");
        builder.CloseElement();
        builder.AddMarkupContent(221, "\r\n    ");

        builder.OpenElement(222, "button");
        builder.AddAttribute(223, "id", "pendingPrint");
        builder.AddAttribute(224, "disabled", selected == null);
        builder.AddAttribute(225, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrintSelected));
        builder.AddMarkupContent(226, "<span>🖨</span> Print ");
        builder.AddMarkupContent(227, "<span class=\"hi\">छापें</span> ");
        builder.AddMarkupContent(228, "<kbd>Ctrl+P</kbd>");
        builder.CloseElement();
        builder.AddMarkupContent(229, "\r\n    ");

        builder.OpenElement(230, "button");
        // Cancel needs the Delete right on SalesInvoice and a selected row. It only opens the
        // dialog through Ask, and nothing changes until Yes.
        builder.AddAttribute(231, "disabled", !CanCancelSelected);
        builder.AddAttribute(232, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ask("cancel")));
        builder.AddAttribute(233, "style", "border-color:var(--danger);color:var(--danger)");
        builder.AddMarkupContent(234, "<span>✖</span> Cancel ");
        builder.AddMarkupContent(235, "<span class=\"hi\">रद्द</span>");
        builder.CloseElement();
        builder.AddMarkupContent(236, "\r\n    ");

        builder.OpenElement(237, "button");
        builder.AddAttribute(238, "id", "pendingRefresh");
        // Refresh calls Load directly and keeps the cursor where it was unless the list got
        // shorter.
        builder.AddAttribute(239, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
        builder.AddMarkupContent(240, "<span>⟳</span> Refresh");
        builder.CloseElement();
        builder.AddMarkupContent(241, "\r\n    ");

        builder.OpenElement(242, "button");
        builder.AddAttribute(243, "id", "pendingExcel");
        // Excel export is always enabled, even when no row is selected or none is shown.
        builder.AddAttribute(244, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportExcel));
        builder.AddMarkupContent(245, "<span>⬇</span> Excel ");
        builder.AddMarkupContent(246, "<kbd>Ctrl+E</kbd>");
        builder.CloseElement();
        builder.AddMarkupContent(247, "\r\n    <span class=\"sp\"></span>\r\n    ");

        builder.OpenElement(248, "span");
        builder.AddAttribute(249, "class", "chip");
        builder.AddContent(250, selected == null ? "Select a row first · पहले चुनें" : _statusMsg);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Confirmation dialog
        if (_confirm != null)
        {
            // The scrim covers the page and a click on it dismisses the dialog like No does.
            builder.OpenElement(251, "div");
            builder.AddAttribute(252, "class", "scrim");
            builder.AddAttribute(253, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearConfirm));
            builder.OpenElement(254, "div");
            builder.AddAttribute(255, "class", "dlg");
            // Clicks inside the dialog stop here, so pressing a button or clicking the text never
            // reaches the scrim's dismiss handler.
            builder.AddEventStopPropagationAttribute(256, "onclick", true);
            builder.OpenElement(257, "p");
            builder.AddContent(258, _confirm);
            builder.CloseElement();
            builder.AddMarkupContent(259, "\r\n      ");
            builder.OpenElement(260, "div");
            builder.AddAttribute(261, "class", "dlgrow");
            builder.OpenElement(262, "button");
            builder.AddAttribute(263, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearConfirm));
            builder.AddMarkupContent(264, "No · नहीं");
            builder.CloseElement();
            builder.AddMarkupContent(265, "\r\n        ");
            builder.OpenElement(266, "button");
            builder.AddAttribute(267, "class", "go");
            // Yes is the only path that runs the pending action; Enter does not confirm, because
            // OnKey ignores it while the dialog is open.
            builder.AddAttribute(268, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunPending));
            builder.AddMarkupContent(269, "Yes · हाँ");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Fetches the open list from OrderService and keeps the cursor in range. Any exception is
    /// turned into a message in _notify instead of reaching the renderer.
    /// </summary>
    private void Load()
    {
        try
        {
            _orders = Orders.OpenOrders();
            // Clamped against the full list count, not the visible one; Selected still checks the
            // cursor against Visible. For example, cursor 5 with 3 loaded rows becomes 2, and with
            // none it becomes 0.
            if (_cur >= _orders.Count) _cur = Math.Max(0, _orders.Count - 1);
            _notify = null;
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not load orders"); }
    }

    /// <summary>
    /// First step of every action. It only sets up the dialog; RunPending does the work. Convert
    /// and cancel are refused here without the right, while accept is refused in RunPending.
    /// </summary>
    private void Ask(string action)
    {
        if (action == "convert" && !CanConvert) { _notify = "You do not have permission to create bills. · बिल बनाने की अनुमति नहीं है।"; return; }
        if (action == "cancel" && !CanCancel) { _notify = "You do not have permission to cancel orders. · ऑर्डर रद्द करने की अनुमति नहीं है।"; return; }
        var o = Selected;
        // Without a selected row no dialog opens; the chip shows the prompt instead.
        if (o == null) { _statusMsg = "Select a row first · पहले चुनें"; return; }
        _pending = action;
        _pendingOrder = o;
        // Recording _pending and _confirm together opens the dialog with the right question. An
        // expired quotation gets a stronger question before it can be accepted. The default arm
        // covers "cancel".
        _confirm = action switch
        {
            "convert" => $"Convert order {o.OrderNumber} to a credit bill at the order's rates?",
            "accept" when OrderService.IsExpiredQuotation(o) => $"Quotation {o.OrderNumber} is past its validity. Accept it anyway and make it an order?",
            "accept" => $"Accept quotation {o.OrderNumber}? It becomes a confirmed order at these rates.",
            _ => $"Cancel {o.OrderNumber}? It will drop off this list.",
        };
    }

    /// <summary>
    /// Runs the confirmed action against OrderService and reports the outcome in _notify or _okMsg.
    /// The list is reloaded only after a success.
    /// </summary>
    private void RunPending()
    {
        // The action is saved before the fields are cleared, so the dialog closes on every path,
        // including a refusal or an exception.
        var act = _pending;
        var o = _pendingOrder;
        _confirm = null;
        _pending = null;
        _pendingOrder = null;
        // The record is the one captured by Ask, so a reload while the dialog is open cannot
        // change which record the action runs on.
        if (o == null || act == null) return;
        try
        {
            if (act == "accept")
            {
                // Each branch checks its right again here, not only in Ask.
                if (!CanConvert) { _notify = "You do not have permission. · अनुमति नहीं है।"; return; }
                Result<SalesOrder> r = Orders.AcceptQuotation(o.Id);
                if (!r.Success) { _notify = r.Error; return; }
                // Accepting yields a new order whose number is reported next to the quotation's
                // number.
                _okMsg = $"✓ Quotation {o.OrderNumber} accepted — now order {r.Value!.OrderNumber}";
            }
            else if (act == "convert")
            {
                if (!CanConvert) { _notify = "You do not have permission to create bills. · बिल बनाने की अनुमति नहीं है।"; return; }
                // The success message shows the new invoice number and its GrandTotal with two
                // decimals and thousands separators.
                Result<SalesInvoice> r = Orders.ConvertToInvoice(o.Id);
                if (!r.Success) { _notify = r.Error; return; }
                _okMsg = $"✓ Order {o.OrderNumber} billed as {r.Value!.InvoiceNumber} · ₹{r.Value.GrandTotal:N2}";
            }
            else
            {
                if (!CanCancel) { _notify = "You do not have permission to cancel orders. · ऑर्डर रद्द करने की अनुमति नहीं है।"; return; }
                Result r = Orders.Cancel(o.Id);
                if (!r.Success) { _notify = r.Error; return; }
                _okMsg = $"Order {o.OrderNumber} cancelled.";
            }
            // Reloading drops a billed, accepted or cancelled record from the list if OpenOrders
            // no longer returns it, and clamps the cursor.
            Load();
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Action failed"); }
    }

    /// <summary>
    /// Calls a script function in the page by name and passes no arguments.
    /// </summary>
    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    /// <summary>
    /// Host gets a SalesExportRequest with only the "pending-orders" name set; the current filter,
    /// search and sort are not passed.
    /// </summary>
    private void ExportExcel() => Host.RequestExport(new SalesExportRequest(
        default, default, null, "pending-orders"));
    /// <summary>
    /// Key handling in priority order: the open dialog first, then Ctrl shortcuts and F3, then
    /// cursor movement and Enter.
    /// </summary>
    private void OnKey(KeyboardEventArgs e)
    {
        // While the dialog is open every key is swallowed; Escape dismisses it.
        if (_confirm != null)
        {
            if (e.Key == "Escape") ClearConfirm();
            return;
        }
        // Both letter cases are accepted, so Ctrl+E and Ctrl+P also work with Shift or Caps Lock
        // on.
        if (e.CtrlKey && (e.Key == "e" || e.Key == "E")) { ExportExcel(); return; }
        if (e.CtrlKey && (e.Key == "p" || e.Key == "P")) { PrintSelected(); return; }
        if (e.Key == "F3") { OpenView(); return; }
        switch (e.Key)
        {
            // Stops at the last visible row. With an empty list it gives -1, which Selected reads
            // as no selection.
            case "ArrowDown": _cur = Math.Min(Visible.Count - 1, _cur + 1); break;
            case "ArrowUp": _cur = Math.Max(0, _cur - 1); break;
            case "Home": _cur = 0; break;
            // On an empty list this sets -1, and Selected returns null.
            case "End": _cur = Visible.Count - 1; break;
            case "Enter": RowAction(); break;
        }
    }

    /// <summary>
    /// Formats with Indian digit grouping and two decimals, for example 1234567.5 becomes
    /// ₹12,34,567.50.
    /// </summary>
    private static string Money(decimal d) => "₹" + d.ToString("N2", CultureInfo.GetCultureInfo("en-IN"));
}
