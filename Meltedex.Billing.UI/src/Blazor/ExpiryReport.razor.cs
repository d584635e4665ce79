/*
 * Shows batches that have expired or will expire within a chosen number of days, with search,
 * sortable columns, expiry correction, write-off and export. Load fetches rows from the batch
 * service into _natural, and ReSort derives the visible _rows from it by filtering on the search
 * text and ordering through _sort, so typing and header clicks never refetch. The host bridge's
 * ReloadRequested event also triggers Load; it is subscribed at initialization and removed in
 * Dispose. Setting _fix opens the correction dialog, and a successful correction reloads the data.
 * Export and write-off are handed to the host bridge rather than done here.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using Meltedex.Billing.Services;
using Meltedex.Billing.Core;
using Meltedex.Billing.UI.Common;
using System.Globalization;
using System.Linq;

namespace Meltedex.Billing.UI.Blazor;

public class ExpiryReport : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    // ⸻ Host bridge ⸻
    [Parameter, EditorRequired] public BlazorHostBridge Host { get; set; } = default!;
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private BatchService Batches { get; set; } = default!;
    private List<ExpiryRow> _rows = new();
    /// <summary>
    /// Expression-bodied, so a fresh dictionary is built on every access. The keys must match those
    /// passed to SortHeader, and Expiry and DaysLeft are nullable, as the rendering shows, so their
    /// selectors can yield null.
    /// </summary>
    private static Dictionary<string, Func<ExpiryRow, IComparable>> SortKeys => new()
    {
        ["Item"] = r => r.Item,
        ["Batch"] = r => r.BatchNumber,
        ["Expiry"] = r => r.Expiry,
        ["Days"] = r => r.DaysLeft,
        ["Qty"] = r => r.Quantity,
        ["Mrp"] = r => r.Mrp,
    };

    private readonly TableSort _sort = new();
    /// <summary>
    /// The list exactly as the service returned it; _rows is always rebuilt from this list, never
    /// edited directly.
    /// </summary>
    private List<ExpiryRow> _natural = new();
     private string _query = "";
    /// <summary>
    /// Starts at 90, one of the select's options, and is also passed to the service and to the
    /// export request.
    /// </summary>
    private int _days = 90;

    // ⸻ Rendered reference ⸻
    private ElementReference _root;

    private ExpiryRow? _fix;             // batch being corrected
    /// <summary>
    /// Counted over _natural, not _rows, so the "Already expired" figure ignores the search box.
    /// </summary>
    private int _expired;
    /// <summary>
    /// Single banner message for errors, permission refusals and confirmations; null hides the
    /// banner, and a successful Load clears it.
    /// </summary>
    private string? _notify;

    // ⸻ Markup ⸻
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app stmtapp");
        builder.AddAttribute(2, "tabindex", "0");
        // With tabindex 0 the div can take focus, so it receives key events for the Ctrl+E and F5
        // shortcuts handled in OnKey.
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        // Captured so OnAfterRenderAsync can focus this div after the first render.
        builder.AddElementReferenceCapture(4, value => _root = value);

        // title bar
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bar");
        builder.AddMarkupContent(7, "<h1>Expiry Report <span class=\"hi\" style=\"color:var(--dim);font-weight:500;font-size:14px\">एक्सपायरी</span></h1>\r\n    ");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "chip");
        builder.AddContent(10, "next ");
        builder.AddContent(11, _days);
        builder.AddContent(12, " days");
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n    <span class=\"chip\">Live data · ताज़ा जानकारी</span>\r\n    <span class=\"sp\"></span>\r\n    ");
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "tbtn");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        builder.AddMarkupContent(18, "◐");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\r\n\r\n  ");

        // filters
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "filters");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "fbox");
        builder.AddMarkupContent(24, "<span class=\"lbl\">Expiry period · अवधि</span>\r\n      ");
        builder.OpenElement(25, "select");
        builder.AddAttribute(26, "value", _days);
        builder.AddAttribute(27, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            // Option values are written with invariant-culture digits, so for example "180" parses
            // to 180. Changing the period changes which batches the service returns, so this calls
            // Load rather than just ReSort.
            _days = int.Parse(e.Value!.ToString()!);
            Load();
        }));
        // Reusing sequence numbers 28 to 30 on every loop pass is what Blazor expects for elements
        // produced in a loop.
        foreach (var period in new[] { 30, 60, 90, 180 })
        {
            builder.OpenElement(28, "option");
            builder.AddAttribute(29, "value", period.ToString(CultureInfo.InvariantCulture));
            builder.AddContent(30, $"{period} days");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(41, "\r\n    ");
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "fbox");
        builder.AddMarkupContent(44, "<span class=\"lbl\">Find <span class=\"k\">Ctrl+F</span></span>\r\n      ");
        builder.OpenElement(45, "input");
        builder.AddAttribute(46, "id", "expiryFind");
        builder.AddAttribute(47, "class", "wide");
        builder.AddAttribute(48, "placeholder", "medicine or batch…");
        builder.AddAttribute(49, "value", _query);
        builder.AddAttribute(50, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            // Fires on every keystroke and only re-filters the loaded rows, with no service call.
            _query = e.Value?.ToString() ?? string.Empty;
            ReSort();
        }));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(51, "\r\n    <span class=\"sp\" style=\"flex:1\"></span>\r\n    ");
        builder.OpenElement(52, "button");
        builder.AddAttribute(53, "id", "expiryRefresh");
        builder.AddAttribute(54, "class", "tb");
        builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
        builder.AddMarkupContent(56, "⟳ Refresh <kbd>F5</kbd>");
        builder.CloseElement();
        builder.AddMarkupContent(58, "\r\n    ");
        builder.OpenElement(59, "button");
        builder.AddAttribute(60, "id", "expiryExcel");
        builder.AddAttribute(61, "class", "tb");
        builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportExcel));
        builder.AddMarkupContent(63, "<kbd>Ctrl+E</kbd> Excel");
        builder.CloseElement();
        builder.CloseElement();

        if (_notify != null)
        {
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "notify");
            builder.AddContent(66, _notify);
            builder.CloseElement();
        }

        // summary
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "summary");
        builder.OpenElement(69, "span");
        builder.AddContent(70, "Showing ");
        builder.OpenElement(71, "b");
        builder.AddContent(72, _rows.Count);
        builder.CloseElement();
        // The " of N" part appears only when the search hides rows. For example, with 12 batches
        // loaded and 3 matching, it reads "Showing 3 of 12 batches".
        if (_rows.Count != _natural.Count)
        {
            builder.AddContent(77, " of ");
            builder.AddContent(78, _natural.Count);
        }
        builder.AddContent(79, " batches");
        builder.CloseElement();
        builder.AddMarkupContent(80, "\r\n    ");
        builder.OpenElement(81, "span");
        builder.AddContent(82, "Already expired ");
        builder.OpenElement(83, "b");
        builder.AddAttribute(84, "class", _expired > 0 ? "warnval" : "");
        builder.AddContent(85, _expired);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(86, "\r\n\r\n  ");

        // table
        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "wrap");
        builder.OpenElement(89, "table");
        builder.OpenElement(90, "thead");
        builder.OpenElement(91, "tr");
        // Header sequence numbers are spaced five apart, and each SortHeader call opens its own
        // region, so the numbers inside it restart at 0 without clashing.
        SortHeader(builder, 92, "Item", "l ", "Item · दवा ");
        SortHeader(builder, 97, "Batch", "l ", "Batch ");
        SortHeader(builder, 102, "Expiry", "l ", "Expiry ");
        builder.AddMarkupContent(107, "\r\n        ");
        SortHeader(builder, 108, "Days", "", "Days left · दिन ");
        SortHeader(builder, 113, "Qty", "", "Qty · मात्रा ");
        SortHeader(builder, 118, "Mrp", "", "MRP ₹ ");
        builder.AddMarkupContent(123, "<th class=\"l\">Status / action · स्थिति / काम</th>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(124, "\r\n      ");
        builder.OpenElement(125, "tbody");
        foreach (var r in _rows)
        {
            builder.OpenElement(126, "tr");

            builder.OpenElement(127, "td");
            builder.AddAttribute(128, "class", "l");
            builder.OpenElement(129, "span");
            builder.AddAttribute(130, "class", "party");
            builder.AddContent(131, r.Item);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(132, "\r\n              ");

            builder.OpenElement(133, "td");
            builder.AddAttribute(134, "class", "l num");
            builder.AddContent(135, r.BatchNumber);
            builder.CloseElement();
            builder.AddMarkupContent(136, "\r\n              ");

            builder.OpenElement(137, "td");
            builder.AddAttribute(138, "class", "l num dim");
            builder.OpenElement(139, "button");
            builder.AddAttribute(140, "type", "button");
            builder.AddAttribute(141, "class", "idlink");
            // C# foreach gives each iteration its own r, so each button opens the dialog for its
            // own row.
            builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenFix(r)));
            builder.AddAttribute(143, "title", "Correct this expiry · एक्सपायरी सुधारें");
            // Rows with no expiry date show a dash, and so does the days-left cell below.
            builder.AddContent(144, r.Expiry?.ToString("dd-MM-yyyy") ?? "—");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(145, "\r\n              ");

            builder.OpenElement(146, "td");
            builder.AddAttribute(147, "class", "num " + (r.Expired ? "warnval" : ""));
            builder.AddContent(148, r.DaysLeft?.ToString() ?? "—");
            builder.CloseElement();
            builder.AddMarkupContent(149, "\r\n              ");

            builder.OpenElement(150, "td");
            builder.AddAttribute(151, "class", "num");
            builder.OpenElement(152, "b");
            builder.AddContent(153, r.QuantityText);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(154, "\r\n              ");

            builder.OpenElement(155, "td");
            builder.AddAttribute(156, "class", "num dim");
            // en-IN grouping is used, so 123456.5 shows as ₹1,23,456.50, followed by the row's MRP
            // unit.
            builder.AddContent(157, Money(r.DisplayMrp));
            builder.AddContent(158, " / ");
            builder.AddContent(159, r.MrpUnit);
            builder.CloseElement();
            builder.AddMarkupContent(160, "\r\n              ");

            builder.OpenElement(161, "td");
            builder.AddAttribute(162, "class", "l");
            builder.OpenElement(163, "div");
            builder.AddAttribute(164, "style", "display:flex;align-items:center;gap:8px;flex-wrap:wrap");
            builder.AddContent(165, StatusBadge(r));
            // The write-off button needs both an expired row and Edit permission on Items. An
            // expired row without that permission shows a hint to ask the administrator, and any
            // other row shows a review hint.
            if (r.Expired && Session.Can("Items", PermissionAction.Edit))
            {
                builder.OpenElement(166, "button");
                builder.AddAttribute(167, "class", "tb");
                builder.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => WriteOff(r)));
                builder.AddMarkupContent(169, "Write off · हटाएँ");
                builder.CloseElement();
            }
            else if (r.Expired)
            {
                builder.AddMarkupContent(170, "<span class=\"dim\">Ask administrator · एडमिन से कहें</span>");
            }
            else
            {
                builder.AddMarkupContent(171, "<span class=\"dim\">Review stock · स्टॉक देखें</span>");
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Shown whenever _rows is empty, which includes a search that matches nothing while
        // _natural still has rows.
        if (_rows.Count == 0)
        {
            builder.OpenElement(172, "div");
            builder.AddAttribute(173, "class", "empty");
            builder.AddMarkupContent(174, "<div class=\"big\">Nothing expiring</div>\r\n          ");
            builder.OpenElement(175, "div");
            builder.AddContent(176, "No batches expire within ");
            builder.AddContent(177, _days);
            builder.AddMarkupContent(178, " days. 👍");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // expiry correction dialog
        var fix = _fix;
        // The dialog exists only while _fix is set. It receives a one-row list built by FixRows,
        // and its callbacks route to FixCorrected or CloseFix, each of which clears _fix.
        if (fix != null)
        {
            builder.OpenComponent<ExpiryFixDialog>(179);
            builder.AddComponentParameter(180, "Rows", FixRows(fix));
            builder.AddComponentParameter(181, "SourceScreen", "Expiry Report");
            builder.AddComponentParameter(182, "OnCorrected", EventCallback.Factory.Create<ExpiredBatchOnBill>(this, FixCorrected));
            builder.AddComponentParameter(183, "OnCancel", EventCallback.Factory.Create(this, CloseFix));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Each header gets its CSS class from the prefix plus _sort.Class(key), for example "l " for
    /// left-aligned columns. It shows _sort.Mark(key) after the label, and a click passes the same
    /// key to SortNow.
    /// </summary>
    private void SortHeader(RenderTreeBuilder builder, int sequence, string key, string classPrefix, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "th");
        builder.AddAttribute(1, "class", classPrefix + _sort.Class(key));
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortNow(key)));
        builder.AddMarkupContent(3, label);
        builder.AddContent(4, _sort.Mark(key));
        builder.CloseElement();
        builder.CloseRegion();
    }

    // ⸻ Lifecycle ⸻
    protected override void OnInitialized()
    {
        // ⸻ Host bridge ⸻
        Host.ReloadRequested += OnReload;
        // Loads synchronously during initialization, so the first render already has rows or an
        // error banner.
        Load();
    }

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Focus is set only on the first render, so keyboard shortcuts work at once and later
        // re-renders do not pull focus back from the inputs.
        if (first) await _root.FocusAsync();
    }

    // The host's reload arrives outside the renderer and no UI event follows it, so it redraws itself.
    private void OnReload() => InvokeAsync(() => { Load(); StateHasChanged(); });

    // ⸻ Data ⸻
    private void Load()
    {
        try
        {
            // If this call throws, _natural keeps its previous contents and the catch block shows
            // the message returned by UiErrorReporter instead.
            _natural = Batches.ExpiryReport(_days);
            ReSort();
            _expired = _natural.Count(r => r.Expired);
            _notify = null;
        }
        catch (Exception ex)
        {
            _notify = Common.UiErrorReporter.Report(ex, "Could not load the expiry report");
        }
    }

    // ⸻ Search + sort ⸻
    private void ReSort()
    {
        // Trimming means a whitespace-only query shows every row, and " ab " matches the same rows
        // as "ab".
        var query = _query.Trim();
        IEnumerable<ExpiryRow> view = _natural;
        if (query.Length > 0)
        {
            // Case-insensitive substring match on either the item name or the batch number, so
            // "ab" matches a batch numbered "AB123".
            view = view.Where(r =>
                r.Item.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || r.BatchNumber.Contains(query, StringComparison.CurrentCultureIgnoreCase));
        }
        // The filtered sequence is ordered by _sort using the SortKeys selectors, and the result
        // becomes the new visible list.
        _rows = _sort.Apply(view, SortKeys);
    }
    /// <summary>
    /// _sort.By updates the sort state first, so ReSort then applies the new order to the current
    /// filtered view.
    /// </summary>
    private void SortNow(string key) { _sort.By(key); ReSort(); }

    // ⸻ Batch/expiry correction ⸻
    private IReadOnlyList<ExpiredBatchOnBill> FixRows(ExpiryRow row) => new[]
    { new ExpiredBatchOnBill(row.BatchId, row.Item, row.BatchNumber, row.Expiry, row.Quantity) };

      private void OpenFix(ExpiryRow row)
    {
        // Correcting an expiry is checked against the "BatchExpiry" permission, which is separate
        // from the "Items" permission that gates write-off. Without it, only the notice is set and
        // the dialog never opens.
        if (!Session.Can("BatchExpiry", PermissionAction.Edit))
        {
            _notify = "You cannot correct a batch expiry. Ask the administrator. · एक्सपायरी बदलने की अनुमति नहीं है।";
            return;
        }
        _fix = row;
    }

    /// <summary>
    /// Cancelling just closes the dialog, with no reload.
    /// </summary>
    private void CloseFix() => _fix = null;
    private void FixCorrected(ExpiredBatchOnBill row)
    {
        // _fix is cleared so the dialog closes. The message is set after Load because a successful
        // Load resets _notify to null and would otherwise wipe the confirmation.
        _fix = null;
        Load();
        _notify = $"✓ {row.ItemName} batch {row.BatchNumber} expiry updated · एक्सपायरी बदल गई";
    }

    private RenderFragment StatusBadge(ExpiryRow r) => builder =>
    {
        // Expired rows get "Expired". Otherwise a DaysLeft of 30 or less gets "Nd left", so 12
        // gives "12d left", and anything above 30 gets "Expiring". A missing DaysLeft counts as
        // int.MaxValue and therefore also gets "Expiring".
        var (text, cls) = r.Expired ? ("Expired", "b-cx")
            : (r.DaysLeft ?? int.MaxValue) <= 30 ? ($"{r.DaysLeft}d left", "b-due")
            : ("Expiring", "b-late");
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "badge " + cls);
        builder.AddContent(2, text);
        builder.CloseElement();
    };

    private void ExportExcel()
    {
        // Reuses the sales export request with both leading arguments left at their defaults,
        // passing the day window as invariant text and the "expiry-report" tag. The host performs
        // the actual export.
        var request = new SalesExportRequest(default, default, _days.ToString(CultureInfo.InvariantCulture), "expiry-report");
        Host.RequestExport(request);
    }
     /// <summary>
     /// Hands the write-off to the host, limited to this one batch. This method does not reload the
     /// report itself.
     /// </summary>
     private void WriteOff(ExpiryRow row)
        => Host.RequestStockAdjustment(row.ItemId, row.BatchId,
               StockAdjustmentReason.WriteOff, clearStock: true);

    /// <summary>
    /// Calls a page-level JavaScript function by name; nothing is returned to the component.
    /// </summary>
    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    private async Task OnKey(KeyboardEventArgs e)
    {
        // Matches either letter case, so Ctrl+E works with Caps Lock on. The return keeps the F5
        // check below from running.
        if (e.CtrlKey && (e.Key is "e" or "E"))
        {
            ExportExcel();
            return;
        }
        // F5 reloads with the current period. Nothing in this method is awaited except a completed
        // task, so it finishes synchronously.
        if (e.Key == "F5") Load();
        await Task.CompletedTask;
    }

    // ⸻ Formatting ⸻
    private static string Money(decimal d) => "₹" + d.ToString("N2", CultureInfo.GetCultureInfo("en-IN"));

    /// <summary>
    /// Unsubscribing stops the host from calling Load on this component after it has been removed.
    /// </summary>
    public void Dispose()
    {
        Host.ReloadRequested -= OnReload;
    }
}
