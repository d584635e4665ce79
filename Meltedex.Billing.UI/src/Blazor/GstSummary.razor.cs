/*
 * Shows a GST working register for one period and recomputes it whenever the period or the
 * sales/purchases side changes. OnInitialized sets a default period, lets a period carried in from
 * another report replace it, and calls Load. Load branches on the current company's GST scheme and
 * fills _rows, _composition, _net and _notify. BuildRenderTree reads only those fields plus the
 * scheme. The date boxes, the Sales/Purchases buttons and the non-regular export paths all call
 * Load again, and Blazor re-renders after each event handler. The export buttons and Ctrl+E only
 * pass the period and a format string to the host bridge.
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
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// GST Summary — the working register behind a GST filing for a period. A regular registrant sees
/// it in two modes, Outward (taxable sales by HSN/SAC) and Inward (the taxable purchases feeding
/// ITC), together with the GSTR-3B net of both sides; a composition registrant sees the levy
/// summary instead.
/// </summary>
public class GstSummary : ComponentBase
{
	/// <summary>
	/// Used for the two page-script calls: the theme toggle and focusing the From box by element
	/// id.
	/// </summary>
	[Inject] private IJSRuntime JS { get; set; } = default!;
	/// <summary>
	/// Filled by AddElementReferenceCapture during rendering, so it is usable only after the first
	/// render; that is why focusing happens in OnAfterRenderAsync.
	/// </summary>
	private ElementReference _root;
	[Inject] private AppSession Session { get; set; } = default!;
	[Inject] private ReportService Reports { get; set; } = default!;

	/// <summary>The host bridge that carries the export requests.</summary>
	[Parameter] public BlazorHostBridge Host { get; set; } = default!;

	/// <summary>
	/// Load always assigns a fresh list rather than clearing this one, and leaves it empty for
	/// composition and unregistered firms.
	/// </summary>
	private List<GstSummaryRow> _rows = new();
	private List<CompositionSummaryRow> _composition = new();

	/// <summary>
	/// Default period is month-to-date: from day 1 of the current month through today. A
	/// composition firm replaces it with the last full quarter.
	/// </summary>
	private DateTime _from = new(DateTime.Today.Year, DateTime.Today.Month, 1);
	private DateTime _to = DateTime.Today;
	private bool _outward = true;
	/// <summary>
	/// Null hides the net GST strip; only the regular branch of Load assigns a result.
	/// </summary>
	private ReportService.Gstr3BResult? _net;  // computed on load for a regular registrant

	// The schemes share this screen but not the computation: a regular registrant gets the
	// outward/inward rate breakdown plus net GST; a composition registrant is taxed at the flat
	// levy on turnover (so the rate breakdown would be spurious) and makes no net-GST calculation
	// at all. That leaves no useful summary for "unregistered" (nothing to tally), so that
	// scheme shows a plain note instead.
	private bool IsRegular => Session.CurrentCompany?.GstScheme == GstScheme.Regular;
	private bool IsComposition => Session.CurrentCompany?.GstScheme == GstScheme.Composition;

	/// <summary>
	/// With no composition rows, the label falls back to the company's own configured category.
	/// With one row, it uses that row's category. With two or more, it shows a review prompt
	/// instead of choosing one.
	/// </summary>
	private string CompositionCategoryLabel => _composition.Count switch
	{
		0 => CompositionTaxPolicy.Label(Session.CurrentCompany!.CompositionCategory),
		1 => CompositionTaxPolicy.Label(_composition[0].Category),
		_ => "Multiple category snapshots — review scheme-change periods"
	};
	/// <summary>
	/// Shown above the tables when non-null. Load sets it for unregistered and composition firms
	/// and on a load failure, and clears it after a successful regular load.
	/// </summary>
	private string? _notify;

	/// <summary>
	/// Order matters: the composition quarter default is set first so that a carried-in period can
	/// still override it. Load then runs before the first render, so the screen never shows an
	/// unloaded state.
	/// </summary>
	protected override void OnInitialized()
	{
		if (IsComposition)
		{
			// The CMP-08 filing unit is the calendar quarter. Supply a sensible
			// default so the most recently completed quarter is immediately
			// available rather than an empty month-to-date net-zero screen.
			var todayQuarter = new DateTime(
				DateTime.Today.Year,
				((DateTime.Today.Month - 1) / 3) * 3 + 1,
				1);
			// Worked example: in month 5, the quarter start is ((5-1)/3)*3+1 = month 4. _from
			// becomes day 1 of month 1 and _to the last day of month 3. In month 1, both ends fall
			// in the previous year: month 10 through the end of month 12.
			_from = todayQuarter.AddMonths(-3);
			_to = todayQuarter.AddDays(-1);
		}

		// A period carried in by a cross-link from another report overrides the default, so the
		// accountant sees the detail for exactly the period they came from.
		var carried = ReportPeriodHandoff.Take("gstsummary");
		// Applies to every scheme, and replaces both ends of the period at once.
		if (carried is { } period)
		{
			(_from, _to) = period;
		}
		Load();
	}

	protected override async Task OnAfterRenderAsync(bool first)
	{
		// Focusing the tabindex root on first render lets keydown events reach OnKey without a
		// click.
		if (first) { await _root.FocusAsync(); }
	}

	private void Load()
	{
		// An unregistered firm has no GST to report on — there is no rate, no tax head, nothing
		// to claim or print — so the summary's tallies would all be zero by construction. Show a
		// plain note instead, and make no report calls at all rather than just hiding their
		// results.
		if (Session.CurrentCompany?.GstScheme == GstScheme.Unregistered)
		{
			// Fresh empty collections and a null _net ensure nothing from a previously loaded
			// scheme or period is still rendered.
			_rows = new List<GstSummaryRow>();
			_composition = new List<CompositionSummaryRow>();
			_net = null;
			_notify = "This firm is not GST-registered. GST returns and ITC reports are not applicable.";
			return;
		}

		// A failure in either report branch is turned into the notice text returned by
		// UiErrorReporter.Report instead of propagating out of the event handler.
		try
		{
			if (IsComposition)
			{
				_rows = new List<GstSummaryRow>();
				_net = null;
				_composition = Reports.CompositionSummary(_from, _to);
				_notify = "Composition firms issue a Bill of Supply and do not claim ITC. This screen is a working summary; filing remains an accountant/GST portal step.";
				return;
			}

			_composition = new List<CompositionSummaryRow>();
			// _outward picks which side's HSN/SAC rows are listed. The net strip below always
			// covers both sides, regardless of the switch.
			_rows = _outward
				? Reports.GstOutwardSummary(_from, _to)
				: Reports.GstInwardSummary(_from, _to);
			// GSTR-3B reconciliation — both sides, one pass, the net GST payable. Computed for a
			// regular registrant only; a composition firm does not file 3B and an unregistered
			// firm has nothing to claim ITC on, so the strip is simply skipped there rather than
			// reporting zeros that would look like a clean result rather than "not applicable".
			_net = Reports.Gstr3B(_from, _to);
			_notify = null;
		}
		catch (Exception ex)
		{
			_rows = new List<GstSummaryRow>();
			_composition = new List<CompositionSummaryRow>();
			_net = null;
			_notify = UiErrorReporter.Report(ex, "Could not load the GST summary");
		}
	}

	/// <summary>
	/// Parses with the current culture. When parsing fails, d is left at default and the callers
	/// keep the old period and skip the reload.
	/// </summary>
	private static bool TryDate(ChangeEventArgs e, out DateTime d) => DateTime.TryParse(e.Value?.ToString(), out d);

	// Asks the host bridge for the GST working Excel for the period. Only a regular registrant
	// gets one; for anyone else the screen is just reloaded.
	private void ExportExcel()
	{
		if (Session.CurrentCompany?.GstScheme != GstScheme.Regular) { Load(); return; }
		// The filter string tells the bridge which file to build. The result of TryExport is not
		// used here.
		Host.TryExport(new SalesExportRequest(_from, _to, null, "gst-summary-xlsx"));
	}

	// The same for the GST working-data file behind the "ZIP" download button.
	private void ExportJson()
	{
		if (Session.CurrentCompany?.GstScheme != GstScheme.Regular) { Load(); return; }
		Host.TryExport(new SalesExportRequest(_from, _to, null, "gst-summary-json"));
	}

	// Light/dark is switched by the page script.
	private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

	// Ctrl+E exports the period to Excel the same way as the button, and F2 (like the From
	// field's own declared hotkey) jumps to the From date-box.
	private async Task OnKey(KeyboardEventArgs e)
	{
		// The pattern binds tighter than &&, so this reads as CtrlKey && (Key is "e" or "E"),
		// which accepts either letter case.
		if (e.CtrlKey && e.Key is "e" or "E") { ExportExcel(); return; }
		if (e.Key == "F2") { await JS.InvokeVoidAsync("dalrovioFocus", "fromDate"); }
	}

	/// <summary>
	/// Formats with Indian digit grouping and puts the sign before the rupee symbol. Example:
	/// -1234567.5 becomes "-₹12,34,567.50", and 0 becomes "₹0.00".
	/// </summary>
	private static string Money(decimal d) =>
		(d < 0 ? "-₹" : "₹") + Math.Abs(d).ToString("N2", CultureInfo.GetCultureInfo("en-IN"));

	/// <summary>
	/// Returns the stable text plus optional business-data text for a key, scoped to this screen.
	/// </summary>
	private static (string Stable, string? Data) Part(string key) =>
		UiLocalizer.BilingualParts(key, "GST Summary");

	/// <summary>
	/// Sequence numbers are fixed literals so Blazor can diff successive renders. Loop bodies reuse
	/// the same numbers for every row, and the helpers take a base number and add offsets to it.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder b)
	{
		// A right-aligned amount cell, plain or bold, as the tables below use them.
		void Num(int seq, string text)
		{
			// Uses seq through seq+2, so a caller must leave at least three numbers before the
			// next frame. NumBold below uses four.
			b.OpenElement(seq, "td");
			b.AddAttribute(seq + 1, "class", "num");
			b.AddContent(seq + 2, text);
			b.CloseElement();
		}
		void NumBold(int seq, string text)
		{
			b.OpenElement(seq, "td");
			b.AddAttribute(seq + 1, "class", "num");
			b.OpenElement(seq + 2, "b");
			b.AddContent(seq + 3, text);
			b.CloseElement();
			b.CloseElement();
		}

		// tabindex 0 makes the root div focusable, so it can receive the onkeydown handler's keys.
		b.OpenElement(0, "div");
		b.AddAttribute(1, "class", "app stmtapp");
		b.AddAttribute(2, "tabindex", "0");
		b.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
		b.AddElementReferenceCapture(4, r => _root = r);

		// Title bar
		b.OpenElement(5, "div");
		b.AddAttribute(6, "class", "bar");
		b.AddMarkupContent(7, "<h1>GST Summary <span class=\"hi\" style=\"color:var(--dim);font-weight:500;font-size:14px\">GST सारांश</span></h1> ");
		b.OpenElement(8, "span");
		b.AddAttribute(9, "class", "chip");
		// Only the regular Sales/Purchases buttons change _outward, so any other scheme always
		// shows the Outward chip.
		b.AddContent(10, _outward ? "Outward · बिक्री" : "Inward · खरीद");
		b.CloseElement();
		b.AddMarkupContent(11, " <span class=\"sp\"></span> ");
		b.OpenElement(12, "button");
		b.AddAttribute(13, "class", "tbtn");
		b.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
		b.AddMarkupContent(15, "◐");
		b.CloseElement();
		b.CloseElement();
		b.AddMarkupContent(16, " ");

		// Period filters and the outward/inward switch
		b.OpenElement(17, "div");
		b.AddAttribute(18, "class", "filters");
		b.OpenElement(19, "div");
		b.AddAttribute(20, "class", "fbox");
		b.AddMarkupContent(21, "<span class=\"lbl\">From · से <span class=\"k\">F2</span></span> ");
		b.OpenComponent<DateBox>(22);
		b.AddComponentParameter(23, "id", "fromDate");
		// Passed as yyyy-MM-dd, which TryDate parses back when the box changes.
		b.AddComponentParameter(24, "Value", _from.ToString("yyyy-MM-dd"));
		b.AddComponentParameter(25, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
		{
			// Each valid change reloads straight away. The order of From and To is not enforced
			// here.
			if (TryDate(e, out var d)) { _from = d; Load(); }
		}));
		b.CloseComponent();
		b.CloseElement();
		b.AddMarkupContent(26, " ");
		b.OpenElement(27, "div");
		b.AddAttribute(28, "class", "fbox");
		b.AddMarkupContent(29, "<span class=\"lbl\">To · तक</span> ");
		b.OpenComponent<DateBox>(30);
		b.AddComponentParameter(31, "Value", _to.ToString("yyyy-MM-dd"));
		b.AddComponentParameter(32, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
		{
			if (TryDate(e, out var d)) { _to = d; Load(); }
		}));
		b.CloseComponent();
		b.CloseElement();
		// The side switch exists only for regular firms; the other schemes have no outward/inward
		// split.
		if (IsRegular)
		{
			b.OpenElement(33, "div");
			b.AddAttribute(34, "class", "seg");
			b.OpenElement(35, "button");
			b.AddAttribute(36, "class", _outward ? "on" : "");
			// Set the side first, then reload, so Load reads the new value.
			b.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _outward = true; Load(); }));
			b.AddMarkupContent(38, "Sales · बिक्री");
			b.CloseElement();
			b.AddMarkupContent(39, " ");
			b.OpenElement(40, "button");
			b.AddAttribute(41, "class", !_outward ? "on" : "");
			b.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _outward = false; Load(); }));
			b.AddMarkupContent(43, "Purchases · खरीद");
			b.CloseElement();
			b.CloseElement();
		}
		b.CloseElement();

		// Rendered through AddContent, so error text is HTML-encoded rather than treated as
		// markup.
		if (_notify != null)
		{
			b.OpenElement(44, "div");
			b.AddAttribute(45, "class", "notify");
			b.AddContent(46, _notify);
			b.CloseElement();
		}

		// Mirrors Load's branching. An unregistered firm matches neither branch and sees only the
		// bar, the filters and the notice.
		if (IsComposition)
		{
			b.AddMarkupContent(47, "<section class=\"gstexports\" aria-label=\"Composition GST working summary\"><div class=\"gstexportintro\"><b>Composition levy working summary</b> <span>CMP-08 / GSTR-4 preparation aid only. Confirm turnover classification and filing figures with your CA/GST portal.</span></div></section> ");

			b.OpenElement(48, "div");
			b.AddAttribute(49, "class", "summary");
			b.OpenElement(50, "span");
			b.AddContent(51, "Category ");
			b.OpenElement(52, "b");
			b.AddContent(53, CompositionCategoryLabel);
			b.CloseElement();
			b.CloseElement();
			b.AddMarkupContent(54, " ");
			b.OpenElement(55, "span");
			b.AddContent(56, "Net turnover ");
			b.OpenElement(57, "b");
			// Sums over all category rows. An empty list sums to 0 and shows ₹0.00.
			b.AddContent(58, Money(_composition.Sum(r => r.NetTurnover)));
			b.CloseElement();
			b.CloseElement();
			b.AddMarkupContent(59, " ");
			b.OpenElement(60, "span");
			b.AddContent(61, "Quarter-aggregate levy ");
			b.OpenElement(62, "b");
			b.AddContent(63, Money(_composition.Sum(r => r.TotalLevy)));
			b.CloseElement();
			b.CloseElement();
			b.AddMarkupContent(64, " ");
			b.OpenElement(65, "span");
			b.AddContent(66, "Invoice accrual ");
			b.OpenElement(67, "b");
			b.AddContent(68, Money(_composition.Sum(r => r.ProvisionalTotalLevy)));
			b.CloseElement();
			b.CloseElement();
			b.CloseElement();
			b.AddMarkupContent(69, " ");

			b.OpenElement(70, "div");
			b.AddAttribute(71, "class", "wrap");
			b.OpenElement(72, "table");
			b.AddMarkupContent(73, "<thead><tr><th class=\"l\">Category snapshot</th><th>Rate</th><th>Sales turnover</th><th>Returns</th><th>Net turnover</th><th>CGST levy</th><th>SGST levy</th><th>Total levy</th><th>Invoice accrual</th><th>Δ CGST / SGST</th></tr></thead> ");
			b.OpenElement(74, "tbody");
			foreach (var row in _composition)
			{
				b.OpenElement(75, "tr");
				b.OpenElement(76, "td");
				b.AddAttribute(77, "class", "l");
				b.AddContent(78, CompositionTaxPolicy.Label(row.Category));
				b.CloseElement();
				b.OpenElement(79, "td");
				b.AddAttribute(80, "class", "num");
				// "0.##" drops trailing zeros, so 1 shows as "1" and 0.5 as "0.5". The percent
				// sign is added as separate content.
				b.AddContent(81, row.Rate.ToString("0.##"));
				b.AddContent(82, "%");
				b.CloseElement();
				// Bases are spaced so that each helper's offset range ends before the next frame's
				// number.
				Num(84, Money(row.SalesTurnover));
				Num(87, Money(row.ReturnTurnover));
				NumBold(91, Money(row.NetTurnover));
				Num(95, Money(row.Cgst));
				Num(99, Money(row.Sgst));
				NumBold(102, Money(row.TotalLevy));
				Num(107, Money(row.ProvisionalTotalLevy));
				b.OpenElement(110, "td");
				b.AddAttribute(111, "class", "num");
				// Both difference amounts share one cell, separated by a slash.
				b.AddContent(112, Money(row.CgstDifference));
				b.AddContent(113, " / ");
				b.AddContent(114, Money(row.SgstDifference));
				b.CloseElement();
				b.CloseElement();
			}
			b.CloseElement();
			b.CloseElement();
			// The empty notice sits after the table, so the headings still show.
			if (_composition.Count == 0)
			{
				b.AddMarkupContent(115, "<div class=\"empty\"><div class=\"big\">Nothing in this period</div></div>");
			}
			b.CloseElement();
		}
		else if (IsRegular)
		{
			// Download buttons
			b.OpenElement(116, "section");
			b.AddAttribute(117, "class", "gstexports");
			b.AddAttribute(118, "aria-label", "GST download files");
			b.AddMarkupContent(119, "<div class=\"gstexportintro\"><b>Which file do you need? · कौन-सी फाइल चाहिए?</b> <span>Use these for checking with your CA and the current GST Offline Tool.</span></div> ");

			// The ZIP button is wired to ExportJson, not to a separate archive method.
			b.OpenElement(120, "button");
			b.AddAttribute(121, "id", "gstSummaryJson");
			b.AddAttribute(122, "class", "gstexport portalfile");
			b.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportJson));
			b.AddMarkupContent(124, "<span class=\"gxicon\">ZIP</span> ");
			b.OpenElement(125, "span");
			b.AddAttribute(126, "class", "gxcopy");
			// Title and hint text come from the localizer; only the optional Data part gets the
			// extra marked span.
			var title = Part("GstOffline_FileTitle");
			b.OpenElement(127, "strong");
			b.AddContent(128, title.Stable);
			if (title.Data != null)
			{
				b.OpenElement(129, "span");
				b.AddAttribute(130, "class", "hi");
				// The name-only AddAttribute overload renders a valueless attribute.
				b.AddAttribute(131, "data-i18n-business-data");
				b.AddMarkupContent(132, " · ");
				b.AddContent(133, title.Data);
				b.CloseElement();
			}
			b.CloseElement();
			b.AddMarkupContent(134, " ");
			var hint = Part("GstOffline_FileHint");
			b.OpenElement(135, "span");
			b.AddContent(136, hint.Stable);
			b.CloseElement();
			if (hint.Data != null)
			{
				b.OpenElement(137, "span");
				b.AddAttribute(138, "class", "hi");
				b.AddAttribute(139, "data-i18n-business-data");
				b.AddContent(140, hint.Data);
				b.CloseElement();
			}
			b.AddMarkupContent(141, "<span class=\"hi\">B2B, B2C, credit-note and HSN working data for CA review.</span>");
			b.CloseElement();
			b.AddMarkupContent(142, " ");
			b.AddMarkupContent(143, "<span class=\"gxaction\">Download ↓</span>");
			b.CloseElement();
			b.AddMarkupContent(144, " ");

			b.OpenElement(145, "button");
			b.AddAttribute(146, "id", "gstSummaryExcel");
			b.AddAttribute(147, "class", "gstexport excelfile");
			b.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportExcel));
			b.AddMarkupContent(149, "<span class=\"gxicon\">XLSX</span> ");
			b.AddMarkupContent(150, "<span class=\"gxcopy\"><strong>GST Working Excel <span class=\"hi\">· जाँच की Excel</span></strong> <span>For checking or sharing with your CA: Sales, Purchase ITC and GSTR-3B figures.</span> <span class=\"hi\">जाँच और CA को देने के लिए। इसे GSTR-1 पोर्टल पर अपलोड न करें।</span></span> ");
			b.AddMarkupContent(151, "<span class=\"gxaction\"><kbd>Ctrl+E</kbd> Download ↓</span>");
			b.CloseElement();
			b.CloseElement();

			// Totals line
			b.OpenElement(152, "div");
			b.AddAttribute(153, "class", "summary");
			b.OpenElement(154, "span");
			b.AddContent(155, "Showing ");
			b.OpenElement(156, "b");
			// The row count comes from the currently selected side only.
			b.AddContent(157, _rows.Count);
			b.CloseElement();
			b.AddContent(158, " HSN/SAC rows");
			b.CloseElement();
			b.AddMarkupContent(159, " ");
			b.OpenElement(160, "span");
			b.AddContent(161, "Taxable ");
			b.OpenElement(162, "b");
			b.AddContent(163, Money(_rows.Sum(r => r.Taxable)));
			b.CloseElement();
			b.CloseElement();
			b.AddMarkupContent(164, " ");
			b.OpenElement(165, "span");
			b.AddContent(166, "Tax ");
			b.OpenElement(167, "b");
			// Tax here adds all four heads across every row.
			b.AddContent(168, Money(_rows.Sum(r => r.Cgst + r.Sgst + r.Igst + r.Cess)));
			b.CloseElement();
			b.CloseElement();
			b.CloseElement();

			// Net GST strip
			if (_net != null)
			{
				// Present only after a successful regular load.
				b.OpenElement(169, "div");
				b.AddAttribute(170, "class", "net3b");
				b.AddMarkupContent(171, "<div class=\"n3title\">Net GST for the period <span class=\"hi\">इस अवधि का शुद्ध GST</span> <span class=\"k\">GSTR-3B view · both sides</span></div> ");
				b.OpenElement(172, "div");
				b.AddAttribute(173, "class", "n3grid");
				b.OpenElement(174, "table");
				b.AddAttribute(175, "class", "n3tbl");
				b.AddMarkupContent(176, "<thead><tr><th class=\"l\">Head</th><th>Output (sales)</th><th>Input / ITC (purchases)</th><th>Payable</th></tr></thead> ");
				b.OpenElement(177, "tbody");
				// One table row per head in the Gstr3B result, showing output, input and payable
				// for that head.
				foreach (var head in _net.Heads)
				{
					b.OpenElement(178, "tr");
					b.OpenElement(179, "td");
					b.AddAttribute(180, "class", "l");
					b.AddContent(181, head.Name);
					b.CloseElement();
					Num(182, Money(head.Output));
					Num(186, Money(head.Input));
					NumBold(189, Money(head.Payable));
					b.CloseElement();
				}
				b.CloseElement();
				b.CloseElement();
				b.AddMarkupContent(193, " ");

				b.OpenElement(194, "div");
				b.AddAttribute(195, "class", "n3sum");
				b.OpenElement(196, "div");
				b.AddAttribute(197, "class", "n3row");
				b.AddMarkupContent(198, "<span>Outward taxable</span>");
				b.OpenElement(199, "b");
				b.AddContent(200, Money(_net.OutwardTaxable));
				b.CloseElement();
				b.CloseElement();
				b.AddMarkupContent(201, " ");
				b.OpenElement(202, "div");
				b.AddAttribute(203, "class", "n3row");
				b.AddMarkupContent(204, "<span>Inward taxable (ITC base)</span>");
				b.OpenElement(205, "b");
				b.AddContent(206, Money(_net.InwardTaxable));
				b.CloseElement();
				b.CloseElement();
				b.AddMarkupContent(207, " ");
				// Only a strictly positive total counts as due. A zero or negative total gets the
				// "Nothing to pay" label and pay-clear class, but the amount is still printed,
				// with a minus sign if negative.
				var due = _net.TotalPayable > 0;
				b.OpenElement(208, "div");
				b.AddAttribute(209, "class", "n3row big " + (due ? "pay-due" : "pay-clear"));
				b.OpenElement(210, "span");
				b.AddContent(211, due ? "GST payable · भरना है" : "Nothing to pay · कोई GST भुगतान नहीं");
				b.CloseElement();
				b.AddMarkupContent(212, " ");
				b.OpenElement(213, "b");
				b.AddContent(214, Money(_net.TotalPayable));
				b.CloseElement();
				b.CloseElement();
				// The carry-forward row appears only when the amount is above zero.
				if (_net.TotalCarryForward > 0)
				{
					b.OpenElement(215, "div");
					b.AddAttribute(216, "class", "n3row big carry");
					b.AddMarkupContent(217, "<span>ITC carried forward</span>");
					b.OpenElement(218, "b");
					b.AddContent(219, Money(_net.TotalCarryForward));
					b.CloseElement();
					b.CloseElement();
				}
				b.CloseElement();
				b.CloseElement();
				b.CloseElement();
			}

			// HSN/SAC table
			b.OpenElement(220, "div");
			b.AddAttribute(221, "class", "wrap");
			b.OpenElement(222, "table");
			b.AddMarkupContent(223, "<thead><tr><th class=\"l\">HSN / SAC</th><th>Taxable ₹</th><th>CGST</th><th>SGST</th><th>IGST</th><th>Cess</th><th>Total ₹</th></tr></thead> ");
			b.OpenElement(224, "tbody");
			foreach (var row in _rows)
			{
				b.OpenElement(225, "tr");
				b.OpenElement(226, "td");
				b.AddAttribute(227, "class", "l num");
				// A null or empty HSN shows a dash, so the cell is never blank.
				b.AddContent(228, string.IsNullOrEmpty(row.Hsn) ? "—" : row.Hsn);
				b.CloseElement();
				Num(230, Money(row.Taxable));
				Num(234, Money(row.Cgst));
				Num(238, Money(row.Sgst));
				Num(242, Money(row.Igst));
				Num(246, Money(row.Cess));
				NumBold(250, Money(row.Total));
				b.CloseElement();
			}
			b.CloseElement();
			// The footer is skipped for an empty list, so there is no row of zero totals.
			if (_rows.Count > 0)
			{
				b.OpenElement(254, "tfoot");
				b.OpenElement(255, "tr");
				b.AddAttribute(256, "class", "totrow");
				b.AddMarkupContent(257, "<td class=\"l\">Total</td> ");
				// These repeat the summary line's sums per column, computed again from _rows.
				NumBold(258, Money(_rows.Sum(r => r.Taxable)));
				NumBold(263, Money(_rows.Sum(r => r.Cgst)));
				NumBold(268, Money(_rows.Sum(r => r.Sgst)));
				NumBold(273, Money(_rows.Sum(r => r.Igst)));
				NumBold(278, Money(_rows.Sum(r => r.Cess)));
				NumBold(283, Money(_rows.Sum(r => r.Total)));
				b.CloseElement();
				b.CloseElement();
			}
			b.CloseElement();
			// For regular firms the empty notice also suggests widening the dates or switching
			// sides.
			if (_rows.Count == 0)
			{
				b.AddMarkupContent(287, "<div class=\"empty\"><div class=\"big\">Nothing in this period</div> <div>Widen the dates, or switch outward/inward.</div></div>");
			}
			b.CloseElement();
		}

		// Closes the root div opened with the key handler and element capture.
		b.CloseElement();
	}
}
