/*
 * Turns a free-text stock correction request into a catalogue item and then a batch. Subject first
 * decides whether the text asks to change stock at all and strips filler words; Match returns
 * NotApplicable when that leaves nothing. Otherwise whole-phrase hits of a name, code or barcode
 * in the normalised question win, and only when there are none are subject tokens scored against
 * reference tokens by spelling closeness. StockGuideBatchMatcher follows the same order over an
 * already chosen item's batches and reuses Normalize and ApproximateReferenceScore. Approximate
 * hits never return Ready; at most eight are offered for confirmation.
 */
using System.Text.RegularExpressions;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;

/// <summary>
/// Service-layer item selection for the Ask Assistant. It links a stock request to a
/// specific catalog item and keeps AI-suggested item ids away from a different catalog.
/// </summary>
public static class StockGuideItemMatcher
{
    /// <summary>
    /// Anything outside lowercase ASCII letters and digits becomes one space, so "Verka-Milk/500ml"
    /// normalises to "verka milk 500ml"; non-Latin letters are dropped as well.
    /// </summary>
    static readonly Regex NonWord = new("[^a-z0-9]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Subject removes these words, and SafeReference rejects a reference made only of them;
    /// "batch" and "lot" are included so they never become part of an item subject.
    /// </summary>
    static readonly HashSet<string> Noise = new(StringComparer.Ordinal)
    {
        "a", "an", "the", "my", "please", "how", "do", "i", "can", "want", "need", "to",
        "for", "of", "in", "on", "item", "product", "maal", "ka", "ki", "ke", "ko", "hai",
        "karna", "karni", "karo", "kare", "stock", "inventory", "quantity", "qty", "balance",
        "update", "change", "correct", "correction", "fix", "reconcile", "count", "counting",
        "adjust", "adjustment", "set", "edit", "modify", "increase", "decrease", "reduce", "badal",
        "badlo", "badalna", "badhao", "badhana", "ghatao", "ghatana", "milao", "sahi", "thik",
        "theek", "ginti", "physical", "opening", "batch", "lot"
    };
    /// <summary>
    /// Any of these, or "new" together with "item" or "product", makes Subject return an empty
    /// string, so creation requests are not handled here.
    /// </summary>
    static readonly HashSet<string> CreationWords = new(StringComparer.Ordinal) { "add", "create", "naya", "banao", "banana" };
    /// <summary>
    /// A question needs one StockWords token and one ChangeWords token to count as a correction;
    /// every word in both sets is also in Noise, so none reaches the subject.
    /// </summary>
    static readonly HashSet<string> StockWords = new(StringComparer.Ordinal) { "stock", "inventory", "quantity", "qty" };
    static readonly HashSet<string> ChangeWords = new(StringComparer.Ordinal)
    {
        "update", "change", "correct", "fix", "reconcile", "count", "counting", "adjust",
        "set", "edit", "modify", "increase", "decrease", "reduce", "badal", "badlo", "badalna",
        "badhao", "badhana", "ghatao", "ghatana", "milao", "sahi", "thik", "theek", "ginti"
    };

    /// <summary>
    /// "verka milk batch B12 ka stock update karo" gives "verka milk", because "b12" follows a
    /// marker that comes after real content; "batch b12 verka stock fix" keeps "b12" and gives "b12
    /// verka".
    /// </summary>
    public static string Subject(string question)
    {
        var words = Tokens(question);
        var creating = words.Any(CreationWords.Contains)
            || words.Contains("new", StringComparer.Ordinal) && words.Any(t => t is "item" or "product");
        if (!words.Any(StockWords.Contains) || !words.Any(ChangeWords.Contains) || creating)
            return "";
        var batchReferenceTokens = new HashSet<int>();
        // Stops one short of the end, since a trailing marker has no following token to exclude.
        for (var i = 0; i < words.Length - 1; i++)
        {
            if (words[i] is not ("batch" or "lot"))
                continue;

            // Only a marker that comes after a non-noise word drops its next token; a leading
            // "batch X" leaves X in the subject.
            if (words.Take(i).Any(token => !Noise.Contains(token)))
                batchReferenceTokens.Add(i + 1);
        }

        // The index here is the token position, the same one recorded in batchReferenceTokens.
        return string.Join(' ', words.Where((t, i) => !Noise.Contains(t) && !batchReferenceTokens.Contains(i)));
    }

    public static StockGuideMatch Match(string question, IReadOnlyList<StockCountCatalogItem> catalog)
    {
        // Exact matching searches the whole normalised question, not the subject, so references
        // containing noise words can still match as phrases.
        var normalised = Normalize(question);
        var subject = Subject(question);
        if (subject.Length == 0)
            return new(StockGuideMatchStatus.NotApplicable, "");

        // Padding with spaces turns Contains into a whole-token test: "milk" is found in " verka
        // milk " but "ilk" is not, and multi-word names must appear contiguously.
        var padded = " " + normalised + " ";
        // An item scores the length of its longest reference found in the question, so if both
        // "amul" and "amul gold" appear, "Amul Gold" (9) beats "Amul" (4).
        var exact = catalog
            .Select(item => (Item: item, Score: References(item)
                .Select(Normalize)
                .Where(r => SafeReference(r) && padded.Contains(" " + r + " ", StringComparison.Ordinal))
                .Select(r => r.Length)
                .DefaultIfEmpty(0)
                .Max()))
            .Where(x => x.Score > 0)
            .ToList();
        if (exact.Count > 0)
        {
            var best = exact.Max(x => x.Score);
            var matches = exact.Where(x => x.Score == best).Select(x => Choice(x.Item)).ToList();
            // Items tied at the best length are all returned for confirmation rather than picked
            // arbitrarily.
            return matches.Count == 1
                ? new(StockGuideMatchStatus.Ready, subject, Choices: matches)
                : new(StockGuideMatchStatus.ConfirmItem, subject, Choices: matches);
        }

        // Distinct stops a repeated word from claiming two reference tokens.
        var wanted = Tokens(subject).Distinct(StringComparer.Ordinal).ToArray();
        // Each item keeps only its best-scoring reference; results are ranked by score, then by
        // name ignoring case, and capped at eight.
        var approximate = catalog
            .Select(item => (Item: item, Score: References(item)
                .Select(reference =>
                {
                    var tokens = Tokens(reference);
                    return ApproximateReferenceScore(wanted, tokens);
                })
                .DefaultIfEmpty(0)
                .Max()))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Item.Name, StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .Select(x => Choice(x.Item))
            .ToList();
        return approximate.Count == 0
            ? new(StockGuideMatchStatus.ItemNotFound, subject)
            : new(StockGuideMatchStatus.ConfirmItem, subject, Choices: approximate);
    }

    /// <summary>
    /// Lowercasing happens before the regex so capitals survive; the result has single spaces and
    /// no ends to trim, and punctuation-only input yields "". The value must not be null.
    /// </summary>
    internal static string Normalize(string value) => NonWord.Replace(value.ToLowerInvariant(), " ").Trim();

    /// <summary>
    /// Returns 0 unless every wanted token claims its own reference token; wanted ["verka","milk"]
    /// against ["verka","milk","500ml"] scores 1005 + 1004 = 2009, giving 200900 + 3 = 200903.
    /// </summary>
    internal static int ApproximateReferenceScore(IReadOnlyList<string> wanted, IReadOnlyList<string> referenceTokens)
    {
        if (wanted.Count == 0 || referenceTokens.Count == 0)
            return 0;

        // Use each typed token once. This supports spelling, punctuation and spacing
        // differences without awarding points merely because two references both contain
        // a narrow digit such as "2" or "13".
        var candidates = referenceTokens.Select((token, index) => (Token: token, Index: index)).ToList();
        var score = 0;
        foreach (var token in wanted.OrderByDescending(x => x.Length))
        {
            // Ties keep the earliest reference token because the sort is stable.
            var best = candidates
                .Select(x => new { index = x.Index, Score = TokenScore(token, x.Token) })
                .OrderByDescending(x => x.Score)
                .FirstOrDefault();
            if (best is null || best.Score == 0)
                return 0;
            score += best.Score;
            // Removing the claimed token means a reference with fewer tokens than the wanted list
            // always ends with no candidate and scores 0.
            candidates.RemoveAll(x => x.Index == best.index);
        }

        // Prefer a shorter reference when several references match equally well.
        return score * 100 + referenceTokens.Count;
    }

    /// <summary>
    /// Tiers rank an exact match (1000+) over a prefix (600+) over an edit within tolerance (about
    /// 400) over an adjacent swap (380+).
    /// </summary>
    static int TokenScore(string wanted, string candidate)
    {
        if (wanted == candidate)
            return 1000 + wanted.Length;

        // Never fuzzy-match a short reference or a plain code in the middle of the typed
        // sentence. RM, VIN and 2 are too ambiguous when they can appear as prefixes.
        if (wanted.Length <= 3 || candidate.Length <= 3
            || wanted.All(char.IsDigit) || candidate.All(char.IsDigit))
            return 0;

        // shared is the shorter length; "amul" against "amull" is a prefix with shared 4, scoring
        // 604.
        var shared = Math.Min(wanted.Length, candidate.Length);
        if (shared >= 4 && (wanted.StartsWith(candidate, StringComparison.Ordinal)
            || candidate.StartsWith(wanted, StringComparison.Ordinal)))
            return 600 + shared;

        // Up to two edits are allowed once either word reaches eight characters, otherwise one.
        var maximum = Math.Max(wanted.Length, candidate.Length) >= 8 ? 2 : 1;
        var distance = EditDistance(wanted, candidate, maximum);
        // "parle" against "parla" has distance 1 and shared 5, scoring 400 + 5 - 10 = 395.
        if (distance <= maximum)
            return 400 + shared - distance * 10;

        // A transposition is one swap, not two independent letter substitutions. For
        // example, "verk" should match "verka" before broader reference-token totals.
        return IsAdjacentTransposition(wanted, candidate) ? 380 + shared : 0;
    }

    /// <summary>
    /// True only for equal-length words of four or more that differ in exactly two neighbouring,
    /// swapped letters: "mikl" and "milk" differ at positions 2 and 3, so TokenScore gives 384
    /// after edit distance 2 exceeded the limit of 1.
    /// </summary>
    static bool IsAdjacentTransposition(string left, string right)
    {
        if (left.Length != right.Length || left.Length < 4)
            return false;

        var mismatches = Enumerable.Range(0, left.Length)
            .Where(i => left[i] != right[i])
            .ToArray();
        return mismatches.Length == 2
            && mismatches[1] == mismatches[0] + 1
            && left[mismatches[0]] == right[mismatches[1]]
            && left[mismatches[1]] == right[mismatches[0]];
    }

    /// <summary>
    /// Levenshtein distance computed two rows at a time; any result above limit is reported as
    /// limit + 1.
    /// </summary>
    static int EditDistance(string left, string right, int limit)
    {
        // The length difference is a lower bound on the distance, so the table is skipped when it
        // already exceeds the limit.
        if (Math.Abs(left.Length - right.Length) > limit)
            return limit + 1;

        var previous = Enumerable.Range(0, right.Length + 1).ToArray();
        for (var r = 1; r <= left.Length; r++)
        {
            var current = new int[right.Length + 1];
            current[0] = r;
            var row = current[0];
            for (var c = 1; c <= right.Length; c++)
            {
                current[c] = Math.Min(
                    Math.Min(current[c - 1] + 1, previous[c] + 1),
                    previous[c - 1] + (left[r - 1] == right[c - 1] ? 0 : 1));
                row = Math.Min(row, current[c]);
            }
            // If an entire row has already exceeded the limit, the final distance cannot recover.
            if (row > limit)
                return limit + 1;
            previous = current;
        }
        return previous[^1];
    }

    /// <summary>
    /// "2" and "123" are rejected, while "8901", "vin" and "wpl 2" pass; a name such as "Stock" is
    /// rejected because its only token is noise.
    /// </summary>
    static bool SafeReference(string normalised)
    {
        if (normalised.Length < 2) return false;
        // A bare digit is too ambiguous for a policy answer. "VIN", "WPL 2" and longer
        // stable references remain actionable; a lone "2" must not select an item.
        if (normalised.All(char.IsDigit) && normalised.Length < 4)
            return false;

        var words = Tokens(normalised);
        return words.Any(t => !Noise.Contains(t));
    }

    static string[] Tokens(string value)
        => Normalize(value).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Code is yielded every time; barcode only when it has visible characters.
    /// </summary>
    static IEnumerable<string> References(StockCountCatalogItem item)
    {
        yield return item.Name;
        yield return item.Code;
        if (!string.IsNullOrWhiteSpace(item.Barcode)) yield return item.Barcode;
    }

    static StockGuideItemChoice Choice(StockCountCatalogItem item) => new(item.Id, item.Code, item.Name);
}

/// <summary>
/// RequestedBatch holds the number or hint text the result is based on, empty when the question
/// gave none.
/// </summary>
internal sealed record StockGuideBatchMatch(
    StockGuideMatchStatus Status,
    string RequestedBatch,
    IReadOnlyList<StockGuideBatchChoice> Choices);

/// <summary>
/// Links a typed stock count to one concrete batch of an already selected item. The
/// service still validates both the item-batch pair and the current on-hand quantity.
/// </summary>
internal static class StockGuideBatchMatcher
{
    static readonly string[] Markers = ["batch", "lot"];

    public static StockGuideBatchMatch Match(
        string question,
        IReadOnlyList<StockCountBatchChoice> batches)
    {
        // An item with no batches cannot be resolved regardless of the text.
        if (batches.Count == 0)
            return new(StockGuideMatchStatus.BatchNotFound, "", []);

        var normalised = StockGuideItemMatcher.Normalize(question);
        var padded = " " + normalised + " ";
        var exact = batches
            .Where(batch =>
            {
                // A batch "12" matches "lot 12" but not "qty 12", while "B" or "A12" match
                // wherever they appear as whole tokens.
                var reference = StockGuideItemMatcher.Normalize(batch.Number);
                if (reference.Length == 0)
                    return false;
                if (!padded.Contains(" " + reference + " ", StringComparison.Ordinal))
                    return false;

                // A one-character batch such as "B" is too easy to find in ordinary
                // prose. Short numeric references need an explicit marker; other short
                // letters remain exactly matchable.
                return reference.Length >= 4
                    || reference.Any(char.IsLetter)
                    || Markers.Any(marker => padded.Contains($" {marker} {reference} ", StringComparison.Ordinal));
            })
            .Select(Choice)
            .ToList();
        // With several exact hits, RequestedBatch reports only the first hit's number.
        if (exact.Count == 1)
            return new(StockGuideMatchStatus.Ready, exact[0].Number, exact);
        if (exact.Count > 1)
            return new(StockGuideMatchStatus.ConfirmBatch, exact[0].Number, exact);

        var explicitBatch = Markers.Any(marker => padded.Contains(" " + marker + " ", StringComparison.Ordinal));
        // The only batch is chosen automatically unless the question names a batch explicitly and
        // that name failed to match.
        if (batches.Count == 1 && !explicitBatch)
            return new(StockGuideMatchStatus.Ready, batches[0].Number, [Choice(batches[0])]);

        var hint = BatchHint(normalised);
        if (hint.Length > 0)
        {
            var wanted = hint.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var approximate = batches
                .Select(batch => (Batch: batch, Score: StockGuideItemMatcher.ApproximateReferenceScore(
                    wanted,
                    StockGuideItemMatcher.Normalize(batch.Number).Split(' ', StringSplitOptions.RemoveEmptyEntries))))
                .Where(x => x.Score > 0)
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.Batch.Number, StringComparer.OrdinalIgnoreCase)
                .Take(8)
                .Select(x => Choice(x.Batch))
                .ToList();
            // "batch b13" when the only batch is "B12" gives BatchNotFound, because TokenScore
            // ignores tokens of three characters or fewer.
            return approximate.Count == 0
                ? new(StockGuideMatchStatus.BatchNotFound, hint, [])
                : new(StockGuideMatchStatus.ConfirmBatch, hint, approximate);
        }

        // Without a hint, the first eight batches are offered in their given order.
        return new(StockGuideMatchStatus.ConfirmBatch, "", batches.Take(8).Select(Choice).ToList());
    }

    /// <summary>
    /// Number "B-12" becomes "b 12|" followed by the expiry as yyyyMMdd, so equal numbers with
    /// different expiries get different keys.
    /// </summary>
    public static string Key(StockCountBatchChoice batch)
        => $"{StockGuideItemMatcher.Normalize(batch.Number)}|{batch.ExpiryDate:yyyyMMdd}";

    /// <summary>
    /// "lot ab 12 stock update" gives "ab 12": at most three words after the first marker, cut at
    /// the first stock or change word.
    /// </summary>
    static string BatchHint(string text)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var marker = Array.FindIndex(words, token => Markers.Contains(token, StringComparer.Ordinal));
        return marker < 0 || marker == words.Length - 1
            ? ""
            : string.Join(' ', words.Skip(marker + 1).Take(3).TakeWhile(token =>
                token is not ("stock" or "inventory" or "quantity" or "qty" or "balance" or "update" or "change" or "correct"
                    or "correction" or "fix" or "reconcile" or "count" or "counting" or "adjust" or "adjustment" or "set"
                    or "edit" or "modify" or "increase" or "decrease" or "reduce" or "badal" or "badlo" or "badalna"
                    or "badhao" or "badhana" or "ghatao" or "ghatana" or "milao" or "sahi" or "thik" or "theek" or "ginti"
                    or "ka" or "ki" or "ke" or "ko" or "hai" or "karna" or "karni" or "karo" or "kare" or "please")));
    }

    /// <summary>
    /// Each choice carries the key alongside the number, expiry and quantity it was built from.
    /// </summary>
    static StockGuideBatchChoice Choice(StockCountBatchChoice batch)
        => new(Key(batch), batch.Number, batch.ExpiryDate, batch.Quantity);
}
