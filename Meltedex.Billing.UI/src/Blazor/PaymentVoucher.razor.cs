/*
 * Records one outgoing payment, with the whole page built by hand as a Blazor render tree. The
 * user picks a payee from a searchable list and types an amount, and the amount is spread over
 * that payee's open purchase bills, oldest first unless edited by hand; any remainder is kept on
 * account. Payee, amount, allocation and payment-route state live in shared fields that every
 * handler changes and then reports to the host through SyncDirty. Picking a payee runs SelectPay,
 * PartyChanged, LoadBills and then AutoFifo, and each amount edit reruns the allocation. Save
 * rechecks the bill balances, warns about cash shortfalls, creates the voucher, attaches proof,
 * optionally prints, then resets and selects the first payee again.
 */
using System.IO;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.Data;
using Meltedex.Billing.UI.Common;
using PayMode = Meltedex.Billing.Core.PaymentMode;
using System.Globalization;

namespace Meltedex.Billing.UI.Blazor;

public class PaymentVoucher : ComponentBase
{
    /// <summary>
    /// Optional window bridge: every use goes through null-conditional access, so without a host
    /// the screen still loads and saves, but proof picking, printing, navigation, transaction
    /// messages and dirty reporting do nothing.
    /// </summary>
    [Parameter] public BlazorHostBridge? Host { get; set; }
    [Inject] AppSession Session { get; set; } = null!;
    [Inject] IJSRuntime JS { get; set; } = null!;
    [Inject] DocumentService Documents { get; set; } = null!;
    [Inject] MoneyVoucherContextService Context { get; set; } = null!;
    [Inject] VoucherService Vouchers { get; set; } = null!;
    [Inject] SettlementService Settlements { get; set; } = null!;
    [Inject] MasterDataService Data { get; set; } = null!;

    /// <summary>
    /// Order matters: CycleMode steps through this array and wraps around, and the labels appear on
    /// the mode buttons and as the printed route of a single-mode payment.
    /// </summary>
    private static readonly Mode[] Modes =
    {
        new(PayMode.Cash, "Cash · नकद"),
        new(PayMode.Upi, "UPI"),
        new(PayMode.Cheque, "Cheque"),
        new(PayMode.Bank, "Bank / NEFT"),
        new(PayMode.Card, "Card")
    };

    private ElementReference _root;
    private bool _payFocused;
    private bool _showAllPayees;
    private bool _entryOpen;
    private bool _showAllocation;
    /// <summary>
    /// Set only when the user picks a payee with openEntry true. The automatic first-row selection
    /// at load and after saving leaves it false, so that selection alone neither counts as unsaved
    /// work nor triggers the "Person changed" notice.
    /// </summary>
    private bool _payeeChosenByUser;
    /// <summary>
    /// Set by SelectPay when the Customers filter is active or the party's type is Customer. It
    /// forces a party of type Both to be paid on account rather than against purchase bills.
    /// </summary>
    private bool _treatAsCustomer;
    /// <summary>
    /// Invoice id of the bill whose detail panel is open; it is set and cleared together with
    /// _billDetail so the panel renders only under the matching row.
    /// </summary>
    private int? _detailBillId;
    private decimal _amount;
    private int _fromId;
    private int _toId;
    private int _cur;
    private PayMode _mode;
    /// <summary>
    /// True only when the applied split has two or more parts; the render, the save route and
    /// CanSave all switch on this flag rather than on _splitParts.Count.
    /// </summary>
    private bool _splitMode;
    /// <summary>
    /// Only controls whether the split editor component is rendered; closing the editor without
    /// applying leaves _splitMode and _splitParts unchanged.
    /// </summary>
    private bool _showSplit;
    private string? _ref;
    private string? _narration;
    private string? _proofFile;
    private string? _notify;
    private string? _okMsg;
    private bool _saving;
    /// <summary>
    /// False means the bill amounts came from AutoFifo and may be recomputed whenever the amount
    /// changes. True means the user (or a targeted preset, single bill, advance-only or customer
    /// payment) chose them, so amount edits leave them alone.
    /// </summary>
    private bool _allocDirty;
    /// <summary>
    /// While an allocation input has focus, OnKey ignores arrow keys so they move the caret instead
    /// of the bill cursor.
    /// </summary>
    private bool _editingCell;
    private bool _amountFocused;
    private DayBookDetail? _billDetail;
    /// <summary>
    /// Invoice id targeted by "Pay … for this bill"; while it is set, KeepOnSingleBill pins every
    /// later amount onto that one bill. Any manual edit, AutoFifo or AdvanceOnly clears it.
    /// </summary>
    private int? _singleBillId;

    private List<Ledger> _bankCash = new();
    private List<Ledger> _payTo = new();
    /// <summary>
    /// Ledger id to party type map; ledgers missing from it yield the enum default through
    /// GetValueOrDefault, so they match neither the Customers nor the Suppliers filter unless that
    /// default is one of those values.
    /// </summary>
    private Dictionary<int, PartyType> _payeeTypes = new();
    /// <summary>
    /// Open purchase bills across all ledgers. They drive the overdue and bill-count columns and
    /// bill-number search; the selected payee's own bills are reloaded separately into _bills.
    /// </summary>
    private List<OutstandingRow> _openBills = new();
    /// <summary>
    /// Total open balance per ledger, used for the "To pay" column, the header total and for
    /// ordering payees with the largest amount owed first.
    /// </summary>
    private Dictionary<int, decimal> _payable = new();
    private string _payQuery = "";
    private List<Ledger> _payMatches = new();
    /// <summary>
    /// Keyboard highlight index in _payMatches; -1 means nothing is selectable, and MatchPay resets
    /// it to 0 whenever it has results.
    /// </summary>
    private int _paySel = -1;
    /// <summary>
    /// One of "all", "customer", "supplier" or "expense"; any other value makes MatchPay's switch
    /// return false for every ledger, so the list would be empty.
    /// </summary>
    private string _payFilter = "all";
    private readonly List<Alloc> _bills = new();
    private readonly HtmlShortcutCoach _shortcuts = new();
    private DateTime _date = DateTime.Today;
    private string _contextTab = "bills";
    private List<MoneyVoucherHistoryRow> _history = new();
    /// <summary>
    /// Page size of the money history, starting at 20, growing by 20 per "Show older" click, capped
    /// at 500, and reset to 20 when the party changes.
    /// </summary>
    private int _historyTake = 20;

    /// <summary>
    /// Resolves _toId against _payTo on every access, so it returns null both for _toId 0 and for
    /// an id no longer present after a reload.
    /// </summary>
    private Ledger? SelectedLedger => _payTo.FirstOrDefault(l => l.Id == _toId);
    /// <summary>
    /// Allocated sums the bill amounts and OnAccount is what is left as an advance; for example,
    /// paying 2,000 against bills settled 1,000 and 800 leaves 200 on account.
    /// </summary>
    private decimal Allocated => _bills.Sum(b => b.Amt);
    private decimal OnAccount => _amount - Allocated;
    /// <summary>
    /// Allows half a paisa of rounding slack: with an amount of 1,000, allocations totalling
    /// 1,000.004 are not over, but 1,000.01 is. Over blocks saving.
    /// </summary>
    private bool Over => Allocated > _amount + .005m;
    /// <summary>
    /// Decided only by the ledger group's nature, so an expense ledger counts as a direct expense
    /// even if it is also a party ledger; SavePreview and the render test this before the supplier
    /// check.
    /// </summary>
    private bool IsDirectExpense
    {
        get
        {
            var party = SelectedLedger;
            return party?.LedgerGroup?.Nature == LedgerNature.Expense;
        }
    }
    /// <summary>
    /// Needs a party ledger, and then either the customer flag set at selection or a stored
    /// Customer type. A party of type Both therefore counts as a customer only when it was picked
    /// under the Customers filter.
    /// </summary>
    private bool IsCustomerPayment
    {
        get
        {
            var party = SelectedLedger;
            return party != null && party.IsPartyLedger &&
                   (_treatAsCustomer || _payeeTypes.GetValueOrDefault(party.Id) == PartyType.Customer);
        }
    }
    /// <summary>
    /// Party ledgers of type Supplier or Both that are not being paid as customers. Only these get
    /// purchase-bill allocation, the "still to pay" badge and the freshness check before saving.
    /// </summary>
    private bool IsSupplierParty
    {
        get
        {
            var party = SelectedLedger;
            if (party == null || !party.IsPartyLedger || IsCustomerPayment) return false;
            var type = _payeeTypes.GetValueOrDefault(party.Id);
            return type == PartyType.Supplier || type == PartyType.Both;
        }
    }
    /// <summary>
    /// Builds the one-line summary under the form from parts joined by " · ". For example, ₹1,500
    /// to a supplier with bills fully covering 1,000 and 500 paid in cash reads "₹1,500.00 to
    /// &lt;name&gt; · &lt;bills&gt; · from Cash in Hand".
    /// </summary>
    private string SavePreview
    {
        get
        {
            var party = SelectedLedger;
            if (party == null || _amount <= 0) return "Enter an amount to see the result.";
            var parts = new List<string> { Money(_amount) + " to " + party.Name };
            if (IsDirectExpense) parts.Add("expense payment");
            else if (IsSupplierParty)
            {
                if (Allocated > 0) parts.Add(AllocationLine);
                if (OnAccount > .005m) parts.Add(Money(OnAccount) + " supplier advance");
            }
            else parts.Add("on account");
            parts.Add(_splitMode ? SplitCaption : "from " + PaymentRoute);
            return string.Join(" · ", parts);
        }
    }
    private string ModeName => Modes.FirstOrDefault(m => m.Val == _mode)?.Label ?? "Payment";
    private string SelectedBankName => _bankCash.FirstOrDefault(l => l.Id == _fromId)?.Name ?? "choose account";
    /// <summary>
    /// Route caption: "choose account" when no account is set; "Cash in Hand" only when the mode is
    /// Cash and the account is named exactly "Cash"; otherwise the short mode and the account name,
    /// such as "UPI → &lt;account&gt;".
    /// </summary>
    private string PaymentRoute => _fromId == 0 ? "choose account"
        : _mode == PayMode.Cash && SelectedBankName == "Cash" ? "Cash in Hand"
        : ModeShort + " → " + SelectedBankName;
    /// <summary>
    /// Shortens BankTransfer to "Bank"; every other mode falls back to its enum name, so Cheque
    /// shows "Cheque" and Card shows "Card".
    /// </summary>
    private string ModeShort => _mode switch { PayMode.Bank => "Bank", PayMode.Upi => "UPI", _ => _mode.ToString() };
    /// <summary>
    /// Uses what the bills would still owe after this payment's allocations, floored at zero. For
    /// example, balances 1,000 and 800 with 1,200 allocated give "₹600.00 still due"; a remainder
    /// of half a paisa or less counts as paid.
    /// </summary>
    private string RemainingBillsText
    {
        get
        {
            decimal due = Math.Max(0, _bills.Sum(b => b.Row.Balance) - Allocated);
            if (due <= .005m) return _bills.Count == 1 ? "Bill paid" : "Bills paid";
            return Money(due) + " still due";
        }
    }
    /// <summary>Full precision while editing avoids currency grouping as typing happens.</summary>
    private string AmountInput => _amount == default ? ""
        : _amountFocused ? _amount.ToString("0.##", CultureInfo.GetCultureInfo("en-IN"))
        : _amount.ToString("N2", CultureInfo.GetCultureInfo("en-IN"));
    /// <summary>
    /// The save buttons enable only when not saving, a payee exists, the amount is positive, an
    /// account is chosen that fits the current mode (this test is skipped in split mode, where
    /// parts carry their own accounts), and the allocation is not over the amount.
    /// </summary>
    private bool CanSave => !_saving
        && SelectedLedger != null
        && _amount > 0
        && _fromId > 0
        && (_splitMode || AccountsForMode.Any(l => l.Id == _fromId))
        && !Over;
    private string ReferenceLabel => _mode switch
    {
        PayMode.Upi => "UPI reference (optional)",
        PayMode.Card => "Card reference (optional)",
        PayMode.Cheque => "Cheque number (optional)",
        _ => "Bank reference (optional)"
    };
    private string ReferenceHint => _mode switch
    {
        PayMode.Upi => "UPI transaction ID",
        PayMode.Card => "Card receipt number",
        PayMode.Cheque => "Cheque number",
        _ => "NEFT / bank transaction ID"
    };
    /// <summary>
    /// Lists up to three allocated bills and counts the rest; five matched bills read "B1 ₹… + B2
    /// ₹… + B3 ₹… + 2 more". Bills with zero allocated are left out.
    /// </summary>
    private string AllocationLine
    {
        get
        {
            var matched = _bills.Where(b => b.Amt > 0).ToList();
            if (matched.Count == 0) return "No bill selected";
            string names = string.Join(" + ", matched.Take(3).Select(b => b.Row.Number + " " + Money(b.Amt)));
            return matched.Count <= 3 ? names : $"{names} + {matched.Count - 3} more";
        }
    }
    /// <summary>
    /// Filters bank and cash ledgers by the current mode. Cash needs a cash account; UPI and Card
    /// accept their own named collection ledger or any bank account; every other mode, including
    /// Split, accepts bank accounts only.
    /// </summary>
    private IEnumerable<Ledger> AccountsForMode => _bankCash.Where(l => _mode switch
    {
        PayMode.Cash => VoucherService.IsCashAccount(l),
        PayMode.Upi => l.Name == "UPI Collection · यूपीआई" || VoucherService.IsBankAccount(l),
        PayMode.Card => l.Name == "Card Collection · कार्ड" || VoucherService.IsBankAccount(l),
        _ => VoucherService.IsBankAccount(l)
    });
    /// <summary>
    /// Caption for a split, such as "&lt;account&gt; ₹500.00 + &lt;account&gt; ₹300.00"; parts
    /// whose ledger is not in _bankCash show their mode name instead.
    /// </summary>
    private string SplitCaption => string.Join(" + ", _splitParts.Select(PartCaption));
    /// <summary>
    /// Any mode other than Cash counts as a change, because Cash is the reset default. An
    /// auto-selected payee alone does not count, since only a user pick sets _payeeChosenByUser.
    /// </summary>
    private bool HasUnsavedChanges => _payeeChosenByUser || _amount > 0 || _mode != PayMode.Cash
        || !string.IsNullOrWhiteSpace(_ref) || !string.IsNullOrWhiteSpace(_narration)
        || _proofFile != null || (_allocDirty && _bills.Count > 0) || _splitMode;

    /// <summary>
    /// Blazor diffs the tree by the literal sequence number given at each call site, so each number
    /// is fixed per code location; items built inside loops reuse the same numbers for every
    /// iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var selected = SelectedLedger;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app mi mi-v2 mi-out " + (_entryOpen ? "mi-entry-open" : ""));
        // tabindex makes the root focusable, so OnAfterRenderAsync can focus it and the root
        // keydown handler receives shortcuts before any input has been clicked.
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        // Captures the root element so first render, and Reset, can move keyboard focus back to
        // it.
        builder.AddElementReferenceCapture(4, value => _root = value);

        // ---- top bar ----
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bar");
        builder.AddMarkupContent(7, "<h1>Money Out <span class=\"hi\" style=\"color:var(--dim);font-weight:500;font-size:14px\">भुगतान</span></h1>\n");
        builder.AddMarkupContent(8, "<span class=\"chip\">Pay bills and expenses</span> <span class=\"sp\"></span>");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "tbtn tbtn-text");
        builder.AddAttribute(11, "title", "Start a new payment (Ctrl+N)");
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NewEntry));
        builder.AddContent(13, "+ New payment");
        builder.CloseElement();
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "tbtn");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        builder.AddMarkupContent(17, "◐");
        builder.CloseElement();
        builder.CloseElement();

        if (_notify != null)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "notify");
            builder.AddContent(20, _notify);
            builder.CloseElement();
        }
        if (_okMsg != null)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "notify");
            builder.AddAttribute(23, "style", "background:var(--ok)");
            builder.AddContent(24, _okMsg);
            builder.CloseElement();
        }

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "mibody");

        // ---- entry side ----
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "miside");

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "miidentity");
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "type", "button");
        builder.AddAttribute(33, "class", "miback");
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _entryOpen = false; }));
        builder.AddMarkupContent(35, "← List");
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n");
        builder.OpenElement(37, "div");
        builder.OpenElement(38, "h2");
        builder.AddContent(39, selected?.Name ?? "Choose who to pay");
        builder.CloseElement();
        builder.OpenElement(40, "span");
        builder.AddAttribute(41, "class", "mieyebrow");
        // The subtitle combines the payee kind with either the open-bill count (suppliers only) or
        // "payment on account"; for example, one bill reads "1 open bill".
        builder.AddContent(42, selected != null
            ? PayeeKind(selected) + " · " + (IsSupplierParty
                ? $"{_bills.Count} open bill{(_bills.Count == 1 ? "" : "s")}"
                : "payment on account")
            : "");
        builder.CloseElement();
        builder.CloseElement();
        // The balance badge sums the selected supplier's open bills from _bills, not from
        // _payable, so it reflects the list loaded by the latest LoadBills or freshness check.
        if (selected != null && IsSupplierParty)
        {
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "mipersondue");
            builder.OpenElement(45, "strong");
            builder.AddContent(46, Money(_bills.Sum(b => b.Row.Balance)));
            builder.CloseElement();
            builder.AddMarkupContent(47, "<small>still to pay</small>");
            builder.CloseElement();
        }
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "midate field");
        builder.AddMarkupContent(50, "<label>Date</label>\n");
        builder.OpenComponent<DateBox>(51);
        builder.AddComponentParameter(52, "Value", _date.ToString("yyyy-MM-dd"));
        builder.AddComponentParameter(53, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            // If the DateBox value cannot be parsed, the previous date is kept.
            if (DateTime.TryParse(e.Value?.ToString(), out var day)) _date = day;
            SyncDirty();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n");

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "mientrybody");

        // amount
        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "field");
        builder.AddMarkupContent(59, "<label>Pay now <span class=\"req\">*</span></label>\n");
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "miamountline");
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "miamountfield");
        builder.AddMarkupContent(64, "<span aria-hidden=\"true\">₹</span>");
        builder.OpenElement(65, "input");
        builder.AddAttribute(66, "id", "moneyOutAmount");
        builder.AddAttribute(67, "class", "amt");
        builder.AddAttribute(68, "inputmode", "decimal");
        builder.AddAttribute(69, "data-min", "0");
        builder.AddAttribute(70, "data-decimals", "2");
        builder.AddAttribute(71, "value", AmountInput);
        builder.AddAttribute(72, "placeholder", "0.00");
        // Focus state switches AmountInput between plain digits while typing and grouped currency
        // text after blur, so re-rendering during typing never inserts separators into the caret's
        // text.
        builder.AddAttribute(73, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _amountFocused = true; }));
        builder.AddAttribute(74, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _amountFocused = false; }));
        // Every keystroke parses the text; text that does not parse becomes 0, which then clears
        // the allocations through AutoFifo unless they were set by hand.
        builder.AddAttribute(75, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => AmountChanged(Dec(e))));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(76, "button");
        builder.AddAttribute(77, "type", "button");
        builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FillFullDue));
        // "Full due" needs a payee with at least one open bill, because it sets the amount to the
        // sum of those bill balances.
        builder.AddAttribute(79, "disabled", selected == null || _bills.Count == 0);
        builder.AddContent(80, "Full due");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(81, "\n");

        // where the money goes
        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "miallocation");
        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "mialloctop");
        builder.AddMarkupContent(86, "<strong>Where it goes</strong>");
        builder.OpenElement(87, "button");
        builder.AddAttribute(88, "type", "button");
        builder.AddAttribute(89, "class", "milink");
        builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showAllocation = !_showAllocation; }));
        // The bill editor toggle is disabled without bills or amount, since there would be nothing
        // to distribute.
        builder.AddAttribute(91, "disabled", _bills.Count == 0 || _amount <= 0);
        builder.AddContent(92, _showAllocation ? "Done" : "Change bills");
        builder.CloseElement();
        builder.CloseElement();
        if (_amount > 0 && selected != null)
        {
            // Expenses, customers and other non-supplier ledgers get a single direct line; only
            // supplier payees see the bill and advance breakdown.
            if (IsDirectExpense || !IsSupplierParty)
            {
                builder.OpenElement(93, "div");
                builder.AddAttribute(94, "class", "miallocline");
                builder.AddContent(95, Money(_amount));
                builder.AddContent(96, " records directly against ");
                builder.AddContent(97, selected.Name);
                builder.AddMarkupContent(98, " · no bill or advance.");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(99, "div");
                builder.AddAttribute(100, "class", "miallocvalues");
                builder.OpenElement(101, "div");
                builder.AddMarkupContent(102, "<span>On bills</span>");
                builder.OpenElement(103, "strong");
                builder.AddContent(104, Money(Allocated));
                builder.CloseElement();
                builder.CloseElement();
                // The advance box appears only when more than half a paisa is left unallocated,
                // which keeps rounding remnants from showing as an advance.
                if (OnAccount > .005m)
                {
                    builder.OpenElement(105, "div");
                    builder.AddAttribute(106, "class", "miadvance");
                    builder.AddMarkupContent(107, "<span>ADVANCE</span>");
                    builder.OpenElement(108, "strong");
                    builder.AddContent(109, Money(OnAccount));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(110, "\n");
                builder.OpenElement(111, "div");
                builder.AddAttribute(112, "class", "miallocline");
                builder.AddContent(113, AllocationLine);
                builder.AddMarkupContent(114, " · ");
                builder.AddContent(115, RemainingBillsText);
                builder.CloseElement();
                if (Over)
                    builder.AddMarkupContent(116, "<div class=\"miadvance bad\">Matched more than paid. Change the bill amounts.</div>");
                if (_showAllocation)
                {
                    builder.OpenElement(117, "div");
                    builder.AddAttribute(118, "class", "miallocedit");
                    foreach (var bill in _bills)
                    {
                        builder.OpenElement(119, "label");
                        builder.OpenElement(120, "span");
                        builder.OpenElement(121, "strong");
                        builder.AddContent(122, bill.Row.Number);
                        builder.CloseElement();
                        builder.OpenElement(123, "small");
                        builder.AddContent(124, bill.Row.Date.ToString("dd MMM yyyy"));
                        builder.AddMarkupContent(125, " · due ");
                        builder.AddContent(126, Money(bill.Row.Balance));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(127, "\n");
                        builder.OpenElement(128, "input");
                        builder.AddAttribute(129, "aria-label", "Amount for " + bill.Row.Number);
                        builder.AddAttribute(130, "inputmode", "decimal");
                        builder.AddAttribute(131, "data-min", "0");
                        builder.AddAttribute(132, "data-decimals", "2");
                        // Num leaves zero-amount cells blank, so an unallocated bill shows an
                        // empty input rather than 0.
                        builder.AddAttribute(133, "value", Num(bill.Amt));
                        builder.AddAttribute(134, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _editingCell = true; }));
                        builder.AddAttribute(135, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _editingCell = false; }));
                        // Each bill's input closes over its own Alloc object, so an edit changes
                        // that row's amount directly rather than looking it up by position.
                        builder.AddAttribute(136, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ChangeAllocation(bill, e)));
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.OpenElement(137, "button");
                    builder.AddAttribute(138, "type", "button");
                    builder.AddAttribute(139, "class", "milink");
                    // Discards the manual amounts and refills the bills oldest first from the
                    // current total, clearing _allocDirty again.
                    builder.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AutoFifo));
                    builder.AddContent(141, "Use automatic split instead");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.OpenElement(142, "button");
                builder.AddAttribute(143, "type", "button");
                builder.AddAttribute(144, "class", "milink");
                builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AdvanceOnly));
                builder.AddAttribute(146, "disabled", _bills.Count == 0);
                builder.AddContent(147, "Advance only");
                builder.CloseElement();
            }
        }
        else
        {
            builder.AddMarkupContent(148, "<div class=\"miallocline\">Enter an amount to see its bill split.</div>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(149, "\n");

        // pay method and account
        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "mipaymethod");
        builder.OpenElement(152, "div");
        builder.AddAttribute(153, "class", "field");
        builder.AddMarkupContent(154, "<label>Paid by</label>");
        builder.OpenElement(155, "div");
        builder.AddAttribute(156, "class", "modeseg");
        foreach (var option in Modes)
        {
            builder.OpenElement(157, "button");
            // In split mode no single mode button is highlighted, because the voucher's mode is
            // then Split or mirrors the first part.
            builder.AddAttribute(158, "class", !_splitMode && _mode == option.Val ? "on" : "");
            // Each button captures its own option value, so clicking runs SetMode with that mode,
            // which also picks the account and cancels any split.
            builder.AddAttribute(159, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(option.Val)));
            builder.AddContent(160, option.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(161, "\n");
        builder.OpenElement(162, "button");
        builder.AddAttribute(163, "class", "splitlink " + (_splitMode ? "on" : ""));
        // Splitting needs a positive amount, because the editor divides that total across
        // accounts.
        builder.AddAttribute(164, "disabled", _amount <= 0);
        builder.AddAttribute(165, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSplit));
        builder.AddContent(166, "Split payment ");
        builder.AddMarkupContent(167, "<kbd>Ctrl+Shift+M</kbd>");
        builder.CloseElement();
        if (_splitMode)
        {
            builder.OpenElement(168, "small");
            builder.AddAttribute(169, "class", "splitcaption");
            builder.AddContent(170, SplitCaption);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(171, "\n");
        builder.OpenElement(172, "div");
        builder.AddAttribute(173, "class", "field");
        builder.AddMarkupContent(174, "<label>Paid from <span class=\"req\">*</span></label>");
        // When the mode allows exactly one account and it is already chosen, a plain caption
        // replaces the dropdown; it keeps the same element id so script that targets moneyOutBank
        // still finds an element.
        if (!_splitMode && AccountsForMode.Count() == 1 && _fromId > 0)
        {
            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "class", "miaccountnote");
            builder.AddAttribute(177, "id", "moneyOutBank");
            builder.AddContent(178, PaymentRoute);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(179, "select");
            builder.AddAttribute(180, "id", "moneyOutBank");
            // The dropdown is disabled during a split because each split part names its own
            // account.
            builder.AddAttribute(181, "value", _fromId);
            builder.AddAttribute(182, "disabled", _splitMode);
            builder.AddAttribute(183, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, BankChanged));
            // The placeholder option appears only while no account is chosen, so the select can
            // show a value that matches an option.
            if (_fromId == 0)
            {
                builder.OpenElement(184, "option");
                builder.AddAttribute(185, "value", "0");
                builder.AddContent(186, "Choose account");
                builder.CloseElement();
            }
            foreach (var account in AccountsForMode)
            {
                builder.OpenElement(187, "option");
                builder.AddAttribute(188, "value", account.Id);
                builder.AddContent(189, account.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // Warns only for bank-style modes when no ledger passes the bank-account test at all, not
        // when one exists but is merely unselected.
        if (NoBankForMode)
        {
            builder.OpenElement(190, "span");
            builder.AddAttribute(191, "class", "hint");
            builder.AddAttribute(192, "style", "color:var(--warn)");
            builder.AddContent(193, NoBankText);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The reference field is hidden for Cash, and SetMode and BankChanged clear _ref on
        // switching to Cash, so a stale reference cannot be saved with a cash payment.
        if (_mode != PayMode.Cash)
        {
            builder.OpenElement(194, "div");
            builder.AddAttribute(195, "class", "field");
            builder.OpenElement(196, "label");
            builder.AddContent(197, ReferenceLabel);
            builder.CloseElement();
            builder.AddMarkupContent(198, "\n");
            builder.OpenElement(199, "input");
            builder.AddAttribute(200, "value", _ref);
            builder.AddAttribute(201, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                _ref = e.Value?.ToString();
                SyncDirty();
            }));
            builder.AddAttribute(202, "placeholder", ReferenceHint);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(203, "div");
        builder.AddAttribute(204, "class", "field");
        builder.AddMarkupContent(205, "<label>Note (optional)</label>\n");
        builder.OpenElement(206, "input");
        builder.AddAttribute(207, "value", _narration);
        builder.AddAttribute(208, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _narration = e.Value?.ToString();
            SyncDirty();
        }));
        builder.AddAttribute(209, "placeholder", "What was this payment for?");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(210, "\n");

        builder.OpenElement(211, "div");
        builder.AddAttribute(212, "class", "miproof");
        builder.OpenElement(213, "button");
        builder.AddAttribute(214, "type", "button");
        builder.AddAttribute(215, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickProof));
        builder.AddContent(216, "+ Attach proof");
        builder.CloseElement();
        // The file name is shown both as text and as a tooltip; the full path stays in _proofFile
        // until saving attaches it.
        if (_proofFile != null)
        {
            builder.OpenElement(217, "span");
            builder.AddAttribute(218, "title", Path.GetFileName(_proofFile));
            builder.AddContent(219, Path.GetFileName(_proofFile));
            builder.CloseElement();
            builder.AddMarkupContent(220, "\n");
            builder.OpenElement(221, "button");
            builder.AddAttribute(222, "type", "button");
            builder.AddAttribute(223, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveProof));
            builder.AddAttribute(224, "aria-label", "Remove selected proof");
            builder.AddContent(225, "Remove");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(226, "\n");

        builder.OpenElement(227, "div");
        builder.AddAttribute(228, "class", "misummary");
        builder.AddContent(229, SavePreview);
        builder.CloseElement();
        builder.AddMarkupContent(230, "\n");

        builder.OpenElement(231, "div");
        builder.AddAttribute(232, "class", "mientryactions");
        builder.AddMarkupContent(233, "<small class=\"mikeyhint\">Ctrl+S to save · Ctrl+P to print</small>\n");
        builder.OpenElement(234, "button");
        builder.AddAttribute(235, "type", "button");
        builder.AddAttribute(236, "class", "miprint");
        builder.AddAttribute(237, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Save(true)));
        // Both save buttons share CanSave; the primary button's caption shows the amount only when
        // saving is possible.
        builder.AddAttribute(238, "disabled", !CanSave);
        builder.AddMarkupContent(239, "Save &amp; Print");
        builder.CloseElement();
        builder.AddMarkupContent(240, "\n");
        builder.OpenElement(241, "button");
        builder.AddAttribute(242, "type", "button");
        builder.AddAttribute(243, "class", "miprimary");
        builder.AddAttribute(244, "id", "moneyOutSave");
        builder.AddAttribute(245, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Save(false)));
        builder.AddAttribute(246, "disabled", !CanSave);
        builder.AddContent(247, CanSave ? "Pay " + Money(_amount) : "Save money paid");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(248, "\n");

        // ---- party list and context ----
        builder.OpenElement(249, "div");
        builder.AddAttribute(250, "class", "mimain");
        builder.OpenElement(251, "div");
        builder.AddAttribute(252, "class", "miparties");
        builder.OpenElement(253, "div");
        builder.AddAttribute(254, "class", "miparties-title");
        builder.AddMarkupContent(255, "<strong>To pay</strong>");
        builder.OpenElement(256, "span");
        builder.OpenElement(257, "strong");
        // The header total covers every ledger's open purchase balances, regardless of the active
        // filter or search; the count passes only ledgers owing more than half a paisa.
        builder.AddContent(258, Money(_payable.Values.Sum()));
        builder.CloseElement();
        builder.OpenElement(259, "small");
        builder.AddContent(260, Plural.People(_payable.Count(x => x.Value > .005m)));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(261, "\n");
        builder.AddMarkupContent(262, "<label for=\"moneyOutParty\">Person or expense</label>\n");
        builder.OpenElement(263, "input");
        builder.AddAttribute(264, "id", "moneyOutParty");
        builder.AddAttribute(265, "placeholder", "Search person, expense or open bill");
        builder.AddAttribute(266, "autocomplete", "off");
        builder.AddAttribute(267, "value", _payQuery);
        builder.AddAttribute(268, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
        {
            _payQuery = e.Value?.ToString() ?? string.Empty;
            MatchPay();
        }));
        builder.AddAttribute(269, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () =>
        {
            _payFocused = true;
            MatchPay();
        }));
        builder.AddAttribute(270, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnPayBlur));
        builder.AddAttribute(271, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, PaySearchKey));
        // Stops the keydown from bubbling to the root; PaySearchKey already forwards it to OnKey,
        // so without this the same key would be handled twice.
        builder.AddEventStopPropagationAttribute(272, "onkeydown", true);
        builder.CloseElement();
        builder.AddMarkupContent(273, "\n");

        builder.OpenElement(274, "div");
        builder.AddAttribute(275, "class", "mifilters");
        builder.OpenElement(276, "button");
        builder.AddAttribute(277, "type", "button");
        builder.AddAttribute(278, "class", _payFilter == "all" ? "on" : "");
        builder.AddAttribute(279, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPayFilter("all")));
        builder.AddContent(280, "All");
        builder.CloseElement();
        builder.AddMarkupContent(281, "\n");
        builder.OpenElement(282, "button");
        builder.AddAttribute(283, "type", "button");
        builder.AddAttribute(284, "class", _payFilter == "customer" ? "on" : "");
        builder.AddAttribute(285, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPayFilter("customer")));
        builder.AddContent(286, "Customers");
        builder.CloseElement();
        builder.AddMarkupContent(287, "\n");
        builder.OpenElement(288, "button");
        builder.AddAttribute(289, "type", "button");
        builder.AddAttribute(290, "class", _payFilter == "supplier" ? "on" : "");
        builder.AddAttribute(291, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPayFilter("supplier")));
        builder.AddContent(292, "Suppliers");
        builder.CloseElement();
        builder.AddMarkupContent(293, "\n");
        builder.OpenElement(294, "button");
        builder.AddAttribute(295, "type", "button");
        builder.AddAttribute(296, "class", _payFilter == "expense" ? "on" : "");
        builder.AddAttribute(297, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPayFilter("expense")));
        builder.AddContent(298, "Expenses");
        builder.CloseElement();
        builder.CloseElement();

        // Shows "no match" only while the search has focus or text, so an idle empty list falls
        // through to the hint further down.
        if ((_payFocused || _payQuery.Trim().Length > 0) && _payMatches.Count == 0)
            builder.AddMarkupContent(299, "<div class=\"mihint\">No matching person, account or bill</div>");
        builder.AddMarkupContent(300, "<div class=\"mipartyhead\"><span>Person / expense</span><span>Open bills</span><span>To pay</span></div>\n");

        builder.OpenElement(301, "div");
        builder.AddAttribute(302, "class", "mipartylist");
        bool accountingHeadShown = false;
        foreach (var ledger in _payMatches)
        {
            decimal due = _payable.GetValueOrDefault(ledger.Id);
            // System ledgers are grouped only under the Expenses filter, where MatchPay sorts them
            // last; the heading is emitted once, just before the first one.
            bool accounting = AccountingAtBottom && ledger.IsSystem;
            if (accounting && !accountingHeadShown)
            {
                accountingHeadShown = true;
                // When every match is a system ledger, a notice explains that no everyday expenses
                // exist yet. The "Open Ledgers" button appears only if the host allows navigation
                // and the session may view ledgers.
                if (!_payMatches.Any(m => !m.IsSystem))
                {
                    builder.OpenElement(303, "div");
                    builder.AddAttribute(304, "class", "miaccthead own");
                    builder.AddAttribute(305, "id", "moneyOutNoOwnExpenses");
                    builder.AddContent(306, L("MoneyOut_OwnExpensesLater"));
                    if ((Host?.CanNavigate?.Invoke() ?? false) && Session.Can("Ledgers", PermissionAction.View))
                    {
                        builder.OpenElement(307, "button");
                        builder.AddAttribute(308, "type", "button");
                        builder.AddAttribute(309, "class", "linkbtn");
                        builder.AddAttribute(310, "id", "moneyOutOpenLedgers");
                        builder.AddAttribute(311, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Host?.RequestNavigate("accounts"); }));
                        builder.AddContent(312, "Open Ledgers");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.OpenElement(313, "div");
                builder.AddAttribute(314, "class", "miaccthead");
                builder.AddAttribute(315, "id", "moneyOutAccountingHead");
                builder.AddContent(316, L("MoneyOut_ForAccountant"));
                builder.CloseElement();
            }
            builder.OpenElement(317, "button");
            builder.AddAttribute(318, "type", "button");
            // The row is marked selected by comparing with _toId; clicking it is a user pick, so
            // it opens the entry panel and counts as unsaved work.
            builder.AddAttribute(319, "class", "miperson " + (ledger.Id == _toId ? "selected" : "") + " " + (accounting ? "accounting" : ""));
            builder.AddAttribute(320, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectPay(ledger, true)));
            builder.OpenElement(321, "span");
            builder.OpenElement(322, "strong");
            builder.AddContent(323, ledger.Name);
            builder.CloseElement();
            builder.OpenElement(324, "small");
            builder.AddContent(325, PayeeKind(ledger));
            // A ledger is marked overdue if any of its open bills across all suppliers is overdue.
            builder.AddContent(326, _openBills.Any(b => b.LedgerId == ledger.Id && b.IsOverdue) ? " · overdue" : "");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(327, "\n");
            builder.OpenElement(328, "span");
            // Only party ledgers show a bill count, which may be zero; other ledgers show "Direct"
            // because they are paid without bills.
            if (ledger.IsPartyLedger)
            {
                int openCount = _openBills.Count(b => b.LedgerId == ledger.Id);
                builder.AddContent(329, $"{openCount} {(openCount == 1 ? "bill" : "bills")}");
            }
            else builder.AddContent(329, "Direct");
            builder.CloseElement();
            builder.AddMarkupContent(330, "\n");
            builder.OpenElement(331, "span");
            builder.OpenElement(332, "strong");
            // Amounts of half a paisa or less show as a dash with "direct payment", which also
            // covers ledgers absent from _payable.
            builder.AddContent(333, due > .005m ? Money(due) : "—");
            builder.CloseElement();
            builder.OpenElement(334, "small");
            builder.AddContent(335, due > .005m ? "to pay" : "direct payment");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // This hint appears with an empty search and no matches, meaning the unpaid-only view
        // found no ledger owing anything.
        if (_payMatches.Count == 0 && _payQuery.Length == 0)
            builder.AddMarkupContent(336, "<div class=\"mihint\">No unpaid purchase bills. Search a person or expense to record a payment.</div>");
        // The show-all toggle matters only for All and Suppliers, because MatchPay already lists
        // every ledger under Expenses and Customers.
        if (_payFilter is "all" or "supplier")
        {
            builder.OpenElement(337, "button");
            builder.AddAttribute(338, "type", "button");
            builder.AddAttribute(339, "class", "miallpeople");
            builder.AddAttribute(340, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAllPayees));
            builder.AddContent(341, _showAllPayees ? "Show unpaid only" : "Show all people and accounts");
            builder.CloseElement();
        }
        // Hits exactly when MatchPay's cap of 60 applied (or exactly 60 matched), telling the user
        // to narrow the search.
        if (_payMatches.Count == 60)
            builder.AddMarkupContent(342, "<div class=\"mihint\">Showing 60 accounts. Search by name for the rest.</div>");
        builder.CloseElement();

        if (selected != null)
        {
            builder.OpenElement(343, "div");
            builder.AddAttribute(344, "class", "micontext");
            builder.OpenElement(345, "div");
            builder.AddAttribute(346, "class", "mitabs");
            builder.OpenElement(347, "strong");
            builder.AddContent(348, selected.Name);
            builder.CloseElement();
            builder.AddMarkupContent(349, "\n");
            builder.OpenElement(350, "button");
            builder.AddAttribute(351, "type", "button");
            builder.AddAttribute(352, "class", _contextTab == "bills" ? "on" : "");
            builder.AddAttribute(353, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowBills));
            builder.AddContent(354, "Bills (");
            builder.AddContent(355, _bills.Count);
            builder.AddContent(356, ")");
            builder.CloseElement();
            builder.AddMarkupContent(357, "\n");
            builder.OpenElement(358, "button");
            builder.AddAttribute(359, "type", "button");
            builder.AddAttribute(360, "class", _contextTab == "history" ? "on" : "");
            builder.AddAttribute(361, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowHistory));
            builder.AddContent(362, "Money history");
            builder.CloseElement();
            builder.CloseElement();

            // History rows include both money in and money out for this ledger; entries without a
            // proof offer to attach one later through AttachProofToVoucher.
            if (_contextTab == "history")
            {
                builder.AddMarkupContent(363, "<div class=\"mihint\">Receipts and payments are shown here. Money paid while making a purchase is in that bill's details.</div>");
                if (_history.Count == 0)
                    builder.AddMarkupContent(364, "<div class=\"mihint\">No money entries for this account.</div>");
                foreach (var row in _history)
                {
                    builder.OpenElement(365, "div");
                    builder.AddAttribute(366, "class", "mihistory");
                    builder.OpenElement(367, "div");
                    builder.OpenElement(368, "strong");
                    builder.AddContent(369, row.Outgoing ? "Money Out" : "Money In");
                    builder.AddMarkupContent(370, " · ");
                    builder.AddContent(371, row.Number);
                    builder.CloseElement();
                    builder.AddMarkupContent(372, " · ");
                    builder.AddContent(373, row.Date.ToString("dd MMM yyyy"));
                    builder.CloseElement();
                    builder.OpenElement(374, "strong");
                    builder.AddContent(375, Money(row.Amount));
                    builder.CloseElement();
                    builder.OpenElement(376, "small");
                    builder.AddContent(377, row.AccountAndMode);
                    builder.AddContent(378, " ");
                    builder.AddContent(379, !string.IsNullOrWhiteSpace(row.BillNumbers) ? "· for " + row.BillNumbers : "");
                    builder.AddContent(380, " ");
                    builder.AddContent(381, !string.IsNullOrWhiteSpace(row.Reference) ? "· Ref " + row.Reference : "");
                    if (row.ProofAttachmentId is int proofId)
                    {
                        builder.OpenElement(382, "button");
                        builder.AddAttribute(383, "type", "button");
                        builder.AddAttribute(384, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenProof(proofId)));
                        builder.AddContent(385, "Open proof");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(386, "button");
                        builder.AddAttribute(387, "type", "button");
                        builder.AddAttribute(388, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AttachProofToVoucher(row)));
                        builder.AddContent(389, "Attach proof");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    if (!string.IsNullOrWhiteSpace(row.Narration))
                    {
                        builder.OpenElement(390, "small");
                        builder.AddContent(391, row.Narration);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                // "Show older" appears only when the last load filled the page exactly, which
                // means there may be more rows; at 500 the button stays visible but disabled.
                if (_history.Count == _historyTake)
                {
                    builder.OpenElement(392, "button");
                    builder.AddAttribute(393, "type", "button");
                    builder.AddAttribute(394, "class", "miallpeople");
                    builder.AddAttribute(395, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowOlderMoney));
                    builder.AddAttribute(396, "disabled", _historyTake >= 500);
                    builder.AddContent(397, _historyTake >= 500 ? "Showing the latest 500 entries" : "Show older money entries");
                    builder.CloseElement();
                }
            }
            else
            {
                if (IsDirectExpense)
                    builder.AddMarkupContent(398, "<div class=\"mihint\">Direct expense payment · no bill or supplier advance.</div>");
                else if (IsCustomerPayment)
                    builder.AddMarkupContent(399, "<div class=\"mihint\">Customer payment on account · no supplier bill will be paid.</div>");
                else if (_bills.Count == 0)
                    builder.AddMarkupContent(400, "<div class=\"mihint\">No open purchase bills. A supplier payment stays on account.</div>");
                foreach (var bill in _bills)
                {
                    // Only the bill whose invoice id matches _detailBillId expands, and only after
                    // ViewBill has loaded its detail.
                    bool expanded = _detailBillId == bill.Row.InvoiceId;
                    builder.OpenElement(401, "button");
                    builder.AddAttribute(402, "type", "button");
                    builder.AddAttribute(403, "class", "micontextbill");
                    builder.AddAttribute(404, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleBill(bill.Row)));
                    builder.AddAttribute(405, "aria-expanded", expanded ? "true" : "false");
                    builder.OpenElement(406, "span");
                    builder.OpenElement(407, "strong");
                    builder.AddContent(408, bill.Row.Number);
                    builder.CloseElement();
                    builder.OpenElement(409, "small");
                    builder.AddContent(410, bill.Row.Date.ToString("dd MMM yyyy"));
                    builder.AddMarkupContent(411, " · total ");
                    builder.AddContent(412, Money(bill.Row.Total));
                    builder.AddMarkupContent(413, " · paid ");
                    builder.AddContent(414, Money(bill.Row.Paid));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(415, "\n");
                    builder.OpenElement(416, "strong");
                    builder.AddContent(417, Money(bill.Row.Balance));
                    builder.AddContent(418, " due");
                    builder.CloseElement();
                    builder.AddMarkupContent(419, "<span>⌄</span>");
                    builder.CloseElement();
                    if (expanded && _billDetail != null)
                    {
                        builder.OpenElement(420, "div");
                        builder.AddAttribute(421, "class", "micontextdetail");
                        // The one-bill pay button appears only while the bill still has a balance
                        // and is disabled during a save; it sets the amount to that balance
                        // through OnlyThisBill.
                        if (bill.Row.Balance > 0)
                        {
                            builder.OpenElement(422, "div");
                            builder.AddAttribute(423, "class", "mibillaction");
                            builder.OpenElement(424, "button");
                            builder.AddAttribute(425, "type", "button");
                            builder.AddAttribute(426, "class", "miprimary");
                            builder.AddAttribute(427, "id", "moneyOutPayBill");
                            builder.AddAttribute(428, "disabled", _saving);
                            builder.AddAttribute(429, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnlyThisBill(bill)));
                            builder.AddContent(430, "Pay ");
                            builder.AddContent(431, Money(bill.Row.Balance));
                            builder.AddContent(432, " for this bill");
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        foreach (var section in _billDetail.Sections)
                        {
                            builder.OpenElement(433, "div");
                            builder.AddAttribute(434, "class", "midetailsection");
                            if (section.Title != null)
                            {
                                builder.OpenElement(435, "strong");
                                builder.AddContent(436, section.Title);
                                builder.CloseElement();
                            }
                            foreach (var item in section.Items)
                            {
                                builder.OpenElement(437, "div");
                                builder.AddAttribute(438, "class", "midetailline");
                                builder.OpenElement(439, "span");
                                builder.AddContent(440, item.Name);
                                builder.AddContent(441, " ");
                                builder.OpenElement(442, "small");
                                builder.AddContent(443, item.Quantity);
                                builder.AddContent(444, " ");
                                builder.AddContent(445, item.Rate);
                                builder.AddContent(446, " ");
                                builder.AddContent(447, item.Discount);
                                builder.AddContent(448, " ");
                                builder.AddContent(449, item.Gst);
                                builder.CloseElement();
                                builder.CloseElement();
                                builder.OpenElement(450, "strong");
                                builder.AddContent(451, item.Amount);
                                builder.CloseElement();
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                        }
                        // Totals, money lines and history lines of the bill detail are shown in
                        // that order with one shared layout; Strong lines get the extra class.
                        foreach (var line in _billDetail.Totals.Concat(_billDetail.Money).Concat(_billDetail.History))
                        {
                            builder.OpenElement(452, "div");
                            builder.AddAttribute(453, "class", "midetailline " + (line.Strong ? "strong" : ""));
                            builder.OpenElement(454, "span");
                            builder.AddContent(455, line.Label);
                            builder.CloseElement();
                            builder.OpenElement(456, "strong");
                            builder.AddContent(457, line.Value);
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

        // The split editor receives the current amount as its total, all bank and cash ledgers,
        // and the parts so far; it reports back through ApplySplit or CloseSplit.
        if (_showSplit)
        {
            builder.OpenComponent<AccountSplitPaymentEditor>(458);
            builder.AddComponentParameter(459, "Total", _amount);
            builder.AddComponentParameter(460, "Ledgers", (IReadOnlyList<Ledger>)_bankCash);
            builder.AddComponentParameter(461, "InitialParts", (IReadOnlyList<AccountPaymentPartInput>)_splitParts);
            builder.AddComponentParameter(462, "TotalCaption", "Amount paid · दी गई रकम");
            builder.AddComponentParameter(463, "OnApply", EventCallback.Factory.Create<List<AccountPaymentPartInput>>(this, ApplySplit));
            builder.AddComponentParameter(464, "OnCancel", EventCallback.Factory.Create(this, CloseSplit));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// The host returns a path, or null when the user cancels; a null result leaves the current
    /// proof untouched.
    /// </summary>
    private void PickProof()
    {
        if (Host?.PickMoneyProof?.Invoke() is not { } path) return;
        _proofFile = path;
        SyncDirty();
    }

    private void RemoveProof()
    {
        _proofFile = null;
        SyncDirty();
    }

    /// <summary>Open a proof saved earlier in the selected party's history.</summary>
    private async Task OpenProof(int id)
    {
        // Failures are shown in the notify bar; on success nothing else changes on this screen.
        var result = await Documents.OpenAsync(id);
        if (!result.Success) _notify = result.Error;
    }

    /// <summary>Add a forgotten proof to a previously saved money transaction.</summary>
    private void AttachProofToVoucher(MoneyVoucherHistoryRow row)
    {
        if (Host?.PickMoneyProof?.Invoke() is not { } path) return;
        // Outgoing rows attach to a payment voucher and incoming rows to a receipt, using the
        // voucher id from the history row.
        var result = row.Outgoing
            ? Documents.AddToPayment(row.VoucherId, path)
            : Documents.AddToReceipt(row.VoucherId, path);
        if (!result.Success) { _notify = "Proof was not attached: " + result.Error; return; }
        _notify = "Proof attached to " + row.Number + ".";
        var party = SelectedLedger;
        // After attaching, the history is reloaded with the same page size so the row now shows
        // "Open proof" instead of "Attach proof".
        if (party?.Id > 0) _history = Context.RecentMoneyBoth(party.Id, _historyTake);
    }

    protected override void OnInitialized()
    {
        // Shortcuts are registered before any data loads, so they exist even if loading throws
        // below.
        BuildShortcuts();
        try
        {
            _bankCash = Data.BankCashLedgers();
            _payeeTypes = Context.PartyTypesByLedger();
            // Bank and cash ledgers are excluded from the payee list, so money cannot be "paid"
            // from an account to itself.
            var cashIds = _bankCash.Select(l => l.Id).ToHashSet();
            // Outstanding purchase / expense bills drive allocation and bill-first ordering.
            _openBills = Settlements.OutstandingPurchases();
            // Groups open bills by ledger and sums the balances; for example, bills of 1,000 and
            // 800 for one supplier give that ledger 1,800.
            _payable = _openBills.GroupBy(r => r.LedgerId).ToDictionary(g => g.Key, g => g.Sum(r => r.Balance));
            _payTo = Data.Ledgers(true).Where(l => !cashIds.Contains(l.Id))
                .OrderByDescending(l => _payable.GetValueOrDefault(l.Id)).ThenBy(l => l.Name).ToList();
            // The default source is the ledger named exactly "Cash", else the first bank or cash
            // ledger, else 0 (none), which leaves saving blocked until an account is chosen.
            _fromId = (_bankCash.FirstOrDefault(x => x.Name == "Cash") ?? _bankCash.FirstOrDefault())?.Id ?? 0;
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not load accounts"); }
        // Runs even if loading failed, so the lists show as empty instead of holding stale state.
        MatchPay();
        ApplyInitialMoneyEntry();
        // With no preset, the first listed payee (the one owing the most) is preselected without
        // opening the entry panel, so the bills pane has something to show while nothing counts as
        // unsaved.
        if (_toId == 0 && _payMatches.Count > 0)
        {
            SelectPay(_payMatches[0], openEntry: false);
            _entryOpen = false;
        }
    }

    private void ApplyInitialMoneyEntry()
    {
        var preset = Host?.InitialMoneyEntry;
        if (preset == null) return;
        // The preset ledger must still be in the payee list; if it was removed or is a bank or
        // cash ledger, only a notice is shown.
        var supplier = _payTo.FirstOrDefault(l => l.Id == preset.LedgerId);
        if (supplier == null)
        {
            _notify = "The selected supplier is no longer available. · चुना हुआ सप्लायर उपलब्ध नहीं है।";
            return;
        }
        // Selecting the payee runs LoadBills and AutoFifo while the amount is still 0, so the
        // bills are allocated again below once the suggested amount is known.
        SelectPay(supplier, openEntry: true);
        if (preset.SuggestedAmount is > 0) _amount = preset.SuggestedAmount.Value;
        // A targeted invoice gets min(amount, balance) and every other bill gets 0: a 5,000
        // suggestion against a 3,000 bill settles 3,000 and leaves 2,000 as an advance. The dirty
        // flag stops later amount edits from refilling the bills oldest first.
        if (preset.InvoiceId is int invoiceId && _bills.Any(b => b.Row.InvoiceId == invoiceId))
        {
            foreach (var bill in _bills) bill.Amt = 0;
            var exact = _bills.First(b => b.Row.InvoiceId == invoiceId);
            exact.Amt = Math.Min(_amount, exact.Row.Balance);
            _allocDirty = true;
        }
        else AutoFifo();
        // Set last because LoadBills, called through SelectPay, clears _notify.
        _notify = "Supplier and bill are filled. Review the amount, then save. · सप्लायर, बिल और रकम जाँचकर सेव करें।";
    }

    private void BuildShortcuts()
    {
        // While a save is running, Busy reports true so the shortcut coach can hold shortcuts
        // back.
        _shortcuts.Busy = () => _saving;
        _shortcuts.Add("F", true, "Supplier · सप्लायर",
            () => JS.InvokeVoidAsync("dalrovioFocus", "moneyOutParty").AsTask()).Alias("F2");
        _shortcuts.Add("M", true, "Pay mode", () => { CycleMode(); return Task.CompletedTask; }).Alias("F4");
        // Availability predicates hide shortcuts that would do nothing, such as matching bills
        // without an amount, or saving without a payee and a positive amount.
        _shortcuts.Add("A", true, "Auto-match", () => { AutoFifo(); return Task.CompletedTask; },
            "⚡", enabled: () => _bills.Count > 0 && _amount > 0, shift: true);
        _shortcuts.Add("M", true, "Split payment", () => { OpenSplit(); return Task.CompletedTask; },
            "₹", enabled: () => _amount > 0, shift: true);
        _shortcuts.Add("S", true, "Save", () => Save(false), "💾", true,
            () => _toId > 0 && _amount > 0).Alias("F9");
        _shortcuts.Add("P", true, "Save & Print", () => Save(true), "🖨", enabled: () => _toId > 0 && _amount > 0);
        _shortcuts.Add("N", true, "New", NewEntry, "＋");
    }

    private void ShortcutInvoked() { }
    /// <summary>
    /// Focuses the root only after the first render, because the element reference is captured
    /// during rendering.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first) { if (first) await _root.FocusAsync(); }

    private void MatchPay()
    {
        // An empty query shows unpaid payees only, plus the current selection so it never drops
        // out of view, unless show-all is on or the filter is Expenses or Customers.
        var q = _payQuery.Trim();
        IEnumerable<Ledger> pool;
        if (q.Length == 0)
        {
            // Nothing typed: show the unpaid ones (Payment is for paying) — or all.
            pool = _showAllPayees || _payFilter is "expense" or "customer"
                ? _payTo
                : _payTo.Where(l => _payable.GetValueOrDefault(l.Id) > .005m || l.Id == _toId);
        }
        else
        {
            // A non-empty query matches ledger names, or the number of any of that ledger's open
            // bills, without regard to case; searching a bill number finds its supplier.
            pool = _payTo.Where(l => l.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || _openBills.Any(b => b.LedgerId == l.Id && b.Number.Contains(q, StringComparison.OrdinalIgnoreCase)));
        }
        _payMatches = pool.Where(l => _payFilter switch
        {
            "all" => true,
            "customer" => l.IsPartyLedger && _payeeTypes.GetValueOrDefault(l.Id) is PartyType.Customer or PartyType.Both,
            "supplier" => l.IsPartyLedger && _payeeTypes.GetValueOrDefault(l.Id) is PartyType.Supplier or PartyType.Both,
            "expense" => l.LedgerGroup?.Nature == LedgerNature.Expense,
            _ => false
        }).ToList();
        // Normal people and expenses remain primary. Real accounting/system groups are
        // kept together at the end so occasional bookkeeping entries are not mistaken
        // for everyday shop customers or suppliers.
        if (AccountingAtBottom) _payMatches = _payMatches.OrderBy(l => l.IsSystem).ToList();
        // At most 60 rows are rendered, and the keyboard highlight restarts at the top of each new
        // result.
        _payMatches = _payMatches.Take(60).ToList();
        _paySel = _payMatches.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Only the Expenses filter groups system ledgers last and shows the accounting headings.
    /// </summary>
    private bool AccountingAtBottom => _payFilter == "expense";

    private void SetPayFilter(string filter)
    {
        _payFilter = filter;
        MatchPay();
    }

    /// <summary>
    /// Expense nature wins first; then party ledgers are labelled by type, with a party of unknown
    /// type shown as "Supplier" and non-party ledgers as "Account".
    /// </summary>
    private string PayeeKind(Ledger ledger)
    {
        if (ledger.LedgerGroup?.Nature == LedgerNature.Expense) return "Expense";
        if (ledger.IsPartyLedger && _payeeTypes.GetValueOrDefault(ledger.Id) == PartyType.Both) return "Customer & supplier";
        if (ledger.IsPartyLedger && _payeeTypes.GetValueOrDefault(ledger.Id) == PartyType.Customer) return "Customer";
        return ledger.IsPartyLedger ? "Supplier" : "Account";
    }

    /// <summary>Switch between the everyday unpaid-only view and the full party list.</summary>
    private void ToggleAllPayees()
    {
        // The view is recomputed immediately so the list reflects the new setting.
        _showAllPayees = !_showAllPayees;
        MatchPay();
    }
    private void OnPayBlur() => _payFocused = false;

    /// <summary>
    /// openEntry separates a user pick, which opens the entry panel, clears the success message and
    /// marks the payee as chosen, from automatic preselection, which does neither.
    /// </summary>
    private void SelectPay(Ledger l, bool openEntry = true)
    {
        if (openEntry) _okMsg = null;
        if (_toId != l.Id)
        {
            // New payee: don't carry across someone else's amount / reference / note.
            if (_payeeChosenByUser && (_amount > 0 || _proofFile != null ||
                !string.IsNullOrWhiteSpace(_ref) || !string.IsNullOrWhiteSpace(_narration)))
            {
                _notify = "Person changed. Unsaved amount and details were cleared.";
            }
            // Amount, split, reference, note and proof are cleared only when the payee actually
            // changes; picking the same payee again keeps them.
            _amount = 0;
            _splitMode = false;
            _splitParts.Clear();
            _ref = null;
            _narration = null;
            _proofFile = null;
        }
        // Recomputed on every selection, so the same ledger picked under Suppliers and then under
        // Customers switches between bill settlement and on-account payment.
        _treatAsCustomer = _payFilter == "customer" ||
                           _payeeTypes.GetValueOrDefault(l.Id) == PartyType.Customer;
        if (openEntry) _payeeChosenByUser = true;
        _entryOpen = openEntry;
        // Clearing the query and rerunning MatchPay puts the list back in its idle view, with the
        // new selection kept in it.
        _toId = l.Id; _payQuery = ""; MatchPay(); _payFocused = false;
        PartyChanged();
        SyncDirty();
    }

    /// <summary>Bills and history are relative to the selected party, so refresh them
    /// whenever that party changes.</summary>
    private void PartyChanged()
    {
        // Resets the per-party view state before LoadBills, so the allocation and detail panels
        // never show another party's bills.
        _historyTake = 20;
        _allocDirty = false;
        _billDetail = null;
        _detailBillId = null;
        _showAllocation = false;
        _contextTab = "bills";
        LoadBills();
        try
        {
            var party = SelectedLedger;
            // Errors are caught here so a failing history load still leaves the freshly loaded
            // bills usable; the history is then empty.
            _history = party != null && party.Id > 0 ? Context.RecentMoneyBoth(party.Id, _historyTake) : new List<MoneyVoucherHistoryRow>();
        }
        catch (Exception ex) { _history = new List<MoneyVoucherHistoryRow>(); _notify = UiErrorReporter.Report(ex, "Could not load recent money"); }
    }

    private void ShowOlderMoney()
    {
        // Stops at 500 and needs a real party; each step reloads the whole list with a larger page
        // instead of appending.
        if (_historyTake >= 500) return;
        var party = SelectedLedger;
        if (party == null || party.Id <= 0) return;
        _historyTake = Math.Min(500, _historyTake + 20);
        try { _history = Context.RecentMoneyBoth(party.Id, _historyTake); }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not load older money"); }
    }

    private void ViewBill(OutstandingRow bill)
    {
        try
        {
            // The detail is loaded before the id is set, so if loading throws, the previously open
            // bill stays as it was.
            _billDetail = Context.BillDetail(bill, true);
            _detailBillId = bill.InvoiceId;
            _contextTab = "bills";
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not load bill details"); }
    }

    private void ToggleBill(OutstandingRow bill)
    {
        // Clicking the expanded bill again collapses it; clicking another bill loads that one and
        // replaces the panel.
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

    /// <summary>A supplier payment pays open PURCHASE BILLS — or, with zero bills selected,
    /// goes on account (a supplier advance). Money In's inverse.</summary>
    private void LoadBills()
    {
        // Clears _notify as well, which is why callers that want to show a message set it after
        // this runs.
        _bills.Clear(); _notify = null; _singleBillId = null;
        if (_toId == 0) return;
        // Customer payments load no bills and are marked dirty, so AmountChanged never tries to
        // spread the amount over them.
        if (IsCustomerPayment)
        {
            // Payment to a customer account is an on-account outflow, never a purchase
            // bill settlement.
            _allocDirty = true;
            return;
        }
        try
        {
            // Oldest first, sorted in memory.
            foreach (var r in Settlements.OutstandingPurchasesOfLedger(_toId).OrderBy(r => r.Date))
                _bills.Add(new Alloc { Row = r });
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not load open purchase bills"); return; }
        // A fresh load always starts from the oldest-first split of the current amount.
        AutoFifo();
    }

    // ---- settlement interaction ----
    private void AmountChanged(decimal amount)
    {
        // Any amount edit hides the last "saved" message.
        _okMsg = null;
        // Changing the amount invalidates a custom split — the parts reference the OLD
        // total, and silently keeping them would leave a voucher that doesn't sum to
        // `Amount`. Reset to one line; the cashier re-opens Split if they want more.
        if (_amount != amount && _splitMode)
        {
            _splitMode = false;
            _splitParts.Clear();
        }
        _amount = amount;
        // A pinned single bill takes priority; otherwise manual allocations are kept as they are,
        // which can leave the form over-allocated after lowering the amount until bills are
        // changed or the automatic split is used.
        if (!KeepOnSingleBill() && !_allocDirty) AutoFifo();
        SyncDirty();
    }

    private void FillFullDue()
    {
        // Sets the amount to every open bill's balance, so with clean allocations the oldest-first
        // fill settles each bill exactly.
        AmountChanged(_bills.Sum(b => b.Row.Balance));
    }

    private void OnlyThisBill(Alloc bill)
    {
        // Set before AmountChanged so KeepOnSingleBill sees it and puts the whole balance on this
        // bill alone.
        _singleBillId = bill.Row.InvoiceId;
        AmountChanged(bill.Row.Balance);
    }

    /// <summary>When the cashier explicitly selected one bill, keep that bill targeted while the
    /// money total is edited. Returning false leaves the existing FIFO behaviour unchanged.</summary>
    private bool KeepOnSingleBill()
    {
        // If no bill is pinned, or the pinned bill has left the list, the pin is dropped and
        // normal allocation resumes.
        if (_singleBillId is not { } id || _bills.FirstOrDefault(b => b.Row.InvoiceId == id) is not { } target)
        {
            _singleBillId = null;
            return false;
        }
        // The pinned bill gets the amount capped at its balance and the others get 0: paying 1,500
        // on a 1,000 bill settles 1,000 and leaves 500 as an advance.
        foreach (var bill in _bills) bill.Amt = ReferenceEquals(bill, target) ? Math.Min(Math.Max(0, _amount), bill.Row.Balance) : 0;
        _allocDirty = true;
        return true;
    }

    private void ChangeAllocation(Alloc bill, ChangeEventArgs e)
    {
        // Clamps the typed value to the range 0 to the bill's balance; typing 1,500 on a 1,000
        // bill stores 1,000, and text that does not parse stores 0.
        bill.Amt = Math.Clamp(Dec(e), 0, bill.Row.Balance);
        _allocDirty = true;
        _singleBillId = null;
        SyncDirty();
    }

    private void AutoFifo()
    {
        decimal rem = Math.Max(0, _amount);
        // Walks the bills in list order (oldest first) and gives each the smaller of what remains
        // and its balance. An amount of 1,500 over balances 1,000 and 800 gives 1,000 then 500; an
        // amount of 2,000 gives 1,000 and 800 with 200 left as an advance.
        foreach (var bill in _bills) { bill.Amt = Math.Min(rem, bill.Row.Balance); rem -= bill.Amt; }
        _allocDirty = false;
        _singleBillId = null;
        SyncDirty();
    }

    private void AdvanceOnly()
    {
        // With every bill at zero, the whole amount becomes OnAccount and is saved as a supplier
        // advance.
        foreach (var bill in _bills) bill.Amt = 0;
        _allocDirty = true;
        _singleBillId = null;
        SyncDirty();
    }

    /// <summary>Refresh bill balances immediately before saving so another operator's
    /// payment cannot over-settle a bill that was open when this voucher was opened.</summary>
    private bool EnsureBillSplitFresh()
    {
        // Only supplier payments with a real ledger are checked; everything else passes straight
        // through.
        if (!IsSupplierParty || SelectedLedger is not { Id: > 0 } ledger) return true;
        try
        {
            var latest = Settlements.OutstandingPurchasesOfLedger(ledger.Id)
                .OrderBy(x => x.Date).ThenBy(x => x.InvoiceId).ToList();
            // The bills count as unchanged only when both lists have the same number of rows and
            // every fresh row matches an existing invoice with the same balance.
            bool sameBills = latest.Count == _bills.Count && latest.All(x =>
                _bills.Any(b => b.Row.InvoiceId == x.InvoiceId && b.Row.Balance == x.Balance));
            if (sameBills) return true;

            // Manual amounts are carried over per invoice and capped at the new balance: 1,000
            // typed on a bill now owing 700 becomes 700, and new invoices start at 0. Automatic
            // splits are simply recomputed.
            var priorAmounts = _bills.ToDictionary(x => x.Row.InvoiceId, x => x.Amt);
            bool manual = _allocDirty;
            _bills.Clear();
            foreach (var row in latest)
            {
                _bills.Add(new Alloc
                {
                    Row = row,
                    Amt = manual ? Math.Min(row.Balance, priorAmounts.GetValueOrDefault(row.InvoiceId)) : 0
                });
            }
            if (!manual) AutoFifo();
            _billDetail = null; _detailBillId = null;
            _notify = "Open bills changed while you were entering this payment. Review the updated split, then save again.";
            // Returns false so Save stops; the user reviews the new split and saves again, at
            // which point the check passes.
            return false;
        }
        catch (Exception ex)
        {
            _notify = UiErrorReporter.Report(ex, "Could not check the latest bill balances");
            return false;
        }
    }

    private void CycleMode()
    {
        // FindIndex returns -1 when the mode is Split, which is not in Modes, so the next mode is
        // index 0 (Cash).
        int i = Array.FindIndex(Modes, m => m.Val == _mode);
        SetMode(Modes[(i + 1) % Modes.Length].Val);
    }

    /// <summary>Mode and account are one choice: keep Cash with the cash account, and let
    /// a bank-style mode pick the matching bank account automatically.</summary>
    private void SetMode(PayMode mode)
    {
        _mode = mode;
        // Leaving a reference on a cash payment would save a hidden value, because the reference
        // field is not rendered for Cash.
        if (_mode == PayMode.Cash) _ref = null;
        // Each mode remembers the account the cashier last picked for it.
        string? preferredName = mode switch { PayMode.Upi => "UPI Collection · यूपीआई", PayMode.Card => "Card Collection · कार्ड", PayMode.Cash => "Cash", _ => null };
        // Account choice falls through in order: the last explicit pick for this mode if it still
        // fits; the preferred ledger by exact name; for bank-style modes, the account chosen by
        // BankAccountFor; otherwise the current account if it fits, else the only fitting account,
        // else 0.
        if (_lastExplicitAccount.TryGetValue(mode, out var chosen)
            && AccountsForMode.Any(l => l.Id == chosen)) _fromId = chosen;
        else if (preferredName is { } named && _bankCash.FirstOrDefault(x => x.Name == named) is { } named_)
            _fromId = named_.Id;
        else if (VoucherService.IsBankMode(mode)) _fromId = VoucherService.BankAccountFor(_bankCash, _fromId);
        else if (!AccountsForMode.Any(l => l.Id == _fromId))
            _fromId = AccountsForMode.Count() == 1 ? AccountsForMode.First().Id : 0;
        // Changing the mode cancels any split, because split parts carry their own modes.
        _splitMode = false;
        _splitParts.Clear();
        SyncDirty();
    }

    /// <summary>
    /// Mirrors the render warning: a bank-style mode chosen outside split mode with no bank account
    /// in the list.
    /// </summary>
    private bool NoBankForMode => !_splitMode && VoucherService.IsBankMode(_mode) && !_bankCash.Any(VoucherService.IsBankAccount);
    private const string NoBankText = "No bank account yet. Add it under Ledgers (group Bank Accounts) to record a cheque or bank transfer.";

    private void OpenSplit()
    {
        if (_amount <= 0)
        {
            _notify = "Enter the amount paid before splitting it.";
            return;
        }
        // The editor is seeded with one part covering the full amount from the current account and
        // mode, but only when no parts exist and an account is chosen.
        if (_splitParts.Count == 0 && _fromId > 0)
            _splitParts.Add(new AccountPaymentPartInput { LedgerId = _fromId, PaymentMode = _mode, Amount = _amount });
        _showSplit = true;
    }

    private Task ApplySplit(List<AccountPaymentPartInput> parts)
    {
        _splitParts.Clear();
        _splitParts.AddRange(parts);
        // A single applied part is not a split: its account and mode become the plain voucher
        // route. Two or more switch to Split mode, and an empty list leaves the account and mode
        // as they were.
        _splitMode = parts.Count > 1;
        if (parts.Count > 0)
        {
            // Legacy voucher fields mirror the first part; the real split is AccountSplit.
            _fromId = parts[0].LedgerId;
            _mode = parts.Count == 1 ? parts[0].PaymentMode : PayMode.Other;
        }
        _showSplit = false;
        SyncDirty();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancelling only hides the editor; the previously applied parts and mode stay.
    /// </summary>
    private Task CloseSplit()
    {
        _showSplit = false;
        return Task.CompletedTask;
    }

    private void BankChanged(ChangeEventArgs e)
    {
        // A value that does not parse becomes 0, which blocks saving until a real account is
        // picked.
        _fromId = int.TryParse(e.Value?.ToString(), out var i) ? i : 0;
        // Picking a bank account narrows the modes accordingly: a bank account can't
        // take cash, and a cash account can't take cheque/UPI/bank-transfer.
        var account = _bankCash.FirstOrDefault(x => x.Id == _fromId);
        // UPI and Card stay as they are on a bank account, which accepts them; any other
        // combination lets ModeForAccount choose a mode that suits the picked account.
        if (account != null && (_mode is not (PayMode.Upi or PayMode.Card)
            || !VoucherService.IsBankAccount(account)))
            _mode = VoucherService.ModeForAccount(account, _mode);
        if (_mode == PayMode.Cash) _ref = null;
        // An explicit pick is remembered for the resulting mode only if that mode accepts the
        // account, so SetMode can restore it later.
        if (_fromId > 0 && AccountsForMode.Any(l => l.Id == _fromId)) _lastExplicitAccount[_mode] = _fromId;
        SyncDirty();
    }

    /// <summary>
    /// Used for split captions and the printed route; an unknown ledger falls back to the part's
    /// mode name.
    /// </summary>
    private string PartCaption(AccountPaymentPartInput p) =>
        (_bankCash.FirstOrDefault(x => x.Id == p.LedgerId)?.Name ?? p.PaymentMode.ToString()) + " " + Money(p.Amount);

    /// <summary>
    /// Parts of the current split; they are only meaningful while _splitMode is true and are
    /// cleared whenever the amount, payee or mode changes.
    /// </summary>
    private readonly List<AccountPaymentPartInput> _splitParts = new();
    /// <summary>
    /// Mode to ledger id of the account the user last picked by hand for that mode, kept for the
    /// whole session because Reset does not clear it.
    /// </summary>
    private readonly Dictionary<PayMode, int> _lastExplicitAccount = new();
    // ---- save ----
    private async Task Save(bool print)
    {
        // Checks run in order and each one stops with a single message: amount, account, payee,
        // over-allocation, then the bill freshness check, which may rewrite the split and ask for
        // another save.
        if (_saving) return;
        if (_amount <= 0) { _notify = "Enter the amount paid."; return; }
        if (_fromId == 0) { _notify = VoucherService.IsBankMode(_mode) ? "Choose the bank account the money went from." : "Choose the cash or bank account the money came from."; return; }
        if (SelectedLedger == null) { _notify = "Choose who or what you paid."; return; }
        if (Over) { _notify = "You've matched more than the amount paid — reduce a bill's Settle."; return; }
        if (!EnsureBillSplitFresh()) return;
        // A plain payment is shaped as one part so the cash shortfall check can treat plain and
        // split payments the same way.
        var parts = _splitMode ? _splitParts : new List<AccountPaymentPartInput>
        {
            new() { LedgerId = _fromId, PaymentMode = _mode, Amount = _amount }
        };
        // CashShortfall yields a value only for a part that would overdraw its account; each one
        // is listed with its balance and gap, and the user must confirm in a browser dialog to go
        // on.
        var shortfalls = parts.Select(x => (Part: x, Gap: Vouchers.CashShortfall(x.LedgerId, x.Amount)))
            .Where(x => x.Gap.HasValue).ToList();
        if (shortfalls.Count > 0)
        {
            string lines = string.Join("\n", shortfalls.Select(x =>
                $"{_bankCash.FirstOrDefault(l => l.Id == x.Part.LedgerId)?.Name ?? "Cash"}: available ₹{x.Gap!.Value.balance:N2}, short ₹{x.Gap.Value.shortfall:N2}"));
            if (!await JS.InvokeAsync<bool>("confirm", $"Cash account is short:\n{lines}\nContinue?")) return;
        }
        _saving = true;
        try
        {
            // The payee name and advance are captured before Reset clears the fields they come
            // from.
            string name = SelectedLedger.Name; decimal onAccount = OnAccount;
            var v = new Meltedex.Billing.Domain.PaymentVoucher
            {
                VoucherDate = _date, BankCashLedgerId = _fromId, AgainstLedgerId = _toId,
                Amount = _amount, PaymentMode = _mode,
                RefNumber = string.IsNullOrWhiteSpace(_ref) ? null : _ref.Trim(),
                Narration = string.IsNullOrWhiteSpace(_narration) ? null : _narration.Trim()
            };
            // Only bills with a positive amount become allocations; whatever the bills don't take
            // is left for the voucher service to handle, and the account parts are sent only in
            // split mode.
            var allocs = _bills.Where(b => b.Amt > 0).Select(b => new BillAllocation(b.Row.InvoiceId, b.Amt)).ToList();
            var saved = Vouchers.CreatePayment(v, allocations: allocs,
                paymentParts: _splitMode ? _splitParts : null);
            // After a failed save the bills are checked again. If they changed, the freshness
            // notice replaces the service error; either way the entry is kept for another try.
            if (!saved.Success) { if (EnsureBillSplitFresh()) _notify = saved.Error; return; }
            // Proof is attached only after the voucher exists, because it needs the saved id; a
            // failed attach does not undo the payment.
            var attached = _proofFile == null ? null : Documents.AddToPayment(saved.Value!.Id, _proofFile);
            string? proofWarning = attached is { Success: false }
                ? "Payment saved, but proof was not attached. Find this payment in Money history to attach it later. " + attached.Error
                : null;
            if (print)
            {
                // The printed route is the split caption in split mode, otherwise the mode's
                // label.
                string route = _splitMode ? SplitCaption
                    : Modes.FirstOrDefault(m => m.Val == _mode)?.Label ?? _mode.ToString();
                Host?.PrintPaymentVoucher?.Invoke(new PaymentPrintInfo(
                    saved.Value!.VoucherNumber, v.VoucherDate, name, v.Amount, route, v.RefNumber, v.Narration));
            }
            // The on-account note is added only when there were bills, so expense and customer
            // payments, which have no bills, are not described as "on account".
            string on = onAccount > .005m && _bills.Count > 0 ? $" · ₹{onAccount:N2} on account" : "";
            _okMsg = $"✓ {saved.Value!.VoucherNumber} saved · ₹{_amount:N2} paid to {name}{on}";
            if (attached is { Success: true })
                _okMsg += " · Proof saved on this PC; it will be shared when linked PCs can receive it.";
            // Asks the host to offer a transaction message for the saved voucher.
            Host?.RequestTransactionMessage(WhatsAppDocumentType.Payment, saved.Value!.Id);
            Reset();
            try
            {
                // Balances are reloaded after the save so the payee list and the next preselection
                // reflect the bills this payment settled.
                RefreshOutstanding();
                MatchPay();
                if (_payMatches.Count > 0) SelectPay(_payMatches[0], openEntry: false);
            }
            catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Saved, but could not refresh outstanding balances"); }
            // The proof warning is added last because Reset and the reselection through LoadBills
            // both clear _notify.
            if (proofWarning != null) _notify = _notify == null ? proofWarning : _notify + "\n" + proofWarning;
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not save"); }
        finally { _saving = false; }
    }

    private void Reset()
    {
        // Returns every entry field to its startup value; the history and per-mode account memory
        // follow their own rules below and in _lastExplicitAccount.
        _amount = 0; _toId = 0; _payQuery = ""; _payMatches = new(); _paySel = -1; _payFocused = false;
        _treatAsCustomer = false;
        _entryOpen = false;
        _showAllocation = false;
        _payeeChosenByUser = false;
        _detailBillId = null;
        _mode = PayMode.Cash; _ref = null; _narration = null; _proofFile = null;
        // Uses the same default source account rule as startup: the ledger named "Cash", else the
        // first bank or cash ledger, else none.
        _fromId = (_bankCash.FirstOrDefault(x => x.Name == "Cash") ?? _bankCash.FirstOrDefault())?.Id ?? 0;
        _splitMode = false; _showSplit = false; _splitParts.Clear();
        _date = DateTime.Today; _cur = 0; _allocDirty = false; _bills.Clear(); _notify = null;
        // With the query empty, MatchPay rebuilds the idle unpaid list, and focus returns to the
        // root so shortcuts keep working.
        _billDetail = null; _history.Clear(); _contextTab = "bills"; MatchPay(); _root.FocusAsync();
        SyncDirty();
    }

    private void RefreshOutstanding()
    {
        // Only the open bills and totals are reloaded; the ledger list itself is kept and just
        // re-sorted by the new amounts owed.
        _openBills = Settlements.OutstandingPurchases();
        _payable = _openBills.GroupBy(r => r.LedgerId).ToDictionary(g => g.Key, g => g.Sum(r => r.Balance));
        _payTo = _payTo.OrderByDescending(l => _payable.GetValueOrDefault(l.Id)).ThenBy(l => l.Name).ToList();
    }

    private async Task NewEntry()
    {
        // Unsaved work needs a confirmation in a browser dialog; declining leaves everything as it
        // was.
        if (HasUnsavedChanges
            && !await JS.InvokeAsync<bool>("confirm", "Clear this unsaved payment and start a new one?\nयह अधूरा भुगतान हटाकर नया शुरू करें?"))
            return;
        Reset();
        // Unlike the reset after saving, a new entry opens the form panel at once.
        _entryOpen = true;
        _okMsg = null;
    }

    // ---- keyboard ----
    private async Task OnKey(KeyboardEventArgs e)
    {
        // Registered shortcuts take priority; other keys go to the payee dropdown while it has
        // focus, and otherwise move the bill cursor.
        if (await _shortcuts.HandleAsync(e)) return;
        if (_payFocused)
        {
            switch (e.Key)
            {
                case "ArrowDown": _paySel = Math.Min(_payMatches.Count - 1, _paySel + 1); break;
                case "ArrowUp": _paySel = Math.Max(0, _paySel - 1); break;
                case "Enter": if (_paySel >= 0 && _paySel < _payMatches.Count) SelectPay(_payMatches[_paySel]); break;
                // Escape restores the selected payee's name in the search box and closes the
                // dropdown without changing the selection.
                case "Escape": _payQuery = SelectedLedger?.Name ?? ""; _payMatches = new(); _paySel = -1; break;
            }
        }
        else if (_editingCell)
        {
            // The Settle cell follows its own text-input convention — arrows move the caret — so it must not also move the bill selection.
        }
        else
        {
            // The cursor stays within the bills; with no bills, ArrowDown gives -1.
            if (e.Key == "ArrowDown") _cur = Math.Min(_bills.Count - 1, _cur + 1);
            else if (e.Key == "ArrowUp") _cur = Math.Max(0, _cur - 1);
        }
    }

    private async Task PaySearchKey(KeyboardEventArgs e)
    {
        // Marks the dropdown as active before forwarding, so arrows and Enter typed in the search
        // box move and pick matches.
        _payFocused = true;   // arrow keys / Enter apply to the dropdown even from the input
        await OnKey(e);
    }

    /// <summary>
    /// Calls a page script function; the theme itself is handled outside this component.
    /// </summary>
    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");
    private static string AgeText(OutstandingRow r) => r.IsOverdue ? $"{r.DaysOverdue}d · {r.Bucket}" : (r.IsDueToday ? "Due today" : "Not due");
    /// <summary>
    /// Formats with Indian grouping and two decimals, so 1234.5 shows as ₹1,234.50.
    /// </summary>
    private static string Money(decimal d) => "₹" + d.ToString("N2", CultureInfo.GetCultureInfo("en-IN"));

    /// <summary>Editable settle cell — blank rather than a noisy ₹0.00 until the cashier types.</summary>
    private static string Num(decimal d) => d == 0 ? "" : d.ToString("0.##");
    /// <summary>
    /// Text that does not parse becomes 0, so clearing an input means zero rather than an error.
    /// </summary>
    private static decimal Dec(ChangeEventArgs e) => decimal.TryParse(e.Value?.ToString(), out var d) ? d : 0;

    /// <summary>Reports unsaved changes for the host window's navigation and close guards.</summary>
    private void SyncDirty() => Host?.SetDirty(HasUnsavedChanges);

    /// <summary>
    /// Looks up a bilingual text for the key, passing "Money Out" as the second argument.
    /// </summary>
    private static string L(string key) => UiLocalizer.Bilingual(key, "Money Out");

    /// <summary>A selectable mode option.</summary>
    private record Mode(PayMode Val, string Label);

    /// <summary>
    /// Pairs one open bill with the amount this payment puts on it; the amount is the only mutable
    /// part and is kept between 0 and the bill's balance by every writer except the one-bill
    /// preset, which caps it there as well.
    /// </summary>
    private sealed class Alloc
    {
        public required OutstandingRow Row { get; init; }
        public decimal Amt { get; set; }
    }
}
