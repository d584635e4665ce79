/*
 * The details that set one variant of a product apart from its siblings (Size = "L", Colour =
 * "Red", Strength = "650 mg"): how they are stored on the item as text, checked, compared, shown,
 * and how a variant's bill name is made from the family's base name. Stored text is a JSON list
 * of name and value pairs in the order they were entered; Key is the order- and case-blind form
 * two variants are compared by, so "Size L, Colour Red" and "colour red, size l" are one variant.
 * The bill name carries the values after the base name ("Shirt Red L"), which is also where
 * ValueFromName looks for the existing item's value of a detail.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Meltedex.Billing.Services;

public static class ItemVariants
{
    /// <summary>At most this many details tell one variant apart (the form offers five rows).</summary>
    public const int MaxDetails = 5;
    public const int MaxNameLength = 30;
    public const int MaxValueLength = 40;

    private static readonly JsonSerializerOptions Json = new()
    {
        // Hindi names and values are kept as they are, so the text stays within the column.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>The detail names the form offers in its list; any other name may be typed.</summary>
    public static IReadOnlyList<string> SuggestedNames { get; } =
        ["Size", "Colour", "Strength", "Weight", "Pack size", "Flavour", "Model", "Storage", "Material"];

    // Common values per detail name, offered as chips under a row.
    private static readonly Dictionary<string, string[]> CommonValues = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Size"] = ["XS", "S", "M", "L", "XL", "XXL", "3XL"],
        ["Colour"] = ["Black", "White", "Red", "Blue", "Green", "Yellow", "Pink", "Grey", "Brown"],
        ["Strength"] = ["250 mg", "500 mg", "650 mg", "1 g", "5 ml", "10 ml"],
        ["Weight"] = ["100 g", "250 g", "500 g", "1 kg", "2 kg", "5 kg"],
        ["Pack size"] = ["1", "2", "6", "10", "12", "24"],
        ["Storage"] = ["32 GB", "64 GB", "128 GB", "256 GB", "512 GB", "1 TB"],
    };

    private static readonly string[] Colours =
    [
        "Black", "White", "Red", "Blue", "Green", "Yellow", "Pink", "Grey", "Gray", "Brown", "Orange",
        "Purple", "Violet", "Maroon", "Navy", "Beige", "Cream", "Silver", "Gold", "Golden", "Sky Blue",
        "Dark Blue", "Light Blue", "Dark Green", "Olive", "Peach", "Magenta", "Multicolour"
    ];

    private static readonly Regex SizeToken = new(@"^(XXS|XS|S|M|L|XL|XXL|XXXL|[2-6]XL|FREE SIZE|\d{1,3})$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Measure = new(
        @"(\d+(?:\.\d+)?)\s*(mcg|mg|gm|gms|g|kg|ml|ltr|litre|liter|l|iu|%|gb|tb|mah|w|inch|in|cm|mm|m)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The stored details, in the order entered; empty for an item that has none.</summary>
    public static IReadOnlyList<VariantAttribute> Parse(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<VariantAttribute>>(stored, Json)?
                .Where(a => a != null && a.Name != null && a.Value != null).ToList() ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// The text stored on the item: trimmed details in their order, or null for none. The same
    /// details always give the same text.
    /// </summary>
    public static string? Serialize(IEnumerable<VariantAttribute>? attributes)
    {
        var clean = Clean(attributes);
        return clean.Count == 0 ? null : JsonSerializer.Serialize(clean, Json);
    }

    /// <summary>
    /// The form two variants are compared by: names and values trimmed, inner spaces collapsed,
    /// lower-cased, and sorted by name. Empty for no details.
    /// </summary>
    public static string Key(IEnumerable<VariantAttribute>? attributes) =>
        string.Join("\n", Clean(attributes)
            .Select(a => Fold(a.Name) + "=" + Fold(a.Value))
            .OrderBy(x => x, StringComparer.Ordinal));

    /// <summary>Why these details cannot tell a variant apart, or null when they can.</summary>
    public static string? Problem(IEnumerable<VariantAttribute>? attributes)
    {
        // Rows left wholly blank are not details, as in Serialize.
        var list = (attributes ?? []).Where(a => a != null && !(string.IsNullOrWhiteSpace(a.Name) && string.IsNullOrWhiteSpace(a.Value))).ToList();
        if (list.Count == 0)
            return "Say what is different, for example Size or Colour, and its value.";
        if (list.Count > MaxDetails)
            return $"Use at most {MaxDetails} details to tell variants apart.";
        foreach (var a in list)
        {
            var name = a.Name?.Trim() ?? "";
            var value = a.Value?.Trim() ?? "";
            if (name.Length == 0) return "Give each detail a name, for example Size or Colour.";
            if (name.Length > MaxNameLength) return $"Keep the detail name \"{name}\" within {MaxNameLength} characters.";
            if (value.Length == 0) return $"Fill in the {name}.";
            if (value.Length > MaxValueLength) return $"Keep the {name} within {MaxValueLength} characters.";
        }
        var twice = list.GroupBy(a => Fold(a.Name)).FirstOrDefault(g => g.Count() > 1);
        return twice != null ? $"{twice.First().Name.Trim()} is entered twice." : null;
    }

    /// <summary>"Size L · Colour Red"; empty for no details.</summary>
    public static string Describe(IEnumerable<VariantAttribute>? attributes) =>
        string.Join(" · ", Clean(attributes).Select(a => $"{a.Name} {a.Value}"));

    /// <summary>
    /// The item's name without the detail values at its end: "Shirt Red L" with Colour Red and
    /// Size L gives "Shirt".
    /// </summary>
    public static string BaseName(string? itemName, IEnumerable<VariantAttribute>? attributes) =>
        WithoutTrailingValue(itemName, Clean(attributes).Select(a => a.Value));

    /// <summary>
    /// Takes the given values off the end of the name, in any order, with the spaces, slashes,
    /// dashes and commas between them. A name that is only values is kept whole.
    /// </summary>
    public static string WithoutTrailingValue(string? name, IEnumerable<string?>? values)
    {
        var text = (name ?? "").Trim();
        var candidates = (values ?? []).Select(v => v?.Trim() ?? "").Where(v => v.Length > 0)
            .OrderByDescending(v => v.Length).ToList();
        var stripped = true;
        while (stripped && candidates.Count > 0)
        {
            stripped = false;
            foreach (var value in candidates)
            {
                if (!text.EndsWith(value, StringComparison.OrdinalIgnoreCase)) continue;
                var rest = text[..^value.Length];
                // Only a whole word at the end counts: "Pants XL" loses "XL", "Dal" keeps its "l".
                if (rest.Length > 0 && char.IsLetterOrDigit(rest[^1]) && char.IsLetterOrDigit(value[0])) continue;
                rest = rest.TrimEnd(' ', '/', '-', ',', '|', '·');
                if (rest.Length == 0) continue;
                text = rest;
                candidates.Remove(value);
                stripped = true;
                break;
            }
        }
        return text;
    }

    /// <summary>The bill name of a variant: the base name followed by its detail values.</summary>
    public static string NameFor(string? baseName, IEnumerable<VariantAttribute>? attributes)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(baseName)) parts.Add(baseName.Trim());
        parts.AddRange((attributes ?? []).Select(a => a?.Value?.Trim() ?? "").Where(v => v.Length > 0));
        return string.Join(" ", parts);
    }

    /// <summary>
    /// The value an item's name already carries for a detail, read from the end of the name:
    /// "Paracetamol 500 mg" gives "500 mg" for Strength, "T-Shirt Blue XL" gives "XL" for Size
    /// and "Blue" for Colour. Null when the name holds none.
    /// </summary>
    public static string? ValueFromName(string? itemName, string? detailName)
    {
        var name = (itemName ?? "").Trim();
        var detail = Fold(detailName ?? "");
        if (name.Length == 0 || detail.Length == 0) return null;
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (detail)
        {
            case "size":
                return words.Length > 1 && SizeToken.IsMatch(words[^1]) ? words[^1].ToUpperInvariant() : null;
            case "colour":
            case "color":
            case "shade":
                return Colours.OrderByDescending(c => c.Length)
                    .FirstOrDefault(c => Regex.IsMatch(name, $@"(^|\W){Regex.Escape(c)}(\W|$)", RegexOptions.IgnoreCase))
                    is { } colour && !name.Equals(colour, StringComparison.OrdinalIgnoreCase) ? colour : null;
            case "strength":
            case "weight":
            case "pack size":
            case "volume":
            case "storage":
            case "capacity":
                var matches = Measure.Matches(name);
                return matches.Count > 0 && matches[^1].Index > 0 ? matches[^1].Value.Trim() : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Values to offer for a detail name: the common ones for that name, then the family's own,
    /// without those the family already uses for it.
    /// </summary>
    public static IReadOnlyList<string> SuggestedValues(string? detailName, IEnumerable<VariantAttribute>? known)
    {
        var name = Fold(detailName ?? "");
        if (name.Length == 0) return [];
        var used = (known ?? []).Where(a => a != null && Fold(a.Name) == name)
            .Select(a => Fold(a.Value)).ToHashSet(StringComparer.Ordinal);
        var common = CommonValues.TryGetValue(name, out var list) ? list
            : name == "color" ? CommonValues["Colour"] : [];
        return common.Where(v => !used.Contains(Fold(v))).ToList();
    }

    private static List<VariantAttribute> Clean(IEnumerable<VariantAttribute>? attributes) =>
        (attributes ?? []).Where(a => a != null)
            .Select(a => new VariantAttribute(a.Name?.Trim() ?? "", a.Value?.Trim() ?? ""))
            .Where(a => a.Name.Length > 0 || a.Value.Length > 0)
            .ToList();

    private static string Fold(string? text) =>
        Regex.Replace((text ?? "").Trim(), @"\s+", " ").ToLowerInvariant();
}
