/*
 * Handles the interactive edits of a sale bill: adding items, validating typed quantity, rate and
 * discount, pack/loose switching, tax slab overrides, customer lookup and quick creation, payment
 * mode and split payment, and the remembered detail columns. Lines live in _lines, and _cur marks
 * the active row. Most edits end with Recalc, and they pass messages and the next focus target
 * through _notify and _focusAfterRender. ApplyRate is the single place a rate is suggested. It
 * reads the selected party's wholesale flag and an MRP taken from batch stock, which
 * EnsureBatchInventory loads once per item into _batchInventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

public partial class DetailedSale : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Serial items take their own path. Any other item merges into an existing line of the same
    /// item in the same default pack/loose mode, but only if that line has no fixed batch or
    /// expiry. Merging adds one to the quantity rather than adding a second row, so lines pinned to
    /// a batch or expiry are never merged into.
    /// </summary>
    private void AddItem(Item item)
    {
        if (IsSerialItem(item))
        {
            AddSerialItem(item);
            return;
        }
        // Batches are loaded before ApplyRate so that ApplicableMrp can find a batch MRP for the
        // new line.
        EnsureBatchInventory(item);
        var defaultLoose = DefaultLooseMode(item);
        var existingIndex = _lines.FindIndex(l => l.Item.Id == item.Id
                                                  && l.LooseMode == defaultLoose
                                                  && string.IsNullOrWhiteSpace(l.FixedBatch)
                                                  && string.IsNullOrWhiteSpace(l.FixedExpiry));
        if (existingIndex >= 0)
        {
            var existing = _lines[existingIndex];
            // A negative quantity is clamped to zero before the increment, so -2 becomes 1 and 3
            // becomes 4.
            existing.Qty = Math.Max(0m, existing.Qty) + 1m;
            existing.QtyText = Num(existing.Qty);
            existing.EntryErrors.Remove("Qty");
            // The quantity feeds the suggested rate, so the line is repriced after the bump. A
            // typed or kept rate still stays as it is.
            ApplyRate(existing);
            _cur = existingIndex;
            _search = "";
            _matches = new List<Item>();
            _sel = -1;
            _notify = $"{item.ItemName} is already on the bill — quantity increased to {existing.Qty:0.##}.";
            Recalc();
            _focusAfterRender = $"saleQty-{_cur}";
            SyncDirty();
            return;
        }
        var line = new Line { Item = item, LooseMode = defaultLoose };
        // force makes a new line always start at the suggested rate, with Typed false and no note.
        ApplyRate(line, true);
        _lines.Add(line);
        _cur = _lines.Count - 1;
        _search = "";
        _matches = new List<Item>();
        _sel = -1;
        Recalc();
        _focusAfterRender = $"saleQty-{_cur}";
    }

    private void UpdateQty(Line line, ChangeEventArgs e)
    {
        // The raw text is stored even when it is rejected, so the box keeps what was typed. Qty
        // itself only changes when the entry passes.
        line.QtyText = e.Value?.ToString() ?? "";
        var qty = Parse(line.QtyText);
        if (!AcceptEntry(line, "Qty", LineEntryLimits.QuantityProblem(qty)))
        {
            return;
        }
        line.Qty = qty;
        // A fractional medicine quantity only raises a warning here. The value is still stored and
        // priced; Enter in the quantity cell is what refuses to move on.
        if (InvalidWholeQty(line))
        {
            _notify = "Medicine quantity must be a whole number, for example 4 tablets — not 4.5. · दवाई की मात्रा पूरी संख्या में रखें।";
        }
        ApplyRate(line);
        Recalc();
    }

    private void UpdateRate(Line line, ChangeEventArgs e)
    {
        line.RateText = e.Value?.ToString() ?? "";
        var rate = Parse(line.RateText);
        if (!AcceptEntry(line, "Rate", LineEntryLimits.RateProblem(rate)))
        {
            return;
        }
        line.Rate = rate;
        // A rate counts as typed when there was no earlier suggestion or it differs from it.
        // Retyping exactly the suggested 12.50 leaves Typed false, so later quantity changes can
        // still reprice the line.
        line.Typed = line.LastSuggested is not { } suggested || rate != suggested;
        Recalc();
    }

    private void UpdateDisc(Line line, ChangeEventArgs e)
    {
        line.DiscText = e.Value?.ToString() ?? "";
        var disc = Parse(line.DiscText);
        if (!AcceptEntry(line, "Disc", LineEntryLimits.DiscountProblem(disc)))
        {
            return;
        }
        line.DiscPct = disc;
        Recalc();
    }

    /// <summary>
    /// A null problem means the value is valid. Errors are kept per field in EntryErrors. _notify
    /// is cleared only when this field really had an error, so a valid edit does not wipe an
    /// unrelated message.
    /// </summary>
    private bool AcceptEntry(Line line, string field, string problem)
    {
        if (problem != null)
        {
            line.EntryErrors[field] = problem;
            _notify = problem;
            return false;
        }
        if (line.EntryErrors.Remove(field))
        {
            _notify = null;
        }
        return true;
    }

    private bool EntryBlocked()
    {
        var index = _lines.FindIndex(l => l.EntryErrors.Count > 0);
        if (index < 0)
        {
            return false;
        }
        var (field, message) = _lines[index].EntryErrors.First();
        ShowError(message, $"sale{field}-{index}");
        return true;
    }

    private static string EntryClass(Line line, string field)
    {
        // The same "invalidqty" class marks a failing rate or discount field, not only quantity.
        return line.EntryErrors.ContainsKey(field) ? "invalidqty" : "";
    }

    private void UpdateGst(Line line, ChangeEventArgs e)
    {
        // The change is ignored when output GST is not charged, when the value is not an integer,
        // or when the slab id is unknown.
        if (!ChargesOutputGst || !int.TryParse(e.Value?.ToString(), out var slabId) || !_slabs.ContainsKey(slabId))
        {
            return;
        }
        // Choosing the item's own slab stores null, so the line follows the item's default instead
        // of pinning a copy of it.
        line.SalesTaxSlabOverrideId = slabId != line.Item.TaxSlabId ? slabId : null;
        Recalc();
    }

    private int EffectiveTaxSlabId(Line line)
    {
        return line.SalesTaxSlabOverrideId ?? line.Item.TaxSlabId;
    }

    private static string TaxSlabLabel(TaxSlab slab)
    {
        // IGST 18 with cess 12 shows "18 + cess 12". With zero cess it shows just "18".
        return slab.CessRate > 0
            ? $"{slab.IgstRate:0.##} + cess {slab.CessRate:0.##}"
            : $"{slab.IgstRate:0.##}";
    }

    private TaxSlab SavedTaxSlab(SalesInvoice invoice, SalesInvoiceItem line)
    {
        // Finds the slab from the rates saved on an invoice line. Intra-state bills match CGST,
        // SGST and cess; other bills match IGST and cess. The first matching slab wins, and the
        // result is null when nothing matches.
        return _slabs.Values.FirstOrDefault(s => invoice.TaxType == TaxType.IntraState
            ? s.CgstRate == line.CgstRate && s.SgstRate == line.SgstRate && s.CessRate == line.CessRate
            : s.IgstRate == line.IgstRate && s.CessRate == line.CessRate);
    }

    /// <summary>
    /// An override comes back only for Regular-scheme invoices, and only when the saved slab
    /// differs from the item's current slab. That keeps a reopened bill on the tax it was saved
    /// with.
    /// </summary>
    private int? CorrectionTaxSlabOverride(SalesInvoice invoice, SalesInvoiceItem line)
    {
        if (invoice.GstSchemeSnapshot != GstScheme.Regular)
        {
            return null;
        }
        var slab = SavedTaxSlab(invoice, line);
        if (slab != null && slab.Id != line.Item.TaxSlabId)
        {
            return slab.Id;
        }
        return null;
    }

    private async Task OnLineKey(KeyboardEventArgs e, int index, LineCol col)
    {
        // Enter moves along quantity, rate, discount, GST (only when output GST is charged) and
        // then to item search. Other keys and out-of-range rows do nothing.
        if (e.Key != "Enter" || index < 0 || index >= _lines.Count)
        {
            return;
        }
        var line = _lines[index];
        if (col == LineCol.Qty)
        {
            // A blank quantity on Enter is taken as 1 and repriced.
            if (string.IsNullOrWhiteSpace(line.QtyText))
            {
                line.Qty = 1m;
                line.QtyText = "1";
                ApplyRate(line);
                Recalc();
            }
            else
            {
                // A zero or negative quantity keeps focus in the quantity cell instead of moving
                // to rate.
                if (line.Qty <= 0)
                {
                    _notify = "Quantity must be more than zero. · मात्रा शून्य से अधिक रखें।";
                    _focusAfterRender = $"saleQty-{index}";
                    return;
                }
                if (InvalidWholeQty(line))
                {
                    _notify = "Medicine quantity must be a whole number, for example 4 tablets — not 4.5. · दवाई की मात्रा पूरी संख्या में रखें।";
                    _focusAfterRender = $"saleQty-{index}";
                    return;
                }
            }
            await JS.InvokeVoidAsync("dalrovioFocus", $"saleRate-{index}");
        }
        else if (col == LineCol.Rate)
        {
            await JS.InvokeVoidAsync("dalrovioFocus", $"saleDisc-{index}");
        }
        else if (col == LineCol.Disc && ChargesOutputGst)
        {
            await JS.InvokeVoidAsync("dalrovioFocus", $"saleGst-{index}");
        }
        else
        {
            await JS.InvokeVoidAsync("dalrovioFocus", "itemSearch");
        }
    }

    private void ConvertPack()
    {
        // Toggles the active row between pack and loose when CanConvertPack allows it.
        if (!CanConvertPack)
        {
            return;
        }
        SetLooseMode(_lines[_cur], _cur, !_lines[_cur].LooseMode);
    }

    private void SetLooseMode(Line line, int index, bool loose)
    {
        if (!IsPackItem(line.Item) || line.LooseMode == loose)
        {
            return;
        }
        // Only a positive whole quantity can be switched. The quantity number itself is never
        // rescaled, so 2 packs become 2 loose units.
        if (line.Qty <= 0 || line.Qty != decimal.Truncate(line.Qty))
        {
            _notify = "Enter a whole quantity before changing pack/loose mode. · पहले पूरी मात्रा लिखें।";
            _focusAfterRender = $"saleQty-{index}";
            return;
        }
        var oldFactor = DisplayFactor(line);
        // The rate goes through a per-unit rate so the price per base unit is kept. With an old
        // factor of 10 and a new factor of 1, a rate of 50 becomes 5, and rounding applies at each
        // step.
        var unitRate = PackUnitService.RoundRate(line.Rate / oldFactor);
        line.LooseMode = loose;
        line.Rate = PackUnitService.RoundRate(unitRate * DisplayFactor(line));
        line.RateText = Num(line.Rate);
        // The last suggestion is moved into the new unit as well, so a later comparison against a
        // typed rate stays like for like.
        line.LastSuggested = WholesalePricingService.SuggestionAfterUnitSwitch(line.Typed, line.LastSuggested, line.Rate, oldFactor, DisplayFactor(line));
        line.Note = null;
        _notify = line.LooseMode
            ? "Loose sale: quantity and rate are per " + DisplayUnit(line) + ". · खुली दवा की मात्रा और भाव।"
            : "Pack sale: quantity is " + DisplayUnit(line) + " and the rate is for one full pack. · पूरे पैक का भाव।";
        _cur = index;
        Recalc();
        _focusAfterRender = $"saleQty-{index}";
        SyncDirty();
    }

    private void ApplyRate(Line ln, bool force = false)
    {
        var factor = DisplayFactor(ln);
        // The price is asked for the quantity in base units (Qty × factor), then multiplied back
        // by the factor. With factor 10 and quantity 2, the service sees 20 units and the per-unit
        // answer × 10 gives the pack rate.
        var suggested = PackUnitService.RoundRate(
            WholesalePricingService.SuggestedRate(ln.Item, ln.Qty * factor, SelectedParty?.IsWholesale ?? false, ApplicableMrp(ln)) * factor);
        // force always wins. Otherwise the suggestion replaces the rate only on lines that are not
        // KeepRate and that either were not typed or have a rate of zero or less.
        if (force || !ln.KeepRate && (!ln.Typed || ln.Rate <= 0))
        {
            ln.Rate = suggested;
            ln.RateText = Num(suggested);
            ln.LastSuggested = suggested;
            ln.Typed = false;
            ln.Note = null;
            return;
        }
        if (ln.KeepRate)
        {
            // A kept bill rate shows a note only when it differs from today's suggestion by more
            // than half a paisa.
            ln.Note = Math.Abs(ln.Rate - suggested) > 0.005m
                ? $"bill rate ₹{ln.Rate:0.##} kept · today ₹{suggested:0.##}"
                : null;
            return;
        }
        // A typed rate is kept, and the note shows the automatic rate beside it.
        ln.Note = $"manual ₹{ln.Rate:0.##} kept · auto ₹{suggested:0.##}";
    }

    private decimal? ApplicableMrp(Line line)
    {
        // MRP matters only for items priced by MRP; every other item gets null.
        if (line.Item.SalePriceMethod != SalePriceMethod.MrpDiscount)
        {
            return null;
        }
        if (line.Item.TrackBatches)
        {
            EnsureBatchInventory(line.Item);
            if (_batchInventory.TryGetValue(line.Item.Id, out var batches))
            {
                // Picks the batch with stock that is not expired on the bill date: earliest expiry
                // first, undated batches last, ties broken by id.
                var batch = batches
                    .Where(b => b.Quantity > 0 && !BatchRules.IsExpired(b.Expiry, _date.Date))
                    .OrderBy(b => !b.Expiry.HasValue)
                    .ThenBy(b => b.Expiry)
                    .ThenBy(b => b.Id)
                    .FirstOrDefault();
                if (batch != null && batch.Mrp > 0)
                {
                    return batch.Mrp;
                }
            }
        }
        // The item's own MRP is the fallback when there is no usable batch or its MRP is zero. A
        // non-positive item MRP gives null.
        return line.Item.Mrp > 0 ? line.Item.Mrp : null;
    }

    private void PartyChanged()
    {
        // A system party cannot carry credit or an unpaid balance, so payment falls back to cash.
        if (SelectedParty?.IsSystem ?? false)
        {
            if (_credit || BalanceDue > 0.005m)
            {
                SetMode(PaymentMode.Cash);
            }
        }
        RefreshPartyBalance();
        // Every line is repriced because the wholesale flag changes the suggestion. Typed and kept
        // rates stay, and only their notes update.
        foreach (var line in _lines)
        {
            ApplyRate(line);
        }
        Recalc();
    }

    private void RefreshPartyBalance()
    {
        // The sum of outstanding balances for the chosen party. No party or a system party counts
        // as zero.
        _partyBalance = SelectedParty == null || SelectedParty.IsSystem
            ? 0m
            : Settlements.OutstandingOfParty(SelectedParty.Id).Sum(r => r.Balance);
    }

    private void MatchParty()
    {
        var query = _partyQuery.Trim();
        try
        {
            // An empty query lists from the cached _parties. Otherwise a data search returns up to
            // 200 customers.
            var source = query.Length == 0 ? _parties : Data.Parties(query, PartyType.Customer, 200);
            // System parties come first, then a party named "Walk-in Customer", then the rest by
            // name. Only 8 are shown and the first is highlighted.
            _partyMatches = source
                .OrderBy(CustomerSuggestionPriority)
                .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                .Take(8)
                .ToList();
        }
        catch (Exception ex)
        {
            _partyMatches = new List<Party>();
            _notify = UiErrorReporter.Report(ex, "Customer search failed");
        }
        _partySel = _partyMatches.Count > 0 ? 0 : -1;
    }

    private static int CustomerSuggestionPriority(Party party)
    {
        if (party.IsSystem)
        {
            return 0;
        }
        return party.Name.Equals("Walk-in Customer", StringComparison.OrdinalIgnoreCase) ? 1 : 2;
    }

    private void SelectParty(Party p)
    {
        // When correcting a saved bill under a different customer, the earlier receipt and counter
        // choices are cleared because they belonged to the old party.
        if (_correctingId.HasValue && p.Id != _partyId)
        {
            _receiptChoice.Clear();
            _counterChoice = null;
        }
        _partyId = p.Id;
        _partyQuery = PartyNames.Shown(p);
        _creditDays = Math.Max(0, p.CreditDays);
        _billingAddress = p.Address ?? "";
        _partySearchFocused = false;
        _partyMatches = new List<Party>();
        _partySel = -1;
        _pos = string.IsNullOrWhiteSpace(p.StateCode) ? Session.CurrentCompany?.StateCode : p.StateCode;
        PartyChanged();
        // Focus goes to the first unanswered payment question, the counter first and then
        // receipts, before the item search.
        if (AskCounter && !_counterChoice.HasValue)
        {
            _focusAfterRender = "whoPaid-counter-old";
            return;
        }
        if (AskReceipts && _linkedReceipts.Any(r => !ChoiceFor(r).HasValue))
        {
            _focusAfterRender = $"whoPaid-{_linkedReceipts.FindIndex(r => !ChoiceFor(r).HasValue)}-old";
            return;
        }
        _ = JS.InvokeVoidAsync("dalrovioFocus", "itemSearch");
    }

    private void OnPartyBlur()
    {
        _partySearchFocused = false;
        _editingCell = false;
        _partyMatches = new List<Party>();
        _partySel = -1;
        // Leaving the box throws away partial typing and shows the selected party's name again.
        _partyQuery = PartyNames.Shown(SelectedParty);
    }

    private async Task PartySearchKey(KeyboardEventArgs e)
    {
        _partySearchFocused = true;
        await OnKey(e);
    }

    private void OpenAddCustomer()
    {
        var query = _partyQuery.Trim();
        var digits = query.Count(char.IsDigit);
        // A query of at least 6 characters that is at least half digits is taken as a phone
        // number. "98765 43210" (11 chars, 10 digits) fills Phone; "Ram 12" fills Name.
        var looksLikePhone = query.Length >= 6 && digits * 2 >= query.Length;
        _newParty = new Party
        {
            PartyType = PartyType.Customer,
            StateCode = Session.CurrentCompany?.StateCode ?? "",
            IsActive = true,
            Name = looksLikePhone ? "" : query,
            Phone = looksLikePhone ? query : null
        };
        _addCustomerError = null;
        _showAddCustomer = true;
        _partySearchFocused = false;
        _partyMatches = new List<Party>();
        _partySel = -1;
        _popupFocusId = "newCustomerPhone";
    }

    private void CancelAddCustomer()
    {
        _showAddCustomer = false;
        _ = JS.InvokeVoidAsync("dalrovioReleaseTrap");
        _ = JS.InvokeVoidAsync("dalrovioFocus", "dsParty");
    }

    private void SaveNewCustomer()
    {
        // Normalizing only validates the phone; the stored phone is the trimmed original text.
        var phone = WhatsAppMessagingService.NormalizePhone(_newParty.Phone);
        if (!phone.Success)
        {
            _addCustomerError = phone.Error;
            _popupFocusId = "newCustomerPhone";
            return;
        }
        _newParty.Phone = _newParty.Phone?.Trim();
        _newParty.Name = _newParty.Name?.Trim() ?? "";
        if (_newParty.Name.Length == 0)
        {
            // A blank name becomes "Customer" plus the last 10 digits, so "+91 98765 43210" gives
            // "Customer 9876543210".
            var digits = new string((_newParty.Phone ?? "").Where(char.IsDigit).ToArray());
            if (digits.Length > 10)
            {
                digits = digits[^10..];
            }
            _newParty.Name = "Customer " + digits;
        }
        Result saved;
        try
        {
            saved = Data.SaveParty(_newParty);
        }
        catch (Exception ex)
        {
            _addCustomerError = UiErrorReporter.Report(ex, "Could not save");
            return;
        }
        if (!saved.Success)
        {
            _addCustomerError = saved.Error;
            return;
        }
        // The customer cache is reloaded so the new party appears in empty-query suggestions.
        _parties = Data.Parties(null, PartyType.Customer, 2000);
        _showAddCustomer = false;
        _ = JS.InvokeVoidAsync("dalrovioReleaseTrap");
        SelectParty(_newParty);
        _okMsg = "✓ Customer \"" + _newParty.Name + "\" saved · ग्राहक जुड़ गया";
    }

    private void SetMode(PaymentMode mode, bool credit = false)
    {
        // Credit is refused for a system party and the current mode is left unchanged.
        if (credit && (SelectedParty?.IsSystem ?? false))
        {
            return;
        }
        _splitMode = false;
        _paymentParts.Clear();
        _credit = credit;
        _mode = credit ? PaymentMode.Credit : mode;
        _paidNowDirty = false;
        // When correcting a bill, the extra amount to collect is reset: zero for credit,
        // CorrectionExtra for any other mode.
        if (_correctingId.HasValue)
        {
            _manualSplit = false;
            _collectExtraSet = true;
            _collectExtra = credit ? 0m : CorrectionExtra;
            _collectModeChosen = true;
        }
        Recalc();
    }

    private void SelectPaymentMode(PaymentMode mode)
    {
        SetMode(mode, mode == PaymentMode.Credit);
    }

    private Task OpenSplitPayment()
    {
        // Split payment is unavailable when correcting money, and needs a grand total above half a
        // paisa.
        if (CorrectionMoney)
        {
            return Task.CompletedTask;
        }
        if (_grand <= 0.005m)
        {
            _notify = "Add an item before splitting payment. · भुगतान बाँटने से पहले माल जोड़ें।";
            return Task.CompletedTask;
        }
        _showSplitPayment = true;
        return Task.CompletedTask;
    }

    private Task CloseSplitPayment()
    {
        _showSplitPayment = false;
        _focusAfterRender = "itemSearch";
        return Task.CompletedTask;
    }

    private Task ApplySplitPayment(List<PaymentPartInput> parts)
    {
        // No parts means credit. One part becomes a plain single mode with no split list. Two or
        // more parts are stored as a split with _mode set to Credit.
        _paymentParts.Clear();
        if (parts.Count > 1)
        {
            _paymentParts.AddRange(parts);
        }
        _splitMode = parts.Count > 1;
        _credit = parts.Count == 0;
        _mode = parts.Count == 1 ? parts[0].PaymentMode : PaymentMode.Credit;
        if (_correctingId.HasValue)
        {
            _manualSplit = true;
        }
        // The paid amount is the rounded sum of the parts and is marked as entered by hand.
        _paidNow = Rounding.Money(parts.Sum(p => p.Amount));
        _paidNowDirty = true;
        _showSplitPayment = false;
        Recalc();
        _focusAfterRender = "itemSearch";
        return Task.CompletedTask;
    }

    private static bool IsImmediateMode(PaymentMode mode)
    {
        return mode is PaymentMode.Cash or PaymentMode.Upi or PaymentMode.Card;
    }

    private void UpdatePaidNow(ChangeEventArgs e)
    {
        _paidNow = Dec(e);
        _paidNowDirty = true;
        // Typing an amount paid turns off the credit flag.
        _credit = false;
        Recalc();
        SyncDirty();
    }

    private bool ColumnVisible(string key)
    {
        return _detailColumns.Contains(key);
    }

    /// <summary>
    /// The minimum width is 596px plus each visible column's width, or 84px when a column has no
    /// entry. Two such columns give 764px, and no columns gives no style.
    /// </summary>
    private string DetailTableStyle => _detailColumns.Count == 0
        ? null
        : $"min-width:{596 + _detailColumns.Sum(key => CompactDetailWidth.GetValueOrDefault(key, 84))}px";

    private async Task ToggleDetailColumn(string key, bool visible)
    {
        if (visible)
        {
            _detailColumns.Add(key);
        }
        else
        {
            _detailColumns.Remove(key);
        }
        await SaveDetailColumnPreference();
    }

    private async Task LoadDetailColumnPreference()
    {
        try
        {
            // An empty stored preference means first use, and medicine-style whole-quantity
            // businesses then start with Batch, Expiry and Mrp shown.
            var json = await JS.InvokeAsync<string>("dalrovioBulkGrid.loadPreference", DetailColumnPreferenceKey);
            if (string.IsNullOrWhiteSpace(json))
            {
                if (WholeQuantity)
                {
                    _detailColumns.Add("Batch");
                    _detailColumns.Add("Expiry");
                    _detailColumns.Add("Mrp");
                }
                return;
            }
            // Saved keys are kept only if they match a known option, ignoring case. Unreadable
            // JSON or a failed JS call leaves no detail columns.
            var saved = JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
            var known = DetailColumnOptions.Select(x => x.Item1).ToHashSet(StringComparer.OrdinalIgnoreCase);
            _detailColumns.Clear();
            foreach (var key in saved.Where(known.Contains))
            {
                _detailColumns.Add(key);
            }
        }
        catch
        {
            _detailColumns.Clear();
        }
    }

    private async Task SaveDetailColumnPreference()
    {
        try
        {
            // Saved in DetailColumnOptions order rather than toggle order. A failed save is
            // ignored, so the toggle still holds for this session.
            var visible = DetailColumnOptions
                .Where(x => _detailColumns.Contains(x.Item1))
                .Select(x => x.Item1)
                .ToList();
            await JS.InvokeVoidAsync("dalrovioBulkGrid.savePreference", DetailColumnPreferenceKey, JsonSerializer.Serialize(visible));
        }
        catch
        {
        }
    }

    private void EnsureBatchInventory(Item item)
    {
        // Batches are fetched once per batch-tracked item id, and the cached snapshot is reused
        // after that.
        if (!item.TrackBatches || _batchInventory.ContainsKey(item.Id))
        {
            return;
        }
        _batchInventory[item.Id] = Batches.BatchesOf(item.Id, false)
            .Select(b => new BatchSnapshot(b.Id, b.BatchNumber, b.ExpiryDate, b.Quantity, b.Mrp))
            .ToList();
    }
}
