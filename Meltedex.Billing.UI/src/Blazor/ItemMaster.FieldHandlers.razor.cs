/*
 * Backs the item editor form: change handlers write into the item being edited through Set, mark
 * catalogue suggestions as reviewed, and re-run dependent guesses such as tracking from the
 * category. All tracking changes go through SetTrack. It first routes a batch change through
 * SetBatchTracking and stops if that refused, then sets serial tracking and seeds a conversion
 * batch row. The scan-pieces link switches a plain item to serial and remembers the item, previous
 * tracking and opening quantity, so closing the panel empty or undoing restores them. Price
 * properties are recomputed on each render from the chosen GST slab, and scanned barcode links are
 * split into product codes or serial pieces.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.Services.CatalogLookup;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// Items — the shop's catalogue of things it sells or stocks, with an editor
/// whose tracking and pricing sections follow the shop's business type.
/// </summary>
public partial class ItemMaster : ComponentBase, IDisposable
{
    /// <summary>
    /// Tracking can no longer be changed once the item is in use: switching
    /// either way afterwards strands the pieces already on hand. While the
    /// item is still unsaved or untouched every option is open, so misplaced
    /// stock can be fixed before it has been traded in any way.
    /// </summary>
    private bool TrackLocked
    {
        // Checks run in order and the first match wins. The list mode always locks, an item without a
        // positive Id is open, and a starting batch locks. With no stock on hand, any serial piece
        // ever recorded, in stock or gone, locks. Otherwise the lock follows whether a
        // tracking-correction problem is set. For example, a saved item with zero stock and 2 sold
        // pieces gives 0 + 2 > 0, so it is locked.
        get
        {
            if (_mode == FormMode.List) return true;
            if (_editing is not { Id: > 0 }) return false;
            if (HasStartingBatch) return true;
            if (!HasStock) return SerialCounts.instock + SerialCounts.gone > 0;
            return _trackingCorrectionProblem != null;
        }
    }

    /// <summary>How this item's pieces are split, for the tracking panel.</summary>
    private (int instock, int gone) SerialCounts
    {
        get
        {
            // An unsaved item has no stored pieces, so the counts are zero without a lookup.
            if (_editing == null || _editing.Id == 0) return (0, 0);
            // Both lookups are cached by item Id, and this getter reruns them only when a
            // different item is being edited.
            if (_serialCountsFor != _editing.Id)
            {
                _serialCountsFor = _editing.Id;
                _serialCounts = (Serials.InStock(_editing.Id).Count, Serials.NotInStock(_editing.Id).Count);
            }
            return _serialCounts;
        }
    }

    /// <summary>
    /// In a department store, a new item whose category names a phone defaults
    /// to IMEI tracking: the shopkeeper is holding a device, not a medicine.
    /// Existing items are never changed from here, and a choice the shopkeeper
    /// has made is not overridden.
    /// </summary>
    private void SuggestTrackFromCategory()
    {
        Item? it = _editing;
        // Guesses only for a new item in a department store, and only while the shopkeeper has not
        // picked tracking by hand.
        if (it == null || it.Id != 0 || _trackExplicit || Biz != BusinessType.Retail) return;
        // Batch tracking and pack sizes rule out serial counting, since SetTrack refuses serial
        // with a pack, so no guess is made for them.
        if (it.TrackBatches || PackUnitService.HasPack(it)) return;
        // This is a case-insensitive substring match, so categories such as "Mobile Accessories"
        // or "Smartphones" also count as phones.
        bool phone = _categoryText.Contains("mobile", StringComparison.OrdinalIgnoreCase)
            || _categoryText.Contains("phone", StringComparison.OrdinalIgnoreCase);
        // Switching to IMEI keeps a warranty already typed and otherwise defaults it to 12 months.
        // It also zeroes the plain opening quantity, because IMEI pieces are counted one by one.
        if (phone && it.SerialTracking == SerialTracking.None)
        {
            it.SerialTracking = SerialTracking.Imei;
            it.WarrantyMonths ??= 12;
            it.OpeningStockQty = 0;
        }
        else if (!phone && it.SerialTracking == SerialTracking.Imei && _openingPieces.Count == 0)
        {
            // Only an earlier guess is reverted, meaning IMEI with no pieces scanned yet. Once
            // pieces exist, IMEI stays even if the category stops naming a phone.
            it.SerialTracking = SerialTracking.None;
            it.WarrantyMonths = null;
        }
    }

    /// <summary>
    /// How this item's units are counted. Saved as the shop chose it, so the
    /// picker and the checks always agree with what will be stored.
    /// </summary>
    private void SetTrack(string value)
    {
        if (_editing == null) return;
        // Marking the choice explicit stops SuggestTrackFromCategory from replacing it later.
        _trackExplicit = true;
        bool batch = value == "batch";
        if (batch != _editing.TrackBatches)
        {
            SetBatchTracking(batch);
            // SetBatchTracking may refuse and only set a notice. If TrackBatches did not reach the
            // wanted value, nothing further is changed.
            if (_editing.TrackBatches != batch) return;
        }
        // Any other value, including "batch" and "none", clears serial tracking, so choosing batch
        // always leaves serial off.
        var serial = value switch
        {
            "serial" => SerialTracking.Serial,
            "imei" => SerialTracking.Imei,
            _ => SerialTracking.None
        };
        // Serial counting is refused while a pack size is set. This check runs after the batch
        // step, so a batch switch made just above stays in place when this notice shows.
        if (serial != SerialTracking.None && PackUnitService.HasPack(_editing))
        {
            _notify = "An item counted by serial number is sold by the piece. Remove its pack size first.";
            return;
        }
        Set(() =>
        {
            _editing.SerialTracking = serial;
            // Going back to plain counting drops scanned opening pieces and the warranty. A new
            // item switched to serial loses its plain opening quantity, since pieces are counted
            // one by one.
            if (serial == SerialTracking.None)
            {
                _openingPieces = new List<SerialPieceInput>();
                _editing.WarrantyMonths = null;
            }
            else if (_editing.Id == 0)
            {
                _editing.OpeningStockQty = 0;
            }
            // When stock on hand needs batch allocation and no row exists yet, one row is seeded
            // with the whole saved quantity at the item's MRP. For example, 25 units at 10 per
            // pack gives 2 packs and 5 loose. Without a pack it gives 25 packs and 0 loose.
            if (NeedsBatchAllocation && _conversionBatches.Count == 0)
            {
                decimal pack = PackUnitService.HasPack(_editing) ? _editing.UnitsPerPack : 1m;
                _conversionBatches.Add(new ConversionBatchRow
                {
                    Packs = pack == 1 ? _savedStockQty : Math.Floor(_savedStockQty / pack),
                    Loose = pack == 1 ? 0 : _savedStockQty % pack,
                    Mrp = _editing.Mrp
                });
            }
        });
    }

    /// <summary>Opens the serial panel on its inward section.</summary>
    private void OpenOpeningPanel() => _panel = SerialPanel.SerialPanelMode.Inward;

    /// <summary>
    /// Whether the "scan pieces" link shows: goods that are neither
    /// batch-tracked nor sold by the pack, while serial numbers are available.
    /// A saved item gets it only while it is counted plainly and its tracking
    /// is not locked.
    /// </summary>
    private bool ShowScanPiecesLink
    {
        get
        {
            Item? it = _editing;
            // The list mode hides the link. Otherwise a new item (Id 0) qualifies, while a saved one
            // also needs saved tracking "none", a non-negative saved quantity and no lock.
            return it != null && !it.IsService && !it.TrackBatches && _mode != FormMode.List && _serialsAvailable
                   && !PackUnitService.HasPack(it)
                   && (it.Id == 0 || (_savedTrackValue == "none" && _savedStockQty >= 0 && !TrackLocked));
        }
    }

    /// <summary>
    /// True while the item the link switched is still the one being edited
    /// and still counted by serial — so undoing the switch can't strand a
    /// different item on the wrong tracking method.
    /// </summary>
    private bool ScanLinkSwitched
        => _scanLinkItem != null && _scanLinkItem == _editing && IsSerial;

    /// <summary>
    /// Handles the scan-pieces link. A plain item is switched to serial after the shopkeeper
    /// confirms losing a typed opening quantity on a new item, and the switch is recorded so
    /// ClosePanel or UndoScanLink can reverse it. An item already on serial just opens the inward
    /// panel.
    /// </summary>
    private async Task ScanPiecesFromBarcode()
    {
        if (_editing == null || !ShowScanPiecesLink) return;

        if (!IsSerial)
        {
            // The confirm is asked only when the switch would actually wipe a quantity, which
            // SetTrack does only for new items.
            if (_editing.Id == 0 && _editing.OpeningStockQty > 0)
            {
                var ok = await JS.InvokeAsync<bool>(
                    "confirm", UiLocalizer.BilingualFormat(
                        "ItemMaster_ScanClearsOpening", "Item Master", _editing.OpeningStockQty.ToString("0.###")));
                if (!ok) return;
            }
            // The previous tracking and quantity are read before SetTrack, because SetTrack zeroes
            // OpeningStockQty on a new item.
            string prev = TrackValue;
            decimal prevQty = _editing.OpeningStockQty;
            SetTrack("serial");
            if (!IsSerial) return; // the switch was refused
            // Storing the exact item lets ScanLinkSwitched tell whether the editor has since moved
            // to another item.
            _scanLinkItem = _editing;
            _scanLinkFrom = prev;
            _scanLinkQty = prevQty;
        }
        OpenOpeningPanel();
        try
        {
            // Scrolls the tracking section into view after a short delay so the panel has rendered
            // first; either element id may be the one present. If the script fails, the switch and
            // the open panel are left as they are.
            await JS.InvokeVoidAsync("eval",
                "setTimeout(() => (document.getElementById('itemTrackSwitched') || document.getElementById('itemTrack'))?.scrollIntoView({ block: 'center' }), 60)");
        }
        catch { }
    }

    /// <summary>
    /// Reverses a switch the link made on its own, restoring what the item was
    /// counted by — and, on a new item, the opening stock the switch wrote off.
    /// Only applied while <see cref="ScanLinkSwitched"/> is still true; the
    /// panel is closed first.
    /// </summary>
    private void UndoScanLink()
    {
        if (!ScanLinkSwitched) return;
        // The remembered values are copied and the link state is cleared before SetTrack runs, so
        // a later ClosePanel does not undo the switch a second time.
        string from = _scanLinkFrom;
        decimal qty = _scanLinkQty;
        _scanLinkItem = null;
        _panel = null;
        SetTrack(from);
        // The opening quantity is restored only when the item is new and SetTrack left it neither
        // serial nor batch. If the way back was refused, the quantity stays at zero.
        if (_editing is { Id: 0 } it && !IsSerial && !it.TrackBatches)
        {
            Set(() => it.OpeningStockQty = qty);
        }
    }

    /// <summary>Opens the lookup panel with the item's pieces in and out of stock.</summary>
    private void OpenLookupPanel()
    {
        // Only saved items have stored pieces. Both lists are loaded once, when the panel opens.
        if (_editing == null || _editing.Id <= 0) return;
        _panelInStock = Serials.InStock(_editing.Id);
        _panelGone = Serials.NotInStock(_editing.Id);
        _panel = SerialPanel.SerialPanelMode.Lookup;
    }

    /// <summary>
    /// Closes whichever panel is open. For a new item the pieces the panel was
    /// collecting have already been written into the form; reopening the
    /// opening-stock section shows them still there. If the link just switched
    /// tracking and no pieces were added, the switch is undone, so dismissing
    /// the panel doesn't silently wipe the quantity the shopkeeper had given
    /// just before it opened.
    /// </summary>
    private void ClosePanel()
    {
        _panel = null;
        // Closing with no pieces scanned reverses the link's switch; once any piece exists, the
        // switch is kept.
        if (ScanLinkSwitched && _openingPieces.Count == 0)
        {
            UndoScanLink();
        }
        if (_openingPieces.Count > 0 && _editing != null)
        {
            // Runs the shared Set path with no change, so whatever Set does after an edit also
            // happens for the pieces already in the form.
            Set(() => { });
        }
        // This flag asks for focus to return to the editor root once the panel has closed.
        _focusRootAfterPanel = true;
    }

    private void ShowStory(int serialId) => _story = Serials.Story(serialId);

    /// <summary>
    /// Any movement kind not listed falls to the default arm and reads as removed in a stock count.
    /// </summary>
    private static string StepWord(SerialMovementKind kind) => kind switch
    {
        SerialMovementKind.Opening => "Opening stock",
        SerialMovementKind.Purchase => "Bought",
        SerialMovementKind.Sold => "Sold",
        SerialMovementKind.SalesReturn => "Returned by customer",
        SerialMovementKind.PurchaseReturn => "Returned to supplier",
        SerialMovementKind.SaleCancelled => "Sale cancelled",
        SerialMovementKind.PurchaseVoided => "Purchase cancelled",
        SerialMovementKind.ReturnReversal => "Customer return cancelled",
        SerialMovementKind.CancelledDocument => "Supplier return cancelled",
        SerialMovementKind.RecoveredFromShop => "Found in stock count",
        SerialMovementKind.TrackingOff => "Tracking changed",
        _ => "Removed in stock count"
    };

    /// <summary>
    /// Switches batch tracking on or off. Starting stock must be cleared before
    /// switching it off; a plain quantity on a new item must be cleared before
    /// switching it on, so it is not entered a second time under Starting stock.
    /// </summary>
    private void SetBatchTracking(bool enabled)
    {
        if (_editing == null) return;
        // Turning batch off is refused while a starting batch exists. Turning it on for a new item
        // is refused while a plain opening quantity is set, so the same stock is not entered
        // twice. A refusal only sets a notice and leaves TrackBatches unchanged, which SetTrack
        // checks.
        if (!enabled && HasStartingBatch)
        {
            _notify = "Clear starting stock before switching off batch tracking.";
            return;
        }
        if (enabled && _editing.Id == 0 && _editing.OpeningStockQty > 0)
        {
            _notify = "Clear the quantity first, then enter it under Starting stock with batch and expiry.";
            return;
        }
        Set(() => _editing.TrackBatches = enabled);
    }

    /// <summary>
    /// A new tier starts at zero quantity and zero rupees, so TierPaysValue shows nothing for it
    /// until a minimum quantity is entered.
    /// </summary>
    private void AddTier() => Set(() => _editing.WholesalePriceTiers.Add(new WholesalePriceTier
        { MinQuantity = 0, Mode = WholesaleTierMode.Amount, Value = 0 }));

    private void RemoveTier(WholesalePriceTier tier) => Set(() => _editing.WholesalePriceTiers.Remove(tier));

    // ---- Plumbing ----

    private static string L(string key) => key switch
    {
        "ItemMaster_Category" => "Category",
        "ItemMaster_Barcode" => "Barcode",
        "ItemMaster_PackName" => "Pack type",
        "ItemMaster_UnitsPerPack" => "Units per pack",
        "ItemMaster_Mrp" => "MRP ₹ (incl. GST)",
        // Say "before GST" so the shopkeeper never has to guess which side of
        // tax the number sits on.
        "ItemMaster_PurchaseRate" => "Purchase cost ₹ (before GST)",
        "ItemMaster_HsnCode" => "HSN code",
        "ItemMaster_SacCode" => "SAC code",
        "ItemMaster_GstSlab" => "GST rate",
        "ItemMaster_Stock" => "Stock",
        "ItemMaster_PackSetup" => "Pack & loose units",
        "ItemMaster_GstPricing" => "GST & prices",
        "ItemMaster_Rack" => "Rack",
        _ => UiLocalizer.Bilingual(key, "Item Master")
    };

    /// <summary>
    /// Calls a page script function with the input's id, passing selectText through unchanged.
    /// </summary>
    private ValueTask OpenSuggestions(string id, bool selectText) =>
        JS.InvokeVoidAsync("dalrovioShowSuggestions", id, selectText);

    /// <summary>
    /// The slab is found by id in the loaded list. An id not in the list, such as the 0 that SetTax
    /// stores for unparsable input, gives null and switches off the GST-dependent previews.
    /// </summary>
    private TaxSlab? CurSlab { get { return _editing == null ? null : _slabs.FirstOrDefault(s => s.Id == _editing.TaxSlabId); } }
    /// <summary>
    /// GST is charged only under the regular scheme.
    /// </summary>
    private bool ChargeGst => Session.CurrentCompany?.GstScheme == GstScheme.Regular;
    /// <summary>
    /// The percentage is IGST plus cess, and zero under any scheme other than regular, so no tax is
    /// added to prices there.
    /// </summary>
    private decimal SlabPct { get { return ChargeGst && CurSlab != null ? CurSlab.IgstRate + CurSlab.CessRate : 0m; } }
    /// <summary>
    /// The item's retail base rate, which the margin and MRP checks work from.
    /// </summary>
    private decimal EffectiveBaseRate =>
        _editing == null ? 0m : WholesalePricingService.RetailBaseRate(_editing);

    // ---- live price maths ----

    /// <summary>The human side of a typed sell price.</summary>
    private (decimal baseRate, decimal gst, decimal incl) PriceMath(decimal sell)
    {
        decimal p = SlabPct;
        if (_editing?.SalePriceTaxMode == SalePriceTaxMode.Inclusive)
        {
            // Backs GST out of the typed price: at 18%, a typed 118 gives base 100.00 and GST
            // 18.00. GST is taken as the remainder, so base plus GST gives back the typed price.
            decimal b = p > 0 ? Rounding.Money(sell * 100 / (100 + p)) : sell;
            return (b, Rounding.Money(sell - b), sell);
        }
        // Adds GST on top of the price: a base of 100 at 18% gives GST 18.00 and a total of
        // 118.00. At a zero rate, GST is zero and the total equals the base.
        decimal g = Rounding.Money(sell * p / 100);
        return (sell, g, Rounding.Money(sell + g));
    }

    /// <summary>
    /// What the effective base rate leaves after GST and purchase cost.
    /// null when there's nothing to judge — say nothing rather than guess.
    /// </summary>
    private (decimal gross, decimal pct)? EstimatedGrossMargin
    {
        get
        {
            // No estimate is given unless GST is charged and a slab, a purchase cost and a base
            // rate are all present.
            if (!ChargeGst || CurSlab == null) return null;
            if (_editing == null || _editing.PurchaseRate <= 0 || EffectiveBaseRate <= 0) return null;
            // The last argument tells the calculator whether the base rate already includes GST.
            return ItemMarginPreview.Calculate(
                EffectiveBaseRate, _editing.PurchaseRate, SlabPct,
                _editing.SalePriceTaxMode == SalePriceTaxMode.Inclusive);
        }
    }

    /// <summary>What a wholesale tier row will actually bill. null = this row
    /// has nothing to show (no minimum quantity or no GST rate chosen).</summary>
    private decimal? TierPaysValue(WholesalePriceTier t)
    {
        // A tier shows nothing without a minimum quantity or a chosen slab. Otherwise the
        // suggested rate at the tier's minimum quantity is turned into the per-unit amount billed,
        // with ChargeGst passed along.
        if (_editing == null || t.MinQuantity <= 0 || CurSlab == null) return null;
        return WholesalePricingService.CustomerPaysPerUnit(
            WholesalePricingService.SuggestedRate(_editing, t.MinQuantity, true), _editing.SalePriceTaxMode, CurSlab, ChargeGst);
    }

    /// <summary>Warns when a customer would be billed above MRP, at the
    /// retail rate or at a wholesale tier.</summary>
    private string? MrpWarn
    {
        get
        {
            // With no MRP or no slab there is nothing to compare against.
            if (_editing == null || _editing.Mrp <= 0 || CurSlab == null) return null;
            // The half-paisa allowance keeps a price that rounds to MRP from warning: with MRP
            // 100.00, a computed 100.004 passes and 100.01 warns. The retail rate is checked
            // first, and only the first breach is reported.
            if (EffectiveBaseRate > 0 && PriceMath(EffectiveBaseRate).incl > _editing.Mrp + 0.005m)
            {
                return $"Customer would pay {Money(PriceMath(EffectiveBaseRate).incl)}, above MRP {Money(_editing.Mrp)} — saving is blocked. · सेव नहीं होगा।";
            }
            // Tiers are checked in list order, and the first one above MRP gives the message.
            foreach (var t in _editing.WholesalePriceTiers)
            {
                if (TierPaysValue(t) is { } p && p > _editing.Mrp + 0.005m)
                {
                    return $"A wholesale tier bills {Money(p)}, above MRP {Money(_editing.Mrp)}.";
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Low stock needs a positive quantity at or below a positive reorder level: 5 on hand with
    /// level 10 is low, and 0 on hand is not.
    /// </summary>
    private static bool IsLow(Item it) => it.CurrentStockQty > 0 && it.ReorderLevel > 0 && it.CurrentStockQty <= it.ReorderLevel;
    /// <summary>
    /// Uses Indian digit grouping, so 123456.5 shows as ₹1,23,456.50.
    /// </summary>
    private static string Money(decimal d) => "₹" + d.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("en-IN"));

    private void SetName(Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        // An alias filled from a catalogue suggestion is cleared when the name changes, unless the
        // shopkeeper has edited it since and it no longer equals the applied alias.
        if (_catalogueAppliedAlias != null &&
            string.Equals(_editing?.SearchAlias, _catalogueAppliedAlias, StringComparison.Ordinal))
        {
            _editing!.SearchAlias = null;
        }
        // All catalogue suggestion state is dropped, because it belonged to the previous name.
        _catalogueAppliedAlias = null;
        _catalogueSuggestion = null;
        _pendingCatalogueFields.Clear();
        _reviewedCatalogueFields.Clear();
        Set(v => _editing!.ItemName = v, e);
        if (_variantSource != null) _variantNameEdited = true;
        // Defaults and suggestions are recomputed only after the new name has been written.
        ApplyItemDefaults(_editing?.ItemName);
        RefreshNameSuggestions();
    }

    private void SetCategory(Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        // The last entry of the drop-down is the way to add one that isn't
        // there. New categories need the permission to add items, so we
        // check before revealing the input.
        if (e.Value?.ToString() == "__new_category__")
        {
            // Without permission the pick is ignored: the input stays hidden and the category
            // keeps its current value.
            if (Session.Can("Items", PermissionAction.Create))
            {
                _addingCategory = true;
                _newCategory = "";
                _categoryError = null;
            }
            return;
        }
        // Picking an existing category closes any half-typed new one.
        CancelCategory();
        MarkSuggestionEdited("Category");
        _categoryExplicit = true;
        Set(v => _categoryText = v, e);
        // Runs after the category is written, because the guess reads _categoryText.
        SuggestTrackFromCategory();
    }

    private void CancelCategory()
    {
        _addingCategory = false;
        _newCategory = "";
        _categoryError = null;
    }

    /// <summary>
    /// Saves a free-typed category in the entry settings, then selects it
    /// here. A value the settings refuse shows its error and is not selected.
    /// </summary>
    private void AddCategory()
    {
        if (!Session.Can("Items", PermissionAction.Create)) return;

        // Trims the name and collapses runs of spaces, so "  general   store " becomes "general
        // store".
        string name = string.Join(' ',
            _newCategory.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries));

        // The entry settings decide whether the name is accepted. On refusal their error shows and
        // the typed text stays for correction.
        var result = EntrySettings.Add(Biz, "Category", name);
        if (!result.Success)
        {
            _categoryError = result.Error;
            return;
        }

        // Choices are reloaded before selecting, so the case-insensitive lookup below finds the
        // saved spelling.
        ReloadEntryChoices();
        // Refresh the category list too, so the new one is offered at once.
        _categories = Data.Categories();
        _categoryExplicit = true;
        MarkSuggestionEdited("Category");
        // Case can differ ("general store" typed, "General Store" saved).
        Set(() => _categoryText =
            _categoryChoices.FirstOrDefault(c =>
                c.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? name);
        CancelCategory();
        SuggestTrackFromCategory();
    }

    private void SetUnit(Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        MarkSuggestionEdited("Unit");
        _unitExplicit = true;
        // Input that is not a number sets the unit id to 0.
        Set(() => _editing!.PrimaryUnitId = int.TryParse(e.Value?.ToString(), out var u) ? u : 0);
    }

    private void SetDosageForm(Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        _dosageFormExplicit = true;
        Set(v => _editing!.DosageForm = Blank(v), e);
    }

    private void SetPack(Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        MarkSuggestionEdited("PackName");
        _packExplicit = true;
        Set(v => _editing!.PackName = Blank(v), e);
    }

    private void SetAlias(Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        MarkSuggestionEdited("Alias");
        Set(v => _editing!.SearchAlias = Blank(v), e);
    }

    private void SetUnitsPerPack(Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        MarkSuggestionEdited("UnitsPerPack");
        _packExplicit = true;
        Set(() => _editing!.UnitsPerPack = Dec(e));
    }

    private void SetPurchaseRate(Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        // A new purchase cost clears any earlier cost error.
        _purchaseCostError = false;
        Set(() => _editing!.PurchaseRate = Dec(e));
    }

    private void SetHsn(Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        MarkSuggestionEdited("Hsn");
        Set(v => _editing!.HsnCode = Blank(v), e);
    }

    private void SetTax(Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        MarkSuggestionEdited("Gst");
        Set(() => _editing!.TaxSlabId = int.TryParse(e.Value?.ToString(), out var t) ? t : 0);
    }

    private void SetMrp(Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        MarkSuggestionEdited("Mrp");
        Set(() => _editing!.Mrp = Dec(e));
    }

    private bool IsSuggestionPending(string field) => _pendingCatalogueFields.Contains(field);
    /// <summary>
    /// The pending class marks a field filled from a catalogue suggestion that has not yet been
    /// accepted or edited.
    /// </summary>
    private string SuggestionClass(string field) => IsSuggestionPending(field)
        ? "suggestreview pending"
        : "suggestreview";

    private void AcceptSuggestion(string field)
    {
        // Accepting moves the field from pending to reviewed and clears the notice.
        _pendingCatalogueFields.Remove(field);
        _reviewedCatalogueFields.Add(field);
        _notify = null;
    }

    private void MarkSuggestionEdited(string field)
    {
        _pendingCatalogueFields.Remove(field);
        // Editing takes a field off pending. It counts as reviewed only while a catalogue
        // suggestion is active.
        if (_catalogueSuggestion != null) _reviewedCatalogueFields.Add(field);
    }

    // ---- Name suggestions ----

    private void RefreshNameSuggestions()
    {
        string typed = _editing?.ItemName?.Trim() ?? "";
        // With an empty name or no product index, the list is closed and no entry is highlighted.
        if (_productIndex == null || typed.Length == 0)
        {
            _nameSuggestions.Clear();
            _nameSuggestOpen = false;
            _nameSuggestIndex = -1;
            return;
        }
        // The local search returns at most 8 results.
        _nameSuggestions = ItemEntrySuggestionService.Search(_productSource, _productIndex, Catalogue, Biz, typed, 8);
        // Online results are mixed in only for a new item with at least 3 typed characters. The
        // order is saved matches, then online results, then other local ones. Names repeated
        // regardless of case keep their first entry, and the list is cut back to 8.
        if (_editing?.Id == 0 && typed.Length >= 3)
        {
            try
            {
                var online = OnlineCatalogue.Service.SearchLocal(typed)
                    .Select(item => new RankedProductSuggestion(
                        item.ItemName, false, 700, CatalogSuggestionMapper.ToSuggestion(item, Hsn)));
                _nameSuggestions = _nameSuggestions
                    .Where(x => x.IsSaved)
                    .Concat(online)
                    .Concat(_nameSuggestions.Where(x => !x.IsSaved))
                    .DistinctBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                    .Take(8)
                    .ToList();
            }
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException
                or Microsoft.Data.Sqlite.SqliteException or ArgumentException or InvalidOperationException)
            {
                // Online data is only a convenience. A corrupt cache must not
                // prevent master-data work; leave the existing local results.
            }
        }
        // The highlight resets to none on every refresh, so no entry is preselected.
        _nameSuggestOpen = _nameSuggestions.Count > 0;
        _nameSuggestIndex = -1;
    }

    private void ShowNameSuggestions(Microsoft.AspNetCore.Components.Web.FocusEventArgs a)
        => RefreshNameSuggestions();

    private async Task HideNameSuggestions(Microsoft.AspNetCore.Components.Web.FocusEventArgs a)
    {
        // Let a tap on the list fire its own click first.
        await Task.Delay(120);
        // After the delay, leaving the box applies the picked catalogue identity, or else the
        // defaults for the typed name. InvokeAsync then re-renders the form.
        if (_catalogueSuggestion != null) ApplyCatalogueIdentity(_catalogueSuggestion);
        else ApplyItemDefaults(_editing?.ItemName);
        _nameSuggestOpen = false;
        _nameSuggestIndex = -1;
        await InvokeAsync(StateHasChanged);
    }

    private void PickName(RankedProductSuggestion suggestion)
    {
        // The name is written first, so the identity or defaults applied next match the picked
        // name.
        Set(() => _editing!.ItemName = suggestion.Name);
        _catalogueSuggestion = suggestion.Catalogue;
        if (_catalogueSuggestion != null) ApplyCatalogueIdentity(_catalogueSuggestion);
        else ApplyItemDefaults(suggestion.Name);
        _nameSuggestOpen = false;
        _nameSuggestIndex = -1;
    }

    private void PickOnlineSuggestion(CatalogLookupItem item)
    {
        // Online suggestions apply only to new items.
        if (_editing?.Id != 0) return;
        _catalogueSuggestion = CatalogSuggestionMapper.ToSuggestion(item, Hsn);
        Set(() => _editing!.ItemName = item.ItemName);
        ApplyCatalogueIdentity(_catalogueSuggestion);
        _nameSuggestOpen = false;
        _notify = "Review the suggested fields before saving. GST, selling price and barcode have not been inferred.";
    }

    /// True while the serial-number box can take another piece.
    private bool CanTakePieceHere => IsSerial && !IsImei && _editing != null
        && (_editing.Id == 0 || NeedsNumberAllocation || FindingPieces);

    /// <summary>
    /// Takes the barcode when the box changes rather than on every keystroke,
    /// since a scanner types fast; any earlier check or link result is cleared.
    /// </summary>
    private void BarcodeInput(Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        // Clearing the checked code makes the next Enter check the box again, even if the same
        // code is rescanned.
        _checkedBarcode = null;
        _barcodeLinkResult = BarcodeLinkResult.None;
        _barcodeLinkSerial = null;
        Set(v => _editing!.Barcode = Blank(v), e);
    }

    /// <summary>
    /// Checks the barcode when Enter is pressed in the box, which scanners
    /// send after each code.
    /// </summary>
    private async Task BarcodeKey(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await CheckBarcode();
    }

    /// <summary>
    /// A scanned link holding a piece's serial number must not be taken as the
    /// item's barcode. A product link fills in the barcode; a serial is added
    /// as an opening piece only where this editor takes pieces. For a new item
    /// an ordinary code opens the finder on it.
    /// </summary>
    private async Task CheckBarcode()
    {
        // A scanned link is handled here in full and never reaches the finder below.
        if (_editing != null && SerialNumbers.IsLink(_editing.Barcode))
        {
            string raw = _editing.Barcode!.Trim();
            // A product code found in the link replaces the whole link as the barcode.
            var productCode = SerialNumbers.ProductCodeFromLink(raw);
            if (productCode is not null)
            {
                _editing.Barcode = productCode;
                _barcodeLinkResult = BarcodeLinkResult.ProductCode;
            }
            else
            {
                // A serial link never becomes the barcode: the box is emptied and the serial is
                // kept for the message.
                string? serial = SerialNumbers.FromLink(raw);
                if (serial != null)
                {
                    Set(() =>
                    {
                        _editing.Barcode = null;
                        _barcodeLinkSerial = serial;
                        // Where this editor cannot take a piece, the result says the code is not a
                        // barcode and nothing is added.
                        if (!CanTakePieceHere)
                        {
                            _barcodeLinkResult = BarcodeLinkResult.NotBarcode;
                            return;
                        }

                        // Duplicates are found by comparing each stored number, once normalised,
                        // ordinally against the serial from the link. A repeat scan reports
                        // already added instead of adding the piece twice.
                        bool duplicate = _openingPieces.Any(p =>
                            string.Equals(SerialNumbers.Normalize(p.Number), serial, StringComparison.Ordinal));
                        if (!duplicate) _openingPieces.Add(new SerialPieceInput(serial, null));
                        _barcodeLinkResult = duplicate ? BarcodeLinkResult.AlreadyPiece : BarcodeLinkResult.AddedPiece;
                    });
                    return;
                }
                else _checkedBarcode = raw;
                // A link with neither a product code nor a serial is recorded as checked and left
                // in the box.
                return;
            }
        }

        var code = _editing?.Barcode?.Trim();
        // The finder opens only for a new item, and only for a code of at least 3 characters that
        // differs from the last one checked. Pressing Enter again on the same code does nothing.
        if (_editing?.Id != 0 || string.IsNullOrEmpty(code) || code.Length < 3 || code == _checkedBarcode
            || _barcodePicker == null) return;
        // The code is recorded before the finder opens, so an identical Enter during the open call
        // is ignored.
        _checkedBarcode = code;
        _nameSuggestOpen = false;
        await _barcodePicker.Open(code, false);
    }
}
