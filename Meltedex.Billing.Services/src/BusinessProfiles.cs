/*
 * Supplies the per-business setup data that the billing screens and the master-data seeding draw
 * on: starter category names, pharmacy dosage forms, which units each business uses and in what
 * order, and a default sale-price tax mode. Category lists feed both SeedCategories and the lookup
 * behind IsSeededCategory, so a name changed in one list changes what counts as seeded.
 * FilterUnits narrows a unit list to the business's relevant symbols and then hands the result to
 * OrderUnits for sorting. ItemDefaults turns a typed item name into suggested values by keyword
 * and regex matching, and its category strings must match the starter lists exactly.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>
/// Business-type adaptation knobs: category checklist + dosage forms + any
/// business-specific item metadata. Deployment-time customisation, no user UI.
/// </summary>
public static class BusinessProfiles
{
    /// <summary>Suggested starter categories per business type (bilingual, fast to tick off).</summary>
    public static string[] Categories(BusinessType t) => t switch
    {
        BusinessType.Kirana     => ["Atta-Rice-Dal · अनाज","Oil-Ghee · तेल-घी","Masale · मसाले","Snacks-Biscuits · नमकीन","Cold Drinks · ठंडा","Personal Care · साबुन-शैम्पू","Cleaning · सफ़ाई","Dairy · दूध-दही"],
        BusinessType.Stationery => ["Pens-Pencils · कलम","Paper-Registers · कागज़","Files-Folders · फाइल","Office Items · दफ़्तर","School Items · स्कूल","Art-Craft · कला"],
        BusinessType.Hardware   => ["Pipes-Fittings · पाइप","Paints · रंग","Tools · औज़ार","Electrical · बिजली","Fasteners · कील-पेच","Sanitary · नल-टोंटी","Locks · ताले"],
        BusinessType.Garment    => ["Men · पुरुष","Women · महिला","Kids · बच्चे","Sarees · साड़ी","Accessories · बेल्ट-टोपी","Footwear · जूते-चप्पल"],
        BusinessType.Electronics => ["Mobiles · मोबाइल","Accessories · कवर-चार्जर","Repair Parts · पार्ट्स","Audio · स्पीकर","Home Appliances · उपकरण","Batteries · बैटरी"],
        BusinessType.Pharmacy   => ["Medicines · दवाई","OTC · बिना पर्ची","Ayurvedic · आयुर्वेदिक","Surgical · सर्जिकल","Baby Care · शिशु","Personal Care · साबुन-शैम्पू","First Aid · फर्स्ट एड"],
        _ => ["General · सामान्य"]
    };

    /// <summary>
    /// Built once from every business type's list. The Append ensures the fallback name is included
    /// even if every enum value has its own list. Duplicate names shared between types, such as the
    /// Personal Care entry, collapse into one set entry. The lookup is ordinal, so it is
    /// case-sensitive.
    /// </summary>
    static readonly HashSet<string> SeededCategoryNames = Enum.GetValues<BusinessType>()
        .SelectMany(Categories).Append("General · सामान्य").ToHashSet(StringComparer.Ordinal);

    /// <summary>True for a category a business checklist would create itself —
    /// safe to clean up automatically. A user-typed name is never one of these.</summary>
    public static bool IsSeededCategory(string? name)
        => name != null && SeededCategoryNames.Contains(name.Trim());

    /// <summary>Dosage forms (only meaningful for Pharmacy).</summary>
    public static string[] DosageForms(BusinessType t) => t == BusinessType.Pharmacy
        ? ["Tablet · गोली", "Capsule · कैप्सूल", "Syrup · सिरप", "Injection · इंजेक्शन", "Cream · क्रीम",
           "Ointment · मरहम", "Drops · ड्रॉप", "Powder · पाउडर", "Inhaler · इन्हेलर", "Spray · स्प्रे",
           "Gel · जेल", "Sachet · सैशे"]
        : [];

    /// <summary>Creates the suggested categories for the business (skips existing ones).</summary>
    public static void SeedCategories(MasterDataService master, BusinessType t)
    {
        // EnsureCategory is called once per name in list order, so each run passes the full
        // starter list for the type.
        foreach (var c in Categories(t)) master.EnsureCategory(c);
    }

    /// <summary>Preferred unit order per business — listed first in the dropdown for
    /// FAST SELECTION (e.g. pharmacy leads with TAB/CAP/BTL).</summary>
    public static string[] PreferredUnits(BusinessType t) => t switch
    {
        BusinessType.Kirana   => ["KG", "GM", "LTR", "ML", "PCS", "PKT"],
        BusinessType.Pharmacy => ["TAB", "CAP", "BTL", "PCS", "BOX", "PKT"],
        _ => [],
    };

    /// <summary>Units relevant to each business type; other units are left out of its dropdown.</summary>
    public static string[] RelevantUnits(BusinessType t) => t switch
    {
        BusinessType.Kirana      => ["KG", "GM", "LTR", "ML", "PCS", "PKT", "BTL", "BOX", "DZN"],
        BusinessType.Stationery  => ["PCS", "PKT", "BOX", "DZN", "NOS"],
        BusinessType.Hardware    => ["PCS", "NOS", "KG", "GM", "MTR", "LTR", "BOX", "PKT"],
        BusinessType.Garment     => ["PCS", "MTR", "DZN", "PKT"],
        BusinessType.Electronics => ["PCS", "NOS", "BOX", "PKT"],
        BusinessType.Pharmacy    => ["TAB", "CAP", "BTL", "PCS", "BOX", "PKT"],
        _ => ["PCS", "KG", "GM", "LTR", "ML", "MTR", "BTL", "BOX", "PKT", "DZN"],
    };

    /// <summary>Unit dropdown limited to the business's relevant units, in preferred order.</summary>
    public static List<T> FilterUnits<T>(IEnumerable<T> units, BusinessType t, Func<T, string> symbol)
    {
        // Case-insensitive, so a unit stored as "kg" still passes the "KG" entry. Symbols absent
        // from the list, such as MTR for Pharmacy, are dropped.
        var allowed = RelevantUnits(t).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Filtering happens before ordering, so OrderUnits only ever sees allowed units.
        return OrderUnits(units.Where(u => allowed.Contains(symbol(u))), t, symbol);
    }

    /// <summary>Default sale-price taxability for the shop: <b>Inclusive</b> (the MRP holds the tax) for every business type.</summary>
    public static SalePriceTaxMode DefaultSalePriceTaxMode(BusinessType t) =>
        SalePriceTaxMode.Inclusive;

    /// <summary>Orders a unit list for the dropdown (does NOT exclude anything — only
    /// changes ORDER, so all standard units stay selectable). No order defined →
    /// returned as-is.</summary>
    public static List<T> OrderUnits<T>(IEnumerable<T> units, BusinessType t, Func<T, string> symbol)
    {
        // An empty preference list (every type but Kirana and Pharmacy) means no reordering.
        var pref = PreferredUnits(t);
        if (pref.Length == 0) return units.ToList();
        // Each unit is ranked by its position in the preference list, and unlisted units get
        // int.MaxValue so they sort last. The original index breaks ties, so unlisted units keep
        // their input order. For example, Pharmacy input [PCS, KG, TAB, BTL] ranks as 3, Max, 0, 2
        // and comes out TAB, BTL, PCS, KG.
        return units.Select((u, i) => (u, i))
            .OrderBy(x => { int o = Array.IndexOf(pref, symbol(x.u).ToUpperInvariant()); return o >= 0 ? o : int.MaxValue; })
            .ThenBy(x => x.i)
            .Select(x => x.u)
            .ToList();
    }

    /// <summary>A best-effort pre-fill for a NEW item name — category / unit /
    /// dosage form guessed from the text. The user can change every value in the
    /// dialog, so this is a speed aid only, never authoritative. Existing items are
    /// never re-derived — they open exactly as stored.</summary>
    public sealed record ItemEntryDefaults(
        string Category, string UnitSymbol,
        string? PackName = null, decimal UnitsPerPack = 1m,
        string? DosageForm = null);

    /// <summary>Derives sensible defaults from what the user typed. Keyword matching
    /// only — deterministic, fully offline. An empty name still yields the business
    /// type's typical defaults.</summary>
    public static ItemEntryDefaults ItemDefaults(BusinessType type, string itemName)
    {
        // A null name is treated as empty. Lower-casing lets every keyword below be written in
        // lower case.
        var name = (itemName ?? "").Trim().ToLowerInvariant();
        // Matching is by substring, so a keyword also hits inside a longer word, and the first
        // keyword group that matches decides the result.
        bool Has(params string[] words) => words.Any($" {name} ".Contains);

        // Unit: explicit weight/volume markers win, then general length/count cues,
        // then the type's most common unit.
        string Unit()
        {
            // A number followed directly or after spaces by kg/kgs, e.g. "atta 5 kg" or "sugar
            // 1.5kg", yields KG. The checks run in order, so a name carrying both a kg and an ml
            // figure resolves to KG.
            if (System.Text.RegularExpressions.Regex.IsMatch(name, @"\b\d+(?:\.\d+)?\s*(kg|kgs)\b") || Has(" kilogram"))
                return "KG";
            // "500gm" or "200 grams" yields GM. The trailing \b stops a unit word from matching as
            // the start of a longer word.
            if (System.Text.RegularExpressions.Regex.IsMatch(name, @"\b\d+(?:\.\d+)?\s*(gm|gms|gram|grams)\b"))
                return "GM";
            if (System.Text.RegularExpressions.Regex.IsMatch(name, @"\b\d+(?:\.\d+)?\s*(ltr|litre|liter|litres|liters)\b"))
                return "LTR";
            // "shampoo 180 ml" yields ML. Without a number before it, "ml" alone does not count.
            if (System.Text.RegularExpressions.Regex.IsMatch(name, @"\b\d+(?:\.\d+)?\s*(ml)\b"))
                return "ML";
            // Length cues need no number, so "wire 90 meter roll" and "cloth meter" both yield
            // MTR. Anything else falls back to PCS.
            if (Has("metre", "meter", " mtr")) return "MTR";
            return "PCS";
        }

        // The empty-name branch returns before any keyword check, giving each type its first or
        // most typical category. Pharmacy is the only type with a unit other than PCS.
        if (name.Length == 0)
            return type switch
            {
                BusinessType.Pharmacy    => new ItemEntryDefaults("Medicines · दवाई", "TAB"),
                BusinessType.Kirana      => new ItemEntryDefaults("Atta-Rice-Dal · अनाज", "PCS"),
                BusinessType.Stationery  => new ItemEntryDefaults("Pens-Pencils · कलम", "PCS"),
                BusinessType.Hardware    => new ItemEntryDefaults("Tools · औज़ार", "PCS"),
                BusinessType.Garment     => new ItemEntryDefaults("Men · पुरुष", "PCS"),
                BusinessType.Electronics => new ItemEntryDefaults("Repair Parts · पार्ट्स", "PCS"),
                _                        => new ItemEntryDefaults("General · सामान्य", "PCS"),
            };

        // The Pharmacy branch never calls Unit(), so weight or volume figures in a medicine name
        // do not change its unit.
        if (type == BusinessType.Pharmacy)
        {
            // Category checks run surgical, then baby, then ayurvedic, so "baby surgical gloves"
            // lands in Surgical.
            var cat = Has("syringe", "bandage", "gauze", "glove", "mask", "surgical")
                ? "Surgical · सर्जिकल"
                : Has("baby", "diaper", "infant")
                    ? "Baby Care · शिशु"
                    : Has("ayur", "herbal", "chyawan")
                        ? "Ayurvedic · आयुर्वेदिक"
                        : "Medicines · दवाई";
            // The form chain is ordered: syrup-type words beat drop, and so on down the chain, so
            // "cough syrup drops" becomes Syrup. If no word matches, the form stays null and the
            // dialog shows no dosage form.
            var form = Has("syrup", "suspension", "tonic", "solution") ? "Syrup · सिरप"
                : Has("drop") ? "Drops · ड्रॉप"
                : Has("injection", "vial", "ampoule") ? "Injection · इंजेक्शन"
                : Has("capsule", " cap ") ? "Capsule · कैप्सूल"
                : Has("cream", "lotion") ? "Cream · क्रीम"
                : Has("ointment") ? "Ointment · मरहम"
                : Has("gel") ? "Gel · जेल" : Has("spray") ? "Spray · स्प्रे"
                : Has("inhaler") ? "Inhaler · इन्हेलर" : Has("powder", "sachet") ? "Powder · पाउडर"
                : Has("tablet", " tab ") ? "Tablet · गोली" : null;
            // The unit defaults to TAB even when no form word matched. Cream, gel, powder and
            // similar products are sold as whole PCS, while liquids go in BTL.
            var unit = Has("tablet", " tab ") ? "TAB"
                : Has("capsule", " cap ") ? "CAP"
                : Has("syrup", "suspension", "drop", "tonic", "solution") ? "BTL"
                : Has("cream", "ointment", "gel", "lotion", "spray", "powder") ? "PCS"
                : "TAB";

            // "10 Tablets" / "Strip of 10" → pack = Strip + 10 tabs.
            // Syrup/injection / cream use whole pack units (BTL / PCS) — no Strip alternate.
            var pack = ParseMedicinePackSize(name);
            // A strip is offered only for tablets or capsules with a count above 1. For example,
            // "paracetamol 10 tablets" gives unit TAB with a pack named Strip holding 10, while
            // "syrup 100 ml" stays BTL with 1 per pack.
            var packable = pack > 1 && (unit == "TAB" || unit == "CAP");
            return packable
                ? new ItemEntryDefaults(cat, unit, "Strip", pack, form)
                : new ItemEntryDefaults(cat, unit, null, 1m, form);
        }

        // Kirana combines keyword categories with the generic Unit() detection, so "mustard oil 1
        // ltr" gives Oil-Ghee in LTR.
        if (type == BusinessType.Kirana)
        {
            // Oil and ghee are tested first, so "masala oil" goes to Oil-Ghee rather than Masale.
            // "cream" here means Personal Care, unlike in the Pharmacy branch.
            var cat = Has("oil", "ghee") ? "Oil-Ghee · तेल-घी"
                : Has("masala", "spice", "mirch", "haldi") ? "Masale · मसाले"
                : Has("snack", "namkeen", "biscuit", "chips") ? "Snacks-Biscuits · नमकीन"
                : Has("cold drink", "juice", "soda", "water") ? "Cold Drinks · ठंडा"
                : Has("soap", "shampoo", "toothpaste", "cream") ? "Personal Care · साबुन-शैम्पू"
                : Has("detergent", "cleaner", "phenyl", "dishwash") ? "Cleaning · सफ़ाई"
                : Has("milk", "curd", "paneer", "butter", "cheese") ? "Dairy · दूध-दही"
                : "Atta-Rice-Dal · अनाज";
            return new ItemEntryDefaults(cat, Unit(), null, 1m);
        }

        // Stationery always uses PCS, whatever quantity words the name holds.
        if (type == BusinessType.Stationery)
        {
            var cat = Has("paper", "register", "notebook", "ream") ? "Paper-Registers · कागज़"
                : Has("file", "folder") ? "Files-Folders · फाइल"
                : Has("paint", "brush", "craft", "colour", "color") ? "Art-Craft · कला"
                : Has("school", "geometry", "eraser", "sharpener") ? "School Items · स्कूल"
                : Has("stapler", "punch", "clip", "office") ? "Office Items · दफ़्तर"
                : "Pens-Pencils · कलम";
            return new ItemEntryDefaults(cat, "PCS");
        }

        // Hardware uses only the shared category strings from the Hardware starter list.
        if (type == BusinessType.Hardware)
        {
            var cat = Has("pipe", "fitting") ? "Pipes-Fittings · पाइप"
                : Has("paint", "primer", "thinner") ? "Paints · रंग"
                : Has("wire", "switch", "socket", "bulb", "electrical") ? "Electrical · बिजली"
                : Has("screw", "nail", "bolt", "nut", "fastener") ? "Fasteners · कील-पेच"
                : Has("tap", "faucet", "sanitary") ? "Sanitary · नल-टोंटी"
                : Has("lock", "padlock") ? "Locks · ताले"
                : "Tools · औज़ार";
            // Length and paint words override the generic detection, so "pvc pipe 2 kg" is still
            // MTR. Only names with none of these words reach Unit(), e.g. "nails 1 kg" gives KG.
            var unit = Has("wire", "cable", "pipe") ? "MTR" : Has("paint", "primer", "thinner") ? "LTR" : Unit();
            return new ItemEntryDefaults(cat, unit);
        }

        // Women's words are checked before kids', so "ladies kurti" and even "kids saree" fall
        // under Women.
        if (type == BusinessType.Garment)
        {
            var cat = Has("women", "ladies", "kurti", "saree") ? "Women · महिला"
                : Has("kid", "child", "baby") ? "Kids · बच्चे"
                : Has("shoe", "sandal", "slipper", "footwear") ? "Footwear · जूते-चप्पल"
                : Has("belt", "cap", "wallet", "accessory") ? "Accessories · बेल्ट-टोपी"
                : "Men · पुरुष";
            // Only fabric words switch to MTR for cut-length sale; ready-made items stay PCS.
            return new ItemEntryDefaults(cat, Has("fabric", "cloth", "material") ? "MTR" : "PCS");
        }

        // Electronics always returns PCS.
        if (type == BusinessType.Electronics)
        {
            // Phone words come first, so "phone charger" is filed under Mobiles rather than
            // Accessories.
            var cat = Has("mobile", "phone", "handset") ? "Mobiles · मोबाइल"
                : Has("cover", "charger", "cable", "earphone") ? "Accessories · कवर-चार्जर"
                : Has("speaker", "headphone", "audio") ? "Audio · स्पीकर"
                : Has("battery", "cell") ? "Batteries · बैटरी"
                : Has("tv", "fan", "mixer", "iron", "appliance") ? "Home Appliances · उपकरण"
                : "Repair Parts · पार्ट्स";
            return new ItemEntryDefaults(cat, "PCS");
        }

        // Any other business type gets the General category with the unit taken from the name,
        // e.g. "rope 10 meter" gives MTR.
        return new ItemEntryDefaults("General · सामान्य", Unit());
    }

    /// <summary>Pieces per pack from medicine naming (N tablets / strip of N).
    /// If no count is found this stays 1.</summary>
    private static decimal ParseMedicinePackSize(string text)
    {
        // The first pattern looks for a 1–3 digit count before a plural tablet or capsule word, as
        // in "10 tablets" or "15caps".
        var strip = System.Text.RegularExpressions.Regex.Match(
            text, @"\b(\d{1,3})\s*(tablets|tabs|capsules|caps)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // If that fails, the second pattern reads a count after "strip" or "blister", with
        // optional "of", as in "strip of 10" or "blister 6".
        if (!strip.Success)
            strip = System.Text.RegularExpressions.Regex.Match(
                text, @"\b(?:strip|blister)\s*(?:of\s*)?(\d{1,3})\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Group 1 holds at most three digits, so the result ranges from 0 to 999. With no match it
        // stays 1, and the caller then offers no strip pack.
        return strip.Success && decimal.TryParse(strip.Groups[1].Value, out var n) ? n : 1m;
    }
}
