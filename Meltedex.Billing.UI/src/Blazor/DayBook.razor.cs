/*
 * Runs the Day Book screen as a Blazor component whose render tree is built by hand. Every control
 * (period buttons, date boxes, day arrows, Find, the Show filter and paging) updates _from, _to,
 * _filter, _query or _offset and then calls Load. Load fetches one page of up to 150 entries from
 * ReportService, rebuilds the per-day lookup, and searches the new page for the remembered
 * selection identity. The selection is held two ways: as indexes (_cur, _child) into the shown
 * page and as an identity key that survives reloads. Slots flattens the page into the one order
 * that both rendering and arrow keys use. Each selection reads its detail synchronously, and
 * opening, printing and export go out through the Host bridge.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// The Day Book — the page that answers "what happened?". Every movement over a chosen
/// period: who was sold what, stock that came in and went out, money received and paid,
/// expenses, journal entries — today, yesterday, the week, the month, or any dates — with
/// a Find that keeps its place while it narrows.
///
/// Two figures on this screen deliberately mean different things. Sales billed counts
/// every recorded bill whether or not the customer has paid. Money received is cash that
/// came in. They are shown apart so a day sold entirely on credit is not misread as blank.
/// </summary>
public class DayBook : ComponentBase, IDisposable
{
    /// <summary>
    /// Buttons in the period strip appear in this order. SetPeriod turns each Period into a date
    /// range, and Dates keeps whatever range is already set.
    /// </summary>
    private static readonly (Period Period, string Label)[] Periods =
    [
        (Period.Today, "Today"),
        (Period.Yesterday, "Yesterday"),
        (Period.Week, "This week"),
        (Period.Month, "This month"),
        (Period.Dates, "Dates…")
    ];

    /// <summary>
    /// Options of the Show dropdown, in this order. Each option's value is the DayBookFilter
    /// itself, which KindChanged reads back with Enum.TryParse, so adding a filter needs only a new
    /// row here.
    /// </summary>
    private static readonly (DayBookFilter Filter, string Label)[] Kinds =
    [
        (DayBookFilter.All, "Everything"),
        (DayBookFilter.Sales, "Sales"),
        (DayBookFilter.Purchases, "Purchases"),
        (DayBookFilter.MoneyIn, "Money In receipts"),
        (DayBookFilter.MoneyOut, "Money Out payments"),
        (DayBookFilter.Expenses, "Expenses"),
        (DayBookFilter.Returns, "Returns"),
        (DayBookFilter.Journals, "Journals"),
        (DayBookFilter.StockOnly, "Stock-only entries")
    ];

    /// <summary>
    /// Captured from the outer div, which has tabindex 0 and the keydown handler.
    /// OnAfterRenderAsync focuses it on first render so arrow keys work without a click.
    /// </summary>
    private ElementReference _root;
    /// <summary>
    /// Print, Open and Excel all reach Host through the null-forgiving operator, so the host must
    /// set this before any of those actions is used.
    /// </summary>
    [Parameter] public BlazorHostBridge? Host { get; set; }
    /// <summary>
    /// An empty result with no entries, zero totals and no figures. It lets the first render,
    /// before Load returns, draw an empty list and zeroed figures instead of meeting null.
    /// </summary>
    private DayBookResult _result = new([], 0, 0, [], 0, 0, 0, 0, null);
    /// <summary>
    /// Day totals from the last result, keyed by date and looked up by each day header in
    /// BuildList. Every successful Load replaces it.
    /// </summary>
    private Dictionary<DateTime, DayBookDay> _days = [];

    /// <summary>
    /// Only picks which period button is lit and whether the From/To boxes show. The query itself
    /// always uses _from and _to.
    /// </summary>
    private Period _period = Period.Today;
    /// <summary>
    /// When _from equals _to the page is on a single day. That state turns on the day arrows and
    /// the Alt+arrow hops.
    /// </summary>
    private DateTime _from = DateTime.Today;
    private DateTime _to = DateTime.Today;
    /// <summary>
    /// Sent to the report as-is; KindChanged and GoTo change it, and both restart paging.
    /// </summary>
    private DayBookFilter _filter = DayBookFilter.All;
    /// <summary>
    /// Raw text of the Find box. Load trims it and sends null when it is blank or whitespace.
    /// </summary>
    private string _query = "";

    /// <summary>
    /// Position of the first shown entry within the whole result. Paging steps it by 150, and after
    /// each load it is overwritten with result.Offset, so the service's value wins.
    /// </summary>
    private int _offset;
    /// <summary>
    /// Index of the selected top-level entry in _result.Entries, or −1 when nothing is selected.
    /// </summary>
    private int _cur = -1;
    /// <summary>
    /// −1 selects the top-level row itself, whether a standalone entry or a group row. Zero or more
    /// selects that child of the group at _cur; for example _cur 2 with _child 1 is the second item
    /// inside the third shown entry.
    /// </summary>
    private int _child = -1;
    /// <summary>
    /// Every Load goes through this runner, and Load applies only a run that reports it completed
    /// with a value.
    /// </summary>
    private readonly LatestOnlyRunner _runner = new();
    /// <summary>
    /// Expanded groups are keyed by day rather than by index, so a group stays open across reloads
    /// and page turns while the same day is shown.
    /// </summary>
    private readonly HashSet<DateTime> _expandedGroups = [];

    /// <summary>True while a grouped day is selected.</summary>
    private bool GroupSelected =>
        _cur >= 0 && _cur < _result.Entries.Count
        && _child < 0 && _result.Entries[_cur].Children != null;

    /// <summary>
    /// True while the Find box has focus. OnKey then ignores list keys, so arrows and Home/End move
    /// the text caret instead of the selection.
    /// </summary>
    private bool _typing;
    /// <summary>
    /// The pending debounce for the latest keystroke. The next keystroke cancels it, and so does
    /// Dispose.
    /// </summary>
    private CancellationTokenSource? _searchDelay;
    /// <summary>
    /// True for the length of a fetch. It drives the Loading/Searching notice and keeps the "No
    /// entries" message from appearing mid-fetch.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Adds the "open" class to the page root. Pick sets it when asked to open; CloseDetail clears
    /// it, and so does a reload that loses the selection.
    /// </summary>
    private bool _showDetail;
    /// <summary>
    /// Whether the Dr/Cr accounts table shows for an entry whose detail is not AccountsFirst. It is
    /// reset to hidden whenever the selection moves by click or arrow.
    /// </summary>
    private bool _showLines;
    /// <summary>
    /// Text of the status strip under the filters. It is set from UiErrorReporter when a load or
    /// detail read fails, and cleared at the end of the next successful Load.
    /// </summary>
    private string? _notify;
    /// <summary>
    /// Detail of the selected entry, read in Select. It is null for a group row, for no selection,
    /// or after a failed read, and the pane then shows its placeholder.
    /// </summary>
    private DayBookDetail? _detail;
    /// <summary>
    /// Selection identity (type, id, reversal flag) that outlives index changes. Load looks it up
    /// in each new page, and GoTo sets it before loading so the page lands on a linked entry.
    /// </summary>
    private (VoucherType Type, int Id, bool Deleted)? _selectedKey;
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private ReportService Reports { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// The currently selected entry. Addressing the shown list rather than the day's full
    /// list means a group's children — never loaded standalone — still resolve, and the
    /// pointer can never outlive the list it points into.
    /// </summary>
    private DayBookEntry? Selected
    {
        get
        {
            // An index left over from an older, longer page returns null here instead of throwing.
            if (_cur < 0 || _cur >= _result.Entries.Count) return null;
            var entry = _result.Entries[_cur];
            // A group row has no entry of its own, so with no child chosen this yields null. The
            // pane then relies on GroupSelected and draws BuildGroupPane instead.
            if (_child < 0) return entry.Children != null ? null : entry;
            // ElementAtOrDefault gives null for a child index past the end of the group, rather
            // than throwing.
            return entry.Children?.ElementAtOrDefault(_child);
        }
    }

    /// <summary>
    /// Every selectable thing in the shown list: a standalone entry, and for a grouped
    /// day the group itself and — when it is expanded — its children. Arrow-key travel
    /// and the highlight share this one order, so pressing Down lands on the same row
    /// whatever is collapsed.
    /// </summary>
    private List<Slot> Slots
    {
        get
        {
            var slots = new List<Slot>();
            for (var i = 0; i < _result.Entries.Count; i++)
            {
                var entry = _result.Entries[i];
                if (entry.Children != null)
                {
                    slots.Add(new Slot(i, -1, true));
                    // A collapsed group adds only its own row, so arrow keys cannot reach its
                    // children until it is expanded. For example, entries [sale, group of 3,
                    // receipt] give 3 slots collapsed and 6 expanded.
                    if (!_expandedGroups.Contains(entry.Date)) continue;
                    for (var k = 0; k < entry.Children.Count; k++)
                        slots.Add(new Slot(i, k, false));
                }
                else
                {
                    slots.Add(new Slot(i, -1, false));
                }
            }
            return slots;
        }
    }

    /// <summary>
    /// One selectable place in the list: the Top-th top-level entry of the shown page, and
    /// for a grouped day either the group row itself (Child −1, Group true) or one child.
    /// </summary>
    private sealed record Slot(int Top, int Child, bool Group);

    private enum Period { Today, Yesterday, Week, Month, Dates }

    /// <summary>
    /// Row ids are based on position: top entry 4 is dayBookRow-4 and its second child is
    /// dayBookRow-4-1. BuildList writes the same ids, and focusing and scrolling find rows by them.
    /// </summary>
    private static string RowId(int top, int child) => child < 0 ? $"dayBookRow-{top}" : $"dayBookRow-{top}-{child}";
    /// <summary>
    /// A group row's id is built from its date in yyyyMMdd form, the same form BuildList gives the
    /// group button, not from its position.
    /// </summary>
    private string CurrentRowId => GroupSelected ? $"dayBookGroup-{_result.Entries[_cur].Date:yyyyMMdd}" : RowId(_cur, _child);

    /// <summary>
    /// A group slot matches when _cur points at it and no child is chosen; any other slot needs the
    /// exact child. With no selection the result is −1, and ArrowDown treats that as before the
    /// first slot.
    /// </summary>
    private int SlotIndex(List<Slot> slots) =>
        slots.FindIndex(s => s.Top == _cur && (s.Group ? _child < 0 : s.Child == _child));

    private void SelectSlot(Slot slot)
    {
        // Selecting a group row reads no detail. Its key is the GroupKey built from the day, so
        // Load can find the same group again after a reload.
        if (slot.Group) { _cur = slot.Top; _child = -1; _detail = null;
            _selectedKey = GroupKey(_result.Entries[slot.Top]); return; }
        // Entry slots go through Select, which reads the detail and records the entry's own key.
        Select(slot.Top, slot.Child);
    }

    private void PickGroup(int top, bool toggle)
    {
        // The group is selected before it is toggled, so one click both moves the highlight and
        // opens or closes it.
        SelectSlot(new Slot(top, -1, true));
        var day = _result.Entries[top].Date;
        // Remove returns false when the day was not expanded, and only then is the day added, so
        // each call flips the state.
        if (toggle && !_expandedGroups.Remove(day)) _expandedGroups.Add(day);
    }

    /// <summary>
    /// Identity for the 'Opening stock' group, so a reload keeps the group selected.
    /// Its id is a negated day-ordinal, which no real entry's id takes.
    /// </summary>
    private static (VoucherType, int, bool) GroupKey(DayBookEntry group) =>
        (VoucherType.OpeningStock, -(int)(group.Date.Ticks / TimeSpan.TicksPerDay), false);

    /// <summary>
    /// Builds the value cell of a detail row as its own fragment, with its own sequence numbers 0–6
    /// apart from the page's. A row that carries a GoTo target becomes a button, labelled with a
    /// trailing ›, that jumps to that entry; any other row shows its value in bold.
    /// </summary>
    private RenderFragment ValueOf(DayBookDetailRow row) => builder =>
    {
        if (row.GoTo is { } target)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "dblink dbgoto");
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create(this, () => GoTo(target)));
            builder.AddContent(4, row.Value + " ›");
            builder.CloseElement();
            return;
        }
        builder.OpenElement(5, "b");
        builder.AddContent(6, row.Value);
        builder.CloseElement();
    };

    /// <summary>
    /// Follow a link: set the period to the target's own day and find it.
    /// </summary>
    private async Task GoTo(DayBookGoTo target)
    {
        // Narrows the page to exactly the target's day. A target dated today or yesterday lights
        // that button; any other day switches to the date boxes.
        _to = _from = target.Date;
        _period = target.Date == DateTime.Today ? Period.Today
            : target.Date == DateTime.Today.AddDays(-1) ? Period.Yesterday : Period.Dates;
        // Clearing the kind filter and Find keeps the target from being filtered out of the
        // reload.
        _filter = DayBookFilter.All;
        _query = "";
        _offset = 0;
        // Load looks this key up in the page it fetches. The flag is false, so the key matches the
        // entry itself and not its reversal. If the target lies beyond the first 150 entries of
        // that day, Load finds nothing and falls back to the first row.
        _selectedKey = (target.Type, target.Id, false);
        await Load();
    }

    /// <summary>The plain identity of an entry.</summary>
    private static (VoucherType, int, bool) KeyOf(DayBookEntry e) => (e.Type, e.DocumentId, e.Status == DayBookStatus.Cancellation);

    /// <summary>
    /// The line under the list: how many entries, and which of them are shown.
    /// </summary>
    private string ShowingText => _result.Total switch
    {
        0 => "No entries",
        var total when _result.Entries.Count != total => $"Showing {_offset + 1}–{_offset + _result.Entries.Count} of {total} entries",
        var total => $"{total} {Plural(total, "entry", "entries")}"
    };

    private string SalesNote
    {
        get
        {
            // Example: 12 sales bills with 2 undone give "12 bills · 2 corrected or cancelled"; a
            // single bill with none undone gives "1 bill".
            var figures = _result.Figures;
            // Before any figures exist the note under Sales billed is simply empty.
            if (figures == null) return "";
            var bills = $"{figures.SalesBills} {Plural(figures.SalesBills, "bill", "bills")}";
            return figures.SalesUndone > 0 ? $"{bills} · {figures.SalesUndone} corrected or cancelled" : bills;
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // A hand-off from a report's 'Follow the books' link starts the page on that
        // period instead of on today.
        if (ReportPeriodHandoff.Take("daybook") is { } handed)
        {
            (_from, _to) = handed;
            // Dates is chosen so the From and To boxes show the handed range and can be edited
            // from there.
            _period = Period.Dates;
        }
        await Load();
    }

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Focus only on the first render; later renders leave focus wherever the user put it.
        if (first) await _root.FocusAsync();
    }

    /// <summary>
    /// Cancelling the pending delay stops a Find typed just before the page closed from running
    /// Load on a disposed component.
    /// </summary>
    public void Dispose() => _searchDelay?.Cancel();

    // ---------------------------------------------------------------- layout

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per call site and rise in source order across the helpers:
        // filters 15–102, notice 103–106, figures 107–160, list 164–264, pane 266–436. Blazor's
        // diff matches elements by these numbers, so a new element needs a number unused in its
        // range.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app daybook " + (_showDetail ? "open" : ""));
        builder.AddAttribute(2, "tabindex", "0");
        // Keys from any child, including the Find input, bubble up to this handler, which is why
        // OnKey checks _typing before treating a key as list travel.
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddElementReferenceCapture(4, value => _root = value);

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bar");
        builder.AddMarkupContent(7, "<h1>Day Book <span class=\"dbsub\">Everything that happened, day by day</span></h1>\n<span class=\"sp\"></span>\n");
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", "tbtn");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        builder.AddAttribute(11, "title", "Light / dark");
        builder.AddAttribute(12, "aria-label", "Light or dark");
        builder.AddMarkupContent(13, "◐");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n");

        BuildFilters(builder);

        // The notice is drawn only when a load or detail read has failed since the last successful
        // load.
        if (_notify != null)
        {
            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "class", "notify");
            builder.AddAttribute(105, "role", "status");
            builder.AddContent(106, _notify);
            builder.CloseElement();
        }

        BuildFigures(builder);
        builder.AddMarkupContent(161, "\n");

        builder.OpenElement(162, "div");
        builder.AddAttribute(163, "class", "dbbody");
        BuildList(builder);
        builder.AddMarkupContent(265, "\n");
        BuildPane(builder);
        builder.CloseElement();

        builder.AddMarkupContent(437, "\n");
        builder.AddMarkupContent(438, "<div class=\"dbfoot\"><span>Money received / paid = cash, UPI, card and bank, from bills and Money In / Out alike. Sales billed counts bills, paid or not - never add it to Money received.</span>\n<span class=\"sp\"></span>\n<span>↑↓ move · Enter open · Alt+← → day · Ctrl+E Excel</span></div>");
        builder.CloseElement();
    }

    private void BuildFilters(RenderTreeBuilder builder)
    {
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "dbfilters");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "dbperiod");
        builder.AddAttribute(19, "role", "group");
        builder.AddAttribute(20, "aria-label", "Period");
        // Each button's lambda captures the period from its own loop iteration, so a click sets
        // that button's period.
        foreach (var (period, label) in Periods)
        {
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "type", "button");
            builder.AddAttribute(23, "id", "dayBookPeriod-" + period);
            builder.AddAttribute(24, "class", _period == period ? "on" : "");
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPeriod(period)));
            builder.AddContent(26, label);
            builder.CloseElement();
        }
        builder.CloseElement();

        // There are three layouts. Dates mode shows editable From/To boxes, a single day shows the
        // day arrows, and any other range (week or month) shows a plain range label.
        if (_period == Period.Dates)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "fbox");
            builder.AddMarkupContent(29, "<span class=\"lbl\">From</span>\n");
            builder.OpenComponent<DateBox>(30);
            builder.AddComponentParameter(31, "id", "dayBookFrom");
            builder.AddComponentParameter(32, "Value", _from.ToString("yyyy-MM-dd"));
            builder.AddComponentParameter(33, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, async e =>
            {
                // A date that does not parse leaves _from and the list untouched. A valid one
                // restarts from the first page.
                if (TryDate(e, out var from))
                {
                    _from = from;
                    _offset = 0;
                    await Load();
                }
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n");
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "fbox");
            builder.AddMarkupContent(37, "<span class=\"lbl\">To</span>\n");
            builder.OpenComponent<DateBox>(38);
            builder.AddComponentParameter(39, "id", "dayBookTo");
            builder.AddComponentParameter(40, "Value", _to.ToString("yyyy-MM-dd"));
            builder.AddComponentParameter(41, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, async e =>
            {
                if (TryDate(e, out var to))
                {
                    _to = to;
                    _offset = 0;
                    await Load();
                }
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (_from == _to)
        {
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "dbdaynav");
            builder.AddAttribute(44, "role", "group");
            builder.AddAttribute(45, "aria-label", "Day");
            builder.OpenElement(46, "button");
            builder.AddAttribute(47, "type", "button");
            builder.AddAttribute(48, "id", "dayBookPrevDay");
            builder.AddAttribute(49, "aria-label", "Previous day");
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShiftDay(-1)));
            builder.AddMarkupContent(51, "‹");
            builder.CloseElement();
            builder.AddMarkupContent(52, "\n");
            builder.OpenElement(53, "span");
            builder.AddContent(54, _from.ToString("ddd, dd MMM yyyy", CultureInfo.InvariantCulture));
            builder.CloseElement();
            builder.AddMarkupContent(55, "\n");
            builder.OpenElement(56, "button");
            builder.AddAttribute(57, "type", "button");
            builder.AddAttribute(58, "id", "dayBookNextDay");
            builder.AddAttribute(59, "aria-label", "Next day");
            // The next-day arrow is disabled once the shown day is today or later. ShiftDay
            // refuses the same step when it comes from Alt+→.
            builder.AddAttribute(60, "disabled", _to >= DateTime.Today);
            builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShiftDay(1)));
            builder.AddMarkupContent(62, "›");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(63, "span");
            builder.AddAttribute(64, "class", "dbrange");
            builder.AddContent(65, _from.ToString("dd MMM", CultureInfo.InvariantCulture));
            builder.AddMarkupContent(66, " – ");
            builder.AddContent(67, _to.ToString("dd MMM yyyy", CultureInfo.InvariantCulture));
            builder.CloseElement();
        }

        builder.OpenElement(68, "label");
        builder.AddAttribute(69, "class", "fbox dbfind");
        builder.AddAttribute(70, "for", "dayBookFind");
        builder.AddMarkupContent(71, "<span class=\"lbl\">Find <span class=\"k\">Ctrl+F</span></span>\n");
        builder.OpenElement(72, "input");
        builder.AddAttribute(73, "id", "dayBookFind");
        builder.AddAttribute(74, "class", "wide");
        builder.AddAttribute(75, "placeholder", "number, party or amount");
        builder.AddAttribute(76, "value", _query);
        // These two handlers keep _typing in step with focus, so list keys are ignored only while
        // the caret is in Find.
        builder.AddAttribute(77, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => _typing = true));
        builder.AddAttribute(78, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => _typing = false));
        // Every keystroke goes through SearchChanged, which waits for a pause before fetching.
        builder.AddAttribute(79, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SearchChanged));
        builder.CloseElement();
        if (_loading)
        {
            builder.OpenElement(80, "span");
            builder.AddAttribute(81, "class", "dbsearching");
            builder.AddAttribute(82, "role", "status");
            // The same notice says "Searching…" when Find has text, and "Loading…" otherwise.
            builder.AddContent(83, string.IsNullOrWhiteSpace(_query) ? "Loading…" : "Searching…");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(84, "\n");

        builder.OpenElement(85, "label");
        builder.AddAttribute(86, "class", "fbox");
        builder.AddAttribute(87, "for", "dayBookKind");
        builder.AddMarkupContent(88, "<span class=\"lbl\">Show</span>\n");
        builder.OpenElement(89, "select");
        builder.AddAttribute(90, "id", "dayBookKind");
        // The select shows the current filter; its options carry the enum values that KindChanged
        // parses back.
        builder.AddAttribute(91, "value", _filter);
        builder.AddAttribute(92, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, KindChanged));
        foreach (var (kind, label) in Kinds)
        {
            builder.OpenElement(93, "option");
            builder.AddAttribute(94, "value", kind);
            builder.AddContent(95, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(96, "\n<span class=\"sp\"></span>\n");
        builder.OpenElement(97, "button");
        builder.AddAttribute(98, "type", "button");
        builder.AddAttribute(99, "id", "dayBookExcel");
        builder.AddAttribute(100, "class", "dbbtn");
        // Export uses the filters currently in force, not the selected entry.
        builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportExcel));
        builder.AddMarkupContent(102, "⬇ Excel");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildFigures(RenderTreeBuilder builder)
    {
        // Figures may be null, before the first load or when the result carries none. Each figure
        // then shows ₹0.00 or 0 rather than nothing.
        var figures = _result.Figures;
        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "class", "dbfigures");
        builder.AddAttribute(109, "id", "dayBookSummary");

        builder.OpenElement(110, "div");
        builder.AddMarkupContent(111, "<span>Sales billed</span>");
        builder.OpenElement(112, "b");
        builder.AddContent(113, Money(figures?.SalesBilled ?? 0m));
        builder.CloseElement();
        builder.OpenElement(114, "small");
        builder.AddContent(115, SalesNote);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(116, "\n");

        builder.OpenElement(117, "div");
        builder.AddMarkupContent(118, "<span>Purchases billed</span>");
        builder.OpenElement(119, "b");
        builder.AddContent(120, Money(figures?.PurchasesBilled ?? 0m));
        builder.CloseElement();
        builder.OpenElement(121, "small");
        // Count of purchase bills beside the purchases total, pluralised the same way as the sales
        // note.
        builder.AddContent(122, figures?.PurchaseBills ?? 0);
        builder.AddContent(123, " ");
        builder.AddContent(124, Plural(figures?.PurchaseBills ?? 0, "bill", "bills"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(125, "\n");

        builder.OpenElement(126, "div");
        builder.AddMarkupContent(127, "<span>Money received</span>");
        builder.OpenElement(128, "b");
        builder.AddAttribute(129, "class", "in");
        builder.AddContent(130, Money(figures?.Received ?? 0m));
        builder.CloseElement();
        builder.OpenElement(131, "small");
        builder.AddContent(132, "cash ");
        builder.AddContent(133, Money(figures?.ReceivedCash ?? 0m));
        builder.AddMarkupContent(134, " · UPI/bank ");
        builder.AddContent(135, Money(figures?.ReceivedBank ?? 0m));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(136, "\n");

        builder.OpenElement(137, "div");
        builder.AddMarkupContent(138, "<span>Money paid</span>");
        builder.OpenElement(139, "b");
        builder.AddAttribute(140, "class", "out");
        builder.AddContent(141, Money(figures?.Paid ?? 0m));
        builder.CloseElement();
        builder.OpenElement(142, "small");
        builder.AddContent(143, "cash ");
        builder.AddContent(144, Money(figures?.PaidCash ?? 0m));
        builder.AddMarkupContent(145, " · UPI/bank ");
        builder.AddContent(146, Money(figures?.PaidBank ?? 0m));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(147, "\n");

        builder.OpenElement(148, "div");
        builder.AddMarkupContent(149, "<span>Stock-only entries</span>");
        builder.OpenElement(150, "b");
        builder.AddContent(151, figures?.StockOnlyEntries ?? 0);
        builder.CloseElement();
        builder.AddMarkupContent(152, "<small>no money entry</small>");
        builder.CloseElement();
        builder.AddMarkupContent(153, "\n");

        builder.OpenElement(154, "div");
        builder.AddMarkupContent(155, "<span>Cash balance (books)</span>");
        builder.OpenElement(156, "b");
        // BookCashClosing sits on the result itself rather than on Figures, so it shows even when
        // Figures is null. It is labelled with _to, the last day of the range.
        builder.AddContent(157, Money(_result.BookCashClosing));
        builder.CloseElement();
        builder.OpenElement(158, "small");
        builder.AddContent(159, "on ");
        builder.AddContent(160, _to.ToString("dd MMM", CultureInfo.InvariantCulture));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildList(RenderTreeBuilder builder)
    {
        builder.OpenElement(164, "div");
        builder.AddAttribute(165, "class", "dblist");
        builder.AddMarkupContent(166, "<div class=\"dbhead\"><span>Type</span><span>No.</span><span>Party / item</span><span class=\"r\">Amount</span></div>\n");
        builder.OpenElement(167, "div");
        builder.AddAttribute(168, "class", "dbrows");
        builder.AddAttribute(169, "id", "dayBookRows");
        builder.AddAttribute(170, "data-i18n-business-data");

        // A day header is written whenever the date changes while walking Slots. Each date
        // therefore gets a single header only while the service returns a day's entries together.
        DateTime? lastDay = null;
        foreach (var slot in Slots)
        {
            var entry = _result.Entries[slot.Top];
            if (lastDay != entry.Date)
            {
                lastDay = entry.Date;
                // A date with no entry in _days still gets its header, only without the entry
                // count and totals.
                var day = _days.GetValueOrDefault(entry.Date);
                builder.OpenElement(171, "div");
                builder.AddAttribute(172, "class", "dbday");
                builder.OpenElement(173, "b");
                builder.AddContent(174, entry.Date.ToString("dddd, dd MMM yyyy", CultureInfo.InvariantCulture));
                builder.CloseElement();
                if (day != null)
                {
                    builder.OpenElement(175, "span");
                    builder.AddContent(176, day.Entries);
                    builder.AddContent(177, " ");
                    builder.AddContent(178, Plural(day.Entries, "entry", "entries"));
                    builder.CloseElement();
                }
                // The per-day In, Out and Cash figures appear only when the result spans more than
                // one day.
                if (day != null && _result.Days.Count > 1)
                {
                    builder.OpenElement(179, "span");
                    builder.AddContent(180, "In ");
                    builder.AddContent(181, Money(day.MoneyIn));
                    builder.CloseElement();
                    builder.OpenElement(182, "span");
                    builder.AddContent(183, "Out ");
                    builder.AddContent(184, Money(day.MoneyOut));
                    builder.CloseElement();
                    builder.AddMarkupContent(185, "\n");
                    builder.OpenElement(186, "span");
                    builder.AddAttribute(187, "class", "dbcash");
                    builder.AddContent(188, "Cash (books) ");
                    builder.AddContent(189, Money(day.BookCash));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            if (slot.Group)
            {
                // Copied into a local so the click handler keeps this row's index.
                var top = slot.Top;
                var expanded = _expandedGroups.Contains(entry.Date);
                builder.OpenElement(190, "button");
                builder.AddAttribute(191, "type", "button");
                builder.AddAttribute(192, "id", $"dayBookGroup-{entry.Date:yyyyMMdd}");
                // Highlighted under the same test as GroupSelected: this top index with no child
                // chosen.
                builder.AddAttribute(193, "class", "dbrow dbgroup stock " + (_cur == top && _child < 0 ? "cur" : ""));
                builder.AddAttribute(194, "aria-expanded", expanded ? "true" : "false");
                builder.AddAttribute(195, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickGroup(top, true)));
                builder.AddMarkupContent(196, "<span class=\"dbtype\"><i class=\"dbdot stock\" aria-hidden=\"true\"></i>Opening stock</span>\n");
                builder.AddMarkupContent(197, "<span class=\"dbno\">—</span>\n");
                builder.OpenElement(198, "span");
                builder.AddAttribute(199, "class", "dbname");
                builder.OpenElement(200, "span");
                builder.AddAttribute(201, "class", "party");
                // Children cannot be null here, because only entries with children produce Group
                // slots.
                builder.AddContent(202, entry.Children!.Count);
                builder.AddContent(203, " items");
                builder.CloseElement();
                builder.AddMarkupContent(204, "\n");
                builder.OpenElement(205, "small");
                builder.AddAttribute(206, "class", "warnline");
                builder.AddContent(207, expanded ? "Hide the items" : "Show the items");
                builder.AddMarkupContent(208, " · no money entry");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(209, "\n");
                builder.OpenElement(210, "span");
                builder.AddAttribute(211, "class", "dbamt dbcaret");
                builder.AddAttribute(212, "aria-hidden", "true");
                builder.AddContent(213, expanded ? "▾" : "▸");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // A child index of zero or more means a row inside an expanded group; −1 means the
                // top-level entry itself.
                var item = slot.Child >= 0 ? entry.Children![slot.Child] : entry;
                var idx = slot.Top;
                var child = slot.Child;
                var current = idx == _cur && child == _child;
                var line = RowLine(item);
                builder.OpenElement(214, "button");
                builder.AddAttribute(215, "type", "button");
                builder.AddAttribute(216, "id", RowId(idx, child));
                // Class flags: cur for the selection, ingroup for a child row, superseded when the
                // entry does not count, reversal for a Cancellation entry, stock for stock-only. Unused
                // flags leave only extra spaces.
                builder.AddAttribute(217, "class", "dbrow " + (current ? "cur" : "") + " " + (child >= 0 ? "ingroup" : "") + " "
                    + (item.Counts ? "" : "superseded") + " " + (item.Status == DayBookStatus.Cancellation ? "reversal" : "") + " "
                    + (item.StockOnly ? "stock" : ""));
                builder.AddAttribute(218, "aria-current", current ? "true" : "false");
                // Clicking a row both selects it and opens the detail pane.
                builder.AddAttribute(219, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(idx, child, true)));
                builder.OpenElement(220, "span");
                builder.AddAttribute(221, "class", "dbtype");
                builder.OpenElement(222, "i");
                builder.AddAttribute(223, "class", "dbdot " + DotClass(item));
                builder.AddAttribute(224, "aria-hidden", "true");
                builder.CloseElement();
                builder.AddContent(225, TypeLabel(item.Type));
                builder.CloseElement();
                builder.AddMarkupContent(226, "\n");
                builder.OpenElement(227, "span");
                builder.AddAttribute(228, "class", "dbno");
                // An entry with no number shows a dash, so the column never looks empty by
                // mistake.
                builder.AddContent(229, string.IsNullOrEmpty(item.Number) ? "—" : item.Number);
                builder.CloseElement();
                builder.AddMarkupContent(230, "\n");
                builder.OpenElement(231, "span");
                builder.AddAttribute(232, "class", "dbname");
                builder.OpenElement(233, "span");
                builder.AddAttribute(234, "class", "party");
                builder.AddContent(235, item.Name);
                builder.CloseElement();
                if (line != null)
                {
                    builder.OpenElement(236, "small");
                    builder.AddAttribute(237, "class", item.StockOnly ? "warnline" : "");
                    builder.AddContent(238, line);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(239, "\n");
                builder.OpenElement(240, "span");
                builder.AddAttribute(241, "class", "dbamt");
                builder.AddContent(242, AmountText(item));
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // The empty message waits until loading ends, so a fetch in progress is not shown as an
        // empty day.
        if (_result.Entries.Count == 0 && !_loading)
            builder.AddMarkupContent(243, "<div class=\"empty\"><div class=\"big\">No entries</div><div>Nothing happened on these dates. Pick another day, or clear Find.</div></div>");
        builder.CloseElement();
        builder.AddMarkupContent(244, "\n");

        builder.OpenElement(245, "div");
        builder.AddAttribute(246, "class", "dblistfoot");
        builder.OpenElement(247, "span");
        builder.AddContent(248, ShowingText);
        builder.CloseElement();
        builder.AddMarkupContent(249, "\n<span class=\"sp\"></span>\n");
        builder.OpenElement(250, "button");
        builder.AddAttribute(251, "type", "button");
        builder.AddAttribute(252, "id", "dayBookPrev");
        builder.AddAttribute(253, "class", "dbbtn small");
        // The Earlier button is disabled on the first page, matching the early return in PrevPage.
        builder.AddAttribute(254, "disabled", _offset == 0);
        builder.AddAttribute(255, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrevPage));
        builder.AddMarkupContent(256, "‹ Earlier");
        builder.CloseElement();
        builder.AddMarkupContent(257, "\n");
        builder.OpenElement(258, "button");
        builder.AddAttribute(259, "type", "button");
        builder.AddAttribute(260, "id", "dayBookNext");
        builder.AddAttribute(261, "class", "dbbtn small");
        // The Later button is disabled once the shown entries reach the total. For example, offset
        // 300 with 20 shown of 320 turns it off.
        builder.AddAttribute(262, "disabled", _offset + _result.Entries.Count >= _result.Total);
        builder.AddAttribute(263, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPage));
        builder.AddMarkupContent(264, "Later ›");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildPane(RenderTreeBuilder builder)
    {
        builder.OpenElement(266, "aside");
        builder.AddAttribute(267, "class", "dbpane");
        builder.AddAttribute(268, "id", "dayBookDetail");
        builder.AddAttribute(269, "tabindex", "-1");
        builder.AddAttribute(270, "aria-label", "Selected entry");
        builder.AddAttribute(271, "data-i18n-business-data");
        // Order matters. GroupSelected is checked first because Selected is null on a group row.
        // The entry pane needs both an entry and its detail, so a failed detail read falls through
        // to the placeholder.
        if (GroupSelected)
            BuildGroupPane(builder);
        else if (Selected is { } selected && _detail is { } detail)
            BuildEntryPane(builder, selected, detail);
        else
            builder.AddMarkupContent(436, "<div class=\"dbpaneempty\">Select an entry to see everything about it here.</div>");
        builder.CloseElement();
    }

    private void BuildGroupPane(RenderTreeBuilder builder)
    {
        // _cur is in range and names a group, because this runs only while GroupSelected holds.
        var day = _result.Entries[_cur].Date;
        var items = _result.Entries[_cur].Children!;

        builder.OpenElement(272, "div");
        builder.AddAttribute(273, "class", "dbpanehead");
        builder.OpenElement(274, "button");
        builder.AddAttribute(275, "type", "button");
        builder.AddAttribute(276, "id", "dayBookBack");
        builder.AddAttribute(277, "class", "dbbtn dbback");
        builder.AddAttribute(278, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDetail));
        builder.AddMarkupContent(279, "← Back to list");
        builder.CloseElement();
        builder.AddMarkupContent(280, "\n");
        builder.OpenElement(281, "div");
        builder.AddAttribute(282, "class", "dbtitle");
        builder.OpenElement(283, "h2");
        builder.AddMarkupContent(284, "Opening stock · ");
        builder.AddContent(285, items.Count);
        builder.AddContent(286, " items");
        builder.CloseElement();
        builder.AddMarkupContent(287, "<span class=\"dbbadge stock\">Stock only · no money entry</span>");
        builder.CloseElement();
        builder.AddMarkupContent(288, "\n");
        builder.OpenElement(289, "div");
        builder.AddAttribute(290, "class", "dbsubtitle");
        builder.AddContent(291, day.ToString("dddd, dd MMM yyyy", CultureInfo.InvariantCulture));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(292, "\n");

        builder.OpenElement(293, "div");
        builder.AddAttribute(294, "class", "dbpanebody");
        builder.AddMarkupContent(295, "<div class=\"dbnomoney\">Opening stock entered - not a purchase, and not an accounting entry.</div>\n");
        builder.OpenElement(296, "table");
        builder.AddAttribute(297, "class", "dbitems");
        builder.AddMarkupContent(298, "<thead><tr><th class=\"l\">Item</th><th>Qty</th></tr></thead>\n");
        builder.OpenElement(299, "tbody");
        foreach (var item in items)
        {
            builder.OpenElement(300, "tr");
            builder.OpenElement(301, "td");
            builder.AddAttribute(302, "class", "l");
            builder.AddContent(303, item.Name);
            builder.CloseElement();
            builder.OpenElement(304, "td");
            builder.AddContent(305, item.Quantity);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(306, "\n");
        builder.AddMarkupContent(307, "<div class=\"dbstockline\">Select an item in the list for its value at cost.</div>");
        builder.CloseElement();
    }

    private void BuildEntryPane(RenderTreeBuilder builder, DayBookEntry selected, DayBookDetail detail)
    {
        builder.OpenElement(308, "div");
        builder.AddAttribute(309, "class", "dbpanehead");
        builder.OpenElement(310, "button");
        builder.AddAttribute(311, "type", "button");
        builder.AddAttribute(312, "id", "dayBookBack");
        builder.AddAttribute(313, "class", "dbbtn dbback");
        builder.AddAttribute(314, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDetail));
        builder.AddMarkupContent(315, "← Back to list");
        builder.CloseElement();
        builder.AddMarkupContent(316, "\n");
        builder.OpenElement(317, "div");
        builder.AddAttribute(318, "class", "dbtitle");
        builder.OpenElement(319, "h2");
        builder.AddContent(320, detail.Title);
        builder.CloseElement();
        if (detail.Badge != null)
        {
            builder.OpenElement(321, "span");
            builder.AddAttribute(322, "class", "dbbadge " + detail.BadgeTone);
            builder.AddContent(323, detail.Badge);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(324, "\n");
        builder.OpenElement(325, "div");
        builder.AddAttribute(326, "class", "dbsubtitle");
        builder.AddContent(327, detail.Subtitle);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(328, "\n");

        builder.OpenElement(329, "div");
        builder.AddAttribute(330, "class", "dbpanebody");
        if (detail.NoMoney != null)
        {
            builder.OpenElement(331, "div");
            builder.AddAttribute(332, "class", "dbnomoney");
            builder.AddContent(333, detail.NoMoney);
            builder.CloseElement();
        }
        foreach (var section in detail.Sections)
        {
            // A column appears only when some item in the section has a value for it. Rows without
            // one get an empty Rate, GST or Amount cell, and a "—" under Disc.
            var hasRate = section.Items.Any(i => i.Rate != null);
            var hasGst = section.Items.Any(i => i.Gst != null);
            var hasAmount = section.Items.Any(i => i.Amount != null);
            var hasDiscount = section.Items.Any(i => i.Discount != null);
            builder.OpenElement(334, "div");
            if (section.Title != null)
            {
                builder.OpenElement(335, "div");
                builder.AddAttribute(336, "class", "dbsectiontitle");
                builder.AddContent(337, section.Title);
                builder.CloseElement();
            }
            builder.OpenElement(338, "table");
            builder.AddAttribute(339, "class", "dbitems");
            builder.OpenElement(340, "thead");
            builder.OpenElement(341, "tr");
            builder.AddMarkupContent(342, "<th class=\"l\">Item</th>");
            builder.AddMarkupContent(343, "<th>Qty</th>");
            if (hasRate) builder.AddMarkupContent(344, "<th>Rate</th>");
            if (hasDiscount) builder.AddMarkupContent(345, "<th>Disc</th>");
            if (hasGst) builder.AddMarkupContent(346, "<th>GST</th>");
            if (hasAmount) builder.AddMarkupContent(347, "<th>Amount</th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(348, "\n");
            builder.OpenElement(349, "tbody");
            foreach (var item in section.Items)
            {
                builder.OpenElement(350, "tr");
                builder.OpenElement(351, "td");
                builder.AddAttribute(352, "class", "l");
                builder.AddContent(353, item.Name);
                builder.CloseElement();
                builder.OpenElement(354, "td");
                builder.AddContent(355, item.Quantity);
                builder.CloseElement();
                if (hasRate)
                {
                    builder.OpenElement(356, "td");
                    builder.AddContent(357, item.Rate);
                    builder.CloseElement();
                }
                if (hasDiscount)
                {
                    builder.OpenElement(358, "td");
                    builder.AddAttribute(359, "class", "dbdisc");
                    builder.AddContent(360, item.Discount ?? "—");
                    builder.CloseElement();
                }
                if (hasGst)
                {
                    builder.OpenElement(361, "td");
                    builder.AddAttribute(362, "class", "dim");
                    builder.AddContent(363, item.Gst);
                    builder.CloseElement();
                }
                if (hasAmount)
                {
                    builder.OpenElement(364, "td");
                    builder.OpenElement(365, "b");
                    builder.AddContent(366, item.Amount);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        // The DetailRows blocks use bases 367, 374 and 384, each taking seven numbers (base to
        // base+6). The stock line takes 381–383 between them, so the ranges never overlap.
        if (detail.Totals.Count > 0) DetailRows(builder, 367, "dbtotals", detail.Totals);
        if (detail.Money.Count > 0) DetailRows(builder, 374, "dbmoneybox", detail.Money);
        if (detail.StockLine != null)
        {
            builder.OpenElement(381, "div");
            builder.AddAttribute(382, "class", "dbstockline");
            builder.AddContent(383, detail.StockLine);
            builder.CloseElement();
        }
        if (detail.History.Count > 0) DetailRows(builder, 384, "dbhistory", detail.History);
        // The Dr/Cr table shows when the entry has ledger lines and either the user opened the
        // accounts view or the detail puts accounts first.
        if (selected.Lines.Count > 0 && (_showLines || detail.AccountsFirst))
        {
            builder.OpenElement(391, "table");
            builder.AddAttribute(392, "class", "dblines");
            builder.AddAttribute(393, "id", "dayBookLines");
            builder.AddMarkupContent(394, "<thead><tr><th class=\"l\">Account</th><th>Debit ₹</th><th>Credit ₹</th><th class=\"l\">Note</th></tr></thead>\n");
            builder.OpenElement(395, "tbody");
            foreach (var line in selected.Lines)
            {
                builder.OpenElement(396, "tr");
                builder.OpenElement(397, "td");
                builder.AddAttribute(398, "class", "l");
                builder.AddContent(399, line.Account);
                builder.CloseElement();
                builder.OpenElement(400, "td");
                builder.AddContent(401, line.Debit > 0 ? Money(line.Debit) : "");
                builder.CloseElement();
                builder.AddMarkupContent(402, "\n");
                builder.OpenElement(403, "td");
                builder.AddContent(404, line.Credit > 0 ? Money(line.Credit) : "");
                builder.CloseElement();
                builder.OpenElement(405, "td");
                builder.AddAttribute(406, "class", "l dim");
                builder.AddContent(407, line.Narration);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(408, "\n");

        builder.OpenElement(409, "div");
        builder.AddAttribute(410, "class", "dbpanefoot");
        // Only entries that OpenTarget can open get the button. When the login cannot open that
        // screen, the button stays visible but disabled, with the reason in its title.
        if (OpenTarget(selected) is { } target)
        {
            var canOpen = CanOpen(target.Key);
            builder.OpenElement(411, "button");
            builder.AddAttribute(412, "type", "button");
            builder.AddAttribute(413, "id", "dayBookOpen");
            builder.AddAttribute(414, "class", "dbbtn");
            builder.AddAttribute(415, "disabled", !canOpen);
            builder.AddAttribute(416, "title", canOpen ? "To edit or print it" : "Your login cannot open this screen");
            builder.AddAttribute(417, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDocument(selected)));
            builder.AddContent(418, "Open ");
            builder.AddContent(419, OpenWhat(selected.Type));
            builder.AddMarkupContent(420, " ↗");
            builder.CloseElement();
        }
        // Print is offered only for a sale that is not a reversal, and it prints by the entry's
        // DocumentId.
        if (selected.Type == VoucherType.SalesInvoice && selected.Status != DayBookStatus.Cancellation)
        {
            builder.OpenElement(421, "button");
            builder.AddAttribute(422, "type", "button");
            builder.AddAttribute(423, "id", "dayBookPrint");
            builder.AddAttribute(424, "class", "dbbtn");
            builder.AddAttribute(425, "disabled", !Session.Can("SalesInvoice", PermissionAction.View));
            // Permission is checked only through the disabled state; a click hands the id straight
            // to the host.
            builder.AddAttribute(426, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host!.RequestPrintA4(selected.DocumentId)));
            builder.AddContent(427, "Print");
            builder.CloseElement();
        }
        builder.AddMarkupContent(428, "<span class=\"sp\"></span>");
        // No toggle is needed when the detail already shows accounts first, since the table is
        // then always drawn.
        if (selected.Lines.Count > 0 && !detail.AccountsFirst)
        {
            builder.OpenElement(429, "button");
            builder.AddAttribute(430, "type", "button");
            builder.AddAttribute(431, "id", "dayBookAccounts");
            builder.AddAttribute(432, "class", "dblink");
            builder.AddAttribute(433, "aria-expanded", _showLines ? "true" : "false");
            builder.AddAttribute(434, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showLines = !_showLines));
            builder.AddContent(435, _showLines ? "Hide accounts view" : "Accounts view (Dr / Cr)");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>A block of label / value rows in the detail pane: totals, money or history.</summary>
    private void DetailRows(RenderTreeBuilder builder, int seq, string cssClass, IReadOnlyList<DayBookDetailRow> rows)
    {
        // Uses seq to seq+6. Callers must space their bases at least seven apart so that two
        // blocks never share a sequence number.
        builder.OpenElement(seq, "div");
        builder.AddAttribute(seq + 1, "class", cssClass);
        foreach (var row in rows)
        {
            builder.OpenElement(seq + 2, "div");
            // The class combines "strong" for an emphasised row with the row's tone, for example
            // "strong in".
            builder.AddAttribute(seq + 3, "class", (row.Strong ? "strong" : "") + " " + row.Tone);
            builder.OpenElement(seq + 4, "span");
            builder.AddContent(seq + 5, row.Label);
            builder.CloseElement();
            builder.AddContent(seq + 6, ValueOf(row));
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    // ---------------------------------------------------------------- data loading

    private async Task Load()
    {
        // StateHasChanged runs before the await so the Loading notice renders while the fetch is
        // in flight.
        _loading = true;
        StateHasChanged();
        DayBookResult result;
        // The inputs are copied first so the request uses the values at call time, even if the
        // user changes a control during the await.
        var (from, to, filter, offset) = (_from, _to, _filter, _offset);
        // A blank or whitespace-only Find sends null and so no text filter. Otherwise the text is
        // trimmed, so "  INV12 " is sent as "INV12".
        var text = string.IsNullOrWhiteSpace(_query) ? null : _query.Trim();
        try
        {
            // The page size of 150 here must match the step used by PrevPage and NextPage.
            var run = await _runner.RunAsync(cancel => Reports.DayBook(from, to, filter, text, offset, 150, cancel));
            // An incomplete run or an empty value returns at once and leaves the current result
            // and selection as they were.
            if (!run.started || run.result is not { } loaded) return;
            result = loaded;
        }
        catch (Exception ex)
        {
            // On failure the previous page stays on screen and only the error message is added.
            _loading = false;
            _notify = Meltedex.Billing.UI.Common.UiErrorReporter.Report(ex, "Could not load the Day Book");
            return;
        }
        _loading = false;
        _result = result;
        // The offset comes from the service, so paging resumes from where the result actually
        // starts.
        _offset = result.Offset;
        // ToDictionary throws on a repeated key, so Days must hold each date once.
        _days = result.Days.ToDictionary(d => d.Date, d => d);

        // Re-resolve the remembered identity against this page, so a reload keeps the
        // selection on the same entry instead of sliding onto a neighbouring row.
        if (Find(_selectedKey) is { } hit)
        {
            // A remembered child is in Slots only while its group is expanded, so the group is
            // opened first. Otherwise keyboard travel could not find the selection.
            if (hit.Child >= 0) _expandedGroups.Add(_result.Entries[hit.Top].Date);
            SelectSlot(hit);
        }
        else
        {
            // When the remembered entry is gone, the pane closes and the first slot is selected,
            // which may be a group row, or nothing on an empty page.
            _showDetail = false;
            var slots = Slots;
            if (slots.Count == 0) Select(-1);
            else SelectSlot(slots[0]);
        }
        // A successful load clears any earlier notice.
        _notify = null;
    }

    /// <summary>Locate a remembered identity in the loaded page, at either level.</summary>
    private Slot? Find((VoucherType, int, bool)? key)
    {
        if (key is not { } found)
            return null;
        var (type, id, deleted) = found;
        for (var i = 0; i < _result.Entries.Count; i++)
        {
            var entry = _result.Entries[i];
            var children = entry.Children;
            if (children != null)
            {
                // The group's synthetic key is tried before its children. For example, a day whose
                // ticks divide to 739000 days gives (OpeningStock, −739000, false), and only that
                // group can match it.
                var group = GroupKey(entry);
                if (group == (type, id, deleted))
                    return new Slot(i, -1, true);
                for (var k = 0; k < children.Count; k++)
                    if (KeyOf(children[k]) == (type, id, deleted))
                        return new Slot(i, k, false);
            }
            else if (KeyOf(entry) == (type, id, deleted))
            {
                return new Slot(i, -1, false);
            }
        }
        return null;
    }

    /// <summary>
    /// Select one entry. A failure to read its detail keeps its place — the panel shows
    /// the entry with nothing under it, which is truthful, where a crash or a jump to
    /// another row would not be.
    /// </summary>
    private void Select(int idx, int child = -1)
    {
        // Both indexes are set first because Selected reads them to find the entry.
        _cur = idx;
        _child = child;
        var e = Selected;
        // The key is recorded before the detail read, so even a failed read keeps this entry
        // selected across reloads.
        _selectedKey = e != null ? KeyOf(e) : null;
        _detail = null;
        if (e == null) return;
        // The detail is read synchronously on each selection; an exception becomes a notice, and
        // _detail stays null.
        try { _detail = Reports.DayBookDetails(e); }
        catch (Exception ex) { _notify = Meltedex.Billing.UI.Common.UiErrorReporter.Report(ex, "Could not read this entry"); }
    }

    private async Task Pick(int idx, int child, bool open)
    {
        // Clicking the row that is already selected neither re-reads its detail nor hides an open
        // accounts view.
        if (idx != _cur || child != _child)
        {
            Select(idx, child);
            _showLines = false;
        }
        // With open false the selection still moves but the pane's open state is left alone.
        if (open) _showDetail = true;
        // Move focus to the detail pane.
        await JS.InvokeVoidAsync("dalrovioFocus", "dayBookDetail");
    }

    private async Task CloseDetail()
    {
        _showDetail = false;
        // Focus returns to the selected row by its id, so keyboard travel carries on from where it
        // was.
        await JS.InvokeVoidAsync("dalrovioFocus", CurrentRowId);
    }

    // ------------------------------------------------------------- period controls

    private async Task SetPeriod(Period period)
    {
        _period = period;
        // Week runs from Monday: ((int)DayOfWeek + 6) % 7 counts days since Monday. On a Wednesday
        // that is (3+6)%7 = 2 days back; on a Sunday it is (0+6)%7 = 6. Month starts on the 1st;
        // both end today.
        var today = DateTime.Today;
        (_from, _to) = period switch
        {
            Period.Today => (today, today),
            Period.Yesterday => (today.AddDays(-1), today.AddDays(-1)),
            Period.Week => (today.AddDays(-(((int)today.DayOfWeek + 6) % 7)), today),
            Period.Month => (new DateTime(today.Year, today.Month, 1), today),
            _ => (_from, _to)   // Dates keeps whatever the two boxes hold
        };
        // A new range always starts from its first page.
        _offset = 0;
        await Load();
    }

    private async Task ShiftDay(int days)
    {
        // Steps from _from. The arrows and Alt-hops exist only for a single day, so _from and _to
        // are equal here.
        var to = _from.AddDays(days);
        // There is no step into the future: on today, +1 returns without a reload.
        if (to > DateTime.Today) return;
        _to = _from = to;
        // The period is recomputed so the Today or Yesterday button lights up when the step lands
        // on either day.
        _period = to == DateTime.Today ? Period.Today : to == DateTime.Today.AddDays(-1) ? Period.Yesterday : Period.Dates;
        _offset = 0;
        await Load();
    }

    /// <summary>Debounced Find: wait for a pause in typing instead of one fetch per
    /// keystroke.</summary>
    private async Task SearchChanged(ChangeEventArgs e)
    {
        // The box is not bound two-way; the text is stored here and read by Load once the pause
        // has passed.
        _query = e.Value?.ToString() ?? string.Empty;
        // Cancelling the previous delay means only the last keystroke in a burst reaches Load.
        _searchDelay?.Cancel();
        var delay = _searchDelay = new CancellationTokenSource();
        // Example: typing "abc" quickly cancels the waits for "a" and "b", and "abc" loads 250 ms
        // after the last key.
        try { await Task.Delay(250, delay.Token); }
        catch (OperationCanceledException) { return; }
        // New search text always starts from the first page.
        _offset = 0;
        await Load();
    }

    private async Task KindChanged(ChangeEventArgs e)
    {
        // A value that does not parse as a DayBookFilter leaves the filter and the list unchanged.
        if (!Enum.TryParse<DayBookFilter>(e.Value?.ToString(), out var kind)) return;
        _filter = kind;
        _offset = 0;
        await Load();
    }

    private async Task PrevPage()
    {
        if (_offset == 0) return;
        // Math.Max keeps the offset from going below zero. For example, offset 300 goes to 150,
        // and offset 100 goes to 0.
        _offset = Math.Max(0, _offset - 150);
        await Load();
    }

    private async Task NextPage()
    {
        // This matches the Later button's disabled state, so PageDown past the end does nothing.
        if (_offset + _result.Entries.Count >= _result.Total) return;
        _offset += 150;
        await Load();
    }

    // ------------------------------------------------------------------- helpers

    /// <summary>One line under a row: the link, the note, or that a stock-only entry has
    /// no money entry.</summary>
    private static string? RowLine(DayBookEntry e)
    {
        // A correction with a note shows its link and note together, for example "link · note".
        if (e.Status == DayBookStatus.Replaces && e.Note != null)
            return e.Link + " · " + e.Note;
        // Otherwise the link wins when present. A stock-only entry shows "No money entry", except
        // a stock journal, which puts its note before that text. Anything else shows its note, and
        // a null result adds no second line.
        return e.Link ?? (e.StockOnly
            ? e.Type != VoucherType.StockAdjustment ? "No money entry" : e.Note + " · no money entry"
            : e.Note);
    }

    /// <summary>Amount, signed: a cancellation leaves the books as a reversing entry and is
    /// shown with the same minus.</summary>
    private static string AmountText(DayBookEntry e) =>
        e.StockOnly ? e.Quantity ?? ""
        : (e.Status == DayBookStatus.Cancellation ? "−" : "") + Money(e.Amount);

    private static string DotClass(DayBookEntry e)
    {
        // Stock-only entries take the stock dot whatever their voucher type.
        if (e.StockOnly) return "stock";
        return e.Type switch
        {
            VoucherType.SalesInvoice or VoucherType.CreditNote => "sale",
            VoucherType.Purchase or VoucherType.DebitNote => "buy",
            VoucherType.Receipt => "in",
            VoucherType.Payment or VoucherType.ExpensePayment or VoucherType.Expense => "out",
            _ => "other"
        };
    }

    /// <summary>What this entry opens into, when there is one.</summary>
    private static (string Key, DocumentTarget Target)? OpenTarget(DayBookEntry e)
    {
        // Stock-only entries have no document to open, so they get no Open button.
        if (e.StockOnly) return null;
        // The string key names the screen. It is used both for the permission check in CanOpen and
        // for the host request. Money in and out, journals and returns also pass the entry's date.
        return e.Type switch
        {
            VoucherType.SalesInvoice => ("sales", new DocumentTarget(DocumentKind.SalesInvoice, e.OpenId)),
            VoucherType.Purchase => ("purchases", new DocumentTarget(DocumentKind.PurchaseInvoice, e.OpenId)),
            VoucherType.Receipt => ("vouchers", new DocumentTarget(DocumentKind.Receipt, e.OpenId, e.Date)),
            VoucherType.Payment => ("vouchers", new DocumentTarget(DocumentKind.Payment, e.OpenId, e.Date)),
            VoucherType.Journal => ("vouchers", new DocumentTarget(DocumentKind.Journal, e.OpenId, e.Date)),
            VoucherType.CreditNote => ("returnlist", new DocumentTarget(DocumentKind.SalesReturn, e.OpenId, e.Date)),
            VoucherType.DebitNote => ("purchasereturnlist", new DocumentTarget(DocumentKind.PurchaseReturn, e.OpenId, e.Date)),
            VoucherType.Expense or VoucherType.ExpensePayment => ("expenses", new DocumentTarget(DocumentKind.Expense, e.OpenId)),
            _ => null
        };
    }

    /// <summary>
    /// The fallback covers the two expense types, the only other types that OpenTarget can open.
    /// </summary>
    private static string OpenWhat(VoucherType type) => type switch
    {
        VoucherType.SalesInvoice or VoucherType.Purchase => "bill",
        VoucherType.Receipt or VoucherType.Payment => "voucher",
        VoucherType.Journal => "journal",
        VoucherType.CreditNote or VoucherType.DebitNote => "return",
        _ => "expense"
    };

    /// <summary>
    /// The same check drives the Open button's disabled state and guards OpenDocument.
    /// </summary>
    private bool CanOpen(string key) => DashboardNavigation.CanOpen(key, Session);

    private void OpenDocument(DayBookEntry e)
    {
        // Permission is checked again at click time, so a call from outside the disabled button
        // still cannot open a screen the login lacks.
        if (OpenTarget(e) is var (key, target) && CanOpen(key))
            Host!.RequestOpenRecord(key, target);
    }

    /// <summary>
    /// Types not listed here fall back to Labels.Voucher.
    /// </summary>
    private static string TypeLabel(VoucherType type) => type switch
    {
        VoucherType.SalesInvoice => "Sale",
        VoucherType.Purchase => "Purchase",
        VoucherType.Receipt => "Money in",
        VoucherType.Payment => "Money out",
        VoucherType.ExpensePayment => "Expense paid",
        VoucherType.Expense => "Expense",
        VoucherType.CreditNote => "Sales return",
        VoucherType.DebitNote => "Purchase return",
        VoucherType.Journal => "Journal",
        VoucherType.OpeningStock => "Opening stock",
        VoucherType.StockAdjustment => "Stock",
        VoucherType.Production => "Production",
        _ => Labels.Voucher(type)
    };

    /// <summary>"1 entry" / "3 entries" — the totals strip and the day header both count.</summary>
    private static string Plural(int n, string one, string many) => n == 1 ? one : many;

    /// <summary>
    /// The request carries the period, the trimmed Find text (null when blank) and the filter name,
    /// but no paging offset.
    /// </summary>
    private void ExportExcel() => Host!.RequestExport(new SalesExportRequest(
        _from, _to,
        string.IsNullOrWhiteSpace(_query) ? null : _query.Trim(),
        _filter.ToString()));

    /// <summary>
    /// Uses DateTime.TryParse with the current culture; text that does not parse returns false and
    /// the caller ignores it.
    /// </summary>
    private static bool TryDate(ChangeEventArgs e, out DateTime d) => DateTime.TryParse(e.Value?.ToString(), out d);

    /// <summary>
    /// The page's dalrovioToggleTheme script function switches the theme; the component keeps no
    /// theme state of its own.
    /// </summary>
    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    private async Task OnKey(KeyboardEventArgs e)
    {
        // Ctrl+F moves to the find box.
        if (e.CtrlKey && (e.Key == "f" || e.Key == "F"))
        {
            await JS.InvokeVoidAsync("dalrovioFocus", "dayBookFind");
            return;
        }
        // Ctrl+E exports even while typing in Find, because it is handled before the _typing
        // check.
        if (e.CtrlKey && (e.Key == "e" || e.Key == "E")) { ExportExcel(); return; }
        // Day hops belong to a single day.
        if (e.AltKey && e.Key == "ArrowLeft" && _from == _to) { await ShiftDay(-1); return; }
        if (e.AltKey && e.Key == "ArrowRight" && _from == _to) { await ShiftDay(1); return; }
        if (_typing) return;   // keys typed into Find are not list navigation

        // Slots and the current slot are computed once per key press, from the list as it stands
        // before the move.
        var slots = Slots;
        var slot = SlotIndex(slots);
        switch (e.Key)
        {
            case "ArrowDown":
                // Moving down from no selection (slot −1) selects the first slot. Moving by arrow
                // also hides the accounts view and scrolls the new row into view.
                if (slot < slots.Count - 1) { SelectSlot(slots[slot + 1]); _showLines = false; await Reveal(); }
                break;
            case "ArrowUp":
                if (slot > 0) { SelectSlot(slots[slot - 1]); _showLines = false; await Reveal(); }
                break;
            case "Home":
                // Home and End jump to the first and last slot, counting children of expanded
                // groups.
                if (slots.Count > 0) { SelectSlot(slots[0]); await Reveal(); }
                break;
            case "End":
                if (slots.Count > 0) { SelectSlot(slots[^1]); await Reveal(); }
                break;
            case "Enter":
                // Enter on a group row expands or collapses it instead of opening a pane; Enter on
                // an entry opens its detail.
                if (GroupSelected) { PickGroup(_cur, true); break; }
                if (_cur < 0) break;
                await Pick(_cur, _child, true);
                break;
            case "Escape":
                // Escape only closes an open pane; otherwise it does nothing.
                if (!_showDetail) break;
                await CloseDetail();
                break;
            // Page keys go through the same guards as the Earlier and Later buttons.
            case "PageDown": await NextPage(); break;
            case "PageUp": await PrevPage(); break;
        }
    }

    /// <summary>
    /// Scrolls by the same id scheme as CurrentRowId, so group rows and child rows both resolve.
    /// </summary>
    private async Task Reveal() =>
        await JS.InvokeVoidAsync("dalrovioScrollIntoView", CurrentRowId);

    /// <summary>
    /// Uses en-IN grouping with two decimals, so 1234567.5 shows as ₹12,34,567.50.
    /// </summary>
    private static string Money(decimal d) => "₹" + d.ToString("N2", CultureInfo.GetCultureInfo("en-IN"));
}
