/*
 * Runs the side actions of the counter sale editor: reprinting the last saved bill, opening and
 * closing the bills list, loading a posted bill back for correction, and adding items from search,
 * barcode scans or serial scans. Most methods change shared page fields such as _lines, _cur,
 * _search, _matches, _serialHits and _notify. Focus moves go through _focusAfterRender, which
 * OnAfterRenderAsync reads and clears after the next render. A scan goes HandleBarcodeScan →
 * ScanPiece → WithSerialHits → AddSerialItem, and the picked pieces then set the line quantity
 * through SerialQtyFollows. LoadCorrection checks the bill first, then fills every editor field
 * and runs Recalc while saving stays locked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

public partial class DetailedSale
{
    // ── Print ────────────────────────────────────────────────
    private void PrintLastSaved()
    {
        // Reprint works only when a bill has been saved and the editor is empty; once lines for
        // the next bill are entered, the action does nothing.
        if (_lastSaved is null || _lines.Count > 0) return;
        // The paper preference picks the thermal or A4 request; with no Host no request is sent,
        // but the record is still marked as printing.
        if (_print.Paper == BillPrintPreference.Thermal) Host?.RequestPrintThermal(_lastSaved.Id);
        else Host?.RequestPrintA4(_lastSaved.Id);
        // The record `with` expression replaces _lastSaved with a new instance that has Printing
        // set.
        _lastSaved = _lastSaved with { Printing = true };
    }

    private void OpenBills()
    {
        _billsVersion++;   // first open loads; later opens keep the operator's page and filters
        _billsOpen = true;
    }

    private void CloseBills()
    {
        _billsOpen = false;
        // The count is read again on close so it reflects whatever changed while the list was
        // open.
        RefreshTodayCount();
        // Focus returns to the current line's quantity box, with _cur clamped into range: with 3
        // lines and _cur 5 it goes to saleQty-2; with no lines it goes to item search.
        _focusAfterRender = _lines.Count > 0 ? $"saleQty-{Math.Clamp(_cur, 0, _lines.Count - 1)}" : "itemSearch";
    }

    private void RefreshTodayCount()
    {
        try
        {
            var day = DateTime.Today;
            // Counts today's sales from today to today across all scopes, with the third filter
            // left null.
            _todayCount = Invoices.CountSales(day, day, null, SalesListScope.All);
        }
        catch
        {
        }
    }

    /// <summary>A backup restore reloads the app under this bills list — refresh the list (keeping paging
    /// and filters where they still apply) and the count, so nothing shows figures from the old database.</summary>
    private void OnHostReload()
    {
        // The reload can arrive outside the renderer, so the work is passed through InvokeAsync
        // and the task is discarded.
        _ = InvokeAsync(() =>
        {
            _billsVersion++;
            RefreshTodayCount();
            StateHasChanged();
        });
    }

    private void LoadCorrection(int id)
    {
        // Each check below sets a message and returns before any editor field changes, so a bill
        // that fails a check is never half loaded.
        var si = Invoices.GetSalesInvoice(id);
        if (si is null) { _notify = "Original bill was not found."; return; }
        if (si.Status != InvoiceStatus.Active) { _notify = "Only a posted bill can be corrected."; return; }
        // The customer must still be in the page's own party list, not only exist on the bill.
        if (si.Party is null || !_parties.Any(p => p.Id == si.PartyId))
        { _notify = "The bill's customer is unavailable. Restore/activate it before correction."; return; }
        // The fee item is exempt from the active check because it is restored on its own below.
        if (si.Items.Any(l => l.Item is null || (!l.Item.IsActive && l.Item.ItemCode != "OPDFEE")))
        { _notify = "Some items on this bill are inactive or missing. Activate them before correction."; return; }
        // Only tax-invoice bills need each non-fee line's saved slab to resolve, because the lines
        // are reloaded with that slab.
        if (si.GstSchemeSnapshot == GstScheme.Regular &&
            si.Items.Any(l => l.Item?.ItemCode != "OPDFEE" && SavedTaxSlab(si, l) is null))
        { _notify = "A GST rate used by this bill is no longer configured. Restore that GST slab before correcting the bill."; return; }
        // OPD fee lines come back as one fee amount, and the fee item is restored.
        var opdLines = si.Items.Where(l => l.Item?.ItemCode == "OPDFEE").ToList();
        // All fee lines fold into one amount: lines of 1 × 200 and 2 × 50 give a fee of 300.
        _opdFee = Rounding.Money(opdLines.Sum(l => l.Quantity * l.Rate));
        // The fee item id is read again from the data layer instead of being taken from the bill's
        // lines.
        if (opdLines.Count > 0) _opdItemId = Data.OpdFeeItemId();
        // Saving stays locked while the bill is being loaded.
        _loadingCorrection = true;
        _correctingId = si.Id;
        _correctingNumber = si.InvoiceNumber;
        _originalGrand = si.GrandTotal;
        // Amounts under 0.005 count as zero here and below, so rounding dust is not treated as
        // money received.
        _origSettled = Settlements.ReceivedAgainstSale(si.Id);
        _linkedMoney = _origSettled > 0.005m ? Settlements.MoneyLinkedTo(VoucherType.SalesInvoice, si.Id) : new();
        _origPartyId = si.PartyId;
        _origPartyName = si.Party?.Name ?? "";
        _origPartySystem = si.Party?.IsSystem ?? false;
        _counterChoice = null;
        // Linked receipts are loaded only when money was received; otherwise the receipt list and
        // choices are cleared so picks from an earlier load don't carry over.
        if (_origSettled > 0.005m) LoadLinkedReceipts(si.Id); else { _linkedReceipts = new(); _receiptChoice.Clear(); }
        LoadBillAccounts();
        // A null snapshot falls back to the current default account's name, "-" means None was
        // stored, and any other value is read as a snapshot, giving None when it can't be read.
        _acctKeepName = si.PaymentAccountJson switch
        {
            null => _acctChoice.Default?.DisplayName ?? "None",
            "-" => "None",
            var s => PaymentAccounts.FromSnapshot(s)?.DisplayName ?? "None",
        };
        _acctId = null;   // null = keep that, whatever it is now
        _partyId = si.PartyId;
        _partyQuery = PartyNames.Shown(si.Party);
        _date = si.InvoiceDate;
        // The bill's own credit days are used when set; otherwise the party's, floored at zero.
        // Party is non-null here because of the check above.
        _creditDays = si.CreditDays ?? Math.Max(0, si.Party.CreditDays);
        _billingAddress = si.BillingAddress ?? si.Party.Address ?? "";
        _pos = si.PlaceOfSupplyStateCode;
        // A non-credit bill with no stored paid amount loads as fully paid: a 500 bill with
        // PaidNowAmount 0 gives 500. A credit bill keeps its stored figure, even 0.
        _paidNow = si.PaidNowAmount > 0 || si.IsCredit ? si.PaidNowAmount : si.GrandTotal;
        // The credit switch is on only for a credit bill where nothing was paid at the counter.
        _credit = si.IsCredit && _paidNow <= .005m;
        _paidNowDirty = true;
        _origPaidNow = _paidNow;
        _collectExtra = 0;
        _collectExtraSet = false;
        _manualSplit = false;
        _origParts.Clear();
        // Saved parts are copied as new inputs. A bill without parts but with money paid gets one
        // part in its own mode, or in Cash when that mode is not an immediate one.
        if (si.PaymentParts.Count > 0)
            _origParts.AddRange(si.PaymentParts.Select(p => new PaymentPartInput { PaymentMode = p.PaymentMode, Amount = p.Amount }));
        else if (_paidNow > .005m)
            _origParts.Add(new PaymentPartInput { PaymentMode = IsImmediateMode(si.PaymentMode) ? si.PaymentMode : PaymentMode.Cash, Amount = _paidNow });
        // 'Earlier collection' is the original payment, one part per mode.
        _earlierParts.Clear();
        // Grouping merges repeated modes: Cash 100, Card 50 and Cash 20 become Cash 120 and Card
        // 50.
        _earlierParts.AddRange(_origParts.GroupBy(p => p.PaymentMode).Select(g => new PaymentPartInput
            { PaymentMode = g.Key, Amount = Rounding.Money(g.Sum(p => p.Amount)) }));
        // Cash when the bill took any cash; otherwise the mode of its first part, or the bill's own mode.
        _collectModeChosen = false;
        _mode = _origParts.Any(p => p.PaymentMode == PaymentMode.Cash)
                    ? PaymentMode.Cash
                    : (_origParts.FirstOrDefault()?.PaymentMode ?? si.PaymentMode);
        _paymentParts.Clear();
        _splitMode = false;
        _billDiscount = si.BillDiscount;
        _narration = si.Narration;
        RefreshPartyBalance();
        _lines.Clear();
        // Fee lines are skipped because they are already folded into _opdFee, and ordering by Id
        // keeps the saved line order.
        foreach (var l in si.Items.Where(l => l.Item?.ItemCode != "OPDFEE").OrderBy(l => l.Id))
        {
            // BaseUnitsPerDisplayUnit: pcs per box etc. — the factor this line was saved under. The hospital can
            // change the conversion afterwards; this correction must still return the line as it was.
            var perBox = Math.Max(1m, l.BaseUnitsPerDisplayUnit);
            // When display figures were not stored they are derived from base figures: 20 pcs at
            // 10 per box gives 2 boxes, and 5 per pc gives 50 per box. The floor of 1 keeps the
            // division from reaching zero.
            var displayQty = l.DisplayQuantity > 0 ? l.DisplayQuantity : l.Quantity / perBox;
            var displayRate = l.DisplayRate > 0 ? l.DisplayRate : l.Rate * perBox;
            // Each line comes back with KeepRate set, LastSuggested cleared, and its batch and
            // expiry fixed to what was sold. LooseMode is on when a packed item was saved at
            // factor 1. Its sold serials are looked up by that one line id, and a line with no
            // sold pieces gets an empty list.
            _lines.Add(new Line
            {
                Item = l.Item,
                Qty = displayQty, QtyText = Num(displayQty),
                Rate = displayRate, RateText = Num(displayRate),
                DiscPct = l.DiscountPercent, DiscText = Num(l.DiscountPercent),
                LooseMode = PackUnitService.HasPack(l.Item) && perBox == 1m,
                LastSuggested = null,
                KeepRate = true,
                FixedBatch = l.BatchNumber,
                FixedExpiry = l.BatchExpiry?.ToString("MM/yy", CultureInfo.InvariantCulture),
                // This bill's own slab, so a slab changed since the bill date does not block saving.
                SalesTaxSlabOverrideId = CorrectionTaxSlabOverride(si, l),
                // The pieces this line was sold as
                Serials = Serials.OnLines(SerialMovementKind.Sold, new[] { l.Id })
                                 .TryGetValue(l.Id, out var held)
                          ? held.Select(p => p.Item1).ToList() : new List<string>()
            });
        }
        _cur = 0;
        Recalc();
        // Saving is unlocked only after Recalc has run over the rebuilt lines.
        _loadingCorrection = false;
        // Snapshot is what's on screen right now — anything after this counts as editing this bill
        _correctionDirty = false;
        // The Host is told the page is clean, matching _correctionDirty just above.
        Host?.SetDirty(false);
    }

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // On the first render the component reference is made once and handed to the wedge with
        // the item barcode list, so the script can call HandleBarcodeScan.
        if (first)
        {
            // Attach the barcode wedge and focus the editor.
            _barcodeSelf = DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync("dalrovioBarcodeWedge.attach", _barcodeOwner, _barcodeSelf, Data.ItemBarcodes());
            await _root!.FocusAsync();
            await LoadDetailColumnPreference();
            // A new bill starts at the party box and a correction starts at item search; the extra
            // render below applies this.
            _focusAfterRender = _correctingId is null ? "dsParty" : "itemSearch";
            // Render once more so the focus request above is applied.
            await InvokeAsync(StateHasChanged);
            return;
        }
        // Focus requests fire once: the field is cleared before the JS call, so a later render
        // does not focus it again.
        if (_focusAfterRender is not null)
        {
            var id = _focusAfterRender;
            _focusAfterRender = null;
            await JS.InvokeVoidAsync("dalrovioFocus", id);
        }
        // Focus for a popup also traps focus inside the .addparty element.
        if (_popupFocusId is not null)
        {
            var id = _popupFocusId;
            _popupFocusId = null;
            await JS.InvokeVoidAsync("dalrovioFocus", id);
            await JS.InvokeVoidAsync("dalrovioTrapFocus", ".addparty");
        }
    }

    /// <summary>The wedge heard a burst it decided was the scanner — add the item without touching search.</summary>
    [JSInvokable]
    public async Task HandleBarcodeScan(string barcode)
    {
        // Surrounding whitespace is trimmed, and an empty scan is ignored.
        barcode = barcode.Trim();
        if (barcode.Length == 0) return;
        // An exact item barcode is tried first; the code is treated as a serial only when that
        // misses.
        var hit = Data.FindItemExact(null, barcode);
        if (hit is null)
        {
            // Not an item barcode — it may be the serial of a piece in stock.
            if (await ScanPiece(barcode)) return;
            // On a miss the search results are cleared. The message tells apart a link carrying a
            // serial, a link without one, and a plain unknown barcode.
            _search = ""; _matches = new(); _sel = -1;
            _notify = SerialNumbers.IsLink(barcode)
                ? (SerialNumbers.FromLink(barcode) is { } link
                    ? $"No piece with serial {link} is in stock. Enter it on its purchase bill or in Item Master first."
                    : "This QR is a web link, not a barcode or a serial. Search by item name.")
                : $"Barcode {barcode} was not found. Search by item name or add it in Items.";
            // The operator rescans after entering the item — no hands on the keyboard, so put the
            // caret back where the wedge is already listening
            _focusAfterRender = "itemSearch";
            // Passing false tells the wedge script that the scan failed.
            await JS.InvokeVoidAsync("dalrovioBarcodeWedge.feedback", false);
            await InvokeAsync(StateHasChanged);
            return;
        }
        _notify = $"Scanned {hit.ItemName}.";
        AddItem(hit);
        // The scanned item went straight into a line — no hands on the keyboard, so put the caret back
        // where the wedge is already listening for the next one
        await JS.InvokeVoidAsync("dalrovioBarcodeWedge.feedback", true);
        await InvokeAsync(StateHasChanged);
    }

    // ── Row matching ─────────────────────────────────────────
    private void Match()
    {
        var q = _search.Trim();
        try
        {
            // A one-character query gets up to 40 results and a longer one 8, with serial hits
            // placed in front.
            _matches = q.Length == 0 ? new() : WithSerialHits(q, Data.SearchItems(q, q.Length == 1 ? 40 : 8, true));
        }
        catch (Exception ex)
        {
            _matches = new();
            // A search failure empties the matches and shows the reported message instead of
            // throwing.
            _notify = UiErrorReporter.Report(ex, "Search failed");
        }

        // The first match is preselected; -1 means there is nothing to select.
        _sel = _matches.Count > 0 ? 0 : -1;
        RefreshAvailability(_matches);
        RefreshCosts(_matches);
    }

    /// <summary>A sale can fail because a FEFO batch has passed its expiry — and that is a data fault, not
    /// the operator's mistake. Diagnose the message; if an expired batch is the cause, load those batches
    /// into the in-page editor (no navigation, nothing of the half-made bill is lost).</summary>
    private bool OfferExpiryFix(SalesInvoiceRequest req)
    {
        // Without edit permission on batch expiry no fix is offered, and the caller gets false.
        if (!Session.Can("BatchExpiry", PermissionAction.Edit)) return false;
        try
        {
            var diagnosis = Invoices.DiagnoseSaleFailure(req);
            // A null diagnosis means the failure was not caused by an expired batch.
            if (diagnosis is null) return false;
            // Of the diagnosed item's batches that are expired on the bill date, only those named
            // by the diagnosis are kept.
            var expired = Batches.ExpiredBatchesOnBill(new[] { diagnosis.ItemId }, req.InvoiceDate);
            _expiryFix = expired.Where(b => diagnosis.ExpiredBatchIds.Contains(b.BatchId)).ToList();
        }
        catch { _expiryFix = new(); }
        return _expiryFix.Count > 0;
    }

    private void CloseExpiryFix() => _expiryFix = new();

    /// <summary>One batch was corrected in the embedded editor: close the editor, re-read the saved stock
    /// into every line and ask for Save again — no navigation.</summary>
    private void ExpiryCorrected(ExpiredBatchOnBill batch)
    {
        _expiryFix = new();
        // The batch cache is cleared so the previews read the corrected expiry again.
        _batchInventory.Clear();
        RefreshBatchPreviews();
        _notify = $"✓ {batch.ItemName} batch {batch.BatchNumber} expiry updated — " +
                  "press Save again to bill.";
    }

    // ── Set up an item right here, without losing the bill in progress ──

    /// <summary>Three cases, and telling them apart stops a new item being created under a name the
    /// store already has — happens when the spelling differs from an existing item in a way search
    /// matching doesn't catch, or when the search box wasn't cleared after a previous addition.</summary>
    private bool CanCreateFromSearch =>
        _correctingId is null && !string.IsNullOrWhiteSpace(_search)
        && Session.Can("Items", PermissionAction.Create)
        && !_matches.Any(i => IsSameItemAs(i, _search))
        && _serialHits.Count == 0   // it's a piece of an existing item — Set up an item would duplicate it
        && !SerialNumbers.IsLink(_search);

    private static bool IsSameItemAs(Item item, string query)
    {
        // The query is trimmed, and a blank query never matches.
        var q = query.Trim();
        if (q.Length == 0) return false;
        // Name, code, alias or barcode must match the whole query, ignoring case: "paracetamol"
        // matches an item named "Paracetamol", but "parac" does not.
        return Same(item.ItemName, q) || Same(item.ItemCode, q) || Same(item.SearchAlias, q) || Same(item.Barcode, q);

        static bool Same(string? value, string q) => string.Equals(value, q, StringComparison.OrdinalIgnoreCase);
    }

    private void OpenNewItem()
    {
        var proposedName = _search.Trim();
        if (proposedName.Length == 0) return;
        // With no host handler the operator is only told where to add the item.
        if (Host?.OpenNewItemEntry is null)
        {
            _notify = "Open Medicines and add the item, then return to this bill.";
            return;
        }
        // The callback comes back through InvokeAsync and reloads using the name proposed here,
        // not any later search text.
        Host.OpenNewItemEntry(proposedName, () => _ = InvokeAsync(() => { ReloadAfterNewItem(proposedName); StateHasChanged(); }));
    }

    private void ReloadAfterNewItem(string proposedName)
    {
        _search = proposedName;
        // Match runs the search again on the proposed name; only an exact case-insensitive name
        // match is added, so an item saved under a changed name leaves a message instead.
        Match();
        var created = _matches.FirstOrDefault(i => i.ItemName.Equals(proposedName, StringComparison.OrdinalIgnoreCase));
        if (created is not null)
        {
            AddItem(created);
            return;
        }
        _notify = "Item list refreshed. Save the new item in Item Master to add it here.";
        _focusAfterRender = "itemSearch";
    }

    // ── Serial tracking on the sale ──

    private static bool IsSerialItem(Item item)
        => item.SerialTracking != SerialTracking.None && !item.IsService;

    /// <summary>
    /// Gives "IMEI" for IMEI-tracked items and "serial" for every other tracking kind.
    /// </summary>
    private static string SerialNoun(Item item)
        => item.SerialTracking == SerialTracking.Imei ? "IMEI" : "serial";

    /// <summary>The wedge heard a burst — if it's one of our serials it names the PIECE, and the sale
    /// line is what a piece is sold through. Handles both decodings of a pack's QR (the serial itself,
    /// and the web link that rides on packs for a phone camera).</summary>
    private async Task<bool> ScanPiece(string scanned)
    {
        var found = WithSerialHits(scanned, new List<Item>());
        // When no in-stock piece matched, the caller goes on to its not-found message.
        if (_serialHits.Count == 0) return false;
        // One host item is added straight away; several are put in the search list for the
        // operator to choose.
        if (found.Count == 1)
        {
            var item = found[0];
            _notify = $"Scanned {item.ItemName} · serial …{SerialNumbers.Tail(_serialHits[item.Id])}.";
            AddSerialItem(item);
            await JS.InvokeVoidAsync("dalrovioBarcodeWedge.feedback", true);
        }
        else
        {
            // The normalized serial is shown, or the raw scan when normalizing gives null.
            _search = SerialNumbers.Normalize(scanned) ?? scanned;
            _matches = found; _sel = 0;
            _notify = "This serial is on more than one item. Pick the right one.";
            _focusAfterRender = "itemSearch";
        }
        await InvokeAsync(StateHasChanged);
        // Returns true in both branches, so the caller stops and shows no not-found message.
        return true;
    }

    /// <summary>A serial barcode (for example a mobile QR) names a PIECE. Resolve it to its host item and
    /// bring that item to the front of the results — the guidance message then points at the barcode
    /// instead of treating the serial as an unknown item name.</summary>
    private List<Item> WithSerialHits(string q, List<Item> found)
    {
        // _serialHits is reset on every call, so it only ever describes the latest query.
        _serialHits = new();
        var key = SerialNumbers.Normalize(q);
        // Keys shorter than 6 characters, or ones that don't normalize, skip the serial lookup.
        if (key is null || key.Length < 6) return found;
        var stories = Serials.Find(key).Where(s => s.Status == SerialStatus.InStock).ToList();
        if (stories.Count == 0) return found;
        var implants = new List<Item>();
        foreach (var story in stories)
        {
            var item = Data.GetItem(story.ItemId);
            if (item is null || !item.IsActive) continue;   // a serial of a dead item matches nothing
            // Maps item id to serial number; if two in-stock records share an item, the last one
            // wins.
            _serialHits[item.Id] = story.Number;
            if (!implants.Any(i => i.Id == item.Id)) implants.Add(item);
        }
        // Serial host items come first and are not repeated: found [A, B, C] with a hit on B gives
        // [B, A, C].
        return implants.Concat(found.Where(f => !_serialHits.ContainsKey(f.Id))).ToList();
    }

    /// <summary>Put an item on the bill as a PIECE: carry the scanned serial into the item's line (adding
    /// the line when it isn't on the bill yet), else open the piece picker.</summary>
    private void AddSerialItem(Item item)
    {
        // The carried serial is read before _serialHits is cleared below.
        var carried = _serialHits.TryGetValue(item.Id, out var n) ? n : null;
        _search = "";
        _matches = new(); _sel = -1;
        _serialHits = new();
        // An item already on the bill gets the piece added to its existing line instead of a new
        // line.
        var idx = _lines.FindIndex(l => l.Item.Id == item.Id);
        if (idx < 0)
        {
            // A new line starts at quantity 0 and not loose, then ApplyRate sets its rate.
            var ln = new Line { Item = item, LooseMode = false, Qty = 0, QtyText = "0" };
            ApplyRate(ln, true);
            _lines.Add(ln);
            idx = _lines.Count - 1;
        }
        _cur = idx;
        var line = _lines[idx];
        if (carried is not null)
        {
            // The duplicate check ignores case; a repeat scan adds nothing and shows a message,
            // but the quantity is still synced.
            if (!line.Serials.Contains(carried, StringComparer.OrdinalIgnoreCase))
                line.Serials.Add(carried);
            else
                _notify = $"…{SerialNumbers.Tail(carried)} is already on this bill.";
            SerialQtyFollows(line);   // 1 → 2 → 3… as pieces are picked
            _focusAfterRender = $"saleQty-{idx}";
        }
        else OpenSerialPick(idx);            // Qty stays 0: no stock figure means no number to guess
        SyncDirty();
    }

    /// <summary>Piece picker for one line: in-stock pieces, plus this line's own pieces pinned at the top
    /// so they can be unpicked here too.</summary>
    private void OpenSerialPick(int index)
    {
        // An index out of range is ignored.
        if (index < 0 || index >= _lines.Count) return;
        var line = _lines[index];
        // Pieces on the line but not in stock under either number (ignoring case) are put at the
        // top with distinct negative ids. Walking them in reverse while inserting at 0 keeps their
        // order: for missing X and Y, Y goes in first and then X, so X, Y sit on top.
        var stock = Serials.InStock(line.Item.Id).ToList();
        // A correction's pieces already left stock — list them too, under negative ids.
        foreach (var number in line.Serials.Where(s => !stock.Any(r =>
            string.Equals(r.Number, s, StringComparison.OrdinalIgnoreCase)
            || string.Equals(r.Number2, s, StringComparison.OrdinalIgnoreCase))).Reverse())
            stock.Insert(0, new SerialStockRow(-1 - stock.Count, number, null, DateTime.MinValue, "On the bill being corrected"));
        _serialStock = stock;
        _cur = index;
        // A non-null _serialLine is what opens the picker for that line.
        _serialLine = index;
    }

    /// <summary>One piece equals one unit: the picked pieces set the line's quantity.</summary>
    private void SerialQtyFollows(Line ln)
    {
        // Quantity is the count of picked pieces: three pieces give 3.
        ln.Qty = ln.Serials.Count;
        ln.QtyText = Num(ln.Qty);
        ApplyRate(ln, false);   // cost → cost × this item's last margin (the rate was auto, not a typed one)
        Recalc();
    }

    private void SerialPicksChanged()
    {
        // The index is checked against the line count before use, so an index past the end does
        // nothing.
        if (_serialLine is int idx && idx < _lines.Count) SerialQtyFollows(_lines[idx]);
        SyncDirty();
    }

    private void CloseSerialPick()
    {
        var idx = _serialLine;
        _serialLine = null;
        // Focus goes back to that line's quantity box, when the line still exists.
        if (idx is int i && i < _lines.Count) _focusAfterRender = $"saleQty-{i}";
    }

    private static string SerialBadge(Line ln)
    {
        var noun = SerialNoun(ln.Item);
        // A full pick of one piece shows its tail and several show a tick; a partial pick shows
        // e.g. "2 of 3 serial"; with none picked the operator is asked to pick.
        if (ln.Serials.Count > 0 && ln.Serials.Count == ln.Qty)
            return ln.Serials.Count == 1 ? $"▥ 1 {noun} · …{SerialNumbers.Tail(ln.Serials[0])}" : $"▥ {ln.Serials.Count} {noun}s ✓";
        if (ln.Serials.Count > 0) return $"▥ {ln.Serials.Count} of {ln.Qty:0} {noun}";
        return ln.Item.SerialTracking == SerialTracking.Imei ? "▥ Pick the phone" : "▥ Pick the piece";
    }

    /// <summary>Serial line whose pick doesn't match its Qty — nothing is entered twice: the
    /// piece picks own Qty now, so a mismatch means the picking went wrong, not that the quantity did.</summary>
    private int UnpickedSerialLine() => _lines.FindIndex(
        l => IsSerialItem(l.Item) && l.Qty > 0 && l.Serials.Count != l.Qty);

    /// <summary>
    /// Fewer pieces than Qty asks for more picks; more pieces than Qty reports the mismatch.
    /// </summary>
    private string UnpickedSerialText(Line ln) =>
        ln.Serials.Count < ln.Qty
            ? $"{ln.Item.ItemName}: pick {(ln.Item.SerialTracking == SerialTracking.Imei ? "which phone" : "which piece")} ({ln.Serials.Count} of {ln.Qty:0})."
            : $"{ln.Item.ItemName}: {ln.Serials.Count} picked but Qty is {ln.Qty:0}.";
}
