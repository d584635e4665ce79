/*
 * The unit quantity code (UQC) a GST return's HSN summary carries for a line: NA for services
 * (SAC codes, HSN chapter 99), the unit's own symbol when it already is a GSTN code, the code
 * for a shop's usual short form, and OTH for anything else.
 */
namespace Meltedex.Billing.Services;

public static class GstUqc
{
    /// <summary>The codes the GSTN accepts in an HSN summary row.</summary>
    private static readonly HashSet<string> Codes = new(StringComparer.OrdinalIgnoreCase)
    {
        "BAG", "BAL", "BDL", "BKL", "BOU", "BOX", "BTL", "BUN", "CAN", "CBM", "CCM", "CMS", "CTN",
        "DOZ", "DRM", "GGK", "GMS", "GRS", "GYD", "KGS", "KLR", "KME", "LTR", "MLT", "MTR", "MTS",
        "NOS", "OTH", "PAC", "PCS", "PRS", "QTL", "ROL", "SET", "SQF", "SQM", "SQY", "TBS", "TGM",
        "THD", "TON", "TUB", "UGS", "UNT", "YDS",
    };

    /// <summary>Short forms the shop's units use, with the code each stands for.</summary>
    private static readonly Dictionary<string, string> ShortForms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["KG"] = "KGS", ["GM"] = "GMS", ["GRM"] = "GMS", ["L"] = "LTR", ["ML"] = "MLT", ["M"] = "MTR",
        ["CM"] = "CMS", ["DZN"] = "DOZ", ["PKT"] = "PAC", ["PAIR"] = "PRS", ["ROLL"] = "ROL",
    };

    /// <summary>
    /// The code for a line with unit symbol <paramref name="unit"/> and HSN/SAC
    /// <paramref name="hsn"/>. For example "KG" on HSN 1006 gives KGS, any unit on SAC 998314
    /// gives NA, and an unknown or missing unit on goods gives OTH.
    /// </summary>
    public static string For(string? unit, string hsn)
    {
        if (hsn.Trim().StartsWith("99", StringComparison.Ordinal)) return "NA";
        var symbol = unit?.Trim() ?? "";
        if (Codes.Contains(symbol)) return symbol.ToUpperInvariant();
        return ShortForms.TryGetValue(symbol, out var code) ? code : "OTH";
    }
}
