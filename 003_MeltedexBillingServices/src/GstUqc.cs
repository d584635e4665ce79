/*
 * The unit quantity code (UQC) the GST portal takes in the HSN summary of GSTR-1, from the unit
 * symbol an item is sold in. Services (HSN chapter 99) carry no quantity and report "NA"; a unit
 * the portal has no code for reports "OTH".
 */
namespace Meltedex.Billing.Services;

public static class GstUqc
{
    private static readonly Dictionary<string, string> BySymbol = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PCS"] = "PCS", ["PC"] = "PCS", ["PIECE"] = "PCS", ["PIECES"] = "PCS",
        ["NOS"] = "NOS", ["NO"] = "NOS", ["NUMBERS"] = "NOS",
        ["KG"] = "KGS", ["KGS"] = "KGS", ["KILOGRAM"] = "KGS", ["KILOGRAMS"] = "KGS",
        ["GM"] = "GMS", ["GMS"] = "GMS", ["G"] = "GMS", ["GRAM"] = "GMS", ["GRAMS"] = "GMS",
        ["MG"] = "OTH",
        ["QTL"] = "QTL", ["TON"] = "TON", ["TONNE"] = "TON", ["MT"] = "MTS",
        ["LTR"] = "LTR", ["L"] = "LTR", ["LITRE"] = "LTR", ["LITRES"] = "LTR",
        ["ML"] = "MLT", ["MLT"] = "MLT", ["KL"] = "KLR", ["KLR"] = "KLR",
        ["MTR"] = "MTR", ["M"] = "MTR", ["METRE"] = "MTR", ["METRES"] = "MTR",
        ["CM"] = "CMS", ["CMS"] = "CMS", ["KM"] = "KME", ["YDS"] = "YDS", ["YARD"] = "YDS",
        ["SQM"] = "SQM", ["SQF"] = "SQF", ["SQFT"] = "SQF", ["SQY"] = "SQY", ["CBM"] = "CBM", ["CCM"] = "CCM",
        ["BOX"] = "BOX", ["BTL"] = "BTL", ["BOTTLE"] = "BTL", ["PKT"] = "PAC", ["PACK"] = "PAC", ["PAC"] = "PAC",
        ["DZN"] = "DOZ", ["DOZ"] = "DOZ", ["DOZEN"] = "DOZ",
        ["TAB"] = "TBS", ["TABS"] = "TBS", ["TBS"] = "TBS", ["CAP"] = "NOS",
        ["BAG"] = "BAG", ["BAL"] = "BAL", ["BDL"] = "BDL", ["BUNDLE"] = "BDL", ["BKL"] = "BKL",
        ["BOU"] = "BOU", ["BUN"] = "BUN", ["CAN"] = "CAN", ["CTN"] = "CTN", ["CARTON"] = "CTN",
        ["DRM"] = "DRM", ["DRUM"] = "DRM", ["GGK"] = "GGK", ["GRS"] = "GRS", ["GROSS"] = "GRS", ["GYD"] = "GYD",
        ["PRS"] = "PRS", ["PAIR"] = "PRS", ["ROL"] = "ROL", ["ROLL"] = "ROL", ["SET"] = "SET",
        ["TGM"] = "TGM", ["THD"] = "THD", ["TUB"] = "TUB", ["UGS"] = "UGS", ["UNT"] = "UNT", ["UNIT"] = "UNT",
    };

    /// <summary>The UQC for a unit symbol and HSN: "NA" for a service, "OTH" for a unit with no code.</summary>
    public static string For(string? unitSymbol, string? hsn)
    {
        if ((hsn?.Trim() ?? "").StartsWith("99", StringComparison.Ordinal)) return "NA";
        var symbol = unitSymbol?.Trim().TrimEnd('.') ?? "";
        return BySymbol.TryGetValue(symbol, out var uqc) ? uqc : "OTH";
    }
}
