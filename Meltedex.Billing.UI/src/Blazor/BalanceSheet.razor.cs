/*
 * Shows a balance sheet for one as-on date and keeps it in step with that date. The component
 * starts from today or from a date handed over by another report. It loads the statement from the
 * report service before the first render, and reloads whenever the date box reports a date that
 * parses. Each load stores the result, works out whether the two totals agree, and sets or clears
 * the error message shown above the statement. Keyboard shortcuts work because the root div can
 * take focus and is focused after the first render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// Balance Sheet: an "As on" date bar and a two-column statement (Liabilities | Assets) with the
/// net profit or loss for the year, closing stock, column totals and a balanced check.
/// </summary>
public class BalanceSheet : ComponentBase
{
    [Parameter] public BlazorHostBridge Host { get; set; } = default!;

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ReportService Reports { get; set; } = default!;

    /// <summary>
    /// Captured from the root div so OnAfterRenderAsync can focus it; the div's tabindex of 0 is
    /// what lets it take focus and receive keydown events.
    /// </summary>
    private ElementReference _root;
    /// <summary>
    /// The as-on date used for the report, the header chip and the export request.
    /// </summary>
    private DateTime _upto = DateTime.Today;
    private BalanceSheetResult? _bs;
    /// <summary>
    /// Recomputed on every successful load from the totals in _bs, and set nowhere else.
    /// </summary>
    private bool _balanced;
    /// <summary>
    /// Null hides the notice; a failed load sets it to the text returned by the error reporter.
    /// </summary>
    private string? _notify;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app stmtapp");
        builder.AddAttribute(2, "tabindex", "0");
        // Shortcuts are handled on the root so they fire wherever focus sits inside the component.
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddElementReferenceCapture(4, r => _root = r);

        // top bar
        builder.OpenElement(5, "div"); builder.AddAttribute(6, "class", "bar");
        builder.AddMarkupContent(7, "<h1>Balance Sheet <span class=\"hi\" style=\"color:var(--dim);font-weight:500;font-size:14px\">तुलन-पत्र</span></h1>");
        builder.OpenElement(8, "span"); builder.AddAttribute(9, "class", "chip");
        builder.AddContent(10, "as on "); builder.AddContent(11, _upto.ToString("dd-MM-yyyy"));
        builder.CloseElement();
        builder.AddMarkupContent(12, "<span class=\"sp\"></span>");
        builder.OpenElement(13, "button"); builder.AddAttribute(14, "class", "tbtn");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        builder.AddMarkupContent(16, "◐");
        builder.CloseElement();
        builder.CloseElement();

        // filters
        builder.OpenElement(18, "div"); builder.AddAttribute(19, "class", "filters");
        builder.OpenElement(20, "div"); builder.AddAttribute(21, "class", "fbox");
        builder.AddMarkupContent(22, "<span class=\"lbl\">As on <span class=\"k\">F2</span></span>");
        builder.OpenComponent<DateBox>(23);
        builder.AddComponentParameter(24, "id", "asOn");
        // The date box is given ISO yyyy-MM-dd, while the chip shows dd-MM-yyyy.
        builder.AddComponentParameter(25, "Value", _upto.ToString("yyyy-MM-dd"));
        builder.AddComponentParameter(26, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            // Text that does not parse leaves both the date and the statement as they were.
            if (DateTime.TryParse(e.Value?.ToString(), out var d)) { _upto = d; Load(); }
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(27, "<span class=\"sp\" style=\"flex:1\"></span>");
        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "id", "balanceSheetExcel");
        builder.AddAttribute(30, "class", "tb");
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportExcel));
        builder.AddMarkupContent(32, "<kbd>Ctrl+E</kbd> Excel");
        builder.CloseElement();
        builder.CloseElement();

        if (_notify != null)
        {
            builder.OpenElement(33, "div"); builder.AddAttribute(34, "class", "notify");
            builder.AddContent(35, _notify);
            builder.CloseElement();
        }

        builder.OpenElement(36, "div"); builder.AddAttribute(37, "class", "stmtwrap");
        // Nothing is drawn inside the wrapper until a load has succeeded at least once.
        if (_bs != null)
        {
            builder.OpenElement(38, "div"); builder.AddAttribute(39, "class", "stmt");

            // liabilities
            builder.OpenElement(40, "div"); builder.AddAttribute(41, "class", "col");
            builder.AddMarkupContent(42, "<div class=\"cohead\">Liabilities <span class=\"hi\">देनदारियाँ</span></div>");
            // Each row builds its own fragment with its own sequence numbers, so reusing one
            // number inside the loop is enough here.
            foreach (var l in _bs.Liabilities) builder.AddContent(43, Row(l.Name, l.Amount));
            // Profit appears on the liabilities side only when positive, so a zero result shows
            // neither a profit row nor a loss row.
            if (_bs.ReportedNetProfit > 0) builder.AddContent(44, Row("Net profit (this year) · इस साल का लाभ", _bs.ReportedNetProfit));
            builder.OpenElement(45, "div"); builder.AddAttribute(46, "class", "cofoot");
            builder.AddMarkupContent(47, "<span>Total</span>");
            builder.OpenElement(48, "b"); builder.AddContent(49, Money(_bs.TotalLiabilities)); builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // assets
            builder.OpenElement(51, "div"); builder.AddAttribute(52, "class", "col");
            builder.AddMarkupContent(53, "<div class=\"cohead\">Assets <span class=\"hi\">संपत्तियाँ</span></div>");
            foreach (var a in _bs.Assets) builder.AddContent(54, Row(a.Name, a.Amount));
            builder.AddContent(55, Row("Closing stock", _bs.ClosingStock));
            if (_bs.NetLoss > 0) builder.AddContent(56, Row("Net loss (this year) · इस साल की हानि", _bs.NetLoss));
            builder.OpenElement(57, "div"); builder.AddAttribute(58, "class", "cofoot");
            builder.AddMarkupContent(59, "<span>Total</span>");
            builder.OpenElement(60, "b"); builder.AddContent(61, Money(_bs.TotalAssets)); builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // balance check
            builder.OpenElement(62, "div"); builder.AddAttribute(63, "class", "stmtsum");
            builder.OpenElement(64, "div"); builder.AddAttribute(65, "class", "ssrow big " + (_balanced ? "profit" : "loss"));
            builder.OpenElement(66, "span");
            builder.AddContent(67, _balanced ? "Balanced ✓ — Assets = Liabilities" : "NOT balanced — investigate");
            builder.CloseElement();
            builder.OpenElement(69, "b");
            builder.AddContent(70, Money(_bs.TotalAssets));
            // When unbalanced both totals are shown, assets first, e.g. "₹5,00,000.00 vs
            // ₹4,99,990.00".
            builder.AddContent(71, _balanced ? "" : " vs " + Money(_bs.TotalLiabilities));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // The handoff's second item, the end of the period, becomes the as-on date; without a
        // handoff the date stays today.
        var p = ReportPeriodHandoff.Take("balancesheet");      // cross-report handoff
        if (p is { } range) _upto = range.Item2;
        Load();
    }

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Only on the first render, so later re-renders do not pull focus away from the date box.
        if (first) await _root.FocusAsync();
    }

    private void Load()
    {
        try
        {
            // If this call throws, _bs and _balanced keep their previous values and the old
            // statement stays on screen under the error notice.
            _bs = Reports.BalanceSheet(_upto);
            // A difference under half a paisa counts as balanced: 1000.004 against 1000.00 differs
            // by 0.004 and passes, while a 0.01 gap fails.
            _balanced = Math.Abs(_bs.TotalAssets - _bs.TotalLiabilities) < 0.005m;
            _notify = null;
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not load the Balance Sheet"); }
    }

    private RenderFragment Row(string name, decimal amt) => builder =>
    {
        builder.OpenElement(0, "div"); builder.AddAttribute(1, "class", "srow");
        builder.OpenElement(2, "span"); builder.AddContent(3, name); builder.CloseElement();
        builder.OpenElement(4, "b"); builder.AddContent(5, Money(amt)); builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Does nothing until a statement has loaded; the request runs from DateTime.MinValue up to the
    /// as-on date under the "balance-sheet" kind.
    /// </summary>
    private void ExportExcel() { if (_bs != null) Host.RequestExport(new SalesExportRequest(DateTime.MinValue, _upto, null, "balance-sheet")); }
    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");
    private async Task FocusDate() => await JS.InvokeVoidAsync("dalrovioFocus", "asOn");

    private async Task OnKey(KeyboardEventArgs e)
    {
        // Both letter cases are accepted, so Ctrl+E also works with Caps Lock on.
        if (e.CtrlKey && e.Key is "e" or "E") { ExportExcel(); return; }
        if (e.Key == "F2") await FocusDate();
    }

    /// <summary>
    /// Formats the absolute value with Indian digit grouping and puts the sign before the rupee
    /// sign, so -123456.7 becomes "-₹1,23,456.70".
    /// </summary>
    private static string Money(decimal d) => (d < 0 ? "-₹" : "₹") + Math.Abs(d).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("en-IN"));
}
