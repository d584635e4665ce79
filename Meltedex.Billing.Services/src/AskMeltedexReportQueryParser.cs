/*
 * Maps a free-text question to one report intent, or to a rejection or clarification status, using
 * only fixed phrase tables and no stored state between calls. Parse first normalises the text to
 * lowercase ASCII words, then checks the outstanding-direction word lists before any phrase
 * scoring. Next it scores every intent's phrases against the same normalised text and requires
 * exactly one winning intent. How-to wording is then rejected. Only after that are the date range,
 * top-N and day window read from the text.
 */
using System.Text.RegularExpressions;

namespace Meltedex.Billing.Services;

/// <summary>
/// Deterministic parser that maps a reporting question to a single report query.
/// </summary>
public static class AskMeltedexReportQueryParser
{
    /// <summary>
    /// Returns status "ok" with a query, "clarify_outstanding_direction", or
    /// "unsupported_question"; todayOverride pins the date used for relative ranges.
    /// </summary>
    public static AskMeltedexReportParseResult Parse(string? question, DateTime? todayOverride = null)
    {
        // Devanagari is rejected up front because Normalize would strip every non a-z0-9 character
        // and leave nothing to match.
        if (string.IsNullOrWhiteSpace(question) || AskMeltedexRouter.ContainsDevanagari(question))
            return new AskMeltedexReportParseResult("unsupported_question", null);
        var text = Normalize(question);
        // Covers input made only of punctuation or symbols, which normalises to an empty string.
        if (text.Length == 0) return new AskMeltedexReportParseResult("unsupported_question", null);
        var tokens = Tokens(text);
        // Direction checks use whole tokens, so "kitna baki hai" has a generic word and no
        // direction, and asks which side owes.
        var genericOutstanding = GenericOutstanding.Any(tokens.Contains);
        var customerDirection = CustomerDirection.Any(tokens.Contains);
        var supplierDirection = SupplierDirection.Any(tokens.Contains);
        if (genericOutstanding && !customerDirection && !supplierDirection)
            return new AskMeltedexReportParseResult("clarify_outstanding_direction", null);
        // Only the all-three mix is rejected here; customer plus supplier words without a generic
        // word still go on to scoring.
        if (customerDirection && supplierDirection && genericOutstanding)
            return new AskMeltedexReportParseResult("unsupported_question", null);
        // Each intent takes its best phrase score, and intents with no matching phrase drop out.
        var scored = Definitions.Select(d =>
            new { d.Intent, Score = d.Phrases.Select(p => MatchScore(text, tokens, p)).DefaultIfEmpty(0).Max() })
            .Where(x => x.Score > 0).ToList();
        if (scored.Count == 0) return new AskMeltedexReportParseResult("unsupported_question", null);
        // Scores of 1 come only from the weak single-word phrases. In "gst payable", GstSummary
        // scores 10211 and SupplierOutstanding scores 1, so only GstSummary is kept.
        var strong = scored.Where(x => x.Score > 1)
            .Select(x => x.Intent).Distinct().ToList();
        var resolved = strong.Count > 0
            ? strong
            : scored.Select(x => x.Intent).Distinct().ToList();
        // A tie between strong intents is rejected; for example "sales and purchase total" matches
        // both sales and purchase phrases.
        if (resolved.Count != 1) return new AskMeltedexReportParseResult("unsupported_question", null);
        // How-to questions are turned away even when a report phrase matched.
        if (Regex.IsMatch(" " + text + " ",
            @"\b(how to|how do i|how can i|where do i|where can i|kaise|kese|kahan se)\b",
            RegexOptions.CultureInvariant)) return new AskMeltedexReportParseResult("unsupported_question", null);
        var today = (todayOverride ?? DateTime.Today).Date;
        var (fromDate, toDate) = DateRange(text, today);
        // With no "top N" the value is 10, and a found number is clamped, so "top 200" gives 50.
        // The day window defaults to 30 and is clamped to 1..365.
        var topN = NumberAfter(text, @"\btop\s+(\d{1,3})\b", 10, 1, 50);
        var days = NumberAfter(text, @"\bnext\s+(\d{1,3})\s+days?\b", 30, 1, 365);
        return new AskMeltedexReportParseResult("ok",
            new AskDalrovioQuery(resolved[0], fromDate, toDate, topN, days));
    }
    private static (DateTime?, DateTime?) DateRange(string text, DateTime today)
    {
        // Checks run in this order and the first hit wins, so "today and last month" gives today.
        if (HasPhrase(text, "yesterday") || HasPhrase(text, "kal")) return (today.AddDays(-1), today.AddDays(-1));
        if (HasPhrase(text, "today") || HasPhrase(text, "aaj") || HasPhrase(text, "aj")) return (today, today);
        if (HasPhrase(text, "last week") || HasPhrase(text, "pichle hafte") || HasPhrase(text, "pichhle hafte"))
        {
            // Weeks start on Monday.
            var thisMonday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            return (thisMonday.AddDays(-7), thisMonday.AddDays(-1));
        }
        if (HasPhrase(text, "this week") || HasPhrase(text, "is hafte") || HasPhrase(text, "iss hafte"))
            return (today.AddDays(-(((int)today.DayOfWeek + 6) % 7)), today);
        if (HasPhrase(text, "last month") || HasPhrase(text, "last mnth") || HasPhrase(text, "pichle mahine")
            || HasPhrase(text, "pichhle mahine") || HasPhrase(text, "pichla mahina"))
        {
            // Going back one day from the 1st crosses into the previous month, and into the
            // previous year when today is in January.
            var firstOfThisMonth = new DateTime(today.Year, today.Month, 1);
            var lastMonthEnd = firstOfThisMonth.AddDays(-1);
            return (new DateTime(lastMonthEnd.Year, lastMonthEnd.Month, 1), lastMonthEnd);
        }
        if (HasPhrase(text, "this month") || HasPhrase(text, "is month") || HasPhrase(text, "is mahine")
            || HasPhrase(text, "iss mahine")) return (new DateTime(today.Year, today.Month, 1), today);
        return (null, null);
    }
    /// <summary>
    /// Scores in tiers. An exact contiguous phrase gets at least 10000, for example "sales summary"
    /// gives 10000+200+13. Multi-word phrases whose words all appear, in any order, get at least
    /// 1000. Weak single words get 1.
    /// </summary>
    private static int MatchScore(string text, HashSet<string> tokens, string rawPhrase)
    {
        var phrase = Normalize(rawPhrase);
        var phraseTokens = Tokens(phrase);
        // Weak words never reach the higher tiers, so they can only decide the intent when no
        // other phrase matched.
        if (phraseTokens.Count == 1 && WeakDirectionalPhrases.Contains(phrase))
            return HasPhrase(text, phrase) ? 1 : 0;
        if (HasPhrase(text, phrase)) return 10000 + phraseTokens.Count * 100 + phrase.Length;
        if (phraseTokens.Count >= 2 && phraseTokens.All(tokens.Contains))
            return 1000 + phraseTokens.Count * 100 + phrase.Length;
        return 0;
    }
    private static bool HasPhrase(string text, string phrase)
        => (" " + text + " ").Contains(" " + phrase + " ", StringComparison.Ordinal);
    private static int NumberAfter(string text, string pattern, int defaultValue, int min, int max)
    {
        var m = Regex.Match(text, pattern, RegexOptions.CultureInvariant);
        return m.Success && int.TryParse(m.Groups[1].Value, out var v)
            ? Math.Clamp(v, min, max) : defaultValue;
    }
    private static AskMeltedexReportIntentDefinition D(AskDalrovioIntent intent, string phrases)
        => new(intent, phrases.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    internal static string Normalize(string value)
    {
        // Apostrophes are removed rather than spaced, so "today's" becomes "todays" and does not
        // match "today".
        var lowered = value.ToLowerInvariant().Replace("'", "", StringComparison.Ordinal).Replace('&', ' ');
        return Regex.Replace(lowered, "[^a-z0-9]+", " ", RegexOptions.CultureInvariant).Trim();
    }
    private static HashSet<string> Tokens(string value)
        => value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.Ordinal);

    public static IReadOnlyList<AskMeltedexReportIntentDefinition> Definitions { get; } =
    [
        D(AskDalrovioIntent.SalesSummary, "sales total|sale total|total sales|today sales|sales today|sales summary|sale summary|sales figure|how much sold|how much did i sell|kitni sale|kitna becha|bikri|aj ki sel|aaj ki sale|sel kitni"),
        D(AskDalrovioIntent.PurchaseSummary, "purchase total|total purchase|purchases total|purchase summary|how much purchased|kitna kharida|kitni kharid|maal kharida|kharid total|khareed total|purchse total|purchase kitni"),
        D(AskDalrovioIntent.ExpenseSummary, "expense|expenses|expense total|expense summary|how much spent|shop spending|kharcha|kharch|expence|kitna kharcha|kitna kharch"),
        D(AskDalrovioIntent.CustomerOutstanding, "customer outstanding|customer dues|customers owing|customer se lena|grahak se lena|receivable|receivables|customer udhari|grahak udhari|vasuli|vasooli|wasuli|wasooli|collection due"),
        D(AskDalrovioIntent.SupplierOutstanding, "supplier outstanding|supplier dues|vendor dues|supplier ko dena|vendor ko dena|payable|payables|supplier payment due|amount owed to supplier"),
        D(AskDalrovioIntent.LowStock, "low stock|stock low|reorder items|what to reorder|what should i reorder|what to order|stock khatam|kam stock|minimum stock|items to order"),
        D(AskDalrovioIntent.ExpiringBatches, "expiring batches|expiry items|expiry stock|expiring stock|expired batches|expired medicine|medicine expiry|batch expiry|expire items|dawa expiry"),
        D(AskDalrovioIntent.GstSummary, "gst summary|gst total|gst payable|tax summary|tax payable|input tax credit|output tax|itc summary|gst report"),
    ];

    private static readonly string[] GenericOutstanding = ["baki", "bakaya", "dues", "udhari", "outstanding"];
    private static readonly string[] CustomerDirection = ["customer", "customers", "grahak", "lena", "receivable", "receivables", "vasuli", "vasooli", "wasuli", "wasooli"];
    private static readonly string[] SupplierDirection = ["supplier", "suppliers", "vendor", "vendors", "dena", "payable", "payables"];
    private static readonly HashSet<string> WeakDirectionalPhrases = new(StringComparer.Ordinal)
    {
        "payable", "payables", "receivable", "receivables", "vasuli", "vasooli", "wasuli", "wasooli",
    };
}
