/*
 * Runs one counter sale from start to finish. The clerk picks a customer and adds items from the
 * search box, a barcode wedge or a serial scan, then edits each row's quantity and rate and
 * chooses how the bill is paid. The bill is saved through the invoice service and then printed or
 * shared through the host bridge. Nearly every edit ends in Recalc, which rebuilds row totals,
 * GST, round-off, the amount received and the hints from shared field state. For batch-tracked
 * rows it adopts the service's preview, so the screen shows what Save will commit. A save passes
 * RequestSave's guards, an optional zero-price confirmation, Save's own checks and a credit
 * warning, and may detour into an admin MRP override or an expiry-correction dialog; FinishSale
 * then records the bill and Reset clears the screen for the next customer.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using System.Globalization;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// The component implements IAsyncDisposable so that the host event subscriptions and the barcode
/// wedge claim taken at start-up can be released, which needs an awaited JavaScript call.
/// </summary>
public class CounterBill : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Holds the expired batches that blocked the last save. A non-empty list is what opens the
    /// expiry-correction dialog, and replacing it with an empty list closes that dialog again.
    /// </summary>
    private List<ExpiredBatchOnBill> _expiryFix = new();
    [Parameter] public BlazorHostBridge? Host { get; set; }

    /// <summary>
    /// The host calls this after a print attempt. It only updates the bill still shown in the
    /// saved-bill bar and drops an outcome for any other id. Printed stays true once it has been
    /// set, and PrintedOn changes only on a successful print, so a later failure keeps the earlier
    /// printer name. The repaint goes through InvokeAsync because the host raises this event, not a
    /// Blazor event handler.
    /// </summary>
    private void OnPrintOutcome(int id, bool printed, string printer)
    {
        var l = _lastSaved;
        if (l == null || l.Id != id) return;
        _lastSaved = l with { Printing = false, Printed = printed || l.Printed, PrintedOn = printed ? printer : l.PrintedOn };
        _ = InvokeAsync(StateHasChanged);
    }

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private ItemCostHintService CostHints { get; set; } = null!;
    [Inject] private SerialService Serials { get; set; } = null!;
    [Inject] private BatchService Batches { get; set; } = null!;
    [Inject] private BillPaymentAccountService BillAccounts { get; set; } = null!;
    [Inject] private SettlementService Settlements { get; set; } = null!;
    [Inject] private InvoiceService Invoices { get; set; } = null!;
    [Inject] private TaxCalculationService Tax { get; set; } = null!;
    [Inject] private MasterDataService Data { get; set; } = null!;
    /// <summary>
    /// Unique to each component instance. The wedge is attached and detached under a name that no
    /// other instance of this page shares.
    /// </summary>
    private readonly string _barcodeOwner = $"counter-{Guid.NewGuid():N}";
    private ElementReference _root;
    /// <summary>
    /// The handle the client script uses to call HandleBarcodeScan. It is created on the first
    /// render and disposed in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<CounterBill>? _barcodeSelf;
    private List<Party> _parties = new();
    private Dictionary<int, TaxSlab> _slabs = new();
    private List<Item> _matches = new();
    /// <summary>
    /// The bill's rows in screen order. A row's index is also its ClientLineId in BuildInputs and
    /// the number in the DOM ids qty-N, rate-N and saleSerials-N, so removing a row renumbers every
    /// row after it.
    /// </summary>
    private readonly List<Line> _lines = new();
    private int _partyId;
    /// <summary>
    /// Index of the highlighted row. It can stay at 0 on an empty bill, so every reader checks it
    /// against _lines.Count before indexing.
    /// </summary>
    private int _cur;
    /// <summary>
    /// The highlighted item suggestion, or -1 when there is none. Match resets it to 0 whenever
    /// results come back.
    /// </summary>
    private int _sel = -1;
    private string _search = "";
    private bool _searchFocused;
    /// <summary>
    /// True while a number input or the customer box has focus. OnKey and the Delete shortcut stand
    /// down then, so arrow keys and Delete act on the caret instead of on the rows.
    /// </summary>
    private bool _editingCell;
    /// <summary>
    /// Payment state. _credit means nothing is received now. _paidNowDirty means the clerk typed
    /// the received amount, so Recalc stops overwriting it with the grand total. _splitMode means
    /// _paymentParts holds several legs whose sum is the amount received.
    /// </summary>
    private bool _credit;
    private bool _paidNowDirty;
    private bool _splitMode;
    private bool _showSplitPayment;
    private PaymentMode _mode;
    private readonly List<PaymentPartInput> _paymentParts = new();
    private decimal _billDiscount;
    /// <summary>
    /// Only Recalc writes these totals, including its batch-preview branch. _taxable includes the
    /// OPD fee, _gst is the summed CGST, SGST, IGST and cess, and _roundOff is the signed
    /// adjustment folded into _grand.
    /// </summary>
    private decimal _taxable;
    private decimal _gst;
    private decimal _grand;
    private decimal _roundOff;
    /// <summary>
    /// What the selected named customer owed before this bill. It is always zero for the system
    /// customer.
    /// </summary>
    private decimal _partyBalance;
    private decimal _paidNow;
    private decimal _subtotal;
    /// <summary>
    /// The cash the customer handed over, or null when the field is blank. It is never sent with
    /// the bill; it only drives the change and shortfall display, although a shortfall does block
    /// the save.
    /// </summary>
    private decimal? _tendered;
    private string? _notify;
    private string? _balanceLine;
    private string? _taxHint;
    private string? _batchNote;
    private string? _stockHint;
    /// <summary>
    /// A one-shot element id. OnAfterRenderAsync focuses it after the next render and then clears
    /// it.
    /// </summary>
    private string? _focusAfterRender;
    private bool _stockShort;
    /// <summary>
    /// The last bill saved on this screen. The saved-bill bar, the reprint and the WhatsApp
    /// shortcut act on it only while the new bill has no rows.
    /// </summary>
    private SavedBill? _lastSaved;
    private bool _billsOpen;
    /// <summary>
    /// Raised each time the drawer opens or the host asks for a reload, and passed to
    /// TodaysBillsDrawer as its Version.
    /// </summary>
    private int _billsVersion;
    private int _todayCount;
    private bool _partySearchFocused;
    private bool _saving;
    /// <summary>
    /// _zeroAcknowledged lets one save pass the zero-rate check after the clerk confirms. Only
    /// Reset clears it, so the confirmation is asked once per bill.
    /// </summary>
    private bool _showZeroConfirm;
    private bool _zeroAcknowledged;
    private AfterSave _pendingAfterSave;
    private bool _showMrpOverride;
    private string? _mrpOverrideMsg;
    /// <summary>
    /// The exact request that failed on a missing batch MRP. It is kept so the admin override can
    /// resend it with the override flags set instead of rebuilding it.
    /// </summary>
    private SalesInvoiceRequest? _pendingSaleReq;
    /// <summary>
    /// Searches _parties only, which is why SelectParty adds a searched customer to that list
    /// before selecting it. It is null when _partyId matches no loaded customer.
    /// </summary>
    private Party? SelectedParty => _parties.FirstOrDefault(p => p.Id == _partyId);
    private bool Composition => Session.CurrentCompany is { GstScheme: GstScheme.Composition };
    private string _customerPhone = "";
    private bool WholeQuantity => Session.WholeQuantityOnly;
    private bool IsPharma => Session.IsPharma;

    /// <summary>
    /// The company's default OPD fee on a pharmacy, and zero otherwise or when no company or fee is
    /// set. Reset puts _opdFee back to this value for every new bill.
    /// </summary>
    private decimal DefaultOpd => IsPharma ? Session.CurrentCompany?.DefaultOpdFee ?? 0m : 0m;

    /// <summary>Flat consultation/dispensary charge added on a pharmacy bill.
    /// It is billed as its own line through the OPD fee item.
    /// Pharmacy only.</summary>
    private decimal _opdFee;
    /// <summary>
    /// Looked up on the first bill that carries an OPD fee and reused from then on.
    /// </summary>
    private int? _opdItemId;

    /// <summary>The bill date. Counter bills always use today.</summary>
    private DateTime _date = DateTime.Today;

    private readonly HtmlShortcutCoach _shortcuts = new();
    /// <summary>
    /// The print preference: whether to print every bill, which paper, and which printer. It is
    /// loaded per user at start and reloaded after each change.
    /// </summary>
    private BillPrintChoice _print = new(false, BillPrintPreference.Thermal, null);

    /// <summary>
    /// Maps an item id to the in-stock serial number that matched the current search or scan.
    /// WithSerialHits rebuilds it on every call, and adding a serial item empties it.
    /// </summary>
    private Dictionary<int, string> _serialHits = new();
    /// <summary>
    /// The rows offered in the serial picker: real in-stock pieces plus any numbers already on the
    /// row that stock no longer lists.
    /// </summary>
    private IReadOnlyList<SerialStockRow> _serialStock = Array.Empty<SerialStockRow>();

    // Party picker
    private string _partyQuery = "";

    /// <summary>
    /// The signature of the last successful batch preview, sent with the save as
    /// ExpectedPlanSignature. It is null when no preview applied or the preview failed.
    /// </summary>
    private string? _planSignature;

    private List<Party> _partyMatches = new();
    private int _partySel = -1;
    /// <summary>
    /// Outstanding amount per customer for the suggestion list. A null from a failed lookup is
    /// cached too, so that lookup is not retried. Reset clears it, so each bill shows fresh
    /// figures.
    /// </summary>
    private readonly Dictionary<int, decimal?> _dueCache = new();
    /// <summary>
    /// Text lines listed in the zero-price dialog, each showing an item name with its typed
    /// quantity.
    /// </summary>
    private List<string> _zeroLines = new();

    /// <summary>Which account the bill's payment lands in. Reloaded at every
    /// Reset.</summary>
    private BillAccountChoice _acctChoice = BillAccountChoice.None;
    /// <summary>
    /// The account chosen in the picker. It is sent only when the account choice is offered.
    /// </summary>
    private string? _acctId;

    private bool _showCost;
    /// <summary>
    /// Unexpired batches per item, read once per bill and cleared on Reset. BatchLinePreview, its
    /// tooltip and ApplicableMrp all treat the first row as the batch that goes out first.
    /// </summary>
    private readonly Dictionary<int, List<(string BatchNumber, DateTime? Expiry, decimal Mrp)>> _batchCache = new();

    /// <summary>
    /// Purchase-cost hints for the current suggestions. It stays empty unless the user both enabled
    /// the cost display and may view account reports.
    /// </summary>
    private IReadOnlyDictionary<int, ItemCostHint> _costs = new Dictionary<int, ItemCostHint>();

    /// <summary>Pharma sellable headroom per batched item: expired stock is
    /// excluded, so a bill can't look deliverable while Save refuses for lack of
    /// in-date stock. Non-batch items have no entry — the system stock shows.</summary>
    private IReadOnlyDictionary<int, SellableStock> _availability = new Dictionary<int, SellableStock>();

    /// <summary>
    /// A hand-written render tree. Blazor's diff matches frames by these sequence numbers, so each
    /// call site keeps its own constant number, and new markup should take unused numbers instead
    /// of shifting the existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "app cb counterapp");
        // tabindex lets the root div take focus, so its keydown handler receives every key that an
        // input does not stop.
        __builder.AddAttribute(2, "tabindex", "0");
        __builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        __builder.AddElementReferenceCapture(4, value => _root = value);

        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "bar");
        __builder.AddMarkupContent(7, "<h1>POS</h1> ");
        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "txn-date readonly");
        __builder.AddAttribute(10, "title", "Counter bills always use today's date");
        __builder.AddMarkupContent(11, "<span>Today · आज</span> ");
        __builder.OpenElement(12, "time");
        __builder.AddContent(13, _date.ToString("dd-MM-yyyy"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(14, " <span class=\"sp\"></span> ");
        __builder.OpenElement(15, "button");
        __builder.AddAttribute(16, "type", "button");
        __builder.AddAttribute(17, "class", "billscount");
        __builder.AddAttribute(18, "id", "todayBillsOpen");
        __builder.AddAttribute(19, "title", "Today's bills (Ctrl+B)");
        __builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenBills));
        __builder.AddMarkupContent(21, " Today's bills ");
        __builder.OpenElement(22, "b");
        __builder.AddContent(23, _todayCount);
        __builder.CloseElement();
        __builder.AddContent(24, " ");
        __builder.AddMarkupContent(25, "<kbd>Ctrl</kbd><kbd>B</kbd>");
        __builder.CloseElement();
        __builder.AddMarkupContent(26, " ");
        __builder.OpenElement(27, "button");
        __builder.AddAttribute(28, "class", "tbtn");
        __builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        __builder.AddMarkupContent(30, "◐");
        __builder.CloseElement();
        __builder.CloseElement();

        if (_notify != null)
        {
            __builder.OpenElement(31, "div");
            __builder.AddAttribute(32, "class", "notify");
            __builder.AddAttribute(33, "role", "status");
            __builder.AddAttribute(34, "aria-live", "polite");
            __builder.AddContent(35, UiLocalizer.TranslateIfRegistered(_notify));
            __builder.CloseElement();
        }

        var saved = _lastSaved;
        // The saved-bill bar shows only between bills and hides as soon as a row is added.
        // PrintLastSaved and the WhatsApp shortcut follow the same rule and do nothing while rows
        // exist.
        if (saved is not null && _lines.Count == 0)
        {
            __builder.OpenComponent<SavedBillBar>(36);
            __builder.AddAttribute(37, "Number", saved.Number);
            __builder.AddAttribute(38, "Total", (object)saved.Total);
            __builder.AddAttribute(39, "Printed", (object)saved.Printed);
            __builder.AddAttribute(40, "Printing", (object)saved.Printing);
            __builder.AddAttribute(41, "PrintedOn", saved.PrintedOn);
            __builder.AddAttribute(42, "Paper", (object)_print.Paper);
            __builder.AddAttribute(43, "Printer", _print.Printer);
            __builder.AddAttribute(44, "OnPrint", EventCallback.Factory.Create(this, PrintLastSaved));
            // These lambdas capture saved, the bill as it was at render time, so a click acts on
            // that id even if _lastSaved changes before the click arrives.
            __builder.AddAttribute(45, "OnA4", EventCallback.Factory.Create(this, () => { Host?.RequestPrintA4(saved.Id); }));
            __builder.AddAttribute(46, "OnWhatsApp", EventCallback.Factory.Create(this, () => { Host?.RequestWhatsAppAfterSave(saved.Id); }));
            __builder.AddAttribute(47, "OnClose", EventCallback.Factory.Create(this, () => { _lastSaved = null; }));
            __builder.CloseComponent();
        }

        __builder.OpenElement(48, "div");
        __builder.AddAttribute(49, "class", "cbbody");
        __builder.OpenElement(50, "div");
        __builder.AddAttribute(51, "class", "cbmain");

        // Customer and mobile
        __builder.OpenElement(52, "div");
        __builder.AddAttribute(53, "class", "cbtop counter-head");
        __builder.OpenElement(54, "div");
        __builder.AddAttribute(55, "class", "field pcombo");
        __builder.AddAttribute(56, "style", "position:relative");
        __builder.AddMarkupContent(57, "<label for=\"counterParty\">Customer <span class=\"req\">*</span></label> ");
        __builder.OpenElement(58, "input");
        __builder.AddAttribute(59, "id", "counterParty");
        __builder.AddAttribute(60, "data-guard-typing");
        __builder.AddAttribute(61, "placeholder", "Type name or phone");
        __builder.AddAttribute(62, "autocomplete", "off");
        __builder.AddAttribute(63, "value", _partyQuery);
        // Every keystroke re-runs the customer match. MatchParty decides whether to show the
        // loaded list or run a database search.
        __builder.AddAttribute(64, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _partyQuery = e.Value?.ToString() ?? ""; MatchParty(); }));
        __builder.AddAttribute(65, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, PartyFocused));
        __builder.AddAttribute(66, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnPartyBlur));
        __builder.AddAttribute(67, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, PartySearchKey));
        // Stops keydown from bubbling to the root handler, so arrows and Enter here drive only the
        // customer list. PartySearchKey forwards Ctrl, Alt and function-key combinations to the
        // shortcuts itself.
        __builder.AddEventStopPropagationAttribute(68, "onkeydown", true);
        __builder.CloseElement();
        if (_partySearchFocused && _partyMatches.Count > 0)
        {
            __builder.OpenElement(69, "div");
            __builder.AddAttribute(70, "class", "sugg");
            for (int pi = 0; pi < _partyMatches.Count; pi++)
            {
                var p = _partyMatches[pi];
                var idx = pi;
                __builder.OpenElement(71, "div");
                __builder.AddAttribute(72, "class", "sg " + (idx == _partySel ? "on" : ""));
                // Uses mousedown rather than click. OnPartyBlur empties the suggestions on blur,
                // which fires before click, so a click handler would find the list already gone.
                __builder.AddAttribute(73, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectParty(p)));
                __builder.OpenElement(74, "span");
                __builder.AddAttribute(75, "class", "sn");
                __builder.OpenElement(76, "span");
                __builder.AddAttribute(77, "data-i18n-business-data");
                __builder.AddContent(78, PartyNames.Shown(p));
                __builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(p.Phone))
                {
                    __builder.OpenElement(79, "small");
                    __builder.AddAttribute(80, "data-i18n-business-data");
                    __builder.AddMarkupContent(81, " · ");
                    __builder.AddContent(82, p.Phone);
                    __builder.CloseElement();
                }
                __builder.AddContent(83, p.IsWholesale ? " · wholesale" : "");
                __builder.CloseElement();
                // Dues under half a paisa count as none. DueOf returns null for the system
                // customer, so that entry never shows a due badge.
                if (DueOf(p) is { } due && due > 0.005m)
                {
                    __builder.OpenElement(84, "span");
                    __builder.AddAttribute(85, "class", "smeta sdue");
                    __builder.AddContent(86, Money(due));
                    __builder.AddContent(87, " due");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(88, " ");
        __builder.OpenElement(89, "div");
        __builder.AddAttribute(90, "class", "field");
        __builder.AddMarkupContent(91, "<label>Mobile (optional) · मोबाइल (वैकल्पिक)</label> ");
        __builder.OpenElement(92, "input");
        __builder.AddAttribute(93, "id", "counterPhone");
        __builder.AddAttribute(94, "inputmode", "tel");
        __builder.AddAttribute(95, "maxlength", "30");
        __builder.AddAttribute(96, "autocomplete", "tel");
        __builder.AddAttribute(97, "value", _customerPhone);
        __builder.AddAttribute(98, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _customerPhone = e.Value?.ToString() ?? ""; SyncDirty(); }));
        __builder.AddAttribute(99, "placeholder", "Customer mobile");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        // Item search
        __builder.OpenElement(100, "div");
        __builder.AddAttribute(101, "class", "cbfind");
        __builder.OpenElement(102, "input");
        __builder.AddAttribute(103, "id", "itemSearch");
        __builder.AddAttribute(104, "data-guard-typing");
        __builder.AddAttribute(105, "placeholder", "Type item name / code to add (Ctrl+F) — ↓ pick, Enter add");
        __builder.AddAttribute(106, "value", _search);
        __builder.AddAttribute(107, "autocomplete", "off");
        // Every keystroke re-runs the item search. The blur handler below clears the results, so
        // suggestions exist only while the box has focus.
        __builder.AddAttribute(108, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _search = e.Value?.ToString() ?? string.Empty; Match(); }));
        __builder.AddAttribute(109, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _searchFocused = true; }));
        __builder.AddAttribute(110, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _searchFocused = false; _matches.Clear(); _sel = -1; }));
        __builder.AddAttribute(111, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnItemSearchKey));
        // The search box handles its own keys in OnItemSearchKey, so keydown is stopped here and
        // does not also reach the root's OnKey.
        __builder.AddEventStopPropagationAttribute(112, "onkeydown", true);
        __builder.CloseElement();
        // The list also opens with no matches while the box has focus and the text could become a
        // new item, so the add-new row stays reachable.
        if (_matches.Count > 0 || (CanCreateFromSearch && _searchFocused))
        {
            __builder.OpenElement(113, "div");
            __builder.AddAttribute(114, "class", "sugg");
            for (int i = 0; i < _matches.Count; i++)
            {
                var m = _matches[i];
                var idx = i;
                __builder.OpenElement(115, "div");
                __builder.AddAttribute(116, "id", $"counterItemSuggestion-{idx}");
                // The withcost class makes room for the purchase-cost line, and is added only when
                // CostText has something to show.
                __builder.AddAttribute(117, "class", "sg " + (idx == _sel ? "on" : "") + " " + (CostText(m) is null ? "" : "withcost"));
                // Uses mousedown for the same reason as the customer list: the search box's blur
                // clears _matches before a click would fire.
                __builder.AddAttribute(118, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddItem(m)));
                __builder.OpenElement(119, "span");
                __builder.AddAttribute(120, "class", "sn");
                __builder.AddAttribute(121, "data-i18n-business-data");
                __builder.AddContent(122, m.ItemName);
                __builder.CloseElement();
                // A serial hit shows only the tail of the matched number, marking the piece that
                // was found in stock.
                if (_serialHits.TryGetValue(m.Id, out var hitNo))
                {
                    __builder.OpenElement(123, "span");
                    __builder.AddAttribute(124, "class", "shit");
                    __builder.AddContent(125, SerialNoun(m));
                    __builder.AddMarkupContent(126, " …");
                    __builder.AddContent(127, SerialNumbers.Tail(hitNo));
                    __builder.AddMarkupContent(128, " · In stock");
                    __builder.CloseElement();
                }
                __builder.OpenElement(129, "span");
                __builder.AddAttribute(130, "class", "smeta");
                __builder.AddAttribute(131, "data-i18n-business-data");
                __builder.AddContent(132, Money(DisplaySaleRate(m)));
                __builder.AddContent(133, " / ");
                __builder.AddContent(134, DisplayUnit(m));
                __builder.AddContent(135, " ");
                // MRP is shown only when the item has one, converted to the same unit the rate is
                // listed in.
                __builder.AddContent(136, m.Mrp > 0 ? $"· MRP {Money(DisplayMrp(m))}" : "");
                __builder.AddMarkupContent(137, " · Stock ");
                __builder.AddContent(138, DisplayStock(m));
                // Pack items also show the conversion, e.g. "1 Strip = 10 tab" for a pack holding
                // ten primary units.
                if (IsPackItem(m))
                {
                    __builder.OpenElement(139, "span");
                    __builder.AddMarkupContent(140, " · 1 ");
                    __builder.AddContent(141, m.PackName);
                    __builder.AddContent(142, " = ");
                    __builder.AddContent(143, m.UnitsPerPack.ToString("0"));
                    __builder.AddContent(144, " ");
                    __builder.AddContent(145, m.PrimaryUnit?.Symbol);
                    __builder.CloseElement();
                }
                if (!string.IsNullOrWhiteSpace(m.RackLocation))
                {
                    __builder.OpenElement(146, "span");
                    __builder.AddMarkupContent(147, " · Rack ");
                    __builder.AddContent(148, m.RackLocation);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                if (CostText(m) is { } costText)
                {
                    __builder.OpenElement(149, "span");
                    __builder.AddAttribute(150, "class", "scost");
                    __builder.AddContent(151, costText);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            if (CanCreateFromSearch)
            {
                __builder.OpenElement(152, "div");
                __builder.AddAttribute(153, "id", "counterAddNewItem");
                __builder.AddAttribute(154, "class", "sg addnew");
                __builder.AddAttribute(155, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, OpenNewItem));
                __builder.AddMarkupContent(156, "<span class=\"addicon\">＋</span>");
                __builder.OpenElement(157, "span");
                __builder.AddAttribute(158, "class", "addtext");
                __builder.OpenElement(159, "b");
                __builder.AddMarkupContent(160, "Add “");
                __builder.AddContent(161, _search.Trim());
                __builder.AddMarkupContent(162, "” as a new item");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();

        // Bill lines
        __builder.OpenElement(163, "div");
        __builder.AddAttribute(164, "class", "cbwrap");
        __builder.OpenElement(165, "table");
        __builder.AddAttribute(166, "class", "cbtbl salegrid counterbilltbl");
        __builder.AddMarkupContent(167, "<colgroup><col><col class=\"c-q\"><col class=\"c-r\"><col class=\"c-t\"><col class=\"c-x\"></colgroup>\n");
        __builder.AddMarkupContent(168, "<thead><tr><th class=\"l\">Item <span class=\"hi\">माल</span></th><th>Qty</th><th>Rate ₹</th><th>Amount ₹</th><th></th></tr></thead>\n");
        __builder.OpenElement(169, "tbody");
        __builder.AddAttribute(170, "id", "counterLines");
        for (int li = 0; li < _lines.Count; li++)
        {
            var ln = _lines[li];
            var i = li;
            __builder.OpenElement(171, "tr");
            __builder.AddAttribute(172, "class", i == _cur ? "cur" : "");
            // A click anywhere on the row makes it current. The current row shows the pack
            // selector, the batch line and the rack; other rows show a compact summary.
            __builder.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { if (i < _lines.Count) _cur = i; }));

            __builder.OpenElement(174, "td");
            __builder.AddAttribute(175, "class", "l");
            __builder.OpenElement(176, "span");
            __builder.AddAttribute(177, "class", "party");
            __builder.AddContent(178, ln.Item.ItemName);
            __builder.CloseElement();
            if (IsSerialItem(ln.Item))
            {
                __builder.OpenElement(179, "div");
                __builder.OpenElement(180, "button");
                __builder.AddAttribute(181, "type", "button");
                __builder.AddAttribute(182, "id", $"saleSerials-{i}");
                __builder.AddAttribute(183, "class", "serialbadge " + (ln.Serials.Count > 0 && ln.Serials.Count == ln.Qty ? "ok" : "todo"));
                __builder.AddAttribute(184, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenSerialPick(i)));
                // Stops the badge click at the badge. OpenSerialPick already makes the row
                // current, so the row's own click would only repeat that.
                __builder.AddEventStopPropagationAttribute(185, "onclick", true);
                __builder.AddContent(186, SerialBadge(ln));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            if (i == _cur)
            {
                if (IsPackItem(ln.Item))
                {
                    __builder.OpenElement(187, "div");
                    __builder.AddAttribute(188, "class", "sale-unit-row");
                    __builder.OpenComponent<PackUnitSelector>(189);
                    __builder.AddAttribute(190, "Enabled", (object)true);
                    __builder.AddAttribute(191, "LooseMode", (object)ln.LooseMode);
                    __builder.AddAttribute(192, "PackUnit", ln.Item.PackName);
                    __builder.AddAttribute(193, "LooseUnit", ln.Item.PrimaryUnit?.Symbol ?? "unit");
                    __builder.AddAttribute(194, "UnitsPerPack", (object)ln.Item.UnitsPerPack);
                    // i is copied per iteration, so each selector switches its own row.
                    // SetLooseMode refuses the switch unless the quantity is a whole number above
                    // zero.
                    __builder.AddAttribute(195, "LooseModeChanged", EventCallback.Factory.Create<bool>(this, loose => SetLooseMode(ln, i, loose)));
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(196, " ");
                    __builder.OpenElement(197, "span");
                    __builder.AddAttribute(198, "class", "sale-unit-stock");
                    __builder.AddContent(199, "Stock ");
                    __builder.OpenElement(200, "b");
                    __builder.AddContent(201, DisplayStock(ln.Item));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                if (BatchLinePreview(ln) is { } batchLine)
                {
                    __builder.OpenElement(202, "span");
                    __builder.AddAttribute(203, "class", "lnote batchsub");
                    __builder.AddAttribute(204, "title", BatchLinePreviewTitle(ln));
                    __builder.AddMarkupContent(205, "▦ ");
                    __builder.AddContent(206, batchLine);
                    __builder.CloseElement();
                }
                if (!string.IsNullOrWhiteSpace(ln.Item.RackLocation))
                {
                    __builder.OpenElement(207, "span");
                    __builder.AddAttribute(208, "class", "lnote");
                    __builder.AddAttribute(209, "data-i18n-business-data");
                    __builder.AddContent(210, "Rack ");
                    __builder.AddContent(211, ln.Item.RackLocation);
                    __builder.CloseElement();
                }
            }
            else
            {
                if (BatchLinePreview(ln) is { } compactBatchLine)
                {
                    __builder.OpenElement(212, "span");
                    __builder.AddAttribute(213, "class", "lnote batchsub");
                    __builder.AddAttribute(214, "title", BatchLinePreviewTitle(ln));
                    __builder.AddMarkupContent(215, "▦ ");
                    __builder.AddContent(216, compactBatchLine);
                    __builder.CloseElement();
                }
                if (CompactMeta(ln) is { } compactMeta)
                {
                    __builder.OpenElement(217, "span");
                    __builder.AddAttribute(218, "class", "lnote compactmeta");
                    __builder.AddContent(219, compactMeta);
                    __builder.CloseElement();
                }
            }
            if (ln.Note != null)
            {
                __builder.OpenElement(220, "span");
                __builder.AddAttribute(221, "class", "lnote");
                __builder.AddContent(222, ln.Note);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(223, " ");

            __builder.OpenElement(224, "td");
            __builder.OpenElement(225, "input");
            __builder.AddAttribute(226, "id", $"qty-{i}");
            // A row turns red for a blank-safe invalid quantity or for a held entry error, so a
            // value that the limits rejected still shows even though Qty kept its previous number.
            __builder.AddAttribute(227, "class", "gnum " + (InvalidQty(ln) || ln.EntryErrors.ContainsKey("Qty") ? "invalidqty" : ""));
            // Rows that must be whole get the numeric keypad and a step of 1; the others allow
            // three decimal places.
            __builder.AddAttribute(228, "inputmode", RequiresWholeQuantity(ln) ? "numeric" : "decimal");
            __builder.AddAttribute(229, "type", "number");
            __builder.AddAttribute(230, "min", "1");
            __builder.AddAttribute(231, "step", RequiresWholeQuantity(ln) ? "1" : "0.001");
            __builder.AddAttribute(232, "aria-invalid", (InvalidQty(ln) || ln.EntryErrors.ContainsKey("Qty")).ToString().ToLowerInvariant());
            __builder.AddAttribute(233, "value", ln.QtyText);
            __builder.AddAttribute(234, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _cur = i; _editingCell = true; }));
            __builder.AddAttribute(235, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _editingCell = false; }));
            __builder.AddAttribute(236, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => UpdateQty(ln, e)));
            __builder.AddAttribute(237, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnLineKey(e, i, true)));
            __builder.CloseElement();
            __builder.AddMarkupContent(238, " ");
            __builder.OpenElement(239, "span");
            __builder.AddAttribute(240, "class", "sale-cell-unit");
            __builder.AddContent(241, DisplayUnit(ln));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(242, " ");

            __builder.OpenElement(243, "td");
            __builder.OpenElement(244, "input");
            __builder.AddAttribute(245, "id", $"rate-{i}");
            __builder.AddAttribute(246, "class", "gnum " + (ln.EntryErrors.ContainsKey("Rate") ? "invalidqty" : ""));
            __builder.AddAttribute(247, "inputmode", "decimal");
            __builder.AddAttribute(248, "data-min", "0");
            __builder.AddAttribute(249, "data-decimals", "4");
            __builder.AddAttribute(250, "value", ln.RateText);
            __builder.AddAttribute(251, "aria-invalid", ln.EntryErrors.ContainsKey("Rate").ToString().ToLowerInvariant());
            __builder.AddAttribute(252, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _cur = i; _editingCell = true; }));
            __builder.AddAttribute(253, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _editingCell = false; }));
            __builder.AddAttribute(254, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => UpdateRate(ln, e)));
            __builder.AddAttribute(255, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnLineKey(e, i, false)));
            __builder.CloseElement();
            __builder.AddMarkupContent(256, " ");
            __builder.OpenElement(257, "span");
            __builder.AddAttribute(258, "class", "sale-cell-unit sale-rate-meta");
            __builder.OpenElement(259, "span");
            __builder.AddContent(260, "/ ");
            __builder.AddContent(261, DisplayUnit(ln));
            __builder.CloseElement();
            // Pack rows also show the rate in the other unit. AlternateRateText works this out
            // from the base rate.
            if (AlternateRateText(ln) is { } alternate)
            {
                __builder.OpenElement(262, "span");
                __builder.AddAttribute(263, "class", "sale-alt-rate");
                __builder.AddContent(264, alternate);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(265, " ");

            __builder.OpenElement(266, "td");
            __builder.AddAttribute(267, "class", "num");
            __builder.OpenElement(268, "b");
            // The bold amount is the row before its share of the bill discount, and the small line
            // beneath shows the quantity times the rate as typed.
            __builder.AddContent(269, Money(ln.ShownTotal));
            __builder.CloseElement();
            __builder.OpenElement(270, "span");
            __builder.AddAttribute(271, "class", "sale-line-math");
            __builder.AddContent(272, LineMath(ln));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(273, " ");

            __builder.OpenElement(274, "td");
            __builder.OpenElement(275, "button");
            __builder.AddAttribute(276, "class", "xr");
            __builder.AddAttribute(277, "title", "Remove (Del)");
            __builder.AddAttribute(278, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(i)));
            __builder.AddMarkupContent(279, "✕");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        if (_lines.Count == 0)
        {
            __builder.AddMarkupContent(280, "<div class=\"empty\"><div class=\"big\">Empty bill</div>\n<div>Type an item above and press <kbd>Enter</kbd> to add the first line.</div></div>");
        }
        __builder.CloseElement();

        if (_taxHint != null || _stockHint != null || _batchNote != null)
        {
            __builder.OpenElement(281, "div");
            __builder.AddAttribute(282, "class", "cbcontext");
            __builder.AddAttribute(283, "aria-label", "Current item information");
            if (_taxHint != null)
            {
                __builder.OpenElement(284, "div");
                __builder.AddAttribute(285, "class", "cbhint");
                __builder.AddContent(286, _taxHint);
                __builder.CloseElement();
            }
            if (_stockHint != null)
            {
                __builder.OpenElement(287, "div");
                __builder.AddAttribute(288, "class", "cbstock " + (_stockShort ? "short" : ""));
                __builder.AddContent(289, _stockHint);
                __builder.CloseElement();
            }
            if (_batchNote != null)
            {
                __builder.OpenElement(290, "div");
                __builder.AddAttribute(291, "class", "cbbatch");
                __builder.AddContent(292, _batchNote);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(293, " ");

        // Payment and totals
        __builder.OpenElement(294, "div");
        __builder.AddAttribute(295, "class", "cbside");
        __builder.OpenComponent<BillPaymentPanel>(296);
        __builder.AddAttribute(297, "SplitButtonId", "counterSplitPayment");
        __builder.AddAttribute(298, "Mode", (object)_mode);
        __builder.AddAttribute(299, "IsCredit", (object)_credit);
        __builder.AddAttribute(300, "IsSplit", (object)_splitMode);
        // Credit is disabled for the system customer, matching SetMode, which refuses credit for
        // that customer anyway.
        __builder.AddAttribute(301, "CreditDisabled", (object)(SelectedParty?.IsSystem ?? false));
        __builder.AddAttribute(302, "SplitPartCount", (object)_paymentParts.Count);
        __builder.AddAttribute(303, "SplitDetail", SplitSummary);
        // UPI details go to the panel only while fewer than two payment accounts are offered.
        __builder.AddAttribute(304, "UsesUpi", (object)(UsesUpi && _acctChoice.Accounts.Count < 2));
        __builder.AddAttribute(305, "UpiInto", UpiInto);
        __builder.AddAttribute(306, "OnModeSelected", EventCallback.Factory.Create<PaymentMode>(this, SelectPaymentMode));
        __builder.AddAttribute(307, "OnSplit", EventCallback.Factory.Create(this, OpenSplitPayment));
        __builder.CloseComponent();
        __builder.AddMarkupContent(308, " ");
        __builder.OpenElement(309, "div");
        __builder.AddAttribute(310, "class", "cbtot");
        __builder.OpenElement(311, "div");
        __builder.AddAttribute(312, "class", "trow itemcount");
        __builder.AddMarkupContent(313, "<span>Items</span>");
        __builder.OpenElement(314, "b");
        __builder.AddContent(315, _lines.Count(l => l.Qty > 0));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(316, " ");
        __builder.OpenElement(317, "div");
        __builder.AddAttribute(318, "class", "trow");
        __builder.AddMarkupContent(319, "<span title=\"The lines added up, before the bill discount\">Subtotal</span>");
        __builder.OpenElement(320, "b");
        __builder.AddAttribute(321, "id", "counterSubtotal");
        __builder.AddContent(322, Money(_subtotal));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(323, " ");
        __builder.OpenElement(324, "div");
        __builder.AddAttribute(325, "class", "trow disc");
        __builder.AddMarkupContent(326, "<span>Bill discount ₹</span> ");
        __builder.OpenElement(327, "input");
        __builder.AddAttribute(328, "id", "billDiscount");
        __builder.AddAttribute(329, "class", "gnum");
        __builder.AddAttribute(330, "inputmode", "decimal");
        __builder.AddAttribute(331, "data-min", "0");
        __builder.AddAttribute(332, "data-decimals", "2");
        __builder.AddAttribute(333, "placeholder", "0");
        __builder.AddAttribute(334, "value", Num(_billDiscount));
        __builder.AddAttribute(335, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _editingCell = true; }));
        __builder.AddAttribute(336, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _editingCell = false; }));
        __builder.AddAttribute(337, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, UpdateBillDiscount));
        __builder.CloseElement();
        __builder.CloseElement();
        if (!Composition)
        {
            __builder.OpenElement(338, "div");
            __builder.AddAttribute(339, "class", "trow sub");
            __builder.AddMarkupContent(340, "<span title=\"Amount before GST is added, after the bill discount\">Amount before GST</span>");
            __builder.OpenElement(341, "b");
            __builder.AddContent(342, Money(_taxable));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(343, " ");
            __builder.OpenElement(344, "div");
            __builder.AddAttribute(345, "class", "trow sub");
            __builder.AddMarkupContent(346, "<span>GST</span>");
            __builder.OpenElement(347, "b");
            __builder.AddContent(348, Money(_gst));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        if (IsPharma)
        {
            __builder.OpenElement(349, "div");
            __builder.AddAttribute(350, "class", "trow disc");
            __builder.AddMarkupContent(351, "<span>OPD / consultation fee ₹ · डॉक्टर फीस</span> ");
            __builder.OpenElement(352, "input");
            __builder.AddAttribute(353, "id", "opdFee");
            __builder.AddAttribute(354, "class", "gnum");
            __builder.AddAttribute(355, "inputmode", "decimal");
            __builder.AddAttribute(356, "data-min", "0");
            __builder.AddAttribute(357, "data-decimals", "2");
            __builder.AddAttribute(358, "value", Num(_opdFee));
            __builder.AddAttribute(359, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _editingCell = true; }));
            __builder.AddAttribute(360, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _editingCell = false; }));
            __builder.AddAttribute(361, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, UpdateOpdFee));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        if (_roundOff != 0)
        {
            __builder.OpenElement(362, "div");
            __builder.AddAttribute(363, "class", "trow");
            __builder.AddMarkupContent(364, "<span>Round off</span>");
            __builder.OpenElement(365, "b");
            __builder.AddContent(366, Money(_roundOff));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.OpenElement(367, "div");
        __builder.AddAttribute(368, "class", "cbsettle");
        __builder.OpenElement(369, "div");
        __builder.AddAttribute(370, "class", "grandrow");
        __builder.AddMarkupContent(371, "<span>Grand Total</span>");
        __builder.OpenElement(372, "span");
        __builder.AddAttribute(373, "class", "gv");
        __builder.AddContent(374, Money(_grand));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(375, " ");
        __builder.OpenElement(376, "div");
        __builder.AddAttribute(377, "class", "trow disc paidnow");
        __builder.AddMarkupContent(378, "<span>Received now · मिली रकम ₹</span> ");
        __builder.OpenElement(379, "input");
        __builder.AddAttribute(380, "id", "paidNow");
        __builder.AddAttribute(381, "class", "gnum");
        __builder.AddAttribute(382, "inputmode", "decimal");
        __builder.AddAttribute(383, "data-min", "0");
        __builder.AddAttribute(384, "data-decimals", "2");
        __builder.AddAttribute(385, "value", Num(_paidNow));
        // Received now cannot be typed in credit or split mode, because Recalc and
        // ApplySplitPayment set it in those modes.
        __builder.AddAttribute(386, "disabled", _credit || _splitMode);
        __builder.AddAttribute(387, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _editingCell = true; }));
        __builder.AddAttribute(388, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _editingCell = false; }));
        __builder.AddAttribute(389, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, UpdatePaidNow));
        __builder.CloseElement();
        __builder.CloseElement();
        // The cash-given row replaces the balance-due row only for a plain cash bill paid in full.
        // Its label then shows the change, a shortfall, or a plain prompt.
        if (CashTenderShown)
        {
            __builder.OpenElement(390, "div");
            __builder.AddAttribute(391, "class", "trow disc tender " + (ChangeDue.HasValue ? "tchange" : CashShort.HasValue ? "tshort" : ""));
            if (ChangeDue is { } change)
            {
                __builder.OpenElement(392, "span");
                __builder.AddContent(393, "Change ");
                __builder.OpenElement(394, "b");
                __builder.AddAttribute(395, "id", "cashChange");
                __builder.AddContent(396, Money(change));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (CashShort is { } cashShort)
            {
                __builder.OpenElement(397, "span");
                __builder.AddContent(398, "Short by ");
                __builder.OpenElement(399, "b");
                __builder.AddAttribute(400, "id", "cashShort");
                __builder.AddContent(401, Money(cashShort));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                __builder.AddMarkupContent(402, "<span>Cash given ₹</span>");
            }
            __builder.OpenElement(403, "input");
            __builder.AddAttribute(404, "id", "cashTendered");
            __builder.AddAttribute(405, "class", "gnum");
            __builder.AddAttribute(406, "inputmode", "decimal");
            __builder.AddAttribute(407, "data-min", "0");
            __builder.AddAttribute(408, "data-decimals", "2");
            __builder.AddAttribute(409, "placeholder", "Cash given");
            __builder.AddAttribute(410, "title", "Cash given by the customer");
            __builder.AddAttribute(411, "aria-label", "Cash given by the customer");
            // A null tender shows an empty box. Num(0) also shows empty, so typing 0 reads back
            // the same as blank.
            __builder.AddAttribute(412, "value", _tendered is decimal v ? Num(v) : "");
            __builder.AddAttribute(413, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _editingCell = true; }));
            __builder.AddAttribute(414, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _editingCell = false; }));
            __builder.AddAttribute(415, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, UpdateTendered));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(416, "div");
            __builder.AddAttribute(417, "class", "trow");
            __builder.AddMarkupContent(418, "<span>Balance due · बाकी</span>");
            __builder.OpenElement(419, "b");
            __builder.AddContent(420, Money(BalanceDue));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.OpenComponent<BillFinish>(421);
        __builder.AddAttribute(422, "Host", (object?)Host);
        __builder.AddAttribute(423, "SaveId", "counterSave");
        __builder.AddAttribute(424, "Busy", (object)_saving);
        __builder.AddAttribute(425, "Choice", (object)_print);
        // Save follows the user's print-every-bill choice, while Print once always prints after
        // saving, on the paper currently chosen.
        __builder.AddAttribute(426, "OnSave", EventCallback.Factory.Create(this, () => RequestSave(SaveAfter)));
        __builder.AddAttribute(427, "OnPrintOnce", EventCallback.Factory.Create(this, () => RequestSave(DefaultPrintAfterSave)));
        __builder.AddAttribute(428, "OnChoice", EventCallback.Factory.Create<(bool, BillPrintPreference)>(this, ChangePrint));
        __builder.AddAttribute(429, "OnPrinter", EventCallback.Factory.Create<string>(this, ChangePrinter));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(430, " ");
        __builder.OpenComponent<BillAccountPicker>(431);
        __builder.AddAttribute(432, "Id", "counterBillAccount");
        __builder.AddAttribute(433, "Choice", (object)_acctChoice);
        __builder.AddAttribute(434, "SelectedId", _acctId);
        // Changing the account marks the page dirty for the host, like any other bill edit.
        __builder.AddAttribute(435, "SelectedIdChanged", EventCallback.Factory.Create<string>(this, id => { _acctId = id; SyncDirty(); }));
        __builder.CloseComponent();
        if (_balanceLine is not null)
        {
            __builder.OpenElement(436, "div");
            __builder.AddAttribute(437, "class", "cbbal");
            __builder.AddContent(438, _balanceLine);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();

        // AllowBalance is off for the system customer, whose bill can never leave a balance due.
        if (_showSplitPayment)
        {
            __builder.OpenComponent<SplitPaymentEditor>(439);
            __builder.AddAttribute(440, "Total", (object)_grand);
            __builder.AddAttribute(441, "InitialParts", (object)SplitSeed);
            __builder.AddAttribute(442, "AllowBalance", (object)(SelectedParty?.IsSystem != true));
            __builder.AddAttribute(443, "BalanceCaption", "Balance due · बाकी");
            __builder.AddAttribute(444, "OnApply", EventCallback.Factory.Create<List<PaymentPartInput>>(this, ApplySplitPayment));
            __builder.AddAttribute(445, "OnCancel", EventCallback.Factory.Create(this, CloseSplitPayment));
            __builder.CloseComponent();
        }

        if (_showMrpOverride)
        {
            __builder.OpenElement(446, "div");
            __builder.AddAttribute(447, "class", "scrim");
            __builder.AddAttribute(448, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelMrpOverride));
            __builder.OpenElement(449, "div");
            __builder.AddAttribute(450, "class", "zerodlg");
            __builder.AddEventStopPropagationAttribute(451, "onclick", true);
            __builder.AddMarkupContent(452, "<h2>⚠ Batch MRP missing · बैच MRP नहीं</h2> ");
            __builder.OpenElement(453, "p");
            __builder.AddAttribute(454, "style", "white-space:pre-line");
            __builder.AddContent(455, _mrpOverrideMsg);
            __builder.CloseElement();
            __builder.AddMarkupContent(456, " ");
            __builder.OpenElement(457, "div");
            __builder.AddAttribute(458, "class", "zerobtns");
            __builder.OpenElement(459, "button");
            __builder.AddAttribute(460, "class", "ghostbtn");
            __builder.AddAttribute(461, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelMrpOverride));
            __builder.AddMarkupContent(462, "Enter MRP first · पहले MRP भरें");
            __builder.CloseElement();
            // Only the Admin role sees the override button, and ConfirmMrpOverride checks the role
            // again before it resends the bill.
            if (IsAdmin)
            {
                __builder.OpenElement(463, "button");
                __builder.AddAttribute(464, "class", "okbtn");
                __builder.AddAttribute(465, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmMrpOverride));
                __builder.AddMarkupContent(466, "Authorised override · अधिकृत ओवरराइड");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            if (!IsAdmin)
            {
                __builder.AddMarkupContent(467, "<p class=\"q\" style=\"color:var(--danger)\">Only an Admin can override this. · केवल एडमिन ओवरराइड कर सकता है।</p>");
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // A non-empty _expiryFix opens this dialog. Cancelling empties the list, and a correction
        // empties it too and asks the clerk to save again.
        if (_expiryFix.Count > 0)
        {
            __builder.OpenComponent<ExpiryFixDialog>(468);
            __builder.AddAttribute(469, "Rows", (object)_expiryFix);
            __builder.AddAttribute(470, "SourceScreen", "Counter Bill");
            __builder.AddAttribute(471, "ReasonPlaceholder", "e.g. pack reads 12/27");
            __builder.AddAttribute(472, "OnCorrected", EventCallback.Factory.Create<ExpiredBatchOnBill>(this, ExpiryCorrected));
            __builder.AddAttribute(473, "OnCancel", EventCallback.Factory.Create(this, CloseExpiryFix));
            __builder.AddAttribute(474, "Lead", (RenderFragment)(lead => lead.AddContent(475, "This bill is held up by an expired batch")));
            __builder.AddAttribute(476, "LeadHint", (RenderFragment)(hint => hint.AddMarkupContent(477,
                "If the pack in your hand shows a different date, correct it here and save the bill\n        again. · पैक पर तारीख़ अलग हो तो यहाँ सुधारें, फिर दोबारा सेव करें।")));
            __builder.CloseComponent();
        }

        // The scrim and Go back both only hide the dialog. Continue sets the acknowledgement and
        // re-runs RequestSave.
        if (_showZeroConfirm)
        {
            __builder.OpenElement(478, "div");
            __builder.AddAttribute(479, "class", "scrim");
            __builder.AddAttribute(480, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelZeroPrice));
            __builder.OpenElement(481, "div");
            __builder.AddAttribute(482, "class", "zerodlg");
            __builder.AddEventStopPropagationAttribute(483, "onclick", true);
            __builder.AddMarkupContent(484, "<h2>⚠ Zero-price item · मुफ़्त वस्तु?</h2> ");
            __builder.AddMarkupContent(485, "<p>These will be billed at <b>₹0</b>:</p> ");
            __builder.OpenElement(486, "ul");
            foreach (var z in _zeroLines)
            {
                __builder.OpenElement(487, "li");
                __builder.AddContent(488, z);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(489, " ");
            __builder.AddMarkupContent(490, "<p class=\"q\">Continue as a free item? · क्या इन्हें मुफ़्त बेचें?</p> ");
            __builder.OpenElement(491, "div");
            __builder.AddAttribute(492, "class", "zerobtns");
            __builder.OpenElement(493, "button");
            __builder.AddAttribute(494, "class", "ghostbtn");
            __builder.AddAttribute(495, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelZeroPrice));
            __builder.AddMarkupContent(496, "Go back · वापस");
            __builder.CloseElement();
            __builder.AddMarkupContent(497, " ");
            __builder.OpenElement(498, "button");
            __builder.AddAttribute(499, "class", "okbtn");
            __builder.AddAttribute(500, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmZeroPrice));
            __builder.AddMarkupContent(501, "Continue · मुफ़्त बेचें");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        if (_billsOpen)
        {
            __builder.OpenComponent<TodaysBillsDrawer>(502);
            __builder.AddAttribute(503, "Host", (object?)Host);
            __builder.AddAttribute(504, "Paper", (object)_print.Paper);
            __builder.AddAttribute(505, "Version", (object)_billsVersion);
            __builder.AddAttribute(506, "OnClose", EventCallback.Factory.Create(this, CloseBills));
            __builder.CloseComponent();
        }

        __builder.OpenComponent<HtmlShortcutBar>(507);
        __builder.AddAttribute(508, "Coach", (object)_shortcuts);
        __builder.AddAttribute(509, "OnInvoked", EventCallback.Factory.Create(this, ShortcutInvoked));
        __builder.CloseComponent();
        __builder.CloseElement();

        // Serial picker for the row in _serialLine. The bounds check covers a row removed while
        // the panel was open.
        if (_serialLine is { } sli && sli < _lines.Count)
        {
            var sLn = _lines[sli];
            __builder.OpenComponent<SerialPanel>(510);
            __builder.AddAttribute(511, "Mode", (object)SerialPanel.SerialPanelMode.Pick);
            __builder.AddAttribute(512, "ItemName", sLn.Item.ItemName);
            __builder.AddAttribute(513, "Tracking", (object)sLn.Item.SerialTracking);
            __builder.AddAttribute(514, "Available", (object)_serialStock);
            __builder.AddAttribute(515, "Picked", (object)sLn.Serials);
            __builder.AddAttribute(516, "PickedChanged", EventCallback.Factory.Create(this, SerialPicksChanged));
            __builder.AddAttribute(517, "OnClose", EventCallback.Factory.Create(this, CloseSerialPick));
            __builder.CloseComponent();
        }
    }

    /// <summary>
    /// The host event subscriptions made here are removed again in DisposeAsync. The master data
    /// loads inside one try block, so if any read fails the error is shown and the rest of that
    /// block is skipped.
    /// </summary>
    protected override void OnInitialized()
    {
        LoadCostSetting();
        _print = BillPrintSetup.Load(true, Session.CurrentUser?.Username);
        RefreshTodayCount();
        if (Host != null) Host.ReloadRequested += OnHostReload;
        if (Host != null) Host.PrintOutcome += OnPrintOutcome;
        BuildShortcuts();
        try
        {
            _parties = Data.Parties(null, PartyType.Customer, 2000);
            LoadBillAccounts();
            _slabs = Data.TaxSlabs().ToDictionary(t => t.Id);
            // Starts on the system customer when there is one, otherwise on the first loaded
            // customer, otherwise on id 0, which SelectedParty reads as no customer.
            _partyId = (_parties.FirstOrDefault(p => p.IsSystem) ?? _parties.FirstOrDefault())?.Id ?? 0;
            _partyQuery = PartyNames.Shown(SelectedParty);
            _customerPhone = SelectedParty?.Phone ?? "";
            _opdFee = DefaultOpd;
            RefreshPartyBalance();
        }
        catch (Exception ex) { _notify = Common.UiErrorReporter.Report(ex, "Could not load masters"); }
    }

    private void BuildShortcuts()
    {
        // The shortcut coach reads _saving to learn when a save is running.
        _shortcuts.Busy = () => _saving;
        _shortcuts.Add("F", true, "Item · माल", FocusItem, null, false, null, null, false, false).Alias("F2", false, false, false);
        _shortcuts.Add("M", true, "Pay mode", () => { CycleMode(); return Task.CompletedTask; }, null, false, null, null, false, false).Alias("F4", false, false, false);
        _shortcuts.Add("M", true, "Split payment", OpenSplitPayment, null, false, null, null, false, true);
        _shortcuts.Add("D", true, "Disc.", FocusDiscount, null, false, null, null, false, false).Alias("F6", false, false, false);
        _shortcuts.Add("F8", false, "Pack / loose · पैक / खुली", () => { ConvertPack(); return Task.CompletedTask; }, null, false, null, () => CanConvertPack, false, false);
        _shortcuts.Add("S", true, "Save", () => RequestSave(SaveAfter), null, false, null, () => false, false, false).Alias("F9", false, false, false);
        // With rows on the bill this saves and prints. On an empty bill it reprints the bill shown
        // in the saved-bill bar.
        _shortcuts.Add("P", true, "Print", () => _lines.Count > 0 ? RequestSave(DefaultPrintAfterSave) : PrintLastSaved(), null, false, null, () => false, false, false);
        _shortcuts.Add("P", true, "Choose printer for this print", () => RequestSave(AfterSave.PrintOnce), null, false, null, () => false, false, true);
        _shortcuts.Add("W", true, "WhatsApp the bill just saved", () =>
        {
            var saved = _lastSaved;
            if (saved != null && _lines.Count == 0) Host?.RequestWhatsAppAfterSave(saved.Id);
            return Task.CompletedTask;
        }, null, false, null, () => false, false, false);
        _shortcuts.Add("B", true, "Today's bills", () => { OpenBills(); return Task.CompletedTask; }, null, false, null, () => false, false, false);
        // Delete removes the current row only while no input is being edited, so Delete inside a
        // field still edits its text.
        _shortcuts.Add("Delete", false, "Line · हटाएँ", () => { Remove(_cur); return Task.CompletedTask; }, null, false, () => !_editingCell, null, false, false);
        _shortcuts.Add("N", true, "New Bill", () => NewBill(true), "＋", false, null, null, false, false);
    }

    private void ShortcutInvoked()
    {
    }

    /// <summary>
    /// On the first render it gives the client a callback handle and the full barcode list, focuses
    /// the root, and queues a focus on the item search, which the block below carries out in the
    /// same pass. On every render it takes one pending focus id and clears it before the await, so
    /// each request fires only once.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (first)
        {
            _barcodeSelf = DotNetObjectReference.Create(this);
            // Barcode wedge: key capture lives in the client, which calls
            // HandleBarcodeScan once a scan is complete.
            await JS.InvokeVoidAsync("dalrovioBarcodeWedge.attach", _barcodeOwner, _barcodeSelf,
                Data.ItemBarcodes());
            await _root.FocusAsync();
            _focusAfterRender = "itemSearch";
        }
        if (_focusAfterRender != null)
        {
            var id = _focusAfterRender; 
            _focusAfterRender = null;
            await JS.InvokeVoidAsync("dalrovioFocus", id);
        }
    }

    private void Match()
    {
        var q = _search.Trim();
        // A one-character query returns up to 40 items and a longer one up to 8. Serial hits from
        // WithSerialHits are put first, and availability and cost hints are then read for exactly
        // the items listed.
        _matches = q.Length == 0 ? new() : WithSerialHits(q, Data.SearchItems(q, take: q.Length == 1 ? 40 : 8));
        _sel = _matches.Count > 0 ? 0 : -1;
        RefreshAvailability(_matches);
        RefreshCosts(_matches);
        SyncDirty();
    }

    /// <summary>
    /// The print paper sets the after-save action for the print button, and SaveAfter uses the same
    /// action only when every bill is to be printed.
    /// </summary>
    private AfterSave DefaultPrintAfterSave => _print.Paper == BillPrintPreference.Thermal ? AfterSave.Thermal : AfterSave.A4;
    private AfterSave SaveAfter => _print.PrintEvery ? DefaultPrintAfterSave : AfterSave.None;

    /// <summary>
    /// The store saves the choice and returns it, so _print always mirrors the stored preference.
    /// </summary>
    private void ChangePrint((bool Every, BillPrintPreference Paper) choice)
        => _print = BillPrintSetup.Save(true, Session.CurrentUser?.Username, choice.Every, choice.Paper);

    private void ChangePrinter(string printer)
    {
        BillPrintSetup.SavePrinter(_print.Paper, printer);
        _print = BillPrintSetup.Load(true, Session.CurrentUser?.Username);
    }

    /// <summary>
    /// Reprints the bill in the saved-bill bar on the current paper and marks it Printing until
    /// OnPrintOutcome reports back. It does nothing while the new bill has rows.
    /// </summary>
    private Task PrintLastSaved()
    {
        var saved = _lastSaved;
        if (saved == null || _lines.Count > 0) return Task.CompletedTask;
        if (_print.Paper == BillPrintPreference.Thermal) Host?.RequestPrintThermal(saved.Id);
        else Host?.RequestPrintA4(saved.Id);
        _lastSaved = saved with { Printing = true };
        return Task.CompletedTask;
    }

    private void OpenBills()
    {
        // Raising the version makes the drawer load the list again each time it opens.
        _billsVersion++;
        _billsOpen = true;
    }

    private void CloseBills()
    {
        _billsOpen = false;
        RefreshTodayCount();
        // Focus goes back to the item search on an empty bill, and otherwise to the current row's
        // quantity with the index clamped into range.
        _focusAfterRender = _lines.Count == 0 ? "itemSearch" : $"qty-{Math.Clamp(_cur, 0, _lines.Count - 1)}";
    }

    private void RefreshTodayCount()
    {
        try { _todayCount = Invoices.CountSales(DateTime.Today, DateTime.Today, null); }
        catch { /* the count is decoration — never let it break the till */ }
    }

    /// <summary>
    /// The host raises this outside the renderer's context, so the work is marshalled through
    /// InvokeAsync before the state is touched.
    /// </summary>
    private void OnHostReload()
        => InvokeAsync(() =>
        {
            _billsVersion++;
            RefreshTodayCount();
            StateHasChanged();
        });

    /// <summary>
    /// The add-new offer needs non-blank text and create rights. It is hidden when an existing
    /// result already is that item, or when the text is a serial hit or a link.
    /// </summary>
    private bool CanCreateFromSearch => !string.IsNullOrWhiteSpace(_search)
        && Session.Can("Items", PermissionAction.Create)
        && !_matches.Any(i => IsSameItemAs(i, _search))
        && _serialHits.Count == 0 // a serial number or IMEI isn't a new product name
        && !SerialNumbers.IsLink(_search);

    // Same-item detection covers every identity this search box can be a
    // proxy for: name, code, search alias, barcode. A trimmed match only —
    // "Paracetamol 650" never reads as "Paracetamol 65" or "Paracetamol 650mg".
    private static bool IsSameItemAs(Item item, string query)
    {
        var q = query.Trim();
        if (q.Length == 0) return false;
        return Same(item.ItemName) || Same(item.ItemCode) || Same(item.SearchAlias) || Same(item.Barcode);

        bool Same(string? value) => !string.IsNullOrWhiteSpace(value)
                                    && value.Trim().Equals(q, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Hands the trimmed text to the host's new-item entry. Its callback re-runs the search on the
    /// Blazor dispatcher once that entry closes, and without the host hook only a notice is shown.
    /// </summary>
    private void OpenNewItem()
    {
        var proposedName = _search.Trim();
        if (proposedName.Length == 0) return;
        if (Host?.OpenNewItemEntry is null)
        {
            _notify = "Open Medicines and add the item, then return to this bill.";
            return;
        }
        Host.OpenNewItemEntry(proposedName, () => InvokeAsync(() => { ReloadAfterNewItem(proposedName); StateHasChanged(); }));
    }

    /// <summary>
    /// Adds the new item only when a search result carries exactly the proposed name, ignoring
    /// case. Otherwise the clerk is told to save the item first.
    /// </summary>
    private void ReloadAfterNewItem(string proposedName)
    {
        _search = proposedName;
        Match();
        var created = _matches.FirstOrDefault(i => i.ItemName.Equals(proposedName, StringComparison.OrdinalIgnoreCase));
        if (created != null)
        {
            AddItem(created);
            return;
        }
        _notify = "Item list refreshed. Save the new item in Item Master to add it here.";
        _focusAfterRender = "itemSearch";
    }

    [JSInvokable]
    public async Task HandleBarcodeScan(string barcode)
    {
        barcode = barcode.Trim();
        if (barcode.Length == 0) return;
        var match = Data.FindItemExact(null, barcode);
        if (match == null)
        {
            if (await ScanPiece(barcode)) return;
            _search = "";
            _matches = new();
            _sel = -1;
            // The not-found message depends on the scan. A plain code counts as an unknown
            // barcode. A link that carries a serial reports that piece as not in stock. Any other
            // link is refused as not a code at all.
            _notify = !SerialNumbers.IsLink(barcode)
                ? "Barcode " + barcode + " was not found. Search by item name or add it in Items."
                : SerialNumbers.FromLink(barcode) is { } serial
                    ? "No piece with serial " + serial + " is in stock. Enter it on its purchase bill or in Item Master first."
                    : "This QR is a web link, not a barcode or a serial. Search by item name.";
            _focusAfterRender = "itemSearch";
            await JS.InvokeVoidAsync("dalrovioBarcodeWedge.feedback", false);
            await InvokeAsync(StateHasChanged); // paint the "not found" notify, not swallow it
            return;
        }
        _notify = $"Scanned {match.ItemName}.";
        AddItem(match);
        // Confirmation runs after the add, so it confirms what was added.
        await JS.InvokeVoidAsync("dalrovioBarcodeWedge.feedback", true);
        await InvokeAsync(StateHasChanged);
    }

    // ------------------------------------------------------------------
    // Serial-tracked stock. A sale needs to know WHICH phone or
    // piece leaves, so the line picks it from real stock — by scanning
    // its number straight off the box, or from the picker on the line.
    // ------------------------------------------------------------------
    private int? _serialLine;

    /// <summary>
    /// Service items never carry serials, even when their tracking flag is set.
    /// </summary>
    private static bool IsSerialItem(Item item) =>
        item.SerialTracking != SerialTracking.None && !item.IsService;

    private static string SerialNoun(Item item) =>
        item.SerialTracking == SerialTracking.Imei ? "IMEI" : "serial";

    /// <summary>Counter bill scans ANY product's piece: a phone's IMEI, a
    /// fan's serial. Exact numbers only — "scan" must mean the box in your
    /// hand, never the nearest number typed.</summary>
    private async Task<bool> ScanPiece(string scanned)
    {
        var matches = WithSerialHits(scanned, new List<Item>());
        if (_serialHits.Count == 0) return false;

        if (matches.Count == 1)
        {
            var item = matches[0];
            _notify = $"Scanned {item.ItemName} · serial …{SerialNumbers.Tail(_serialHits[item.Id])}.";
            AddSerialItem(item);
            await JS.InvokeVoidAsync("dalrovioBarcodeWedge.feedback", true);
        }
        else
        {
            _search = SerialNumbers.Normalize(scanned) ?? scanned;
            _matches = matches;
            _sel = 0;
            _notify = "This serial is on more than one item. Pick the right one.";
            _focusAfterRender = "itemSearch";
        }
        await InvokeAsync(StateHasChanged);
        return true;
    }

    /// <summary>
    /// Resets _serialHits on every call. Text that does not normalize to a serial, or normalizes to
    /// fewer than 6 characters, skips the lookup. Only in-stock pieces of active items count. Their
    /// items go first and are dropped from the ordinary results so none shows twice: a search
    /// finding items 3 and 7 with a serial on item 7 yields 7, then 3.
    /// </summary>
    private List<Item> WithSerialHits(string q, List<Item> found)
    {
        _serialHits = new Dictionary<int, string>();
        var number = SerialNumbers.Normalize(q);
        if (number is null || number.Length < 6)
            return found;

        var stories = Serials.Find(number).Where(s => s.Status == SerialStatus.InStock).ToList();
        if (stories.Count == 0) return found;

        var hits = new List<Item>();
        foreach (var story in stories)
        {
            var item = Data.GetItem(story.ItemId);
            if (item is not { IsActive: true }) continue;
            _serialHits[item.Id] = story.Number;
            hits.Add(item);
        }
        return hits.Concat(found.Where(f => !_serialHits.ContainsKey(f.Id))).ToList();
    }

    /// <summary>
    /// A serial item always gets one row per item, whatever its pack mode. A new row starts at Qty
    /// 0 with a forced rate, because its quantity will follow the numbers picked.
    /// </summary>
    private void AddSerialItem(Item item)
    {
        // A scan names its own piece; a tap from the list opens the picker instead.
        var scanned = _serialHits.TryGetValue(item.Id, out var number) ? number : null;
        _search = "";
        _matches = new();
        _sel = -1;
        _serialHits = new();

        var existing = _lines.FindIndex(l => l.Item.Id == item.Id);
        if (existing < 0)
        {
            var fresh = new Line { Item = item, LooseMode = false, Qty = 0, QtyText = "0" };
            ApplyRate(fresh, force: true);
            _lines.Add(fresh);
            existing = _lines.Count - 1;
        }
        _cur = existing;
        var ln = _lines[existing];

        if (scanned != null)
        {
            // The same number cannot be added twice, ignoring case. The quantity is still
            // re-synced to the count of numbers picked.
            if (ln.Serials.Contains(scanned, StringComparer.OrdinalIgnoreCase))
                _notify = $"…{SerialNumbers.Tail(scanned)} is already on this bill.";
            else
                ln.Serials.Add(scanned);
            SerialQtyFollows(ln);
            _focusAfterRender = $"qty-{existing}";
            SyncDirty();
            return;
        }

        // A tap from the list carries no number, so the picker opens for the clerk to choose the
        // piece.
        OpenSerialPick(existing);
        SyncDirty();
    }

    /// <summary>
    /// Loads the item's in-stock pieces. Numbers already on the row that stock no longer lists are
    /// put at the top in their original order, which is why the loop runs in reverse and inserts at
    /// position 0; each gets a negative, distinct first argument and a note saying it is on the
    /// bill.
    /// </summary>
    private void OpenSerialPick(int index)
    {
        if (index < 0 || index >= _lines.Count) return;
        var ln = _lines[index];
        var stock = Serials.InStock(ln.Item.Id).ToList();
        // A serial already on the line that ISN'T in today's stock stays
        // listed, so nothing may silently unpick it; removing it is a
        // visible, deliberate act.
        foreach (var held in ln.Serials.Where(s => !stock.Any(r =>
                     string.Equals(r.Number, s, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(r.Number2, s, StringComparison.OrdinalIgnoreCase))).Reverse())
            stock.Insert(0, new SerialStockRow(-1 - stock.Count, held, null, DateTime.MinValue, "On the bill being corrected"));
        _serialStock = stock;
        _cur = index;
        _serialLine = index;
    }

    /// <summary>Pieces are the unit: the line's quantity follows the count
    /// of picked numbers.</summary>
    private void SerialQtyFollows(Line ln)
    {
        ln.Qty = ln.Serials.Count;
        ln.QtyText = Num(ln.Qty);
        ApplyRate(ln);
        Recalc();
    }

    private void SerialPicksChanged()
    {
        if (_serialLine is { } idx && idx < _lines.Count)
            SerialQtyFollows(_lines[idx]);
        SyncDirty();
    }

    private void CloseSerialPick()
    {
        var was = _serialLine;
        _serialLine = null;
        if (was is { } idx && idx < _lines.Count)
            _focusAfterRender = $"qty-{idx}";
    }

    /// <summary>
    /// Badge examples: "▥ 1 IMEI · …" followed by the tail when one number matches a quantity of 1;
    /// "▥ 2 of 3 serial" when short; and "▥ Pick the phone" when nothing is picked on an IMEI item.
    /// </summary>
    private static string SerialBadge(Line ln)
    {
        var noun = SerialNoun(ln.Item);
        if (ln.Serials.Count > 0 && ln.Serials.Count == ln.Qty)
            return ln.Serials.Count == 1
                ? $"▥ 1 {noun} · …{SerialNumbers.Tail(ln.Serials[0])}"
                : $"▥ {ln.Serials.Count} {noun}s ✓";
        return ln.Serials.Count > 0
            ? $"▥ {ln.Serials.Count} of {ln.Qty:0} {noun}"
            : ln.Item.SerialTracking == SerialTracking.Imei ? "▥ Pick the phone" : "▥ Pick the piece";
    }

    /// <summary>The first line the clerk still owes a number to, if any.</summary>
    private int UnpickedSerialLine() => _lines.FindIndex(l =>
        IsSerialItem(l.Item) && l.Qty > 0 && l.Serials.Count != l.Qty);

    private string UnpickedSerialText(Line ln) => ln.Serials.Count < ln.Qty
        ? $"{ln.Item.ItemName}: pick {(ln.Item.SerialTracking == SerialTracking.Imei ? "which phone" : "which piece")} ({ln.Serials.Count} of {ln.Qty:0})."
        : $"{ln.Item.ItemName}: {ln.Serials.Count} picked but Qty is {ln.Qty:0}.";

    /// <summary>
    /// Serial items go their own way. For anything else an existing row of the same item in the
    /// same default pack mode gets one more unit; otherwise a new row starts at Qty 1 with a forced
    /// rate.
    /// </summary>
    private void AddItem(Item item)
    {
        if (IsSerialItem(item)) { AddSerialItem(item); return; }
        var defaultLoose = DefaultLooseMode(item);
        var existingLine = _lines.FindIndex(l => l.Item.Id == item.Id && l.LooseMode == defaultLoose);
        if (existingLine >= 0)
        {
            var existing = _lines[existingLine];
            // Math.Max makes a zero or negative quantity restart at 1, so -2 becomes 1 while 3
            // becomes 4.
            existing.Qty = Math.Max(0, existing.Qty) + 1;
            existing.QtyText = Num(existing.Qty);
            existing.EntryErrors.Remove("Qty");
            ApplyRate(existing);
            _cur = existingLine;
            _search = "";
            _matches = new();
            _sel = -1;
            _notify = $"{item.ItemName} is already on the bill — quantity increased to {existing.Qty:0.##}.";
            Recalc();
            _focusAfterRender = $"qty-{_cur}";
            SyncDirty();
            return;
        }
        var line = new Line { Item = item, LooseMode = defaultLoose };
        ApplyRate(line, force: true);
        _lines.Add(line);
        _cur = _lines.Count - 1;
        _search = "";
        _matches = new();
        _sel = -1;
        Recalc();
        _focusAfterRender = $"qty-{_cur}";
        SyncDirty();
    }

    /// <summary>
    /// The suggestion is priced in base units and converted back to the row's unit. With a display
    /// factor of 10, Qty 2 is priced as 20 base units and the per-unit rate is multiplied by 10. A
    /// rate the clerk typed is kept unless force is set or the rate is zero or below; in that case
    /// only a note compares it with the suggestion.
    /// </summary>
    private void ApplyRate(Line ln, bool force = false)
    {
        var displayFactor = DisplayFactor(ln);
        var suggested = PackUnitService.RoundRate(WholesalePricingService.SuggestedRate(
            ln.Item, ln.Qty * displayFactor, SelectedParty?.IsWholesale == true, ApplicableMrp(ln)) * displayFactor);
        if (force || !ln.Typed || ln.Rate <= 0)
        {
            ln.Rate = suggested;
            ln.RateText = Num(suggested);
            ln.LastSuggested = suggested;
            ln.Typed = false;
            ln.Note = null;
        }
        else
        {
            ln.Note = $"manual ₹{ln.Rate:0.##} kept · auto ₹{suggested:0.##}";
        }
    }

    /// <summary>
    /// Refills the box with the current customer's name and opens the list. MatchParty treats that
    /// exact name like an empty query.
    /// </summary>
    private void PartyFocused()
    {
        _partySearchFocused = true;
        _editingCell = true;
        _partyQuery = PartyNames.Shown(SelectedParty);
        MatchParty();
        _ = JS.InvokeVoidAsync("dalrovioFocus", "counterParty");
    }

    /// <summary>
    /// An empty query, or the current customer's own name, lists the customers loaded at start. Any
    /// other text searches up to 200 customers. Either source is sorted system customer first, then
    /// a customer named Walk-in Customer, then the rest by name, and cut to 8.
    /// </summary>
    private void MatchParty()
    {
        var q = _partyQuery.Trim();
        try
        {
            var overviewIsOpen = q.Length == 0 || string.Equals(q, PartyNames.Shown(SelectedParty), StringComparison.CurrentCultureIgnoreCase);
            var source = overviewIsOpen ? _parties : Data.Parties(q, PartyType.Customer, 200);
            _partyMatches = source
                .OrderBy(CustomerSuggestionPriority)
                .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                .Take(8)
                .ToList();
        }
        catch (Exception ex) { _partyMatches = new(); _notify = Common.UiErrorReporter.Report(ex, "Customer search failed"); }
        var currentPosition = _partyMatches.FindIndex(p => p.Id == _partyId);
        // The current customer is highlighted only when the box shows its name and that customer
        // is among the 8. Otherwise the first suggestion is highlighted, and with no suggestions
        // nothing is.
        _partySel = _partyMatches.Count == 0
            ? -1
            : currentPosition >= 0 && q.Length > 0 && string.Equals(q, PartyNames.Shown(SelectedParty), StringComparison.CurrentCultureIgnoreCase)
            ? currentPosition
            : 0;
    }

    private static int CustomerSuggestionPriority(Party party)
    {
        if (party.IsSystem) return 0;
        return party.Name.Equals("Walk-in Customer", StringComparison.OrdinalIgnoreCase) ? 1 : 2;
    }

    /// <summary>
    /// Returns null for the system customer. Any other customer's outstanding is summed once and
    /// cached, and a failed lookup caches null so it is not retried.
    /// </summary>
    private decimal? DueOf(Party p)
    {
        if (p.IsSystem) return null;
        if (_dueCache.TryGetValue(p.Id, out var d)) return d;
        try { d = Settlements.OutstandingOfParty(p.Id).Sum(r => r.Balance); }
        catch { d = null; }
        _dueCache[p.Id] = d;
        return d;
    }

    /// <summary>
    /// A customer found by search is added to _parties first, so SelectedParty can find it by id.
    /// </summary>
    private void SelectParty(Party p)
    {
        if (!_parties.Any(x => x.Id == p.Id))
            _parties.Add(p);
        _partyId = p.Id;
        _partyQuery = PartyNames.Shown(p);
        _partySearchFocused = false;
        _editingCell = false;
        _partyMatches = new();
        _partySel = -1;
        PartyChanged();
        _focusAfterRender = "itemSearch";
    }

    /// <summary>
    /// Leaving the box throws away the half-typed text and shows the selected customer's name
    /// again.
    /// </summary>
    private void OnPartyBlur()
    {
        _partySearchFocused = false;
        _editingCell = false;
        _partyMatches = new();
        _partySel = -1;
        _partyQuery = PartyNames.Shown(SelectedParty);
    }

    /// <summary>
    /// The customer box stops keydown propagation, so its navigation keys are handled here.
    /// ArrowDown on an empty list runs the match first, and Math.Min keeps the highlight on the
    /// last entry.
    /// </summary>
    private async Task PartySearchKey(KeyboardEventArgs e)
    {
        _partySearchFocused = true;
        switch (e.Key)
        {
            case "ArrowDown":
                if (_partyMatches.Count == 0) MatchParty();
                _partySel = Math.Min(_partyMatches.Count - 1, _partySel + 1);
                return;
            case "ArrowUp":
                _partySel = Math.Max(0, _partySel - 1);
                return;
            case "Enter":
                if (_partySel >= 0 && _partySel < _partyMatches.Count) SelectParty(_partyMatches[_partySel]);
                return;
            case "Escape":
                _partyQuery = PartyNames.Shown(SelectedParty);
                _partyMatches = new();
                _partySel = -1;
                return;
        }
        // Ctrl, Alt and F-number keys such as F4 are forwarded to the shortcuts, since the root
        // handler never sees keys pressed in this box.
        if (e.CtrlKey || e.AltKey || (e.Key.Length > 1 && e.Key[0] == 'F' && char.IsDigit(e.Key[1])))
            await _shortcuts.HandleAsync(e);
    }

    /// <summary>
    /// The phone follows the chosen customer. Moving to the system customer while the bill is on
    /// credit or has a balance due resets payment to plain cash, because that customer cannot carry
    /// a balance.
    /// </summary>
    private void PartyChanged()
    {
        _customerPhone = SelectedParty?.Phone ?? "";
        if (SelectedParty?.IsSystem == true && (_credit || BalanceDue > 0.005m))
        {
            _credit = false;
            _mode = PaymentMode.Cash;
            _paidNowDirty = false;
            _splitMode = false;
            _paymentParts.Clear();
            _tendered = null; // a given amount was for THIS bill, not a default for the next one
        }
        RefreshPartyBalance();
        // Rates are re-suggested because the wholesale flag of the new customer changes the price;
        // rates the clerk typed are kept, with a note.
        foreach (var ln in _lines) ApplyRate(ln);
        Recalc();
    }

    private void RefreshPartyBalance()
    {
        _partyBalance = SelectedParty == null || SelectedParty.IsSystem
            ? 0
            : Settlements.OutstandingOfParty(SelectedParty.Id).Sum(r => r.Balance);
    }

    /// <summary>
    /// Credit is refused for the system customer. Any other mode change drops the split legs, the
    /// tender and the typed received amount, so Recalc sets it back to the grand total.
    /// </summary>
    private void SetMode(PaymentMode mode, bool credit = false)
    {
        if (credit && (SelectedParty?.IsSystem ?? false)) return;
        _splitMode = false;
        _paymentParts.Clear();
        _credit = credit;
        _mode = credit ? PaymentMode.Credit : mode;
        _paidNowDirty = false;
        // A keyed "cash given" is for THIS bill — switching how the bill is
        // paid must not carry it into the next one.
        _tendered = null;
        Recalc();
    }

    private void SelectPaymentMode(PaymentMode mode) => SetMode(mode, mode == PaymentMode.Credit);

    /// <summary>
    /// Refuses to split a bill worth nothing, using the same half-paisa tolerance as the totals.
    /// </summary>
    private Task OpenSplitPayment()
    {
        if (_grand <= 0.005m)
        {
            _notify = "Add an item before splitting payment. · भुगतान बाँटने से पहले माल जोड़ें।";
            return Task.CompletedTask;
        }
        _showSplitPayment = true;
        return Task.CompletedTask;
    }

    private Task CloseSplitPayment()
    {
        _showSplitPayment = false;
        _focusAfterRender = "itemSearch";
        return Task.CompletedTask;
    }

    /// <summary>
    /// No legs means the whole bill goes on credit. One leg becomes that mode without a split. Two
    /// or more legs set split mode. The amount received is the sum of the legs, e.g. Cash 200 plus
    /// UPI 300 gives 500, and it is marked as typed so Recalc keeps it.
    /// </summary>
    private Task ApplySplitPayment(List<PaymentPartInput> parts)
    {
        _paymentParts.Clear();
        if (parts.Count > 1) _paymentParts.AddRange(parts);
        _splitMode = parts.Count > 1;
        _credit = parts.Count == 0;
        _mode = parts.Count == 1 ? parts[0].PaymentMode : PaymentMode.Credit;
        _paidNow = Rounding.Money(parts.Sum(p => p.Amount));
        _paidNowDirty = true;
        // "Cash given" typed for a plain cash total is meaningless once the
        // bill is split (a UPI or Credit leg was chosen instead) — drop it.
        _tendered = null;
        _showSplitPayment = false;
        // Only the hints are refreshed here; the totals do not depend on how the bill is paid.
        RefreshHints(_lines.Where(l => l.Qty > 0).ToList());
        _focusAfterRender = "itemSearch";
        return Task.CompletedTask;
    }

    private static bool IsImmediateMode(PaymentMode mode) =>
        mode is PaymentMode.Cash or PaymentMode.Upi or PaymentMode.Card;

    /// <summary>
    /// Any leg that is not Cash or UPI is labelled Card. For example, two legs read "Cash ₹200.00 +
    /// UPI ₹300.00".
    /// </summary>
    private string SplitSummary => string.Join(" + ", _paymentParts.Select(p =>
        (p.PaymentMode == PaymentMode.Cash ? "Cash" : p.PaymentMode == PaymentMode.Upi ? "UPI" : "Card") + " " + Money(p.Amount)));

    /// <summary>
    /// Opens the editor on the current legs. For a plain Cash, UPI or Card bill with money received
    /// it opens on that single leg, and otherwise with no legs.
    /// </summary>
    private IReadOnlyList<PaymentPartInput> SplitSeed
    {
        get
        {
            if (_splitMode) return _paymentParts;
            return _paidNow > 0 && IsImmediateMode(_mode)
                ? new[] { new PaymentPartInput { PaymentMode = _mode, Amount = _paidNow } }
                : Array.Empty<PaymentPartInput>();
        }
    }

    /// <summary>
    /// Cycles Cash, then UPI, then Card, then Credit, then back to Cash. For the system customer it
    /// stops at Card and points the clerk at the customer box instead of moving to credit.
    /// </summary>
    private void CycleMode()
    {
        if (_credit) SetMode(PaymentMode.Cash);
        else if (_mode == PaymentMode.Cash) SetMode(PaymentMode.Upi);
        else if (_mode == PaymentMode.Upi) SetMode(PaymentMode.Card);
        else if (SelectedParty?.IsSystem == true)
        {
            _notify = "Choose a customer before Credit · उधार के लिए ग्राहक चुनें";
            _focusAfterRender = "counterParty";
        }
        else SetMode(PaymentMode.Credit, credit: true);
    }

    /// <summary>
    /// QtyText always keeps the raw input so the field is not rewritten under the caret. Qty
    /// changes only when the parsed value passes the quantity limits, and text that does not parse
    /// reads as 0.
    /// </summary>
    private void UpdateQty(Line line, ChangeEventArgs e)
    {
        line.QtyText = e.Value?.ToString() ?? "";
        var value = Parse(line.QtyText);
        if (!AcceptEntry(line, "Qty", LineEntryLimits.QuantityProblem(value))) { SyncDirty(); return; }
        line.Qty = value;
        if (InvalidWholeQty(line))
            _notify = "Medicine quantity must be a whole number, for example 4 tablets — not 4.5. · दवाई की मात्रा पूरी संख्या में रखें।";
        ApplyRate(line);
        Recalc();
        SyncDirty();
    }
    /// <summary>
    /// A typed rate counts as manual unless it equals the last suggestion exactly. For example,
    /// typing 45 when 45 was suggested leaves the row automatic, so a later customer change can
    /// re-price it.
    /// </summary>
    private void UpdateRate(Line line, ChangeEventArgs e)
    {
        line.RateText = e.Value?.ToString() ?? "";
        var value = Parse(line.RateText);
        if (!AcceptEntry(line, "Rate", LineEntryLimits.RateProblem(value))) { SyncDirty(); return; }
        line.Rate = value;
        line.Typed = line.LastSuggested is not { } suggested || value != suggested;
        Recalc();
        SyncDirty();
    }

    /// <summary>Enforces core's entry limits at the moment a number changes.
    /// Returns false (and holds the error) when the value is not allowable.</summary>
    private bool AcceptEntry(Line line, string field, string? problem)
    {
        if (problem is null) { if (line.EntryErrors.Remove(field)) _notify = null; return true; }
        line.EntryErrors[field] = problem;
        _notify = problem;
        return false;
    }

    /// <summary>True while any line holds a problem for the clerk to fix —
    /// points back at the first one. Save/Print re-check, because the
    /// oninput handler may not have fired for a paste or an autofill.</summary>
    private bool EntryBlocked()
    {
        var bad = _lines.FindIndex(l => l.EntryErrors.Count > 0);
        if (bad < 0) return false;
        var (field, problem) = _lines[bad].EntryErrors.First();
        _notify = problem;
        _focusAfterRender = $"{field.ToLowerInvariant()}-{bad}";
        return true;
    }
    private void UpdateBillDiscount(ChangeEventArgs e) { _billDiscount = Dec(e); Recalc(); SyncDirty(); }
    /// <summary>
    /// A negative OPD fee is clamped to zero. The discount is taken as parsed, and Recalc reports
    /// one larger than the bill.
    /// </summary>
    private void UpdateOpdFee(ChangeEventArgs e) { _opdFee = Math.Max(0, Dec(e)); Recalc(); SyncDirty(); }
    /// <summary>
    /// No recalculation is needed here, because the change and shortfall are worked out from
    /// _tendered at render time.
    /// </summary>
    private void UpdateTendered(ChangeEventArgs e)
    {
        _tendered = string.IsNullOrWhiteSpace(e.Value?.ToString()) ? null : Math.Max(0, Dec(e));
    }

    /// <summary>
    /// Typing the amount marks it as the clerk's own, so Recalc stops replacing it with the grand
    /// total, and it leaves credit mode.
    /// </summary>
    private void UpdatePaidNow(ChangeEventArgs e)
    {
        _paidNow = Dec(e);
        _paidNowDirty = true;
        _credit = false;
        RefreshHints(_lines.Where(l => l.Qty > 0).ToList());
        SyncDirty();
    }

    /// <summary>
    /// Never negative. A grand total of 250 with 200 received gives 50, while 300 received gives 0.
    /// </summary>
    private decimal BalanceDue => Math.Max(0, Rounding.Money(_grand - _paidNow));

    private bool CashTenderShown =>
        !_credit && !_splitMode && _mode == PaymentMode.Cash && _paidNow > 0.005m && BalanceDue <= 0.005m;

    /// <summary>
    /// For example, 500 given against 420 received shows 80 change. The half-paisa tolerance lets a
    /// tender short by a rounding crumb still count as exact.
    /// </summary>
    private decimal? ChangeDue =>
        CashTenderShown && _tendered is { } given && given + 0.005m >= _paidNow
            ? Rounding.Money(given - _paidNow)
            : null;

    /// <summary>
    /// For example, 400 given against 420 received is short by 20. A blank or zero tender shows
    /// neither change nor a shortfall.
    /// </summary>
    private decimal? CashShort =>
        CashTenderShown && _tendered is { } given && given > 0.005m && given + 0.005m < _paidNow
            ? Rounding.Money(_paidNow - given)
            : null;

    /// <summary>
    /// Only Enter is handled. On a quantity, a blank field becomes 1, while zero, a negative number
    /// or an illegal fraction holds focus with a message; otherwise focus moves to the rate. Enter
    /// on a rate returns to the item search.
    /// </summary>
    private async Task OnLineKey(KeyboardEventArgs e, int index, bool quantity)
    {
        if (e.Key != "Enter" || index < 0 || index >= _lines.Count) return;
        var line = _lines[index];
        if (quantity)
        {
            if (string.IsNullOrWhiteSpace(line.QtyText))
            {
                line.Qty = 1;
                line.QtyText = "1";
                ApplyRate(line);
                Recalc();
            }
            else
            {
                if (line.Qty <= 0)
                {
                    _notify = "Quantity must be more than zero. · मात्रा शून्य से अधिक रखें।";
                    _focusAfterRender = $"qty-{index}";
                    return;
                }
                if (InvalidWholeQty(line))
                {
                    _notify = "Medicine quantity must be a whole number, for example 4 tablets — not 4.5. · दवाई की मात्रा पूरी संख्या में रखें।";
                    _focusAfterRender = $"qty-{index}";
                    return;
                }
            }
            await JS.InvokeVoidAsync("dalrovioFocus", $"rate-{index}");
        }
        else
        {
            await JS.InvokeVoidAsync("dalrovioFocus", "itemSearch");
        }
    }

    /// <summary>
    /// After removing a row, _cur is clamped to the last remaining row, or to 0 when none are left.
    /// </summary>
    private void Remove(int i) { if (i < 0 || i >= _lines.Count) return; _lines.RemoveAt(i); if (_cur >= _lines.Count) _cur = Math.Max(0, _lines.Count - 1); Recalc(); SyncDirty(); }

    /// <summary>
    /// A customer with no state code is treated as being in the company's own state.
    /// </summary>
    private TaxType CurrentTaxType()
    {
        var c = Session.CurrentCompany!;
        var target = string.IsNullOrWhiteSpace(SelectedParty?.StateCode) ? c.StateCode : SelectedParty.StateCode;
        return TaxRules.Determine(c.StateCode, target);
    }

    /// <summary>
    /// Clears the banner first, so any message meant to survive a recalculation has to be set after
    /// this call. Without a current company nothing is recomputed.
    /// </summary>
    private void Recalc()
    {
        _notify = null;
        if (Session.CurrentCompany == null) return;
        var type = CurrentTaxType();
        // Only rows with a positive quantity and a known tax slab are priced.
        var active = _lines.Where(l => l.Qty > 0 && _slabs.ContainsKey(l.Item.TaxSlabId)).ToList();
        var taxLines = new List<LineTax>(active.Count);
        // Tax runs on base units and the base rate. Under the composition scheme every rate is
        // passed as zero, so no GST is added.
        foreach(var ln in active){ var slab=_slabs[ln.Item.TaxSlabId]; taxLines.Add(Composition ? Tax.ComputeLine(BaseQty(ln),BaseRate(ln),0,type,0,0,0,0,ln.Item.SalePriceTaxMode) : Tax.ComputeLine(BaseQty(ln),BaseRate(ln),0,type,slab.CgstRate,slab.SgstRate,slab.IgstRate,slab.CessRate,ln.Item.SalePriceTaxMode)); }
        IReadOnlyList<TaxCalculationService.DiscountedLine> discounted;
        // When the discount is larger than the bill, the service throws; the totals are then built
        // with a zero discount share and the banner explains why.
        try { discounted = Tax.ApplyBillDiscount(taxLines, _billDiscount, type); }
        catch (ArgumentOutOfRangeException)
        {
            _notify = "Bill discount is more than the bill amount.";
            discounted = taxLines.Select(t => new TaxCalculationService.DiscountedLine(t, 0)).ToList();
        }
        decimal taxable = 0, gst = 0;
        for (var i = 0; i < discounted.Count; i++)
        {
            active[i].LineTotal = discounted[i].Tax.LineTotal;
            // The shown amount adds the row's discount share back to its taxed total, so rows show
            // values before the bill discount and their sum is the Subtotal.
            active[i].ShownTotal = discounted[i].Tax.LineTotal + discounted[i].DiscountShare;
            taxable += discounted[i].Tax.Taxable;
            gst += discounted[i].Tax.CgstAmount + discounted[i].Tax.SgstAmount + discounted[i].Tax.IgstAmount + discounted[i].Tax.CessAmount;
        }
        // Rows at zero or below are zeroed so they never show an old amount.
        foreach (var cleared in _lines.Where(l => l.Qty <= 0)) { cleared.LineTotal = 0; cleared.ShownTotal = 0; }
        _subtotal = Rounding.Money(active.Sum(l => l.ShownTotal));
        // The OPD fee adds to the amount before GST and to the grand total without any GST of its
        // own.
        _taxable = taxable + _opdFee;
        _gst = gst;
        // _roundOff is the SIGNED difference (Rounding.RoundInvoiceTotal) —
        // it can be negative, and the chip on screen below reads it signed.
        var (grand, roundOff) = Rounding.RoundInvoiceTotal(taxable + gst + _opdFee);
        _grand = grand;
        _roundOff = roundOff;
        // Split mode takes the sum of the legs, credit takes zero, an untouched field takes the
        // grand total, and an amount the clerk typed is kept.
        if (_splitMode) _paidNow = Rounding.Money(_paymentParts.Sum(p => p.Amount));
        else if (_credit) _paidNow = 0;
        else if (!_paidNowDirty) _paidNow = _grand;

        _planSignature = null;
        // The preview needs a customer and at least one batch-tracked row. It is built from the
        // same inputs Save will send, so its totals, round-off and signature replace the local
        // figures.
        if (SelectedParty != null)
        {
            // FEFO splits one entered line across batches when the first batch alone
            // can't cover it. The real bill can then carry a few hundredths of a rupee
            // more than _grand. Adopt the preview's own total for the summary
            // shown here — Save re-prices and reproduces the same figure, so the
            // amount the bill commits to is already the amount on screen.
            var needsBatchPreview = active.Any(l => l.Item.TrackBatches);
            if (needsBatchPreview)
            {
                // The SAME shape Save will commit, or this total quotes stock the
                // save no longer has.
                var preview = Invoices.PreviewSale(new SalesInvoiceRequest { PartyId = _partyId, InvoiceDate = _date,
                    BillDiscount = _billDiscount, Lines = BuildInputs(active) });
                if (preview.Success)
                {
                    _taxable = preview.TotalTaxable;
                    _gst = preview.TotalCgst + preview.TotalSgst + preview.TotalIgst + preview.TotalCess;
                    _grand = preview.GrandTotal;
                    _roundOff = preview.RoundOff;
                    _planSignature = preview.Signature;

                    // A batch-split item is several preview lines, so each row total
                    // is rebuilt from the sum of its preview lines plus its share of
                    // the bill discount.
                    for (var i = 0; i < active.Count; i++)
                    {
                        var uiLine = active[i];
                        // Preview lines map back to rows by ClientLineId, which is the row's index
                        // in _lines. A row split across batches sums all of its preview lines.
                        uiLine.LineTotal = preview.Lines.Where(x => x.ClientLineId == _lines.IndexOf(uiLine)).Sum(x => x.LineTotal);
                        uiLine.ShownTotal = uiLine.LineTotal + discounted[i].DiscountShare;
                    }
                    _subtotal = Rounding.Money(active.Sum(l => l.ShownTotal));

                    if (_splitMode) _paidNow = Rounding.Money(_paymentParts.Sum(p => p.Amount));
                    else if (_credit) _paidNow = 0;
                    else if (!_paidNowDirty) _paidNow = _grand;

                    // Rows that came back as more than one preview line were split across batches.
                    // The note lists each piece as quantity times rate, e.g. "8×₹2 + 2×₹2.1" when
                    // ten units come from two batches.
                    var splitLines = preview.Lines.GroupBy(x => x.ClientLineId).Where(g => g.Count() > 1).ToList();
                    _batchNote = splitLines.Count == 0
                        ? "Batch total is exact. Earliest-expiry stock is selected when you save."
                        : "Batch split · " + string.Join("  ·  ", splitLines.Select(g =>
                            active.First(l => _lines.IndexOf(l) == g.Key).Item.ItemName + ": "
                            + string.Join(" + ", g.Select(x => $"{x.DisplayQty:0.##}×₹{x.DisplayRate:0.##}"))));
                }
                else _batchNote = "Earliest-expiry stock is selected when you save — this total is an estimate and may differ by a paisa.";
            }
            else _batchNote = null;
        }
        else _batchNote = null;
        RefreshHints(active);
        RefreshStockHint();
    }

    /// <summary>
    /// With a balance due, the customer line shows the balance moving forward, e.g. "₹1,200.00 →
    /// ₹1,500.00" for a due of 300. A named customer paying in full sees only the current balance,
    /// and the system customer gets no line. The tax hint is for the current row and needs a
    /// positive rate.
    /// </summary>
    private void RefreshHints(List<Line> active)
    {
        // + balance due: how this bill sits against the customer's
        // account, appended forward from the balance they walked in with.
        var party = SelectedParty;
        _balanceLine = party == null || party.IsSystem || BalanceDue <= 0.005m
            ? (party is { IsSystem: false } ? $"{party.Name} · {UiLocalizer.TranslateHtmlCaption("Balance · बाकी")} ₹{_partyBalance:N2} · {UiLocalizer.TranslateHtmlCaption("Cash bill · नकद बिल")}" : null)
            : $"{party.Name} · {UiLocalizer.TranslateHtmlCaption("Balance · बाकी")} ₹{_partyBalance:N2} → ₹{_partyBalance + BalanceDue:N2} · {UiLocalizer.TranslateHtmlCaption("After this bill · इस बिल के बाद")}";
        var sel = _cur >= 0 && _cur < _lines.Count ? _lines[_cur] : null;
        if (sel == null || sel.Rate <= 0) { _taxHint = null; return; }
        if (Composition)
        {
            _taxHint = sel.Item.ItemName + ": No output GST is charged for this document.";
            return;
        }
        if (!_slabs.TryGetValue(sel.Item.TaxSlabId, out var slab)) { _taxHint = null; return; }
        // The hint uses IGST plus cess as the full rate, however the tax is split. Rate 100 at 18
        // with no cess, exclusive of GST, reads "₹100 + ₹18 GST = ₹118".
        var roundedGst = slab.IgstRate + slab.CessRate;
        _taxHint = sel.Item.SalePriceTaxMode == SalePriceTaxMode.Inclusive
            ? $"{sel.Item.ItemName}: ₹{sel.Rate:0.##} total · GST included · कुल में GST शामिल"
            : $"{sel.Item.ItemName}: ₹{sel.Rate:0.##} + ₹{Rounding.Money(sel.Rate*roundedGst/100):0.##} GST = ₹{Rounding.Money(sel.Rate*(100+roundedGst)/100):0.##}";
    }

    /// <summary>Stock of the current line's item before and after this bill,
    /// flagged when the bill takes more than is in stock.</summary>
    private void RefreshStockHint()
    {
        var sel = _cur >= 0 && _cur < _lines.Count ? _lines[_cur] : null;
        if (sel == null || sel.Item.IsService) { _stockHint = null; _stockShort = false; return; }
        var item = sel.Item;
        // Every row of the item counts in base units, pack and loose rows together, and negative
        // quantities count as zero. Stock 20 against 25 taken gives after = -5, which is flagged
        // as short by 5.
        var taken = _lines.Where(l => l.Item.Id == item.Id).Sum(l => Math.Max(0, BaseQty(l)));
        var after = item.CurrentStockQty - taken;
        var unit = item.PrimaryUnit?.Symbol ?? "";
        var before = item.UnitsPerPack > 1 && !string.IsNullOrWhiteSpace(item.PackName)
            ? PackConversionService.StockText(item.CurrentStockQty, item.UnitsPerPack, item.PackName, unit) : $"{item.CurrentStockQty:0.##} {unit}";
        var remaining = after >= 0 && item.UnitsPerPack > 1 && !string.IsNullOrWhiteSpace(item.PackName)
            ? PackConversionService.StockText(after, item.UnitsPerPack, item.PackName, unit) : $"{after:0.##} {unit}";
        _stockShort = after < 0;
        _stockHint = after < 0 ? $"⚠ {item.ItemName}: short by {-after:0.##} {unit} · स्टॉक कम ({before} → {remaining})" : $"{item.ItemName}: stock {before} → {remaining}";
    }

    /// <summary>
    /// Passes at once when nothing is left due, when there is no customer, or when the customer has
    /// neither a limit nor a term. For example, a limit of 5,000 with 4,800 owed and 300 due warns
    /// at 5,100, and the clerk confirms through the browser's confirm dialog.
    /// </summary>
    private async Task<bool> CreditCheckPassed()
    {
        var party = SelectedParty;
        if (BalanceDue <= 0.005m || party == null || (party.CreditLimit <= 0 && party.CreditDays <= 0)) return true;
        var outstanding = Settlements.OutstandingOfParty(party.Id);
        var warnings = new List<string>();
        if (party.CreditLimit > 0 && _partyBalance + BalanceDue > party.CreditLimit)
            warnings.Add($"Credit limit ₹{party.CreditLimit:N0}; after this bill ₹{_partyBalance + BalanceDue:N2} will be due.");
        if (party.CreditDays > 0 && outstanding.OrderByDescending(r => r.DaysOld).FirstOrDefault() is { } oldest && oldest.DaysOld > party.CreditDays)
            warnings.Add($"Bill {oldest.Number} is {oldest.DaysOld} days old; allowed {party.CreditDays} days.");
        if (warnings.Count == 0) return true;
        return await JS.InvokeAsync<bool>("confirm", $"{party.Name} — udhaar warning\n\n{string.Join("\n", warnings)}\n\nContinue with this bill?");
    }

    /// <summary>
    /// The guards run in order and each one stops at the first problem, focusing the field at
    /// fault. A second call while saving is ignored. Save then repeats the checks that matter,
    /// because ConfirmZeroPrice and the keyboard shortcuts arrive here too.
    /// </summary>
    private Task RequestSave(AfterSave afterSave)
    {
        if (_saving) return Task.CompletedTask;
        if (SelectedParty == null) { _notify = "Choose a customer first."; return Task.CompletedTask; }
        // A blank quantity is not caught here. Only typed values of zero or below are, and a bill
        // made only of blank rows is refused by the next check.
        var zeroQtyIndex = _lines.FindIndex(InvalidPositiveQty);
        if (zeroQtyIndex >= 0) { _notify = "Quantity must be more than zero. · मात्रा शून्य से अधिक रखें।"; _focusAfterRender = $"qty-{zeroQtyIndex}"; return Task.CompletedTask; }
        if (_lines.All(l => l.Qty <= 0)) { _notify = "Add at least one item."; return Task.CompletedTask; }
        if (EntryBlocked()) return Task.CompletedTask;
        if (_lines.Any(InvalidWholeQty)) { _notify = "Medicine quantity must be a whole number. · दवाई की मात्रा पूरी संख्या में रखें।"; _focusAfterRender = $"qty-{_lines.FindIndex(InvalidWholeQty)}"; return Task.CompletedTask; }
        // The amount received must lie between zero and the grand total, with half a paisa of
        // slack above the total.
        if (_paidNow < 0 || _paidNow > _grand + 0.005m) { _notify = "Received now must be between zero and the bill total. · अभी मिली रकम शून्य और बिल के कुल के बीच रखें।"; _focusAfterRender = "paidNow"; return Task.CompletedTask; }
        if (CashShort is { } cashShort)
        {
            _notify = $"Cash given is {Money(cashShort)} less than the amount received. Correct the cash given, or enter the cash given as the amount received and keep the rest as balance due.";
            _focusAfterRender = "cashTendered";
            return Task.CompletedTask;
        }
        // The system customer can only take a bill paid in full.
        if (SelectedParty.IsSystem && BalanceDue > 0.005m) { _notify = "Choose a named customer to keep a balance due. · बाकी रखने के लिए ग्राहक का नाम चुनें।"; _focusAfterRender = "counterParty"; return Task.CompletedTask; }
        // A zero rate on a line that would be saved is almost always a slip —
        // a product forgotten at a shelf, or a rate field cleared in haste.
        // One confirmation per save, never per line; cleared once the bill
        // saves or the editor resets.
        if (!_zeroAcknowledged)
        {
            var zeroLines = _lines.Where(l => l.Qty > 0 && l.Rate <= 0)
                .Select(l => $"{l.Item.ItemName} — Qty {l.QtyText}").ToList();
            if (zeroLines.Count > 0)
            {
                _zeroLines = zeroLines;
                _pendingAfterSave = afterSave;
                _showZeroConfirm = true;
                return Task.CompletedTask;
            }
        }
        return Save(afterSave);
    }

    /// <summary>
    /// Sets the acknowledgement and re-enters RequestSave, so every guard runs again before saving.
    /// </summary>
    private Task ConfirmZeroPrice()
    {
        _showZeroConfirm = false;
        _zeroAcknowledged = true;
        return RequestSave(_pendingAfterSave);
    }

    private void CancelZeroPrice() => _showZeroConfirm = false;

    /// <summary>
    /// Turns each row into an invoice input in its own unit. A positive typed rate is flagged as a
    /// manual override, and the row index goes along as ClientLineId so preview lines can be
    /// matched back. A pharmacy bill with an OPD fee above half a paisa also gets one line of
    /// quantity 1 at that fee.
    /// </summary>
    private List<InvoiceLineInput> BuildInputs(IEnumerable<Line> src)
    {
        var result = src.Select(l =>
        {
            var input = PackUnitService.ToInput(l.Item, l.Qty, l.Rate, 0, l.LooseMode);
            input.PriceSource = l.Typed && l.Rate > 0 ? SaleRateSource.Manual : SaleRateSource.AutomaticSuggestion;
            input.ClientLineId = _lines.IndexOf(l);
            if (IsSerialItem(l.Item)) input.Serials = l.Serials.Select(n => new SerialPieceInput(n)).ToList();
            return input;
        }).ToList();
        // OPD/consultation charge: a flat line through the OPD fee item.
        if (IsPharma && _opdFee > 0.005m)
        {
            _opdItemId ??= Data.OpdFeeItemId();
            result.Add(new InvoiceLineInput { ItemId = _opdItemId.Value, Quantity = 1m, Rate = _opdFee, PriceSource = SaleRateSource.Manual });
        }
        return result;
    }

    /// <summary>
    /// Re-checks the customer, the rows, unpicked serials, held entry errors, whole quantities and
    /// the credit warning. Only then does it set _saving and send the request. _saving is cleared
    /// in finally on every path, including the early returns inside the try.
    /// </summary>
    private async Task Save(AfterSave afterSave)
    {
        if (_saving) return;
        if (SelectedParty == null) { _notify = "Choose a customer first."; return; }
        var src = _lines.Where(l => l.Qty > 0).ToList();
        if (src.Count == 0) { _notify = "Add at least one item."; return; }
        // Makes the first row still owed a serial number current and names what it needs.
        if (UnpickedSerialLine() is var unpicked && unpicked >= 0) { _cur = unpicked; _notify = UnpickedSerialText(_lines[unpicked]); return; }
        if (EntryBlocked()) return;
        if (src.Any(InvalidWholeQty)) { _notify = "Medicine quantity must be a whole number. · दवाई की मात्रा पूरी संख्या में रखें।"; return; }
        if (!await CreditCheckPassed()) return;
        _saving = true;
        try
        {
            // The request carries split legs only in split mode and an account only when one is
            // offered. It also carries the last preview signature, so the service can compare the
            // plan it is about to commit with the one the screen showed.
            var req = new SalesInvoiceRequest { PartyId=_partyId, InvoiceDate=_date, IsCredit=_credit, BillDiscount=_billDiscount, PaymentMode=_mode, CustomerPhone=string.IsNullOrWhiteSpace(_customerPhone)?null:_customerPhone.Trim(), PaidNowAmount=_paidNow, PaymentParts=_splitMode ? _paymentParts.Select(p => new PaymentPartInput { PaymentMode = p.PaymentMode, Amount = p.Amount }).ToList() : null, ExpectedPlanSignature=_planSignature,
                              PaymentAccountId = _acctChoice.Offered ? _acctId : null, Lines=BuildInputs(src) };
            var result = Invoices.CreateSalesInvoice(req);
            // A missing batch MRP opens the admin dialog and keeps this exact request. An expired
            // batch may open the correction dialog. Any other error is shown, and the row it names
            // is selected.
            if (!result.Success)
            {
                // Admin-only escape hatch: a line with no MRP on the batch.
                if (result.Error?.Contains("Batch MRP is missing", StringComparison.OrdinalIgnoreCase) == true)
                { _mrpOverrideMsg = result.Error; _pendingSaleReq = req; _pendingAfterSave = afterSave; _showMrpOverride = true; return; }
                if (OfferExpiryFix(req)) return;
                _notify = result.Error;
                FocusMrpLine(result.Error); // Name the line, don't just put the banner on
                return;
            }
            FinishSale(result.Value!, afterSave);
        }
        catch (Exception ex) { _notify = Common.UiErrorReporter.Report(ex, "Could not save"); }
        finally { _saving = false; }
    }

    /// <summary>If the save failure is an expired batch the bill would have to
    /// go out from, open the correction dialog instead of dead-ending.
    /// Only for users who may edit batch expiry.</summary>
    private bool OfferExpiryFix(SalesInvoiceRequest req)
    {
        if (!Session.Can("BatchExpiry", PermissionAction.Edit)) return false;
        try
        {
            if (Invoices.DiagnoseSaleFailure(req) is not { } diagnosis) return false;
            _expiryFix = Batches.ExpiredBatchesOnBill([diagnosis.ItemId], req.InvoiceDate)
                .Where(b => diagnosis.ExpiredBatchIds.Contains(b.BatchId)).ToList();
        }
        catch { _expiryFix = new(); }
        return _expiryFix.Count > 0;
    }

    private void CloseExpiryFix() => _expiryFix = new();

    /// <summary>The batch is corrected: close the dialog and ask the clerk to
    /// save again, so Save runs its own checks afresh — a second failure must
    /// be shown, not assumed fixed.</summary>
    private void ExpiryCorrected(ExpiredBatchOnBill batch)
    {
        _expiryFix = new();
        _notify = $"✓ {batch.ItemName} batch {batch.BatchNumber} expiry updated — " +
                  "press Save again to bill · अब दोबारा सेव करें";
    }

    /// <summary>
    /// The saved bill is marked Printing whenever a print was asked for, until OnPrintOutcome
    /// reports back. With no print chosen, the host is asked for the sales-invoice message instead.
    /// The screen is reset either way.
    /// </summary>
    private void FinishSale(SalesInvoice inv, AfterSave afterSave)
    {
        _lastSaved = new SavedBill(inv.Id, inv.InvoiceNumber, inv.GrandTotal,
                                   afterSave is AfterSave.A4 or AfterSave.Thermal or AfterSave.PrintOnce);
        _todayCount++;
        if (afterSave == AfterSave.Preview) Host?.RequestView(inv.Id);
        else if (afterSave == AfterSave.A4) Host?.RequestPrintA4(inv.Id);
        else if (afterSave == AfterSave.Thermal) Host?.RequestPrintThermal(inv.Id);
        else if (afterSave == AfterSave.PrintOnce)
        {
            if (_print.Paper == BillPrintPreference.Thermal) Host?.RequestPrintThermalOnce(inv.Id);
            else Host?.RequestPrintA4Once(inv.Id);
        }
        else Host?.RequestTransactionMessage(WhatsAppDocumentType.SalesInvoice, inv.Id);
        Reset();
    }

    /// <summary>
    /// The role name must match exactly.
    /// </summary>
    private bool IsAdmin => Session.CurrentUser?.Role?.Name == "Admin";

    private void CancelMrpOverride()
    {
        _showMrpOverride = false;
        _pendingSaleReq = null;
    }

    /// <summary>
    /// Closing the dialog comes first, then the role is checked again. The kept request is resent
    /// with the missing-MRP flag and a fixed reason. The kept request is dropped whatever the
    /// outcome.
    /// </summary>
    private void ConfirmMrpOverride()
    {
        _showMrpOverride = false;
        if (!IsAdmin || _pendingSaleReq == null) { _pendingSaleReq = null; return; }
        _pendingSaleReq.AllowMissingBatchMrp = true;
        _pendingSaleReq.MissingMrpOverrideReason = "Batch MRP not available — admin authorised at till";
        try
        {
            var result = Invoices.CreateSalesInvoice(_pendingSaleReq);
            if (!result.Success) { _notify = result.Error; return; }
            FinishSale(result.Value!, _pendingAfterSave);
        }
        catch (Exception ex) { _notify = Common.UiErrorReporter.Report(ex, "Could not save"); }
        finally { _pendingSaleReq = null; }
    }

    /// <summary>Select the line that couldn't be billed safely instead
    /// of leaving the clerk to hunt for it. Only the named phrase matches, so
    /// an unrelated error (PIN, settlement day, stock) stays exactly where
    /// it was.</summary>
    private void FocusMrpLine(string error)
    {
        if (!error.Contains("printed MRP", StringComparison.OrdinalIgnoreCase)) return;
        for (var i = 0; i < _lines.Count; i++)
            if (error.Contains(_lines[i].Item.ItemName, StringComparison.OrdinalIgnoreCase)) { _cur = i; return; }
    }

    /// <summary>
    /// Clears every per-bill field, but keeps the selected customer and re-reads its phone and
    /// balance. The accounts are reloaded and the date moves to today, which matters for a till
    /// left open past midnight. Recalc then rebuilds the empty totals.
    /// </summary>
    private void Reset()
    {
        _lines.Clear();
        _batchCache.Clear();
        _zeroAcknowledged = false;
        _showZeroConfirm = false;
        _showMrpOverride = false;
        _pendingSaleReq = null;
        _billDiscount = 0; _opdFee = DefaultOpd; _cur = 0; _search = ""; _matches = new(); _sel = -1;
        _credit = false;
        _mode = PaymentMode.Cash; _paidNow = 0; _paidNowDirty = false; _tendered = null;
        _splitMode = false;
        _showSplitPayment = false; _paymentParts.Clear();
        _customerPhone = SelectedParty?.Phone ?? ""; _dueCache.Clear(); _date = DateTime.Today;
        // The next default must reflect the accounts as they stand now.
        LoadBillAccounts();
        RefreshPartyBalance();
        Recalc();
        _focusAfterRender = "itemSearch";
        SyncDirty();
    }
    /// <summary>Into which account the bill's UPI leg will land — null when
    /// the account has no ledger link, or none is chosen yet.</summary>
    private string? UpiInto =>
        (_acctChoice.Accounts.FirstOrDefault(a => a.Id == _acctId) ?? _acctChoice.Default) is { LedgerSyncId: not null } acct
            ? acct.DisplayName : null;

    /// <summary>
    /// In split mode any UPI leg counts. Otherwise the bill must be in UPI mode and not on credit.
    /// </summary>
    private bool UsesUpi => _splitMode ? _paymentParts.Any(p => p.PaymentMode == PaymentMode.Upi) : !_credit && _mode == PaymentMode.Upi;

    /// <summary>
    /// The default account is preselected only when a choice is offered.
    /// </summary>
    private void LoadBillAccounts()
    {
        _acctChoice = BillAccounts.Choice();
        _acctId = _acctChoice.Offered ? _acctChoice.Default?.Id : null;
    }

    /// <summary>
    /// Asks for confirmation only when rows exist, since rows are all that HasUnsavedChanges
    /// checks.
    /// </summary>
    private async Task NewBill(bool confirm)
    {
        if (confirm && HasUnsavedChanges && !await JS.InvokeAsync<bool>("confirm", "Clear this unsaved bill and start a new one?\nयह बिल हटाकर नया शुरू करें?"))
            return;
        Reset();
    }

    private Task FocusItem() => JS.InvokeVoidAsync("dalrovioFocus", "itemSearch").AsTask();
    private Task FocusDiscount() => JS.InvokeVoidAsync("dalrovioFocus", "billDiscount").AsTask();

    private bool CanConvertPack => _cur >= 0 && _cur < _lines.Count && IsPackItem(_lines[_cur].Item);

    private void ConvertPack()
    {
        if (!CanConvertPack) return;
        SetLooseMode(_lines[_cur], _cur, !_lines[_cur].LooseMode);
    }

    /// <summary>
    /// Switching needs a pack item, a real change of mode, and a whole quantity above zero. The
    /// rate goes through the base unit: with a factor of 10 in pack mode and 1 in loose mode, a
    /// pack rate of 50 becomes a base rate of 5 and so a loose rate of 5. The quantity number is
    /// left unchanged.
    /// </summary>
    private void SetLooseMode(Line line, int index, bool loose)
    {
        if (!IsPackItem(line.Item) || line.LooseMode == loose) return;
        if (line.Qty <= 0 || line.Qty != Math.Truncate(line.Qty))
        {
            _notify = "Enter a whole quantity before changing pack/loose mode. · पहले पूरी मात्रा लिखें।";
            _focusAfterRender = $"qty-{index}";
            return;
        }
        var oldFactor = DisplayFactor(line);
        var canonicalRate = PackUnitService.RoundRate(line.Rate / oldFactor);
        line.LooseMode = loose;
        line.Rate = PackUnitService.RoundRate(canonicalRate * DisplayFactor(line));
        line.RateText = Num(line.Rate);
        // The last suggestion is carried across the unit switch as well, so the comparison in
        // UpdateRate still tells a typed rate from a suggested one.
        line.LastSuggested = WholesalePricingService.SuggestionAfterUnitSwitch(
            line.Typed, line.LastSuggested, line.Rate, oldFactor, DisplayFactor(line));
        line.Note = null;
        _notify = line.LooseMode
            ? $"Loose sale: quantity and rate are per {DisplayUnit(line)}. · खुली दवा की मात्रा और भाव।"
            : $"Pack sale: quantity is {DisplayUnit(line)} and the rate is for one full pack. · पूरे पैक का भाव।";
        _cur = index;
        Recalc();
        _focusAfterRender = $"qty-{index}";
        SyncDirty();
    }

    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    /// <summary>
    /// The serial picker takes all keys while it is open, and shortcuts come next. Arrows and Enter
    /// then drive the suggestions when they are shown. They move the current row only when no input
    /// is being edited.
    /// </summary>
    private async Task OnKey(KeyboardEventArgs e)
    {
        if (_serialLine is not null) return; // the Pick panel owns the keyboard
        if (await _shortcuts.HandleAsync(e)) return;
        if (_searchFocused && _matches.Count > 0)
        {
            switch (e.Key)
            {
                case "ArrowDown": _sel = Math.Min(_matches.Count - 1, _sel + 1); await ScrollItemSuggestion(); return;
                case "ArrowUp": _sel = Math.Max(0, _sel - 1); await ScrollItemSuggestion(); return;
                case "Enter": if (_sel >= 0) AddItem(_matches[_sel]); return;
                case "Escape": _search = ""; _matches = new(); _sel = -1; return;
            }
        }
        if (_searchFocused) return;
        // Arrow keys move the selected line; in edit mode (an input has
        // focus) they must reach the input's own caret instead.
        if (_editingCell) return;
        // Moving down past the last row stays on it. On an empty bill, ArrowDown gives
        // Math.Min(-1, 1) = -1, which readers treat as no row.
        switch (e.Key) { case "ArrowDown": _cur = Math.Min(_lines.Count - 1, _cur + 1); break; case "ArrowUp": _cur = Math.Max(0, _cur - 1); break; }
        // Only the hints follow the moved row; the stock hint is refreshed by Recalc alone.
        RefreshHints(_lines.Where(l => l.Qty > 0).ToList());
    }

    /// <summary>
    /// Handles keys inside the search box, which stops propagation. Enter with no matches offers
    /// the typed text as a new item when that is allowed.
    /// </summary>
    private async Task OnItemSearchKey(KeyboardEventArgs e)
    {
        if (await _shortcuts.HandleAsync(e)) return;
        if (_matches.Count == 0)
        {
            if (e.Key == "Enter" && CanCreateFromSearch) OpenNewItem();
            return;
        }
        switch (e.Key)
        {
            case "ArrowDown": _sel = Math.Min(_matches.Count - 1, _sel + 1); await ScrollItemSuggestion(); break;
            case "ArrowUp": _sel = Math.Max(0, _sel - 1); await ScrollItemSuggestion(); break;
            case "Enter": if (_sel < 0) break; AddItem(_matches[_sel]); break;
            case "Escape": _search = ""; _matches = new(); _sel = -1; break;
        }
    }

    /// <summary>
    /// Renders first so the highlight class is on the new suggestion, then asks the client to
    /// scroll it into view.
    /// </summary>
    private async Task ScrollItemSuggestion()
    {
        await InvokeAsync(StateHasChanged);
        await JS.InvokeVoidAsync("dalrovioScrollNearest", $"counterItemSuggestion-{_sel}");
    }

    /// <summary>
    /// Uses Indian digit grouping, so 123456.5 shows as "₹1,23,456.50".
    /// </summary>
    private static string Money(decimal d) => "₹" + d.ToString("N2", CultureInfo.GetCultureInfo("en-IN"));
    /// <summary>
    /// Zero shows as an empty string so the placeholders appear, and 2.50 shows as "2.5".
    /// </summary>
    private static string Num(decimal d) => d == 0 ? "" : d.ToString("0.##");
    private static decimal Dec(ChangeEventArgs e) => Parse(e.Value?.ToString());
    /// <summary>
    /// Parsing follows the current culture. Text that does not parse reads as 0.
    /// </summary>
    private static decimal Parse(string? s) => decimal.TryParse(s, out var d) ? d : 0;
    /// <summary>
    /// A blank quantity is not counted as invalid here. Only a typed value of zero or below is.
    /// </summary>
    private static bool InvalidPositiveQty(Line line) =>
        !string.IsNullOrWhiteSpace(line.QtyText) && line.Qty <= 0;
    /// <summary>
    /// Pack-mode rows are always whole, since part of a pack cannot be sold. Loose and non-pack
    /// rows follow the quantity rules for the item and business type, with Retail used when no
    /// company is set.
    /// </summary>
    private bool RequiresWholeQuantity(Line line) =>
        line.LooseMode || !IsPackItem(line.Item)
            ? QuantityUnitRules.RequiresWholeQuantity(line.Item, Session.CurrentCompany?.BusinessType ?? BusinessType.Retail)
            : true;
    private bool InvalidWholeQty(Line line) =>
        RequiresWholeQuantity(line) && line.Qty != Math.Truncate(line.Qty);
    private bool InvalidQty(Line line) => InvalidPositiveQty(line) || InvalidWholeQty(line);
    /// <summary>
    /// One bill row. The typed text and the accepted number are kept apart, so a rejected entry
    /// stays visible while Qty and Rate keep their last valid values.
    /// </summary>
    private sealed class Line
    {
        public required Item Item { get; init; }
        /// <summary>
        /// A new row starts at Qty 1. Serial rows set 0 explicitly, because their quantity follows
        /// the numbers picked.
        /// </summary>
        public decimal Qty { get; set; } = 1;
        public string QtyText { get; set; } = "1";
        public string RateText { get; set; } = "";
        public decimal Rate { get; set; }
        /// <summary>
        /// The rate suggested most recently. UpdateRate compares the typed rate with it to decide
        /// whether the row is manual.
        /// </summary>
        public decimal? LastSuggested { get; set; }
        /// <summary>
        /// When true, ApplyRate keeps the clerk's positive rate and only adds a note, and
        /// BuildInputs flags the price as a manual override.
        /// </summary>
        public bool Typed { get; set; }
        /// <summary>
        /// LineTotal is after the row's share of the bill discount. ShownTotal adds that share back
        /// for display and for the Subtotal.
        /// </summary>
        public decimal LineTotal { get; set; }
        public decimal ShownTotal { get; set; }
        public string? Note { get; set; }
        public bool LooseMode { get; set; }
        public List<string> Serials { get; set; } = new();
        /// <summary>
        /// Held limit errors keyed by "Qty" or "Rate". EntryBlocked turns a key into an element id,
        /// so the keys must match the input id prefixes.
        /// </summary>
        public Dictionary<string, string> EntryErrors { get; } = new();
    }

    /// <summary>Facts of the bill just saved, kept so it can still be printed
    /// or shared after the screen is cleared for the next customer.</summary>
    private sealed record SavedBill(int Id, string Number, decimal Total, bool Printing, bool Printed = false, string? PrintedOn = null);

    /// <summary>
    /// The action after a save. The values with a print also mark the saved bill as Printing in
    /// FinishSale.
    /// </summary>
    private enum AfterSave
    {
        None = 0,
        Preview = 1,
        A4 = 2,
        Thermal = 3,
        PrintOnce = 4,
    }

    private static bool IsPackItem(Item item) => PackUnitService.HasPack(item);
    /// <summary>
    /// Reads the item's batches once per bill and drops those already expired today. The service's
    /// order is kept, and callers treat the first row as the batch that goes out first.
    /// </summary>
    private List<(string BatchNumber, DateTime? Expiry, decimal Mrp)> BatchesFor(int itemId)
    {
        if (!_batchCache.TryGetValue(itemId, out var rows))
        {
            rows = Batches.BatchesOf(itemId)
                .Where(b => !BatchRules.IsExpired(b.ExpiryDate, DateTime.Today))
                .Select(b => (b.BatchNumber, b.ExpiryDate, Mrp: b.Mrp)).ToList();
            _batchCache[itemId] = rows;
        }
        return rows;
    }

    /// <summary>
    /// Shown only when the quantity must be whole and the item tracks batches. It names the first
    /// batch and its expiry as MM/yy, and counts the others.
    /// </summary>
    private string? BatchLinePreview(Line line)
    {
        if (!WholeQuantity || !line.Item.TrackBatches) return null;
        var rows = BatchesFor(line.Item.Id);
        if (rows.Count == 0) return "no batch in stock · कोई बैच नहीं";
        var next = rows[0];
        var expiry = next.Expiry?.ToString("MM/yy", CultureInfo.InvariantCulture) ?? "no expiry";
        var more = rows.Count > 1 ? $" · {rows.Count} batches available" : "";
        return $"Batch {next.BatchNumber} · exp {expiry}{more}";
    }

    private string? BatchLinePreviewTitle(Line line)
    {
        if (!WholeQuantity || !line.Item.TrackBatches) return null;
        var rows = BatchesFor(line.Item.Id);
        if (rows.Count == 0) return "No unexpired batch is currently available.";
        var detail = string.Join("\n", rows.Select((b, index) =>
            $"{(index == 0 ? "Used first — earliest expiry" : $"Next {index}")}: {b.BatchNumber} · expiry {b.Expiry?.ToString("MM/yy", CultureInfo.InvariantCulture) ?? "not set"}"));
        return "Available batches — earliest expiry is used first:\n" + detail;
    }

    /// <summary>
    /// Applies only to items priced as MRP minus a percent. The first batch's MRP wins when it is
    /// positive, then the item's own MRP, and otherwise there is none. An empty batch list yields a
    /// default tuple with an MRP of 0, so it falls through to the item.
    /// </summary>
    private decimal? ApplicableMrp(Line line)
    {
        if (line.Item.SalePriceMethod != SalePriceMethod.MrpDiscount) return null;
        // The batch on the shelf wins over the item's fallback.
        if (line.Item.TrackBatches)
        {
            var batch = BatchesFor(line.Item.Id).FirstOrDefault();
            if (batch.Mrp > 0) return batch.Mrp;
        }
        return line.Item.Mrp > 0 ? line.Item.Mrp : null;
    }
    /// <summary>
    /// For example, a pack row shows "Unit Strip · 10 tab/Strip", followed by the rack when one is
    /// set.
    /// </summary>
    private string? CompactMeta(Line line)
    {
        var parts = new List<string>();
        if (IsPackItem(line.Item)) parts.Add($"Unit {DisplayUnit(line)} · {line.Item.UnitsPerPack:0.##} {line.Item.PrimaryUnit?.Symbol ?? "unit"}/{line.Item.PackName}");
        if (!string.IsNullOrWhiteSpace(line.Item.RackLocation)) parts.Add("Rack " + line.Item.RackLocation);
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    private decimal DisplayFactor(Line line) => PackUnitService.DisplayFactor(line.Item, line.LooseMode);
    private string DisplayUnit(Line line) => PackUnitService.DisplayUnit(line.Item, line.LooseMode);
    /// <summary>
    /// Pack items start in loose mode, so a search pick or a scan adds single units by default.
    /// </summary>
    private bool DefaultLooseMode(Item item) { return IsPackItem(item); }
    /// <summary>
    /// Purchase cost shows only when the user turned it on and may view account reports.
    /// </summary>
    private void LoadCostSetting()
    {
        _showCost = SidebarPreferenceStore.Load(Session.CurrentUser?.Username).ShowPurchaseCost
            && Session.Can("AccountsReports", PermissionAction.View);
    }

    /// <summary>
    /// The setting is read again on every search, so a change in preferences takes effect without
    /// reopening the page. A failed read is reported and clears the hints.
    /// </summary>
    private void RefreshCosts(IReadOnlyList<Item> items)
    {
        LoadCostSetting();
        if (!_showCost || items.Count == 0)
        {
            _costs = new Dictionary<int, ItemCostHint>();
            return;
        }
        try { _costs = CostHints.For(items.Select(i => i.Id).ToList(), _date); }
        catch (Exception ex) { _costs = new Dictionary<int, ItemCostHint>(); Common.UiErrorReporter.Report(ex, "Purchase cost hint"); }
    }

    /// <summary>
    /// Costs are converted to the unit the item is listed in. A range reads "Cost ₹10.00–12.00 /
    /// Strip", while a single last cost reads "Last cost ₹10.00 / Strip".
    /// </summary>
    private string? CostText(Item item)
    {
        if (!_showCost || !_costs.TryGetValue(item.Id, out var hint)) return null;
        var loose = DefaultLooseMode(item);
        var low = PackUnitService.ToDisplayRate(item, hint.Low, loose);
        var high = PackUnitService.ToDisplayRate(item, hint.High, loose);
        var amount = hint.IsRange ? Money(low) + "–" + high.ToString("N2", CultureInfo.GetCultureInfo("en-IN")) : Money(low);
        return $"{(hint.IsLast ? "Last cost" : "Cost")} {amount} / {DisplayUnit(item)}";
    }

    private string DisplayUnit(Item item) => PackUnitService.DisplayUnit(item, DefaultLooseMode(item));
    /// <summary>
    /// BaseQty and BaseRate undo the display factor: with a factor of 10, Qty 2 at a rate of 50
    /// becomes 20 base units at 5.
    /// </summary>
    private decimal BaseQty(Line line) => line.Qty * DisplayFactor(line);
    private decimal BaseRate(Line line) => PackUnitService.RoundRate(line.Rate / DisplayFactor(line));
    private decimal DisplaySaleRate(Item item) => PackUnitService.ToDisplayRate(item, item.SaleRate, DefaultLooseMode(item));
    private decimal DisplayMrp(Item item) => PackUnitService.ToDisplayRate(item, item.Mrp, DefaultLooseMode(item));

    /// <summary>
    /// Shows the same base rate in the other unit, so a loose row also shows the pack price and a
    /// pack row shows the per-unit price.
    /// </summary>
    private string? AlternateRateText(Line line)
    {
        if (!IsPackItem(line.Item)) return null;
        var alternateLoose = !line.LooseMode;
        var alternate = PackUnitService.ToDisplayRate(line.Item, BaseRate(line), alternateLoose);
        return PackUnitService.DisplayUnit(line.Item, alternateLoose) + " " + Money(alternate);
    }

    private string LineMath(Line line) => $"{line.Qty:0.##} × {Money(line.Rate)}";
    /// <summary>
    /// Only batch-tracked items are queried. On failure, every item falls back to plain system
    /// stock and the error is reported.
    /// </summary>
    private void RefreshAvailability(IEnumerable<Item> items)
    {
        var ids = items.Where(i => i.TrackBatches).Select(i => i.Id).Distinct().ToList();
        try { _availability = Batches.AvailabilityFor(ids, DateTime.Today, 1m); }
        catch (Exception ex) { _availability = new Dictionary<int, SellableStock>(); _notify = Common.UiErrorReporter.Report(ex, "Could not read batch availability"); }
    }

    /// <summary>
    /// For a batch item with expired stock it shows the sellable and expired amounts apart. All
    /// other items show system stock, broken into packs and loose units for pack items.
    /// </summary>
    private string DisplayStock(Item item)
    {
        // Pharma: show the sellable split, so a single-batch item with
        // expired stock can't show "Stock 12" while the save refuses it.
        if (item.TrackBatches && _availability.TryGetValue(item.Id, out var sa))
        {
            if (sa.AllExpired) return "0 sellable · " + StockUnits(item, sa.Expired) + " expired — check batch expiry";
            if (sa.HasExpired) return StockUnits(item, sa.Sellable) + " sellable · " + StockUnits(item, sa.Expired) + " expired";
        }

        return IsPackItem(item)
            ? PackConversionService.StockText(item.CurrentStockQty, item.UnitsPerPack, item.PackName, item.PrimaryUnit?.Symbol ?? "unit")
            : item.CurrentStockQty.ToString("0.##");
    }

    private string StockUnits(Item item, decimal qty) => IsPackItem(item)
        ? PackConversionService.StockText(qty, item.UnitsPerPack, item.PackName, item.PrimaryUnit?.Symbol ?? "unit")
        : $"{qty:0.##} {item.PrimaryUnit?.Symbol}".TrimEnd();

    /// <summary>
    /// Only rows count as unsaved work; a customer choice, discount or payment alone is not.
    /// </summary>
    private bool HasUnsavedChanges => _lines.Count > 0;

    private void SyncDirty() => Host?.SetDirty(HasUnsavedChanges);

    /// <summary>
    /// Undoes the host subscriptions and releases this page's wedge claim. The detach is wrapped
    /// because the document may already be gone during teardown. The callback handle is disposed
    /// last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Host != null) Host.ReloadRequested -= OnHostReload;
        if (Host != null) Host.PrintOutcome -= OnPrintOutcome;
        // Release this page's wedge claim, so a page opened seconds later
        // sees a free wedge.
        try { await JS.InvokeVoidAsync("dalrovioBarcodeWedge.detach", _barcodeOwner); }
        catch { /* document already torn down */ }
        _barcodeSelf?.Dispose();
    }
}
