/*
 * Turns the screen's bill lines and header fields into one invoice request, checks it, and sends
 * it to the invoice service, either as a new bill or as a replacement for the bill being
 * corrected. Save runs the checks in order, builds the lines through BuildInputs and, on success,
 * passes the saved invoice to FinishSale. When the service reports a missing batch MRP, Save holds
 * the request and the chosen after-save action, and ConfirmMrpOverride sends them again with the
 * override flags, then finishes the same way. FinishSale runs the preview, print or message
 * action, then either leaves the correction or calls Reset for the next bill. The remaining
 * members route keys to lists and shortcuts, send service errors to the matching input box, and
 * format stock, cost, rate and unit text for the grid.
 */
#pragma warning disable CS8602, CS8618
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ClosedXML.Excel;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

public partial class DetailedSale
{
    /// <summary>Saving state — a double-tap must not save the bill twice.</summary>
    private bool _saving;

    /// <summary>
    /// The request lines for the bill, plus the OPD fee line on a pharmacy bill.
    /// </summary>
    private List<InvoiceLineInput> BuildInputs(IEnumerable<Line> src)
    {
        // PackUnitService.ToInput turns each screen line into a request line, using the line's
        // loose/pack mode together with its quantity, rate and discount.
        var inputs = src.Select(l =>
        {
            var inputLine = PackUnitService.ToInput(
                l.Item, l.Qty, l.Rate, l.DiscPct, l.LooseMode);
            // A rate the cashier typed or kept is a manual price; an untouched
            // or blank rate is filled from the item rate.
            inputLine.PriceSource = !l.KeepRate && (!l.Typed || l.Rate <= 0)
                ? SaleRateSource.AutomaticSuggestion : SaleRateSource.Manual;
            // The id is the row's index in the full _lines list, not in src, so rows that Save
            // left out still count; if row 0 has no quantity, the first line sent carries id 1.
            inputLine.ClientLineId = _lines.IndexOf(l);
            // Serial numbers are attached only for serial-tracked items; other lines keep whatever
            // Serials ToInput set.
            if (IsSerialItem(l.Item))
                inputLine.Serials = l.Serials
                    .Select(n => new SerialPieceInput(n)).ToList();
            // A per-line GST slab override is sent only when the company charges
            // output GST.
            inputLine.SalesTaxSlabOverrideId = ChargesOutputGst ? l.SalesTaxSlabOverrideId : null;
            return inputLine;
        }).ToList();
        // The fee line is added only on a pharmacy bill with a fee above half a paisa, so a fee of
        // 0 or 0.004 adds nothing. It goes after the item lines and sets no ClientLineId.
        if (IsPharma && _opdFee > 0.005m)
        {
            // The fee item id is looked up once and then cached in _opdItemId for later bills.
            _opdItemId ??= Data.OpdFeeItemId();
            inputs.Add(new InvoiceLineInput
            {
                ItemId = _opdItemId.Value,
                Quantity = 1,
                Rate = _opdFee,
                PriceSource = SaleRateSource.Manual
            });
        }
        return inputs;
    }

    /// <summary>
    /// The checks stop at the first failure, and each sets a message and the box to focus:
    /// customer, at least one quantity, serial picks, EntryBlocked, then whole quantities. _saving
    /// is set only after all of them pass.
    /// </summary>
    private void Save(AfterSave afterSave)
    {
        if (_saving) return;             // already writing, so ignore the repeat click
        if (SelectedParty == null) { ShowError("Choose a customer first.", "dsParty"); return; }

        // Rows with no quantity stay off the bill; a serial-tracked row needs
        // every sold unit picked first.
        var lines = _lines.Where(l => l.Qty > 0).ToList();
        // The filter drops rows with zero or negative quantity, so a bill where every row is like
        // that is rejected here.
        if (lines.Count == 0) { ShowError("Add at least one item.", "itemSearch"); return; }
        // Any negative return means every serial row is complete; otherwise the cursor moves to
        // the returned row before the message is shown.
        var unpicked = UnpickedSerialLine();
        if (unpicked >= 0)
        {
            _cur = unpicked;
            ShowError(UnpickedSerialText(_lines[unpicked]),
                $"saleSerials-{unpicked}");
            return;
        }
        // Save returns here without setting a message of its own.
        if (EntryBlocked()) return;

        // Pack quantities, and items whose unit rules ask for it, must be whole.
        if (lines.Any(InvalidWholeQty))
        {
            // The focus index comes from FindIndex over _lines, not over the filtered list, so n
            // in saleQty-n matches the row on screen.
            ShowError("Medicine quantity must be a whole number. · दवाई की मात्रा पूरी संख्या में रखें।",
                $"saleQty-{_lines.FindIndex(InvalidWholeQty)}");
            return;
        }

        // This is set only after validation passes. The finally block clears it on every exit,
        // including the parked MRP-override return, so a held override does not block the next
        // Save.
        _saving = true;
        try
        {
            // Blank place of supply, address and narration are sent as null, and credit days only
            // on a credit sale. Payment parts come from the correction plan when CorrectionMoney
            // holds and a plan exists, otherwise from the split list, otherwise null for a single
            // mode. ExpectedReceivedOnOriginal goes only with a correction, and
            // ExpectedPlanSignature only with a new bill.
            var req = new SalesInvoiceRequest
            {
                PartyId = _partyId,
                InvoiceDate = _date,
                PlaceOfSupplyStateCode = string.IsNullOrWhiteSpace(_pos) ? null : _pos,
                IsCredit = _credit,
                CreditDays = IsCreditSale ? _creditDays : null,
                BillDiscount = _billDiscount,
                PaymentMode = _mode,
                BillingAddress = string.IsNullOrWhiteSpace(_billingAddress) ? null : _billingAddress.Trim(),
                PaidNowAmount = _paidNow,
                PaymentParts = CorrectionMoney && _corrPlan != null
                    ? _corrPlan.Parts.Select(p => new PaymentPartInput
                        { PaymentMode = p.PaymentMode, Amount = p.Amount }).ToList()
                    : _splitMode
                        ? _paymentParts.Select(p => new PaymentPartInput
                            { PaymentMode = p.PaymentMode, Amount = p.Amount }).ToList()
                        : null,
                ExpectedReceivedOnOriginal = _correctingId is null ? null : _origSettled,
                PaidEarlierParts = CorrectionMoney
                    ? _earlierParts.Select(p => new PaymentPartInput
                        { PaymentMode = p.PaymentMode, Amount = p.Amount }).ToList()
                    : null,
                ReceiptMoves = AskReceipts
                    ? _linkedReceipts.Select(r =>
                        new ReceiptMoveInput(r.ReceiptId, _receiptChoice[r.ReceiptId])).ToList()
                    : null,
                PaymentAccountId = _acctChoice.Offered ? _acctId : null,
                Narration = string.IsNullOrWhiteSpace(_narration) ? null : _narration.Trim(),
                ExpectedPlanSignature = _correctingId is null ? _planSignature : null,
                Lines = BuildInputs(lines)
            };
            // The pattern both tests for a correction and binds its id: a correction replaces the
            // old invoice, and anything else creates a new one.
            var result = _correctingId is int id
                ? Invoices.ReplaceSalesInvoice(id, req)
                : Invoices.CreateSalesInvoice(req);
            if (!result.Success)
            {
                // The missing-MRP case is found by a case-insensitive substring of the error text.
                // The request and afterSave are parked and the override dialog opens, with no
                // error message shown.
                if (result.Error?.Contains("Batch MRP is missing", StringComparison.OrdinalIgnoreCase) == true)
                {
                    _mrpOverrideMsg = result.Error;
                    _pendingSaleReq = req;
                    _pendingAfterSave = afterSave;
                    _showMrpOverride = true;
                    return;
                }
                // OfferExpiryFix gets the first chance at other failures; when it returns true,
                // the generic error routing is skipped.
                if (OfferExpiryFix(req)) return;
                FocusServiceError(result.Error);
                return;
            }
            // FinishSale runs only on success, with the action the cashier chose.
            FinishSale(result.Value, afterSave);
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, _correctingId is null ? "Could not save" : "Could not correct the bill"); }
        finally { _saving = false; }
    }

    /// <summary>The post-save tail the original save and the MRP-override retry
    /// both run — the retry must not skip the preview/print action.</summary>
    private void FinishSale(SalesInvoice inv, AfterSave afterSave)
    {
        // A new bill records _lastSaved, marked printing for A4, Thermal or PrintOnce, and
        // increments the day's count. A correction only sets a confirmation naming the old and new
        // numbers.
        if (_correctingId is null)
        {
            _lastSaved = new SavedBill(inv.Id, inv.InvoiceNumber, inv.GrandTotal,
                                       afterSave is AfterSave.A4 or AfterSave.Thermal or AfterSave.PrintOnce);
            _todayCount++;
        }
        else
        {
            _okMsg = $"✓ {_correctingNumber} replaced by {inv.InvoiceNumber} · ₹{inv.GrandTotal:N2}";
        }
        // Only one branch runs; a new bill saved with None requests the transaction message.
        if (afterSave == AfterSave.Preview)
            Host?.RequestView(inv.Id);
        else if (afterSave == AfterSave.A4)
            Host?.RequestPrintA4(inv.Id);
        else if (afterSave == AfterSave.Thermal)
            Host?.RequestPrintThermal(inv.Id);
        else if (afterSave == AfterSave.PrintOnce)
        {
            // Print once on the till's preferred paper.
            if (_print.Paper == BillPrintPreference.Thermal) Host?.RequestPrintThermalOnce(inv.Id);
            else Host?.RequestPrintA4Once(inv.Id);
        }
        else if (_correctingId is null)
        // Not for a correction.
            Host?.RequestTransactionMessage(WhatsAppDocumentType.SalesInvoice, inv.Id);

        // A correction clears both dirty flags before it navigates, so leaving does not prompt; a
        // new bill resets the screen for the next sale.
        if (_correctingId is int)
        {
            _correctionDirty = false;
            Host?.SetDirty(false);          // saved — leaving the window is safe now
            Host?.RequestNavigate("correction-complete");
        }
        else
            Reset();
    }

    /// <summary>Gated on the Admin system role.</summary>
    private bool IsAdmin => Session.CurrentUser?.Role?.Name == "Admin";

    /// <summary>
    /// Only the held request is dropped here; _pendingAfterSave stays until the next parked save
    /// replaces it.
    /// </summary>
    private void CancelMrpOverride()
    {
        _showMrpOverride = false;
        _pendingSaleReq = null;
    }

    /// <summary>Allows a sale against a lot with no batch MRP, recording the
    /// override on the bill. Admin only.</summary>
    private void ConfirmMrpOverride()
    {
        // The dialog closes first. A user whose role name is not exactly "Admin", or a missing
        // request, drops the held request without saving.
        _showMrpOverride = false;
        if (!IsAdmin || _pendingSaleReq is null) { _pendingSaleReq = null; return; }
        // The flags go onto the same request object Save built, so the retry sends the same lines
        // and payment data plus the fixed reason text.
        _pendingSaleReq.AllowMissingBatchMrp = true;
        _pendingSaleReq.MissingMrpOverrideReason = "Batch MRP not available — admin authorised at till";
        try
        {
            // This is the same create-or-replace choice as Save. A failed retry shows the raw
            // error without the field-focus routing.
            var result = _correctingId is int id
                ? Invoices.ReplaceSalesInvoice(id, _pendingSaleReq)
                : Invoices.CreateSalesInvoice(_pendingSaleReq);
            if (!result.Success) { _notify = result.Error; return; }
            // The parked afterSave is passed on, so the retry keeps the preview or print choice.
            // The finally block then clears the held request whether or not the save worked, so a
            // second confirm does nothing.
            FinishSale(result.Value, _pendingAfterSave);
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not save"); }
        finally { _pendingSaleReq = null; }
    }

    // ---------------- small helpers ----------------

    /// <summary>
    /// One place to reject an entry: shows the message and moves focus to the
    /// named box after the next render.
    /// </summary>
    private void ShowError(string message, string focusId)
    {
        _notify = message;
        _focusAfterRender = focusId;
    }

    private void FocusServiceError(string error)
    {
        // The first row whose item name appears in the error wins and becomes the cursor row. With
        // no match, line stays -1 and every per-row target below is skipped.
        var line = -1;
        for (var i = 0; i < _lines.Count; i++)
            if (error.Contains(_lines[i].Item.ItemName, StringComparison.OrdinalIgnoreCase))
            {
                line = i;
                _cur = i;
                break;
            }

        // Keyword groups are tested in a fixed priority order, and the first match decides. For
        // example, "Rate too low on credit bill for Paracetamol" contains "credit", so focus goes
        // to dsParty, not saleRate-n, even though the row was found. When nothing matches, the
        // item search box is the fallback.
        var target = error.Contains("date", StringComparison.OrdinalIgnoreCase)
            || error.Contains("financial year", StringComparison.OrdinalIgnoreCase)
            || error.Contains("locked", StringComparison.OrdinalIgnoreCase) ? "saleDate"
            : error.Contains("customer", StringComparison.OrdinalIgnoreCase)
            || error.Contains("party", StringComparison.OrdinalIgnoreCase)
            || error.Contains("credit", StringComparison.OrdinalIgnoreCase) ? "dsParty"
            : error.Contains("received", StringComparison.OrdinalIgnoreCase)
            || error.Contains("paid", StringComparison.OrdinalIgnoreCase)
            || error.Contains("payment", StringComparison.OrdinalIgnoreCase) ? "paidNow"
            : error.Contains("discount", StringComparison.OrdinalIgnoreCase) ? "billDiscount"
            : line >= 0 && error.Contains("GST", StringComparison.OrdinalIgnoreCase) ? $"saleGst-{line}"
            : line >= 0 && (error.Contains("rate", StringComparison.OrdinalIgnoreCase)
                || error.Contains("price", StringComparison.OrdinalIgnoreCase)
                || error.Contains("MRP", StringComparison.OrdinalIgnoreCase)) ? $"saleRate-{line}"
            : line >= 0 && (error.Contains("quantity", StringComparison.OrdinalIgnoreCase)
                || error.Contains("stock", StringComparison.OrdinalIgnoreCase)
                || error.Contains("batch", StringComparison.OrdinalIgnoreCase)
                || error.Contains("expired", StringComparison.OrdinalIgnoreCase)
                || error.Contains("sellable", StringComparison.OrdinalIgnoreCase)) ? $"saleQty-{line}"
            : "itemSearch";
        ShowError(error, target);
    }

    private void Reset()
    {
        // Every bill field goes back to a new cash bill for today. LoadBillAccounts and Recalc run
        // last, after the lines and amounts are cleared, so totals and the account choice reflect
        // the empty bill.
        _lines.Clear();
        _batchInventory.Clear();
        _zeroAcknowledged = false;
        _showZeroConfirm = false;
        _showMrpOverride = false;
        _pendingSaleReq = null;   // drop any override held — a new bill starts clean
        _partyId = 0;
        _partyQuery = "";  // clear the bar too, or it would offer the old customer back
        _creditDays = 0;   // carrying terms onto a new cash customer is wrong
        _billDiscount = 0;
        _opdFee = DefaultOpd;  // the next medicine bill's fee, keyboard-editable per bill
        _cur = 0;
        _search = ""; _matches = new(); _sel = -1;
        _partyBalance = 0; _creditWarning = null;
        // Place of supply returns to the current company's own state code, or null when there is
        // no company.
        _billingAddress = ""; _pos = Session.CurrentCompany?.StateCode; _narration = null;
        _credit = false; _mode = PaymentMode.Cash;
        _paidNow = 0;              // and the amount received with it
        _paidNowDirty = false;     // a new bill re-suggests the credit-settlement shortcut
        _date = DateTime.Today;
        // A new bill starts with a single payment mode.
        _splitMode = false;
        _showSplitPayment = false;
        _paymentParts.Clear();
        LoadBillAccounts();        // …and re-points the bank choice at this company
        Recalc();
        Host?.SetDirty(false);     // a fresh bill is clean — leaving it needs no prompt
        // The focus call is not awaited, so Reset stays synchronous and its task is discarded.
        _ = JS.InvokeVoidAsync("dalrovioFocus", "itemSearch");     // straight back to scanning
    }

    private async Task NewBill()
    {
        // A correction is its own window: ending one is how you close it, not
        // starting a different bill inside it — that would lose the reason and
        // the old number.
        if (_correctingId is not null)
        {
            // Only the message is shown; nothing on the correction is cleared.
            _notify = "Finish or close this correction before starting a new bill.";
            return;
        }

        // Ask before throwing away an unsaved bill.
        if (HasUnsavedChanges
            && !await JS.InvokeAsync<bool>("confirm",
                "Clear this unsaved bill and start a new one?\nयह अधूरा बिल हटाकर नया शुरू करें?"))
            return;
        // This is reached when nothing is unsaved or the user accepted the browser confirm dialog.
        Reset();
    }

    /// <summary>Call after any edit that changes what the screen would lose, so
    /// the shell's guard on leaving this window always knows the truth.</summary>
    private void SyncDirty()
    {
        // Loading a correction's lines must not mark it dirty.
        if (_loadingCorrection) return;

        // Any edit to a correction makes closing it ask first.
        if (_correctingId is not null) _correctionDirty = true;
        // The flag is pushed with the current HasUnsavedChanges each time, not only set to true,
        // so the shell always gets the latest value.
        Host?.SetDirty(HasUnsavedChanges);
    }

    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    /// <summary>
    /// Layers are checked in a fixed order and each returns once it takes the key: serial cell,
    /// confirm modal, add-customer dialog, detail columns (Escape only), configured shortcuts,
    /// party list, item list, cell editing, correction Escape, and finally grid cursor moves.
    /// </summary>
    private async Task OnKey(KeyboardEventArgs e)
    {
        // While a serial cell is open, no shortcut fires. An open modal
        // swallows shortcuts beneath it too.
        if (_serialLine is not null) return;
        if (_showConfirm) { if (e.Key == "Enter") ConfirmSave(); else if (e.Key == "Escape") CancelConfirm(); return; }
        // The add-customer dialog takes Enter and Escape for itself.
        if (_showAddCustomer)
        {
            if (e.Key == "Enter") SaveNewCustomer();
            else if (e.Key == "Escape") CancelAddCustomer();
            return;
        }
        if (_showDetailColumns && e.Key == "Escape") { _showDetailColumns = false; return; }

        // Configured shortcut keys.
        if (await _shortcuts.HandleAsync(e)) return;

        if (_partySearchFocused)
        {
            switch (e.Key)
            {
                // Each one step along the filtered list.
                case "ArrowDown": _partySel = Math.Min(_partyMatches.Count - 1, _partySel + 1); break;
                // On an empty list ArrowDown gives -1 while ArrowUp gives 0; the bounds check on
                // Enter treats both as no selection.
                case "ArrowUp": _partySel = Math.Max(0, _partySel - 1); break;
                case "Enter":
                    // No match is not a dead end: Enter on a typed name that
                    // isn't on file opens the add form.
                    if (_partySel >= 0 && _partySel < _partyMatches.Count) SelectParty(_partyMatches[_partySel]);
                    else if (_partyQuery.Trim().Length > 0) OpenAddCustomer();
                    break;
                // Escape closes the list — the field shows the resolved
                // customer again, not the typed query.
                case "Escape": _partyQuery = Common.PartyNames.Shown(SelectedParty); _partyMatches = new(); _partySel = -1; break;
            }
            return;
        }

        // The item list takes keys only while it has matches. With none, the focused search box
        // still stops the grid keys below.
        if (_searchFocused && _matches.Count > 0)
        {
            switch (e.Key)
            {
                // ArrowDown stops at the last match, and ArrowUp from -1 lands on the first.
                case "ArrowDown": _sel = Math.Min(_matches.Count - 1, _sel + 1); await ScrollItemSuggestion(); break;
                case "ArrowUp": _sel = Math.Max(0, _sel - 1); await ScrollItemSuggestion(); break;
                // With no highlighted row, _sel is -1 and Enter does nothing.
                case "Enter": if (_sel >= 0) AddItem(_matches[_sel]); break;
                case "Escape": _search = ""; _matches = new(); _sel = -1; break;
            }
            return;
        }

        // The bill grid's own editor takes arrow keys and Enter/Escape past
        // this shell dispatcher: a quantity cell must keep Escape's inline
        // cancel, and item shortcuts must not fire while typing into a cell.
        if (_searchFocused || _editingCell) return;
        // Escape closes a correction.
        if (_correctingId is not null && e.Key == "Escape")
        {
            // Escape reaches this point only when no list, dialog or cell above has taken it.
            await CloseCorrection();
            return;
        }

        switch (e.Key)
        {
            // Moves are clamped to the grid; on an empty grid ArrowDown yields -1 and ArrowUp 0.
            // Recalc runs after each move.
            case "ArrowDown": _cur = Math.Min(_lines.Count - 1, _cur + 1); Recalc(); break;
            case "ArrowUp": _cur = Math.Max(0, _cur - 1); Recalc(); break;
        }
    }

    private async Task ScrollItemSuggestion()
    {
        // Render the new selection, then scroll it into view.
        await InvokeAsync(StateHasChanged);
        await JS.InvokeVoidAsync("dalrovioScrollNearest", $"detailItemSuggestion-{_sel}");
    }

    /// <summary>
    /// The search box's own key handler, where configured shortcuts also go first; Enter with no
    /// matches opens the new-item form only when CanCreateFromSearch holds.
    /// </summary>
    private async Task OnItemSearchKey(KeyboardEventArgs e)
    {
        if (await _shortcuts.HandleAsync(e)) return;
        if (_matches.Count == 0)
        {
            // Enter on a name with no match offers the new-item form.
            if (e.Key == "Enter" && CanCreateFromSearch) OpenNewItem();
            return;
        }
        switch (e.Key)
        {
            case "ArrowDown": _sel = Math.Min(_matches.Count - 1, _sel + 1); await ScrollItemSuggestion(); break;
            case "ArrowUp": _sel = Math.Max(0, _sel - 1); await ScrollItemSuggestion(); break;
            case "Enter":
                // Enter with nothing highlighted keeps the typed text and the list as they are.
                if (_sel < 0) break;
                AddItem(_matches[_sel]);
                break;
            case "Escape": _search = ""; _matches = new(); _sel = -1; break;
        }
    }

    private async Task CloseCorrection()
    {
        if (_correctionDirty
            && !await JS.InvokeAsync<bool>("confirm",
                "Discard this correction and close?\nयह सुधार छोड़कर बंद करें?"))
            return;
        // This navigates away without saving; an untouched correction closes without asking.
        Host?.RequestNavigate("correction-cancel");
    }

    /// <summary>
    /// Money always uses Indian digit grouping whatever the machine culture, so 123456.5 shows as
    /// ₹1,23,456.50.
    /// </summary>
    private static string Money(decimal d) => "₹" + d.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("en-IN"));
    /// <summary>
    /// Zero shows as an empty cell and trailing zeros are dropped, so 2.50 shows as 2.5.
    /// </summary>
    private static string Num(decimal d) => d == 0 ? "" : d.ToString("0.##");
    private static decimal Dec(ChangeEventArgs e) => Parse(e.Value?.ToString());
    /// <summary>
    /// Blank or unreadable text reads as 0; the current culture decides the decimal separator.
    /// </summary>
    private static decimal Parse(string v) => decimal.TryParse(v, out var d) ? d : 0;

    /// <summary>
    /// An empty box is not flagged; only typed text whose value is zero or less counts as invalid.
    /// </summary>
    private static bool InvalidPositiveQty(Line line) =>
        !string.IsNullOrWhiteSpace(line.QtyText) && line.Qty <= 0;

    /// <summary>A pack-mode quantity is always whole; otherwise the item's unit
    /// rules decide.</summary>
    private bool RequiresWholeQuantity(Line line) =>
        !line.LooseMode && IsPackItem(line.Item)
        || QuantityUnitRules.RequiresWholeQuantity(line.Item, Session.CurrentCompany?.BusinessType ?? default);

    /// <summary>
    /// A pack-mode quantity of 1.5 fails because Truncate gives 1; in loose mode only the item's
    /// unit rules can require a whole number.
    /// </summary>
    private bool InvalidWholeQty(Line line) =>
        RequiresWholeQuantity(line) && line.Qty != decimal.Truncate(line.Qty);

    private bool InvalidQty(Line line) => InvalidPositiveQty(line) || InvalidWholeQty(line);

    private static bool IsPackItem(Item item) => PackUnitService.HasPack(item);

    /// <summary>
    /// Returns null when the item has neither pack details nor a rack, so the caller gets nothing
    /// to show. Otherwise it joins parts like "Unit &lt;unit&gt; · 10 &lt;symbol&gt;/&lt;pack&gt;".
    /// </summary>
    private string CompactMeta(Line line)
    {
        var parts = new List<string>();
        if (IsPackItem(line.Item))
            parts.Add($"Unit {DisplayUnit(line)} · {line.Item.UnitsPerPack:0.##} {line.Item.PrimaryUnit?.Symbol ?? "unit"}/{line.Item.PackName}");
        if (!string.IsNullOrWhiteSpace(line.Item.RackLocation))
            parts.Add("Rack " + line.Item.RackLocation);
        return parts.Count > 0 ? string.Join(" · ", parts) : null;
    }

    private decimal DisplayFactor(Line line) => PackUnitService.DisplayFactor(line.Item, line.LooseMode);
    private string DisplayUnit(Line line) => PackUnitService.DisplayUnit(line.Item, line.LooseMode);
    /// <summary>
    /// New lines of pack items start in loose mode; non-pack items are never loose.
    /// </summary>
    private bool DefaultLooseMode(Item item) => IsPackItem(item);

    private void LoadCostSetting()
    {
        // Costs show only when the user's sidebar preference asks for them and the user may view
        // accounts reports.
        _showCost = SidebarPreferenceStore.Load(Session.CurrentUser?.Username).ShowPurchaseCost
            && Session.Can("AccountsReports", PermissionAction.View);
    }

    /// <summary>
    /// The setting is read again on every refresh, so a changed preference or permission applies
    /// next time. A failed lookup leaves an empty map, and its report text is not placed in
    /// _notify.
    /// </summary>
    private void RefreshCosts(IReadOnlyList<Item> items)
    {
        LoadCostSetting();
        if (!_showCost || items.Count == 0)
        {
            _costs = new Dictionary<int, ItemCostHint>();
            return;
        }
        // Hints are requested for the bill date, not today.
        try { _costs = CostHints.For(items.Select(i => i.Id).ToList(), _date); }
        catch (Exception ex)
        {
            _costs = new Dictionary<int, ItemCostHint>();
            UiErrorReporter.Report(ex, "Purchase cost hint");
        }
    }

    private string CostText(Item item)
    {
        // No text when costs are hidden or the item has no hint entry.
        if (!_showCost || !_costs.TryGetValue(item.Id, out var cost)) return null;
        var loose = DefaultLooseMode(item);
        var low = PackUnitService.ToDisplayRate(item, cost.Low, loose);
        var high = PackUnitService.ToDisplayRate(item, cost.High, loose);
        // A range shows the rupee sign once, as ₹1,200.00–1,350.00, in the item's default unit;
        // IsLast switches the label to "Last cost".
        var text = cost.IsRange
            ? Money(low) + "–" + high.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("en-IN"))
            : Money(low);
        return $"{(cost.IsLast ? "Last cost" : "Cost")} {text} / {DisplayUnit(item)}";
    }

    private string DisplayUnit(Item item) => PackUnitService.DisplayUnit(item, DefaultLooseMode(item));

    /// <summary>
    /// With a display factor of 10, a quantity of 2 is 20 base units, and a ₹50 rate gives a
    /// rounded base rate of ₹5.
    /// </summary>
    private decimal BaseQty(Line line) => line.Qty * DisplayFactor(line);
    private decimal BaseRate(Line line) => PackUnitService.RoundRate(line.Rate / DisplayFactor(line));

    /// <summary>
    /// Item rates shown in the unit a new line defaults to, so the Rate column
    /// agrees with the Packing/MRP columns beside it.
    /// </summary>
    private decimal DisplaySaleRate(Item item) =>
        PackUnitService.ToDisplayRate(item, item.SaleRate, DefaultLooseMode(item));
    private decimal DisplayMrp(Item item) =>
        PackUnitService.ToDisplayRate(item, item.Mrp, DefaultLooseMode(item));
    private decimal DisplayMrp(Line line) =>
        PackUnitService.ToDisplayRate(line.Item, line.Item.Mrp, line.LooseMode);

    private string AlternateRateText(Line line)
    {
        if (!IsPackItem(line.Item)) return null;
        // Shows the rate in the other mode, worked out from the base rate: a loose line shows the
        // pack rate and a pack line the loose rate. Items without a pack get none.
        var alternate = !line.LooseMode;
        var rate = PackUnitService.ToDisplayRate(line.Item, BaseRate(line), alternate);
        return PackUnitService.DisplayUnit(line.Item, alternate) + " " + Money(rate);
    }

    /// <summary>
    /// Qty 2 at ₹50 with 10% discount shows "2 × ₹50.00 − 10%"; the discount part is dropped at
    /// zero.
    /// </summary>
    private string LineMath(Line line) =>
        line.DiscPct > 0
            ? $"{line.Qty:0.##} × {Money(line.Rate)} − {line.DiscPct:0.##}%"
            : $"{line.Qty:0.##} × {Money(line.Rate)}";

    private static string DisplayBatch(Line line) => Dash(line.BatchPreview);

    private static string DisplayExpiry(Line line) => Dash(line.ExpiryPreview);

    private static string Dash(string value) =>
        string.IsNullOrWhiteSpace(value) ? "—" : value;

    /// <summary>
    /// Reads what could still be sold on the bill date for every batch-tracked
    /// item that was added, for the Stock column.
    /// </summary>
    private void RefreshAvailability(IEnumerable<Item> items)
    {
        // Only batch-tracked items are asked for, each id once, for the bill's date; an empty id
        // list still calls the service.
        var ids = items.Where(i => i.TrackBatches).Select(i => i.Id).Distinct().ToList();
        try
        { _availability = Batches.AvailabilityFor(ids, _date.Date); }  // the bill date
        catch (Exception ex)
        {
            // On failure the map is empty and the message is shown, so DisplayStock falls back to
            // the item's own stock figure.
            _availability = new Dictionary<int, SellableStock>();
            _notify = UiErrorReporter.Report(ex, "Could not read batch availability");
        }
    }

    private string DisplayStock(Item item)
    {
        if (item.TrackBatches
            && _availability.TryGetValue(item.Id, out var availability))
        {
            // Expiry-aware text appears only when the item has an availability entry: all-expired
            // first, then part-expired. With no expired stock it falls through to the plain
            // figure.
            if (availability.AllExpired)
                return "0 sellable · " + StockUnits(item, availability.Expired)
                     + " expired — check batch expiry";
            if (availability.HasExpired)
                return StockUnits(item, availability.Sellable) + " sellable · "
                     + StockUnits(item, availability.Expired) + " expired";
        }

        // Items without a pack show a bare number; pack items pass units per pack, pack name and
        // unit symbol to StockText.
        if (!IsPackItem(item)) return item.CurrentStockQty.ToString("0.##");
        return PackConversionService.StockText(
            item.CurrentStockQty,
            item.UnitsPerPack,
            item.PackName,
            item.PrimaryUnit?.Symbol ?? "unit");
    }

}
