/*
 * Ranks catalogue product names against a typed query. BuildIndex folds each name once with
 * Normalize, and Search folds the query the same way. Each entry is then scored by Score, which
 * tries whole-name matches first and then word-by-word matching, where TokenScore allows a few
 * typos measured by DamerauLevenshtein. The overload that takes a source list rebuilds the index
 * on every call.
 */
using System.Text;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Meltedex.Billing.Services;

public static class ProductSuggestionEngine
{
    /// <summary>
    /// Ranks catalogue suggestions against the cashier's query. Exact and
    /// substring matches outrank typo-tolerant matches, and saved items are
    /// boosted above the rest.
    /// </summary>
    public static List<RankedProductSuggestion> Search(IEnumerable<ProductSuggestion> source, string query, int take = 10) =>
        Search(BuildIndex(source), query, take);

    /// <summary>
    /// Names that differ only in case collapse to one entry, and ordering by IsSaved descending
    /// keeps a saved copy over an unsaved one.
    /// </summary>
    public static ProductSuggestionIndex BuildIndex(IEnumerable<ProductSuggestion> source) => new(source
        .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
        .Select(g => g.OrderByDescending(x => x.IsSaved).First())
        .Select(x => new ProductSuggestionIndex.Entry(x, Normalize(x.Name)))
        .ToList());

    public static List<RankedProductSuggestion> Search(ProductSuggestionIndex index, string query, int take = 10)
    {
        string q = Normalize(query);
        // A query that folds to fewer than two characters, such as "a" or "!!", returns nothing.
        if (q.Length < 2) return [];
        var qTokens = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Score yields either 0 or at least 510, so the 300 floor only drops non-matches. The
        // saved bonus is added after that filter, so a saved substring match (760 + 400 = 1160)
        // outranks an unsaved exact match (1000). Ties go to the shorter name.
        return index.Entries
            .Select(x => (x.Item, Score: Score(x.Normalized, q, qTokens)))
            .Where(x => x.Score >= 300)
            .Select(x => (x.Item, Score: x.Score + (x.Item.IsSaved ? 400 : 0)))
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Item.Name.Length)
            .ThenBy(x => x.Item.Name)
            .Take(take)
            .Select(x => new RankedProductSuggestion(x.Item.Name, x.Item.IsSaved, x.Score, null))
            .ToList();
    }

    /// <summary>
    /// Folded comparison form: case-insensitive, diacritic-insensitive, and with
    /// units normalised so "Kilograms" and "kg" compare equal.
    /// </summary>
    public static string Normalize(string value)
    {
        // FormD splits accents into combining marks that the loop then drops, so "Crème" folds to
        // "creme", and any other character that is not a letter or digit becomes a space. The unit
        // replacements apply only where the spelling is not part of a longer word, longest
        // spelling first, so "milliliters" is never read as "liters".
        string folded = value.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(folded.Length);
        foreach (char c in folded)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
        }

        // Catalogues write the same size several ways — "litre", "litres", "ml",
        // "milliliter" — and it is cruel to make the cashier remember which.
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .ReplaceUnit("kilograms", "kg").ReplaceUnit("kilogram", "kg")
            .ReplaceUnit("grams", "g").ReplaceUnit("gram", "g")
            .ReplaceUnit("millilitres", "ml").ReplaceUnit("millilitre", "ml")
            .ReplaceUnit("milliliters", "ml").ReplaceUnit("milliliter", "ml")
            .ReplaceUnit("litres", "l").ReplaceUnit("litre", "l")
            .ReplaceUnit("liters", "l").ReplaceUnit("liter", "l");
    }

    private static string ReplaceUnit(this string value, string unit, string abbreviation) =>
        Regex.Replace(value, $@"(?<!\p{{L}}){unit}(?!\p{{L}})", abbreviation);

    private static int Score(string name, string query, string[] queryTokens)
    {
        // Whole-name matches score 1000, 880 or 760, all above the 420 to 720 range of the
        // word-by-word path.
        if (name == query) return 1000;
        if (name.StartsWith(query, StringComparison.Ordinal)) return 880;
        if (name.Contains(query, StringComparison.Ordinal)) return 760;

        var tokens = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Words may appear in any order and may each be slightly misspelled,
        // but every word must be answerable by some word of the item.
        int sum = 0;
        foreach (var q in queryTokens)
        {
            int best = tokens.Select(n => TokenScore(q, n)).DefaultIfEmpty(0).Max();
            if (best == 0) return 0;
            sum += best;
        }
        // Example: "choclate bar" against "dark chocolate bar" scores 150 for the typo and 300 for
        // "bar", giving 420 + 450 / 2 = 645.
        return 420 + sum / queryTokens.Length;
    }

    private static int TokenScore(string query, string name)
    {
        if (name == query) return 300;
        if (name.StartsWith(query, StringComparison.Ordinal)) return 260;
        if (name.Contains(query, StringComparison.Ordinal)) return 210;

        // Longer words tolerate more typos; words of one or two letters must
        // match exactly.
        int limit = query.Length >= 8 ? 3 : query.Length >= 5 ? 2 : query.Length >= 3 ? 1 : 0;
        if (limit == 0) return 0;
        int d = DamerauLevenshtein(query, name, limit);
        return d <= limit ? 180 - d * 30 : 0;
    }

    private static int DamerauLevenshtein(string a, string b, int limit)
    {
        // Adjacent swaps cost one, so "mlik" is 1 from "milk". Any distance beyond limit is
        // returned as limit + 1, which TokenScore rejects.
        if (Math.Abs(a.Length - b.Length) > limit) return limit + 1;
        // dp2 is the previous row, dp1 the row being filled, and dp0 the row before dp2, which the
        // swap check needs. The tuple rotation moves each finished row into dp2, and when a is
        // empty dp2 still holds 0..b.Length.
        var dp2 = Enumerable.Range(0, b.Length + 1).ToArray();
        var dp1 = new int[b.Length + 1];
        var dp0 = new int[b.Length + 1];

        for (int i = 1; i <= a.Length; i++)
        {
            dp1[0] = i;
            int rowMin = dp1[0];
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                dp1[j] = Math.Min(Math.Min(dp1[j - 1] + 1, dp2[j] + 1), dp2[j - 1] + cost);
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                    dp1[j] = Math.Min(dp1[j], dp0[j - 2] + 1);
                rowMin = Math.Min(rowMin, dp1[j]);
            }
            if (rowMin > limit) return limit + 1;
            (dp0, dp1, dp2) = (dp2, dp0, dp1);
        }
        return dp2[b.Length];
    }
}
