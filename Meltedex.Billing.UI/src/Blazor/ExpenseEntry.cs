/*
 * Runs the expense screen: a date-filtered list of recorded expenses on the left and an entry form
 * on the right, both built with hand-written render-tree code instead of Razor markup. Each input
 * writes a private field through a small handler. Derived values such as the balance, the GST
 * split and the default due date are recomputed from those fields whenever they change. Saving
 * sends one request to ExpenseService, attaches any picked bill files and resets the form, while
 * later payments and cancellations act on the row chosen from the list. The popups for a new
 * supplier, an account split, a balance payment and a cancellation reason are each driven by a
 * flag, and the same flags decide which keyboard shortcuts OnKey still honours.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using System.Globalization;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// Keeps all form, list and popup state in its own fields. The host bridge supplies the record to
/// open first, the unsaved-changes flag and the bill file picker, and the injected services do
/// every read and write.
/// </summary>
public class ExpenseEntry : ComponentBase
{
    [Parameter, EditorRequired] public BlazorHostBridge Host { get; set; } = default!;
    [Inject] IJSRuntime JS { get; set; } = default!;
    [Inject] AppSession Session { get; set; } = default!;
    [Inject] DocumentService Documents { get; set; } = default!;
    [Inject] TaxCalculationService Tax { get; set; } = default!;
    [Inject] MasterDataService Data { get; set; } = default!;
    [Inject] ExpenseService Expenses { get; set; } = default!;

    private ElementReference _root;
    /// <summary>
    /// The list row whose details card is shown. Payment and cancellation actions read it and
    /// return without doing anything when it is null.
    /// </summary>
    private ExpenseRow? _selected;
    private bool _listOpen;

    private List<Ledger> _expenseLedgers = [];
    private List<Ledger> _paymentLedgers = [];
    private List<Party> _suppliers = [];
    private List<ExpenseRow> _rows = [];
    /// <summary>
    /// Details of the selected row, filled by Select and emptied by NewEntry; they are what the
    /// details card draws below the selected row's figures.
    /// </summary>
    private List<ExpensePayment> _selectedPayments = [];
    private List<AccountPaymentPart> _selectedInitialParts = [];
    private List<DocumentAttachment> _selectedDocuments = [];
    /// <summary>
    /// List filter state. _rows holds at most the 2000 rows fetched, while _totalRows is a separate
    /// count of every match, so the list can show "Showing 2000 of 2350".
    /// </summary>
    private string _search = "";
    private DateTime _from;
    private DateTime _to;
    private int _totalRows;
    private decimal _periodTotal;

    /// <summary>
    /// Zero means no expense type has been chosen. Typing into the box clears it, and only picking
    /// an option or creating a ledger sets it, so free text on its own never counts as a chosen
    /// type.
    /// </summary>
    private int _expenseLedgerId;
    private string _typeQuery = "";

    /// <summary>
    /// LedgerId is 0 for a preset that is not yet a ledger; PickType creates the ledger before
    /// using it. Preset is null for an existing ledger, which is how the two kinds are told apart.
    /// </summary>
    private sealed record TypeOption(int LedgerId, string Name, ExpenseTypePresets.Preset? Preset);

    private List<TypeOption> _typeMatches = [];
    /// <summary>
    /// Index of the highlighted suggestion for Enter, or -1 when the match list is empty.
    /// </summary>
    private int _typeSel = -1;
    private bool _typeOpen;
    private bool _addingType;
    private bool _directType;

    private string _supplierQuery = "";
    private List<Party> _supplierMatches = [];
    private int _supplierSel = -1;
    private bool _supplierOpen;
    private bool _showAddSupplier;
    private Party _newParty = new();
    private string? _addSupplierError;
    /// <summary>
    /// Id of the element to focus after the next render. OnAfterRenderAsync reads it once and
    /// clears it, so the focus move happens a single time per popup opening.
    /// </summary>
    private string? _popupFocusId;
    /// <summary>
    /// Account parts of the "paid now" amount when it is split. The list object is reused, and
    /// every change to the amount, mode or account empties it, so the parts never add up to a stale
    /// amount.
    /// </summary>
    private readonly List<AccountPaymentPartInput> _expenseParts = [];

    private DateTime _date = DateTime.Today;
    private decimal _total;
    private decimal _paidNow;
    private bool _credit;
    /// <summary>
    /// While false, paid-now follows the total, so a full payment needs only the amount. Once the
    /// user types a paid amount, total changes only clamp it.
    /// </summary>
    private bool _paidEdited;
    private int _paidFromId;
    private PaymentMode _mode;
    private bool _expenseSplitMode;
    private bool _showExpenseSplit;

    private int _partyId;
    private string? _billNumber;
    private DateTime _dueDate = DateTime.Today;
    /// <summary>
    /// Set once the user picks a due date, after which changes to the date or supplier no longer
    /// move it to the supplier's default.
    /// </summary>
    private bool _dueEdited;
    private bool _billOpen;
    /// <summary>
    /// GST credit inputs. _taxable and _inputTax are written only by RecalcTax and shown in the
    /// bill section and summary.
    /// </summary>
    private bool _claimItc;
    private decimal _gstRate = 18;
    private decimal _taxable;
    private decimal _inputTax;
    private string? _note;
    /// <summary>
    /// Paths picked from disk. They are attached only after the expense has been created, because
    /// attaching needs the new expense id.
    /// </summary>
    private readonly List<string> _files = [];

    private string _newType = "";

    private bool _saving;
    private string? _notify;
    private string? _ok;

    private bool _showPayment;
    /// <summary>
    /// "expense", "payment" or null. A non-null value shows the cancellation picker and makes OnKey
    /// ignore every key except Escape.
    /// </summary>
    private string? _cancelTarget;
    private int? _cancelPaymentId;
    private decimal _laterAmount;
    private int _laterFromId;
    private string? _laterNote;
    private readonly List<AccountPaymentPartInput> _laterParts = [];
    private bool _laterSplitMode;
    private bool _showLaterSplit;

    private readonly IReadOnlyList<ExpenseTypePresets.Preset> _presets = ExpenseTypePresets.All;
    /// <summary>
    /// Whether the last keydown on the payment-mode group was an arrow key; it is rendered as the
    /// group's preventDefault switch.
    /// </summary>
    private bool _modesKeyHandled;

    /// <summary>
    /// The order here is both the button order and the order ArrowLeft and ArrowRight step through.
    /// Each Key must match a value SelectedModeKey can return.
    /// </summary>
    private static readonly (string Key, string En, string Hi)[] Modes = [
        ("cash", "Cash", "नकद"), ("upi", "UPI", "यूपीआई"), ("card", "Card", "कार्ड"),
        ("bank", "Bank", "बैंक"), ("credit", "Credit", "उधार")];

    private static readonly decimal[] GstRates = [5, 12, 18, 28];

    /// <summary>
    /// The credit flag wins over the stored mode. Cheque, BankTransfer and PartialPayments all
    /// light the Bank button, so a split over several accounts shows as Bank, and any other mode
    /// shows as Cash.
    /// </summary>
    private string SelectedModeKey => _credit ? "credit" : _mode switch
    {
        PaymentMode.Upi => "upi", PaymentMode.Card => "card",
        PaymentMode.Cheque or PaymentMode.Bank => "bank", PaymentMode.Other => "bank", _ => "cash"
    };

    /// <summary>
    /// Short text on the folded bill-details button. For example, bill "A12" with GST credit of 180
    /// and two files gives "Bill A12 · GST credit ₹180.00 · 2 files". With nothing filled in, it
    /// lists what the section offers and mentions GST credit only when it can be claimed.
    /// </summary>
    private string BillSummary
    {
        get
        {
            var bits = new List<string>();
            if (!string.IsNullOrWhiteSpace(_billNumber)) bits.Add("Bill " + _billNumber!.Trim());
            if (_claimItc) bits.Add("GST credit " + Money(_inputTax));
            if (!string.IsNullOrWhiteSpace(_note)) bits.Add(_note!.Trim());
            if (_files.Count > 0) bits.Add(_files.Count == 1 ? "1 file" : $"{_files.Count} files");
            return bits.Count > 0 ? string.Join(" · ", bits) : CanClaimItc ? "bill no., note, attach bill, GST credit" : "bill no., note, attach bill";
        }
    }

    /// <summary>
    /// False both when the company is not on the Regular GST scheme and when there is no current
    /// company.
    /// </summary>
    private bool CanClaimItc => Session.CurrentCompany?.GstScheme == GstScheme.Regular;

    /// <summary>
    /// Amount still owed, rounded and never below zero. Total 1000 with 400 paid gives 600.
    /// Paid-now cannot exceed the total through the handlers, but the floor still guards against a
    /// negative figure.
    /// </summary>
    private decimal _balance => Math.Max(0, Rounding.Money(_total - _paidNow));

    /// <summary>
    /// Caption such as "Cash ₹500.00 + HDFC ₹1,500.00". PartCaption falls back to the payment mode
    /// name when a part's ledger is not in the loaded list.
    /// </summary>
    private string ExpenseSplitCaption => string.Join(" + ", _expenseParts.Select(PartCaption));
    private string LaterSplitCaption => string.Join(" + ", _laterParts.Select(PartCaption));

    /// <summary>
    /// Sequence numbers are fixed per call site so Blazor's diff can match frames between renders.
    /// Each helper opens its own region, so its numbering restarts at 0 without clashing. The
    /// popups come after the layout in document order and the style block comes last.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app expense-app " + (_listOpen ? "listopen" : ""));
        // tabindex makes the root focusable so that its onkeydown receives the shortcuts handled
        // by OnKey, even when no input has focus.
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddElementReferenceCapture(4, element => _root = element);
        RenderBar(builder, 5);
        // _notify holds errors and warnings and _ok holds success messages. Both can show at once,
        // for example after a save in which some attachments failed.
        if (_notify is not null)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "notify");
            builder.AddContent(8, _notify);
            builder.CloseElement();
        }
        if (_ok is not null)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "notify ok");
            builder.AddContent(11, _ok);
            builder.CloseElement();
        }
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "expense-layout");
        RenderList(builder, 14);
        builder.OpenElement(15, "main");
        builder.AddAttribute(16, "class", "expense-form");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "expense-scroll");
        // The details card sits above the entry form, inside the same scrolling area.
        if (_selected is not null) RenderSelected(builder, 19, _selected);
        RenderEssentials(builder, 20);
        RenderPayment(builder, 21);
        RenderBill(builder, 22);
        builder.CloseElement();
        RenderActions(builder, 23);
        builder.CloseElement();
        builder.CloseElement();
        // The split editor serves two amounts: paid-now on the form, and the later payment in the
        // pay dialog. Each has its own parts list and its own apply and close callbacks.
        if (_showAddSupplier) RenderAddSupplier(builder, 24);
        if (_showPayment && _selected is not null) RenderPayDialog(builder, 25, _selected);
        if (_showExpenseSplit) AddSplitEditor(builder, 26, _paidNow, _expenseParts, "Paid now · अभी दिया", ApplyExpenseSplit, CloseExpenseSplit);
        if (_showLaterSplit) AddSplitEditor(builder, 27, _laterAmount, _laterParts, "Payment amount · भुगतान रकम", ApplyLaterSplit, CloseLaterSplit);
        // One picker serves both kinds of cancellation. Title and effect text are chosen from
        // _cancelTarget, and the confirmed reason reaches ConfirmCancellation.
        if (_cancelTarget is not null)
        {
            bool expense = _cancelTarget == "expense";
            builder.OpenComponent<CancellationReasonPicker>(28);
            builder.AddComponentParameter(29, "Title", expense ? "Cancel this expense? · यह खर्च रद्द करें?" : "Cancel this payment? · यह भुगतान रद्द करें?");
            builder.AddComponentParameter(30, "Effect", expense
                ? "The expense ledger posting will be reversed. Later payments must be cancelled first. · खर्च की खाता एंट्री वापस होगी। पहले बाद के भुगतान रद्द करें।"
                : "The payment will be reversed and the expense balance will become due again. · भुगतान वापस होगा और खर्च की बाकी रकम फिर दिखेगी।");
            builder.AddComponentParameter(31, "OnConfirm", EventCallback.Factory.Create<string>(this, ConfirmCancellation));
            builder.AddComponentParameter(32, "OnCancel", EventCallback.Factory.Create(this, CloseCancellation));
            builder.CloseComponent();
        }
        builder.CloseElement();
        // The style block is emitted after the root element closes, on every render, as a sibling
        // of the root.
        builder.AddMarkupContent(33, Styles);
    }

    /// <summary>
    /// Top bar with the list toggle, the transaction date, New and the theme switch.
    /// </summary>
    private void RenderBar(RenderTreeBuilder b, int sequence)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "bar");
        b.OpenElement(2, "button");
        b.AddAttribute(3, "type", "button");
        b.AddAttribute(4, "class", "tb expense-listtoggle");
        // The toggle only sets a CSS class. The styles show the toggle and overlay the list only
        // below 900 px width.
        b.AddAttribute(5, "onclick", Click(() => _listOpen = !_listOpen));
        b.AddAttribute(6, "aria-expanded", _listOpen ? "true" : "false");
        b.AddContent(7, "☰ List");
        b.CloseElement();
        b.AddMarkupContent(8, "<h1>Expenses <span class=\"hi\">खर्च</span></h1>");
        b.OpenElement(9, "label");
        b.AddAttribute(10, "class", "txn-date");
        b.AddMarkupContent(11, "<span>Date · तारीख</span>");
        // A date change also moves the due date to the supplier's default unless the user has set
        // it.
        AddDateBox(b, 12, _date, DateChanged);
        b.CloseElement();
        b.AddMarkupContent(13, "<span class=\"sp\"></span>");
        b.OpenElement(14, "button");
        b.AddAttribute(15, "type", "button");
        b.AddAttribute(16, "class", "tb expense-new");
        b.AddAttribute(17, "id", "expenseNew");
        // ConfirmNew clears the form straight away when nothing is unsaved, and asks first
        // otherwise.
        b.AddAttribute(18, "onclick", Click(ConfirmNew));
        b.AddContent(19, "＋ New ");
        b.AddMarkupContent(20, "<kbd>Ctrl+N</kbd>");
        b.CloseElement();
        b.OpenElement(21, "button");
        b.AddAttribute(22, "class", "tbtn");
        b.AddAttribute(23, "onclick", Click(ToggleTheme));
        b.AddContent(24, "◐");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Left panel: search box, date range, period total and the clickable rows.
    /// </summary>
    private void RenderList(RenderTreeBuilder b, int sequence)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "aside");
        b.AddAttribute(1, "class", "expense-list");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "list-tools");
        b.OpenElement(4, "input");
        b.AddAttribute(5, "id", "expenseSearch");
        b.AddAttribute(6, "placeholder", "Find expense / vendor / bill");
        b.AddAttribute(7, "value", _search);
        // Every keystroke reloads rows from the service with the trimmed search text.
        b.AddAttribute(8, "oninput", Change(SearchChanged));
        b.CloseElement();
        b.OpenElement(9, "button");
        b.AddAttribute(10, "onclick", Click(LoadRows));
        b.AddAttribute(11, "title", "Refresh (F5)");
        b.AddContent(12, "↻");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(13, "div");
        b.AddAttribute(14, "class", "expense-dates");
        b.OpenElement(15, "label");
        b.AddMarkupContent(16, "<span>From · से</span>");
        AddDateBox(b, 17, _from, FromChanged);
        b.CloseElement();
        b.OpenElement(18, "label");
        b.AddMarkupContent(19, "<span>To · तक</span>");
        AddDateBox(b, 20, _to, ToChanged);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(21, "div");
        b.AddAttribute(22, "class", "expense-total");
        b.OpenElement(23, "span");
        b.AddContent(24, "This period");
        b.OpenElement(25, "small");
        b.AddContent(26, "Showing ");
        // Counts of rows shown and rows matching; they differ once the 2000-row cap is reached.
        b.AddContent(27, _rows.Count);
        b.AddContent(28, " of ");
        b.AddContent(29, _totalRows);
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(30, "b");
        // The period total comes from a separate PostedTotal query, not from adding up _rows.
        b.AddContent(31, Money(_periodTotal));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(32, "div");
        b.AddAttribute(33, "class", "expense-rows");
        foreach (var row in _rows)
        {
            b.OpenElement(34, "button");
            // Highlighting compares Ids rather than objects, because LoadRows replaces every row
            // object on each reload.
            b.AddAttribute(35, "class", "expense-row " + (_selected?.Id == row.Id ? "selected" : ""));
            // Select also loads the row's payment parts, later payments and documents for the
            // details card.
            b.AddAttribute(36, "onclick", Click(() => Select(row)));
            b.OpenElement(37, "span");
            b.AddAttribute(38, "class", "row-main");
            b.OpenElement(39, "b");
            b.AddContent(40, row.ExpenseType);
            b.CloseElement();
            b.OpenElement(41, "small");
            b.AddContent(42, row.Number);
            b.AddContent(43, " · ");
            b.AddContent(44, row.Date.ToString("dd-MM-yyyy"));
            b.AddContent(45, string.IsNullOrWhiteSpace(row.Vendor) ? "" : " · " + row.Vendor);
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(46, "span");
            b.AddAttribute(47, "class", "row-money");
            b.OpenElement(48, "b");
            b.AddContent(49, Money(row.Total));
            b.CloseElement();
            AddStatusChip(b, 50, "small", row);
            b.CloseElement();
            b.CloseElement();
        }
        // Shown when the search, or a From date later than the To date, leaves no rows.
        if (_rows.Count == 0) b.AddMarkupContent(51, "<div class=\"expense-empty\">No expenses found.</div>");
        b.CloseElement();

        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Details card for the chosen row: figures, actions, the parts paid while recording, later
    /// payments with their own cancel buttons, and attached bills.
    /// </summary>
    private void RenderSelected(RenderTreeBuilder b, int sequence, ExpenseRow selected)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "section");
        b.AddAttribute(1, "class", "selected-card");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "selected-top");
        b.OpenElement(4, "h2");
        b.AddContent(5, selected.ExpenseType);
        b.AddContent(6, " · ");
        b.AddContent(7, selected.Number);
        b.CloseElement();
        AddStatusChip(b, 8, "span", selected);
        b.CloseElement();

        b.OpenElement(9, "div");
        b.AddAttribute(10, "class", "selected-numbers");
        if (!string.IsNullOrWhiteSpace(selected.Vendor))
        {
            b.OpenElement(11, "span");
            b.AddContent(12, selected.Vendor);
            b.CloseElement();
        }
        if (!string.IsNullOrWhiteSpace(selected.BillNumber))
        {
            b.OpenElement(13, "span");
            b.AddContent(14, "Bill ");
            b.AddContent(15, selected.BillNumber);
            b.CloseElement();
        }
        AddFigure(b, 16, null, "Total ", selected.Total);
        AddFigure(b, 17, null, "Paid ", selected.Paid);
        // The "due" class colours the balance when anything is owed; otherwise it reads as paid.
        AddFigure(b, 18, selected.Balance > 0 ? "due" : "paid", "Balance ", selected.Balance);
        b.CloseElement();

        b.OpenElement(19, "div");
        b.AddAttribute(20, "class", "selected-actions");
        // A balance can be paid only on a posted expense that still has something owing.
        if (selected.Status == InvoiceStatus.Active && selected.Balance > 0)
        {
            b.OpenElement(21, "button");
            b.AddAttribute(22, "class", "primary");
            b.AddAttribute(23, "onclick", Click(OpenPayment));
            b.AddContent(24, "Pay balance · बाकी चुकाएँ");
            b.CloseElement();
        }
        b.OpenElement(25, "button");
        b.AddAttribute(26, "class", "tint");
        // Close only drops the selection. The details lists stay filled until the next Select or
        // NewEntry, but nothing draws them without a selected row.
        b.AddAttribute(27, "onclick", Click(() => _selected = null));
        b.AddContent(28, "Close · बंद");
        b.CloseElement();
        // Only posted expenses offer cancellation.
        if (selected.Status == InvoiceStatus.Active)
        {
            b.OpenElement(29, "button");
            b.AddAttribute(30, "class", "danger");
            b.AddAttribute(31, "onclick", Click(AskCancelSelected));
            b.AddContent(32, "Cancel expense · रद्द करें");
            b.CloseElement();
        }
        b.CloseElement();

        // The details area appears only if at least one of the three lists has entries.
        if (_selectedInitialParts.Count > 0 || _selectedPayments.Count > 0 || _selectedDocuments.Count > 0)
        {
            b.OpenElement(33, "div");
            b.AddAttribute(34, "class", "selected-details");
            if (_selectedInitialParts.Count > 0)
            {
                b.OpenElement(35, "div");
                b.AddAttribute(36, "class", "selected-detail-group");
                b.AddMarkupContent(37, "<b>Paid while recording · दर्ज करते समय भुगतान</b>");
                b.OpenElement(38, "span");
                b.AddAttribute(39, "class", "detail-row");
                b.AddContent(40, AccountPartsCaption(_selectedInitialParts));
                b.CloseElement();
                b.CloseElement();
            }
            if (_selectedPayments.Count > 0)
            {
                b.OpenElement(41, "div");
                b.AddAttribute(42, "class", "selected-detail-group");
                b.AddMarkupContent(43, "<b>Later payments · बाद के भुगतान</b>");
                foreach (var payment in _selectedPayments)
                {
                    // The id is copied into a local so the click handler captures just the number
                    // for AskCancelLaterPayment.
                    int paymentId = payment.Id;
                    b.OpenElement(44, "span");
                    b.AddAttribute(45, "class", "detail-row");
                    b.OpenElement(46, "span");
                    b.AddContent(47, payment.PaymentNumber);
                    b.AddContent(48, " · ");
                    b.AddContent(49, payment.PaymentDate.ToString("dd-MM-yyyy"));
                    b.AddContent(50, " · ");
                    b.AddContent(51, Money(payment.Amount));
                    b.AddContent(52, " · ");
                    b.AddContent(53, PaymentAccountCaption(payment));
                    b.CloseElement();
                    // Posted payments get a cancel button, and any other status shows the
                    // cancelled label.
                    if (payment.Status == InvoiceStatus.Active)
                    {
                        b.OpenElement(54, "button");
                        b.AddAttribute(55, "class", "small-danger");
                        b.AddAttribute(56, "onclick", Click(() => AskCancelLaterPayment(paymentId)));
                        b.AddContent(57, "Cancel payment · भुगतान रद्द");
                        b.CloseElement();
                    }
                    else b.AddMarkupContent(58, "<em>Cancelled · रद्द</em>");
                    b.CloseElement();
                }
                b.CloseElement();
            }
            if (_selectedDocuments.Count > 0)
            {
                b.OpenElement(59, "div");
                b.AddAttribute(60, "class", "selected-detail-group");
                b.AddMarkupContent(61, "<b>Attached bills · लगे हुए बिल</b>");
                foreach (var document in _selectedDocuments)
                {
                    // The id is captured per document for the open handler; the file name shown is
                    // the one recorded when it was attached.
                    int documentId = document.Id;
                    b.OpenElement(62, "button");
                    b.AddAttribute(63, "class", "document-link");
                    b.AddAttribute(64, "onclick", Click(() => OpenDocument(documentId)));
                    b.AddContent(65, "📎 ");
                    b.AddContent(66, document.OriginalFileName);
                    b.CloseElement();
                }
                b.CloseElement();
            }
            b.CloseElement();
        }

        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Expense type and supplier comboboxes, the amount field and, when active, the inline form for
    /// adding a new expense type.
    /// </summary>
    private void RenderEssentials(RenderTreeBuilder b, int sequence)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "section");
        b.AddAttribute(1, "class", "xcard essential");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "xgrid xgrid-main");

        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "xfield pcombo");
        b.AddMarkupContent(6, "<label for=\"expenseType\">Expense type <em>*</em> · खर्च का प्रकार</label>");
        b.OpenElement(7, "input");
        b.AddAttribute(8, "id", "expenseType");
        b.AddAttribute(9, "data-guard-typing");
        b.AddAttribute(10, "autocomplete", "off");
        b.AddAttribute(11, "placeholder", "Type to find, e.g. Electricity");
        b.AddAttribute(12, "value", _typeQuery);
        b.AddAttribute(13, "oninput", Change(TypeInput));
        b.AddAttribute(14, "onclick", Click(TypeFocus));
        b.AddAttribute(15, "onblur", Blur(TypeBlur));
        b.AddAttribute(16, "onkeydown", Keys(TypeKey));
        // Stops keydown in the type box from bubbling to the root, so arrows, Enter and Escape
        // drive only the suggestion list. Ctrl shortcuts typed here do not reach OnKey either.
        b.AddEventStopPropagationAttribute(17, "onkeydown", true);
        b.CloseElement();
        // The list stays open until the blur handler's short delay expires, so a press on an entry
        // still lands.
        if (_typeOpen)
        {
            b.OpenElement(18, "div");
            b.AddAttribute(19, "class", "sugg");
            for (int i = 0; i < _typeMatches.Count; i++)
            {
                var option = _typeMatches[i];
                b.OpenElement(20, "div");
                b.AddAttribute(21, "class", "sg " + (i == _typeSel ? "on" : ""));
                // Uses mousedown, which fires before the input's blur, so the pick is made while
                // the popup is still present.
                b.AddAttribute(22, "onmousedown", Click(() => PickType(option)));
                b.OpenElement(23, "span");
                b.AddAttribute(24, "class", "sn");
                b.AddContent(25, option.Name);
                b.CloseElement();
                if (option.Preset is not null) b.AddMarkupContent(26, "<span class=\"smeta\">common type</span>");
                b.CloseElement();
            }
            string typed = _typeQuery.Trim();
            b.OpenElement(27, "div");
            b.AddAttribute(28, "class", "sg addnew");
            b.AddAttribute(29, "onmousedown", Click(StartNewType));
            b.AddMarkupContent(30, "<span class=\"addicon\">＋</span>");
            b.OpenElement(31, "span");
            b.AddAttribute(32, "class", "addtext");
            b.OpenElement(33, "b");
            // Offers to add the typed name only when no option matches it exactly, ignoring case.
            // Typing "rent" while "Rent" is listed shows the generic "New expense type" text
            // instead.
            b.AddContent(34, typed.Length > 0 && _typeMatches.All(t => !t.Name.Equals(typed, StringComparison.OrdinalIgnoreCase)) ? "Add \"" + typed + "\"" : "New expense type");
            b.CloseElement();
            b.AddMarkupContent(35, "<span>नया खर्च</span>");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(36, "div");
        b.AddAttribute(37, "class", "xfield");
        b.AddMarkupContent(38, "<label for=\"expenseAmount\">Amount ₹ <em>*</em> · कुल रकम</label>");
        b.OpenElement(39, "input");
        b.AddAttribute(40, "id", "expenseAmount");
        b.AddAttribute(41, "class", "num");
        b.AddAttribute(42, "type", "number");
        b.AddAttribute(43, "min", "0");
        b.AddAttribute(44, "step", "0.01");
        b.AddAttribute(45, "inputmode", "decimal");
        b.AddAttribute(46, "data-decimals", "2");
        b.AddAttribute(47, "value", Num(_total));
        b.AddAttribute(48, "oninput", Change(TotalChanged));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(49, "div");
        b.AddAttribute(50, "class", "xfield pcombo");
        b.OpenElement(51, "label");
        b.AddAttribute(52, "for", "expenseSupplier");
        b.AddContent(53, "Supplier ");
        // The supplier is marked required when part of the amount stays unpaid or GST credit is
        // claimed.
        if (_balance > 0 || _claimItc) b.AddMarkupContent(54, "<em>*</em>");
        b.CloseElement();
        b.OpenElement(55, "input");
        b.AddAttribute(56, "id", "expenseSupplier");
        b.AddAttribute(57, "data-guard-typing");
        b.AddAttribute(58, "autocomplete", "off");
        b.AddAttribute(59, "placeholder", "Name or phone");
        b.AddAttribute(60, "title", "Needed when something is left to pay, or for GST credit");
        b.AddAttribute(61, "value", _supplierQuery);
        b.AddAttribute(62, "oninput", Change(SupplierInput));
        b.AddAttribute(63, "onclick", Click(SupplierFocus));
        b.AddAttribute(64, "onblur", Blur(SupplierBlur));
        b.AddAttribute(65, "onkeydown", Keys(SupplierKey));
        b.AddEventStopPropagationAttribute(66, "onkeydown", true);
        b.CloseElement();
        if (_supplierOpen)
        {
            b.OpenElement(67, "div");
            b.AddAttribute(68, "class", "sugg");
            for (int i = 0; i < _supplierMatches.Count; i++)
            {
                var party = _supplierMatches[i];
                b.OpenElement(69, "div");
                b.AddAttribute(70, "class", "sg " + (i == _supplierSel ? "on" : ""));
                b.AddAttribute(71, "onmousedown", Click(() => SelectSupplier(party)));
                b.OpenElement(72, "span");
                b.AddAttribute(73, "class", "sn");
                b.AddAttribute(74, "data-i18n-business-data");
                b.AddContent(75, party.Name);
                b.CloseElement();
                b.OpenElement(76, "span");
                b.AddAttribute(77, "class", "smeta");
                b.AddAttribute(78, "data-i18n-business-data");
                // The second line shows the GSTIN when there is one, and the phone number
                // otherwise.
                b.AddContent(79, string.IsNullOrWhiteSpace(party.Gstin) ? party.Phone : party.Gstin);
                b.CloseElement();
                b.CloseElement();
            }
            // "Add" is offered only while there is typed text and no supplier is chosen. A picked
            // supplier keeps its name in the box, so it does not offer to add itself.
            if (_supplierQuery.Trim().Length > 0 && _partyId == 0)
            {
                b.OpenElement(80, "div");
                b.AddAttribute(81, "class", "sg addnew");
                b.AddAttribute(82, "onmousedown", Click(OpenAddSupplier));
                b.AddMarkupContent(83, "<span class=\"addicon\">＋</span>");
                b.OpenElement(84, "span");
                b.AddAttribute(85, "class", "addtext");
                b.OpenElement(86, "b");
                b.AddContent(87, "Add \"" + _supplierQuery.Trim() + "\"");
                b.CloseElement();
                b.AddMarkupContent(88, "<span>New supplier · नया सप्लायर</span>");
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();

        b.CloseElement();

        // Inline new-type form. The Direct cost flag is passed along with the name to
        // CreateExpenseLedger.
        if (_addingType)
        {
            b.OpenElement(89, "div");
            b.AddAttribute(90, "class", "inline-add");
            b.OpenElement(91, "input");
            b.AddAttribute(92, "id", "newExpenseType");
            b.AddAttribute(93, "placeholder", "e.g. Electricity, Rent, Fuel");
            b.AddAttribute(94, "value", _newType);
            b.AddAttribute(95, "oninput", Change(e => _newType = e.Value?.ToString() ?? ""));
            b.CloseElement();
            b.OpenElement(96, "label");
            b.OpenElement(97, "input");
            b.AddAttribute(98, "type", "checkbox");
            b.AddAttribute(99, "checked", _directType);
            // Bool reads the checkbox value and treats anything it cannot parse as false.
            b.AddAttribute(100, "onchange", Change(e => _directType = Bool(e)));
            b.CloseElement();
            b.AddContent(101, " Direct cost · माल/काम से सीधा जुड़ा");
            b.CloseElement();
            b.OpenElement(102, "button");
            b.AddAttribute(103, "class", "primary");
            b.AddAttribute(104, "onclick", Click(SaveExpenseType));
            b.AddContent(105, "Add · जोड़ें");
            b.CloseElement();
            b.OpenElement(106, "button");
            b.AddAttribute(107, "class", "tint");
            b.AddAttribute(108, "onclick", Click(CancelExpenseType));
            b.AddContent(109, "Cancel");
            b.CloseElement();
            b.CloseElement();
        }

        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Payment mode buttons, paid-now amount, paid-from account, due date and the bank
    /// transfer/cheque switch; most parts appear only when their condition holds.
    /// </summary>
    private void RenderPayment(RenderTreeBuilder b, int sequence)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "section");
        b.AddAttribute(1, "class", "xcard payment-card");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "xhead");
        b.AddMarkupContent(4, "<b>Payment <span class=\"hi\">भुगतान</span></b><span class=\"sp\"></span>");
        // The Split button appears only when something is paid now, matching the guard in
        // OpenExpenseSplit.
        if (_paidNow > 0)
        {
            b.OpenElement(5, "button");
            b.AddAttribute(6, "class", "tint expense-split-trigger " + (_expenseSplitMode ? "on" : ""));
            b.AddAttribute(7, "title", _expenseSplitMode ? ExpenseSplitCaption : "Use more than one payment account");
            b.AddAttribute(8, "onclick", Click(OpenExpenseSplit));
            b.AddContent(9, "⇄ ");
            b.AddContent(10, _expenseSplitMode ? $"{_expenseParts.Count} accounts" : "Split");
            b.AddContent(11, " ");
            b.AddMarkupContent(12, "<kbd>Ctrl+Shift+P</kbd>");
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(13, "div");
        b.AddAttribute(14, "class", "paymodes");
        b.AddAttribute(15, "role", "radiogroup");
        b.AddAttribute(16, "aria-label", "How it was paid");
        b.AddAttribute(17, "onkeydown", Keys(ModesKey));
        // preventDefault is switched on through the flag ModesKey sets when the key it handled was
        // an arrow.
        b.AddEventPreventDefaultAttribute(18, "onkeydown", _modesKeyHandled);
        foreach (var (key, en, hi) in Modes)
        {
            // Roving tabindex: only the checked mode is in the tab order, and the arrow keys move
            // between modes.
            bool on = SelectedModeKey == key;
            b.OpenElement(19, "button");
            b.AddAttribute(20, "type", "button");
            b.AddAttribute(21, "role", "radio");
            b.AddAttribute(22, "aria-checked", on ? "true" : "false");
            b.AddAttribute(23, "tabindex", on ? 0 : -1);
            b.AddAttribute(24, "id", "expenseMode-" + key);
            b.AddAttribute(25, "class", on ? "on" : "");
            b.AddAttribute(26, "onclick", Click(() => SelectMode(key)));
            b.OpenElement(27, "b");
            b.AddContent(28, en);
            b.CloseElement();
            b.OpenElement(29, "span");
            b.AddContent(30, hi);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(31, "div");
        b.AddAttribute(32, "class", "xgrid xgrid-pay");

        b.OpenElement(33, "div");
        b.AddAttribute(34, "class", "xfield");
        b.AddMarkupContent(35, "<label for=\"expensePaidNow\">Paid now ₹ · अभी दिया</label>");
        b.OpenElement(36, "input");
        b.AddAttribute(37, "id", "expensePaidNow");
        b.AddAttribute(38, "class", "num");
        b.AddAttribute(39, "type", "number");
        b.AddAttribute(40, "min", "0");
        b.AddAttribute(41, "step", "0.01");
        b.AddAttribute(42, "value", Num(_paidNow));
        b.AddAttribute(43, "oninput", Change(PaidChanged));
        // Credit means nothing is paid now, so the amount box is locked at zero.
        b.AddAttribute(44, "disabled", _credit);
        b.CloseElement();
        b.CloseElement();

        // The paid-from account is asked for only when some amount is paid now.
        if (_paidNow > 0)
        {
            b.OpenElement(45, "div");
            b.AddAttribute(46, "class", "xfield");
            b.AddMarkupContent(47, "<label for=\"expensePaidFrom\">Paid from <em>*</em> · भुगतान खाता</label>");
            b.OpenElement(48, "select");
            b.AddAttribute(49, "id", "expensePaidFrom");
            b.AddAttribute(50, "value", _paidFromId);
            b.AddAttribute(51, "onchange", Change(PaidFromChanged));
            // In split mode the parts carry their own accounts, so the single account select is
            // locked.
            b.AddAttribute(52, "disabled", _expenseSplitMode);
            // A placeholder option appears only while no account is chosen. It gives the select a
            // matching option for the value 0, and Save refuses that value.
            if (_paidFromId == 0)
            {
                b.OpenElement(53, "option");
                b.AddAttribute(54, "value", "0");
                b.AddContent(55, "Choose the account");
                b.CloseElement();
            }
            AddLedgerOptions(b, 56);
            b.CloseElement();
            // Warns when a bank mode is chosen but the loaded accounts include no bank account.
            if (!_expenseSplitMode && VoucherService.IsBankMode(_mode) && !_paymentLedgers.Any(VoucherService.IsBankAccount))
                b.AddMarkupContent(57, "<span class=\"hint warnhint\">No bank account yet. Add it under Ledgers to record a cheque or bank transfer.</span>");
            b.CloseElement();
        }

        // A due date is asked for only while part of the amount remains unpaid; Save sends none
        // otherwise.
        if (_balance > 0)
        {
            b.OpenElement(58, "div");
            b.AddAttribute(59, "class", "xfield");
            b.AddMarkupContent(60, "<label for=\"expenseDue\">Due date · देने की तारीख</label>");
            AddDateBox(b, 61, _dueDate, DueChanged, "expenseDue");
            b.CloseElement();
        }

        // The transfer/cheque choice shows only for a single-account bank payment. A split sets
        // the mode to PartialPayments, which has no sub-kind.
        if (SelectedModeKey == "bank" && _paidNow > 0 && !_expenseSplitMode)
        {
            b.OpenElement(62, "div");
            b.AddAttribute(63, "class", "xfield");
            b.AddMarkupContent(64, "<label>Bank</label>");
            b.OpenElement(65, "span");
            b.AddAttribute(66, "class", "subtog");
            b.AddAttribute(67, "role", "group");
            b.AddAttribute(68, "aria-label", "Bank payment kind");
            b.OpenElement(69, "button");
            b.AddAttribute(70, "type", "button");
            b.AddAttribute(71, "class", _mode == PaymentMode.Bank ? "on" : "");
            b.AddAttribute(72, "onclick", Click(() => SetBankKind(PaymentMode.Bank)));
            b.AddContent(73, "Transfer");
            b.CloseElement();
            b.OpenElement(74, "button");
            b.AddAttribute(75, "type", "button");
            b.AddAttribute(76, "class", _mode == PaymentMode.Cheque ? "on" : "");
            b.AddAttribute(77, "onclick", Click(() => SetBankKind(PaymentMode.Cheque)));
            b.AddContent(78, "Cheque");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Bill details fold into a summary button until opened. Claiming GST credit keeps them open.
    /// </summary>
    private void RenderBill(RenderTreeBuilder b, int sequence)
    {
        b.OpenRegion(sequence);
        if (!_billOpen)
        {
            b.OpenElement(0, "button");
            b.AddAttribute(1, "type", "button");
            b.AddAttribute(2, "class", "xmore");
            b.AddAttribute(3, "id", "expenseBillToggle");
            b.AddAttribute(4, "onclick", Click(() => _billOpen = true));
            b.AddMarkupContent(5, "<b>＋ Bill details</b> ");
            b.OpenElement(6, "span");
            b.AddContent(7, BillSummary);
            b.CloseElement();
            b.CloseElement();
            // The region must be closed before the early return, or the builder would be left with
            // an unclosed region.
            b.CloseRegion();
            return;
        }

        b.OpenElement(8, "section");
        b.AddAttribute(9, "class", "xcard");
        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "xhead");
        b.AddMarkupContent(12, "<b>Bill details <span class=\"hi\">बिल की जानकारी</span></b><span class=\"sp\"></span>");
        // Hide is withheld while GST credit is claimed, so the rate and credit figures stay in
        // view.
        if (!_claimItc)
        {
            b.OpenElement(13, "button");
            b.AddAttribute(14, "type", "button");
            b.AddAttribute(15, "class", "tint");
            b.AddAttribute(16, "onclick", Click(() => _billOpen = false));
            b.AddContent(17, "Hide");
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(18, "div");
        b.AddAttribute(19, "class", "xgrid xgrid-bill");
        b.OpenElement(20, "div");
        b.AddAttribute(21, "class", "xfield");
        b.AddMarkupContent(22, "<label for=\"expenseBillNo\">Supplier bill no. · बिल नंबर</label>");
        b.OpenElement(23, "input");
        b.AddAttribute(24, "id", "expenseBillNo");
        b.AddAttribute(25, "value", _billNumber);
        // Typing the bill number or note marks the host dirty, so New asks before discarding it.
        b.AddAttribute(26, "oninput", Change(e => { _billNumber = e.Value?.ToString(); Dirty(); }));
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(27, "div");
        b.AddAttribute(28, "class", "xfield");
        b.AddMarkupContent(29, "<label for=\"expenseNote\">Note · विवरण</label>");
        b.OpenElement(30, "input");
        b.AddAttribute(31, "id", "expenseNote");
        b.AddAttribute(32, "value", _note);
        b.AddAttribute(33, "oninput", Change(e => { _note = e.Value?.ToString(); Dirty(); }));
        b.AddAttribute(34, "placeholder", "e.g. July electricity bill");
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(35, "div");
        b.AddAttribute(36, "class", "xfield");
        b.AddMarkupContent(37, "<label>Attach bill</label>");
        b.OpenElement(38, "button");
        b.AddAttribute(39, "type", "button");
        b.AddAttribute(40, "class", "tint attachbtn");
        b.AddAttribute(41, "onclick", Click(PickFiles));
        b.AddContent(42, "📎 ");
        b.AddContent(43, _files.Count == 0 ? "PDF / JPG / PNG" : $"{_files.Count} file(s)");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // The GST credit line exists only for Regular scheme companies. ClaimChanged checks the
        // same condition, so the flag cannot be set otherwise.
        if (CanClaimItc)
        {
            b.OpenElement(44, "label");
            b.AddAttribute(45, "class", "gstline");
            b.OpenElement(46, "input");
            b.AddAttribute(47, "type", "checkbox");
            b.AddAttribute(48, "checked", _claimItc);
            b.AddAttribute(49, "onchange", Change(ClaimChanged));
            b.CloseElement();
            b.AddMarkupContent(50, "<b>Claim GST credit</b>");
            if (_claimItc)
            {
                b.OpenElement(51, "select");
                b.AddAttribute(52, "value", _gstRate);
                b.AddAttribute(53, "onchange", Change(GstChanged));
                b.AddAttribute(54, "aria-label", "GST rate");
                // Option values are the plain rates; GstChanged parses the chosen one back with
                // Dec.
                foreach (decimal rate in GstRates)
                {
                    b.OpenElement(55, "option");
                    b.AddAttribute(56, "value", rate);
                    b.AddContent(57, "GST " + rate.ToString("0") + "%");
                    b.CloseElement();
                }
                b.CloseElement();
                // Both figures come from RecalcTax and update on every amount, rate, claim or
                // supplier change.
                AddFigure(b, 58, null, "Before GST ", _taxable);
                AddFigure(b, 59, null, "GST credit ", _inputTax);
            }
            else b.AddMarkupContent(60, "<span class=\"hint\">Only for a supplier bill with a valid GSTIN.</span>");
            b.CloseElement();
        }

        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Fixed footer with the running figures and the Save button.
    /// </summary>
    private void RenderActions(RenderTreeBuilder b, int sequence)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "expense-actions");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "final-total");
        AddFigure(b, 4, null, "Total ", _total);
        AddFigure(b, 5, null, "Paid now ", _paidNow);
        AddFigure(b, 6, _balance > 0 ? "due" : "paid", "Balance ", _balance);
        b.CloseElement();
        b.OpenElement(7, "button");
        b.AddAttribute(8, "class", "primary save");
        b.AddAttribute(9, "id", "expenseSave");
        // Disabled while Save runs; Save also checks _saving itself in case a shortcut calls it.
        b.AddAttribute(10, "disabled", _saving);
        b.AddAttribute(11, "onclick", Click(Save));
        b.AddContent(12, "Save expense ");
        b.AddMarkupContent(13, "<kbd>Ctrl+S</kbd>");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Modal for adding a supplier without leaving the expense.
    /// </summary>
    private void RenderAddSupplier(RenderTreeBuilder b, int sequence)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "scrim");
        // A click on the backdrop cancels. The dialog stops click propagation, so clicks inside it
        // do not reach the backdrop.
        b.AddAttribute(2, "onclick", Click(CancelAddSupplier));
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "addparty supplierparty");
        b.AddAttribute(5, "role", "dialog");
        b.AddAttribute(6, "aria-modal", "true");
        b.AddAttribute(7, "aria-label", "Add new supplier");
        b.AddEventStopPropagationAttribute(8, "onclick", true);

        b.OpenElement(9, "div");
        b.AddAttribute(10, "class", "aphead");
        b.AddMarkupContent(11, "<span class=\"apicon\">🏭</span>");
        b.AddMarkupContent(12, "<div class=\"aptitle\"><div class=\"ch\">Add new supplier <span class=\"hi\" style=\"color:var(--dim);font-weight:600;font-size:13px\">नया सप्लायर जोड़ें</span></div><div class=\"aplead\">Saved to your parties and put straight onto this expense.</div></div>");
        b.OpenElement(13, "button");
        b.AddAttribute(14, "type", "button");
        b.AddAttribute(15, "class", "apclose");
        b.AddAttribute(16, "data-modal-close");
        b.AddAttribute(17, "aria-label", "Close");
        b.AddAttribute(18, "title", "Close (Esc)");
        b.AddAttribute(19, "onclick", Click(CancelAddSupplier));
        b.AddContent(20, "✕");
        b.CloseElement();
        b.CloseElement();

        if (_addSupplierError is not null)
        {
            b.OpenElement(21, "div");
            b.AddAttribute(22, "class", "notify");
            b.AddAttribute(23, "style", "margin:0 22px 10px");
            b.AddContent(24, _addSupplierError);
            b.CloseElement();
        }

        b.OpenElement(25, "div");
        b.AddAttribute(26, "class", "apbody scroll");
        // The field ids OpenAddSupplier focuses begin with the same prefix passed here.
        b.OpenComponent<PartyFields>(27);
        b.AddComponentParameter(28, "Model", _newParty);
        b.AddComponentParameter(29, "IdPrefix", "newSupplier");
        b.AddComponentParameter(30, "TypeLocked", true);
        b.AddComponentParameter(31, "Compact", true);
        // Any edit clears the last save error, so a stale message does not linger over corrected
        // fields.
        b.AddComponentParameter(32, "OnChanged", EventCallback.Factory.Create(this, () => { _addSupplierError = null; }));
        b.CloseComponent();
        b.CloseElement();

        b.OpenElement(33, "div");
        b.AddAttribute(34, "class", "cact");
        b.OpenElement(35, "button");
        b.AddAttribute(36, "class", "no");
        b.AddAttribute(37, "data-modal-close");
        b.AddAttribute(38, "onclick", Click(CancelAddSupplier));
        b.AddContent(39, "Cancel ");
        b.AddMarkupContent(40, "<kbd>Esc</kbd>");
        b.CloseElement();
        b.OpenElement(41, "button");
        b.AddAttribute(42, "class", "go");
        b.AddAttribute(43, "data-modal-default");
        b.AddAttribute(44, "onclick", Click(SaveNewSupplier));
        b.AddContent(45, "Save & use ");
        b.AddMarkupContent(46, "<kbd>Enter</kbd>");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Dialog for paying some or all of the selected expense's balance; its values live in the
    /// _later fields.
    /// </summary>
    private void RenderPayDialog(RenderTreeBuilder b, int sequence, ExpenseRow selected)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "scrim");
        b.AddAttribute(2, "onclick", Click(ClosePayment));
        b.OpenElement(3, "section");
        b.AddAttribute(4, "class", "pay-modal");
        b.AddAttribute(5, "role", "dialog");
        b.AddAttribute(6, "aria-modal", "true");
        b.AddAttribute(7, "aria-label", "Pay expense balance");
        b.AddEventStopPropagationAttribute(8, "onclick", true);
        b.AddMarkupContent(9, "<h2>Pay expense balance <span>बाकी खर्च चुकाएँ</span></h2>");

        b.OpenElement(10, "p");
        b.AddContent(11, selected.ExpenseType);
        b.AddContent(12, " · ");
        b.AddContent(13, selected.Number);
        b.AddContent(14, " · Balance ");
        b.OpenElement(15, "b");
        b.AddContent(16, Money(selected.Balance));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(17, "label");
        b.AddAttribute(18, "class", "field");
        b.AddMarkupContent(19, "<span>Pay now ₹ · अभी दें</span>");
        b.OpenElement(20, "input");
        b.AddAttribute(21, "id", "laterAmount");
        b.AddAttribute(22, "type", "number");
        b.AddAttribute(23, "min", "0");
        // The balance is given as the input's max; LaterAmountChanged itself only floors the value
        // at zero.
        b.AddAttribute(24, "max", selected.Balance);
        b.AddAttribute(25, "step", "0.01");
        b.AddAttribute(26, "value", Num(_laterAmount));
        b.AddAttribute(27, "oninput", Change(LaterAmountChanged));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(28, "label");
        b.AddAttribute(29, "class", "field");
        b.AddMarkupContent(30, "<span>Paid from · भुगतान खाता</span>");
        b.OpenElement(31, "select");
        b.AddAttribute(32, "value", _laterFromId);
        b.AddAttribute(33, "onchange", Change(e => _laterFromId = Int(e)));
        // In split mode the parts name the accounts, so the single select is locked.
        b.AddAttribute(34, "disabled", _laterSplitMode);
        AddLedgerOptions(b, 35);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(36, "button");
        b.AddAttribute(37, "class", "splitlink " + (_laterSplitMode ? "on" : ""));
        b.AddAttribute(38, "onclick", Click(OpenLaterSplit));
        b.AddContent(39, "Split payment · भुगतान बाँटें");
        b.CloseElement();
        if (_laterSplitMode)
        {
            b.OpenElement(40, "small");
            b.AddAttribute(41, "class", "splitcaption");
            b.AddContent(42, LaterSplitCaption);
            b.CloseElement();
        }

        b.OpenElement(43, "label");
        b.AddAttribute(44, "class", "field");
        b.AddMarkupContent(45, "<span>Reference / note · संदर्भ</span>");
        b.OpenElement(46, "input");
        b.AddAttribute(47, "value", _laterNote);
        b.AddAttribute(48, "oninput", Change(e => _laterNote = e.Value?.ToString()));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(49, "div");
        b.AddAttribute(50, "class", "modal-actions");
        b.OpenElement(51, "button");
        b.AddAttribute(52, "class", "primary");
        b.AddAttribute(53, "data-modal-default");
        b.AddAttribute(54, "onclick", Click(PayLater));
        b.AddContent(55, "Save payment · भुगतान सेव करें");
        b.CloseElement();
        b.OpenElement(56, "button");
        b.AddAttribute(57, "data-modal-close");
        b.AddAttribute(58, "onclick", Click(ClosePayment));
        b.AddMarkupContent(59, "<kbd>Esc</kbd> Cancel · बंद");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Shared split editor. It receives the amount to split, the payment accounts and the current
    /// parts, and it reports back through the apply or cancel callback passed in.
    /// </summary>
    private void AddSplitEditor(RenderTreeBuilder b, int sequence, decimal total, IReadOnlyList<AccountPaymentPartInput> parts, string caption,
        Func<List<AccountPaymentPartInput>, Task> apply, Func<Task> cancel)
    {
        b.OpenRegion(sequence);
        b.OpenComponent<AccountSplitPaymentEditor>(0);
        b.AddComponentParameter(1, "Total", total);
        b.AddComponentParameter(2, "Ledgers", (IReadOnlyList<Ledger>)_paymentLedgers);
        b.AddComponentParameter(3, "InitialParts", parts);
        b.AddComponentParameter(4, "TotalCaption", caption);
        b.AddComponentParameter(5, "OnApply", EventCallback.Factory.Create<List<AccountPaymentPartInput>>(this, apply));
        b.AddComponentParameter(6, "OnCancel", EventCallback.Factory.Create(this, cancel));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// The date is handed over as yyyy-MM-dd. The handlers parse it back with DateTime.TryParse and
    /// ignore text that does not parse.
    /// </summary>
    private void AddDateBox(RenderTreeBuilder b, int sequence, DateTime value, Action<ChangeEventArgs> onChange, string? id = null)
    {
        b.OpenRegion(sequence);
        b.OpenComponent<DateBox>(0);
        if (id is not null) b.AddComponentParameter(1, "id", id);
        b.AddComponentParameter(2, "Value", value.ToString("yyyy-MM-dd"));
        b.AddComponentParameter(3, "OnChange", Change(onChange));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// Option values are ledger ids, which the change handlers read back with Int; anything
    /// unparsable becomes 0.
    /// </summary>
    private void AddLedgerOptions(RenderTreeBuilder b, int sequence)
    {
        b.OpenRegion(sequence);
        foreach (var ledger in _paymentLedgers)
        {
            b.OpenElement(0, "option");
            b.AddAttribute(1, "value", ledger.Id);
            b.AddContent(2, ledger.Name);
            b.CloseElement();
        }
        b.CloseRegion();
    }

    /// <summary>
    /// A caption followed by a bold rupee amount; the optional class is used for the due/paid
    /// colouring.
    /// </summary>
    private static void AddFigure(RenderTreeBuilder b, int sequence, string? cssClass, string caption, decimal value)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "span");
        if (cssClass is not null) b.AddAttribute(1, "class", cssClass);
        b.AddContent(2, caption);
        b.OpenElement(3, "b");
        b.AddContent(4, Money(value));
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Cancelled is tested first, so a cancelled expense with a balance still shows Cancelled. Each
    /// branch uses its own sequence numbers, so the diff treats the three chips as different
    /// content.
    /// </summary>
    private static void AddStatusChip(RenderTreeBuilder b, int sequence, string tag, ExpenseRow row)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, tag);
        if (row.Status == InvoiceStatus.Cancelled)
        {
            b.AddAttribute(1, "class", "xchip cx");
            b.AddContent(2, "Cancelled");
        }
        else if (row.Balance > 0)
        {
            b.AddAttribute(3, "class", "xchip due");
            b.AddContent(4, Money(row.Balance));
            b.AddContent(5, " due");
        }
        else
        {
            b.AddAttribute(6, "class", "xchip paid");
            b.AddContent(7, "Paid");
        }
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Event callbacks created with this component as receiver, so the component renders again
    /// after each handler finishes.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Action action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);
    private EventCallback<MouseEventArgs> Click(Func<Task> action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);
    private EventCallback<ChangeEventArgs> Change(Action<ChangeEventArgs> action) => EventCallback.Factory.Create(this, action);
    private EventCallback<KeyboardEventArgs> Keys(Action<KeyboardEventArgs> action) => EventCallback.Factory.Create(this, action);
    private EventCallback<FocusEventArgs> Blur(Func<Task> action) => EventCallback.Factory.Create<FocusEventArgs>(this, action);

    /// <summary>
    /// The list opens on the first of the current month through today. Lookups load before
    /// NewEntry, and rows load before OpenRequestedExpense, which searches them.
    /// </summary>
    protected override void OnInitialized()
    {
        _from = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _to = DateTime.Today;
        LoadLookups(); LoadRows(); NewEntry();
        OpenRequestedExpense();
    }

    private void OpenRequestedExpense()
    {
        // Nothing to open unless the host asked for a particular record.
        if (Host?.InitialRecordId is not { } wanted) return;
        if (_rows.All(r => r.Id != wanted))
        {
            var expense = Expenses.Get(wanted);
            if (expense is not null)
            {
                // Widens the range just enough to take in the requested expense's date. An expense
                // from last month moves From back to that date and leaves To alone, then the rows
                // are reloaded.
                _from = expense.ExpenseDate.Date < _from ? expense.ExpenseDate.Date : _from;
                _to = expense.ExpenseDate.Date > _to ? expense.ExpenseDate.Date : _to;
                LoadRows();
            }
        }
        var row = _rows.FirstOrDefault(r => r.Id == wanted);
        // If the record still is not among the rows, for example because the cap was reached,
        // nothing is selected.
        if (row is not null) Select(row);
    }

    /// <summary>
    /// The first render focuses the expense type box. Later renders move focus into a popup that
    /// has just opened and confine tab movement to the supplier dialog.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (first) { await JS.InvokeVoidAsync("dalrovioFocus", "expenseType"); return; }
        if (_popupFocusId is not null)
        {
            // The id is cleared before any await, so a render that happens while JS runs does not
            // repeat the focus move.
            string focus = _popupFocusId;
            _popupFocusId = null;
            await JS.InvokeVoidAsync("dalrovioFocus", focus);
            await JS.InvokeVoidAsync("dalrovioTrapFocus", ".addparty");
        }
    }

    /// <summary>
    /// Reloads ledgers and suppliers and resets both paid-from choices to the default. PickType and
    /// SaveExpenseType put the chosen paid-from account back afterwards.
    /// </summary>
    private void LoadLookups()
    {
        _expenseLedgers = Expenses.ExpenseLedgers();
        _paymentLedgers = Data.BankCashLedgers();
        _suppliers = Data.Parties(null, PartyType.Supplier, 2000);
        // The default account is the first whose name contains "Cash", ignoring case, then the
        // first account, then 0 when there are none.
        _paidFromId = (_paymentLedgers.FirstOrDefault(x => x.Name.Contains("Cash", StringComparison.OrdinalIgnoreCase)) ?? _paymentLedgers.FirstOrDefault())?.Id ?? 0;
        _laterFromId = _paidFromId;
    }

    /// <summary>
    /// Refreshes rows, count and period total for the current range and search text.
    /// </summary>
    private void LoadRows()
    {
        // A reversed range clears the list and shows a message instead of querying the service.
        if (_from.Date > _to.Date)
        {
            _rows.Clear();
            _totalRows = 0;
            _periodTotal = 0;
            _notify = "From date cannot be after To date. · 'से' तारीख 'तक' तारीख के बाद नहीं हो सकती।";
            return;
        }
        // Blank search text is sent as null, so the service applies no text filter.
        string? search = string.IsNullOrWhiteSpace(_search) ? null : _search.Trim();
        _rows = Expenses.Search(_from, _to, search, 2000);
        _totalRows = Expenses.CountSearch(_from, _to, search);
        _periodTotal = Expenses.PostedTotal(_from, _to, search);
        _notify = null;
    }

    /// <summary>
    /// Each filter change reloads at once. A date that does not parse leaves the old value and
    /// skips the reload.
    /// </summary>
    private void SearchChanged(ChangeEventArgs e) { _search = e.Value?.ToString() ?? ""; LoadRows(); }
    private void FromChanged(ChangeEventArgs e) { if (DateTime.TryParse(e.Value?.ToString(), out var value)) { _from = value; LoadRows(); } }
    private void ToChanged(ChangeEventArgs e) { if (DateTime.TryParse(e.Value?.ToString(), out var value)) { _to = value; LoadRows(); } }

    /// <summary>
    /// Loads the full expense to show how it was paid and what was attached. A missing expense
    /// leaves the parts and payments lists empty.
    /// </summary>
    private void Select(ExpenseRow row)
    {
        _selected = row;
        var expense = Expenses.Get(row.Id);
        // Parts are shown in the order they were recorded, and later payments newest first.
        _selectedInitialParts = expense?.PaymentParts.OrderBy(x => x.Id).ToList() ?? [];
        _selectedPayments = expense?.Payments.OrderByDescending(x => x.Id).ToList() ?? [];
        _selectedDocuments = Documents.ForExpense(row.Id);
    }

    private void Dirty() => Host.SetDirty(true);

    /// <summary>
    /// Resets the form for a new expense. It leaves the list filters, lookups, payment mode,
    /// paid-from account and any success message as they are.
    /// </summary>
    private void NewEntry()
    {
        _expenseLedgerId = 0; _typeQuery = "";
        _date = DateTime.Today; _total = 0; _paidNow = 0; _credit = false; _paidEdited = false; _dueEdited = false;
        _billOpen = false; _partyId = 0; _supplierQuery = ""; _billNumber = null;
        _dueDate = DateTime.Today; _claimItc = false; _gstRate = 18; _taxable = 0; _inputTax = 0;
        _note = null; _files.Clear(); _addingType = false; _newType = "";
        _expenseParts.Clear();
        _expenseSplitMode = false;
        _showExpenseSplit = false;
        _notify = null; _selected = null;
        _selectedInitialParts.Clear(); _selectedPayments.Clear(); _selectedDocuments.Clear();
        Host.SetDirty(false);
    }

    /// <summary>
    /// Any change of total drops a split. With credit, paid stays 0. Otherwise an untouched paid
    /// follows the total (500 gives 500), and an edited paid is clamped: paid 700 with the total
    /// lowered to 500 becomes 500.
    /// </summary>
    private void TotalChanged(ChangeEventArgs e)
    {
        _expenseParts.Clear();
        _expenseSplitMode = false;
        // Negative or unreadable input becomes 0, because Dec returns 0 when parsing fails.
        _total = Math.Max(0, Dec(e));
        if (_credit) _paidNow = 0;
        else if (!_paidEdited) _paidNow = _total;
        else _paidNow = Math.Min(_paidNow, _total);
        RecalcTax();
        Dirty();
    }

    private void PaidChanged(ChangeEventArgs e)
    {
        _expenseParts.Clear();
        _expenseSplitMode = false;
        // Paid is kept within 0 and the total: total 500 with 800 typed stores 500, and a negative
        // entry stores 0.
        _paidNow = Math.Min(Math.Max(0, Dec(e)), _total);
        _paidEdited = true;
        Dirty();
    }

    /// <summary>
    /// Credit zeroes the paid amount. Leaving credit, or picking a mode while nothing is paid, sets
    /// paid back to the full total. Bank keeps Cheque if that was already the mode, else
    /// BankTransfer.
    /// </summary>
    private void SelectMode(string key)
    {
        _expenseParts.Clear();
        _expenseSplitMode = false;
        if (key == "credit") { _credit = true; _paidNow = 0; _paidEdited = false; Dirty(); return; }
        if (_credit || _paidNow == 0) { _credit = false; _paidEdited = false; _paidNow = _total; }
        ApplyMode(key switch
        {
            "upi" => PaymentMode.Upi, "card" => PaymentMode.Card,
            "bank" => _mode is PaymentMode.Cheque ? PaymentMode.Cheque : PaymentMode.Bank,
            _ => PaymentMode.Cash
        });
    }

    private void SetBankKind(PaymentMode kind) => ApplyMode(kind);

    /// <summary>
    /// ArrowLeft and ArrowRight step through Modes and stop at the ends. From Cash, ArrowLeft stays
    /// on Cash, and from Credit, ArrowRight stays on Credit. Focus then follows the newly checked
    /// button.
    /// </summary>
    private void ModesKey(KeyboardEventArgs e)
    {
        _modesKeyHandled = e.Key is "ArrowLeft" or "ArrowRight";
        if (!_modesKeyHandled) return;
        int current = Array.FindIndex(Modes, m => m.Key == SelectedModeKey);
        int n = Math.Clamp(current + (e.Key == "ArrowRight" ? 1 : -1), 0, Modes.Length - 1);
        SelectMode(Modes[n].Key);
        _ = JS.InvokeVoidAsync("dalrovioFocus", "expenseMode-" + Modes[n].Key);
    }

    /// <summary>
    /// The due date follows the expense date only until the user edits it.
    /// </summary>
    private void DateChanged(ChangeEventArgs e)
    {
        if (!DateTime.TryParse(e.Value?.ToString(), out var value)) return;
        _date = value;
        if (!_dueEdited) _dueDate = DefaultDueDate();
        Dirty();
    }

    private void DueChanged(ChangeEventArgs e)
    {
        if (!DateTime.TryParse(e.Value?.ToString(), out var value)) return;
        _dueDate = value;
        _dueEdited = true;
        Dirty();
    }

    /// <summary>
    /// The expense date plus the chosen supplier's credit days. Day D with 30 credit days gives D +
    /// 30; with no supplier chosen, or negative credit days, it is D itself.
    /// </summary>
    private DateTime DefaultDueDate()
        => _date.AddDays(Math.Max(0, _suppliers.FirstOrDefault(x => x.Id == _partyId)?.CreditDays ?? 0));

    /// <summary>
    /// Choosing an account drops any split, and VoucherService picks the matching mode, with the
    /// current mode passed as the fallback.
    /// </summary>
    private void PaidFromChanged(ChangeEventArgs e)
    {
        _expenseParts.Clear();
        _expenseSplitMode = false;
        _paidFromId = Int(e);
        _mode = VoucherService.ModeForAccount(_paymentLedgers.FirstOrDefault(x => x.Id == _paidFromId), _mode);
        Dirty();
    }

    private void SupplierInput(ChangeEventArgs e)
    {
        _supplierQuery = e.Value?.ToString() ?? "";
        // Typing past the exact name drops the match.
        if (_partyId != 0 && !string.Equals(_supplierQuery, _suppliers.FirstOrDefault(x => x.Id == _partyId)?.Name, StringComparison.CurrentCultureIgnoreCase))
        {
            _partyId = 0;
            RecalcTax();
        }
        // Each edit refreshes and opens the suggestions and marks the form dirty.
        MatchSuppliers(); _supplierOpen = true; Dirty();
    }

    private void SupplierFocus() { MatchSuppliers(); _supplierOpen = true; }

    /// <summary>
    /// The short delay lets a mousedown on a suggestion finish before the list closes.
    /// StateHasChanged then asks for the render without the popup.
    /// </summary>
    private async Task SupplierBlur()
    {
        await Task.Delay(150);
        _supplierOpen = false;
        StateHasChanged();
    }

    private void MatchSuppliers()
    {
        string q = _supplierQuery.Trim();
        // The full list when nothing is typed (or the name is already chosen) so the popup can be browsed for one.
        bool all = q.Length == 0 || _partyId != 0;
        // Names match case-insensitively and phone numbers match exactly as typed. At most eight
        // suggestions are shown.
        _supplierMatches = (all ? _suppliers : _suppliers.Where(x => x.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) || (x.Phone ?? "").Contains(q, StringComparison.Ordinal)))
            .Take(8).ToList();
        // The first match is highlighted, so Enter picks it without arrowing.
        _supplierSel = _supplierMatches.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// When the list is closed, only ArrowDown opens it. When open, Enter picks the highlighted
    /// supplier, or offers to add the typed text if nothing is highlighted.
    /// </summary>
    private void SupplierKey(KeyboardEventArgs e)
    {
        if (!_supplierOpen)
        {
            if (e.Key == "ArrowDown") { MatchSuppliers(); _supplierOpen = true; }
            return;
        }
        if (e.Key == "ArrowDown" && _supplierMatches.Count > 0) _supplierSel = Math.Min(_supplierMatches.Count - 1, _supplierSel + 1);
        else if (e.Key == "ArrowUp" && _supplierMatches.Count > 0) _supplierSel = Math.Max(0, _supplierSel - 1);
        else if (e.Key == "Enter")
        {
            if (_supplierSel >= 0 && _supplierSel < _supplierMatches.Count) SelectSupplier(_supplierMatches[_supplierSel]);
            else if (_supplierQuery.Trim().Length > 0) OpenAddSupplier();
        }
        else if (e.Key == "Escape") _supplierOpen = false;
    }

    /// <summary>
    /// Picking a supplier also sets the default due date and reruns the tax, because the supplier's
    /// state decides CGST/SGST versus IGST.
    /// </summary>
    private void SelectSupplier(Party p)
    {
        _partyId = p.Id;
        _supplierQuery = p.Name;
        _supplierOpen = false;
        if (!_dueEdited) _dueDate = DefaultDueDate();
        RecalcTax(); Dirty();
    }

    // The new party is saved and chosen; the half-typed dialog survives a validation miss because its fields are bound here.
    private void OpenAddSupplier()
    {
        // "9876543210" counts as numeric (10 digits of 10) and so does "ABC 123456" (6 of 10),
        // while "Shop 12" (2 of 7) and anything shorter than six characters go into the name.
        string typed = _supplierQuery.Trim();
        // A phone or GSTIN typed in never becomes a weird supplier name.
        bool numeric = typed.Length >= 6 && typed.Count(char.IsDigit) * 2 >= typed.Length;
        // The new supplier starts in the company's own state; PartyFields lets the user change it.
        _newParty = new Party { PartyType = PartyType.Supplier, StateCode = Session.CurrentCompany?.StateCode ?? "", IsActive = true, Name = numeric ? "" : typed, Phone = numeric ? typed : null };
        _addSupplierError = null;
        _showAddSupplier = true;
        _supplierOpen = false;
        // Focus goes to the field that received the typed text.
        _popupFocusId = numeric ? "newSupplierPhone" : "newSupplierName";
    }

    /// <summary>
    /// Releases the dialog's focus trap and returns focus to the supplier box.
    /// </summary>
    private void CancelAddSupplier() { _showAddSupplier = false; _ = JS.InvokeVoidAsync("dalrovioReleaseTrap"); _ = JS.InvokeVoidAsync("dalrovioFocus", "expenseSupplier"); }

    /// <summary>
    /// Saves the dialog's party, then selects it on the form.
    /// </summary>
    private void SaveNewSupplier()
    {
        // The name is trimmed before saving, and a null name becomes empty text.
        _newParty.Name = _newParty.Name?.Trim() ?? "";
        Result result;
        // The popup survives a validation miss only because its typed values are bound here; a save
        // the database refuses is caught and reported too, or it would close it with a lost supplier.
        try { result = Data.SaveParty(_newParty); }
        catch (Exception ex) { _addSupplierError = UiErrorReporter.Report(ex, "Could not save"); return; }
        if (!result.Success) { _addSupplierError = result.Error; return; }
        // The supplier list is reloaded before selection so DefaultDueDate and RecalcTax can find
        // the new party by its id.
        _suppliers = Data.Parties(null, PartyType.Supplier, 2000);
        _showAddSupplier = false;
        _ = JS.InvokeVoidAsync("dalrovioReleaseTrap");
        SelectSupplier(_newParty);
        _ok = "✓ Supplier \"" + _newParty.Name + "\" saved";
    }

    /// <summary>
    /// Any edit clears the chosen type, so the saved type always comes from a pick and never from
    /// free text.
    /// </summary>
    private void TypeInput(ChangeEventArgs e)
    {
        _typeQuery = e.Value?.ToString() ?? "";
        _expenseLedgerId = 0;
        MatchTypes(); _typeOpen = true; Dirty();
    }

    private void TypeFocus() { MatchTypes(); _typeOpen = true; }

    private async Task TypeBlur()
    {
        await Task.Delay(150);
        _typeOpen = false;
        StateHasChanged();
    }

    /// <summary>
    /// Existing expense ledgers come first, then presets whose name is not already a ledger
    /// (case-insensitive). The text filter checks the name and the preset's Hindi name, and at most
    /// ten options are kept. With a type already chosen, the whole list is shown for browsing.
    /// </summary>
    private void MatchTypes()
    {
        string q = _typeQuery.Trim();
        bool all = q.Length == 0 || _expenseLedgerId != 0;
        var accounts = _expenseLedgers.Select(l => new TypeOption(l.Id, l.Name, null));
        var defaults = _presets.Where(p => _expenseLedgers.All(l => !l.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase)))
            .Select(p => new TypeOption(0, p.Name, p));
        _typeMatches = accounts.Concat(defaults)
            .Where(t => all || t.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) || (t.Preset?.Hindi ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase))
            .Take(10).ToList();
        _typeSel = _typeMatches.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Enter picks the highlighted type, or opens the new-type form when nothing matches.
    /// </summary>
    private void TypeKey(KeyboardEventArgs e)
    {
        if (!_typeOpen) { if (e.Key == "ArrowDown") { MatchTypes(); _typeOpen = true; } return; }
        if (e.Key == "ArrowDown" && _typeMatches.Count > 0) _typeSel = Math.Min(_typeMatches.Count - 1, _typeSel + 1);
        else if (e.Key == "ArrowUp" && _typeMatches.Count > 0) _typeSel = Math.Max(0, _typeSel - 1);
        else if (e.Key == "Enter")
        {
            if (_typeSel >= 0 && _typeSel < _typeMatches.Count) PickType(_typeMatches[_typeSel]); else StartNewType();
        }
        else if (e.Key == "Escape") _typeOpen = false;
    }

    /// <summary>
    /// A preset becomes a real ledger at the moment it is picked. If creation fails, the error is
    /// shown and the type stays unchosen.
    /// </summary>
    private void PickType(TypeOption option)
    {
        _typeOpen = false;
        if (option.Preset is { } preset)
        {
            var created = Expenses.CreateExpenseLedger(preset.Name, preset.Direct);
            if (!created.Success) { _notify = created.Error; return; }
            // The reload brings the new ledger into the option list; the chosen paid-from account
            // is kept so it still matches the payment mode.
            int paidFrom = _paidFromId;
            LoadLookups();
            _paidFromId = paidFrom;
            _expenseLedgerId = created.Value.Id;
            _typeQuery = created.Value.Name;
        }
        else { _expenseLedgerId = option.LedgerId; _typeQuery = option.Name; }
        _addingType = false;
        Dirty();
        // Focus moves to the amount, the next field to fill.
        _ = JS.InvokeVoidAsync("dalrovioFocus", "expenseAmount");
    }

    /// <summary>
    /// Carries the typed text over as the new type's name.
    /// </summary>
    private void StartNewType()
    {
        _typeOpen = false;
        _addingType = true;
        _expenseLedgerId = 0;
        _newType = _typeQuery.Trim();
        _ = JS.InvokeVoidAsync("dalrovioFocus", "newExpenseType");
    }

    /// <summary>
    /// Cash, UPI and Card look for an account with exactly their own name. Bank modes ask
    /// VoucherService for a bank account, starting from the current one. If no account is found,
    /// the chosen account stays as it was.
    /// </summary>
    private void ApplyMode(PaymentMode mode)
    {
        _expenseParts.Clear();
        _expenseSplitMode = false;
        _mode = mode;
        string? own = _mode == PaymentMode.Cash ? "Cash" : _mode == PaymentMode.Upi ? "UPI Collection · यूपीआई" : _mode == PaymentMode.Card ? "Card Collection · कार्ड" : null;
        var match = own is null ? null : _paymentLedgers.FirstOrDefault(x => x.Name == own);
        if (match is not null) _paidFromId = match.Id;
        else if (VoucherService.IsBankMode(_mode)) _paidFromId = VoucherService.BankAccountFor(_paymentLedgers, _paidFromId);
        Dirty();
    }

    /// <summary>
    /// Needs an amount to split. A first part is seeded with the whole amount on the current
    /// account and mode, so the editor opens with one line already filled.
    /// </summary>
    private void OpenExpenseSplit()
    {
        if (_paidNow <= 0) { _notify = "Enter the amount paid now before splitting it."; return; }
        if (_expenseParts.Count == 0 && _paidFromId > 0)
            _expenseParts.Add(new AccountPaymentPartInput { LedgerId = _paidFromId, PaymentMode = _mode, Amount = _paidNow });
        _showExpenseSplit = true;
    }

    /// <summary>
    /// Split mode turns on only for two or more parts. A single part just becomes the account and
    /// mode, and several parts set the mode to PartialPayments. The first part's account becomes
    /// the shown account.
    /// </summary>
    private Task ApplyExpenseSplit(List<AccountPaymentPartInput> parts)
    {
        _expenseParts.Clear(); _expenseParts.AddRange(parts);
        _expenseSplitMode = parts.Count > 1;
        if (parts.Count > 0)
        {
            _paidFromId = parts[0].LedgerId;
            _mode = parts.Count == 1 ? parts[0].PaymentMode : PaymentMode.Other;
        }
        _showExpenseSplit = false;
        Dirty();
        return Task.CompletedTask;
    }

    private Task CloseExpenseSplit()
    {
        _showExpenseSplit = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The rate comes straight from the chosen option, and the tax is recomputed at once.
    /// </summary>
    private void GstChanged(ChangeEventArgs e) { _gstRate = Dec(e); RecalcTax(); Dirty(); }
    private void ClaimChanged(ChangeEventArgs e)
    {
        // Claiming is forced off unless the company can claim GST credit.
        _claimItc = CanClaimItc && Bool(e);
        // Claiming GST credit opens the bill details.
        if (_claimItc) _billOpen = true;
        RecalcTax(); Dirty();
    }

    /// <summary>
    /// Creates the typed type as a ledger; on failure the inline form stays open with the error
    /// shown.
    /// </summary>
    private void SaveExpenseType()
    {
        var created = Expenses.CreateExpenseLedger(_newType, _directType);
        if (!created.Success) { _notify = created.Error; return; }
        // The chosen paid-from account is kept so it still matches the payment mode.
        int paidFrom = _paidFromId;
        LoadLookups();
        _paidFromId = paidFrom;
        _expenseLedgerId = created.Value.Id;
        _typeQuery = created.Value.Name;
        _addingType = false; _newType = ""; _notify = null;
        Dirty();
    }

    private void CancelExpenseType() { _addingType = false; _newType = ""; }

    // The supplier's state decides CGST/SGST vs IGST.
    private void RecalcTax()
    {
        // Without a claim, or with a zero amount, the whole amount is taxable and the credit is
        // zero.
        if (!_claimItc || _total <= 0) { _taxable = _total; _inputTax = 0; return; }
        var supplier = _suppliers.FirstOrDefault(x => x.Id == _partyId);
        var company = Session.CurrentCompany;
        // Without a company or a supplier, the tax defaults to the CGST/SGST route.
        var tax = company is not null && supplier is not null ? TaxRules.Determine(company.StateCode, supplier.StateCode) : TaxType.IntraState;
        // The amount is passed as tax-inclusive. For CGST the rate is halved into two equal parts
        // (18 gives 9 and 9); for IGST the full rate goes to IGST and the other two are zero.
        var line = Tax.ComputeLine(1, _total, 0, tax, tax == TaxType.IntraState ? _gstRate / 2 : 0, tax == TaxType.IntraState ? _gstRate / 2 : 0, tax == TaxType.InterState ? _gstRate : 0, 0, SalePriceTaxMode.Inclusive);
        _taxable = line.Taxable;
        // The credit is the sum of the three tax parts, only one route of which is non-zero.
        _inputTax = line.CgstAmount + line.SgstAmount + line.IgstAmount;
    }

    /// <summary>
    /// The host may not offer a picker, in which case nothing happens. Paths already in the list
    /// are skipped, ignoring case.
    /// </summary>
    private void PickFiles()
    {
        var picked = Host.PickExpenseBills?.Invoke();
        if (picked is null) return;
        foreach (string path in picked) if (!_files.Contains(path, StringComparer.OrdinalIgnoreCase)) _files.Add(path);
        Dirty();
    }

    /// <summary>
    /// Creates the expense from the form, attaches the picked files, resets the form and refreshes
    /// the list; every exit goes through the finally block that clears _saving.
    /// </summary>
    private void Save()
    {
        // Blocks a second save, for example Ctrl+S pressed while a save is running.
        if (_saving) return;
        _notify = _ok = null; _saving = true;
        try
        {
            // A single-account payment needs an account. In split mode the parts carry their own
            // accounts, so this check is skipped.
            if (_paidNow > 0 && !_expenseSplitMode && _paidFromId == 0)
            {
                _notify = VoucherService.IsBankMode(_mode) ? "Choose the bank account it was paid from." : "Choose the account it was paid from.";
                return;
            }
            // The due date is sent only when a balance remains, and the paid-from account only
            // when something is paid. Parts are sent only in split mode. The supplier bill date is
            // the expense date.
            var result = Expenses.Create(new ExpenseCreateRequest
            {
                ExpenseDate = _date,
                ExpenseLedgerId = _expenseLedgerId,
                PartyId = _partyId > 0 ? _partyId : null,
                SupplierBillNumber = _billNumber,
                SupplierBillDate = _date,
                DueDate = _balance > 0 ? _dueDate : null,
                TotalAmount = _total,
                PaidNowAmount = _paidNow,
                PaidFromLedgerId = _paidNow > 0 ? _paidFromId : null,
                PaymentMode = _mode,
                PaymentParts = _expenseSplitMode ? _expenseParts.ToList() : null,
                ClaimInputTax = _claimItc,
                GstRate = _gstRate,
                Narration = _note
            });
            if (!result.Success)
            {
                _notify = result.Error;
                // Keep the bill details open when the problem lies there, so the miss is seen.
                if (result.Error is { } err && (err.Contains("bill", StringComparison.OrdinalIgnoreCase) || err.Contains("GST", StringComparison.Ordinal))) _billOpen = true;
                return;
            }

            // Each file is attached on its own. A failure is recorded with the file name and does
            // not undo the saved expense or stop the remaining files.
            var attachFailures = new List<string>();
            foreach (string file in _files)
            {
                var attached = Documents.AddToExpense(result.Value.Id, file, null);
                if (!attached.Success) attachFailures.Add(Path.GetFileName(file) + ": " + attached.Error);
            }

            // Shows a Due figure when more than half a paisa remains. Total 1000 with 400 paid
            // gives " · Due ₹600.00".
            string ok = "✓ " + result.Value.ExpenseNumber + " saved · " + Money(result.Value.TotalAmount) +
                        (result.Value.TotalAmount - result.Value.PaidNowAmount > 0.005m ? " · Due " + Money(result.Value.TotalAmount - result.Value.PaidNowAmount) : "");
            string? notify = attachFailures.Count > 0 ? "Expense saved, but some files failed:\n" + string.Join("\n", attachFailures) : null;
            // NewEntry and LoadRows clear _notify, so both messages are built first and set again afterwards.
            NewEntry();
            LoadRows();
            _ok = ok;
            _notify = notify ?? _notify;
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not save expense"); }
        finally { _saving = false; }
    }

    /// <summary>
    /// The payment starts at the full balance, from the form's current paid-from account, with no
    /// split.
    /// </summary>
    private void OpenPayment()
    {
        if (_selected is null) return;
        _laterAmount = _selected.Balance;
        _laterFromId = _paidFromId;
        _laterNote = null;
        _laterParts.Clear();
        _laterSplitMode = false;
        _showLaterSplit = false;
        _showPayment = true;
    }
    /// <summary>
    /// Closing drops any later split, so the next opening starts plain.
    /// </summary>
    private void ClosePayment()
    {
        _showPayment = false;
        _showLaterSplit = false;
        _laterSplitMode = false;
        _laterParts.Clear();
    }

    /// <summary>
    /// Seeds one part with the full amount on the chosen account. The mode is worked out from the
    /// account, because the dialog has no mode of its own.
    /// </summary>
    private void OpenLaterSplit()
    {
        if (_laterAmount <= 0) { _notify = "Enter the payment amount before splitting it."; return; }
        if (_laterParts.Count == 0 && _laterFromId > 0)
            _laterParts.Add(new AccountPaymentPartInput { LedgerId = _laterFromId, PaymentMode = ModeForLedger(_laterFromId), Amount = _laterAmount });
        _showLaterSplit = true;
    }

    /// <summary>
    /// A new amount drops the split, since its parts no longer add up to the amount.
    /// </summary>
    private void LaterAmountChanged(ChangeEventArgs e)
    {
        _laterAmount = Math.Max(0, Dec(e));
        _laterParts.Clear();
        _laterSplitMode = false;
    }

    /// <summary>
    /// As with the expense split, split mode needs two or more parts. Only the first part's account
    /// is kept; PayLater works out the mode from the account.
    /// </summary>
    private Task ApplyLaterSplit(List<AccountPaymentPartInput> parts)
    {
        _laterParts.Clear();
        _laterParts.AddRange(parts);
        _laterSplitMode = parts.Count > 1;
        if (parts.Count > 0) _laterFromId = parts[0].LedgerId;
        _showLaterSplit = false;
        return Task.CompletedTask;
    }

    private Task CloseLaterSplit()
    {
        _showLaterSplit = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Records a payment dated today against the selected expense; on success the dialog and the
    /// selection close and the list reloads.
    /// </summary>
    private void PayLater()
    {
        if (_selected is null) return;
        var result = Expenses.Pay(new ExpensePaymentRequest
        {
            ExpenseEntryId = _selected.Id,
            PaymentDate = DateTime.Today,
            Amount = _laterAmount,
            PaidFromLedgerId = _laterFromId,
            PaymentMode = ModeForLedger(_laterFromId),
            PaymentParts = _laterSplitMode ? _laterParts.ToList() : null,
            Narration = _laterNote
        });
        if (!result.Success) { _notify = result.Error; return; }
        _ok = "✓ Payment " + result.Value.PaymentNumber + " saved · " + Money(result.Value.Amount);
        _showPayment = false; _selected = null;
        LoadRows();
    }

    private void AskCancelSelected() { if (_selected is null) return; _cancelTarget = "expense"; _cancelPaymentId = null; }
    private void AskCancelLaterPayment(int paymentId) { if (_selected is null) return; _cancelTarget = "payment"; _cancelPaymentId = paymentId; }
    private void CloseCancellation() { _cancelTarget = null; _cancelPaymentId = null; }

    /// <summary>
    /// Runs the confirmed cancellation with the reason given in the picker. On failure the error is
    /// shown and the picker closes.
    /// </summary>
    private void ConfirmCancellation(string reason)
    {
        if (_selected is null) { CloseCancellation(); return; }
        if (_cancelTarget == "expense")
        {
            var result = Expenses.Cancel(_selected.Id, reason);
            if (!result.Success) { _notify = result.Error; CloseCancellation(); return; }
            _ok = _selected.Number + " cancelled · रद्द किया";
            // A cancelled expense leaves the selection empty, since its card would offer no
            // further actions.
            _selected = null; CloseCancellation(); LoadRows();
        }
        else if (_cancelTarget == "payment" && _cancelPaymentId is { } paymentId)
        {
            // The id is kept before LoadRows replaces the row objects, so the refreshed row can be
            // found and reselected with its updated payments.
            int selectedId = _selected.Id;
            var result = Expenses.CancelPayment(paymentId, reason);
            if (!result.Success) { _notify = result.Error; CloseCancellation(); return; }
            _ok = "Payment cancelled · भुगतान रद्द किया"; CloseCancellation(); LoadRows();
            var refreshed = _rows.FirstOrDefault(x => x.Id == selectedId);
            if (refreshed is not null) Select(refreshed);
        }
    }

    /// <summary>
    /// Any failure to open the attachment is shown as a notice.
    /// </summary>
    private async Task OpenDocument(int documentId)
    {
        var opened = await Documents.OpenAsync(documentId);
        if (!opened.Success) _notify = opened.Error;
    }

    /// <summary>
    /// Form-wide shortcuts. The checks run in order of which popup is on top, and each open popup
    /// limits which keys still act.
    /// </summary>
    private async Task OnKey(KeyboardEventArgs e)
    {
        // While a dialog is open, only its own Esc is handled; the form's shortcuts stay off.
        if (_cancelTarget is not null)
        {
            if (e.Key == "Escape") CloseCancellation();
            return;
        }
        if (_showAddSupplier)
        {
            if (e.Key == "Escape") CancelAddSupplier();
            return;
        }
        // While a split editor is open, every key here is ignored and left to the editor.
        if (_showExpenseSplit || _showLaterSplit) return;
        if (_showPayment && e.Key == "Escape") { ClosePayment(); return; }
        // Ctrl+Shift+P is tested before Ctrl+S and Ctrl+N. It splits the later payment while the
        // pay dialog is open, and the paid-now amount otherwise.
        if (e.CtrlKey && e.ShiftKey && e.Key.Equals("p", StringComparison.OrdinalIgnoreCase))
        {
            if (_showPayment) OpenLaterSplit(); else OpenExpenseSplit();
            return;
        }
        if (e.CtrlKey && e.Key.Equals("s", StringComparison.OrdinalIgnoreCase)) { Save(); return; }
        if (e.CtrlKey && e.Key.Equals("n", StringComparison.OrdinalIgnoreCase)) { await ConfirmNew(); return; }
        if (e.Key == "F5") LoadRows();
    }

    /// <summary>
    /// Asks with the browser's confirm box only when the host reports unsaved changes.
    /// </summary>
    private async Task ConfirmNew()
    {
        bool proceed = !Host.HasUnsavedChanges || await JS.InvokeAsync<bool>("confirm", "Clear this unsaved expense? · यह अधूरा खर्च हटाएँ?");
        if (!proceed) return;
        NewEntry();
    }

    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");
    /// <summary>
    /// Parse helpers: text that does not parse gives 0, 0 or false rather than an error.
    /// </summary>
    private static decimal Dec(ChangeEventArgs e) => decimal.TryParse(e.Value?.ToString(), out decimal value) ? value : 0;
    private static int Int(ChangeEventArgs e) => int.TryParse(e.Value?.ToString(), out int value) ? value : 0;
    private static bool Bool(ChangeEventArgs e) => bool.TryParse(e.Value?.ToString(), out bool value) && value;
    /// <summary>
    /// Mode for an account, with BankTransfer as the fallback when the account gives no clearer
    /// answer.
    /// </summary>
    private PaymentMode ModeForLedger(int ledgerId) => VoucherService.ModeForAccount(_paymentLedgers.FirstOrDefault(x => x.Id == ledgerId), PaymentMode.Bank);
    /// <summary>
    /// Zero shows as an empty box so a placeholder or typing starts clean. 12.5 shows "12.5" and
    /// 12.345 shows "12.35", with the invariant culture.
    /// </summary>
    private static string Num(decimal value) => value == 0 ? "" : value.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Indian grouping with two decimals: 123456.5 becomes "₹1,23,456.50".
    /// </summary>
    private static string Money(decimal value) => "₹" + value.ToString("N2", CultureInfo.GetCultureInfo("en-IN"));

    /// <summary>
    /// One split part as "account amount", falling back to the mode name when the ledger is not
    /// loaded.
    /// </summary>
    private string PartCaption(AccountPaymentPartInput part)
        => (_paymentLedgers.FirstOrDefault(x => x.Id == part.LedgerId)?.Name ?? part.PaymentMode.ToString()) + " " + Money(part.Amount);

    /// <summary>
    /// A payment with at most one part shows its paid-from account. Several parts are listed in the
    /// order they were recorded.
    /// </summary>
    private static string PaymentAccountCaption(ExpensePayment payment)
    {
        if (payment.PaymentParts.Count <= 1) return payment.PaidFromLedger?.Name ?? "Payment account";
        return string.Join(" + ", payment.PaymentParts.OrderBy(x => x.Id)
            .Select(x => (x.Ledger?.Name ?? x.PaymentMode.ToString()) + " ₹" + x.Amount.ToString("N2")));
    }

    /// <summary>
    /// Parts recorded with the expense, in id order, for the details card.
    /// </summary>
    private static string AccountPartsCaption(IReadOnlyCollection<AccountPaymentPart> parts)
        => string.Join(" + ", parts.OrderBy(x => x.Id).Select(x => (x.Ledger?.Name ?? x.PaymentMode.ToString()) + " ₹" + x.Amount.ToString("N2")));

    /// <summary>
    /// Screen styles built on the app's shared CSS variables. Below 900 px the list hides behind
    /// the List toggle and the form grids drop to two columns.
    /// </summary>
    private const string Styles = """
<style>
/* Expenses, 2.3.4: the app's own tokens (the old block named --line/--soft/--text, which nothing defines, so its boxes
   fell back to plain browser controls). One band, the payment row, folded bill details, a fixed foot (rule 14). */
.expense-app{position:relative;height:100%;overflow:hidden;display:flex;flex-direction:column;background:var(--bg)}
.expense-app .hi{color:var(--dim);font-size:13px;font-weight:500}
.expense-app .bar .expense-listtoggle{display:none}
.expense-app .expense-new{height:32px;padding:0 11px;border:1px solid color-mix(in srgb,var(--focus) 35%,transparent);background:var(--focus-bg);color:var(--focus);font-weight:650}
.expense-layout{flex:1;min-height:0;display:grid;grid-template-columns:290px minmax(0,1fr);min-width:0}
.expense-list{border-right:1px solid var(--edge);background:var(--panel);display:flex;flex-direction:column;min-height:0}
.list-tools{display:flex;gap:8px;padding:10px}
.list-tools input{flex:1;min-width:0;height:38px;border:var(--field-border);border-radius:var(--field-radius);padding:0 11px;background:var(--panel);color:var(--ink);font:600 14px var(--ui)}
.list-tools button{width:40px;border:1px solid color-mix(in srgb,var(--focus) 35%,transparent);border-radius:8px;background:var(--focus-bg);color:var(--focus);cursor:pointer}
.expense-dates{display:grid;grid-template-columns:1fr 1fr;gap:6px;padding:0 10px 10px;border-bottom:1px solid var(--edge)}
.expense-dates label{display:flex;flex-direction:column;gap:3px;min-width:0}
.expense-dates span{font-size:11.5px;font-weight:700;color:var(--dim)}
.expense-dates input{width:100%;min-width:0;height:36px;border:var(--field-border);border-radius:8px;padding:0 6px;background:var(--panel);color:var(--ink);font:600 13px var(--mono)}
.expense-total{display:flex;justify-content:space-between;align-items:center;gap:12px;padding:9px 12px;background:var(--row);border-bottom:1px solid var(--edge);font-size:13px;color:var(--dim)}
.expense-total span{display:flex;flex-direction:column;gap:1px}.expense-total small{font-size:11.5px;color:var(--faint)}
.expense-total b{font-size:15px;color:var(--ink);white-space:nowrap;font-variant-numeric:tabular-nums}
.expense-rows{overflow:auto;min-height:0}
.expense-row{width:100%;border:0;border-bottom:1px solid var(--edge);border-radius:0;background:transparent;padding:9px 12px;display:flex;justify-content:space-between;gap:10px;text-align:left;color:var(--ink);cursor:pointer;font-family:var(--ui)}
.expense-row:hover{background:var(--row)}
.expense-row.selected{background:var(--focus-bg);box-shadow:inset 3px 0 0 var(--focus)}
.row-main,.row-money{display:flex;flex-direction:column;gap:3px;min-width:0}
.row-main b{font-size:14px}.row-main small{color:var(--faint);font-size:12px;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}
.row-money{align-items:flex-end;flex:none}.row-money b{font-variant-numeric:tabular-nums}
.xchip{font-size:11px;font-weight:700;border-radius:999px;padding:1px 8px;white-space:nowrap}
.xchip.paid{color:var(--ok);background:var(--ok-bg)}.xchip.due{color:var(--warn);background:var(--warn-bg)}
.xchip.cx{color:var(--faint);background:var(--row);text-decoration:line-through}
.expense-empty{padding:28px;text-align:center;color:var(--dim)}
.expense-form{display:flex;flex-direction:column;min-width:0;min-height:0}
.expense-scroll{flex:1;min-height:0;overflow:auto;padding:14px 16px;display:flex;flex-direction:column;gap:12px}
.xcard,.selected-card{background:var(--panel);border:1px solid var(--edge);border-radius:10px;padding:12px 14px;display:flex;flex-direction:column;gap:10px}
.xhead{display:flex;align-items:center;gap:10px}.xhead b{font-size:14px}.xhead .sp{flex:1}
.xgrid{display:grid;gap:10px;align-items:end}
.xgrid-main{grid-template-columns:minmax(200px,1.3fr) minmax(130px,.8fr) minmax(200px,1.2fr)}
.xgrid-pay{grid-template-columns:repeat(auto-fill,minmax(170px,1fr))}
.xgrid-bill{grid-template-columns:minmax(160px,1fr) minmax(200px,1.4fr) minmax(160px,.9fr)}
.xfield{display:flex;flex-direction:column;gap:3px;min-width:0;position:relative}
.xfield>label{font-size:12px;font-weight:700;color:var(--dim);white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
.xfield>label em,.xgrid em{color:var(--danger);font-style:normal}
.xfield input,.xfield select{width:100%;height:var(--field-h,40px);border:var(--field-border);border-radius:var(--field-radius);padding:0 11px;background:var(--panel);color:var(--ink);font:600 var(--fs,15px) var(--ui);outline:none}
.xfield input.num{text-align:right;font-family:var(--mono);font-variant-numeric:tabular-nums}
.xfield input:focus,.xfield select:focus{border-color:var(--focus);background:var(--focus-bg);box-shadow:0 0 0 3px rgba(11,87,208,.16)}
.xfield input:disabled,.xfield select:disabled{background:var(--row);color:var(--faint)}
.xfield .hint{font-size:11.5px;color:var(--faint)}.xfield .warnhint{color:var(--warn)}
.paymodes{display:grid;grid-template-columns:repeat(5,minmax(0,1fr));border:1.5px solid var(--edge-2);border-radius:10px;overflow:hidden}
.paymodes button{min-height:42px;border:0;border-right:1px solid var(--edge);border-radius:0;background:transparent;color:var(--ink);cursor:pointer;display:flex;flex-direction:column;align-items:center;justify-content:center;font-family:var(--ui)}
.paymodes button:last-child{border-right:0}
.paymodes button b{font-size:13.5px}.paymodes button span{font-size:10.5px;color:var(--dim)}
.paymodes button.on{background:var(--ink);color:var(--panel)}.paymodes button.on span{color:var(--panel);opacity:.8}
.paymodes button:focus-visible{outline:2px solid var(--focus);outline-offset:-3px}
.subtog{display:inline-flex;height:var(--field-h,40px);border:1px solid var(--edge-2);border-radius:9px;overflow:hidden}
.subtog button{border:0;padding:0 13px;background:var(--panel);color:var(--dim);font:650 13px var(--ui);cursor:pointer}
.subtog button.on{background:var(--focus-bg);color:var(--focus)}
.expense-app .tint{height:34px;display:inline-flex;align-items:center;gap:6px;padding:0 12px;border-radius:8px;border:1px solid color-mix(in srgb,var(--focus) 35%,transparent);background:var(--focus-bg);color:var(--focus);font:650 13px var(--ui);cursor:pointer}
.expense-app .tint.on{background:var(--focus);color:#fff}
.expense-app .attachbtn{height:var(--field-h,40px);justify-content:flex-start}
.expense-app .primary{height:34px;padding:0 14px;border-radius:8px;border:1px solid var(--ok);background:var(--ok);color:#fff;font:700 13px var(--ui);cursor:pointer}
.expense-app .danger{height:34px;padding:0 13px;border-radius:8px;border:1px solid color-mix(in srgb,var(--danger) 40%,transparent);background:color-mix(in srgb,var(--danger) 10%,var(--panel));color:var(--danger);font:650 13px var(--ui);cursor:pointer}
.xmore{display:flex;align-items:center;gap:10px;padding:11px 14px;border:1px dashed var(--edge-2);border-radius:10px;background:var(--panel);font:500 13.5px var(--ui);color:var(--dim);cursor:pointer;text-align:left}
.xmore b{color:var(--focus)}.xmore span{overflow:hidden;text-overflow:ellipsis;white-space:nowrap;min-width:0}
.xmore:hover{border-color:var(--focus)}
.gstline{display:flex;align-items:center;gap:12px;flex-wrap:wrap;font-size:13px;color:var(--dim)}
.gstline b{color:var(--ink)}.gstline select{height:34px;border:var(--field-border);border-radius:8px;padding:0 8px;background:var(--panel);color:var(--ink);font:600 13px var(--ui)}
.gstline .hint{color:var(--faint)}
.inline-add{display:flex;flex-wrap:wrap;align-items:center;gap:10px;padding:10px;border-radius:10px;background:var(--row)}
.inline-add input:not([type=checkbox]){flex:1 1 220px;height:38px;border:var(--field-border);border-radius:var(--field-radius);padding:0 11px;background:var(--panel);color:var(--ink);font:600 14px var(--ui)}
.inline-add label{display:flex;align-items:center;gap:6px;font-size:13px;color:var(--dim)}
.expense-actions{flex:none;display:flex;align-items:center;gap:18px;padding:10px 16px;background:var(--panel);border-top:1px solid var(--edge)}
.final-total{display:flex;gap:18px;flex-wrap:wrap}
.final-total span{font-size:13px;color:var(--dim)}.final-total b{font-size:16px;color:var(--ink);margin-left:6px;font-variant-numeric:tabular-nums}
.final-total .due b{color:var(--warn)}
.expense-app .primary.save{margin-left:auto;height:40px;padding:0 18px;font-size:14px;display:inline-flex;align-items:center;gap:8px}
.expense-app .primary.save kbd{background:rgba(255,255,255,.25);color:#fff}
.selected-card{border-left:3px solid var(--focus)}
.selected-top{display:flex;align-items:center;gap:10px}.selected-top h2{margin:0;font-size:16px}
.selected-numbers{display:flex;flex-wrap:wrap;gap:6px 16px;font-size:13px;color:var(--dim)}
.selected-numbers b{color:var(--ink);font-variant-numeric:tabular-nums}.selected-numbers .due b{color:var(--warn)}
.selected-actions{display:flex;flex-wrap:wrap;gap:8px}
.selected-details{display:grid;grid-template-columns:repeat(2,minmax(0,1fr));gap:12px;border-top:1px solid var(--edge);padding-top:10px}
.selected-detail-group{display:flex;flex-direction:column;gap:6px;font-size:13px}
.detail-row{display:flex;align-items:center;justify-content:space-between;gap:10px;padding:6px 9px;border-radius:8px;background:var(--row);font-size:12.5px}
.detail-row em{color:var(--danger);font-style:normal}
.small-danger{font-size:11.5px;padding:4px 8px;border-radius:6px;border:1px solid color-mix(in srgb,var(--danger) 40%,transparent);background:color-mix(in srgb,var(--danger) 10%,var(--panel));color:var(--danger);cursor:pointer}
.document-link{text-align:left;padding:6px 9px;border-radius:8px;border:1px solid var(--edge);background:var(--row);color:var(--ink);cursor:pointer}
.pay-modal{width:min(460px,calc(100vw - 30px));background:var(--panel);border-radius:16px;padding:22px;box-shadow:0 24px 80px #0008;display:flex;flex-direction:column;gap:12px}
.pay-modal h2{margin:0;font-size:18px}.pay-modal h2 span{font-size:13px;color:var(--dim)}.pay-modal p{margin:0;color:var(--dim)}
.pay-modal .field{display:flex;flex-direction:column;gap:4px}.pay-modal .field>span{font-size:12px;font-weight:700;color:var(--dim)}
.pay-modal .field input,.pay-modal .field select{height:40px;border:var(--field-border);border-radius:var(--field-radius);padding:0 11px;background:var(--panel);color:var(--ink);font:600 14px var(--ui)}
.modal-actions{display:flex;justify-content:flex-end;gap:10px}
.modal-actions button{height:38px;padding:0 14px;border-radius:8px;border:1px solid var(--edge-2);background:var(--row);color:var(--ink);font:650 13px var(--ui);cursor:pointer}
.modal-actions .primary{background:var(--ok);border-color:var(--ok);color:#fff}
.splitcaption{font-size:11.5px;color:var(--dim);line-height:1.35}
.expense-app .notify.ok{background:var(--ok)}
/* 1024 x 768 with the menu open leaves ~690 px: the list moves behind "☰ List" and the form takes two columns. */
@media(max-width:900px){
  .expense-app .bar .expense-listtoggle{display:inline-flex;align-items:center;height:32px;padding:0 10px}
  .expense-layout{grid-template-columns:minmax(0,1fr)}
  .expense-list{display:none}
  .expense-app.listopen .expense-list{display:flex;position:absolute;z-index:30;top:52px;bottom:0;left:0;width:290px;box-shadow:6px 0 24px rgba(0,0,0,.18)}
  .xgrid-main,.xgrid-bill{grid-template-columns:repeat(2,minmax(0,1fr))}
  .xgrid-main>.xfield:first-child{grid-column:1/-1}
  .selected-details{grid-template-columns:1fr}
}
</style>
""";
}
