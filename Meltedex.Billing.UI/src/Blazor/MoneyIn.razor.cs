/*
 * Records money received from one party as a receipt voucher, matching it against that party's
 * open sales bills or keeping it as advance, and builds its whole screen by hand in
 * BuildRenderTree. At start it loads every open sales bill, the party list and the cash and bank
 * accounts. Choosing a party loads that party's bills and money history. Each change to the amount
 * then spreads the money over the bills, oldest first, unless the user has set the split by hand.
 * Save checks the entry, compares the shown bills with the latest balances, creates the voucher,
 * attaches any proof and optionally prints. It then clears the form and selects the party with the
 * most to collect. The fields _bills, _amount, _allocDirty, _singleBillId, _mode and _bankId are
 * shared by nearly every method, and each change goes through SyncDirty so the host knows whether
 * unsaved work exists.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using System.Globalization;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// Implements IDisposable only so that a party search still waiting when the screen closes is
/// cancelled.
/// </summary>
public class MoneyIn : ComponentBase, IDisposable
{
    /// <summary>
    /// Element that receives focus on first render and after Reset, so the keyboard shortcuts
    /// handled by its onkeydown work without a click.
    /// </summary>
    private ElementReference _root;
    /// <summary>
    /// Parties known to the screen, sorted by amount to collect and then by name; SelectParty adds
    /// any party found only by search so SelectedParty can find it here.
    /// </summary>
    private List<Party> _parties = new();
    /// <summary>
    /// Results of the latest server-side search, merged with _parties by MatchParty; cleared on
    /// every new keystroke.
    /// </summary>
    private List<Party> _searchedParties = new();
    /// <summary>
    /// Source for the search currently waiting or running; it is replaced on each keystroke so
    /// older searches drop their results.
    /// </summary>
    private CancellationTokenSource? _partySearchCancellation;
    private bool _partySearching;
    private List<Ledger> _banks = new();
    /// <summary>
    /// One allocation row per open bill of the selected party, kept in bill-date order so AutoFifo
    /// pays the oldest bill first.
    /// </summary>
    private readonly List<Alloc> _bills = new();
    /// <summary>
    /// Open sales bills of every party; used for the bill counts, overdue marks and bill-number
    /// search in the party list.
    /// </summary>
    private List<OutstandingRow> _openBills = new();
    /// <summary>
    /// Amount to collect per ledger id, the sum of the open bill balances; it is keyed by LedgerId,
    /// not by party Id.
    /// </summary>
    private Dictionary<int, decimal> _receivable = new();
    /// <summary>
    /// True when the first load fetched fewer parties than exist, which makes the list show a hint
    /// that it may be incomplete.
    /// </summary>
    private bool _moreParties;
    private string _partyQuery = "";
    /// <summary>
    /// Both ids use 0 to mean nothing chosen; Save and CanSave refuse to go on while either is 0.
    /// </summary>
    private int _partyId, _bankId;
    private List<Party> _partyMatches = new();
    /// <summary>
    /// Keyboard highlight in _partyMatches; -1 means no row, and MatchParty resets it to the first
    /// row whenever matches exist.
    /// </summary>
    private int _partySel = -1;
    /// <summary>
    /// One of "all", "customer" or "supplier"; compared as plain strings in MatchParty, SelectParty
    /// and the filter buttons.
    /// </summary>
    private string _partyFilter = "all";
    /// <summary>
    /// Keyboard cursor over the bill rows, moved by the arrow keys in OnKey and kept between 0 and
    /// the last bill.
    /// </summary>
    private int _cur;
    private const string NoBankText = "No bank account yet. Add it under Ledgers (group Bank Accounts) to record a cheque or bank transfer.";
    private bool _partyFocused;
    private bool _showAllParties;
    private bool _entryOpen;
    private bool _showAllocation;
    private bool _partyChosenByUser;
    /// <summary>
    /// Set by SelectParty when the supplier filter is active, so that a party with both roles is
    /// handled as a supplier receipt.
    /// </summary>
    private bool _treatAsSupplier;
    /// <summary>
    /// Invoice whose details are expanded in the bills tab; _billDetail holds the loaded detail for
    /// it.
    /// </summary>
    private int? _detailBillId;
    /// <summary>
    /// Accounts and amounts the money is split across; only passed to CreateReceipt while
    /// _splitMode is true.
    /// </summary>
    private readonly List<AccountPaymentPartInput> _splitParts = new();
    /// <summary>
    /// Last account the user picked by hand for each mode, so SetMode can restore it when that mode
    /// is chosen again.
    /// </summary>
    private readonly Dictionary<PaymentMode, int> _lastExplicitAccount = new();

    /// <summary>
    /// Order of these entries is the order CycleMode steps through, and their labels are reused on
    /// the mode buttons and the printed receipt.
    /// </summary>
    private static readonly Mode[] Modes =
    {
        new(PaymentMode.Cash, "Cash · नकद"), new(PaymentMode.Upi, "UPI"),
        new(PaymentMode.Cheque, "Cheque"), new(PaymentMode.Bank, "Bank / NEFT"),
        new(PaymentMode.Card, "Card")
    };
    private DateTime _date = DateTime.Today;
    private decimal _amount;
    private PaymentMode _mode = PaymentMode.Cash;
    private bool _splitMode, _showSplit;
    private string? _ref, _narration, _proofFile;
    /// <summary>
    /// _allocDirty is true once the bill split was set by hand or pinned, and it stops
    /// AmountChanged and LoadBills from running AutoFifo again.
    /// </summary>
    private bool _allocDirty, _editingCell, _saving, _amountFocused;
    private string _contextTab = "bills";   // bills | history
    private List<MoneyVoucherHistoryRow> _history = new();
    /// <summary>
    /// Number of history rows requested; ShowOlderMoney grows it by 20 up to 500 and PartyChanged
    /// puts it back to 20.
    /// </summary>
    private int _historyTake = 20;
    /// <summary>
    /// _notify holds warnings and errors and _okMsg holds the last save confirmation; both show as
    /// banners while not null.
    /// </summary>
    private string? _notify, _okMsg;
    private DayBookDetail? _billDetail;

    [Inject] private MoneyVoucherContextService Context { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private DocumentService Documents { get; set; } = null!;


    private readonly HtmlShortcutCoach _shortcuts = new();

    [Parameter] public BlazorHostBridge? Host { get; set; }
    [Inject] private VoucherService Vouchers { get; set; } = null!;
    [Inject] private SettlementService Settlements { get; set; } = null!;
    [Inject] private MasterDataService Data { get; set; } = null!;

    /// <summary>
    /// Looked up again on every access, so it turns null as soon as _partyId no longer matches a
    /// party in _parties.
    /// </summary>
    private Party? SelectedParty => _parties.FirstOrDefault(p => p.Id == _partyId);
    /// <summary>
    /// True for a party of type Creditor or for any party picked under the supplier filter; such
    /// receipts never load or match sales bills.
    /// </summary>
    private bool IsSupplierReceipt => SelectedParty is { } party
                                      && (_treatAsSupplier || party.PartyType == PartyType.Supplier);

    /// <summary>
    /// Sequence numbers are fixed per call site and reused inside loops, which lets the renderer
    /// diff the tree between renders; new elements need numbers of their own.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // The class tells the stylesheet whether the entry pane or the party list is shown on
        // narrow layouts.
        builder.AddAttribute(1, "class", "app mi mi-v2 " + (_entryOpen ? "mi-entry-open" : ""));
        builder.AddAttribute(2, "tabindex", "0");
        // Every key pressed anywhere inside the screen reaches OnKey here, except keys from the
        // party search box, which stops them from bubbling.
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddElementReferenceCapture(4, value => _root = value);

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bar");
        builder.AddMarkupContent(7, "<h1>Money In <span class=\"hi\" style=\"color:var(--dim);font-weight:500;font-size:14px\">वसूली · रसीद</span></h1>\n");
        builder.AddMarkupContent(8, "<span class=\"chip\">Record money and clear bills</span>\n<span class=\"sp\"></span>\n");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "tbtn tbtn-text");
        builder.AddAttribute(11, "title", "Start a new receipt (Ctrl+N)");
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewEntry));
        builder.AddContent(13, "+ New receipt");
        builder.CloseElement();
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "tbtn");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        builder.AddMarkupContent(18, "◐");
        builder.CloseElement();
        builder.CloseElement();

        if (_notify is not null)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "notify");
            builder.AddContent(21, _notify);
            builder.CloseElement();
        }
        if (_okMsg is not null)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "notify");
            builder.AddAttribute(24, "style", "background:var(--ok)");
            builder.AddContent(25, _okMsg);
            builder.CloseElement();
        }

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "mibody");

        // Left side: the receipt being entered.
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "miside");
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "miidentity");
        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "type", "button");
        builder.AddAttribute(34, "class", "miback");
        // Only hides the entry pane; the chosen party and any typed values stay as they are.
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _entryOpen = false));
        builder.AddMarkupContent(36, "← List");
        builder.CloseElement();
        builder.OpenElement(38, "div");
        builder.OpenElement(39, "h2");
        builder.AddContent(40, SelectedParty?.Name ?? "Choose a person");
        builder.CloseElement();
        builder.OpenElement(41, "span");
        builder.AddAttribute(42, "class", "mieyebrow");
        // Example: a customer with 2 loaded bills shows "Customer · 2 open bills", and with 1 bill
        // shows "1 open bill".
        var eyebrow = SelectedParty is not { } current
            ? ""
            : IsSupplierReceipt
                ? "Supplier · money received on account"
                : $"{PartyRole(current)} · {_bills.Count} open bill{(_bills.Count == 1 ? "" : "s")}";
        builder.AddContent(43, eyebrow);
        builder.CloseElement();
        builder.CloseElement();
        if (SelectedParty is not null && !IsSupplierReceipt)
        {
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "mipersondue");
            builder.OpenElement(46, "strong");
            // Sum of the balances of the loaded bills only, which is the amount Full due fills in.
            builder.AddContent(47, Money(_bills.Sum(b => b.Row.Balance)));
            builder.CloseElement();
            builder.AddMarkupContent(48, "<small>still to collect</small>");
            builder.CloseElement();
        }
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "midate field");
        builder.AddMarkupContent(51, "<label>Date</label>\n");
        builder.OpenComponent<DateBox>(52);
        builder.AddComponentParameter(53, "Value", _date.ToString("yyyy-MM-dd"));
        // When the text cannot be parsed as a date, the previous date is kept and only the dirty
        // flag is refreshed.
        builder.AddComponentParameter(54, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            if (DateTime.TryParse(e.Value?.ToString(), out var picked)) _date = picked;
            SyncDirty();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "mientrybody");
        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "field");
        builder.AddMarkupContent(60, "<label>Received now <span class=\"req\">*</span></label>\n");
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "miamountline");
        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "miamountfield");
        builder.AddMarkupContent(65, "<span aria-hidden=\"true\">₹</span>");
        builder.OpenElement(66, "input");
        builder.AddAttribute(67, "id", "moneyInAmount");
        builder.AddAttribute(68, "class", "amt");
        builder.AddAttribute(69, "inputmode", "decimal");
        builder.AddAttribute(70, "data-min", "0");
        builder.AddAttribute(71, "data-decimals", "2");
        // AmountInput shows plain digits while the box has focus and grouped two-decimal text
        // otherwise, so editing is not disturbed by commas.
        builder.AddAttribute(72, "value", AmountInput);
        builder.AddAttribute(73, "placeholder", "0.00");
        builder.AddAttribute(74, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => _amountFocused = true));
        builder.AddAttribute(75, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => _amountFocused = false));
        // Each keystroke parses the whole box; text that does not parse counts as 0, which also
        // clears the bill split.
        builder.AddAttribute(76, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => AmountChanged(Dec(e))));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(77, "button");
        builder.AddAttribute(78, "type", "button");
        builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FillFullDue));
        // With no bills there is nothing to fill, so the button stays off for supplier receipts
        // and parties with nothing due.
        builder.AddAttribute(80, "disabled", SelectedParty is null || _bills.Count == 0);
        builder.AddContent(81, "Full due");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "miallocation");
        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "mialloctop");
        builder.AddMarkupContent(87, "<strong>Where it goes</strong>");
        builder.OpenElement(88, "button");
        builder.AddAttribute(89, "type", "button");
        builder.AddAttribute(90, "class", "milink");
        builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showAllocation = !_showAllocation));
        // Manual editing of bill amounts is offered only when there are bills and a positive
        // amount to place on them.
        builder.AddAttribute(92, "disabled", _bills.Count == 0 || _amount <= 0m);
        builder.AddContent(93, _showAllocation ? "Done" : "Change bills");
        builder.CloseElement();
        builder.CloseElement();
        // The split shows only once a party and a positive amount exist; otherwise the placeholder
        // line further down is shown.
        if (_amount > 0m && SelectedParty is { } payer)
        {
            if (IsSupplierReceipt)
            {
                builder.OpenElement(94, "div");
                builder.AddAttribute(95, "class", "miallocline");
                builder.AddContent(96, Money(_amount));
                builder.AddContent(97, " received on ");
                builder.AddContent(98, payer.Name);
                builder.AddMarkupContent(99, "'s supplier account · no sales bill or customer advance.");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(100, "div");
                builder.AddAttribute(101, "class", "miallocvalues");
                builder.OpenElement(102, "div");
                builder.AddMarkupContent(103, "<span>On bills</span>");
                builder.OpenElement(104, "strong");
                builder.AddContent(105, Money(Allocated));
                builder.CloseElement();
                builder.CloseElement();
                // Differences under half a paisa are treated as zero so decimal rounding does not
                // show a stray advance.
                if (OnAccount > 0.005m)
                {
                    builder.OpenElement(106, "div");
                    builder.AddAttribute(107, "class", "miadvance");
                    builder.AddMarkupContent(108, "<span>ADVANCE</span>");
                    builder.OpenElement(109, "strong");
                    builder.AddContent(110, Money(OnAccount));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.OpenElement(112, "div");
                builder.AddAttribute(113, "class", "miallocline");
                builder.AddContent(114, AllocationLine);
                builder.AddContent(115, " · ");
                builder.AddContent(116, RemainingBillsText);
                builder.CloseElement();
            }
            // Over compares the bill total with the received amount; Save refuses while it is
            // true.
            if (Over)
                builder.AddMarkupContent(117, "<div class=\"miadvance bad\">Matched more than received. Change the bill amounts.</div>");
            if (_showAllocation)
            {
                builder.OpenElement(118, "div");
                builder.AddAttribute(119, "class", "miallocedit");
                // Each input's handler captures its own Alloc row, so a change updates that bill
                // only.
                foreach (var b in _bills)
                {
                    builder.OpenElement(120, "label");
                    builder.OpenElement(121, "span");
                    builder.OpenElement(122, "strong");
                    builder.AddContent(123, b.Row.Number);
                    builder.CloseElement();
                    builder.OpenElement(124, "small");
                    builder.AddContent(125, b.Row.Date.ToString("dd MMM yyyy"));
                    builder.AddContent(126, " · due ");
                    builder.AddContent(127, Money(b.Row.Balance));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(129, "input");
                    builder.AddAttribute(130, "aria-label", "Amount for " + b.Row.Number);
                    builder.AddAttribute(131, "inputmode", "decimal");
                    builder.AddAttribute(132, "data-min", "0");
                    builder.AddAttribute(133, "data-decimals", "2");
                    builder.AddAttribute(134, "value", Num(b.Amt));
                    builder.AddAttribute(135, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => _editingCell = true));
                    builder.AddAttribute(136, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => _editingCell = false));
                    // ChangeAllocation clamps the typed value between 0 and that bill's balance
                    // and marks the split as set by hand.
                    builder.AddAttribute(137, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ChangeAllocation(b, e)));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.OpenElement(138, "button");
                builder.AddAttribute(139, "type", "button");
                builder.AddAttribute(140, "class", "milink");
                builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AutoFifo));
                builder.AddContent(142, "Use automatic split instead");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(143, "button");
            builder.AddAttribute(144, "type", "button");
            builder.AddAttribute(145, "class", "milink");
            builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AdvanceOnly));
            builder.AddAttribute(147, "disabled", _bills.Count == 0);
            builder.AddContent(148, "Advance only");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(149, "<div class=\"miallocline\">Enter an amount to see its bill split.</div>");
        }
        builder.CloseElement();

        builder.OpenElement(151, "div");
        builder.AddAttribute(152, "class", "mipaymethod");
        builder.OpenElement(153, "div");
        builder.AddAttribute(154, "class", "field");
        builder.AddMarkupContent(155, "<label>Received by</label>\n");
        builder.OpenElement(156, "div");
        builder.AddAttribute(157, "class", "modeseg");
        foreach (var m in Modes)
        {
            builder.OpenElement(158, "button");
            // In split mode no single mode button is highlighted, since the money came in more
            // than one way.
            builder.AddAttribute(159, "class", !_splitMode && _mode == m.Val ? "on" : "");
            builder.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(m.Val)));
            builder.AddContent(161, m.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(163, "button");
        builder.AddAttribute(164, "class", "splitlink " + (_splitMode ? "on" : ""));
        builder.AddAttribute(165, "disabled", _amount <= 0m);
        builder.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSplit));
        builder.AddContent(167, "Split payment ");
        builder.AddMarkupContent(168, "<kbd>Ctrl+Shift+M</kbd>");
        builder.CloseElement();
        if (_splitMode)
        {
            builder.OpenElement(169, "small");
            builder.AddAttribute(170, "class", "splitcaption");
            builder.AddContent(171, SplitCaption);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(173, "div");
        builder.AddAttribute(174, "class", "field");
        builder.AddMarkupContent(175, "<label>Received into <span class=\"req\">*</span></label>");
        // With exactly one valid account for the mode, and it already chosen, a plain note
        // replaces the dropdown.
        if (!_splitMode && AccountsForMode.Count() == 1 && _bankId > 0)
        {
            builder.OpenElement(176, "div");
            builder.AddAttribute(177, "class", "miaccountnote");
            builder.AddAttribute(178, "id", "moneyInBank");
            builder.AddContent(179, PaymentRoute);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(180, "select");
            builder.AddAttribute(181, "id", "moneyInBank");
            builder.AddAttribute(182, "value", _bankId);
            // In split mode the accounts come from _splitParts, so the single-account dropdown is
            // locked.
            builder.AddAttribute(183, "disabled", _splitMode);
            builder.AddAttribute(184, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, BankChanged));
            // The placeholder option exists only while no account is chosen, so the select always
            // has a matching value.
            if (_bankId == 0)
            {
                builder.OpenElement(185, "option");
                builder.AddAttribute(186, "value", "0");
                builder.AddContent(187, "Choose account");
                builder.CloseElement();
            }
            foreach (var ledger in AccountsForMode)
            {
                builder.OpenElement(188, "option");
                builder.AddAttribute(189, "value", ledger.Id);
                builder.AddContent(190, ledger.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // Warns when a cheque or bank-transfer receipt has no bank account at all to go into.
        if (NoBankForMode)
        {
            builder.OpenElement(191, "span");
            builder.AddAttribute(192, "class", "hint");
            builder.AddAttribute(193, "style", "color:var(--warn)");
            builder.AddContent(194, NoBankText);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The reference box is hidden for cash, and SetMode and BankChanged clear _ref whenever
        // the mode becomes cash.
        if (_mode != PaymentMode.Cash)
        {
            builder.OpenElement(195, "div");
            builder.AddAttribute(196, "class", "field");
            builder.OpenElement(197, "label");
            builder.AddContent(198, ReferenceLabel);
            builder.CloseElement();
            builder.OpenElement(200, "input");
            builder.AddAttribute(201, "value", _ref);
            builder.AddAttribute(202, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                _ref = e.Value?.ToString();
                SyncDirty();
            }));
            builder.AddAttribute(203, "placeholder", ReferenceHint);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(204, "div");
        builder.AddAttribute(205, "class", "field");
        builder.AddMarkupContent(206, "<label>Note (optional)</label>\n");
        builder.OpenElement(207, "input");
        builder.AddAttribute(208, "value", _narration);
        builder.AddAttribute(209, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _narration = e.Value?.ToString();
            SyncDirty();
        }));
        builder.AddAttribute(210, "placeholder", "What was this money for?");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(212, "div");
        builder.AddAttribute(213, "class", "miproof");
        builder.OpenElement(214, "button");
        builder.AddAttribute(215, "type", "button");
        builder.AddAttribute(216, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickProof));
        builder.AddContent(217, "+ Attach proof");
        builder.CloseElement();
        if (_proofFile is not null)
        {
            builder.OpenElement(218, "span");
            builder.AddAttribute(219, "title", Path.GetFileName(_proofFile));
            builder.AddContent(220, Path.GetFileName(_proofFile));
            builder.CloseElement();
            builder.OpenElement(222, "button");
            builder.AddAttribute(223, "type", "button");
            builder.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveProof));
            builder.AddAttribute(225, "aria-label", "Remove selected proof");
            builder.AddContent(226, "Remove");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(228, "div");
        builder.AddAttribute(229, "class", "misummary");
        // One-line summary of what Save will record, built from the same figures Save uses.
        builder.AddContent(230, SavePreview);
        builder.CloseElement();

        builder.OpenElement(232, "div");
        builder.AddAttribute(233, "class", "mientryactions");
        builder.AddMarkupContent(234, "<small class=\"mikeyhint\">Ctrl+S to save · Ctrl+P to print</small>\n");
        builder.OpenElement(235, "button");
        builder.AddAttribute(236, "type", "button");
        builder.AddAttribute(237, "class", "miprint");
        builder.AddAttribute(238, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Save(true)));
        // Both save buttons follow CanSave; Save also repeats its own checks for the keyboard
        // shortcuts.
        builder.AddAttribute(239, "disabled", !CanSave);
        builder.AddContent(240, "Save & Print");
        builder.CloseElement();
        builder.OpenElement(242, "button");
        builder.AddAttribute(243, "type", "button");
        builder.AddAttribute(244, "class", "miprimary");
        builder.AddAttribute(245, "id", "moneyInSave");
        builder.AddAttribute(246, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Save(false)));
        builder.AddAttribute(247, "disabled", !CanSave);
        builder.AddContent(248, CanSave ? "Receive " + Money(_amount) : "Save money received");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Right side: people to collect from and the chosen person's bills.
        builder.OpenElement(250, "div");
        builder.AddAttribute(251, "class", "mimain");
        builder.OpenElement(252, "div");
        builder.AddAttribute(253, "class", "miparties");
        builder.OpenElement(254, "div");
        builder.AddAttribute(255, "class", "miparties-title");
        builder.AddMarkupContent(256, "<strong>To collect</strong>");
        builder.OpenElement(257, "span");
        builder.OpenElement(258, "strong");
        // The total counts every ledger with open bills, not just the parties shown, and the count
        // includes only ledgers with more than half a paisa due.
        builder.AddContent(259, Money(_receivable.Values.Sum()));
        builder.CloseElement();
        builder.OpenElement(260, "small");
        builder.AddContent(261, Plural.People(_receivable.Count(x => x.Value > 0.005m)));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(263, "<label for=\"moneyInParty\">Customer</label>\n");
        builder.OpenElement(264, "input");
        builder.AddAttribute(265, "id", "moneyInParty");
        // Exposes the chosen party id on the element for script code on the page.
        builder.AddAttribute(266, "data-selected-id", _partyId);
        builder.AddAttribute(267, "placeholder", "Search person or open bill");
        builder.AddAttribute(268, "autocomplete", "off");
        builder.AddAttribute(269, "value", _partyQuery);
        builder.AddAttribute(270, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SearchPartyAsync));
        builder.AddAttribute(271, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () =>
        {
            _partyFocused = true;
            MatchParty();
        }));
        builder.AddAttribute(272, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnPartyBlur));
        builder.AddAttribute(273, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, PartySearchKey));
        // Stops keydown from bubbling to the root; PartySearchKey calls OnKey itself, so each key
        // is handled once and with _partyFocused set.
        builder.AddEventStopPropagationAttribute(274, "onkeydown", true);
        builder.CloseElement();

        builder.OpenElement(276, "div");
        builder.AddAttribute(277, "class", "mifilters");
        builder.OpenElement(278, "button");
        builder.AddAttribute(279, "type", "button");
        builder.AddAttribute(280, "class", _partyFilter == "all" ? "on" : "");
        builder.AddAttribute(281, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPartyFilter("all")));
        builder.AddContent(282, "All");
        builder.CloseElement();
        builder.OpenElement(284, "button");
        builder.AddAttribute(285, "type", "button");
        builder.AddAttribute(286, "class", _partyFilter == "customer" ? "on" : "");
        builder.AddAttribute(287, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPartyFilter("customer")));
        builder.AddContent(288, "Customers");
        builder.CloseElement();
        builder.OpenElement(290, "button");
        builder.AddAttribute(291, "type", "button");
        builder.AddAttribute(292, "class", _partyFilter == "supplier" ? "on" : "");
        builder.AddAttribute(293, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPartyFilter("supplier")));
        builder.AddContent(294, "Suppliers");
        builder.CloseElement();
        builder.CloseElement();

        // While a search runs only the searching hint shows, so "no match" does not flash before
        // results arrive.
        if (_partySearching)
            builder.AddMarkupContent(295, "<div class=\"mihint\" role=\"status\">Searching people…</div>");
        else if ((_partyFocused || _partyQuery.Trim().Length > 0) && _partyMatches.Count == 0)
            builder.AddMarkupContent(296, "<div class=\"mihint\">No matching person or bill</div>");
        builder.AddMarkupContent(297, "<div class=\"mipartyhead\"><span>Person</span><span>Open bills</span><span>To collect</span></div>\n");

        builder.OpenElement(298, "div");
        builder.AddAttribute(299, "class", "mipartylist");
        foreach (var p in _partyMatches)
        {
            // Parties with nothing due still appear and are labelled as able to take an advance.
            var due = ReceivableOf(p);
            var billCount = _openBills.Count(b => b.LedgerId == p.LedgerId);
            builder.OpenElement(300, "button");
            builder.AddAttribute(301, "type", "button");
            builder.AddAttribute(302, "class", "miperson " + (p.Id == _partyId ? "selected" : ""));
            builder.AddAttribute(303, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectParty(p, true)));
            builder.OpenElement(304, "span");
            builder.OpenElement(305, "strong");
            builder.AddContent(306, p.Name);
            builder.CloseElement();
            builder.OpenElement(307, "small");
            builder.AddContent(308, PartyRole(p));
            builder.AddContent(309, _openBills.Any(b => b.LedgerId == p.LedgerId && b.IsOverdue) ? " · overdue" : "");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(311, "span");
            builder.AddContent(312, billCount);
            builder.AddContent(313, " ");
            builder.AddContent(314, billCount == 1 ? "bill" : "bills");
            builder.CloseElement();
            builder.OpenElement(316, "span");
            builder.OpenElement(317, "strong");
            builder.AddContent(318, due > 0.005m ? Money(due) : "—");
            builder.CloseElement();
            builder.OpenElement(319, "small");
            builder.AddContent(320, due > 0.005m ? "to collect" : "advance possible");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Shown only when the unfiltered, unpaid-only list comes out empty with no search typed.
        if (_partyMatches.Count == 0 && _partyQuery.Length == 0)
            builder.AddMarkupContent(321, "<div class=\"mihint\">No unpaid sales bills. Search a person to record money on account.</div>");
        if (_partyFilter != "supplier")
        {
            builder.OpenElement(322, "button");
            builder.AddAttribute(323, "type", "button");
            builder.AddAttribute(324, "class", "miallpeople");
            builder.AddAttribute(325, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAllParties));
            builder.AddContent(326, _showAllParties ? "Show unpaid only" : "Show all people");
            builder.CloseElement();
        }
        // 60 is the cap MatchParty applies, so a full list of exactly 60 may have been cut short.
        if (_partyMatches.Count == 60 || _partyQuery.Length == 0 && _moreParties)
            builder.AddMarkupContent(327, "<div class=\"mihint\">This list may show only the first matches. Search a person or open bill to find the rest.</div>");
        builder.CloseElement();

        if (SelectedParty is { } selected)
        {
            builder.OpenElement(328, "div");
            builder.AddAttribute(329, "class", "micontext");
            builder.OpenElement(330, "div");
            builder.AddAttribute(331, "class", "mitabs");
            builder.OpenElement(332, "strong");
            builder.AddContent(333, selected.Name);
            builder.CloseElement();
            builder.OpenElement(335, "button");
            builder.AddAttribute(336, "type", "button");
            builder.AddAttribute(337, "class", _contextTab == "bills" ? "on" : "");
            builder.AddAttribute(338, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowBills));
            builder.AddContent(339, "Bills (");
            builder.AddContent(340, _bills.Count);
            builder.AddContent(341, ")");
            builder.CloseElement();
            builder.OpenElement(343, "button");
            builder.AddAttribute(344, "type", "button");
            builder.AddAttribute(345, "class", _contextTab == "history" ? "on" : "");
            builder.AddAttribute(346, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowHistory));
            builder.AddContent(347, "Money history");
            builder.CloseElement();
            builder.CloseElement();

            // The history tab shows both money in and money out for the party's ledger, newest
            // first as returned by RecentMoneyBoth.
            if (_contextTab == "history")
            {
                builder.AddMarkupContent(348, "<div class=\"mihint\">Receipts and payments are shown here. Money taken while making a bill is in that bill's details.</div>");
                if (_history.Count == 0)
                    builder.AddMarkupContent(349, "<div class=\"mihint\">No money entries for this person.</div>");
                foreach (var row in _history)
                {
                    builder.OpenElement(350, "div");
                    builder.AddAttribute(351, "class", "mihistory");
                    builder.OpenElement(352, "div");
                    builder.OpenElement(353, "strong");
                    builder.AddContent(354, row.Outgoing ? "Money Out" : "Money In");
                    builder.AddContent(355, " · ");
                    builder.AddContent(356, row.Number);
                    builder.CloseElement();
                    builder.AddContent(357, " · ");
                    builder.AddContent(358, row.Date.ToString("dd MMM yyyy"));
                    builder.CloseElement();
                    builder.OpenElement(359, "strong");
                    builder.AddContent(360, Money(row.Amount));
                    builder.CloseElement();
                    builder.OpenElement(361, "small");
                    builder.AddContent(362, row.AccountAndMode);
                    builder.AddContent(363, " ");
                    builder.AddContent(364, !string.IsNullOrWhiteSpace(row.BillNumbers) ? "· for " + row.BillNumbers : "");
                    builder.AddContent(365, " ");
                    builder.AddContent(366, !string.IsNullOrWhiteSpace(row.Reference) ? "· Ref " + row.Reference : "");
                    // Rows that already have proof open it; others offer to attach proof to that
                    // saved voucher.
                    if (row.ProofAttachmentId is { } proofId)
                    {
                        builder.OpenElement(367, "button");
                        builder.AddAttribute(368, "type", "button");
                        builder.AddAttribute(369, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenProof(proofId)));
                        builder.AddContent(370, "Open proof");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(371, "button");
                        builder.AddAttribute(372, "type", "button");
                        builder.AddAttribute(373, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AttachProofToVoucher(row)));
                        builder.AddContent(374, "Attach proof");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    if (!string.IsNullOrWhiteSpace(row.Narration))
                    {
                        builder.OpenElement(375, "small");
                        builder.AddContent(376, row.Narration);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                // A full page suggests older rows exist; once 500 rows are loaded the button stays
                // disabled.
                if (_history.Count == _historyTake)
                {
                    builder.OpenElement(377, "button");
                    builder.AddAttribute(378, "type", "button");
                    builder.AddAttribute(379, "class", "miallpeople");
                    builder.AddAttribute(380, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowOlderMoney));
                    builder.AddAttribute(381, "disabled", _historyTake >= 500);
                    builder.AddContent(382, _historyTake >= 500 ? "Showing the latest 500 entries" : "Show older money entries");
                    builder.CloseElement();
                }
            }
            else
            {
                if (_bills.Count == 0)
                    builder.AddMarkupContent(383, "<div class=\"mihint\">No open bills. You can still record an advance.</div>");
                foreach (var b in _bills)
                {
                    // Only one bill can be expanded at a time; ToggleBill closes it when clicked
                    // again.
                    var expanded = _detailBillId == b.Row.InvoiceId;
                    builder.OpenElement(384, "button");
                    builder.AddAttribute(385, "type", "button");
                    builder.AddAttribute(386, "class", "micontextbill");
                    builder.AddAttribute(387, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleBill(b.Row)));
                    builder.AddAttribute(388, "aria-expanded", expanded ? "true" : "false");
                    builder.OpenElement(389, "span");
                    builder.OpenElement(390, "strong");
                    builder.AddContent(391, b.Row.Number);
                    builder.CloseElement();
                    builder.OpenElement(392, "small");
                    builder.AddContent(393, b.Row.Date.ToString("dd MMM yyyy"));
                    builder.AddContent(394, " · total ");
                    builder.AddContent(395, Money(b.Row.Total));
                    builder.AddContent(396, " · paid ");
                    builder.AddContent(397, Money(b.Row.Paid));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(399, "strong");
                    builder.AddContent(400, Money(b.Row.Balance));
                    builder.AddContent(401, " due");
                    builder.CloseElement();
                    builder.AddMarkupContent(402, "<span>⌄</span>");
                    builder.CloseElement();

                    // Details render only after ViewBill has loaded them, so a failed load just
                    // leaves the bill closed.
                    if (expanded && _billDetail is { } detail)
                    {
                        builder.OpenElement(403, "div");
                        builder.AddAttribute(404, "class", "micontextdetail");
                        // A bill already fully paid offers no receive button.
                        if (b.Row.Balance > 0m)
                        {
                            builder.OpenElement(405, "div");
                            builder.AddAttribute(406, "class", "mibillaction");
                            builder.OpenElement(407, "button");
                            builder.AddAttribute(408, "type", "button");
                            builder.AddAttribute(409, "class", "miprimary");
                            builder.AddAttribute(410, "id", "moneyInReceiveBill");
                            builder.AddAttribute(411, "disabled", _saving);
                            // Pins the amount to this one bill and sets the amount to its balance
                            // through AmountChanged.
                            builder.AddAttribute(412, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnlyThisBill(b)));
                            builder.AddContent(413, "Receive ");
                            builder.AddContent(414, Money(b.Row.Balance));
                            builder.AddContent(415, " for this bill");
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        foreach (var section in detail.Sections)
                        {
                            builder.OpenElement(416, "div");
                            builder.AddAttribute(417, "class", "midetailsection");
                            if (section.Title is not null)
                            {
                                builder.OpenElement(418, "strong");
                                builder.AddContent(419, section.Title);
                                builder.CloseElement();
                            }
                            foreach (var item in section.Items)
                            {
                                builder.OpenElement(420, "div");
                                builder.AddAttribute(421, "class", "midetailline");
                                builder.OpenElement(422, "span");
                                builder.AddContent(423, item.Name);
                                builder.AddContent(424, " ");
                                builder.OpenElement(425, "small");
                                builder.AddContent(426, item.Quantity);
                                builder.AddContent(427, " ");
                                builder.AddContent(428, item.Rate);
                                builder.AddContent(429, " ");
                                builder.AddContent(430, item.Discount);
                                builder.AddContent(431, " ");
                                builder.AddContent(432, item.Gst);
                                builder.CloseElement();
                                builder.CloseElement();
                                builder.OpenElement(433, "strong");
                                builder.AddContent(434, item.Amount);
                                builder.CloseElement();
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                        }
                        // Totals, money lines and history lines share one label and value layout
                        // and appear in that order.
                        foreach (var line in detail.Totals.Concat(detail.Money).Concat(detail.History))
                        {
                            builder.OpenElement(435, "div");
                            builder.AddAttribute(436, "class", "midetailline " + (line.Strong ? "strong" : ""));
                            builder.OpenElement(437, "span");
                            builder.AddContent(438, line.Label);
                            builder.CloseElement();
                            builder.OpenElement(439, "strong");
                            builder.AddContent(440, line.Value);
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                }
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The split editor opens with the current amount and the saved parts; ApplySplit or
        // CloseSplit hides it again.
        if (_showSplit)
        {
            builder.OpenComponent<AccountSplitPaymentEditor>(441);
            builder.AddComponentParameter(442, "Total", _amount);
            builder.AddComponentParameter(443, "Ledgers", (IReadOnlyList<Ledger>)_banks);
            builder.AddComponentParameter(444, "InitialParts", (IReadOnlyList<AccountPaymentPartInput>)_splitParts);
            builder.AddComponentParameter(445, "TotalCaption", "Amount received · मिली रकम");
            builder.AddComponentParameter(446, "OnApply", EventCallback.Factory.Create<List<AccountPaymentPartInput>>(this, ApplySplit));
            builder.AddComponentParameter(447, "OnCancel", EventCallback.Factory.Create(this, CloseSplit));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Order matters: shortcuts must exist before keys arrive, and parties, bills and accounts must
    /// be loaded before a preset or a default party can be chosen.
    /// </summary>
    protected override void OnInitialized()
    {
        BuildShortcuts();
        LoadReferenceData();
        MatchParty();
        ApplyInitialMoneyEntry();
        // When no preset chose a party, the top party is selected without opening the entry pane
        // or counting as a user choice, so the form is not marked unsaved.
        if (_partyId == 0 && _partyMatches.Count > 0)
        {
            var notice = _notify;
            SelectParty(_partyMatches[0], openEntry: false);
            _entryOpen = false;
            _notify ??= notice;
        }
    }

    /// <summary>
    /// Fills the form from an entry passed in by the host, matching the party by ledger id; an
    /// unknown ledger leaves the form empty with a notice.
    /// </summary>
    private void ApplyInitialMoneyEntry()
    {
        if (Host?.InitialMoneyEntry is not { } preset) return;
        var party = _parties.FirstOrDefault(p => p.LedgerId == preset.LedgerId);
        if (party is null)
        {
            _notify = "The selected customer is no longer available. · चुना हुआ ग्राहक उपलब्ध नहीं है।";
            return;
        }
        // SelectParty clears any amount when the party changes, so the suggested amount is applied
        // only afterwards.
        SelectParty(party);
        // SuggestedAmount is nullable; a null value makes the comparison false and leaves the
        // amount at 0.
        if (preset.SuggestedAmount > 0m) _amount = preset.SuggestedAmount.Value;
        // Example: amount 5000 against a named bill with 3000 due puts 3000 on that bill, 0 on the
        // others, and leaves 2000 as advance; the split is marked as set by hand so later amount
        // edits keep it.
        if (preset.InvoiceId is { } invoiceId && _bills.Any(b => b.Row.InvoiceId == invoiceId))
        {
            foreach (var bill in _bills) bill.Amt = 0m;
            var line = _bills.First(b => b.Row.InvoiceId == invoiceId);
            line.Amt = Math.Min(_amount, line.Row.Balance);
            _allocDirty = true;
        }
        else AutoFifo();
        _notify = "Customer and bill are filled. Review the amount, then save. · ग्राहक, बिल और रकम जाँचकर सेव करें।";
    }

    /// <summary>
    /// Focusing the root on the first render lets the shortcuts work before the user clicks
    /// anything.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (first) await _root.FocusAsync();
    }

    /// <summary>
    /// Recomputed on every access. Cash mode offers only cash accounts. UPI and Card each offer
    /// their named collection ledger plus the bank accounts. Cheque, Bank and Split offer bank
    /// accounts only.
    /// </summary>
    private IEnumerable<Ledger> AccountsForMode => _banks.Where(l => _mode switch
    {
        PaymentMode.Cash => VoucherService.IsCashAccount(l),
        PaymentMode.Upi => l.Name == "UPI Collection · यूपीआई" || VoucherService.IsBankAccount(l),
        PaymentMode.Card => l.Name == "Card Collection · कार्ड" || VoucherService.IsBankAccount(l),
        _ => VoucherService.IsBankAccount(l)
    });
    /// <summary>
    /// Example: two parts give something like "Cash ₹500.00 + HDFC ₹1,500.00"; an unknown ledger id
    /// shows the part's mode name instead.
    /// </summary>
    private string SplitCaption => string.Join(" + ", _splitParts.Select(PartCaption));
    /// <summary>
    /// A party picked automatically does not count; any typed value, a non-cash mode, proof, a
    /// hand-set split or split mode does.
    /// </summary>
    private bool HasUnsavedChanges => _partyChosenByUser || _amount > 0m || _mode != PaymentMode.Cash
        || !string.IsNullOrWhiteSpace(_ref) || !string.IsNullOrWhiteSpace(_narration)
        || _proofFile is not null || _allocDirty || _splitMode;

    /// <summary>
    /// The host returns a file path or null; null, or no host at all, leaves the current proof
    /// unchanged.
    /// </summary>
    private void PickProof()
    {
        var picked = Host?.PickMoneyProof?.Invoke();
        if (picked is null)
            return;
        _proofFile = picked;
        SyncDirty();
    }

    private void RemoveProof()
    {
        _proofFile = null;
        SyncDirty();
    }

    /// <summary>
    /// Only failures are reported; a successful open changes nothing on screen.
    /// </summary>
    private async Task OpenProof(int id)
    {
        var opened = await Documents.OpenAsync(id);
        if (!opened.Success)
            _notify = opened.Error;
    }

    /// <summary>
    /// Picks a file and attaches it to a voucher that is already saved, as a payment or receipt
    /// according to the row, then reloads the history with the same row count so the row shows its
    /// proof.
    /// </summary>
    private void AttachProofToVoucher(MoneyVoucherHistoryRow row)
    {
        var picked = Host?.PickMoneyProof?.Invoke();
        if (picked is null)
            return;
        var result = row.Outgoing
            ? Documents.AddToPayment(row.VoucherId, picked)
            : Documents.AddToReceipt(row.VoucherId, picked);
        if (!result.Success)
        {
            _notify = "Proof was not attached: " + result.Error;
            return;
        }

        _notify = "Proof attached to " + row.Number + ".";
        if (SelectedParty is { LedgerId: > 0 } selected)
            _history = Context.RecentMoneyBoth(selected.LedgerId, _historyTake);
    }

    /// <summary>
    /// Busy blocks every shortcut while a save runs. The condition lambdas gate the matching
    /// actions, so auto-match needs bills and an amount, and save needs a party and an amount. Save
    /// still checks the account and the split itself.
    /// </summary>
    private void BuildShortcuts()
    {
        _shortcuts.Busy = () => _saving;
        _shortcuts.Add("F", true, "Customer · ग्राहक", () => JS.InvokeVoidAsync("dalrovioFocus", "moneyInParty").AsTask()).Alias("F2");
        _shortcuts.Add("M", true, "Pay mode", async () => CycleMode()).Alias("F4");
        _shortcuts.Add("A", true, "Auto-match", async () => AutoFifo(), "⚡", false, () => _bills.Count > 0 && _amount > 0m, null, false, true);
        _shortcuts.Add("M", true, "Split payment", async () => OpenSplit(), "₹", false, () => _amount > 0m, null, false, true);
        _shortcuts.Add("S", true, "Save", async () => Save(print: false), "💾", true, () => _partyId > 0 && _amount > 0m, null, false, false).Alias("F9");
        _shortcuts.Add("P", true, "Save & Print", async () => Save(print: true), "🖨", enabled: () => _partyId > 0 && _amount > 0m);
        _shortcuts.Add("N", true, "New", NewEntry, "＋");
    }

    private void ShortcutInvoked() { }

    /// <summary>
    /// Shortcuts get the key first; a key they handle goes no further.
    /// </summary>
    private async Task OnKey(KeyboardEventArgs e)
    {
        if (await _shortcuts.HandleAsync(e))
        {
            return;
        }
        // While the party search has focus, arrows move the highlight, Enter picks it and Escape
        // restores the chosen party's name and closes the list. Every other key is ignored.
        if (_partyFocused)
        {
            switch (e.Key)
            {
                // Example: with 3 matches and row 2 highlighted, ArrowDown stays on 2; with no
                // matches it becomes -1, and Enter then does nothing.
                case "ArrowDown": _partySel = Math.Min(_partyMatches.Count - 1, _partySel + 1); break;
                case "ArrowUp": _partySel = Math.Max(0, _partySel - 1); break;
                case "Enter": if (_partySel >= 0 && _partySel < _partyMatches.Count) SelectParty(_partyMatches[_partySel], true); break;
                case "Escape": _partyQuery = SelectedParty?.Name ?? ""; _partyMatches = new(); _partySel = -1; break;
            }
            return;
        }
        // cell editing owns its own keys
        if (_editingCell) return;
        switch (e.Key)
        {
            // Clamped to the bill rows; with no bills ArrowDown sets -1, and ArrowUp brings it
            // back to 0.
            case "ArrowDown": _cur = Math.Min(_bills.Count - 1, _cur + 1); break;
            case "ArrowUp": _cur = Math.Max(0, _cur - 1); break;
        }
    }

    /// <summary>
    /// Sets the focus flag first, because the key may arrive before onfocus has been handled.
    /// </summary>
    private async Task PartySearchKey(KeyboardEventArgs e)
    {
        _partyFocused = true;
        await OnKey(e);
    }

    /// <summary>
    /// Wraps around, so Card steps to Cash. When the mode is Split, which is not in Modes,
    /// FindIndex returns -1 and the next mode is Cash.
    /// </summary>
    private void CycleMode()
    {
        var i = Array.FindIndex(Modes, m => m.Val == _mode);
        SetMode(Modes[(i + 1) % Modes.Length].Val);
    }

    private void SetMode(PaymentMode mode)
    {
        _mode = mode;
        // Cash has no reference (Tally asks none) — and must never inherit a
        // stale UPI/cheque reference left over from an earlier Tab/Shift+Tab.
        if (_mode == PaymentMode.Cash) _ref = null;

        // Changing receipt mode should change the account, but an explicit
        // account choice must survive moving away from a mode and back again.
        var preferredName = _mode switch
        {
            PaymentMode.Cash => "Cash",
            PaymentMode.Upi => "UPI Collection · यूपीआई",
            PaymentMode.Card => "Card Collection · कार्ड",
            _ => null
        };
        // Account choice runs in order: the user's last pick for this mode if still valid, then
        // the mode's named ledger, then a bank account for bank modes, and finally the only valid
        // account or none.
        if (_lastExplicitAccount.TryGetValue(mode, out var chosen) && AccountsForMode.Any(account => account.Id == chosen))
            _bankId = chosen;
        else if (preferredName is not null && _banks.FirstOrDefault(x => x.Name == preferredName) is { } preferred)
            _bankId = preferred.Id;
        else if (VoucherService.IsBankMode(_mode))
            _bankId = VoucherService.BankAccountFor(_banks, _bankId);
        else if (!AccountsForMode.Any(l => l.Id == _bankId))
            _bankId = AccountsForMode.Count() == 1 ? AccountsForMode.First().Id : 0;
        // A new mode always drops any split, since the parts carry their own modes.
        _splitMode = false;
        _splitParts.Clear();
        SyncDirty();
    }

    /// <summary>
    /// Hidden in split mode, where the accounts come from the parts instead.
    /// </summary>
    private bool NoBankForMode
        => !_splitMode && VoucherService.IsBankMode(_mode) && !_banks.Any(VoucherService.IsBankAccount);

    /// <summary>
    /// The first time, the editor is seeded with one part that puts the whole amount in the current
    /// account and mode; later openings show the parts already applied.
    /// </summary>
    private void OpenSplit()
    {
        if (_amount <= 0m)
        {
            _notify = "Enter the amount received before splitting it.";
            return;
        }
        if (_splitParts.Count == 0 && _bankId > 0)
            _splitParts.Add(new() { LedgerId = _bankId, PaymentMode = _mode, Amount = _amount });
        _showSplit = true;
    }

    /// <summary>
    /// One part is stored as an ordinary receipt with that part's mode; two or more switch to split
    /// mode with mode Split. In both cases the first part's account becomes _bankId so CanSave sees
    /// an account. An empty list turns split mode off and leaves mode and account as they were.
    /// </summary>
    private Task ApplySplit(List<AccountPaymentPartInput> parts)
    {
        _splitParts.Clear();
        _splitParts.AddRange(parts);
        _splitMode = parts.Count > 1;
        if (parts.Count > 0)
        {
            _bankId = parts[0].LedgerId;
            _mode = parts.Count == 1 ? parts[0].PaymentMode : PaymentMode.Other;
        }
        _showSplit = false;
        SyncDirty();
        return Task.CompletedTask;
    }

    private Task CloseSplit()
    {
        _showSplit = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// An unparseable value sets no account.
    /// </summary>
    private void BankChanged(ChangeEventArgs e)
    {
        _bankId = int.TryParse(e.Value?.ToString(), out var v) ? v : 0;
        // A cheque/UPI/card receipt cannot go into cash, and a cash receipt must
        // not silently inherit a cheque or UPI reference nobody then sees. Keep
        // them consistent the moment a different account is chosen.
        if (_banks.FirstOrDefault(x => x.Id == _bankId) is { } chosen
            && !(_mode is PaymentMode.Upi or PaymentMode.Card && VoucherService.IsBankAccount(chosen)))
            _mode = VoucherService.ModeForAccount(chosen, _mode);
        if (_mode == PaymentMode.Cash) _ref = null;
        // Stored as the explicit pick for the final mode only when valid for it, so SetMode can
        // restore it later.
        if (_bankId > 0 && AccountsForMode.Any(account => account.Id == _bankId))
            _lastExplicitAccount[_mode] = _bankId;
        SyncDirty();
    }

    /// <summary>
    /// Filters the local list at once, then waits 180 ms and searches the server by name and by
    /// open bill number. Each keystroke cancels the search before it, and results are used only if
    /// the query is still the same when they arrive.
    /// </summary>
    private async Task SearchPartyAsync(ChangeEventArgs e)
    {
        _partyQuery = e.Value?.ToString() ?? string.Empty;
        _partySearchCancellation?.Cancel();
        _partySearchCancellation?.Dispose();
        _partySearchCancellation = null;
        // Clearing old results first means the immediate MatchParty filters only local parties
        // until the new search returns.
        _searchedParties.Clear();
        MatchParty();

        var query = _partyQuery.Trim();
        if (query.Length == 0)
        {
            _partySearching = false;
            return;
        }

        var cancellation = new CancellationTokenSource();
        _partySearchCancellation = cancellation;
        _partySearching = true;
        try
        {
            // A keystroke within 180 ms cancels this delay, so only a pause in typing reaches the
            // database.
            await Task.Delay(180, cancellation.Token);
            // Ledgers with a bill number containing the query are added, so typing a bill number
            // finds its party even when the name does not match.
            var billLedgers = _openBills
                .Where(bill => bill.Number.Contains(query, StringComparison.OrdinalIgnoreCase))
                .Select(bill => bill.LedgerId)
                .Distinct()
                .ToArray();
            // The query runs on the thread pool and the result is handed back through InvokeAsync,
            // because component state may only change on the renderer's context.
            var found = await Task.Run(() => Data
                .Parties(search: query, take: 60)
                .Concat(Context.PartiesByLedgerIds(billLedgers))
                .Where(p => !p.IsSystem)
                .DistinctBy(p => p.Id)
                .ToList(), cancellation.Token);
            await InvokeAsync(() =>
            {
                // A newer keystroke may have cancelled or replaced this search while it ran; its
                // results are then dropped.
                if (cancellation.IsCancellationRequested || _partyQuery.Trim() != query)
                    return;
                _searchedParties = found;
                _partySearching = false;
                MatchParty();
                StateHasChanged();
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors from a search that was already replaced are ignored; otherwise the spinner
            // stops and the error shows.
            await InvokeAsync(() =>
            {
                if (cancellation.IsCancellationRequested) return;
                _partySearching = false;
                _notify = UiErrorReporter.Report(ex, "Could not search people");
                StateHasChanged();
            });
        }
    }

    /// <summary>
    /// With no query, only parties with more than half a paisa due are listed, plus the chosen
    /// party; "show all" and the supplier filter lift that limit. With a query, a party matches by
    /// name, by the server search or by an open bill number. The type filter lets Both through
    /// either way, the list is cut to 60, and the first row is highlighted.
    /// </summary>
    private void MatchParty()
    {
        var q = _partyQuery.Trim();
        var searchSource = q.Length == 0 ? _parties : _parties
            .Concat(_searchedParties)
            .DistinctBy(p => p.Id)
            .ToList();
        var searchedIds = _searchedParties.Select(p => p.Id).ToHashSet();
        var source = q.Length == 0
            ? (_showAllParties || _partyFilter == "supplier"
                    ? searchSource
                    : searchSource.Where(p => ReceivableOf(p) > 0.005m || p.Id == _partyId))
            : searchSource.Where(p =>
                searchedIds.Contains(p.Id)
                || p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || _openBills.Any(b => b.LedgerId == p.LedgerId
                    && b.Number.Contains(q, StringComparison.OrdinalIgnoreCase)));
        _partyMatches = source
            .Where(p => _partyFilter == "all"
                || (_partyFilter == "customer" && p.PartyType is PartyType.Customer or PartyType.Both)
                || (_partyFilter == "supplier" && p.PartyType is PartyType.Supplier or PartyType.Both))
            .Take(60)
            .ToList();
        _partySel = _partyMatches.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Parties with no open bills, or with no ledger, get 0.
    /// </summary>
    private decimal ReceivableOf(Party p) => _receivable.GetValueOrDefault(p.LedgerId);

    private void SetPartyFilter(string filter)
    {
        _partyFilter = filter;
        MatchParty();
    }

    private void ToggleAllParties()
    {
        _showAllParties = !_showAllParties;
        MatchParty();
    }

    private void OnPartyBlur()
    {
        _partyFocused = false;
    }

    /// <summary>
    /// Switching to a different party clears the amount, split, reference, note and proof; a notice
    /// appears only if the user had picked the previous party and typed something. openEntry is
    /// false for automatic picks, which neither open the entry pane nor count as a user choice.
    /// </summary>
    private void SelectParty(Party p, bool openEntry = true)
    {
        if (openEntry) _okMsg = null;
        _partySearchCancellation?.Cancel();
        _partySearching = false;
        // Searched parties are added to the known list, or SelectedParty could not find them.
        if (_parties.All(x => x.Id != p.Id)) _parties.Add(p);
        if (_partyId != p.Id)
        {
            if (_partyChosenByUser && (_amount > 0m || _proofFile is not null || !string.IsNullOrWhiteSpace(_ref) || !string.IsNullOrWhiteSpace(_narration)))
                _notify = "Person changed. Unsaved amount and details were cleared.";
            _amount = 0m; _splitMode = false; _splitParts.Clear(); _ref = null; _narration = null; _proofFile = null;
        }
        _treatAsSupplier = _partyFilter == "supplier" || p.PartyType == PartyType.Supplier;
        if (openEntry) _partyChosenByUser = true;
        _entryOpen = openEntry;
        // The id must be set before PartyChanged, since LoadBills and the history load read
        // SelectedParty.
        _partyId = p.Id;
        _partyQuery = "";
        MatchParty();
        _partyFocused = false;
        PartyChanged();
        SyncDirty();
    }

    public void Dispose()
    {
        _partySearchCancellation?.Cancel();
        _partySearchCancellation?.Dispose();
    }

    private static string PartyRole(Party p) => p.PartyType switch
    {
        PartyType.Supplier => "Supplier",
        PartyType.Both => "Customer & supplier",
        _ => "Customer"
    };

    /// <summary>
    /// Clears the split flag before LoadBills so the new party's bills get a fresh oldest-first
    /// split.
    /// </summary>
    private void PartyChanged()
    {
        _allocDirty = false;
        _billDetail = null;
        _detailBillId = null;
        _showAllocation = false;
        _contextTab = "bills";
        _historyTake = 20;
        LoadBills();
        try
        {
            // Parties without a ledger get an empty history instead of a query.
            _history = SelectedParty is { LedgerId: > 0 } selected ? Context.RecentMoneyBoth(selected.LedgerId, _historyTake) : new();
        }
        catch (Exception ex)
        {
            _history = new();
            _notify = UiErrorReporter.Report(ex, "Could not load recent money");
        }
    }

    /// <summary>
    /// Example: 20 rows become 40 and then 60; from 480 the next step is capped at 500.
    /// </summary>
    private void ShowOlderMoney()
    {
        if (_historyTake >= 500 || SelectedParty is not { LedgerId: > 0 } selected)
            return;
        _historyTake = Math.Min(500, _historyTake + 20);
        try { _history = Context.RecentMoneyBoth(selected.LedgerId, _historyTake); }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not load older money"); }
    }

    private void ViewBill(OutstandingRow bill)
    {
        try { _billDetail = Context.BillDetail(bill, false); _detailBillId = bill.InvoiceId; _contextTab = "bills"; }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not load bill details"); }
    }

    /// <summary>
    /// Clicking the open bill closes it; clicking another bill loads that bill's details instead.
    /// </summary>
    private void ToggleBill(OutstandingRow bill)
    {
        if (_detailBillId == bill.InvoiceId)
        {
            _detailBillId = null;
            _billDetail = null;
            return;
        }
        ViewBill(bill);
    }

    private void ShowBills() => _contextTab = "bills";
    private void ShowHistory() => _contextTab = "history";
    /// <summary>
    /// Invoice the whole amount is pinned to by OnlyThisBill. It survives amount edits until a hand
    /// edit, AutoFifo, AdvanceOnly or a bill reload clears it.
    /// </summary>
    private int? _singleBillId;

    /// <summary>
    /// Rebuilds the bill rows for the selected party, oldest bill first, and also clears the pin
    /// and any notice.
    /// </summary>
    private void LoadBills()
    {
        _bills.Clear();
        _notify = null;
        _singleBillId = null;
        if (SelectedParty is not { } party || party.LedgerId == 0) return;
        // Supplier receipts load no sales bills, and the split is marked as set by hand so no
        // split is computed for them.
        if (IsSupplierReceipt)
        {
            _allocDirty = true;
            return;
        }
        try
        {
            foreach (var r in Settlements.OutstandingSalesOfLedger(party.LedgerId).OrderBy(r => r.Date))
                _bills.Add(new Alloc { Row = r });
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not load open bills"); return; }
        // Keeps a split the user already set; otherwise spreads the current amount over the fresh
        // bills.
        if (!_allocDirty) AutoFifo();
    }

    private void AmountChanged(decimal amt)
    {
        _okMsg = null;
        // Split parts total the old amount, so any real change to the amount drops the split and
        // goes back to one account.
        if (_amount != amt && _splitMode)
        {
            _splitMode = false;
            _splitParts.Clear();
        }
        _amount = amt;
        // A pinned bill takes the whole amount first; failing that, an automatic split is
        // recomputed unless the user set it by hand.
        if (!KeepOnSingleBill() && !_allocDirty) AutoFifo();
        SyncDirty();
    }

    /// <summary>
    /// Sum of all loaded balances, so AutoFifo clears every bill with nothing left over as advance.
    /// </summary>
    private void FillFullDue() => AmountChanged(_bills.Sum(b => b.Row.Balance));

    private void OnlyThisBill(Alloc bill)
    {
        // The pin must be set before AmountChanged so KeepOnSingleBill applies to this amount.
        _singleBillId = bill.Row.InvoiceId;
        AmountChanged(bill.Row.Balance);
    }

    /// <summary>
    /// Returns false when nothing is pinned or the pinned bill is gone, which also drops the pin.
    /// Otherwise all the money goes to that bill. Example: amount 1200 and balance 1000 give 1000
    /// on the bill and 200 as advance; every other bill gets 0.
    /// </summary>
    private bool KeepOnSingleBill()
    {
        if (_singleBillId is not { } id)
            return false;
        var bill = _bills.FirstOrDefault(b => b.Row.InvoiceId == id);
        if (bill is null)
        {
            _singleBillId = null;
            return false;
        }
        foreach (var line in _bills)
            line.Amt = ReferenceEquals(line, bill) ? Math.Min(Math.Max(0m, _amount), line.Row.Balance) : 0m;
        _allocDirty = true;
        return true;
    }

    private void ChangeAllocation(Alloc bill, ChangeEventArgs e)
    {
        // Example: typing 1500 on a bill with 1000 due stores 1000, and a negative or unreadable
        // value stores 0.
        bill.Amt = Math.Clamp(Dec(e), 0m, bill.Row.Balance);
        _allocDirty = true;
        _singleBillId = null;
        SyncDirty();
    }

    /// <summary>
    /// Pays the bills in list order, oldest first, until the amount runs out. Example: 2500 over
    /// balances 1000, 2000 and 500 gives 1000, 1500 and 0; an amount of 4000 fills all three and
    /// leaves 500 as advance.
    /// </summary>
    private void AutoFifo()
    {
        var rem = Math.Max(0m, _amount);
        foreach (var b in _bills) { var a = Math.Min(rem, b.Row.Balance); b.Amt = a; rem -= a; }
        _allocDirty = false;
        _singleBillId = null;
    }

    /// <summary>
    /// Zeroes every bill so the whole amount is kept as advance, and marks the split as set by hand
    /// so amount edits keep it that way.
    /// </summary>
    private void AdvanceOnly()
    {
        foreach (var b in _bills) b.Amt = 0m;
        _allocDirty = true;
        _singleBillId = null;
        SyncDirty();
    }

    /// <summary>
    /// Returns true when the shown bills still match the latest open balances, or for supplier
    /// receipts. When the bills differ, they are rebuilt, a notice is shown and false is returned,
    /// so the user can review before saving again. A split set by hand keeps its amounts, capped at
    /// the new balances; an automatic split is recomputed. A failed check also returns false and
    /// blocks the save.
    /// </summary>
    private bool EnsureBillSplitFresh()
    {
        if (IsSupplierReceipt || SelectedParty is not { LedgerId: > 0 } party)
            return true;
        try
        {
            var latest = Settlements.OutstandingSalesOfLedger(party.LedgerId)
                .OrderBy(x => x.Date).ThenBy(x => x.InvoiceId).ToList();
            var shown = _bills.Select(x => (x.Row.InvoiceId, x.Row.Balance)).OrderBy(x => x.InvoiceId).ToList();
            // Fresh only when the count is the same and every latest bill has a shown bill with
            // the same invoice id and balance.
            if (latest.Count == shown.Count && latest.All(x => shown.Any(y => y.InvoiceId == x.InvoiceId && y.Balance == x.Balance)))
                return true;
            var old = _bills.ToDictionary(x => x.Row.InvoiceId, x => x.Amt);
            var manual = _allocDirty;
            _bills.Clear();
            foreach (var row in latest)
                _bills.Add(new Alloc { Row = row, Amt = manual ? Math.Min(row.Balance, old.GetValueOrDefault(row.InvoiceId)) : 0m });
            if (!manual) AutoFifo();
            _billDetail = null;
            _detailBillId = null;
            _notify = "Open bills changed while you were entering this receipt. Review the updated split, then save again.";
            return false;
        }
        catch (Exception ex)
        {
            _notify = UiErrorReporter.Report(ex, "Could not check the latest bill balances");
            return false;
        }
    }

    /// <summary>
    /// Checks run in order: save not already running, a party with a ledger, a positive amount, an
    /// account, no over-matching, and bills still current. Only then is _saving set. _saving guards
    /// against a second save from a shortcut while this one runs and is cleared in finally.
    /// </summary>
    private void Save(bool print)
    {
        if (_saving) return;
        if (SelectedParty is null) { _notify = "Choose the customer who paid."; return; }
        if (SelectedParty.LedgerId == 0) { _notify = "This customer has no ledger yet — reopen and save them in Party Master first."; return; }
        if (_amount <= 0m) { _notify = "Enter the amount received."; return; }
        if (_bankId == 0) { _notify = VoucherService.IsBankMode(_mode) ? "Choose the bank account it came into." : "Choose the cash or bank account it came into."; return; }
        if (Over) { _notify = "You've matched more than the amount received — reduce a bill's Settle."; return; }
        if (!EnsureBillSplitFresh()) return;
        _saving = true;
        try
        {
            var partyName = SelectedParty.Name;
            var v = new ReceiptVoucher
            {
                VoucherDate = _date, BankCashLedgerId = _bankId, AgainstLedgerId = SelectedParty.LedgerId,
                Amount = _amount, PaymentMode = _mode,
                RefNumber = string.IsNullOrWhiteSpace(_ref) ? null : _ref.Trim(),
                Narration = string.IsNullOrWhiteSpace(_narration) ? null : _narration.Trim()
            };
            // Only bills with a positive amount become allocations; the rest of the money is left
            // on account as advance.
            var allocs = _bills.Where(b => b.Amt > 0m)
                .Select(b => new BillAllocation(b.Row.InvoiceId, b.Amt)).ToList();
            // Split parts go to the service only in split mode; otherwise the single account and
            // mode on the voucher are used.
            var r = Vouchers.CreateReceipt(v, null, allocs, _splitMode ? _splitParts : null);
            if (!r.Success)
            {
                // A failed save may come from bills that changed meanwhile; if so the
                // bills-changed notice replaces the service error.
                if (EnsureBillSplitFresh())
                    _notify = r.Error;
                return;
            }
            // Proof is attached only after the voucher exists, so a failed attach leaves the
            // receipt saved and the problem is reported separately.
            var proofResult = _proofFile is null ? null : Documents.AddToReceipt(r.Value!.Id, _proofFile);
            var proofNotice = proofResult is { Success: false }
                ? "Receipt saved, but proof was not attached. Find this receipt in Money history to attach it later. " + proofResult.Error
                : null;
            // Uses the party name and voucher values taken before Reset, which clears the form.
            if (print)
                Host?.PrintReceiptVoucher?.Invoke(new PaymentPrintInfo(r.Value!.VoucherNumber, v.VoucherDate, partyName, v.Amount, _splitMode ? SplitCaption : Modes.FirstOrDefault(m => m.Val == _mode)?.Label ?? _mode.ToString(), v.RefNumber, v.Narration));
            // Advance is worked out before Reset, which clears the amount and bills it depends on.
            var onAccount = OnAccount > 0.005m ? $" · ₹{OnAccount:N2} on account" : "";
            _okMsg = $"✓ {r.Value!.VoucherNumber} saved · ₹{_amount:N2} from {partyName}{onAccount}";
            if (proofResult?.Success == true)
                _okMsg += " · Proof saved on this PC; it will be shared when linked PCs can receive it.";
            // Passes the saved receipt's id to the host's message hook.
            Host?.RequestTransactionMessage(WhatsAppDocumentType.Receipt, r.Value.Id);
            // Reset clears _notify, so the proof notice is added back after the refresh below.
            Reset();
            try
            {
                // Reloads the open bills so the saved money drops out of the figures, then selects
                // the party with the most to collect without opening the entry pane.
                RefreshOutstanding();
                MatchParty();
                if (_partyMatches.Count > 0)
                    SelectParty(_partyMatches[0], openEntry: false);
            }
            catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Saved, but could not refresh outstanding balances"); }
            if (proofNotice is not null)
                _notify = _notify is null ? proofNotice : _notify + "\n" + proofNotice;
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not save"); }
        finally { _saving = false; }
    }

    /// <summary>
    /// Puts every entry field back to its start value. The account becomes the ledger named "Cash",
    /// or else the first account, or 0. The focus call is not awaited.
    /// </summary>
    private void Reset()
    {
        _partyId = 0; _partyQuery = ""; _partyMatches = new(); _partySel = -1; _partyFocused = false; _treatAsSupplier = false; _entryOpen = false; _showAllocation = false; _partyChosenByUser = false; _detailBillId = null; _amount = 0m; _mode = PaymentMode.Cash;
        _ref = null; _narration = null; _proofFile = null;
        _bankId = _banks.FirstOrDefault(x => x.Name == "Cash")?.Id ?? _banks.FirstOrDefault()?.Id ?? 0;
        _splitMode = false; _showSplit = false; _splitParts.Clear();
        _date = DateTime.Today; _cur = 0; _allocDirty = false; _bills.Clear(); _notify = null;
        _billDetail = null; _history.Clear(); _contextTab = "bills"; MatchParty();
        _ = _root.FocusAsync();
        SyncDirty();
    }

    /// <summary>
    /// Only reorders parties already known; no new parties are fetched here.
    /// </summary>
    private void RefreshOutstanding()
    {
        _openBills = Settlements.OutstandingSales();
        _receivable = _openBills.GroupBy(r => r.LedgerId)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.Balance));
        _parties = _parties
            .OrderByDescending(p => _receivable.GetValueOrDefault(p.LedgerId))
            .ThenBy(p => p.Name).ToList();
    }

    /// <summary>
    /// Asks for confirmation through the browser's confirm dialog only when HasUnsavedChanges is
    /// true; cancelling keeps the current entry.
    /// </summary>
    private async Task NewEntry()
    {
        if (HasUnsavedChanges && !await JS.InvokeAsync<bool>("confirm", "Clear this unsaved receipt and start a new one?\nयह अधूरी रसीद हटाकर नई शुरू करें?"))
            return;
        Reset();
        _entryOpen = true;
        _okMsg = null;
    }
    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    // ------------------------------------------------------------ markup

    private decimal Allocated => _bills.Sum(b => b.Amt);
    /// <summary>
    /// Goes negative when more is matched than received, which Over then reports.
    /// </summary>
    private decimal OnAccount => _amount - Allocated;
    /// <summary>
    /// Example: amount 1000 with 1000.004 matched is not over, while 1000.01 matched is.
    /// </summary>
    private bool Over => Allocated > _amount + 0.005m;

    private string ModeName => Modes.FirstOrDefault(m => m.Val == _mode)?.Label ?? "Payment";
    private string SelectedBankName => _banks.FirstOrDefault(l => l.Id == _bankId)?.Name ?? "choose account";
    /// <summary>
    /// Example: Cash mode into the ledger named "Cash" reads "Cash in Hand", and UPI into a bank
    /// reads "UPI → " followed by the bank's name.
    /// </summary>
    private string PaymentRoute => _bankId == 0 ? "choose account" : _mode switch
    {
        PaymentMode.Cash when SelectedBankName == "Cash" => "Cash in Hand",
        _ => ModeShort + " → " + SelectedBankName
    };
    /// <summary>
    /// Modes other than Bank and UPI show their enum name as it stands.
    /// </summary>
    private string ModeShort => _mode switch
    {
        PaymentMode.Bank => "Bank",
        PaymentMode.Upi => "UPI",
        _ => _mode.ToString()
    };
    private string RemainingBillsText
    {
        get
        {
            // Example: bills due 3000 with 2000 matched show "₹1,000.00 still due"; once nothing
            // is left it reads "Bill paid" or "Bills paid".
            var remaining = Math.Max(0m, _bills.Sum(b => b.Row.Balance) - Allocated);
            if (remaining <= 0.005m) return _bills.Count == 1 ? "Bill paid" : "Bills paid";
            return Money(remaining) + " still due";
        }
    }
    /// <summary>
    /// Example: 125000 shows as "125000" while focused and as "1,25,000.00" once focus leaves.
    /// </summary>
    private string AmountInput => _amount == 0m
        ? ""
        : _amountFocused
            ? _amount.ToString("0.##", CultureInfo.GetCultureInfo("en-IN"))
            : _amount.ToString("N2", CultureInfo.GetCultureInfo("en-IN"));
    /// <summary>
    /// Outside split mode the chosen account must also be valid for the current mode, so switching
    /// mode without a valid account disables saving.
    /// </summary>
    private bool CanSave => !_saving && SelectedParty is { LedgerId: > 0 }
                            && _amount > 0m && _bankId > 0 && (_splitMode || AccountsForMode.Any(l => l.Id == _bankId)) && !Over;
    private string SavePreview
    {
        get
        {
            if (SelectedParty is null || _amount <= 0m) return "Enter an amount to see the result.";
            var parts = new List<string> { Money(_amount) + " from " + SelectedParty.Name };
            // Supplier receipts list no bills or advance, only the account.
            if (IsSupplierReceipt) parts.Add("on supplier account");
            else
            {
                if (Allocated > 0m) parts.Add(AllocationLine);
                if (OnAccount > 0.005m) parts.Add(Money(OnAccount) + " advance");
            }
            parts.Add(_splitMode ? SplitCaption : "via " + PaymentRoute);
            return string.Join(" · ", parts);
        }
    }
    /// <summary>
    /// Bank mode, and any mode not named, uses the bank wording.
    /// </summary>
    private string ReferenceLabel => _mode switch
    {
        PaymentMode.Upi => "UPI reference (optional)",
        PaymentMode.Card => "Card reference (optional)",
        PaymentMode.Cheque => "Cheque number (optional)",
        _ => "Bank reference (optional)"
    };
    private string ReferenceHint => _mode switch
    {
        PaymentMode.Upi => "UPI transaction ID",
        PaymentMode.Card => "Card receipt number",
        PaymentMode.Cheque => "Cheque number",
        _ => "NEFT / bank transaction ID"
    };

    /// <summary>
    /// Example: five bills with amounts show the first three as "number amount" joined by " + ",
    /// followed by " + 2 more".
    /// </summary>
    private string AllocationLine
    {
        get
        {
            if (!_bills.Any(b => b.Amt > 0m)) return "No bill selected";
            var used = _bills.Where(b => b.Amt > 0m).Take(3).Select(b => b.Row.Number + " " + Money(b.Amt));
            var extra = _bills.Count(b => b.Amt > 0m) > 3 ? $" + {_bills.Count(b => b.Amt > 0m) - 3} more" : "";
            return string.Join(" + ", used) + extra;
        }
    }

    private RenderFragment AgeBadge(OutstandingRow r) => builder =>
    {
        var (text, css) = r.IsDueToday
            ? ("Due today · आज", "b-due")
            : !r.IsOverdue
                ? ("Not due", "b-ok")
                : r.Bucket == "0-30"
                    ? ($"{r.DaysOverdue}d · 0-30", "b-due")
                    : ($"{r.DaysOverdue}d · {r.Bucket}", "b-late");
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "badge " + css);
        builder.AddContent(2, text);
        builder.CloseElement();
    };

    /// <summary>
    /// Uses Indian digit grouping, so 1234567.5 becomes "₹12,34,567.50".
    /// </summary>
    private static string Money(decimal d) => "₹" + d.ToString("N2", CultureInfo.GetCultureInfo("en-IN"));
    /// <summary>
    /// Zero becomes empty so the bill input shows blank; 1500.50 becomes "1500.5".
    /// </summary>
    private static string Num(decimal d) => d == 0 ? "" : d.ToString("0.##");
    private string PartCaption(AccountPaymentPartInput part)
    {
        var account = _banks.FirstOrDefault(x => x.Id == part.LedgerId)?.Name ?? part.PaymentMode.ToString();
        return account + " " + Money(part.Amount);
    }

    /// <summary>
    /// Parses with the current culture; empty or invalid text gives 0.
    /// </summary>
    private static decimal Dec(ChangeEventArgs e) => decimal.TryParse(e.Value?.ToString(), out var v) ? v : 0m;

    /// <summary>
    /// Called after every change that can affect HasUnsavedChanges, so the host can warn before the
    /// screen closes.
    /// </summary>
    private void SyncDirty() => Host?.SetDirty(HasUnsavedChanges);

    /// <summary>
    /// Pairs one open bill with the amount this receipt puts on it; Amt stays between 0 and the
    /// bill's balance wherever it is set.
    /// </summary>
    private sealed class Alloc
    {
        public required OutstandingRow Row { get; init; }
        public decimal Amt { get; set; }
    }

    /// <summary>
    /// A payment mode and the label shown for it on buttons and prints.
    /// </summary>
    private record Mode(PaymentMode Val, string Label);

    /// <summary>
    /// Loads all open sales bills and derives the amount due per ledger. The 60 ledgers with most
    /// due are fetched directly, so they appear even if outside the first 2000 parties loaded.
    /// System parties are left out of that first 2000, the two lists are merged without duplicates
    /// and sorted by amount due. On failure the lists stay empty and a notice shows.
    /// </summary>
    private void LoadReferenceData()
    {
        try
        {
            _openBills = Settlements.OutstandingSales();
            _receivable = _openBills.GroupBy(r => r.LedgerId)
                .ToDictionary(g => g.Key, g => g.Sum(r => r.Balance));
            var receivableParties = Context.PartiesByLedgerIds(_receivable
                .OrderByDescending(x => x.Value).Take(60).Select(x => x.Key));
            var initialParties = Data.Parties(take: 2000);
            // More parties exist than were loaded, so the list hint can say it may be incomplete.
            _moreParties = Data.CountParties() > initialParties.Count;
            _parties = initialParties.Where(p => !p.IsSystem)
                .Concat(receivableParties).DistinctBy(p => p.Id)
                .OrderByDescending(p => _receivable.GetValueOrDefault(p.LedgerId))
                .ThenBy(p => p.Name).ToList();
            _banks = Data.BankCashLedgers();
            // Default account: the ledger named "Cash", else the first account, else 0 when no
            // account exists.
            _bankId = _banks.FirstOrDefault(x => x.Name == "Cash")?.Id ?? _banks.FirstOrDefault()?.Id ?? 0;
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not load masters"); }
    }
}
