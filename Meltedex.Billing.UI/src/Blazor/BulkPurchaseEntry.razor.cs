/*
 * Runs a keyboard-driven purchase-bill grid. Header inputs pick the supplier, bill number, date
 * and payment, and each grid row is matched against the active catalogue by name, code or barcode.
 * Every edit goes through Changed or a header handler into Recalc, which rebuilds line totals and
 * GST. The host is then marked dirty and a debounced draft is written through the dalrovioBulkGrid
 * JS helpers. After each render, OnAfterRenderAsync loads column choices and any draft once,
 * applies a host prefill and (re)initialises the JS grid, which calls back into the JSInvokable
 * row methods. SaveAll validates, passes the split-payment and review gates, then posts one
 * request.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>A spreadsheet for purchase bills: the supplier is chosen once and
/// stamped on every line. Existing catalogue items are matched by name, code or
/// barcode; outside pharmacy mode, unknown names become new items when the bill is
/// saved. Unsaved work is kept as a draft and restored on the next visit.</summary>
public class BulkPurchaseEntry : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// One grid column. Field is the key used by Value, Changed, Cell and the row error dictionary.
    /// Mandatory columns can never be hidden, and Suggest turns on a data-suggest list and the
    /// ghost span in Cell. The order in which BuildColumns adds them fixes both the header order
    /// and each cell's data-col index.
    /// </summary>
    private sealed record Column(
        string Field, string English, string Secondary, string CssClass, string Placeholder,
        string InputMode, bool Mandatory = false, bool Suggest = false);

    /// <summary>Item Master fields of existing items; most are read-only in this bill grid.</summary>
    private static readonly string[] ItemDetailFields =
    {
        "Category", "Unit", "PackName", "UnitsPerPack", "HsnCode",
        "GstPercent", "SellingPrice", "Mrp", "Barcode", "RackLocation", "ReorderLevel"
    };

    /// <summary>Columns revealed by the “More details” / “Complete details” action.</summary>
    private static readonly string[] AutoRevealFields =
    {
        "Category", "Unit", "PackName", "UnitsPerPack", "HsnCode",
        "GstPercent", "SellingPrice", "Mrp", "Barcode"
    };

    /// <summary>
    /// One grid line. Every cell is kept as the raw typed text so half-typed numbers survive;
    /// parsing happens only in Recalc and SaveAll. Properties without JsonIgnore are what the draft
    /// stores; the ignored ones are rebuilt by ResolveRow, Recalc and validation after a restore.
    /// </summary>
    private sealed class Row
    {
        /// <summary>
        /// Passed to SetKey so Blazor keeps each row's DOM bound to the same row through inserts,
        /// duplicates and deletes. It is not JsonIgnore'd, so restored draft rows keep their keys.
        /// </summary>
        public Guid Key { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Id of the matched catalogue item, or 0 when ItemReference matched nothing. A 0 here
        /// together with a reference of two or more characters is what marks a row as a new item.
        /// </summary>
        public int ItemId { get; set; }
        public string ItemReference { get; set; } = "";
        public string Quantity { get; set; } = "";
        public string Rate { get; set; } = "";
        public string DiscountPercent { get; set; } = "";
        public string BatchNumber { get; set; } = "";
        public string Expiry { get; set; } = "";
        public string Mrp { get; set; } = "";
        public string Category { get; set; } = "";
        public string Unit { get; set; } = "";
        public string PackName { get; set; } = "";
        /// <summary>
        /// Starts at 1 rather than blank. Because HasData ignores this field, the default alone
        /// never makes a row count as used.
        /// </summary>
        public string UnitsPerPack { get; set; } = "1";
        public string HsnCode { get; set; } = "";
        public string GstPercent { get; set; } = "";
        public string SellingPrice { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string RackLocation { get; set; } = "";
        public string ReorderLevel { get; set; } = "";
        /// <summary>
        /// Summary shown under the item cell. ResolveRow builds it from the matched item and
        /// empties it when nothing matches.
        /// </summary>
        [JsonIgnore] public string ItemNote { get; set; } = "";
        /// <summary>
        /// Set by Recalc; stays 0 for rows whose quantity, rate or GST could not be parsed, and
        /// Value then shows the cell blank.
        /// </summary>
        [JsonIgnore] public decimal LineTotal { get; set; }
        /// <summary>
        /// A row counts as used when any of these ten fields has non-blank text. Unit, PackName,
        /// UnitsPerPack, HsnCode, GstPercent, RackLocation and ReorderLevel are not checked, so a
        /// row holding only those is treated as empty by the counts, totals, save and draft.
        /// </summary>
        [JsonIgnore] public bool HasData =>
            !string.IsNullOrWhiteSpace(ItemReference) || !string.IsNullOrWhiteSpace(Quantity)
            || !string.IsNullOrWhiteSpace(Rate) || !string.IsNullOrWhiteSpace(DiscountPercent)
            || !string.IsNullOrWhiteSpace(BatchNumber) || !string.IsNullOrWhiteSpace(Expiry)
            || !string.IsNullOrWhiteSpace(Mrp) || !string.IsNullOrWhiteSpace(Category)
            || !string.IsNullOrWhiteSpace(SellingPrice) || !string.IsNullOrWhiteSpace(Barcode);
        /// <summary>
        /// One message per field name. A later Error call for the same field replaces the earlier
        /// message, and Changed removes the entry when that cell is edited.
        /// </summary>
        [JsonIgnore] public Dictionary<string, string> Errors { get; } = new();
    }

    /// <summary>
    /// Shape serialised to JSON under DraftKey. Only used rows are written, and on load a draft
    /// with no used row is ignored, so header-only drafts never come back.
    /// </summary>
    private sealed class Draft
    {
        public int SupplierId { get; set; }
        public string SupplierQuery { get; set; } = "";
        public string SupplierBillNo { get; set; } = "";
        public DateTime Date { get; set; } = DateTime.Today;
        /// <summary>
        /// Holds one of the select's option values: Credit, Cash, Upi, Card or Split.
        /// </summary>
        public string PaymentChoice { get; set; } = "Credit";
        /// <summary>
        /// Written into the draft, but the restore in OnAfterRenderAsync always sets the live flag
        /// back to false.
        /// </summary>
        public bool ReverseCharge { get; set; }
        public List<Row> Rows { get; set; } = new();
    }

    /// <summary>
    /// Optional. Supplies the prefill, receives the dirty flag and opens the guided add-item
    /// screen; every use checks it for null first.
    /// </summary>
    [Parameter] public BlazorHostBridge? Host { get; set; }

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private TaxCalculationService Tax { get; set; } = null!;
    [Inject] private BulkPurchaseService Bulk { get; set; } = null!;
    [Inject] private ItemEntrySettingsService ItemSettings { get; set; } = null!;
    [Inject] private MasterDataService Data { get; set; } = null!;

    /// <summary>
    /// All grid rows in display order, blank padding rows included. Row numbers sent to the posting
    /// service are positions in this list plus one, which is how server errors are mapped back.
    /// </summary>
    private readonly List<Row> _rows = new();
    private readonly List<Column> _columns = new();
    /// <summary>
    /// Suggestion lists keyed by the data-suggest names Cell writes. They are handed to the JS grid
    /// only on an init where _suggestionsSent is false.
    /// </summary>
    private readonly Dictionary<string, string[]> _suggestions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Case-insensitive map from trimmed item name, code or barcode to item. ReloadItems fills it,
    /// and ResolveRow and Recalc read it.
    /// </summary>
    private readonly Dictionary<string, Item> _itemByReference = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Item> _items = new();
    private readonly List<Party> _suppliers = new();
    private readonly List<Party> _supplierMatches = new();
    /// <summary>
    /// Fields of the columns currently shown. _columnDraft is the column panel's working copy:
    /// OpenColumns copies it in and only ApplyColumns copies it back.
    /// </summary>
    private HashSet<string> _visible = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _columnDraft = new(StringComparer.OrdinalIgnoreCase);
    private string _supplierQuery = "";
    private string _supplierBillNo = "";
    private string _paymentChoice = "Credit";
    /// <summary>
    /// Highlighted index in _supplierMatches, or -1 when there are no matches. SupplierKey moves it
    /// and Enter picks it.
    /// </summary>
    private int _supplierSelected = -1;
    private DateTime _date = DateTime.Today;
    private readonly List<PaymentPartInput> _paymentParts = new();
    private Party _newSupplier = new();
    /// <summary>
    /// Handle passed to the JS grid so it can call the JSInvokable methods. It is created once and
    /// released in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<BulkPurchaseEntry>? _self;
    /// <summary>
    /// Cancels the pending debounced draft save; ScheduleDraft replaces it on every change.
    /// </summary>
    private CancellationTokenSource? _draftDelay;
    /// <summary>
    /// Id of the chosen supplier, or 0 while the typed text is not linked to one. SupplierInput
    /// resets it on every keystroke.
    /// </summary>
    private int _supplierId;
    private int _errorCount;
    /// <summary>
    /// Cell the JS grid is told to refocus after its next init. Both zero means no refocus, and the
    /// supplier box gets first focus instead.
    /// </summary>
    private int _focusRow;
    private int _focusCol;
    /// <summary>
    /// Rebuilt from zero by every Recalc call; _grand is the rounded sum of taxable and GST.
    /// </summary>
    private decimal _taxable;
    private decimal _gst;
    private decimal _grand;
    private decimal _totalQty;
    private bool _showSplit;
    /// <summary>
    /// _splitConfirmed means the split editor was applied, and _saveConfirmed means the review
    /// dialog was accepted. SaveAll clears both just before posting, so every save asks again.
    /// </summary>
    private bool _splitConfirmed, _saveConfirmed;
    /// <summary>
    /// Grand total at the moment the split was applied. When it differs from the current total,
    /// SaveAll reopens the editor.
    /// </summary>
    private decimal _splitTotal;
    /// <summary>
    /// True when SaveAll opened the split editor. ApplySplit then resumes the save, and CancelSplit
    /// reports it as a cancelled save.
    /// </summary>
    private bool _splitFromSave;
    private bool _reverseCharge;
    private bool _supplierOpen;
    private bool _saving;
    private bool _messageOk;
    private bool _showColumns;
    private bool _showAddSupplier;
    private bool _showSaveReview;
    /// <summary>
    /// One-shot flags for OnAfterRenderAsync. Preferences and the draft load once, the prefill
    /// applies once, and the grid re-inits only when _needsGridRefresh is set. Suggestions go with
    /// the first init, and the supplier box gets initial focus once.
    /// </summary>
    private bool _preferencesLoaded;
    private bool _draftLoaded;
    private bool _gridInitialized;
    private bool _needsGridRefresh;
    private bool _suggestionsSent;
    private bool _initialFocusDone;
    private bool _prefillApplied;
    private string? _message;
    private string? _addSupplierError;
    /// <summary>
    /// Element id to focus after the next render. It is set when a dialog opens, so focus lands
    /// only once the field exists in the DOM.
    /// </summary>
    private string? _popupFocusId;

    /// <summary>
    /// Falls back to Retail when no company is open. Both storage keys include it.
    /// </summary>
    private BusinessType Biz => Session.CurrentCompany?.BusinessType ?? BusinessType.Retail;
    /// <summary>
    /// Only Regular-scheme companies claim input credit; elsewhere the GST total is labelled as the
    /// supplier's GST.
    /// </summary>
    private bool CanClaimItc => Session.CurrentCompany?.GstScheme == GstScheme.Regular;
    private bool IsPharma => Session.IsPharma;
    private int UsedCount => _rows.Count(r => r.HasData);
    private int ExistingRowCount => _rows.Count(r => r.HasData && r.ItemId > 0);
    /// <summary>
    /// Counts rows that are used, unlinked and at least two characters long; these become new items
    /// on save.
    /// </summary>
    private int NewRowCount => _rows.Count(r => r.HasData && IsMissingItem(r));
    private IEnumerable<string> NewItemNames =>
        _rows.Where(r => r.HasData && IsMissingItem(r))
        .Select(r => r.ItemReference.Trim())
        .Where(x => x.Length > 0);
    /// <summary>
    /// Keys are scoped by company id (0 when none) and business type, so one company or type never
    /// loads another's draft or column choice.
    /// </summary>
    private string DraftKey => $"dalrovio:bulk-purchase:v1:{Session.CurrentCompany?.Id ?? 0}:{Biz}";
    private string ColumnKey => $"dalrovio:bulk-purchase-columns:v3:{Session.CurrentCompany?.Id ?? 0}:{Biz}";
    /// <summary>
    /// Filters _columns rather than _visible, so shown columns always keep the BuildColumns order
    /// whatever order the saved preference used.
    /// </summary>
    private IReadOnlyList<Column> VisibleColumns => _columns.Where(c => _visible.Contains(c.Field)).ToList();
    /// <summary>
    /// Null while _supplierId is 0 or names a supplier missing from the loaded list; SaveAll
    /// refuses to save in that case.
    /// </summary>
    private Party? Supplier => _suppliers.FirstOrDefault(p => p.Id == _supplierId);

    /// <summary>
    /// Builds the whole screen: the header with counts and the save button, the supplier, bill,
    /// date and payment row, the key hints, the grid, the totals footer, and whichever dialog is
    /// open. Each sequence number is tied to one source position, so the diff can match elements
    /// between renders while optional blocks appear and disappear.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app bulkentry bulkpurchase");
        builder.AddAttribute(2, "tabindex", "0");
        // Root key handler; see OnRootKey for which shortcuts it covers.
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnRootKey));

        builder.OpenElement(4, "header");
        builder.AddAttribute(5, "class", "bulkbar");
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "h1");
        builder.AddContent(8, IsPharma ? "Bulk Purchase Entry" : "Bulk Purchase & Item Setup");
        builder.AddContent(9, " ");
        builder.AddMarkupContent(10, "<span>· तेज़ खरीद एंट्री</span>");
        builder.CloseElement(); // h1
        builder.AddMarkupContent(11, " ");
        builder.OpenElement(12, "p");
        builder.AddContent(13, IsPharma ? "Enter full strips / boxes · पूरे पैक में एंट्री" : "Buy existing goods and create new items in one sheet · खरीद और नया माल एक साथ");
        builder.CloseElement(); // p
        builder.CloseElement(); // div
        builder.AddMarkupContent(14, " ");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "bulkstats");
        builder.OpenElement(17, "span");
        builder.OpenElement(18, "b"); builder.AddContent(19, UsedCount); builder.CloseElement();
        builder.AddMarkupContent(20, " lines · पंक्तियाँ");
        builder.CloseElement();
        // The existing/new split is shown only outside pharmacy mode, the only mode where unknown
        // names can become new items.
        if (!IsPharma && UsedCount > 0)
        {
            builder.OpenElement(21, "span");
            builder.OpenElement(22, "b"); builder.AddContent(23, ExistingRowCount); builder.CloseElement();
            builder.AddMarkupContent(24, " existing · ");
            builder.OpenElement(25, "b"); builder.AddContent(26, NewRowCount); builder.CloseElement();
            builder.AddContent(27, " new");
            builder.CloseElement();
        }
        if (_errorCount > 0)
        {
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "bad");
            builder.OpenElement(30, "b"); builder.AddContent(31, _errorCount); builder.CloseElement();
            builder.AddMarkupContent(32, " errors · गलतियाँ");
            builder.CloseElement();
        }
        builder.CloseElement(); // bulkstats
        builder.AddMarkupContent(33, " ");
        builder.OpenElement(34, "button");
        builder.AddAttribute(35, "id", "bulkPurchaseColumns");
        builder.AddAttribute(36, "class", "bulkcolumns");
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenColumns));
        builder.AddMarkupContent(38, "⚙ Columns · कॉलम ");
        builder.AddMarkupContent(39, "<kbd>Ctrl+Shift+C</kbd>");
        builder.CloseElement();
        builder.AddMarkupContent(40, " ");
        builder.OpenElement(41, "button");
        builder.AddAttribute(42, "id", "bulkPurchaseSave");
        builder.AddAttribute(43, "class", "bulksave");
        // Disabled while posting. SaveAll also returns at once while _saving is set, which covers
        // calls that do not come through this button.
        builder.AddAttribute(44, "disabled", _saving);
        builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAll));
        builder.AddMarkupContent(46, "💾 ");
        builder.AddContent(47, _saving ? "Saving…" : "Save bill · बिल सेव");
        builder.AddContent(48, " ");
        builder.AddMarkupContent(49, "<kbd>Ctrl+S</kbd>");
        builder.CloseElement();
        builder.CloseElement(); // header

        if (_message != null)
        {
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "bulkmessage " + (_messageOk ? "ok" : "error"));
            builder.AddContent(52, _message);
            builder.CloseElement();
        }

        builder.OpenElement(53, "section");
        builder.AddAttribute(54, "class", "bulkpurchasehead");
        builder.OpenElement(55, "label");
        builder.AddAttribute(56, "class", "bpsupplier");
        builder.AddMarkupContent(57, "<span>Supplier <small>सप्लायर *</small></span> ");
        builder.OpenElement(58, "input");
        builder.AddAttribute(59, "id", "bulkSupplier");
        builder.AddAttribute(60, "autocomplete", "off");
        builder.AddAttribute(61, "placeholder", "Type supplier name · नाम लिखें");
        builder.AddAttribute(62, "value", _supplierQuery);
        builder.AddAttribute(63, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SupplierInput));
        builder.AddAttribute(64, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, SupplierFocus));
        builder.AddAttribute(65, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, SupplierBlur));
        builder.AddAttribute(66, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, SupplierKey));
        builder.CloseElement(); // input
        // Shown while the box is open and there is either a match or typed text, so a search with
        // no matches can still offer Add supplier.
        if (_supplierOpen && (_supplierMatches.Count > 0 || _supplierQuery.Trim().Length > 0))
        {
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "bpsuggestions");
            for (var index = 0; index < _supplierMatches.Count; index++)
            {
                var supplier = _supplierMatches[index];
                // Per-iteration copy of the loop index. A C# for loop shares one variable across
                // iterations.
                var position = index;
                builder.OpenElement(69, "button");
                builder.AddAttribute(70, "type", "button");
                builder.AddAttribute(71, "class", position == _supplierSelected ? "on" : "");
                // mousedown fires before the input's blur, so the choice is taken before
                // SupplierBlur closes the list.
                builder.AddAttribute(72, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectSupplier(supplier)));
                builder.OpenElement(73, "b"); builder.AddContent(74, supplier.Name); builder.CloseElement();
                // Shows the first non-null of phone, GSTIN and state code.
                builder.OpenElement(75, "small"); builder.AddContent(76, supplier.Phone ?? supplier.Gstin ?? supplier.StateCode); builder.CloseElement();
                builder.CloseElement();
            }
            // Offered only while the typed text is not linked to a supplier.
            if (_supplierQuery.Trim().Length > 0 && Supplier is null)
            {
                builder.OpenElement(77, "div");
                builder.AddAttribute(78, "class", "bpaddsupplier");
                builder.OpenElement(79, "span");
                builder.AddMarkupContent(80, "<b>Supplier does not exist</b>");
                builder.OpenElement(81, "small");
                builder.AddMarkupContent(82, "Choose a match above, or add “");
                builder.AddContent(83, _supplierQuery.Trim());
                builder.AddMarkupContent(84, "”.");
                builder.CloseElement(); // small
                builder.CloseElement(); // span
                builder.AddMarkupContent(85, " ");
                builder.OpenElement(86, "button");
                builder.AddAttribute(87, "type", "button");
                builder.AddAttribute(88, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddSupplier));
                builder.AddMarkupContent(89, "＋ Add supplier");
                builder.CloseElement();
                builder.CloseElement(); // bpaddsupplier
            }
            builder.CloseElement(); // bpsuggestions
        }
        builder.CloseElement(); // label
        builder.AddMarkupContent(90, " ");
        builder.OpenElement(91, "label");
        builder.AddMarkupContent(92, "<span>Bill no. <small>बिल नंबर</small></span> ");
        builder.OpenElement(93, "input");
        builder.AddAttribute(94, "id", "bulkSupplierBill");
        builder.AddAttribute(95, "value", _supplierBillNo);
        builder.AddAttribute(96, "placeholder", "e.g. A-1842");
        builder.AddAttribute(97, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SupplierBillInput));
        builder.CloseElement();
        builder.CloseElement(); // label
        builder.AddMarkupContent(98, " ");
        builder.OpenElement(99, "label");
        builder.AddMarkupContent(100, "<span>Bill date <small>बिल की तारीख</small></span> ");
        builder.OpenComponent<DateBox>(101);
        builder.AddComponentParameter(102, "id", "bulkPurchaseDate");
        // Passed as yyyy-MM-dd; ChangeDate parses whatever comes back.
        builder.AddComponentParameter(103, "Value", _date.ToString("yyyy-MM-dd"));
        builder.AddComponentParameter(104, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeDate));
        builder.CloseComponent();
        builder.CloseElement(); // label
        builder.AddMarkupContent(105, " ");
        builder.OpenElement(106, "label");
        builder.AddMarkupContent(107, "<span>Payment <small>भुगतान</small></span> ");
        builder.OpenElement(108, "select");
        builder.AddAttribute(109, "id", "bulkPurchasePayment");
        builder.AddAttribute(110, "value", _paymentChoice);
        builder.AddAttribute(111, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangePayment));
        builder.OpenElement(112, "option"); builder.AddAttribute(113, "value", "Credit"); builder.AddMarkupContent(114, "Credit · उधार"); builder.CloseElement();
        builder.AddMarkupContent(115, " ");
        builder.OpenElement(116, "option"); builder.AddAttribute(117, "value", "Cash"); builder.AddMarkupContent(118, "Cash · नकद"); builder.CloseElement();
        builder.AddMarkupContent(119, " ");
        builder.OpenElement(120, "option"); builder.AddAttribute(121, "value", "Upi"); builder.AddContent(122, "UPI"); builder.CloseElement();
        builder.AddMarkupContent(123, " ");
        builder.OpenElement(124, "option"); builder.AddAttribute(125, "value", "Card"); builder.AddMarkupContent(126, "Card · कार्ड"); builder.CloseElement();
        builder.AddMarkupContent(127, " ");
        builder.OpenElement(128, "option"); builder.AddAttribute(129, "value", "Split"); builder.AddMarkupContent(130, "Split · बाँटकर"); builder.CloseElement();
        builder.CloseElement(); // select
        builder.CloseElement(); // label
        builder.AddMarkupContent(131, " ");
        builder.OpenElement(132, "label");
        builder.AddAttribute(133, "class", "bprcm off");
        // Always rendered disabled; no handler here ever sets _reverseCharge to true.
        builder.AddAttribute(134, "title", Meltedex.Billing.UI.Common.UiLocalizer.Bilingual("PI_RcmDisabledNote", "Bulk Purchase"));
        builder.AddMarkupContent(135, "<input type=\"checkbox\" disabled aria-disabled=\"true\"> ");
        builder.AddMarkupContent(136, "<span>RCM</span>");
        builder.CloseElement(); // label
        builder.CloseElement(); // section
        builder.AddMarkupContent(137, " ");

        builder.OpenComponent<BulkKeyStrip>(138);
        builder.AddComponentParameter(139, "Keys", (IReadOnlyList<BulkKeyStrip.KeyHint>)new BulkKeyStrip.KeyHint[]
        {
            new("Tab", "next field", false), new("Enter ↓", "move down", false),
            new("Shift+Arrow", "select", false), new("Ctrl+C/V", "copy/paste Excel", false),
            new("Ctrl+D/R", "fill", false), new("Click #", "select row", false),
            new("Del", "delete row", false), new("Ctrl+Shift+I", "series", false),
            new("Ctrl+S", "save bill", true)
        });
        builder.CloseComponent();
        builder.AddMarkupContent(140, " ");

        builder.OpenElement(141, "div");
        builder.AddAttribute(142, "id", "bulkPurchaseGrid");
        builder.AddAttribute(143, "class", "bulkgrid bulkpurchasegrid");
        builder.AddAttribute(144, "role", "grid");
        builder.AddAttribute(145, "aria-label", "Bulk purchase spreadsheet");
        builder.OpenElement(146, "table");
        builder.OpenElement(147, "thead");
        builder.OpenElement(148, "tr");
        builder.AddMarkupContent(149, "<th class=\"rowno\">#</th>");
        foreach (var column in VisibleColumns)
        {
            builder.OpenElement(150, "th");
            builder.AddAttribute(151, "class", column.CssClass);
            builder.AddAttribute(152, "title", column.English + " · " + column.Secondary);
            builder.OpenElement(153, "span"); builder.AddContent(154, column.English); builder.CloseElement();
            builder.OpenElement(155, "small"); builder.AddContent(156, column.Secondary); builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement(); // tr
        builder.CloseElement(); // thead
        builder.AddMarkupContent(157, " ");
        builder.OpenElement(158, "tbody");
        // Every row gets a tr, blank padding rows included. data-row is the row's index in _rows,
        // the same numbering the JSInvokable row methods receive.
        for (var rowIndex = 0; rowIndex < _rows.Count; rowIndex++)
        {
            var row = _rows[rowIndex];
            var index = rowIndex;
            builder.OpenElement(159, "tr");
            builder.AddAttribute(160, "data-row", index);
            builder.AddAttribute(161, "class", (row.HasData ? "filled" : "") + " " + (row.Errors.Count > 0 ? "has-error" : ""));
            builder.SetKey(row.Key);
            builder.OpenElement(162, "th");
            builder.AddAttribute(163, "class", "rowno");
            builder.AddAttribute(164, "scope", "row");
            builder.AddContent(165, index + 1);
            builder.CloseElement();
            // Counts visible columns only, so each cell's data-col is its on-screen position, not
            // its index in _columns.
            var colIndex = 0;
            foreach (var column in VisibleColumns)
                builder.AddContent(166, Cell(row, index, colIndex++, column));
            builder.CloseElement(); // tr
        }
        builder.CloseElement(); // tbody
        builder.CloseElement(); // table
        builder.CloseElement(); // grid
        builder.AddMarkupContent(167, " ");

        builder.OpenElement(168, "div");
        builder.AddAttribute(169, "class", "bpsummary bpfoot");
        builder.AddAttribute(170, "aria-label", "Purchase totals");
        builder.OpenElement(171, "span");
        builder.AddContent(172, "Items ");
        builder.OpenElement(173, "b"); builder.AddContent(174, UsedCount); builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(175, " ");
        builder.OpenElement(176, "span");
        builder.AddMarkupContent(177, "Existing · New ");
        builder.OpenElement(178, "b");
        builder.AddContent(179, ExistingRowCount);
        builder.AddMarkupContent(180, " · ");
        builder.AddContent(181, NewRowCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(182, " ");
        builder.OpenElement(183, "span");
        builder.AddContent(184, "Total Qty ");
        // Invariant format with up to three decimals: 12.500 shows as 12.5.
        builder.OpenElement(185, "b"); builder.AddContent(186, _totalQty.ToString("0.###", CultureInfo.InvariantCulture)); builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(187, " ");
        builder.OpenElement(188, "span");
        builder.AddContent(189, "Taxable ");
        builder.OpenElement(190, "b"); builder.AddContent(191, Money(_taxable)); builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(192, " ");
        builder.OpenElement(193, "span");
        builder.AddContent(194, CanClaimItc ? "GST" : "Suppl. GST");
        builder.AddContent(195, " ");
        builder.OpenElement(196, "b"); builder.AddContent(197, Money(_gst)); builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(198, " ");
        builder.OpenElement(199, "span");
        builder.AddAttribute(200, "class", "total");
        builder.AddContent(201, "Grand Total ");
        builder.OpenElement(202, "b"); builder.AddContent(203, Money(_grand)); builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement(); // bpsummary
        builder.AddMarkupContent(204, " ");
        builder.AddMarkupContent(205, "<footer class=\"bulkstatus\"><span id=\"bulkPurchaseSuggestionStatus\">Ready · तैयार</span> <span class=\"spacer\"></span> <span>Choose Payment → Split to divide the payment when you save · भुगतान में \"बाँटकर\" चुनें</span></footer>");

        // AllowBalance lets the parts add up to less than the grand total, leaving the rest
        // payable. The editor starts from the last applied parts.
        if (_showSplit)
        {
            builder.OpenComponent<SplitPaymentEditor>(206);
            builder.AddComponentParameter(207, "Total", _grand);
            builder.AddComponentParameter(208, "InitialParts", (IReadOnlyList<PaymentPartInput>)_paymentParts);
            builder.AddComponentParameter(209, "AllowBalance", true);
            builder.AddComponentParameter(210, "BalanceCaption", "Balance payable · देना बाकी");
            builder.AddComponentParameter(211, "OnApply", EventCallback.Factory.Create<List<PaymentPartInput>>(this, ApplySplit));
            builder.AddComponentParameter(212, "OnCancel", EventCallback.Factory.Create(this, CancelSplit));
            builder.CloseComponent();
        }

        if (_showAddSupplier)
        {
            builder.OpenElement(213, "div");
            builder.AddAttribute(214, "class", "scrim");
            // Clicking the backdrop cancels the dialog.
            builder.AddAttribute(215, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAddSupplier));
            builder.OpenElement(216, "div");
            builder.AddAttribute(217, "class", "addparty supplierparty");
            builder.AddAttribute(218, "role", "dialog");
            builder.AddAttribute(219, "aria-modal", "true");
            builder.AddAttribute(220, "aria-label", "Add new supplier");
            // Stops clicks inside the dialog from reaching the backdrop's cancel handler.
            builder.AddEventStopPropagationAttribute(221, "onclick", true);
            builder.OpenElement(222, "div");
            builder.AddAttribute(223, "class", "aphead");
            builder.AddMarkupContent(224, "<span class=\"apicon\">🏭</span> ");
            builder.AddMarkupContent(225, "<div class=\"aptitle\"><div class=\"ch\">Add new supplier</div> <div class=\"aplead\">Save the supplier and use it on this purchase bill.</div></div> ");
            builder.OpenElement(226, "button");
            builder.AddAttribute(227, "type", "button");
            builder.AddAttribute(228, "class", "apclose");
            builder.AddAttribute(229, "aria-label", "Close");
            builder.AddAttribute(230, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAddSupplier));
            builder.AddMarkupContent(231, "✕");
            builder.CloseElement();
            builder.CloseElement(); // aphead
            if (_addSupplierError != null)
            {
                builder.OpenElement(232, "div");
                builder.AddAttribute(233, "class", "notify");
                builder.AddAttribute(234, "style", "margin:0 22px 10px");
                builder.AddAttribute(235, "role", "alert");
                builder.AddContent(236, _addSupplierError);
                builder.CloseElement();
            }
            builder.OpenElement(237, "div");
            builder.AddAttribute(238, "class", "apbody scroll");
            builder.OpenComponent<PartyFields>(239);
            builder.AddComponentParameter(240, "Model", _newSupplier);
            builder.AddComponentParameter(241, "IdPrefix", "bulkNewSupplier");
            builder.AddComponentParameter(242, "TypeLocked", true);
            builder.AddComponentParameter(243, "Compact", true);
            // Any edit to the supplier fields clears the last save error.
            builder.AddComponentParameter(244, "OnChanged", EventCallback.Factory.Create(this, () => { _addSupplierError = null; }));
            builder.CloseComponent();
            builder.CloseElement(); // apbody
            builder.AddMarkupContent(245, " ");
            builder.OpenElement(246, "div");
            builder.AddAttribute(247, "class", "cact");
            builder.OpenElement(248, "button");
            builder.AddAttribute(249, "class", "no");
            builder.AddAttribute(250, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAddSupplier));
            builder.AddContent(251, "Cancel ");
            builder.AddMarkupContent(252, "<kbd>Esc</kbd>");
            builder.CloseElement();
            builder.AddMarkupContent(253, " ");
            builder.OpenElement(254, "button");
            builder.AddAttribute(255, "class", "go");
            builder.AddAttribute(256, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveNewSupplier));
            builder.AddContent(257, "Save & use ");
            builder.AddMarkupContent(258, "<kbd>Ctrl+S</kbd>");
            builder.CloseElement();
            builder.CloseElement(); // cact
            builder.CloseElement(); // dialog
            builder.CloseElement(); // scrim
        }

        // Checkboxes are bound to _columnDraft, so nothing on the grid changes until Apply; Cancel
        // just closes the panel.
        if (_showColumns)
        {
            builder.OpenElement(259, "div");
            builder.AddAttribute(260, "class", "bulkcoloverlay");
            builder.OpenElement(261, "section");
            builder.AddAttribute(262, "class", "bulkcolpanel");
            builder.AddAttribute(263, "role", "dialog");
            builder.AddAttribute(264, "aria-modal", "true");
            builder.AddAttribute(265, "aria-labelledby", "bulkPurchaseColumnTitle");
            builder.OpenElement(266, "header");
            builder.AddMarkupContent(267, "<div><h2 id=\"bulkPurchaseColumnTitle\">Choose purchase columns</h2> <p>खरीद में दिखने वाले कॉलम चुनें · saved for this business type</p></div> ");
            builder.OpenElement(268, "button");
            builder.AddAttribute(269, "class", "x");
            builder.AddAttribute(270, "data-modal-close");
            builder.AddAttribute(271, "aria-label", "Close");
            builder.AddAttribute(272, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseColumns));
            builder.AddMarkupContent(273, "×");
            builder.CloseElement();
            builder.CloseElement(); // header
            builder.AddMarkupContent(274, " ");
            builder.OpenElement(275, "div");
            builder.AddAttribute(276, "class", "bulkcollist");
            foreach (var column in _columns)
            {
                builder.OpenElement(277, "label");
                builder.AddAttribute(278, "class", column.Mandatory ? "required" : "");
                builder.OpenElement(279, "input");
                builder.AddAttribute(280, "type", "checkbox");
                builder.AddAttribute(281, "checked", _columnDraft.Contains(column.Field));
                // Mandatory columns are shown checked and cannot be unticked; ToggleDraftColumn
                // also refuses to remove them.
                builder.AddAttribute(282, "disabled", column.Mandatory);
                builder.AddAttribute(283, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    (ChangeEventArgs e) => ToggleDraftColumn(column.Field, e.Value is true)));
                builder.CloseElement(); // input
                builder.AddMarkupContent(284, " ");
                builder.OpenElement(285, "span");
                builder.OpenElement(286, "b"); builder.AddContent(287, column.English); builder.CloseElement();
                builder.OpenElement(288, "small"); builder.AddContent(289, column.Secondary); builder.CloseElement();
                builder.CloseElement(); // span
                if (column.Mandatory) builder.AddMarkupContent(290, "<em>Required · जरूरी</em>");
                builder.CloseElement(); // label
            }
            builder.CloseElement(); // bulkcollist
            builder.AddMarkupContent(291, " ");
            builder.OpenElement(292, "footer");
            builder.OpenElement(293, "button");
            builder.AddAttribute(294, "class", "ghost");
            builder.AddAttribute(295, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetColumnDraft));
            builder.AddMarkupContent(296, "Recommended · सुझाया हुआ");
            builder.CloseElement();
            builder.AddMarkupContent(297, " <span class=\"spacer\"></span> ");
            builder.OpenElement(298, "button");
            builder.AddAttribute(299, "class", "ghost");
            builder.AddAttribute(300, "data-modal-close");
            builder.AddAttribute(301, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseColumns));
            builder.AddMarkupContent(302, "Cancel · रहने दें");
            builder.CloseElement();
            builder.AddMarkupContent(303, " ");
            builder.OpenElement(304, "button");
            builder.AddAttribute(305, "class", "primary");
            builder.AddAttribute(306, "data-modal-default");
            builder.AddAttribute(307, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyColumns));
            builder.AddMarkupContent(308, "Apply columns · लागू करें");
            builder.CloseElement();
            builder.CloseElement(); // footer
            builder.CloseElement(); // section
            builder.CloseElement(); // overlay
        }

        // Figures shown are those of the last Recalc, the same values the request was built from
        // in SaveAll.
        if (_showSaveReview)
        {
            builder.OpenElement(309, "div");
            builder.AddAttribute(310, "class", "bulkcoloverlay");
            builder.OpenElement(311, "section");
            builder.AddAttribute(312, "class", "bulkcolpanel bulksavereview");
            builder.AddAttribute(313, "role", "dialog");
            builder.AddAttribute(314, "aria-modal", "true");
            builder.AddAttribute(315, "aria-labelledby", "bulkSaveReviewTitle");
            builder.OpenElement(316, "header");
            builder.OpenElement(317, "div");
            builder.AddMarkupContent(318, "<h2 id=\"bulkSaveReviewTitle\">Review before saving</h2> ");
            builder.OpenElement(319, "p");
            // Wording depends on whether any row will create a new item.
            builder.AddContent(320, NewRowCount > 0 ? "The new items and this purchase bill will be saved together." : "This purchase bill will be posted to stock, tax and the supplier's account.");
            builder.CloseElement(); // p
            builder.CloseElement(); // div
            builder.AddMarkupContent(321, " ");
            builder.OpenElement(322, "button");
            builder.AddAttribute(323, "class", "x");
            builder.AddAttribute(324, "data-modal-close");
            builder.AddAttribute(325, "aria-label", "Close");
            builder.AddAttribute(326, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelSaveReview));
            builder.AddMarkupContent(327, "×");
            builder.CloseElement();
            builder.CloseElement(); // header
            builder.AddMarkupContent(328, " ");
            builder.OpenElement(329, "div");
            builder.AddAttribute(330, "class", "bulksavereviewbody");
            builder.OpenElement(331, "strong");
            builder.AddContent(332, ExistingRowCount);
            builder.AddMarkupContent(333, " existing item line(s) · ");
            builder.AddContent(334, NewRowCount);
            builder.AddContent(335, " new item(s)");
            builder.CloseElement();
            builder.AddMarkupContent(336, " ");
            builder.OpenElement(337, "p");
            builder.OpenElement(338, "b"); builder.AddContent(339, Money(_grand)); builder.CloseElement();
            builder.AddMarkupContent(340, " total · ");
            builder.AddContent(341, _totalQty.ToString("0.###", CultureInfo.InvariantCulture));
            builder.AddMarkupContent(342, " qty · taxable ");
            builder.AddContent(343, Money(_taxable));
            builder.AddMarkupContent(344, " · ");
            builder.AddContent(345, CanClaimItc ? "GST" : "Suppl. GST");
            builder.AddContent(346, " ");
            builder.AddContent(347, Money(_gst));
            builder.CloseElement(); // p
            builder.AddMarkupContent(348, " ");
            builder.OpenElement(349, "p");
            builder.AddContent(350, "Payment: ");
            builder.AddContent(351, PaymentSummary);
            builder.CloseElement();
            if (NewRowCount > 0)
            {
                builder.OpenElement(352, "p");
                builder.AddContent(353, "New items: ");
                builder.AddContent(354, string.Join(", ", NewItemNames));
                builder.CloseElement();
                builder.AddMarkupContent(355, " ");
                builder.AddMarkupContent(356, "<p>Opening stock will remain zero. This purchase bill will add the entered stock.</p>");
            }
            builder.CloseElement(); // body
            builder.AddMarkupContent(357, " ");
            builder.OpenElement(358, "footer");
            builder.OpenElement(359, "button");
            builder.AddAttribute(360, "class", "ghost");
            builder.AddAttribute(361, "data-modal-close");
            builder.AddAttribute(362, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelSaveReview));
            builder.AddContent(363, "Go back and check");
            builder.CloseElement();
            builder.AddMarkupContent(364, " <span class=\"spacer\"></span> ");
            builder.OpenElement(365, "button");
            builder.AddAttribute(366, "id", "bulkSaveConfirm");
            builder.AddAttribute(367, "class", "primary");
            builder.AddAttribute(368, "data-modal-default");
            // Sets _saveConfirmed and runs SaveAll again, which rebuilds and revalidates the
            // request before posting.
            builder.AddAttribute(369, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmSaveReview));
            builder.AddContent(370, NewRowCount > 0 ? "Create items & save bill" : "Save bill");
            builder.CloseElement();
            builder.CloseElement(); // footer
            builder.CloseElement(); // section
            builder.CloseElement(); // overlay
        }
        builder.CloseElement(); // root
    }

    /// <summary>
    /// Loads active items and suppliers, builds the columns for the current mode, and fills the
    /// master-data suggestion lists outside pharmacy mode. It then starts from the default column
    /// set and pads the grid to 20 rows. Browser storage (saved columns, draft) is read later, in
    /// OnAfterRenderAsync.
    /// </summary>
    protected override void OnInitialized()
    {
        ReloadItems();
        _suppliers.AddRange(Data.Parties(type: PartyType.Supplier));
        BuildColumns();
        if (!IsPharma)
        {
            var lists = ItemSettings.GetLists(Biz);
            _suggestions["PurchaseCategory"] = lists.Categories.Select(x => x.Value).ToArray();
            _suggestions["PurchaseUnit"] = lists.Units.Select(x => x.Value).ToArray();
            _suggestions["PurchasePack"] = lists.PackNames.Select(x => x.Value).ToArray();
            _suggestions["PurchaseRack"] = lists.RackLocations.Select(x => x.Value).ToArray();
            // GST choices come from the tax slabs' IGST rates in 0.## format: 18.00 becomes "18"
            // and 0.25 stays "0.25".
            _suggestions["PurchaseGst"] = Data.TaxSlabs().Select(x => x.IgstRate.ToString("0.##", CultureInfo.InvariantCulture)).ToArray();
        }
        _visible = DefaultColumns();
        EnsureMinimumRows(20);
    }

    /// <summary>
    /// Pharmacy mode gets seven entry columns plus the total. Otherwise ten Item Master columns are
    /// added between MRP and the total. Quantity uses numeric input in pharmacy mode, matching
    /// SaveAll's whole-pack rule.
    /// </summary>
    private void BuildColumns()
    {
        _columns.Add(new("ItemReference", IsPharma ? "Medicine" : "Item", IsPharma ? "दवाई" : "माल", "w-name", "type name / scan barcode", "text", true, true));
        _columns.Add(new("Quantity", IsPharma ? "Packs" : "Qty", IsPharma ? "पैक संख्या" : "मात्रा", "w-num", "1", IsPharma ? "numeric" : "decimal", true));
        _columns.Add(new("Rate", IsPharma ? "Buy / pack ₹" : "Rate ₹", IsPharma ? "पैक खरीद भाव" : "खरीद भाव", "w-num", "0.00", "decimal", true));
        _columns.Add(new("DiscountPercent", "Disc %", "छूट %", "w-short", "0", "decimal"));
        _columns.Add(new("BatchNumber", "Batch no.", "बैच नंबर", "w-mid", "e.g. AB123", "text"));
        _columns.Add(new("Expiry", "Expiry MM/YY", "एक्सपायरी", "w-code", "07/28", "text"));
        _columns.Add(new("Mrp", IsPharma ? "MRP / pack ₹" : "MRP ₹", IsPharma ? "पैक MRP" : "छपी MRP", "w-num", "0.00", "decimal"));
        if (!IsPharma)
        {
            _columns.Add(new("Category", "Category", "श्रेणी", "w-mid", "choose category", "text", false, true));
            _columns.Add(new("Unit", "Sale unit", "इकाई", "w-code", "PCS", "text", false, true));
            _columns.Add(new("PackName", "Pack type", "पैक", "w-code", "optional", "text", false, true));
            _columns.Add(new("UnitsPerPack", "Units / pack", "पैक में इकाई", "w-short", "1", "numeric"));
            _columns.Add(new("HsnCode", "HSN / SAC", "HSN", "w-code", "optional", "text"));
            _columns.Add(new("GstPercent", "GST %", "जीएसटी", "w-short", "choose", "decimal", false, true));
            _columns.Add(new("SellingPrice", "Selling ₹", "बिक्री भाव", "w-num", "0.00", "decimal"));
            _columns.Add(new("Barcode", "Barcode", "बारकोड", "w-mid", "optional", "text"));
            _columns.Add(new("RackLocation", "Rack", "जगह", "w-mid", "optional", "text", false, true));
            _columns.Add(new("ReorderLevel", "Low-stock at", "कम स्टॉक", "w-num", "0", "decimal"));
        }
        // Computed column, always last; Cell renders it read-only and out of the tab order.
        _columns.Add(new("LineTotal", "Total ₹", "कुल ₹", "w-num bulkcalc", "", "decimal"));
    }

    /// <summary>
    /// Returns a new set on every call, so ResetColumnDraft never shares a set with _visible.
    /// </summary>
    private HashSet<string> DefaultColumns() => new(
        IsPharma
            ? new[] { "ItemReference", "Quantity", "Rate", "DiscountPercent", "BatchNumber", "Expiry", "Mrp", "LineTotal" }
            : new[] { "ItemReference", "Quantity", "Rate", "DiscountPercent", "LineTotal" },
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Runs in a fixed order after every render. It focuses a pending dialog field, loads the
    /// column preference once, restores a draft once, applies a host prefill once present, and
    /// (re)inits the JS grid when new or flagged. The draft is restored before the prefill so
    /// ApplyPurchasePrefill sees the restored rows and supplier.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_popupFocusId is not null)
        {
            var popupFocusId = _popupFocusId;
            // Cleared before the await, so a render that happens during the call does not focus
            // twice.
            _popupFocusId = null;
            await JS.InvokeVoidAsync("dalrovioFocus", popupFocusId);
        }
        if (!_preferencesLoaded)
        {
            // Set before the await, so a render triggered while waiting does not start a second
            // load.
            _preferencesLoaded = true;
            try
            {
                var preferenceJson = await JS.InvokeAsync<string?>("dalrovioBulkGrid.loadPreference", ColumnKey);
                var savedColumns = string.IsNullOrWhiteSpace(preferenceJson)
                    ? null
                    : JsonSerializer.Deserialize<List<string>>(preferenceJson);
                if (savedColumns is { Count: > 0 })
                {
                    var known = _columns.Select(c => c.Field).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // Unknown fields are dropped and mandatory ones added back. A saved
                    // ["Mrp","OldField"] becomes Mrp plus ItemReference, Quantity and Rate;
                    // LineTotal is not mandatory, so it comes back only if it was saved.
                    _visible = savedColumns.Where(known.Contains).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    foreach (var mandatory in _columns.Where(c => c.Mandatory)) _visible.Add(mandatory.Field);
                    // Changes made here do not render on their own, so a render is requested.
                    StateHasChanged();
                }
            }
            catch { /* invalid saved columns should not prevent the sheet from loading */ }
        }
        if (!_draftLoaded)
        {
            _draftLoaded = true;
            try
            {
                var json = await JS.InvokeAsync<string?>("dalrovioBulkGrid.loadDraft", DraftKey);
                var draft = string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<Draft>(json);
                if (draft is not null && draft.Rows.Any(r => r.HasData))
                {
                    _supplierId = draft.SupplierId;
                    _supplierQuery = draft.SupplierQuery;
                    _supplierBillNo = draft.SupplierBillNo;
                    _date = draft.Date;
                    _paymentChoice = draft.PaymentChoice;
                    _reverseCharge = false; // RCM is disabled for this flow.
                    // The draft held only used rows, so restored rows are renumbered from 1 and
                    // padded back to 20.
                    _rows.Clear(); _rows.AddRange(draft.Rows); EnsureMinimumRows(20);
                    // Relinks each row to the current catalogue and refreshes its saved item
                    // values, without filling quantity or rate defaults.
                    foreach (var row in _rows) ResolveRow(row, false);
                    _message = $"Recovered {draft.Rows.Count(r => r.HasData)} unsaved line(s). · अधूरी खरीद वापस मिली।";
                    _messageOk = true; Recalc(); StateHasChanged();
                }
            }
            catch { }
        }
        if (!_prefillApplied)
        {
            // Checked on every render until the host supplies a prefill, then applied exactly
            // once.
            if (Host?.InitialBulkPurchase is { } prefill) { _prefillApplied = true; ApplyPurchasePrefill(prefill); StateHasChanged(); }
        }
        if (!_gridInitialized || _needsGridRefresh)
        {
            _self ??= DotNetObjectReference.Create(this);
            // The suggestion lists are sent only while _suggestionsSent is false and null
            // otherwise. OpenAddItem clears the flag so a reloaded catalogue is sent again.
            await JS.InvokeVoidAsync("dalrovioBulkGrid.init", "bulkPurchaseGrid", _self,
                _suggestionsSent ? null : _suggestions, null,
                new { autoFocus = false, statusId = "bulkPurchaseSuggestionStatus" });
            _suggestionsSent = true;
            _gridInitialized = true; _needsGridRefresh = false;
            // A pending refocus cell wins; otherwise the supplier box is focused, but only on the
            // first init.
            if (_focusRow > 0 || _focusCol > 0)
                await JS.InvokeVoidAsync("dalrovioBulkGrid.refocus", "bulkPurchaseGrid", _focusRow, _focusCol);
            else if (!_initialFocusDone)
            {
                _initialFocusDone = true;
                await JS.InvokeVoidAsync("dalrovioBulkGrid.focusSelector", "#bulkSupplier");
            }
        }
    }

    /// <summary>
    /// Fills the grid from a suggested order for one supplier, appending lines that are not already
    /// present. It refuses when the supplier is no longer loaded, or when unsaved rows belong to a
    /// different linked supplier.
    /// </summary>
    private void ApplyPurchasePrefill(BulkPurchasePrefill prefill)
    {
        var supplier = _suppliers.FirstOrDefault(p => p.Id == prefill.SupplierId);
        if (supplier is null)
        {
            _message = "The suggested supplier is no longer available. Refresh the Order List. · सप्लायर उपलब्ध नहीं है।";
            _messageOk = false; return;
        }
        // Blocks only when there are used rows and a linked supplier that differs; an empty sheet
        // or an unlinked supplier is overwritten.
        if (UsedCount > 0 && _supplierId > 0 && _supplierId != prefill.SupplierId)
        {
            _message = "An unsaved draft for another supplier is already open. Save or clear it before preparing this order. · दूसरे सप्लायर की अधूरी खरीद पहले पूरी करें।";
            _messageOk = false; return;
        }
        _supplierId = supplier.Id;
        _supplierQuery = supplier.Name;
        // Blank rows are removed first so the new lines land right after the existing used rows;
        // the grid is padded again below.
        _rows.RemoveAll(r => !r.HasData);
        var alreadyPresent = _rows.Where(r => r.HasData).Select(r => r.ItemReference.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var added = 0;
        foreach (var line in prefill.Lines)
        {
            // Add fails for references already in the draft or repeated earlier in the same
            // prefill, compared trimmed and case-insensitive. Two prefill lines " Soap" and "soap"
            // give one row.
            if (!alreadyPresent.Add(line.ItemReference.Trim())) continue;
            var row = new Row
            {
                ItemReference = line.ItemReference,
                Quantity = line.Quantity.ToString("0.###", CultureInfo.InvariantCulture),
                Rate = line.Rate.ToString("0.####", CultureInfo.InvariantCulture)
            };
            // Links the row without defaults; quantity and rate come from the prefill line.
            ResolveRow(row, false);
            _rows.Add(row); added++;
        }
        EnsureMinimumRows(20); Recalc();
        _message = added > 0
            ? $"Prepared {added} suggested line(s) for {supplier.Name}. Review quantities and enter the supplier bill number before saving. · मात्रा जाँचकर बिल नंबर भरें।"
            : "These suggested items are already present in the unsaved purchase draft. · ये माल पहले से अधूरी खरीद में हैं।";
        // The grid is flagged for refresh because rows were added outside the JS grid.
        _messageOk = true; _needsGridRefresh = true; Host?.SetDirty(HasUnsaved); ScheduleDraft();
    }

    /// <summary>
    /// Raw cell text for a field. LineTotal is formatted as money only when above zero, so rows
    /// that could not be priced show blank.
    /// </summary>
    private string Value(Row row, string field) => field switch
    {
        "ItemReference" => row.ItemReference, "Quantity" => row.Quantity, "Rate" => row.Rate,
        "DiscountPercent" => row.DiscountPercent, "BatchNumber" => row.BatchNumber, "Expiry" => row.Expiry,
        "Mrp" => row.Mrp, "Category" => row.Category, "Unit" => row.Unit, "PackName" => row.PackName,
        "UnitsPerPack" => row.UnitsPerPack, "HsnCode" => row.HsnCode, "GstPercent" => row.GstPercent,
        "SellingPrice" => row.SellingPrice, "Barcode" => row.Barcode, "RackLocation" => row.RackLocation,
        "ReorderLevel" => row.ReorderLevel, "LineTotal" => row.LineTotal > 0 ? Money(row.LineTotal) : "",
        _ => ""
    };

    /// <summary>
    /// Renders one cell: an input carrying data-row, data-col and data-field for the JS grid. It
    /// adds error and note tooltips, a suggestion hook, and under the item cell the pharmacy
    /// add-medicine button or the More/Complete details action.
    /// </summary>
    private RenderFragment Cell(Row row, int rowIndex, int colIndex, Column column) => builder =>
    {
        var field = column.Field;
        var missingItem = field == "ItemReference" && IsMissingItem(row);
        var hasError = row.Errors.TryGetValue(field, out var error);
        // Outside pharmacy mode a linked row shows its saved master values locked; SellingPrice,
        // Mrp and HsnCode stay editable.
        var existingItemDetail = !IsPharma
            && row.ItemId > 0
            && ItemDetailFields.Contains(field)
            && field is not ("SellingPrice" or "Mrp" or "HsnCode"); // bill-time setup values remain editable
        var isComputed = field == "LineTotal";
        builder.OpenElement(0, "td");
        var cls = field == "ItemReference" ? "bulk-keycol" : "";
        if (isComputed) cls += " bulkcalc";
        if (missingItem) cls += " bulk-item-missing";
        if (hasError) cls += " bulk-error";
        // An error message takes priority over the item note as the cell tooltip.
        var tip = hasError ? error : field == "ItemReference" && row.ItemNote.Length > 0 ? row.ItemNote : null;
        if (tip != null) builder.AddAttribute(1, "title", tip);
        if (cls.Length > 0) builder.AddAttribute(2, "class", cls.Trim());
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "data-row", rowIndex);
        builder.AddAttribute(5, "data-col", colIndex);
        builder.AddAttribute(6, "data-field", field);
        if (column.Suggest && !existingItemDetail)
            builder.AddAttribute(7, "data-suggest", field switch { "Category" => "PurchaseCategory", "Unit" => "PurchaseUnit", "PackName" => "PurchasePack", "RackLocation" => "PurchaseRack", "GstPercent" => "PurchaseGst", _ => "PurchaseItem" });
        builder.AddAttribute(8, "aria-label", column.English);
        builder.AddAttribute(9, "aria-invalid", hasError ? "true" : "false");
        builder.AddAttribute(10, "inputmode", column.InputMode);
        builder.AddAttribute(11, "autocomplete", "off");
        builder.AddAttribute(12, "placeholder", column.Placeholder);
        builder.AddAttribute(13, "value", Value(row, field));
        if (existingItemDetail)
        {
            // Read-only and tabindex -1 keep these cells out of Tab navigation. Attribute sequence
            // numbers 14 to 16 are reused in the next branch because only one branch can run.
            builder.AddAttribute(14, "readonly", true);
            builder.AddAttribute(15, "tabindex", "-1");
            builder.AddAttribute(16, "title", "Saved Item Master value · use Edit Item to change it");
        }
        else if (isComputed)
        {
            builder.AddAttribute(14, "readonly", true);
            builder.AddAttribute(15, "tabindex", "-1");
            builder.AddAttribute(16, "title", "Line total (after discount, incl. GST) · कुल (छूट के बाद, GST सहित)");
        }
        // Every keystroke goes through Changed, which recalculates totals and reschedules the
        // draft.
        builder.AddAttribute(17, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => Changed(row, field, e.Value?.ToString() ?? "")));
        builder.CloseElement(); // input
        if (column.Suggest && !existingItemDetail)
        {
            builder.OpenElement(20, "span"); builder.AddAttribute(21, "class", "bulkghost");
            builder.AddAttribute(22, "aria-hidden", "true"); builder.CloseElement();
        }
        // Pharmacy mode shows the note for a matched medicine, or a not-found notice with a guided
        // add button when the name is unknown.
        if (field == "ItemReference" && IsPharma && row.ItemNote.Length > 0)
        {
            builder.OpenElement(30, "small"); builder.AddAttribute(31, "class", "bulkitemnote"); builder.AddContent(32, row.ItemNote); builder.CloseElement();
        }
        else if (field == "ItemReference" && IsPharma && missingItem)
        {
            builder.OpenElement(40, "div"); builder.AddAttribute(41, "class", "bulkitemmissing");
            builder.OpenElement(42, "small"); builder.AddContent(43, "Medicine not found"); builder.CloseElement();
            builder.OpenElement(44, "button"); builder.AddAttribute(45, "type", "button");
            builder.AddAttribute(46, "class", "bulkadditem compact-control");
            builder.AddAttribute(47, "title", "Add " + row.ItemReference.Trim() + " in the guided Item Master");
            builder.AddAttribute(48, "aria-label", "Add " + row.ItemReference.Trim() + " in the guided Item Master");
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create(this, () => OpenAddItem(row, rowIndex)));
            builder.AddContent(50, "+ Add medicine"); builder.CloseElement(); builder.CloseElement();
        }
        else if (field == "ItemReference" && !IsPharma && (row.ItemNote.Length > 0 || missingItem))
        {
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", missingItem ? "bulkitemmissing" : "bulkitemmeta");
            builder.OpenElement(62, "small");
            builder.AddContent(63, missingItem ? "New item · details required" : row.ItemNote);
            builder.CloseElement();
            builder.OpenElement(64, "button"); builder.AddAttribute(65, "type", "button");
            builder.AddAttribute(66, "class", "bulkadditem compact-control");
            builder.AddAttribute(67, "title", missingItem ? "Complete the Item Master details for " + row.ItemReference.Trim() : "Show Item Master details for " + row.ItemReference.Trim());
            builder.AddAttribute(68, "aria-label", missingItem ? "Complete item details" : "Show item details");
            builder.AddAttribute(69, "onclick", EventCallback.Factory.Create(this, () => RevealItemDetails(row, rowIndex)));
            builder.AddContent(70, missingItem ? "Complete details" : "More details");
            builder.CloseElement(); builder.CloseElement();
        }
        if (hasError)
        {
            builder.OpenElement(80, "span"); builder.AddAttribute(81, "class", "cellerror"); builder.AddContent(82, "!"); builder.CloseElement();
        }
        builder.CloseElement(); // td
    };

    /// <summary>
    /// Writes one edited cell back to its row and refreshes everything that depends on it. Batch,
    /// unit and HSN text is upper-cased as typed.
    /// </summary>
    private void Changed(Row row, string field, string value)
    {
        switch (field)
        {
            // Changing the item text unlinks the row first, then relinks it with defaults if the
            // new text matches. If it matches nothing, detail values copied from an earlier match
            // remain in their cells.
            case "ItemReference": row.ItemReference = value; row.ItemId = 0; ResolveRow(row, true); break;
            case "Quantity": row.Quantity = value; break; case "Rate": row.Rate = value; break;
            case "DiscountPercent": row.DiscountPercent = value; break; case "BatchNumber": row.BatchNumber = value.ToUpperInvariant(); break;
            case "Expiry": row.Expiry = value; break; case "Mrp": row.Mrp = value; break;
            case "Category": row.Category = value; break; case "Unit": row.Unit = value.ToUpperInvariant(); break;
            case "PackName": row.PackName = value; break; case "UnitsPerPack": row.UnitsPerPack = value; break;
            case "HsnCode": row.HsnCode = value.ToUpperInvariant(); break; case "GstPercent": row.GstPercent = value; break;
            case "SellingPrice": row.SellingPrice = value; break; case "Barcode": row.Barcode = value; break;
            case "RackLocation": row.RackLocation = value; break; case "ReorderLevel": row.ReorderLevel = value; break;
        }
        // Only the edited field's error is cleared; other error cells on the row stay until the
        // next save.
        row.Errors.Remove(field); _message = null; CountErrors(); Recalc();
        Host?.SetDirty(HasUnsaved); ScheduleDraft();
    }

    /// <summary>
    /// Links a row to a catalogue item by its trimmed reference and overwrites the detail cells
    /// with the item's saved values. fillDefaults is true only for typing and the add-item return:
    /// blank Quantity then becomes 1 and blank Rate the item's purchase rate.
    /// </summary>
    private void ResolveRow(Row row, bool fillDefaults)
    {
        if (!_itemByReference.TryGetValue(row.ItemReference.Trim(), out var item))
        {
            // Only the link and note are cleared; the row's other cells are left as they are.
            row.ItemId = 0; row.ItemNote = ""; return;
        }
        row.ItemId = item.Id;
        var packLabel = PackUnitService.DisplayUnit(item, false);
        var humanFactor = PackUnitService.DisplayFactor(item, false);
        // With a display factor above 1 the note reads "{pack label} · 10 TAB/pack · GST 12%" for
        // 10 units of symbol TAB; otherwise it gives just the pack label and GST.
        row.ItemNote = humanFactor > 1 ? $"{packLabel} · {humanFactor:0} {item.PrimaryUnit?.Symbol}/pack · GST {item.TaxSlab?.IgstRate:0.##}%" : $"{packLabel} · GST {item.TaxSlab?.IgstRate:0.##}%";
        row.Category = item.Category?.Name ?? ""; row.Unit = item.PrimaryUnit?.Symbol ?? ""; row.PackName = item.PackName ?? "";
        row.UnitsPerPack = item.UnitsPerPack.ToString("0", CultureInfo.InvariantCulture); row.HsnCode = item.HsnCode ?? "";
        row.GstPercent = item.TaxSlab?.IgstRate.ToString("0.##", CultureInfo.InvariantCulture) ?? "";
        row.SellingPrice = PackUnitService.ToDisplayRate(item, item.SaleRate, false).ToString("0.####", CultureInfo.InvariantCulture);
        row.Barcode = item.Barcode ?? ""; row.RackLocation = item.RackLocation ?? "";
        // The stored level is divided by the display factor: 100 base units with 10 per pack shows
        // as "10".
        row.ReorderLevel = (humanFactor > 0 ? item.ReorderLevel / humanFactor : item.ReorderLevel).ToString("0.###", CultureInfo.InvariantCulture);
        // MRP is taken from the item only when the cell is blank, so a printed MRP already typed
        // is kept.
        if (string.IsNullOrWhiteSpace(row.Mrp) && item.Mrp > 0)
            row.Mrp = PackUnitService.ToDisplayRate(item, item.Mrp, false).ToString("0.####", CultureInfo.InvariantCulture);
        if (!fillDefaults) return;
        if (string.IsNullOrWhiteSpace(row.Quantity)) row.Quantity = "1";
        if (string.IsNullOrWhiteSpace(row.Rate)) row.Rate = PackUnitService.ToDisplayRate(item, item.PurchaseRate, false).ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A one-letter entry is neither linked nor new, so "A" does not count toward NewRowCount.
    /// </summary>
    private bool IsMissingItem(Row row) => row.ItemReference.Trim().Length >= 2 && row.ItemId == 0;

    /// <summary>
    /// Rebuilds the lookup from active items only. TryAdd keeps the first item for a key, and
    /// names, codes and barcodes share one map, so a code equal to another item's name resolves to
    /// whichever item was added first.
    /// </summary>
    private void ReloadItems()
    {
        _items.Clear(); _itemByReference.Clear();
        _items.AddRange(Data.Items(activeOnly: true));
        foreach (var item in _items)
        {
            _itemByReference.TryAdd(item.ItemName.Trim(), item);
            _itemByReference.TryAdd(item.ItemCode.Trim(), item);
            if (!string.IsNullOrWhiteSpace(item.Barcode)) _itemByReference.TryAdd(item.Barcode.Trim(), item);
        }
        // The item suggestion list uses names only, not codes or barcodes.
        _suggestions["PurchaseItem"] = _items.Select(i => i.ItemName).ToArray();
    }

    /// <summary>
    /// Outside pharmacy mode, makes the Item Master columns visible and points focus at the row's
    /// Category cell. The message tells a new item from a linked one.
    /// </summary>
    private void RevealItemDetails(Row row, int rowIndex)
    {
        if (IsPharma)
        {
            _message = "Medicines must be created in the guided Item Master, then selected here.";
            _messageOk = false;
            return;
        }
        _focusRow = rowIndex;
        var columnsChanged = false;
        foreach (var field in AutoRevealFields)
            columnsChanged |= _visible.Add(field);
        if (row.ItemId == 0)
        {
            _message = "Complete the highlighted Item Master details for ‘" + row.ItemReference.Trim() + "’. The item will be created only when this bill saves.";
            _messageOk = true;
        }
        else
        {
            _message = "Saved Item Master values are shown as read-only. Use Item Master to change them.";
            _messageOk = true;
        }
        // Category was just made visible, so outside pharmacy mode the index is found and becomes
        // the refocus column.
        var firstEditableIndex = VisibleColumns.ToList().FindIndex(c => c.Field == "Category");
        if (firstEditableIndex >= 0) _focusCol = firstEditableIndex;
        if (columnsChanged) _needsGridRefresh = true;
        StateHasChanged();
    }

    /// <summary>
    /// Pharmacy path for an unknown medicine: hands the typed name to the host's guided item screen
    /// and, when that screen returns, reloads the catalogue and relinks the row.
    /// </summary>
    private void OpenAddItem(Row row, int rowIndex)
    {
        var proposedName = row.ItemReference.Trim();
        // Names shorter than two characters and hosts without an add-item screen get a message
        // instead.
        if (proposedName.Length < 2 || Host?.OpenNewItemEntry is null)
        {
            _message = "Open Items and add this medicine first, then return to the sheet.";
            _messageOk = false;
            return;
        }
        _focusRow = rowIndex;
        // The host's callback is marshalled through InvokeAsync so the reload and render run on
        // the component's dispatcher.
        Host.OpenNewItemEntry(proposedName, () => InvokeAsync(() =>
        {
            ReloadItems();
            ResolveRow(row, true);
            _suggestionsSent = false; // send the refreshed master list once to a new grid instance
            _needsGridRefresh = true;
            // The row is still unlinked when the medicine was not saved, or was saved under a
            // reference that does not match the typed text.
            if (IsMissingItem(row))
            {
                _message = "Medicine ‘" + proposedName + "’ was not added. The purchase row is unchanged.";
                _messageOk = false;
            }
            else
            {
                _message = "Medicine ‘" + proposedName + "’ added. Rate and MRP defaults were filled where available.";
                _messageOk = true;
            }
            Recalc(); ScheduleDraft(); StateHasChanged();
        }));
    }

    /// <summary>
    /// Any keystroke unlinks the supplier, so the bill cannot be saved until a match is picked or
    /// blur finds an exact name.
    /// </summary>
    private void SupplierInput(ChangeEventArgs e) { _supplierQuery = e.Value?.ToString() ?? ""; _supplierId = 0; MatchSuppliers(); ChangedHeader(); }
    private void SupplierBillInput(ChangeEventArgs e) { _supplierBillNo = e.Value?.ToString() ?? ""; ChangedHeader(); }
    /// <summary>
    /// Focus opens the list at once, showing the first eight suppliers when the box is empty.
    /// </summary>
    private void SupplierFocus(FocusEventArgs a) { _supplierOpen = true; MatchSuppliers(); }
    /// <summary>
    /// On leaving the box, a single case-insensitive exact name match is linked automatically. Two
    /// suppliers with that exact name leave it unlinked.
    /// </summary>
    private void SupplierBlur(FocusEventArgs a)
    {
        var exact = _suppliers.Where(p => p.Name.Equals(_supplierQuery.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        if (exact.Count == 1) { _supplierId = exact[0].Id; _supplierQuery = exact[0].Name; }
        _supplierOpen = false; Recalc();
    }
    /// <summary>
    /// Fills the dropdown with up to eight suppliers. Empty text lists the first eight; otherwise
    /// the search engine ranks names and each name is mapped back to the first supplier bearing it,
    /// deduplicated by id.
    /// </summary>
    private void MatchSuppliers()
    {
        _supplierMatches.Clear();
        var text = _supplierQuery.Trim();
        if (text.Length == 0) _supplierMatches.AddRange(_suppliers.Take(8));
        else
            foreach (var name in ProductSuggestionEngine.Search(_suppliers.Select(p => new ProductSuggestion(p.Name, true)), text, 8).Select(x => x.Name).ToList())
            {
                var party = _suppliers.First(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (_supplierMatches.All(p => p.Id != party.Id)) _supplierMatches.Add(party);
            }
        // Resets the highlight to the first match, or -1 when none.
        _supplierSelected = _supplierMatches.Count > 0 ? 0 : -1;
        _supplierOpen = true;
    }
    private void SelectSupplier(Party supplier) { _supplierId = supplier.Id; _supplierQuery = supplier.Name; _supplierOpen = false; Recalc(); ChangedHeader(); }
    /// <summary>
    /// Arrow keys wrap around. With 3 matches and index 0, ArrowUp gives (0 - 1 + 3) % 3 = 2, and
    /// ArrowDown from 2 gives 0.
    /// </summary>
    private void SupplierKey(KeyboardEventArgs e)
    {
        if (e.Key == "ArrowDown" && _supplierMatches.Count > 0) _supplierSelected = (_supplierSelected + 1) % _supplierMatches.Count;
        else if (e.Key == "ArrowUp" && _supplierMatches.Count > 0) _supplierSelected = (_supplierSelected - 1 + _supplierMatches.Count) % _supplierMatches.Count;
        else if (e.Key == "Enter" && _supplierSelected >= 0) SelectSupplier(_supplierMatches[_supplierSelected]);
        else if (e.Key == "Enter" && _supplierQuery.Trim().Length > 0) OpenAddSupplier();
        else if (e.Key == "Escape") _supplierOpen = false;
    }
    /// <summary>
    /// Opens the add-supplier dialog prefilled from the typed text. Text of six or more characters
    /// that is at least half digits is taken as a phone number: "98765 43210" has 10 digits in 11
    /// characters, so it goes to Phone and the name is left blank.
    /// </summary>
    private void OpenAddSupplier()
    {
        var typed = _supplierQuery.Trim();
        var digits = typed.Count(char.IsDigit);
        var typedPhone = typed.Length >= 6 && digits * 2 >= typed.Length;
        // New suppliers default to the company's state code.
        _newSupplier = new Party { PartyType = PartyType.Supplier, StateCode = Session.CurrentCompany?.StateCode ?? "", IsActive = true, Name = typedPhone ? "" : typed, Phone = typedPhone ? typed : null };
        _addSupplierError = null; _showAddSupplier = true; _supplierOpen = false;
        _popupFocusId = typedPhone ? "bulkNewSupplierPhone" : "bulkNewSupplierName";
    }
    private void CancelAddSupplier()
    {
        _showAddSupplier = false; _addSupplierError = null;
        // The focus call is not awaited; the dialog closes on this render regardless.
        _ = JS.InvokeVoidAsync("dalrovioFocus", "bulkSupplier");
    }
    /// <summary>
    /// Saves the dialog's supplier, reloads the supplier list and links the saved one. Save errors
    /// and failed results keep the dialog open with the message.
    /// </summary>
    private void SaveNewSupplier()
    {
        _newSupplier.Name = _newSupplier.Name?.Trim() ?? "";
        Result res;
        try { res = Data.SaveParty(_newSupplier); }
        catch (Exception ex) { _addSupplierError = Meltedex.Billing.UI.Common.UiErrorReporter.Report(ex, "Could not save supplier"); return; }
        if (!res.Success) { _addSupplierError = res.Error; return; }
        _suppliers.Clear(); _suppliers.AddRange(Data.Parties(type: PartyType.Supplier));
        // Looks the supplier up by the model's Id after the reload. If it is not found, the dialog
        // still closes but no supplier is linked.
        var saved = _suppliers.FirstOrDefault(p => p.Id == _newSupplier.Id);
        if (saved is not null) SelectSupplier(saved);
        _showAddSupplier = false; _message = "Supplier " + (saved?.Name ?? _newSupplier.Name) + " added and selected."; _messageOk = true;
    }
    /// <summary>
    /// An unparseable value keeps the previous date; only the date part is kept.
    /// </summary>
    private void ChangeDate(ChangeEventArgs e) { if (DateTime.TryParse(e.Value?.ToString(), out var d)) _date = d.Date; ChangedHeader(); }
    /// <summary>
    /// Opens the split editor only when the choice moves into Split. Leaving Split keeps the parts,
    /// but SaveAll ignores them for other choices.
    /// </summary>
    private void ChangePayment(ChangeEventArgs e)
    {
        var chosen = e.Value?.ToString() ?? "Credit";
        var newlySplit = chosen == "Split" && _paymentChoice != "Split";
        _paymentChoice = chosen;
        ChangedHeader();
        if (newlySplit)
        {
            _splitConfirmed = false; _splitFromSave = false; _showSplit = true;
        }
    }
    /// <summary>
    /// Header edits recalculate because the supplier's state can change the tax type.
    /// </summary>
    private void ChangedHeader() { Host?.SetDirty(HasUnsaved); ScheduleDraft(); Recalc(); }
    /// <summary>
    /// Used rows or a bill number count as unsaved work; a supplier alone does not.
    /// </summary>
    private bool HasUnsaved => UsedCount > 0 || _supplierBillNo.Length > 0;

    /// <summary>
    /// Recomputes every line total and the running totals from the raw cell text. The company and
    /// supplier state codes decide intra- or inter-state tax for all lines.
    /// </summary>
    private void Recalc()
    {
        _taxable = _gst = _totalQty = 0;
        // Clears stale line totals first, so rows skipped below show blank.
        foreach (var r in _rows) r.LineTotal = 0;
        var company = Session.CurrentCompany;
        // With no company open, taxable, GST and quantity stay at zero.
        if (company is null) return;
        var party = Supplier;
        // A supplier with no state code, or no linked supplier, uses the company's own state on
        // both sides.
        var tax = Meltedex.Billing.Core.TaxRules.Determine(company.StateCode, string.IsNullOrWhiteSpace(party?.StateCode) ? company.StateCode : party.StateCode);
        foreach (var row in _rows.Where(r => r.HasData))
        {
            // Quantity is added to the total before the rate is checked, so a row with a good
            // quantity and an invalid rate still counts in Total Qty.
            if (!TryDecimal(row.Quantity, out var qty) || qty <= 0) continue;
            _totalQty += qty;
            if (!TryDecimal(row.Rate, out var rate) || rate < 0) continue;
            TryDecimal(row.DiscountPercent, out var discount);
            decimal gstRate;
            var taxQuantity = qty;
            var taxRate = rate;
            // For existing catalogue items, ignore the editable GST column and use
            // the item's saved tax; otherwise the row's GST% must be valid.
            if (_itemByReference.TryGetValue(row.ItemReference.Trim(), out var catalogueItem)
                && catalogueItem.TaxSlab is not null)
            {
                gstRate = catalogueItem.TaxSlab.IgstRate;
                // Linked items have quantity and rate converted by PackUnitService.ToInput before
                // tax, so pack-based entry is priced on the item's own terms.
                var normalized = PackUnitService.ToInput(catalogueItem, qty, rate, discount, false);
                taxQuantity = normalized.Quantity;
                taxRate = normalized.Rate;
            }
            else if (!TryDecimal(row.GstPercent, out gstRate))
            {
                // In a GST-registered company, a new item with an unreadable GST% is left out of
                // the totals; an unregistered company prices it at 0%.
                if (company.GstScheme != GstScheme.Unregistered) continue;
                gstRate = 0;
            }
            // Intra-state splits the rate in halves: 18% goes in as 9% CGST and 9% SGST.
            // Inter-state passes 0, 0 and 18% IGST.
            var lt = Tax.ComputeLine(
                taxQuantity, taxRate, discount,
                tax, tax == TaxType.IntraState ? gstRate / 2 : 0, tax == TaxType.IntraState ? gstRate / 2 : 0,
                tax == TaxType.InterState ? gstRate : 0, catalogueItem?.TaxSlab?.CessRate ?? 0);
            var gstA = lt.CgstAmount + lt.SgstAmount + lt.IgstAmount + lt.CessAmount;
            row.LineTotal = lt.Taxable + gstA;
            _taxable += lt.Taxable; _gst += gstA;
        }
        // Only the grand total is rounded; taxable and GST keep their exact sums.
        _grand = Meltedex.Billing.Core.Rounding.RoundInvoiceTotal(_taxable + _gst).roundedTotal;
    }

    /// <summary>
    /// Called by the JS grid when it needs more rows. Rows are added in blocks of 20: with 20 rows
    /// and 45 required, two blocks give 60.
    /// </summary>
    [JSInvokable]
    public Task EnsureRows(int required)
    {
        while (_rows.Count < required) AddRows(20);
        StateHasChanged(); return Task.CompletedTask;
    }

    /// <summary>
    /// Inserts a copy of the row's values just below it, then selects it. The copy gets a new Key
    /// and no errors, and is relinked without defaults.
    /// </summary>
    [JSInvokable]
    public Task DuplicateRow(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= _rows.Count) return Task.CompletedTask;
        var row = _rows[rowIndex];
        _rows.Insert(rowIndex + 1, new Row
        {
            ItemId = row.ItemId, ItemReference = row.ItemReference, Quantity = row.Quantity,
            Rate = row.Rate, DiscountPercent = row.DiscountPercent, BatchNumber = row.BatchNumber,
            Expiry = row.Expiry, Mrp = row.Mrp, Category = row.Category, Unit = row.Unit, PackName = row.PackName,
            UnitsPerPack = row.UnitsPerPack, HsnCode = row.HsnCode, GstPercent = row.GstPercent,
            SellingPrice = row.SellingPrice, Barcode = row.Barcode, RackLocation = row.RackLocation,
            ReorderLevel = row.ReorderLevel
        });
        ResolveRow(_rows[rowIndex + 1], false);
        _focusRow = rowIndex + 1; RefreshGrid(); ChangedStructure();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The index is clamped into range. Inserting at 50 in a 20-row grid appends at 20 and focuses
    /// that new last row.
    /// </summary>
    [JSInvokable]
    public Task InsertRow(int rowIndex)
    {
        _rows.Insert(Math.Clamp(rowIndex, 0, _rows.Count), new Row());
        _focusRow = Math.Clamp(rowIndex, 0, _rows.Count - 1);
        RefreshGrid(); ChangedStructure();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Clamps the range so last is never before first: first 5 and last 2 delete only row 5. The
    /// grid is padded back to 20 and focus moves to the first deleted position.
    /// </summary>
    [JSInvokable]
    public Task DeleteRows(int first, int last)
    {
        first = Math.Clamp(first, 0, _rows.Count - 1);
        last = Math.Clamp(last, first, _rows.Count - 1);
        _rows.RemoveRange(first, last - first + 1);
        EnsureMinimumRows(20);
        _focusRow = Math.Min(first, _rows.Count - 1);
        RefreshGrid(); ChangedStructure();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Common tail for row insert, duplicate and delete: recalculate, mark dirty, schedule the
    /// draft and render.
    /// </summary>
    private void ChangedStructure() { Recalc(); Host?.SetDirty(HasUnsaved); ScheduleDraft(); StateHasChanged(); }
    // Blazor needs a concrete row for each rendered <tr>. Empty placeholder rows
    // are not validated.
    private void EnsureMinimumRows(int count) { while (_rows.Count < count) _rows.Add(new Row()); }
    private void AddRows(int count) { for (var i = 0; i < count; i++) _rows.Add(new Row()); }

    /// <summary>
    /// Builds and validates the bill, then passes two gates before posting. A Split payment must be
    /// applied at the current total, and the review dialog must be confirmed. Each gate returns and
    /// re-enters SaveAll, via ApplySplit or ConfirmSaveReview, so the request is rebuilt and
    /// revalidated on every pass.
    /// </summary>
    [JSInvokable]
    public async Task SaveAll()
    {
        if (_saving) return;
        if (!Session.Can("PurchaseInvoice", PermissionAction.Create))
        { _message = "You cannot create purchase bills. · खरीद बिल बनाने की अनुमति नहीं है।"; _messageOk = false; StateHasChanged(); return; }
        // Errors from the previous attempt are cleared before any check.
        ClearErrors();
        if (Supplier is null)
        {
            _message = string.IsNullOrWhiteSpace(_supplierQuery)
                ? "Choose a supplier first. · पहले सप्लायर चुनें।"
                : $"Supplier ‘{_supplierQuery.Trim()}’ does not exist. Choose a match or use + Add supplier.";
            _messageOk = false; StateHasChanged(); return;
        }
        // Numbers count all rows, blanks included, so row 7 in the grid is row 7 in the request
        // even when rows above it are empty.
        var rows = _rows.Select((r, i) => (Row: r, Number: i + 1)).Where(x => x.Row.HasData).ToList();
        if (rows.Count == 0) { _message = "Add at least one item. · कम से कम एक माल लिखें।"; _messageOk = false; StateHasChanged(); return; }
        var request = new BulkPurchaseRequest
        {
            PartyId = _supplierId,
            InvoiceDate = _date,
            SupplierInvoiceDate = _date,
            SupplierInvoiceNumber = _supplierBillNo,
            IsReverseCharge = _reverseCharge,
            IsCredit = _paymentChoice == "Credit" || (_paymentChoice == "Split" && _paymentParts.Count == 0),
            PaymentMode = _paymentChoice switch { "Cash" => PaymentMode.Cash, "Upi" => PaymentMode.Upi, "Card" => PaymentMode.Card, _ => PaymentMode.Cash },
            PaymentParts = _paymentChoice == "Split" && _paymentParts.Count > 0
                ? _paymentParts.Select(p => new PaymentPartInput { PaymentMode = p.PaymentMode, Amount = p.Amount }).ToList()
                : null,
            PaidNowAmount = _paymentChoice == "Credit" ? 0m
                : _paymentChoice == "Split" ? _paymentParts.Sum(p => p.Amount)
                : null
        };
        foreach (var value in rows)
        {
            var row = value.Row;
            // An unreadable number records an error and becomes 0, so the range checks below can
            // replace that message.
            var qty = Number(row, "Quantity", row.Quantity);
            var rate = Number(row, "Rate", row.Rate);
            var disc = Number(row, "DiscountPercent", row.DiscountPercent);
            decimal? mrp = string.IsNullOrWhiteSpace(row.Mrp) ? null : Number(row, "Mrp", row.Mrp);
            if (string.IsNullOrWhiteSpace(row.ItemReference)) Error(row, "ItemReference", "Item is required.");
            // A missing item is blocked in pharmacy mode and for users without item-create
            // permission.
            var missingItem = row.ItemId == 0 && IsMissingItem(row);
            if (missingItem && IsPharma) Error(row, "ItemReference", "Create this medicine in the guided Item Master first.");
            if (missingItem && !Session.Can("Items", PermissionAction.Create))
                Error(row, "ItemReference", "You do not have permission to create new items.");
            // Checks run in order and the last message for a field wins. Quantity "abc" first gets
            // "Enter a valid number", then, as 0, "must be above zero". A pharmacy quantity of 2.5
            // ends with "Write complete packs only".
            if (qty <= 0 || NumericRules.HasMoreThan(qty, 3)) Error(row, "Quantity", "Quantity must be above zero with at most 3 decimals.");
            if (rate < 0 || NumericRules.HasMoreThan(rate, 4)) Error(row, "Rate", "Rate cannot be negative and may have at most 4 decimals.");
            if (disc < 0 || disc > 100 || NumericRules.HasMoreThan(disc, 2)) Error(row, "DiscountPercent", "Discount must be between 0 and 100.");
            if (mrp < 0 || NumericRules.HasMoreThan(mrp ?? 0, 4)) Error(row, "Mrp", "MRP cannot be negative and may have at most 4 decimals.");
            if (IsPharma && qty != decimal.Truncate(qty)) Error(row, "Quantity", "Write complete packs only.");
            BulkPurchaseNewItemInput? newItem = null;
            // Only non-pharmacy missing items carry the master details needed to create the item
            // with the bill.
            if (missingItem && !IsPharma)
            {
                var upp = Number(row, "UnitsPerPack", row.UnitsPerPack);
                decimal? gst = string.IsNullOrWhiteSpace(row.GstPercent) ? null : Number(row, "GstPercent", row.GstPercent);
                var sell = Number(row, "SellingPrice", row.SellingPrice);
                var reorder = Number(row, "ReorderLevel", row.ReorderLevel);
                newItem = new BulkPurchaseNewItemInput
                {
                    CategoryName = row.Category, UnitSymbol = row.Unit, PackName = row.PackName, UnitsPerPack = upp,
                    HsnCode = row.HsnCode, GstPercent = gst, SellingPrice = sell, Barcode = row.Barcode,
                    RackLocation = row.RackLocation, ReorderLevel = reorder
                };
            }
            request.Rows.Add(new BulkPurchaseRowInput
            {
                RowNumber = value.Number, ItemId = row.ItemId, ItemReference = row.ItemReference, Quantity = qty, Rate = rate,
                DiscountPercent = disc, BatchNumber = row.BatchNumber, ExpiryText = row.Expiry, Mrp = mrp,
                SellingPrice = newItem is null && Number(row, "SellingPrice", row.SellingPrice) is { } s && s > 0 ? s : null,
                HsnCode = newItem is null ? row.HsnCode : null,
                NewItem = newItem
            });
        }
        CountErrors();
        // Columns holding errors are made visible so every red cell can be seen.
        if (_errorCount > 0) { RevealErrors(); _message = "Fix the highlighted cells. · लाल खाने ठीक करें।"; _messageOk = false; return; }
        // A split applied at ₹1,180 no longer fits once the total becomes ₹1,298, so the editor
        // reopens for the new amount.
        var amountChanged = _splitConfirmed && _splitTotal != _grand;
        if (_paymentChoice == "Split" && (!_splitConfirmed || amountChanged))
        {
            if (amountChanged) { _message = "The bill total changed, so please divide the new amount. · कुल बदल गया है।"; _messageOk = false; }
            _splitFromSave = true; _showSplit = true; StateHasChanged(); return;
        }
        // First pass opens the review; ConfirmSaveReview sets the flag and calls back.
        if (!_saveConfirmed)
        {
            _showSaveReview = true;
            StateHasChanged();
            return;
        }
        // Both gates are cleared before posting, so the next save asks again even if this one
        // fails.
        _splitConfirmed = false;
        _saveConfirmed = false;
        // Cancels a pending debounced draft so it cannot run during or after the post; failure
        // paths below schedule a fresh one.
        CancelDraft();
        _saving = true; _message = null; StateHasChanged();
        try
        {
            var result = Bulk.Post(request);
            if (!result.Success)
            {
                foreach (var error in result.Errors)
                    if (error.RowNumber > 0 && error.RowNumber <= _rows.Count) Error(_rows[error.RowNumber - 1], error.Field, error.Message);
                CountErrors(); RevealErrors();
                _message = result.Errors.FirstOrDefault()?.Message ?? "Could not save purchase.";
                _messageOk = false; ScheduleDraft(); return;
            }
            var lines = rows.Count;
            // Clears the rows and the bill number; supplier, date and payment choice stay for the
            // next bill.
            _rows.Clear(); EnsureMinimumRows(20); _supplierBillNo = "";
            await JS.InvokeVoidAsync("dalrovioBulkGrid.clearDraft", DraftKey);
            var newItemText = result.NewItemsCreated > 0 ? $" · {result.NewItemsCreated} new item(s) created" : "";
            _message = $"✓ {result.Invoice.InvoiceNumber} saved · {lines} lines{newItemText} · ₹{result.Invoice.GrandTotal:N2}";
            _messageOk = true; Recalc(); _focusRow = _focusCol = 0; RefreshGrid();
            Host?.SetDirty(false);
        }
        catch (Exception ex) { _message = Meltedex.Billing.UI.Common.UiErrorReporter.Report(ex, "Could not save purchase"); _messageOk = false; ScheduleDraft(); }
        finally { _saving = false; StateHasChanged(); }
    }

    /// <summary>
    /// Blank text is 0 with no error; unreadable text is 0 with an error on that field.
    /// </summary>
    private decimal Number(Row row, string field, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        if (TryDecimal(text, out var value)) return value;
        Error(row, field, "Enter a valid number. · सही संख्या लिखें।"); return 0;
    }

    /// <summary>
    /// Tries invariant culture first, then the current one. NumberStyles.Number accepts thousands
    /// separators, so "1,234.50" reads as 1234.5.
    /// </summary>
    private static bool TryDecimal(string text, out decimal value) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value)
        || decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value);

    /// <summary>
    /// Uses the current culture's separators: 1234.5 shows as ₹1,234.50 with comma grouping and a
    /// dot decimal.
    /// </summary>
    private static string Money(decimal value) => value.ToString("₹#,##0.00");
    private static void Error(Row row, string field, string message) => row.Errors[field] = message;
    private void ClearErrors() { foreach (var row in _rows) row.Errors.Clear(); _errorCount = 0; }
    /// <summary>
    /// Counts error entries across all rows, one per field.
    /// </summary>
    private void CountErrors() => _errorCount = _rows.Sum(r => r.Errors.Count);
    /// <summary>
    /// Adds every field that holds an error to the visible set; the grid is re-initialised only
    /// when a column was actually added.
    /// </summary>
    private void RevealErrors()
    {
        var changed = false;
        foreach (var field in _rows.SelectMany(r => r.Errors.Keys)) changed |= _visible.Add(field);
        if (changed) _needsGridRefresh = true;
        StateHasChanged();
    }

    private void OpenColumns()
    {
        // Works on a copy so Cancel leaves the shown columns untouched.
        _columnDraft = new HashSet<string>(_visible, StringComparer.OrdinalIgnoreCase);
        _showColumns = true;
    }
    private void CloseColumns() => _showColumns = false;

    /// <summary>
    /// Unticking a mandatory column is ignored, so the draft set always keeps them.
    /// </summary>
    private void ToggleDraftColumn(string field, bool visible)
    {
        if (visible) _columnDraft.Add(field);
        else if (!_columns.First(c => c.Field == field).Mandatory) _columnDraft.Remove(field);
    }

    private void ResetColumnDraft() => _columnDraft = DefaultColumns();

    /// <summary>
    /// Forces mandatory columns back in, makes the draft live, and saves it as a JSON list under
    /// ColumnKey before re-initialising the grid with focus at the first cell.
    /// </summary>
    private async Task ApplyColumns()
    {
        foreach (var mandatory in _columns.Where(c => c.Mandatory)) _columnDraft.Add(mandatory.Field);
        _visible = new HashSet<string>(_columnDraft, StringComparer.OrdinalIgnoreCase);
        await JS.InvokeVoidAsync("dalrovioBulkGrid.savePreference", ColumnKey,
            JsonSerializer.Serialize(_visible.ToList()));
        _showColumns = false;
        _focusRow = _focusCol = 0; RefreshGrid();
    }

    /// <summary>
    /// Closing the review leaves the rows and the payment split as they were.
    /// </summary>
    private void CancelSaveReview()
    {
        _showSaveReview = false;
        _saveConfirmed = false;
    }

    /// <summary>
    /// Keeps only parts with a positive amount and records the total they were applied to. A save
    /// that opened the editor resumes at once and next shows the review dialog.
    /// </summary>
    private async Task ApplySplit(List<PaymentPartInput> parts)
    {
        _paymentParts.Clear(); _paymentParts.AddRange(parts.Where(p => p.Amount > 0));
        _showSplit = false; _splitConfirmed = true; _splitTotal = _grand;
        if (_splitFromSave) { _splitFromSave = false; await SaveAll(); }
        else
        {
            // Zero parts after filtering leaves the bill on credit, matching how SaveAll sets
            // IsCredit.
            _message = _paymentParts.Count == 0
                ? "No amount is being paid now; this bill stays on credit. · अभी कुछ नहीं दिया।"
                : $"Payment split saved for this bill. · भुगतान बँट गया ({_paymentParts.Count}).";
            _messageOk = true;
        }
    }

    /// <summary>
    /// Text for the review dialog. Split lists each mode and amount with their sum, and single
    /// modes show the whole grand total.
    /// </summary>
    private string PaymentSummary => _paymentChoice switch
    {
        "Credit" => "Credit · nothing paid now",
        "Split" when _paymentParts.Count > 0 => string.Join(" + ", _paymentParts.Select(x => $"{x.PaymentMode} {Money(x.Amount)}")) +
            " = " + Money(_paymentParts.Sum(x => x.Amount)),
        "Split" => "Split · nothing set, will post as credit",
        _ => _paymentChoice + " · " + Money(_grand)
    };

    /// <summary>
    /// Closes the editor without changing the payment choice or the earlier parts; the split must
    /// be applied again before any save.
    /// </summary>
    private void CancelSplit()
    {
        _showSplit = false; _splitConfirmed = false;
        _message = _splitFromSave ? "Save cancelled — no split payment was set. · सेव रद्द; भुगतान नहीं बँटा।" : "Split not set yet. You can set it now or when you save. · अभी नहीं बाँटा।";
        _messageOk = false;
        _splitFromSave = false;
    }

    private async Task ConfirmSaveReview()
    {
        _showSaveReview = false;
        _saveConfirmed = true;
        await SaveAll();
    }

    /// <summary>
    /// While the add-supplier dialog is open, only Escape and Ctrl+S act, on that dialog. Otherwise
    /// Ctrl+Shift+C opens the column panel and Escape closes whichever of the column panel and the
    /// review is open.
    /// </summary>
    private void OnRootKey(KeyboardEventArgs e)
    {
        if (_showAddSupplier)
        {
            if (e.Key == "Escape") CancelAddSupplier();
            else if (e.CtrlKey && e.Key.Equals("S", StringComparison.OrdinalIgnoreCase)) SaveNewSupplier();
            return;
        }
        if (e.CtrlKey && e.ShiftKey && e.Key.Equals("C", StringComparison.OrdinalIgnoreCase)) OpenColumns();
        else if (e.Key == "Escape" && _showColumns) CloseColumns();
        else if (e.Key == "Escape" && _showSaveReview) CancelSaveReview();
    }

    /// <summary>
    /// Debounces draft saving: each call cancels the pending save and starts a new 450 ms wait, so
    /// a burst of typing writes once after it stops.
    /// </summary>
    private void ScheduleDraft()
    {
        CancelDraft(); _draftDelay = new();
        var token = _draftDelay.Token;
        _ = SaveDraftAfterDelay(token);
    }

    /// <summary>
    /// Waits, then on the component's dispatcher snapshots the header and used rows into a Draft
    /// and writes it through JS. Cancellation and interop failures are swallowed.
    /// </summary>
    private async Task SaveDraftAfterDelay(CancellationToken token)
    {
        try
        {
            await Task.Delay(450, token);
            await InvokeAsync(async () =>
            {
                // Checked again after moving to the dispatcher, since a newer change or a save may
                // have cancelled the token since the delay ended.
                token.ThrowIfCancellationRequested();
                var draft = new Draft
                {
                    SupplierId = _supplierId, SupplierQuery = _supplierQuery,
                    SupplierBillNo = _supplierBillNo, Date = _date, PaymentChoice = _paymentChoice,
                    ReverseCharge = _reverseCharge, Rows = _rows.Where(r => r.HasData).ToList()
                };
                var json = JsonSerializer.Serialize(draft);
                // Last check before writing, so a cancelled snapshot is never stored.
                token.ThrowIfCancellationRequested();
                await JS.InvokeVoidAsync("dalrovioBulkGrid.saveDraft", DraftKey, json);
            });
        }
        catch (OperationCanceledException) { }
        catch { /* ignore transient Blazor/JS timing failures during debounce */ }
    }

    /// <summary>
    /// Cancels and disposes the pending token; safe to call when none is pending.
    /// </summary>
    private void CancelDraft() { _draftDelay?.Cancel(); _draftDelay?.Dispose(); _draftDelay = null; }
    /// <summary>
    /// Flags the JS grid for re-init after the next render, where the stored focus cell is
    /// restored.
    /// </summary>
    private void RefreshGrid() { _needsGridRefresh = true; StateHasChanged(); }
    /// <summary>
    /// Cancels any pending draft write, asks the JS grid to release the table (ignoring failures)
    /// and frees the .NET handle it held.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        CancelDraft();
        try { await JS.InvokeVoidAsync("dalrovioBulkGrid.dispose", "bulkPurchaseGrid"); } catch { }
        _self?.Dispose();
    }
}
