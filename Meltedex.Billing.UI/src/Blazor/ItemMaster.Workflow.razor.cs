/*
 * Runs the item master screen's editing workflow: opening items from the list, starting new items
 * and variants, keyboard handling in the name box, batch-card and expiry-fix handling, lifecycle
 * actions (retire, restore, delete), saving and Excel import. Most methods share the component's
 * fields, with _editing as the record on screen and _state as its clean/new/edited flag.
 * OpenCurrent, NewItem and AddVariant each rebuild that shared state before switching to the form.
 * Save runs a chain of checks, then writes the item through Data. If a starting batch was entered,
 * it posts that stock as a second step. Screen-changing actions go through GuardExit, which runs
 * its action only after the unsaved-changes guard.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.Services.CatalogLookup;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

public partial class ItemMaster
{
    /// <summary>
    /// Applies a barcode lookup result only to a new, unsaved item whose barcode still equals the
    /// code that was checked. It takes the catalogue details through PickOnlineSuggestion, but it
    /// keeps the tax slab, HSN code and sale rate that the user already had. It also strips the
    /// suggested HSN and GST from the suggestion.
    /// </summary>
    private void PickBarcodeSuggestion(CatalogLookupItem item)
    {
        // If the barcode was edited after the lookup, the suggestion belongs to a different code,
        // so nothing is applied.
        if (_editing is null || _editing.Id != 0 || _editing.Barcode != _checkedBarcode)
        {
            return;
        }

        // These three values are captured before the pick, so whatever PickOnlineSuggestion does
        // to them is undone below.
        int taxSlab = _editing.TaxSlabId;
        string? hsn = _editing.HsnCode;
        decimal saleRate = _editing.SaleRate;
        PickOnlineSuggestion(item);
        if (_catalogueSuggestion is not null)
        {
            _catalogueSuggestion = _catalogueSuggestion with
            {
                HsnCodeSuggested = null,
                GstRateSuggested = null,
            };
        }

        _editing.TaxSlabId = taxSlab;
        _editing.HsnCode = hsn;
        _editing.SaleRate = saleRate;
        // Save refuses while any catalogue field is pending review, so the restored GST and HSN
        // must not stay in that set.
        _pendingCatalogueFields.Remove("Gst");
        _pendingCatalogueFields.Remove("Hsn");
    }

    // Open a specific item by id. After the normal unsaved-changes guard, the
    // list search is cleared so the item is in the reloaded list, then opened.
    private void OpenBarcodeItem(int id)
    {
        GuardExit(() =>
        {
            _query = "";
            ReloadList();
            // If the item is not in the reloaded list, FindIndex gives -1 and OpenCurrent then
            // returns without opening anything.
            _cur = _list.FindIndex(x => x.Id == id);
            OpenCurrent();
        });
    }

    /// <summary>
    /// Ctrl+S, Ctrl+N and Ctrl+F work whether or not the suggestion list is open. Escape acts in
    /// layers: it first keeps edits in an open confirm dialog, then closes the suggestion list, and
    /// only then leaves for the list view through the guard.
    /// </summary>
    private async Task OnNameKey(KeyboardEventArgs e)
    {
        if (e.CtrlKey && (e.Key == "s" || e.Key == "S"))
        {
            Save();
            return;
        }

        if (e.CtrlKey && (e.Key == "n" || e.Key == "N"))
        {
            NewItem();
            return;
        }

        if (e.CtrlKey && (e.Key == "f" || e.Key == "F"))
        {
            await JS.InvokeVoidAsync("dalrovioFocus", "findBox");
            return;
        }

        if (e.Key == "Escape")
        {
            if (_confirm is not null)
            {
                ConfirmKeep();
                return;
            }
            if (_nameSuggestOpen)
            {
                _nameSuggestOpen = false;
                _nameSuggestIndex = -1;
                return;
            }
            GuardExit(() => SetMode(FormMode.List));
            return;
        }

        // Every key below this point only moves or picks within an open, non-empty suggestion
        // list.
        if (!_nameSuggestOpen || _nameSuggestions.Count == 0)
        {
            return;
        }

        if (e.Key == "ArrowDown")
        {
            // Down stops at the last entry; with 3 suggestions, index 2 stays 2. Up wraps around:
            // from 0, or from -1 when nothing is highlighted, it goes to the last entry, index 2.
            _nameSuggestIndex = Math.Min(_nameSuggestions.Count - 1, _nameSuggestIndex + 1);
        }
        else if (e.Key == "ArrowUp")
        {
            _nameSuggestIndex = _nameSuggestIndex <= 0 ? _nameSuggestions.Count - 1 : _nameSuggestIndex - 1;
        }
        else if (e.Key == "Enter" && _nameSuggestIndex >= 0)
        {
            PickName(_nameSuggestions[_nameSuggestIndex]);
        }

        if (e.Key is "ArrowDown" or "ArrowUp")
        {
            // The component re-renders first, so the highlighted row carries its new state before
            // the script scrolls that element into view.
            await InvokeAsync(StateHasChanged);
            await JS.InvokeVoidAsync("dalrovioScrollNearest", $"itemNameSuggestion-{_nameSuggestIndex}");
        }
    }

    private void OpenRow(int i)
    {
        // The clicked row index is stored before the guard so that OpenCurrent, run after the
        // guard, reads that row.
        _cur = i;
        GuardExit(OpenCurrent);
    }

    /// <summary>
    /// The expiry fix takes a list of expired batches, so one batch card row is wrapped as a single
    /// entry. The item name is empty when no item is open.
    /// </summary>
    private IReadOnlyList<ExpiredBatchOnBill> ExpiryFixRows(BatchCardRow row) => new[]
    {
        new ExpiredBatchOnBill(row.BatchId, _editing?.ItemName ?? "", row.BatchNumber, row.Expiry, row.Balance),
    };

    private void GoAdjustStock()
    {
        // With no item open or an unsaved item (Id 0), this goes to the general stock adjustment
        // screen. Otherwise the host is asked to adjust this item, and a null Host does nothing.
        if (_editing is null || _editing.Id == 0) { GoTo("stockadjust"); return; }
        Host?.RequestStockAdjustment(_editing.Id, null, StockAdjustmentReason.PhysicalCount);
    }

    private void OpenExpiryFix(BatchCardRow row)
    {
        // The permission check comes first; setting _expiryFix is what brings up the correction
        // for that row.
        if (!Session.Can("BatchExpiry", PermissionAction.Edit))
        {
            _notify = "You cannot correct a batch expiry. Ask the administrator. · एक्सपायरी बदलने की अनुमति नहीं है।";
            return;
        }
        _expiryFix = row;
    }

    private void CloseExpiryFix() => _expiryFix = null;

    private void ExpiryCorrected(ExpiredBatchOnBill row)
    {
        _expiryFix = null;
        // The rows are reloaded so the corrected expiry appears on the batch card.
        LoadBatchRows();
        _okMsg = "✓ Batch " + row.BatchNumber + " expiry updated · एक्सपायरी बदल गई";
    }

    private void ToggleBatchDepleted(ChangeEventArgs e)
    {
        // Only a true boolean turns depleted batches on; null or any other value turns them off.
        _batchIncludeDepleted = e.Value is bool b && b;
        LoadBatchRows();
    }

    private void LoadBatchRows()
    {
        // Unsaved items and items without batch tracking have no batch card, so they get an empty
        // list.
        if (_editing is null || _editing.Id == 0 || !_editing.TrackBatches)
        {
            _batchRows = new List<BatchCardRow>();
            return;
        }
        // A read failure must not be reported as "no stock": show it and keep
        // the item openable.
        try { _batchRows = Batches.BatchStockCard(_editing.Id, _batchIncludeDepleted); }
        catch (Exception ex)
        { _batchRows = new List<BatchCardRow>(); _notify = UiErrorReporter.Report(ex, "Could not load batches"); }
    }

    private void OpenCurrent()
    {
        // An index that is out of range, including -1, leaves the screen as it is.
        if (_cur < 0 || _cur >= _list.Count)
        {
            return;
        }

        Item? src;
        // The item is read fresh from Data rather than taken from the list row, so the form shows
        // stored values.
        try { src = Data.GetItem(_list[_cur].Id); }
        catch (Exception ex)
        { _notify = UiErrorReporter.Report(ex, "Could not open item"); return; }
        if (src is null)
        {
            return;
        }

        _editing = CloneForDisplay(src);
        // This records the saved tracking, stock quantity and revision. Save later compares
        // against them and sends the revision along with found pieces.
        RememberSavedTracking(src);
        _openingPieces = new List<SerialPieceInput>();
        ResetStartingBatch();
        _showFieldErrors = false;
        _purchaseCostError = false;
        _batchIncludeDepleted = false;
        LoadBatchRows();
        // The item's unit may be filtered out of _units by the entry settings, so it is added back
        // for the picker to show.
        EnsureUnitVisible(src.PrimaryUnitId);
        _categoryText = src.CategoryId is not null
            ? (_categories.FirstOrDefault(c => c.Id == src.CategoryId)?.Name ?? "")
            : "";
        // An opened item's category, unit, pack and dosage form count as user-chosen, so the
        // name-based defaults in ApplyItemDefaults leave them alone.
        _categoryExplicit = _unitExplicit = _packExplicit = _dosageFormExplicit = true;
        _variantSource = null;
        _siblings = Data.VariantSiblings(src.Id);
        _catalogueSuggestion = null;
        _catalogueAppliedAlias = null;
        _pendingCatalogueFields.Clear();
        _reviewedCatalogueFields.Clear();
        _state = RecState.Clean;
        _notify = null;
        // The lifecycle is assessed before the mode switch, so the form shows the right retire,
        // restore or delete action.
        RefreshLifecycle();
        SetMode(FormMode.Form);
    }

    /// <summary>
    /// Chooses the lifecycle action: an inactive item gets Restore; an active item gets Delete when
    /// the assessment allows permanent deletion, and Retire otherwise. An unsaved item has no
    /// assessment and defaults to Retire.
    /// </summary>
    private void RefreshLifecycle()
    {
        if (_editing?.Id > 0)
        {
            _lifecycle = Data.AssessItemLifecycle(_editing.Id);
            _lifecycleAction = !_editing.IsActive
                ? ItemLifecycleAction.Restore
                : _lifecycle.CanPermanentlyDelete ? ItemLifecycleAction.Delete : ItemLifecycleAction.Retire;
        }
        else
        {
            _lifecycle = null;
            _lifecycleAction = ItemLifecycleAction.Retire;
        }
    }

    private void OpenLifecycleConfirm()
    {
        // This is blocked while the record has unsaved edits. The lifecycle is assessed again so
        // the dialog reflects the data at the moment it opens.
        if (!CanChangeLifecycle || _state == RecState.Edited || _editing is null) return;
        RefreshLifecycle();
        _showLifecycleConfirm = true;
    }

    private void CloseLifecycleConfirm() => _showLifecycleConfirm = false;

    private void ConfirmLifecycleAction()
    {
        if (_editing is null || !CanChangeLifecycle) return;
        Result result;
        try
        {
            // The default arm is Restore, which makes the item active again.
            result = _lifecycleAction switch
            {
                ItemLifecycleAction.Delete => Data.DeleteUnusedItem(_editing.Id),
                ItemLifecycleAction.Retire => Data.SetItemActive(_editing.Id, false),
                _ => Data.SetItemActive(_editing.Id, true),
            };
        }
        catch (Exception ex)
        {
            // An exception also closes the dialog, so it never stays open over an error.
            _showLifecycleConfirm = false;
            _notify = UiErrorReporter.Report(ex, "Could not change item status");
            return;
        }

        _showLifecycleConfirm = false;
        if (!result.Success)
        {
            _notify = result.Error;
            // After a refusal, the lifecycle is assessed again so the offered action matches the
            // item's current data.
            RefreshLifecycle();
            return;
        }

        string message = _lifecycleAction switch
        {
            ItemLifecycleAction.Delete => "Item permanently deleted.",
            ItemLifecycleAction.Retire => "Item retired; saved history is safe.",
            _ => "Item restored for billing.",
        };
        // On success the form always closes and returns to the list; a deleted item could not be
        // shown again anyway.
        _editing = null;
        _lifecycle = null;
        _mode = FormMode.List;
        _state = RecState.Clean;
        _notify = null;
        _okMsg = message;
        ReloadList();
        SyncDirty();
    }

    // ---------------------------------------------------------------- save
    private bool CanSave => _editing is not null && Session.Can("Items", _editing.Id == 0 ? PermissionAction.Create : PermissionAction.Edit);

    // Category shown when none is picked; also used when the typed name is
    // left empty.
    private string DefaultCategoryName => Session.CurrentCompany?.DefaultItemCategory?.Trim() is { Length: > 0 } c ? c : "General · सामान्य";

    /// <summary>
    /// Does nothing when the unit is already listed. It only adds units found in _allUnits, so an
    /// unknown id leaves the list unchanged.
    /// </summary>
    private void EnsureUnitVisible(int unitId)
    {
        if (_units.Any(u => u.Id == unitId))
        {
            return;
        }

        UnitOfMeasure? unit = _allUnits.FirstOrDefault(u => u.Id == unitId);
        if (unit is not null)
        {
            _units.Add(unit);
        }
    }

    private void AddVariant()
    {
        // Variants can only be made from a saved, open item; that item is captured as open before
        // _editing is replaced.
        if (_editing is not { Id: > 0 } open) return;
        if (!Session.Can("Items", PermissionAction.Create))
        { _notify = "You do not have permission to add items. · नया माल जोड़ने की अनुमति नहीं है।"; return; }
        GuardExit(() =>
        {
            _state = RecState.Clean;
            // Holding the source id here is what makes Save send the record through SaveVariant
            // instead of SaveItem.
            _variantSource = open.Id;
            _variantNameEdited = false;
            // The source's values are read from its name, here and on each later variant edit.
            _variantSourceName = open.ItemName;
            // This runs while _editing still refers to the open source item.
            FillSourceValuesFromName();
            // The new record copies the source's tax, unit, pack, rate, batch-tracking and category
            // fields. ItemCode and serial tracking are not set here: serial tracking needs a unique
            // number per piece, so a variant starts without it.
            _editing = new Item
            {
                ItemName = open.ItemName,
                SearchAlias = open.SearchAlias,
                HsnCode = open.HsnCode,
                TaxSlabId = open.TaxSlabId,
                SalePriceTaxMode = open.SalePriceTaxMode,
                IsService = open.IsService,
                PrimaryUnitId = open.PrimaryUnitId,
                PackName = open.PackName,
                UnitsPerPack = open.UnitsPerPack,
                ReorderLevel = open.ReorderLevel,
                CurrentStockQty = open.CurrentStockQty,
                DosageForm = open.DosageForm,
                TrackBatches = open.TrackBatches,
                PurchaseRate = open.PurchaseRate,
                SaleRate = open.SaleRate,
                Mrp = open.Mrp,
                WholesaleRate = open.WholesaleRate,
                CategoryId = open.CategoryId,
            };
            if (_categories.FirstOrDefault(c => c.Id == open.CategoryId) is { } cat)
            {
                _categoryText = cat.Name;
            }
            _variantBase = open.ItemName;
            // The variant starts with one placeholder attribute row whose values are empty.
            _variantRows = new List<VariantRow>
            {
                new() { Name = "New value · नई वैल्यू", Value = "", SourceValue = "" },
            };
            _siblings = Data.VariantSiblings(open.Id);
            // When the family already has siblings, the unit, pack and dosage form count as
            // chosen, so name-based defaults do not replace the copied values. With no siblings,
            // the defaults may still apply.
            _unitExplicit = _packExplicit = _dosageFormExplicit = _siblings.Count > 0;
            _catalogueSuggestion = null;
            _catalogueAppliedAlias = null;
            _editing.ItemName = _variantBase;
            _openingPieces = new List<SerialPieceInput>();
            _trackingCorrectionProblem = null;
            _notify = null;
            RefreshLifecycle();
            SetMode(FormMode.Form);
        });
    }

    /// <summary>
    /// Applies the change through Set and refreshes the source values. Unless the user has typed
    /// the name, it then rebuilds the name: the source's trailing values (the group values when
    /// grouped) are stripped from the base, and the current attribute values are added through
    /// NameFor.
    /// </summary>
    private void SetVariant(Action change) => Set(() => { change(); FillSourceValuesFromName(); if (!_variantNameEdited) _editing!.ItemName = ItemVariants.NameFor(ItemVariants.WithoutTrailingValue(_variantBase, _variantSourceGrouped ? _groupValues : _variantRows.Select(r => r.SourceValue)), _variantRows.Select(r => new VariantAttribute(r.Name, r.Value))); });

    // --------------------------------------------------------------- columns
    private static string VariantLabel(Item item)
    {
        // Items with variant attributes are labelled by their described values; others fall back
        // to the item name.
        IReadOnlyList<VariantAttribute> values = ItemVariants.Parse(item.VariantAttributes);
        return values is { Count: > 0 } ? ItemVariants.Describe(values) : item.ItemName;
    }

    // Stock is shown in packs when the item has a pack, otherwise in base units.
    private static string StockText(Item item)
    {
        // With 12 units per pack, 24 units show as 2 and 30 show as 2.5. The format keeps up to
        // three decimals, so 10 units in packs of 3 show as 3.333.
        decimal qty = PackUnitService.HasPack(item) ? item.CurrentStockQty / item.UnitsPerPack : item.CurrentStockQty;
        return qty.ToString("0.###");
    }

    // -------------------------------------------------------- new / browse
    private void NewItem()
    {
        // The category entry and barcode lookup state are cleared before the permission check, so
        // they reset even when adding is refused.
        CancelCategory();
        _checkedBarcode = null;
        _barcodeLinkResult = BarcodeLinkResult.None;
        _barcodeLinkSerial = null;
        if (!Session.Can("Items", PermissionAction.Create))
        {
            _notify = "You do not have permission to add items. · नया माल जोड़ने की अनुमति नहीं है।";
            return;
        }

        GuardExit(() =>
        {
            _variantBase = "";
            _variantRows = new();
            _variantNameEdited = false;
            _openingPieces = new List<SerialPieceInput>();
            // StartNewItem builds the item from the business-type and company defaults, clears the
            // per-item flags and catalogue sets, and switches to the form.
            StartNewItem();
            RefreshLifecycle();
        });
    }

    private void RememberSavedTracking(Item saved)
    {
        // Batch tracking wins over serial tracking when mapping the saved item to one tracking
        // word.
        _savedTrackValue = saved.TrackBatches
            ? "batch"
            : saved.SerialTracking switch
            {
                SerialTracking.Serial => "serial",
                SerialTracking.Imei => "imei",
                _ => "none",
            };
        _savedStockQty = saved.CurrentStockQty;
        _savedItemRevision = saved.SyncRevision;
        // An item with zero stock has no correction problem. Otherwise the result's Error from
        // CanCorrectOpeningTracking is kept, which is null when the result carries no error.
        _trackingCorrectionProblem = saved.CurrentStockQty == 0m
            ? null
            : Data.CanCorrectOpeningTracking(saved.Id).Error;
        _conversionBatches.Clear();
    }

    /// <summary>
    /// Save checks in a fixed order, and each failing check sets _notify and returns false without
    /// writing anything. It then writes the item, retrying once on a duplicate code, and reloads
    /// it. If a starting batch was entered, it posts that stock last. It returns true only when
    /// everything succeeded.
    /// </summary>
    private bool Save()
    {
        if (_editing is null)
        {
            return false;
        }

        _purchaseCostError = false;
        // Name-based defaults apply only when no catalogue suggestion is present, so a picked
        // suggestion's values are not overwritten.
        if (_catalogueSuggestion is null)
        {
            ApplyItemDefaults(_editing.ItemName);
        }

        if (_pendingCatalogueFields.Count > 0)
        {
            _notify = "Review the green catalogue fields: press ✓ when correct, or change the value. · हरे कैटलॉग खानों को जाँचें: सही हो तो ✓ दबाएँ, नहीं तो बदलें।";
            return false;
        }

        if (!CanSave)
        {
            _notify = "You do not have permission to save this item. · इस माल को सेव करने की अनुमति नहीं है।";
            return false;
        }

        if (_addingCategory)
        {
            _notify = "Add or cancel the new category first.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(_categoryText))
        {
            _categoryText = DefaultCategoryName;
        }

        _showFieldErrors = true;
        // Fields are checked in the order listed, and the first one with an error is the one to
        // focus.
        _focusInvalidField = new[] { "itemName", "itemUnit", "itemTax", "itemPack", "itemUnitsPerPack" }
            .FirstOrDefault(id => FieldError(id) is not null);
        if (_focusInvalidField is not null)
        {
            _notify = "Check the highlighted fields.";
            return false;
        }

        // A new goods item without batches that has starting stock needs a cost. The stock value
        // is the quantity times the rate, rounded as money; for example, 5 at 12.50 gives 62.50.
        if (_editing.Id == 0 && !_editing.IsService && !_editing.TrackBatches)
        {
            if (_editing.OpeningStockQty > 0m && _editing.PurchaseRate <= 0m)
            {
                _purchaseCostError = true;
                _focusPurchaseCost = true;
                _notify = CanSeeStockCost
                    ? "Enter the purchase cost when starting stock is more than zero; it is needed for correct stock value and profit."
                    : "Ask the owner to enter the cost.";
                return false;
            }
            _editing.OpeningStockValue = Rounding.Money(_editing.OpeningStockQty * _editing.PurchaseRate);
        }

        if (FindingPieces && _openingPieces.Count > 0)
        {
            // A user who cannot see stock cost has the cost read from the stored item instead of
            // the form; a new item with no stored record gives 0. Such a user cannot fix it, so no
            // field is flagged for them.
            decimal cost = CanSeeStockCost
                ? _editing.PurchaseRate
                : Data.GetItem(_editing.Id)?.PurchaseRate ?? 0m;
            if (cost <= 0m)
            {
                _purchaseCostError = CanSeeStockCost;
                _focusPurchaseCost = CanSeeStockCost;
                _notify = CanSeeStockCost
                    ? "Enter the purchase cost to add the scanned pieces; it is needed for correct stock value and profit."
                    : "Ask the owner to enter the cost.";
                return false;
            }
        }

        if (!ValidateEntryChoices())
        {
            return false;
        }

        StockCountRowInput? startingRow = null;
        DateTime stockDate = _editing.OpeningStockDate ?? DateTime.Today;
        // A starting batch must be allowed for this item and must have a cost. It must also
        // prepare without error and must not be dated in the future. The date is checked after
        // Prepare.
        if (HasStartingBatch)
        {
            if (!CanEnterStartingBatch)
            {
                _notify = "Clear starting stock before changing this item.";
                return false;
            }

            if (!CanSeeStockCost && _editing.PurchaseRate <= 0m)
            {
                _purchaseCostError = true;
                _focusPurchaseCost = true;
                _notify = "Ask the owner to enter the cost.";
                return false;
            }

            Result<StockCountRowInput> prepared = ItemStartingBatch.Prepare(_editing, _startPacks, _startLoose, _startBatch, _startExpiry, IsPharma);
            if (!prepared.Success)
            {
                _notify = prepared.Error;
                return false;
            }

            startingRow = prepared.Value;
            if ((_editing.OpeningStockDate ?? DateTime.Today).Date > DateTime.Today)
            {
                _notify = "Stock date cannot be in the future.";
                return false;
            }
        }

        try
        {
            if (_editing.Id == 0)
            {
                // A fresh code is drawn right before a new item is inserted; the retry below
                // covers a code taken in the meantime.
                _editing.ItemCode = Data.NextItemCode();
            }

            // The typed category text is turned into the id that is stored on the item.
            _editing.CategoryId = Data.EnsureCategory(_categoryText);
            Item storageItem = CloneForStorage(_editing);
            ItemTrackingConversionRequest? trackingConversion = null;

            // Picks one write path, in this priority order: a new variant of the source, a new
            // serial item with its scanned pieces, a tracking conversion, pieces found on an
            // existing item, and finally a plain save. It reads storageItem and trackingConversion
            // from the enclosing scope, so a retry reuses the same objects.
            Result SaveOnce()
            {
                if (_variantSource is int sourceId && _editing!.Id == 0)
                {
                    Result<Item> variant = Data.SaveVariant(
                        sourceId,
                        _variantSourceGrouped ? null : _variantRows.Select(v => new VariantAttribute(v.Name, v.SourceValue)).ToList(),
                        storageItem,
                        _variantRows.Select(w => new VariantAttribute(w.Name, w.Value)).ToList());
                    if (variant.Success)
                    {
                        // Clearing the source after success means any later save of this record
                        // takes the normal path.
                        _variantSource = null;
                    }
                    return variant.Success ? Result.Ok() : Result.Fail(variant.Error);
                }

                if (IsSerial && storageItem.Id == 0)
                {
                    // A new serial item's starting quantity is its piece count; 3 scanned pieces
                    // give 3.
                    storageItem.OpeningStockQty = _openingPieces.Count;
                    return Data.SaveItem(storageItem, _openingPieces);
                }

                if (trackingConversion is not null)
                {
                    return Data.SaveItem(storageItem, trackingConversion);
                }

                if (FindingPieces && _openingPieces.Count > 0)
                {
                    return Data.SaveItem(storageItem, new ItemPiecesFound(_openingPieces.ToList(), _savedItemRevision));
                }

                return Data.SaveItem(storageItem);
            }

            // The tracking conversion is prepared before the first write, so a failure here stops
            // Save with nothing written.
            if (ChangingStockedTracking)
            {
                Result<ItemTrackingConversionRequest> conversion = PrepareTrackingConversion(storageItem);
                if (!conversion.Success)
                {
                    _notify = conversion.Error;
                    return false;
                }
                trackingConversion = conversion.Value;
            }

            Result result = SaveOnce();
            // A duplicate code, detected by case-insensitive error text, gets one retry with a new
            // code. storageItem is updated too, because that object is the one written.
            if (!result.Success && _editing.Id == 0
                && (result.Error?.Contains("Item code already exists", StringComparison.OrdinalIgnoreCase) ?? false))
            {
                _editing.ItemCode = Data.NextItemCode();
                storageItem.ItemCode = _editing.ItemCode;
                result = SaveOnce();
            }

            if (!result.Success)
            {
                _notify = result.Error;
                return false;
            }

            _openingPieces = new List<SerialPieceInput>();
            _serialCountsFor = -1;
            // The item is reloaded so the form and the saved tracking snapshot reflect what was
            // actually stored.
            Item? saved = Data.GetItem(storageItem.Id);
            if (saved is not null)
            {
                _editing = CloneForDisplay(saved);
                RememberSavedTracking(saved);
            }

            if (trackingConversion is not null)
            {
                LoadBatchRows();
            }

            _siblings = Data.VariantSiblings(storageItem.Id);
            if (startingRow is not null)
            {
                // This id is set before posting, so if an exception follows, the catch reports
                // that the item was saved but the stock was not confirmed.
                _startingItemId = storageItem.Id;
                startingRow.ItemReference = storageItem.ItemCode;
                // The item must be saved first, because the stock row refers to it by its item
                // code. If posting fails, the item stays saved, the form stays Edited and the
                // entries are kept for another try.
                StockCountOutcome outcome = StartingStock.PostOpeningStock(new[] { startingRow }, stockDate, null, false);
                if (!outcome.Success)
                {
                    _notify = "Item saved; stock not saved. " + string.Join(" ", outcome.Errors.Select(e => e.Message));
                    _state = RecState.Edited;
                    SyncDirty();
                    ReloadList();
                    return false;
                }

                ResetStartingBatch();
                Item? stocked = Data.GetItem(storageItem.Id);
                if (stocked is not null)
                {
                    _editing = CloneForDisplay(stocked);
                }
                LoadBatchRows();
            }

            RefreshLifecycle();
            _state = RecState.Clean;
            _notify = null;
            _okMsg = "✓ " + _editing.ItemName + " saved";
            // Categories are reloaded so the list includes the category that was just resolved.
            _categories = Data.Categories();
            ReloadEntryChoices();
            ReloadList();
            SyncDirty();
            return true;
        }
        catch (Exception ex)
        {
            _notify = UiErrorReporter.Report(ex, _startingItemId > 0
                ? "Item saved; stock could not be confirmed. Your entries are kept."
                : "Could not save");
            _state = RecState.Edited;
            SyncDirty();
            return false;
        }
    }

    private void ImportExcel()
    {
        // Import needs Create permission and a host that offers ImportItems. A false result from
        // the host leaves the screen unchanged.
        if (!Session.Can("Items", PermissionAction.Create) || Host?.ImportItems is null)
        {
            return;
        }

        if (!Host.ImportItems())
        {
            return;
        }

        _categories = Data.Categories();
        ReloadEntryChoices();
        ReloadList();
        _okMsg = "✓ Excel items imported · Excel से माल आ गया";
    }

    private void ReloadEntryChoices()
    {
        _entryLists = EntrySettings.GetLists(Biz);
        _categoryChoices = _entryLists.Values("Category").ToList();
        _rackLocations = _entryLists.Values("RackLocation").ToList();
        _packNames = _entryLists.Values("PackName").ToList();
        _dosageFormChoices = _entryLists.Values("DosageForm").ToList();
        // Units are limited to symbols in the configured Unit list, compared case-insensitively,
        // then ordered by the business profile.
        HashSet<string> allowedUnits = _entryLists.Values("Unit").ToHashSet(StringComparer.OrdinalIgnoreCase);
        _units = BusinessProfiles.OrderUnits(_allUnits.Where(u => allowedUnits.Contains(u.Symbol)), Biz, u => u.Symbol);
    }

    /// <summary>
    /// Fills defaults only for new items. Each field is set only when the user has not chosen it,
    /// and category and dosage form only when the default is one of the allowed choices.
    /// </summary>
    private void ApplyItemDefaults(string itemName)
    {
        if (_editing is null || _editing.Id != 0)
        {
            return;
        }

        BusinessProfiles.ItemEntryDefaults defaults = BusinessProfiles.ItemDefaults(Biz, itemName);
        if (!_categoryExplicit && _categoryChoices.Any(c => c.Equals(defaults.Category, StringComparison.OrdinalIgnoreCase)))
        {
            _categoryText = defaults.Category;
        }

        if (!_dosageFormExplicit && !string.IsNullOrWhiteSpace(defaults.DosageForm)
            && _dosageFormChoices.Any(d => d.Equals(defaults.DosageForm, StringComparison.OrdinalIgnoreCase)))
        {
            _editing.DosageForm = defaults.DosageForm;
        }

        if (!_unitExplicit)
        {
            UnitOfMeasure? unit = _units.FirstOrDefault(u => u.Symbol.Equals(defaults.UnitSymbol, StringComparison.OrdinalIgnoreCase));
            if (unit is not null)
            {
                _editing.PrimaryUnitId = unit.Id;
            }
        }

        if (!_packExplicit)
        {
            _editing.PackName = defaults.PackName;
            // Units per pack is at least 1, so a default of 0 becomes 1.
            _editing.UnitsPerPack = Math.Max(1m, defaults.UnitsPerPack);
        }
    }
}
