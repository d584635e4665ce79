/*
 * Holds one catalogue item's facts and suggestions as an immutable record, whose only computed
 * member formats the pack size for display.
 */
namespace Meltedex.Billing.Services;

/// <summary>
/// What the searchable catalogue offers for one item.
///
/// PackQuantity and PackUnit are pack facts: how a box on the shelf is
/// described.
///
/// HSN, GST rate and reference MRP are suggestions only; the flags say which of
/// them still need the user's confirmation.
/// </summary>
public sealed record CatalogueSuggestion(
    string ItemId,
    string DisplayName,
    string? GenericName,
    string? Brand,
    string? Variant,
    string Category,
    string? Subcategory,
    decimal PackQuantity,
    string PackUnit,
    string SaleUnitUqc,
    string HsnCodeSuggested,
    decimal? GstRateSuggested,
    decimal? ReferenceMrp,
    string? MrpAsOf,
    bool RequiresMrpConfirmation,
    bool RequiresTaxConfirmation,
    bool RequiresLicensedData,
    string? SearchText,
    string? Notes,
    bool HsnLeadingZeroRestored = false,
    // The suggested pack name and how many units it holds.
    string? SuggestedPackName = null,
    decimal? SuggestedUnitsPerPack = null,
    bool RequiresPackConfirmation = false)
{
    /// <summary>
    /// The 0.### format drops trailing zeros and rounds to three decimals in the current culture:
    /// PackQuantity 1.50 with PackUnit kg gives "1.5 kg", and 0.12345 gives "0.123".
    /// </summary>
    public string PackDescription => $"{PackQuantity:0.###} {PackUnit}";

    /// <summary>No suggestion: the value a form holds until the catalogue offers one.</summary>
    public static CatalogueSuggestion None { get; } = new("", "", null, null, null, "", null, 0m, "", "", "", null, null,
        null, false, false, false, null, null);
}
