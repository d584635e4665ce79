/*
 * Builds the reports hub's render tree by hand: a bar with period buttons, date boxes or a range
 * chip, a Find box and a theme button; then the report rows; then a Download all strip. The period
 * lives in _from and _to. SetPeriod or SetDate sets them, and every View, Excel and pack action
 * reads them. The list is rebuilt on each render from Shown, which asks ReportCatalog using the
 * host menu keys, the company's GST scheme and the bank entries read once in OnInitialized.
 * Visible then narrows that list by the Find text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Forms.Reports;

namespace Meltedex.Billing.UI.Blazor;

// Reports hub inside the shell. Reports are listed by group, filtered by the menu's keys, the company's GST scheme and the Find box;
// a group left empty is not drawn. Opening a report hands its period over through ReportPeriodHandoff and Host.OpenMenuItem.

public class ReportsHub : ComponentBase
{
    [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = null!;
    [Inject] private AppSession Session { get; set; } = null!;
    /// <summary>
    /// Host supplies Menu, OpenMenuItem, RequestExcel and RequestPack. Menu is read on every
    /// render, so the shown reports and their fallback titles follow whatever menu the host
    /// currently gives.
    /// </summary>
    [Parameter, EditorRequired] public ReportsBridge Host { get; set; } = null!;

    // Reports_* catalogue keys are resolved in the current language.
    private static string L(string key) => Common.UiLocalizer.Bilingual(key, "Reports");
    /// <summary>
    /// Invariant culture keeps the month abbreviations the same whatever the machine's culture. The
    /// range chip and the as-on column both use this format.
    /// </summary>
    private static string Day(DateTime d) => d.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Holds one of the Periods keys. Any key SetPeriod does not recognise falls to the same range
    /// as "month".
    /// </summary>
    private string _period = "month";
    /// <summary>
    /// Both ends are date-only values and the range includes both. They stay default until
    /// OnInitialized calls SetPeriod.
    /// </summary>
    private DateTime _from;
    private DateTime _to;
    private string _query = "";
    /// <summary>
    /// Set only in OnInitialized. If listing bank accounts throws, it stays false and the add-bank
    /// row never appears.
    /// </summary>
    private bool _noBank;
    // A company with no bank account yet gets a row under Money offering to add one.
    private const string BankHintTitle = "Bank statement";
    private const string BankHintText = "Add a bank account to see its statement here";
    // Bank accounts are read once, when the hub is initialised.
    private IReadOnlyList<ReportEntry> _banks = Array.Empty<ReportEntry>();
    // The hub's own key map: Esc clears the Find box; Ctrl+F moves to the Find box.
    private ElementReference _root;
    /// <summary>
    /// Focusing the root div on the first render lets its onkeydown handler receive Esc and Ctrl+F
    /// before the user clicks anything. The tabindex of 0 below is what makes the div focusable.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first) { if (first) await _root.FocusAsync(); }
    private static readonly (string Key, string Label)[] Periods =
    {
        ("today", "Today"), ("month", "This month"), ("lastmonth", "Last month"), ("year", "This year"), ("dates", "Dates…"),
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app rephub");
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddElementReferenceCapture(4, value => _root = value);

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bar");
        builder.AddMarkupContent(7, "<h1>Reports</h1>\r\n    ");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "slicer");
        builder.AddAttribute(10, "role", "group");
        builder.AddAttribute(11, "aria-label", "Period");
        // Each iteration declares its own key, so each button's lambda calls SetPeriod with that
        // button's key rather than the last one.
        foreach (var (key, label) in Periods)
        {
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "id", "repPeriod-" + key);
            // The "on" class marks the active period's button.
            builder.AddAttribute(15, "class", _period == key ? "on" : "");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPeriod(key)));
            builder.AddContent(17, label);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Editable date boxes appear only in "dates" mode. Every other period shows its computed
        // range as a read-only chip.
        if (_period == "dates")
        {
            builder.OpenComponent<DateBox>(18);
            builder.AddComponentParameter(19, "id", "repFrom");
            // Dates go to DateBox as yyyy-MM-dd text, and SetDate parses the returned text with
            // the invariant culture.
            builder.AddComponentParameter(20, "Value", _from.ToString("yyyy-MM-dd"));
            builder.AddComponentParameter(21, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetDate(e, true)));
            builder.CloseComponent();
            builder.AddMarkupContent(22, "\r\n      ");
            builder.AddMarkupContent(23, "<span class=\"dim\">to</span>\r\n      ");
            builder.OpenComponent<DateBox>(24);
            builder.AddComponentParameter(25, "id", "repTo");
            builder.AddComponentParameter(26, "Value", _to.ToString("yyyy-MM-dd"));
            builder.AddComponentParameter(27, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetDate(e, false)));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "chip");
            builder.AddAttribute(30, "id", "repRange");
            builder.AddContent(31, Day(_from));
            // A single-day range, such as "today", shows one date instead of a from–to pair.
            builder.AddContent(32, _from == _to ? "" : " – " + Day(_to));
            builder.CloseElement();
        }

        builder.OpenElement(33, "input");
        builder.AddAttribute(34, "id", "repFind");
        builder.AddAttribute(35, "class", "repfind");
        builder.AddAttribute(36, "placeholder", "Find a report (Ctrl+F)");
        builder.AddAttribute(37, "value", _query);
        builder.AddAttribute(38, "autocomplete", "off");
        // _query is updated on every keystroke, and the event re-renders the hub, so the list
        // filters as the user types.
        builder.AddAttribute(39, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _query = e.Value?.ToString() ?? string.Empty));
        builder.CloseElement();
        builder.AddMarkupContent(40, "\r\n    <span class=\"sp\"></span>\r\n    ");
        builder.OpenElement(41, "button");
        builder.AddAttribute(42, "class", "tbtn");
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        builder.AddMarkupContent(44, "◐");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(45, "\r\n\r\n  ");

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "repscroll");
        // Only the date boxes can set _from after _to. In that case this notice appears, and the
        // View, Excel and pack buttons below are disabled.
        if (_from > _to)
        {
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "notify");
            builder.AddContent(50, L("Reports_BadDates"));
            builder.CloseElement();
        }

        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "replist");
        foreach (var (group, groupLabel) in ReportCatalog.Groups)
        {
            // Visible is evaluated again for each group, and each evaluation reruns
            // ReportCatalog.Shown and the Find filter.
            var rows = Visible.Where(e => e.Group == group).ToList();
            var bankHint = group == "money" && ShowBankHint;
            // A group with no matching rows is skipped, except Money when the add-bank row is due;
            // Money is then drawn with only that row.
            if (rows.Count == 0 && !bankHint) continue;

            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "repgroup");
            // Labels that begin with Reports_ are catalogue keys and are localised; any other
            // label is shown as written.
            builder.AddContent(55, groupLabel.StartsWith("Reports_", StringComparison.Ordinal) ? L(groupLabel) : groupLabel);
            builder.CloseElement();

            foreach (var entry in rows)
            {
                builder.OpenElement(56, "div");
                builder.AddAttribute(57, "class", "reprow");
                builder.AddAttribute(58, "id", "rep-" + entry.Id);
                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "repname");
                builder.OpenElement(61, "b");
                builder.AddContent(62, Title(entry));
                builder.CloseElement();
                builder.OpenElement(63, "span");
                builder.AddAttribute(64, "class", "rephint");
                builder.AddContent(65, Hint(entry));
                builder.CloseElement();
                // An entry with no Write cannot be exported. It gets a note, using its own
                // ScreenOnlyKey or else the shared on-screen text.
                if (entry.Write is null)
                {
                    builder.OpenElement(66, "span");
                    builder.AddAttribute(67, "class", "repnote");
                    builder.AddContent(68, L(entry.ScreenOnlyKey ?? "Reports_ExcelOnScreen"));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(69, "\r\n            ");
                builder.OpenElement(70, "span");
                builder.AddAttribute(71, "class", "repwhen");
                builder.AddContent(72, When(entry));
                builder.CloseElement();
                builder.AddMarkupContent(73, "\r\n            ");
                builder.OpenElement(74, "button");
                builder.AddAttribute(75, "type", "button");
                builder.AddAttribute(76, "class", "tb repview");
                builder.AddAttribute(77, "id", "repView-" + entry.Id);
                // A false value leaves the disabled attribute out of the rendered button.
                builder.AddAttribute(78, "disabled", _from > _to);
                builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => View(entry)));
                builder.AddContent(80, "View");
                builder.CloseElement();
                if (entry.Write is not null)
                {
                    builder.OpenElement(81, "button");
                    builder.AddAttribute(82, "type", "button");
                    builder.AddAttribute(83, "class", "tb repexcel");
                    builder.AddAttribute(84, "id", "repExcel-" + entry.Id);
                    builder.AddAttribute(85, "disabled", _from > _to);
                    // The export request passes the current range to the host, with both ends
                    // included.
                    builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.RequestExcel(entry.Id, _from, _to)));
                    builder.AddMarkupContent(87, "⤓ Excel");
                    builder.CloseElement();
                }
                else
                {
                    // The empty placeholder takes the Excel button's place so the row's columns
                    // stay aligned.
                    builder.AddMarkupContent(88, "<span class=\"repnoexcel\" aria-hidden=\"true\"></span>");
                }
                builder.CloseElement();
                // The add-bank row sits right after the cash book row when that row is visible. If
                // Find hides the cash book but matches the hint, the check below adds the row at
                // the end of Money. For example, a query of "statement" can match the hint while
                // the cash book title does not.
                if (entry.Id == "cashbook" && bankHint) builder.AddContent(89, BankHintRow);
            }
            if (bankHint && !rows.Any(r => r.Id == "cashbook")) builder.AddContent(90, BankHintRow);
        }
        // The empty message appears only when no report row and no add-bank row are drawn.
        if (!Visible.Any() && !ShowBankHint)
        {
            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "empty");
            builder.AddContent(93, L("Reports_NoMatch"));
            builder.CloseElement();
        }
        builder.CloseElement();

        // This check uses Shown, not Visible, so typing in Find never hides the Download all
        // strip.
        if (Shown.Any(e => e.InPack))
        {
            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "reppack");
            builder.AddAttribute(96, "id", "repPack");
            builder.OpenElement(97, "div");
            builder.OpenElement(98, "b");
            builder.AddContent(99, L("Reports_PackTitle"));
            builder.CloseElement();
            builder.OpenElement(100, "span");
            builder.AddContent(101, L("Reports_PackHint"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(102, "\r\n        ");
            builder.OpenElement(103, "button");
            builder.AddAttribute(104, "type", "button");
            builder.AddAttribute(105, "class", "tb repexcel");
            builder.AddAttribute(106, "id", "repPackButton");
            builder.AddAttribute(107, "disabled", _from > _to);
            builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.RequestPack(_from, _to)));
            builder.AddMarkupContent(109, "⤓ Download all");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void SetPeriod(string key)
    {
        var today = DateTime.Today;
        // Without a session financial year, the year starts on 1 April. From January to March that
        // is 1 April of the previous calendar year; otherwise it is 1 April of this year.
        var yearStart = Session.CurrentFinancialYear?.StartDate ?? new DateTime(today.Month >= 4 ? today.Year : today.Year - 1, 4, 1);
        var firstOfThisMonth = new DateTime(today.Year, today.Month, 1);
        (_from, _to) = key switch
        {
            "today"     => (today, today),
            "lastmonth" => (firstOfThisMonth.AddMonths(-1), firstOfThisMonth.AddDays(-1)),
            "year"      => (yearStart, today),
            // Keeps dates that had already been chosen.
            "dates"     => _period == "dates" ? (_from, _to) : (_from == default ? firstOfThisMonth : _from, _to == default ? today : _to),
            _           => (firstOfThisMonth, today),
        };
        // This assignment must come after the switch, because the "dates" arm compares against the
        // previous _period.
        _period = key;
    }

    private void SetDate(ChangeEventArgs e, bool from)
    {
        // Empty or unparsable input is ignored, so the previous date stays. .Date drops any time
        // part.
        if (!DateTime.TryParse(e.Value?.ToString(), System.Globalization.CultureInfo.InvariantCulture, out var date)) return;
        if (from) _from = date.Date; else _to = date.Date;
    }

    // The toolbar's theme button at the right of the bar.
    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    protected override void OnInitialized()
    {
        // Setting the month range first gives _from and _to values before the first render, even
        // if the bank lookup below fails.
        SetPeriod("month");
        try
        {
            // A failure here is reported, and the hub still renders, just without bank entries or
            // the add-bank row.
            _banks = ReportCatalog.BankEntries();
            _noBank = ReportCatalog.NoBankYet(_banks);
        }
        catch (Exception ex) { Common.UiErrorReporter.Report(ex, "Could not list bank accounts for Reports"); }
    }

    /// <summary>
    /// The add-bank row shows only when there is no bank yet, the cash book report is in Shown, and
    /// the Find box is empty or its trimmed text appears anywhere in the hint's title and text
    /// together.
    /// </summary>
    private bool ShowBankHint => _noBank && Shown.Any(e => e.Id == "cashbook")
        && (string.IsNullOrWhiteSpace(_query) || (BankHintTitle + " " + BankHintText).Contains(_query.Trim(), StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Sequence numbers 110 and up keep this fragment's frames apart from the main tree's.
    /// </summary>
    private RenderFragment BankHintRow => builder =>
    {
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "reprow repaddbank");
        builder.AddAttribute(112, "id", "repAddBank");
        builder.OpenElement(113, "div");
        builder.AddAttribute(114, "class", "repname");
        builder.OpenElement(115, "b");
        builder.AddContent(116, BankHintTitle);
        builder.CloseElement();
        builder.OpenElement(117, "span");
        builder.AddAttribute(118, "class", "rephint");
        builder.AddContent(119, BankHintText);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(120, "\r\n          <span class=\"repwhen\"></span>\r\n          ");
        builder.OpenElement(121, "button");
        builder.AddAttribute(122, "type", "button");
        builder.AddAttribute(123, "class", "tb repadd");
        builder.AddAttribute(124, "id", "repAddBankButton");
        builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddBank));
        builder.AddContent(126, "+ Add bank account");
        builder.CloseElement();
        builder.AddMarkupContent(127, "\r\n          <span class=\"repnoexcel\" aria-hidden=\"true\"></span>");
        builder.CloseElement();
    };

    // Bank accounts sit under Money, so the cash book screen opens straight into a fresh account form.
    private void AddBank() { Common.ReportPeriodHandoff.Set("cashbook", _from, _to, "newbank"); Host.OpenMenuItem?.Invoke("cashbook"); }

    /// <summary>
    /// This is recomputed on every access, so it reflects the host's current menu and the company's
    /// current GST scheme.
    /// </summary>
    private IReadOnlyList<ReportEntry> Shown => ReportCatalog.Shown(Host.Menu.Select(m => m.Key), Session.CurrentCompany?.GstScheme, _banks);

    /// <summary>
    /// Literal hint text wins over the localised HintKey.
    /// </summary>
    private string Hint(ReportEntry entry) => entry.HintText ?? L(entry.HintKey);

    private IEnumerable<ReportEntry> Visible => string.IsNullOrWhiteSpace(_query)
        ? Shown
        : Shown.Where(e => Title(e).Contains(_query.Trim(), StringComparison.OrdinalIgnoreCase) || Hint(e).Contains(_query.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The title falls back in this order: TitleText, then the localised TitleKey, then the label
    /// of the menu item matching MenuKey, then the entry's Id.
    /// </summary>
    private string Title(ReportEntry entry) => entry.TitleText
        ?? (entry.TitleKey is null ? Host.Menu.FirstOrDefault(m => m.Key == entry.MenuKey)?.Label ?? entry.Id : L(entry.TitleKey));

    /// <summary>
    /// Now reports read "Today", AsOn reports show the range's end date, and any other kind leaves
    /// the column blank.
    /// </summary>
    private string When(ReportEntry entry) => entry.Time switch
    {
        ReportTime.Now => "Today",
        ReportTime.AsOn => Day(_to),
        _ => "",
    };

    // Hands the chosen period to the report's screen, then opens it.
    private void View(ReportEntry entry)
    {
        // This repeats the disabled-button rule, so an inverted range never reaches the handoff.
        if (_from > _to) return;
        // A bank entry's Id carries a five-character "bank:" prefix, which is dropped to name a
        // ledger view; for example, "bank:X" becomes "ledger:X". Other entries pass their own
        // ScreenView.
        Common.ReportPeriodHandoff.Set(entry.MenuKey, _from, _to, entry.Id.StartsWith("bank:", StringComparison.Ordinal) ? "ledger:" + entry.Id[5..] : entry.ScreenView);
        Host.OpenMenuItem?.Invoke(entry.MenuKey);
    }

    private async Task OnKey(KeyboardEventArgs e)
    {
        // Ctrl+F moves focus to the Find input through a script call by element id. Esc with an
        // empty Find box does nothing.
        if (e.CtrlKey && e.Key is "f" or "F") await JS.InvokeVoidAsync("dalrovioFocus", "repFind");
        else if (e.Key == "Escape" && _query.Length > 0) _query = "";
    }
}
