/*
 * Runs the item master page: it loads reference data and the item list once at start, then keeps
 * the list in step with cloud sync and host reload events. Almost every flag on the page is
 * derived from the item being edited, and those flags decide which sections, hints, field errors
 * and buttons the form shows. Every edit goes through Set, which marks the record edited, clears
 * messages and then calls SyncDirty. Changing tracking on an item that has stock becomes a
 * conversion request carrying batch or piece allocations, which is checked here. Focus requests
 * wait in fields and are served one per render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

public partial class ItemMaster : ComponentBase, IDisposable
{
    /// <summary>
    /// Supplies the starting record id or new item name and raises ReloadRequested. It may be null,
    /// so every use either checks it or sits inside a condition that already needs it.
    /// </summary>
    [Parameter] public BlazorHostBridge Host { get; set; }

    // A wholesaler wants a proper pack unit -- box, strip, packet, case --
    // because an item comes in as 30 strips of 10. A retailer's stock is
    // measured in single pieces or loose kilograms and a box is just a box.
    private BusinessType Biz => Session.CurrentCompany?.BusinessType ?? BusinessType.Retail;

    // Select distinct by BOTH symbol and name -- not symbol alone. The
    // company's first setup wrote every unit as "" (Bag, Blade, Bore, ...
    // are all B), and the dictionary keyed by symbol then threw
    // "Item with same key has already been added", which took every
    // screen that lists units down with it.
    private IEnumerable<UnitOfMeasure> UnitChoices => _units
        .GroupBy(u => (u.Symbol.Trim().ToUpperInvariant(), (u.Name ?? string.Empty).Trim().ToUpperInvariant()))
        .Select(g => g.FirstOrDefault(u => u.Id == _editing?.PrimaryUnitId) ?? g.OrderBy(u => u.Id).First());
    // Who sees what -- and what gets to be changed.
    private bool IsPharma          => Session.IsPharma;

    // Purchase cost is shown only to those who may see account reports.
    private bool CanSeeStockCost   => Session.Can("AccountsReports", PermissionAction.View);

    /// <summary>
    /// Counts any nonzero saved stock, negative included, while the allocation checks below look
    /// only for stock above zero.
    /// </summary>
    private bool HasStock          => _editing is { Id: > 0 } && _savedStockQty != 0m;
    /// <summary>
    /// Shows the correction problem only while the form is open on an item with stock, and
    /// otherwise gives null so nothing is shown.
    /// </summary>
    private string StockedTrackingProblem => HasStock && _mode != FormMode.List ? _trackingCorrectionProblem : null;
    // The choice which needs work: changing it on a stocked item.
    // Changing how a brand-new item is tracked needs none -- it has
    // no pieces to allocate -- and editing an item with stock but
    // nothing selected is an item that was saved untracked; the next
    // save should not silently take serials off it.
    private bool ChangingStockedTracking =>
        _editing is { Id: > 0 } && _savedStockQty > 0m && TrackValue != _savedTrackValue;
    /// <summary>
    /// Batch rows are asked for only when a stocked item is moved to batch tracking. A move to
    /// serial or IMEI asks for scanned numbers instead.
    /// </summary>
    private bool NeedsBatchAllocation  => ChangingStockedTracking && TrackValue == "batch";
    private bool NeedsNumberAllocation => ChangingStockedTracking && IsSerial;
    /// <summary>
    /// A new row starts with the item's MRP, so the per-pack MRP is already filled in. It goes
    /// through Set, so adding a row counts as an edit.
    /// </summary>
    private void AddConversionBatch() => Set(() => _conversionBatches.Add(new ConversionBatchRow
    {
        Mrp = _editing?.Mrp ?? 0m
    }));

    /// <summary>
    /// Removes that exact row object, so two rows with equal values are never mixed up.
    /// </summary>
    private void RemoveConversionBatch(ConversionBatchRow row) => Set(() => _conversionBatches.Remove(row));

    /// <summary>
    /// Turns the chosen tracking into a request for the service. Batch rows are checked and
    /// converted to base units and per-unit MRP, serial or IMEI targets carry the scanned pieces,
    /// and the first bad row ends it with a message. The request carries _savedStockQty and
    /// _savedItemRevision, not the live stock on the form.
    /// </summary>
    private Result<ItemTrackingConversionRequest> PrepareTrackingConversion(Item storageItem)
    {
        var target = TrackValue switch
        {
            "batch" => ItemTrackingTarget.Batch,
            "serial" => ItemTrackingTarget.Serial,
            "imei" => ItemTrackingTarget.Imei,
            _ => ItemTrackingTarget.None
        };
        // This list stays empty for every target except batch, and the None target sends empty
        // lists for both batches and pieces.
        var batches = new List<TrackingBatchAllocation>();
        if (target == ItemTrackingTarget.Batch)
        {
            // Stock already exists, so batch tracking needs at least one row to place it in.
            if (_conversionBatches.Count == 0)
                return Result<ItemTrackingConversionRequest>.Fail("Enter the batch printed on the stock.");
            // A pack size of 1 or below counts as 1, so all stock is entered under Packs and Loose
            // must be 0.
            var unitsPerPack = storageItem.UnitsPerPack > 1m ? storageItem.UnitsPerPack : 1m;
            foreach (var row in _conversionBatches)
            {
                // Rejects negative values, fractional packs when a real pack exists, loose at or
                // above a full pack, and any loose quantity when there is no pack. For example,
                // with 10 per pack, Packs 3 and Loose 4 pass, while Loose 10 fails. With no pack,
                // Packs 2.5 passes.
                if (row.Packs < 0m || row.Loose < 0m ||
                    (unitsPerPack > 1m && row.Packs != Math.Truncate(row.Packs)) ||
                    row.Loose >= unitsPerPack || (unitsPerPack == 1m && row.Loose != 0m))
                    return Result<ItemTrackingConversionRequest>.Fail("Check the pack and loose quantities for each batch.");
                // The first expiry that will not parse stops the whole conversion.
                if (!BulkPurchaseService.TryParseExpiry(row.Expiry, out var expiry))
                    return Result<ItemTrackingConversionRequest>.Fail("Enter expiry as MM/YY.");
                // Quantity goes in base units and MRP per unit. For example, 3 packs and 4 loose
                // at 10 per pack gives 34, and a pack MRP of 120 gives 12 per unit after
                // RoundRate.
                batches.Add(new TrackingBatchAllocation(row.Number, expiry,
                    row.Packs * unitsPerPack + row.Loose,
                    PackUnitService.RoundRate(row.Mrp / unitsPerPack)));
            }
        }
        // Both numbers of each scanned piece are passed on. Other targets send no pieces, even if
        // some were scanned.
        var pieces = target is ItemTrackingTarget.Serial or ItemTrackingTarget.Imei
            ? _openingPieces.Select(x => new TrackingNumberAllocation(x.Number, x.Number2)).ToList()
            : new List<TrackingNumberAllocation>();
        return Result<ItemTrackingConversionRequest>.Ok(new ItemTrackingConversionRequest(
            storageItem.Id, _savedStockQty, _savedItemRevision, target, batches, pieces));
    }

    /// <summary>
    /// Any one of the four inputs counts, so an expiry alone marks a starting batch as begun.
    /// </summary>
    private bool HasStartingBatch => _startPacks != 0m || _startLoose != 0m ||
                                     !string.IsNullOrWhiteSpace(_startBatch) ||
                                     !string.IsNullOrWhiteSpace(_startExpiry);
    /// <summary>
    /// Allowed only for batch-tracked goods with edit permission, and only on a new item or on the
    /// item _startingItemId was set for. This keeps entered values from carrying over to a
    /// different item.
    /// </summary>
    private bool CanEnterStartingBatch => _editing is { TrackBatches: true, IsService: false } &&
        (_editing.Id == 0 || _startingItemId == _editing.Id) &&
        Session.Can("Items", PermissionAction.Edit);
    /// <summary>
    /// Clears every starting-batch input. Setting the item id back to 0 leaves only a new, unsaved
    /// item able to take a fresh starting batch.
    /// </summary>
    private void ResetStartingBatch()
    {
        // Blank inputs are stored as empty strings here, not null, so the whitespace checks in
        // HasStartingBatch treat them as empty.
        _startBatch = _startExpiry = "";
        _startPacks = _startLoose = 0m;
        _startingItemId = 0;
    }
    /// <summary>
    /// Builds one string from the tiers sorted by minimum quantity, so the same tiers in a
    /// different order give the same key. For example, tiers at 10 and 5 both come out as
    /// "5|…;10|…".
    /// </summary>
    private static string TierKey(Item item) => string.Join(";",
        item.WholesalePriceTiers.OrderBy(t => t.MinQuantity).Select(t => $"{t.MinQuantity}|{(int)t.Mode}|{t.Value}"));

    // Copied prices count only for a new item that is being made from a
    // variant source.
    private bool CopiedActive => _copiedPrices != null && _variantSource != null && _editing is { Id: 0 };
    /// <summary>
    /// True only while the current tiers give the same key as the copied ones. Any change to a
    /// tier's quantity, mode or value ends it.
    /// </summary>
    private bool TiersStillCopied => CopiedActive && _copiedPrices.TierCount > 0 && TierKey(_editing) == _copiedPrices.TierKey;

    // What is left of the copy, for the hint under each field.
    private RenderFragment CopiedTag(decimal? copied, decimal now) => CopiedActive && copied is > 0m && copied == now
        ? b => { b.OpenElement(0, "span"); b.AddAttribute(1, "class", "copiedtag"); b.AddContent(2, "Copied"); b.CloseElement(); }
        : null;

    /// <summary>
    /// The line of prices copied from the variant source. It is shown only while a new item is
    /// being made from that source.
    /// </summary>
    private string CopiedPricesSummary
    {
        get
        {
            if (!CopiedActive) return null;
            // Keeps at most two decimals and drops trailing zeros, so 99.50 shows as ₹99.5.
            string R(decimal v) => "₹" + v.ToString("0.##");
            var c = _copiedPrices;
            var parts = new List<string>();
            if (c.Mrp > 0m) parts.Add($"MRP {R(c.Mrp)}");
            // With the percentage method the MRP discount stands in for the selling price, and a
            // zero discount adds nothing.
            if (c.Method == SalePriceMethod.MrpDiscount) { if (c.MrpDiscount > 0m) parts.Add($"{c.MrpDiscount:0.##}% off MRP"); }
            else if (c.Sale > 0m) parts.Add($"Selling {R(c.Sale)}");
            if (c.Wholesale > 0m) parts.Add($"Wholesale {R(c.Wholesale)}");
            // Gives the number of tiers, with "rate" made singular for exactly one.
            if (c.TierCount > 0) parts.Add($"{(c.TierCount == 1 ? "1 quantity rate" : $"{c.TierCount} quantity rates")}");
            // Null when nothing was copied, so no summary appears.
            return parts.Count > 0 ? string.Join(" · ", parts) : null;
        }
    }

    // Where the cursor goes once the copied prices are in.
    private void CheckCopiedPrices() => _focusInvalidField = CanSeeStockCost && _copiedPrices is { Purchase: > 0m } ? "itemPurchaseRate" : "itemMrp";

    // Fill in the variant values once, at leaving the item-name field.  A person
    // who has worked out that the value is not in the name can type something
    // that is and it is left until they see why; from then on a valid choice
    // replaces the last automatic guess, including guesses from another name.
    private void FillSourceValuesFromName()
    {
        // Values are not guessed from the name when the source is grouped.
        if (_variantSourceGrouped) return;
        // Rows the user typed are never overwritten. Only empty or automatic rows are filled
        // again.
        foreach (var row in _variantRows.Where(r => !r.SourceTyped))
        {
            var inferred = ItemVariants.ValueFromName(_variantSourceName, row.Name);
            // A guess that another row already holds, ignoring case and spaces, is dropped, so two
            // variants never get the same automatic value.
            if (inferred != null && _variantRows.Any(x => !ReferenceEquals(x, row) &&
                    string.Equals(x.SourceValue.Trim(), inferred, StringComparison.OrdinalIgnoreCase)))
                inferred = null;
            // With no guess the row is cleared to "" and no longer marked automatic, so an old
            // guess from a previous name does not stay.
            row.SourceValue = inferred ?? "";
            row.SourceAuto = inferred != null;
        }
    }

    // ---- what the form is for ----

    // All pack fields live in the collapsed Pack setup & stock section --
    // one home, not one value split across two touch targets.
    private bool HasPackSetup => _editing != null &&
        (!string.IsNullOrWhiteSpace(_editing.PackName) || _editing.UnitsPerPack > 1m);
    /// <summary>
    /// Opens the section when packs are already set up, when the unit suggests packs, or when the
    /// units-per-pack error is showing, so that error is never hidden.
    /// </summary>
    private bool ShouldOpenPackSetup => HasPackSetup || IsPackFriendlyUnit || FieldError("itemUnitsPerPack") != null;

    /// <summary>
    /// Only new items get this prompt. It takes the chosen unit's symbol, or its name when the
    /// symbol is null, keeps letters and digits, upper-cases them and looks them up in
    /// PackFriendlyUnits. For example, "Box." becomes "BOX".
    /// </summary>
    private bool IsPackFriendlyUnit => _editing != null && _editing.Id == 0 &&
        new string((_units.FirstOrDefault(u => u.Id == _editing.PrimaryUnitId)?.Symbol
            ?? _units.FirstOrDefault(u => u.Id == _editing.PrimaryUnitId)?.Name ?? string.Empty)
            .Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant() is var sym && PackFriendlyUnits.Contains(sym);

    // Pack contents must be a whole number of 1 or more, with a pack type
    // once there is more than one; otherwise flag the whole section.
    private bool IncompletePack => _editing != null && !_editing.IsService &&
        (_editing.UnitsPerPack < 1m || _editing.UnitsPerPack != Math.Truncate(_editing.UnitsPerPack) ||
         (_editing.UnitsPerPack > 1m && string.IsNullOrWhiteSpace(_editing.PackName)));
    /// <summary>
    /// The checks run in order, so an incomplete pack shows as Incomplete even when it is also
    /// configured.
    /// </summary>
    private string PackSetupStatus => IncompletePack ? "Incomplete"
        : HasPackSetup ? "Configured · भरा हुआ"
        : IsPackFriendlyUnit ? "Check pack size · पैक मात्रा देखें" : "Optional · वैकल्पिक";
    /// <summary>
    /// Either a flat wholesale rate or at least one quantity tier counts as wholesale being set up.
    /// </summary>
    private bool HasWholesaleSetup => _editing != null &&
        (_editing.WholesaleRate > 0m || _editing.WholesalePriceTiers.Count > 0);

    // Inline field errors for the section that owns each control.
    private string FieldError(string id)
    {
        // No errors show until _showFieldErrors is set, and none show without an item being
        // edited.
        if (!_showFieldErrors || _editing == null) return null;
        // An id not listed here never has an error.
        return id switch
        {
            "itemName" => string.IsNullOrWhiteSpace(_editing.ItemName) ? "Enter an item name." : null,
            "itemUnit" => _editing.PrimaryUnitId == 0 ? "Choose a sale unit." : null,
            // Without GST charged, the rate asked for is the supplier's.
            "itemTax" => _editing.TaxSlabId == 0
                ? (ChargeGst ? "Choose a GST rate." : "Choose the supplier GST rate.") : null,
            // Checked with the way the pack fields behave: from 1 upward,
            // whole, and "pack type" only once there are pack contents.
            // Checked for goods only: a service has no pack, and the field
            // that carries it is hidden for a service, so an error from an
            // earlier goods entry must not follow into it.
            "itemPack" => !_editing.IsService && _editing.UnitsPerPack > 1m && string.IsNullOrWhiteSpace(_editing.PackName)
                ? "Choose a pack type, such as Strip or Box." : null,
            "itemUnitsPerPack" =>
                !_editing.IsService && (_editing.UnitsPerPack < 1m || _editing.UnitsPerPack != Math.Truncate(_editing.UnitsPerPack))
                ? "Enter a whole number of 1 or more." : null,
            _ => null
        };
    }
    /// <summary>
    /// The CSS class follows FieldError, so the outline and the message always agree.
    /// </summary>
    private string ErrorClass(string id) => FieldError(id) != null ? "field-invalid" : null;
    /// <summary>
    /// Renders nothing when there is no error. Otherwise it renders a span with id set to the field
    /// id plus "Error" and role alert, so the message is announced.
    /// </summary>
    private RenderFragment ErrorMessage(string id) => builder =>
    {
        var message = FieldError(id);
        if (message == null) return;
        builder.OpenElement(0, "span"); builder.AddAttribute(1, "id", id + "Error"); builder.AddAttribute(2, "class", "field-error");
        builder.AddAttribute(3, "role", "alert"); builder.AddContent(4, message); builder.CloseElement();
    };

    /// <summary>
    /// Covers both serial and IMEI tracking. IsImei below narrows it to IMEI only.
    /// </summary>
    private bool IsSerial => _editing?.SerialTracking is SerialTracking.Serial or SerialTracking.Imei;
    private bool IsImei => _editing != null && _editing.SerialTracking == SerialTracking.Imei;

    // Opening stock a serial-tracked item can enter right away: it gets no
    // purchase bill, so here is where its pieces come from.
    private bool SaveWithPieces => IsSerial && (_editing?.Id == 0 || FindingPieces) && _openingPieces.Count > 0;

    // An existing serial-tracked item whose stock went away (a bill was edited
    // or cancelled down to zero) comes back in through the same door -- its
    // pieces are scanned fresh, so the register is never a blind number.
    private bool FindingPieces => _editing is { Id: > 0 } && IsSerial && _savedStockQty == 0m &&
        _savedTrackValue is not ("serial" or "imei") && _serialsAvailable;
    /// <summary>
    /// Pieces already scanned take priority. Otherwise a stocked conversion names the count it
    /// needs, with stock cast to int so 5 shows "Scan 5 pieces" and a fraction is dropped.
    /// </summary>
    private string ScanButtonText => _openingPieces.Count > 0 ? $"{_openingPieces.Count} {PieceWord(_openingPieces.Count)} ready"
        : NeedsNumberAllocation ? $"Scan {_savedStockQty:0} {PieceWord((int)_savedStockQty)}"
        : IsImei ? "Scan phones" : "Scan pieces";
    private string PieceWord(int n) => IsImei ? (n == 1 ? "phone" : "phones") : (n == 1 ? "piece" : "pieces");

    // The warranty, said as a year rather than as a number of months.
    private static string WarrantyText(int months) => months switch
    {
        0 => "None", 12 => "1 year", 24 => "2 years", 36 => "3 years", 60 => "5 years", _ => $"{months} months"
    };

    // What the track toggle shows: the method plus whether the item is serial-tracked.
    private string TrackValue => _editing is null ? "none" : (_editing.TrackBatches ? "batch"
        : _editing.SerialTracking switch { SerialTracking.Serial => "serial", SerialTracking.Imei => "imei", _ => "none" });

    /// <summary>
    /// Records the sync sequence before subscribing, so only later inbound changes cause a reload.
    /// A failure loading reference data is reported, but the list still loads.
    /// </summary>
    protected override void OnInitialized()
    {
        _lastInboundSequence = SyncStatus.Current.InboundSequence;
        SyncStatus.Changed += OnSyncChanged;
        try
        {
            // Every reference set loads inside one try, so a failure stops the loads after it
            // while keeping those that already finished.
            _serialsAvailable = Data.SerialNumbersAvailable();
            _categories       = Data.Categories();
            _allUnits         = Data.Units();
            ReloadEntryChoices();
            _slabs            = Data.TaxSlabs();
            // Uses the company's business type, which falls back to RetailGeneral when no company
            // is open.
            _productSource    = Data.ProductSuggestions(Biz);
            _productIndex     = ProductSuggestionEngine.BuildIndex(_productSource);
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not load reference data"); }

        // Matched by the unsubscribe in Dispose.
        if (Host != null) Host.ReloadRequested += OnHostReload;
        ReloadList();

        // A tab opened on a given item starts on that record, once.
        if (Host?.InitialRecordId is int wanted && wanted > 0)
        {
            // The item is found only if it is among the loaded, non-retired items.
            var at = _list.FindIndex(i => i.Id == wanted);
            if (at >= 0) { _cur = at; OpenCurrent(); }
            // Runs even when the item was not found, so a later reload does not jump to it again.
            Host.StartAtRecord(0);
        }

        // A tab opened to add a named item starts a new, unsaved item
        // carrying that name.
        if (!string.IsNullOrWhiteSpace(Host?.InitialNewItemName))
        {
            NewItem();
            // Skipped if NewItem made no item.
            if (_editing != null)
            {
                _editing.ItemName = Host.InitialNewItemName;
                // Defaults and suggestions follow from the name. Marking the item Edited makes it
                // count as unsaved work.
                ApplyItemDefaults(_editing.ItemName);
                RefreshNameSuggestions();
                _state = RecState.Edited;
                SyncDirty();
            }
        }
    }
    public void Dispose()
    {
        // Set first, so sync callbacks that are already queued do nothing after disposal.
        _disposed = true;
        SyncStatus.Changed -= OnSyncChanged;
        if (Host != null) Host.ReloadRequested -= OnHostReload;
    }

    /// <summary>
    /// Runs on the renderer's thread, and only when the inbound sequence has moved on.
    /// </summary>
    private void OnSyncChanged(CloudSyncStatus status) => InvokeAsync(() =>
    {
        if (_disposed || status.InboundSequence == _lastInboundSequence) return;
        _lastInboundSequence = status.InboundSequence;
        // Null when the list is empty or the cursor is out of range. The cursor then stays where
        // ReloadList clamps it.
        var id = _cur >= 0 && _cur < _list.Count ? _list[_cur].Id : (int?)null;
        ReloadList();
        if (id != null)
        {
            var at = _list.FindIndex(i => i.Id == id);
            // Keeps the cursor on the same item even when the reload shifts its position.
            if (at >= 0) _cur = at;
        }
        StateHasChanged();
    });

    // The host asks for a reload when the data underneath has changed:
    // reload the list and refresh the open item's stock and batches.
    private void OnHostReload()
    {
        // Only the stock quantity is copied into the open item, so unsaved edits to its other
        // fields are kept.
        InvokeAsync(() =>
        {
            ReloadList();
            if (_editing is { Id: > 0 } current)
            {
                try
                {
                    var fresh = Data.GetItem(current.Id);
                    if (fresh != null) current.CurrentStockQty = fresh.CurrentStockQty;
                }
                catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not refresh stock"); }
                // Runs even if the stock refresh failed.
                LoadBatchRows();
            }
            StateHasChanged();
        });
    }

    /// <summary>
    /// Each pending request returns after it is served, so the others wait for a later render. The
    /// default focus applies only on the first render, and only when nothing is pending.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Pending focus requests are served one per render, in this order.
        if (_focusTop is { } companyProfile) { _focusTop = null; await JS.InvokeVoidAsync("dalrovioFocusTop", companyProfile); return; }
        if (_focusRootAfterPanel)
        {
            _focusRootAfterPanel = false;
            // Does not take focus while a panel is still open.
            if (_panel is null) await _root.FocusAsync();
            return;
        }
        if (_focusInvalidField is { } invalidField) { _focusInvalidField = null; await JS.InvokeVoidAsync("dalrovioFocus", invalidField); return; }
        if (_focusPurchaseCost) { _focusPurchaseCost = false; await JS.InvokeVoidAsync("dalrovioFocus", "itemPurchaseRate"); return; }
        if (!first) return;

        // The form is what the operator came for -- start in it. The empty
        // workspace has no edit control to own focus, so the root takes it.
        if (_editing != null) await JS.InvokeVoidAsync("dalrovioFocus", "itemName");
        else await _root.FocusAsync();
    }

    /// <summary>
    /// A blank query loads every item. At most 2000 items are listed, while _total counts all
    /// matches and can be larger.
    /// </summary>
    private void ReloadList()
    {
        try
        {
            var q = string.IsNullOrWhiteSpace(_query) ? null : _query.Trim();
            _list  = Data.Items(q, activeOnly: true, 2000);
            _total = Data.CountItems(q, activeOnly: true);
            // Pulls the cursor back inside a shorter list. An empty list leaves it at 0.
            if (_cur >= _list.Count) _cur = Math.Max(0, _list.Count - 1);
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not load items"); }
    }

    /// <summary>
    /// Leaving to the list drops the edited item, its lifecycle state, the confirmation and any
    /// notice before the dirty state is synced.
    /// </summary>
    private void SetMode(FormMode m) { _mode = m; if (m == FormMode.List) { _editing = null; _lifecycle = null; _showLifecycleConfirm = false; _notify = null; } SyncDirty(); }
    /// <summary>
    /// The change is applied first, then the record is marked edited, the notice, choice error and
    /// success message are cleared, and the dirty flag is synced.
    /// </summary>
    private void Set(Action apply)
    {
        apply();
        _state = RecState.Edited;
        _notify = null;
        _choiceErrorField = null;
        _okMsg = null;
        SyncDirty();
    }
    /// <summary>
    /// A null value arrives as "".
    /// </summary>
    private void Set(Action<string> apply, ChangeEventArgs e) => Set(() => apply(e.Value?.ToString() ?? ""));

    // A blank text box should store nothing, not "" (which the schema's unique
    // indexes treat as just another value).
    private static string Blank(string v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    /// <summary>
    /// Input that does not parse, blank included, becomes 0 and is read in the current culture, so
    /// "abc" stores 0.
    /// </summary>
    private static decimal Dec(ChangeEventArgs e) => decimal.TryParse(e.Value?.ToString(), out var v) ? v : 0m;
    /// <summary>
    /// Zero, negative and unparsable values all become null, so 0 means no choice.
    /// </summary>
    private static int? ZeroNull(ChangeEventArgs e) => int.TryParse(e.Value?.ToString(), out var v) && v > 0 ? v : null;

    // Changing a saved item's lifecycle needs the Items delete permission.
    private bool CanChangeLifecycle => _editing?.Id > 0 && Session.Can("Items", PermissionAction.Delete);
    // Retired and active-for-billing are explicit choices. The button is
    // therefore only an action preview; choosing it opens an exact
    // confirmation rather than applying an item-status change immediately.
    private bool LifecycleButtonIsDanger => _lifecycleAction == ItemLifecycleAction.Delete;
    /// <summary>
    /// Anything other than Delete or Retire is treated as restore.
    /// </summary>
    private string LifecycleButtonText => _lifecycleAction switch
    {
        ItemLifecycleAction.Delete => "Delete unused item",
        ItemLifecycleAction.Retire => "Retire item",
        _ => "Restore for billing"
    };
    /// <summary>
    /// Permission is checked before pending edits. Without delete permission, only that need is
    /// shown.
    /// </summary>
    private string LifecycleButtonHint => CanChangeLifecycle
        ? _state == RecState.Edited
            ? "Save or discard your edits first."
            : _lifecycleAction switch
        {
            ItemLifecycleAction.Delete => "Permanently delete this unused item.",
            ItemLifecycleAction.Retire => "Hide this item from new entries while keeping all history.",
            _ => "Make this retired item available again."
        }
        : "Delete permission is required.";

    /// <summary>
    /// Follows the same three cases as the button text.
    /// </summary>
    private string LifecycleConfirmTitle => _lifecycleAction switch
    {
        ItemLifecycleAction.Delete => "Delete this unused item?",
        ItemLifecycleAction.Retire => "Retire this item?",
        _ => "Restore this item?"
    };
    /// <summary>
    /// The confirm button repeats the chosen action, so nothing runs under a general OK.
    /// </summary>
    private string LifecycleConfirmButton => _lifecycleAction switch
    {
        ItemLifecycleAction.Delete => "Delete permanently",
        ItemLifecycleAction.Retire => "Retire item",
        _ => "Restore item"
    };

}
