/*
 * Handles per-line editing, totals and payment state for the purchase entry screen. Input handlers
 * store the typed text and the parsed value on a Line, then call Recalc and SyncDirty. Recalc
 * rebuilds the taxable amount, the GST parts, the rounded grand total and the paid-now amount from
 * every line. The tax type from CurrentTaxType and the per-line rates from
 * PurchaseTaxTreatment.Rates feed Recalc, the GST note and the margin view alike, so all three
 * agree. Payment fields change only through SetMode, ApplySplitPayment and UpdatePaidNow, and
 * Recalc reads their flags to decide paid-now. Enter handlers move focus by element id through the
 * "dalrovioFocus" JS call, while _focusAfterRender queues a focus for after the next render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Blazor;

public partial class PurchaseEntry
{
    private void SerialsChanged()
    {
        // Leaves when no serial panel is open or its line has since been removed; the pattern both
        // unwraps the nullable index and guards the bounds.
        if (_serialLine is not int i || i >= _lines.Count) return;
        var l = _lines[i];
        // Serials overwrite Qty only while the line still follows them, so three scanned serials
        // give Qty 3; once UpdateQty clears the flag, serial edits no longer touch the quantity.
        if (l.QtyFollowsSerials) { l.Qty = l.Serials.Count; l.QtyText = Num(l.Qty); }
        Recalc();
        SyncDirty();
    }

    private void CloseSerialPanel()
    {
        // The index is captured before clearing so focus can return to that line's quantity box;
        // the bounds check skips the focus if the line is gone.
        var line = _serialLine;
        _serialLine = null;
        if (line.HasValue && line.Value < _lines.Count)
            _focusAfterRender = $"purchaseQty-{line.Value}";
    }

    private void SetAskSecondImei(Line ln, bool ask)
    {
        // Sets the flag on the in-memory item so this screen reflects it at once, and also stores
        // it through Serials under the item id.
        ln.Item.AskSecondImei = ask;
        Serials.SetAskSecondImei(ln.Item.Id, ask);
    }

    private static InvoiceLineInput WithSerials(Line line, InvoiceLineInput input)
    {
        // Only serial items get the line's serials, copied with ToList so the input holds its own
        // list; other items keep whatever Serials the input already had.
        if (IsSerialItem(line.Item)) input.Serials = line.Serials.ToList();
        return input;
    }

    private List<SerialPieceInput> OriginalPieces(int purchaseLineId)
    {
        // Asks for purchase-movement serials of this single line id; a line with no recorded
        // pieces yields an empty list rather than null.
        var map = Serials.OnLines(SerialMovementKind.Purchase, new[] { purchaseLineId });
        return map.TryGetValue(purchaseLineId, out var pieces)
            ? pieces.Select(p => new SerialPieceInput(p.Number, p.Number2)).ToList()
            : new();
    }

    private void UpdateQty(Line line, ChangeEventArgs e)
    {
        // A null event value becomes empty text; the raw text is kept so the box shows what was
        // typed even when it does not parse.
        line.QtyText = e.Value?.ToString() ?? "";
        line.Qty = Parse(line.QtyText);
        // A typed quantity ends serial-driven quantity, so later SerialsChanged calls leave it
        // alone.
        line.QtyFollowsSerials = false;
        Recalc();
        // The warning is set after Recalc because Recalc clears _notify first; set any earlier, it
        // would be wiped.
        if (InvalidWholeQty(line))
            _notify = "Medicine quantity must be a whole number. · दवाई की मात्रा पूरी संख्या में रखें।";
        SyncDirty();
    }

    private void UpdateRate(Line line, ChangeEventArgs e)
    {
        line.RateText = e.Value?.ToString() ?? "";
        line.Rate = Parse(line.RateText);
        Recalc();
        SyncDirty();
    }

    // The purchase rate is above the MRP shown for this row.
    private bool AboveMrp(Line line)
    {
        // Chooses the MRP in the row's display unit, the same three-way choice DisplayMrp makes.
        var mrp = line.Item.TrackBatches ? line.BatchMrp
            : IsPackItem(line.Item) ? PackUnitService.ToDisplayRate(line.Item, line.Item.Mrp, false)
            : line.Item.Mrp;
        // A zero MRP skips the check; the 0.005 margin absorbs paise rounding, so a rate of
        // 100.004 against MRP 100 is not flagged but 100.01 is.
        return mrp > 0 && line.Rate > mrp + 0.005m;
    }

    /// <summary>
    /// Only fixed-price items that carry a batch MRP are checked, with the same half-paisa
    /// tolerance.
    /// </summary>
    private bool SellBelowBatchMrp(Line line)
        => line.Item.SalePriceMethod == SalePriceMethod.Fixed && line.BatchMrp > 0 &&
           line.SellRate > line.BatchMrp + 0.005m;

    /// <summary>
    /// Returns null rather than an empty string when there is nothing to show, such as a non-batch
    /// item with no sell price.
    /// </summary>
    private string RowSummary(Line line)
    {
        var parts = new List<string>();
        if (line.Item.TrackBatches)
        {
            // A blank batch number still appears as "batch —" so the gap is visible in the
            // summary.
            parts.Add(string.IsNullOrWhiteSpace(line.BatchNumber) ? "batch —" : "batch " + line.BatchNumber);
            if (line.BatchExpiry.HasValue) parts.Add("exp " + ExpiryText(line));
            if (line.BatchMrp > 0) parts.Add("MRP " + Money(line.BatchMrp));
        }
        var sell = EffectiveDisplaySell(line);
        if (sell > 0) parts.Add("sell " + Money(sell) + "/" + DisplayUnit(line));
        return parts.Count > 0 ? string.Join(" · ", parts) : null;
    }

    private string PurchaseLineGstNote(Line line)
    {
        // No note until the line has a positive quantity and rate and a company is open; an item
        // whose slab is not loaded also gets none.
        if (line.Qty <= 0 || line.Rate <= 0 || Session.CurrentCompany is null) return null;
        if (!_slabs.TryGetValue(line.Item.TaxSlabId, out var slab)) return null;
        var tax = CurrentTaxType();
        // Slab rates are adjusted for the tax type and any per-line purchase GST override.
        var (cgst, sgst, igst, cess) = PurchaseTaxTreatment.Rates(slab, tax, line.PurchaseGstRate);
        // This is the same tax-exclusive calculation on base quantity and rate that Recalc runs,
        // so the note matches the line total.
        var t = Tax.ComputeLine(BaseQty(line), BaseRate(line), line.DiscPct, tax, cgst, sgst, igst, cess,
            SalePriceTaxMode.Exclusive);
        var split = tax == TaxType.IntraState
            ? $"CGST ₹{t.CgstAmount:0.##} + SGST ₹{t.SgstAmount:0.##}"
            : $"IGST ₹{t.IgstAmount:0.##}";
        // ChargeGst picks the wording: when set, GST is shown on top of the taxable value with
        // possible credit; otherwise the whole line total is treated as cost.
        return ChargeGst
            ? $"Before GST ₹{t.Taxable:0.##} · {split} · with GST ₹{t.LineTotal:0.##} · GST credit may be available (ITC)"
            : $"Before GST ₹{t.Taxable:0.##} · {split} · cost ₹{t.LineTotal:0.##} · GST included in cost; no normal ITC";
    }

    // Expired, expiring within three months, and the month shown for the expiry.
    private (bool Expired, bool Soon, string Label) ExpiryFlags(Line line)
    {
        // A line without an expiry gets no flags and an empty label.
        if (line.BatchExpiry is not DateTime expiry) return (false, false, "");
        var today = DateTime.Today;
        var label = expiry.ToString("MMM yyyy");
        // Only dates are compared, so an expiry dated today is not expired but counts as soon; one
        // exactly three months ahead is still soon, one day later is not.
        if (expiry.Date < today) return (true, false, label);
        return (false, expiry.Date <= today.AddMonths(3), label);
    }

    private decimal DisplayMrp(Line line)
        => line.Item.TrackBatches ? line.BatchMrp
         : IsPackItem(line.Item) ? PackUnitService.ToDisplayRate(line.Item, line.Item.Mrp, false)
         : line.Item.Mrp;

    private decimal EffectiveDisplaySell(Line line)
    {
        // A batch MRP is per display unit, so it is divided by DisplayFactor to a base MRP, priced
        // through RetailBaseRate, then multiplied back; with factor 10 and batch MRP 120 the base
        // MRP is 12, and a retail base of 11 would show 110.
        var f = DisplayFactor(line);
        var mrp = line.Item.TrackBatches && line.BatchMrp > 0
            ? PackUnitService.RoundRate(line.BatchMrp / f)
            : line.Item.Mrp;
        return PackUnitService.RoundRate(WholesalePricingService.RetailBaseRate(line.Item, mrp) * f);
    }

    /// <summary>Shows govt MRP vs what this row pays after this row's (net) purchase tax.</summary>
    private MarginView LineMargin(Line line)
    {
        // Works on one display unit: cost comes from the line rate and discount, and without a
        // positive rate, sell price, company or slab there is no margin.
        var sell = EffectiveDisplaySell(line);
        if (line.Rate <= 0 || sell <= 0 || Session.CurrentCompany is null) return null;
        if (!_slabs.TryGetValue(line.Item.TaxSlabId, out var slab)) return null;
        var tax = CurrentTaxType();
        var (cgst, sgst, igst, cess) = PurchaseTaxTreatment.Rates(slab, tax, line.PurchaseGstRate);
        var t = Tax.ComputeLine(1m, line.Rate, line.DiscPct, tax, cgst, sgst, igst, cess,
            SalePriceTaxMode.Exclusive);
        // With ChargeGst the GST is reclaimable, so cost is the taxable value; otherwise GST stays
        // in the cost.
        var cost = ChargeGst ? t.Taxable : t.LineTotal;
        if (cost <= 0) return null;
        // On the sale side, with ChargeGst the sell price is run through the item's sale tax mode
        // at master slab rates to get its taxable value; the margin is that value minus cost.
        var customerPays = Rounding.Money((ChargeGst
            ? Tax.ComputeLine(1m, sell, 0m, tax, slab.CgstRate, slab.SgstRate, slab.IgstRate, slab.CessRate,
                line.Item.SalePriceTaxMode).Taxable
            : sell) - cost);
        // With cost 80, a margin of 8 is 10.0% and "ok", 7.9 is 9.9% and "thin", and zero or less
        // is "loss".
        var pct = Math.Round(customerPays / cost * 100m, 1);
        var tone = customerPays <= 0.005m ? "loss" : pct < 10 ? "thin" : "ok";
        var mrp = DisplayMrp(line);
        string label; bool over = false;
        if (mrp <= 0) label = "MRP —";
        else
        {
            // The MRP comparison uses what the customer pays per unit, so with MRP 100 a price of
            // 95 reads "5 below" and 102 reads "2 OVER" with over set.
            var salePerUnit = WholesalePricingService.CustomerPaysPerUnit(
                sell, line.Item.SalePriceTaxMode, slab, ChargeGst);
            var below = Rounding.Money(mrp - salePerUnit);
            label = below > 0.005m ? $"MRP {Money(mrp)} · {Money(below)} below"
                  : below < -0.005m ? $"MRP {Money(mrp)} · {Money(-below)} OVER"
                  : $"MRP {Money(mrp)} · at MRP";
            over = below < -0.005m;
        }
        return new MarginView(customerPays, pct, tone, label, over);
    }

    // Commit the in-place Sell price when the user leaves the cell.
    private void CommitSell(int i)
    {
        // Edit mode ends first so that every early return below still leaves the cell.
        _editingCell = false;
        // Cost-priced items and a non-positive sell price are never saved.
        if (i < 0 || i >= _lines.Count || _lines[i].Item.SalePriceMethod == SalePriceMethod.MarkupOnCost) return;
        if (_lines[i].SellRate <= 0) return;
        var f = DisplayFactor(_lines[i]);
        // The display price is turned back into a base rate; if it equals the stored sale rate,
        // nothing is written.
        var baseRate = PackUnitService.RoundRate(_lines[i].SellRate / f);
        if (baseRate == _lines[i].Item.SaleRate) return;
        // On a failed save the cell reverts to the stored sale rate times the factor and shows the
        // service error.
        var r = Data.UpdateSalePrice(_lines[i].Item.Id, baseRate);
        if (!r.Success)
        {
            _notify = r.Error;
            _lines[i].SellRate = PackUnitService.RoundRate(_lines[i].Item.SaleRate * f);
            _lines[i].SellText = _lines[i].SellRate > 0 ? Num(_lines[i].SellRate) : "";
            return;
        }
        // The in-memory item takes the new rate so the next comparison at the line above sees it.
        _lines[i].Item.SaleRate = baseRate;
        _okMsg = $"✓ Selling price for {_lines[i].Item.ItemName}: {Money(_lines[i].SellRate)} / {DisplayUnit(_lines[i])}";
    }

    private void UpdateDisc(Line line, ChangeEventArgs e)
    {
        line.DiscText = e.Value?.ToString() ?? "";
        line.DiscPct = Parse(line.DiscText);
        // A per-row edit drops the all-items default; the header then shows a value only if every
        // row still agrees.
        _defaultLineDiscountPct = null;
        SyncAllItemsDiscountDisplay();
        Recalc();
        SyncDirty();
    }

    /// <summary>
    /// Empty text is valid; otherwise it fails on a parse error, a value outside 0 to 100, or more
    /// than two decimals by NumericRules.
    /// </summary>
    private bool AllItemsDiscountInvalid
        => !string.IsNullOrWhiteSpace(_allItemsDiscountText) &&
           (!decimal.TryParse(_allItemsDiscountText, out var v) || v < 0 || v > 100m ||
            NumericRules.HasMoreThan(v, 2));

    /// <summary>Fixed neutral prompt, never a populated value.</summary>
    private string AllItemsDiscountPlaceholder
        => _lines.Count < 2 ? "0" : _lines.All(x => Math.Abs(x.DiscPct - _lines[0].DiscPct) <= 0.0005m) ? "0" : "Mixed";

    // Sets every row's discount at once. An empty field clears every row to 0; an
    // invalid field leaves rows untouched.
    private void SetAllItemsDiscount(ChangeEventArgs e)
    {
        // The text is kept even when invalid so the box keeps what was typed and
        // AllItemsDiscountInvalid can check it.
        _allItemsDiscountText = e.Value?.ToString() ?? "";
        var empty = string.IsNullOrWhiteSpace(_allItemsDiscountText);
        decimal pct = 0m;
        if (!empty && (!decimal.TryParse(_allItemsDiscountText, out pct) ||
                pct < 0 || pct > 100m || NumericRules.HasMoreThan(pct, 2))) return;
        var clear = empty ? 0m : pct;
        // This default lasts until a per-row edit or SyncAllItemsDiscountDisplay sets it back to
        // null.
        _defaultLineDiscountPct = clear;
        foreach (var l in _lines) { l.DiscPct = clear; l.DiscText = Num(clear); }
        Recalc();
        SyncDirty();
    }

    private void SyncAllItemsDiscountDisplay()
    {
        // With rows at 5, 5 and 5 the header shows 5; with 5 and 0 it goes blank.
        _defaultLineDiscountPct = null;
        if (_lines.Count == 0)
        {
            _allItemsDiscountText = "";
            return;
        }
        var first = _lines[0].DiscPct;
        var uniform = _lines.All(x => Math.Abs(x.DiscPct - first) <= 0.0005m);
        _allItemsDiscountText = uniform ? Num(first) : "";
    }

    // Enter moves a line through its fields: qty → rate → disc → batch or sell, then item search.
    private async Task OnLineKey(KeyboardEventArgs e, int index, int stage)
    {
        // Only Enter on an existing line acts; stage tells which field the key came from.
        if (e.Key != "Enter" || index < 0 || index >= _lines.Count) return;
        var line = _lines[index];
        // Clears the previous message so a stale error does not stay up while moving on.
        _notify = null;
        if (stage == 0)
        {
            // An empty quantity means one; a zero, negative or broken whole quantity is refused.
            if (string.IsNullOrWhiteSpace(line.QtyText))
            {
                line.Qty = 1m;
                line.QtyText = "1";
                // Recalc runs so totals include the defaulted quantity before focus moves on.
                Recalc();
            }
            else if (line.Qty <= 0)
            {
                _notify = "Quantity must be more than zero. · मात्रा शून्य से अधिक रखें।";
                // Focus stays on the quantity and the return stops the move to rate.
                await JS.InvokeVoidAsync("dalrovioFocus", $"purchaseQty-{index}");
                return;
            }
            else if (InvalidWholeQty(line))
            {
                _notify = "Medicine quantity must be a whole number. · दवाई की मात्रा पूरी संख्या में रखें।";
                await JS.InvokeVoidAsync("dalrovioFocus", $"purchaseQty-{index}");
                return;
            }
            await JS.InvokeVoidAsync("dalrovioFocus", $"purchaseRate-{index}");
        }
        else if (stage == 1) await JS.InvokeVoidAsync("dalrovioFocus", $"purchaseDisc-{index}");
        else if (stage == 2)
            await JS.InvokeVoidAsync("dalrovioFocus", line.Item.TrackBatches ? $"batch-{index}" : $"sell-{index}");
        else await JS.InvokeVoidAsync("dalrovioFocus", "itemSearch");
    }

    // Whether any line tracks batches.
    private bool HasBatchLines => _lines.Any(l => l.Item.TrackBatches);

    // A batch-tracked line with a quantity needs a batch number.
    private static bool BatchMissing(Line ln) => ln.Item.TrackBatches && ln.Qty > 0 && string.IsNullOrWhiteSpace(ln.BatchNumber);

    // A batch-tracked line with a quantity needs an expiry.
    private static bool ExpiryMissing(Line ln)
        => ln.Item.TrackBatches && ln.Qty > 0 && ln.BatchExpiry is null;

    // The expiry is held as a date but shown as MM/YY.
    private static string ExpiryText(Line ln)
        => ln.BatchExpiry?.ToString("MM'/'yy", System.Globalization.CultureInfo.InvariantCulture) ?? "";

    private void SetExpiryText(Line ln, string text)
    {
        // Blank or unreadable text clears the expiry instead of keeping the old date, so
        // ExpiryMissing flags the line afterwards.
        ln.BatchExpiry = string.IsNullOrWhiteSpace(text) ? null
            : Services.BulkPurchaseService.TryParseExpiry(text, out var d) ? d : null;
        SyncDirty(); CheckExpiryConflict(ln);
    }

    // Enter fields: batch → expiry → sell → MRP, then back to item search.
    private async Task OnBatchKey(KeyboardEventArgs e, int index, int stage)
    {
        if (e.Key != "Enter" || index < 0 || index >= _lines.Count) return;
        var line = _lines[index];
        // Only the batch number is required here; a blank expiry, sell or MRP still moves on.
        if (stage == 0 && string.IsNullOrWhiteSpace(line.BatchNumber))
        {
            _notify = "Enter the batch number. · बैच नंबर लिखें।";
            await JS.InvokeVoidAsync("dalrovioFocus", $"batch-{index}");
            return;
        }
        // Any stage past MRP returns to item search.
        var next = stage switch { 0 => $"batchExpiry-{index}", 1 => $"batchSell-{index}", 2 => $"batchMrp-{index}", _ => $"itemSearch" };
        await JS.InvokeVoidAsync("dalrovioFocus", next);
    }

    private string PurchaseGstValue(Line line)
        => line.PurchaseGstRate?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";

    private decimal MasterGstRate(Line line)
        => _slabs.TryGetValue(line.Item.TaxSlabId, out var slab) ? slab.IgstRate : 0m;

    private void SetPurchaseGst(Line line, ChangeEventArgs e)
    {
        var raw = e.Value?.ToString();
        // Empty or unreadable input becomes null, so Rates falls back to the slab's own rates.
        line.PurchaseGstRate = decimal.TryParse(raw, System.Globalization.NumberStyles.Number,
                                                System.Globalization.CultureInfo.InvariantCulture, out var r)
            ? r : null;
        Recalc();
        SyncDirty();
    }

    // The tax type follows the supplier and the bill's place of supply.
    private TaxType CurrentTaxType()
    {
        var co = Session.CurrentCompany;
        // With no supplier chosen, CGST plus SGST is assumed; otherwise Jurisdiction decides from
        // the company, supplier and place of supply.
        if (SelectedSupplier is null) return TaxType.IntraState;
        return PurchaseTaxTreatment.Jurisdiction(co, SelectedSupplier, _purchasePlaceOfSupply).TaxType;
    }

    private void SetMode(PaymentMode mode, bool credit = false)
    {
        // Any single-mode choice leaves split mode and drops the parts; clearing the dirty flag
        // lets Recalc set paid-now to 0 for credit or to the grand total otherwise.
        _splitMode = false; _paymentParts.Clear();
        _credit = credit;
        _mode = credit ? PaymentMode.Credit : mode;
        _paidNowDirty = false;
        Recalc(); SyncDirty();
    }

    /// <summary>
    /// Picking Credit also sets the credit flag.
    /// </summary>
    private void SelectPaymentMode(PaymentMode mode) => SetMode(mode, mode == PaymentMode.Credit);

    private Task OpenSplitPayment()
    {
        // A grand total below half a paisa means there is nothing to split.
        if (_grand <= .005m) { _notify = "Add an item before splitting payment. · भुगतान बाँटने से पहले माल जोड़ें।"; return Task.CompletedTask; }
        _showSplitPayment = true; return Task.CompletedTask;
    }

    private Task CloseSplitPayment()
    {
        _showSplitPayment = false; _focusAfterRender = "itemSearch"; return Task.CompletedTask;
    }

    private Task ApplySplitPayment(List<PaymentPartInput> parts)
    {
        // Two or more parts become split mode, one part becomes that part's plain mode, and none
        // means credit; Cash 500 plus UPI 300 gives paid-now 800, Bank 1000 alone gives Bank and
        // 1000.
        _paymentParts.Clear(); if (parts.Count > 1) _paymentParts.AddRange(parts);
        _splitMode = parts.Count > 1;
        _credit = parts.Count == 0;
        _mode = parts.Count == 1 ? parts[0].PaymentMode : PaymentMode.Credit;
        _paidNow = Rounding.Money(parts.Sum(p => p.Amount));
        // The dirty flag makes Recalc keep this summed amount rather than resetting it to the
        // grand total.
        _paidNowDirty = true; _showSplitPayment = false; Recalc();
        _focusAfterRender = "itemSearch";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cash, Bank and UPI count as immediate; Credit and any other mode do not.
    /// </summary>
    private static bool IsImmediateMode(PaymentMode mode) => mode is PaymentMode.Cash or PaymentMode.Bank or PaymentMode.Upi;

    // Cash → Bank → UPI → Credit.
    private void CycleMode()
    {
        // Credit always cycles to Cash, whatever _mode holds; any mode other than Cash or Bank
        // cycles to Credit.
        if (_credit) { SetMode(PaymentMode.Cash, false); return; }
        if (_mode == PaymentMode.Cash) { SetMode(PaymentMode.Bank, false); return; }
        if (_mode == PaymentMode.Bank) { SetMode(PaymentMode.Upi, false); return; }
        SetMode(PaymentMode.Credit, true);
    }

    private void UpdatePaidNow(ChangeEventArgs e)
    {
        _paidNow = Dec(e);
        // Marking paid-now dirty and leaving credit lets Recalc keep the typed amount instead of
        // the grand total.
        _paidNowDirty = true;
        _credit = false;
        Recalc(); SyncDirty();
    }

    private void Recalc()
    {
        // Recalc clears _notify, so callers must set messages after it; with no company open the
        // totals are left unchanged.
        _notify = null;
        if (Session.CurrentCompany is null) return;
        var tax = CurrentTaxType();
        decimal taxable = 0, cgst = 0, sgst = 0, igst = 0, cess = 0;
        foreach (var line in _lines)
        {
            // Lines with no positive quantity or with an unloaded slab get a zero total and add
            // nothing to the bill.
            if (line.Qty <= 0 || !_slabs.TryGetValue(line.Item.TaxSlabId, out var slab)) { line.LineTotal = 0m; continue; }
            var (lineCgst, lineSgst, lineIgst, lineCess) = PurchaseTaxTreatment.Rates(slab, tax, line.PurchaseGstRate);
            var t = Tax.ComputeLine(BaseQty(line), BaseRate(line), line.DiscPct, tax,
                lineCgst, lineSgst, lineIgst, lineCess,
                SalePriceTaxMode.Exclusive);
            line.LineTotal = t.LineTotal;
            taxable += t.Taxable; cgst += t.CgstAmount; sgst += t.SgstAmount; igst += t.IgstAmount; cess += t.CessAmount;
        }
        _taxable = taxable; _cgst = cgst; _sgst = sgst; _igst = igst; _cess = cess; _gst = cgst + sgst + igst + cess;
        // The difference between the rounded grand total and taxable plus GST is stored as the
        // round-off.
        var rounded = Rounding.RoundInvoiceTotal(taxable + _gst);
        _grand = rounded.roundedTotal; _roundOff = rounded.roundOff;

        // Paid-now priority is the split sum, then 0 for credit, then the grand total unless the
        // user typed an amount.
        if (_splitMode) _paidNow = Rounding.Money(_paymentParts.Sum(p => p.Amount));
        else if (_credit) _paidNow = 0m;
        else if (!_paidNowDirty) _paidNow = _grand;
    }

    private async Task MarkAiAppliedAsync(Guid inboxId, string invoiceNumber, int purchaseInvoiceId)
    {
        // The bill is already saved, so a failure in either inbox call is only reported; the later
        // call is skipped if the first one throws.
        try
        {
            await BillInbox.MarkAppliedAsync(inboxId, invoiceNumber, purchaseInvoiceId);
            await CloudBillReader.CompleteAsync(inboxId);
        }
        catch (Exception ex) { _notify = Common.UiErrorReporter.Report(ex, "Bill saved; AI inbox status could not be updated"); }
        // InvokeAsync marshals the re-render onto the component's dispatcher, since this runs
        // after awaits.
        await InvokeAsync(StateHasChanged);
    }

    private async Task CompleteCloudReading(Guid inboxId)
    {
        // The finally block clears the loading flag even when the completion throws.
        _aiInboxLoading = true;
        try
        {
            var completed = await CloudBillReader.CompleteAsync(inboxId);
            await RefreshAiInbox();
            // A false result is not an error, only a wait for sync, so it gets a retry message.
            if (!completed) _aiInboxError = "Purchase saved. Waiting for the bill and original file to sync; retry afterwards.";
        }
        catch (Exception ex) { _aiInboxError = Common.UiErrorReporter.Report(ex, "Purchase saved; cloud link will need another retry"); }
        finally { _aiInboxLoading = false; }
    }

    private void ShowError(string message, string focusId) { _notify = message; _focusAfterRender = focusId; }

    // Shows a service error and moves focus to the field it most likely refers to.
    private void FocusServiceError(string error)
    {
        // The first line whose item name appears in the error becomes the current line; -1 means
        // no line-specific field can be chosen.
        var lineIndex = -1;
        for (var i = 0; i < _lines.Count; i++)
            if (error.Contains(_lines[i].Item.ItemName, StringComparison.OrdinalIgnoreCase)) { lineIndex = i; _cur = i; break; }
        var focus = error.Contains("supplier bill", StringComparison.OrdinalIgnoreCase) ||
                    error.Contains("already entered", StringComparison.OrdinalIgnoreCase) ? "supplierBillNo" :
            error.Contains("date", StringComparison.OrdinalIgnoreCase) ||
            error.Contains("financial year", StringComparison.OrdinalIgnoreCase) ||
            error.Contains("locked", StringComparison.OrdinalIgnoreCase) ||
            error.Contains("earlier month", StringComparison.OrdinalIgnoreCase) ? "purchaseDate" :
            error.Contains("supplier", StringComparison.OrdinalIgnoreCase) ||
            error.Contains("party", StringComparison.OrdinalIgnoreCase) ? "supplierSel" :
            error.Contains("paid", StringComparison.OrdinalIgnoreCase) ||
            error.Contains("payment", StringComparison.OrdinalIgnoreCase) ? "purchasePaidNow" :
            lineIndex >= 0 && error.Contains("MRP", StringComparison.OrdinalIgnoreCase) ? $"batchMrp-{lineIndex}" :
            lineIndex >= 0 && error.Contains("expir", StringComparison.OrdinalIgnoreCase) ? $"batchExpiry-{lineIndex}" :
            lineIndex >= 0 && error.Contains("batch", StringComparison.OrdinalIgnoreCase) ? $"batch-{lineIndex}" :
            lineIndex >= 0 && error.Contains("discount", StringComparison.OrdinalIgnoreCase) ? $"purchaseDisc-{lineIndex}" :
            lineIndex >= 0 && (error.Contains("rate", StringComparison.OrdinalIgnoreCase) || error.Contains("price", StringComparison.OrdinalIgnoreCase) || error.Contains("amount", StringComparison.OrdinalIgnoreCase)) ? $"purchaseRate-{lineIndex}" :
            lineIndex >= 0 && (error.Contains("quantity", StringComparison.OrdinalIgnoreCase) || error.Contains("pack", StringComparison.OrdinalIgnoreCase)) ? $"purchaseQty-{lineIndex}" :
            "itemSearch";
        ShowError(error, focus);
    }

    private void Reset()
    {
        _lines.Clear(); _partyId = 0; _supplierQuery = ""; _supplierBillNo = null; _narration = null;
        // A fresh bill starts on credit with Cash as the mode that a later cycle or choice moves
        // on from.
        _cur = 0; _search = ""; _matches = new(); _sel = -1; _credit = true; _mode = PaymentMode.Cash;
        _paidNow = 0; _paidNowDirty = false; _defaultLineDiscountPct = null; _allItemsDiscountText = "";
        _splitMode = false; _showSplitPayment = false; _paymentParts.Clear();
        _reverseCharge = false; _purchasePlaceOfSupply = null; _date = DateTime.Today;
        _pendingDocs.Clear(); _challanNumber = null; _challanDate = null; _orderId = null; _orderNumber = null;
        _draftAiInboxId = null;
        // Clear warning state — a fresh bill is not correcting an earlier one.
        _correctionOriginalQuantities.Clear();
        // Recalc zeroes the totals and paid-now for the empty bill, then focus goes to the
        // supplier first.
        Recalc(); _focusAfterRender = "supplierSel"; SyncDirty();
    }
}
