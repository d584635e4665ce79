/*
 * Shows today's sales bills in a drawer, newest first, with the render tree built by hand in
 * BuildRenderTree. Each time the host raises Version, Load fetches the matching rows, the full
 * match count and the day's totals from InvoiceService. Load keeps the selected bill by its id
 * across the reload. Selecting a row, by click or arrow key, fetches that full invoice so a
 * preview can render under the row. Reprint, share, view, correct and return are passed to the
 * host bridge by bill id. Closing goes through OnClose.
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
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// "Show today's bills" — every bill raised today, newest first, without leaving the bill.
///
/// The newest bills are listed with the day's count and amount. The selected bill
/// shows a short preview of its items and payment, and can be reprinted with one
/// keystroke.
/// </summary>
public class TodaysBillsDrawer : ComponentBase
{
    /// <summary>
    /// Culture used for all times, money and quantities, so amounts follow Indian digit grouping.
    /// For example, Money0(1234567m) gives "₹12,34,567".
    /// </summary>
    static readonly CultureInfo Inr = new("en-IN");
    /// <summary>
    /// Rows on screen, at most Take of them, filtered by _text.
    /// </summary>
    List<DayBillRow> _rows = new();
    /// <summary>
    /// Starts at -1 so that the first parameter set loads, unless the host passes -1 as its
    /// Version.
    /// </summary>
    int _version = -1;
    string _text = "";
    /// <summary>
    /// Index into _rows, or -1 for no selection. Load and LoadDetail both check it against
    /// _rows.Count before they use it.
    /// </summary>
    int _sel = -1;
    /// <summary>
    /// Count of every bill today that matches _text, which may be more than _rows.Count. It drives
    /// the "Showing the newest" notice.
    /// </summary>
    int _total;
    /// <summary>
    /// Day count and takings come from DaySalesTotal, so the search never changes them.
    /// </summary>
    int _dayBills;
    decimal _dayAmount;
    /// <summary>
    /// Full invoice for the selected row. It renders only while its Id matches that row.
    /// </summary>
    SalesInvoice? _detail;
    /// <summary>
    /// One menu flag for the whole list. Select and Escape reset it, so it never stays open on a
    /// newly chosen row.
    /// </summary>
    bool _more;
    /// <summary>
    /// Set only at construction, so the search box is focused once, after the first render that
    /// reaches OnAfterRenderAsync.
    /// </summary>
    bool _focus = true;
    const int Take = 60;

    [Inject] IJSRuntime JS { get; set; } = default!;
    [Inject] AppSession Session { get; set; } = default!;
    [Inject] InvoiceService Invoices { get; set; } = default!;

    /// <summary>
    /// Every action goes through Host?., so with no host the buttons and keys do nothing.
    /// </summary>
    [Parameter] public BlazorHostBridge? Host { get; set; }
    /// <summary>
    /// Chooses the printer for Enter and Reprint. It also decides whether the "A4 copy" item is
    /// offered.
    /// </summary>
    [Parameter] public BillPrintPreference Paper { get; set; }
    [Parameter] public int Version { get; set; }

    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Sequence numbers are fixed per source position. Rows rendered in the loop reuse the same
    /// numbers on each pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "billsscrim");
        // Clicking the backdrop outside the drawer closes it, the same as Esc.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.CloseElement();
        builder.AddMarkupContent(3, "\n");

        builder.OpenElement(4, "aside");
        builder.AddAttribute(5, "class", "billsdrawer");
        builder.AddAttribute(6, "role", "dialog");
        builder.AddAttribute(7, "aria-label", "Today's bills");
        builder.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, Key));
        // Keys handled by Key are stopped here so they do not also reach the page behind the
        // drawer.
        builder.AddEventStopPropagationAttribute(9, "onkeydown", true);

        RenderHeader(builder);
        builder.AddMarkupContent(10, "\n  ");

        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "id", "todayBillsSearch");
        builder.AddAttribute(13, "class", "bdsearch");
        builder.AddAttribute(14, "placeholder", "Number, customer or amount");
        builder.AddAttribute(15, "autocomplete", "off");
        builder.AddAttribute(16, "value", _text);
        builder.AddAttribute(17, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, Search));
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n  ");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "bdlist");
        builder.AddAttribute(21, "role", "listbox");
        builder.AddAttribute(22, "aria-label", "Bills");
        if (_rows.Count == 0)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "bdempty");
            // An empty search and a search with no hits get different messages.
            builder.AddContent(25, string.IsNullOrWhiteSpace(_text) ? "No bills yet today." : "No bill today matches that.");
            builder.CloseElement();
        }

        for (var index = 0; index < _rows.Count; index++)
        {
            RenderRow(builder, _rows[index], index);
        }

        // Load keeps _total at least _rows.Count, so this shows only when the Take cap cut the
        // list.
        if (_total > _rows.Count)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "bdempty");
            builder.AddContent(28, $"Showing the newest {_rows.Count} of {_total}. Search to find an older one.");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(29, "\n  ");

        RenderFooter(builder);
        builder.CloseElement();
    }

    void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(30, "header");
        builder.AddMarkupContent(31, "<h2>Today's bills</h2>\n    ");
        builder.OpenElement(32, "span");
        builder.AddAttribute(33, "class", "bdsum");
        builder.AddContent(34, $"{_dayBills} {(_dayBills == 1 ? "bill" : "bills")}");
        builder.AddMarkupContent(35, " · ");
        builder.AddContent(36, Money0(_dayAmount));
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n    <span class=\"sp\"></span>\n    ");
        builder.OpenElement(38, "button");
        builder.AddAttribute(39, "type", "button");
        builder.AddAttribute(40, "class", "bdclose");
        builder.AddAttribute(41, "aria-label", "Back to the bill");
        builder.AddAttribute(42, "title", "Back to the bill (Esc)");
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddMarkupContent(44, "×");
        builder.CloseElement();
        builder.CloseElement();
    }

    void RenderRow(RenderTreeBuilder builder, DayBillRow row, int index)
    {
        var selected = index == _sel;
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "bdrow " + (selected ? "sel" : "") + " " + (row.Closed ? "closed" : ""));
        builder.AddAttribute(52, "role", "option");
        builder.AddAttribute(53, "aria-selected", selected ? "true" : "false");
        builder.AddAttribute(54, "id", $"todayBill{row.Id}");
        // The lambda captures this call's own index parameter, so each row selects itself and not
        // the loop's final value.
        builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Select(index); }));

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "bdline");
        AddSpan(builder, 58, "bdtime", row.CreatedAt.ToString("h:mm tt", Inr));
        builder.AddMarkupContent(59, "\n          ");
        AddSpan(builder, 60, "bdnum", row.Number);
        builder.AddMarkupContent(61, "\n          ");
        AddSpan(builder, 62, "bdparty", row.Party);
        builder.AddMarkupContent(63, "\n          ");
        AddSpan(builder, 64, "bdamt", Money(row.Total));

        // Pills are chosen in priority order: Corrected, then Cancelled, then money due, then
        // paid. The 0.005 threshold treats a sub-paisa remainder as settled, so a Due of 0.004
        // shows the paid pill.
        if (row.ReplacedBy != null)
        {
            builder.AddMarkupContent(65, "<span class=\"bdpill grey\">Corrected</span>");
        }
        else if (row.Status == InvoiceStatus.Cancelled)
        {
            builder.AddMarkupContent(66, "<span class=\"bdpill grey\">Cancelled</span>");
        }
        else if (row.Due > 0.005m)
        {
            AddSpan(builder, 67, "bdpill due", Money(row.Due) + " due");
        }
        else
        {
            // Falls back to "Paid" when the row has no PaidBy text.
            AddSpan(builder, 68, "bdpill paid", row.PaidBy.Length > 0 ? row.PaidBy : "Paid");
        }

        builder.CloseElement();

        // Checking the Id stops a preview that belongs to a different row from showing under this
        // one.
        if (selected && _detail is { } bill && bill.Id == row.Id)
        {
            RenderDetail(builder, bill, row);
        }

        builder.CloseElement();
    }

    void RenderDetail(RenderTreeBuilder builder, SalesInvoice bill, DayBillRow row)
    {
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "bddetail");

        builder.OpenElement(72, "ul");
        builder.AddAttribute(73, "class", "bditems");
        // The preview lists at most six lines. With nine items, it shows six and then "and 3
        // more".
        foreach (var line in bill.Items.Take(6))
        {
            builder.OpenElement(74, "li");
            AddSpan(builder, 75, "bdname", line.Item?.ItemName ?? "Item");
            builder.AddMarkupContent(76, "\n                  ");
            AddSpan(builder, 77, "bdqty", Qty(line));
            builder.AddMarkupContent(78, "\n                  ");
            AddSpan(builder, 79, "bdlinetotal", Money(line.LineTotal));
            builder.CloseElement();
        }

        if (bill.Items.Count > 6)
        {
            builder.OpenElement(80, "li");
            builder.AddAttribute(81, "class", "bdmore");
            builder.AddContent(82, $"and {bill.Items.Count - 6} more");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(83, "\n            ");

        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "bdpaid");
        builder.AddContent(86, Paid(bill, row));
        builder.CloseElement();

        if (row.ReplacedBy is { } replacement)
        {
            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "bdnote");
            builder.AddContent(89, "Replaced by " + replacement);
            builder.CloseElement();
        }

        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "bdacts");
        // Closed rows keep only View. Reprint, WhatsApp and More appear only for open bills, which
        // matches the Enter check in Key.
        if (!row.Closed)
        {
            builder.OpenElement(92, "button");
            builder.AddAttribute(93, "type", "button");
            builder.AddAttribute(94, "class", "bdprimary");
            builder.AddAttribute(95, "id", "todayBillPrint");
            builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Print(row); }));
            builder.AddContent(97, "Reprint ");
            builder.AddMarkupContent(98, "<kbd>Enter</kbd>");
            builder.CloseElement();
            builder.AddMarkupContent(99, "\n                ");
            AddButton(builder, 100, "WhatsApp", () => { Host?.RequestWhatsAppAfterSave(row.Id); });
        }

        AddButton(builder, 101, "View", () => { Host?.RequestView(row.Id); });

        if (!row.Closed)
        {
            RenderMore(builder, row);
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    void RenderMore(RenderTreeBuilder builder, DayBillRow row)
    {
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "bdmorewrap");
        builder.OpenElement(112, "button");
        builder.AddAttribute(113, "type", "button");
        builder.AddAttribute(114, "aria-expanded", _more ? "true" : "false");
        // Toggles the shared menu flag. The event callback re-renders the component, which shows
        // or hides the menu.
        builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _more = !_more; }));
        builder.AddMarkupContent(116, "More ▾");
        builder.CloseElement();

        if (_more)
        {
            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "bdmenu");
            builder.AddAttribute(119, "role", "menu");
            // An A4 copy is offered only when the default print is thermal. Otherwise Reprint
            // already prints A4.
            if (Paper == BillPrintPreference.Thermal)
            {
                AddMenuItem(builder, 120, "A4 copy", () =>
                {
                    _more = false;
                    Host?.RequestPrintA4(row.Id);
                });
            }

            // The edit permission is checked on every render of the open menu.
            if (Session.Can("SalesInvoice", PermissionAction.Edit))
            {
                AddMenuItem(builder, 121, "Correct this bill", () =>
                {
                    _more = false;
                    Host?.RequestCorrect(row.Id);
                });
            }

            AddMenuItem(builder, 122, "Sales return", () =>
            {
                _more = false;
                Host?.RequestSalesReturn(row.Id);
            });
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    void RenderFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(130, "footer");
        builder.AddMarkupContent(131, "<span><kbd>↑</kbd><kbd>↓</kbd> choose</span>");
        builder.AddMarkupContent(132, "<span><kbd>Enter</kbd> reprint</span>");
        builder.AddMarkupContent(133, "<span><kbd>Esc</kbd> back to the bill</span>\n    <span class=\"sp\"></span>");
        builder.OpenElement(134, "button");
        builder.AddAttribute(135, "type", "button");
        builder.AddAttribute(136, "class", "bdolder");
        builder.AddAttribute(137, "id", "todayBillsOlder");
        builder.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Older));
        builder.AddContent(139, "Older bills");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Offsetting by 1000 and 2000 gives the attribute and content their own sequence numbers, away
    /// from the base numbers (below 140) used at call sites. Base 58 becomes 1058 and 2058.
    /// </summary>
    static void AddSpan(RenderTreeBuilder builder, int sequence, string cssClass, string? text)
    {
        builder.OpenElement(sequence, "span");
        builder.AddAttribute(sequence + 1000, "class", cssClass);
        builder.AddContent(sequence + 2000, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Uses the same offsets as AddSpan. Base 100 gives 1100, 2100 and 3100.
    /// </summary>
    void AddButton(RenderTreeBuilder builder, int sequence, string text, Action onClick)
    {
        builder.OpenElement(sequence, "button");
        builder.AddAttribute(sequence + 1000, "type", "button");
        builder.AddAttribute(sequence + 2000, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddContent(sequence + 3000, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Its offsets run up to +4000 because of the extra role attribute. Bases 120 to 122 stay clear
    /// of the other helpers' numbers.
    /// </summary>
    void AddMenuItem(RenderTreeBuilder builder, int sequence, string text, Action onClick)
    {
        builder.OpenElement(sequence, "button");
        builder.AddAttribute(sequence + 1000, "type", "button");
        builder.AddAttribute(sequence + 2000, "role", "menuitem");
        builder.AddAttribute(sequence + 3000, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddContent(sequence + 4000, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Reloads only when Version changes. A parent re-render without a new Version keeps the search
    /// text, the selection and the open menu.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (_version == Version)
        {
            return;
        }

        _version = Version;
        Load();
    }

    /// <summary>
    /// Runs after every render but acts once, calling a page-side function with the search box id.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (!_focus)
        {
            return;
        }

        _focus = false;
        await JS.InvokeVoidAsync("dalrovioFocus", "todayBillsSearch");
    }

    void Load()
    {
        // Remembers the selected bill's id, not its index, because new bills shift every row down.
        var keep = _sel >= 0 && _sel < _rows.Count ? _rows[_sel].Id : (int?)null;
        _rows = Invoices.DayBills(DateTime.Today, _text, Take);
        _total = Invoices.CountSales(DateTime.Today, DateTime.Today, _text);
        // Keeps the "newest N of M" notice from showing a total smaller than the rows on screen.
        _total = Math.Max(_total, _rows.Count);
        (_dayBills, _dayAmount) = Invoices.DaySalesTotal(DateTime.Today);
        // A remembered bill that no longer matches gives FindIndex −1, clamped to 0, so the top
        // row is selected. With no rows, _sel becomes 0 and LoadDetail finds nothing.
        _sel = keep is { } id ? Math.Max(0, _rows.FindIndex(r => r.Id == id)) : 0;
        if (_sel >= _rows.Count || _rows[_sel].Id != keep) _more = false;
        LoadDetail();
    }

    void Search(ChangeEventArgs e)
    {
        // A null input value becomes an empty search.
        _text = e.Value?.ToString() ?? "";
        // Clearing the selection makes Load pick the first match rather than chase the old bill.
        _sel = -1;
        Load();
    }

    void Select(int index)
    {
        _sel = index;
        // Closes the More menu so it never carries over to another bill.
        _more = false;
        LoadDetail();
    }

    void LoadDetail()
    {
        // The detail is fetched again on every selection and every reload.
        _detail = _sel >= 0 && _sel < _rows.Count
            ? Invoices.GetSalesInvoice(_rows[_sel].Id)
            : null;
    }

    async Task Key(KeyboardEventArgs e)
    {
        switch (e.Key)
        {
            // From -1, ArrowDown selects row 0. At the last row, it stays put.
            case "ArrowDown":
                if (_rows.Count > 0)
                {
                    Select(Math.Min(_rows.Count - 1, _sel + 1));
                }

                break;
            case "ArrowUp":
                if (_rows.Count > 0)
                {
                    // From -1 or 0, ArrowUp lands on row 0.
                    Select(Math.Max(0, _sel - 1));
                }

                break;
            case "Enter":
                // Enter skips closed rows, just as their Reprint button is hidden.
                if (_sel >= 0 && _sel < _rows.Count && !_rows[_sel].Closed)
                {
                    Print(_rows[_sel]);
                }

                break;
            case "Escape":
                // Esc closes the open menu first. Only a second Esc closes the drawer.
                if (_more)
                {
                    _more = false;
                }
                else
                {
                    await Close();
                }

                break;
        }
    }

    /// <summary>
    /// Reprints the row on the printer type given by Paper. Any value other than Thermal prints A4.
    /// </summary>
    void Print(DayBillRow row)
    {
        if (Paper == BillPrintPreference.Thermal)
        {
            Host?.RequestPrintThermal(row.Id);
        }
        else
        {
            Host?.RequestPrintA4(row.Id);
        }
    }

    Task Close() => OnClose.InvokeAsync();

    /// <summary>
    /// Closes the drawer before asking the host to open the full sales list.
    /// </summary>
    async Task Older()
    {
        await Close();
        Host?.RequestNavigate("sales");
    }

    /// <summary>
    /// Whole rupees, used only for the day's takings in the header.
    /// </summary>
    static string Money0(decimal value) => value.ToString("₹#,##0", Inr);

    /// <summary>
    /// Two decimals, used for row totals, line totals, payments and amounts due.
    /// </summary>
    static string Money(decimal value) => value.ToString("₹#,##0.00", Inr);

    static string Qty(SalesInvoiceItem line)
    {
        // Prefers the quantity in the unit the line was entered in. Otherwise it falls back to the
        // base quantity.
        var quantity = line.DisplayQuantity > 0 ? line.DisplayQuantity : line.Quantity;
        var unit = line.DisplayUnit ?? line.Item?.PrimaryUnit?.Symbol ?? "";
        // Drops trailing zeros and a missing unit. For example, 2.500 kg gives "2.5 kg", and 3
        // with no unit gives "3".
        return (quantity.ToString("0.###", Inr) + " " + unit).Trim();
    }

    /// <summary>What was physically taken, in the cashier's own words.</summary>
    static string Mode(PaymentMode mode) => mode switch
    {
        PaymentMode.Cash => "Cash",
        PaymentMode.Upi => "UPI",
        PaymentMode.Card => "Card",
        PaymentMode.Cheque => "Cheque",
        _ => "Bank",
    };

    /// <summary>
    /// How this bill was paid at the counter, and what is still due on it.
    /// </summary>
    static string Paid(SalesInvoice bill, DayBillRow row)
    {
        // Each split payment above half a paisa becomes a mode and amount part, such as "Cash
        // ₹200.00".
        var parts = bill.PaymentParts
            .Where(p => p.Amount > 0.005m)
            .Select(p => $"{Mode(p.PaymentMode)} {Money(p.Amount)}")
            .ToList();
        // A bill with no split parts falls back to its single payment mode and PaidNowAmount.
        if (parts.Count == 0 && bill.PaidNowAmount > 0.005m)
        {
            parts.Add($"{Mode(bill.PaymentMode)} {Money(bill.PaidNowAmount)}");
        }

        // Two parts join as "Paid Cash ₹200.00 + UPI ₹300.00".
        var paid = parts.Count == 0 ? "Nothing paid at the counter" : "Paid " + string.Join(" + ", parts);
        // Due comes from the list row, not the invoice. A due of 50 adds " · ₹50.00 still due".
        return row.Due > 0.005m ? $"{paid} · {Money(row.Due)} still due" : paid;
    }
}
