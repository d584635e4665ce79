/*
 * Runs a spreadsheet-like item grid where every cell is kept as text on a Row until save, and each
 * keystroke flows through Changed, which updates the row, clears errors that are now resolved,
 * counts errors and schedules a delayed draft write. A browser-side grid script, started after
 * render through IJSRuntime, calls back into the JSInvokable methods to add, duplicate or delete
 * rows, check a cell, accept a catalogue name or save. OnAfterRenderAsync runs in three stages
 * across separate renders: first the saved column choice, then any unsaved draft, then the grid
 * script start. SaveAll parses and checks every filled row, then hands all of them to
 * CreateItemsBulk in one call and maps any errors it returns back onto cells by row number.
 */
using System.Globalization;
using System.Text.Json;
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
/// Bulk item entry as a spreadsheet grid: click a cell, type, press Tab.
/// Arrow keys move and copy/paste works. Unsaved rows are kept as a browser draft.
/// </summary>
public class BulkItemEntry : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private CatalogueService Catalogue { get; set; } = null!;
    [Inject] private ItemEntrySettingsService EntrySettings { get; set; } = null!;
    [Inject] private MasterDataService Data { get; set; } = null!;

    [Parameter] public BlazorHostBridge? Host { get; set; }

    /// <summary>
    /// Every grid row, filled or blank, in display order; row index here is the data-row index the
    /// grid script uses, and RowNumber in save results is this index plus one.
    /// </summary>
    private readonly List<Row> _rows = new();
    /// <summary>
    /// All known columns in display order, rebuilt by BuildColumns; visibility is decided
    /// separately by _visible.
    /// </summary>
    private readonly List<Column> _columns = new();
    // Per-field suggestion lists sent to the grid script. Category, Unit, PackName and
    // RackLocation come from the Settings entry lists.
    private readonly Dictionary<string, string[]> _suggestions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Trimmed names of items already stored, compared case-insensitively, so typing an existing
    /// name (in any letter case) is flagged as a duplicate.
    /// </summary>
    private readonly HashSet<string> _existingNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Fields currently shown; mandatory fields are always added back whenever this set is loaded
    /// or applied.
    /// </summary>
    private HashSet<string> _visible = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Working copy edited in the column dialog; it only becomes _visible when the dialog is
    /// applied, so Cancel drops the changes.
    /// </summary>
    private HashSet<string> _columnDraft = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Created once and reused for every init call, then disposed in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<BulkItemEntry>? _self;
    /// <summary>
    /// Holds the pending draft write; replacing it cancels the earlier one, so only the last edit
    /// in a burst is written.
    /// </summary>
    private CancellationTokenSource? _draftDelay;
    /// <summary>
    /// Fallback unit placed in every new row and shown as the Unit placeholder; replaced in
    /// OnInitialized.
    /// </summary>
    private string _defaultUnit = "PCS";
    private string? _message;
    private bool _messageOk;
    private bool _saving;
    private bool _preferencesLoaded;
    private bool _draftLoaded;
    /// <summary>
    /// Set once the grid script has been started; _needsGridRefresh asks for a restart after rows
    /// or columns change.
    /// </summary>
    private bool _gridInitialized;
    private bool _needsGridRefresh;
    private bool _showColumns;
    /// <summary>
    /// True once the suggestion lists and existing names have reached the grid script; later init
    /// calls send null for both until RefreshEntryLists clears it.
    /// </summary>
    private bool _suggestionsSent;
    /// <summary>
    /// Shows the opening-stock button next to a success message once a save has succeeded.
    /// </summary>
    private bool _showOpeningStockHandoff;
    private int _errorCount;
    /// <summary>
    /// Cell to refocus after the next grid init; at 0,0 no refocus call is made.
    /// </summary>
    private int _focusRow, _focusCol;
    private ItemEntryChoiceLists _entryLists = null!;
    private string _unitHelp = "";
    private string _suggestionStatus = "Ready · तैयार";

    /// <summary>
    /// Keyed by company id (0 when no company is open) and business type, so drafts from different
    /// companies or business types never mix.
    /// </summary>
    private string DraftKey => $"dalrovio:bulk-items:v2:{Session.CurrentCompany?.Id ?? 0}:{Biz}";
    /// <summary>
    /// Built the same way as the draft key, so each company and business type keeps its own column
    /// choice.
    /// </summary>
    private string ColumnKey => $"dalrovio:bulk-columns:v3:{Session.CurrentCompany?.Id ?? 0}:{Biz}";
    private BusinessType Biz => Session.CurrentCompany?.BusinessType ?? BusinessType.Retail;
    private bool IsPharma => Session.IsPharma;
    /// <summary>
    /// Counts rows with typed data; rows holding only default cells are not counted.
    /// </summary>
    private int UsedCount => _rows.Count(r => r.HasUserData);
    /// <summary>
    /// True when any row has an error on a Settings-list field, which decides whether the message
    /// bar offers the entry-list button.
    /// </summary>
    private bool HasEntryListErrors => _rows.Any(r => r.Errors.Keys.Any(f => f is "Category" or "Unit" or "PackName"));

    /// <summary>
    /// Built fresh on each call, in the order of _columns and not in the order of the saved
    /// preference.
    /// </summary>
    private IReadOnlyList<Column> VisibleColumns => _columns.Where(c => _visible.Contains(c.Field)).ToList();

    /// <summary>
    /// Lays out the toolbar, key hints, message bar, table, status footer and, when open, the
    /// column dialog; the table renders only visible columns and hands each cell to Cell.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app bulkentry");
        builder.AddAttribute(2, "tabindex", "0");
        // Catches Ctrl+Shift+C and Escape anywhere inside the page root for the column dialog.
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnRootKey));

        builder.OpenElement(4, "header");
        builder.AddAttribute(5, "class", "bulkbar");
        builder.OpenElement(6, "div");
        builder.AddMarkupContent(7, "<h1>Bulk Item Entry <span>· एक साथ माल जोड़ें</span></h1>");
        builder.OpenElement(8, "p");
        builder.AddContent(9, IsPharma ? "Medicine setup · दवाइयाँ तेज़ी से जोड़ें" : "Spreadsheet entry · बिना माउस तेज़ एंट्री");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "bulkstats");
        builder.OpenElement(12, "span");
        builder.OpenElement(13, "b");
        builder.AddContent(14, UsedCount);
        builder.CloseElement();
        builder.AddContent(15, " filled · भरे");
        builder.CloseElement();
        // The error badge appears only when at least one cell has an error.
        if (_errorCount > 0)
        {
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "bad");
            builder.OpenElement(18, "b");
            builder.AddContent(19, _errorCount);
            builder.CloseElement();
            builder.AddContent(20, " errors · गलतियाँ");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", "bulkprofile");
        builder.AddContent(23, IsPharma ? "Pharma columns · दवा" : "Shop columns · दुकान");
        builder.CloseElement();
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "id", "bulkColumns");
        builder.AddAttribute(26, "class", "bulkcolumns");
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenColumns));
        builder.AddMarkupContent(28, "⚙ Columns · कॉलम <kbd>Ctrl+Shift+C</kbd>");
        builder.CloseElement();
        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "id", "bulkSave");
        builder.AddAttribute(31, "class", "bulksave");
        // Disabled while a save runs; SaveAll also returns early on _saving, which covers the
        // Ctrl+S route from the grid script.
        builder.AddAttribute(32, "disabled", _saving);
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAll));
        builder.AddContent(34, "💾 " + (_saving ? "Saving…" : "Save all · सब सेव") + " ");
        builder.AddMarkupContent(35, "<kbd>Ctrl+S</kbd>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<BulkKeyStrip>(36);
        builder.AddComponentParameter(37, "Keys", (IReadOnlyList<BulkKeyStrip.KeyHint>)new BulkKeyStrip.KeyHint[]
        {
            new("Tab", "next field", false),
            new("Enter ↓", "move down", false),
            new("Shift+Arrow", "select", false),
            new("Ctrl+C/V", "copy/paste Excel", false),
            new("Ctrl+Space", "column", false),
            new("Ctrl+D/R", "fill", false),
            new("Ctrl+Shift+I", "increment", false),
            new("Ctrl+Shift+D", "duplicate row", false),
            new("Click #", "select row", false),
            new("Del", "delete selected row", false),
            new("Ctrl+A", "all", false),
            new("F6", "next error", false),
            new("Ctrl+S", "save all", true),
        });
        builder.CloseComponent();

        if (_message is not null)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "bulkmessage " + (_messageOk ? "ok" : "error"));
            builder.OpenElement(40, "span");
            builder.AddContent(41, _message);
            builder.CloseElement();
            // Offered only for an error message caused by Category, Unit or PackName values, and
            // only if the host supplies a way to open the entry lists.
            if (!_messageOk && HasEntryListErrors && Host?.OpenItemEntryLists is not null)
            {
                builder.OpenElement(42, "button");
                builder.AddAttribute(43, "type", "button");
                builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenEntryLists));
                builder.AddContent(45, "Manage entry lists · सूची खोलें");
                builder.CloseElement();
            }
            // Shown only after a successful save, inviting the user to enter opening stock next.
            if (_messageOk && _showOpeningStockHandoff)
            {
                builder.OpenElement(46, "button");
                builder.AddAttribute(47, "type", "button");
                builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenOpeningStock));
                builder.AddContent(49, "Continue to Opening Stock");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "id", "bulkItemGrid");
        builder.AddAttribute(52, "class", "bulkgrid");
        builder.AddAttribute(53, "role", "grid");
        builder.AddAttribute(54, "aria-label", "Bulk item spreadsheet");
        builder.OpenElement(55, "table");
        builder.OpenElement(56, "thead");
        builder.OpenElement(57, "tr");
        builder.AddMarkupContent(58, "<th class=\"rowno\">#</th>");
        foreach (var column in VisibleColumns)
        {
            builder.OpenElement(59, "th");
            builder.AddAttribute(60, "class", column.CssClass);
            builder.OpenElement(61, "span");
            builder.AddContent(62, column.English);
            builder.CloseElement();
            builder.OpenElement(63, "small");
            builder.AddContent(64, column.Secondary);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(65, "tbody");
        // Every row is rendered, blank ones too, so the grid always shows at least the minimum 20
        // rows.
        for (var rowIndex = 0; rowIndex < _rows.Count; rowIndex++)
        {
            var row = _rows[rowIndex];
            builder.OpenElement(66, "tr");
            builder.AddAttribute(67, "data-row", rowIndex);
            // Marks the row as filled and/or in error for styling; both parts may be empty.
            builder.AddAttribute(68, "class", (row.HasUserData ? "filled" : "") + " " + (row.Errors.Count > 0 ? "has-error" : ""));
            // Ties the row element to the row's Guid so inserts, duplicates and deletes move the
            // right DOM rows instead of reusing them by position.
            builder.SetKey(row.Key);
            builder.OpenElement(69, "th");
            builder.AddAttribute(70, "class", "rowno");
            builder.AddAttribute(71, "scope", "row");
            // Row numbers are shown one-based, matching RowNumber sent on save and used in
            // messages.
            builder.AddContent(72, rowIndex + 1);
            builder.CloseElement();
            var colIndex = 0;
            // colIndex counts visible columns only, so data-col differs from the column's place in
            // _columns whenever some columns are hidden.
            foreach (var column in VisibleColumns)
                builder.AddContent(73, Cell(row, rowIndex, colIndex++, column));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(74, "footer");
        builder.AddAttribute(75, "class", "bulkstatus");
        builder.OpenElement(76, "span");
        builder.AddAttribute(77, "id", "bulkSuggestionStatus");
        builder.AddContent(78, _suggestionStatus);
        builder.CloseElement();
        builder.OpenElement(79, "span");
        builder.AddContent(80, "Units: ");
        builder.AddContent(81, _unitHelp);
        builder.CloseElement();
        builder.AddMarkupContent(82, "<span>GST: 0, 5, 12, 18, 28</span>");
        if (IsPharma)
            builder.AddMarkupContent(83, "<span>Opening batches: use Stock Entry &amp; Count · शुरुआती बैच: स्टॉक एंट्री खोलें</span>");
        else
            builder.AddMarkupContent(84, "<span>Opening qty can be entered here; batch-tracked stock continues in Stock Entry.</span>");
        builder.AddMarkupContent(85, "<span class=\"spacer\"></span>");
        builder.AddMarkupContent(86, "<span>Blank rows are ignored · खाली पंक्तियाँ सेव नहीं होंगी</span>");
        builder.CloseElement();

        // The dialog lists every column, not just the visible ones, and its checkboxes reflect
        // _columnDraft.
        if (_showColumns)
        {
            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "bulkcoloverlay");
            builder.AddAttribute(89, "role", "presentation");
            builder.OpenElement(90, "section");
            builder.AddAttribute(91, "class", "bulkcolpanel");
            builder.AddAttribute(92, "role", "dialog");
            builder.AddAttribute(93, "aria-modal", "true");
            builder.AddAttribute(94, "aria-labelledby", "bulkColumnTitle");
            builder.AddAttribute(95, "tabindex", "0");
            builder.OpenElement(96, "header");
            builder.AddMarkupContent(97, "<div><h2 id=\"bulkColumnTitle\">Choose columns</h2><p>दिखाने वाले कॉलम चुनें · saved for this company and business type</p></div>");
            builder.OpenElement(98, "button");
            builder.AddAttribute(99, "class", "x");
            builder.AddAttribute(100, "data-modal-close");
            builder.AddAttribute(101, "aria-label", "Close");
            builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseColumns));
            builder.AddContent(103, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "bulkcollist");
            foreach (var column in _columns)
            {
                builder.OpenElement(106, "label");
                builder.AddAttribute(107, "class", column.Mandatory ? "required" : "");
                builder.OpenElement(108, "input");
                builder.AddAttribute(109, "type", "checkbox");
                builder.AddAttribute(110, "checked", _columnDraft.Contains(column.Field));
                // Mandatory columns are shown checked but cannot be unticked.
                builder.AddAttribute(111, "disabled", column.Mandatory);
                // The checkbox value arrives as a bool and goes to ToggleDraftColumn, which still
                // refuses to remove mandatory fields.
                builder.AddAttribute(112, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleDraftColumn(column.Field, (bool)e.Value!)));
                builder.CloseElement();
                builder.OpenElement(113, "span");
                builder.OpenElement(114, "b");
                builder.AddContent(115, column.English);
                builder.CloseElement();
                builder.OpenElement(116, "small");
                builder.AddContent(117, column.Secondary);
                builder.CloseElement();
                builder.CloseElement();
                if (column.Mandatory)
                    builder.AddMarkupContent(118, "<em>Required · जरूरी</em>");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(119, "footer");
            builder.OpenElement(120, "button");
            builder.AddAttribute(121, "class", "ghost");
            builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetColumnDraft));
            builder.AddContent(123, "Recommended · सुझाया हुआ");
            builder.CloseElement();
            builder.AddMarkupContent(124, "<span class=\"spacer\"></span>");
            builder.OpenElement(125, "button");
            builder.AddAttribute(126, "class", "ghost");
            builder.AddAttribute(127, "data-modal-close");
            builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseColumns));
            builder.AddContent(129, "Cancel · रहने दें");
            builder.CloseElement();
            builder.OpenElement(130, "button");
            builder.AddAttribute(131, "class", "primary");
            builder.AddAttribute(132, "data-modal-default");
            builder.AddAttribute(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyColumns));
            builder.AddContent(134, "Apply columns · लागू करें");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Loads units, entry lists, existing items and suggestion lists, builds the columns and starts
    /// with 20 blank rows; draft restore waits for OnAfterRenderAsync because it needs the browser.
    /// </summary>
    protected override void OnInitialized()
    {
        // Unit, category, pack-name and rack choices come from this company's Settings lists.
        var unitOptions = BusinessProfiles.FilterUnits(Data.Units(), Biz, unit => unit.Symbol);
        var preferredUnits = BusinessProfiles.PreferredUnits(Biz);
        // When the business type has no preferred units, PCS is picked from the filtered units;
        // otherwise the first filtered unit. Failing that, the first filtered unit, then the first
        // unit overall, then the literal PCS.
        _defaultUnit = (preferredUnits.Length == 0
                ? unitOptions.FirstOrDefault(unit => unit.Symbol.Equals("PCS", StringComparison.OrdinalIgnoreCase))?.Symbol
                : unitOptions.FirstOrDefault()?.Symbol)
            ?? unitOptions.FirstOrDefault()?.Symbol
            ?? Data.Units().FirstOrDefault()?.Symbol
            ?? "PCS";
        // Settings owns every accepted choice shown beside a Category/Unit/pack-name cell.
        _entryLists = EntrySettings.GetLists(Biz);
        _unitHelp = string.Join(", ", _entryLists.Values("Unit"));
        BuildColumns();
        // Default visible columns apply until a saved preference is read after first render.
        _visible = DefaultColumns();

        // The returned items give both the duplicate-name set and the HSN suggestions.
        var existing = Data.Items(null, false, 2000);
        _existingNames.UnionWith(existing.Select(i => i.ItemName.Trim()));
        // Item names are suggested from earlier entries and the catalogue; new names stay free text.
        _suggestions["ItemName"] = Data.ItemNameSuggestions(Biz).Concat(Catalogue.DisplayNames(Biz)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        _suggestions["Category"] = _entryLists.Values("Category");
        _suggestions["RackLocation"] = _entryLists.Values("RackLocation");
        _suggestions["Unit"] = _entryLists.Values("Unit");
        _suggestions["PackName"] = _entryLists.Values("PackName");
        // HSN suggestions are the distinct non-blank codes of existing items, sorted; e.g. 3004,
        // 1006, 3004 gives 1006, 3004.
        _suggestions["HsnCode"] = existing.Select(i => i.HsnCode).Where(h => !string.IsNullOrWhiteSpace(h)).Cast<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(h => h).ToArray();
        // Each tax slab's IGST rate formatted with up to two decimals, e.g. 18.00 becomes "18" and
        // 2.50 becomes "2.5"; this list is also the set of accepted GST values in
        // ValidateCellValue.
        _suggestions["GstPercent"] = Data.TaxSlabs().Select(t => t.IgstRate.ToString("0.##", CultureInfo.InvariantCulture)).ToArray();
        _suggestions["GstIncluded"] = new[] { "Y", "N" };
        _suggestions["IsService"] = new[] { "N", "Y" };
        _suggestions["TrackBatches"] = new[] { "Y", "N" };

        // Every bulk-entry page opens with the same 20 ready rows. Unsaved work is
        // restored after first render.
        EnsureMinimumRows(20);
    }

    /// <summary>
    /// Labels, placeholders and input modes change with the pharma profile; field names never
    /// change, so drafts and preferences stay readable across profiles.
    /// </summary>
    private void BuildColumns()
    {
        _columns.Clear();
        _columns.Add(new Column("ItemName", IsPharma ? "Medicine name" : "Item name", IsPharma ? "दवाई का नाम" : "माल का नाम", "w-name",
            IsPharma ? "e.g. Paracetamol 500mg" : "e.g. Basmati Rice 5kg", "text", Mandatory: true));
        _columns.Add(new Column("Category", "Category", "श्रेणी", "w-mid", CategoryPlaceholder(), "text"));
        _columns.Add(new Column("Unit", IsPharma ? "Loose unit" : "Unit", IsPharma ? "खुली इकाई" : "इकाई", "w-short", _defaultUnit, "text", Mandatory: true));
        _columns.Add(new Column("PackName", "Pack name", "पैक का नाम", "w-mid", IsPharma ? "Strip / Bottle" : "Box / Carton", "text"));
        _columns.Add(new Column("UnitsPerPack", "Units / pack", "एक पैक में", "w-num", IsPharma ? "10" : "1", "numeric"));
        _columns.Add(new Column("HsnCode", "HSN / SAC", "HSN / SAC कोड", "w-code", "e.g. 3004", "numeric"));
        _columns.Add(new Column("PurchasePrice", IsPharma ? "Buy / pack ₹" : "Purchase ₹", IsPharma ? "पैक खरीद भाव" : "खरीद भाव", "w-num", "0.00", "decimal"));
        _columns.Add(new Column("SellingPrice", IsPharma ? "Sell / pack ₹" : "Selling ₹", IsPharma ? "पैक बिक्री भाव" : "बिक्री भाव", "w-num", "0.00", "decimal"));
        _columns.Add(new Column("Mrp", IsPharma ? "MRP / pack ₹" : "MRP ₹", IsPharma ? "पैक MRP" : "छपी MRP", "w-num", "0.00", "decimal"));
        _columns.Add(new Column("GstPercent", "GST %", "GST दर", "w-short", "0/5/12/18/28", "decimal"));
        _columns.Add(new Column("GstIncluded", "GST included?", "GST शामिल?", "w-yn", "Y/N", "text"));
        // Pharma opening quantity is counted in whole packs, hence the numeric input mode instead
        // of decimal.
        _columns.Add(new Column("OpeningQuantity", IsPharma ? "Opening packs" : "Opening qty", IsPharma ? "शुरुआती पैक" : "शुरुआती मात्रा", "w-num", "0", IsPharma ? "numeric" : "decimal"));
        _columns.Add(new Column("ReorderLevel", IsPharma ? "Warn at packs" : "Reorder at", IsPharma ? "इतने पैक पर चेतावनी" : "कम स्टॉक चेतावनी", "w-num", "0", IsPharma ? "numeric" : "decimal"));
        _columns.Add(new Column("RackLocation", "Rack / location", "रैक / जगह", "w-mid", "e.g. Rack A-1", "text"));
        _columns.Add(new Column("Barcode", "Barcode", "बारकोड", "w-code", "scan or type", "text"));
        _columns.Add(new Column("WholesalePrice", IsPharma ? "Wholesale / pack ₹" : "Wholesale ₹", "थोक भाव", "w-num", "0.00", "decimal"));
        _columns.Add(new Column("IsService", "Service?", "सेवा?", "w-yn", "Y/N", "text"));
        // TrackBatches is not a column for pharma, whose rows always default to Y in NewRow.
        if (!IsPharma) _columns.Add(new Column("TrackBatches", "Track batches?", "बैच रखें?", "w-yn", "Y/N", "text"));
    }

    private string CategoryPlaceholder() => Biz switch
    {
        BusinessType.Pharmacy => "e.g. Tablets",
        BusinessType.Kirana => "e.g. Rice",
        BusinessType.Stationery => "e.g. Paper",
        BusinessType.Hardware => "e.g. Tools",
        BusinessType.Garment => "e.g. Men",
        BusinessType.Electronics => "e.g. Mobiles",
        _ => "e.g. General",
    };

    /// <summary>
    /// Returns a fresh set every time, so callers may change it without touching later defaults.
    /// </summary>
    private HashSet<string> DefaultColumns()
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ItemName", "Category", "Unit",
            "PackName", "UnitsPerPack",
            "HsnCode", "PurchasePrice", "SellingPrice", "Mrp", "GstPercent", "GstIncluded",
            "ReorderLevel", "RackLocation", "Barcode",
        };
        // Pharma opening stock is entered batch by batch in Stock Entry, so that column starts hidden.
        if (!IsPharma) columns.Add("OpeningQuantity");
        return columns;
    }

    // ----- State <-> DOM -----

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // First stage: read the saved column choice once; on success it re-renders and returns,
        // leaving the draft for the next pass.
        if (!_preferencesLoaded)
        {
            _preferencesLoaded = true;
            try
            {
                var json = await JS.InvokeAsync<string?>("dalrovioBulkGrid.loadPreference", ColumnKey);
                // The preference is a JSON list of field names; blank or missing storage counts as
                // no preference.
                var saved = string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<List<string>>(json);
                if (saved is { Count: > 0 })
                {
                    var known = _columns.Select(c => c.Field).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // Unknown fields are dropped, e.g. a saved TrackBatches disappears when the
                    // profile is pharma, and mandatory fields are added back next.
                    _visible = saved.Where(known.Contains).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    foreach (var mandatory in _columns.Where(c => c.Mandatory)) _visible.Add(mandatory.Field);
                    StateHasChanged();
                    return;
                }
            }
            catch
            {
                // Column memory is only a convenience. If the browser preference is unavailable
                // or unreadable, the default grid is still shown.
            }
        }

        // Second stage: restore unsaved rows once; a draft holding only blank rows is ignored and
        // the pass goes on to grid init.
        if (!_draftLoaded)
        {
            _draftLoaded = true;
            try
            {
                var draft = await JS.InvokeAsync<string?>("dalrovioBulkGrid.loadDraft", DraftKey);
                // Only the serialized cell texts come back; errors and catalogue markers are not
                // stored, and each restored row gets the Key it was saved with.
                var restored = string.IsNullOrWhiteSpace(draft) ? null : JsonSerializer.Deserialize<List<Row>>(draft);
                if (restored is not null && restored.Any(r => r.HasUserData))
                {
                    // Never restore a purchase price the current user is not allowed to see.
                    if (!Session.Can("AccountsReports", PermissionAction.View))
                        foreach (var restoredRow in restored) restoredRow.PurchasePrice = "";
                    _rows.Clear();
                    _rows.AddRange(restored);
                    // A draft of, say, 3 rows is topped up to 20 blank rows.
                    EnsureMinimumRows(20);
                    // Fill catalogue details into restored rows whose detail cells are still
                    // blank or zero, keeping whatever the shop typed.
                    var filled = 0;
                    // Restored rows sit at the same indexes in _rows, so each index passed to
                    // SuggestionAccepted points at that restored row; a count is kept only for
                    // rows where the catalogue actually filled something.
                    for (var restoredIndex = 0; restoredIndex < restored.Count; restoredIndex++)
                        if (NeedsCatalogueDetails(restored[restoredIndex]) &&
                            (await SuggestionAccepted(restoredIndex, nameof(Row.ItemName), restored[restoredIndex].ItemName)).Length > 0)
                            filled++;
                    _focusRow = 0;
                    _focusCol = 0;
                    _message = filled == 0 ? $"Recovered {restored.Count(r => r.HasUserData)} unsaved row(s). · अधूरी एंट्री वापस मिली।" : $"Recovered {restored.Count(r => r.HasUserData)} unsaved row(s); catalogue details filled in {filled}. · अधूरी एंट्री मिली; कैटलॉग जानकारी भर गई।";
                    _messageOk = true;
                    StateHasChanged();
                    // Returns so the grid is started in the next pass against the restored rows.
                    return;
                }
            }
            catch
            {
                // Draft recovery is a convenience only. Never block data entry.
            }
        }

        // Third stage: start the grid script on first pass and restart it after RefreshGrid asked
        // for it.
        if (!_gridInitialized || _needsGridRefresh)
        {
            // One DotNetObjectReference is reused; suggestion lists are sent again only
            // after they have changed.
            _self ??= DotNetObjectReference.Create(this);
            // Sends suggestions and existing names only on the first init or after entry lists
            // change; otherwise null for both.
            await JS.InvokeVoidAsync("dalrovioBulkGrid.init", "bulkItemGrid", _self,
                _suggestionsSent ? null : _suggestions, _suggestionsSent ? null : _existingNames, new { validateCells = true });
            _suggestionsSent = true;
            _gridInitialized = true;
            _needsGridRefresh = false;
            if (_focusRow > 0 || _focusCol > 0)
                await JS.InvokeVoidAsync("dalrovioBulkGrid.refocus", "bulkItemGrid", _focusRow, _focusCol);
        }
    }

    /// <summary>
    /// Maps a field name to its cell text; an unknown field reads as empty.
    /// </summary>
    private string Value(Row row, string field) => field switch
    {
        "ItemName" => row.ItemName,
        "Category" => row.Category,
        "Unit" => row.Unit,
        "HsnCode" => row.HsnCode,
        "PurchasePrice" => row.PurchasePrice,
        "SellingPrice" => row.SellingPrice,
        "Mrp" => row.Mrp,
        "GstPercent" => row.GstPercent,
        "GstIncluded" => row.GstIncluded,
        "Barcode" => row.Barcode,
        "OpeningQuantity" => row.OpeningQuantity,
        "ReorderLevel" => row.ReorderLevel,
        "RackLocation" => row.RackLocation,
        "PackName" => row.PackName,
        "UnitsPerPack" => row.UnitsPerPack,
        "WholesalePrice" => row.WholesalePrice,
        "IsService" => row.IsService,
        "TrackBatches" => row.TrackBatches,
        _ => "",
    };

    /// <summary>
    /// Builds one td with its input; data-row, data-col and data-field let the grid script address
    /// cells, and data-suggest plus the ghost span appear only for fields with a suggestion list.
    /// </summary>
    private RenderFragment Cell(Row row, int rowIndex, int colIndex, Column column) => builder =>
    {
        var seq = 0;
        var field = column.Field;
        builder.OpenElement(seq++, "td");
        var classes = field == nameof(Row.ItemName) ? "bulk-keycol" : "";
        // An error adds the error class and a tooltip carrying the message, plus the "!" marker
        // after the input.
        if (row.Errors.TryGetValue(field, out var message))
        {
            classes += " bulk-error";
            builder.AddAttribute(seq++, "title", message);
        }
        // Cells filled from the catalogue keep a separate class until the user edits them.
        if (row.CatalogueFields.Contains(field))
            classes += " bulk-catalogue";
        if (classes.Length > 0)
            builder.AddAttribute(seq++, "class", classes.Trim());
        builder.OpenElement(seq++, "input");
        builder.AddAttribute(seq++, "data-row", rowIndex);
        builder.AddAttribute(seq++, "data-col", colIndex);
        builder.AddAttribute(seq++, "data-field", field);
        if (_suggestions.ContainsKey(field)) builder.AddAttribute(seq++, "data-suggest", field);
        builder.AddAttribute(seq++, "aria-label", field);
        builder.AddAttribute(seq++, "aria-invalid", row.Errors.ContainsKey(field) ? "true" : "false");
        builder.AddAttribute(seq++, "inputmode", column.InputMode);
        builder.AddAttribute(seq++, "autocomplete", "off");
        builder.AddAttribute(seq++, "placeholder", column.Placeholder);
        builder.AddAttribute(seq++, "value", Value(row, field));
        if (_suggestions.ContainsKey(field)) builder.AddAttribute(seq++, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, _ => SuggestionFocused(field)));
        // Every keystroke goes to Changed with the whole row object, not an index, so row moves do
        // not redirect the edit.
        builder.AddAttribute(seq++, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Changed(row, field, e.Value?.ToString() ?? "")));
        builder.CloseElement();
        if (_suggestions.ContainsKey(field))
        {
            // Holder for the suggestion ghost text.
            builder.OpenElement(seq++, "span");
            builder.AddAttribute(seq++, "class", "bulkghost");
            builder.AddAttribute(seq++, "aria-hidden", "true");
            builder.CloseElement();
        }
        if (message is not null)
        {
            builder.OpenElement(seq++, "span");
            builder.AddAttribute(seq++, "class", "cellerror");
            builder.AddContent(seq++, "!");
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Applies one typed value to the row, then updates error state, status text, dirty flag and
    /// the pending draft; it also runs for catalogue fills through ApplyCatalogue.
    /// </summary>
    private void Changed(Row row, string field, string value)
    {
        // Manual correction always wins over an earlier pre-filled catalogue detail.
        row.CatalogueFields.Remove(field);
        var hadError = row.Errors.ContainsKey(field);
        switch (field)
        {
            case nameof(Row.ItemName): row.ItemName = value; break;
            case nameof(Row.Category): row.Category = value; break;
            // Unit and the Y/N fields are stored in upper case, so "pcs" becomes "PCS" and "y"
            // becomes "Y".
            case nameof(Row.Unit): row.Unit = value.ToUpperInvariant(); break;
            case nameof(Row.HsnCode): row.HsnCode = value; break;
            case nameof(Row.PurchasePrice): row.PurchasePrice = value; break;
            case nameof(Row.SellingPrice): row.SellingPrice = value; break;
            case nameof(Row.Mrp): row.Mrp = value; break;
            case nameof(Row.GstPercent): row.GstPercent = value; break;
            case nameof(Row.GstIncluded): row.GstIncluded = value.ToUpperInvariant(); break;
            case nameof(Row.Barcode): row.Barcode = value; break;
            case nameof(Row.OpeningQuantity): row.OpeningQuantity = value; break;
            case nameof(Row.ReorderLevel): row.ReorderLevel = value; break;
            case nameof(Row.RackLocation): row.RackLocation = value; break;
            case nameof(Row.PackName): row.PackName = value; break;
            case nameof(Row.UnitsPerPack): row.UnitsPerPack = value; break;
            case nameof(Row.WholesalePrice): row.WholesalePrice = value; break;
            case nameof(Row.IsService): row.IsService = value.ToUpperInvariant(); break;
            case nameof(Row.TrackBatches): row.TrackBatches = value.ToUpperInvariant(); break;
        }
        // Only clears an error whose new value now passes; new errors, apart from duplicate names,
        // wait for ValidateCell when the grid script checks the cell.
        if (hadError && ValidateCellValue(row, field) is null) row.Errors.Remove(field);
        if (_suggestions.ContainsKey(field)) _suggestionStatus = SuggestionStatus(field, value);
        // Flag a name that already exists as an item while it is typed.
        if (field == nameof(Row.ItemName) && !string.IsNullOrWhiteSpace(value) && _existingNames.Contains(value.Trim()))
            Error(row, field, "This item already exists. · यह माल पहले से मौजूद है।");
        CountErrors();
        // Any edit clears the message bar, including a success or recovery message.
        _message = null;
        // The host is dirty only while some row holds typed data; clearing the last value marks it
        // clean again.
        Host?.SetDirty(UsedCount > 0);
        ScheduleDraft();
    }

    private void SuggestionFocused(string field) => _suggestionStatus = SuggestionStatus(field, "");

    /// <summary>
    /// Builds footer help for a suggestion field: with text typed it explains Tab; with an empty
    /// cell it lists up to ten choices, e.g. 14 allowed categories shows ten and "(+4 more)".
    /// </summary>
    private string SuggestionStatus(string field, string value)
    {
        if (!_suggestions.TryGetValue(field, out var allowed)) return "Ready · तैयार";
        if (!string.IsNullOrWhiteSpace(value)) return "Type and press Tab to accept a suggestion · सुझाव लेने के लिए Tab दबाएँ";
        var examples = allowed.Take(10).ToArray();
        if (field == nameof(Row.RackLocation))
            return examples.Length > 0 ? "Earlier racks: " + string.Join(", ", examples) : "No earlier rack yet — type a new rack/location";
        if (field is nameof(Row.Category) or nameof(Row.Unit) or nameof(Row.PackName))
            return examples.Length > 0 ? "Allowed: " + string.Join(", ", examples) + (allowed.Length > examples.Length ? $" (+{allowed.Length - examples.Length} more)" : "") : "No value yet — add it in Settings → Item Entry Lists";
        return "Ready · तैयार";
    }

    /// <summary>
    /// Called by the grid script when a name is accepted, and also from draft restore and
    /// ValidateCell; fills untouched details from an exact catalogue match and returns the field
    /// names it filled.
    /// </summary>
    [JSInvokable]
    public Task<string[]> SuggestionAccepted(int rowIndex, string field, string value)
    {
        // Only ItemName in an existing row can take catalogue details; anything else returns an
        // empty list.
        if (field != nameof(Row.ItemName) || rowIndex < 0 || rowIndex >= _rows.Count) return Task.FromResult(Array.Empty<string>());
        var suggestion = Catalogue.FindExact(Biz, value);
        if (suggestion is null) return Task.FromResult(Array.Empty<string>());

        var row = _rows[rowIndex];
        var applied = new List<string>();
        void Fill(string candidateField, string? candidateValue)
        {
            if (ApplyCatalogue(row, candidateField, candidateValue)) applied.Add(candidateField);
        }

        // Set directly, not through Changed, so the name takes the catalogue's spelling without
        // the duplicate-name check here; the full revalidation below covers it.
        row.ItemName = suggestion.DisplayName;
        Fill(nameof(Row.Category), CatalogueService.SuggestedCategory(suggestion, Biz));
        Fill(nameof(Row.Unit), CatalogueService.SuggestedUnitSymbol(suggestion, Biz));
        Fill(nameof(Row.HsnCode), suggestion.HsnCodeSuggested);
        Fill(nameof(Row.GstPercent), suggestion.GstRateSuggested?.ToString("0.##", CultureInfo.InvariantCulture));
        Fill(nameof(Row.Mrp), suggestion.ReferenceMrp?.ToString("0.##", CultureInfo.InvariantCulture));
        // Fill pack name and size only when the catalogue names a pack of more than one unit.
        if (suggestion.SuggestedUnitsPerPack is > 1m)
        {
            Fill(nameof(Row.PackName), suggestion.SuggestedPackName);
            Fill(nameof(Row.UnitsPerPack), suggestion.SuggestedUnitsPerPack.Value.ToString("0", CultureInfo.InvariantCulture));
        }
        if (IsPharma) Fill(nameof(Row.TrackBatches), "Y");

        // Revalidate every visible cell of this row.
        row.Errors.Clear();
        foreach (var visibleField in VisibleColumns.Select(c => c.Field))
        {
            var result = ValidateCellValue(row, visibleField);
            if (result is not null) Error(row, visibleField, result);
        }
        CountErrors();
        _message = $"Catalogue details filled in row {rowIndex + 1}; edit anything that differs. · कैटलॉग जानकारी भर गई; जरूरत हो तो बदलें।";
        // The fill message counts as success only when no cell in the grid still has an error.
        _messageOk = _errorCount == 0;
        Host?.SetDirty(true);
        ScheduleDraft();
        _focusRow = rowIndex;
        // Focus goes to the second visible column, or the first when only one column is shown.
        _focusCol = Math.Min(1, VisibleColumns.Count - 1);
        // A restart of the grid is requested because many cells changed at once.
        RefreshGrid();
        return Task.FromResult(applied.ToArray());
    }

    /// <summary>
    /// Writes one catalogue value into a cell only if the cell still holds nothing typed; returns
    /// whether it wrote.
    /// </summary>
    private bool ApplyCatalogue(Row row, string field, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var current = Value(row, field);
        // Replace only untouched cells (blank or still at their default); never replace a
        // value the shop typed.
        var blankOrZero = field switch
        {
            nameof(Row.GstPercent) => current is "" or "0",
            nameof(Row.UnitsPerPack) => current is "" or "1",
            nameof(Row.TrackBatches) => current is "" or "N",
            _ => string.IsNullOrWhiteSpace(current),
        };
        if (!blankOrZero) return false;
        // Goes through Changed for validation, dirty state and draft; the field is marked as a
        // catalogue cell only afterwards because Changed removes that mark.
        Changed(row, field, value);
        row.CatalogueFields.Add(field);
        return true;
    }

    /// <summary>
    /// Debounces draft writes: each call cancels the earlier wait, so three keystrokes within 450
    /// ms produce one write after the last.
    /// </summary>
    private void ScheduleDraft()
    {
        CancelDraftDelay();
        _draftDelay = new CancellationTokenSource();
        var token = _draftDelay.Token;
        _ = SaveDraftAfterDelay(token);
    }

    /// <summary>
    /// Waits 450 ms, then on the component's dispatcher serializes only filled rows and passes them
    /// to the browser draft store; cancellation is checked again after the dispatch so a newer edit
    /// still wins.
    /// </summary>
    private async Task SaveDraftAfterDelay(CancellationToken token)
    {
        try
        {
            await Task.Delay(450, token);
            await InvokeAsync(async () =>
            {
                token.ThrowIfCancellationRequested();
                var draft = JsonSerializer.Serialize(_rows.Where(r => r.HasUserData).ToList());
                token.ThrowIfCancellationRequested();
                await JS.InvokeVoidAsync("dalrovioBulkGrid.saveDraft", DraftKey, draft);
            });
        }
        catch (OperationCanceledException)
        {
            // Newer typing replaced this draft checkpoint.
        }
        catch
        {
            // The final save still validates all cells; draft trouble must not interrupt typing.
        }
    }

    /// <summary>
    /// Cancels and disposes the pending draft token so no old write runs later.
    /// </summary>
    private void CancelDraftDelay()
    {
        _draftDelay?.Cancel();
        _draftDelay?.Dispose();
        _draftDelay = null;
    }

    // ----- Keyboard: Excel while typing, familiar shortcuts only when the grid is selected -----

    [JSInvokable]
    public Task EnsureRows(int required)
    {
        if (required <= _rows.Count) return Task.CompletedTask;
        while (_rows.Count < required) AddBlock(20);
        StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called by the grid script to check one cell, typically when leaving it; sets or clears that
    /// cell's error and shows the message.
    /// </summary>
    [JSInvokable]
    public Task ValidateCell(int rowIndex, string field)
    {
        if (rowIndex < 0 || rowIndex >= _rows.Count) return Task.CompletedTask;
        var row = _rows[rowIndex];
        // A typed name that exactly matches the catalogue fills its untouched blank details.
        if (field == nameof(Row.ItemName) && NeedsCatalogueDetails(row) && Catalogue.FindExact(Biz, row.ItemName) is not null)
        {
            _ = SuggestionAccepted(rowIndex, field, row.ItemName);
            return Task.CompletedTask;
        }
        var hadError = row.Errors.ContainsKey(field);
        row.Errors.Remove(field);
        var result = ValidateCellValue(row, field);
        if (result is not null)
        {
            Error(row, field, result);
            _message = result;
            _messageOk = false;
        }
        CountErrors();
        // An error message is cleared once no errors remain; success messages are left alone.
        if (_errorCount == 0 && !_messageOk) _message = null;
        // Re-renders only when the cell's error state may have changed.
        if (hadError || result is not null) StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// True for a named row still missing any of category, HSN, a nonzero GST or MRP; e.g. a name
    /// with GST "0" and everything else set still qualifies.
    /// </summary>
    private static bool NeedsCatalogueDetails(Row row) =>
        !string.IsNullOrWhiteSpace(row.ItemName) &&
        (string.IsNullOrWhiteSpace(row.Category) || string.IsNullOrWhiteSpace(row.HsnCode) ||
         row.GstPercent is "" or "0" || string.IsNullOrWhiteSpace(row.Mrp));

    /// <summary>
    /// Inserts a copy directly below and moves focus there; the copy has no errors and a new key.
    /// </summary>
    [JSInvokable]
    public Task DuplicateRow(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= _rows.Count) return Task.CompletedTask;
        _rows.Insert(rowIndex + 1, _rows[rowIndex].Copy());
        _focusRow = rowIndex + 1;
        _focusCol = 0;
        RefreshGrid();
        ChangedByStructure();
        return Task.CompletedTask;
    }

    [JSInvokable]
    public Task InsertRow(int rowIndex)
    {
        // The index is clamped, so 50 on a 20-row grid appends at the end and focus lands on that
        // new last row.
        _rows.Insert(Math.Clamp(rowIndex, 0, _rows.Count), NewRow());
        _focusRow = Math.Clamp(rowIndex, 0, _rows.Count - 1); _focusCol = 0;
        RefreshGrid(); ChangedByStructure();
        return Task.CompletedTask;
    }

    [JSInvokable]
    public Task DeleteRows(int first, int last)
    {
        // Clamps both ends into the grid; a last below first becomes first, so 5 and 2 delete just
        // row 5; the grid is then topped back up to 20 rows.
        first = Math.Clamp(first, 0, _rows.Count - 1);
        last = Math.Clamp(last, first, _rows.Count - 1);
        _rows.RemoveRange(first, last - first + 1);
        EnsureMinimumRows(20);
        _focusRow = Math.Min(first, _rows.Count - 1); _focusCol = 0;
        RefreshGrid(); ChangedByStructure();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shared tail of row insert, duplicate and delete: update dirty state, schedule the draft and
    /// re-render.
    /// </summary>
    private void ChangedByStructure() { Host?.SetDirty(UsedCount > 0); ScheduleDraft(); StateHasChanged(); }

    /// <summary>
    /// Checks one cell and returns an error message or null; it never changes the row, and a row
    /// without typed data is never in error.
    /// </summary>
    private string? ValidateCellValue(Row row, string field)
    {
        if (!row.HasUserData) return null;
        var value = Value(row, field).Trim();
        if (field == nameof(Row.ItemName))
            return value.Length == 0
                ? "Item name is required. · माल का नाम जरूरी है।"
                : _existingNames.Contains(value) ? "This item already exists. · यह माल पहले से मौजूद है।" : null;
        // The Unit checks run in order: blank is "required" first, then a non-blank value must be
        // in the Settings list.
        if (field == nameof(Row.Unit) && value.Length == 0) return "Unit is required. · इकाई चुनें।";
        if (field is nameof(Row.Category) or nameof(Row.Unit) or nameof(Row.PackName))
        {
            if (value.Length == 0) return null;
            var allowed = _entryLists?.For(field).Any(x => x.Value.Equals(value, StringComparison.OrdinalIgnoreCase)) ?? false;
            // "PackName" reads as "Pack name" in the message; "Category" and "Unit" stay as they
            // are.
            return allowed ? null : $"{field.Replace("Name", " name")} '{value}' is not in the allowed list. Add it in Settings first. · पहले सूची में जोड़ें।";
        }
        if (field is nameof(Row.GstIncluded) or nameof(Row.IsService) or nameof(Row.TrackBatches)) return YesNo(value, out _) ? null : "Write Y or N. · Y या N लिखें।";
        if (field is nameof(Row.PurchasePrice) or nameof(Row.SellingPrice) or nameof(Row.ReorderLevel) or nameof(Row.UnitsPerPack) or
            nameof(Row.Mrp) or nameof(Row.GstPercent) or nameof(Row.OpeningQuantity) or nameof(Row.WholesalePrice))
        {
            if (value.Length == 0) return null;
            // Invariant culture is tried first, then the current culture, so "1,250.50" parses;
            // for numeric fields a blank cell is accepted.
            if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) &&
                !decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out parsed))
                return "Enter a valid number. · सही संख्या लिखें।";
            if (parsed < 0) return "Negative values are not allowed. · ऋणात्मक संख्या न लिखें।";
            // Pack size must be a whole number of at least 1, so 0 and 2.5 both fail.
            if (field == nameof(Row.UnitsPerPack) && (parsed < 1m || parsed != decimal.Truncate(parsed)))
                return "Units per pack must be a whole number. · पैक की इकाइयाँ पूरी संख्या में लिखें।";
            // For pharma, opening and reorder amounts are whole packs, so 2.5 is rejected.
            if (IsPharma && field is nameof(Row.OpeningQuantity) or nameof(Row.ReorderLevel) && parsed != decimal.Truncate(parsed))
                return "Write complete packs only. · केवल पूरे पैक लिखें।";
            // Batch-tracked and pharma items are saved with zero stock here; each real batch
            // and expiry is entered afterwards in Stock Entry & Count.
            if (field == nameof(Row.OpeningQuantity) && parsed > 0 && (IsPharma || (YesNo(row.TrackBatches, out var batched) && batched)))
                return "Save this item with zero stock, then enter every real batch and expiry in Stock Entry & Count. · माल को शून्य स्टॉक से सेव करें; फिर स्टॉक एंट्री में हर असली बैच और एक्सपायरी भरें।";
            // GST text must equal one of the formatted slab rates exactly.
            if (field == nameof(Row.GstPercent) && !_suggestions["GstPercent"].Contains(value))
                return "Choose a configured GST rate. · उपलब्ध GST दर चुनें।";
        }
        return null;
    }

    /// <summary>
    /// The host opens the Settings entry lists and calls back when done; the refresh is marshalled
    /// onto the component's dispatcher.
    /// </summary>
    private void OpenEntryLists() => Host?.OpenItemEntryLists?.Invoke(() =>
    {
        _ = InvokeAsync(RefreshEntryLists);
    });

    private void OpenOpeningStock() => Host?.RequestNavigate("stockcount-opening");

    /// <summary>
    /// Reloads the Settings lists and rechecks every row's Category, Unit and PackName so values
    /// removed from Settings are flagged and values added are accepted.
    /// </summary>
    private void RefreshEntryLists()
    {
        _entryLists = EntrySettings.GetLists(Biz);
        _suggestions["Category"] = _entryLists.Values("Category");
        _suggestions["Unit"] = _entryLists.Values("Unit");
        _suggestions["PackName"] = _entryLists.Values("PackName");
        _suggestions["RackLocation"] = _entryLists.Values("RackLocation");
        _unitHelp = string.Join(", ", _entryLists.Values("Unit"));
        // A value can disappear from Settings; revalidate the already typed values so
        // neither save can accept an item pointing to a deleted setup row.
        foreach (var row in _rows) foreach (var field in new[] { nameof(Row.Category), nameof(Row.Unit), nameof(Row.PackName) })
        {
            row.Errors.Remove(field);
            var error = ValidateCellValue(row, field);
            if (error is not null) Error(row, field, error);
        }
        CountErrors();
        _message = _errorCount == 0 ? "Entry lists updated. Continue typing. · सूची अपडेट हो गई; एंट्री जारी रखें।" : "Some highlighted values still need attention. · लाल वैल्यू अभी ठीक करें।";
        _messageOk = _errorCount == 0;
        // Forces the next grid init to send the new suggestion lists.
        _suggestionsSent = false;
        RefreshGrid();
    }

    /// <summary>
    /// Requests a grid-script restart on the next render; used after changes to columns or to whole
    /// rows.
    /// </summary>
    private void RefreshGrid()
    {
        // Changing visible columns or complete rows lets the grid script start again
        // after the next render.
        _needsGridRefresh = true;
        StateHasChanged();
    }

    /// <summary>
    /// The dialog edits a copy of the visible set, so closing it without applying changes nothing.
    /// </summary>
    private void OpenColumns()
    {
        _columnDraft = new HashSet<string>(_visible, StringComparer.OrdinalIgnoreCase);
        _showColumns = true;
    }

    private void CloseColumns() => _showColumns = false;

    /// <summary>
    /// Ticking adds the field; unticking removes it unless the column is mandatory.
    /// </summary>
    private void ToggleDraftColumn(string field, bool visible)
    {
        if (visible)
        {
            _columnDraft.Add(field);
            return;
        }

        // Fields come only from the dialog's own column list, so the lookup always finds one.
        var column = _columns.First(c => c.Field == field);
        // Mandatory columns always stay visible.
        if (!column.Mandatory) _columnDraft.Remove(field);
    }

    private void ResetColumnDraft() => _columnDraft = DefaultColumns();

    /// <summary>
    /// Makes the draft choice visible, stores it for this company and business type, and restarts
    /// the grid at the first cell because column indexes shift.
    /// </summary>
    private async Task ApplyColumns()
    {
        // Mandatory fields are added back before saving the choice, whatever the dialog held.
        foreach (var mandatory in _columns.Where(c => c.Mandatory)) _columnDraft.Add(mandatory.Field);
        _visible = new HashSet<string>(_columnDraft, StringComparer.OrdinalIgnoreCase);
        await JS.InvokeVoidAsync("dalrovioBulkGrid.savePreference", ColumnKey, JsonSerializer.Serialize(_visible.ToList()));
        _showColumns = false;
        _focusRow = 0; _focusCol = 0;
        RefreshGrid();
    }

    /// <summary>
    /// Ctrl+Shift+C opens the column dialog from anywhere in the page; Escape closes it only while
    /// it is open.
    /// </summary>
    private void OnRootKey(KeyboardEventArgs e)
    {
        if (e.CtrlKey && e.ShiftKey && e.Key.Equals("C", StringComparison.OrdinalIgnoreCase))
        {
            OpenColumns();
            return;
        }
        if (e.Key == "Escape" && _showColumns) CloseColumns();
    }

    // ----- Save every filled row at once; invalid rows are named by cell -----

    [JSInvokable]
    public async Task SaveAll()
    {
        if (_saving) return;
        if (!Session.Can("Items", PermissionAction.Create))
        {
            _message = "You do not have permission to add items. · नया माल जोड़ने की अनुमति नहीं है।";
            _messageOk = false;
            StateHasChanged();
            return;
        }
        // Keeps each filled row with its index, so error row numbers still point to the right grid
        // row when blank rows lie in between.
        var filled = _rows.Select((row, index) => (row, index)).Where(x => x.row.HasUserData).ToList();
        // Earlier errors are dropped so only this save's checks are shown.
        ClearErrors();
        if (filled.Count == 0)
        {
            _message = "Enter at least one item. · कम से कम एक माल लिखें।";
            _messageOk = false;
            StateHasChanged();
            return;
        }

        var inputs = new List<BulkItemInput>();
        foreach (var (row, index) in filled)
        {
            if (string.IsNullOrWhiteSpace(row.ItemName)) Error(row, nameof(Row.ItemName), "Item name is required.");
            if (string.IsNullOrWhiteSpace(row.Unit)) Error(row, nameof(Row.Unit), "Unit is required.");
            // Blank Y/N cells are errors on a filled row, since YesNo accepts only Y, YES, N or
            // NO.
            if (!YesNo(row.GstIncluded, out var included)) Error(row, nameof(Row.GstIncluded), "Write Y or N.");
            if (!YesNo(row.IsService, out var isService)) Error(row, nameof(Row.IsService), "Write Y or N.");
            if (!YesNo(row.TrackBatches, out var tracksBatches)) Error(row, nameof(Row.TrackBatches), "Write Y or N.");
            var purchase = Number(row, nameof(Row.PurchasePrice), row.PurchasePrice);
            var selling = Number(row, nameof(Row.SellingPrice), row.SellingPrice);
            var mrp = Number(row, nameof(Row.Mrp), row.Mrp);
            var gst = Number(row, nameof(Row.GstPercent), row.GstPercent);
            var opening = Number(row, nameof(Row.OpeningQuantity), row.OpeningQuantity);
            var reorder = Number(row, nameof(Row.ReorderLevel), row.ReorderLevel);
            // A blank pack size counts as 1; other blank numbers count as 0.
            var upp = Number(row, nameof(Row.UnitsPerPack), row.UnitsPerPack, 1m);
            var wholesale = Number(row, nameof(Row.WholesalePrice), row.WholesalePrice);
            NonNegative(row, nameof(Row.PurchasePrice), purchase, decimals: 4);
            NonNegative(row, nameof(Row.SellingPrice), selling, decimals: 4);
            NonNegative(row, nameof(Row.Mrp), mrp, decimals: 4);
            NonNegative(row, nameof(Row.OpeningQuantity), opening, decimals: 3);
            NonNegative(row, nameof(Row.ReorderLevel), reorder, decimals: 3);
            NonNegative(row, nameof(Row.WholesalePrice), wholesale, decimals: 4);
            // GST must lie within 0 to 100; a value like 12.555 also fails when
            // NumericRules.HasMoreThan holds for two places.
            if (gst is < 0 or > 100 || NumericRules.HasMoreThan(gst, 2))
                Error(row, nameof(Row.GstPercent), "GST must be between 0 and 100 with at most 2 decimals.");
            // Pack size must be a whole number of at least one.
            if (upp < 1m || upp != decimal.Truncate(upp)) Error(row, nameof(Row.UnitsPerPack), "Units per pack must be a whole number of 1 or more.");
            if (IsPharma && opening != decimal.Truncate(opening)) Error(row, nameof(Row.OpeningQuantity), "Write complete packs only. · केवल पूरे पैक लिखें।");
            // Opening stock above zero on a pharma or batch-tracked row is rejected; such stock is
            // entered later in Stock Entry & Count.
            if (opening > 0 && (IsPharma || tracksBatches)) Error(row, nameof(Row.OpeningQuantity), "Save with zero stock; enter each real batch and expiry in Stock Entry & Count. · शून्य स्टॉक से सेव करें; असली बैच और एक्सपायरी स्टॉक एंट्री में भरें।");
            // Stocked goods with opening quantity need a purchase price above zero; users without
            // AccountsReports view permission are told to ask the owner instead.
            if (opening > 0 && !isService && !IsPharma && !tracksBatches && purchase <= 0) Error(row, nameof(Row.PurchasePrice), Session.Can("AccountsReports", PermissionAction.View) ? "Purchase cost is required when opening quantity is more than zero; it keeps stock value and profit correct." : "Ask the owner to enter the cost.");
            if (IsPharma && reorder != decimal.Truncate(reorder)) Error(row, nameof(Row.ReorderLevel), "Write complete packs only. · केवल पूरे पैक लिखें।");
            // Values are saved as typed; no price is derived from another.
            inputs.Add(new BulkItemInput
            {
                RowNumber = index + 1,
                ItemName = row.ItemName,
                CategoryName = row.Category,
                UnitSymbol = row.Unit,
                HsnCode = row.HsnCode,
                PurchasePrice = purchase,
                SellingPrice = selling,
                Mrp = mrp,
                GstPercent = gst,
                GstIncludedInSellingPrice = included,
                Barcode = row.Barcode,
                OpeningQuantity = opening,
                ReorderLevel = reorder,
                RackLocation = row.RackLocation,
                PackName = row.PackName,
                UnitsPerPack = upp,
                WholesalePrice = wholesale,
                IsService = isService,
                TrackBatches = tracksBatches,
            });
        }
        CountErrors();
        // All rows are checked first, so one pass reports every bad cell, and hidden columns
        // holding errors are shown.
        if (_errorCount > 0)
        {
            RevealErrorColumns();
            _message = $"Fix {_errorCount} highlighted cell(s), then save again. · लाल खानों को ठीक करें।";
            _messageOk = false;
            StateHasChanged();
            return;
        }

        // Drops any pending draft write before the save starts.
        CancelDraftDelay();
        _saving = true; _message = null; StateHasChanged();
        try
        {
            // One call carries all rows; on failure its errors come back with one-based row
            // numbers and field names.
            var result = Data.CreateItemsBulk(inputs, Biz);
            if (!result.Success)
            {
                foreach (var error in result.Errors)
                {
                    // Row numbers outside the grid are skipped rather than attached to a row; the
                    // message still shows the first error.
                    var row = error.RowNumber > 0 && error.RowNumber <= _rows.Count ? _rows[error.RowNumber - 1] : null;
                    if (row is not null) Error(row, NormalizeField(error.Field), error.Message);
                }
                CountErrors();
                RevealErrorColumns();
                _message = result.Errors.FirstOrDefault()?.Message ?? "Could not save items.";
                _messageOk = false;
                // The rows stay in the grid and are written to the draft again so the work
                // survives.
                ScheduleDraft();
                return;
            }

            // After success the grid returns to 20 blank rows, the host is clean and the stored
            // draft is removed.
            _rows.Clear();
            EnsureMinimumRows(20);
            Host?.SetDirty(false);
            await JS.InvokeVoidAsync("dalrovioBulkGrid.clearDraft", DraftKey);
            _message = $"✓ {result.SavedCount} items saved · {result.SavedCount} माल सेव हुए";
            _messageOk = true;
            _showOpeningStockHandoff = true;
            _focusRow = 0;
            _focusCol = 0;
            RefreshGrid();
        }
        catch (Exception ex)
        {
            // Any exception is reported through UiErrorReporter and shown; the rows stay and the
            // draft is rescheduled.
            _message = UiErrorReporter.Report(ex, "Could not save items");
            _messageOk = false;
            ScheduleDraft();
        }
        finally
        {
            // Always re-enables the save button, whether the save succeeded, failed or threw.
            _saving = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Parses like ValidateCellValue, invariant culture first; blank returns the given default, and
    /// bad text records an error on the cell and returns 0.
    /// </summary>
    private decimal Number(Row row, string field, string text, decimal blank = 0m)
    {
        if (string.IsNullOrWhiteSpace(text)) return blank;
        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ||
            decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value))
            return value;
        Error(row, field, "Enter a valid number. · सही संख्या लिखें।");
        return 0m;
    }

    /// <summary>
    /// Records at most one error: negative first, otherwise too many decimals when
    /// NumericRules.HasMoreThan holds, e.g. 10.12345 with four places.
    /// </summary>
    private static void NonNegative(Row row, string field, decimal value, int decimals)
    {
        if (value < 0) Error(row, field, "Negative values are not allowed. · ऋणात्मक संख्या मान्य नहीं है।");
        else if (NumericRules.HasMoreThan(value, decimals)) Error(row, field, $"Use at most {decimals} decimal places. · अधिकतम {decimals} दशमलव लिखें।");
    }

    /// <summary>
    /// Trimmed, case-insensitive; "yes" gives true, " n " gives false, and blank or any other text
    /// fails with value false.
    /// </summary>
    private static bool YesNo(string text, out bool value)
    {
        var normalized = text.Trim();
        if (normalized.Equals("Y", StringComparison.OrdinalIgnoreCase) || normalized.Equals("YES", StringComparison.OrdinalIgnoreCase)) { value = true; return true; }
        if (normalized.Equals("N", StringComparison.OrdinalIgnoreCase) || normalized.Equals("NO", StringComparison.OrdinalIgnoreCase)) { value = false; return true; }
        value = false;
        return false;
    }

    /// <summary>
    /// Maps a field name from a save error to a grid field; "Values" goes to PurchasePrice and
    /// unknown names pass through unchanged.
    /// </summary>
    private static string NormalizeField(string field) => field switch
    {
        "GstPercent" => nameof(Row.GstPercent),
        "UnitsPerPack" => nameof(Row.UnitsPerPack),
        "PackName" => nameof(Row.PackName),
        "IsService" => nameof(Row.IsService),
        "SellingPrice" => nameof(Row.SellingPrice),
        "Values" => nameof(Row.PurchasePrice),
        _ => field,
    };

    /// <summary>
    /// Replaces any earlier message for the same cell, so one cell shows only its last error.
    /// </summary>
    private static void Error(Row row, string field, string message) => row.Errors[field] = message;

    /// <summary>
    /// Adds every field that has an error to the visible set so the user can see it; this is not
    /// stored as a preference.
    /// </summary>
    private void RevealErrorColumns()
    {
        var changed = false;
        foreach (var field in _rows.SelectMany(r => r.Errors.Keys))
            changed |= _visible.Add(field);
        if (changed) _needsGridRefresh = true;
    }

    private void ClearErrors() { foreach (var row in _rows) row.Errors.Clear(); _errorCount = 0; }
    /// <summary>
    /// Total errors across all rows, one per cell.
    /// </summary>
    private void CountErrors() => _errorCount = _rows.Sum(r => r.Errors.Count);

    private void EnsureMinimumRows(int count)
    {
        while (_rows.Count < count) _rows.Add(NewRow());
    }

    private void AddBlock(int count)
    {
        for (var i = 0; i < count; i++) _rows.Add(NewRow());
    }

    /// <summary>
    /// A new row carries the defaults for unit, GST, pack size and Y/N cells, with TrackBatches Y
    /// for pharma; none of these make it count as filled.
    /// </summary>
    private Row NewRow() => new() { Unit = _defaultUnit, GstPercent = "0", GstIncluded = "Y", UnitsPerPack = "1", IsService = "N", TrackBatches = Biz == BusinessType.Pharmacy ? "Y" : "N" };

    /// <summary>
    /// Cancels the pending draft, stops the grid script and releases the .NET reference; a failed
    /// script call is ignored once the page is gone.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        CancelDraftDelay();
        try { await JS.InvokeVoidAsync("dalrovioBulkGrid.dispose", "bulkItemGrid"); } catch { /* page left */ }
        _self?.Dispose();
    }

    /// <summary>
    /// One grid column: field name, English and secondary labels, width class, placeholder, input
    /// mode and whether it may be hidden.
    /// </summary>
    private sealed record Column(string Field, string English, string Secondary, string CssClass, string Placeholder, string InputMode, bool Mandatory = false);

    /// <summary>
    /// One grid row, all cells as raw text until save; its public cell properties are what the
    /// draft JSON stores.
    /// </summary>
    private sealed class Row
    {
        /// <summary>
        /// Stable identity for render keys; Copy gives the duplicate a new one.
        /// </summary>
        public Guid Key { get; set; } = Guid.NewGuid();
        public string ItemName { get; set; } = "";
        public string Category { get; set; } = "";
        public string Unit { get; set; } = "";
        public string HsnCode { get; set; } = "";
        public string PurchasePrice { get; set; } = "";
        public string SellingPrice { get; set; } = "";
        public string Mrp { get; set; } = "";
        public string GstPercent { get; set; } = "0";
        public string GstIncluded { get; set; } = "Y";
        public string Barcode { get; set; } = "";
        public string OpeningQuantity { get; set; } = "";
        public string ReorderLevel { get; set; } = "";
        public string RackLocation { get; set; } = "";
        public string PackName { get; set; } = "";
        public string UnitsPerPack { get; set; } = "1";
        public string WholesalePrice { get; set; } = "";
        public string IsService { get; set; } = "N";
        public string TrackBatches { get; set; } = "N";
        /// <summary>
        /// Errors never go into the draft; restored rows start without errors until revalidated.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public Dictionary<string, string> Errors { get; } = new(StringComparer.OrdinalIgnoreCase);
        // Cells filled from a catalogue suggestion; a manual correction removes its field.
        // Not stored in the draft.
        [System.Text.Json.Serialization.JsonIgnore]
        public HashSet<string> CatalogueFields { get; } = new(StringComparer.OrdinalIgnoreCase);

        // Only typed values count; the default Unit, GST, pack size and Y/N cells alone
        // do not make a row filled.
        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasUserData =>
            !string.IsNullOrWhiteSpace(ItemName) || !string.IsNullOrWhiteSpace(Category) || !string.IsNullOrWhiteSpace(HsnCode) ||
            !string.IsNullOrWhiteSpace(PurchasePrice) || !string.IsNullOrWhiteSpace(SellingPrice) || !string.IsNullOrWhiteSpace(Mrp) ||
            !string.IsNullOrWhiteSpace(Barcode) || !string.IsNullOrWhiteSpace(OpeningQuantity) || !string.IsNullOrWhiteSpace(ReorderLevel) ||
            !string.IsNullOrWhiteSpace(RackLocation) || !string.IsNullOrWhiteSpace(PackName) || !string.IsNullOrWhiteSpace(WholesalePrice);

        /// <summary>
        /// Copies through a JSON round trip, so only cell texts carry over; errors and catalogue
        /// marks start empty and a fresh key keeps render keys unique.
        /// </summary>
        public Row Copy()
        {
            var copy = JsonSerializer.Deserialize<Row>(JsonSerializer.Serialize(this))!;
            copy.Key = Guid.NewGuid();
            return copy;
        }
    }
}
