/*
 * Renders a Profit & Loss report as on one date, building the render tree in code. OnInitialized
 * picks the date (a handoff value or today) and calls Load. Load asks ReportService for a
 * ProfitLossResult, keeping it in _pl or putting an error text in _notify. BuildRenderTree then
 * draws the header, the date filter, any notice and, when _pl is set, the two columns and the
 * trading summary. The date box, Ctrl+E and F2 all drive the same state, and export is passed to
 * the host bridge.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>Profit &amp; Loss report: recorded income and expenses side by
/// side, followed by the trading summary and the net result, with Excel
/// export in the filter bar.</summary>
public class ProfitLoss : ComponentBase
{
    [Parameter] public BlazorHostBridge? Host { get; set; }
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ReportService Reports { get; set; } = null!;

    /// <summary>
    /// The single report date. It is shown as dd-MM-yyyy in the header chip but handed to DateBox
    /// as yyyy-MM-dd, and only a date that parses replaces it.
    /// </summary>
    private DateTime _upto = DateTime.Today;
    private ElementReference _root;
    /// <summary>
    /// Stays null until a load succeeds. While it is null the statement wrapper renders empty and
    /// Excel export does nothing. A failed reload keeps the last good result on screen.
    /// </summary>
    private ProfitLossResult? _pl;
    /// <summary>
    /// Error text from the last failed load. The next successful load clears it, and the notice div
    /// is drawn only while it is non-null.
    /// </summary>
    private string? _notify;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // Sequence numbers are fixed literals so Blazor can match elements between renders. They
        // must stay unique and in order within this method, even when branches skip some.
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "app stmtapp");
        // The tabindex makes the div focusable, so its onkeydown handler receives the Ctrl+E and
        // F2 shortcuts.
        b.AddAttribute(2, "tabindex", "0");
        b.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        b.AddElementReferenceCapture(4, r => _root = r);

        b.OpenElement(5, "div"); b.AddAttribute(6, "class", "bar");
        b.AddMarkupContent(7, "<h1>Profit &amp; Loss <span class=\"hi\" style=\"color:var(--dim);font-weight:500;font-size:14px\">लाभ-हानि</span></h1>\r\n    ");
        b.OpenElement(8, "span"); b.AddAttribute(9, "class", "chip");
        b.AddContent(10, "as on ");
        b.AddContent(11, _upto.ToString("dd-MM-yyyy"));
        b.CloseElement();
        b.AddMarkupContent(12, "\r\n    <span class=\"sp\"></span>\r\n    ");
        b.OpenElement(13, "button"); b.AddAttribute(14, "class", "tbtn");
        b.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        b.AddMarkupContent(16, "◐");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(17, "\r\n\r\n  ");

        b.OpenElement(18, "div"); b.AddAttribute(19, "class", "filters");
        b.OpenElement(20, "div"); b.AddAttribute(21, "class", "fbox");
        b.AddMarkupContent(22, "<span class=\"lbl\">As on <span class=\"k\">F2</span></span>\r\n      ");
        b.OpenComponent<DateBox>(23);
        b.AddComponentParameter(24, "id", "asOn");
        // The date box gets the ISO form of the date. The id asOn is the one FocusDate targets.
        b.AddComponentParameter(25, "Value", _upto.ToString("yyyy-MM-dd"));
        b.AddComponentParameter(26, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
        {
            // Input that does not parse, such as an empty box, is ignored: the date and the shown
            // report stay as they were and no reload happens.
            if (DateTime.TryParse(e.Value?.ToString(), out var d)) { _upto = d; Load(); }
        }));
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(27, "\r\n    <span class=\"sp\" style=\"flex:1\"></span>\r\n    ");
        b.OpenElement(28, "button");
        b.AddAttribute(29, "id", "profitLossExcel");
        b.AddAttribute(30, "class", "tb");
        b.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportExcel));
        b.AddMarkupContent(32, "<kbd>Ctrl+E</kbd> Excel");
        b.CloseElement();
        b.CloseElement();

        if (_notify is not null)
        {
            b.OpenElement(33, "div"); b.AddAttribute(34, "class", "notify");
            b.AddContent(35, _notify);
            b.CloseElement();
        }

        b.OpenElement(36, "div"); b.AddAttribute(37, "class", "stmtwrap");
        if (_pl is not null)
        {
            b.OpenElement(38, "div"); b.AddAttribute(39, "class", "stmt");

            b.OpenElement(40, "div"); b.AddAttribute(41, "class", "col");
            b.AddMarkupContent(42, "<div class=\"cohead\">Recorded income <span class=\"hi\">दर्ज आय</span></div>");
            // Every income row reuses sequence 43 because Row returns a fragment with its own
            // numbering.
            foreach (var inc in _pl.Incomes) b.AddContent(43, Row(inc.Name, inc.Amount));
            b.OpenElement(44, "div"); b.AddAttribute(45, "class", "cofoot");
            b.AddMarkupContent(46, "<span>Income before stock adjustment</span>");
            // The footer sums the listed income rows here instead of reading a total from the
            // result.
            b.OpenElement(47, "b"); b.AddContent(48, Money(_pl.Incomes.Sum(x => x.Amount))); b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(49, "\r\n          ");

            b.OpenElement(50, "div"); b.AddAttribute(51, "class", "col");
            b.AddMarkupContent(52, "<div class=\"cohead\">Expenses <span class=\"hi\">व्यय</span></div>");
            foreach (var exp in _pl.Expenses) b.AddContent(53, Row(exp.Name, exp.Amount));
            b.OpenElement(54, "div"); b.AddAttribute(55, "class", "cofoot");
            b.AddMarkupContent(56, "<span>Total expenses</span>");
            b.OpenElement(57, "b"); b.AddContent(58, Money(_pl.TotalExpense)); b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(59, "div"); b.AddAttribute(60, "class", "stmtsum");
            b.OpenElement(61, "div"); b.AddAttribute(62, "class", "ssrow");
            b.AddMarkupContent(63, "<span>Net sales <span class=\"hi\">कुल बिक्री</span></span>");
            b.OpenElement(64, "b"); b.AddContent(65, Money(_pl.TradingIncome)); b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(66, "\r\n          ");
            b.OpenElement(67, "div"); b.AddAttribute(68, "class", "ssrow");
            b.AddMarkupContent(69, "<span>Purchase + direct cost <span class=\"hi\">खरीद और सीधा खर्च</span></span>");
            b.OpenElement(70, "b"); b.AddContent(71, Money(_pl.TradingExpense)); b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(72, "\r\n          ");
            b.OpenElement(73, "div"); b.AddAttribute(74, "class", "ssrow");
            b.AddMarkupContent(75, "<span>Stock still on hand <span class=\"hi\">बचा हुआ स्टॉक</span>\r\n              <small class=\"dim\">— cost adjustment, not sales income · यह बिक्री की आय नहीं है</small></span>\r\n            ");
            b.OpenElement(76, "b"); b.AddContent(77, Money(_pl.ClosingStock)); b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(78, "\r\n          ");
            b.OpenElement(79, "div"); b.AddAttribute(80, "class", "ssrow");
            b.AddMarkupContent(81, "<span>Gross profit <span class=\"hi\">सकल लाभ</span></span>");
            b.OpenElement(82, "b"); b.AddContent(83, Money(_pl.GrossProfit)); b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(84, "\r\n          ");
            // Zero counts as a profit, so a break-even result shows "Net Profit" with ₹0.00.
            var isProfit = _pl.NetProfit >= 0m;
            b.OpenElement(85, "div"); b.AddAttribute(86, "class", "ssrow big " + (isProfit ? "profit" : "loss"));
            b.OpenElement(87, "span");
            b.AddContent(88, isProfit ? "Net Profit · शुद्ध लाभ" : "Net Loss · शुद्ध हानि");
            b.CloseElement();
            b.AddMarkupContent(89, "\r\n            ");
            // The sign lives in the label and the class, so the amount is shown unsigned: a
            // NetProfit of -2500 shows "Net Loss" with ₹2,500.00.
            b.OpenElement(90, "b"); b.AddContent(91, Money(Math.Abs(_pl.NetProfit))); b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    }

    protected override void OnInitialized()
    {
        // When the handoff keyed "pnl" yields a pair, its second value becomes the as-on date and
        // the first is discarded. Otherwise the date stays at today.
        if (ReportPeriodHandoff.Take("pnl") is var (_, u)) _upto = u;
        Load();
    }

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Focus goes to the root only on the first render, so keyboard shortcuts work at once
        // without moving focus on later renders.
        if (first) await _root.FocusAsync();
    }

    private void Load()
    {
        // _notify is cleared only after the report call returns, so a thrown error leaves _pl
        // untouched.
        try { _pl = Reports.ProfitAndLoss(_upto); _notify = null; }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not load the P&L"); }
    }

    /// <summary>
    /// Sequence numbers restart at 0 inside this fragment, because each fragment is numbered
    /// separately.
    /// </summary>
    private RenderFragment Row(string name, decimal amt) => b =>
    {
        b.OpenElement(0, "div"); b.AddAttribute(1, "class", "srow");
        b.OpenElement(2, "span"); b.AddContent(3, name); b.CloseElement();
        b.OpenElement(4, "b"); b.AddContent(5, Money(amt)); b.CloseElement();
        b.CloseElement();
    };

    private void ExportExcel()
    {
        // Nothing is exported until a report has loaded.
        if (_pl is null) return;
        // Only the end date and the "profit-loss" kind are filled in, and the start date is left
        // at default.
        Host!.RequestExport(new SalesExportRequest(
            default, _upto, null, "profit-loss", null, null, null, null, null));
    }

    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");
    private async Task FocusDate() => await JS.InvokeVoidAsync("dalrovioFocus", "asOn");

    private async Task OnKey(KeyboardEventArgs e)
    {
        // The pattern accepts either case of e. Export returns before the F2 check.
        if (e.CtrlKey && e.Key is "e" or "E") { ExportExcel(); return; }
        if (e.Key == "F2") await FocusDate();
    }

    /// <summary>
    /// Formats with Indian digit grouping from en-IN, two decimals, and the minus placed before the
    /// rupee sign: -1234567.5 becomes -₹12,34,567.50.
    /// </summary>
    private static string Money(decimal d) => (d < 0 ? "-₹" : "₹") + Math.Abs(d).ToString("N2", CultureInfo.GetCultureInfo("en-IN"));
}
