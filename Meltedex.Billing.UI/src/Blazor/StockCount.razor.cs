/*
 * Drives a stock grid in three modes: opening stock, physical shelf count and stock correction. It
 * loads the item catalog from `StockCountService` and indexes it by name, code and barcode. It
 * seeds rows for the current mode and hands the table to the `dalrovioBulkGrid` JavaScript module,
 * which handles keyboard editing and suggestions and calls back through the `[JSInvokable]`
 * methods. Each edit goes through `Changed`, then `Resolve` and `Calculate`, and a debounced draft
 * save keyed by company and mode. `SaveAll` validates every meaningful row and shows a review
 * dialog that must be fully ticked, then posts through `PostOpeningStock` or `Reconcile` and
 * reseeds the grid from the refreshed catalog.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// Implements `IAsyncDisposable` so a pending draft timer is cancelled and the JavaScript grid and
/// the .NET object reference handed to it are released when the page goes away.
/// </summary>
public class StockCountEntry : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Supplies the starting guide plan or the requested mode in `OnInitialized`, and receives
    /// `SetDirty` so the host knows whether unsaved rows exist.
    /// </summary>
    [Parameter] public BlazorHostBridge Host { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private StockCountService Counts { get; set; } = default!;

    /// <summary>
    /// Grid rows in display order; a row's index here is the `data-row` the JavaScript grid sends
    /// back, and `SaveAll` reports it one-based as `RowNumber`.
    /// </summary>
    private readonly List<Row> _rows = new();
    private readonly List<StockCountCatalogItem> _catalog = new();
    /// <summary>
    /// Lookup from a trimmed name, code or barcode to its catalog item, ignoring case;
    /// `LoadCatalog` drops any key that two different items share, so such text never resolves.
    /// </summary>
    private readonly Dictionary<string, StockCountCatalogItem> _byRef = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Suggestion lists keyed by a column's `Suggest` name ("CountItem", "CountBatch",
    /// "CountRack"); they are sent to JavaScript only while `_sent` is false.
    /// </summary>
    private readonly Dictionary<string, string[]> _suggestions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Snapshot of nonzero changes shown in the review dialog; it is rebuilt on each save attempt
    /// that has not yet been confirmed.
    /// </summary>
    private readonly List<ReviewRow> _reviewRows = new();
    /// <summary>
    /// Created on the first grid init and reused, so JavaScript keeps a single handle for calling
    /// back into this component; disposed in `DisposeAsync`.
    /// </summary>
    private DotNetObjectReference<StockCountEntry>? _self;
    private DateTime _date = DateTime.Today;
    /// <summary>
    /// Debounce token for the draft save: each new edit cancels the previous timer, so only the
    /// last edit within 450 ms writes a draft.
    /// </summary>
    private CancellationTokenSource? _draftDelay;

    /// <summary>
    /// `_init` and `_refresh` decide when the JavaScript grid is (re)initialised, `_sent` whether
    /// suggestions still need sending, and `_draftLoaded` whether the draft restore was already
    /// attempted. `_reviewConfirmed` is set only by `ConfirmReview` and cleared by any edit.
    /// </summary>
    private bool _init, _refresh, _sent, _saving, _ok, _draftLoaded, _showReview, _reviewConfirmed;
    /// <summary>
    /// `_focusRow` and `_focusCol` are the grid cell the JavaScript side is asked to refocus after
    /// init. `_focusCol` indexes `Columns`, not counting the row-number header.
    /// </summary>
    private int _errorCount, _focusRow, _focusCol;
    private string? _message;
    private StockEntryMode _mode = StockEntryMode.OpeningStock;
    private StockUpdateGuidePlan? _guide;
    /// <summary>
    /// Index in `_rows` of the row whose quantity input is highlighted for the guide plan; -1 means
    /// none.
    /// </summary>
    private int _guideTargetRow = -1;

    /// <summary>
    /// When false, cost text is blanked on draft restore, on batch and row copies and whenever a
    /// row switches to a different item. `SaveAll` then asks for the owner instead of the cost.
    /// </summary>
    private bool CanSeeStockCost => Session.Can("AccountsReports", PermissionAction.View);

    /// <summary>
    /// `Field` is the key that `Value`, `Changed`, `Validate` and `Map` switch on. `Suggest` names
    /// an entry in `_suggestions`, and `ReadOnly` columns show computed values only.
    /// </summary>
    private static readonly List<Col> CountColumns = new()
    {
        new Col("Item", "Item", "माल", "w-name", "CountItem"), new Col("Batch", "Batch", "बैच", "w-mid", "CountBatch"),
        new Col("UnitMode", "Count in", "इकाई", "w-unit"),
        new Col("System", "Quantity in app", "ऐप में मात्रा", "w-num", ReadOnly: true),
        new Col("Counted", "Counted on shelf", "गिनी मात्रा", "w-num"),
        new Col("Variance", "Stock change", "स्टॉक बदलाव", "w-num", ReadOnly: true)
    };
    /// <summary>
    /// Column order matters: `data-col` and the focus indices come from positions in this list via
    /// `FindIndex`, so reordering moves focus targets.
    /// </summary>
    private static readonly List<Col> OpeningColumns = new()
    {
        new Col("Item", "Item", "माल", "w-name", "CountItem"), new Col("Batch", "Batch no.", "बैच नंबर", "w-mid"),
        new Col("Expiry", "Expiry MM/YY or MM/YYYY", "एक्सपायरी", "w-mid"),
        new Col("UnitMode", "Enter in", "इकाई", "w-unit"),
        new Col("System", "In app now", "अभी ऐप में", "w-num", ReadOnly: true),
        new Col("Counted", "Opening qty", "शुरुआती मात्रा", "w-num"),
        new Col("Mrp", "MRP / pack ₹", "पैक MRP ₹", "w-num"),
        new Col("Cost", "Cost / pack ₹", "पैक लागत ₹", "w-num"),
        new Col("Rack", "Rack / location", "रैक / जगह", "w-mid", "CountRack"),
        new Col("Actions", "More batches", "और बैच", "w-action")
    };
    private IReadOnlyList<Col> Columns => _mode == StockEntryMode.OpeningStock ? OpeningColumns : CountColumns;

    /// <summary>
    /// Shown as the "rows"/"differences" count. In stock-correction mode a row counts when its
    /// variance parses to more than 0.0001 either way: "+2" counts, "0" does not.
    /// </summary>
    private int ChangedCount => _mode switch
    {
        StockEntryMode.OpeningStock => _rows.Count(OpeningRowEntered),
        StockEntryMode.PhysicalStockCount => _rows.Count(PhysicalRowEntered),
        _ => _rows.Count(r => decimal.TryParse(r.Variance, out var value) && Math.Abs(value) > 0.0001m)
    };
    /// <summary>
    /// Number of catalog items the service marks as ready for opening stock; shown in the
    /// opening-mode note.
    /// </summary>
    private int OpeningQueueCount => _catalog.Count(i => i.CanEnterOpeningStock);

    /// <summary>
    /// A draft belongs to one company (0 when none is open), business type and mode, so switching
    /// mode never restores another mode's sheet.
    /// </summary>
    private string DraftKey => $"dalrovio:stock-entry:v2:{Session.CurrentCompany?.Id ?? 0}:{Session.CurrentCompany?.BusinessType}:{_mode}";
    private string SaveCaption => _mode == StockEntryMode.OpeningStock ? "Save opening stock · शुरुआती स्टॉक सेव" : "Post differences · अंतर दर्ज करें";
    private string ModeHelp => _mode switch
    {
        StockEntryMode.OpeningStock => "Enter stock already on the shelf when starting the app. · ऐप शुरू करते समय दुकान में मौजूद स्टॉक भरें।",
        StockEntryMode.StockCorrection => "Correct a known stock mistake; the difference is recorded. · स्टॉक की गलती सुधारें; अंतर रिकॉर्ड होगा।",
        _ => "Enter what is physically on the shelf; the difference is recorded. · दुकान में मिली मात्रा लिखें।"
    };

    /// <summary>
    /// Builds the whole page by hand with fixed sequence numbers. Rows are keyed by `Row.Key`, so
    /// inserted or deleted rows keep their DOM elements and the JavaScript grid's cell state.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app bulkentry stockcount");
        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "bulkbar stockentrybar");
        builder.OpenElement(4, "div");
        builder.AddMarkupContent(5, "<h1>Stock Entry &amp; Count <span>· स्टॉक एंट्री और गिनती</span></h1>\n      ");
        builder.OpenElement(6, "p"); builder.AddContent(7, ModeHelp); builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n    ");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "stockmodes");
        builder.AddAttribute(11, "role", "radiogroup");
        builder.AddAttribute(12, "aria-label", "Stock work type");
        builder.OpenElement(13, "button"); builder.AddAttribute(14, "type", "button");
        builder.AddAttribute(15, "class", ModeClass(StockEntryMode.OpeningStock));
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeMode(StockEntryMode.OpeningStock)));
        builder.AddMarkupContent(17, "<b>Opening stock</b>");
        builder.AddMarkupContent(18, "<small>शुरुआती स्टॉक</small>");
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n      ");
        builder.OpenElement(20, "button"); builder.AddAttribute(21, "type", "button");
        builder.AddAttribute(22, "class", ModeClass(StockEntryMode.PhysicalStockCount));
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeMode(StockEntryMode.PhysicalStockCount)));
        builder.AddMarkupContent(24, "<b>Physical count</b>");
        builder.AddMarkupContent(25, "<small>स्टॉक गिनती</small>");
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n      ");
        builder.OpenElement(27, "button"); builder.AddAttribute(28, "type", "button");
        builder.AddAttribute(29, "class", ModeClass(StockEntryMode.StockCorrection));
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeMode(StockEntryMode.StockCorrection)));
        builder.AddMarkupContent(31, "<b>Fix stock</b>");
        builder.AddMarkupContent(32, "<small>स्टॉक सुधार</small>");
        builder.CloseElement();
        builder.CloseElement();
        // The date picker appears only in opening mode because `_date` is used only by
        // `PostOpeningStock`; `Max` keeps the picker from offering future dates.
        if (_mode == StockEntryMode.OpeningStock)
        {
            builder.OpenElement(33, "label");
            builder.AddAttribute(34, "class", "stockentrydate");
            builder.AddMarkupContent(35, "<span>Stock as on <small>इस तारीख का स्टॉक</small></span>\n        ");
            builder.OpenComponent<DateBox>(36);
            builder.AddAttribute(37, "id", "stockEntryDate");
            builder.AddAttribute(38, "Max", DateTime.Today.ToString("yyyy-MM-dd"));
            builder.AddAttribute(39, "Value", _date.ToString("yyyy-MM-dd"));
            builder.AddAttribute(40, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeDate));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "bulkstats");
        builder.OpenElement(43, "span");
        builder.OpenElement(44, "b"); builder.AddContent(45, ChangedCount); builder.CloseElement();
        builder.AddContent(46, " ");
        builder.AddContent(47, _mode == StockEntryMode.OpeningStock ? "rows · पंक्तियाँ" : "differences · अंतर");
        builder.CloseElement();
        if (_errorCount > 0)
        {
            builder.OpenElement(48, "span");
            builder.AddAttribute(49, "class", "bad");
            builder.OpenElement(50, "b"); builder.AddContent(51, _errorCount); builder.CloseElement();
            builder.AddMarkupContent(52, " errors · गलतियाँ");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(53, "\n    ");
        builder.OpenElement(54, "button");
        builder.AddAttribute(55, "id", "stockCountSave");
        builder.AddAttribute(56, "class", "bulksave");
        // Disabled while a post is running; `SaveAll` also returns early if `_saving` is set.
        builder.AddAttribute(57, "disabled", _saving);
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAll));
        builder.AddMarkupContent(59, "\n      💾 ");
        builder.AddContent(60, _saving ? "Saving…" : SaveCaption);
        builder.AddContent(61, " ");
        builder.AddMarkupContent(62, "<kbd>Ctrl+S</kbd>");
        builder.CloseElement();
        builder.CloseElement();
        if (_message != null)
        {
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "bulkmessage " + (_ok ? "ok" : "error"));
            builder.OpenElement(65, "span"); builder.AddContent(66, _message); builder.CloseElement();
            builder.CloseElement();
        }
        if (_mode == StockEntryMode.OpeningStock)
        {
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "stockentrynote");
            builder.AddMarkupContent(69, "<b>No purchase bill needed · खरीद बिल जरूरी नहीं</b>\n      ");
            builder.OpenElement(70, "span");
            builder.OpenElement(71, "strong");
            builder.AddAttribute(72, "id", "openingQueueCount");
            builder.AddContent(73, OpeningQueueCount);
            builder.CloseElement();
            builder.AddContent(74, " ");
            builder.AddContent(75, OpeningQueueCount == 1 ? "item with no stock is" : "items with no stock are");
            builder.AddMarkupContent(76, "\n        ready. Saving ");
            builder.AddMarkupContent(77, "<em>replaces</em> the figure — it is not added on top. · यहाँ भरी मात्रा\n        पुरानी की जगह लगेगी।");
            builder.CloseElement();
            // The one-row-per-batch hint appears when any catalog item tracks batches, not just
            // the rows shown.
            if (_catalog.Any(i => i.TrackBatches))
                builder.AddMarkupContent(78, "<small>One row per batch · हर बैच अलग लिखें</small>");
            builder.CloseElement();
        }
        else if (_mode == StockEntryMode.PhysicalStockCount)
        {
            builder.AddMarkupContent(79, "<div class=\"stockentrynote\"><b>All items and batches are loaded</b>\n      <span>Change “Counted on shelf” only where it differs from “Quantity in app”. · जहाँ फ़र्क़ हो\n        वहीं बदलें।</span></div>");
        }
        builder.OpenComponent<BulkKeyStrip>(80);
        builder.AddAttribute(81, "Keys", (IReadOnlyList<BulkKeyStrip.KeyHint>)new BulkKeyStrip.KeyHint[]
        {
            new("Tab", "next", false), new("Enter ↓", "next row", false), new("Ctrl+C/V", "copy/paste Excel", false),
            new("Ctrl+D", "fill down", false), new("Click #", "select row", false), new("Del", "delete row", false),
            new("Ctrl+S", _mode == StockEntryMode.OpeningStock ? "save opening stock" : "post complete sheet", true)
        });
        builder.CloseComponent();
        builder.AddMarkupContent(82, "\n\n  ");
        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "id", "stockCountGrid");
        builder.AddAttribute(85, "class", "bulkgrid stockcountgrid");
        builder.AddAttribute(86, "role", "grid");
        builder.OpenElement(87, "table");
        builder.OpenElement(88, "thead");
        builder.OpenElement(89, "tr");
        builder.AddMarkupContent(90, "<th class=\"rowno\">#</th>");
        foreach (var column in Columns)
        {
            builder.OpenElement(91, "th");
            builder.AddAttribute(92, "class", column.Css);
            builder.AddAttribute(93, "title", ColumnTitle(column));
            builder.OpenElement(94, "span"); builder.AddContent(95, ColumnEnglish(column)); builder.CloseElement();
            builder.OpenElement(96, "small"); builder.AddContent(97, ColumnHindi(column)); builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(98, "\n      ");
        builder.OpenElement(99, "tbody");
        // `rowIndex` is copied per iteration so the event lambdas built in `Cell` capture this
        // row's index, not the final loop value.
        for (var index = 0; index < _rows.Count; index++)
        {
            var row = _rows[index];
            var rowIndex = index;
            builder.OpenElement(100, "tr");
            builder.AddAttribute(101, "data-row", rowIndex);
            builder.AddAttribute(102, "data-item-id", row.ItemId);
            // The classes mark filled rows, untouched opening suggestions, prefilled count rows,
            // batch-less placeholders that cannot be counted, and rows with errors.
            builder.AddAttribute(103, "class", (MeaningfulData(row) ? "filled" : "") + " " + (row.SuggestedOpening && !row.OpeningTouched ? "opening-suggested" : "") + " " +
                (row.SuggestedCount ? "count-suggested" : "") + " " + (!row.CanCount ? "count-unavailable" : "") + " " + (row.Errors.Count > 0 ? "has-error" : ""));
            builder.SetKey(row.Key);
            builder.OpenElement(104, "th"); builder.AddAttribute(105, "class", "rowno"); builder.AddContent(106, index + 1); builder.CloseElement();
            for (var columnIndex = 0; columnIndex < Columns.Count; columnIndex++)
                builder.AddContent(107, Cell(row, rowIndex, columnIndex, Columns[columnIndex]));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(108, "\n\n  ");
        builder.OpenElement(109, "footer");
        builder.AddAttribute(110, "class", "bulkstatus");
        builder.AddMarkupContent(111, "<span id=\"stockCountSuggestionStatus\">Ready · तैयार</span>");
        if (_mode == StockEntryMode.OpeningStock)
            builder.AddMarkupContent(112, "<span>Expired batches may be recorded, but billing will block them. · एक्सपायर्ड बैच दर्ज होगा, बिकेगा नहीं।</span>");
        else
        {
            builder.AddMarkupContent(113, "<span>“Quantity in app” is read-only; only confirmed stock changes are saved. · ऐप की मात्रा अपने-आप दिखेगी।</span>\n      <span class=\"spacer\"></span>\n      ");
            builder.AddMarkupContent(114, "<span>Breakage/expiry/theft: use Stock Adjustment. · टूट-फूट/एक्सपायरी/चोरी: स्टॉक सुधार खोलें।</span>");
        }
        builder.CloseElement();
        // Modal review: every change row must be ticked before the confirm button enables; closing
        // or editing clears `_reviewConfirmed`, so the next save rebuilds the review.
        if (_showReview)
        {
            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "class", "stockreview-overlay");
            builder.AddAttribute(117, "role", "presentation");
            builder.OpenElement(118, "section");
            builder.AddAttribute(119, "class", "stockreview");
            builder.AddAttribute(120, "role", "dialog");
            builder.AddAttribute(121, "aria-modal", "true");
            builder.AddAttribute(122, "aria-labelledby", "stockReviewTitle");
            builder.OpenElement(123, "header");
            builder.OpenElement(124, "div");
            builder.OpenElement(125, "h2");
            builder.AddAttribute(126, "id", "stockReviewTitle");
            builder.AddContent(127, _mode == StockEntryMode.OpeningStock ? "Review opening stock" : "Review stock differences");
            builder.CloseElement();
            builder.AddMarkupContent(128, "\n            ");
            builder.AddMarkupContent(129, "<p>Nothing is posted until every row is reviewed. Previous and new stock remain visible side by side.</p>");
            builder.CloseElement();
            builder.AddMarkupContent(130, "\n          ");
            builder.OpenElement(131, "button");
            builder.AddAttribute(132, "type", "button");
            builder.AddAttribute(133, "class", "x");
            builder.AddAttribute(134, "aria-label", "Close");
            builder.AddAttribute(135, "data-modal-close");
            builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseReview));
            builder.AddMarkupContent(137, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(138, "\n        ");
            builder.OpenElement(139, "div");
            builder.AddAttribute(140, "class", "stockreview-summary");
            builder.OpenElement(141, "b"); builder.AddContent(142, _reviewRows.Count); builder.AddContent(143, " change(s)"); builder.CloseElement();
            builder.AddMarkupContent(144, "\n          ");
            builder.OpenElement(145, "span"); builder.AddContent(146, _reviewRows.Count(r => r.Difference > 0)); builder.AddContent(147, " increase"); builder.CloseElement();
            builder.AddMarkupContent(148, "\n          ");
            builder.OpenElement(149, "span"); builder.AddContent(150, _reviewRows.Count(r => r.Difference < 0)); builder.AddContent(151, " decrease"); builder.CloseElement();
            builder.AddMarkupContent(152, "\n          ");
            builder.OpenElement(153, "button");
            builder.AddAttribute(154, "type", "button");
            builder.AddAttribute(155, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReviewAll));
            builder.AddMarkupContent(156, "✓ Mark all reviewed");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(157, "\n        ");
            builder.OpenElement(158, "div");
            builder.AddAttribute(159, "class", "stockreview-grid");
            builder.OpenElement(160, "table");
            builder.AddMarkupContent(161, "<thead><tr><th>Reviewed</th><th>Item / batch</th><th>Previous</th><th>New</th><th>Change</th></tr></thead>\n            ");
            builder.OpenElement(162, "tbody");
            foreach (var review in _reviewRows)
            {
                builder.OpenElement(163, "tr");
                builder.AddAttribute(164, "class", review.Difference < 0 ? "down" : "up");
                builder.OpenElement(165, "td");
                builder.OpenElement(166, "label");
                builder.AddAttribute(167, "class", "stockreview-check");
                builder.AddAttribute(168, "title", "I checked this stock change");
                builder.OpenElement(169, "input");
                builder.AddAttribute(170, "type", "checkbox");
                builder.AddAttribute(171, "checked", review.Reviewed);
                // The checkbox writes straight into the `ReviewRow`; the re-render after the event
                // recomputes `allReviewed` and enables the confirm button.
                builder.AddAttribute(172, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => review.Reviewed = (bool)(e.Value ?? false)));
                builder.CloseElement();
                builder.AddMarkupContent(173, "\n                    ");
                builder.OpenElement(174, "span"); builder.AddContent(175, review.Reviewed ? "✓" : ""); builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(176, "\n                  ");
                builder.OpenElement(177, "td");
                builder.OpenElement(178, "b"); builder.AddContent(179, review.Item); builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(review.Batch))
                {
                    builder.OpenElement(180, "small"); builder.AddContent(181, review.Batch); builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(182, "\n                  ");
                builder.OpenElement(183, "td"); builder.AddContent(184, review.System); builder.AddContent(185, " "); builder.AddContent(186, review.Unit); builder.CloseElement();
                builder.AddMarkupContent(187, "\n                  ");
                builder.OpenElement(188, "td"); builder.AddContent(189, review.Counted); builder.AddContent(190, " "); builder.AddContent(191, review.Unit); builder.CloseElement();
                builder.AddMarkupContent(192, "\n                  ");
                // Sign is always shown for nonzero changes: 3 becomes "+3", -2.5 becomes "-2.5",
                // and zero prints "0".
                builder.OpenElement(193, "td"); builder.AddContent(194, review.Difference.ToString("+0.####;-0.####;0")); builder.AddContent(195, " "); builder.AddContent(196, review.Unit); builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(197, "\n        ");
            builder.OpenElement(198, "footer");
            builder.OpenElement(199, "button");
            builder.AddAttribute(200, "type", "button");
            builder.AddAttribute(201, "class", "ghost");
            builder.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseReview));
            builder.AddContent(203, "Go back and edit");
            builder.CloseElement();
            builder.AddMarkupContent(204, "\n          ");
            // Computed at render time from the current ticks; `ConfirmReview` repeats the check,
            // so a stale enabled button still cannot post.
            var allReviewed = _reviewRows.All(r => r.Reviewed);
            builder.OpenElement(205, "button");
            builder.AddAttribute(206, "type", "button");
            builder.AddAttribute(207, "class", "primary");
            builder.AddAttribute(208, "data-modal-default");
            builder.AddAttribute(209, "disabled", !allReviewed);
            builder.AddAttribute(210, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmReview));
            builder.AddContent(211, allReviewed ? "Confirm and post changes" : $"Review all {_reviewRows.Count} row(s) first");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// A guide plan's mode wins over a requested mode. The catalog and `_byRef` must be loaded
    /// before any queue is built, because every seeded row goes through `Resolve`.
    /// </summary>
    protected override void OnInitialized()
    {
        _guide = Host?.InitialStockGuide;
        if (_guide != null) _mode = _guide.Mode;
        else if (Host?.InitialStockEntryMode is { } requestedMode) _mode = requestedMode;
        LoadCatalog();
        BuildSuggestions();
        if (_guide != null) PopulateGuidedQueue();
        else if (_mode == StockEntryMode.OpeningStock) PopulateOpeningQueue();
        else if (_mode == StockEntryMode.PhysicalStockCount) PopulateCountQueue();
        else Ensure(20);
    }

    /// <summary>
    /// Clears and refills both the catalog and the lookup, so it is rerun after a successful post
    /// to pick up new quantities and batches.
    /// </summary>
    private void LoadCatalog()
    {
        _catalog.Clear(); _byRef.Clear();
        _catalog.AddRange(Counts.Catalog());
        var ambiguous = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in _catalog)
        {
            // Name, code and barcode share one key space. If item A's code equals item B's name,
            // that text becomes ambiguous and resolves to neither item.
            Add(item.Name, item); Add(item.Code, item); Add(item.Barcode, item);
            void Add(string? key, StockCountCatalogItem item)
            {
                if (string.IsNullOrWhiteSpace(key)) return;
                var normalised = key.Trim();
                // Once a key is marked ambiguous it stays out, so a third item with the same text
                // cannot re-add it.
                if (ambiguous.Contains(normalised)) return;
                // The same item listing identical text twice (name equal to code) is not a
                // conflict; `TryAdd` just keeps the first entry.
                if (_byRef.TryGetValue(normalised, out var existing) && existing.Id != item.Id)
                {
                    _byRef.Remove(normalised);
                    ambiguous.Add(normalised);
                    return;
                }
                _byRef.TryAdd(normalised, item);
            }
        }
    }

    /// <summary>
    /// Rebuilt after every catalog reload; batch and rack lists are de-duplicated ignoring case,
    /// item names are not.
    /// </summary>
    private void BuildSuggestions()
    {
        _suggestions["CountItem"] = _catalog.Select(i => i.Name).ToArray();
        _suggestions["CountBatch"] = _catalog.SelectMany(i => i.Batches).Select(b => b.Display).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        _suggestions["CountRack"] = _catalog.Select(i => i.RackLocation).Where(x => !string.IsNullOrWhiteSpace(x)).Cast<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// On the first pass after a mode load, it tries to restore the draft and returns early after a
    /// re-render. The grid is initialised only on the following pass, so it binds to the recovered
    /// rows.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (!_draftLoaded)
        {
            _draftLoaded = true;
            try
            {
                var draft = await JS.InvokeAsync<string?>("dalrovioBulkGrid.loadDraft", DraftKey);
                // A missing or blank draft yields no rows. A JavaScript or JSON failure is
                // swallowed by the catch below and falls through to the normal grid init.
                var stored = string.IsNullOrWhiteSpace(draft) ? null : JsonSerializer.Deserialize<List<DraftRow>>(draft);
                if (stored?.Count > 0)
                {
                    _rows.Clear();
                    foreach (var item in stored)
                    {
                        // Restored rows carry no `SuggestedOpening` or `SuggestedCount`, so they
                        // count as entered whenever `HasData` is true. In opening mode they are
                        // also marked touched so they lose the suggestion styling.
                        var row = new Row
                        {
                            Item = item.Item, Batch = item.Batch, Expiry = item.Expiry, Counted = item.Counted,
                            Mrp = item.Mrp, Cost = CanSeeStockCost ? item.Cost : "", Rack = item.Rack,
                            LooseMode = item.LooseMode, OpeningTouched = _mode == StockEntryMode.OpeningStock
                        };
                        // Recomputes item id, factor, system quantity and variance from the
                        // current catalog, since drafts store only typed text.
                        Resolve(row);
                        _rows.Add(row);
                    }
                    // Tops up the restored sheet with queue rows the draft did not include, so
                    // items not yet entered still appear.
                    if (_guide != null) AppendGuidedItem();
                    else if (_mode == StockEntryMode.OpeningStock) AppendOpeningQueue();
                    else if (_mode == StockEntryMode.PhysicalStockCount) AppendCountQueue();
                    Ensure(20);
                    SetGuideFocus();
                    _message = $"Recovered {stored.Count} unsaved row(s). · अधूरी एंट्री वापस मिली।"; _ok = true;
                    Host?.SetDirty(true); _refresh = true; StateHasChanged(); return;
                }
            }
            catch { }
        }
        // `_refresh` forces a re-init after rows are inserted or deleted; suggestions are passed
        // only on the first init for a mode (`_sent`), later inits send null.
        if (!_init || _refresh)
        {
            _self ??= DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync("dalrovioBulkGrid.init", "stockCountGrid", _self,
                _sent ? null : _suggestions, null, new { statusId = "stockCountSuggestionStatus", validateCells = true });
            _sent = true; _init = true; _refresh = false;
            // A focus of row 0, column 0 is treated as "no focus request" and skipped.
            if (_focusRow > 0 || _focusCol > 0) await JS.InvokeVoidAsync("dalrovioBulkGrid.refocus", "stockCountGrid", _focusRow, _focusCol);
        }
    }

    /// <summary>
    /// Text shown in and compared against a cell; computed columns return their stored text and
    /// fields without text, such as "UnitMode" and "Actions", return "".
    /// </summary>
    private static string Value(Row row, string field) => field switch
    {
        "Item" => row.Item, "Batch" => row.Batch, "Expiry" => row.Expiry, "System" => row.System,
        "Counted" => row.Counted, "Variance" => row.Variance, "Mrp" => row.Mrp, "Cost" => row.Cost,
        "Rack" => row.Rack, _ => ""
    };

    /// <summary>
    /// Renders one cell; sequence numbers count up from zero inside each cell's own fragment, so
    /// branches can add different numbers of attributes.
    /// </summary>
    private RenderFragment Cell(Row row, int rowIndex, int columnIndex, Col column) => builder =>
    {
        var a = 0; builder.OpenElement(a++, "td");
        // The "+ Batch" button appears only for resolved batch-tracked items in opening mode;
        // other rows get an empty action cell.
        if (column.Field == "Actions")
        {
            builder.AddAttribute(a++, "class", "stock-batch-action");
            if (_mode == StockEntryMode.OpeningStock && row.ItemId > 0 && row.TrackBatches)
            {
                builder.OpenElement(a++, "button"); builder.AddAttribute(a++, "type", "button");
                builder.AddAttribute(a++, "title", "Add another batch for " + row.Item);
                builder.AddAttribute(a++, "onclick", EventCallback.Factory.Create(this, () => AddBatchRow(rowIndex)));
                builder.AddContent(a++, "+ Batch"); builder.CloseElement();
            }
            builder.CloseElement(); return;
        }
        if (column.Field == "UnitMode")
        {
            var unitProblem = row.Errors.GetValueOrDefault("UnitMode");
            builder.AddAttribute(a++, "class", "stock-unit-cell" + (unitProblem == null ? "" : " bulk-error"));
            if (unitProblem != null) builder.AddAttribute(a++, "title", unitProblem);
            // The pack/loose selector appears only when one pack holds more than one loose unit.
            // Factor 1 shows just the loose unit name, and unresolved rows show nothing.
            if (row.ItemId > 0 && row.Factor > 1)
            {
                builder.OpenComponent<PackUnitSelector>(a++);
                builder.AddAttribute(a++, "Enabled", true); builder.AddAttribute(a++, "LooseMode", row.LooseMode);
                builder.AddAttribute(a++, "PackUnit", row.PackUnit); builder.AddAttribute(a++, "LooseUnit", row.LooseUnit);
                builder.AddAttribute(a++, "UnitsPerPack", row.Factor);
                builder.AddAttribute(a++, "LooseModeChanged", EventCallback.Factory.Create<bool>(this, loose => ChangeLooseMode(row, loose)));
                builder.CloseComponent();
            }
            else if (row.ItemId > 0) builder.AddContent(a++, row.LooseUnit);
            builder.CloseElement(); return;
        }
        var css = column.Field == "Item" ? "bulk-keycol" : "";
        row.Errors.TryGetValue(column.Field, out var error);
        if (error != null) css += " bulk-error";
        builder.AddAttribute(a++, "title", error);
        builder.AddAttribute(a++, "class", css.Length == 0 ? null : css.Trim());
        builder.AddAttribute(a++, "title", column.Field == "System" && row.ItemId > 0 ? StockSummary(row) : null);
        builder.OpenElement(a++, "input"); builder.AddAttribute(a++, "data-row", rowIndex); builder.AddAttribute(a++, "data-col", columnIndex); builder.AddAttribute(a++, "data-field", column.Field);
        // Marks the guide row's quantity input so the JavaScript side and CSS can highlight it.
        var guideTarget = rowIndex == _guideTargetRow && column.Field == "Counted";
        builder.AddAttribute(a++, "data-guide-target", guideTarget ? "true" : null);
        builder.AddAttribute(a++, "class", guideTarget ? "stock-guide-quantity" : null);
        builder.AddAttribute(a++, "data-suggest", column.Suggest);
        // Expiry inputs get a numeric keypad and a seven-character limit, which fits "MM/YYYY";
        // the slash is inserted by `FormatExpiryInput`.
        var expiryInput = column.Field == "Expiry";
        builder.AddAttribute(a++, "data-expiry-mask", expiryInput);
        builder.AddAttribute(a++, "inputmode", expiryInput ? "numeric" : null);
        builder.AddAttribute(a++, "maxlength", expiryInput ? "7" : null);
        builder.AddAttribute(a++, "placeholder", expiryInput ? "MM/YY or MM/YYYY" : null);
        var batchSpecific = column.Field is "Batch" or "Expiry";
        // Batch and expiry are locked for items without batches, and prefilled count rows lock
        // item and batch so only the counted quantity can change.
        builder.AddAttribute(a++, "readonly", column.ReadOnly || (batchSpecific && !row.TrackBatches) ||
            (row.SuggestedCount && column.Field is "Item" or "Batch"));
        builder.AddAttribute(a++, "value", Value(row, column.Field));
        builder.AddAttribute(a++, "autocomplete", "off");
        // In opening mode, price cells announce the unit they are priced in, which follows the
        // row's pack/loose choice.
        builder.AddAttribute(a++, "aria-label", _mode == StockEntryMode.OpeningStock && column.Field is "Mrp" or "Cost" && row.ItemId > 0 ? $"{column.En} per {SelectedUnit(row)} for {row.Item}" : null);
        // Fires on every keystroke, so `Changed` runs per character and each keystroke restarts
        // the draft timer.
        builder.AddAttribute(a++, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Changed(row, column.Field, e.Value?.ToString() ?? "")));
        builder.CloseElement();
        builder.OpenElement(a++, "span"); builder.AddAttribute(a++, "class", column.Suggest != null ? "bulkghost" : null); builder.AddAttribute(a++, "hidden", column.Suggest == null); builder.CloseElement();
        if (error != null) { builder.OpenElement(a++, "span"); builder.AddAttribute(a++, "class", "cellerror"); builder.AddContent(a++, "!"); builder.CloseElement(); }
        builder.CloseElement();
    };

    /// <summary>
    /// Applies one typed cell value. Any edit cancels a confirmed or open review, so changed
    /// numbers are always reviewed again before posting.
    /// </summary>
    private void Changed(Row row, string field, string value)
    {
        if (field == "Expiry") value = FormatExpiryInput(value);
        // Compared before the field is assigned, so retyping the same text does not mark a
        // suggested row as touched.
        var changed = !string.Equals(Value(row, field), value, StringComparison.Ordinal);
        _reviewConfirmed = false; _showReview = false;
        if (_mode == StockEntryMode.OpeningStock && changed) row.OpeningTouched = true;
        // `CountTouched` is what lets a prefilled count row become meaningful; only a real change
        // to "Counted" sets it.
        if (_mode != StockEntryMode.OpeningStock && field == "Counted" && changed) row.CountTouched = true;
        switch (field)
        {
            // Changing the item or batch text re-runs `Resolve`, which can change the system
            // quantity and therefore the variance.
            case "Item": row.Item = value; Resolve(row); break;
            case "Batch": row.Batch = value; Resolve(row); break;
            case "Expiry": row.Expiry = value; break;
            case "Counted": row.Counted = value; Calculate(row); break;
            case "Mrp": row.Mrp = value; break;
            case "Cost": row.Cost = value; break;
            case "Rack": row.Rack = value; break;
        }
        // Only this field's error is cleared here; the field is checked again when the JavaScript
        // grid calls `ValidateCell`.
        row.Errors.Remove(field); _message = null;
        // Dirty means at least one row would be saved in the current mode, not merely that
        // something was typed.
        Host?.SetDirty(_rows.Any(MeaningfulData));
        ScheduleDraft();
    }

    /// <summary>
    /// Keeps at most six digits and puts a slash after the second: "0826" gives "08/26", "082026"
    /// gives "08/2026", "8" stays "8", and "08-2026" also gives "08/2026".
    /// </summary>
    private static string FormatExpiryInput(string value)
    {
        var digits = new string(value.Where(char.IsDigit).Take(6).ToArray());
        return digits.Length <= 2 ? digits : digits[..2] + "/" + digits[2..];
    }

    /// <summary>
    /// Recomputes everything derived from the item and batch text. Unknown text leaves `ItemId` 0,
    /// an empty `System` and no variance, so the row shows as unresolved.
    /// </summary>
    private void Resolve(Row row)
    {
        var previousItemId = row.ItemId;
        // These are reset first so a failed lookup cannot keep the previous item's stock; `Factor`
        // and the unit names are only replaced on a match.
        row.ItemId = 0; row.System = ""; row.SystemValue = 0; row.BaseSystemValue = 0;
        row.SystemKnown = false; row.Variance = ""; row.TrackBatches = false;
        if (!_byRef.TryGetValue(row.Item.Trim(), out var item)) return;
        row.ItemId = item.Id; row.Factor = item.Factor; row.TrackBatches = item.TrackBatches;
        // Without cost permission, a cost typed for the previous item is not carried to the new
        // one.
        if (!CanSeeStockCost && previousItemId != item.Id) row.Cost = "";
        row.PackUnit = item.Unit; row.LooseUnit = item.LooseUnit;
        // Pack/loose mode resets only when the row switches from one known item to another, so a
        // restored draft keeps its `LooseMode` on first resolve.
        if (previousItemId != 0 && previousItemId != item.Id) row.LooseMode = false;
        if (_mode == StockEntryMode.OpeningStock)
        {
            // Catalog MRP, cost and rack fill only empty cells, so values the user typed survive
            // re-resolving.
            if (string.IsNullOrWhiteSpace(row.Mrp) && item.MrpPerDisplayUnit > 0) row.Mrp = item.MrpPerDisplayUnit.ToString("0.##", CultureInfo.InvariantCulture);
            if (CanSeeStockCost && string.IsNullOrWhiteSpace(row.Cost) && item.CostPerDisplayUnit > 0) row.Cost = item.CostPerDisplayUnit.ToString("0.##", CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(row.Rack) && !string.IsNullOrWhiteSpace(item.RackLocation)) row.Rack = item.RackLocation;
            if (!item.TrackBatches) { row.Batch = ""; row.Expiry = ""; }
            // Base stock is in loose units, for example 3 packs × factor 10 = 30, and is always
            // known in opening mode because the whole item's quantity is used.
            row.BaseSystemValue = item.Quantity * item.Factor; row.SystemKnown = true;
            // Prefills the opening quantity with current stock in the chosen unit when the cell is
            // empty: 2.5 packs × 10 gives 25 base, shown as 2.5 in pack mode or 25 in loose mode.
            if (string.IsNullOrWhiteSpace(row.Counted) && item.Quantity > 0) row.Counted = (item.Quantity * item.Factor / Math.Max(1m, row.LooseMode ? 1m : row.Factor)).ToString("0.####", CultureInfo.InvariantCulture);
        }
        else if (item.TrackBatches)
        {
            // A batch may be typed as its number or its display text; exactly one match is needed.
            // No match or several leave `SystemKnown` false, which `Validate` and `SaveAll` report
            // as a batch problem.
            var matches = item.Batches.Where(batch => batch.Number.Equals(row.Batch.Trim(), StringComparison.OrdinalIgnoreCase) ||
                                                     batch.Display.Equals(row.Batch.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            var batch = matches.Count == 1 ? matches[0] : null;
            if (batch != null) { row.BaseSystemValue = batch.Quantity * item.Factor; row.SystemKnown = true; }
        }
        else { row.Batch = ""; row.BaseSystemValue = item.Quantity * item.Factor; row.SystemKnown = true; }
        SetSystemDisplay(row); Calculate(row);
    }

    /// <summary>
    /// Switches a row between packs and loose units and rescales what was typed. With factor 10, a
    /// count of 2 packs becomes 20 loose, and an MRP of 50 per pack becomes 5 per loose unit.
    /// </summary>
    private void ChangeLooseMode(Row row, bool loose)
    {
        if (row.LooseMode == loose) return;
        var oldUnits = row.LooseMode ? 1m : row.Factor;
        var newUnits = loose ? 1m : row.Factor;
        if (TryDecimal(row.Counted, out var counted)) row.Counted = (counted * oldUnits / newUnits).ToString("0.####", CultureInfo.InvariantCulture);
        if (_mode == StockEntryMode.OpeningStock)
        {
            if (TryDecimal(row.Mrp, out var mrp)) row.Mrp = (mrp / oldUnits * newUnits).ToString("0.####", CultureInfo.InvariantCulture);
            if (TryDecimal(row.Cost, out var cost)) row.Cost = (cost / oldUnits * newUnits).ToString("0.####", CultureInfo.InvariantCulture);
        }
        row.LooseMode = loose;
        if (_mode == StockEntryMode.OpeningStock) row.OpeningTouched = true;
        // The "Counted" error is dropped because the number was rescaled; the system display and
        // variance are redone in the new unit.
        SetSystemDisplay(row); Calculate(row); row.Errors.Remove("Counted");
        _reviewConfirmed = false; _showReview = false;
        Host?.SetDirty(_rows.Any(MeaningfulData)); ScheduleDraft();
    }
    /// <summary>
    /// Converts base stock to the row's selected unit. `Math.Max` keeps the divisor at least 1, so
    /// a factor below 1 shows base units unchanged.
    /// </summary>
    private static void SetSystemDisplay(Row row)
    {
        if (!row.SystemKnown) return;
        var multiplier = row.LooseMode ? 1m : row.Factor;
        row.SystemValue = row.BaseSystemValue / Math.Max(1m, multiplier);
        row.System = row.SystemValue.ToString("0.####", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Tooltip for the system cell. Base 25 with factor 10 gives "2 {pack} + 5 {loose}", base 30
    /// gives "3 {pack} (30 {loose})", and factor 1 or less shows only loose units.
    /// </summary>
    private static string StockSummary(Row row)
    {
        if (row.Factor <= 1m) return $"{row.BaseSystemValue:0.####} {row.LooseUnit}";
        var packs = decimal.Truncate(row.BaseSystemValue / row.Factor);
        var loose = row.BaseSystemValue - (packs * row.Factor);
        return loose == 0 ? $"{packs:0} {row.PackUnit} ({row.BaseSystemValue:0.####} {row.LooseUnit})"
            : $"{packs:0} {row.PackUnit} + {loose:0.####} {row.LooseUnit}";
    }
    /// <summary>
    /// Decides which rows count as entered: for save, draft, dirty flag and the row-count badge.
    /// </summary>
    private bool MeaningfulData(Row row) => _mode switch
    {
        StockEntryMode.OpeningStock => OpeningRowEntered(row),
        StockEntryMode.PhysicalStockCount => PhysicalRowEntered(row),
        _ => row.HasData
    };
    /// <summary>
    /// Untouched opening suggestions start at "0", so they count only once a positive quantity is
    /// entered; other rows count as soon as any text cell has content.
    /// </summary>
    private static bool OpeningRowEntered(Row row)
    {
        if (!row.SuggestedOpening) return row.HasData;
        return decimal.TryParse(row.Counted, NumberStyles.Number, CultureInfo.InvariantCulture, out var quantity) && quantity > 0;
    }
    /// <summary>
    /// Prefilled count rows start with counted equal to system, a variance of 0. They count only
    /// after the user edits the quantity and the result differs by more than 0.0001.
    /// </summary>
    private static bool PhysicalRowEntered(Row row)
    {
        if (!row.SuggestedCount) return row.HasData;
        return row.CountTouched && decimal.TryParse(row.Variance, NumberStyles.Number, CultureInfo.InvariantCulture, out var change) && Math.Abs(change) > 0.0001m;
    }
    private Row OpeningSuggestion(StockCountCatalogItem item)
    {
        // `Counted` is set to "0" before `Resolve`, so the current-stock prefill in `Resolve` is
        // skipped and the queue row stays unentered until the user types.
        var row = new Row { Item = item.Name, Counted = "0", SuggestedOpening = true }; Resolve(row); return row;
    }
    private void PopulateOpeningQueue()
    {
        _rows.Clear();
        foreach (var item in _catalog.Where(i => i.CanEnterOpeningStock)) _rows.Add(OpeningSuggestion(item));
        Ensure(20); _focusRow = 0;
        // Focus starts on the first row's batch cell when it tracks batches, otherwise on its
        // quantity cell.
        _focusCol = _rows.FirstOrDefault()?.TrackBatches == true ? OpeningColumns.FindIndex(c => c.Field == "Batch") : OpeningColumns.FindIndex(c => c.Field == "Counted");
    }
    private void AppendOpeningQueue()
    {
        // Items already on the sheet by id are skipped, so restoring a draft does not duplicate
        // them.
        var represented = _rows.Where(r => r.ItemId > 0).Select(r => r.ItemId).ToHashSet();
        foreach (var item in _catalog.Where(i => i.CanEnterOpeningStock && !represented.Contains(i.Id))) _rows.Add(OpeningSuggestion(item));
    }
    /// <summary>
    /// Yields one row per item without batches and one per existing batch. Batch-tracked items with
    /// no batches get a placeholder that cannot be counted, with system 0 and counted 0.
    /// </summary>
    private IEnumerable<Row> CountSuggestions()
    {
        foreach (var item in _catalog)
        {
            if (!item.TrackBatches) yield return CountSuggestion(item, null);
            else if (item.Batches.Count == 0)
            {
                // The placeholder text is written after `Resolve` found no batch, then system
                // stock is forced to a known 0 so the row displays "0" and no variance.
                var row = CountSuggestion(item, null); row.Batch = "No batch — use Opening Stock";
                row.BaseSystemValue = 0; row.SystemKnown = true; row.CanCount = false; SetSystemDisplay(row);
                row.Counted = "0"; Calculate(row); yield return row;
            }
            else foreach (var batch in item.Batches) yield return CountSuggestion(item, batch);
        }
    }
    /// <summary>
    /// Prefills counted with system stock, raised to 0 if negative. A system of -3 therefore starts
    /// at counted 0 and variance "+3", which is still ignored until the user touches the quantity.
    /// </summary>
    private Row CountSuggestion(StockCountCatalogItem item, StockCountBatchChoice? batch)
    {
        var row = new Row { Item = item.Name, Batch = batch?.Display ?? "", SuggestedCount = true };
        Resolve(row);
        row.Counted = row.SystemKnown ? Math.Max(0, row.SystemValue).ToString("0.####", CultureInfo.InvariantCulture) : "0"; Calculate(row);
        return row;
    }
    /// <summary>
    /// Identity used to avoid adding queue rows already on the sheet. Unresolved rows use their
    /// text, items without batches use the id, and batch rows use "id|display", so a batch typed by
    /// number matches the suggested display row.
    /// </summary>
    private string CountKey(Row row)
    {
        if (row.ItemId <= 0) return row.Item.Trim();
        var item = _catalog.FirstOrDefault(i => i.Id == row.ItemId);
        if (item == null || !item.TrackBatches) return row.ItemId.ToString(CultureInfo.InvariantCulture);
        var batch = item.Batches.FirstOrDefault(b => b.Number.Equals(row.Batch.Trim(), StringComparison.OrdinalIgnoreCase) ||
                                                   b.Display.Equals(row.Batch.Trim(), StringComparison.OrdinalIgnoreCase));
        return $"{row.ItemId}|{batch?.Display ?? row.Batch.Trim()}";
    }
    private void PopulateCountQueue()
    {
        _rows.Clear();
        _rows.AddRange(CountSuggestions());
        Ensure(20);
        _focusRow = 0; _focusCol = CountColumns.FindIndex(c => c.Field == "Counted");
    }
    /// <summary>
    /// A guide plan shows only its target item or batch rows plus blank rows.
    /// </summary>
    private void PopulateGuidedQueue()
    {
        _rows.Clear();
        AppendGuidedItem();
        Ensure(20);
        SetGuideFocus();
    }
    /// <summary>
    /// Adds the guide's rows unless they already exist. A missing item only sets an error message,
    /// and an item that cannot take opening stock switches the mode to physical count.
    /// </summary>
    private void AppendGuidedItem()
    {
        if (_guide == null) return;
        var item = _catalog.FirstOrDefault(x => x.Id == _guide.ItemId);
        if (item == null)
        {
            _message = _guide.ItemName + " is no longer available.";
            _ok = false;
            return;
        }
        if (_mode == StockEntryMode.OpeningStock && !item.CanEnterOpeningStock) _mode = StockEntryMode.PhysicalStockCount;
        if (_rows.Any(r => r.ItemId == item.Id && GuideBatchMatches(r))) return;
        if (_mode == StockEntryMode.OpeningStock) _rows.Add(OpeningSuggestion(item));
        else if (_mode == StockEntryMode.PhysicalStockCount) _rows.AddRange(CountSuggestions().Where(r => r.ItemId == item.Id && GuideBatchMatches(r)));
        else _rows.Add(CountSuggestion(item, null));
    }
    /// <summary>
    /// With no guide batch number, every row of the guide item matches; otherwise the row's batch
    /// must equal the guide's number or its display text, ignoring case.
    /// </summary>
    private bool GuideBatchMatches(Row row)
    {
        if (_guide?.BatchNumber is { Length: > 0 } batchNumber &&
            !row.Batch.Equals(batchNumber, StringComparison.OrdinalIgnoreCase))
            return _guide.BatchDisplay is { Length: > 0 } display && row.Batch.Equals(display, StringComparison.OrdinalIgnoreCase);
        return true;
    }
    private void SetGuideFocus()
    {
        if (_guide == null) return;
        // Prefers a countable row, so batch-less placeholders are chosen only when nothing else
        // matches.
        _guideTargetRow = _rows.FindIndex(r => r.ItemId == _guide.ItemId && GuideBatchMatches(r) && r.CanCount);
        if (_guideTargetRow < 0)
            _guideTargetRow = _rows.FindIndex(r => r.ItemId == _guide.ItemId && GuideBatchMatches(r));
        if (_guideTargetRow >= 0)
        {
            _focusRow = _guideTargetRow;
            // Uses the current mode's columns, because `AppendGuidedItem` may have switched the
            // mode.
            _focusCol = Columns.ToList().FindIndex(c => c.Field == "Counted");
        }
    }
    private void AppendCountQueue()
    {
        // Compares identities ignoring case so a differently-cased batch entry still counts as
        // present.
        var represented = _rows.Where(r => r.ItemId > 0).Select(CountKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var row in CountSuggestions())
            if (!represented.Contains(CountKey(row))) _rows.Add(row);
    }
    /// <summary>
    /// Inserts a fresh batch row for the same item under the given row. Batch and expiry are blank
    /// and the quantity is "0". It is marked as a suggestion, so it counts as entered only once a
    /// positive quantity is typed.
    /// </summary>
    private void AddBatchRow(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= _rows.Count) return;
        var original = _rows[rowIndex];
        var copy = new Row
        {
            Item = original.Item, Counted = "0", Mrp = original.Mrp,
            Cost = CanSeeStockCost ? original.Cost : "", Rack = original.Rack,
            ItemId = original.ItemId, Factor = original.Factor, TrackBatches = original.TrackBatches,
            LooseMode = original.LooseMode, PackUnit = original.PackUnit, LooseUnit = original.LooseUnit,
            SuggestedOpening = true
        };
        _rows.Insert(rowIndex + 1, copy);
        _focusRow = rowIndex + 1;
        _focusCol = OpeningColumns.FindIndex(c => c.Field == "Batch");
        // `Refresh` re-initialises the JavaScript grid because row indices below the insertion
        // shifted.
        ScheduleDraft(); Refresh();
    }

    /// <summary>
    /// Variance is counted minus system in the selected unit: system 12 and counted 10 give "-2".
    /// It stays blank when the count is not a number or system stock is unknown.
    /// </summary>
    private static void Calculate(Row row)
    {
        row.Variance = decimal.TryParse(row.Counted, NumberStyles.Number, CultureInfo.InvariantCulture, out var c) && row.System.Length > 0
            ? (c - row.SystemValue).ToString("+0.####;-0.####;0") : "";
    }

    /// <summary>
    /// Called from JavaScript when it needs more rows than exist, for example before pasting a
    /// block below the last row.
    /// </summary>
    [JSInvokable] public Task EnsureRows(int required) { Ensure(required); StateHasChanged(); return Task.CompletedTask; }

    /// <summary>
    /// Called from JavaScript after a cell is edited. It re-checks that one field, recounts all row
    /// errors and re-renders only when an error appeared or disappeared.
    /// </summary>
    [JSInvokable]
    public Task ValidateCell(int rowIndex, string field)
    {
        if (rowIndex < 0 || rowIndex >= _rows.Count) return Task.CompletedTask;
        var row = _rows[rowIndex];
        var changed = row.Errors.Remove(field);
        var problem = Validate(row, field);
        if (problem != null) { Error(row, field, problem); _message = problem; _ok = false; }
        _errorCount = _rows.Sum(r => r.Errors.Count);
        // Clears the banner only when no errors remain and it is not a success message.
        if (_errorCount == 0 && !_ok) _message = null;
        if (changed || problem != null) StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the first problem for one field, or null. Untouched opening suggestions and rows
    /// with no text are never flagged.
    /// </summary>
    private string? Validate(Row row, string field)
    {
        if (_mode == StockEntryMode.OpeningStock && row.SuggestedOpening && !OpeningRowEntered(row)) return null;
        if (!row.HasData) return null;
        if (field == "Item" && row.ItemId == 0) return "Choose an existing item. · सूची से सही माल चुनें।";
        if (field == "Batch" && row.TrackBatches)
        {
            if (string.IsNullOrWhiteSpace(row.Batch)) return "Batch number is required. · बैच नंबर जरूरी है।";
            if (_mode != StockEntryMode.OpeningStock && row.System.Length == 0) return "Choose one existing batch. · सही बैच चुनें।";
        }
        if (field == "Expiry" && _mode == StockEntryMode.OpeningStock && row.TrackBatches &&
            Session.CurrentCompany?.BusinessType == BusinessType.Pharmacy && !TryExpiry(row.Expiry, out _))
            return "Write expiry as MM/YY or MM/YYYY. · एक्सपायरी MM/YY या MM/YYYY में लिखें।";
        if (field is "Counted" or "Mrp" or "Cost")
        {
            if (!decimal.TryParse(Value(row, field), NumberStyles.Number, CultureInfo.InvariantCulture, out var number)) return "Enter a valid number. · सही संख्या लिखें।";
            // Opening quantity must be above zero, while a shelf count may be zero; MRP and cost
            // may be zero but not negative.
            if ((field == "Counted" && (_mode == StockEntryMode.OpeningStock ? number <= 0 : number < 0))
                || (field != "Counted" && number < 0))
            {
                if (field != "Counted") return "Negative amount is not allowed. · रकम शून्य से कम नहीं हो सकती।";
                if (_mode != StockEntryMode.OpeningStock) return "Physical count cannot be negative. · गिनती शून्य से कम नहीं हो सकती।";
                return "Opening quantity must be more than zero. · शुरुआती मात्रा शून्य से अधिक रखें।";
            }
            // Pharmacy batch stock needs a printed MRP above zero; zero passes the negative check
            // above but is caught here.
            if (_mode == StockEntryMode.OpeningStock && field == "Mrp" && row.TrackBatches &&
                Session.CurrentCompany?.BusinessType == BusinessType.Pharmacy && number <= 0)
                return "Enter printed MRP for this batch. · इस बैच की छपी MRP लिखें।";
            if (_mode == StockEntryMode.OpeningStock && field == "Cost" && number <= 0 &&
                TryDecimal(row.Counted, out var openingQuantity) && openingQuantity > 0)
                return "Purchase cost is required when opening quantity is more than zero; it keeps stock value and profit correct.";
            // Pharmacy counts must be whole in the selected unit: 2.5 packs is rejected, while 25
            // loose units with factor 10 is accepted.
            if (field == "Counted" && Session.CurrentCompany?.BusinessType == BusinessType.Pharmacy && number != decimal.Truncate(number))
                return "Write a whole number of " + SelectedUnit(row) + ".";
            // A placeholder row for a batch-tracked item with no batches cannot take a positive
            // count once the user has touched it.
            if (field == "Counted" && _mode == StockEntryMode.PhysicalStockCount && !row.CanCount && row.CountTouched && number > 0)
                return "No batch exists for this item. Enter it in Opening stock so its batch and expiry are recorded.";
        }
        return null;
    }

    /// <summary>
    /// For batch-tracked items in opening mode it delegates to `AddBatchRow`. Otherwise it copies
    /// every typed and computed value; suggestion flags, `CountTouched` and `CanCount` keep their
    /// defaults, so the copy counts as entered through `HasData`.
    /// </summary>
    [JSInvokable] public Task DuplicateRow(int rowIndex) { if (rowIndex >= 0 && rowIndex < _rows.Count) { var original = _rows[rowIndex]; if (_mode == StockEntryMode.OpeningStock && original.TrackBatches) { AddBatchRow(rowIndex); return Task.CompletedTask; } _rows.Insert(rowIndex + 1, new Row { Item = original.Item, Batch = original.Batch, Expiry = original.Expiry,
        System = original.System, Counted = original.Counted, Variance = original.Variance, Mrp = original.Mrp,
        Cost = CanSeeStockCost ? original.Cost : "", Rack = original.Rack, ItemId = original.ItemId, Factor = original.Factor,
        SystemValue = original.SystemValue, BaseSystemValue = original.BaseSystemValue,
        TrackBatches = original.TrackBatches, SystemKnown = original.SystemKnown, LooseMode = original.LooseMode,
        PackUnit = original.PackUnit, LooseUnit = original.LooseUnit });
        _focusRow = rowIndex + 1; ScheduleDraft(); Refresh(); } return Task.CompletedTask; }

    /// <summary>
    /// The index is clamped to 0…row count, so an out-of-range request appends or prepends.
    /// </summary>
    [JSInvokable] public Task InsertRow(int rowIndex) { _rows.Insert(Math.Clamp(rowIndex, 0, _rows.Count), new Row()); ScheduleDraft(); Refresh(); return Task.CompletedTask; }
    /// <summary>
    /// Clamps both ends to the row range, with `last` never below `first`: (5, 2) deletes only row
    /// 5. It then refills the sheet to at least 20 rows.
    /// </summary>
    [JSInvokable] public Task DeleteRows(int first, int last)
    {
        first = Math.Clamp(first, 0, _rows.Count - 1); last = Math.Clamp(last, first, _rows.Count - 1);
        _rows.RemoveRange(first, last - first + 1); Ensure(20); ScheduleDraft(); Refresh(); return Task.CompletedTask;
    }
    private void Ensure(int count) { while (_rows.Count < count) _rows.Add(new Row()); }
    private void Refresh() { _refresh = true; StateHasChanged(); }

    /// <summary>
    /// Asks before discarding a sheet that has entered rows and clears its draft. It then reseeds
    /// for the new mode and resets flags, so the next render restores that mode's draft and
    /// re-initialises the grid with suggestions.
    /// </summary>
    private async Task ChangeMode(StockEntryMode mode)
    {
        if (_mode == mode) return;
        if (_rows.Any(MeaningfulData))
        {
            if (!await JS.InvokeAsync<bool>("confirm", "Discard the current unsaved sheet and change mode?\nमौजूदा अधूरी एंट्री हटाकर तरीका बदलें?"))
                return;
            await ClearDraft();
        }
        _mode = mode;
        // A guide plan stays active across mode changes, so the new mode still shows only the
        // guided item.
        if (_guide != null) PopulateGuidedQueue();
        else if (_mode == StockEntryMode.OpeningStock) PopulateOpeningQueue();
        else if (_mode == StockEntryMode.PhysicalStockCount) PopulateCountQueue();
        else { _rows.Clear(); Ensure(20); }
        _message = null; _errorCount = 0; _ok = false; _showReview = false; _reviewConfirmed = false; _reviewRows.Clear(); _draftLoaded = false;
        _init = false; _sent = false;
        Host?.SetDirty(false); StateHasChanged();
    }

    private string ModeClass(StockEntryMode mode) => _mode == mode ? "active" : "";

    /// <summary>
    /// Unparseable dates are ignored and keep the previous date; only the date part is kept.
    /// </summary>
    private void ChangeDate(ChangeEventArgs e)
    {
        if (DateTime.TryParse(e.Value?.ToString(), out var date)) _date = date.Date;
        Host?.SetDirty(_rows.Any(MeaningfulData));
    }

    /// <summary>
    /// Runs twice per post: the first call validates and opens the review. `ConfirmReview` sets
    /// `_reviewConfirmed` and calls again, and that call posts.
    /// </summary>
    [JSInvokable]
    public async Task SaveAll()
    {
        if (_saving) return;
        // Stops a pending draft write so it cannot race with the post or the draft clear that
        // follows.
        CancelDraft();
        // Errors are rebuilt from scratch, so only problems found in this pass are shown.
        foreach (var row in _rows) row.Errors.Clear();
        // Keeps each row's index so the service's one-based `RowNumber` can be mapped back to the
        // grid row.
        var meaningful = _rows.Select((row, index) => (row, index)).Where(x => MeaningfulData(x.row)).ToList();
        var inputs = new List<StockCountRowInput>();
        foreach (var (row, index) in meaningful)
        {
            if (row.ItemId == 0) Error(row, "Item", "Choose an existing item. · सही माल चुनें।");
            // Unresolved rows get an item error and are left out of the inputs; the error count
            // stops the post anyway.
            if (!_byRef.TryGetValue(row.Item.Trim(), out var item)) continue;
            if (item.TrackBatches && string.IsNullOrWhiteSpace(row.Batch)) Error(row, "Batch", "Batch number is required. · बैच नंबर जरूरी है।");
            if (_mode != StockEntryMode.OpeningStock && item.TrackBatches && row.System.Length == 0) Error(row, "Batch", "Choose an existing batch. · सही बैच चुनें।");
            if (!TryDecimal(row.Counted, out var counted)) Error(row, "Counted", "Enter the quantity. · मात्रा लिखें।");
            else if (_mode == StockEntryMode.PhysicalStockCount && !row.CanCount && counted > 0) Error(row, "Counted", "No batch exists for this item. Enter it in Opening stock so its batch and expiry are recorded.");
            DateTime? expiry = null;
            // Expiry is parsed for every batch-tracked opening row, but a bad or empty expiry is
            // an error only for pharmacy businesses; elsewhere it is sent as null.
            if (_mode == StockEntryMode.OpeningStock && item.TrackBatches && !TryExpiry(row.Expiry, out expiry) &&
                Session.CurrentCompany?.BusinessType == BusinessType.Pharmacy) Error(row, "Expiry", "Write expiry as MM/YY or MM/YYYY. · एक्सपायरी MM/YY या MM/YYYY में लिखें।");
            var mrp = DecimalOrError(row, "Mrp", row.Mrp);
            var cost = DecimalOrError(row, "Cost", row.Cost);
            // A count that failed to parse stays 0 here, so the cost rule applies only to positive
            // quantities.
            if (_mode == StockEntryMode.OpeningStock && counted > 0 && cost <= 0)
                Error(row, "Cost", CanSeeStockCost ? "Purchase cost is required when opening quantity is more than zero; it keeps stock value and profit correct."
                    : "Ask the owner to enter the cost.");
            // `QuantityDisplayFactor` is how many base units one entered unit holds: 1 in loose
            // mode, or the pack factor, so the service can scale quantity and prices.
            inputs.Add(new StockCountRowInput { RowNumber = index + 1, ItemReference = row.Item, BatchNumber = row.Batch,
                BatchExpiry = expiry, CountedQuantity = counted, QuantityDisplayFactor = row.LooseMode ? 1m : row.Factor,
                MrpPerDisplayUnit = mrp, CostPerDisplayUnit = cost, RackLocation = row.Rack,
                Reason = _mode == StockEntryMode.StockCorrection ? StockAdjustmentReason.Correction : StockAdjustmentReason.PhysicalCount });
        }
        _errorCount = _rows.Sum(row => row.Errors.Count);
        // The draft is rescheduled so the sheet with its errors survives a restart.
        if (_errorCount > 0) { _message = "Fix highlighted cells. · लाल खाने ठीक करें।"; _ok = false; ScheduleDraft(); return; }
        // Builds the review from rows whose quantity would change. With no changes at all it skips
        // the dialog and posts directly.
        if (!_reviewConfirmed)
        {
            _reviewRows.Clear();
            foreach (var (row, _) in meaningful)
            {
                if (!TryDecimal(row.Counted, out var counted)) continue;
                // Opening stock replaces the figure, so the review shows the stock in the app now
                // as "Previous" and the change the save will make.
                var current = row.SystemValue;
                // Count rows without a known system quantity are left out of the review.
                if (_mode != StockEntryMode.OpeningStock && !row.SystemKnown) continue;
                var difference = counted - current;
                if (Math.Abs(difference) <= 0.0001m) continue;
                _reviewRows.Add(new ReviewRow(row.Item, row.Batch, current, counted, difference, SelectedUnit(row)));
            }
            if (_reviewRows.Count > 0)
            {
                _showReview = true;
                StateHasChanged();
                return;
            }
        }
        _saving = true;
        // Opening mode posts with the chosen date; the other two modes reconcile, with each row's
        // `Reason` telling them apart.
        var result = _mode == StockEntryMode.OpeningStock ? Counts.PostOpeningStock(inputs, _date) : Counts.Reconcile(inputs);
        _saving = false;
        _reviewConfirmed = false; _showReview = false;
        if (!result.Success)
        {
            // Service field names are mapped to grid columns, and row numbers outside the sheet
            // are ignored for highlighting; the first error becomes the banner.
            foreach (var problem in result.Errors)
                if (problem.RowNumber > 0 && problem.RowNumber <= _rows.Count) Error(_rows[problem.RowNumber - 1], Map(problem.Field), problem.Message);
            _errorCount = _rows.Sum(row => row.Errors.Count); _message = result.Errors.FirstOrDefault()?.Message; _ok = false;
            ScheduleDraft(); return;
        }
        // Reloads stock so the reseeded queue shows post-save quantities; `_sent` false makes the
        // next init resend the rebuilt suggestions.
        LoadCatalog(); BuildSuggestions(); _sent = false;
        if (_guide != null) PopulateGuidedQueue();
        else if (_mode == StockEntryMode.OpeningStock) PopulateOpeningQueue(); else if (_mode == StockEntryMode.PhysicalStockCount) PopulateCountQueue(); else { _rows.Clear(); Ensure(20); }
        // The draft is cleared only after a successful post, so a failed post leaves it intact.
        await ClearDraft();
        _message = _mode == StockEntryMode.OpeningStock
            ? $"✓ {result.AdjustedCount} opening-stock row(s) saved · शुरुआती स्टॉक सेव हुआ"
            : $"✓ {result.AdjustedCount} stock differences posted · स्टॉक अंतर दर्ज हुए";
        _ok = true; Host?.SetDirty(false); Refresh();
    }

    /// <summary>
    /// A blank amount counts as 0 with no error; text that does not parse or is negative adds an
    /// error and also returns 0.
    /// </summary>
    private decimal DecimalOrError(Row row, string field, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        if (TryDecimal(text, out var value) && value >= 0) return value;
        Error(row, field, "Enter a valid non-negative amount. · सही रकम लिखें।"); return 0;
    }
    private static string SelectedUnit(Row row) => row.LooseMode ? row.LooseUnit : row.PackUnit;
    /// <summary>
    /// Short header labels per mode; the full English text stays in the column tooltip.
    /// </summary>
    private string ColumnEnglish(Col column) => _mode == StockEntryMode.OpeningStock ? column.Field switch
    {
        "Expiry" => "Expiry", "Counted" => "Qty", "Mrp" => "MRP ₹", "Cost" => "Cost ₹", "Rack" => "Rack", _ => column.En
    } : column.Field switch
    {
        "System" => "App qty", "Counted" => "Shelf qty", "Variance" => "Difference", _ => column.En
    };
    private string ColumnHindi(Col column) => column.Hi;
    /// <summary>
    /// Price column tooltips name the unit prices are entered in, taken from the current rows.
    /// </summary>
    private string ColumnTitle(Col column)
    {
            var english = column.En;
        if (_mode == StockEntryMode.OpeningStock && column.Field is "Mrp" or "Cost")
            english = (column.Field == "Mrp" ? "MRP" : "Purchase cost") + " per " + SelectedPriceUnit();
        return english + " · " + column.Hi;
    }
    /// <summary>
    /// Returns the single unit all resolved rows use, "selected unit" when rows differ, or "unit"
    /// when no row is resolved.
    /// </summary>
    private string SelectedPriceUnit()
    {
        var selected = _rows.Where(row => row.ItemId > 0).ToList();
        if (selected.Count == 0) return "unit";
        var units = selected.Select(SelectedUnit).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return units.Count == 1 ? units[0] : "selected unit";
    }
    /// <summary>
    /// Closing without confirming means the next save rebuilds the review from the current rows.
    /// </summary>
    private void CloseReview() { _showReview = false; _reviewConfirmed = false; }
    private void ReviewAll() { foreach (var row in _reviewRows) row.Reviewed = true; }
    /// <summary>
    /// Ignores the click unless every review row is ticked, then posts through `SaveAll` with the
    /// review marked confirmed.
    /// </summary>
    private async Task ConfirmReview()
    {
        if (_reviewRows.Count == 0 || _reviewRows.Any(row => !row.Reviewed)) return;
        _showReview = false; _reviewConfirmed = true; await SaveAll();
    }
    /// <summary>
    /// Invariant culture, so "." is the decimal point and "," a thousands separator: "1,234.50"
    /// parses as 1234.5.
    /// </summary>
    private static bool TryDecimal(string text, out decimal value) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    /// <summary>
    /// Blank text is always a failure with a null expiry; other text is parsed by
    /// `BulkPurchaseService.TryParseExpiry`.
    /// </summary>
    private static bool TryExpiry(string text, out DateTime? expiry)
    {
        if (string.IsNullOrWhiteSpace(text)) { expiry = null; return false; }
        return BulkPurchaseService.TryParseExpiry(text, out expiry);
    }
    /// <summary>
    /// Translates the service's input property names into grid field names; unknown names pass
    /// through unchanged.
    /// </summary>
    private static string Map(string field) => field switch { "ItemReference" => "Item", "BatchNumber" => "Batch", "BatchExpiry" or "Expiry" => "Expiry",
        "CountedQuantity" => "Counted", "QuantityDisplayFactor" => "UnitMode", "RackLocation" => "Rack", _ => field };
    /// <summary>
    /// One message per field; a later error for the same field overwrites the earlier one.
    /// </summary>
    private static void Error(Row row, string field, string message) => row.Errors[field] = message;
    /// <summary>
    /// Debounces draft writes: each call cancels the previous timer and starts a new 450 ms wait.
    /// </summary>
    private void ScheduleDraft()
    {
        CancelDraft();
        _draftDelay = new CancellationTokenSource();
        _ = SaveDraftAfterDelay(_draftDelay.Token);
    }
    private async Task SaveDraftAfterDelay(CancellationToken token)
    {
        try
        {
            await Task.Delay(450, token);
            // Runs on the renderer's context so reading `_rows` and calling JavaScript do not race
            // with event handlers.
            await InvokeAsync(async () =>
            {
                // Only rows that count as entered are stored, as raw text; computed values are
                // rebuilt by `Resolve` on restore.
                var rows = _rows.Where(MeaningfulData).Select(row => new DraftRow
                {
                    Item = row.Item, Batch = row.Batch, Expiry = row.Expiry, Counted = row.Counted,
                    Mrp = row.Mrp, Cost = row.Cost, Rack = row.Rack, LooseMode = row.LooseMode
                }).ToList();
                // When nothing is entered, the stored draft is removed so an empty sheet is not
                // recovered later.
                if (rows.Count == 0) await JS.InvokeVoidAsync("dalrovioBulkGrid.clearDraft", DraftKey);
                else await JS.InvokeVoidAsync("dalrovioBulkGrid.saveDraft", DraftKey, JsonSerializer.Serialize(rows));
            });
        }
        catch (OperationCanceledException) { }
        catch { }
    }
    private async Task ClearDraft() { try { await JS.InvokeVoidAsync("dalrovioBulkGrid.clearDraft", DraftKey); } catch { } }
    /// <summary>
    /// Cancelling and disposing together means a superseded timer task ends with
    /// `OperationCanceledException`.
    /// </summary>
    private void CancelDraft() { _draftDelay?.Cancel(); _draftDelay?.Dispose(); _draftDelay = null; }
    /// <summary>
    /// Stops the draft timer first, then tells JavaScript to release the grid, and only then
    /// disposes the object reference it was calling back through.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        CancelDraft();
        try { await JS.InvokeVoidAsync("dalrovioBulkGrid.dispose", "stockCountGrid"); } catch { }
        _self?.Dispose();
    }

    private sealed record Col(string Field, string En, string Hi, string Css, string? Suggest = null, bool ReadOnly = false);
    /// <summary>
    /// Cell text is kept exactly as typed. `BaseSystemValue` holds system stock in loose units and
    /// `SystemValue` the same in the selected unit; `Key` gives the row a stable render identity.
    /// </summary>
    private sealed class Row
    {
        public Guid Key { get; } = Guid.NewGuid();
        public int ItemId; public string Item = "", Batch = "", Expiry = "", System = "", Counted = "", Variance = "", Mrp = "", Cost = "", Rack = "";
        public decimal Factor = 1;
        public bool TrackBatches, LooseMode, SystemKnown, SuggestedOpening, OpeningTouched, SuggestedCount, CountTouched;
        public decimal SystemValue, BaseSystemValue;
        public string PackUnit = "Unit", LooseUnit = "Unit";
        public bool CanCount = true;
        /// <summary>
        /// Only typed cells count; the computed system and variance text are ignored.
        /// </summary>
        public bool HasData => !string.IsNullOrWhiteSpace(Item) || !string.IsNullOrWhiteSpace(Counted) || !string.IsNullOrWhiteSpace(Batch) || !string.IsNullOrWhiteSpace(Expiry) || !string.IsNullOrWhiteSpace(Mrp) || !string.IsNullOrWhiteSpace(Cost) || !string.IsNullOrWhiteSpace(Rack);
        public Dictionary<string, string> Errors { get; } = new();
    }
    /// <summary>
    /// Serialized draft shape: only user-typed text and the unit choice are stored.
    /// </summary>
    private sealed class DraftRow { public string Item { get; set; } = ""; public string Batch { get; set; } = ""; public string Expiry { get; set; } = ""; public string Counted { get; set; } = ""; public string Mrp { get; set; } = ""; public string Cost { get; set; } = ""; public string Rack { get; set; } = ""; public bool LooseMode { get; set; } }
    /// <summary>
    /// Snapshot of one change at review time; only `Reviewed` changes afterwards, so later edits do
    /// not alter an open review.
    /// </summary>
    private sealed class ReviewRow
    {
        public ReviewRow(string item, string batch, decimal system, decimal counted, decimal difference, string unit)
        { Item = item; Batch = batch; this.System = system; Counted = counted; Difference = difference; Unit = unit; }
        public string Item { get; }
        public string Batch { get; }
        public decimal System { get; }
        public decimal Counted { get; }
        public decimal Difference { get; }
        public string Unit { get; }
        public bool Reviewed { get; set; }
    }
}
