/*
 * Runs the calculations and handlers behind the detailed-sale counter. It tracks how a corrected
 * bill's money moves: what already stands received, the refund or extra that follows, and which
 * receipts go with the bill when the customer changes. It also builds the payment-mode labels, the
 * bill-account pick, credit days and due date, and the after-save print setup. Handlers change the
 * component's fields and then call Recalc, when amounts depend on the change, and SyncDirty.
 * OnInitialized loads print settings and masters, subscribes to the host's events and opens a
 * correction when the host names one.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>The detailed tax-invoice counter, running as Blazor in the host window.</summary>
public partial class DetailedSale : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// When null, no reload or print-outcome events are subscribed and no correction is ever
    /// loaded, so the counter starts a new bill.
    /// </summary>
    [Parameter] public BlazorHostBridge? Host { get; set; }

    #region Column preferences

    /// <summary>
    /// Scoped per company and per user; a missing company or user falls back to 0 or "anonymous",
    /// so a key always forms.
    /// </summary>
    string DetailColumnPreferenceKey =>
        $"dalrovio:detailed-sale:columns:v1:{Session.CurrentCompany?.Id ?? 0}:{Session.CurrentUser?.Username ?? "anonymous"}";

    #endregion

    #region Refund or extra from a changed bill

    /// <summary>Money moves on a correction unless the operator splits the payment by hand.</summary>
    private bool CorrectionMoney => _correctingId is not null && !_manualSplit;

    /// <summary>This bill's linked sales returns.</summary>
    private List<SettlementService.LinkedMoney> LinkedReturns =>
        _linkedMoney.Where(m => m.Kind != "Receipt").ToList();

    /// <summary>The customer is fixed while returns are linked.</summary>
    private bool CustomerLocked => _correctingId is not null && LinkedReturns.Count > 0;

    /// <summary>
    /// Two returns read as "sales return A (amount); sales return B (amount)", joined by a
    /// semicolon.
    /// </summary>
    private string LinkedReturnText =>
        string.Join("; ", LinkedReturns.Select(m => $"sales return {m.Number} ({Money(m.Amount)})"));

    /// <summary>The customer pick changed while correcting.</summary>
    private bool CustomerChanged => _correctingId is not null && _partyId != 0 && _partyId != _origPartyId;

    /// <summary>Receipts stand against the old customer and the bill moves — ask what happens to them.</summary>
    private bool AskReceipts => CustomerChanged && _linkedReceipts.Count > 0;

    /// <summary>Paid up front by a customer with their own account, and the bill moves away from them.</summary>
    private bool AskCounter =>
        CustomerChanged && !_origPartySystem && _origPaidNow > 0.005m;

    /// <summary>Either question.</summary>
    private bool AskWhoPaid => AskReceipts || AskCounter;

    private string CounterBlockText =>
        "Then this bill stays with " + _origPartyName + ". Choose them again as the customer.";

    /// <summary>The operator chose to leave the payment with the previous customer.</summary>
    private bool CounterBlocked =>
        AskCounter && _counterChoice is ReceiptMoveKind.Keep;

    /// <summary>
    /// Only SyncDirty follows, because SettledKept ignores this choice; it changes CounterBlocked
    /// and nothing the totals read.
    /// </summary>
    private void ChooseCounter(ReceiptMoveKind kind)
    {
        _counterChoice = kind;
        SyncDirty();
    }

    /// <summary>
    /// Null means no choice yet, and null never equals Transferred, so SettledKept treats undecided
    /// receipts as kept. Example: _origSettled 1000, receipts allocated 600 and 400, the first
    /// (amount 700) transferred: 1000 − 1000 + 700 = 700.
    /// </summary>
    private ReceiptMoveKind? ChoiceFor(LinkedReceipt r) =>
        _receiptChoice.TryGetValue(r.ReceiptId, out var k) ? k : null;

    /// <summary>What still stands settled against this bill: the earlier settlements less the receipts
    /// that stay with the old customer, plus the receipts transferred along with the bill.</summary>
    private decimal SettledKept => AskReceipts
        ? Rounding.Money(_origSettled
            - _linkedReceipts.Sum(r => r.AllocatedToThisBill)
            + _linkedReceipts.Where(r => ChoiceFor(r) == ReceiptMoveKind.ReassignToSelectedCustomer).Sum(r => r.Amount))
        : _origSettled;

    /// <summary>Whether what was received covers the bill's original total.</summary>
    private bool OriginalFullyPaid =>
        _origPaidNow + SettledKept >= _originalGrand - 0.005m;

    /// <summary>Load the receipts standing against this bill, with no choice made yet.</summary>
    private void LoadLinkedReceipts(int invoiceId)
    {
        // Choices are keyed by receipt id, so they are cleared whenever the list is replaced.
        _linkedReceipts = Invoices.LinkedReceipts(invoiceId);
        _receiptChoice.Clear();
    }

    private void ChooseWhoPaid(LinkedReceipt r, ReceiptMoveKind kind)
    {
        // A transfer the receipt does not allow is ignored without a message, and the earlier
        // choice stays.
        if (kind == ReceiptMoveKind.ReassignToSelectedCustomer && !r.TransferAllowed)
        {
            return;
        }
        _receiptChoice[r.ReceiptId] = kind;
        // Recalc is needed because the choice changes SettledKept, and with it the refund, extra
        // and balance.
        Recalc();
        SyncDirty();
    }

    /// <summary>The name of the account this bill goes through, when that account is linked to the ledger.</summary>
    private string? UpiInto =>
        (_acctChoice.Accounts.FirstOrDefault(a => a.Id == _acctId) ?? _acctChoice.Default) is { LedgerSyncId: not null } being_used
            ? being_used.DisplayName
            : null;

    /// <summary>
    /// Outside split mode a credit bill never counts as UPI, even when _mode is still Upi.
    /// </summary>
    private bool UsesUpi => _splitMode
        ? _paymentParts.Any(p => p.PaymentMode == PaymentMode.Upi)
        : !_credit && _mode == PaymentMode.Upi;

    #endregion

    #region Bill account — the business account this bill settles with

    private void LoadBillAccounts()
    {
        _acctChoice = BillAccounts.Choice();
        // The default is preselected only when the choice is offered; otherwise no account is
        // chosen.
        _acctId = _acctChoice.Offered ? _acctChoice.Default?.Id : null;
        _acctKeepName = null;
    }

    /// <summary>The operator picked one on the counter.</summary>
    private void SetBillAccount(string? id)
    {
        _acctId = id;
        SyncDirty();
    }

    /// <summary>What the saved row will be called — the kept name when none is chosen, else the chosen
    /// account, else the default account.</summary>
    private string BillAccountName =>
        (_acctId is null ? _acctKeepName : null)
        ?? _acctChoice.Accounts.FirstOrDefault(a => a.Id == _acctId)?.DisplayName
        ?? _acctChoice.Default?.DisplayName
        ?? "None";

    #endregion

    #region Who paid before

    /// <summary>The parts the payment screen starts from: the correction plan, else the counter's own
    /// split or single payment.</summary>
    private IReadOnlyList<PaymentPartInput> SplitSeed
    {
        get
        {
            // Outside a correction plan, a single payment becomes one part only when money is paid
            // now in an immediate mode; credit yields no parts.
            if (!CorrectionMoney || _corrPlan is null)
            {
                return !_splitMode
                    ? (_paidNow > 0m && IsImmediateMode(_mode)
                        ? [new PaymentPartInput { PaymentMode = _mode, Amount = _paidNow }]
                        : [])
                    : _paymentParts;
            }

            return _corrPlan.Parts;
        }
    }

    /// <summary>Works out the correction's payment plan and what stands paid now.</summary>
    private void ApplyCorrectionMoney()
    {
        // Unless the operator typed an amount, the extra is collected only when the original bill was fully paid.
        if (!_collectExtraSet)
        {
            // Example: 1000 received in full and the new total is 1200, so 200 is collected; a
            // partly paid original collects 0.
            _collectExtra = OriginalFullyPaid ? CorrectionExtra : 0m;
        }
        // Clamping keeps a typed amount within 0 to the extra; typing 500 when the extra is 200
        // collects 200.
        _collectExtra = Math.Clamp(Rounding.Money(_collectExtra), 0m, CorrectionExtra);

        // A refund is planned in cash; otherwise the plan uses MoveMode.
        _corrPlan = CorrectionPayment.For(_earlierParts, SettledKept, _grand, _collectExtra,
            CorrectionRefund > 0.005m ? PaymentMode.Cash : MoveMode);

        _paidNow = _corrPlan.PaidNow;
        // Nothing paid now makes the bill credit.
        _credit = _paidNow <= 0.005m;
    }

    private void UpdateCollectExtra(ChangeEventArgs e)
    {
        // Negative input becomes 0, and setting the flag stops ApplyCorrectionMoney from choosing
        // the default again.
        _collectExtra = Math.Max(0m, Dec(e));
        _collectExtraSet = true;
        Recalc();
        SyncDirty();
    }

    private static IEnumerable<PaymentMode> EarlierModes(PaymentMode own)
    {
        // The bill's own mode is appended when it is not a counter mode, so it always stays
        // selectable.
        return CounterModes.Contains(own)
            ? CounterModes
            : CounterModes.Append(own);
    }

    /// <summary>
    /// Unparsable input falls back to Cash.
    /// </summary>
    private static PaymentMode ParseMode(ChangeEventArgs e) =>
        int.TryParse(e.Value?.ToString(), out var mode) ? (PaymentMode)mode : PaymentMode.Cash;

    private void SetEarlierMode(int index, PaymentMode mode)
    {
        // An out-of-range index is ignored.
        if (index < 0 || index >= _earlierParts.Count || mode == PaymentMode.Other)
        {
            return; // adjustment is settlement, not how a payment is taken
        }

        _earlierParts[index].PaymentMode = mode;
        // With a single earlier part, its mode becomes the collection mode too, unless the
        // operator chose one or the bill is credit.
        if (_earlierParts.Count == 1 && !_collectModeChosen && !_credit)
        {
            _mode = mode;
        }
        Recalc();
        SyncDirty();
    }

    /// <summary>One figure per way, however many lines carried it, in a fixed order.</summary>
    private static string Said(IEnumerable<PaymentPartInput> parts) =>
        CorrectionPayment.Describe(parts.GroupBy(p => p.PaymentMode)
            .OrderBy(g => g.Key)
            .Select(g => new PaymentPartInput { PaymentMode = g.Key, Amount = g.Sum(p => p.Amount) }));

    /// <summary>The earlier payment as recorded — said only when what the operator gave differs from it.</summary>
    private string? EarlierWas
    {
        get
        {
            // Comparing grouped totals makes different line splits with the same per-mode sums
            // count as unchanged.
            if (Said(_earlierParts) == Said(_origParts))
            {
                return null;
            }

            var earlier = _origParts.Select(p => p.PaymentMode).Distinct().ToList();
            // A single earlier mode is named alone; several are described with their amounts.
            return earlier.Count == 1 ? ModeName(earlier[0]) : Said(_origParts);
        }
    }

    /// <summary>What goes back to the customer, one part per way.</summary>
    private List<PaymentPartInput> Refunds => _corrPlan?.Refunds
        .Where(p => p.Amount > 0.005m).ToList() ?? [];

    /// <summary>The pay-back heading — naming the way when there is only one.</summary>
    private string PayBackLabel =>
        Refunds.Select(p => p.PaymentMode).Distinct().Count() == 1
            ? "Pay back · " + ModeName(Refunds[0].PaymentMode)
            : "Pay back";

    /// <summary>
    /// With one mode or none, the plain refund total is shown; otherwise each mode's part is
    /// listed.
    /// </summary>
    private string PayBackAmount =>
        Refunds.Select(p => p.PaymentMode).Distinct().Count() <= 1
            ? Money(CorrectionRefund)
            : CorrectionPayment.Describe(Refunds);

    /// <summary>
    /// With no positive refund parts, the refund total is still shown.
    /// </summary>
    private string PayBackText => Refunds.Count == 0
        ? Money(CorrectionRefund)
        : CorrectionPayment.Describe(Refunds);

    /// <summary>
    /// Every mode not listed, Cash included, reads as "Cash".
    /// </summary>
    private static string ModeName(PaymentMode mode) => mode switch
    {
        PaymentMode.Upi   => "UPI",
        PaymentMode.Card  => "Card",
        PaymentMode.Cheque => "Cheque",
        PaymentMode.Bank  => "Bank transfer",
        _ => "Cash"
    };

    private static string ModeLocal(PaymentMode mode) => mode switch
    {
        PaymentMode.Upi   => "यूपीआई",
        PaymentMode.Card  => "कार्ड",
        PaymentMode.Cheque => "चेक",
        PaymentMode.Bank  => "बैंक",
        _ => "नकद"
    };

    /// <summary>
    /// Gives the lower-case enum name, for example "upi".
    /// </summary>
    private static string ModeKey(PaymentMode mode) => mode.ToString().ToLowerInvariant();

    /// <summary>The mode the bill is paid in now; on a credit bill, the mode it was first paid in,
    /// else cash.</summary>
    private PaymentMode MoveMode => IsImmediateMode(_mode)
        ? _mode
        : _origParts.FirstOrDefault()?.PaymentMode ?? PaymentMode.Cash;

    /// <summary>Everything received against the bill: paid up front plus what stays settled.</summary>
    private decimal AlreadyReceived => Rounding.Money(_origPaidNow + SettledKept);

    /// <summary>
    /// Example: 1000 received and a new total of 800 give a refund of 200 and an extra of 0; at
    /// most one of the pair is non-zero.
    /// </summary>
    private decimal CorrectionRefund => Math.Max(0m, Rounding.Money(AlreadyReceived - _grand));

    private decimal CorrectionExtra => Math.Max(0m, Rounding.Money(_grand - AlreadyReceived));

    /// <summary>
    /// Cheque and bank read as "Cash" here.
    /// </summary>
    private string ShortMode => MoveMode switch
    {
        PaymentMode.Upi  => "UPI",
        PaymentMode.Card => "Card",
        _ => "Cash"
    };

    #endregion

    #region Printing outcome

    private void OnPrintOutcome(int id, bool printed, string? printer)
    {
        var saved = _lastSaved;
        // An outcome for another or older bill is dropped.
        if (saved is null || saved.Id != id)
        {
            return;
        }

        // Printed never goes back to false, and a failed print keeps the earlier printer name.
        _lastSaved = saved with
        {
            Printing = false,
            Printed = printed || saved.Printed,
            PrintedOn = printed ? printer : saved.PrintedOn
        };
        // The event may arrive off the render thread, so the re-render goes through InvokeAsync.
        _ = InvokeAsync(StateHasChanged);
    }

    #endregion

    #region Customer, tax and credit

    private Party? SelectedParty => _parties.FirstOrDefault(p => p.Id == _partyId);

    private bool CustomerNameExists(string name)
    {
        var key = NameKeys.Party(name);
        // An empty key never matches, and both the stored and the shown name of each customer are
        // compared.
        return key.Length > 0 && _parties.Any(p =>
            NameKeys.Party(p.Name) == key || NameKeys.Party(PartyNames.Shown(p)) == key);
    }

    /// <summary>
    /// The scheme comes from the bill date, so a company can charge output GST on some dates and
    /// not others; with no company it is false.
    /// </summary>
    private bool ChargesOutputGst =>
        Session.CurrentCompany is { } company
        && GstSchemePeriodPolicy.ForDocument(company, _date).GstScheme == GstScheme.Regular;

    private bool WholeQuantity => Session.WholeQuantityOnly;

    private bool IsPharma => Session.IsPharma;

    private decimal DefaultOpd => IsPharma ? Session.CurrentCompany?.DefaultOpdFee ?? 0m : 0m;

    private bool HasUnsavedChanges => _correctingId is not null ? _correctionDirty : _lines.Count > 0;

    /// <summary>
    /// A correction also subtracts what stays settled. Example: total 1000, paid now 300, settled
    /// 200, balance 500.
    /// </summary>
    private decimal BalanceDue =>
        Math.Max(0m, Rounding.Money(_grand - _paidNow - (_correctingId is null ? 0m : SettledKept)));

    /// <summary>
    /// Only a chosen customer (_partyId &gt; 0) can make a credit sale.
    /// </summary>
    private bool IsCreditSale => _partyId > 0 && (_credit || BalanceDue > 0.005m);

    private static string L(string key) => UiLocalizer.Bilingual(key, "Sale");

    /// <summary>
    /// Negative credit days count as 0.
    /// </summary>
    private DateTime DueDate => _date.AddDays(Math.Max(0, _creditDays));

    private string DueDateText => DueDate.ToString("dd-MM-yyyy");

    private void SetDueDate(ChangeEventArgs e)
    {
        if (!DateTime.TryParse(e.Value?.ToString(), out var due))
        {
            return;
        }
        // Whole days between dates; a due date before the bill date gives 0.
        _creditDays = Math.Max(0, (int)(due.Date - _date.Date).TotalDays);
        SyncDirty();
    }

    private void SetCreditDays(ChangeEventArgs e)
    {
        // Non-numeric or negative input resets to 0.
        _creditDays = int.TryParse(e.Value?.ToString(), out var days) && days >= 0 ? days : 0;
        SyncDirty();
    }

    #endregion

    #region Mode line

    /// <summary>
    /// Modes other than UPI and Card show as cash.
    /// </summary>
    private string BaseModeLabel => _mode switch
    {
        PaymentMode.Upi  => "UPI · यूपीआई",
        PaymentMode.Card => "Card · कार्ड",
        _ => "Cash · नकद"
    };

    private string SplitSummary =>
        string.Join(" + ", _paymentParts.Select(p =>
            (p.PaymentMode == PaymentMode.Cash ? "Cash" : p.PaymentMode == PaymentMode.Upi ? "UPI" : "Card")
            + " " + Money(p.Amount)));

    private string ModeLabel
    {
        get
        {
            if (!CorrectionMoney || _corrPlan is null)
            {
                if (_splitMode)
                {
                    return "Mixed · मिला-जुला · " + SplitSummary;
                }
                // Nothing paid with a balance left counts as credit even when credit was not
                // ticked.
                if (_credit || (_paidNow <= 0.005m && BalanceDue > 0.005m))
                {
                    return "Credit · उधार";
                }
                return BalanceDue > 0.005m
                    ? $"{BaseModeLabel} {Money(_paidNow)} + Credit {Money(BalanceDue)}"
                    : BaseModeLabel;
            }

            // During a correction the label comes from the plan's parts, plus any remaining
            // credit.
            if (_corrPlan.Parts.Count != 0)
            {
                return CorrectionPayment.Describe(_corrPlan.Parts)
                    + (BalanceDue > 0.005m ? " + Credit " + Money(BalanceDue) : "");
            }

            return BalanceDue > 0.005m ? "Credit " + Money(BalanceDue) : "Credit";
        }
    }

    #endregion

    #region Start-up and print setup

    protected override void OnInitialized()
    {
        // Print setup and event subscriptions run outside the try, so a master-data failure still
        // leaves them in place.
        LoadCostSetting();
        _print = BillPrintSetup.Load(false, Session.CurrentUser?.Username);
        RefreshTodayCount();
        if (Host is not null)
        {
            Host.ReloadRequested += OnHostReload;
            Host.PrintOutcome += OnPrintOutcome;
        }
        BuildShortcuts();
        try
        {
            _parties = Data.Parties(null, PartyType.Customer, 2000);
            _slabs = Data.TaxSlabs().ToDictionary(t => t.Id);
            LoadBillAccounts();
            _pos = Session.CurrentCompany?.StateCode;
            // The OPD fee is prefilled only on a new bill; a correction starts at 0.
            _opdFee = Host?.CorrectingRecordId is null ? DefaultOpd : 0m;
            if (Host?.CorrectingRecordId is int correctingId)
            {
                LoadCorrection(correctingId);
            }
        }
        catch (Exception ex)
        {
            _notify = UiErrorReporter.Report(ex, "Could not load masters");
        }
    }

    private AfterSave DefaultPrintAfterSave =>
        _print.Paper == BillPrintPreference.Thermal ? AfterSave.Thermal : AfterSave.A4;

    /// <summary>
    /// Nothing prints after save unless "print every" is set.
    /// </summary>
    private AfterSave SaveAfter => _print.PrintEvery ? DefaultPrintAfterSave : AfterSave.None;

    private void ChangePrint((bool Every, BillPrintPreference Paper) choice)
    {
        _print = BillPrintSetup.Save(false, Session.CurrentUser?.Username, choice.Every, choice.Paper);
    }

    private void ChangePrinter(string printer)
    {
        BillPrintSetup.SavePrinter(_print.Paper, printer);
        // Reloading after saving the printer lets _print show the stored printer.
        _print = BillPrintSetup.Load(false, Session.CurrentUser?.Username);
    }

    #endregion
}
