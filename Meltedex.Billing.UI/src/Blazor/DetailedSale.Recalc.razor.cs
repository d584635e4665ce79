/*
 * Recalculates a sale invoice on every edit and gates its save. Recalc prices each active row
 * through Tax.ComputeLine and spreads the bill discount across rows. It then sums the totals and
 * sets the received-now amount from the payment mode. When a batch-tracked row exists,
 * Invoices.PreviewSale supplies totals that replace the local ones, and the tax hint, stock hint
 * and FEFO batch preview are refreshed. RequestSave runs its checks in a fixed order and may stop
 * at a zero-price prompt or a confirmation prompt before Save runs. ConfirmZeroPrice re-enters
 * RequestSave, and ConfirmSave re-reads a correction's live settlement before saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

public partial class DetailedSale
{
    // ── FEFO preview: expand each line into the exact physical batch picture
    //    on screen — the operator sees every batch, number, expiry, and how
    //    much comes from each. Expired batches are skipped, earliest expiry
    //    first, batches without expiry last.
    private void RefreshBatchPreviews()
    {
        // Available quantity per batch, shared by all lines so each line
        // draws its cumulative slice.
        var avail = new Dictionary<int, decimal>();

        foreach (var l in _lines)
        {
            // Both previews start from the fixed values, so rows that skip the walk below show
            // their saved batch instead of a leftover preview.
            l.BatchPreview = l.FixedBatch;
            l.ExpiryPreview = l.FixedExpiry;
            // Rows with a fixed batch, and items that do not track batches, never take part in the
            // FEFO walk.
            if (!string.IsNullOrWhiteSpace(l.FixedBatch) || !l.Item.TrackBatches)
            {
                continue; // corrected/historical lines keep the exact batch
            }

            EnsureBatchInventory(l.Item);
            // An item with no loaded batch list keeps the preset values.
            if (!_batchInventory.TryGetValue(l.Item.Id, out var all))
            {
                continue;
            }

            foreach (var b in all)
            {
                // TryAdd seeds a batch only the first time it is seen, so a later row for the same
                // item continues from what earlier rows took: a batch of 10 with a first row
                // taking 6 leaves 4 for the second.
                avail.TryAdd(b.Id, b.Quantity);
            }

            // Need is in base units; a zero or negative quantity makes the loop stop at once and
            // the row shows "—".
            decimal need = Math.Max(0, BaseQty(l));
            decimal factor = DisplayFactor(l);
            var shown = new List<string>();
            var expShown = new List<string>();

            // Expiry-less batches get sort key 1 and so come after dated ones; ties go by expiry,
            // then by Id, which keeps the order stable between recalculations.
            foreach (var b in all
                .Where(b => !BatchRules.IsExpired(b.Expiry, _date.Date)) // FEFO never presents expired stock
                .OrderBy(b => b.Expiry == null ? 1 : 0) // no expiry last
                .ThenBy(b => b.Expiry)
                .ThenBy(b => b.Id))
            {
                if (need <= 0)
                {
                    break;
                }

                decimal stock = avail[b.Id];
                if (factor > 1) // a batch holds whole packs only
                {
                    // With a factor of 10, stock of 25 base units floors to 20, so only 2 whole
                    // packs are offered from that batch.
                    stock = Math.Floor(stock / factor) * factor;
                }

                decimal take = Math.Min(stock, need);
                // A batch holding less than one pack floors to zero and is passed over.
                if (take <= 0)
                {
                    continue;
                }

                avail[b.Id] -= take;
                need -= take;
                // Converts back to the display unit: taking 20 base units at a factor of 10
                // appends "Number × 2".
                decimal shownQty = take / factor;
                shown.Add($"{b.Number} × {shownQty:0.##}");
                expShown.Add(b.Expiry == null
                    ? "No expiry"
                    : b.Expiry.Value.ToString("MM/yy", System.Globalization.CultureInfo.InvariantCulture));
            }

            // Need left after every unexpired batch is flagged as short; expired stock is never
            // used to cover it.
            if (need > 0)
            {
                shown.Add("⚠ short");
            }

            l.BatchPreview = shown.Count == 0 ? "—" : string.Join(" + ", shown);
            // Distinct merges batches that share an expiry month, so the expiry column can hold
            // fewer entries than the batch column.
            l.ExpiryPreview = expShown.Count == 0 ? "—" : string.Join(" + ", expShown.Distinct());
        }
    }

    private void CycleMode()
    {
        // Cash → card → cheque → credit → cash. Credit needs a named
        // customer.
        if (_credit)
        {
            // The credit flag is tested before the mode, so a credit bill always wraps back to
            // cash.
            SetMode(PaymentMode.Cash, credit: false);
        }
        else if (_mode == PaymentMode.Cash)
        {
            SetMode(PaymentMode.Card, credit: false);
        }
        else if (_mode == PaymentMode.Card)
        {
            SetMode(PaymentMode.Cheque, credit: false);
        }
        else if (SelectedParty?.IsSystem == true)
        {
            // From cheque, credit is refused for the system party; focus moves to the party field
            // and the mode stays unchanged.
            _notify = "Choose a customer before Credit · उधार के लिए ग्राहक चुनें";
            _ = JS.InvokeVoidAsync("dalrovioFocus", "dsParty");
        }
        else
        {
            SetMode(PaymentMode.Credit, credit: true);
        }
    }

    private void Remove(int i)
    {
        // An out-of-range index is ignored without recalculating.
        if (i < 0 || i >= _lines.Count)
        {
            return;
        }

        _lines.RemoveAt(i);
        if (_cur >= _lines.Count)
        {
            // The cursor is clamped to the new last row, or to 0 when no rows remain.
            _cur = Math.Max(0, _lines.Count - 1);
        }

        Recalc();
    }

    // ── Math ──────────────────────────────────────────────────────────────
    private TaxType CurrentTaxType()
    {
        Company co = Session.CurrentCompany;
        // Place of supply comes from the explicit choice first, then the party's state code, then
        // the company's own state.
        string pos = !string.IsNullOrWhiteSpace(_pos)
            ? _pos!
            : string.IsNullOrWhiteSpace(SelectedParty?.StateCode) ? co.StateCode : SelectedParty!.StateCode!;
        return TaxRules.Determine(co.StateCode, pos);
    }

    private void Recalc()
    {
        _notify = null; // editing a line clears a stale stock warning
        // Without a current company nothing is recomputed, and the totals keep their previous
        // values.
        if (Session.CurrentCompany == null)
        {
            return;
        }

        TaxType tax = CurrentTaxType();

        // Only lines with a quantity and a known tax slab count.
        List<DetailedSale.Line> active = _lines
            .Where(l => l.Qty > 0 && _slabs.ContainsKey(EffectiveTaxSlabId(l)))
            .ToList();
        // Rows are counted only when they have a quantity and a slab found in _slabs.
        var lineInputs = new List<LineTax>(active.Count);
        foreach (DetailedSale.Line l in active)
        {
            TaxSlab slab = _slabs[EffectiveTaxSlabId(l)];
            // Documents that charge no output GST run the same calculation with every rate at
            // zero, so the taxable value is still produced.
            lineInputs.Add(ChargesOutputGst
                ? Tax.ComputeLine(BaseQty(l), BaseRate(l), l.DiscPct, tax, slab.CgstRate, slab.SgstRate, slab.IgstRate, slab.CessRate, l.Item.SalePriceTaxMode)
                : Tax.ComputeLine(BaseQty(l), BaseRate(l), l.DiscPct, tax, 0m, 0m, 0m, 0m, l.Item.SalePriceTaxMode));
        }

        IReadOnlyList<TaxCalculationService.DiscountedLine> discounted;
        try
        {
            // If the bill discount is out of range, the warning is set and every row gets a zero
            // share, so the totals show no bill discount.
            discounted = Tax.ApplyBillDiscount(lineInputs, _billDiscount, tax);
        }
        catch (ArgumentOutOfRangeException)
        {
            _notify = "Bill discount is more than the bill amount.";
            discounted = lineInputs.Select(t => new TaxCalculationService.DiscountedLine(t, 0)).ToList();
        }

        decimal taxable2 = 0, c = 0, s = 0, i = 0, cess2 = 0;
        // The discounted list is index-aligned with the active rows, so k maps each result back to
        // its row.
        for (int k = 0; k < discounted.Count; k++)
        {
            active[k].LineTotal = discounted[k].Tax.LineTotal;
            // ShownTotal is the row's LineTotal plus its share of the bill discount.
            active[k].ShownTotal = discounted[k].Tax.LineTotal + discounted[k].DiscountShare;
            taxable2 += discounted[k].Tax.Taxable;
            c += discounted[k].Tax.CgstAmount;
            s += discounted[k].Tax.SgstAmount;
            i += discounted[k].Tax.IgstAmount;
            cess2 += discounted[k].Tax.CessAmount;
        }

        // Cleared/blank rows neither contribute nor keep a stale earlier
        // total.
        foreach (DetailedSale.Line l in _lines.Where(l => l.Qty <= 0))
        {
            l.LineTotal = 0;
            l.ShownTotal = 0;
        }

        // The subtotal sums ShownTotal, while the grand total below is built from taxable value,
        // GST and the OPD fee.
        _subtotal = Rounding.Money(active.Sum(l => l.ShownTotal));
        // The OPD fee is added to the taxable value and the grand total, with no GST computed on
        // it here.
        _taxable = taxable2 + _opdFee;
        _cgst = c;
        _sgst = s;
        _igst = i;
        _cess = cess2;
        _gst = c + s + i + cess2;
        // RoundInvoiceTotal returns the rounded total together with the round-off difference.
        var (raw, ro) = Rounding.RoundInvoiceTotal(taxable2 + _gst + _opdFee);
        _grand = raw;
        _roundOff = ro;
        // Received-now priority: the sum of the split parts, then zero on credit, then the grand
        // total unless the operator has typed a figure.
        if (_splitMode)
        {
            // Mixed payment: the parts are what is received now.
            _paidNow = Rounding.Money(_paymentParts.Sum(p => p.Amount));
        }
        else if (_credit)
        {
            _paidNow = 0m;
        }
        else if (!_paidNowDirty)
        {
            _paidNow = _grand;
        }
        // Correction money: the total changed — re-compose it.
        if (CorrectionMoney)
        {
            ApplyCorrectionMoney();
        }

        // Running balance impact — read only for a named party.
        Party? sel = SelectedParty;
        // Shown only for a named party; a balance due above 0.005 shows old balance → new balance,
        // otherwise the bill is labelled a cash bill.
        _balanceLine = sel != null && !sel.IsSystem
            ? BalanceDue > 0.005m
                ? $"{sel.Name} · {UiLocalizer.TranslateHtmlCaption("Balance · बाकी", null)} ₹{_partyBalance:N2} → ₹{_partyBalance + BalanceDue:N2} · {UiLocalizer.TranslateHtmlCaption("After this bill · इस बिल के बाद", null)}"
                : $"{sel.Name} · {UiLocalizer.TranslateHtmlCaption("Balance · बाकी", null)} ₹{_partyBalance:N2} · {UiLocalizer.TranslateHtmlCaption("Cash bill · नकद बिल", null)}"
            : null;

        // Batch-tracked lines: the preview's FEFO totals replace the estimate.
        _planSignature = null;
        // The server preview runs only with a party chosen and at least one batch-tracked active
        // row.
        if (SelectedParty != null && active.Any(l => l.Item.TrackBatches))
        {
            // The probe is built from the active rows only, matching the rows priced above.
            var probe = new SalesInvoiceRequest
            {
                PartyId = _partyId,
                InvoiceDate = _date,
                BillDiscount = _billDiscount,
                PlaceOfSupplyStateCode = string.IsNullOrWhiteSpace(_pos) ? null : _pos,
                Lines = BuildInputs(active),
            };
            SalePreview preview = Invoices.PreviewSale(probe);
            if (preview.Success)
            {
                // A successful preview's totals replace the local estimate entirely.
                _taxable = preview.TotalTaxable;
                _cgst = preview.TotalCgst;
                _sgst = preview.TotalSgst;
                _igst = preview.TotalIgst;
                _cess = preview.TotalCess;
                _gst = _cgst + _sgst + _igst + _cess;
                _grand = preview.GrandTotal;
                _roundOff = preview.RoundOff;
                _planSignature = preview.Signature;
                for (int k = 0; k < active.Count; k++)
                {
                    DetailedSale.Line l = active[k];
                    // Preview lines are matched to a row by its index in _lines and summed, since
                    // one row may draw from several batches.
                    l.LineTotal = preview.Lines.Where(x => x.ClientLineId == _lines.IndexOf(l)).Sum(x => x.LineTotal);
                    // The discount share still comes from the local calculation above.
                    l.ShownTotal = l.LineTotal + discounted[k].DiscountShare;
                }

                _subtotal = Rounding.Money(active.Sum(l => l.ShownTotal));
                // Received-now is recomputed because the grand total may have moved with the
                // preview.
                if (_splitMode)
                {
                    _paidNow = Rounding.Money(_paymentParts.Sum(p => p.Amount));
                }
                else if (_credit)
                {
                    _paidNow = 0m;
                }
                else if (!_paidNowDirty)
                {
                    _paidNow = _grand;
                }
                // Re-applied after the preview's authoritative totals.
                if (CorrectionMoney)
                {
                    ApplyCorrectionMoney();
                }

                // A row that produced more than one preview line is drawing from several batches
                // at different rates.
                List<IGrouping<int?, SalePreviewLine>> splits = preview.Lines
                    .GroupBy(x => x.ClientLineId)
                    .Where(g => g.Count() > 1)
                    .ToList();
                // For example, a row split 6 and 4 at two rates reads "Item: 6×₹10 + 4×₹11".
                _batchNote = splits.Count > 0
                    ? "Batch split · " + string.Join("  ·  ", splits.Select(g =>
                        active.First(l => _lines.IndexOf(l) == g.Key).Item.ItemName + ": " +
                        string.Join(" + ", g.Select(x => $"{x.DisplayQty:0.##}×₹{x.DisplayRate:0.##}"))))
                    : "Batch total is exact. Earliest-expiry stock is selected when you save.";
            }
            else
            {
                _batchNote = "Earliest-expiry stock is selected when you save — this total is an estimate and may differ by a paisa.";
            }
        }
        else
        {
            // With no batch-tracked rows, no batch note is shown.
            _batchNote = null;
        }

        RefreshTaxHint();
        RefreshStockHint();
        // FEFO preview must never fail the sale; Save still validates the
        // real allocation.
        try
        {
            RefreshBatchPreviews();
        }
        catch (Exception ex)
        {
            // The error is reported and its text replaces the batch note, while the totals
            // computed above stay in place.
            _batchNote = UiErrorReporter.Report(ex, "Batch preview unavailable; Save will still validate the real FEFO allocation");
        }

        // Runs last so it compares the final state of this pass.
        SyncDirty();
    }

    private void RefreshTaxHint()
    {
        DetailedSale.Line? line = _cur >= 0 && _cur < _lines.Count ? _lines[_cur] : null;
        // Only the current row drives the hint; a missing row or a zero rate clears it.
        if (line == null || line.Rate <= 0)
        {
            _taxHint = null;
            return;
        }

        if (!ChargesOutputGst)
        {
            _taxHint = $"{line.Item.ItemName}: No output GST is charged for this document.";
            return;
        }

        // The saved/remembered slab drives the hint too.
        if (!_slabs.TryGetValue(EffectiveTaxSlabId(line), out TaxSlab? slab))
        {
            _taxHint = null;
            return;
        }

        // The GST added is the slab's IGST plus cess: a rate of 100 with IGST 12 and no cess shows
        // "₹100 + ₹12 GST = ₹112".
        decimal totalSlab = slab.IgstRate + slab.CessRate;
        // Prices that already include all taxes get a label only, without the breakdown.
        _taxHint = line.Item.SalePriceTaxMode == SalePriceTaxMode.Inclusive
            ? $"{line.Item.ItemName}: ₹{line.Rate:0.##} total · {UiLocalizer.TranslateHtmlCaption("GST included · कुल में GST शामिल", "Detailed Bill")}"
            : $"{line.Item.ItemName}: ₹{line.Rate:0.##} + ₹{Rounding.Money(line.Rate * totalSlab / 100m):0.##} GST = ₹{Rounding.Money(line.Rate * (100m + totalSlab) / 100m):0.##}";
    }

    private void RefreshStockHint()
    {
        DetailedSale.Line? line = _cur >= 0 && _cur < _lines.Count ? _lines[_cur] : null;
        // Services carry no stock, so the hint and the short flag are cleared.
        if (line == null || line.Item.IsService)
        {
            _stockHint = null;
            _stockShort = false;
            return;
        }

        Item item = line.Item;
        // Every row of the same item counts: with stock 50 and rows of 30 and 25, after is −5 and
        // the item is short.
        decimal thisBill = _lines.Where(l => l.Item.Id == item.Id).Sum(l => Math.Max(0, BaseQty(l)));
        decimal after = item.CurrentStockQty - thisBill;
        string unit = item.PrimaryUnit?.Symbol ?? "";
        string live = item.UnitsPerPack > 1 && !string.IsNullOrWhiteSpace(item.PackName)
            ? PackConversionService.StockText(item.CurrentStockQty, item.UnitsPerPack, item.PackName, unit)
            : $"{item.CurrentStockQty:0.##} {unit}";
        // Remaining stock is written in packs only when it is not negative; a shortfall is shown
        // in base units.
        string remaining = after >= 0 && item.UnitsPerPack > 1 && !string.IsNullOrWhiteSpace(item.PackName)
            ? PackConversionService.StockText(after, item.UnitsPerPack, item.PackName, unit)
            : $"{after:0.##} {unit}";

        _stockShort = after < 0;
        _stockHint = after < 0
            ? $"⚠ {item.ItemName}: short by {-after:0.##} {unit} · स्टॉक कम ({live} → {remaining})"
            : $"{item.ItemName}: stock {live} → {remaining}";
    }

    // ── Save ──────────────────────────────────────────────────────────────
    private bool CanConvertPack => _cur >= 0 && _cur < _lines.Count && IsPackItem(_lines[_cur].Item);

    /// <summary>
    /// A correction always shows the replacement text, whatever after-save action was chosen.
    /// </summary>
    private string ConfirmWhat => _correctingId != null
        ? "✏ Save the replacement — the old bill is safely reversed."
        : _pendingAfterSave switch
        {
            AfterSave.Preview => "Save, then show the preview.",
            AfterSave.A4 => "Save and print the A4 bill.",
            AfterSave.PrintOnce => "Save, then choose a printer for this bill.",
            AfterSave.Thermal => "🧾 Save and print the slip.",
            _ => "💾 Save the bill.",
        };

    // Review-confirmation for zero-priced rows:
    // Yes = save, No = go back and set the price this time.
    private void ConfirmZeroPrice()
    {
        // The prompt flag is cleared first, or the guard in RequestSave would return at once; the
        // acknowledgement makes the re-run skip the zero-price check while every other check runs
        // again.
        _showZeroConfirm = false;
        _zeroAcknowledged = true;
        RequestSave(_pendingAfterSave);
    }

    private void CancelZeroPrice()
    {
        // The acknowledgement stays false, so the next save attempt asks again.
        _showZeroConfirm = false;
    }

    private void RequestSave(AfterSave afterSave)
    {
        // Re-entry guard: nothing runs while a save is underway or either prompt is open.
        if (_saving || _showConfirm || _showZeroConfirm)
        {
            return;
        }

        if (SelectedParty == null)
        {
            ShowError("Choose a customer first.", "dsParty");
            return;
        }

        // The first row with an invalid quantity gets the focus.
        int invalidQty = _lines.FindIndex(InvalidPositiveQty);
        if (invalidQty >= 0)
        {
            ShowError("Quantity must be more than zero. · मात्रा शून्य से अधिक रखें।", $"saleQty-{invalidQty}");
            return;
        }

        // At least one row must have a quantity.
        if (_lines.All(l => l.Qty <= 0))
        {
            ShowError("Add at least one item.", "itemSearch");
            return;
        }

        if (EntryBlocked())
        {
            return;
        }

        if (_lines.Any(InvalidWholeQty))
        {
            ShowError("Medicine quantity must be a whole number. · दवाई की मात्रा पूरी संख्या में रखें।", $"saleQty-{_lines.FindIndex(InvalidWholeQty)}");
            return;
        }

        // The who-paid choices of a correction must be made before saving.
        if (AskCounter && _counterChoice == null)
        {
            ShowError("Choose who paid " + Money(_origPaidNow) + " at the counter.", "whoPaid-counter-old");
            return;
        }

        // Moving the counter payment to the new customer is refused outright.
        if (AskCounter && _counterChoice == ReceiptMoveKind.ReassignToSelectedCustomer)
        {
            ShowError("This bill can't move to the new customer - see Who paid?", "whoPaid-counter-old");
            return;
        }

        if (AskReceipts)
        {
            // Every linked receipt needs its own choice; the first one without a choice is named
            // and focused.
            int missing = _linkedReceipts.FindIndex(r => ChoiceFor(r) == null);
            if (missing >= 0)
            {
                ShowError($"Choose who paid {Money(_linkedReceipts[missing].AllocatedToThisBill)} ({_linkedReceipts[missing].Number}).", $"whoPaid-{missing}-old");
                return;
            }
        }

        // In a correction, money already settled through receipts may not exceed the new total.
        if (_correctingId != null && SettledKept > _grand + 0.005m)
        {
            ShowError($"{Money(SettledKept)} was already received against this bill through Money In - more than the corrected total. Use Sales Return to reduce it.", "itemSearch");
            return;
        }

        // Received-now must lie between zero and the grand total, allowing 0.005 of rounding.
        if (_paidNow < 0 || _paidNow > _grand + 0.005m)
        {
            ShowError("Received now must be between zero and the bill total. · अभी मिली रकम शून्य और बिल के कुल के बीच रखें।", "paidNow");
            return;
        }

        // The system party cannot carry a balance due.
        if (SelectedParty.IsSystem && BalanceDue > 0.005m)
        {
            ShowError("Choose a named customer to keep a balance due. · बाकी रखने के लिए ग्राहक का नाम चुनें।", "dsParty");
            return;
        }

        // Review-confirmation: lines priced 0.00 are named exactly once,
        // up front — never surprise a checkout.
        if (!_zeroAcknowledged)
        {
            // A zero row has a quantity but a line total of zero or less; its batch preview is
            // added when one exists.
            List<string> zeroLines = _lines
                .Where(l => l.Qty > 0 && l.LineTotal <= 0)
                .Select(l => l.Item.ItemName + " — Qty " + l.QtyText
                    + (!string.IsNullOrWhiteSpace(l.BatchPreview) && l.BatchPreview != "—"
                        ? " · Batch " + l.BatchPreview : ""))
                .ToList();
            if (zeroLines.Count > 0)
            {
                _zeroLines = zeroLines;
                // The action is kept so that ConfirmZeroPrice can resume with it.
                _pendingAfterSave = afterSave;
                _showZeroConfirm = true;
                return;
            }
        }

        // Credit control: warn when the new outstanding goes past the
        // customer's limit or credit days. Never blocks.
        _creditWarning = BuildCreditWarning();

        // Only a new bill with no credit warning saves directly; a correction always goes through
        // the confirmation prompt.
        if (_correctingId == null && _creditWarning == null)
        {
            Save(afterSave);
            return;
        }

        _pendingAfterSave = afterSave;
        _showConfirm = true;
        _ = JS.InvokeVoidAsync("dalrovioFocus", "askYes");
    }

    private void CancelConfirm()
    {
        _showConfirm = false;
        // Cancelling returns the focus to item search.
        _ = JS.InvokeVoidAsync("dalrovioFocus", "itemSearch");
    }

    private void ConfirmSave()
    {
        _showConfirm = false;

        if (_correctingId is int replaceId)
        {
            // Data changed on another device while the operator reviewed the
            // screen — a new payment landed against this bill, or the old
            // bill's settled money moved somewhere else. Never silently carry
            // the stale kept amount; reload the live picture instead.
            decimal settledNow = Settlements.ReceivedAgainstSale(replaceId);
            List<int> linked = Invoices.LinkedReceipts(replaceId).Select(r => r.ReceiptId).OrderBy(x => x).ToList();
            // Settled amounts are compared within 0.005, and receipt ids are compared as sorted
            // lists, so order does not matter.
            if (Math.Abs(settledNow - _origSettled) > 0.005m
                || !linked.SequenceEqual(_linkedReceipts.Select(r => r.ReceiptId).OrderBy(x => x)))
            {
                _origSettled = settledNow;
                _linkedMoney = settledNow > 0.005m
                    ? Settlements.MoneyLinkedTo(VoucherType.SalesInvoice, replaceId)
                    : new List<SettlementService.LinkedMoney>();
                if (settledNow > 0.005m)
                {
                    LoadLinkedReceipts(replaceId);
                }
                else
                {
                    _linkedReceipts = new List<LinkedReceipt>();
                    _receiptChoice.Clear();
                }

                // Totals are rebuilt from the reloaded figures, and the method returns without
                // saving, so the operator must confirm again.
                Recalc();
                _notify = AskWhoPaid
                    ? "Money was received against this bill on another device. Choose who paid again, then save."
                    : $"A payment was recorded against this bill on another device - already received is now {Money(AlreadyReceived)}. Check the amounts and save again.";
                return;
            }
        }

        // The after-save action stored by RequestSave is used here.
        Save(_pendingAfterSave);
    }

    /// <summary>Warning text when this bill takes a named party past its credit
    /// limit or credit days; null when there is nothing to warn about.</summary>
    private string BuildCreditWarning()
    {
        Party? p = SelectedParty;
        // No warning when nothing is left due, when the party is missing or is the system party,
        // or when neither a limit nor credit days is set.
        if (BalanceDue <= 0.005m || p == null || p.IsSystem || (p.CreditLimit <= 0 && p.CreditDays <= 0))
        {
            return null;
        }

        List<OutstandingRow> open = Settlements.OutstandingOfParty(p.Id);
        var reasons = new List<string>();
        // Existing balance plus this bill's due is compared with the limit: a limit of 5000, a
        // balance of 4200 and 1000 due gives 5200, which warns.
        if (p.CreditLimit > 0 && _partyBalance + BalanceDue > p.CreditLimit)
        {
            reasons.Add($"Credit limit ₹{p.CreditLimit:N0} — after this bill they will owe ₹{_partyBalance + BalanceDue:N2}.");
        }

        if (p.CreditDays > 0)
        {
            // Only the oldest open bill is checked against the allowed credit days.
            OutstandingRow worst = open.OrderByDescending(r => r.DaysOld).FirstOrDefault();
            if (worst != null && worst.DaysOld > p.CreditDays)
            {
                reasons.Add($"Bill {worst.Number} is {worst.DaysOld} days old (allowed {p.CreditDays}).");
            }
        }

        // Both reasons are joined into one line behind a single warning sign.
        return reasons.Count == 0 ? null : "⚠ " + string.Join(" ", reasons);
    }
}
