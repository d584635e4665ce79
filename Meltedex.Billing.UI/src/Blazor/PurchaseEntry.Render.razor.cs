/*
 * Builds the purchase bill screen as a Blazor render tree. A focusable root element takes page
 * shortcuts and holds the bill header, the item search, the line table and a side panel with
 * payment, totals, save and attachments. After these come whichever dialogs the component's state
 * fields switch on. Rendering only reads state and asks helper methods for derived values such as
 * stock projections, expiry flags, margins and validation results; every change happens inside the
 * event lambdas attached here. Each lambda is wrapped by the Handle helpers so the component
 * re-renders after it runs, and most bill edits end in SyncDirty. A bill read automatically is
 * shown in a dialog as editable text lines that must be matched to master items and ticked before
 * UseAiDraft can take them into the bill.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.Services.LocalAi;

namespace Meltedex.Billing.UI.Blazor;
public partial class PurchaseEntry : ComponentBase, IDisposable
{
    /// <summary>
    /// One row of an automatically read bill. Numbers are held as the text the user sees, so a
    /// half-typed value stays exactly as typed until something parses it. Every edit made in the
    /// dialog passes the row to UnconfirmLine, so a tick is tied to the values as they were when it
    /// was given.
    /// </summary>
    private sealed partial class AiReviewLine
    {
        public string Description { get; set; } = "";
        public string HsnSac { get; set; } = "";
        public string Quantity { get; set; } = "";
        public string Rate { get; set; } = "";
        public string Discount { get; set; } = "";
        public string Cgst { get; set; } = "";
        public string Sgst { get; set; } = "";
        public string Igst { get; set; } = "";
        public string Cess { get; set; } = "";
        public string Amount { get; set; } = "";
        public string GstRate { get; set; } = "";
        public bool GstInvalid { get; set; }
        public string Batch { get; set; } = "";
        public string Expiry { get; set; } = "";
        public string Mrp { get; set; } = "";
        /// <summary>
        /// Source page the row was read from. The page tabs count a value below 1 as page 1, so
        /// rows with 0 are grouped with the first page.
        /// </summary>
        public int EvidencePage { get; set; }
        public BillQualityFlags Quality { get; set; } = BillQualityFlags.None;
        /// <summary>
        /// Text shown under the original bill image when the row is clicked, so the user can
        /// compare it with the printed line.
        /// </summary>
        public string EvidenceText { get; set; } = "";
        public bool Confirmed { get; set; }
        /// <summary>
        /// Zero means no master item is matched yet. While it is zero the tick button is disabled,
        /// the edit pencil is hidden and HSN/SAC stays an editable input instead of the locked
        /// master value.
        /// </summary>
        public int ItemId { get; set; }
        /// <summary>
        /// Text typed into the row's item search box; the candidate list under it is shown only
        /// while ItemSearchOpen is true, and blur sets it false again.
        /// </summary>
        public string ItemSearch { get; set; } = "";
        public bool ItemSearchOpen { get; set; }
        /// <summary>
        /// When true, the row shows Keep and Leave out buttons, and DecideRepeat writes the answer
        /// into Included.
        /// </summary>
        public bool SuspectedRepeat { get; set; }
        /// <summary>
        /// Null until a suspected repeat is decided. Keep sets true and Leave out sets false.
        /// </summary>
        public bool? Included { get; set; }
        /// <summary>
        /// Only an explicit false drops the row from the checked and counted totals, so an
        /// undecided row still counts: null gives true, true gives true, false gives false.
        /// </summary>
        public bool Counts => Included != false;
        /// <summary>
        /// Master items offered under the search box; an empty list shows the hint to create a new
        /// item instead.
        /// </summary>
        public List<Item> Candidates { get; set; } = [];

        /// <summary>
        /// Falls back to the HSN/SAC text when the description is blank or whitespace, e.g.
        /// Description "  " with HsnSac "1234" gives "1234".
        /// </summary>
        public string DisplaySource => string.IsNullOrWhiteSpace(Description) ? HsnSac : Description;
    }

    /// <summary>
    /// Each overload wraps a handler in an EventCallback whose receiver is this component, so
    /// Blazor re-renders the component after the handler returns, or after its task completes for
    /// the async forms. The four forms let a handler ignore or take the event argument, while every
    /// call site still names the event type T.
    /// </summary>
    private EventCallback<T> Handle<T>(Action handler) => EventCallback.Factory.Create<T>(this, handler);
    private EventCallback<T> Handle<T>(Action<T> handler) => EventCallback.Factory.Create<T>(this, handler);
    private EventCallback<T> Handle<T>(Func<Task> handler) => EventCallback.Factory.Create<T>(this, handler);
    private EventCallback<T> Handle<T>(Func<T, Task> handler) => EventCallback.Factory.Create<T>(this, handler);

    /// <summary>
    /// Sequence numbers stay fixed per source position so the renderer can match old and new frames
    /// during diffing. A frame that only sometimes appears keeps its own number instead of shifting
    /// the ones after it.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app cb purchaseapp");
        // tabindex 0 lets the root div take focus, which it needs to receive keydown events for
        // OnKey.
        builder.AddAttribute(2, "tabindex", "0");
        // Page-wide shortcuts. Key events from any child bubble up to here unless that child stops
        // propagation, as the supplier input, the item search and the quick item name input do.
        builder.AddAttribute(3, "onkeydown", Handle<KeyboardEventArgs>(OnKey));
        // The reference is filled in when the render is applied in the browser, so _root can only
        // be used from later events or after-render code.
        builder.AddElementReferenceCapture(4, element => _root = element);
        RenderTopBar(builder);
        RenderNotices(builder);
        // cbbody holds the main column (bill head, item search, lines) and then the side panel.
        // The CloseElement calls below must match this nesting exactly.
        builder.OpenElement(91, "div");
        builder.AddAttribute(92, "class", "cbbody");
        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "cbmain");
        RenderBillHead(builder);
        builder.AddMarkupContent(184, "\r\n\r\n      ");
        RenderItemSearch(builder);
        builder.AddMarkupContent(242, "\r\n\r\n      ");
        RenderLines(builder);
        builder.CloseElement();
        builder.AddMarkupContent(573, "\r\n\r\n    ");
        RenderSide(builder);
        builder.CloseElement();
        // Each dialog is driven by its own state field and renders inside the root after the body.
        // If several fields are set at once, all of those dialogs are emitted in this order.
        if (_pendingBillPreview != null)
        {
            RenderPendingBillPreview(builder);
        }
        if (_aiReview != null)
        {
            RenderAiReview(builder);
        }
        if (_showAiInbox)
        {
            RenderAiInbox(builder);
        }
        if (_showAddSupplier)
        {
            RenderAddSupplier(builder);
        }
        if (_showAddItem)
        {
            RenderAddItem(builder);
        }
        // The split editor starts from the current grand total and SplitSeed. OnApply hands the
        // chosen parts to ApplySplitPayment, and OnCancel runs CloseSplitPayment.
        if (_showSplitPayment)
        {
            builder.OpenComponent<SplitPaymentEditor>(1782);
            builder.AddComponentParameter(1783, "Total", _grand);
            builder.AddComponentParameter(1784, "InitialParts", SplitSeed);
            builder.AddComponentParameter(1785, "AllowBalance", true);
            builder.AddComponentParameter(1786, "BalanceCaption", "Balance payable · देना बाकी");
            builder.AddComponentParameter(1787, "OnApply", Handle<List<PaymentPartInput>>(ApplySplitPayment));
            builder.AddComponentParameter(1788, "OnCancel", EventCallback.Factory.Create(this, CloseSplitPayment));
            builder.CloseComponent();
        }
        // The shortcut bar is always rendered. Its OnInvoked callback calls StateHasChanged, so
        // the page redraws after a shortcut that the bar itself triggered.
        builder.OpenComponent<HtmlShortcutBar>(1789);
        builder.AddComponentParameter(1790, "Coach", _shortcuts);
        builder.AddComponentParameter(1791, "OnInvoked", EventCallback.Factory.Create(this, StateHasChanged));
        builder.CloseComponent();
        // Closes the root div. The expiry clash dialog, the expiry correction dialog and the
        // serial panel below are siblings of the root, so their key events never bubble into
        // OnKey.
        builder.CloseElement();
        // The property pattern copies the field into a non-null local for the call.
        if (_expiryClash is { } clash)
        {
            RenderExpiryClash(builder, clash);
        }
        // _expiryFix doubles as the open flag: any rows show the dialog. Cancel swaps in a new
        // empty list, which hides the dialog on the next render.
        if (_expiryFix.Count > 0)
        {
            builder.OpenComponent<ExpiryFixDialog>(1825);
            // Cast to IReadOnlyList so the value matches the type of the dialog's Rows parameter.
            builder.AddComponentParameter(1826, "Rows", (IReadOnlyList<ExpiredBatchOnBill>)_expiryFix);
            builder.AddComponentParameter(1827, "SourceScreen", "Purchase Bill");
            builder.AddComponentParameter(1828, "ReasonPlaceholder", "e.g. carton reads 03/28");
            // ExpiryCorrected receives the row the dialog reports as corrected.
            builder.AddComponentParameter(1829, "OnCorrected", Handle<ExpiredBatchOnBill>(ExpiryCorrected));
            builder.AddComponentParameter(1830, "OnCancel", EventCallback.Factory.Create(this, () => { _expiryFix = new List<ExpiredBatchOnBill>(); }));
            builder.CloseComponent();
        }
        // _serialLine is an index into _lines. The bound check keeps a stale index from throwing,
        // e.g. 3 after the bill shrinks to 2 lines, and then no panel is shown.
        if (_serialLine is int serialIndex && serialIndex < _lines.Count)
        {
            RenderSerialPanel(builder, _lines[serialIndex]);
        }
    }

    /// <summary>
    /// The title and Hindi subtitle switch to the correction wording when _correctingId is set. The
    /// whole read-bill cluster is left out during a correction, so no new automatic reading can
    /// start from there. The theme toggle is always shown.
    /// </summary>
    private void RenderTopBar(RenderTreeBuilder builder)
    {
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bar");
        builder.OpenElement(7, "h1");
        builder.AddContent(8, _correctingId is null ? "Purchase Bill" : "Correct " + _correctingNumber);
        builder.AddContent(9, " ");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "hi");
        builder.AddAttribute(12, "style", "color:var(--dim);font-weight:500;font-size:14px");
        builder.AddContent(13, _correctingId is null ? "खरीद बिल" : "खरीद सुधार");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n    <span class=\"sp\"></span>");
        if (_correctingId is null)
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "aicluster");
            // The reading chip appears only while BackgroundReader.Pending is above zero. role
            // status with aria-live polite lets screen readers announce it without taking focus.
            if (BackgroundReader.Pending > 0)
            {
                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "aireadingchip");
                builder.AddAttribute(19, "role", "status");
                builder.AddAttribute(20, "aria-live", "polite");
                builder.AddMarkupContent(21, "● ");
                builder.AddContent(22, L("BI_StReading"));
                builder.CloseElement();
            }
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "class", "aihbtn");
            // Both read buttons are disabled while _aiReading is true, so a second reading cannot
            // start from them during one. The inbox button stays enabled.
            builder.AddAttribute(25, "disabled", _aiReading);
            builder.AddAttribute(26, "onclick", Handle<MouseEventArgs>(ReadBillWithAi));
            builder.AddMarkupContent(27, "✦ ");
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "aiflong");
            builder.AddContent(30, L("BI_Read"));
            builder.CloseElement();
            // A long and a short label are both emitted; the aiflong and aifshort classes decide
            // which one shows.
            builder.AddMarkupContent(31, "<span class=\"aifshort\" data-i18n-business-data>Read bill</span>");
            builder.CloseElement();
            builder.AddMarkupContent(32, "\r\n        ");
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "class", "aihbtn");
            builder.AddAttribute(35, "disabled", _aiReading);
            builder.AddAttribute(36, "onclick", Handle<MouseEventArgs>(ReadBillFolderWithAi));
            builder.AddAttribute(37, "title", "Pick a folder of bill photos or PDFs. Each is read in the background.");
            builder.AddMarkupContent(38, "▣ ");
            builder.OpenElement(39, "span");
            builder.AddAttribute(40, "class", "aiflong");
            builder.AddContent(41, L("BI_Folder"));
            builder.CloseElement();
            builder.AddMarkupContent(42, "<span class=\"aifshort\" data-i18n-business-data>Many bills</span>");
            builder.CloseElement();
            builder.AddMarkupContent(43, "\r\n        ");
            builder.OpenElement(44, "button");
            builder.AddAttribute(45, "class", "aihbtn aiinbox");
            builder.AddAttribute(46, "onclick", Handle<MouseEventArgs>(OpenAiInbox));
            builder.AddMarkupContent(47, "▤ ");
            builder.OpenElement(48, "span");
            builder.AddAttribute(49, "class", "aiflong");
            builder.AddContent(50, L("BI_Inbox"));
            builder.CloseElement();
            builder.AddMarkupContent(51, "<span class=\"aifshort\" data-i18n-business-data>Bills read</span>");
            // The count suffix appears only for a non-empty inbox, e.g. 3 entries give " (3)" and
            // 0 entries give nothing.
            builder.AddContent(52, _aiInbox.Count > 0 ? $" ({_aiInbox.Count})" : "");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(53, "button");
        builder.AddAttribute(54, "class", "tbtn");
        builder.AddAttribute(55, "onclick", Handle<MouseEventArgs>(ToggleTheme));
        builder.AddMarkupContent(56, "◐");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Each banner checks its own field, so any mix of them can show at once, stacked in this
    /// order.
    /// </summary>
    private void RenderNotices(RenderTreeBuilder builder)
    {
        if (_notify != null)
        {
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "notify");
            builder.AddContent(59, _notify);
            builder.CloseElement();
        }
        if (_okMsg != null)
        {
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "notify");
            builder.AddAttribute(62, "style", "background:var(--ok)");
            builder.AddContent(63, _okMsg);
            builder.CloseElement();
        }
        // role status with aria-live polite lets the reading message be announced without moving
        // focus.
        if (_aiInfo != null)
        {
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "ainote");
            builder.AddAttribute(66, "role", "status");
            builder.AddAttribute(67, "aria-live", "polite");
            builder.AddMarkupContent(68, "<span class=\"ico\">✦</span>");
            builder.OpenElement(69, "span");
            builder.AddContent(70, _aiInfo);
            builder.CloseElement();
            builder.AddMarkupContent(71, "\r\n      ");
            builder.OpenElement(72, "button");
            builder.AddAttribute(73, "class", "cx");
            builder.AddAttribute(74, "title", "Dismiss");
            // Setting _aiInfo to null through Handle re-renders the component, and the banner is
            // gone on that render.
            builder.AddAttribute(75, "onclick", Handle<MouseEventArgs>(() => { _aiInfo = null; }));
            builder.AddMarkupContent(76, "✕");
            builder.CloseElement();
            builder.CloseElement();
        }
        // Shown for the whole correction session so the user knows saving replaces the earlier
        // purchase instead of adding a new one.
        if (_correctingId != null)
        {
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "notify");
            builder.AddAttribute(79, "style", "background:#8a5a00");
            builder.AddMarkupContent(80, "✏ Correcting ");
            builder.AddContent(81, _correctingNumber);
            builder.AddMarkupContent(82, " ·\r\n        ");
            builder.AddMarkupContent(83, "<span class=\"hi\">Save creates a replacement and safely reverses old stock/accounts. · पुरानी खरीद सुरक्षित तरीके से बदल जाएगी।</span>");
            builder.CloseElement();
        }
        // Shown while goods are received against an order; the text tells the user that a lower
        // quantity leaves the rest pending on that order.
        if (_orderId != null)
        {
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "notify");
            builder.AddAttribute(86, "style", "background:var(--focus)");
            builder.AddMarkupContent(87, "🧾 Receiving order ");
            builder.AddContent(88, _orderNumber);
            builder.AddMarkupContent(89, " ·\r\n        ");
            builder.AddMarkupContent(90, "<span class=\"hi\">Change the quantity if less arrived — the rest stays pending on the order. ·\r\n          कम आया हो तो मात्रा बदलें, बाकी ऑर्डर में रहेगा।</span>");
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Renders the supplier picker with its suggestion list and quick-add row, then the supplier
    /// bill number, bill date, challan number and challan date. Each field writes its own field on
    /// input and calls SyncDirty; the supplier input runs MatchSupplier instead.
    /// </summary>
    private void RenderBillHead(RenderTreeBuilder builder)
    {
        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "cbtop pi purchase-head");
        builder.OpenElement(97, "div");
        builder.AddAttribute(98, "class", "field pcombo");
        builder.AddAttribute(99, "style", "position:relative");
        builder.AddMarkupContent(100, "<label>Supplier <span class=\"req\">*</span></label>\r\n          ");
        builder.OpenElement(101, "input");
        builder.AddAttribute(102, "id", "supplierSel");
        builder.AddAttribute(103, "data-guard-typing");
        builder.AddAttribute(104, "placeholder", "Type name or phone");
        builder.AddAttribute(105, "autocomplete", "off");
        builder.AddAttribute(106, "value", _supplierQuery);
        // The input is disabled when SupplierLocked is true; the note below then explains which
        // linked payments block the change.
        builder.AddAttribute(107, "disabled", SupplierLocked);
        // A null value becomes an empty string, so _supplierQuery is never null, which the Trim
        // calls below rely on.
        builder.AddAttribute(108, "oninput", Handle<ChangeEventArgs>(e =>
        {
            _supplierQuery = e.Value?.ToString() ?? string.Empty;
            MatchSupplier();
        }));
        // Focusing re-runs MatchSupplier so suggestions appear before typing. The focus flag feeds
        // the visibility test below, and blur goes to OnSupplierBlur.
        builder.AddAttribute(109, "onfocus", Handle<FocusEventArgs>(() =>
        {
            _supplierSearchFocused = true;
            MatchSupplier();
        }));
        builder.AddAttribute(110, "onblur", Handle<FocusEventArgs>(OnSupplierBlur));
        builder.AddAttribute(111, "onkeydown", Handle<KeyboardEventArgs>(SupplierSearchKey));
        // Stops keydown bubbling to the root, so keys handled by SupplierSearchKey do not also
        // fire page shortcuts in OnKey.
        builder.AddEventStopPropagationAttribute(112, "onkeydown", true);
        builder.CloseElement();
        // SettlementService.Describe words the linked payments, and the verb follows their number:
        // one gives "is", two or more give "are".
        if (SupplierLocked)
        {
            builder.OpenElement(113, "div");
            builder.AddAttribute(114, "class", "fieldnote");
            builder.AddAttribute(115, "id", "supplierLockedNote");
            builder.AddContent(116, "Supplier can't change: ");
            builder.AddContent(117, SettlementService.Describe(_linkedMoney, "paid"));
            builder.AddContent(118, " ");
            builder.AddContent(119, _linkedMoney.Count == 1 ? "is" : "are");
            builder.AddContent(120, " linked to this bill. To change the supplier, first cancel that in Vouchers. Cancelling cancels the whole entry, including any other bills it paid.");
            builder.CloseElement();
        }
        // Only spaces count as nothing typed, e.g. "  " gives false and " Ram " gives true.
        var supplierTyped = _supplierQuery.Trim().Length > 0;
        // && binds tighter than ||, so the list shows when the add dialog is closed, and either
        // the box has focus or no supplier is chosen yet with text typed, and there is a match or
        // typed text to offer. Example: focused with an empty query and no matches shows nothing.
        if (!_showAddSupplier
            && (_supplierSearchFocused || _partyId == 0 && supplierTyped)
            && (_supplierMatches.Count > 0 || supplierTyped))
        {
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "sugg");
            // index and supplier are copied per pass because the click lambdas run later;
            // capturing the loop variable i would make every lambda see its final value.
            for (var i = 0; i < _supplierMatches.Count; i++)
            {
                var supplier = _supplierMatches[i];
                var index = i;
                builder.OpenElement(123, "div");
                // _supplierSel marks the row the arrow keys have reached.
                builder.AddAttribute(124, "class", "sg " + (index == _supplierSel ? "on" : ""));
                // mousedown runs before the input's blur, so the choice is made before
                // OnSupplierBlur runs.
                builder.AddAttribute(125, "onmousedown", Handle<MouseEventArgs>(() => SelectSupplier(supplier)));
                builder.OpenElement(126, "span");
                builder.AddAttribute(127, "class", "sn");
                builder.AddAttribute(128, "data-i18n-business-data");
                builder.AddContent(129, supplier.Name);
                builder.CloseElement();
                builder.AddMarkupContent(130, "\r\n                      ");
                builder.OpenElement(131, "span");
                builder.AddAttribute(132, "class", "smeta");
                builder.AddAttribute(133, "data-i18n-business-data");
                // Shows the phone when there is one, otherwise the supplier's state code.
                builder.AddContent(134, string.IsNullOrWhiteSpace(supplier.Phone) ? supplier.StateCode : supplier.Phone);
                builder.CloseElement();
                builder.CloseElement();
            }
            // The add-new row needs typed text, because the text becomes the starting name for the
            // new supplier.
            if (supplierTyped)
            {
                builder.OpenElement(135, "div");
                builder.AddAttribute(136, "class", "sg addnew");
                builder.AddAttribute(137, "onmousedown", Handle<MouseEventArgs>(OpenAddSupplier));
                builder.AddMarkupContent(138, "<span class=\"addicon\">＋</span>\r\n                      ");
                builder.OpenElement(139, "span");
                builder.AddAttribute(140, "class", "addtext");
                builder.OpenElement(141, "b");
                builder.AddContent(142, "Add \"");
                builder.AddContent(143, _supplierQuery.Trim());
                builder.AddContent(144, "\"");
                builder.CloseElement();
                builder.AddMarkupContent(145, "\r\n                        ");
                builder.AddMarkupContent(146, "<span>New supplier · नया सप्लायर</span>");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(147, "\r\n        ");
        builder.OpenElement(148, "div");
        builder.AddAttribute(149, "class", "field");
        builder.AddMarkupContent(150, "<label>Supplier bill no.</label>\r\n          ");
        builder.OpenElement(151, "input");
        builder.AddAttribute(152, "id", "supplierBillNo");
        builder.AddAttribute(153, "value", _supplierBillNo);
        // The number may be stored as null when the event carries no value; the field stays
        // optional.
        builder.AddAttribute(154, "oninput", Handle<ChangeEventArgs>(e =>
        {
            _supplierBillNo = e.Value?.ToString();
            SyncDirty();
        }));
        builder.AddAttribute(155, "placeholder", "their invoice no.");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(156, "\r\n        ");
        builder.OpenElement(157, "div");
        builder.AddAttribute(158, "class", "field");
        builder.AddMarkupContent(159, "<label>Date</label>\r\n          ");
        builder.OpenComponent<DateBox>(160);
        builder.AddComponentParameter(161, "id", "purchaseDate");
        // The date box gets and returns yyyy-MM-dd text.
        builder.AddComponentParameter(162, "Value", _date.ToString("yyyy-MM-dd"));
        builder.AddComponentParameter(163, "OnChange", Handle<ChangeEventArgs>(e =>
        {
            // Unparseable text leaves the previous date in place, but SyncDirty still runs.
            if (DateTime.TryParse(e.Value?.ToString(), out var picked))
            {
                _date = picked;
            }
            SyncDirty();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(164, "\r\n        ");
        builder.OpenElement(165, "div");
        builder.AddAttribute(166, "class", "field");
        builder.AddMarkupContent(167, "<label>Challan no.</label>\r\n          ");
        builder.OpenElement(168, "input");
        builder.AddAttribute(169, "id", "purchaseChallanNo");
        builder.AddAttribute(170, "value", _challanNumber);
        // The browser caps the challan reference at 50 characters.
        builder.AddAttribute(171, "maxlength", "50");
        builder.AddAttribute(172, "placeholder", "optional");
        builder.AddAttribute(173, "title", "Supplier's delivery challan / packing slip reference · सप्लायर की डिलीवरी चालान संख्या");
        builder.AddAttribute(174, "oninput", Handle<ChangeEventArgs>(e =>
        {
            _challanNumber = e.Value?.ToString();
            SyncDirty();
        }));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(175, "\r\n        ");
        builder.OpenElement(176, "div");
        builder.AddAttribute(177, "class", "field");
        builder.AddMarkupContent(178, "<label>Challan date</label>\r\n          ");
        builder.OpenComponent<DateBox>(179);
        builder.AddComponentParameter(180, "Optional", true);
        builder.AddComponentParameter(181, "id", "purchaseChallanDate");
        // The challan date is optional: a null date passes null, so the box starts empty.
        builder.AddComponentParameter(182, "Value", _challanDate?.ToString("yyyy-MM-dd"));
        builder.AddComponentParameter(183, "OnChange", Handle<ChangeEventArgs>(e =>
        {
            // Clearing the box or entering unparseable text sets the challan date back to null
            // rather than keeping the old date.
            _challanDate = DateTime.TryParse(e.Value?.ToString(), out var picked) ? picked : null;
            SyncDirty();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the item search box and its drop-down of matching items. The drop-down ends with
    /// either a hint for a scanned piece link or an offer to create the typed name as a new item.
    /// </summary>
    private void RenderItemSearch(RenderTreeBuilder builder)
    {
        builder.OpenElement(185, "div");
        builder.AddAttribute(186, "class", "cbfind");
        builder.OpenElement(187, "input");
        builder.AddAttribute(188, "id", "itemSearch");
        builder.AddAttribute(189, "data-guard-typing");
        builder.AddAttribute(190, "placeholder", "Type item name / code to add (Ctrl+F) — ↓ pick, Enter add");
        builder.AddAttribute(191, "value", _search);
        builder.AddAttribute(192, "autocomplete", "off");
        builder.AddAttribute(193, "oninput", Handle<ChangeEventArgs>(e =>
        {
            // A null value becomes an empty string, so the Trim calls below never see null.
            _search = e.Value?.ToString() ?? string.Empty;
            Match();
        }));
        builder.AddAttribute(194, "onfocus", Handle<FocusEventArgs>(() => { _searchFocused = true; }));
        // Blur empties the matches and resets the selection to -1, which hides the list unless
        // text and focus return.
        builder.AddAttribute(195, "onblur", Handle<FocusEventArgs>(() =>
        {
            _searchFocused = false;
            _matches = new List<Item>();
            _sel = -1;
        }));
        builder.AddAttribute(196, "onkeydown", Handle<KeyboardEventArgs>(OnItemSearchKey));
        // Stops keydown bubbling to the root, so the arrows and Enter used by OnItemSearchKey do
        // not trigger page shortcuts.
        builder.AddEventStopPropagationAttribute(197, "onkeydown", true);
        builder.CloseElement();
        // The list shows while there are matches, or while the box has focus with non-blank text
        // so the add row can appear even with no match.
        if (_matches.Count > 0 || _searchFocused && _search.Trim().Length > 0)
        {
            builder.OpenElement(198, "div");
            builder.AddAttribute(199, "class", "sugg");
            for (var i = 0; i < _matches.Count; i++)
            {
                var match = _matches[i];
                var index = i;
                builder.OpenElement(200, "div");
                builder.AddAttribute(201, "class", "sg " + (index == _sel ? "on" : ""));
                // mousedown fires before the input's blur, which would otherwise clear _matches
                // before AddItem could run.
                builder.AddAttribute(202, "onmousedown", Handle<MouseEventArgs>(() => AddItem(match)));
                builder.OpenElement(203, "span");
                builder.AddAttribute(204, "class", "sn");
                builder.OpenElement(205, "span");
                builder.AddAttribute(206, "data-i18n-business-data");
                builder.AddContent(207, match.ItemName);
                builder.CloseElement();
                // Items that track batches get a " · batch" marker after their name.
                builder.AddContent(208, match.TrackBatches ? " · batch" : "");
                builder.CloseElement();
                builder.AddMarkupContent(209, "\r\n                        ");
                builder.OpenElement(210, "span");
                builder.AddAttribute(211, "class", "smeta");
                builder.AddAttribute(212, "data-i18n-business-data");
                builder.AddContent(213, "Buy ");
                // Purchase rate per display unit and current stock, taken from the item through
                // the Display helpers.
                builder.AddContent(214, Money(DisplayPurchaseRate(match)));
                builder.AddContent(215, " / ");
                builder.AddContent(216, DisplayUnit(match));
                builder.AddMarkupContent(217, " · Stock ");
                builder.AddContent(218, DisplayStock(match));
                builder.CloseElement();
                builder.CloseElement();
            }
            // Text that SerialNumbers.IsLink accepts is a piece link, not an item, so it gets a
            // hint instead of the add-new-item row.
            if (SerialNumbers.IsLink(_search))
            {
                builder.OpenElement(219, "div");
                builder.AddAttribute(220, "class", "sg addnew");
                builder.AddAttribute(221, "id", "purchasePieceQrHint");
                builder.AddMarkupContent(222, "<span class=\"addicon\">▥</span>\r\n                      ");
                builder.OpenElement(223, "span");
                builder.AddAttribute(224, "class", "addtext");
                builder.OpenElement(225, "b");
                builder.AddContent(226, "This QR is for one piece");
                var serial = SerialNumbers.FromLink(_search);
                // If FromLink yields null, the heading has no bracketed serial.
                builder.AddContent(227, serial != null ? " (" + serial + ")" : "");
                builder.CloseElement();
                builder.AddMarkupContent(228, "\r\n                        ");
                builder.AddMarkupContent(229, "<span>Pick the item first, then scan its pieces into the item's pieces box.</span>");
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (_search.Trim().Length > 0)
            {
                // Any other non-blank text offers to create it as a new item through
                // OpenAddNewItem.
                builder.OpenElement(230, "div");
                builder.AddAttribute(231, "class", "sg addnew");
                builder.AddAttribute(232, "onmousedown", Handle<MouseEventArgs>(OpenAddNewItem));
                builder.AddMarkupContent(233, "<span class=\"addicon\">＋</span>\r\n                      ");
                builder.OpenElement(234, "span");
                builder.AddAttribute(235, "class", "addtext");
                builder.OpenElement(236, "b");
                builder.AddContent(237, "Add \"");
                builder.AddContent(238, _search.Trim());
                builder.AddContent(239, "\" as new item");
                builder.CloseElement();
                builder.AddMarkupContent(240, "\r\n                        ");
                builder.AddMarkupContent(241, "<span>Create it now · नया माल बनाएँ</span>");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the line table. Each line has a summary row, and only the current line (_cur) is
    /// expanded with a second detail row under it. Collapsed rows show stock flow, summary,
    /// warnings and margin; the expanded row moves these into RenderOpenLine.
    /// </summary>
    private void RenderLines(RenderTreeBuilder builder)
    {
        builder.OpenElement(243, "div");
        builder.AddAttribute(244, "class", "cbwrap");
        builder.OpenElement(245, "table");
        // hasbatch is added when any line tracks batches.
        builder.AddAttribute(246, "class", "cbtbl pitbl " + (HasBatchLines ? "hasbatch" : ""));
        builder.AddMarkupContent(247, "<colgroup><col><col class=\"c-q\"><col class=\"c-r\"><col class=\"c-d\"><col class=\"c-pg\"><col class=\"c-t\"><col class=\"c-x\"></colgroup>\r\n          ");
        builder.AddMarkupContent(248, "<thead><tr><th class=\"l\">Item <span class=\"hi\">माल</span></th><th>Qty</th><th title=\"Purchase rate is entered before GST · खरीद भाव GST से पहले\">Rate ₹<br><span class=\"hi\" style=\"font-weight:400;font-size:10px\">before GST</span></th><th>Disc %</th>\r\n            <th title=\"GST on this purchase. Defaults to the rate this item normally sells at.\">GST %</th>\r\n            <th>Amount ₹</th><th class=\"actionsh\">Actions</th></tr></thead>\r\n          ");
        builder.OpenElement(249, "tbody");
        for (var i = 0; i < _lines.Count; i++)
        {
            var ln = _lines[i];
            var li = i;
            // Services get no stock projection, so their rows show no stock numbers at all.
            var stock = ln.Item.IsService ? null : PurchaseStockProjection(ln.Item);
            // Expiry flags are worked out once per row and shared by the collapsed warnings and
            // the open detail row.
            var expiry = ExpiryFlags(ln);
            builder.OpenElement(250, "tr");
            // aria-expanded mirrors which row is the current, expanded one.
            builder.AddAttribute(251, "class", "purchase-line " + (li == _cur ? "cur" : ""));
            builder.AddAttribute(252, "aria-expanded", li == _cur ? "true" : "false");
            // Clicking anywhere on the row makes it current, which expands its detail row on the
            // next render.
            builder.AddAttribute(253, "onclick", Handle<MouseEventArgs>(() => { _cur = li; }));
            builder.OpenElement(254, "td");
            builder.AddAttribute(255, "class", "l purchase-item-cell");
            builder.OpenElement(256, "div");
            builder.AddAttribute(257, "class", "purchase-cell-content");
            builder.OpenElement(258, "div");
            builder.AddAttribute(259, "class", "purchase-item-head");
            builder.OpenElement(260, "span");
            builder.AddAttribute(261, "class", "purchase-chevron");
            builder.AddAttribute(262, "aria-hidden", "true");
            builder.AddContent(263, li == _cur ? "⌄" : "›");
            builder.CloseElement();
            builder.AddMarkupContent(264, "\r\n                          ");
            builder.OpenElement(265, "span");
            builder.AddAttribute(266, "class", "party");
            builder.AddAttribute(267, "title", ln.Item.ItemName);
            builder.AddContent(268, ln.Item.ItemName);
            builder.CloseElement();
            // On the current row the stock before and after saving appear as chips in the head,
            // instead of the stockflow block used on collapsed rows.
            if (li == _cur && stock != null)
            {
                builder.OpenElement(269, "span");
                builder.AddAttribute(270, "class", "purchase-stock-chips");
                builder.AddAttribute(271, "title", "Stock now " + stock.Before + ", after saving this purchase " + stock.After);
                builder.OpenElement(272, "span");
                builder.OpenElement(273, "b");
                builder.AddContent(274, stock.Before);
                builder.CloseElement();
                builder.AddMarkupContent(275, " → ");
                builder.OpenElement(276, "b");
                builder.AddContent(277, stock.After);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            // Pieces can only be scanned for items that IsSerialItem accepts.
            if (IsSerialItem(ln.Item))
            {
                builder.OpenElement(278, "div");
                builder.OpenElement(279, "button");
                builder.AddAttribute(280, "type", "button");
                builder.AddAttribute(281, "id", $"purchaseSerials-{li}");
                builder.AddAttribute(282, "class", "serialbadge " + (ln.Serials.Count == ln.Qty && ln.Qty > 0m ? "ok" : "todo"));
                builder.AddAttribute(283, "onclick", Handle<MouseEventArgs>(() => OpenSerialPanel(li)));
                // Stopping the click keeps the row's own handler from also running; the badge
                // click itself opens the serial panel.
                builder.AddEventStopPropagationAttribute(284, "onclick", true);
                builder.AddContent(285, SerialBadge(ln));
                builder.CloseElement();
                builder.CloseElement();
            }
            // Collapsed rows show stock before and after saving in a compact block.
            if (stock != null && li != _cur)
            {
                builder.OpenElement(286, "div");
                builder.AddAttribute(287, "class", "stockflow");
                builder.AddAttribute(288, "title", "Current stock and projected stock after saving this purchase");
                builder.AddMarkupContent(289, "<span>Stock</span>");
                builder.OpenElement(290, "b");
                builder.AddContent(291, stock.Before);
                builder.CloseElement();
                builder.AddMarkupContent(292, "<span aria-hidden=\"true\">→</span>");
                builder.AddMarkupContent(293, "<span>After save</span>");
                builder.OpenElement(294, "b");
                builder.AddContent(295, stock.After);
                builder.CloseElement();
                builder.CloseElement();
            }
            // Collapsed rows carry their summary, warnings and margin here. The regions use
            // sequence numbers 299 and 319 so they cannot clash with 437 and 457 used by the open
            // row.
            if (li != _cur)
            {
                var summary = RowSummary(ln);
                if (summary != null)
                {
                    builder.OpenElement(296, "div");
                    builder.AddAttribute(297, "class", "linesummary");
                    builder.AddContent(298, summary);
                    builder.CloseElement();
                }
                // The warnings helper opens a region at the given sequence and numbers its own
                // frames from 0 inside it.
                RenderLineWarnings(builder, 299, ln, expiry);
                if (LineMargin(ln) is { } margin)
                {
                    RenderMargin(builder, 319, ln, margin, true);
                }
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(337, "\r\n                    ");
            builder.OpenElement(338, "td");
            builder.OpenElement(339, "input");
            builder.AddAttribute(340, "id", $"purchaseQty-{li}");
            // invalidqty and aria-invalid come from the same InvalidWholeQty test, so how it looks
            // and what screen readers hear always agree.
            builder.AddAttribute(341, "class", "gnum " + (InvalidWholeQty(ln) ? "invalidqty" : ""));
            // Whole-quantity lines get a numeric keypad and a step of 1; others allow three
            // decimals through a step of 0.001.
            builder.AddAttribute(342, "inputmode", RequiresWholeQuantity(ln) ? "numeric" : "decimal");
            builder.AddAttribute(343, "type", "number");
            builder.AddAttribute(344, "min", "1");
            builder.AddAttribute(345, "step", RequiresWholeQuantity(ln) ? "1" : "0.001");
            // bool.ToString gives "True" or "False"; lowering it gives the "true" or "false" that
            // aria-invalid expects.
            builder.AddAttribute(346, "aria-invalid", InvalidWholeQty(ln).ToString().ToLowerInvariant());
            builder.AddAttribute(347, "value", ln.QtyText);
            // Focusing a cell makes its row current, so tabbing into a collapsed row expands it.
            // _editingCell stays true until blur.
            builder.AddAttribute(348, "onfocus", Handle<FocusEventArgs>(() =>
            {
                _cur = li;
                _editingCell = true;
            }));
            builder.AddAttribute(349, "onblur", Handle<FocusEventArgs>(() => { _editingCell = false; }));
            // UpdateQty receives the line object itself, so the edit lands on the right line even
            // if the list changes.
            builder.AddAttribute(350, "oninput", Handle<ChangeEventArgs>(e => UpdateQty(ln, e)));
            // The last argument is the cell's column (0 qty, 1 rate, 2 discount, 3 sell price);
            // OnLineKey uses it with the row index.
            builder.AddAttribute(351, "onkeydown", Handle<KeyboardEventArgs>(e => OnLineKey(e, li, 0)));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(352, "\r\n                    ");
            builder.OpenElement(353, "td");
            builder.OpenElement(354, "input");
            builder.AddAttribute(355, "id", $"purchaseRate-{li}");
            builder.AddAttribute(356, "class", "gnum");
            builder.AddAttribute(357, "inputmode", "decimal");
            // The data-min and data-decimals attributes carry the limits for the rate box: at
            // least 0, up to 4 decimals.
            builder.AddAttribute(358, "data-min", "0");
            builder.AddAttribute(359, "data-decimals", "4");
            builder.AddAttribute(360, "value", ln.RateText);
            builder.AddAttribute(361, "onfocus", Handle<FocusEventArgs>(() =>
            {
                _cur = li;
                _editingCell = true;
            }));
            builder.AddAttribute(362, "onblur", Handle<FocusEventArgs>(() => { _editingCell = false; }));
            builder.AddAttribute(363, "oninput", Handle<ChangeEventArgs>(e => UpdateRate(ln, e)));
            builder.AddAttribute(364, "onkeydown", Handle<KeyboardEventArgs>(e => OnLineKey(e, li, 1)));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(365, "\r\n                    ");
            builder.OpenElement(366, "td");
            builder.OpenElement(367, "input");
            builder.AddAttribute(368, "id", $"purchaseDisc-{li}");
            builder.AddAttribute(369, "class", "gnum");
            builder.AddAttribute(370, "inputmode", "decimal");
            builder.AddAttribute(371, "data-min", "0");
            builder.AddAttribute(372, "data-max", "100");
            builder.AddAttribute(373, "data-decimals", "2");
            builder.AddAttribute(374, "value", ln.DiscText);
            builder.AddAttribute(375, "onfocus", Handle<FocusEventArgs>(() =>
            {
                _cur = li;
                _editingCell = true;
            }));
            builder.AddAttribute(376, "onblur", Handle<FocusEventArgs>(() => { _editingCell = false; }));
            builder.AddAttribute(377, "oninput", Handle<ChangeEventArgs>(e => UpdateDisc(ln, e)));
            builder.AddAttribute(378, "onkeydown", Handle<KeyboardEventArgs>(e => OnLineKey(e, li, 2)));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(379, "\r\n                    ");
            builder.OpenElement(380, "td");
            builder.AddAttribute(381, "class", "num pgstcell");
            // The select's first option stands for "use the item's master rate"; the others set a
            // purchase-only GST rate.
            builder.OpenElement(382, "select");
            builder.AddAttribute(383, "class", "cellsel " + (GstMismatch(ln) ? "warn" : ""));
            builder.AddAttribute(384, "title", GstMismatch(ln) ? GstMismatchNote(ln) : null);
            // Stops the click from reaching the row's handler when the select is opened.
            builder.AddEventStopPropagationAttribute(385, "onclick", true);
            builder.AddAttribute(386, "onchange", Handle<ChangeEventArgs>(e => SetPurchaseGst(ln, e)));
            builder.OpenElement(387, "option");
            // An empty value means PurchaseGstRate is null. The option shows the master rate, so
            // the default always reads as a number.
            builder.AddAttribute(388, "value");
            builder.AddAttribute(389, "selected", ln.PurchaseGstRate is null);
            builder.AddContent(390, MasterGstRate(ln).ToString("0.##"));
            builder.CloseElement();
            // A purchase rate missing from AiGstRates gets its own selected option, otherwise the
            // select could not show it; e.g. 7.5 with no 7.5 in the list.
            if (ln.PurchaseGstRate is decimal purchaseRate && !AiGstRates.Contains(purchaseRate))
            {
                builder.OpenElement(391, "option");
                // Option values use the invariant culture, so the decimal point is always "."
                // whatever the PC's culture is.
                builder.AddAttribute(392, "value", purchaseRate.ToString(CultureInfo.InvariantCulture));
                builder.AddAttribute(393, "selected");
                // "0.##" drops trailing zeros: 18 shows as "18" and 12.5 as "12.5".
                builder.AddContent(394, purchaseRate.ToString("0.##"));
                builder.CloseElement();
            }
            // An entry from OtherGstRates is selected only when it equals the line's purchase rate
            // exactly.
            foreach (var otherRate in OtherGstRates(ln))
            {
                builder.OpenElement(395, "option");
                builder.AddAttribute(396, "value", otherRate.ToString(CultureInfo.InvariantCulture));
                builder.AddAttribute(397, "selected", ln.PurchaseGstRate == otherRate);
                builder.AddContent(398, otherRate.ToString("0.##"));
                builder.CloseElement();
            }
            builder.CloseElement();
            // When GstMismatch holds, a note shows the master selling rate next to the select,
            // e.g. "≠ sells at 12%".
            if (GstMismatch(ln))
            {
                builder.OpenElement(399, "span");
                builder.AddAttribute(400, "class", "lnote warnval");
                builder.AddMarkupContent(401, "≠ sells at ");
                builder.AddContent(402, MasterGstRate(ln).ToString("0.##"));
                builder.AddContent(403, "%");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(404, "\r\n                    ");
            builder.OpenElement(405, "td");
            builder.AddAttribute(406, "class", "num");
            builder.OpenElement(407, "b");
            // The line total shown is ln.LineTotal; this cell has no input.
            builder.AddContent(408, Money(ln.LineTotal));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(409, "\r\n                    ");
            builder.OpenElement(410, "td");
            builder.AddAttribute(411, "class", "rowacts");
            builder.OpenElement(412, "button");
            builder.AddAttribute(413, "type", "button");
            builder.AddAttribute(414, "class", "xr edit purchase-item-edit");
            builder.AddAttribute(415, "title", "Edit item · माल ठीक करें (Ctrl+E)");
            builder.AddAttribute(416, "aria-label", "Edit " + ln.Item.ItemName);
            // The edit button opens the item form for this line's item; stopping the click keeps
            // the row handler from also running.
            builder.AddAttribute(417, "onclick", Handle<MouseEventArgs>(() => OpenEditItem(ln)));
            builder.AddEventStopPropagationAttribute(418, "onclick", true);
            builder.AddMarkupContent(419, "✎");
            builder.CloseElement();
            builder.AddMarkupContent(420, "\r\n                      ");
            builder.OpenElement(421, "button");
            builder.AddAttribute(422, "type", "button");
            builder.AddAttribute(423, "class", "purchase-row-toggle");
            builder.AddAttribute(424, "title", li == _cur ? "Current item details" : "Show item details");
            builder.AddAttribute(425, "aria-label", li == _cur ? "Current item details" : "Show details for " + ln.Item.ItemName);
            // Clicking the toggle only makes the line current; clicking it again on the current
            // line changes nothing.
            builder.AddAttribute(426, "onclick", Handle<MouseEventArgs>(() => { _cur = li; }));
            builder.AddEventStopPropagationAttribute(427, "onclick", true);
            builder.AddContent(428, li == _cur ? "⌃" : "⌄");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // The detail row is emitted right after its line's row, so it appears directly under
            // it in the table.
            if (li == _cur)
            {
                RenderOpenLine(builder, ln, li, expiry);
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        // The empty-bill hint sits outside the table, so the table headers still render above it.
        if (_lines.Count == 0)
        {
            builder.AddMarkupContent(572, "<div class=\"empty\"><div class=\"big\">Empty bill</div>\r\n              <div>Type an item above and press <kbd>Enter</kbd> to add the first line.</div></div>");
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the current line's detail row: pack hint, warnings, margin and GST note on the left,
    /// and editable pricing or batch fields spanning the other six columns. Items that track
    /// batches get batch, expiry, sell price and MRP. Other items get only a sell price box, and
    /// MarkupOnCost items get no sell price box at all.
    /// </summary>
    private void RenderOpenLine(RenderTreeBuilder builder, Line ln, int li, (bool Expired, bool NearExpiry, string When) expiry)
    {
        builder.OpenElement(429, "tr");
        builder.AddAttribute(430, "class", "batchgroup-row");
        builder.OpenElement(431, "td");
        builder.AddAttribute(432, "class", "l opennotes");
        // PackHint returns null when there is nothing to say, and then no span is emitted.
        var packHint = PackHint(ln);
        if (packHint != null)
        {
            builder.OpenElement(433, "span");
            builder.AddAttribute(434, "class", "lnote");
            builder.AddAttribute(435, "title", packHint);
            builder.AddContent(436, packHint);
            builder.CloseElement();
        }
        RenderLineWarnings(builder, 437, ln, expiry);
        if (LineMargin(ln) is { } margin)
        {
            // showMrp is false for batch lines because their MRP has its own input below.
            RenderMargin(builder, 457, ln, margin, !ln.Item.TrackBatches);
        }
        // The GST note, when present, also goes into the title so long text can be read in full on
        // hover.
        var gstNote = PurchaseLineGstNote(ln);
        if (gstNote != null)
        {
            builder.OpenElement(474, "span");
            builder.AddAttribute(475, "class", "lnote gstnote");
            builder.AddAttribute(476, "title", gstNote);
            builder.AddMarkupContent(477, "🧾 ");
            builder.AddContent(478, gstNote);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(479, "\r\n                    ");
        builder.OpenElement(480, "td");
        // The colspan of 6 covers the other six columns of the seven in the colgroup, beside the
        // notes cell.
        builder.AddAttribute(481, "colspan", "6");
        // A plain sell price box is shown only for items that neither track batches nor use
        // MarkupOnCost; batch items show their sell price inside the batch group instead.
        if (!ln.Item.TrackBatches && ln.Item.SalePriceMethod != SalePriceMethod.MarkupOnCost)
        {
            builder.OpenElement(482, "div");
            builder.AddAttribute(483, "class", "batchgroup");
            builder.AddMarkupContent(484, "<div class=\"bg-title\">Pricing (Editable)</div>\r\n                          ");
            builder.OpenElement(485, "div");
            builder.AddAttribute(486, "class", "bg-fields");
            builder.OpenElement(487, "label");
            builder.OpenElement(488, "span");
            builder.AddContent(489, "Sell price / ");
            builder.AddContent(490, DisplayUnit(ln));
            builder.CloseElement();
            builder.AddMarkupContent(491, "\r\n                              ");
            builder.OpenElement(492, "input");
            builder.AddAttribute(493, "id", $"sell-{li}");
            builder.AddAttribute(494, "class", "cellnum " + (ln.SellRate <= 0m ? "warn" : ""));
            builder.AddAttribute(495, "inputmode", "decimal");
            builder.AddAttribute(496, "data-min", "0");
            builder.AddAttribute(497, "data-decimals", "4");
            builder.AddAttribute(498, "placeholder", "set it");
            builder.AddAttribute(499, "value", ln.SellText);
            // Only the editing flag is set on focus; the line is already current while this row is
            // shown.
            builder.AddAttribute(500, "onfocus", Handle<FocusEventArgs>(() => { _editingCell = true; }));
            // Blur goes to CommitSell with the row index, in place of just clearing the editing
            // flag as the other cells do.
            builder.AddAttribute(501, "onblur", Handle<FocusEventArgs>(() => CommitSell(li)));
            // Typing updates the shown text and the parsed SellRate together, so the warn class
            // and the warnings follow each keystroke.
            builder.AddAttribute(502, "oninput", Handle<ChangeEventArgs>(e =>
            {
                ln.SellText = e.Value?.ToString() ?? string.Empty;
                ln.SellRate = Dec(e);
            }));
            builder.AddAttribute(503, "onkeydown", Handle<KeyboardEventArgs>(e => OnLineKey(e, li, 3)));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        // Batch-tracked lines need a batch number and an expiry, marked with asterisks and warn
        // classes when missing.
        if (ln.Item.TrackBatches)
        {
            builder.OpenElement(504, "div");
            builder.AddAttribute(505, "class", "batchgroup");
            builder.AddMarkupContent(506, "<div class=\"bg-title\">Batch / Pricing / Expiry Details (Editable)</div>\r\n                        ");
            builder.OpenElement(507, "div");
            builder.AddAttribute(508, "class", "bg-fields");
            builder.OpenElement(509, "label");
            builder.AddMarkupContent(510, "<span>Batch No. <span class=\"req\">*</span></span>\r\n                            ");
            builder.OpenElement(511, "input");
            builder.AddAttribute(512, "id", $"batch-{li}");
            builder.AddAttribute(513, "class", "cellsel " + (BatchMissing(ln) ? "warn" : ""));
            builder.AddAttribute(514, "placeholder", "AB123");
            builder.AddAttribute(515, "value", ln.BatchNumber);
            builder.AddAttribute(516, "onfocus", Handle<FocusEventArgs>(() => { _editingCell = true; }));
            builder.AddAttribute(517, "onblur", Handle<FocusEventArgs>(() => { _editingCell = false; }));
            // The batch number is stored before CheckExpiryConflict runs, so the check sees the
            // new value and can set _expiryClash.
            builder.AddAttribute(518, "oninput", Handle<ChangeEventArgs>(e =>
            {
                ln.BatchNumber = e.Value?.ToString();
                SyncDirty();
                CheckExpiryConflict(ln);
            }));
            builder.AddAttribute(519, "onkeydown", Handle<KeyboardEventArgs>(e => OnBatchKey(e, li, 0)));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(520, "\r\n                          ");
            builder.OpenElement(521, "label");
            builder.AddMarkupContent(522, "<span>Expiry <span class=\"req\">*</span></span>\r\n                            ");
            builder.OpenElement(523, "input");
            builder.AddAttribute(524, "id", $"batchExpiry-{li}");
            // The warn class comes from ExpiryMissing, matching the batch box's BatchMissing
            // check.
            builder.AddAttribute(525, "class", "cellsel " + (ExpiryMissing(ln) ? "warn" : ""));
            builder.AddAttribute(526, "data-expiry-mask", "true");
            builder.AddAttribute(527, "inputmode", "numeric");
            // maxlength 7 limits the text the expiry box can hold, and data-expiry-mask marks it
            // for the MM/YY mask.
            builder.AddAttribute(528, "maxlength", "7");
            builder.AddAttribute(529, "placeholder", "07/28");
            builder.AddAttribute(530, "title", "Write as MM/YY, e.g. 07/28");
            builder.AddAttribute(531, "value", ExpiryText(ln));
            builder.AddAttribute(532, "onfocus", Handle<FocusEventArgs>(() => { _editingCell = true; }));
            builder.AddAttribute(533, "onblur", Handle<FocusEventArgs>(() => { _editingCell = false; }));
            // Expiry uses onchange instead of oninput, so SetExpiryText parses the text once when
            // the box is committed, not on every keystroke.
            builder.AddAttribute(534, "onchange", Handle<ChangeEventArgs>(e => SetExpiryText(ln, e.Value?.ToString())));
            builder.AddAttribute(535, "onkeydown", Handle<KeyboardEventArgs>(e => OnBatchKey(e, li, 1)));
            builder.CloseElement();
            builder.AddMarkupContent(536, "\r\n                            ");
            builder.AddMarkupContent(537, "<small>MM/YY</small>");
            builder.CloseElement();
            // Batch lines also skip the sell price box for MarkupOnCost items, like the plain
            // pricing box above.
            if (ln.Item.SalePriceMethod != SalePriceMethod.MarkupOnCost)
            {
                builder.OpenElement(538, "label");
                builder.OpenElement(539, "span");
                builder.AddContent(540, "Sell price / ");
                builder.AddContent(541, DisplayUnit(ln));
                builder.CloseElement();
                builder.AddMarkupContent(542, "\r\n                              ");
                builder.OpenElement(543, "input");
                builder.AddAttribute(544, "id", $"batchSell-{li}");
                builder.AddAttribute(545, "class", "cellnum " + (ln.SellRate <= 0m ? "warn" : ""));
                builder.AddAttribute(546, "inputmode", "decimal");
                builder.AddAttribute(547, "data-min", "0");
                builder.AddAttribute(548, "data-decimals", "4");
                builder.AddAttribute(549, "placeholder", "set it");
                builder.AddAttribute(550, "value", ln.SellText);
                builder.AddAttribute(551, "onfocus", Handle<FocusEventArgs>(() => { _editingCell = true; }));
                builder.AddAttribute(552, "onblur", Handle<FocusEventArgs>(() => CommitSell(li)));
                builder.AddAttribute(553, "oninput", Handle<ChangeEventArgs>(e =>
                {
                    ln.SellText = e.Value?.ToString() ?? string.Empty;
                    ln.SellRate = Dec(e);
                }));
                builder.AddAttribute(554, "onkeydown", Handle<KeyboardEventArgs>(e => OnBatchKey(e, li, 2)));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(555, "label");
            builder.OpenElement(556, "span");
            builder.AddContent(557, "MRP / ");
            builder.AddContent(558, DisplayUnit(ln));
            builder.CloseElement();
            builder.AddMarkupContent(559, "\r\n                            ");
            builder.OpenElement(560, "input");
            builder.AddAttribute(561, "id", $"batchMrp-{li}");
            builder.AddAttribute(562, "class", "cellnum");
            builder.AddAttribute(563, "inputmode", "decimal");
            builder.AddAttribute(564, "data-min", "0");
            builder.AddAttribute(565, "data-decimals", "4");
            builder.AddAttribute(566, "placeholder", "0.00");
            // An MRP of 0 shows as an empty box so the "0.00" placeholder appears; other values
            // drop trailing zeros.
            builder.AddAttribute(567, "value", ln.BatchMrp == 0m ? "" : ln.BatchMrp.ToString("0.##"));
            builder.AddAttribute(568, "onfocus", Handle<FocusEventArgs>(() => { _editingCell = true; }));
            builder.AddAttribute(569, "onblur", Handle<FocusEventArgs>(() => { _editingCell = false; }));
            builder.AddAttribute(570, "oninput", Handle<ChangeEventArgs>(e =>
            {
                ln.BatchMrp = Dec(e);
                // Typing an MRP clears BatchMrpFromMaster, marking the value as entered for this
                // batch.
                ln.BatchMrpFromMaster = false;
                SyncDirty();
            }));
            builder.AddAttribute(571, "onkeydown", Handle<KeyboardEventArgs>(e => OnBatchKey(e, li, 3)));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Emits the row's warning chips inside a region that starts at the caller's sequence, so the
    /// same helper can be called from two places.
    /// </summary>
    private void RenderLineWarnings(RenderTreeBuilder builder, int sequence, Line ln, (bool Expired, bool NearExpiry, string When) expiry)
    {
        // Returns before opening the region when no warning applies, so no empty linewarns div is
        // rendered.
        if (!(EffectiveDisplaySell(ln) <= 0m || AboveMrp(ln) || SellBelowBatchMrp(ln) || expiry.Expired || expiry.NearExpiry || RateChangedFromOrder(ln)))
        {
            return;
        }
        // Inside the region numbering restarts at 0; the caller's sequence keeps the two call
        // sites apart.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "linewarns");
        if (RateChangedFromOrder(ln))
        {
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "mrpwarn amber");
            builder.AddMarkupContent(4, "⚠ ");
            builder.AddContent(5, RateChangeText(ln));
            builder.AddMarkupContent(6, " · भाव बदला");
            builder.CloseElement();
        }
        if (EffectiveDisplaySell(ln) <= 0m)
        {
            builder.AddMarkupContent(7, "<span class=\"mrpwarn\">⚠ No selling price · बिक्री भाव नहीं</span>");
        }
        if (AboveMrp(ln))
        {
            builder.AddMarkupContent(8, "<span class=\"mrpwarn\">⚠ Buying above MRP · MRP से ऊपर खरीद</span>");
        }
        if (SellBelowBatchMrp(ln))
        {
            builder.AddMarkupContent(9, "<span class=\"mrpwarn\">⚠ Batch MRP below selling price · बैच MRP भाव से कम</span>");
        }
        // Expired and near expiry exclude each other: an expired batch shows only the red chip,
        // never the amber one.
        if (expiry.Expired)
        {
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "mrpwarn");
            builder.AddMarkupContent(12, "⚠ Already expired (");
            builder.AddContent(13, expiry.When);
            builder.AddMarkupContent(14, ") · एक्सपायर हो चुकी");
            builder.CloseElement();
        }
        else if (expiry.NearExpiry)
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "mrpwarn amber");
            builder.AddMarkupContent(17, "⚠ Near expiry (");
            builder.AddContent(18, expiry.When);
            builder.AddMarkupContent(19, ") · जल्द एक्सपायर");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Emits the margin strip in its own region. showMrp decides whether the MRP note is appended.
    /// </summary>
    private void RenderMargin(RenderTreeBuilder builder, int sequence, Line ln, MarginView margin, bool showMrp)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "marginline " + margin.Tone);
        builder.AddAttribute(2, "title", "Selling margin over purchase cost (GST-neutral) · मुनाफ़ा");
        builder.AddMarkupContent(3, "<span class=\"mtag\">Margin · मुनाफ़ा</span>\r\n                              ");
        builder.OpenElement(4, "b");
        builder.AddContent(5, Money(margin.PerUnit));
        builder.AddContent(6, "/");
        builder.AddContent(7, DisplayUnit(ln));
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n                              ");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "mpct");
        // Only positive and zero values get a "+"; negatives keep their own minus from ToString,
        // e.g. 12.34 gives "+12.3%", 0 gives "+0%" and -4.21 gives "-4.2%".
        builder.AddContent(11, margin.Pct >= 0m ? "+" : "");
        builder.AddContent(12, margin.Pct.ToString("0.#"));
        builder.AddContent(13, "%");
        builder.CloseElement();
        if (showMrp)
        {
            builder.AddMarkupContent(14, "\r\n                              ");
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "mmrp " + (margin.MrpOver ? "over" : ""));
            builder.AddContent(17, margin.MrpText);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders the payment panel, credit terms, totals, paid-now and balance, the save button, the
    /// RCM note and the pending attachments.
    /// </summary>
    private void RenderSide(RenderTreeBuilder builder)
    {
        builder.OpenElement(574, "div");
        builder.AddAttribute(575, "class", "cbside");
        builder.OpenComponent<BillPaymentPanel>(576);
        builder.AddComponentParameter(577, "SplitButtonId", "purchaseSplitPayment");
        builder.AddComponentParameter(578, "Mode", _mode);
        builder.AddComponentParameter(579, "IsCredit", _credit);
        builder.AddComponentParameter(580, "IsSplit", _splitMode);
        builder.AddComponentParameter(581, "SplitPartCount", _paymentParts.Count);
        builder.AddComponentParameter(582, "SplitDetail", SplitSummary);
        builder.AddComponentParameter(583, "UsesUpi", UsesUpi);
        builder.AddComponentParameter(584, "UpiBanks", (IReadOnlyList<UpiBank>)_upiBanks);
        // UpiBankShown fills the panel's bank choice.
        builder.AddComponentParameter(585, "UpiBankId", UpiBankShown);
        // A null id is accepted, and the change is stored and marks the bill dirty.
        builder.AddComponentParameter(586, "UpiBankIdChanged", Handle<int?>(id =>
        {
            _upiBankId = id;
            SyncDirty();
        }));
        builder.AddComponentParameter(587, "OnModeSelected", Handle<PaymentMode>(SelectPaymentMode));
        builder.AddComponentParameter(588, "OnSplit", EventCallback.Factory.Create(this, OpenSplitPayment));
        builder.CloseComponent();
        builder.AddMarkupContent(589, "\r\n      ");
        builder.OpenElement(590, "div");
        builder.AddAttribute(591, "class", "cbtot");
        // Credit days and due date appear only for a credit purchase; the title text says the two
        // move together.
        if (IsCreditPurchase)
        {
            builder.OpenElement(592, "div");
            builder.AddAttribute(593, "class", "trow disc");
            builder.OpenElement(594, "span");
            builder.AddContent(595, L("BI_CreditDays"));
            builder.CloseElement();
            builder.AddMarkupContent(596, "\r\n            ");
            builder.OpenElement(597, "input");
            builder.AddAttribute(598, "class", "gnum");
            builder.AddAttribute(599, "id", "purchaseCreditDays");
            builder.AddAttribute(600, "inputmode", "numeric");
            builder.AddAttribute(601, "value", _creditDays);
            // SetCreditDays gets the raw input; the due date below is shown from DueDate.
            builder.AddAttribute(602, "oninput", Handle<ChangeEventArgs>(SetCreditDays));
            builder.AddAttribute(603, "title", "Due date = bill date + these days");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(604, "\r\n          ");
            builder.OpenElement(605, "div");
            builder.AddAttribute(606, "class", "trow dim");
            builder.OpenElement(607, "span");
            builder.AddContent(608, L("BI_DueOn"));
            builder.CloseElement();
            builder.AddMarkupContent(609, "\r\n            ");
            builder.OpenComponent<DateBox>(610);
            builder.AddComponentParameter(611, "Class", "gnum duedate");
            builder.AddComponentParameter(612, "id", "purchaseDueDate");
            // The due date is shown as yyyy-MM-dd and changes go through SetDueDate.
            builder.AddComponentParameter(613, "Value", DueDate.ToString("yyyy-MM-dd"));
            builder.AddComponentParameter(614, "OnChange", Handle<ChangeEventArgs>(SetDueDate));
            builder.AddComponentParameter(615, "title", "Due date. Changing it updates the credit days.");
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.OpenElement(616, "div");
        builder.AddAttribute(617, "class", "trow");
        builder.AddMarkupContent(618, "<span>Items</span>");
        builder.OpenElement(619, "b");
        // Only lines with a positive quantity are counted, e.g. three lines where one has quantity
        // 0 show 2.
        builder.AddContent(620, _lines.Count(l => l.Qty > 0m));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(621, "\r\n        ");
        builder.OpenElement(622, "div");
        builder.AddAttribute(623, "class", "trow purchase-all-discount");
        builder.AddAttribute(624, "title", "Sets the discount on every item. You can still change an individual row afterward.");
        builder.AddMarkupContent(625, "<label for=\"purchaseAllDiscount\">All items discount %</label>\r\n          ");
        builder.OpenElement(626, "input");
        builder.AddAttribute(627, "id", "purchaseAllDiscount");
        // The invalid class follows AllItemsDiscountInvalid, and the placeholder comes from
        // AllItemsDiscountPlaceholder.
        builder.AddAttribute(628, "class", "gnum " + (AllItemsDiscountInvalid ? "dalrovio-number-invalid" : ""));
        builder.AddAttribute(629, "inputmode", "decimal");
        builder.AddAttribute(630, "data-min", "0");
        builder.AddAttribute(631, "data-max", "100");
        builder.AddAttribute(632, "data-decimals", "2");
        builder.AddAttribute(633, "placeholder", AllItemsDiscountPlaceholder);
        builder.AddAttribute(634, "value", _allItemsDiscountText);
        builder.AddAttribute(635, "onfocus", Handle<FocusEventArgs>(() => { _editingCell = true; }));
        builder.AddAttribute(636, "onblur", Handle<FocusEventArgs>(() => { _editingCell = false; }));
        builder.AddAttribute(637, "oninput", Handle<ChangeEventArgs>(SetAllItemsDiscount));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(638, "\r\n        ");
        builder.OpenElement(639, "div");
        builder.AddAttribute(640, "class", "trow");
        builder.AddMarkupContent(641, "<span title=\"Purchase value before GST is added\">Purchase value before GST</span>");
        builder.OpenElement(642, "b");
        builder.AddContent(643, Money(_taxable));
        builder.CloseElement();
        builder.CloseElement();
        // CGST and SGST always appear as a pair when either one is non-zero.
        if (_cgst != 0m || _sgst != 0m)
        {
            builder.OpenElement(644, "div");
            builder.AddAttribute(645, "class", "trow");
            builder.AddMarkupContent(646, "<span>CGST</span>");
            builder.OpenElement(647, "b");
            builder.AddContent(648, Money(_cgst));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(649, "\r\n          ");
            builder.OpenElement(650, "div");
            builder.AddAttribute(651, "class", "trow");
            builder.AddMarkupContent(652, "<span>SGST</span>");
            builder.OpenElement(653, "b");
            builder.AddContent(654, Money(_sgst));
            builder.CloseElement();
            builder.CloseElement();
        }
        if (_igst != 0m)
        {
            builder.OpenElement(655, "div");
            builder.AddAttribute(656, "class", "trow");
            builder.AddMarkupContent(657, "<span>IGST</span>");
            builder.OpenElement(658, "b");
            builder.AddContent(659, Money(_igst));
            builder.CloseElement();
            builder.CloseElement();
        }
        if (_cess != 0m)
        {
            builder.OpenElement(660, "div");
            builder.AddAttribute(661, "class", "trow");
            builder.AddMarkupContent(662, "<span>Cess</span>");
            builder.OpenElement(663, "b");
            builder.AddContent(664, Money(_cess));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(665, "div");
        builder.AddAttribute(666, "class", "trow");
        builder.OpenElement(667, "span");
        // The same _gst amount is labelled as input tax credit when ChargeGst is true, and as part
        // of item cost when it is false.
        builder.AddAttribute(668, "title", ChargeGst ? "GST paid to the supplier that may be claimed as input tax credit, subject to eligibility." : "GST paid to the supplier is included in the item cost.");
        builder.AddContent(669, ChargeGst ? "Input GST / ITC" : "Supplier GST · included in cost");
        builder.CloseElement();
        builder.OpenElement(670, "b");
        builder.AddContent(671, Money(_gst));
        builder.CloseElement();
        builder.CloseElement();
        // The round-off row is hidden when the round-off is exactly zero.
        if (_roundOff != 0m)
        {
            builder.OpenElement(672, "div");
            builder.AddAttribute(673, "class", "trow");
            builder.AddMarkupContent(674, "<span>Round off</span>");
            builder.OpenElement(675, "b");
            builder.AddContent(676, Money(_roundOff));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(677, "div");
        builder.AddAttribute(678, "class", "grandrow");
        builder.AddMarkupContent(679, "<span>Grand Total</span>");
        builder.OpenElement(680, "span");
        builder.AddAttribute(681, "class", "gv");
        builder.AddContent(682, Money(_grand));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(683, "\r\n        ");
        builder.OpenElement(684, "div");
        builder.AddAttribute(685, "class", "trow disc");
        builder.AddMarkupContent(686, "<span>Paid now · अभी दिया ₹</span>\r\n          ");
        builder.OpenElement(687, "input");
        builder.AddAttribute(688, "id", "purchasePaidNow");
        builder.AddAttribute(689, "class", "gnum");
        builder.AddAttribute(690, "inputmode", "decimal");
        builder.AddAttribute(691, "data-min", "0");
        builder.AddAttribute(692, "data-decimals", "2");
        builder.AddAttribute(693, "value", Num(_paidNow));
        // Paid now is locked for credit purchases and split payments, so the paid amount is only
        // typed here for a plain single-mode payment.
        builder.AddAttribute(694, "disabled", _credit || _splitMode);
        builder.AddAttribute(695, "onfocus", Handle<FocusEventArgs>(() => { _editingCell = true; }));
        builder.AddAttribute(696, "onblur", Handle<FocusEventArgs>(() => { _editingCell = false; }));
        builder.AddAttribute(697, "oninput", Handle<ChangeEventArgs>(UpdatePaidNow));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(698, "\r\n        ");
        builder.OpenElement(699, "div");
        builder.AddAttribute(700, "class", "trow");
        builder.AddMarkupContent(701, "<span>Balance payable · देना बाकी</span>");
        builder.OpenElement(702, "b");
        // BalanceDue is shown read-only beside the paid-now box.
        builder.AddContent(703, Money(BalanceDue));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(704, "\r\n        ");
        builder.OpenElement(705, "div");
        builder.AddAttribute(706, "class", "billfinish purfinish");
        builder.OpenElement(707, "button");
        builder.AddAttribute(708, "type", "button");
        builder.AddAttribute(709, "id", "purchaseSave");
        builder.AddAttribute(710, "class", "finishsave " + (_saving ? "busy" : ""));
        // While _saving is true the button is disabled and marked busy, so a second click cannot
        // start another Save during one.
        builder.AddAttribute(711, "disabled", _saving);
        builder.AddAttribute(712, "onclick", Handle<MouseEventArgs>(Save));
        builder.OpenElement(713, "span");
        builder.AddContent(714, _correctingId is null ? "Save" : "Save correction");
        builder.CloseElement();
        builder.AddMarkupContent(715, "\r\n            ");
        builder.AddMarkupContent(716, "<span class=\"fkeys\"><kbd>Ctrl</kbd><kbd>S</kbd></span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(717, "\r\n      ");
        // tabindex 0 lets keyboard users reach the RCM note and its title text.
        builder.OpenElement(718, "div");
        builder.AddAttribute(719, "class", "rcmline");
        builder.AddAttribute(720, "tabindex", "0");
        builder.AddAttribute(721, "title", L("PI_RcmDisabledNote"));
        builder.AddMarkupContent(722, "<span class=\"rcmtag\">RCM</span>\r\n        ");
        builder.OpenElement(723, "span");
        builder.AddAttribute(724, "class", "rcmtxt");
        builder.AddContent(725, L("PI_RcmDisabledTitle"));
        builder.CloseElement();
        builder.AddMarkupContent(726, "\r\n        ");
        builder.AddMarkupContent(727, "<span class=\"rcminfo\" aria-hidden=\"true\">ⓘ</span>");
        builder.CloseElement();
        builder.AddMarkupContent(728, "\r\n\r\n      ");
        builder.OpenElement(729, "div");
        builder.AddAttribute(730, "class", "attachrow");
        builder.OpenElement(731, "button");
        builder.AddAttribute(732, "class", "attachbtn");
        // F6 is shown beside the label as this button's key.
        builder.AddAttribute(733, "onclick", Handle<MouseEventArgs>(PickBills));
        builder.AddAttribute(734, "title", "Supplier bill or delivery challan · PDF/JPG/PNG, up to 15 MB each · सप्लायर बिल या डिलीवरी चालान · 15 MB तक");
        builder.AddMarkupContent(735, "📎 ");
        builder.AddContent(736, L("BI_Attach"));
        builder.AddContent(737, " ");
        builder.AddMarkupContent(738, "<kbd>F6</kbd>");
        builder.CloseElement();
        if (_pendingDocs.Count > 0)
        {
            builder.OpenElement(739, "div");
            builder.AddAttribute(740, "class", "attached");
            // The remove lambda runs on a later click, not during this loop, so removing from
            // _pendingDocs does not change the list while it is being enumerated.
            foreach (var doc in _pendingDocs)
            {
                builder.OpenElement(741, "span");
                builder.AddAttribute(742, "class", "chipfile");
                builder.OpenElement(743, "span");
                builder.AddAttribute(744, "class", "attachedname");
                builder.AddAttribute(745, "title", Path.GetFileName(doc));
                builder.AddContent(746, Path.GetFileName(doc));
                builder.CloseElement();
                builder.AddMarkupContent(747, "\r\n                    ");
                builder.OpenElement(748, "button");
                builder.AddAttribute(749, "type", "button");
                builder.AddAttribute(750, "class", "viewbill");
                builder.AddAttribute(751, "title", "View this supplier bill");
                builder.AddAttribute(752, "aria-label", "View " + Path.GetFileName(doc));
                // Each file's view button opens the preview for that file's full path.
                builder.AddAttribute(753, "onclick", Handle<MouseEventArgs>(() => OpenPendingBillPreview(doc)));
                builder.AddMarkupContent(754, "👁 View · देखें");
                builder.CloseElement();
                builder.AddMarkupContent(755, "\r\n                    ");
                builder.OpenElement(756, "button");
                builder.AddAttribute(757, "class", "cx");
                builder.AddAttribute(758, "title", "Remove");
                // Remove only takes the path out of the pending list; nothing is attached until
                // Save.
                builder.AddAttribute(759, "onclick", Handle<MouseEventArgs>(() => { _pendingDocs.Remove(doc); SyncDirty(); }));
                builder.AddMarkupContent(760, "✕");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.AddMarkupContent(761, "<span class=\"attnote\">Attached to the bill when you Save · सेव करते ही लगेंगी</span>");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the modal preview of a pending attachment with page paging, rotation and zoom.
    /// </summary>
    private void RenderPendingBillPreview(RenderTreeBuilder builder)
    {
        // The local copy is read for display. The click lambdas read _pendingBillPreview again, so
        // they act on whatever preview is current when clicked.
        var preview = _pendingBillPreview;
        builder.OpenElement(762, "div");
        builder.AddAttribute(763, "class", "scrim scrimfull");
        // A click on the scrim closes the preview. The section stops click propagation, so clicks
        // inside it do not.
        builder.AddAttribute(764, "onclick", Handle<MouseEventArgs>(ClosePendingBillPreview));
        builder.OpenElement(765, "section");
        builder.AddAttribute(766, "class", "pendingbillpreview");
        builder.AddAttribute(767, "role", "dialog");
        builder.AddAttribute(768, "aria-modal", "true");
        builder.AddAttribute(769, "aria-label", "Supplier bill preview");
        builder.AddEventStopPropagationAttribute(770, "onclick", true);
        builder.OpenElement(771, "header");
        builder.OpenElement(772, "div");
        builder.AddMarkupContent(773, "<h2>Supplier bill · सप्लायर बिल</h2>");
        builder.OpenElement(774, "p");
        builder.AddAttribute(775, "title", preview.Path);
        builder.AddContent(776, Path.GetFileName(preview.Path));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(777, "\r\n          ");
        builder.OpenElement(778, "button");
        builder.AddAttribute(779, "type", "button");
        builder.AddAttribute(780, "data-modal-close");
        builder.AddAttribute(781, "aria-label", "Close bill preview");
        builder.AddAttribute(782, "onclick", Handle<MouseEventArgs>(ClosePendingBillPreview));
        builder.AddMarkupContent(783, "✕");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(784, "\r\n        ");
        builder.OpenElement(785, "div");
        builder.AddAttribute(786, "class", "pendingbilltools");
        builder.OpenElement(787, "button");
        builder.AddAttribute(788, "type", "button");
        // Previous is disabled on page 1 and while a page is loading.
        builder.AddAttribute(789, "disabled", preview.Page <= 1 || preview.Loading);
        builder.AddAttribute(790, "title", "Previous page");
        builder.AddAttribute(791, "onclick", Handle<MouseEventArgs>(() => LoadPendingBillPreviewPage(_pendingBillPreview.Page - 1)));
        builder.AddMarkupContent(792, "‹");
        builder.CloseElement();
        builder.AddMarkupContent(793, "\r\n          ");
        builder.OpenElement(794, "b");
        builder.AddContent(795, "Page ");
        builder.AddContent(796, preview.Page);
        builder.AddContent(797, " of ");
        // A page count of 0 still reads "Page 1 of 1".
        builder.AddContent(798, Math.Max(1, preview.PageCount));
        builder.CloseElement();
        builder.AddMarkupContent(799, "\r\n          ");
        builder.OpenElement(800, "button");
        builder.AddAttribute(801, "type", "button");
        // Next is disabled on the last page, or when the page count is unknown or 0, and while
        // loading.
        builder.AddAttribute(802, "disabled", preview.Page >= preview.PageCount || preview.Loading);
        builder.AddAttribute(803, "title", "Next page");
        builder.AddAttribute(804, "onclick", Handle<MouseEventArgs>(() => LoadPendingBillPreviewPage(_pendingBillPreview.Page + 1)));
        builder.AddMarkupContent(805, "›");
        builder.CloseElement();
        builder.AddMarkupContent(806, "\r\n          ");
        builder.OpenElement(807, "button");
        builder.AddAttribute(808, "type", "button");
        builder.AddAttribute(809, "title", "Rotate page");
        builder.AddAttribute(810, "onclick", Handle<MouseEventArgs>(RotatePendingBillPreview));
        builder.AddMarkupContent(811, "↻");
        builder.CloseElement();
        builder.AddMarkupContent(812, "\r\n          ");
        builder.OpenElement(813, "label");
        builder.AddContent(814, "Zoom ");
        builder.OpenElement(815, "input");
        builder.AddAttribute(816, "type", "range");
        builder.AddAttribute(817, "min", "60");
        builder.AddAttribute(818, "max", "180");
        builder.AddAttribute(819, "step", "10");
        // The binder writes the slider value into Zoom, and SetUpdatesAttributeName lets the diff
        // treat value as browser-edited; the range runs 60 to 180 in steps of 10.
        builder.AddAttribute(820, "value", BindConverter.FormatValue(preview.Zoom));
        builder.AddAttribute(821, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _pendingBillPreview.Zoom = value, preview.Zoom));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(822, "\r\n        ");
        builder.OpenElement(823, "div");
        builder.AddAttribute(824, "class", "pendingbillcanvas");
        // Loading shows a message, a data URL shows the image, and anything else shows the stored
        // error or the default note.
        if (preview.Loading)
        {
            builder.AddMarkupContent(825, "<div class=\"pendingbillempty\">Opening bill…</div>");
        }
        else if (!string.IsNullOrWhiteSpace(preview.DataUrl))
        {
            builder.OpenElement(826, "img");
            builder.AddAttribute(827, "src", preview.DataUrl);
            builder.AddAttribute(828, "alt", $"Supplier bill page {preview.Page}");
            builder.AddAttribute(829, "style", PendingBillPreviewStyle(preview));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(830, "div");
            builder.AddAttribute(831, "class", "pendingbillempty");
            builder.AddContent(832, preview.Error ?? "Preview is unavailable. The attached file was not changed.");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(833, "\r\n        ");
        builder.OpenElement(834, "footer");
        builder.OpenElement(835, "button");
        builder.AddAttribute(836, "type", "button");
        builder.AddAttribute(837, "data-modal-default");
        builder.AddAttribute(838, "onclick", Handle<MouseEventArgs>(ClosePendingBillPreview));
        builder.AddMarkupContent(839, "Close · बंद करें ");
        builder.AddMarkupContent(840, "<kbd>Esc</kbd>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the dialog for a bill read automatically: a status banner, a duplicate warning, the
    /// original bill beside the editable fields, and a footer whose Use button waits for
    /// AiReviewReady.
    /// </summary>
    private void RenderAiReview(RenderTreeBuilder builder)
    {
        // Validation runs once per render and the same result is passed to every helper, so
        // banner, fields and button all agree.
        var validation = ValidateAiReview(_aiReview);
        builder.OpenElement(841, "div");
        builder.AddAttribute(842, "class", "scrim scrimfull");
        builder.AddAttribute(843, "onclick", Handle<MouseEventArgs>(CloseAiReview));
        builder.OpenElement(844, "section");
        builder.AddAttribute(845, "class", "aireview");
        builder.AddAttribute(846, "role", "dialog");
        builder.AddAttribute(847, "aria-modal", "true");
        builder.AddAttribute(848, "aria-label", "Review supplier bill");
        builder.AddEventStopPropagationAttribute(849, "onclick", true);
        builder.OpenElement(850, "header");
        builder.OpenElement(851, "div");
        builder.OpenElement(852, "h2");
        builder.AddContent(853, L("PR_Title"));
        builder.CloseElement();
        builder.OpenElement(854, "p");
        builder.AddContent(855, L("PR_Subtitle"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(856, "\r\n          ");
        builder.OpenElement(857, "button");
        builder.AddAttribute(858, "type", "button");
        builder.AddAttribute(859, "data-modal-close");
        builder.AddAttribute(860, "aria-label", "Close");
        builder.AddAttribute(861, "onclick", Handle<MouseEventArgs>(CloseAiReview));
        builder.AddMarkupContent(862, "✕");
        builder.CloseElement();
        builder.CloseElement();
        // Both counts skip rows marked Leave out. Undecided and kept rows count.
        var confirmedCount = _aiReview.Lines.Count(x => x.Counts && x.Confirmed);
        var countedCount = _aiReview.Lines.Count(x => x.Counts);
        // Banners are tried in this order: a suspected multi-invoice file, then red fields or
        // unmatched items, then unticked lines, then acknowledged GST notes, then all ready. Only
        // the first that applies is shown.
        if (_aiReview.MultipleInvoicesSuspected)
        {
            builder.OpenElement(863, "div");
            builder.AddAttribute(864, "class", "aihardstop");
            builder.OpenElement(865, "b");
            builder.AddContent(866, L("PR_MultiTitle"));
            builder.CloseElement();
            builder.AddContent(867, " ");
            builder.AddContent(868, L("PR_MultiBody"));
            builder.CloseElement();
        }
        else if (AiHasEditableRed(validation) || _aiReview.RequiredMatchCount > 0)
        {
            // Red fields or a positive RequiredMatchCount show the legend for red and amber marks.
            builder.OpenElement(869, "div");
            builder.AddAttribute(870, "class", "aiissues");
            builder.OpenElement(871, "b");
            builder.AddContent(872, L("PR_FixReds"));
            builder.CloseElement();
            builder.AddMarkupContent(873, "\r\n            ");
            builder.OpenElement(874, "span");
            builder.AddAttribute(875, "class", "aikey");
            builder.AddMarkupContent(876, "<i class=\"dot err\"></i>");
            builder.AddContent(877, L("PR_LegendRed"));
            builder.CloseElement();
            builder.OpenElement(878, "span");
            builder.AddAttribute(879, "class", "aikey");
            builder.AddMarkupContent(880, "<i class=\"dot warn\"></i>");
            builder.AddContent(881, L("PR_LegendAmber"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (confirmedCount < countedCount)
        {
            // Example: 5 rows with one left out and 3 ticked give "3 / 4".
            builder.OpenElement(882, "div");
            builder.AddAttribute(883, "class", "aiissues");
            builder.OpenElement(884, "b");
            builder.AddContent(885, L("PR_CheckLinesLabel"));
            builder.AddContent(886, " ");
            builder.AddContent(887, confirmedCount);
            builder.AddContent(888, " / ");
            builder.AddContent(889, countedCount);
            builder.CloseElement();
            builder.AddMarkupContent(890, "\r\n            ");
            builder.OpenElement(891, "span");
            builder.AddAttribute(892, "class", "aikey");
            builder.AddContent(893, L("PR_VerifyBeforeTick"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_aiReview.Lines.Any(x => AiItemGstNote(x) != null))
        {
            // Reached only when every counted line is ticked and at least one line has a GST note.
            builder.AddMarkupContent(894, "<div class=\"aiissues\"><b>All lines checked; GST warnings were acknowledged.</b>\r\n            <span class=\"aikey\">Each line uses the GST printed by the supplier. The item's usual selling GST is not changed.</span></div>");
        }
        else
        {
            builder.OpenElement(895, "div");
            builder.AddAttribute(896, "class", "aiready");
            builder.OpenElement(897, "b");
            builder.AddContent(898, L("PR_AllCheckedLabel"));
            builder.CloseElement();
            builder.CloseElement();
        }
        // A duplicate warning shows alongside any banner; CheckAiDuplicate refreshes it when the
        // supplier or bill number changes.
        if (!string.IsNullOrWhiteSpace(_aiDuplicate))
        {
            builder.OpenElement(899, "div");
            builder.AddAttribute(900, "class", "aidup");
            builder.AddMarkupContent(901, "⚠ ");
            builder.AddContent(902, _aiDuplicate);
            builder.CloseElement();
        }
        builder.OpenElement(903, "div");
        builder.AddAttribute(904, "class", "aireviewbody");
        RenderAiSource(builder);
        builder.AddMarkupContent(962, "\r\n          ");
        builder.OpenElement(963, "div");
        builder.AddAttribute(964, "class", "aifields");
        RenderAiIssues(builder, validation);
        RenderAiHeader(builder, validation);
        // The active page is worked out once and shared by the tabs and the lines, so the
        // highlighted tab and the rows shown always match.
        var activePage = AiActiveReviewPage(_aiReview);
        RenderAiPageTabs(builder, activePage);
        RenderAiLines(builder, validation, activePage);
        builder.CloseElement();
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(_aiReview.Error))
        {
            builder.OpenElement(1255, "div");
            builder.AddAttribute(1256, "class", "aierror");
            builder.AddContent(1257, _aiReview.Error);
            builder.CloseElement();
        }
        builder.OpenElement(1258, "footer");
        builder.OpenElement(1259, "button");
        builder.AddAttribute(1260, "data-modal-close");
        builder.AddAttribute(1261, "onclick", Handle<MouseEventArgs>(CloseAiReview));
        builder.AddContent(1262, L("PR_Cancel"));
        builder.AddContent(1263, " ");
        builder.AddMarkupContent(1264, "<kbd>Esc</kbd>");
        builder.CloseElement();
        builder.AddMarkupContent(1265, "\r\n          ");
        builder.OpenElement(1266, "button");
        builder.AddAttribute(1267, "class", "apply");
        builder.AddAttribute(1268, "data-modal-default");
        // The Use button stays disabled until AiReviewReady accepts the state and its validation.
        builder.AddAttribute(1269, "disabled", !AiReviewReady(_aiReview, validation));
        builder.AddAttribute(1270, "onclick", Handle<MouseEventArgs>(UseAiDraft));
        builder.AddContent(1271, L("PR_UseInBill"));
        builder.AddContent(1272, " ");
        builder.AddMarkupContent(1273, "<kbd>Enter</kbd>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the original bill beside the fields, with page paging, rotation, zoom and the
    /// evidence text of the last field or row picked.
    /// </summary>
    private void RenderAiSource(RenderTreeBuilder builder)
    {
        builder.OpenElement(905, "aside");
        builder.AddAttribute(906, "class", "aisource");
        builder.AddAttribute(907, "aria-label", L("PR_OriginalBill"));
        builder.OpenElement(908, "div");
        builder.AddAttribute(909, "class", "aisourcetools");
        builder.OpenElement(910, "b");
        builder.AddContent(911, L("PR_OriginalBill"));
        builder.CloseElement();
        builder.AddMarkupContent(912, "<span class=\"sp\"></span>\r\n              ");
        builder.OpenElement(913, "button");
        // Paging here follows _aiReview's source page and load state, separate from the attachment
        // preview.
        builder.AddAttribute(914, "disabled", _aiReview.SourcePage <= 1 || _aiReview.SourceLoading);
        builder.AddAttribute(915, "onclick", Handle<MouseEventArgs>(() => LoadAiSourcePage(_aiReview.SourcePage - 1)));
        builder.AddMarkupContent(916, "‹");
        builder.CloseElement();
        builder.AddMarkupContent(917, "\r\n              ");
        builder.OpenElement(918, "span");
        builder.AddContent(919, _aiReview.SourcePage);
        builder.AddContent(920, " / ");
        builder.AddContent(921, Math.Max(1, _aiReview.SourcePageCount));
        builder.CloseElement();
        builder.AddMarkupContent(922, "\r\n              ");
        builder.OpenElement(923, "button");
        builder.AddAttribute(924, "disabled", _aiReview.SourcePage >= _aiReview.SourcePageCount || _aiReview.SourceLoading);
        builder.AddAttribute(925, "onclick", Handle<MouseEventArgs>(() => LoadAiSourcePage(_aiReview.SourcePage + 1)));
        builder.AddMarkupContent(926, "›");
        builder.CloseElement();
        builder.AddMarkupContent(927, "\r\n              ");
        builder.OpenElement(928, "button");
        builder.AddAttribute(929, "title", L("PR_Rotate"));
        builder.AddAttribute(930, "onclick", Handle<MouseEventArgs>(RotateAiSource));
        builder.AddMarkupContent(931, "↻");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(932, "\r\n            ");
        builder.OpenElement(933, "div");
        builder.AddAttribute(934, "class", "aisourcezoom");
        builder.OpenElement(935, "span");
        builder.AddContent(936, L("PR_Zoom"));
        builder.CloseElement();
        builder.OpenElement(937, "input");
        builder.AddAttribute(938, "type", "range");
        builder.AddAttribute(939, "min", "60");
        builder.AddAttribute(940, "max", "180");
        builder.AddAttribute(941, "step", "10");
        builder.AddAttribute(942, "value", BindConverter.FormatValue(_aiReview.SourceZoom));
        // The binder stores the slider value in SourceZoom; the range runs 60 to 180 in steps of
        // 10.
        builder.AddAttribute(943, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _aiReview.SourceZoom = value, _aiReview.SourceZoom));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(944, "\r\n            ");
        builder.OpenElement(945, "div");
        builder.AddAttribute(946, "class", "aisourcecanvas");
        if (_aiReview.SourceLoading)
        {
            builder.OpenElement(947, "div");
            builder.AddAttribute(948, "class", "aisourceempty");
            builder.AddContent(949, L("PR_OpeningPage"));
            builder.CloseElement();
        }
        else if (!string.IsNullOrWhiteSpace(_aiReview.SourceDataUrl))
        {
            builder.OpenElement(950, "img");
            builder.AddAttribute(951, "src", _aiReview.SourceDataUrl);
            builder.AddAttribute(952, "alt", L("PR_OriginalBill") + " " + _aiReview.SourcePage.ToString());
            builder.AddAttribute(953, "style", AiSourceStyle(_aiReview));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(954, "div");
            builder.AddAttribute(955, "class", "aisourceempty");
            builder.AddContent(956, _aiReview.SourceError ?? L("PR_PreviewUnavailable"));
            builder.CloseElement();
        }
        builder.CloseElement();
        // Evidence appears only after ShowAiEvidence has put text into ActiveEvidence.
        if (!string.IsNullOrWhiteSpace(_aiReview.ActiveEvidence))
        {
            builder.OpenElement(957, "div");
            builder.AddAttribute(958, "class", "aievidence");
            builder.AddMarkupContent(959, "Read text — check against the original: “");
            builder.AddContent(960, _aiReview.ActiveEvidence);
            builder.AddMarkupContent(961, "”");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Lists blocking issues in red and warnings in amber, each cut to a few entries with a "+N"
    /// count for the rest.
    /// </summary>
    private void RenderAiIssues(RenderTreeBuilder builder, PurchaseExtractionValidationResult validation)
    {
        // The blocking list is built once so its count and its first entries come from the same
        // list.
        var blocking = AiBlockingIssues(validation).ToList();
        if (blocking.Count > 0)
        {
            builder.OpenElement(965, "div");
            builder.AddAttribute(966, "class", "aiissuelist");
            // At most four blocking issues are listed, e.g. six give four entries and "+2".
            foreach (var issue in blocking.Take(4))
            {
                builder.OpenElement(967, "span");
                builder.AddAttribute(968, "class", "err");
                builder.AddContent(969, AiIssueText(issue));
                builder.CloseElement();
            }
            if (blocking.Count > 4)
            {
                builder.OpenElement(970, "span");
                builder.AddAttribute(971, "class", "more");
                builder.AddContent(972, "+");
                builder.AddContent(973, blocking.Count - 4);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // Warnings come from AiVisibleIssues, filtered to the Warning severity, and are capped at
        // three.
        var warnings = AiVisibleIssues(_aiReview, validation)
            .Where(x => x.Severity == ExtractionIssueSeverity.Warning)
            .ToList();
        if (warnings.Count > 0)
        {
            builder.OpenElement(974, "div");
            builder.AddAttribute(975, "class", "aiissuelist");
            foreach (var issue in warnings.Take(3))
            {
                builder.OpenElement(976, "span");
                builder.AddAttribute(977, "class", "warn");
                builder.AddContent(978, AiIssueText(issue));
                builder.CloseElement();
            }
            if (warnings.Count > 3)
            {
                builder.OpenElement(979, "span");
                builder.AddAttribute(980, "class", "more");
                builder.AddContent(981, "+");
                builder.AddContent(982, warnings.Count - 3);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Renders the supplier choice, the supplier bill number and the bill date for the bill being
    /// read.
    /// </summary>
    private void RenderAiHeader(RenderTreeBuilder builder, PurchaseExtractionValidationResult validation)
    {
        builder.OpenElement(983, "div");
        builder.AddAttribute(984, "class", "aiheadgrid");
        builder.OpenElement(985, "label");
        builder.AddAttribute(986, "class", AiSupplierClass(_aiReview, validation));
        builder.AddAttribute(987, "title", AiSupplierTitle(_aiReview, validation));
        // focusin bubbles from the inner controls, unlike focus, so focusing the select or input
        // inside the label shows the header evidence.
        builder.AddAttribute(988, "onfocusin", Handle<FocusEventArgs>(() => ShowAiEvidence(_aiReview.HeaderEvidencePage, _aiReview.HeaderEvidenceText)));
        builder.AddMarkupContent(989, "Supplier\r\n                ");
        builder.OpenElement(990, "span");
        builder.AddAttribute(991, "class", "aimatchcell");
        builder.OpenElement(992, "select");
        builder.AddAttribute(993, "value", BindConverter.FormatValue(_aiReview.SupplierId));
        // 0 is the "Choose supplier" option. Picking a supplier re-runs CheckAiDuplicate because
        // supplier and bill number together decide a duplicate.
        builder.AddAttribute(994, "onchange", EventCallback.Factory.CreateBinder(this, (int value) =>
        {
            _aiReview.SupplierId = value;
            CheckAiDuplicate();
        }, _aiReview.SupplierId));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(995, "option");
        builder.AddAttribute(996, "value", "0");
        builder.AddMarkupContent(997, "— Choose supplier —");
        builder.CloseElement();
        foreach (var supplier in _suppliers)
        {
            builder.OpenElement(998, "option");
            builder.AddAttribute(999, "value", supplier.Id);
            builder.AddContent(1000, supplier.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(1001, "\r\n                  ");
        builder.OpenElement(1002, "button");
        builder.AddAttribute(1003, "type", "button");
        builder.AddAttribute(1004, "title", L("PR_AddSupplierTip"));
        builder.AddAttribute(1005, "onclick", Handle<MouseEventArgs>(OpenAiAddSupplier));
        builder.AddMarkupContent(1006, "＋ New");
        builder.CloseElement();
        builder.CloseElement();
        // The supplier name as read from the bill is shown under the choice so it can be compared
        // with the master list.
        var extractedSupplier = AiExtractedSupplier;
        if (!string.IsNullOrEmpty(extractedSupplier))
        {
            builder.OpenElement(1007, "small");
            builder.AddAttribute(1008, "class", "aiextract");
            builder.AddMarkupContent(1009, "<b>Bill says:</b> ");
            builder.AddContent(1010, extractedSupplier);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(1011, "\r\n              ");
        builder.OpenElement(1012, "label");
        builder.AddAttribute(1013, "class", AiHeaderClass(validation, "InvoiceNumber"));
        builder.AddAttribute(1014, "title", AiFieldTitle(validation, null, "InvoiceNumber"));
        builder.AddAttribute(1015, "onfocusin", Handle<FocusEventArgs>(() => ShowAiEvidence(_aiReview.HeaderEvidencePage, _aiReview.HeaderEvidenceText)));
        builder.AddContent(1016, "Supplier bill no.");
        builder.OpenElement(1017, "input");
        builder.AddAttribute(1018, "value", _aiReview.InvoiceNumber);
        // The bill number is written on change, not on each keystroke, and then CheckAiDuplicate
        // runs again.
        builder.AddAttribute(1019, "onchange", EventCallback.Factory.CreateBinder(this, (string value) =>
        {
            _aiReview.InvoiceNumber = value;
            CheckAiDuplicate();
        }, _aiReview.InvoiceNumber));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1020, "\r\n              ");
        builder.OpenElement(1021, "label");
        builder.AddAttribute(1022, "class", AiHeaderClass(validation, "InvoiceDate"));
        builder.AddAttribute(1023, "title", AiFieldTitle(validation, null, "InvoiceDate"));
        builder.AddAttribute(1024, "onfocusin", Handle<FocusEventArgs>(() => ShowAiEvidence(_aiReview.HeaderEvidencePage, _aiReview.HeaderEvidenceText)));
        builder.AddContent(1025, "Bill date");
        builder.OpenElement(1026, "input");
        builder.AddAttribute(1027, "placeholder", "dd-MM-yyyy");
        builder.AddAttribute(1028, "value", _aiReview.InvoiceDate);
        // The bill date is kept as typed text with a dd-MM-yyyy placeholder; it is not part of the
        // duplicate check.
        builder.AddAttribute(1029, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _aiReview.InvoiceDate = value, _aiReview.InvoiceDate));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Tabs appear only when the lines come from more than one page.
    /// </summary>
    private void RenderAiPageTabs(RenderTreeBuilder builder, int activePage)
    {
        var pages = AiReviewPages(_aiReview);
        if (pages.Count <= 1)
        {
            return;
        }
        builder.OpenElement(1030, "div");
        builder.AddAttribute(1031, "class", "aipagetabs");
        builder.AddAttribute(1032, "role", "tablist");
        builder.AddAttribute(1033, "aria-label", "Bill pages");
        foreach (var reviewPage in pages)
        {
            builder.OpenElement(1034, "button");
            builder.AddAttribute(1035, "type", "button");
            builder.AddAttribute(1036, "role", "tab");
            builder.AddAttribute(1037, "aria-selected", reviewPage == activePage);
            builder.AddAttribute(1038, "class", reviewPage == activePage ? "active" : "");
            builder.AddAttribute(1039, "title", $"Show items read from page {reviewPage}");
            builder.AddAttribute(1040, "onclick", Handle<MouseEventArgs>(() => SelectAiReviewPage(reviewPage)));
            builder.AddMarkupContent(1041, "\r\n                    Page ");
            builder.AddContent(1042, reviewPage);
            builder.AddContent(1043, " ");
            builder.OpenElement(1044, "span");
            // Each tab shows how many rows belong to its page, with pages below 1 counted as page
            // 1.
            builder.AddContent(1045, _aiReview.Lines.Count(x => Math.Max(1, x.EvidencePage) == reviewPage));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the read lines of the active page as an editable table. Each row has item matching,
    /// HSN, quantity, rate, discount, GST, the amount before GST, pharmacy batch fields and a tick
    /// button.
    /// </summary>
    private void RenderAiLines(RenderTreeBuilder builder, PurchaseExtractionValidationResult validation, int activePage)
    {
        builder.OpenElement(1046, "div");
        builder.AddAttribute(1047, "class", "aitablewrap");
        builder.OpenElement(1048, "table");
        builder.AddAttribute(1049, "class", "aitable");
        builder.OpenElement(1050, "thead");
        builder.OpenElement(1051, "tr");
        builder.AddMarkupContent(1052, "<th class=\"aiocrh\">Bill item (OCR)</th>");
        builder.AddMarkupContent(1053, "<th class=\"aimatchh\">Your master item match</th>");
        builder.AddMarkupContent(1054, "<th class=\"aihsnh\" title=\"GST classification code\">HSN/SAC</th>");
        builder.AddMarkupContent(1055, "<th class=\"aiqtyh\">Qty</th>");
        builder.AddMarkupContent(1056, "<th class=\"airateh\">Rate ₹</th>");
        builder.AddMarkupContent(1057, "<th class=\"aidisch\">Disc %</th>");
        builder.AddMarkupContent(1058, "<th class=\"aigsth\">GST %</th>");
        builder.AddMarkupContent(1059, "<th class=\"aitotalh\" title=\"Amount before GST\">Before GST ₹</th>");
        // The pharmacy header column has to match the pharmacy cell emitted for each row, or the
        // columns would shift.
        if (Biz == BusinessType.Pharmacy)
        {
            builder.AddMarkupContent(1060, "<th class=\"aibatchh\">Batch / Exp / MRP</th>");
        }
        builder.AddMarkupContent(1061, "<th class=\"aiconfirmh\" title=\"Tick each line after checking it against the bill\">Status</th>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1062, "\r\n                ");
        builder.OpenElement(1063, "tbody");
        // The paired index is what every validation lookup for this row uses.
        foreach (var (line, index) in AiReviewLinesForPage(_aiReview, activePage))
        {
            var gstNote = AiItemGstNote(line);
            builder.OpenElement(1064, "tr");
            builder.AddAttribute(1065, "class", AiRowClass(line));
            // Clicking a row shows its source page and evidence text beside it.
            builder.AddAttribute(1066, "onclick", Handle<MouseEventArgs>(() => ShowAiEvidence(line.EvidencePage, line.EvidenceText)));
            builder.OpenElement(1067, "td");
            builder.AddAttribute(1068, "class", "aidesc");
            builder.AddAttribute(1069, "title", line.Description);
            builder.OpenElement(1070, "div");
            builder.AddAttribute(1071, "class", "aiocritem");
            builder.AddContent(1072, line.Description);
            builder.CloseElement();
            // Suspected repeats ask whether the row was billed twice; DecideRepeat records the
            // answer.
            if (line.SuspectedRepeat)
            {
                builder.OpenElement(1073, "div");
                builder.AddAttribute(1074, "class", "airepeat");
                builder.AddAttribute(1075, "role", "group");
                builder.AddAttribute(1076, "aria-label", "Repeated row: keep or leave out");
                builder.AddMarkupContent(1077, "<small>Same as the last row of the previous page. Billed twice?</small>\r\n                          ");
                builder.OpenElement(1078, "button");
                builder.AddAttribute(1079, "type", "button");
                // Neither button is pressed while Included is null, i.e. until the user decides.
                builder.AddAttribute(1080, "class", line.Included == true ? "on" : "");
                builder.AddAttribute(1081, "aria-pressed", line.Included == true ? "true" : "false");
                builder.AddAttribute(1082, "onclick", Handle<MouseEventArgs>(() => DecideRepeat(line, true)));
                builder.AddEventStopPropagationAttribute(1083, "onclick", true);
                builder.AddContent(1084, "Keep");
                builder.CloseElement();
                builder.AddMarkupContent(1085, "\r\n                          ");
                builder.OpenElement(1086, "button");
                builder.AddAttribute(1087, "type", "button");
                builder.AddAttribute(1088, "class", line.Included == false ? "on" : "");
                builder.AddAttribute(1089, "aria-pressed", line.Included == false ? "true" : "false");
                builder.AddAttribute(1090, "onclick", Handle<MouseEventArgs>(() => DecideRepeat(line, false)));
                builder.AddEventStopPropagationAttribute(1091, "onclick", true);
                builder.AddContent(1092, "Leave out");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(1093, "\r\n                    ");
            builder.OpenElement(1094, "td");
            builder.AddAttribute(1095, "class", "aimatch");
            builder.OpenElement(1096, "span");
            builder.AddAttribute(1097, "class", "aimatchcell");
            builder.OpenElement(1098, "span");
            builder.AddAttribute(1099, "class", "aimatchsearch");
            builder.OpenElement(1100, "input");
            builder.AddAttribute(1101, "value", line.ItemSearch);
            builder.AddAttribute(1102, "placeholder", "Search existing items");
            builder.AddAttribute(1103, "title", AiItemSearchTitle(line));
            // Typing runs SearchAiExistingItems for this row only; the search box stops click and
            // keydown from reaching the row and the page.
            builder.AddAttribute(1104, "oninput", Handle<ChangeEventArgs>(e => SearchAiExistingItems(line, e.Value?.ToString())));
            builder.AddAttribute(1105, "onfocus", Handle<FocusEventArgs>(() => OpenAiExistingItemSearch(line)));
            // Blur closes the candidate list; picking from it relies on mousedown below.
            builder.AddAttribute(1106, "onblur", Handle<FocusEventArgs>(() => { line.ItemSearchOpen = false; }));
            builder.AddEventStopPropagationAttribute(1107, "onclick", true);
            builder.AddEventStopPropagationAttribute(1108, "onkeydown", true);
            builder.CloseElement();
            if (line.ItemSearchOpen)
            {
                builder.OpenElement(1109, "span");
                builder.AddAttribute(1110, "class", "aiitemresults");
                // Stopping mousedown here keeps the row's handlers from seeing clicks inside the
                // list.
                builder.AddEventStopPropagationAttribute(1111, "onmousedown", true);
                if (line.Candidates.Count == 0)
                {
                    builder.AddMarkupContent(1112, "<span class=\"aiitemempty\">No existing item found — use + to create it</span>");
                }
                else
                {
                    foreach (var item in line.Candidates)
                    {
                        builder.OpenElement(1113, "button");
                        builder.AddAttribute(1114, "type", "button");
                        builder.AddAttribute(1115, "class", "aiitemoption " + (item.Id == line.ItemId ? "selected" : ""));
                        builder.AddAttribute(1116, "title", item.ItemName);
                        // preventDefault on mousedown keeps focus in the search box, so its blur
                        // does not close the list before SelectAiExistingItem runs.
                        builder.AddAttribute(1117, "onmousedown", Handle<MouseEventArgs>(() => SelectAiExistingItem(line, item)));
                        builder.AddEventPreventDefaultAttribute(1118, "onmousedown", true);
                        builder.OpenElement(1119, "b");
                        builder.AddContent(1120, item.ItemName);
                        builder.CloseElement();
                        builder.OpenElement(1121, "small");
                        builder.AddContent(1122, AiItemSearchMeta(item));
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(1123, "span");
            builder.AddAttribute(1124, "class", "aiitemactions");
            // The edit pencil needs a matched item.
            if (line.ItemId != 0)
            {
                builder.OpenElement(1125, "button");
                builder.AddAttribute(1126, "type", "button");
                builder.AddAttribute(1127, "class", "aiitemedit");
                builder.AddAttribute(1128, "title", "Edit this selected item in Item Master");
                builder.AddAttribute(1129, "aria-label", "Edit selected master item");
                builder.AddAttribute(1130, "onclick", Handle<MouseEventArgs>(() => OpenAiEditItem(line)));
                builder.AddEventStopPropagationAttribute(1131, "onclick", true);
                builder.AddMarkupContent(1132, "✎");
                builder.CloseElement();
            }
            builder.OpenElement(1133, "button");
            builder.AddAttribute(1134, "type", "button");
            builder.AddAttribute(1135, "title", "Create a new item only when it does not exist");
            builder.AddAttribute(1136, "aria-label", "Create a new inventory item");
            // The create button is always offered; its title asks that it only be used when no
            // item exists.
            builder.AddAttribute(1137, "onclick", Handle<MouseEventArgs>(() => OpenAiAddItem(line)));
            builder.AddEventStopPropagationAttribute(1138, "onclick", true);
            builder.AddMarkupContent(1139, "＋");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1140, "\r\n                      ");
            builder.OpenElement(1141, "span");
            builder.AddAttribute(1142, "class", AiMatchBadgeClass(line));
            builder.AddContent(1143, AiMatchLabel(line));
            builder.CloseElement();
            builder.CloseElement();
            // A matched row shows the master item's HSN locked. An unmatched row lets the user
            // type the HSN printed on the bill.
            if (line.ItemId != 0)
            {
                builder.OpenElement(1144, "td");
                builder.AddAttribute(1145, "class", "aifixed aihsn");
                builder.AddAttribute(1146, "title", L("PR_HsnFromMaster"));
                builder.OpenElement(1147, "span");
                builder.AddAttribute(1148, "class", "aimasterfield");
                builder.OpenElement(1149, "span");
                builder.AddAttribute(1150, "class", "aimastervalue");
                builder.AddContent(1151, AiMatchedHsn(line) ?? "—");
                builder.CloseElement();
                builder.AddMarkupContent(1152, "<span class=\"ailock\" aria-label=\"Inherited from master item\">🔒</span>");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(1153, "td");
                builder.AddAttribute(1154, "class", AiLineFieldClass(validation, index, "HsnSac") + " aihsneditable aihsn");
                builder.AddAttribute(1155, "title", AiFieldTitle(validation, index, "HsnSac"));
                builder.OpenElement(1156, "input");
                builder.AddAttribute(1157, "placeholder", "Enter HSN");
                builder.AddAttribute(1158, "value", line.HsnSac);
                builder.AddAttribute(1159, "onchange", EventCallback.Factory.CreateBinder(this, (string value) =>
                {
                    line.HsnSac = value;
                    // Every field edit calls UnconfirmLine, so a ticked row needs ticking again
                    // after any change.
                    UnconfirmLine(line);
                }, line.HsnSac));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(1160, "td");
            // Quantity and rate get their class from AiAmountClass, which also takes the line;
            // other fields use AiLineFieldClass.
            builder.AddAttribute(1161, "class", AiAmountClass(validation, line, index, "Quantity") + " aiqty");
            builder.AddAttribute(1162, "title", AiFieldTitle(validation, index, "Quantity"));
            builder.OpenElement(1163, "input");
            builder.AddAttribute(1164, "inputmode", "decimal");
            builder.AddAttribute(1165, "value", line.Quantity);
            builder.AddAttribute(1166, "onchange", EventCallback.Factory.CreateBinder(this, (string value) =>
            {
                line.Quantity = value;
                UnconfirmLine(line);
            }, line.Quantity));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1167, "\r\n                    ");
            builder.OpenElement(1168, "td");
            builder.AddAttribute(1169, "class", AiAmountClass(validation, line, index, "Rate") + " airate");
            builder.AddAttribute(1170, "title", AiFieldTitle(validation, index, "Rate"));
            builder.OpenElement(1171, "input");
            builder.AddAttribute(1172, "inputmode", "decimal");
            builder.AddAttribute(1173, "value", line.Rate);
            builder.AddAttribute(1174, "onchange", EventCallback.Factory.CreateBinder(this, (string value) =>
            {
                line.Rate = value;
                UnconfirmLine(line);
            }, line.Rate));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1175, "\r\n                    ");
            builder.OpenElement(1176, "td");
            builder.AddAttribute(1177, "class", AiLineFieldClass(validation, index, "DiscountPercent") + " aidisc");
            builder.AddAttribute(1178, "title", AiFieldTitle(validation, index, "DiscountPercent"));
            builder.OpenElement(1179, "input");
            builder.AddAttribute(1180, "inputmode", "decimal");
            builder.AddAttribute(1181, "value", line.Discount);
            builder.AddAttribute(1182, "onchange", EventCallback.Factory.CreateBinder(this, (string value) =>
            {
                line.Discount = value;
                UnconfirmLine(line);
            }, line.Discount));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1183, "\r\n                    ");
            builder.OpenElement(1184, "td");
            builder.AddAttribute(1185, "class", "aigst " + (gstNote == null ? "" : "mismatch"));
            builder.AddAttribute(1186, "title", gstNote ?? "Supplier GST for this purchase; the usual selling GST is not changed");
            builder.OpenElement(1187, "select");
            builder.AddAttribute(1188, "class", "aigstselect");
            builder.AddAttribute(1189, "aria-label", "GST percentage");
            // The GST select holds text. The empty option stands for the master rate, and
            // UnconfirmLine runs on every change.
            builder.AddAttribute(1190, "value", line.GstRate);
            builder.AddAttribute(1191, "onchange", EventCallback.Factory.CreateBinder(this, (string value) =>
            {
                line.GstRate = value;
                UnconfirmLine(line);
            }, line.GstRate));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(1192, "option");
            // The empty option's label comes from AiMasterGstOption, so the default shows what
            // rate it means.
            builder.AddAttribute(1193, "value");
            builder.AddContent(1194, AiMasterGstOption(line));
            builder.CloseElement();
            // A rate read from the bill that AiGstRateConfigured rejects still gets its own
            // option, so the select can show it instead of falling back to blank.
            if (!string.IsNullOrWhiteSpace(line.GstRate) && !AiGstRateConfigured(line.GstRate))
            {
                builder.OpenElement(1195, "option");
                builder.AddAttribute(1196, "value", line.GstRate);
                builder.AddContent(1197, line.GstRate);
                builder.CloseElement();
            }
            foreach (var gstRate in AiGstRates)
            {
                builder.OpenElement(1198, "option");
                // Invariant formatting keeps option values comparable with the stored text
                // whatever the PC's culture is.
                builder.AddAttribute(1199, "value", gstRate.ToString("0.##", CultureInfo.InvariantCulture));
                builder.AddContent(1200, gstRate.ToString("0.##", CultureInfo.InvariantCulture));
                builder.CloseElement();
            }
            builder.CloseElement();
            if (gstNote != null)
            {
                builder.OpenElement(1201, "small");
                builder.AddAttribute(1202, "class", "aimis");
                builder.AddMarkupContent(1203, "⚠ ");
                builder.AddContent(1204, gstNote);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(1205, "\r\n                    ");
            builder.OpenElement(1206, "td");
            builder.AddAttribute(1207, "class", "aiexpected");
            builder.OpenElement(1208, "b");
            builder.AddAttribute(1209, "title", AiDisplayedTotalTitle(line));
            builder.AddContent(1210, AiDisplayedTotal(line));
            builder.CloseElement();
            // When AiLineAmountMatches fails, a hint under the amount asks to check quantity and
            // rate.
            if (!AiLineAmountMatches(line))
            {
                builder.OpenElement(1211, "small");
                builder.AddContent(1212, L("PR_CheckQtyRate"));
                builder.CloseElement();
            }
            builder.CloseElement();
            // Batch, expiry and MRP inputs only exist for pharmacy businesses, matching the extra
            // header column.
            if (Biz == BusinessType.Pharmacy)
            {
                builder.OpenElement(1213, "td");
                builder.AddAttribute(1214, "class", "aibatchdetails");
                builder.OpenElement(1215, "div");
                builder.AddAttribute(1216, "class", "aibatchgroup");
                builder.OpenElement(1217, "input");
                builder.AddAttribute(1218, "class", AiLineFieldClass(validation, index, "BatchNumber"));
                builder.AddAttribute(1219, "title", "Batch number · " + AiFieldTitle(validation, index, "BatchNumber"));
                builder.AddAttribute(1220, "placeholder", "Batch");
                builder.AddAttribute(1221, "value", line.Batch);
                builder.AddAttribute(1222, "onchange", EventCallback.Factory.CreateBinder(this, (string value) =>
                {
                    line.Batch = value;
                    UnconfirmLine(line);
                }, line.Batch));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(1223, "\r\n                        ");
                builder.OpenElement(1224, "input");
                builder.AddAttribute(1225, "class", AiLineFieldClass(validation, index, "ExpiryDate"));
                builder.AddAttribute(1226, "data-expiry-mask", "true");
                builder.AddAttribute(1227, "inputmode", "numeric");
                builder.AddAttribute(1228, "maxlength", "7");
                builder.AddAttribute(1229, "title", "Expiry · " + AiFieldTitle(validation, index, "ExpiryDate"));
                builder.AddAttribute(1230, "placeholder", "MM/YY");
                builder.AddAttribute(1231, "value", line.Expiry);
                builder.AddAttribute(1232, "onchange", EventCallback.Factory.CreateBinder(this, (string value) =>
                {
                    line.Expiry = value;
                    UnconfirmLine(line);
                }, line.Expiry));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(1233, "\r\n                        ");
                builder.OpenElement(1234, "input");
                builder.AddAttribute(1235, "class", AiLineFieldClass(validation, index, "Mrp"));
                builder.AddAttribute(1236, "title", "MRP · " + AiFieldTitle(validation, index, "Mrp"));
                builder.AddAttribute(1237, "inputmode", "decimal");
                builder.AddAttribute(1238, "placeholder", "MRP ₹");
                builder.AddAttribute(1239, "value", line.Mrp);
                builder.AddAttribute(1240, "onchange", EventCallback.Factory.CreateBinder(this, (string value) =>
                {
                    line.Mrp = value;
                    UnconfirmLine(line);
                }, line.Mrp));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(1241, "td");
            builder.AddAttribute(1242, "class", "aiconfirm");
            builder.OpenElement(1243, "button");
            builder.AddAttribute(1244, "type", "button");
            builder.AddAttribute(1245, "class", line.Confirmed ? "on" : "");
            // The tick is disabled until an item is matched and the row has no editable red field,
            // so an unmatched row can never be ticked.
            builder.AddAttribute(1246, "disabled", line.ItemId == 0 || AiLineHasEditableRed(validation, index));
            builder.AddAttribute(1247, "title", AiConfirmTitle(line, validation, index));
            builder.AddAttribute(1248, "aria-pressed", line.Confirmed ? "true" : "false");
            builder.AddAttribute(1249, "aria-label", line.Confirmed ? "Marked as verified; click to undo" : "Click to mark as verified");
            // Stopping the click keeps the row from also switching the evidence shown.
            builder.AddAttribute(1250, "onclick", Handle<MouseEventArgs>(() => ToggleLineConfirm(line)));
            builder.AddEventStopPropagationAttribute(1251, "onclick", true);
            builder.OpenElement(1252, "span");
            builder.AddAttribute(1253, "aria-hidden", "true");
            builder.AddContent(1254, line.Confirmed ? "✓" : "☐");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the inbox of bills read in the background with the retention setting, the entry list
    /// and an error line.
    /// </summary>
    private void RenderAiInbox(RenderTreeBuilder builder)
    {
        builder.OpenElement(1274, "div");
        builder.AddAttribute(1275, "class", "scrim");
        builder.AddAttribute(1276, "onclick", Handle<MouseEventArgs>(CloseAiInbox));
        builder.OpenElement(1277, "section");
        builder.AddAttribute(1278, "class", "aiinboxdialog");
        builder.AddAttribute(1279, "role", "dialog");
        builder.AddAttribute(1280, "aria-modal", "true");
        builder.AddAttribute(1281, "aria-label", L("BI_Title"));
        builder.AddEventStopPropagationAttribute(1282, "onclick", true);
        builder.OpenElement(1283, "header");
        builder.OpenElement(1284, "div");
        builder.OpenElement(1285, "h2");
        builder.AddContent(1286, L("BI_Title"));
        builder.CloseElement();
        builder.AddMarkupContent(1287, "\r\n            ");
        builder.OpenElement(1288, "p");
        builder.AddContent(1289, L("BI_TitleSub"));
        builder.CloseElement();
        builder.AddMarkupContent(1290, "\r\n            ");
        builder.OpenElement(1291, "div");
        builder.AddAttribute(1292, "class", "airetention");
        builder.OpenElement(1293, "label");
        builder.AddContent(1294, L("BI_Retention"));
        builder.AddMarkupContent(1295, "\r\n                ");
        builder.OpenElement(1296, "select");
        // Retention offers 7, 30 and 90 days; value 0 is labelled Never.
        builder.AddAttribute(1297, "value", _retentionDays);
        builder.AddAttribute(1298, "onchange", Handle<ChangeEventArgs>(OnRetentionChange));
        builder.OpenElement(1299, "option");
        builder.AddAttribute(1300, "value", "7");
        builder.AddContent(1301, "7 ");
        builder.AddContent(1302, L("BI_Days"));
        builder.CloseElement();
        builder.AddMarkupContent(1303, "\r\n                  ");
        builder.OpenElement(1304, "option");
        builder.AddAttribute(1305, "value", "30");
        builder.AddContent(1306, "30 ");
        builder.AddContent(1307, L("BI_Days"));
        builder.CloseElement();
        builder.AddMarkupContent(1308, "\r\n                  ");
        builder.OpenElement(1309, "option");
        builder.AddAttribute(1310, "value", "90");
        builder.AddContent(1311, "90 ");
        builder.AddContent(1312, L("BI_Days"));
        builder.CloseElement();
        builder.AddMarkupContent(1313, "\r\n                  ");
        builder.OpenElement(1314, "option");
        builder.AddAttribute(1315, "value", "0");
        builder.AddContent(1316, L("BI_Never"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1317, "\r\n              ");
        builder.OpenElement(1318, "button");
        builder.AddAttribute(1319, "type", "button");
        builder.AddAttribute(1320, "onclick", Handle<MouseEventArgs>(OpenInboxFolder));
        builder.AddMarkupContent(1321, "▤ ");
        builder.AddContent(1322, L("BI_OpenFolder"));
        builder.CloseElement();
        builder.AddMarkupContent(1323, "\r\n              ");
        builder.OpenElement(1324, "span");
        builder.AddAttribute(1325, "class", "airethint");
        builder.AddContent(1326, L("BI_RetentionHint"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1327, "\r\n          ");
        builder.OpenElement(1328, "button");
        builder.AddAttribute(1329, "type", "button");
        builder.AddAttribute(1330, "data-modal-close");
        builder.AddAttribute(1331, "aria-label", "Close");
        builder.AddAttribute(1332, "onclick", Handle<MouseEventArgs>(CloseAiInbox));
        builder.AddMarkupContent(1333, "✕");
        builder.CloseElement();
        builder.CloseElement();
        // Loading wins over the entry list; an empty inbox shows a hint instead of the list.
        if (_aiInboxLoading)
        {
            builder.OpenElement(1334, "div");
            builder.AddAttribute(1335, "class", "aiinboxempty");
            builder.AddContent(1336, L("PR_OpeningPage"));
            builder.CloseElement();
        }
        else if (_aiInbox.Count == 0)
        {
            builder.OpenElement(1337, "div");
            builder.AddAttribute(1338, "class", "aiinboxempty");
            builder.OpenElement(1339, "b");
            builder.AddContent(1340, L("BI_Empty"));
            builder.CloseElement();
            builder.OpenElement(1341, "span");
            builder.AddContent(1342, L("BI_EmptyHint"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(1343, "div");
            builder.AddAttribute(1344, "class", "aiinboxlist");
            foreach (var entry in _aiInbox)
            {
                RenderAiInboxEntry(builder, entry);
            }
            builder.CloseElement();
        }
        // The inbox error shows under whichever of the three states is on screen.
        if (!string.IsNullOrWhiteSpace(_aiInboxError))
        {
            builder.OpenElement(1392, "div");
            builder.AddAttribute(1393, "class", "aierror");
            builder.AddContent(1394, _aiInboxError);
            builder.CloseElement();
        }
        builder.OpenElement(1395, "footer");
        builder.OpenElement(1396, "button");
        builder.AddAttribute(1397, "data-modal-close");
        builder.AddAttribute(1398, "onclick", Handle<MouseEventArgs>(CloseAiInbox));
        builder.AddContent(1399, L("BI_Close"));
        builder.AddContent(1400, " ");
        builder.AddMarkupContent(1401, "<kbd>Esc</kbd>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one inbox entry with file name, import time, size, detail, status and the actions
    /// allowed for that status.
    /// </summary>
    private void RenderAiInboxEntry(RenderTreeBuilder builder, PurchaseBillInboxEntry entry)
    {
        builder.OpenElement(1345, "article");
        builder.AddAttribute(1346, "class", "aiinboxitem");
        builder.OpenElement(1347, "div");
        builder.AddAttribute(1348, "class", "aiinboxfile");
        builder.AddAttribute(1349, "title", entry.SourceFileName);
        builder.OpenElement(1350, "b");
        builder.AddContent(1351, entry.SourceFileName);
        builder.CloseElement();
        builder.AddMarkupContent(1352, "\r\n                  ");
        builder.OpenElement(1353, "span");
        // Import times are stored in UTC and shown in local time as dd-MM-yyyy HH:mm.
        builder.AddContent(1354, entry.ImportedAtUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm"));
        builder.AddMarkupContent(1355, " · ");
        builder.AddContent(1356, FormatBytes(entry.SizeBytes));
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(entry.Detail))
        {
            builder.OpenElement(1357, "small");
            builder.AddAttribute(1358, "title", entry.Detail);
            builder.AddContent(1359, entry.Detail);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(1360, "\r\n                ");
        builder.OpenElement(1361, "span");
        builder.AddAttribute(1362, "class", "aistatus " + AiStatusClass(entry.Status));
        builder.AddContent(1363, AiStatusText(entry.Status));
        builder.CloseElement();
        builder.AddMarkupContent(1364, "\r\n                ");
        builder.OpenElement(1365, "div");
        builder.AddAttribute(1366, "class", "aiinboxactions");
        // Waiting and failed entries can only be retried; ready entries can be opened or retried;
        // applied entries may offer a cloud link retry and source deletion. Other statuses show no
        // buttons.
        if (entry.Status is PurchaseBillInboxStatus.Waiting or PurchaseBillInboxStatus.Failed)
        {
            builder.OpenElement(1367, "button");
            // Retry and the saved-entry buttons are disabled while the inbox loads; the open
            // button is not.
            builder.AddAttribute(1368, "disabled", _aiInboxLoading);
            builder.AddAttribute(1369, "onclick", Handle<MouseEventArgs>(() => RetryAiInbox(entry.Id)));
            builder.AddContent(1370, L("BI_Retry"));
            builder.CloseElement();
        }
        else if (entry.Status is PurchaseBillInboxStatus.Ready or PurchaseBillInboxStatus.NeedsReview)
        {
            builder.OpenElement(1371, "button");
            builder.AddAttribute(1372, "class", "primary");
            builder.AddAttribute(1373, "onclick", Handle<MouseEventArgs>(() => ReviewAiInbox(entry.Id)));
            builder.AddContent(1374, L("BI_Review"));
            builder.CloseElement();
            builder.AddMarkupContent(1375, "\r\n                    ");
            builder.OpenElement(1376, "button");
            builder.AddAttribute(1377, "disabled", _aiInboxLoading);
            builder.AddAttribute(1378, "onclick", Handle<MouseEventArgs>(() => RetryAiInbox(entry.Id)));
            builder.AddContent(1379, L("BI_Retry"));
            builder.CloseElement();
        }
        else if (entry.Status == PurchaseBillInboxStatus.Applied)
        {
            // A saved entry with a cloud job that was not applied yet can retry the cloud link.
            if (entry.CloudJobId.HasValue && !entry.CloudApplied)
            {
                builder.AddMarkupContent(1380, "<span>Saved · cloud link pending</span>\r\n                      ");
                builder.OpenElement(1381, "button");
                builder.AddAttribute(1382, "disabled", _aiInboxLoading);
                builder.AddAttribute(1383, "onclick", Handle<MouseEventArgs>(() => CompleteCloudReading(entry.Id)));
                builder.AddContent(1384, "Retry cloud link");
                builder.CloseElement();
            }
            // Once the source is removed only a note remains; otherwise deletion is offered only
            // while a stored file name exists.
            if (entry.SourceDeletedAtUtc.HasValue)
            {
                builder.OpenElement(1385, "span");
                builder.AddAttribute(1386, "class", "airemoved");
                builder.AddContent(1387, L("BI_SourceRemoved"));
                builder.CloseElement();
            }
            else if (entry.StoredFileName != null)
            {
                builder.OpenElement(1388, "button");
                builder.AddAttribute(1389, "disabled", _aiInboxLoading);
                builder.AddAttribute(1390, "onclick", Handle<MouseEventArgs>(() => DeleteInboxSource(entry.Id)));
                builder.AddContent(1391, L("BI_DeleteSourceNow"));
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the add-supplier dialog around PartyFields with the type locked; SaveNewSupplier
    /// saves it and puts it on this bill.
    /// </summary>
    private void RenderAddSupplier(RenderTreeBuilder builder)
    {
        builder.OpenElement(1402, "div");
        builder.AddAttribute(1403, "class", "scrim");
        builder.AddAttribute(1404, "onclick", Handle<MouseEventArgs>(CancelAddSupplier));
        builder.OpenElement(1405, "div");
        builder.AddAttribute(1406, "class", "addparty supplierparty");
        builder.AddAttribute(1407, "role", "dialog");
        builder.AddAttribute(1408, "aria-modal", "true");
        builder.AddAttribute(1409, "aria-label", "Add new supplier");
        builder.AddEventStopPropagationAttribute(1410, "onclick", true);
        builder.OpenElement(1411, "div");
        builder.AddAttribute(1412, "class", "aphead");
        builder.AddMarkupContent(1413, "<span class=\"apicon\">🏭</span>\r\n            ");
        builder.AddMarkupContent(1414, "<div class=\"aptitle\"><div class=\"ch\">Add new supplier <span class=\"hi\" style=\"color:var(--dim);font-weight:600;font-size:13px\">नया सप्लायर जोड़ें</span></div>\r\n              <div class=\"aplead\">Saved to your parties and put straight onto this bill.</div></div>\r\n            ");
        builder.OpenElement(1415, "button");
        builder.AddAttribute(1416, "type", "button");
        builder.AddAttribute(1417, "class", "apclose");
        builder.AddAttribute(1418, "data-modal-close");
        builder.AddAttribute(1419, "aria-label", "Close");
        builder.AddAttribute(1420, "title", "Close (Esc)");
        builder.AddAttribute(1421, "onclick", Handle<MouseEventArgs>(CancelAddSupplier));
        builder.AddMarkupContent(1422, "✕");
        builder.CloseElement();
        builder.CloseElement();
        if (_addSupplierError != null)
        {
            builder.OpenElement(1423, "div");
            builder.AddAttribute(1424, "class", "notify");
            builder.AddAttribute(1425, "style", "margin:0 22px 10px");
            builder.AddContent(1426, _addSupplierError);
            builder.CloseElement();
        }
        builder.OpenElement(1427, "div");
        builder.AddAttribute(1428, "class", "apbody scroll");
        // PartyFields edits _newParty directly, so the values stay after the dialog closes until
        // something replaces the model.
        builder.OpenComponent<PartyFields>(1429);
        builder.AddComponentParameter(1430, "Model", _newParty);
        builder.AddComponentParameter(1431, "IdPrefix", "newSupplier");
        builder.AddComponentParameter(1432, "TypeLocked", true);
        builder.AddComponentParameter(1433, "Compact", true);
        // Any field change clears the last save error.
        builder.AddComponentParameter(1434, "OnChanged", EventCallback.Factory.Create(this, () => { _addSupplierError = null; }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(1435, "\r\n          ");
        builder.OpenElement(1436, "div");
        builder.AddAttribute(1437, "class", "cact");
        builder.OpenElement(1438, "button");
        builder.AddAttribute(1439, "class", "no");
        builder.AddAttribute(1440, "data-modal-close");
        builder.AddAttribute(1441, "onclick", Handle<MouseEventArgs>(CancelAddSupplier));
        builder.AddContent(1442, "Cancel ");
        builder.AddMarkupContent(1443, "<kbd>Esc</kbd>");
        builder.CloseElement();
        builder.AddMarkupContent(1444, "\r\n            ");
        builder.OpenElement(1445, "button");
        builder.AddAttribute(1446, "class", "go");
        builder.AddAttribute(1447, "data-modal-default");
        builder.AddAttribute(1448, "onclick", Handle<MouseEventArgs>(SaveNewSupplier));
        builder.AddContent(1449, "Save & use ");
        builder.AddMarkupContent(1450, "<kbd>Enter</kbd>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Emits the accept button for a pending quick-item suggestion, in a region so each field's
    /// button has its own numbering.
    /// </summary>
    private void RenderSuggestionTick(RenderTreeBuilder builder, int sequence, string field, string ariaLabel)
    {
        // No button is emitted when IsQuickSuggestionPending is false for this field.
        if (!IsQuickSuggestionPending(field))
        {
            return;
        }
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "suggesttick");
        builder.AddAttribute(3, "title", "Accept suggestion · सुझाव सही है");
        builder.AddAttribute(4, "aria-label", ariaLabel);
        builder.AddAttribute(5, "onclick", Handle<MouseEventArgs>(() => AcceptQuickSuggestion(field)));
        builder.AddMarkupContent(6, "✓");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders the quick add or edit item form. Fields that can hold a suggested value show a tick
    /// to accept it, and the footer saves through SaveQuickItem.
    /// </summary>
    private void RenderAddItem(RenderTreeBuilder builder)
    {
        builder.OpenElement(1451, "div");
        builder.AddAttribute(1452, "class", "scrim");
        builder.AddAttribute(1453, "onclick", Handle<MouseEventArgs>(CancelAddItem));
        builder.OpenElement(1454, "section");
        builder.AddAttribute(1455, "class", "quickitem");
        builder.AddAttribute(1456, "role", "dialog");
        builder.AddAttribute(1457, "aria-modal", "true");
        builder.AddAttribute(1458, "aria-labelledby", "quickItemTitle");
        builder.AddEventStopPropagationAttribute(1459, "onclick", true);
        builder.OpenElement(1460, "header");
        builder.OpenElement(1461, "div");
        builder.OpenElement(1462, "h2");
        builder.AddAttribute(1463, "id", "quickItemTitle");
        // _editItemId above 0 switches the form to edit wording for an existing item.
        builder.AddContent(1464, _editItemId > 0 ? "Edit" : "Add new");
        builder.AddContent(1465, " ");
        // WholeQuantity changes the wording to medicine and loose unit.
        builder.AddContent(1466, WholeQuantity ? "medicine" : "item");
        builder.AddContent(1467, " ");
        builder.OpenElement(1468, "span");
        builder.AddContent(1469, _editItemId > 0 ? "माल ठीक करें" : "नया माल जोड़ें");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1470, "\r\n              ");
        builder.OpenElement(1471, "p");
        builder.AddContent(1472, _editItemId > 0 ? "Fix this item, then continue this purchase — the bill stays as it is." : "Fill once, then continue this purchase. Controlled values come from Settings.");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1473, "\r\n            ");
        builder.OpenElement(1474, "button");
        builder.AddAttribute(1475, "type", "button");
        builder.AddAttribute(1476, "class", "iconclose");
        builder.AddAttribute(1477, "data-modal-close");
        builder.AddAttribute(1478, "aria-label", "Close");
        builder.AddAttribute(1479, "title", "Close (Esc)");
        builder.AddAttribute(1480, "onclick", Handle<MouseEventArgs>(CancelAddItem));
        builder.AddMarkupContent(1481, "×");
        builder.CloseElement();
        builder.CloseElement();
        if (_quickItemError != null)
        {
            builder.OpenElement(1482, "div");
            builder.AddAttribute(1483, "class", "quickerror actionnotify");
            builder.OpenElement(1484, "span");
            builder.AddContent(1485, _quickItemError);
            builder.CloseElement();
            // The entry lists button appears only for a list-choice error, and only when the host
            // offers OpenItemEntryLists.
            if (_quickChoiceError && Host?.OpenItemEntryLists != null)
            {
                builder.OpenElement(1486, "button");
                builder.AddAttribute(1487, "type", "button");
                builder.AddAttribute(1488, "onclick", Handle<MouseEventArgs>(OpenQuickEntryLists));
                builder.AddMarkupContent(1489, "Manage entry lists · सूची खोलें");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.OpenElement(1490, "div");
        builder.AddAttribute(1491, "class", "quickbody");
        builder.OpenElement(1492, "label");
        builder.AddAttribute(1493, "class", "wide");
        builder.AddMarkupContent(1494, "<b>Name <span>नाम</span> *</b>\r\n              ");
        builder.OpenElement(1495, "div");
        builder.AddAttribute(1496, "class", "namesuggestwrap");
        builder.OpenElement(1497, "input");
        builder.AddAttribute(1498, "id", "quickItemName");
        builder.AddAttribute(1499, "value", _quickItem.Name);
        builder.AddAttribute(1500, "autocomplete", "off");
        // QuickNameChanged handles typing; focus and blur show and hide the name suggestions.
        builder.AddAttribute(1501, "oninput", Handle<ChangeEventArgs>(QuickNameChanged));
        builder.AddAttribute(1502, "onfocus", Handle<FocusEventArgs>(ShowQuickNameSuggestions));
        builder.AddAttribute(1503, "onblur", Handle<FocusEventArgs>(HideQuickNameSuggestions));
        builder.AddAttribute(1504, "onkeydown", Handle<KeyboardEventArgs>(OnQuickNameKey));
        // Stops keydown bubbling to the root, so keys used by OnQuickNameKey do not trigger page
        // shortcuts.
        builder.AddEventStopPropagationAttribute(1505, "onkeydown", true);
        builder.CloseElement();
        // The suggestion list shows only while it is open and non-empty; _quickNameSuggestIndex
        // marks the highlighted entry.
        if (_quickNameSuggestOpen && _quickNameSuggestions.Count > 0)
        {
            builder.OpenElement(1506, "div");
            builder.AddAttribute(1507, "class", "namesuggest quicknamesuggest");
            builder.AddAttribute(1508, "role", "listbox");
            for (var i = 0; i < _quickNameSuggestions.Count; i++)
            {
                var suggestion = _quickNameSuggestions[i];
                var index = i;
                builder.OpenElement(1509, "button");
                builder.AddAttribute(1510, "type", "button");
                builder.AddAttribute(1511, "role", "option");
                builder.AddAttribute(1512, "aria-selected", index == _quickNameSuggestIndex);
                builder.AddAttribute(1513, "class", index == _quickNameSuggestIndex ? "active" : "");
                // mousedown picks the name before the input's blur hides the list.
                builder.AddAttribute(1514, "onmousedown", Handle<MouseEventArgs>(() => PickQuickName(suggestion)));
                builder.OpenElement(1515, "span");
                builder.AddContent(1516, suggestion.Name);
                builder.CloseElement();
                builder.AddMarkupContent(1517, "\r\n                        ");
                builder.OpenElement(1518, "small");
                // Each suggestion is tagged as already saved, as a catalogue entry summarised by
                // CatalogueSummary, or as a plain suggestion.
                if (suggestion.IsSaved)
                {
                    builder.AddMarkupContent(1519, "✓ already in items · पहले से है");
                }
                else if (suggestion.Catalogue != null)
                {
                    builder.AddContent(1520, CatalogueSummary(suggestion.Catalogue));
                }
                else
                {
                    builder.AddMarkupContent(1521, "suggested · सुझाव");
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(1522, "\r\n              ");
        builder.AddMarkupContent(1523, "<small class=\"quickhint\">Type to search · खोजने के लिए नाम लिखें</small>");
        builder.CloseElement();
        builder.AddMarkupContent(1524, "\r\n            ");
        builder.OpenElement(1525, "label");
        builder.AddMarkupContent(1526, "<b>Barcode <span>बारकोड</span></b>\r\n              ");
        builder.OpenElement(1527, "input");
        builder.AddAttribute(1528, "id", "quickItemBarcode");
        builder.AddAttribute(1529, "value", _quickItem.Barcode);
        // The barcode is written straight into the model, with no suggestion or validation step.
        builder.AddAttribute(1530, "oninput", Handle<ChangeEventArgs>(e => { _quickItem.Barcode = e.Value?.ToString() ?? string.Empty; }));
        builder.AddAttribute(1531, "placeholder", "Scan or type");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1532, "\r\n            ");
        builder.OpenElement(1533, "label");
        builder.AddMarkupContent(1534, "<b>HSN / SAC</b>\r\n              ");
        builder.OpenElement(1535, "div");
        builder.AddAttribute(1536, "class", QuickSuggestionClass("Hsn"));
        builder.OpenElement(1537, "input");
        builder.AddAttribute(1538, "id", "quickItemHsn");
        builder.AddAttribute(1539, "value", _quickItem.HsnCode);
        builder.AddAttribute(1540, "inputmode", "numeric");
        // Fields that can hold suggestions go through SetQuickSuggestionField with their field
        // key; the same key drives the class and the tick.
        builder.AddAttribute(1541, "oninput", Handle<ChangeEventArgs>(e => SetQuickSuggestionField("Hsn", v => _quickItem.HsnCode = v, e)));
        builder.AddAttribute(1542, "placeholder", "From supplier bill / CA");
        builder.CloseElement();
        // The tick region at 1543 sits between this field and the next numbered frame.
        RenderSuggestionTick(builder, 1543, "Hsn", "Accept suggested HSN");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1550, "\r\n\r\n            ");
        builder.OpenElement(1551, "label");
        builder.AddMarkupContent(1552, "<b>Category <span>श्रेणी</span> *</b>\r\n              ");
        builder.OpenElement(1553, "div");
        builder.AddAttribute(1554, "class", QuickSuggestionClass("Category"));
        builder.OpenElement(1555, "select");
        builder.AddAttribute(1556, "id", "quickItemCategory");
        builder.AddAttribute(1557, "value", _quickItem.Category);
        builder.AddAttribute(1558, "required");
        builder.AddAttribute(1559, "aria-required", "true");
        // Focusing a list field calls QuickHelp with its key.
        builder.AddAttribute(1560, "onfocus", Handle<FocusEventArgs>(() => QuickHelp("Category")));
        builder.AddAttribute(1561, "onchange", Handle<ChangeEventArgs>(e => SetQuickSuggestionField("Category", v => _quickItem.Category = v, e)));
        builder.OpenElement(1562, "option");
        builder.AddAttribute(1563, "value");
        builder.AddMarkupContent(1564, "Not selected · नहीं चुना");
        builder.CloseElement();
        // Categories come from QuickValues; the empty first option lets the required field start
        // unselected.
        foreach (var category in QuickValues("Category"))
        {
            builder.OpenElement(1565, "option");
            builder.AddAttribute(1566, "value", category);
            builder.AddContent(1567, category);
            builder.CloseElement();
        }
        builder.CloseElement();
        RenderSuggestionTick(builder, 1568, "Category", "Accept suggested category");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1575, "\r\n            ");
        builder.OpenElement(1576, "label");
        builder.OpenElement(1577, "b");
        builder.AddContent(1578, WholeQuantity ? "Loose unit" : "Stock unit");
        builder.AddContent(1579, " ");
        builder.AddMarkupContent(1580, "<span>इकाई</span> *");
        builder.CloseElement();
        builder.AddMarkupContent(1581, "\r\n              ");
        builder.OpenElement(1582, "div");
        builder.AddAttribute(1583, "class", QuickSuggestionClass("Unit"));
        builder.OpenElement(1584, "select");
        builder.AddAttribute(1585, "id", "quickItemUnit");
        builder.AddAttribute(1586, "value", _quickItem.Unit);
        builder.AddAttribute(1587, "onfocus", Handle<FocusEventArgs>(() => QuickHelp("Unit")));
        builder.AddAttribute(1588, "onchange", Handle<ChangeEventArgs>(e => SetQuickSuggestionField("Unit", v => _quickItem.Unit = v, e)));
        // The unit select has no empty option.
        foreach (var unit in QuickValues("Unit"))
        {
            builder.OpenElement(1589, "option");
            builder.AddAttribute(1590, "value", unit);
            builder.AddContent(1591, unit);
            builder.CloseElement();
        }
        builder.CloseElement();
        RenderSuggestionTick(builder, 1592, "Unit", "Accept suggested unit");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1599, "\r\n\r\n            ");
        builder.OpenElement(1600, "div");
        builder.AddAttribute(1601, "class", "quickpack wide");
        builder.OpenElement(1602, "label");
        builder.AddAttribute(1603, "class", "packtoggle");
        builder.OpenElement(1604, "input");
        builder.AddAttribute(1605, "id", "quickTrackBatches");
        builder.AddAttribute(1606, "type", "checkbox");
        builder.AddAttribute(1607, "checked", _quickItem.TrackBatches);
        // For a checkbox the change event carries a bool, so the cast reads the checked state.
        builder.AddAttribute(1608, "onchange", Handle<ChangeEventArgs>(e => { _quickItem.TrackBatches = (bool)e.Value!; }));
        builder.CloseElement();
        builder.AddMarkupContent(1609, "\r\n                ");
        builder.AddMarkupContent(1610, "<span><b>Track batch and expiry</b><small>बैच और एक्सपायरी रखें — खरीद पर बैच व एक्सपायरी ज़रूरी</small></span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1611, "\r\n\r\n            ");
        builder.OpenElement(1612, "div");
        builder.AddAttribute(1613, "class", "quickpack wide");
        builder.OpenElement(1614, "label");
        builder.AddAttribute(1615, "class", "packtoggle");
        builder.OpenElement(1616, "input");
        builder.AddAttribute(1617, "id", "quickUsePack");
        builder.AddAttribute(1618, "type", "checkbox");
        builder.AddAttribute(1619, "checked", _quickItem.UsePack);
        // ToggleQuickPack handles the pack switch; the pack fields below appear only while UsePack
        // is on.
        builder.AddAttribute(1620, "onchange", Handle<ChangeEventArgs>(e => ToggleQuickPack((bool)e.Value!)));
        builder.CloseElement();
        builder.AddMarkupContent(1621, "\r\n                ");
        builder.AddMarkupContent(1622, "<span><b>Prices are for one full pack</b><small>भाव पूरे पैक का है</small></span>");
        builder.CloseElement();
        if (_quickItem.UsePack)
        {
            builder.OpenElement(1623, "label");
            builder.AddMarkupContent(1624, "<b>Pack name <span>पैक</span> *</b>\r\n                  ");
            builder.OpenElement(1625, "div");
            builder.AddAttribute(1626, "class", QuickSuggestionClass("PackName"));
            builder.OpenElement(1627, "select");
            builder.AddAttribute(1628, "id", "quickItemPack");
            builder.AddAttribute(1629, "value", _quickItem.PackName);
            builder.AddAttribute(1630, "onfocus", Handle<FocusEventArgs>(() => QuickHelp("PackName")));
            builder.AddAttribute(1631, "onchange", Handle<ChangeEventArgs>(e => SetQuickSuggestionField("PackName", v => _quickItem.PackName = v, e)));
            foreach (var pack in QuickValues("PackName"))
            {
                builder.OpenElement(1632, "option");
                builder.AddAttribute(1633, "value", pack);
                builder.AddContent(1634, pack);
                builder.CloseElement();
            }
            builder.CloseElement();
            RenderSuggestionTick(builder, 1635, "PackName", "Accept suggested pack name");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(1642, "\r\n                ");
            builder.OpenElement(1643, "label");
            builder.AddMarkupContent(1644, "<b>Loose units in one pack <span>एक पैक में</span> *</b>\r\n                  ");
            builder.OpenElement(1645, "div");
            builder.AddAttribute(1646, "class", QuickSuggestionClass("UnitsPerPack"));
            builder.OpenElement(1647, "input");
            builder.AddAttribute(1648, "id", "quickUnitsPerPack");
            builder.AddAttribute(1649, "type", "number");
            // min 2 lets the browser reject a pack of one loose unit; ValidateQuickNumber also
            // runs on blur.
            builder.AddAttribute(1650, "min", "2");
            builder.AddAttribute(1651, "step", "1");
            builder.AddAttribute(1652, "value", _quickItem.UnitsPerPack);
            builder.AddAttribute(1653, "oninput", Handle<ChangeEventArgs>(e => SetQuickSuggestionField("UnitsPerPack", v => _quickItem.UnitsPerPack = v, e)));
            builder.AddAttribute(1654, "onblur", Handle<FocusEventArgs>(() => ValidateQuickNumber("UnitsPerPack")));
            builder.CloseElement();
            RenderSuggestionTick(builder, 1655, "UnitsPerPack", "Accept suggested units per pack");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(1662, "\r\n\r\n            ");
        builder.OpenElement(1663, "label");
        builder.OpenElement(1664, "b");
        builder.AddContent(1665, "Purchase / ");
        // QuickPriceUnit names the unit the prices refer to.
        builder.AddContent(1666, QuickPriceUnit);
        builder.AddContent(1667, " ");
        builder.AddMarkupContent(1668, "<span>खरीद</span> ₹");
        builder.CloseElement();
        builder.AddMarkupContent(1669, "\r\n              ");
        builder.OpenElement(1670, "input");
        builder.AddAttribute(1671, "id", "quickPurchasePrice");
        builder.AddAttribute(1672, "inputmode", "decimal");
        builder.AddAttribute(1673, "data-min", "0");
        builder.AddAttribute(1674, "data-decimals", "4");
        builder.AddAttribute(1675, "value", _quickItem.PurchasePrice);
        // Prices go through QuickValueChanged, so they never carry a suggestion tick.
        builder.AddAttribute(1676, "oninput", Handle<ChangeEventArgs>(e => QuickValueChanged(v => _quickItem.PurchasePrice = v, e)));
        builder.AddAttribute(1677, "onblur", Handle<FocusEventArgs>(() => ValidateQuickNumber("PurchasePrice")));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1678, "\r\n            ");
        builder.OpenElement(1679, "label");
        builder.OpenElement(1680, "b");
        builder.AddContent(1681, "Selling / ");
        builder.AddContent(1682, QuickPriceUnit);
        builder.AddContent(1683, " ");
        builder.AddMarkupContent(1684, "<span>बिक्री</span> ₹ *");
        builder.CloseElement();
        builder.AddMarkupContent(1685, "\r\n              ");
        builder.OpenElement(1686, "input");
        builder.AddAttribute(1687, "id", "quickSellingPrice");
        builder.AddAttribute(1688, "inputmode", "decimal");
        builder.AddAttribute(1689, "data-min", "0");
        builder.AddAttribute(1690, "data-decimals", "4");
        builder.AddAttribute(1691, "value", _quickItem.SellingPrice);
        builder.AddAttribute(1692, "oninput", Handle<ChangeEventArgs>(e => QuickValueChanged(v => _quickItem.SellingPrice = v, e)));
        builder.AddAttribute(1693, "onblur", Handle<FocusEventArgs>(() => ValidateQuickNumber("SellingPrice")));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1694, "\r\n            ");
        builder.OpenElement(1695, "label");
        builder.OpenElement(1696, "b");
        builder.AddContent(1697, "Printed MRP / ");
        builder.AddContent(1698, QuickPriceUnit);
        builder.AddContent(1699, " ");
        builder.AddMarkupContent(1700, "<span>छपी MRP</span> ₹ *");
        builder.CloseElement();
        builder.AddMarkupContent(1701, "\r\n              ");
        builder.OpenElement(1702, "div");
        builder.AddAttribute(1703, "class", QuickSuggestionClass("Mrp"));
        builder.OpenElement(1704, "input");
        builder.AddAttribute(1705, "id", "quickMrp");
        builder.AddAttribute(1706, "inputmode", "decimal");
        builder.AddAttribute(1707, "data-min", "0");
        builder.AddAttribute(1708, "data-decimals", "4");
        builder.AddAttribute(1709, "value", _quickItem.Mrp);
        builder.AddAttribute(1710, "oninput", Handle<ChangeEventArgs>(e => SetQuickSuggestionField("Mrp", v => _quickItem.Mrp = v, e)));
        builder.AddAttribute(1711, "onblur", Handle<FocusEventArgs>(() => ValidateQuickNumber("Mrp")));
        builder.CloseElement();
        RenderSuggestionTick(builder, 1712, "Mrp", "Accept suggested MRP");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1719, "\r\n            ");
        builder.OpenElement(1720, "label");
        builder.AddMarkupContent(1721, "<b>GST rate <span>GST दर</span> *</b>\r\n              ");
        builder.OpenElement(1722, "div");
        builder.AddAttribute(1723, "class", QuickSuggestionClass("Gst"));
        builder.OpenElement(1724, "select");
        builder.AddAttribute(1725, "id", "quickGst");
        builder.AddAttribute(1726, "value", _quickItem.GstPercent);
        builder.AddAttribute(1727, "onchange", Handle<ChangeEventArgs>(SetQuickGst));
        builder.OpenElement(1728, "option");
        builder.AddAttribute(1729, "value");
        builder.AddMarkupContent(1730, "— choose · चुनें —");
        builder.CloseElement();
        // Each slab's value is its IGST rate in invariant form, and its name is the label.
        foreach (var slab in Data.TaxSlabs())
        {
            builder.OpenElement(1731, "option");
            builder.AddAttribute(1732, "value", slab.IgstRate.ToString(CultureInfo.InvariantCulture));
            builder.AddContent(1733, slab.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        RenderSuggestionTick(builder, 1734, "Gst", "Accept suggested GST rate");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1741, "\r\n            ");
        builder.OpenElement(1742, "label");
        builder.AddAttribute(1743, "class", "wide");
        builder.AddMarkupContent(1744, "<b>Rack / location <span>रैक / जगह</span></b>\r\n              ");
        builder.OpenElement(1745, "input");
        builder.AddAttribute(1746, "id", "quickItemRack");
        // The datalist offers earlier racks, but any new text is accepted.
        builder.AddAttribute(1747, "list", "quickRackOptions");
        builder.AddAttribute(1748, "value", _quickItem.RackLocation);
        builder.AddAttribute(1749, "onfocus", Handle<FocusEventArgs>(() => QuickHelp("RackLocation")));
        builder.AddAttribute(1750, "oninput", Handle<ChangeEventArgs>(e => QuickValueChanged(v => _quickItem.RackLocation = v, e)));
        builder.AddAttribute(1751, "placeholder", "Choose an earlier rack or type a new one");
        builder.CloseElement();
        builder.AddMarkupContent(1752, "\r\n              ");
        builder.OpenElement(1753, "datalist");
        builder.AddAttribute(1754, "id", "quickRackOptions");
        foreach (var rack in QuickValues("RackLocation"))
        {
            builder.OpenElement(1755, "option");
            builder.AddAttribute(1756, "value", rack);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1757, "\r\n\r\n          ");
        builder.OpenElement(1758, "div");
        builder.AddAttribute(1759, "class", "quickallowed");
        builder.OpenElement(1760, "span");
        // _quickFieldHelp replaces the default Tab and Enter hint when set.
        builder.AddContent(1761, _quickFieldHelp ?? "Use Tab to move. Press Enter on Save & use. · Tab से आगे बढ़ें।");
        builder.CloseElement();
        builder.AddMarkupContent(1762, "\r\n            ");
        builder.AddMarkupContent(1763, "<small>Need another Category, Unit or Pack? Add it in Settings → Item Entry Lists. Rack/location can be typed here.</small>");
        builder.CloseElement();
        builder.AddMarkupContent(1764, "\r\n          ");
        builder.OpenElement(1765, "footer");
        builder.OpenElement(1766, "button");
        builder.AddAttribute(1767, "class", "cancel");
        builder.AddAttribute(1768, "data-modal-close");
        builder.AddAttribute(1769, "onclick", Handle<MouseEventArgs>(CancelAddItem));
        builder.AddContent(1770, "Cancel ");
        builder.AddMarkupContent(1771, "<kbd>Esc</kbd>");
        builder.CloseElement();
        builder.AddMarkupContent(1772, "\r\n            ");
        builder.OpenElement(1773, "button");
        builder.AddAttribute(1774, "id", "quickItemSave");
        builder.AddAttribute(1775, "class", "apply");
        builder.AddAttribute(1776, "data-modal-default");
        builder.AddAttribute(1777, "onclick", Handle<MouseEventArgs>(SaveQuickItem));
        builder.AddMarkupContent(1778, "✓ ");
        // The save button's label follows _editItemId, matching the dialog title.
        builder.AddContent(1779, _editItemId > 0 ? "Save changes" : "Save & use");
        builder.AddContent(1780, " ");
        builder.AddMarkupContent(1781, "<kbd>Enter</kbd>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the dialog shown when a batch number is already stored with a different expiry,
    /// offering to keep the stored date or open the expiry correction.
    /// </summary>
    private void RenderExpiryClash(RenderTreeBuilder builder, ExpiryClash clash)
    {
        builder.OpenElement(1792, "div");
        builder.AddAttribute(1793, "class", "scrim");
        builder.AddAttribute(1794, "onclick", Handle<MouseEventArgs>(() => { _expiryClash = null; }));
        builder.OpenElement(1795, "div");
        builder.AddAttribute(1796, "class", "dlg");
        builder.AddEventStopPropagationAttribute(1797, "onclick", true);
        builder.OpenElement(1798, "p");
        builder.AddMarkupContent(1799, "This batch is already on record with a different expiry<br>\r\n        ");
        builder.OpenElement(1800, "span");
        builder.AddAttribute(1801, "class", "hint");
        builder.AddContent(1802, "Batch ");
        builder.OpenElement(1803, "b");
        builder.AddContent(1804, clash.Stored.BatchNumber);
        builder.CloseElement();
        builder.AddContent(1805, " of ");
        builder.OpenElement(1806, "b");
        builder.AddContent(1807, clash.ItemName);
        builder.CloseElement();
        builder.AddMarkupContent(1808, " is stored as\r\n          ");
        builder.OpenElement(1809, "b");
        // A missing date on either side shows as a dash.
        builder.AddContent(1810, clash.Stored.ExpiryDate?.ToString("dd-MM-yyyy") ?? "—");
        builder.CloseElement();
        builder.AddMarkupContent(1811, ", but this carton reads\r\n          ");
        builder.OpenElement(1812, "b");
        builder.AddContent(1813, clash.Entered?.ToString("dd-MM-yyyy") ?? "—");
        builder.CloseElement();
        builder.AddMarkupContent(1814, ". One of the two is a typing mistake.\r\n          · दोनों में से एक तारीख़ ग़लत टाइप हुई है।");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1815, "\r\n      ");
        builder.OpenElement(1816, "div");
        builder.AddAttribute(1817, "class", "dlgrow");
        builder.OpenElement(1818, "button");
        builder.AddAttribute(1819, "onclick", Handle<MouseEventArgs>(() => { _expiryClash = null; }));
        builder.AddMarkupContent(1820, "Keep stored · वैसे ही रहने दें");
        builder.CloseElement();
        // The correction button appears only when the session can edit BatchExpiry.
        if (Session.Can("BatchExpiry", PermissionAction.Edit))
        {
            builder.OpenElement(1821, "button");
            builder.AddAttribute(1822, "class", "save");
            builder.AddAttribute(1823, "onclick", Handle<MouseEventArgs>(OpenExpiryFix));
            builder.AddMarkupContent(1824, "Correct stored expiry · सुधारें");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the serial panel for one line in inward mode, passing the line's pieces and a check
    /// for each piece scanned in.
    /// </summary>
    private void RenderSerialPanel(RenderTreeBuilder builder, Line serialLn)
    {
        builder.OpenComponent<SerialPanel>(1831);
        builder.AddComponentParameter(1832, "Mode", SerialPanel.SerialPanelMode.Inward);
        builder.AddComponentParameter(1833, "ItemName", serialLn.Item.ItemName);
        builder.AddComponentParameter(1834, "Tracking", serialLn.Item.SerialTracking);
        builder.AddComponentParameter(1835, "Context", SelectedSupplier == null ? null : "from " + SelectedSupplier.Name);
        builder.AddComponentParameter(1836, "Pieces", serialLn.Serials);
        builder.AddComponentParameter(1837, "PiecesChanged", EventCallback.Factory.Create(this, SerialsChanged));
        builder.AddComponentParameter(1838, "ProductBarcode", serialLn.Item.Barcode);
        // A quantity-led line gets a target of its quantity cast to int, which truncates: 2.7
        // gives 2. When QtyFollowsSerials is set there is no target.
        builder.AddComponentParameter(1839, "Target", serialLn.QtyFollowsSerials ? null : (int?)(int)serialLn.Qty);
        // The check captures this line, so each piece is tested against the item it is scanned
        // for.
        builder.AddComponentParameter(1840, "CheckArriving", (Func<string, string>)(serial => Serials.ArrivalProblem(serialLn.Item.Id, serial)));
        builder.AddComponentParameter(1841, "AskSecondImei", serialLn.Item.AskSecondImei);
        builder.AddComponentParameter(1842, "AskSecondImeiChanged", Handle<bool>(v => SetAskSecondImei(serialLn, v)));
        builder.AddComponentParameter(1843, "OnClose", EventCallback.Factory.Create(this, CloseSerialPanel));
        builder.CloseComponent();
    }
}
