/*
 * Builds a business type's short label, description and tip by forming a resource key from the
 * BusinessType value. Each key goes to UiLocalizer.Bilingual together with a second, fixed
 * argument.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.UI.Common;

public static class UiBusinessLabels
{
    /// <summary>
    /// The key uses the enum's name, so Grocery gives "Business_Grocery_Short".
    /// </summary>
    public static string Short(BusinessType type) => UiLocalizer.Bilingual($"Business_{type}_Short", "Business type");

    public static string Description(BusinessType type) => UiLocalizer.Bilingual($"Business_{type}_Description", "Business type");

    /// <summary>
    /// Tip keys are listed per case, so only these five types get a tip; any other value returns an
    /// empty string.
    /// </summary>
    public static string Tip(BusinessType type) => type switch
    {
        BusinessType.Kirana => UiLocalizer.Bilingual("Business_Grocery_Tip", "Item Master"),
        BusinessType.Pharmacy => UiLocalizer.Bilingual("Business_Pharma_Tip", "Item Master"),
        BusinessType.Garment => UiLocalizer.Bilingual("Business_Apparel_Tip", "Item Master"),
        BusinessType.Electronics => UiLocalizer.Bilingual("Business_Electronics_Tip", "Item Master"),
        BusinessType.Hardware => UiLocalizer.Bilingual("Business_Hardware_Tip", "Item Master"),
        _ => string.Empty
    };
}
