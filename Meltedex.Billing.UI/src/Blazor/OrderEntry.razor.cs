/*
 * Drives one screen for preparing a sales order, a quotation or a delivery challan, from rendering
 * the form to saving it through the order service. State lives in private fields: the chosen
 * party, the list of Line rows and the current mode in _kind, which switches labels, tax and which
 * fields are shown. Typing in the party or item box refreshes suggestion lists from
 * MasterDataService, and keys go through OnKey, which checks the dialog, the shortcuts, the two
 * suggestion lists and then row navigation, in that order. Amounts are never stored: taxable
 * value, GST and totals are recomputed from each Line on every render. Save builds a
 * SalesOrderRequest from the lines that have a quantity, creates or updates the record, asks the
 * host to offer sharing and then clears the form with Reset.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// Order entry — one screen for all three modes: sales order, quotation and delivery challan.
///
/// You search an item, the rate and GST come back (honouring the wholesale rate), and the totals
/// are shown. Nothing posts. Every branch is switched on <see cref="SalesOrderKind"/>.
/// </summary>
public class OrderEntry : ComponentBase
{
    /// <summary>
    /// JS handles focus moves, the focus trap, the confirm prompt and the theme toggle. Session
    /// supplies the company's GST scheme, state code and business type.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AppSession Session { get; set; } = default!;
    /// <summary>
    /// Orders loads a record for editing, decides whether it may still be edited, and creates or
    /// updates records on save. Data loads parties, tax slabs and item matches, and saves a new
    /// customer.
    /// </summary>
    [Inject] private OrderService Orders { get; set; } = default!;
    [Inject] private MasterDataService Data { get; set; } = default!;

    /// <summary>
    /// Optional: every use goes through ?., so without a host no record is opened for editing, the
    /// dirty flag is not reported and no sharing is requested after a save.
    /// </summary>
    [Parameter] public BlazorHostBridge? Host { get; set; }

    /// <summary>
    /// Holds the key bindings registered in BuildShortcuts. The shortcut bar renders them, and
    /// OnKey consults them before any other key handling.
    /// </summary>
    private readonly HtmlShortcutCoach _shortcuts = new();

    /// <summary>
    /// Captured from the root div and focused on the first render, so the root's keydown handler
    /// receives keys before the user clicks anything.
    /// </summary>
    private ElementReference _root;
    /// <summary>
    /// Zero means no party has been chosen. Save refuses to run while it is zero, and any positive
    /// value counts as an unsaved change.
    /// </summary>
    private int _partyId;
    /// <summary>
    /// Index of the highlighted row. Clicking a row or focusing one of its cells sets it, the arrow
    /// keys move it and Delete removes that row. It can reach -1 when ArrowDown is pressed with no
    /// lines, which is why Remove and CanTogglePack check the bounds.
    /// </summary>
    private int _cur;
    private string? _narration;
    private string? _notify;
    private string? _okMsg;
    /// <summary>
    /// True while the item search box has focus. OnKey then sends arrows, Enter and Escape to the
    /// item suggestion list instead of the rows.
    /// </summary>
    private bool _searchFocused;
    /// <summary>
    /// True while a qty, rate or discount input has focus, so the row-level ArrowUp, ArrowDown and
    /// Delete in OnKey leave the key to the input.
    /// </summary>
    private bool _editingCell;
    /// <summary>
    /// Set for the length of Save. It blocks a second save from a repeated key and is also what the
    /// shortcut coach's Busy callback reads.
    /// </summary>
    private bool _saving;
    private SalesOrderKind _kind;
    private DeliveryChallanReason _challanReason;
    private string? _vehicle;
    /// <summary>
    /// Zero for a new document. A positive id makes Save call Update instead of Create and disables
    /// the mode buttons. Reset clears it after a successful save.
    /// </summary>
    private int _editingId;
    private string? _editingNumber;
    private bool _partySearchFocused;
    private bool _showAddCustomer;
    private string? _addCustomerError;

    /// <summary>
    /// Parties loaded with the current ConsigneeFilter. It serves as the suggestion pool for an
    /// empty query and as the lookup behind SelectedParty. It is reloaded when the mode crosses the
    /// challan boundary and after a new customer is saved.
    /// </summary>
    private List<Party> _parties = [];
    /// <summary>
    /// Tax slabs loaded once at start; SlabOf finds a line's slab here by the item's TaxSlabId.
    /// </summary>
    private List<TaxSlab> _slabs = [];
    private List<Item> _matches = [];
    private readonly List<Line> _lines = [];
    /// <summary>
    /// Highlighted item suggestion, or -1 when the list is empty; Match resets it to the first
    /// entry.
    /// </summary>
    private int _sel = -1;
    private string _search = "";
    private DateTime _date = DateTime.Today;
    /// <summary>
    /// Default validity of fifteen days. SetMode resets it to fifteen days after the document date
    /// whenever Quotation is chosen, and Save sends it only for a quotation.
    /// </summary>
    private DateTime _validUntil = DateTime.Today.AddDays(15);
    private List<Party> _partyMatches = [];
    private string _partyQuery = "";
    /// <summary>
    /// Highlighted party suggestion, or -1 when none is highlighted. At -1, Enter with text typed
    /// opens the add-customer dialog instead of selecting a party.
    /// </summary>
    private int _partySel = -1;
    /// <summary>
    /// Model bound to the add-customer dialog's fields. OpenAddCustomer replaces it with a fresh
    /// Customer each time the dialog opens.
    /// </summary>
    private Party _newParty = new();

    private bool _isQuotation => _kind == SalesOrderKind.Quotation;
    private bool _isChallan => _kind == SalesOrderKind.DeliveryChallan;

    /// <summary>
    /// Used both in the heading and in the success message after a save. Any kind other than the
    /// two named falls through to Sales Order.
    /// </summary>
    private string Title => _kind switch
    {
        SalesOrderKind.Quotation       => "Quotation",
        SalesOrderKind.DeliveryChallan => "Delivery Challan",
        _                              => "Sales Order",
    };

    private string TitleHi => _kind switch
    {
        SalesOrderKind.Quotation       => "कोटेशन",
        SalesOrderKind.DeliveryChallan => "डिलीवरी चालान",
        _                              => "ऑर्डर",
    };

    private string Chip => _kind switch
    {
        SalesOrderKind.Quotation       => "a price offer · सिर्फ़ भाव",
        SalesOrderKind.DeliveryChallan => "goods going out · बिना बिल",
        _                              => "not billed yet",
    };

    /// <summary>
    /// A challan may go to any party type, so it passes no filter, while the other two modes ask
    /// only for customers. Crossing this boundary is what makes SetMode reload _parties.
    /// </summary>
    private PartyType? ConsigneeFilter => _isChallan ? null : PartyType.Customer;
    /// <summary>
    /// Label for the party input, changed for a challan because the recipient need not be a
    /// customer.
    /// </summary>
    private string PartyLabel => _isChallan ? "Send to · किसे भेजना है" : "Customer";

    private string DateLabel => _kind switch
    {
        SalesOrderKind.Quotation       => "Quotation date",
        SalesOrderKind.DeliveryChallan => "Challan date",
        _                              => "Order date",
    };

    private string EmptyLabel => _kind switch
    {
        SalesOrderKind.Quotation       => "Empty quotation",
        SalesOrderKind.DeliveryChallan => "Empty challan",
        _                              => "Empty order",
    };

    /// <summary>A challan never carries tax, a quotation is not a posting — the wording says so.</summary>
    private string MoneyHint => _kind switch
    {
        SalesOrderKind.Quotation       => "Price offer only · nothing is posted.",
        SalesOrderKind.DeliveryChallan => "Stock does not change · these goods can still be sold. No GST on a challan.",
        _                              => "Order only · stock and accounts update when billed.",
    };

    private string TotalLabel => _kind switch
    {
        SalesOrderKind.Quotation       => "Quoted Total",
        SalesOrderKind.DeliveryChallan => "Goods Value",
        _                              => "Order Total",
    };

    /// <summary>
    /// Counts whole days between the dates. A date five days ahead shows "5 day(s) from today",
    /// today itself shows "0 day(s)", and yesterday gives the expired warning.
    /// </summary>
    private string ValidityHint => _validUntil.Date < DateTime.Today
        ? "Already past — the customer will see this quotation as expired."
        : $"{(_validUntil.Date - DateTime.Today).Days} day(s) from today.";

    // ===== layout =====

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The tabindex lets the root div take focus, so keys pressed anywhere outside the two
        // search boxes reach OnKey through this handler.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app cb");
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddElementReferenceCapture(4, r => _root = r);

        // title bar
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bar");
        builder.OpenElement(7, "h1");
        builder.AddContent(8, Title);
        builder.AddContent(9, " ");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "hi");
        builder.AddAttribute(12, "style", "color:var(--dim);font-weight:500;font-size:14px");
        builder.AddContent(13, TitleHi);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "chip");
        builder.AddContent(17, Chip);
        builder.CloseElement();
        // The warning chip appears only while an existing record is open, because LoadForEdit is
        // the only place that sets _editingNumber and Reset clears it.
        if (_editingNumber != null)
        {
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "chip");
            builder.AddAttribute(20, "style", "background:var(--warn-bg);color:var(--warn);font-weight:800");
            builder.AddContent(21, "Editing ");
            builder.AddContent(22, _editingNumber);
            builder.AddContent(23, " · बदल रहे हैं");
            builder.CloseElement();
        }
        builder.AddMarkupContent(24, "<span class=\"sp\"></span>");
        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "class", "tbtn");
        // The theme switch runs in script and changes no component state.
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        builder.AddContent(28, "◐");
        builder.CloseElement();
        builder.CloseElement();

        // add-customer dialog
        if (_showAddCustomer)
        {
            // The scrim covers the whole screen, and clicking outside the panel cancels the
            // dialog.
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "scrim");
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAddCustomer));
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "addparty");
            builder.AddAttribute(34, "role", "dialog");
            builder.AddAttribute(35, "aria-modal", "true");
            builder.AddAttribute(36, "aria-label", "Add new customer");
            // Clicks inside the panel stop here, so they do not bubble to the scrim and close the
            // dialog.
            builder.AddEventStopPropagationAttribute(37, "onclick", true);
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "aphead");
            builder.AddMarkupContent(40, "<span class=\"apicon\">🧑\u200D💼</span>");
            builder.AddMarkupContent(41, "<div class=\"aptitle\"><div class=\"ch\">Add new customer <span class=\"hi\" style=\"color:var(--dim);font-weight:600;font-size:13px\">नया ग्राहक जोड़ें</span></div>"
                + "<div class=\"aplead\">Saved to your parties and put straight onto this order.</div></div>");
            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "type", "button");
            builder.AddAttribute(44, "class", "apclose");
            builder.AddAttribute(45, "data-modal-close");
            builder.AddAttribute(46, "aria-label", "Close");
            builder.AddAttribute(47, "title", "Close (Esc)");
            builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAddCustomer));
            builder.AddContent(49, "✕");
            builder.CloseElement();
            builder.CloseElement();
            if (_addCustomerError != null)
            {
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "notify");
                builder.AddAttribute(52, "style", "margin:0 22px 10px");
                builder.AddContent(53, _addCustomerError);
                builder.CloseElement();
            }
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "apbody scroll");
            // The fields component edits _newParty in place with the type locked to customer and a
            // mobile number required. Any change clears the last save error.
            builder.OpenComponent<PartyFields>(56);
            builder.AddComponentParameter(57, "Model", _newParty);
            builder.AddComponentParameter(58, "IdPrefix", "orderNewCustomer");
            builder.AddComponentParameter(59, "TypeLocked", true);
            builder.AddComponentParameter(60, "CustomerMobileRequired", true);
            builder.AddComponentParameter(61, "OnChanged", EventCallback.Factory.Create(this, () => { _addCustomerError = null; }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "cact");
            builder.OpenElement(65, "button");
            builder.AddAttribute(66, "class", "no");
            builder.AddAttribute(67, "data-modal-close");
            builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAddCustomer));
            builder.AddContent(69, "Cancel ");
            builder.AddMarkupContent(70, "<kbd>Esc</kbd>");
            builder.CloseElement();
            builder.OpenElement(72, "button");
            builder.AddAttribute(73, "class", "go");
            builder.AddAttribute(74, "data-modal-default");
            // Same action as Enter, which OnKey maps to SaveNewCustomer while the dialog is open.
            builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveNewCustomer));
            builder.AddContent(76, "Save & use ");
            builder.AddMarkupContent(77, "<kbd>Enter</kbd>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Error banner, filled by failed loads, failed saves and validation messages, and cleared
        // by Reset.
        if (_notify != null)
        {
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "notify");
            builder.AddContent(80, _notify);
            builder.CloseElement();
        }
        // Success banner after a save. Reset does not clear it, so it stays visible on the fresh
        // form.
        if (_okMsg != null)
        {
            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "notify");
            builder.AddAttribute(83, "style", "background:var(--ok)");
            builder.AddContent(84, _okMsg);
            builder.CloseElement();
        }

        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "cbbody");
        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "cbmain");

        // mode switch
        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "qtmode");
        builder.AddAttribute(91, "role", "group");
        builder.AddAttribute(92, "aria-label", "Document type");
        // Each button gets its own outer sequence number and renders inside a region, so the inner
        // sequence numbers can repeat safely across the three calls.
        RenderModeButton(builder, 93, SalesOrderKind.Order, "Sales Order", "ऑर्डर");
        RenderModeButton(builder, 94, SalesOrderKind.Quotation, "Quotation", "कोटेशन");
        RenderModeButton(builder, 95, SalesOrderKind.DeliveryChallan, "Delivery Challan", "डिलीवरी चालान");
        builder.CloseElement();

        // header fields
        builder.OpenElement(117, "div");
        // The extra dc class is added only in challan mode, when the reason and vehicle fields
        // take up the header.
        builder.AddAttribute(118, "class", "cbtop so " + (_isChallan ? "dc" : ""));

        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "field pcombo");
        builder.AddAttribute(121, "style", "position:relative");
        builder.OpenElement(122, "label");
        builder.AddContent(123, PartyLabel);
        builder.AddContent(124, " ");
        builder.AddMarkupContent(125, "<span class=\"req\">*</span>");
        builder.CloseElement();
        builder.OpenElement(127, "input");
        builder.AddAttribute(128, "id", "orderParty");
        builder.AddAttribute(129, "placeholder", "Type name or phone");
        builder.AddAttribute(130, "autocomplete", "off");
        // One-way binding: each keystroke stores the text and refreshes the party suggestions at
        // once.
        builder.AddAttribute(131, "value", _partyQuery);
        builder.AddAttribute(132, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _partyQuery = e.Value?.ToString() ?? string.Empty;
            MatchParty();
        }));
        builder.AddAttribute(133, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () =>
        {
            _partySearchFocused = true;
            MatchParty();
        }));
        // Blur closes the list and restores the chosen party's name, so half-typed text does not
        // stay in the box.
        builder.AddAttribute(134, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnPartyBlur));
        builder.AddAttribute(135, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, PartySearchKey));
        // The input's own handler already calls OnKey. Stopping propagation keeps the root div
        // from handling the same key a second time.
        builder.AddEventStopPropagationAttribute(136, "onkeydown", true);
        builder.CloseElement();
        // The list shows only when the dialog is closed and the box is focused, or nothing is
        // chosen but text remains. It also needs at least one match or some typed text for the
        // add-new row.
        if (!_showAddCustomer
            && (_partySearchFocused || _partyId == 0 && _partyQuery.Trim().Length > 0)
            && (_partyMatches.Count > 0 || _partyQuery.Trim().Length > 0))
        {
            builder.OpenElement(137, "div");
            builder.AddAttribute(138, "class", "sugg");
            for (var index = 0; index < _partyMatches.Count; index++)
            {
                var p = _partyMatches[index];
                var pi = index;
                builder.OpenElement(139, "div");
                builder.AddAttribute(140, "class", "sg " + (pi == _partySel ? "on" : ""));
                // Mousedown fires before the input's blur, and blur empties _partyMatches, so a
                // click handler would find the list already gone.
                builder.AddAttribute(141, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectParty(p)));
                builder.OpenElement(142, "span");
                builder.AddAttribute(143, "class", "sn");
                builder.OpenElement(144, "span");
                builder.AddAttribute(145, "data-i18n-business-data");
                builder.AddContent(146, p.Name);
                builder.CloseElement();
                builder.AddContent(147, p.IsWholesale ? " · wholesale" : "");
                builder.CloseElement();
                builder.OpenElement(149, "span");
                builder.AddAttribute(150, "class", "smeta");
                builder.AddAttribute(151, "data-i18n-business-data");
                // The phone is shown when present, otherwise the state code, to tell apart parties
                // with the same name.
                builder.AddContent(152, string.IsNullOrWhiteSpace(p.Phone) ? p.StateCode : p.Phone);
                builder.CloseElement();
                builder.CloseElement();
            }
            // The add-new row appears whenever text is typed, even alongside matches. The text
            // shows in the row, but OpenAddCustomer starts from a fresh Party.
            if (_partyQuery.Trim().Length > 0)
            {
                builder.OpenElement(153, "div");
                builder.AddAttribute(154, "class", "sg addnew");
                builder.AddAttribute(155, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddCustomer));
                builder.AddMarkupContent(156, "<span class=\"addicon\">＋</span>");
                builder.OpenElement(157, "span");
                builder.AddAttribute(158, "class", "addtext");
                builder.OpenElement(159, "b");
                builder.AddContent(160, "Add \"");
                builder.AddContent(161, _partyQuery.Trim());
                builder.AddContent(162, "\"");
                builder.CloseElement();
                builder.AddMarkupContent(164, "<span>New customer · नया ग्राहक</span>");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(166, "div");
        builder.AddAttribute(167, "class", "field");
        builder.OpenElement(168, "label");
        builder.AddContent(169, DateLabel);
        builder.CloseElement();
        builder.OpenComponent<DateBox>(171);
        // DateBox receives ISO yyyy-MM-dd. Text that does not parse leaves the date as it was, but
        // the dirty flag is still synced.
        builder.AddComponentParameter(172, "Value", _date.ToString("yyyy-MM-dd"));
        builder.AddComponentParameter(173, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            if (DateTime.TryParse(e.Value?.ToString(), out var date)) _date = date;
            SyncDirty();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // Reason and vehicle are shown only for a challan, and Save sends the vehicle only in that
        // mode.
        if (_isChallan)
        {
            builder.OpenElement(174, "div");
            builder.AddAttribute(175, "class", "field");
            builder.AddMarkupContent(176, "<label>Reason · किस लिए</label>");
            builder.OpenElement(177, "select");
            builder.AddAttribute(178, "id", "challanReason");
            // The select carries the enum's integer value. The option values below are parsed back
            // into DeliveryChallanReason by the change handler.
            builder.AddAttribute(179, "value", (int)_challanReason);
            builder.AddAttribute(180, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                _challanReason = (DeliveryChallanReason)int.Parse(e.Value!.ToString()!);
                SyncDirty();
            }));
            builder.OpenElement(181, "option");
            builder.AddAttribute(182, "value", "0");
            builder.AddContent(183, "Job work · जॉब वर्क");
            builder.CloseElement();
            builder.OpenElement(185, "option");
            builder.AddAttribute(186, "value", "1");
            builder.AddContent(187, "On approval · अप्रूवल पर");
            builder.CloseElement();
            builder.OpenElement(189, "option");
            builder.AddAttribute(190, "value", "3");
            builder.AddContent(191, "Other · अन्य");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(193, "div");
            builder.AddAttribute(194, "class", "field");
            builder.AddMarkupContent(195, "<label>Vehicle no. · गाड़ी नं.</label>");
            builder.OpenElement(196, "input");
            builder.AddAttribute(197, "id", "challanVehicle");
            builder.AddAttribute(198, "value", _vehicle);
            // The browser stops entry at 20 characters; the component itself does not check the
            // length.
            builder.AddAttribute(199, "maxlength", "20");
            builder.AddAttribute(200, "placeholder", "optional");
            builder.AddAttribute(201, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                _vehicle = e.Value?.ToString();
                SyncDirty();
            }));
            builder.CloseElement();
            builder.CloseElement();
        }

        // The validity field and its hint are quotation-only; Save sends ValidUntil only for this
        // mode.
        if (_isQuotation)
        {
            builder.OpenElement(202, "div");
            builder.AddAttribute(203, "class", "field");
            builder.AddMarkupContent(204, "<label>Price valid until · भाव कब तक</label>");
            builder.OpenComponent<DateBox>(205);
            builder.AddComponentParameter(206, "id", "orderValidUntil");
            builder.AddComponentParameter(207, "Value", _validUntil.ToString("yyyy-MM-dd"));
            builder.AddComponentParameter(208, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                if (DateTime.TryParse(e.Value?.ToString(), out var date)) _validUntil = date;
                SyncDirty();
            }));
            builder.CloseComponent();
            builder.OpenElement(210, "span");
            builder.AddAttribute(211, "class", "fieldhint");
            builder.AddContent(212, ValidityHint);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(213, "div");
        builder.AddAttribute(214, "class", "field note");
        builder.AddMarkupContent(215, "<label>Note (optional)</label>");
        builder.OpenElement(216, "input");
        builder.AddAttribute(217, "value", _narration);
        builder.AddAttribute(218, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _narration = e.Value?.ToString();
            SyncDirty();
        }));
        builder.AddAttribute(219, "placeholder", "delivery note, expected date…");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // item search
        builder.OpenElement(221, "div");
        builder.AddAttribute(222, "class", "cbfind");
        builder.OpenElement(223, "input");
        builder.AddAttribute(224, "id", "itemSearch");
        builder.AddAttribute(225, "data-guard-typing");
        builder.AddAttribute(226, "placeholder", "Type item name / code to add (Ctrl+F) — ↓ pick, Enter add");
        builder.AddAttribute(227, "value", _search);
        builder.AddAttribute(228, "autocomplete", "off");
        builder.AddAttribute(229, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _search = e.Value?.ToString() ?? string.Empty;
            Match();
        }));
        builder.AddAttribute(230, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _searchFocused = true; }));
        // Blur empties the suggestions. That is why picking an item uses mousedown, which fires
        // before blur.
        builder.AddAttribute(231, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () =>
        {
            _searchFocused = false;
            _matches = [];
            _sel = -1;
        }));
        // As with the party box: OnKey is called here directly, and propagation is stopped so the
        // root does not run it again.
        builder.AddAttribute(232, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnItemSearchKey));
        builder.AddEventStopPropagationAttribute(233, "onkeydown", true);
        builder.CloseElement();
        if (_matches.Count > 0)
        {
            builder.OpenElement(234, "div");
            builder.AddAttribute(235, "class", "sugg");
            for (var index = 0; index < _matches.Count; index++)
            {
                var m = _matches[index];
                var mi = index;
                builder.OpenElement(236, "div");
                builder.AddAttribute(237, "class", "sg " + (mi == _sel ? "on" : ""));
                builder.AddAttribute(238, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddItem(m)));
                builder.OpenElement(239, "span");
                builder.AddAttribute(240, "class", "sn");
                builder.AddAttribute(241, "data-i18n-business-data");
                builder.AddContent(242, m.ItemName);
                builder.CloseElement();
                builder.OpenElement(244, "span");
                builder.AddAttribute(245, "class", "smeta");
                builder.AddAttribute(246, "data-i18n-business-data");
                // The rate and unit shown follow the item's pack, so a pack item lists its pack
                // rate and pack name instead of the base unit.
                builder.AddContent(247, Money(DisplaySaleRate(m)));
                builder.AddContent(248, " / ");
                builder.AddContent(249, DisplayUnit(m));
                builder.AddContent(250, " · Stock ");
                builder.AddContent(251, DisplayStock(m));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // lines
        builder.OpenElement(253, "div");
        builder.AddAttribute(254, "class", "cbwrap");
        builder.OpenElement(255, "table");
        builder.AddAttribute(256, "class", "cbtbl");
        builder.AddMarkupContent(257, "<colgroup><col><col class=\"c-q\"><col class=\"c-r\"><col class=\"c-d\"><col class=\"c-g\"><col class=\"c-t\"><col class=\"c-x\"></colgroup>");
        builder.AddMarkupContent(258, "<thead><tr><th class=\"l\">Item <span class=\"hi\">माल</span></th><th>Qty</th><th>Rate ₹</th>"
            + "<th>Disc %</th><th>GST</th><th>Amount ₹</th><th></th></tr></thead>");
        builder.OpenElement(259, "tbody");
        // index is copied to li because the for variable is shared across iterations. Lambdas
        // capturing it would all see the final count.
        for (var index = 0; index < _lines.Count; index++)
        {
            var ln = _lines[index];
            var li = index;
            builder.OpenElement(260, "tr");
            builder.AddAttribute(261, "class", li == _cur ? "cur" : "");
            builder.AddAttribute(262, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { if (li < _lines.Count) _cur = li; }));

            builder.OpenElement(263, "td");
            builder.AddAttribute(264, "class", "l");
            builder.OpenElement(265, "span");
            builder.AddAttribute(266, "class", "party");
            builder.AddContent(267, ln.Item.ItemName);
            builder.CloseElement();
            var hint = PackHint(ln);
            if (hint != null)
            {
                builder.OpenElement(268, "span");
                builder.AddAttribute(269, "class", "lnote");
                builder.AddContent(270, hint);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(272, "td");
            builder.OpenElement(273, "input");
            builder.AddAttribute(274, "id", "orderQty-" + li);
            builder.AddAttribute(275, "class", "gnum");
            // Whole-number lines get a numeric keypad and step 1. Others accept three decimals,
            // for example 1.25 kg in loose mode.
            builder.AddAttribute(276, "inputmode", RequiresWholeQuantity(ln) ? "numeric" : "decimal");
            builder.AddAttribute(277, "type", "number");
            builder.AddAttribute(278, "min", "1");
            builder.AddAttribute(279, "step", RequiresWholeQuantity(ln) ? "1" : "0.001");
            // Num renders zero as blank, and Dec turns a blank back into zero, which leaves the
            // line out of Priced.
            builder.AddAttribute(280, "value", Num(ln.Qty));
            // Focusing any cell makes its row current and marks a cell as being edited, so OnKey
            // leaves arrows and Delete to the input.
            builder.AddAttribute(281, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _cur = li; _editingCell = true; }));
            builder.AddAttribute(282, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _editingCell = false; }));
            // A quantity change may also replace the rate, because wholesale suggestions depend on
            // quantity.
            builder.AddAttribute(283, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnQtyChanged(ln, e)));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(285, "td");
            builder.OpenElement(286, "input");
            builder.AddAttribute(287, "id", "orderRate-" + li);
            builder.AddAttribute(288, "class", "gnum");
            builder.AddAttribute(289, "inputmode", "decimal");
            builder.AddAttribute(290, "data-min", "0");
            builder.AddAttribute(291, "data-decimals", "4");
            builder.AddAttribute(292, "value", Num(ln.Rate));
            builder.AddAttribute(293, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _cur = li; _editingCell = true; }));
            builder.AddAttribute(294, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _editingCell = false; }));
            builder.AddAttribute(295, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // A typed rate is stored as is and LastSuggestedRate is left alone. The pair then
                // tells CanReplaceWithSuggestion that the rate was set by hand.
                ln.Rate = Dec(e);
                SyncDirty();
            }));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(297, "td");
            builder.OpenElement(298, "input");
            builder.AddAttribute(299, "id", "orderDisc-" + li);
            builder.AddAttribute(300, "class", "gnum");
            builder.AddAttribute(301, "inputmode", "decimal");
            builder.AddAttribute(302, "data-min", "0");
            builder.AddAttribute(303, "data-decimals", "2");
            builder.AddAttribute(304, "value", Num(ln.DiscountPercent));
            builder.AddAttribute(305, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _cur = li; _editingCell = true; }));
            builder.AddAttribute(306, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _editingCell = false; }));
            builder.AddAttribute(307, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // Out-of-range input is pulled into range: 150 becomes 100 and -5 becomes 0. Text
                // that does not parse becomes 0.
                ln.DiscountPercent = Math.Clamp(Dec(e), 0m, 100m);
                SyncDirty();
            }));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(309, "td");
            builder.AddAttribute(310, "class", "num dim");
            // The column shows a dash when no slab applies: a challan, a company not on the
            // regular scheme, or an item whose slab is not loaded.
            builder.AddContent(311, GstLabel(ln));
            builder.CloseElement();

            builder.OpenElement(313, "td");
            builder.AddAttribute(314, "class", "num");
            builder.OpenElement(315, "b");
            // Recomputed on every render from the line's qty, rate, discount and slab; no amount
            // is stored on the Line.
            builder.AddContent(316, Money(LineTotalWithTax(ln)));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(318, "td");
            builder.OpenElement(319, "button");
            builder.AddAttribute(320, "class", "xr");
            builder.AddAttribute(321, "title", "Remove");
            // li, not the live index, so the click removes the row it was rendered for.
            builder.AddAttribute(322, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(li)));
            builder.AddContent(323, "✕");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        // The empty-state block shows under the table header whenever there are no lines.
        if (_lines.Count == 0)
        {
            builder.OpenElement(324, "div");
            builder.AddAttribute(325, "class", "empty");
            builder.OpenElement(326, "div");
            builder.AddAttribute(327, "class", "big");
            builder.AddContent(328, EmptyLabel);
            builder.CloseElement();
            builder.AddMarkupContent(330, "<div>Type an item above and press <kbd>Enter</kbd> to add the first line.</div>");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // totals
        builder.OpenElement(332, "div");
        builder.AddAttribute(333, "class", "cbside");
        builder.OpenElement(334, "div");
        builder.AddAttribute(335, "class", "cbtot");
        builder.OpenElement(336, "div");
        builder.AddAttribute(337, "class", "trow");
        builder.AddMarkupContent(338, "<span>Items</span>");
        builder.OpenElement(339, "b");
        // Counts only lines with a positive quantity, the same set Priced sends on save, so blank
        // rows are not counted.
        builder.AddContent(340, _lines.Count(l => l.Qty > 0));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(342, "div");
        builder.AddAttribute(343, "class", "trow");
        builder.AddMarkupContent(344, "<span>Taxable</span>");
        builder.OpenElement(345, "b");
        builder.AddContent(346, Money(TotalTaxable));
        builder.CloseElement();
        builder.CloseElement();
        // The discount row is hidden when no priced line has a discount.
        if (TotalDiscount > 0)
        {
            builder.OpenElement(347, "div");
            builder.AddAttribute(348, "class", "trow");
            builder.AddMarkupContent(349, "<span>Discount</span>");
            builder.OpenElement(350, "b");
            builder.AddContent(351, "−");
            builder.AddContent(352, Money(TotalDiscount));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(353, "div");
        builder.AddAttribute(354, "class", "trow");
        builder.AddMarkupContent(355, "<span>GST</span>");
        builder.OpenElement(356, "b");
        builder.AddContent(357, Money(TotalGst));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(359, "div");
        builder.AddAttribute(360, "class", "grandrow");
        builder.OpenElement(361, "span");
        builder.AddContent(362, TotalLabel);
        builder.CloseElement();
        builder.OpenElement(363, "span");
        builder.AddAttribute(364, "class", "gv");
        builder.AddContent(365, Money(GrandTotal));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(367, "div");
        builder.AddAttribute(368, "class", "cbhint plain");
        builder.AddContent(369, MoneyHint);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Invoking a shortcut from the bar calls StateHasChanged, so the form re-renders after the
        // action.
        builder.OpenComponent<HtmlShortcutBar>(371);
        builder.AddComponentParameter(372, "Coach", _shortcuts);
        builder.AddComponentParameter(373, "OnInvoked", EventCallback.Factory.Create(this, StateHasChanged));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// The buttons are disabled while editing, so an existing record keeps the kind it was saved
    /// with.
    /// </summary>
    private void RenderModeButton(RenderTreeBuilder builder, int sequence, SalesOrderKind kind, string label, string labelHi)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", _kind == kind ? "on" : "");
        builder.AddAttribute(3, "disabled", _editingId > 0);
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(kind)));
        builder.AddContent(5, label + " ");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "hi");
        builder.AddContent(8, labelHi);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    // ===== mode =====

    private void SetMode(SalesOrderKind kind)
    {
        // Read before _kind changes, because _isChallan reads _kind. It is true only when moving
        // into or out of challan mode, the only switch that changes ConsigneeFilter.
        var partyListChanged = kind == SalesOrderKind.DeliveryChallan != _isChallan;
        _kind = kind;
        if (partyListChanged)
        {
            // ConsigneeFilter now reads the new _kind, so the list fits the new mode. A failed
            // load leaves the old list in place.
            try { _parties = Data.Parties(null, ConsigneeFilter); }
            catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not reload the party list"); }
        }
        // Choosing Quotation always resets validity to fifteen days after the document date,
        // overwriting a date picked before.
        if (kind == SalesOrderKind.Quotation) _validUntil = _date.Date.AddDays(15);
        SyncDirty();
    }

    // ===== party =====

    private void MatchParty()
    {
        // An empty query reuses the loaded list. Typed text goes to the service with a limit of
        // 200, and the result is then sorted by CustomerSuggestionPriority and name and cut to 8.
        var q = _partyQuery.Trim();
        try
        {
            var pool = q.Length == 0 ? _parties : Data.Parties(q, ConsigneeFilter, 200);
            _partyMatches = pool
                .OrderBy(CustomerSuggestionPriority)
                .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                .Take(8).ToList();
        }
        catch (Exception ex)
        {
            _partyMatches = [];
            _notify = UiErrorReporter.Report(ex, "Customer search failed");
        }
        // The first match is pre-selected so Enter picks it at once. With no matches it stays -1,
        // and Enter then opens the add-customer dialog.
        _partySel = _partyMatches.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// System parties sort first (0), a party named Walk-in Customer in any letter case next (1),
    /// and all others last (2). Ties are broken by name in MatchParty.
    /// </summary>
    private static int CustomerSuggestionPriority(Party party)
    {
        if (party.IsSystem) return 0;
        return party.Name.Equals("Walk-in Customer", StringComparison.OrdinalIgnoreCase) ? 1 : 2;
    }

    /// <summary>
    /// After the choice the item box takes focus, so the user can move straight on to adding lines.
    /// </summary>
    private void SelectParty(Party p)
    {
        _partyId = p.Id;
        _partyQuery = p.Name;
        _partySearchFocused = false;
        _partyMatches = [];
        _partySel = -1;
        // Rates are refreshed because the suggestion depends on whether the new party is
        // wholesale. Lines whose rate was typed by hand are left to CanReplaceWithSuggestion.
        ApplySuggestedRates();
        SyncDirty();
        // The focus call runs without being awaited; the method stays synchronous.
        _ = JS.InvokeVoidAsync("dalrovioFocus", "itemSearch");
    }

    /// <summary>
    /// If no party is chosen, or the chosen id is not in _parties, the box is cleared.
    /// </summary>
    private void OnPartyBlur()
    {
        _partySearchFocused = false;
        _partyMatches = [];
        _partySel = -1;
        _partyQuery = SelectedParty?.Name ?? "";
    }

    /// <summary>
    /// Escape in OnKey clears _partySearchFocused. Setting it again here lets the next key typed in
    /// the box bring back list navigation.
    /// </summary>
    private async Task PartySearchKey(KeyboardEventArgs e)
    {
        _partySearchFocused = true;
        await OnKey(e);
    }

    /// <summary>
    /// Marks the key as coming from the item box, so OnKey routes arrows and Enter to the item
    /// suggestions.
    /// </summary>
    private async Task OnItemSearchKey(KeyboardEventArgs e)
    {
        _searchFocused = true;
        await OnKey(e);
    }

    private void OpenAddCustomer()
    {
        // The new customer starts with the company's state code, or an empty one when no company
        // is set, and is active.
        _newParty = new Party { PartyType = PartyType.Customer, StateCode = Session.CurrentCompany?.StateCode ?? "", IsActive = true };
        _addCustomerError = null;
        _showAddCustomer = true;
        // Focus is trapped in the dialog and starts on the name field, whose id comes from the
        // orderNewCustomer prefix given to PartyFields.
        _ = JS.InvokeVoidAsync("dalrovioTrapFocus", "orderNewCustomerName");
    }

    private void CancelAddCustomer()
    {
        _showAddCustomer = false;
        _addCustomerError = null;
        // Releases the focus trap set in OpenAddCustomer; SaveNewCustomer does the same on
        // success.
        _ = JS.InvokeVoidAsync("dalrovioReleaseTrap");
    }

    private void SaveNewCustomer()
    {
        // The phone is checked first. A failure shows the message in the dialog and stops before
        // any field is changed.
        var phone = WhatsAppMessagingService.NormalizePhone(_newParty.Phone);
        if (!phone.Success) { _addCustomerError = phone.Error; return; }

        _newParty.Phone = _newParty.Phone?.Trim();
        _newParty.Name = _newParty.Name?.Trim() ?? "";
        if (_newParty.Name.Length == 0) // type-first flow: no name typed → use “Customer <last 10 digits>”
        {
            // Non-digits are dropped and, if more than 10 digits remain, only the last 10 are
            // kept, so a 12-digit number with a country prefix keeps its last ten digits.
            var digits = new string((_newParty.Phone ?? "").Where(char.IsDigit).ToArray());
            if (digits.Length > 10) digits = digits[^10..];
            _newParty.Name = "Customer " + digits;
        }

        Result result;
        // A thrown exception and a failed result both keep the dialog open with the error shown
        // and nothing selected.
        try { result = Data.SaveParty(_newParty); }
        catch (Exception ex) { _addCustomerError = UiErrorReporter.Report(ex, "Could not save"); return; }
        if (!result.Success) { _addCustomerError = result.Error; return; }

        // The reload comes before SelectParty, so SelectedParty can find the new record for
        // wholesale pricing and for restoring the name on blur.
        try { _parties = Data.Parties(null, ConsigneeFilter); }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not reload customers"); }
        _showAddCustomer = false;
        _ = JS.InvokeVoidAsync("dalrovioReleaseTrap");
        SelectParty(_newParty);
        // Set after SelectParty, which does not touch _okMsg, so the confirmation shows on the
        // next render.
        _okMsg = "✓ Customer \"" + _newParty.Name + "\" saved · ग्राहक जुड़ गया";
    }

    // ===== money =====

    /// <summary>Only a company on the regular GST scheme charges tax on a sale.</summary>
    private bool ChargesOutputTax =>
        (Session.CurrentCompany?.GstScheme ?? GstScheme.Regular) == GstScheme.Regular;

    /// <summary>
    /// No slab means no tax: a challan never uses one, and neither does a company outside the
    /// regular scheme.
    /// </summary>
    private TaxSlab? SlabOf(Line ln) => ChargesOutputTax && !_isChallan
        ? _slabs.FirstOrDefault(t => t.Id == ln.Item.TaxSlabId)
        : null;

    /// <summary>
    /// Discount is taken from qty × rate and rounded. For an inclusive price the tax is then backed
    /// out. Example: qty 2 at 118 with 10% off gives 236 − 23.6 = 212.4, and with IGST 18 and no
    /// cess, 212.4 × 100 / 118 = 180 taxable.
    /// </summary>
    private decimal LineTaxable(Line ln)
    {
        var gross = ln.Qty * ln.Rate;
        var afterDiscount = gross - Rounding.Money(gross * ln.DiscountPercent / 100);
        var slab = SlabOf(ln);
        if (slab is null) return Rounding.Money(afterDiscount);
        // Any tax mode other than Inclusive treats the rate as pre-tax. Example: 3 × 100 with 5%
        // off gives 285 taxable.
        return ln.Item.SalePriceTaxMode != SalePriceTaxMode.Inclusive
            ? Rounding.Money(afterDiscount)
            : Rounding.Money(afterDiscount * 100 / (100 + slab.IgstRate + slab.CessRate));
    }

    /// <summary>
    /// GST is charged on the rounded taxable value. In the inclusive example, 180 × 18 / 100 =
    /// 32.4, so the line total comes back to 212.4.
    /// </summary>
    private decimal LineGst(Line ln)
    {
        var slab = SlabOf(ln);
        if (slab is null) return 0;
        return Rounding.Money(LineTaxable(ln) * (slab.IgstRate + slab.CessRate) / 100);
    }

    /// <summary>Taxable + GST — the single number the customer is being shown.</summary>
    private decimal LineTotalWithTax(Line ln) => Rounding.Money(LineTaxable(ln) + LineGst(ln));

    /// <summary>
    /// Taken from the gross qty × rate, not the taxable value, so it is the rupee discount whether
    /// the price includes tax or not.
    /// </summary>
    private decimal LineDiscount(Line ln) => Rounding.Money(ln.Qty * ln.Rate * ln.DiscountPercent / 100);

    /// <summary>
    /// The rate shows up to two decimals: IGST 18 with no cess shows 18%, and 12.5 shows 12.5%.
    /// </summary>
    private string GstLabel(Line ln)
    {
        var slab = SlabOf(ln);
        return slab is null ? "—" : $"{slab.IgstRate + slab.CessRate:0.##}%";
    }

    /// <summary>Lines that will actually be saved. A blank qty cell is not a zero-value line.</summary>
    private IEnumerable<Line> Priced => _lines.Where(l => l.Qty > 0);

    /// <summary>
    /// Totals cover only Priced lines. Each sums the per-line values and then rounds once more.
    /// </summary>
    private decimal TotalTaxable => Rounding.Money(Priced.Sum(LineTaxable));
    private decimal TotalGst => Rounding.Money(Priced.Sum(LineGst));
    private decimal TotalDiscount => Rounding.Money(Priced.Sum(LineDiscount));
    /// <summary>
    /// Built from the two rounded totals, not by adding up the per-line amounts shown in the table.
    /// </summary>
    private decimal GrandTotal => Rounding.Money(TotalTaxable + TotalGst);
    /// <summary>
    /// Null when no party is chosen or the id is not in the loaded list; wholesale pricing then
    /// treats the party as not wholesale.
    /// </summary>
    private Party? SelectedParty => _parties.FirstOrDefault(p => p.Id == _partyId);
    /// <summary>
    /// Any chosen party, any line, a date other than today or a non-blank note counts as unsaved
    /// work, for both the shell's leave prompt and the NewEntry confirmation.
    /// </summary>
    private bool HasUnsavedChanges => _partyId > 0 || _lines.Count > 0 || _date.Date != DateTime.Today || !string.IsNullOrWhiteSpace(_narration);

    // ===== lifecycle =====

    protected override void OnInitialized()
    {
        // Shortcuts come first so they exist even if loading fails. A failed load is only
        // reported, and LoadForEdit still runs.
        BuildShortcuts();
        try
        {
            _parties = Data.Parties(null, ConsigneeFilter);
            _slabs = Data.TaxSlabs();
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not load customers"); }
        LoadForEdit();
    }

    private void BuildShortcuts()
    {
        // While a save runs, the coach can check this to hold back further shortcuts.
        _shortcuts.Busy = () => _saving;
        // Ctrl+F and F2 both move focus to the item search box.
        _shortcuts.Add("F", ctrl: true, "Find item", () => JS.InvokeVoidAsync("dalrovioFocus", "itemSearch").AsTask(),
            icon: "🔍").Alias("F2");
        // F8 is offered only when the current row holds a pack item, the same check TogglePack
        // repeats before acting.
        _shortcuts.Add("F8", ctrl: false, "Pack / loose · पैक / खुली", () => { TogglePack(); return Task.CompletedTask; },
            enabled: () => CanTogglePack);
        // Ctrl+S and F9 both save. The caption is read through a callback, so it follows the
        // current mode.
        _shortcuts.Add("S", ctrl: true, "Save order", () => { Save(); return Task.CompletedTask; }, icon: "💾", true)
            .Caption(() => _kind switch
            {
                SalesOrderKind.Quotation       => "Save quotation",
                SalesOrderKind.DeliveryChallan => "Save challan",
                _                              => "Save order",
            })
            .Alias("F9");
        _shortcuts.Add("N", ctrl: true, "New", NewEntry, icon: "↺");
    }

    /// <summary>
    /// Runs on the first render only. Root focus comes first, then the item box, so typing can
    /// start without a click.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (!first) return;
        await _root.FocusAsync();
        await JS.InvokeVoidAsync("dalrovioFocus", "itemSearch");
    }

    /// <summary>
    /// A single character asks for up to 40 items, and longer text for up to 8. Blank text clears
    /// the list without a service call.
    /// </summary>
    private void Match()
    {
        var q = _search.Trim();
        try { _matches = q.Length == 0 ? [] : Data.SearchItems(q, q.Length == 1 ? 40 : 8); }
        catch (Exception ex) { _matches = []; _notify = UiErrorReporter.Report(ex, "Search failed"); }
        _sel = _matches.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Every pick appends a new line, even when the same item is already on the order.
    /// </summary>
    private void AddItem(Item item)
    {
        // The suggestion is asked for one display unit's worth of base units, matching the new
        // line's default quantity of 1. It is then scaled up by the pack factor and rounded,
        // giving a full-pack rate for pack items.
        var displayFactor = IsPackItem(item) ? item.UnitsPerPack : 1m;
        var suggested = PackUnitService.RoundRate(WholesalePricingService.SuggestedRate(
            item,
            quantity: displayFactor,
            wholesaleCustomer: SelectedParty?.IsWholesale == true) * displayFactor);

        // The rate is also recorded as the last suggestion, so later quantity or party changes may
        // update it until the user types a rate by hand.
        _lines.Add(new Line
        {
            Item = item,
            Rate = suggested,
            LastSuggestedRate = suggested,
        });
        // The new row becomes current. The search box is emptied and refocused for the next item.
        _cur = _lines.Count - 1;
        _search = "";
        _matches = [];
        _sel = -1;
        SyncDirty();
        _ = JS.InvokeVoidAsync("dalrovioFocus", "itemSearch");
    }

    /// <summary>
    /// Blank or unreadable text gives qty 0, which hides the line from totals and from Save. The
    /// line stays on screen.
    /// </summary>
    private void OnQtyChanged(Line line, ChangeEventArgs e)
    {
        line.Qty = Dec(e);
        ApplySuggestedRate(line);
        SyncDirty();
    }

    /// <summary>
    /// Runs over every line after a party change, because the wholesale flag feeds each suggestion.
    /// </summary>
    private void ApplySuggestedRates()
    {
        foreach (var line in _lines)
            ApplySuggestedRate(line);
    }

    /// <summary>
    /// The quantity passed on is converted to base units (qty × display factor), and the suggested
    /// rate is scaled back to the display unit. The line is updated only when
    /// CanReplaceWithSuggestion accepts the current rate and the last suggestion.
    /// </summary>
    private void ApplySuggestedRate(Line line)
    {
        var suggested = WholesalePricingService.SuggestedRate(line.Item, line.Qty * DisplayFactor(line), SelectedParty?.IsWholesale == true);
        suggested = PackUnitService.RoundRate(suggested * DisplayFactor(line));
        if (!WholesalePricingService.CanReplaceWithSuggestion(line.Rate, line.LastSuggestedRate))
            return;
        line.Rate = suggested;
        // The new rate is stored as the last suggestion too, so the next quantity change can
        // replace it again.
        line.LastSuggestedRate = suggested;
    }

    /// <summary>
    /// Indexes outside the list do nothing, which covers Delete when _cur is -1 or the list is
    /// empty.
    /// </summary>
    private void Remove(int i)
    {
        if (i < 0 || i >= _lines.Count) return;
        _lines.RemoveAt(i);
        // The current row stays in range. Removing the last of five rows moves _cur from 4 to 3,
        // and emptying the list sets it to 0.
        if (_cur >= _lines.Count) _cur = Math.Max(0, _lines.Count - 1);
        SyncDirty();
    }

    /// <summary>
    /// Opens an existing order for editing when the host passes a record id.
    /// </summary>
    private void LoadForEdit()
    {
        var id = Host?.InitialRecordId;
        // Covers both a missing id and a zero or negative one; the form then opens blank.
        if (id is not > 0) return;

        Meltedex.Billing.Domain.SalesOrder? order;
        try { order = Orders.Get(id.Value); }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not open the order"); return; }

        if (order is null) { _notify = "That order could not be found."; return; }

        // A record that may not be edited is not loaded. The message tells a billed record (one
        // with a converted invoice id) apart from a cancelled one.
        if (!OrderService.CanEdit(order))
        {
            _notify = order.ConvertedInvoiceId is not null
                ? "This has already been billed, so it can no longer be changed. · इसका बिल बन चुका है।"
                : "This is cancelled and cannot be changed. · यह रद्द है।";
            return;
        }

        _editingId = order.Id;
        _editingNumber = order.OrderNumber;
        _kind = order.Kind;
        try { _parties = Data.Parties(null, ConsigneeFilter); }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not reload the party list"); }
        // A record without a stored reason shows as Job in the reason box.
        _challanReason = order.ChallanReason ?? DeliveryChallanReason.JobWork;
        _vehicle = order.VehicleNumber;
        _partyId = order.PartyId;
        // Uses the name loaded with the order, then the loaded party list, and finally leaves the
        // box empty.
        _partyQuery = order.Party?.Name ?? _parties.FirstOrDefault(x => x.Id == order.PartyId)?.Name ?? "";
        _date = order.OrderDate;
        _narration = order.Narration;
        // Without a stored validity the default from the field initialiser stays.
        if (order.ValidUntil is { } validUntil)
            _validUntil = validUntil;

        _lines.Clear();
        foreach (var line in order.Items)
        {
            // Lines whose item did not load are skipped, so they are not shown and will not be
            // sent on the next save.
            if (line.Item is null) continue;
            // A line stored with at most one base unit per display unit, for an item that has a
            // pack, was entered loose, so it reopens in loose mode.
            var looseMode = line.BaseUnitsPerDisplayUnit <= 1m
                && PackUnitService.HasPack(line.Item);
            _lines.Add(new Line
            {
                Item = line.Item,
                // Display values, exactly as they were typed. Storing then displaying the
                // derived quantity would turn "3 Pack" into whatever 3 × UnitsPerPack divides
                // back to.
                Qty = line.DisplayQuantity > 0 ? line.DisplayQuantity : line.Quantity,
                Rate = line.DisplayRate > 0 ? line.DisplayRate : line.Rate,
                LooseMode = looseMode,
                DiscountPercent = line.DiscountPercent,

                // A saved price, not a live suggestion.
                LastSuggestedRate = null,
            });
        }

        // Filling the fields from the record is not a user change, so the shell is told the page
        // is clean.
        Host?.SetDirty(false);
    }

    // ===== save =====

    private void Save()
    {
        // Guards against a second save from a repeated key or click while one is running.
        if (_saving) return;

        if (_partyId == 0) { _notify = "Choose a customer first."; return; }
        // Only lines with a positive quantity are sent. The zero-line check uses the same set, so
        // a form with only blank qty cells is refused.
        var lines = Priced.ToList();
        if (lines.Count == 0) { _notify = "Add at least one item."; return; }

        _saving = true;
        try
        {
            // Mode travels as two flags taken from _kind. The challan reason is sent in every
            // mode.
            var req = new SalesOrderRequest
            {
                PartyId = _partyId,
                OrderDate = _date,
                IsQuotation = _isQuotation,
                IsDeliveryChallan = _isChallan,
                ChallanReason = _challanReason,

                // Only meaningful for a challan.
                VehicleNumber = _isChallan ? _vehicle : null,
                ValidUntil = _isQuotation ? _validUntil : null,
                Narration = string.IsNullOrWhiteSpace(_narration) ? null : _narration.Trim(),
                Lines = lines.Select(l => PackUnitService.ToInput(
                    l.Item,
                    displayQuantity: l.Qty,
                    displayRate: l.Rate,
                    discountPercent: l.DiscountPercent,
                    looseMode: l.LooseMode)).ToList(),
            };

            // A positive _editingId updates that record; otherwise a new one is created. A failed
            // result shows its error and keeps the form intact.
            var result = _editingId > 0 ? Orders.Update(_editingId, req) : Orders.Create(req);
            if (!result.Success) { _notify = result.Error; return; }

            // For example, a new quotation gives "✓ Quotation <number> saved · 2 item(s) · valid
            // to" with the date in dd-MM-yyyy, while an updated record always uses the update
            // wording.
            var label = Title;
            var validUntilText = _isQuotation ? $" · valid to {_validUntil:dd-MM-yyyy}" : "";
            _okMsg = _editingId > 0
                ? $"✓ {label} {result.Value.OrderNumber} updated · {lines.Count} item(s)"
                : _isQuotation
                    ? $"✓ Quotation {result.Value.OrderNumber} saved · {lines.Count} item(s){validUntilText}"
                    : $"✓ {label} {result.Value.OrderNumber} saved · {lines.Count} item(s)";

            // The host is asked to offer the saved document for sharing, by document type and the
            // new record's id.
            Host?.RequestTransactionMessage(_isChallan ? WhatsAppDocumentType.DeliveryChallan : _isQuotation ? WhatsAppDocumentType.Quotation : WhatsAppDocumentType.SalesOrder, result.Value.Id);
            // Reset runs only after a successful save, so a failure leaves everything typed in
            // place for correction.
            Reset();
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not save the order"); }
        finally
        {
            // Always cleared, even when the service throws, so a later save can still run.
            _saving = false;
        }
    }

    /// <summary>
    /// The mode, challan reason, validity date and success message are kept, so the next document
    /// starts in the same mode and the last confirmation stays visible.
    /// </summary>
    private void Reset()
    {
        _lines.Clear();
        _partyId = 0;
        _cur = 0;
        _search = "";
        _matches = [];
        _sel = -1;
        _narration = null;
        _date = DateTime.Today;
        _notify = null;
        _partyQuery = "";
        _partyMatches = [];
        _partySel = -1;
        _partySearchFocused = false;
        // Cleared after Save has used them, so the next save starts a new record.
        _editingId = 0;
        _editingNumber = null;
        _vehicle = null;
        Host?.SetDirty(false);
        _ = JS.InvokeVoidAsync("dalrovioFocus", "itemSearch");
    }

    /// <summary>
    /// The confirm box appears only when HasUnsavedChanges is true. Cancelling it leaves the form
    /// untouched.
    /// </summary>
    private async Task NewEntry()
    {
        if (HasUnsavedChanges && !await JS.InvokeAsync<bool>(
            "confirm", "Clear this unsaved order and start a new one?\nयह अधूरा ऑर्डर हटाकर नया शुरू करें?"))
            return;
        Reset();
    }

    /// <summary>Tell the shell whether it needs to ask before the user leaves this page.</summary>
    private void SyncDirty() => Host?.SetDirty(HasUnsavedChanges);

    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    /// <summary>
    /// Order matters: the open dialog takes every key, then the shortcuts, then the party list,
    /// then the item list, and only then row navigation.
    /// </summary>
    private async Task OnKey(KeyboardEventArgs e)
    {
        if (_showAddCustomer)
        {
            if (e.Key == "Escape") CancelAddCustomer();
            else if (e.Key == "Enter") SaveNewCustomer();
            // While the dialog is open, no other key reaches shortcuts or navigation.
            return;
        }
        // Shortcuts are checked before list navigation, so Ctrl+S and F9 work even from inside a
        // search box.
        if (await _shortcuts.HandleAsync(e)) return;

        // Party navigation runs while the box is focused and has matches or typed text. Other keys
        // fall through to the item and row handling.
        if (_partySearchFocused && (_partyMatches.Count > 0 || _partyQuery.Trim().Length > 0))
        {
            switch (e.Key)
            {
                // The highlight stops at the last match: with 3 matches, ArrowDown from 2 stays at
                // 2. With no matches it stays -1.
                case "ArrowDown": _partySel = Math.Min(_partyMatches.Count - 1, _partySel + 1); return;
                case "ArrowUp":   _partySel = Math.Max(0, _partySel - 1); return;
                case "Enter":
                    // A highlighted match is chosen. With none but some text typed, the
                    // add-customer dialog opens instead.
                    if (_partySel >= 0 && _partySel < _partyMatches.Count) SelectParty(_partyMatches[_partySel]);
                    else if (_partyQuery.Trim().Length > 0) OpenAddCustomer();
                    return;
                case "Escape":
                    _partySearchFocused = false;
                    _partyMatches = [];
                    _partySel = -1;
                    return;
            }
        }

        // While item suggestions are showing, the code returns after this switch even for other
        // keys, so row navigation never runs.
        if (_searchFocused && _matches.Count > 0)
        {
            switch (e.Key)
            {
                case "ArrowDown": _sel = Math.Min(_matches.Count - 1, _sel + 1); return;
                case "ArrowUp":   _sel = Math.Max(0, _sel - 1); return;
                // The highlighted item is added, which also clears the search and the list.
                case "Enter":     if (_sel >= 0) AddItem(_matches[_sel]); return;
                case "Escape":    _search = ""; _matches = []; _sel = -1; return;
            }
            return;
        }

        // Keys from the item box with no suggestions, and keys inside a cell, are left to the
        // input.
        if (_searchFocused || _editingCell) return; // let the cell handle its own keys

        switch (e.Key)
        {
            // Moves the current row without wrapping. With no lines ArrowDown sets _cur to -1,
            // which Remove and CanTogglePack guard against.
            case "ArrowDown": _cur = Math.Min(_lines.Count - 1, _cur + 1); break;
            case "ArrowUp":   _cur = Math.Max(0, _cur - 1); break;
            case "Delete":    Remove(_cur); break;
        }
    }

    // ===== formatting =====

    private static readonly System.Globalization.CultureInfo _inr = System.Globalization.CultureInfo.GetCultureInfo("en-IN");
    /// <summary>
    /// Indian grouping with two decimals, so 123456.5 shows as ₹1,23,456.50.
    /// </summary>
    private static string Money(decimal d) => "₹" + d.ToString("N2", _inr);
    /// <summary>
    /// Zero shows as an empty cell instead of "0". Other values drop trailing zeros, so 2.50 shows
    /// as 2.5.
    /// </summary>
    private static string Num(decimal d) => d == 0 ? "" : d.ToString("0.############################");

    /// <summary>
    /// Any text that does not parse, including an empty box, becomes zero.
    /// </summary>
    private static decimal Dec(ChangeEventArgs e) =>
        decimal.TryParse(e.Value?.ToString(), out var d) ? d : 0;

    private bool WholeQuantity => Session.WholeQuantityOnly;
    private bool IsPackItem(Item item) => PackUnitService.HasPack(item);

    /// <summary>
    /// A pack item in pack mode always needs whole packs. Otherwise QuantityUnitRules decides from
    /// the item and the company's business type, using Unknown when no company is set.
    /// </summary>
    private bool RequiresWholeQuantity(Line line)
        => (!line.LooseMode && IsPackItem(line.Item))
           || QuantityUnitRules.RequiresWholeQuantity(line.Item, Session.CurrentCompany?.BusinessType ?? BusinessType.Retail);

    /// <summary>
    /// F8 applies only to a valid current row whose item has a pack.
    /// </summary>
    private bool CanTogglePack => _cur >= 0 && _cur < _lines.Count && IsPackItem(_lines[_cur].Item);

    private decimal DisplayFactor(Line line) => PackUnitService.DisplayFactor(line.Item, line.LooseMode);
    private string DisplayUnit(Line line) => PackUnitService.DisplayUnit(line.Item, line.LooseMode);
    /// <summary>
    /// For suggestions, before any line exists: a pack item shows its pack name, other items their
    /// unit symbol or "unit".
    /// </summary>
    private string DisplayUnit(Item item) => IsPackItem(item) ? item.PackName : (item.PrimaryUnit?.Symbol ?? "unit");

    /// <summary>
    /// A pack item's base sale rate is turned into its pack-mode display rate (loose = false),
    /// matching the rate a new line starts with.
    /// </summary>
    private decimal DisplaySaleRate(Item item)
        => IsPackItem(item) ? PackUnitService.ToDisplayRate(item, item.SaleRate, false) : item.SaleRate;

    /// <summary>
    /// A pack item's stock is written with its pack and unit names by PackConversionService. Other
    /// items show the quantity and symbol, and Trim removes the trailing space when there is no
    /// symbol.
    /// </summary>
    private string DisplayStock(Item item)
        => IsPackItem(item)
            ? PackConversionService.StockText(item.CurrentStockQty, item.UnitsPerPack, item.PackName, item.PrimaryUnit?.Symbol ?? "unit")
            : $"{item.CurrentStockQty:0.##} {item.PrimaryUnit?.Symbol}".Trim();

    /// <summary>
    /// No hint for an item without a pack. Otherwise it states the current mode and what F8 will
    /// switch to.
    /// </summary>
    private string? PackHint(Line line)
    {
        if (!IsPackItem(line.Item)) return null;
        return line.LooseMode
            ? $"LOOSE · Qty/rate per {DisplayUnit(line)} · F8 = {line.Item.PackName}"
            : $"PACK · Qty in {line.Item.PackName} · full-pack rate · F8 = loose";
    }

    /// <summary>
    /// The rate is first brought back to one base unit, then scaled to the new unit. If a pack
    /// holds 10 units and the pack rate is 120, switching to a loose factor of 1 gives a rate of
    /// 12, and switching back gives 120.
    /// </summary>
    private void TogglePack()
    {
        if (!CanTogglePack) return;
        var line = _lines[_cur];
        var basePrice = PackUnitService.RoundRate(line.Rate / DisplayFactor(line));
        // The quantity is not converted, so 3 packs become 3 loose units. Only the rate follows
        // the new unit.
        line.LooseMode = !line.LooseMode;
        line.Rate = PackUnitService.RoundRate(basePrice * DisplayFactor(line));
        // The converted rate counts as the current suggestion, so later quantity changes may still
        // refine it.
        line.LastSuggestedRate = line.Rate;
        _notify = line.LooseMode
            ? $"Loose order: quantity and rate are per {DisplayUnit(line)}. · खुली दवा का ऑर्डर।"
            : $"Pack order: quantity and rate are per {DisplayUnit(line)}. · पूरे पैक का ऑर्डर।";
        SyncDirty();
    }

    /// <summary>
    /// One row of the order. The amount is not stored — it is computed where it is shown.
    /// </summary>
    private sealed class Line
    {
        /// <summary>
        /// Fixed when the line is created; changing the item means removing the line and adding a
        /// new one.
        /// </summary>
        public required Item Item { get; init; }
        /// <summary>
        /// Defaults to one, so a freshly added item is priced and counted at once.
        /// </summary>
        public decimal Qty { get; set; } = 1;
        public decimal Rate { get; set; }
        /// <summary>
        /// The rate last put in by a suggestion, or null for a line loaded from a saved record.
        /// Together with Rate it tells CanReplaceWithSuggestion whether a suggestion may overwrite
        /// the price.
        /// </summary>
        public decimal? LastSuggestedRate { get; set; }
        /// <summary>
        /// When true, qty and rate are per base unit instead of per pack. It is set from the saved
        /// line on edit, flipped by TogglePack and sent on save.
        /// </summary>
        public bool LooseMode { get; set; }
        /// <summary>
        /// Kept between 0 and 100 by the input handler. It applies to qty × rate before tax.
        /// </summary>
        public decimal DiscountPercent { get; set; }
    }
}
