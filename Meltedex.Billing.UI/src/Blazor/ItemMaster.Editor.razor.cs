/*
 * Drives the item editor. New items get fields filled from a catalogue suggestion, but only where
 * the user has not set them and only with values already in the screen's choice lists. Category
 * and pack name are checked against saved entry lists, both on blur and before saving. Leaving a
 * form with unsaved changes passes through a stored confirm action. Items stay loose-native in
 * storage and are scaled to pack terms for display and back. Shared fields such as _editing,
 * _state, _confirm, _confirmNext, _notify and _pendingCatalogueFields link these paths, and OnKey
 * routes keys to whichever layer is open.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

public partial class ItemMaster
{
    /// <summary>
    /// Each applied field is added to _pendingCatalogueFields unless its key is already in
    /// _reviewedCatalogueFields, so a field the user has reviewed is not flagged again when a later
    /// suggestion is applied.
    /// </summary>
    void ApplyCatalogueIdentity(CatalogueSuggestion suggestion)
    {
        // Only a new, unsaved item (Id 0) takes catalogue values, so a saved item is never
        // overwritten by a suggestion.
        if (_editing is null || _editing.Id != 0)
            return;

        var category = CatalogueService.SuggestedCategory(suggestion, Biz);
        // The suggested category is used only if the user has not picked one and it matches a
        // saved choice, ignoring case; otherwise the text is left alone so ValidateEntryChoices
        // can still pass.
        if (!_categoryExplicit && _categoryChoices.Any(c => c.Equals(category, StringComparison.OrdinalIgnoreCase)))
        {
            _categoryText = category;
            if (!_reviewedCatalogueFields.Contains("Category"))
                _pendingCatalogueFields.Add("Category");
        }

        var dosageForm = CatalogueService.SuggestedDosageForm(suggestion, Biz);
        if (!_dosageFormExplicit && !string.IsNullOrWhiteSpace(dosageForm) &&
            _dosageFormChoices.Any(d => d.Equals(dosageForm, StringComparison.OrdinalIgnoreCase)))
            _editing.DosageForm = dosageForm;

        if (!_unitExplicit)
        {
            var symbol = CatalogueService.SuggestedUnitSymbol(suggestion, Biz);
            // The suggested symbol must match a loaded unit, ignoring case; with no match the unit
            // stays as it was.
            var unit = _units.FirstOrDefault(u => u.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase));
            if (unit is not null)
            {
                _editing.PrimaryUnitId = unit.Id;
                if (!_reviewedCatalogueFields.Contains("Unit"))
                    _pendingCatalogueFields.Add("Unit");
            }
        }

        // The alias is filled only when blank, and _catalogueAppliedAlias records what was put in;
        // a blank suggestion clears nothing and raises no flag.
        if (string.IsNullOrWhiteSpace(_editing.SearchAlias))
        {
            _editing.SearchAlias = CatalogueService.SuggestedSearchAlias(suggestion);
            _catalogueAppliedAlias = _editing.SearchAlias;
            if (!string.IsNullOrWhiteSpace(_editing.SearchAlias) && !_reviewedCatalogueFields.Contains("Alias"))
                _pendingCatalogueFields.Add("Alias");
        }

        // Pack data needs a name and more than one unit per pack, so a suggestion of 1 unit is
        // ignored; the name must also be a saved pack name.
        if (!_packExplicit && suggestion.SuggestedPackName is not null &&
            suggestion.SuggestedUnitsPerPack.HasValue && suggestion.SuggestedUnitsPerPack.Value > 1m)
        {
            var pack = _packNames.FirstOrDefault(x => x.Equals(suggestion.SuggestedPackName, StringComparison.OrdinalIgnoreCase));
            if (pack is not null)
            {
                _editing.PackName = pack;
                _editing.UnitsPerPack = suggestion.SuggestedUnitsPerPack.Value;
                if (!_reviewedCatalogueFields.Contains("PackName"))
                    _pendingCatalogueFields.Add("PackName");
                if (!_reviewedCatalogueFields.Contains("UnitsPerPack"))
                    _pendingCatalogueFields.Add("UnitsPerPack");
            }
        }

        if (string.IsNullOrWhiteSpace(_editing.HsnCode) && !string.IsNullOrWhiteSpace(suggestion.HsnCodeSuggested))
        {
            _editing.HsnCode = suggestion.HsnCodeSuggested;
            // nameof(Hsn) evaluates to "Hsn", so that is the key this field uses in both sets.
            if (!_reviewedCatalogueFields.Contains(nameof(Hsn)))
                _pendingCatalogueFields.Add(nameof(Hsn));
        }

        // Unlike the other fields, this has no explicit-choice or empty check: any slab whose
        // IgstRate equals the suggested rate exactly replaces the current TaxSlabId.
        if (suggestion.GstRateSuggested.HasValue)
        {
            var gst = suggestion.GstRateSuggested.Value;
            var slab = _slabs.FirstOrDefault(s => s.IgstRate == gst);
            if (slab is not null)
            {
                _editing.TaxSlabId = slab.Id;
                if (!_reviewedCatalogueFields.Contains("Gst"))
                    _pendingCatalogueFields.Add("Gst");
            }
        }

        // MRP is filled only when the current value is zero or negative.
        if (_editing.Mrp <= 0m && suggestion.ReferenceMrp.HasValue)
        {
            _editing.Mrp = suggestion.ReferenceMrp.Value;
            if (!_reviewedCatalogueFields.Contains("Mrp"))
                _pendingCatalogueFields.Add("Mrp");
        }
    }

    /// <summary>
    /// Falls back to the word "catalogue" when the brand is blank.
    /// </summary>
    static string CatalogueSummary(CatalogueSuggestion item) =>
        $"{(string.IsNullOrWhiteSpace(item.Brand) ? "catalogue" : item.Brand)} · {item.PackDescription}";

    /// <summary>
    /// Stops at the first failure, category before pack, and records the failing field and message
    /// for the form. It needs _editing to be non-null. Services skip the pack check.
    /// </summary>
    bool ValidateEntryChoices()
    {
        if (_entryLists is null)
            ReloadEntryChoices();
        if (!IsListedChoice("Category", _categoryText))
        {
            _choiceErrorField = "Category";
            _notify = "Choose a saved category, or add it in Settings & Tools → Item Entry Lists. · सेव की हुई श्रेणी चुनें या सेटिंग्स में जोड़ें।";
            return false;
        }
        if (!_editing!.IsService && !IsListedChoice("PackName", _editing.PackName))
        {
            _choiceErrorField = "PackName";
            _notify = "Choose a saved pack name, or add it in Settings first. · सेव किया पैक नाम चुनें या पहले सेटिंग्स में जोड़ें।";
            return false;
        }
        _choiceErrorField = null;
        return true;
    }

    void ValidateChoiceOnBlur(string field, string value)
    {
        // Nothing is checked outside the form or for blank input; the value is trimmed and
        // compared ignoring case. A match returns without clearing an earlier error.
        if (_mode != FormMode.Form || string.IsNullOrWhiteSpace(value))
            return;
        if (_entryLists is null)
            ReloadEntryChoices();
        if (_entryLists!.For(field).Any(x => x.Value.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase)))
            return;
        _choiceErrorField = field;
        _notify = field == "Category"
            ? "This category is not in the saved list. Choose one or add it in Item Entry Lists. · यह श्रेणी सूची में नहीं है; चुनें या सूची में जोड़ें।"
            : "This pack name is not in the saved list. Choose one or add it in Item Entry Lists. · यह पैक नाम सूची में नहीं है; चुनें या सूची में जोड़ें।";
    }

    void OpenEntryLists()
    {
        // The host is given a callback that refreshes through InvokeAsync, so the refresh runs on
        // the component's dispatcher. Nothing happens if the host or its handler is null.
        Host?.OpenItemEntryLists?.Invoke(() => _ = InvokeAsync(RefreshEntryLists));
    }

    void RefreshEntryLists()
    {
        ReloadEntryChoices();
        // Reloading the lists clears any earlier choice error and message, so the user sees the
        // form afresh.
        _choiceErrorField = null;
        _notify = null;
        StateHasChanged();
    }

    void OpenGstReview()
    {
        // Users without Items edit permission get nothing. Otherwise the list is reloaded after
        // the call, whatever the dialog did.
        if (!Session.Can("Items", PermissionAction.Edit))
            return;
        Host?.OpenItemGstReview?.Invoke();
        ReloadList();
    }

    /// <summary>
    /// A follow-up action runs at once unless a form with changes is open. In that case it is held
    /// in _confirmNext until ConfirmSave or ConfirmDiscard runs it, or ConfirmKeep drops it.
    /// </summary>
    void GuardExit(Action next)
    {
        if (_mode != FormMode.Form || _state == RecState.Clean)
        {
            next();
            return;
        }
        // A null or empty item name falls back to "this item".
        _confirm = $"Unsaved changes to {(_editing?.ItemName is { Length: > 0 } name ? name : "this item")}.";
        _confirmNext = next;
    }

    void ConfirmKeep()
    {
        _confirm = null;
        _confirmNext = null;
    }

    void ConfirmSave()
    {
        // The pending action is copied before the fields are cleared. It runs only if Save returns
        // true; if the save fails, the prompt still closes and the action is dropped.
        var next = _confirmNext;
        _confirm = null;
        _confirmNext = null;
        if (Save() && next is not null) next();
    }

    void ConfirmDiscard()
    {
        var next = _confirmNext;
        _confirm = null;
        _confirmNext = null;
        // Marking the record clean first means an action that leaves the form, such as switching
        // to the list, passes GuardExit instead of prompting again.
        _state = RecState.Clean;
        next?.Invoke();
    }

    /// <summary>Duplicate the editing item for display: the screen shows pack
    /// prices (loose rate × units-per-pack) while the entity stays loose-native.</summary>
    Item CloneForDisplay(Item i)
    {
        // f is units per pack when the item has a pack, else 1. Rates are multiplied by f and
        // quantities divided by it. For example, a loose rate of 2.50 with 10 per pack shows as
        // 25, and 35 loose in stock shows as 3.5 packs. OpeningStockValue and MrpDiscountPercent
        // are totals or ratios, so they are not scaled.
        var f = PackUnitService.HasPack(i) ? i.UnitsPerPack : 1m;
        return new Item
        {
            Id = i.Id, ItemCode = i.ItemCode, ItemName = i.ItemName, SearchAlias = i.SearchAlias,
            CategoryId = i.CategoryId, PrimaryUnitId = i.PrimaryUnitId, PackName = i.PackName, UnitsPerPack = i.UnitsPerPack,
            HsnCode = i.HsnCode, IsService = i.IsService, TaxSlabId = i.TaxSlabId,
            DosageForm = i.DosageForm,
            PurchaseRate = Plain(PackUnitService.RoundRate(i.PurchaseRate * f)),
            SaleRate = Plain(PackUnitService.RoundRate(i.SaleRate * f)),
            SalePriceMethod = i.SalePriceMethod,
            MrpDiscountPercent = Plain(i.MrpDiscountPercent),
            SalePriceTaxMode = i.SalePriceTaxMode,
            Mrp = Plain(PackUnitService.RoundRate(i.Mrp * f)),
            WholesaleRate = Plain(PackUnitService.RoundRate(i.WholesaleRate * f)),
            Barcode = i.Barcode, RackLocation = i.RackLocation,
            OpeningStockQty = i.OpeningStockQty / f, OpeningStockValue = i.OpeningStockValue,
            OpeningStockDate = i.OpeningStockDate, ReorderLevel = Plain(i.ReorderLevel / f),
            CurrentStockQty = i.CurrentStockQty / f,
            IsActive = i.IsActive, TrackBatches = i.TrackBatches,
            RowVersion = i.RowVersion,
            VariantGroupId = i.VariantGroupId,
            VariantAttributes = i.VariantAttributes,
            SerialTracking = i.SerialTracking,
            WarrantyMonths = i.WarrantyMonths,
            AskSecondImei = i.AskSecondImei,
            // Wholesale tiers show in pack terms; % tiers carry no rate.
            WholesalePriceTiers = i.WholesalePriceTiers.Select(t => new WholesalePriceTier
            {
                MinQuantity = Plain(t.MinQuantity / f),
                Mode = t.Mode,
                Value = Plain(t.Mode == WholesaleTierMode.Percentage
                    ? t.Value
                    : PackUnitService.RoundRate(t.Value * f)),
            }).ToList(),
        };
    }

    /// <summary>The Barcode field's caption follows business type, shown on one line.</summary>
    string BarcodeCaption => Labels.BarcodeLabel(Biz).Replace("\n", " · ");

    /// <summary>Strip trailing zeros so the editor shows plain values.</summary>
    static decimal Plain(decimal value)
    {
        // Dividing a decimal by one written with 28 decimal places keeps the value but drops
        // trailing zeros; for example, 25.000 becomes 25.
        return value / 1.0000000000000000000000000000m;
    }

    /// <summary>The editing item in storage terms: pack rates divide back by
    /// the conversion factor (the inverse of <see cref="CloneForDisplay"/>), so a
    /// cancelled save leaves the entity untouched.</summary>
    static Item CloneForStorage(Item i)
    {
        // This undoes CloneForDisplay with the same f: a rate of 25 per pack of 10 stores as 2.50,
        // and 3.5 packs stores as 35 loose. Rates pass through RoundRate here as well.
        var f = PackUnitService.HasPack(i) ? i.UnitsPerPack : 1m;
        return new Item
        {
            Id = i.Id, ItemCode = i.ItemCode, ItemName = i.ItemName, SearchAlias = i.SearchAlias,
            CategoryId = i.CategoryId, PrimaryUnitId = i.PrimaryUnitId, PackName = i.PackName, UnitsPerPack = i.UnitsPerPack,
            HsnCode = i.HsnCode, IsService = i.IsService, TaxSlabId = i.TaxSlabId,
            DosageForm = i.DosageForm,
            PurchaseRate = PackUnitService.RoundRate(i.PurchaseRate / f),
            SaleRate = PackUnitService.RoundRate(i.SaleRate / f),
            SalePriceTaxMode = i.SalePriceTaxMode,
            SalePriceMethod = i.SalePriceMethod,
            MrpDiscountPercent = i.MrpDiscountPercent,
            Mrp = PackUnitService.RoundRate(i.Mrp / f),
            WholesaleRate = PackUnitService.RoundRate(i.WholesaleRate / f),
            Barcode = i.Barcode, RackLocation = i.RackLocation,
            OpeningStockQty = i.OpeningStockQty * f, OpeningStockValue = i.OpeningStockValue,
            OpeningStockDate = i.OpeningStockDate, ReorderLevel = i.ReorderLevel * f,
            CurrentStockQty = i.CurrentStockQty * f,
            IsActive = i.IsActive, TrackBatches = i.TrackBatches,
            RowVersion = i.RowVersion,
            VariantGroupId = i.VariantGroupId,
            VariantAttributes = i.VariantAttributes,
            SerialTracking = i.SerialTracking,
            WarrantyMonths = i.WarrantyMonths,
            AskSecondImei = i.AskSecondImei,
            // Wholesale tiers: the inverse of CloneForDisplay; % tiers carry no rate.
            WholesalePriceTiers = i.WholesalePriceTiers.Select(t => new WholesalePriceTier
            {
                MinQuantity = t.MinQuantity * f,
                Mode = t.Mode,
                Value = t.Mode == WholesaleTierMode.Percentage
                    ? t.Value
                    : PackUnitService.RoundRate(t.Value / f),
            }).ToList(),
        };
    }

    string PriceUnitSuffix => _editing is not null && PackUnitService.HasPack(_editing)
        ? $"/ {_editing.PackName}" : "";

    /// <summary>
    /// The symbol is looked up in _units first and then in _allUnits, so a unit missing from _units
    /// still shows its symbol.
    /// </summary>
    string? LooseUnitSymbol =>
        _units.FirstOrDefault(u => u.Id == _editing?.PrimaryUnitId)?.Symbol ??
        _allUnits.FirstOrDefault(u => u.Id == _editing?.PrimaryUnitId)?.Symbol;

    string? PackBreakdown => _editing is null || !PackUnitService.HasPack(_editing) ? null
        : $"1 {_editing.PackName} = {_editing.UnitsPerPack:0.##} {LooseUnitSymbol ?? "unit"}";

    /// <summary>
    /// Worked case: MRP 120 for a pack of 10 shows "₹120 / pack = ₹12.00 / unit". The UnitsPerPack
    /// check guards the division.
    /// </summary>
    string? LooseMrpBreakdown => _editing is { } item && PackUnitService.HasPack(item) && item.Mrp > 0m && item.UnitsPerPack > 0m
        ? $"₹{item.Mrp:0.##} / {item.PackName} = ₹{item.Mrp / item.UnitsPerPack:0.00} / {LooseUnitSymbol ?? "unit"}"
        : null;

    string? LooseSellBreakdown => _editing is { } item && PackUnitService.HasPack(item) && EffectiveBaseRate > 0m && item.UnitsPerPack > 0m
        ? $"₹{EffectiveBaseRate:0.##} / {item.PackName} = ₹{EffectiveBaseRate / item.UnitsPerPack:0.00} / {LooseUnitSymbol ?? "unit"}"
        : null;

    string MethodSellPreviewText
    {
        get
        {
            if (_editing is null)
                return "";
            // With an MRP, the preview is the base rate, or PriceMath's third value once a slab is
            // chosen. Without an MRP, batch-tracked items show a per-batch note and others show a
            // dash.
            if (_editing.Mrp > 0m)
                return Money(CurSlab is null ? EffectiveBaseRate : PriceMath(EffectiveBaseRate).Item3);
            return _editing.TrackBatches ? "per batch · हर बैच" : "—";
        }
    }

    string EffectiveMrpDiscountText
    {
        get
        {
            if (_editing is null || _editing.Mrp <= 0m)
                return "";
            var sell = CurSlab is null ? EffectiveBaseRate : PriceMath(EffectiveBaseRate).Item3;
            // For example, MRP 100 and a selling price of 90 give 10% off. A price above MRP would
            // go negative, so it is clamped to 0.
            var discount = (_editing.Mrp - sell) / _editing.Mrp * 100m;
            return $"{Math.Max(0m, discount):0.##}% off MRP";
        }
    }

    string QuantityUnitSuffix => _editing is not null && PackUnitService.HasPack(_editing)
        ? $"({_editing.PackName})"
        : "";

    string HsnFinderLead => _editing?.IsService == true
        ? "Official GST service codes · GST की सेवा सूची"
        : "Official GST goods codes · GST की माल सूची";

    /// <summary>
    /// A blank code returns null without a catalogue lookup.
    /// </summary>
    HsnSacEntry? HsnKnown => string.IsNullOrWhiteSpace(_editing?.HsnCode) ? null : Hsn.Find(_editing.HsnCode);
    bool HsnUnknown => Hsn.IsUnknown(_editing?.HsnCode);

    void OpenHsnFinder()
    {
        // The query starts from the current code and is matched before the dialog shows, so it
        // opens with results. The focus trap set here is released only by CloseHsnFinder.
        _hsnQuery = _editing?.HsnCode ?? "";
        MatchHsn();
        _hsnFinder = true;
        _ = JS.InvokeVoidAsync("dalrovioTrapFocus", "hsnFinderQuery");
    }

    void CloseHsnFinder()
    {
        _hsnFinder = false;
        _ = JS.InvokeVoidAsync("dalrovioReleaseTrap");
    }

    void MatchHsn()
    {
        try
        {
            // Results are limited to 40 and split by goods or services. A failed search leaves an
            // empty list and a reported message rather than throwing.
            _hsnMatches = Hsn.Search(_hsnQuery, _editing?.IsService == true, 40).ToList();
        }
        catch (Exception ex)
        {
            _hsnMatches = [];
            _notify = UiErrorReporter.Report(ex, "HSN search failed");
        }
    }

    void PickHsn(HsnSacEntry entry)
    {
        // After the code is set, closing the finder also releases the JS focus trap.
        Set(() => _editing!.HsnCode = entry.Code);
        CloseHsnFinder();
    }

    // Stock-aware edit banner: level and value for the working item.
    bool EditingOutOfStock => _editing is { } i && i.CurrentStockQty <= 0m;
    /// <summary>
    /// Out of stock takes priority. Low stock needs a positive reorder level, so a level of 0 turns
    /// the warning off. With a reorder level of 5, stock 3 is low and stock 0 is out.
    /// </summary>
    bool EditingLowStock => _editing is { } i && !EditingOutOfStock &&
        i.ReorderLevel > 0m && i.CurrentStockQty <= i.ReorderLevel;
    /// <summary>
    /// Purchase rate times current stock, rounded as money; 0 when no item is being edited.
    /// </summary>
    decimal EditingStockValue => _editing is { } i ? Rounding.Money(i.CurrentStockQty * i.PurchaseRate) : 0m;
    string StockStateClass => EditingOutOfStock ? "out" : EditingLowStock ? "low" : "ok";
    string StockStateBadge => EditingOutOfStock ? "b-zero" : EditingLowStock ? "b-due" : "b-ok";
    string StockStateText => EditingOutOfStock ? "Out of stock · स्टॉक नहीं"
        : EditingLowStock ? "Low — reorder · कम है" : "In stock · ठीक है";
    string StockUnitLabel => _editing is { } item
        ? PackUnitService.HasPack(item) ? item.PackName ?? "" : _allUnits.FirstOrDefault(u => u.Id == item.PrimaryUnitId)?.Symbol ?? ""
        : "";

    /// <summary>Navigates to another screen through the shell.</summary>
    void GoTo(string navKey) => Host?.RequestNavigate(navKey);
    string ReorderText
    {
        get
        {
            if (_editing is { } item)
            {
                if (!PackUnitService.HasPack(item))
                    return $"{item.ReorderLevel:0.##} {_allUnits.FirstOrDefault(u => u.Id == item.PrimaryUnitId)?.Symbol}".Trim();
                return $"{item.ReorderLevel:0.##} {item.PackName}";
            }
            return "";
        }
    }

    string EditingStockText
    {
        get
        {
            if (_editing is null) return "";
            if (!PackUnitService.HasPack(_editing))
                return $"{_editing.CurrentStockQty:0.##} {StockUnitLabel}".Trim();
            // Floor to whole packs plus remainder loose.
            var packs = decimal.Floor(_editing.CurrentStockQty);
            var loose = (_editing.CurrentStockQty - packs) * _editing.UnitsPerPack;
            var unit = _allUnits.FirstOrDefault(u => u.Id == _editing.PrimaryUnitId)?.Symbol ?? "unit";
            return loose > 0.0005m
                ? $"{packs:0} {_editing.PackName} + {loose:0} {unit}"
                : $"{packs:0} {_editing.PackName}";
        }
    }

    /// <summary>A row's stock shows in packs and loose units, not as the raw loose base.</summary>
    string StockForSeller(Item item)
    {
        // List rows hold raw loose quantities, so the pack text comes from PackConversionService.
        // The unit symbol comes from the loaded navigation, then _allUnits, then "unit".
        if (!PackUnitService.HasPack(item))
            return item.CurrentStockQty.ToString("0.##");
        var unit = item.PrimaryUnit?.Symbol ?? _allUnits.FirstOrDefault(u => u.Id == item.PrimaryUnitId)?.Symbol ?? "unit";
        return PackConversionService.StockText(item.CurrentStockQty, item.UnitsPerPack, item.PackName, unit);
    }

    async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    /// <summary>
    /// Layers are checked from the top down, and each open layer consumes the key with return, so
    /// shortcuts never reach the form behind a dialog.
    /// </summary>
    async Task OnKey(KeyboardEventArgs e)
    {
        // Reader layer outranks the dialog.
        if (_story is not null)
        {
            if (e.Key is "Escape" or "Enter")
                _story = null;
            return;
        }
        // Serial dialog outranks cancel confirm.
        if (_panel is not null)
            return;
        if (_showLifecycleConfirm)
        {
            if (e.Key == "Escape")
                CloseLifecycleConfirm();
            else if (e.Key == "Enter")
            {
                // On the keep-active choice, Enter just closes the prompt instead of running an
                // action.
                if (_lifecycleAction == ItemLifecycleAction.KeepActive)
                    CloseLifecycleConfirm();
                else
                    ConfirmLifecycleAction();
            }
            return;
        }
        if (_confirm is not null)
        {
            // While the unsaved-changes prompt is open, only Escape acts, keeping the item; other
            // keys are swallowed.
            if (e.Key == "Escape") ConfirmKeep();
            return;
        }
        // The "or" forms a single pattern, so this reads as Ctrl plus either case of the letter.
        // Save runs in any mode, and its result is ignored.
        if (e.CtrlKey && e.Key is "s" or "S") { Save(); return; }
        if (e.CtrlKey && e.Key is "n" or "N") { NewItem(); return; }
        if (e.CtrlKey && e.Key is "f" or "F")
        {
            await JS.InvokeVoidAsync("dalrovioFocus", "findBox");
            return;
        }
        if (_mode == FormMode.List)
        {
            switch (e.Key)
            {
                // Up and down movement is clamped to the list bounds.
                case "ArrowDown": _cur = Math.Min(_list.Count - 1, _cur + 1); break;
                case "ArrowUp": _cur = Math.Max(0, _cur - 1); break;
                case "Home": _cur = 0; break;
                case "End": _cur = _list.Count - 1; break;
                case "Enter": OpenCurrent(); break;
                case "Escape":
                    // The first Escape clears a non-empty search and reloads; Escape with an empty
                    // search asks the host to close the screen.
                    if (string.IsNullOrEmpty(_query)) Host?.CloseModalScreen?.Invoke();
                    else { _query = ""; ReloadList(); }
                    break;
            }
        }
        else if (e.Key == "Escape")
        {
            // Escape from the form goes through GuardExit, so unsaved edits prompt before the list
            // shows.
            GuardExit(() => SetMode(FormMode.List));
        }
    }

    /// <summary>
    /// The host is marked dirty only while the form is open with edits.
    /// </summary>
    void SyncDirty() => Host?.SetDirty(_mode == FormMode.Form && _state == RecState.Edited);

    /// <summary>
    /// These are set by Blazor injection before the component is used; default! only silences the
    /// null warning.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private CloudSyncStatusService SyncStatus { get; set; } = default!;
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private HsnSacCatalog Hsn { get; set; } = default!;
    [Inject] private StockCountService StartingStock { get; set; } = default!;
    [Inject] private SerialService Serials { get; set; } = default!;
    [Inject] private BatchService Batches { get; set; } = default!;
    [Inject] private Meltedex.Billing.Services.CatalogLookup.DesktopCatalogLookup OnlineCatalogue { get; set; } = default!;
    [Inject] private CatalogueService Catalogue { get; set; } = default!;
    [Inject] private ItemEntrySettingsService EntrySettings { get; set; } = default!;
    [Inject] private MasterDataService Data { get; set; } = default!;
}
