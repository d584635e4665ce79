/*
 * Runs the purchase-bill entry screen: it loads supplier, tax-slab and UPI-bank masters, then
 * either rebuilds a posted bill for correction or prefills lines from a purchase order. Derived
 * properties turn the shared payment fields (_credit, _mode, _paidNow, _splitMode, _paymentParts)
 * into the balance, the footer label and the split-dialog seed. Edits such as choosing a supplier
 * or changing credit days set fields, then call Recalc and SyncDirty. Methods that want focus
 * moved set _focusAfterRender or _popupFocusId, and OnAfterRenderAsync consumes these after the
 * next render. Handlers attached in OnInitialized are detached in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.Services.LocalAi;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

public partial class PurchaseEntry : ComponentBase, IDisposable
{
    /// <summary>
    /// Clears any earlier warning first, so a clash found on another line does not linger. Only
    /// batch-tracked items are checked, and a found clash is stored with the item name and the
    /// expiry that was typed.
    /// </summary>
    private void CheckExpiryConflict(Line ln)
    {
        _expiryClash = null;
        if (!ln.Item.TrackBatches)
        {
            return;
        }
        try
        {
            var clash = Batches.ExpiryConflict(ln.Item.Id, ln.BatchNumber, ln.BatchExpiry);
            if (clash != null)
            {
                _expiryClash = new ExpiryClash(clash, ln.Item.ItemName, ln.BatchExpiry);
            }
        }
        catch
        {
            // An advisory check must never stop a purchase being saved.
            _expiryClash = null;
        }
    }

    /// <summary>
    /// Turns the current clash into a one-row list for the expiry-fix dialog, using the stored
    /// batch's id, number (null becomes empty), expiry and quantity. Clearing the clash hides the
    /// warning while the dialog is open; with no clash it does nothing.
    /// </summary>
    private void OpenExpiryFix()
    {
        var c = _expiryClash;
        if (c == null)
        {
            return;
        }
        _expiryFix =
        [
            new ExpiredBatchOnBill(c.Stored.Id, c.ItemName, c.Stored.BatchNumber ?? "", c.Stored.ExpiryDate, c.Stored.Quantity),
        ];
        _expiryClash = null;
    }

    /// <summary>
    /// Emptying the fix list closes the dialog, and the notice confirms which batch changed.
    /// </summary>
    private void ExpiryCorrected(ExpiredBatchOnBill row)
    {
        _expiryFix = [];
        _notify = $"✓ Batch {row.BatchNumber} expiry updated · एक्सपायरी बदल गई";
    }
}

public partial class PurchaseEntry
{
    /// <summary>
    /// May be null; every use below goes through a null check or ?. so the screen also works
    /// without a host.
    /// </summary>
    [Parameter]
    public BlazorHostBridge? Host { get; set; }

    /// <summary>
    /// The values "review" and "inbox" make the first render open a sample screen instead of the
    /// normal focus path; any other value is ignored.
    /// </summary>
    [Parameter]
    public string? EvaluatorSample { get; set; }

    /// <summary>Bank to store a UPI purchase under: the chosen one, else the first UPI bank.</summary>
    private int? UpiBankShown => _upiBankId ?? _upiBanks.FirstOrDefault()?.LedgerId;

    /// <summary>Does any of this bill go to the bank — on its own or in a mix.</summary>
    private bool UsesUpi => _splitMode
        ? _paymentParts.Any(p => p.PaymentMode == PaymentMode.Upi)
        : !_credit && _mode == PaymentMode.Upi;

    /// <summary>
    /// While correcting a bill that already has money settled against it, the supplier
    /// can no longer be changed.
    /// </summary>
    private bool SupplierLocked => _correctingId is not null && _linkedMoney.Count > 0;

    /// <summary>The supplier chosen for this bill, if any.</summary>
    private Party? SelectedSupplier => _suppliers.FirstOrDefault(p => p.Id == _partyId);

    /// <summary>
    /// Falls back to General, and ChargeGst to false, when no company is set in the session.
    /// </summary>
    private BusinessType Biz => Session.CurrentCompany?.BusinessType ?? BusinessType.Retail;
    private bool ChargeGst => Session.CurrentCompany?.GstScheme == GstScheme.Regular;

    /// <summary>Whether quantities may only be whole numbers.</summary>
    private bool WholeQuantity => Session.WholeQuantityOnly;

    /// <summary>Money still owed at save — Grand minus what you are paying now.</summary>
    private decimal BalanceDue => Math.Max(0m, Rounding.Money(_grand - _paidNow));

    /// <summary>
    /// Any mode other than UPI or Card shows as Cash. ModeLabel builds on it: with _credit off,
    /// grand 1000 and 400 paid, BalanceDue is 600, so the footer shows this label, Money(400) and
    /// "Credit" Money(600). With nothing paid and a balance left it shows Credit only. The 0.005
    /// tolerance treats fractions of a paisa as zero.
    /// </summary>
    private string BaseModeLabel => _mode switch
    {
        PaymentMode.Upi => "UPI · यूपीआई",
        PaymentMode.Card => "Card · कार्ड",
        _ => "Cash · नकद",
    };

    /// <summary>
    /// Each part is shown as its mode name and amount joined by " + ", for example Cash Money(300)
    /// + UPI Money(700); any mode other than Cash or UPI is named Card.
    /// </summary>
    private string SplitSummary => string.Join(" + ", _paymentParts.Select(p =>
        $"{(p.PaymentMode == PaymentMode.Cash ? "Cash" : p.PaymentMode == PaymentMode.Upi ? "UPI" : "Card")} {Money(p.Amount)}"));

    /// <summary>The payment as one line — drives the footer so it cannot say cash while
    /// part of the bill is left on credit.</summary>
    private string ModeLabel => _splitMode
        ? "Mixed · मिला-जुला · " + SplitSummary
        : !_credit && (_paidNow > 0.005m || BalanceDue <= 0.005m)
            ? BaseModeLabel + (BalanceDue > 0.005m ? $" {Money(_paidNow)} + Credit {Money(BalanceDue)}" : "")
            : "Credit · उधार";

    /// <summary>What the split dialog starts from: whatever you had chosen, else the
    /// amount you are paying now in the current way.</summary>
    private IReadOnlyList<PaymentPartInput> SplitSeed => _splitMode
        ? _paymentParts
        : _paidNow > 0m && IsImmediateMode(_mode)
            ? [new PaymentPartInput { PaymentMode = _mode, Amount = _paidNow }]
            : [];

    /// <summary>
    /// A new bill has unsaved work once it has lines or attached documents; a correction
    /// once it has been edited.
    /// </summary>
    private bool HasUnsavedChanges => _correctingId is not null
        ? _correctionDirty
        : _lines.Count > 0 || _pendingDocs.Count > 0;

    /// <summary>
    /// Both event subscriptions are undone in Dispose, so each must stay paired. Masters load
    /// before a correction or an order is applied because both look suppliers up in _suppliers, and
    /// the correction also reads _slabs. A correction id takes precedence over an order.
    /// </summary>
    protected override void OnInitialized()
    {
        if (Host != null) Host.CloseRequested += OnHostClose;
        // A background read may finish while this screen is open; it refreshes its own queue.
        BackgroundReader.BillRead += OnBackgroundBillRead;
        BuildShortcuts();
        try
        {
            // Only the first 2000 suppliers are fetched; an order or a correction whose supplier
            // is outside this list is refused as unavailable.
            _suppliers = Data.Parties(null, PartyType.Supplier, 2000);
            _slabs = Data.TaxSlabs().ToDictionary(t => t.Id);
            _upiBanks = BillAccounts.UpiBanks();
            // Correction: load the original bill for editing.
            if (Host?.CorrectingRecordId is int correct) LoadCorrection(correct);
            // Order received: the supplier and the ordered rates come from the purchase order.
            else if (Host?.InitialPurchaseBill is { } order) LoadFromOrder(order);
        }
        catch (Exception ex)
        {
            // Any load failure leaves the screen open with whatever loaded before the error and
            // shows the reported message.
            _notify = UiErrorReporter.Report(ex, "Could not load masters");
        }
    }

    /// <summary>
    /// If a bill preview or AI review is still open, the host is asked to leave immersive mode so
    /// it does not stay in it after this screen goes.
    /// </summary>
    public void Dispose()
    {
        if (_pendingBillPreview is not null || _aiReview is not null)
        {
            Host?.RequestImmersive(false);
        }

        if (Host != null)
        {
            Host.CloseRequested -= OnHostClose;
        }

        // Detaching stops the reader from calling into a disposed component on a later read.
        BackgroundReader.BillRead -= OnBackgroundBillRead;
    }

    /// <summary>
    /// The host raises the close from outside the renderer, so the work is marshalled with
    /// InvokeAsync; the returned task is discarded.
    /// </summary>
    private void OnHostClose() => _ = InvokeAsync(CloseCorrection);

    /// <summary>
    /// A background read finished: refresh this screen's AI queue and report whether the
    /// bill is ready for review or the read failed.
    /// </summary>
    private void OnBackgroundBillRead(PurchaseBillReadEvent e) => _ = InvokeAsync(async () =>
    {
        // A successful read can drop the pending count, so refresh the badge too.
        await RefreshAiInbox();
        // Success goes to the AI info line, and failure to the general notice.
        if (e.Success)
        {
            _aiInfo = $"“{e.FileName}” — {L("BI_StReady")} · {L("BI_Review")}";
        }
        else
        {
            _notify = $"“{e.FileName}” — {L("BI_StFailed")} · {L("BI_Retry")}";
        }
        // The callback does not come from a UI event, so the render must be requested explicitly.
        StateHasChanged();
    });
}

public partial class PurchaseEntry
{
    /// <summary>Did the bill charge a different rate than this item sells at? Advisory
    /// only — the line is saved exactly as the supplier billed.</summary>
    private bool GstMismatch(Line line)
        => line.PurchaseGstRate is { } r && Math.Abs(r - MasterGstRate(line)) > 0.0005m;

    /// <summary>
    /// Only shown when GstMismatch is true, so PurchaseGstRate is set here. Example: billed 18%
    /// against a 12% master is a mismatch, while 18.0004% against 18% falls inside the 0.0005
    /// tolerance.
    /// </summary>
    private string GstMismatchNote(Line line)
        => $"This bill charges {line.PurchaseGstRate!.Value:0.##}% GST, but you sell this at {MasterGstRate(line):0.##}%. "
         + $"Saved as billed — check the supplier's invoice. · सप्लायर का GST अलग है।";
}

public partial class PurchaseEntry
{
    /// <summary>A purchase with any balance left unpaid is a credit purchase.</summary>
    private bool IsCreditPurchase => _credit || BalanceDue > 0.005m;

    /// <summary>The day the supplier is owed by — what an ageing report reads.</summary>
    private DateTime DueDate => _date.AddDays(Math.Max(0, _creditDays));
    /// <summary>
    /// The due date is the bill date plus credit days, with negative days read as zero.
    /// </summary>
    private string DueDateText => DueDate.ToString("dd-MM-yyyy");

    /// <summary>
    /// Unparseable input is ignored. Days are counted between date parts only and truncated to
    /// whole days, so a due date 15 days after the bill gives 15, and a date before the bill gives
    /// 0. Marking the days as touched stops a later supplier choice from overwriting them.
    /// </summary>
    private void SetDueDate(ChangeEventArgs e)
    {
        if (!DateTime.TryParse(e.Value?.ToString(), out var d)) return;
        _creditDays = Math.Max(0, (int)(d.Date - _date.Date).TotalDays);
        _creditDaysTouched = true;
        SyncDirty();
    }

    private void SetCreditDays(ChangeEventArgs e)
    {
        // Non-numeric or negative input becomes 0 days.
        _creditDays = int.TryParse(e.Value?.ToString(), out var n) && n >= 0 ? n : 0;
        _creditDaysTouched = true;
        SyncDirty();
    }

    /// <summary>
    /// The supplier's own credit terms fill the Days box when a supplier is chosen.
    /// Hand-typed days are never changed under the cashier.
    /// </summary>
    private void SeedCreditDaysFromSupplier(Party? supplier)
    {
        // Once days are typed or a due date is picked, choosing a supplier leaves them alone.
        if (_creditDaysTouched) return;
        // No supplier, or negative supplier terms, gives 0 days.
        _creditDays = Math.Max(0, supplier?.CreditDays ?? 0);
    }
}

public partial class PurchaseEntry
{
    /// <summary>
    /// The busy check reads _saving. Synchronous actions are wrapped to return Task.CompletedTask
    /// because Add takes asynchronous actions.
    /// </summary>
    private void BuildShortcuts()
    {
        _shortcuts.Busy = () => _saving;
        _shortcuts.Add("F", true, "Find item", () => JS.InvokeVoidAsync("dalrovioFocus", "itemSearch").AsTask(), "🔍")
            .Alias("F2").Short("Find");
        _shortcuts.Add("M", true, "Pay mode", () => { CycleMode(); return Task.CompletedTask; }).Alias("F4");
        _shortcuts.Add("M", true, "Split payment", OpenSplitPayment, null, false, null, null, false, true).Short("Split");
        _shortcuts.Add("F6", false, "Attach bill", () => { PickBills(); return Task.CompletedTask; }, "📎").Short("Attach");
        _shortcuts.Add("R", true, "Read supplier bill", ReadBillWithAi, "✦", false, null, () => false, false, true);
        _shortcuts.Add("F8", false, "Pack / loose · पैक / खुली", () => { ConvertPack(); return Task.CompletedTask; }, null, false, null, () => CanConvertPack);
        _shortcuts.Add("S", true, "Save", () => { Save(); return Task.CompletedTask; }, "💾", true, null, () => false)
            .Alias("F9");
        // Disabled while a cell is being edited, so Delete inside a cell does not remove the whole
        // line.
        _shortcuts.Add("Delete", false, "Remove line", () => { Remove(_cur); return Task.CompletedTask; }, enabled: () => !_editingCell)
            .Short("Line");
        // Offered only for a new bill, not while correcting one.
        _shortcuts.Add("N", true, "New bill", NewBill, "＋", enabled: () => _correctingId == null);
        _shortcuts.Add("E", true, "Edit item", () =>
        {
            // The range is checked again inside the action, as well as in the enabled test, before
            // indexing _lines.
            if (_cur >= 0 && _cur < _lines.Count)
            {
                OpenEditItem(_lines[_cur]);
            }
            return Task.CompletedTask;
        }, "✎", enabled: () => !_editingCell && _cur >= 0 && _cur < _lines.Count)
          .HideOnNarrowWhen(() => _cur < 0 || _cur >= _lines.Count);
    }

    /// <summary>
    /// Posts the bill through the invoice service: a correction replaces the original bill, and
    /// anything else creates a new one. Lines without a quantity stay off the bill, and every other
    /// check is the service's, whose message FocusServiceError routes to the box it names. After a
    /// save the attached supplier bills are stored against it and an AI draft's inbox entry is
    /// marked applied; a correction then hands back to the host, and a new bill clears the screen.
    /// </summary>
    private void Save()
    {
        if (_saving) return;
        if (SelectedSupplier is null) { ShowError("Choose a supplier first. · पहले सप्लायर चुनें।", "supplierSel"); return; }
        var lines = _lines.Where(l => l.Qty > 0).ToList();
        if (lines.Count == 0) { ShowError("Add at least one item. · कम से कम एक माल जोड़ें।", "itemSearch"); return; }
        _saving = true;
        try
        {
            // Batch, expiry and MRP go only with batch-tracked items; the bill's own GST rate goes
            // as the line's override. An order's receipt carries the base quantity of each item.
            var req = new PurchaseInvoiceRequest
            {
                PartyId = _partyId,
                InvoiceDate = _date,
                SupplierInvoiceNumber = NullIfBlank(_supplierBillNo),
                SupplierInvoiceDate = _date,
                DeliveryChallanNumber = NullIfBlank(_challanNumber),
                DeliveryChallanDate = _challanDate,
                PlaceOfSupplyStateCode = _purchasePlaceOfSupply,
                IsReverseCharge = _reverseCharge,
                IsCredit = IsCreditPurchase,
                CreditDays = IsCreditPurchase ? _creditDays : null,
                PaymentMode = _mode,
                PaidNowAmount = _paidNow,
                PaymentParts = _splitMode ? _paymentParts.ToList() : null,
                UpiLedgerId = UsesUpi ? UpiBankShown : null,
                Narration = NullIfBlank(_narration),
                Lines = lines.Select(l => WithSerials(l, PackUnitService.ToInput(l.Item, l.Qty, l.Rate, l.DiscPct, l.LooseMode,
                    l.Item.TrackBatches ? NullIfBlank(l.BatchNumber) : null,
                    l.Item.TrackBatches ? l.BatchExpiry : null,
                    l.Item.TrackBatches && l.BatchMrp > 0 ? l.BatchMrp : null,
                    purchaseGstRateOverride: l.PurchaseGstRate))).ToList(),
                PurchaseOrderReceipt = _orderId is int orderId
                    ? new PurchaseOrderReceiptInput(orderId, lines.GroupBy(l => l.Item.Id).ToDictionary(g => g.Key, g => g.Sum(BaseQty)))
                    : null
            };
            var result = _correctingId is int id
                ? Invoices.ReplacePurchaseInvoice(id, req)
                : Invoices.CreatePurchaseInvoice(req);
            if (!result.Success) { FocusServiceError(result.Error!); return; }
            var inv = result.Value!;
            // The bill is saved whatever happens to its files; a file that could not be stored is
            // named in the notice.
            var failedDocs = _pendingDocs.Where(path => !Documents.AddToPurchase(inv.Id, path).Success).ToList();
            if (_draftAiInboxId is Guid inboxId) _ = MarkAiAppliedAsync(inboxId, inv.InvoiceNumber, inv.Id);
            if (_correctingId is not null)
            {
                _correctionDirty = false;
                Host?.SetDirty(false);
                Host?.RequestNavigate("correction-complete");
                return;
            }
            Reset();
            _okMsg = $"✓ Saved {inv.InvoiceNumber} · {Money(inv.GrandTotal)}";
            if (failedDocs.Count > 0) _notify = "Bill saved, but these files could not be attached: " + string.Join(", ", failedDocs.Select(Path.GetFileName));
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, _correctingId is null ? "Could not save" : "Could not correct the bill"); }
        finally { _saving = false; }
    }

    /// <summary>
    /// A purchase order lands here already shaped as a bill: supplier fixed and the
    /// ordered rates on the lines. The pending quantity is shown in packs where the item
    /// has one, and every line remains editable.
    /// </summary>
    private void LoadFromOrder(PurchaseBillPrefill order)
    {
        // Resolved only against the suppliers already loaded, not fetched again.
        Party? supplier = _suppliers.FirstOrDefault(p => p.Id == order.SupplierId);
        if (supplier is null)
        {
            // Only active suppliers are loaded; the order's supplier may have been deactivated.
            _notify = "This order's supplier is unavailable. Activate it before receiving. · सप्लायर बंद है।";
            return;
        }
        _orderId = order.PurchaseOrderId;
        _orderNumber = order.OrderNumber;
        _partyId = supplier.Id;
        _supplierQuery = supplier.Name;
        // A delivery against an order is payable at terms, not settled at the counter.
        _credit = true;

        // Items are looked up by id. An order line whose item is not in this set is recorded as
        // unknown and skipped rather than failing the load.
        Dictionary<int, Item> items = Data.Items(null, true).ToDictionary(i => i.Id);
        List<string> unknown = [];
        _lines.Clear();
        foreach (PurchaseBillPrefillLine o in order.Lines)
        {
            if (!items.TryGetValue(o.ItemId, out Item? it)) { unknown.Add(o.ItemId.ToString()); continue; }
            bool pack = PackUnitService.HasPack(it);
            // The factor is at least 1, so the division never divides by zero. Example: pack
            // factor 10 and 25 base units pending give a quantity of 2.5 packs; rate, MRP and sale
            // rate are converted to the same pack unit.
            decimal f = pack ? Math.Max(1, PackUnitService.DisplayFactor(it, false)) : 1m;
            decimal qty = o.PendingQuantity / f;
            decimal rate = pack ? PackUnitService.ToDisplayRate(it, o.OrderedRate, false) : o.OrderedRate;
            decimal mrp = pack ? PackUnitService.ToDisplayRate(it, it.Mrp, false) : it.Mrp;
            decimal sale = pack ? PackUnitService.ToDisplayRate(it, it.SaleRate, false) : it.SaleRate;
            // OrderedRate keeps the display rate to compare later edits against, and
            // OrderedBaseQty keeps the pending quantity in base units. The MRP counts as coming
            // from the master only for batch-tracked items with a positive MRP.
            _lines.Add(new Line
            {
                Item = it, Qty = qty, QtyText = Num(qty),
                Rate = rate, RateText = Num(rate),
                OrderedRate = rate, OrderedBaseQty = o.PendingQuantity,
                BatchMrp = mrp, BatchMrpFromMaster = it.TrackBatches && mrp > 0,
                SellRate = sale, SellText = sale > 0 ? Num(sale) : ""
            });
        }
        if (unknown.Count > 0)
        {
            _notify = "Some ordered items are no longer active and were skipped. · कुछ माल बंद हैं, वे छोड़ दिए गए।";
        }
        // Discount display and totals are refreshed after all lines exist, so the totals cover the
        // whole order.
        _cur = 0;
        SyncAllItemsDiscountDisplay();
        Recalc();
        _focusAfterRender = "purchaseQty-0"; // from the first line, ready to edit
        Host?.SetDirty(false);               // arriving with lines from an order is not unsaved work
    }

    /// <summary>
    /// Lines not filled from an order have no OrderedRate and never count as changed; differences
    /// under 0.0049 are ignored. Example: ordered 100 and billed 100.004 is unchanged, but 100.01
    /// is changed.
    /// </summary>
    private static bool RateChangedFromOrder(Line line)
        => line.OrderedRate is { } o && Math.Abs(line.Rate - o) > 0.0049m;

    /// <summary>
    /// Called only for changed lines, so OrderedRate is set. Example: ordered 80 and billed 92 give
    /// pct 15 and "▲ ordered ₹80 → ₹92 (+15%)". A zero ordered rate skips the percentage so nothing
    /// divides by zero.
    /// </summary>
    private static string RateChangeText(Line line)
    {
        decimal o = line.OrderedRate!.Value;
        decimal pct = o > 0 ? (line.Rate - o) / o * 100m : 0m;
        string arrow = line.Rate > o ? "▲" : "▼";
        return o > 0
            ? $"{arrow} ordered ₹{o:0.##} → ₹{line.Rate:0.##} ({pct:+0.#;-0.#}%)"
            : $"{arrow} ordered ₹{o:0.##} → ₹{line.Rate:0.##}";
    }

    /// <summary>
    /// Each guard stops with a notice before any screen field is set, so a refused correction
    /// leaves the screen unchanged.
    /// </summary>
    private void LoadCorrection(int id)
    {
        PurchaseInvoice? inv = Invoices.GetPurchaseInvoice(id);
        if (inv is null)
        {
            _notify = "Original purchase bill was not found.";
            return;
        }
        if (inv.Status != InvoiceStatus.Active)
        {
            _notify = "Only a posted purchase can be corrected.";
            return;
        }
        if (inv.Party is null || !_suppliers.Any(p => p.Id == inv.Party.Id))
        {
            _notify = "The bill's supplier is unavailable. Restore/activate it before correction.";
            return;
        }
        if (inv.Items.Any(i => i.Item is not { IsActive: true }))
        {
            _notify = "Some items on this purchase are inactive or missing. Activate them before correction.";
            return;
        }
        _loadingCorrection = true;
        _correctingId = inv.Id;
        _correctingNumber = inv.InvoiceNumber;
        // If any money is settled against the bill, SupplierLocked stops the supplier from being
        // changed.
        _linkedMoney = Settlements.MoneyLinkedTo(VoucherType.Purchase, inv.Id);
        _partyId = inv.PartyId;
        _supplierQuery = inv.Party.Name;
        _supplierBillNo = inv.SupplierInvoiceNumber;
        _challanNumber = inv.DeliveryChallanNumber;
        _challanDate = inv.DeliveryChallanDate;
        _date = inv.InvoiceDate;
        // A non-credit bill with no recorded part payment is taken as paid in full. Example: grand
        // 5000, not credit and PaidNowAmount 0 give _paidNow 5000.
        _paidNow = inv.PaidNowAmount > 0m || inv.IsCredit ? inv.PaidNowAmount : inv.GrandTotal;
        // The bill counts as a plain credit bill only when nothing was paid at the counter.
        _credit = inv.IsCredit && _paidNow <= 0.005m;
        _paidNowDirty = true;
        _mode = inv.PaymentMode;
        _paymentParts.Clear();
        _paymentParts.AddRange(inv.PaymentParts.Select(p => new PaymentPartInput { PaymentMode = p.PaymentMode, Amount = p.Amount, LedgerReference = p.ReferenceNumber, Notes = p.Notes }));
        // Split mode is used only for more than one part; a single part loads as an ordinary mode.
        _splitMode = _paymentParts.Count > 1;
        // The first UPI part's ledger is the shown bank. With no UPI part this is null, and
        // UpiBankShown falls back to the first UPI bank.
        _upiBankId = inv.PaymentParts.FirstOrDefault(p => p.PaymentMode == PaymentMode.Upi)?.LedgerId;
        _reverseCharge = inv.IsReverseCharge;
        _narration = inv.Narration;
        // One query for all the batches on this bill; a batch that no longer exists is simply absent.
        var batches = Batches.BatchesById(
            inv.Items.Where(i => i.BatchId != null).Select(i => i.BatchId!.Value));
        // The original quantity of each item on the bill, read before the lines are rebuilt.
        _correctionOriginalQuantities.Clear();
        // Keyed by item id and summed over all lines of the same item, so two lines of 5 and 3
        // give 8.
        foreach (var g in inv.Items.GroupBy(i => i.ItemId))
        {
            _correctionOriginalQuantities[g.Key] = g.Sum(i => i.Quantity);
        }
        _lines.Clear();
        foreach (var pi in inv.Items.OrderBy(i => i.SortOrder))
        {
            ItemBatch? batch = null;
            if (pi.BatchId is int bid) batches.TryGetValue(bid, out batch);
            // Show the line in the unit it was billed in; fall back to the base quantity and rate.
            decimal qty = pi.DisplayQuantity > 0 ? pi.DisplayQuantity : pi.Quantity;
            decimal rate = pi.DisplayRate > 0 ? pi.DisplayRate : pi.Rate;
            decimal div = Math.Max(1m, pi.BaseUnitsPerDisplayUnit);
            // Inter-state bills carry IGST; others carry CGST plus SGST. The master rate is the
            // slab's IGST. A missing slab makes the master equal the line rate, which records no
            // mismatch. Example: 9+9 billed against a 12% slab keeps 18 as PurchaseGstRate.
            decimal lineRate = inv.TaxType == TaxType.InterState ? pi.IgstRate : pi.CgstRate + pi.SgstRate;
            decimal master = _slabs.TryGetValue(pi.Item.TaxSlabId, out TaxSlab? slab) ? slab.IgstRate : lineRate;
            // MRP falls back to the batch's per-unit MRP times the divisor, so 5 per piece with 12
            // per pack gives 60. LooseMode marks pack items billed at factor 1.
            _lines.Add(new Line
            {
                Item = pi.Item, Qty = qty, QtyText = Num(qty),
                Rate = rate, RateText = Num(rate),
                DiscPct = pi.DiscountPercent, DiscText = Num(pi.DiscountPercent),
                BatchNumber = pi.BatchNumber ?? batch?.BatchNumber,
                BatchExpiry = pi.BatchExpiry ?? batch?.ExpiryDate,
                BatchMrp = pi.DisplayMrp > 0 ? pi.DisplayMrp : (batch?.Mrp ?? 0m) * div,
                PurchaseGstRate = Math.Abs(lineRate - master) > 0.0005m ? lineRate : null,
                SellRate = PackUnitService.RoundRate(pi.Item.SaleRate * div),
                SellText = pi.Item.SaleRate > 0 ? Num(PackUnitService.RoundRate(pi.Item.SaleRate * div)) : "",
                LooseMode = PackUnitService.HasPack(pi.Item) && div == 1m,
                Serials = OriginalPieces(pi.Id),
                QtyFollowsSerials = false
            });
        }
        // Totals are recalculated before the loading flag and dirty state are cleared, so
        // rebuilding the bill does not count as an edit.
        _cur = 0;
        SyncAllItemsDiscountDisplay();
        Recalc();
        _loadingCorrection = false;
        _correctionDirty = false;
        Host?.SetDirty(false);
    }
}

public partial class PurchaseEntry
{
    /// <summary>Evaluator mode opens straight onto a sample review or inbox on the first
    /// render; otherwise the first render sets focus and refreshes the AI inbox count.</summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        // The is-pattern applies to EvaluatorSample alone, so this runs only on the first render
        // for "review" or "inbox". The explicit render is needed because the sample opens after
        // rendering, and returning skips the normal focus path.
        if (first && EvaluatorSample is "review" or "inbox")
        {
            if (EvaluatorSample == "review") OpenSampleReview();
            else OpenSampleInbox();
            StateHasChanged();
            return;
        }
        if (first)
        {
            // A new bill starts at the supplier picker. A correction starts at item search,
            // because its supplier is already set.
            await _root.FocusAsync();
            // Land on the right surface after the first render.
            _focusAfterRender ??= _correctingId is null ? "supplierSel" : "itemSearch";

            // The inbox count is refreshed only when the bill reader is installed.
            if (BillReader.ReaderInstalled) RefreshAiInboxCount();
        }
        if (_focusAfterRender is not null)
        {
            // The request is cleared before the JS call is awaited, so a render that happens
            // meanwhile does not send it again.
            string id = _focusAfterRender;
            _focusAfterRender = null;
            await JS.InvokeVoidAsync("dalrovioFocus", id);
        }
        if (_popupFocusId is not null)
        {
            string id = _popupFocusId;
            _popupFocusId = null;
            await JS.InvokeVoidAsync("dalrovioFocus", id);
            // After focusing the popup field, focus is trapped in the quick-item popup when it is
            // open, and otherwise in the add-party popup.
            await JS.InvokeVoidAsync("dalrovioTrapFocus", _showAddItem ? ".quickitem" : ".addparty");
        }
    }
}

public partial class PurchaseEntry
{
    private void Match()
    {
        string q = _search.Trim();
        try
        {
            // An empty query clears the list. A single character fetches up to 40 matches; longer
            // queries fetch 8.
            _matches = q.Length == 0 ? [] : Data.SearchItems(q, q.Length == 1 ? 40 : 8, true);
        }
        catch (Exception ex)
        {
            _matches = [];
            _notify = UiErrorReporter.Report(ex, "Search failed");
        }
        // The first match is preselected, or -1 when there are none.
        _sel = _matches.Count > 0 ? 0 : -1;
    }

    private void MatchSupplier()
    {
        string q = _supplierQuery.Trim();
        try
        {
            // An empty query passes null instead of an empty string; at most 8 suppliers are
            // returned.
            _supplierMatches = Data.Parties(q.Length == 0 ? null : q, PartyType.Supplier, 8);
        }
        catch (Exception ex)
        {
            _supplierMatches = [];
            _notify = UiErrorReporter.Report(ex, "Supplier search failed");
        }
        _supplierSel = _supplierMatches.Count > 0 ? 0 : -1;
    }

    private void SelectSupplier(Party p)
    {
        _partyId = p.Id;
        _supplierQuery = p.Name;
        _supplierSearchFocused = false;
        _supplierMatches = [];
        _supplierSel = -1;
        // Credit days are seeded before Recalc, so totals and due date are computed with the new
        // supplier's terms.
        SeedCreditDaysFromSupplier(p);
        Recalc();
        SyncDirty();
        // Focus moves on to item search; the JS task is not awaited.
        _ = JS.InvokeVoidAsync("dalrovioFocus", "itemSearch");
    }

    private void OnSupplierBlur()
    {
        _supplierSearchFocused = false;
        _supplierMatches = [];
        _supplierSel = -1;
        // Restores the box to the chosen supplier's name, or empty if none, so half-typed text
        // does not stay after leaving the field.
        _supplierQuery = SelectedSupplier?.Name ?? "";
    }

    private void OpenAddSupplier()
    {
        string typed = _supplierQuery.Trim();
        int digits = typed.Count(char.IsDigit);
        // Text of at least 6 characters that is at least half digits is taken as a phone number.
        // Example: "98765 43210" has 11 characters and 10 digits, so it fills Phone; "Ram Traders
        // 2" fills Name.
        bool looksLikePhone = typed.Length >= 6 && digits * 2 >= typed.Length;
        _newParty = new Party
        {
            PartyType = PartyType.Supplier,
            StateCode = Session.CurrentCompany?.StateCode ?? "",
            IsActive = true,
            Name = looksLikePhone ? "" : typed,
            Phone = looksLikePhone ? typed : null
        };
        _addSupplierError = null;
        _showAddSupplier = true;
        _supplierSearchFocused = false;
        _supplierMatches = [];
        _supplierSel = -1;
        // Focus goes to whichever field the typed text filled.
        _popupFocusId = looksLikePhone ? "newSupplierPhone" : "newSupplierName";
    }
}
