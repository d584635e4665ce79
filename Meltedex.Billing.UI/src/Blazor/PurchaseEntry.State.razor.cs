/*
 * Holds the state and helper logic behind a purchase entry screen: purchase lines entered in pack
 * or loose units, supplier and item search with keyboard moves, quick item creation, bill
 * correction and review of supplier bills read by AI. Each Line keeps the text being typed next to
 * its parsed numbers, and helpers convert between displayed units and base units through
 * PackUnitService, so stock projections and rates are worked in base units. During a correction,
 * stock projections take back the quantities the original bill posted before adding the current
 * lines. Edits go through SyncDirty, which tells the host about unsaved changes except while a
 * correction is loading; NewBill and CloseCorrection ask through a browser confirm box before
 * dropping work. The review types keep both the extracted original and editable copies of each
 * line, and count the supplier and item matches still missing.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.Services.LocalAi;

namespace Meltedex.Billing.UI.Blazor;

public partial class PurchaseEntry : ComponentBase, IDisposable
{
    /// <summary>
    /// Filled in by the component framework before any handler runs; the null! initialiser only
    /// silences the nullable warning.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private CloudPurchaseBillReader CloudBillReader { get; set; } = null!;
    [Inject] private PurchaseBillExtractionValidator BillValidator { get; set; } = null!;
    [Inject] private PurchaseBillRetentionService Retention { get; set; } = null!;
    [Inject] private PurchaseBillInboxService BillInbox { get; set; } = null!;
    [Inject] private PurchaseBillBackgroundReader BackgroundReader { get; set; } = null!;
    [Inject] private PurchaseBillExtractionService BillReader { get; set; } = null!;
    [Inject] private DocumentService Documents { get; set; } = null!;
    [Inject] private SerialService Serials { get; set; } = null!;
    [Inject] private BatchService Batches { get; set; } = null!;
    [Inject] private PurchaseOrderService PurchaseOrders { get; set; } = null!;
    [Inject] private SettlementService Settlements { get; set; } = null!;
    [Inject] private BillPaymentAccountService BillAccounts { get; set; } = null!;
    [Inject] private InvoiceService Invoices { get; set; } = null!;
    [Inject] private TaxCalculationService Tax { get; set; } = null!;
    [Inject] private CatalogueService Catalogue { get; set; } = null!;
    [Inject] private ItemEntrySettingsService EntrySettings { get; set; } = null!;
    [Inject] private MasterDataService Data { get; set; } = null!;

    // State for the "items expired since the bill date" prompt shown before save.
    private List<ExpiredBatchOnBill> _expiryFix = new();
    private readonly HtmlShortcutCoach _shortcuts = new();
    private List<Party> _suppliers = new();
    private Dictionary<int, TaxSlab> _slabs = new();
    private List<Item> _matches = new();
    /// <summary>
    /// Entry order is kept, and the same item may appear on several lines, each with its own batch
    /// and rate.
    /// </summary>
    private readonly List<Line> _lines = [];
    /// <summary>
    /// Keyed by item id; the values are subtracted straight from base-unit stock in
    /// PurchaseStockProjection, so they are read as base quantities.
    /// </summary>
    private readonly Dictionary<int, decimal> _correctionOriginalQuantities = new();
    /// <summary>
    /// -1 means no search match is highlighted; arrow keys keep it within the bounds of _matches.
    /// </summary>
    private int _sel = -1;
    private string _search = "";
    private bool _credit = true;
    private readonly List<PaymentPartInput> _paymentParts = [];
    private IReadOnlyList<UpiBank> _upiBanks = Array.Empty<UpiBank>();
    private List<SettlementService.LinkedMoney> _linkedMoney = new();
    /// <summary>
    /// Taken once, when the component is created.
    /// </summary>
    private DateTime _date = DateTime.Today;
    private string _allItemsDiscountText = "";

    // Supplier step
    private string _supplierQuery = "";
    private List<Party> _supplierMatches = new();
    private int _supplierSel = -1;
    private Party _newParty = new();
    // Master quick-create from Purchase.
    private sealed class QuickItem
    {
        /// <summary>
        /// Every field is raw typed text, parsed only when the item is built, so partial input such
        /// as "1." survives re-renders.
        /// </summary>
        public string Name { get; set; } = "";
        public string SearchAlias { get; set; } = "";
        public string Barcode { get; set; } = "";
        public string Category { get; set; } = "";
        public string Unit { get; set; } = "";
        public string PackName { get; set; } = "";
        /// <summary>
        /// Starts at "1" so an item without a pack reads as one unit per pack.
        /// </summary>
        public string UnitsPerPack { get; set; } = "1";
        public bool UsePack { get; set; }
        public string HsnCode { get; set; } = "";
        public string PurchasePrice { get; set; } = "";
        public string SellingPrice { get; set; } = "";
        public string Mrp { get; set; } = "";
        public string GstPercent { get; set; } = "";
        public bool TrackBatches { get; set; }
        public string RackLocation { get; set; } = "";
    }
    private QuickItem _quickItem = new();
    private List<ProductSuggestion> _quickProductSource = new();
    private List<RankedProductSuggestion> _quickNameSuggestions = new();
    /// <summary>
    /// Field names compare case-insensitively, so "Hsn" and "HSN" count as the same field.
    /// </summary>
    private readonly HashSet<string> _quickPendingCatalogueFields = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// -1 means no name suggestion is highlighted.
    /// </summary>
    private int _quickNameSuggestIndex = -1;

    // Lines
    // Each line is its own item, own batch/expiry and own rate.
    private sealed class Line
    {
        public required Item Item { get; set; }
        public decimal Qty { get; set; } = 1;
        public decimal Rate { get; set; }
        /// <summary>Discount the supplier gave on this line.</summary>
        public decimal DiscPct { get; set; }
        // Type-through number fields: the *Text twins hold what you are typing.
        public string QtyText { get; set; } = "1";
        public string RateText { get; set; } = "";
        public string DiscText { get; set; } = "";
        public string? BatchNumber { get; set; }
        public DateTime? BatchExpiry { get; set; }
        /// <summary>The batch's own MRP.</summary>
        public decimal BatchMrp { get; set; }
        public bool BatchMrpFromMaster { get; set; }
        // The GST printed on the supplier's bill.
        public decimal? PurchaseGstRate { get; set; }
        /// <summary>SELLING price in displayed units -- what you charge customers from this line.</summary>
        public decimal SellRate { get; set; }
        /// <summary>A loose (opened-pack) line: qty/rate/MRP read per LOOSE unit.</summary>
        public bool LooseMode { get; set; }
        /// <summary>The full-pack rate ordered for this line. Null = no prior ordered
        /// rate known.</summary>
        public decimal? OrderedRate { get; set; }
        /// <summary>Base units ordered on that pack line.</summary>
        public decimal OrderedBaseQty { get; set; }
        /// <summary>
        /// QtyFollowsSerials starts true, so by default the quantity is meant to track the serial
        /// pieces entered.
        /// </summary>
        public List<SerialPieceInput> Serials { get; set; } = [];
        public bool QtyFollowsSerials { get; set; } = true;
        /// <summary>Type-through text for the sell rate.</summary>
        public string SellText { get; set; } = "";

        /// <summary>
        /// Stored on the line rather than computed here.
        /// </summary>
        public decimal LineTotal { get; set; }
    }

    /// <summary>
    /// A line held in full packs must be whole; a loose line on a pack item falls back to the unit
    /// rules for that item and Biz.
    /// </summary>
    private bool RequiresWholeQuantity(Line line)
        => (!line.LooseMode && IsPackItem(line.Item))
           || QuantityUnitRules.RequiresWholeQuantity(line.Item, Biz);

    /// <summary>
    /// Example: 2.5 on a line needing whole quantities truncates to 2, which differs from 2.5, so
    /// the line is invalid; 3 passes.
    /// </summary>
    private bool InvalidWholeQty(Line line)
        => RequiresWholeQuantity(line) && line.Qty != decimal.Truncate(line.Qty);

    private bool IsPackItem(Item item) => PackUnitService.HasPack(item);

    private decimal DisplayFactor(Line line) => PackUnitService.DisplayFactor(line.Item, line.LooseMode);
    private string DisplayUnit(Line line) => PackUnitService.DisplayUnit(line.Item, line.LooseMode);
    private string DisplayUnit(Item item) => IsPackItem(item)
        ? item.PackName : item.PrimaryUnit?.Symbol ?? "unit";
    /// <summary>
    /// Example: if DisplayFactor gives 10 for a pack line, 3 packs become 30 base units; with a
    /// factor of 1 the quantity is unchanged.
    /// </summary>
    private decimal BaseQty(Line line) => line.Qty * DisplayFactor(line);
    /// <summary>
    /// Example: a pack rate of 120 with a factor of 10 gives 12 per base unit, then RoundRate is
    /// applied.
    /// </summary>
    private decimal BaseRate(Line line) => PackUnitService.RoundRate(line.Rate / DisplayFactor(line));
    /// <summary>
    /// Converts the stored purchase rate for full-pack display (the false argument), so it can be
    /// compared with a pack-mode line rate.
    /// </summary>
    private decimal DisplayPurchaseRate(Item item) => IsPackItem(item)
        ? PackUnitService.ToDisplayRate(item, item.PurchaseRate, false) : item.PurchaseRate;

    private StockProjection PurchaseStockProjection(Item item)
    {
        decimal incomingBase = _lines.Where(x => x.Item.Id == item.Id && x.Qty > 0).Sum(BaseQty);
        decimal existingBase = _correctingId is null
            ? 0
            : _correctionOriginalQuantities.GetValueOrDefault(item.Id);
        decimal after = item.CurrentStockQty - existingBase + incomingBase;
        return new StockProjection(
            DisplayStockQuantity(item, item.CurrentStockQty),
            DisplayStockQuantity(item, after));
    }
    private string DisplayStock(Item item) => DisplayStockQuantity(item, item.CurrentStockQty);
    /// <summary>
    /// Non-pack items show up to two decimals with the unit symbol, e.g. 12.5 becomes "12.5 unit"
    /// when the item has no primary unit.
    /// </summary>
    private string DisplayStockQuantity(Item item, decimal baseQuantity)
        => IsPackItem(item)
            ? PackConversionService.StockText(
                baseQuantity, item.UnitsPerPack, item.PackName,
                item.PrimaryUnit?.Symbol ?? "unit")
            : $"{baseQuantity:0.##} {item.PrimaryUnit?.Symbol ?? "unit"}";

    private string? PackHint(Line line)
    {
        // Items without a pack get no hint, since F8 has nothing to switch to.
        if (!IsPackItem(line.Item)) return null;
        return line.LooseMode
            ? "LOOSE · Qty/rate/MRP per " + DisplayUnit(line) + " · F8 = " + line.Item.PackName
            : $"PACK · Qty in {line.Item.PackName} · rate/MRP for full {line.Item.PackName} · F8 = loose";
    }

    /// <summary>
    /// Anything that does not parse with the current culture, including null or blank input,
    /// becomes 0 instead of throwing.
    /// </summary>
    private static decimal Dec(ChangeEventArgs e)
        => decimal.TryParse(e.Value?.ToString(), out var d) ? d : 0m;
    private static decimal Parse(string value) => decimal.TryParse(value, out var parsed) ? parsed : 0m;
    private static string? NullIfBlank(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private void SyncDirty()
    {
        // While a correction is being loaded, filling the fields must not count as a user edit.
        if (_loadingCorrection) return;
        // CloseCorrection reads this flag to decide whether to ask before discarding.
        if (_correctingId is not null) _correctionDirty = true;
        Host?.SetDirty(HasUnsavedChanges);
    }

    // New Bill = discard current entry, fresh 'Save' state, so one screen makes many bills back to back.
    private async Task NewBill()
    {
        // Reset would drop the bill being corrected, so a new bill is refused until the correction
        // is closed.
        if (_correctingId is not null)
        {
            _notify = "Finish or close this correction before starting a new purchase.";
            return;
        }
        // Asks only when something is unsaved; an empty screen resets without a prompt.
        if (HasUnsavedChanges && !await JS.InvokeAsync<bool>(
                "confirm", "Clear this unsaved purchase and start a new one?\nयह अधूरी खरीद हटाकर नई शुरू करें?"))
            return;
        Reset();
    }

    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    private async Task SupplierSearchKey(KeyboardEventArgs e)
    {
        // Marks the supplier box as focused before the shared OnKey handler runs, so that handler
        // sees the current focus.
        _supplierSearchFocused = true;
        await OnKey(e);
    }

    private async Task OnItemSearchKey(KeyboardEventArgs e)
    {
        // Shortcut keys are handled first, and a handled key ends here so it never moves the
        // selection.
        if (await _shortcuts.HandleAsync(e)) return;
        switch (e.Key)
        {
            case "ArrowDown":
                // With no highlight yet (_sel is -1), ArrowDown lands on the first match; it stops
                // at the last one.
                if (_matches.Count > 0) _sel = Math.Min(_matches.Count - 1, _sel + 1);
                break;
            case "ArrowUp":
                if (_matches.Count > 0) _sel = Math.Max(0, _sel - 1);
                break;
            case "Enter":
                // A highlighted match is added; otherwise non-blank text that is not a serial link
                // opens the new-item form.
                if (_sel >= 0 && _sel < _matches.Count) AddItem(_matches[_sel]);
                else if (_search.Trim().Length > 0 && !SerialNumbers.IsLink(_search)) OpenAddNewItem();
                break;
            case "Escape":
                _search = "";
                _matches = new();
                _sel = -1;
                break;
        }
    }

    private async Task CloseCorrection()
    {
        // A correction with no edits closes without a prompt.
        if (_correctionDirty && !await JS.InvokeAsync<bool>("confirm",
            "Discard this correction and close?\nयह सुधार छोड़कर बंद करें?"))
            return;
        Host?.RequestNavigate("correction-cancel");
    }

    /// <summary>
    /// Uses Indian digit grouping, e.g. 123456.5 shows as "₹1,23,456.50".
    /// </summary>
    private static string Money(decimal d) => "₹" + d.ToString("N2", CultureInfo.GetCultureInfo("en-IN"));
    /// <summary>
    /// Zero shows as an empty string so blank inputs stay blank; otherwise up to two decimals, e.g.
    /// 1.234 becomes "1.23".
    /// </summary>
    private static string Num(decimal d) => d == 0 ? "" : d.ToString("0.##");

    /// <summary>
    /// Per-unit margin, its percentage, a display tone, MRP text, and whether MRP is exceeded.
    /// </summary>
    private sealed record MarginView(decimal PerUnit, decimal Pct, string Tone, string MrpText, bool MrpOver);

    /// <summary>
    /// A stored batch paired with the item name and the expiry entered for it.
    /// </summary>
    private sealed record ExpiryClash(ItemBatch Stored, string ItemName, DateTime? Entered);

    // ---- AI purchase bill inbox ------------------------------------------

    private readonly List<string> _pendingDocs = [];

    private List<PurchaseBillInboxEntry> _aiInbox = [];

    /// <summary>
    /// Starts at 30.
    /// </summary>
    private int _retentionDays = 30;

    // SupplierGstin and SupplierStateCode are derived supplier companions. A code added to
    // the extractor must be listed here explicitly; this HashSet prevents prefix/substring
    // bugs from silently clearing the wrong header when only its companion changes.
    private static readonly HashSet<string> SupplierDerivedCodes = new(StringComparer.Ordinal)
    {
        "supplier_gstin_invalid",
        "supplier_gstin_state_mismatch",
        "supplier_identity_missing",
        "place_of_supply_invalid",
        "intra_state_bill_has_igst",
        "inter_state_bill_has_cgst_sgst"
    };
    /// <summary>
    /// The supplier header field and the two companion fields named in the comment above.
    /// </summary>
    private static readonly string[] SupplierFields = ["Supplier", "SupplierGstin", "SupplierStateCode"];
    /// <summary>
    /// Builds two copies of one line: an ExtractedPurchaseLine kept as the untouched original, and
    /// an AiReviewLine whose fields are the editable copies. The matched item goes into the line
    /// only when selected is true; otherwise it just appears as a candidate.
    /// </summary>
    private AiReviewLine Sample(string desc, string qty, string rate, string taxable , string batch, string exp, string mrp, Meltedex.Billing.Domain.Item? matchedItem, bool selected, bool confirmed = false ){
        // Uses the matched item's IGST slab rate, formatted invariantly (18.00 becomes "18"), and
        // falls back to "12" when there is no item or no slab.
        string gstRate = matchedItem is not null && _slabs.TryGetValue(matchedItem.TaxSlabId, out var slab)
            ? slab.IgstRate.ToString("0.##", CultureInfo.InvariantCulture) : "12";
        string hsn = matchedItem?.HsnCode ?? "3004";
        var original = new ExtractedPurchaseLine
        {
            Description = desc, HsnSac = hsn, Quantity = qty, Rate = rate,
            DiscountPercent = "0", TaxableValue = taxable, IgstRate = gstRate, BatchNumber = batch, ExpiryDate = exp, Mrp = mrp,
            Evidence = [new ExtractionEvidence(1, desc)]
        };
        // ItemId 0 leaves the line unmatched, which RequiredMatchCount counts as still needing a
        // match.
        return new AiReviewLine
        {
            OriginalLine = original, Description = desc, EvidenceText = desc, EvidencePage = 1,
            Candidates = matchedItem is null ? [] : [matchedItem],
            ItemId = selected ? matchedItem?.Id ?? 0 : 0, ItemSearch = selected ? matchedItem?.ItemName ?? "" : "",
            Quantity = qty, Rate = rate, Discount = "0", GstRate = gstRate, OriginalGstRate = gstRate, GstSplit = "IGST " + gstRate + "%",
            ExpectedTaxable = taxable, HsnSac = hsn, Batch = batch, Expiry = exp, Mrp = mrp, Confirmed = confirmed
        };
    }

    private sealed class AiReview
    {
        public Guid InboxId { get; set; }
        public string? SourcePath { get; set; }
        public bool MultipleInvoicesSuspected { get; set; }
        public int SourceRotation { get; set; }
        public bool SourceLoading { get; set; }
        public string? SourceDataUrl { get; set; }
        public string? SourceError { get; set; }
        public string? ActiveEvidence { get; set; }
        public int SupplierId { get; set; }
        public bool ReverseCharge { get; set; }
        public string? Error { get; set; }
        /// <summary>
        /// Counts a missing supplier as one, plus each counted line without an item. Example: no
        /// supplier and two unmatched lines, one of them excluded, gives 1 + 1 = 2.
        /// </summary>
        public int RequiredMatchCount
            => (SupplierId == 0 ? 1 : 0) + Lines.Count(x => x.Counts && x.ItemId == 0);
        public ExtractedPurchaseBill OriginalBill { get; set; } = new();
        public int HeaderEvidencePage { get; set; } = 1;
        public string HeaderEvidenceText { get; set; } = "";
        public int SourcePage { get; set; } = 1;
        public int SourcePageCount { get; set; } = 1;
        public int ReviewPage { get; set; } = 1;
        public int SourceZoom { get; set; } = 100;
        public string SuggestedSupplierName { get; set; } = "";
        public string SuggestedSupplierGstin { get; set; } = "";
        public string InvoiceNumber { get; set; } = "";
        public string InvoiceDate { get; set; } = "";
        public List<AiReviewLine> Lines { get; set; } = [];
        public List<ExtractionValidationIssue> Issues { get; set; } = [];
    }

    /// <summary>
    /// Preview state for a pending document: rotation, current page of the page count, and a zoom
    /// that starts at 100.
    /// </summary>
    private sealed class PendingBillPreview
    {
        public required string Path { get; init; }
        public int Rotation { get; set; }
        public bool Loading { get; set; }
        public string? DataUrl { get; set; }
        public string? Error { get; set; }
        public int Page { get; set; } = 1;
        public int PageCount { get; set; } = 1;
        public int Zoom { get; set; } = 100;
    }

    private sealed partial class AiReviewLine
    {
        public ExtractedPurchaseLine OriginalLine { get; set; } = new();
        /// <summary>
        /// Keeps the rate first extracted, so an edited GstRate can be compared with it.
        /// </summary>
        public string OriginalGstRate { get; set; } = "";
        public string GstSplit { get; set; } = "";
        public string ExpectedTaxable { get; set; } = "";
    }
}
