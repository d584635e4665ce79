/*
 * Partial Blazor component code for the item master screen: it keeps the item list, lookup lists
 * and the state of the one item being edited, and sends saves to the data layer. StartNewItem
 * builds a fresh item from business-type and company defaults, clears every per-item flag and
 * catalogue set, then switches to the form. PersistItem takes the item built from the form and
 * picks one save path from the form's variant, serial-piece and tracking state. Fields such as
 * _variantSource, _openingPieces and _variantRows are shared between these steps and the save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Blazor
{
public partial class ItemMaster : ComponentBase, IDisposable
{
    /// <summary>
    /// Matched ignoring case, so "pkt", "Pkt" and "PKT" are all members.
    /// </summary>
    private static readonly HashSet<string> PackFriendlyUnits = new(StringComparer.OrdinalIgnoreCase)
    {
        "PKT", "PACK", "PACKS", "PCS", "PC", "PIECE", "PIECES",
        "BOX", "BOXES", "STRIP", "STRIPS", "TAB", "TABLET", "TABLETS",
        "CAP", "CAPSULE", "CAPSULES", "BTL", "BOTTLE", "BOTTLES",
        "DOZ", "DOZEN", "CARTON", "CARTONS"
    };

    // Preset warranty buttons (months); 0 = none.
    private static readonly int[] WarrantyChoices = { 0, 3, 6, 12, 18, 24, 36, 60 };

    // Stock tracking kinds exposed on the master.
    private static readonly (string, string)[] TrackChoices =
    {
        ("none", "Just count"),
        ("batch", "Batch & expiry"),
        ("serial", "Serial no."),
        ("imei", "IMEI")
    };

    private List<Item> _list = new();
    private List<ItemCategory> _categories = new();
    private List<string> _categoryChoices = new();
    private List<UnitOfMeasure> _allUnits = new();
    private List<UnitOfMeasure> _units = new();
    private List<TaxSlab> _slabs = new();
    private List<string> _rackLocations = new();   // suggestions for the rack-location field
    private List<string> _packNames = new();       // known pack sizes
    private List<string> _dosageFormChoices = new();
    private List<ProductSuggestion> _productSource = new();
    private List<RankedProductSuggestion> _nameSuggestions = new();
    /// <summary>
    /// Catalogue field names, compared ignoring case; both sets are emptied whenever a new item is
    /// started.
    /// </summary>
    private readonly HashSet<string> _pendingCatalogueFields = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _reviewedCatalogueFields = new(StringComparer.OrdinalIgnoreCase);
    // Index of the highlighted Name suggestion; -1 = none.
    private int _nameSuggestIndex = -1;
    private string _query = "";
    private string _categoryText = "";
    private string _newCategory = "";
    private string _startBatch = "";
    private string _startExpiry = "";
    /// <summary>
    /// Starts at "none", the same key as the "Just count" entry in TrackChoices.
    /// </summary>
    private string _savedTrackValue = "none";
    private readonly List<ConversionBatchRow> _conversionBatches = new();
    private string _variantSourceName = "";
    private string _variantBase = "";
    private List<VariantRow> _variantRows = new();
    private List<VariantAttribute> _variantKnownAttributes = new();
    private List<string> _groupValues = new();
    // A variant card's sibling strengths shown as context beside it; empty for
    // a free-standing item.
    private List<Item> _siblings = new();

    // Serialised-item pieces: opening stock for a new item, or pieces found for a saved one.
    private List<SerialPieceInput> _openingPieces = new();

    private IReadOnlyList<SerialStockRow> _panelInStock = [];
    private IReadOnlyList<SerialStockRow> _panelGone = [];
    private int _serialCountsFor = -1;
    private bool _serialsAvailable = true;
    private string _scanLinkFrom = "none";

    private List<BatchCardRow> _batchRows = new();

    // HSN / SAC code lookup.
    private string _hsnQuery = "";
    private List<HsnSacEntry> _hsnMatches = new();

    /// <summary>
    /// Order matters: variant and sibling context are dropped and the starting batch is reset
    /// before the new item is built, so nothing from the previous card carries over.
    /// </summary>
    private void StartNewItem()
    {
        ResetStartingBatch();
        _variantSource = null;
        _siblings = new List<Item>();
        var defaults = BusinessProfiles.ItemDefaults(Biz, null);
        // The unit is found by symbol, ignoring case. If no unit matches, the first unit is used;
        // if there are no units, PrimaryUnitId becomes 0.
        var preferredUnit = _units.FirstOrDefault(u => u.Symbol.Equals(defaults.UnitSymbol, StringComparison.OrdinalIgnoreCase));
        _showFieldErrors = false;
        _editing = new Item
        {
            ItemCode = Data.NextItemCode(),
            IsActive = true,
            UnitsPerPack = 1m,
            OpeningStockDate = DateTime.Today,
            PrimaryUnitId = (preferredUnit ?? _units.FirstOrDefault())?.Id ?? 0,
            TaxSlabId = 0,
            SalePriceTaxMode = BusinessProfiles.DefaultSalePriceTaxMode(Biz),
            TrackBatches = Biz == BusinessType.Pharmacy
        };
        _purchaseCostError = false;
        string? companyCategory = Session.CurrentCompany?.DefaultItemCategory;
        // A non-blank company default category wins over the business-profile default and is
        // trimmed first, so " Grocery " becomes "Grocery".
        _categoryText = !string.IsNullOrWhiteSpace(companyCategory) ? companyCategory.Trim() : defaults.Category;
        // Cleared before SuggestTrackFromCategory runs, which works from the category text set
        // just above.
        _trackExplicit = false;
        SuggestTrackFromCategory();
        _editing.DosageForm = defaults.DosageForm;
        // All "explicit" flags are reset together, so the new item starts with no field marked as
        // chosen by the clerk.
        _categoryExplicit = _unitExplicit = _packExplicit = _dosageFormExplicit = false;
        _catalogueSuggestion = null;
        _catalogueAppliedAlias = null;
        _pendingCatalogueFields.Clear();
        _reviewedCatalogueFields.Clear();
        _lifecycle = null;
        _showLifecycleConfirm = false;
        _state = RecState.Clean;
        _notify = null;
        SetMode(FormMode.Form);
        _focusTop = "#itemName";
    }

    private bool HasFieldError(string id)
    {
        // True whenever FieldError returns any message for this field id.
        return FieldError(id) != null;
    }

    private Result PersistItem(Item storageItem, ItemTrackingConversionRequest? trackingConversion)
    {
        // The variant path comes first and applies only to an unsaved item. Any tracking
        // conversion or serial pieces are not passed on this path.
        if (_variantSource is int sourceId && _editing.Id == 0)
        {
            Result saved = Data.SaveVariant(
                sourceId,
                _variantSourceGrouped ? null : _variantRows.Select(r => new VariantAttribute(r.Name, r.SourceValue)).ToList(),
                storageItem,
                _variantRows.Select(r => new VariantAttribute(r.Name, r.Value)).ToList());
            if (saved.Success)
            {
                // Cleared only on success, so a later save goes down the plain item paths instead
                // of making another variant.
                _variantSource = null;
            }
            if (!saved.Success)
            {
                return Result.Fail(saved.Error);
            }
            return Result.Ok();
        }
        if (IsSerial && storageItem.Id == 0)
        {
            // Opening quantity always equals the number of pieces entered; three pieces give a
            // quantity of 3.
            storageItem.OpeningStockQty = _openingPieces.Count;
            return Data.SaveItem(storageItem, _openingPieces);
        }
        if (trackingConversion is not null)
        {
            return Data.SaveItem(storageItem, trackingConversion);
        }
        if (FindingPieces && _openingPieces.Count > 0)
        {
            // A copy of the pieces list is sent together with _savedItemRevision.
            return Data.SaveItem(storageItem, new ItemPiecesFound(_openingPieces.ToList(), _savedItemRevision));
        }
        return Data.SaveItem(storageItem);
    }

    private bool IsListedChoice(string @field, string value)
    {
        // A blank value counts as listed. Otherwise the value is trimmed and compared ignoring
        // case, so " tablet " matches a listed "TABLET".
        return string.IsNullOrWhiteSpace(value) || _entryLists.For(@field).Any(x => x.Value.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    private bool IsPrimaryUnit(UnitOfMeasure u)
    {
        // With no item being edited, GetValueOrDefault gives 0. A unit whose Id is 0 then passes
        // the Id test, but HasValue is false, so the method returns false.
        int? primaryUnitId = _editing?.PrimaryUnitId;
        if (u.Id == primaryUnitId.GetValueOrDefault())
        {
            return primaryUnitId.HasValue;
        }
        return false;
    }

    private bool IsSelectedUnit(UnitOfMeasure u)
    {
        // Applies the same test as IsPrimaryUnit.
        int? primaryUnitId = _editing?.PrimaryUnitId;
        if (u.Id == primaryUnitId.GetValueOrDefault())
        {
            return primaryUnitId.HasValue;
        }
        return false;
    }

    /// <summary>
    /// One batch row entered when an item's tracking is converted. Packs and Loose are kept as
    /// separate quantities, and Expiry stays as text.
    /// </summary>
    private sealed class ConversionBatchRow
    {
        public string Number = "";
        public decimal Packs;
        public decimal Loose;
        public decimal Mrp;
        public string Expiry = "";
    }

    private sealed record CopiedPrices(
        decimal Purchase,
        decimal Mrp,
        decimal Sale,
        decimal MrpDiscount,
        decimal Wholesale,
        SalePriceMethod Method,
        string TierKey,
        int TierCount);

    /// <summary>
    /// Value is the new variant's attribute value and SourceValue is the source item's value for
    /// the same attribute. PersistItem turns each row into an attribute pair for both items.
    /// </summary>
    private sealed class VariantRow
    {
        public string Name = "";
        public string Value = "";
        public bool SourceTyped;
        public bool SourceAuto;
        public string SourceValue = "";
    }

    private enum FormMode { List, Form }

    private enum RecState { Clean, Edited }

    private enum BarcodeLinkResult
    {
        None,
        ProductCode,
        AddedPiece,
        AlreadyPiece,
        NotBarcode
    }

    private enum ItemLifecycleAction
    {
        Delete,
        Retire,
        Restore,
        KeepActive
    }
}
}
