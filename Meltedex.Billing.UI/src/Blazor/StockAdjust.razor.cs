/*
 * Runs a stock-correction form in which the user searches for a stockable item, then enters one of
 * several inputs: a counted total, a signed change, a pack-and-loose count, a new batch, or
 * scanned serial pieces. Each input path comes down to one signed base-unit quantity, _delta,
 * which the preview, the validation and the save all read. Save sends that quantity to the stock
 * service by the batch, serial or plain route. For a regular GST company reducing stock for a
 * qualifying reason, Save then asks the ITC service for a reversal and shows its amount. The
 * host's dirty flag is updated after every edit, and a successful save clears the form but leaves
 * the result messages on screen.
 */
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
/// The markup is built by hand in BuildRenderTree, and all form state lives in private fields.
/// Event callbacks created with this component as receiver change those fields, and Blazor
/// re-renders after each one.
/// </summary>
public class StockAdjust : ComponentBase
{
    /// <summary>
    /// These are set by dependency injection before OnInitialized runs; the null! initialisers only
    /// quiet nullable warnings.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private ItcReversalService Itc { get; set; } = null!;
    [Inject] private SerialService Serials { get; set; } = null!;
    [Inject] private StockService Stock { get; set; } = null!;
    [Inject] private MasterDataService Data { get; set; } = null!;
    /// <summary>
    /// Supplies an optional preset adjustment at start-up and receives the unsaved-changes flag.
    /// Every use is null-conditional, so the page also works with no host.
    /// </summary>
    [Parameter] public BlazorHostBridge? Host { get; set; }
    /// <summary>
    /// Captured during render and focused on the first render, so the root div's keydown handler
    /// receives keys before the user clicks anything.
    /// </summary>
    private ElementReference _root;
    /// <summary>
    /// Configured in BuildShortcuts and drawn by the HtmlShortcutBar; OnKey hands every key to it
    /// before the page's own list navigation.
    /// </summary>
    private readonly HtmlShortcutCoach _shortcuts = new();
    private List<Item> _matches = new();
    /// <summary>
    /// The highlighted row in _matches, or -1 when the list is empty. Every method that replaces
    /// _matches also resets this index, so it never points past the list.
    /// </summary>
    private int _sel = -1;
    /// <summary>
    /// Null means no item is chosen. The whole form below the search box renders only when it is
    /// set, and Save refuses to run without it.
    /// </summary>
    private Item? _item;
    private string _search = "";
    /// <summary>
    /// The signed change in base units that every input path computes: positive adds stock,
    /// negative removes it. For a new batch it holds the whole quantity found rather than a
    /// difference.
    /// </summary>
    private decimal _delta;
    /// <summary>
    /// Raw texts are kept as typed so the boxes show exactly what was entered. SetCount and
    /// SetDelta rewrite each other's text so the counted box and the change box stay consistent.
    /// </summary>
    private string _countText = "";
    private string _deltaText = "";
    private string _packCountText = "";
    private string _looseCountText = "";
    /// <summary>
    /// _reason is the free text saved with the adjustment. _reasonEnum is the coded reason: it
    /// takes a chip's code when the text equals that chip's label, and Other for anything else.
    /// </summary>
    private string? _reason;
    private StockAdjustmentReason _reasonEnum = StockAdjustmentReason.Other;
    /// <summary>
    /// A single error or instruction line. Pick and Reset clear it, and a failed save or search
    /// sets it.
    /// </summary>
    private string? _notify;
    private string? _okMsg;   // last adjustment, shown after the form resets so the owner can confirm

    // Tappable reasons and the code each one records.
    private static readonly (StockAdjustmentReason reason, string label)[] ReasonChips =
    {
        (StockAdjustmentReason.PhysicalCount, "Physical count · गिनती"),
        (StockAdjustmentReason.Breakage,      "Breakage / damage · टूट-फूट"),
        (StockAdjustmentReason.Expiry,        "Expired · एक्सपायरी"),
        (StockAdjustmentReason.Theft,         "Theft / loss · चोरी"),
        (StockAdjustmentReason.WriteOff,      "Written off · राइट-ऑफ़"),
        (StockAdjustmentReason.SampleOrGift,  "Sample / gift · सैंपल"),
        (StockAdjustmentReason.Correction,    "Correction · सुधार")
    };
    private string? _itcWarn;    // ITC reversal note for the last reduction — the amount, or why it couldn't be worked out
    /// <summary>
    /// Set on focus and cleared on blur; OnKey uses it to apply arrow and Enter keys to the
    /// suggestion list only while the search box has focus.
    /// </summary>
    private bool _searchFocused;
    /// <summary>
    /// True only while Save runs. It blocks a second save and tells the shortcut coach it is busy.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Set when a preset chooses the item and reason but not the quantity, so the first render
    /// moves focus to the counted-quantity box instead of the search box.
    /// </summary>
    private bool _prefilledItemOnly;
    /// <summary>
    /// A permission check. It decides whether the new-batch cost is prefilled and shown as a
    /// placeholder; without it the cost starts at 0 and Save demands a typed cost above zero.
    /// </summary>
    private bool CanSeeStockCost => Session.Can("AccountsReports", PermissionAction.View);

    // Gift billed as a taxable supply (GST charged on it) — then no ITC reversal is due.
    private bool _scheduleI;
    /// <summary>
    /// Copied from the item's TrackBatches in Pick. When true, every adjustment goes to one batch
    /// and never to the item total.
    /// </summary>
    private bool _isBatch;
    private List<ItemBatch> _batches = new();
    /// <summary>
    /// 0 stands for the "new batch" option; any other value is the Id of a row in _batches.
    /// </summary>
    private int _batchId;
    /// <summary>
    /// New-batch details. Cost and MRP are held per display unit (per pack for pack items) and
    /// converted by BasePrice only at save time.
    /// </summary>
    private string? _newBatchNo;
    private DateTime? _newBatchExpiry;
    private decimal _newBatchMrp;
    private decimal _newBatchCost;
    private string Unit => _item?.PrimaryUnit?.Symbol ?? "";
    /// <summary>
    /// Falls back to the base-unit symbol for items without a pack, so price labels always name
    /// some unit; the null-forgiving access is reached only after IsPack has confirmed a pack.
    /// </summary>
    private string PackUnit => IsPack ? _item!.PackName! : Unit;
    private bool IsPack => PackUnitService.HasPack(_item);
    /// <summary>Quantity of the item or selected batch now — batch-specific, so the counted box
    /// starts from the right number.</summary>
    private decimal CurrentQty => _isBatch
        ? (_batchId == 0 ? 0m : _batches.FirstOrDefault(b => b.Id == _batchId)?.Quantity ?? 0m)
        : _item?.CurrentStockQty ?? 0m;

    // Only a reduction of existing stock (not a new batch) can reverse ITC.
    private bool IsReduction => (!_isBatch || _batchId != 0) && _delta < 0;

    /// <summary>True for a registered regular taxpayer — a stock change can reverse a credit only then.</summary>
    private bool CanClaimItc => Session.CurrentCompany?.GstScheme == GstScheme.Regular;
    /// <summary>True when the page has an unsaved selection, quantity, or written reason.</summary>
    private bool HasUnsavedChanges => _item is not null || _delta != 0m || !string.IsNullOrWhiteSpace(_reason);

    /// <summary>
    /// The sequence numbers are fixed literals because Blazor's diffing matches frames by source
    /// position. Rows rendered in a loop reuse the same numbers on each pass. Sections render in
    /// order: title bar, message bands, search, item form, reason, shortcut bar, and finally the
    /// serial panel outside the app div.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app cb");
        // tabindex 0 lets the div itself take focus, and the keydown handler on it also catches
        // keys that bubble up from the inputs inside.
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddElementReferenceCapture(4, r => _root = r);

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bar");
        builder.AddMarkupContent(7, "<h1>Stock Adjustment <span class=\"hi\" style=\"color:var(--dim);font-weight:500;font-size:14px\">स्टॉक सुधार</span></h1> <span class=\"sp\"></span> ");
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", "tbtn");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        builder.AddMarkupContent(11, "◐");
        builder.CloseElement();
        builder.CloseElement();

        // The three message bands are independent. Reset clears _notify, but _okMsg and _itcWarn
        // survive so the outcome of the last save stays visible on the fresh form.
        if (_notify is not null)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "notify");
            builder.AddContent(14, _notify);
            builder.CloseElement();
        }
        if (_okMsg is not null)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "notify");
            builder.AddAttribute(17, "style", "background:var(--ok)");
            builder.AddContent(18, _okMsg);
            builder.CloseElement();
        }
        if (_itcWarn is not null)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "notify");
            builder.AddAttribute(21, "style", "background:var(--warn-bg);color:var(--warn)");
            builder.AddContent(22, _itcWarn);
            builder.CloseElement();
        }

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "pv");
        builder.AddMarkupContent(25, "<p class=\"lead\">Fix an item's stock to match the shelf. Enter the counted quantity (or a +/- change);\n      the difference is recorded with your reason. Bills and returns are the normal way stock moves — use\n      this only for corrections, breakage, or a physical count.</p> ");

        // Item search with its drop-down list
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "cbfind pcombo");
        builder.AddAttribute(28, "style", "padding:0 0 12px;position:relative");
        builder.OpenElement(29, "input");
        builder.AddAttribute(30, "id", "itemSearch");
        builder.AddAttribute(31, "data-guard-typing");
        builder.AddAttribute(32, "placeholder", "Click to pick from the list, or type a name / code (Ctrl+F)");
        builder.AddAttribute(33, "value", _search);
        builder.AddAttribute(34, "autocomplete", "off");
        // Every keystroke stores the text and reruns Match, so the list tracks the box as the user
        // types.
        builder.AddAttribute(35, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _search = e.Value?.ToString() ?? string.Empty;
            Match();
        }));
        builder.AddAttribute(36, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, OnSearchFocus));
        // Losing focus empties the list, which closes the dropdown because it renders only while
        // _matches has rows.
        builder.AddAttribute(37, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () =>
        {
            _searchFocused = false;
            _matches = new();
            _sel = -1;
        }));
        builder.CloseElement();
        builder.AddMarkupContent(38, " ");
        builder.AddMarkupContent(39, "<span class=\"combochev\">▾</span>");
        // Suggestion rows render only while _matches has entries. The chevron beside the box is
        // plain markup with no handler.
        if (_matches.Count > 0)
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "sugg");
            for (int i = 0; i < _matches.Count; i++)
            {
                var match = _matches[i];
                // A per-iteration copy: the for-loop variable is shared across iterations in C#,
                // so a lambda capturing i directly would see its final value.
                int index = i;
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "sg " + (index == _sel ? "on" : ""));
                // Uses mousedown because it fires before the input's blur. The onblur handler
                // empties _matches, so a click event would arrive after the row had gone.
                builder.AddAttribute(44, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(match)));
                builder.OpenElement(45, "span");
                builder.AddAttribute(46, "class", "sn");
                builder.AddAttribute(47, "data-i18n-business-data");
                builder.AddContent(48, match.ItemName);
                builder.CloseElement();
                builder.AddMarkupContent(49, " ");
                builder.OpenElement(50, "span");
                builder.AddAttribute(51, "class", "smeta");
                builder.AddAttribute(52, "data-i18n-business-data");
                builder.AddContent(53, "Stock ");
                builder.AddContent(54, StockDisplay(match, match.CurrentStockQty));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_item is not null)
        {
            if (_isBatch)
            {
                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "class", "field");
                builder.AddMarkupContent(57, "<label>Batch <span class=\"req\">*</span> <span class=\"hint\">— adjust one batch so the batch total stays true</span></label> ");
                builder.OpenElement(58, "select");
                // The option values are batch Ids plus "0", so int.Parse on the selected value
                // always receives an integer string.
                builder.AddAttribute(59, "value", _batchId);
                builder.AddAttribute(60, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                {
                    _batchId = int.Parse(e.Value!.ToString()!);
                    // Counts and new-batch fields are cleared because they were typed against the
                    // previously selected batch's quantity.
                    OnBatchChange();
                }));
                foreach (var batch in _batches)
                {
                    builder.OpenElement(61, "option");
                    builder.AddAttribute(62, "value", batch.Id);
                    builder.AddContent(63, batch.BatchNumber);
                    builder.AddContent(64, batch.ExpiryDate is null ? "" : $" · exp {batch.ExpiryDate:MM/yy}");
                    builder.AddMarkupContent(65, " · ");
                    builder.AddContent(66, StockDisplay(_item, batch.Quantity));
                    builder.CloseElement();
                }
                // This option's value matches the _batchId sentinel 0, which switches the form to
                // the new-batch layout.
                builder.OpenElement(67, "option");
                builder.AddAttribute(68, "value", "0");
                builder.AddMarkupContent(69, "＋ New batch — extra stock found");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            if (_isBatch && _batchId == 0)
            {
                // New batch: number, expiry, cost, MRP and the quantity found
                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "two");
                builder.OpenElement(72, "div");
                builder.AddAttribute(73, "class", "field");
                builder.AddMarkupContent(74, "<label>New batch number <span class=\"req\">*</span></label> ");
                builder.OpenElement(75, "input");
                builder.AddAttribute(76, "value", _newBatchNo);
                builder.AddAttribute(77, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                {
                    _newBatchNo = e.Value?.ToString();
                    SyncDirty();
                }));
                builder.AddAttribute(78, "placeholder", "e.g. B240701");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(79, " ");
                builder.OpenElement(80, "div");
                builder.AddAttribute(81, "class", "field");
                builder.AddMarkupContent(82, "<label>Expiry</label> ");
                builder.OpenComponent<DateBox>(83);
                builder.AddComponentParameter(84, "Optional", true);
                // The date is passed as yyyy-MM-dd text; text that will not parse sets the expiry
                // back to null, because the field is optional.
                builder.AddComponentParameter(85, "Value", _newBatchExpiry?.ToString("yyyy-MM-dd"));
                builder.AddComponentParameter(86, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                {
                    _newBatchExpiry = DateTime.TryParse(e.Value?.ToString(), out var date) ? date : null;
                    SyncDirty();
                }));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(87, " ");

                builder.OpenElement(88, "div");
                builder.AddAttribute(89, "class", "two");
                builder.OpenElement(90, "div");
                builder.AddAttribute(91, "class", "field");
                builder.OpenElement(92, "label");
                builder.AddContent(93, "Purchase cost / ");
                builder.AddContent(94, PackUnit);
                builder.AddContent(95, " ");
                builder.AddMarkupContent(96, "<span class=\"req\">*</span> ");
                builder.AddMarkupContent(97, "<span class=\"hint\">— used for stock value, not MRP</span>");
                builder.CloseElement();
                builder.AddMarkupContent(98, " ");
                builder.OpenElement(99, "input");
                builder.AddAttribute(100, "class", "amt");
                builder.AddAttribute(101, "inputmode", "decimal");
                builder.AddAttribute(102, "data-min", "0");
                builder.AddAttribute(103, "data-decimals", "4");
                // A zero cost shows an empty box so the placeholder stays visible. The placeholder
                // shows the purchase rate per pack only to users allowed to see cost.
                builder.AddAttribute(104, "value", _newBatchCost == 0m ? "" : _newBatchCost.ToString("0.##"));
                builder.AddAttribute(105, "placeholder", CanSeeStockCost ? DisplayPrice(_item.PurchaseRate).ToString("0.##") : "");
                builder.AddAttribute(106, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                {
                    _newBatchCost = ParseDec(e.Value?.ToString());
                    SyncDirty();
                }));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(107, " ");
                builder.OpenElement(108, "div");
                builder.AddAttribute(109, "class", "field");
                builder.OpenElement(110, "label");
                builder.AddContent(111, "MRP / ");
                builder.AddContent(112, PackUnit);
                builder.CloseElement();
                builder.AddMarkupContent(113, " ");
                builder.OpenElement(114, "input");
                builder.AddAttribute(115, "class", "amt");
                builder.AddAttribute(116, "inputmode", "decimal");
                builder.AddAttribute(117, "data-min", "0");
                builder.AddAttribute(118, "data-decimals", "4");
                builder.AddAttribute(119, "value", _newBatchMrp == 0m ? "" : _newBatchMrp.ToString("0.##"));
                builder.AddAttribute(120, "placeholder", DisplayPrice(_item.Mrp).ToString("0.##"));
                builder.AddAttribute(121, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                {
                    _newBatchMrp = ParseDec(e.Value?.ToString());
                    SyncDirty();
                }));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Pack items count a new batch as full packs plus loose units. Passing newBatch
                // true makes RecalculatePackCount store the total found as _delta, not a
                // difference.
                if (IsPack)
                {
                    builder.OpenElement(122, "div");
                    builder.AddAttribute(123, "class", "two");
                    builder.OpenElement(124, "div");
                    builder.AddAttribute(125, "class", "field");
                    builder.OpenElement(126, "label");
                    builder.AddContent(127, "Full ");
                    builder.AddContent(128, PackUnit);
                    builder.AddContent(129, " found ");
                    builder.AddMarkupContent(130, "<span class=\"req\">*</span>");
                    builder.CloseElement();
                    builder.AddMarkupContent(131, " ");
                    builder.OpenElement(132, "input");
                    builder.AddAttribute(133, "class", "amt");
                    builder.AddAttribute(134, "type", "number");
                    builder.AddAttribute(135, "min", "0");
                    builder.AddAttribute(136, "step", "1");
                    builder.AddAttribute(137, "inputmode", "numeric");
                    builder.AddAttribute(138, "value", _packCountText);
                    builder.AddAttribute(139, "placeholder", "0");
                    builder.AddAttribute(140, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetPackCount(e.Value?.ToString(), true)));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(141, " ");
                    builder.OpenElement(142, "div");
                    builder.AddAttribute(143, "class", "field");
                    builder.OpenElement(144, "label");
                    builder.AddContent(145, "Loose ");
                    builder.AddContent(146, Unit);
                    builder.AddContent(147, " found");
                    builder.CloseElement();
                    builder.AddMarkupContent(148, " ");
                    builder.OpenElement(149, "input");
                    builder.AddAttribute(150, "class", "amt");
                    builder.AddAttribute(151, "type", "number");
                    builder.AddAttribute(152, "min", "0");
                    builder.AddAttribute(153, "step", "1");
                    builder.AddAttribute(154, "inputmode", "numeric");
                    builder.AddAttribute(155, "value", _looseCountText);
                    builder.AddAttribute(156, "placeholder", "0");
                    builder.AddAttribute(157, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetLooseCount(e.Value?.ToString(), true)));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(158, "div");
                    builder.AddAttribute(159, "class", "field");
                    builder.AddMarkupContent(160, "<label>Quantity found <span class=\"req\">*</span></label> ");
                    builder.OpenElement(161, "input");
                    builder.AddAttribute(162, "class", "amt");
                    builder.AddAttribute(163, "inputmode", "decimal");
                    builder.AddAttribute(164, "data-min", "0");
                    builder.AddAttribute(165, "data-decimals", "3");
                    builder.AddAttribute(166, "value", _countText);
                    builder.AddAttribute(167, "placeholder", "0");
                    // For a new batch the typed number is itself the delta. Text that will not
                    // parse gives 0, which Save rejects with a prompt.
                    builder.AddAttribute(168, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetNewBatchQty(e.Value?.ToString())));
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            else
            {
                // Existing item or batch: what it is, what it holds now, and the count or change
                builder.OpenElement(169, "div");
                builder.AddAttribute(170, "class", "flow");
                builder.OpenElement(171, "div");
                builder.AddAttribute(172, "class", "box");
                builder.OpenElement(173, "div");
                builder.AddAttribute(174, "class", "cap");
                builder.AddContent(175, _isBatch ? "Batch" : "Item");
                builder.CloseElement();
                builder.OpenElement(176, "div");
                builder.AddAttribute(177, "class", "who");
                builder.AddAttribute(178, "data-i18n-business-data");
                // Shows the selected batch's number when batches are tracked, otherwise the item
                // name; a missing batch shows blank.
                builder.AddContent(179, _isBatch
                    ? _batches.FirstOrDefault(b => b.Id == _batchId)?.BatchNumber ?? ""
                    : _item.ItemName);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(180, " ");
                builder.AddMarkupContent(181, "<div class=\"arrow\">→</div> ");
                builder.OpenElement(182, "div");
                builder.AddAttribute(183, "class", "box");
                builder.AddAttribute(184, "style", "text-align:right");
                builder.AddMarkupContent(185, "<div class=\"cap\">Stock now</div> ");
                builder.OpenElement(186, "div");
                builder.AddAttribute(187, "class", "who");
                builder.AddContent(188, StockDisplay(_item, CurrentQty));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Serial items have no quantity box. Two buttons open the panel in Inward or Pick
                // mode, and each button replaces the piece word with a signed count once its list
                // has pieces.
                if (IsSerial)
                {
                    builder.OpenElement(189, "div");
                    builder.AddAttribute(190, "class", "two");
                    builder.OpenElement(191, "button");
                    builder.AddAttribute(192, "type", "button");
                    builder.AddAttribute(193, "id", "stockFoundPieces");
                    builder.AddAttribute(194, "class", "serialline " + (_foundPieces.Count > 0 ? "ready" : ""));
                    builder.AddAttribute(195, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenFound));
                    builder.AddMarkupContent(196, "<span class=\"sl-ic\">＋</span> ");
                    builder.OpenElement(197, "span");
                    builder.AddAttribute(198, "class", "sl-txt");
                    builder.OpenElement(199, "b");
                    builder.AddContent(200, _foundPieces.Count > 0 ? $"+{_foundPieces.Count}" : PieceWords);
                    builder.AddMarkupContent(201, " · ");
                    builder.AddContent(202, UiLocalizer.Bilingual("Serial_FoundInShop", null));
                    builder.CloseElement();
                    builder.AddMarkupContent(203, " ");
                    builder.OpenElement(204, "small");
                    builder.AddContent(205, UiLocalizer.Bilingual("Serial_ScanEach", null));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(206, " ");
                    builder.OpenElement(207, "button");
                    builder.AddAttribute(208, "type", "button");
                    builder.AddAttribute(209, "id", "stockRemovePieces");
                    builder.AddAttribute(210, "class", "serialline " + (_removePieces.Count > 0 ? "ready" : ""));
                    builder.AddAttribute(211, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenRemove));
                    builder.AddMarkupContent(212, "<span class=\"sl-ic\">−</span> ");
                    builder.OpenElement(213, "span");
                    builder.AddAttribute(214, "class", "sl-txt");
                    builder.OpenElement(215, "b");
                    builder.AddContent(216, _removePieces.Count > 0 ? $"−{_removePieces.Count}" : PieceWords);
                    builder.AddMarkupContent(217, " · ");
                    builder.AddContent(218, UiLocalizer.Bilingual("Serial_ToRemove", null));
                    builder.CloseElement();
                    builder.AddMarkupContent(219, " ");
                    builder.OpenElement(220, "small");
                    builder.AddContent(221, UiLocalizer.Bilingual("Serial_LostDamaged", null));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else if (IsPack)
                {
                    builder.OpenElement(222, "div");
                    builder.AddAttribute(223, "class", "two");
                    builder.OpenElement(224, "div");
                    builder.AddAttribute(225, "class", "field");
                    builder.OpenElement(226, "label");
                    builder.AddContent(227, "Full ");
                    builder.AddContent(228, PackUnit);
                    builder.AddContent(229, " counted");
                    builder.CloseElement();
                    builder.AddMarkupContent(230, " ");
                    builder.OpenElement(231, "input");
                    builder.AddAttribute(232, "class", "amt");
                    builder.AddAttribute(233, "type", "number");
                    builder.AddAttribute(234, "min", "0");
                    builder.AddAttribute(235, "step", "1");
                    builder.AddAttribute(236, "inputmode", "numeric");
                    builder.AddAttribute(237, "value", _packCountText);
                    builder.AddAttribute(238, "placeholder", WholePacks(CurrentQty).ToString("0"));
                    builder.AddAttribute(239, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetPackCount(e.Value?.ToString(), false)));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(240, " ");
                    builder.OpenElement(241, "div");
                    builder.AddAttribute(242, "class", "field");
                    builder.OpenElement(243, "label");
                    builder.AddContent(244, "Loose ");
                    builder.AddContent(245, Unit);
                    builder.AddContent(246, " counted");
                    builder.CloseElement();
                    builder.AddMarkupContent(247, " ");
                    builder.OpenElement(248, "input");
                    builder.AddAttribute(249, "class", "amt");
                    builder.AddAttribute(250, "type", "number");
                    builder.AddAttribute(251, "min", "0");
                    builder.AddAttribute(252, "step", "1");
                    builder.AddAttribute(253, "inputmode", "numeric");
                    builder.AddAttribute(254, "value", _looseCountText);
                    builder.AddAttribute(255, "placeholder", LooseUnits(CurrentQty).ToString("0"));
                    builder.AddAttribute(256, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetLooseCount(e.Value?.ToString(), false)));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    // Plain items get a counted-total box and a signed-change box. Typing in
                    // either rewrites the other through SetCount or SetDelta.
                    builder.OpenElement(257, "div");
                    builder.AddAttribute(258, "class", "two");
                    builder.OpenElement(259, "div");
                    builder.AddAttribute(260, "class", "field");
                    builder.AddMarkupContent(261, "<label>Counted quantity (new total)</label> ");
                    builder.OpenElement(262, "input");
                    builder.AddAttribute(263, "id", "stockCountedQty");
                    builder.AddAttribute(264, "class", "amt");
                    builder.AddAttribute(265, "inputmode", "decimal");
                    builder.AddAttribute(266, "data-min", "0");
                    builder.AddAttribute(267, "data-decimals", "3");
                    builder.AddAttribute(268, "value", _countText);
                    builder.AddAttribute(269, "placeholder", CurrentQty.ToString("0.##"));
                    builder.AddAttribute(270, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetCount(e.Value?.ToString())));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(271, " ");
                    builder.OpenElement(272, "div");
                    builder.AddAttribute(273, "class", "field");
                    builder.AddMarkupContent(274, "<label>Change (+ / −)</label> ");
                    builder.OpenElement(275, "input");
                    builder.AddAttribute(276, "id", "stockDelta");
                    builder.AddAttribute(277, "class", "amt");
                    builder.AddAttribute(278, "inputmode", "decimal");
                    builder.AddAttribute(279, "data-allow-negative", "true");
                    builder.AddAttribute(280, "data-decimals", "3");
                    builder.AddAttribute(281, "value", _deltaText);
                    builder.AddAttribute(282, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetDelta(e.Value?.ToString())));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(283, "div");
                builder.AddAttribute(284, "class", "field");
                builder.OpenElement(285, "label");
                builder.AddContent(286, "New ");
                builder.AddContent(287, _isBatch ? "batch" : "stock");
                builder.AddContent(288, " after adjustment");
                builder.CloseElement();
                builder.AddMarkupContent(289, " ");
                builder.OpenElement(290, "input");
                // A read-only preview of CurrentQty plus _delta; for example, 12 in stock with a
                // change of −2 shows 10.
                builder.AddAttribute(291, "value", StockDisplay(_item, CurrentQty + _delta));
                builder.AddAttribute(292, "disabled");
                builder.CloseElement();
                builder.CloseElement();
            }

            // Reason: a chip or the owner's own words
            builder.OpenElement(293, "div");
            builder.AddAttribute(294, "class", "field");
            builder.AddMarkupContent(295, "<label>Reason <span class=\"req\">*</span></label> ");
            builder.OpenElement(296, "div");
            builder.AddAttribute(297, "class", "reasons");
            foreach (var (reason, label) in ReasonChips)
            {
                builder.OpenElement(298, "button");
                builder.AddAttribute(299, "type", "button");
                // A chip is highlighted only when _reason equals its label exactly, so editing the
                // text by hand turns the highlight off.
                builder.AddAttribute(300, "class", "rchip " + (_reason == label ? "on" : ""));
                builder.AddAttribute(301, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickReason(reason, label)));
                builder.AddContent(302, label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(303, " ");
            builder.OpenElement(304, "input");
            builder.AddAttribute(305, "value", _reason);
            builder.AddAttribute(306, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnReasonTyped(e.Value?.ToString())));
            builder.AddAttribute(307, "placeholder", "…tap a reason above, or write your own");
            builder.CloseElement();
            builder.CloseElement();

            // Shown only for a gift reason that reduces existing stock, because only a reduction
            // reaches the ITC step in Save. PickReason clears the flag when another reason is
            // chosen.
            if (_reasonEnum == StockAdjustmentReason.SampleOrGift && IsReduction)
            {
                builder.OpenElement(308, "label");
                builder.AddAttribute(309, "class", "chkline");
                builder.AddAttribute(310, "style", "display:flex;gap:8px;align-items:flex-start;font-size:13px;color:var(--dim);margin:0 0 4px;cursor:pointer");
                builder.OpenElement(311, "input");
                builder.AddAttribute(312, "type", "checkbox");
                builder.AddAttribute(313, "checked", _scheduleI);
                builder.AddAttribute(314, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                {
                    // A checkbox change event carries a bool as its value; a missing value counts
                    // as unchecked.
                    _scheduleI = (bool)(e.Value ?? false);
                    SyncDirty();
                }));
                builder.AddAttribute(315, "style", "margin-top:2px");
                builder.CloseElement();
                builder.AddMarkupContent(316, " ");
                builder.AddMarkupContent(317, "<span>This gift is billed as a taxable supply (GST charged on it) — then no ITC reversal is due.</span>");
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(318, " ");

        builder.OpenComponent<HtmlShortcutBar>(319);
        builder.AddComponentParameter(320, "Coach", _shortcuts);
        // Re-renders after a shortcut runs, because actions such as Save change fields outside any
        // DOM event on this component.
        builder.AddComponentParameter(321, "OnInvoked", EventCallback.Factory.Create(this, StateHasChanged));
        builder.CloseComponent();
        builder.CloseElement();

        // Rendered only while a panel mode is set and an item is chosen. Both piece lists are
        // handed over as the same objects the page holds, and every change the panel reports runs
        // PiecesChanged to recount them.
        if (_panel is { } mode && _item is not null)
        {
            builder.OpenComponent<SerialPanel>(322);
            builder.AddComponentParameter(323, "Mode", mode);
            builder.AddComponentParameter(324, "ItemName", _item.ItemName);
            builder.AddComponentParameter(325, "Tracking", _item.SerialTracking);
            builder.AddComponentParameter(326, "Context", mode == SerialPanel.SerialPanelMode.Inward ? "found in the shop" : "to remove");
            builder.AddComponentParameter(327, "Pieces", _foundPieces);
            builder.AddComponentParameter(328, "PiecesChanged", EventCallback.Factory.Create(this, PiecesChanged));
            builder.AddComponentParameter(329, "AskSecondImei", _item.AskSecondImei);
            builder.AddComponentParameter(330, "ProductBarcode", _item.Barcode);
            // Lets the panel ask the serial service whether a scanned number has a problem
            // arriving for this item; the returned text describes the problem.
            builder.AddComponentParameter(331, "CheckArriving", new Func<string, string>(n => Serials.ArrivalProblem(_item.Id, n)));
            builder.AddComponentParameter(332, "Available", _panelStock);
            builder.AddComponentParameter(333, "Picked", _removePieces);
            builder.AddComponentParameter(334, "PickedChanged", EventCallback.Factory.Create(this, PiecesChanged));
            // Closing only hides the panel. The lists are kept, so the buttons still show their
            // counts and Save can use them.
            builder.AddComponentParameter(335, "OnClose", EventCallback.Factory.Create(this, () => { _panel = null; }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Shortcuts are registered before the preset is applied, so they exist from the first render
    /// whether or not a preset is present.
    /// </summary>
    protected override void OnInitialized()
    {
        BuildShortcuts();
        ApplyInitialStockAdjustment();
    }

    /// <summary>
    /// Applies an adjustment requested by the host, such as removing an expired batch. It selects
    /// the item, then the batch, then the reason, and optionally fills a clear-to-zero quantity.
    /// Nothing is posted; the user still has to save.
    /// </summary>
    private void ApplyInitialStockAdjustment()
    {
        var preset = Host?.InitialStockAdjustment;
        if (preset is null) return;
        // Reloads the item by Id, because the preset may be stale; a missing item or a service
        // stops with a notice and leaves the form empty.
        var item = Data.GetItem(preset.ItemId);
        if (item is null || item.IsService)
        {
            _notify = "The selected stock item is no longer available. · चुना हुआ माल उपलब्ध नहीं है।";
            return;
        }
        // Pick selects the first batch and resets all counts, so the preset batch and quantity
        // must be applied after it.
        Pick(item);
        if (_isBatch && preset.BatchId is int batchId)
        {
            // The preset batch must still appear in the batches offered for adjustment; if it does
            // not, the method stops with the first batch selected and no reason set.
            if (_batches.All(b => b.Id != batchId))
            {
                _notify = "The selected batch no longer has stock. Refresh the expiry report. · बैच में अब स्टॉक नहीं है।";
                return;
            }
            _batchId = batchId;
        }
        // When no chip has the preset reason, FirstOrDefault returns the default tuple, whose
        // label is null, so the Expired text is used as the label.
        var selectedReason = ReasonChips.FirstOrDefault(x => x.reason == preset.Reason);
        PickReason(selectedReason.reason, selectedReason.label ?? "Expired · एक्सपायरी");
        // Without ClearStock only the item and reason are prefilled, and the first render moves
        // focus to the counted-quantity box.
        if (!preset.ClearStock)
        {
            _prefilledItemOnly = true;
            return;
        }

        // Clearing stock sets the count to zero and the delta to the negative of the current
        // quantity; for example, a batch holding 7 gets a delta of −7 and a delta text of "-7".
        _countText = "0";
        if (IsPack)
        {
            _packCountText = "0";
            _looseCountText = "0";
        }
        _delta = -CurrentQty;
        _deltaText = _delta == 0m ? "" : _delta.ToString("0.##;-0.##");
        _notify = "Review the quantity, then save to remove this expired stock. Nothing has posted yet. · मात्रा जाँचें, फिर सेव करें।";
        SyncDirty();
    }

    /// <summary>
    /// Save runs synchronously and is enabled only once an item is chosen. F2 and F9 are extra keys
    /// for Find and Save, and the coach is busy while _saving is set.
    /// </summary>
    private void BuildShortcuts()
    {
        _shortcuts.Busy = () => _saving;
        _shortcuts.Add("F", ctrl: true, "Find item",
            () => JS.InvokeVoidAsync("dalrovioFocus", "itemSearch").AsTask(), "🔍").Alias("F2");
        _shortcuts.Add("S", ctrl: true, "Save",
            () => { Save(); return Task.CompletedTask; }, "💾", primary: true,
            enabled: () => _item is not null).Alias("F9");
        _shortcuts.Add("N", ctrl: true, "New", NewEntry, "↺");
    }

    /// <summary>
    /// Only on the first render: focus goes to the root div so keys reach OnKey, then the page
    /// script moves focus to the counted box for a prefilled item or to the search box otherwise.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (first) { await _root.FocusAsync(); await JS.InvokeVoidAsync("dalrovioFocus", _prefilledItemOnly ? "stockCountedQty" : "itemSearch"); }
    }

    /// <summary>
    /// The chip's label becomes the editable reason text. Choosing any reason other than a gift
    /// clears the taxable-supply flag, so it cannot follow into an unrelated reason.
    /// </summary>
    private void PickReason(StockAdjustmentReason reason, string label)
    {
        _reason = label;
        _reasonEnum = reason;
        if (reason != StockAdjustmentReason.SampleOrGift) _scheduleI = false;
        SyncDirty();
    }

    private void OnReasonTyped(string? text)
    {
        _reason = text;
        // A tapped chip keeps its tag; anything else is the owner's own words.
        var match = ReasonChips.FirstOrDefault(c => string.Equals(c.label, text?.Trim(), StringComparison.OrdinalIgnoreCase));
        _reasonEnum = match.label is not null ? match.reason : StockAdjustmentReason.Other;
        SyncDirty();
    }

    /// <summary>
    /// An empty box shows a browse list, so clicking into the box works as a drop-down even before
    /// typing.
    /// </summary>
    private void OnSearchFocus()
    {
        _searchFocused = true;
        // Empty box → show the whole list to choose from
        if (_search.Trim().Length == 0) BrowseAll(); else Match();
    }

    private void BrowseAll()
    {
        try
        {
            // Asks for up to 300 items, drops services, then keeps the first 60. Any failure
            // empties the list and reports the error in the notice band instead of throwing.
            _matches = [.. Data.Items(null, true, 300).Where(i => !i.IsService).Take(60)];
        }
        catch (Exception ex)
        {
            _matches = [];
            _notify = UiErrorReporter.Report(ex, "Could not load items");
        }
        _sel = _matches.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Runs on every keystroke. Blank text falls back to the browse list, a single character asks
    /// for up to 40 matches and longer text for up to 8, and the first match is highlighted.
    /// </summary>
    private void Match()
    {
        string q = _search.Trim();
        if (q.Length == 0) { BrowseAll(); return; }
        try
        {
            // Stock adjust needs ONLY stockable items (services excluded downstream)
            _matches = Data.SearchItems(q, q.Length == 1 ? 40 : 8);
        }
        catch (Exception ex)
        {
            _matches = [];
            _notify = UiErrorReporter.Report(ex, "Search failed");
        }
        _sel = _matches.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Services can appear in the search results; this method is where they are turned away with a
    /// notice.
    /// </summary>
    private void Pick(Item m)
    {
        // Resolve the full item; the search row may be a thin match.
        var item = Data.GetItem(m.Id) ?? m;
        // The search box is cleared before the service check, so a rejected service also leaves
        // the search empty.
        _search = ""; _matches = []; _sel = -1;
        if (item.IsService)
        {
            _item = null;
            _notify = "Services have no stock to adjust.";
            return;
        }
        _item = item;
        // Every quantity text and the delta are reset because they were relative to the previous
        // item; the reason text is kept.
        _delta = 0m; _countText = ""; _deltaText = "";
        _foundPieces = new(); _removePieces = new();
        _packCountText = "";
        _looseCountText = "";
        _notify = null;
        _isBatch = item.TrackBatches;
        if (_isBatch)
        {
            // The first batch is preselected; an item with no adjustable batches starts on the
            // new-batch option (0).
            _batches = Stock.BatchesForAdjust(item.Id);
            _batchId = _batches.Count > 0 ? _batches[0].Id : 0;
            _newBatchNo = ""; _newBatchExpiry = null; _newBatchMrp = 0m;
            _newBatchCost = CanSeeStockCost ? DisplayPrice(item.PurchaseRate) : 0m;
        }
        SyncDirty();
    }

    /// <summary>
    /// Clears every quantity and new-batch field when the batch selection changes, because counts
    /// relate to one batch's stock and the new-batch details apply only to option 0.
    /// </summary>
    private void OnBatchChange()
    {
        _delta = 0m; _countText = ""; _deltaText = "";
        _packCountText = "";
        _looseCountText = "";
        _newBatchNo = ""; _newBatchExpiry = null; _newBatchMrp = 0m;
        _newBatchCost = CanSeeStockCost ? DisplayPrice(_item?.PurchaseRate ?? 0m) : 0m;
        SyncDirty();
    }
    /// <summary>
    /// Used only for a new batch without packs: the typed quantity is the delta itself, and
    /// unparseable text gives 0.
    /// </summary>
    private void SetNewBatchQty(string? s) { _countText = s ?? ""; _delta = decimal.TryParse(s, out var v) ? v : 0m; SyncDirty(); }
    /// <summary>
    /// Turns a counted total into a change. With 12 in stock, typing 10 gives a delta of −2 and a
    /// delta text of "-2"; a count equal to stock leaves the change box blank.
    /// </summary>
    private void SetCount(string? s)
    {
        _countText = s ?? "";
        _delta = decimal.TryParse(s, out var v) ? v - CurrentQty : 0m;
        _deltaText = _delta == 0m ? "" : _delta.ToString("0.##;-0.##");
        SyncDirty();
    }
    /// <summary>
    /// Turns a change into a counted total. With 12 in stock, typing 3 gives a count of 15 and −5
    /// gives 7; unparseable text clears both.
    /// </summary>
    private void SetDelta(string? s)
    {
        _deltaText = s ?? "";
        if (decimal.TryParse(s, out var v)) { _delta = v; _countText = (CurrentQty + v).ToString("0.##"); }
        else { _delta = 0m; _countText = ""; }
        SyncDirty();
    }
    private void SetPackCount(string? text, bool newBatch) { _packCountText = text ?? ""; RecalculatePackCount(newBatch); }
    private void SetLooseCount(string? text, bool newBatch) { _looseCountText = text ?? ""; RecalculatePackCount(newBatch); }
    /// <summary>
    /// Combines the pack and loose boxes into base units. With 10 per pack, 3 packs and 4 loose
    /// make 34, so 40 in stock gives a delta of −6, while a new batch stores 34 as found.
    /// </summary>
    private void RecalculatePackCount(bool newBatch)
    {
        var packs = ParseDec(_packCountText);
        var loose = ParseDec(_looseCountText);
        var counted = packs * (_item?.UnitsPerPack ?? 1m) + loose;
        _delta = newBatch ? counted : counted - CurrentQty;
        SyncDirty();
    }

    /// <summary>
    /// Validates in order: not already saving, an item chosen, a reason written, then checks that
    /// depend on the route. It saves through the batch, serial or plain route, optionally reverses
    /// ITC, then resets the form and shows a summary.
    /// </summary>
    private void Save()
    {
        if (_saving) return;
        if (_item is null) { _notify = "Choose an item first."; return; }
        if (string.IsNullOrWhiteSpace(_reason))
        {
            _notify = "A reason is required for a stock adjustment.";
            return;
        }
        _itcWarn = null;
        _saving = true;
        try
        {
            // Captured before the stock call and Reset so the ITC step uses the form's state at
            // save time. A new batch gives no batch Id, because it is not a reduction.
            bool reduction = IsReduction;
            int? reducedBatchId = _isBatch ? (_batchId == 0 ? null : _batchId) : null;
            Result<int> r;
            if (_isBatch && _batchId == 0)
            {
                // A new batch must find a positive quantity, have a number, and have a cost typed
                // by users who cannot see cost; pack counts must be whole, with loose units below
                // one pack.
                if (_delta <= 0m) { _notify = "Enter the quantity found for the new batch."; return; }
                if (string.IsNullOrWhiteSpace(_newBatchNo)) { _notify = "Enter the new batch number."; return; }
                if (!CanSeeStockCost && _newBatchCost <= 0m)
                {
                    _notify = "Ask the owner to enter the cost.";
                    return;
                }
                if (!PackCountIsValid()) { _notify = PackCountError; return; }
                // The reason and batch number are trimmed, and MRP and cost are converted from
                // per-pack entry to base-unit prices before the call.
                r = Stock.AdjustBatch(_item.Id, null, _delta, _reason!.Trim(), _newBatchNo!.Trim(), _newBatchExpiry,
                    BasePrice(_newBatchMrp), BasePrice(_newBatchCost), _reasonEnum, _scheduleI);
            }
            else if (_isBatch)
            {
                if (_delta == 0m) { _notify = "Enter the counted quantity or a change."; return; }
                if (!PackCountIsValid()) { _notify = PackCountError; return; }
                // An existing batch takes only the signed change; the batch details are passed as
                // nulls and zero prices.
                r = Stock.AdjustBatch(_item.Id, _batchId, _delta, _reason!.Trim(), null, null, 0m, 0m, _reasonEnum, _scheduleI);
            }
            else if (IsSerial)
            {
                // Serialised: found pieces are scanned in; pieces to remove are picked from stock.
                if (_delta == 0m) { _notify = "Scan the " + PieceWords.ToLowerInvariant() + " found, or pick the ones to remove."; return; }
                // Found pieces take priority. Opening one panel empties the other list, so the
                // remove list is used only when nothing was scanned in.
                r = _foundPieces.Count > 0
                    ? Stock.AdjustPieces(_item.Id, found: true, _foundPieces, _reason!.Trim())
                    : Stock.AdjustPieces(_item.Id, found: false,
                        _removePieces.Select(n => new SerialPieceInput(n)).ToList(), _reason!.Trim());
            }
            else { if (_delta == 0m) { _notify = "Enter the counted quantity or a change."; return; }
                if (!PackCountIsValid()) { _notify = PackCountError; return; }
                r = Stock.Adjust(_item.Id, _delta, _reason!.Trim(), _reasonEnum, _scheduleI); }
            // A failed save shows the service's error and leaves the form filled so the user can
            // correct it and retry.
            if (!r.Success) { _notify = r.Error; return; }

            // Runs only after the stock change has succeeded. The quantity passed is the positive
            // amount removed; for example, a delta of −3 sends 3, dated today.
            if (CanClaimItc && reduction && ItcReversalRules.RequiresReversal(_reasonEnum, _scheduleI))
            {
                var itc = Itc.CreateForAdjustment(r.Value, _item.Id, reducedBatchId,
                    -_delta, _reasonEnum, DateTime.Today, _scheduleI);
                // The stock change stays saved even when the reversal cannot be worked out; the
                // warning tells the user to report the removal.
                if (!itc.Success)
                {
                    _itcWarn = "Stock updated, but the GST credit to reverse could not be worked out: "
                             + itc.Error + " Tell your CA about this removal before filing GST.";
                }
                else if (itc.Value is { } rid)
                {
                    var proto = Itc.Find(rid);
                    if (proto is not null)
                        _itcWarn = proto.IsEstimated
                            ? $"GST credit to reverse: about ₹{proto.TotalReversal:N2} (estimated). Check it when you file GST."
                            : $"GST credit to reverse: ₹{proto.TotalReversal:N2}. Confirm it when you file GST.";
                }
            }

            // Built before Reset because Reset clears the item, delta and batch number it quotes.
            // The result reads like "✓ Stock updated: <item> −2 <unit>", with the new batch number
            // upper-cased when one was created.
            _okMsg = "✓ Stock updated: " + _item.ItemName + " " + DeltaText(_delta) + (_isBatch ? (_batchId == 0 ? " · new batch " + _newBatchNo?.Trim().ToUpperInvariant() : "") : "");
            Reset();
            return;
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not adjust"); }
        finally
        {
            _saving = false;
        }
    }

    // Serial-tracked items: pieces are scanned in or picked for removal, one by one.
    private bool IsSerial => _item is { } i && i.SerialTracking != SerialTracking.None && !i.IsService;

    /// <summary>The word used for the item's pieces in prompts and buttons.</summary>
    private string PieceWords => _item?.SerialTracking == SerialTracking.Imei ? "Phones" : "Pieces";

    /// <summary>Pieces FOUND in the shop, each scanned in.</summary>
    private List<SerialPieceInput> _foundPieces = new();
    /// <summary>Pieces to remove, picked from those in stock.</summary>
    private List<string> _removePieces = new();
    /// <summary>Which piece-scanning panel is open, when an adjustment uses pieces.</summary>
    private SerialPanel.SerialPanelMode? _panel;
    /// <summary>The pieces on the shelf, for the picker.</summary>
    private IReadOnlyList<SerialStockRow> _panelStock = Array.Empty<SerialStockRow>();

    /// <summary>
    /// Scanning found pieces empties any list of pieces to remove, so one adjustment never mixes
    /// inward and outward pieces.
    /// </summary>
    private void OpenFound()
    {
        _removePieces = new();
        _panel = SerialPanel.SerialPanelMode.Inward;
        PiecesChanged();
    }

    /// <summary>
    /// Loads the pieces currently on the shelf for the picker and drops any scanned found pieces
    /// for the same reason.
    /// </summary>
    private void OpenRemove()
    {
        if (_item is null) return;
        _foundPieces = new();
        _panelStock = Serials.InStock(_item.Id);
        _panel = SerialPanel.SerialPanelMode.Pick;
        PiecesChanged();
    }

    /// <summary>
    /// The delta counts pieces: 2 found gives +2; none found and 3 picked for removal gives −3.
    /// </summary>
    private void PiecesChanged()
    {
        _delta = _foundPieces.Count > 0 ? _foundPieces.Count : -_removePieces.Count;
        _notify = null;
        SyncDirty();
    }

    /// <summary>
    /// Returns the form to its empty state and marks the host clean. _okMsg and _itcWarn are left
    /// so the last result stays visible, and the focus call is not awaited.
    /// </summary>
    private void Reset()
    {
        _foundPieces = new();
        _removePieces = new();
        _panel = null;
        _item = null; _search = ""; _matches = []; _sel = -1; _delta = 0m; _countText = ""; _deltaText = ""; _reason = null;
        _packCountText = "";
        _looseCountText = "";
        _notify = null;
        _isBatch = false; _batches = []; _batchId = 0;
        _newBatchNo = null; _newBatchExpiry = null; _newBatchMrp = 0m; _newBatchCost = 0m;
        _reasonEnum = StockAdjustmentReason.Other;
        _scheduleI = false;
        Host?.SetDirty(false);
        _ = JS.InvokeVoidAsync("dalrovioFocus", "itemSearch");
    }

    /// <summary>
    /// Blank or unparseable text counts as 0, so empty pack or loose boxes read as zero.
    /// </summary>
    private static decimal ParseDec(string? s) => decimal.TryParse(s, out var v) ? v : 0m;
    /// <summary>
    /// Converts a base-unit rate to a per-pack rate for display, and BasePrice reverses it. At 10
    /// per pack, a base rate of 5 shows as 50, and a typed 50 saves as 5; both results pass through
    /// RoundRate.
    /// </summary>
    private decimal DisplayPrice(decimal basePrice) => IsPack
        ? PackUnitService.RoundRate(basePrice * _item!.UnitsPerPack) : basePrice;
    private decimal BasePrice(decimal displayPrice) => IsPack
        ? PackUnitService.RoundRate(displayPrice / _item!.UnitsPerPack) : displayPrice;
    /// <summary>
    /// Split a quantity into whole packs and leftover units using its absolute value; for example,
    /// 34 at 10 per pack gives 3 and 4. Items without a pack give 0 for both.
    /// </summary>
    private decimal WholePacks(decimal baseQty) => IsPack ? decimal.Floor(Math.Abs(baseQty) / _item!.UnitsPerPack) : 0m;
    private decimal LooseUnits(decimal baseQty) => IsPack ? Math.Abs(baseQty) % _item!.UnitsPerPack : 0m;

    /// <summary>
    /// Non-pack items show the number with up to two decimals and the unit symbol, trimmed when
    /// there is no symbol. Pack items get a "−" prefix for negatives and pass the magnitude to the
    /// pack formatter.
    /// </summary>
    private string StockDisplay(Item? item, decimal baseQty)
    {
        if (item is null) return "0";
        if (!PackUnitService.HasPack(item)) return $"{baseQty:0.##} {item.PrimaryUnit?.Symbol}".Trim();
        var sign = baseQty < 0 ? "−" : "";
        return sign + PackConversionService.StockText(Math.Abs(baseQty), item.UnitsPerPack,
            item.PackName, item.PrimaryUnit?.Symbol ?? "unit");
    }
    /// <summary>
    /// Adds the sign before the magnitude, so a delta of −2 reads as "−" followed by the formatted
    /// 2.
    /// </summary>
    private string DeltaText(decimal delta) => (delta >= 0 ? "+" : "−") + StockDisplay(_item, Math.Abs(delta));

    /// <summary>
    /// Always true without a pack. With a pack, both counts must be whole and non-negative and
    /// loose must stay below one pack; at 10 per pack, 3 and 4 pass, but loose 10 or 2.5 fails.
    /// Blank boxes count as 0 and pass.
    /// </summary>
    private bool PackCountIsValid() => !IsPack
        || (ParseDec(_packCountText) == decimal.Truncate(ParseDec(_packCountText))
            && ParseDec(_looseCountText) == decimal.Truncate(ParseDec(_looseCountText))
            && ParseDec(_packCountText) >= 0m && ParseDec(_looseCountText) >= 0m
            && ParseDec(_looseCountText) < _item!.UnitsPerPack);
    private string PackCountError => $"Enter whole {PackUnit} and loose {Unit}; loose quantity must be below {_item?.UnitsPerPack:0}. · पूरी संख्या लिखें।";

    /// <summary>
    /// Asks for confirmation through the browser's confirm dialog only when something is unsaved; a
    /// cancel leaves the form untouched.
    /// </summary>
    private async Task NewEntry()
    {
        if (HasUnsavedChanges && !await JS.InvokeAsync<bool>("confirm", "Clear this unsaved stock adjustment and start again?\nयह अधूरा स्टॉक सुधार हटाएँ?")) return;
        Reset();
    }
    /// <summary>
    /// Called after every state change so the host's unsaved-changes flag always matches
    /// HasUnsavedChanges.
    /// </summary>
    private void SyncDirty() => Host?.SetDirty(HasUnsavedChanges);
    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    private async Task OnKey(KeyboardEventArgs e)
    {
        // While the serial panel is open, page shortcuts and list keys are ignored so the panel
        // can take the keys.
        if (_panel is not null) return;
        if (await _shortcuts.HandleAsync(e)) return;
        if (_searchFocused && _matches.Count > 0)
        {
            switch (e.Key)
            {
                // The arrow keys move the highlight within the list without wrapping, Enter picks
                // the highlighted item, and Escape clears the box and closes the list.
                case "ArrowDown": _sel = Math.Min(_matches.Count - 1, _sel + 1); break;
                case "ArrowUp": _sel = Math.Max(0, _sel - 1); break;
                case "Enter": if (_sel >= 0) Pick(_matches[_sel]); break;
                case "Escape": _search = ""; _matches = []; _sel = -1; break;
            }
        }
    }
}
