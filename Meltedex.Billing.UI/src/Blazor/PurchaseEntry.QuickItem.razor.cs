/*
 * Runs the inline item modal and line handling of the purchase screen. The name box feeds the
 * suggestion search, and picking a suggestion either reuses a saved item or prefills the
 * mini-form. Saving goes one of two ways: when _editItemId is set, SaveQuickItem hands off to
 * SaveEditedItem; otherwise it creates the item through the bulk-create path. UseCreatedItem then
 * returns the result to an AI review row or adds it as a purchase line. Pack and loose conversion
 * and the serial-capture helpers work on _lines, with _cur as the selected row.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// Purchase bill entry.
/// </summary>
public partial class PurchaseEntry
{
    private void RefreshQuickNameSuggestions()
    {
        // Without an index or typed text the list is emptied and closed, so a stale list never
        // shows for a blank name.
        var text = _quickItem.Name.Trim();
        if (_quickProductIndex is null || text.Length == 0)
        {
            _quickNameSuggestions.Clear();
            _quickNameSuggestOpen = false;
            _quickNameSuggestIndex = -1;
            return;
        }

        // Asks for at most 8 ranked suggestions. The highlight resets to -1 so that Enter does
        // nothing until an arrow key picks a row.
        _quickNameSuggestions = ItemEntrySuggestionService.Search(
            _quickProductSource, _quickProductIndex, Catalogue, Biz, text, 8);
        _quickNameSuggestOpen = _quickNameSuggestions.Count > 0;
        _quickNameSuggestIndex = -1;
    }

    private void ShowQuickNameSuggestions(FocusEventArgs _)
    {
        // Bumping the version cancels any hide that is still waiting from an earlier blur.
        _quickNameFocusVersion++;
        RefreshQuickNameSuggestions();
    }

    private async Task HideQuickNameSuggestions(FocusEventArgs _)
    {
        // Each blur takes a new version and waits 120 ms, so a click on a suggestion can land
        // before the list closes. If focus comes back or another blur happens meanwhile, the
        // versions differ and this hide is dropped.
        var version = ++_quickNameFocusVersion;
        await Task.Delay(120);
        if (version != _quickNameFocusVersion) return;
        _quickNameSuggestOpen = false;
        _quickNameSuggestIndex = -1;
        if (string.IsNullOrWhiteSpace(_quickItem.Name))
            _quickItemError = "Enter the item name. · माल का नाम लिखें।";
        // Re-renders through InvokeAsync because this code runs after the delay, not inside the
        // blur event's own handling.
        await InvokeAsync(StateHasChanged);
    }

    private void PickQuickName(RankedProductSuggestion suggestion)
    {
        if (suggestion.IsSaved)
        {
            // A saved suggestion is taken only if Data.Items returns an item whose name matches
            // exactly, ignoring case. If none is found, it falls through and is treated like a
            // catalogue suggestion.
            var item = Data.Items(suggestion.Name, true, 2000)
                .FirstOrDefault(x => x.ItemName.Equals(suggestion.Name, StringComparison.OrdinalIgnoreCase));
            if (item is not null)
            {
                _showAddItem = false;
                _quickNameSuggestOpen = false;
                // Fire-and-forget call to the page script, which is not awaited, made before the
                // existing item is added or handed to the AI row.
                _ = JS.InvokeVoidAsync("dalrovioReleaseTrap");
                UseCreatedItem(item);
                return;
            }
        }

        // Starts a fresh form from the picked name, discarding fields typed earlier, then copies
        // identity fields from the catalogue entry when there is one.
        _quickItem = QuickDefaults(suggestion.Name);
        _quickCatalogue = suggestion.Catalogue;
        if (_quickCatalogue is not null) ApplyQuickCatalogueIdentity(_quickCatalogue);
        _quickNameSuggestOpen = false;
        _quickNameSuggestIndex = -1;
        _quickItemError = null;
    }

    private void OnQuickNameKey(KeyboardEventArgs e)
    {
        // Ctrl+S saves from the name box whether or not the list is open.
        if (e.CtrlKey && e.Key.Equals("s", StringComparison.OrdinalIgnoreCase)) { SaveQuickItem(); return; }
        if (e.Key == "Escape")
        {
            // Escape closes an open list first; only a second Escape cancels the whole modal.
            if (_quickNameSuggestOpen)
            {
                _quickNameSuggestOpen = false;
                _quickNameSuggestIndex = -1;
            }
            else
            {
                CancelAddItem();
            }
            return;
        }
        if (!_quickNameSuggestOpen || _quickNameSuggestions.Count == 0) return;
        // ArrowDown stops at the last row, while ArrowUp wraps. With 3 suggestions and nothing
        // highlighted (-1), ArrowUp goes to 2, and ArrowDown at 2 stays at 2.
        if (e.Key == "ArrowDown") _quickNameSuggestIndex = Math.Min(_quickNameSuggestions.Count - 1, _quickNameSuggestIndex + 1);
        else if (e.Key == "ArrowUp") _quickNameSuggestIndex = _quickNameSuggestIndex <= 0 ? _quickNameSuggestions.Count - 1 : _quickNameSuggestIndex - 1;
        else if (e.Key == "Enter" && _quickNameSuggestIndex >= 0)
            PickQuickName(_quickNameSuggestions[_quickNameSuggestIndex]);
    }

    // Number-format validation for the inline quick-create mini-form.
    // Mirrors ItemForm.razor.cs ValidateNumber for every numeric field the
    // mini-form shows: a non-parseable value, a negative amount,
    // or zero/negative where positive is required (units in one pack)
    // surfaces the shared red error pill. MRP field allows blank to stay blank.
    private void ValidateQuickNumber(string field)
    {
        // Any field name not listed falls to MRP with no positive or integer rule.
        var (text, requirePositive, requireInteger) = field switch
        {
            "UnitsPerPack"  => (_quickItem.UnitsPerPack, true, true),
            "SellingPrice"  => (_quickItem.SellingPrice, false, false),
            "PurchasePrice" => (_quickItem.PurchasePrice, false, false),
            _               => (_quickItem.Mrp, false, false)
        };
        // A blank value sets an error only for fields with requirePositive; otherwise a blank is
        // left as it is.
        if (string.IsNullOrWhiteSpace(text))
        {
            if (requirePositive)
                _quickItemError = field == "UnitsPerPack"
                    ? "Enter loose units in one pack. · एक पैक में खुली इकाइयाँ लिखें।"
                    : "Enter the selling price. · बिक्री भाव लिखें।";
            return;
        }

        // For UnitsPerPack, 1 and 2.5 both fail because the value must be a whole number above
        // one. For the amount fields only a parse failure or a negative value fails. A valid value
        // leaves any earlier error untouched.
        if (!decimal.TryParse(text, out var v) || v < 0
            || (requirePositive && v <= 0)
            || (requireInteger && (v <= 1 || v != decimal.Truncate(v))))
        {
            _quickItemError = requireInteger
                ? "Units in one pack must be a whole number greater than one. · एक पैक की संख्या सही लिखें।"
                : "Enter a valid amount. · सही रकम लिखें।";
        }
    }

    /// <summary>
    /// Opens the SAME central lists editor the item master uses - categories and
    /// units added here are the same ones item entry sees (one source of truth
    /// in Setup ▸ Item entry lists / ItemEntrySettings).
    /// </summary>
    private void OpenQuickEntryLists()
    {
        // Does nothing when Host or its OpenItemEntryLists delegate is null. The callback runs the
        // refresh through InvokeAsync, because the call comes from the host rather than from a
        // component event.
        Host?.OpenItemEntryLists?.Invoke(() =>
        {
            _ = InvokeAsync(RefreshQuickEntryLists);
        });
    }

    /// <summary>Re-reads the lists after the central editor closed.</summary>
    private void RefreshQuickEntryLists()
    {
        // Reloads the lists and clears both error flags, since a choice that was missing may now
        // exist.
        _entryLists = EntrySettings.GetLists(Biz);
        _quickChoiceError = false;
        _quickItemError = null;
        StateHasChanged();
    }

    private void SetQuickGst(ChangeEventArgs e)
    {
        // Once the user picks a GST rate it is no longer a pending catalogue value awaiting ✓. A
        // null value becomes "0".
        _quickPendingCatalogueFields.Remove("Gst");
        _quickItem.GstPercent = e.Value?.ToString() ?? "0";
        _quickItemError = null;
    }

    private void ToggleQuickPack(bool enabled)
    {
        // Switching pack on or off counts as reviewing both pack fields, so their pending
        // catalogue marks are removed.
        _quickPendingCatalogueFields.Remove("PackName");
        _quickPendingCatalogueFields.Remove("UnitsPerPack");
        if (enabled)
        {
            // A typed value always wins - never overwritten here.
            _quickItem.PackName = _quickItem.PackName.Length > 0 ? _quickItem.PackName
                : PickQuickValue("PackName",
                    Biz == BusinessType.Pharmacy ? "Strip" : "Pack",
                    QuickValues("PackName").FirstOrDefault() ?? "");
            // A units-per-pack of 1 or less is replaced by 10 for pharmacy or 2 otherwise, which
            // keeps a pack item above the minimum of two that saving requires.
            if (Parse(_quickItem.UnitsPerPack) <= 1)
                _quickItem.UnitsPerPack = Biz == BusinessType.Pharmacy ? "10" : "2";
        }
        // Set last, so the pack defaults are in place before the form shows pack fields.
        _quickItem.UsePack = enabled;
    }

    private void CancelAddItem()
    {
        // Read before it is cleared, to decide where focus goes afterwards.
        var wasAiQuick = _aiQuickTarget is not null;   // came from an AI review row - return to it
        _aiQuickTarget = null;
        // Close the shared modal - quick-create, edit and AI review all share it.
        _editItemId = 0;
        // Clearing _editItemId sends the next Save to the create path instead of updating the old
        // item.
        _editItem = null;
        _showAddItem = false;
        _quickCatalogue = null;
        _quickCatalogueAppliedAlias = null;
        _quickPendingCatalogueFields.Clear();
        _quickItemError = null;
        _quickNameSuggestOpen = false;
        _ = JS.InvokeVoidAsync("dalrovioReleaseTrap");
        // Focus goes back to the AI review dialog when it started the modal, otherwise to the item
        // search box.
        if (wasAiQuick) _ = JS.InvokeVoidAsync("dalrovioTrapFocus", ".aireview");
        else _ = JS.InvokeVoidAsync("dalrovioFocus", "itemSearch");
    }

    // Edit: the same shared modal, prefilled from the existing item,
    // saving via SaveItem.
    private void OpenEditItem(Line line)
    {
        try
        {
            // Re-reads the item from Data rather than using line.Item, so the form shows the
            // stored values.
            var item = Data.GetItem(line.Item.Id);
            if (item is null) { _notify = "Could not load this item to edit. · माल नहीं खुल पाया।"; return; }
            _editItem = item;
            _editItemId = item.Id;
            _entryLists = EntrySettings.GetLists(Biz);
            _quickProductSource = Data.ProductSuggestions(Biz);
            // The suggestion index is built here too, so the name box can suggest while editing.
            _quickProductIndex = ProductSuggestionEngine.BuildIndex(_quickProductSource);

            // A pack counts only with more than one unit and a pack name. Without one, the factor
            // is 1 and prices show per unit.
            var hasPack = item.UnitsPerPack > 1 && !string.IsNullOrWhiteSpace(item.PackName);
            // Stored rates are per loose unit. With 10 per pack and a purchase rate of 2.5, the
            // form shows 25 per pack, give or take RoundRate.
            var f = hasPack ? item.UnitsPerPack : 1m;
            var taxSlabs = Data.TaxSlabs();
            // A missing slab leaves GST blank, so saving will ask for a rate instead of keeping an
            // unknown one.
            var slab = taxSlabs.FirstOrDefault(s => s.Id == item.TaxSlabId);
            _quickItem = new QuickItem
            {
                Name = item.ItemName,
                Barcode = item.Barcode ?? "",
                HsnCode = item.HsnCode ?? "",
                Category = Data.Categories().FirstOrDefault(c => c.Id == item.CategoryId)?.Name ?? "",
                Unit = Data.Units().FirstOrDefault(u => u.Id == item.PrimaryUnitId)?.Symbol ?? "",
                UsePack = hasPack,
                PackName = item.PackName ?? "",
                UnitsPerPack = ((int)item.UnitsPerPack).ToString(CultureInfo.InvariantCulture),
                TrackBatches = item.TrackBatches,
                // Stored amounts are per primary unit; entered per pack when a pack exists.
                PurchasePrice = item.PurchaseRate > 0 ? Num(PackUnitService.RoundRate(item.PurchaseRate * f)) : "",
                SellingPrice = item.SaleRate > 0 ? Num(PackUnitService.RoundRate(item.SaleRate * f)) : "",
                Mrp = item.Mrp > 0 ? Num(PackUnitService.RoundRate(item.Mrp * f)) : "",
                GstPercent = slab?.IgstRate.ToString(CultureInfo.InvariantCulture) ?? "",
                RackLocation = item.RackLocation ?? ""
            };
            _quickCatalogue = null;
            _quickCatalogueAppliedAlias = null;
            _quickPendingCatalogueFields.Clear();
            _quickItemError = null; _quickFieldHelp = null; _quickChoiceError = false;
            _quickNameSuggestOpen = false;
            _showAddItem = true; _searchFocused = false; _matches = new();
            // Opens with focus on the barcode field rather than the name, since the name is
            // already filled in.
            _popupFocusId = "quickItemBarcode";
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not open item for editing"); }
    }

    private void SaveEditedItem()
    {
        // With no loaded item there is nothing to update, so the modal simply closes.
        if (_editItem is null) { _editItemId = 0; _showAddItem = false; return; }
        var aiQuick = _aiQuickTarget is not null;
        // Same checks and error wording as Item Master's SaveMaster.
        var packQty = _quickItem.UsePack ? Parse(_quickItem.UnitsPerPack) : 1m;
        if (_quickItem.Name.Trim().Length == 0) { _quickItemError = "Enter the item name. · माल का नाम लिखें।"; return; }
        // May fill a default category before the blank check below.
        ApplyDefaultCategoryIfBlank();
        if (string.IsNullOrWhiteSpace(_quickItem.Category)) { _quickItemError = "Choose a category. · श्रेणी चुनें।"; _quickChoiceError = true; return; }
        if (_quickItem.Unit.Length == 0) { _quickItemError = "Choose the stock/loose unit. · इकाई चुनें।"; return; }
        if (_quickItem.UsePack)
        {
            if (packQty <= 1 || packQty != decimal.Truncate(packQty))
            { _quickItemError = "Units in one pack must be a whole number greater than one. · एक पैक की संख्या सही लिखें।"; return; }
        }
        if (string.IsNullOrWhiteSpace(_quickItem.GstPercent))
        { _quickItemError = "Choose the correct GST rate; it will not be guessed. · सही GST दर चुनें।"; return; }
        // The unit must match a listed symbol exactly, or saving stops.
        var unitId = Data.Units().FirstOrDefault(u => u.Symbol == _quickItem.Unit)?.Id;
        if (unitId is null) { _quickItemError = "Unknown unit. Pick one from the list. · इकाई सूची से चुनें।"; return; }
        // The tax slab is found by matching its IGST rate to the typed percent. If none matches,
        // the item keeps its current slab.
        var taxId = Data.TaxSlabs().FirstOrDefault(s => s.IgstRate == Parse(_quickItem.GstPercent))?.Id
                    ?? _editItem.TaxSlabId;

        _editItem.ItemName = _quickItem.Name.Trim();
        _editItem.Barcode = NullIfBlank(_quickItem.Barcode);
        _editItem.HsnCode = NullIfBlank(_quickItem.HsnCode);
        _editItem.CategoryId = Data.EnsureCategory(NullIfBlank(_quickItem.Category));
        _editItem.PrimaryUnitId = unitId.Value;
        _editItem.PackName = _quickItem.UsePack ? NullIfBlank(_quickItem.PackName) : null;
        _editItem.UnitsPerPack = _quickItem.UsePack ? packQty : 1;
        _editItem.TaxSlabId = taxId;
        // Turns pack prices back into per-unit amounts. 25 with 10 per pack is stored as 2.5, and
        // without a pack the value is divided by 1.
        _editItem.PurchaseRate = PackUnitService.RoundRate(Parse(_quickItem.PurchasePrice) / packQty);
        _editItem.SaleRate = PackUnitService.RoundRate(Parse(_quickItem.SellingPrice) / packQty);
        _editItem.Mrp = PackUnitService.RoundRate(Parse(_quickItem.Mrp) / packQty);
        _editItem.TrackBatches = _quickItem.TrackBatches;
        _editItem.RackLocation = NullIfBlank(_quickItem.RackLocation);

        Result result;
        try { result = Data.SaveItem(_editItem); }
        catch (Exception ex) { _quickItemError = UiErrorReporter.Report(ex, "Could not save item"); return; }
        // A failed save keeps the modal open with the returned error.
        if (!result.Success) { _quickItemError = result.Error; return; }

        // Re-read the saved item.
        var updated = Data.GetItem(_editItemId) ?? _editItem;
        // The primary unit is set by hand so the lines have it without another lookup.
        updated.PrimaryUnit = Data.Units().FirstOrDefault(u => u.Id == updated.PrimaryUnitId);
        // Keep the freshly-added line(s) in step with the edited item.
        var name = updated.ItemName;
        // Iterates over a copy made with ToList. Every line of this item, duplicates included,
        // gets the new Item. MRP is filled only where a batch-tracked line has none, and the sale
        // rate is always replaced in that line's pack or loose display. The purchase Rate is kept.
        foreach (var open in _lines.Where(l => l.Item.Id == _editItemId).ToList())
        {
            open.Item = updated;
            if (open.Item.TrackBatches && open.BatchMrp <= 0 && updated.Mrp > 0)
            {
                open.BatchMrp = PackUnitService.ToDisplayRate(updated, updated.Mrp, open.LooseMode);
                open.BatchMrpFromMaster = true;
            }
            open.SellRate = PackUnitService.ToDisplayRate(updated, updated.SaleRate, open.LooseMode);
            open.SellText = open.SellRate > 0 ? Num(open.SellRate) : "";
        }

        // Came from an AI review row's (+): retarget it at the corrected item.
        if (_aiQuickTarget is not null && _aiReview is not null)
        {
            // Moves the edited item to the top of each matching review row's candidates without a
            // duplicate, then unconfirms the row so it must be checked again.
            foreach (var line in _aiReview.Lines.Where(x => x.ItemId == updated.Id))
            {
                line.Candidates.RemoveAll(x => x.Id == updated.Id);
                line.Candidates.Insert(0, updated);
                line.ItemSearch = updated.ItemName;
                line.ItemSearchOpen = false;
                UnconfirmLine(line);
            }
            _aiQuickTarget = null;
        }

        _editItem = null;
        _editItemId = 0;
        _showAddItem = false;
        _quickItemError = null;
        _ = JS.InvokeVoidAsync("dalrovioReleaseTrap");
        if (aiQuick) _ = JS.InvokeVoidAsync("dalrovioTrapFocus", ".aireview");

        // The name was captured before the edit fields were cleared, for the success message.
        _okMsg = "✓ Updated " + name + " · माल ठीक हुआ";
        Recalc();
        SyncDirty();
    }

    private void SaveQuickItem()
    {
        // Save dispatches to UPDATE when editing an existing item (else create).
        if (_editItemId > 0) { SaveEditedItem(); return; }

        // Catalogue-filled fields still marked pending block creation until each one is confirmed
        // or changed.
        if (_quickPendingCatalogueFields.Count > 0)
        {
            _quickItemError = "Review the green catalogue fields: press ✓ when correct, or change the value. · हरे कैटलॉग खानों को जाँचें: सही हो तो ✓ दबाएँ, नहीं तो बदलें।";
            return;
        }

        // A pack item's qty typed on the purchase row = PACKS; the per-pack stock
        // conversion already exists (item UnitsPerPack: line.Qty x UnitsPerPack).
        // Amounts here are per pack so the line rate/MRP are pack rates: no conversion.
        var packQty = _quickItem.UsePack ? Parse(_quickItem.UnitsPerPack) : 1m;
        // Same shared validation as the Item Master form - the purchase mini-form
        // reports the SAME wording instead of silently saving a defaulted value.
        if (_quickItem.Name.Trim().Length == 0) { _quickItemError = "Enter the item name. · माल का नाम लिखें।"; return; }
        ApplyDefaultCategoryIfBlank();
        if (string.IsNullOrWhiteSpace(_quickItem.Category)) { _quickItemError = "Choose a category. · श्रेणी चुनें।"; _quickChoiceError = true; return; }
        if (_quickItem.Unit.Length == 0) { _quickItemError = "Choose the stock/loose unit. · इकाई चुनें।"; return; }
        if (_quickItem.UsePack)
        {
            if (packQty <= 1 || packQty != decimal.Truncate(packQty))
            { _quickItemError = "Units in one pack must be a whole number greater than one. · एक पैक की संख्या सही लिखें।"; return; }
        }
        if (string.IsNullOrWhiteSpace(_quickItem.GstPercent))
        { _quickItemError = "Choose the correct GST rate; it will not be guessed. · सही GST दर चुनें; अनुमान नहीं लगाया जाएगा।"; return; }

        // One row is sent through the bulk creator, which applies the same rules as a bulk import.
        // GstIncludedInSellingPrice is always true here.
        var input = new BulkItemInput
        {
            RowNumber = 1,
            ItemName = _quickItem.Name.Trim(),
            SearchAlias = NullIfBlank(_quickItem.SearchAlias),
            CategoryName = NullIfBlank(_quickItem.Category),
            UnitSymbol = _quickItem.Unit,
            PackName = _quickItem.UsePack ? NullIfBlank(_quickItem.PackName) : null,
            UnitsPerPack = _quickItem.UsePack ? packQty : 1,
            HsnCode = NullIfBlank(_quickItem.HsnCode),
            PurchasePrice = Parse(_quickItem.PurchasePrice),
            SellingPrice = Parse(_quickItem.SellingPrice),
            Mrp = Parse(_quickItem.Mrp),
            GstPercent = Parse(_quickItem.GstPercent),
            GstIncludedInSellingPrice = true,
            Barcode = NullIfBlank(_quickItem.Barcode),
            RackLocation = NullIfBlank(_quickItem.RackLocation),
            TrackBatches = _quickItem.TrackBatches
        };

        BulkItemSaveOutcome outcome;
        try
        {
            outcome = Data.CreateItemsBulk(new[] { input }, Biz);
        }
        catch (Exception ex)
        {
            _quickItemError = UiErrorReporter.Report(ex, "Could not create item");
            return;
        }

        if (!outcome.Success)
        {
            // Repeated messages from the bulk result are shown once each, one per line. Category,
            // Unit or PackName errors also set the choice error flag.
            _quickItemError = string.Join("\n", outcome.Errors.Select(e => e.Message).Distinct());
            _quickChoiceError = outcome.Errors.Any(e => e.Field is "Category" or "Unit" or "PackName");
            return;
        }

        // The bulk result is not used to get the new item; it is found again by exact name,
        // ignoring case.
        var item = Data.Items(input.ItemName, true, 2000)
            .FirstOrDefault(i => i.ItemName.Equals(input.ItemName, StringComparison.OrdinalIgnoreCase));
        if (item is null)
        {
            _quickItemError = "Item was saved but could not be reloaded. Reopen the purchase bill.";
            return;
        }

        _showAddItem = false;
        _quickCatalogue = null;
        _quickCatalogueAppliedAlias = null;
        _quickPendingCatalogueFields.Clear();
        _quickItemError = null;
        _ = JS.InvokeVoidAsync("dalrovioReleaseTrap");
        UseCreatedItem(item);
    }

    // Inline quick-create saved - return to the flow it interrupted: an AI
    // review hands the fresh item to its line; the line browse just adds it.
    private void UseCreatedItem(Item item)
    {
        // For an AI review row, the candidates are refreshed by its description and the new item
        // is put first if the search missed it. The row is then pointed at it and unconfirmed so
        // it must be checked again.
        if (_aiQuickTarget is AiReviewLine line)
        {
            var fresh = Data.SearchItems(line.Description, 50, true);
            if (fresh.All(x => x.Id != item.Id)) fresh.Insert(0, item);
            line.Candidates = fresh;
            line.ItemId = item.Id;
            line.ItemSearch = item.ItemName;
            UnconfirmLine(line);
            _aiQuickTarget = null;
            _ = JS.InvokeVoidAsync("dalrovioTrapFocus", ".aireview");
            return;
        }
        AddItem(item);
    }

    /// <summary>
    /// True only when _cur points at an existing line whose item has a pack.
    /// </summary>
    private bool CanConvertPack => _cur >= 0 && _cur < _lines.Count && PackUnitService.HasPack(_lines[_cur].Item);

    private void ConvertPack()
    {
        if (!CanConvertPack) return;
        var line = _lines[_cur];
        // Each rate is first reduced to a per-stock-unit value using the old factor, then
        // multiplied by the factor for the new mode. If pack mode has a factor of 10 and loose
        // mode 1, a rate of 25 becomes 2.5.
        var oldDisplayFactor = DisplayFactor(line);
        var perStockRate = PackUnitService.RoundRate(line.Rate / oldDisplayFactor);
        var perStockBatchMrp = PackUnitService.RoundRate(line.BatchMrp / oldDisplayFactor);
        var perStockSellRate = PackUnitService.RoundRate(line.SellRate / oldDisplayFactor);

        // The mode flips before the new factor is read, so DisplayFactor returns the new mode's
        // value.
        line.LooseMode = !line.LooseMode;
        line.Rate = PackUnitService.RoundRate(perStockRate * DisplayFactor(line));
        // RateText is rewritten because the recalc paths read the text fields, not Rate.
        line.RateText = Num(line.Rate);
        line.BatchMrp = PackUnitService.RoundRate(perStockBatchMrp * DisplayFactor(line));
        line.SellRate = PackUnitService.RoundRate(perStockSellRate * DisplayFactor(line));
        line.SellText = line.SellRate > 0 ? Num(line.SellRate) : "";
        _notify = line.LooseMode
            ? "Loose purchase: quantity, rate and MRP are per " + DisplayUnit(line) + ". · खुली दवा की खरीद।"
            : "Pack purchase: quantity is " + DisplayUnit(line) + "; rate and MRP are for one full pack. · पूरे पैक की खरीद।";
        Recalc();
        SyncDirty();
        // Focus moves to the quantity of the converted row after the next render.
        _focusAfterRender = $"purchaseQty-{_cur}";
    }

    // ---- list actions ----------------------------------------------------
    private void AddItem(Item item)
    {
        // Checked before the new line is added, for the duplicate warning below.
        var already = _lines.Any(l => l.Item.Id == item.Id);

        // The line's RateText/MrpText strings are what Rate/BatchMrp are computed
        // from (both recalc paths use the *Text fields). Seed them with the real
        // figures.
        var hasPack = PackUnitService.HasPack(item);
        // Pack items seed rates in pack display (loose false); other items use the stored per-unit
        // rates as they are.
        var seedRate = hasPack ? PackUnitService.ToDisplayRate(item, item.PurchaseRate, false) : item.PurchaseRate;
        var seedBatchMrp = hasPack ? PackUnitService.ToDisplayRate(item, item.Mrp, false) : item.Mrp;
        var seedSell = hasPack ? PackUnitService.ToDisplayRate(item, item.SaleRate, false) : item.SaleRate;
        var seedDisc = _defaultLineDiscountPct ?? 0m;
        // MRP counts as taken from the master only for batch-tracked items that have an MRP.
        _lines.Add(new Line { Item = item, Rate = seedRate, RateText = Num(seedRate), DiscPct = seedDisc, DiscText = Num(seedDisc), BatchMrp = seedBatchMrp, BatchMrpFromMaster = item.TrackBatches && seedBatchMrp > 0, SellRate = seedSell, SellText = seedSell > 0 ? Num(seedSell) : "" });
        _cur = _lines.Count - 1;
        _search = ""; _matches = new(); _sel = -1;
        // Serial/IMEI item: Qty is the STOCK quantity (serial rows or range),
        // filled by the workflow below - never prefilled with a misleading 1.
        if (IsSerialItem(item))
        {
            var sl = _lines[_cur];
            // Quantity starts at 0 and the serial panel opens in place of the quantity focus.
            sl.Qty = 0; sl.QtyText = "0";
            Recalc();
            OpenSerialPanel(_cur);
            SyncDirty();
            return;
        }
        Recalc();
        _focusAfterRender = $"purchaseQty-{_cur}";
        // Duplicates are allowed (two batches of one medicine), but say so plainly rather than silently adding it twice.
        if (already)
            _notify = item.TrackBatches
                ? item.ItemName + " is already on this purchase. Use another row only for a different batch/rate."
                : item.ItemName + " is already on this purchase. Check that the second row is intentional.";
        SyncDirty();
    }

    private void Remove(int i)
    {
        if (i < 0 || i >= _lines.Count) return;
        _lines.RemoveAt(i);
        // Keeps _cur within range. When the list becomes empty it is set to 0.
        if (_cur >= _lines.Count) _cur = Math.Max(0, _lines.Count - 1);
        // With no default discount set, the shared discount display is recomputed over the
        // remaining lines.
        if (_defaultLineDiscountPct is null) SyncAllItemsDiscountDisplay();
        Recalc();
        SyncDirty();
    }

    // ---- serial / IMEI capture (purchase side) ------------------------------
    private static bool IsSerialItem(Item item) =>
        item.SerialTracking != SerialTracking.None && !item.IsService;

    private static string SerialNoun(Item item) =>
        item.SerialTracking == SerialTracking.Imei ? "IMEI" : "serial numbers";

    // "▥ N serials ✓" once counts match; "▥ N of M" while capture lags Qty; or the prompt.
    private static string SerialBadge(Line ln)
    {
        var kind = ln.Item.SerialTracking == SerialTracking.Imei ? "IMEI" : "serial";
        var word = ln.Serials.Count == 1 ? kind : kind + "s";
        // Qty 3 with 3 serials gives "▥ 3 serials ✓". Qty 5 with 2 serials, when the quantity does
        // not follow serials, gives "▥ 2 of 5 serial". With Qty 0 and no serials it gives "▥ Scan
        // serial".
        if (ln.Qty > 0 && ln.Serials.Count == ln.Qty) return $"▥ {ln.Serials.Count} {word} ✓";
        if (ln.Qty > 0 && !ln.QtyFollowsSerials) return $"▥ {ln.Serials.Count} of {ln.Qty:0} {kind}";
        if (ln.Serials.Count > 0) return $"▥ {ln.Serials.Count} {word}";
        return "▥ Scan " + kind;
    }

    private void OpenSerialPanel(int index)
    {
        // An out-of-range index is ignored. Otherwise the row becomes current and is marked as the
        // line for serial capture.
        if (index < 0 || index >= _lines.Count) return;
        _cur = index;
        _serialLine = index;
    }
}
