/*
 * Reads a reference source's pack label ("strip of 10 tablets", "10 x 10 capsules", "bottle of
 * 100 ml") into the pack it comes in, the unit it is sold by and how many of those a pack holds.
 * Whatever the label does not say stays null; the original label is always kept.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Meltedex.Billing.Services.CatalogLookup;

public static class PackConversionParser
{
    private static readonly Regex Count = new(
        @"(?:(?<pack>strip|box|bottle|pack|packet|tube|jar|sachet|carton|vial)\s+of\s+)?(?:(?<outer>\d+)\s*[x×*]\s*)?(?<n>\d+(?:\.\d+)?)\s*(?<unit>tablets?|tabs?|capsules?|caps?|ml|g|gm|gms|kg|l|ltr|pcs|pieces?)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static PackConversionSuggestion Parse(string? label)
    {
        if (string.IsNullOrWhiteSpace(label)) return new(null, null, null, label);
        var m = Count.Match(label);
        if (!m.Success) return new(null, null, null, label);

        var unit = m.Groups["unit"].Value.ToLowerInvariant();
        var saleUnit = unit switch
        {
            "tablet" or "tablets" or "tab" or "tabs" => "TAB",
            "capsule" or "capsules" or "cap" or "caps" => "CAP",
            "pcs" or "piece" or "pieces" => "PCS",
            _ => null,
        };
        var pack = m.Groups["pack"].Success ? CultureInfo.InvariantCulture.TextInfo.ToTitleCase(m.Groups["pack"].Value.ToLowerInvariant()) : null;
        // A measured quantity (100 ml, 1 kg) is what one pack holds, not a count of sale units.
        if (saleUnit is null)
            return new(pack, pack is "Bottle" ? "BTL" : null, null, label);

        var n = decimal.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture);
        var outer = m.Groups["outer"].Success ? decimal.Parse(m.Groups["outer"].Value, CultureInfo.InvariantCulture) : 1m;
        return new(pack ?? (m.Groups["outer"].Success ? "Box" : "Strip"), saleUnit, n * outer, label);
    }
}
