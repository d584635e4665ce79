/*
 * Classifies a typed question as a how-to, a report request or a document lookup, and for lookups
 * builds a DocumentFilter from the text. Route normalises the question once with Spaced, then
 * tests ordered phrase lists, and earlier checks win: how-to openers beat everything, and a
 * period-plus-figure "what is" question beats knowledge openers. ExtractDocumentFilter cuts each
 * recognised piece (document number, challan, supplier bill, period, amount) out of a working
 * copy, and whatever survives the filler list becomes the party name. All state is static
 * read-only tables, so calls need no setup or order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Meltedex.Billing.Services.Knowledge;
namespace Meltedex.Billing.Services
{
	    public static class AskMeltedexRouter
	    {
	        /// <summary>
	        /// Confident routes come from explicit signals, and Inconclusive ones are fallbacks.
	        /// The knowledge base, when given, is consulted only after hard reference numbers fail,
	        /// to decide whether a bare question leans to how-to. How-to routes carry the trimmed
	        /// question, and only Devanagari input gets a reason code.
	        /// </summary>
	        public static AskMeltedexRoute Route(string question, KnowledgeBase? knowledge = null)
	        {
	            var trimmed = (question ?? "").Trim();
	            if (trimmed.Length == 0)
	                return new AskMeltedexRoute(AskMeltedexCapability.Report, null, null, RouteConfidence.Confident, null);

	            // The phrase tables hold only Latin-script words, so Devanagari is refused up
	            // front with "unsupported_script".
	            if (ContainsDevanagari(trimmed))
	                return new AskMeltedexRoute(AskMeltedexCapability.Report, null, null, RouteConfidence.Confident, "unsupported_script");

	            var spaced = Spaced(trimmed);

	            // For example, "what is sales today" has a period, a sales word and "what is", so
	            // it counts as a report request; without this flag, "what is" would send it to
	            // how-to at the knowledge-opener check.
	            var isReportRequest = MatchPeriod(trimmed.ToLowerInvariant(), out _) != RelativePeriod.None
	                && (MentionsAny(spaced, ReportWords) || MentionsAny(spaced, new[] { "sale", "sales", "purchase", "purchases", "bikri", "kharid" }))
	                && MentionsAny(spaced, new[] { "what is", "what are", "kya hai" });

	            // How-to openers are tested before the report flag, so "how to see sales today"
	            // stays how-to.
	            if (MentionsAny(spaced, HowToOpeners))
	                return new AskMeltedexRoute(AskMeltedexCapability.HowTo, null, trimmed, RouteConfidence.Confident, null);

	            if (MentionsAny(spaced, KnowledgeOpeners) && !isReportRequest)
	                return new AskMeltedexRoute(AskMeltedexCapability.HowTo, null, trimmed, RouteConfidence.Confident, null);

	            if (isReportRequest)
	                return new AskMeltedexRoute(AskMeltedexCapability.Report, null, null, RouteConfidence.Confident, null);

	            // Only a document, challan or supplier-bill number makes a lookup Confident; a
	            // party name or amount alone yields to a knowledge hit.
	            var filter = ExtractDocumentFilter(trimmed);
	            if (filter is not null && HasHardEvidence(filter))
	                return new AskMeltedexRoute(AskMeltedexCapability.FindDocument, filter, null, RouteConfidence.Confident, null);

	            var knowledgeContended = knowledge?.Find(trimmed) != null;

	            // For example, "sharma traders bill" becomes a lookup when the knowledge base has
	            // no matching entry.
	            if (filter?.PartyText != null && !knowledgeContended && MentionsAny(spaced, DocumentWords))
	                return new AskMeltedexRoute(AskMeltedexCapability.FindDocument, filter, null, RouteConfidence.Inconclusive, null);

	            // Counting questions never produce a filter, because ExtractDocumentFilter returns
	            // null for them, so "kitne bills" ends here as a report.
	            if (MentionsAny(spaced, CountingOpeners) || MentionsAny(spaced, ReportWords))
	                return new AskMeltedexRoute(AskMeltedexCapability.Report, null, null, RouteConfidence.Confident, null);

	            if (knowledgeContended)
	                return new AskMeltedexRoute(AskMeltedexCapability.HowTo, null, trimmed, RouteConfidence.Inconclusive, null);

	            // Reaching this point means the filter holds an amount but no party name or
	            // reference number, e.g. "bill of 5k".
	            if (filter is not null)
	                return new AskMeltedexRoute(AskMeltedexCapability.FindDocument, filter, null, RouteConfidence.Inconclusive, null);

	            return new AskMeltedexRoute(AskMeltedexCapability.Report, null, null, RouteConfidence.Inconclusive, null);
	        }

	        /// <summary>
	        /// Lower-cases the text, drops straight and curly apostrophes, turns every run of
	        /// characters that are not letters, digits or marks into one space, and pads both ends;
	        /// e.g. "Sharma's Bill?" becomes " sharmas bill ".
	        /// </summary>
	        private static string Spaced(string value)
	            => " " + Regex.Replace(value.ToLowerInvariant().Replace("'", "").Replace("’", ""), @"[^\p{L}\p{Nd}\p{M}]+", " ").Trim() + " ";
	        public static bool ContainsDevanagari(string value)
	            => !string.IsNullOrEmpty(value) && Regex.IsMatch(value, @"[\u0900-\u097F]");

	        /// <summary>
	        /// The leading space forces a match at a word start, but there is no end boundary:
	        /// "bil" also matches "bill" and "bills".
	        /// </summary>
	        private static bool Mentions(string spaced, string word)
	            => spaced.Contains(" " + word, StringComparison.Ordinal);

	        private static bool MentionsAny(string spaced, string[] words)
	            => words.Any(w => Mentions(spaced, w));

	        /// <summary>
	        /// Only the first regex match is examined. If its captured token is a filler such as
	        /// "ka", the pattern counts as absent, so the caller can try another pattern.
	        /// </summary>
	        private static Match? Reference(Regex pattern, string text)
	        {
	            var match = pattern.Match(text);
	            if (!match.Success || FillerReference.Contains(match.Groups[1].Value.Trim()))
	                return null;

	            return match;
	        }

	        private static bool HasHardEvidence(DocumentFilter filter)
	            => filter.DocumentNumber is not null
	               || filter.ChallanNumber is not null
	               || filter.SupplierBillNumber is not null;

	        /// <summary>
	        /// Takes a prefix and 1–8 digits, with an optional space, dash or slash between them;
	        /// "inv - 42" becomes "INV42".
	        /// </summary>
	        private static readonly Regex DocumentNumber = new(
	            @"\b(INV|PUR|PO|CN|DN)\s*[-/]?\s*(\d{1,8})\b",
	            RegexOptions.IgnoreCase | RegexOptions.Compiled);

	        /// <summary>
	        /// A reference token is 2–25 characters and starts with a letter or digit, so "challan
	        /// no: 4471" captures "4471".
	        /// </summary>
	        private static readonly Regex AfterChallan = new(
	            @"\b(?:challan|chalan|delivery\s+note|dc)\s*(?:no\.?|number|num|#)?\s*[:\-]?\s*([A-Za-z0-9][A-Za-z0-9/\-]{1,24})",
	            RegexOptions.IgnoreCase | RegexOptions.Compiled);

	        /// <summary>
	        /// This is the fallback for a number written before the word, e.g. "A-17 challan".
	        /// </summary>
	        private static readonly Regex BeforeChallan = new(
	            @"\b((?=[A-Za-z/\-]*\d)[A-Za-z0-9][A-Za-z0-9/\-]{1,24})\s+(?:challan|chalan|dc)\b",
	            RegexOptions.IgnoreCase | RegexOptions.Compiled);

	        /// <summary>
	        /// These are words the reference patterns can capture in place of a number; for
	        /// example, "challan ka" would capture "ka".
	        /// </summary>
	        private static readonly HashSet<string> FillerReference = new(StringComparer.OrdinalIgnoreCase)
	        {
	            "wala", "wali", "vala", "vali", "ka", "ki", "ke", "ko", "se", "me", "mein",
	            "par", "no", "number", "num", "hai", "tha", "thi", "wale", "ki", "and", "the", "of", "for"
	        };

	        /// <summary>
	        /// "bill no" and "invoice no" also match here, so "bill no 889" fills
	        /// SupplierBillNumber, not DocumentNumber.
	        /// </summary>
	        private static readonly Regex AfterSupplierBill = new(
	            @"\b(?:supplier\s+bill|party\s+bill|their\s+bill|bill\s+no\.?|invoice\s+no\.?)\s*(?:no\.?|number|num|#)?\s*[:\-]?\s*([A-Za-z0-9][A-Za-z0-9/\-]{1,24})",
	            RegexOptions.IgnoreCase | RegexOptions.Compiled);

	        /// <summary>
	        /// Accepts Indian or Western digit grouping ("1,25,000", "125,000") or up to nine plain
	        /// digits, with an optional currency prefix and a k/hazar thousands suffix.
	        /// </summary>
	        private static readonly Regex Money = new(
	            @"(?:₹|rs\.?|inr)?\s*(\d{1,3}(?:,\d{2,3})+|\d{1,9})(?:\s*(k|hazar))?\b",
	            RegexOptions.IgnoreCase | RegexOptions.Compiled);

	        /// <summary>
	        /// Plain numbers below this are not taken as amounts; a bare "5" stays in the text and
	        /// is later dropped from the party name as a pure-digit word. Suffixed amounts such as
	        /// "5k" skip this check.
	        /// </summary>
	        private const decimal SmallestSearchableAmount = 100m;

	        private static readonly string[] CountingOpeners =
	        {
	            "how many", "how much", "kitna", "kitni", "kitne"
	        };

	        /// <summary>
	        /// The first phrase found wins, so "day before yesterday" and "parso" sit above
	        /// "yesterday". Their Custom entry makes MatchPeriod report no period.
	        /// </summary>
	        private static readonly (string[] Phrases, RelativePeriod Period)[] Periods =
	        {
	            (new[] { "day before yesterday", "parso"      }, RelativePeriod.Custom),
	            (new[] { "yesterday", "kal"                   }, RelativePeriod.Yesterday),
	            (new[] { "today", "aaj"                       }, RelativePeriod.Today),
	            (new[] { "last week", "pichhle hafte", "pichle hafte" }, RelativePeriod.LastWeek),
	            (new[] { "this week", "is hafte"              }, RelativePeriod.ThisWeek),
	            (new[] { "last month", "pichhle mahine", "pichle mahine" }, RelativePeriod.LastMonth),
	            (new[] { "this month", "is mahine"            }, RelativePeriod.ThisMonth),
	        };

	        private static readonly string[] HowToOpeners =
	        {
	            "how do i", "how to", "how can i", "how would i", "show me how", "where do i", "where can i",
	            "teach me", "guide me",
	            "kaise", "kese", "kaese", "keise", "kaisay", "kesay", "kaisi", "kis tarah", "kis tarha",
	            "kahan se", "kaha se"
	        };

	        private static readonly string[] KnowledgeOpeners =
	        {
	            "what is", "what are", "what does", "whats a", "what's a", "meaning of", "difference between",
	            "kya hai", "kya hota", "kya hoti", "kya matlab", "matlab kya",
	            "can i", "can we", "can this", "does it", "does meltedex", "do you support", "is there any way", "is it possible"
	        };

	        private static readonly string[] DocumentWords =
	        {
	            "bill", "invoice", "receipt", "purchase order", "order", "challan", "chalan", "bilii", "bil"
	        };

	        /// <summary>
	        /// GuessKind tests these lists as plain substrings.
	        /// </summary>
	        private static readonly string[] SalesWords = { "sale", "sales", "sold", "customer", "bikri", "grahak" };
	        private static readonly string[] PurchaseWords = { "purchase", "supplier", "vendor", "kharid" };

	        private static readonly string[] ReportWords =
	        {
	            "total sales", "total purchase", "expense", "expenses", "kharcha", "kharch", "outstanding",
	            "receivable", "payable", "baki", "bakaya", "udhari",
	            "low stock", "reorder", "stock khatam", "expiring", "expired", "expiry", "what to order",
	            "what should i order", "kya mangana",
	            "gst", "tax", "itc", "summary", "report"
	        };

	        /// <summary>
	        /// Each leftover word is compared case-insensitively against this list. Any word not
	        /// listed here ends up in the party name.
	        /// </summary>
	        private static readonly string[] Filler =
	        {
	            "open", "show", "find", "get", "the", "a", "an", "of", "for", "me", "please", "my", "our",
	            "bill", "bills", "invoice", "invoices", "order", "orders", "purchase", "purchases",
	            "sale", "sales", "receipt", "challan", "chalan",
	            "around", "about", "approx", "approximately", "near", "nearly", "worth", "rs", "inr", "was",
	            "is", "which", "what", "that", "from", "to", "on", "in", "at", "dated", "date", "amount",
	            "total", "rupees", "no", "number", "s",
	            "dikhao", "kholo", "batao", "ka", "ki", "ke", "wala", "wali"
	        };

	        /// <summary>
	        /// Returns null for blank text, for counting questions, for text with neither a
	        /// reference number nor a document word, and for text where only a period was found.
	        /// </summary>
	        public static DocumentFilter? ExtractDocumentFilter(string question)
	        {
	            var original = (question ?? "").Trim();
	            if (original.Length == 0)
	                return null;

	            var lower = original.ToLowerInvariant();
	            var spaced = Spaced(original);

	            if (MentionsAny(spaced, CountingOpeners))
	                return null;

	            var remaining = original;

	            string? documentNumber = null;
	            string? challan = null;
	            string? supplierBill = null;

	            // The number is cut out of the working copy by position, so its digits cannot
	            // later be read as an amount.
	            var dn = DocumentNumber.Match(original);
	            if (dn.Success)
	            {
	                documentNumber = (dn.Groups[1].Value + dn.Groups[2].Value).ToUpperInvariant();
	                remaining = remaining.Remove(dn.Index, dn.Length);
	            }

	            // The match is removed by text replacement, which also removes any repeat of the
	            // same text.
	            var ch = Reference(AfterChallan, original) ?? Reference(BeforeChallan, original);
	            if (ch is not null)
	            {
	                challan = ch.Groups[1].Value;
	                remaining = remaining.Replace(ch.Value, " ", StringComparison.OrdinalIgnoreCase);
	            }

	            var sb = Reference(AfterSupplierBill, original);
	            if (sb is not null)
	            {
	                supplierBill = sb.Groups[1].Value;
	                remaining = remaining.Replace(sb.Value, " ", StringComparison.OrdinalIgnoreCase);
	            }

	            // The period is matched on the whole question, and only its phrase is removed,
	            // including in the Custom case.
	            var period = MatchPeriod(lower, out var periodPhrase);
	            if (periodPhrase is not null)
	                remaining = Regex.Replace(remaining, @"\b" + Regex.Escape(periodPhrase) + @"\b", " ", RegexOptions.IgnoreCase);

	            // The amount is searched only in the working copy; e.g. "PUR 1500" yields
	            // DocumentNumber "PUR1500" and no amount.
	            var amount = MatchAmount(remaining, out var amountPhrase);
	            if (amountPhrase is not null)
	                remaining = remaining.Replace(amountPhrase, " ", StringComparison.OrdinalIgnoreCase);

	            var mentionsDocument = MentionsAny(spaced, DocumentWords);

	            if (documentNumber is null && challan is null && supplierBill is null && !mentionsDocument)
	                return null;

	            // For example, in "open sharma traders bill of 5k yesterday", Yesterday and "5k"
	            // (5000) are removed and open, bill and of are fillers, leaving "sharma traders".
	            var partyName = LeftoverAsPartyName(remaining);

	            if (documentNumber is null && challan is null && supplierBill is null
	                && partyName is null && amount is null)
	                return null;

	            return new DocumentFilter
	            {
	                Kind = GuessKind(spaced),
	                DocumentNumber = documentNumber,
	                ChallanNumber = challan,
	                SupplierBillNumber = supplierBill,
	                PartyText = partyName,
	                Amount = amount,
	                Period = period,
	            };
	        }

	        public static string TopicOf(string question)
	        {
	            var stripped = (question ?? "").ToLowerInvariant();
	            foreach (var phrase in HowToOpeners.Concat(KnowledgeOpeners).OrderByDescending(o => o.Length))
	                stripped = stripped.Replace(phrase, " ", StringComparison.OrdinalIgnoreCase);

	            return Regex.Replace(stripped.Replace("?", " ", StringComparison.Ordinal), @"\s+", " ").Trim();
	        }

	        public static RelativePeriod PeriodOf(string question)
	            => MatchPeriod((question ?? "").ToLowerInvariant(), out _);

	        /// <summary>
	        /// Receives the spaced text. A purchase order wins outright, and challan counts as a
	        /// purchase sign; if both sales and purchase words appear, or neither, the kind is
	        /// null.
	        /// </summary>
	        private static DocumentKind? GuessKind(string lower)
	        {
	            if (lower.Contains("purchase order", StringComparison.Ordinal)
	                || Regex.IsMatch(lower, @"\bpo\s*[-/]?\s*\d", RegexOptions.IgnoreCase))
	                return DocumentKind.PurchaseOrder;

	            var looksPurchase = PurchaseWords.Any(w => lower.Contains(w, StringComparison.Ordinal))
	                                || lower.Contains("challan", StringComparison.Ordinal)
	                                || lower.Contains("chalan", StringComparison.Ordinal);
	            var looksSales = SalesWords.Any(w => lower.Contains(w, StringComparison.Ordinal));

	            if (looksPurchase && !looksSales)
	                return DocumentKind.PurchaseInvoice;

	            if (looksSales && !looksPurchase)
	                return DocumentKind.SalesInvoice;

	            return null;
	        }

	        /// <summary>
	        /// Matches a phrase only as whole words, so a phrase inside a longer word does not match.
	        /// </summary>
	        private static RelativePeriod MatchPeriod(string lower, out string? phrase)
	        {
	            foreach (var (phrases, period) in Periods)
	            {
	                foreach (var candidate in phrases)
	                {
	                    if (!Regex.IsMatch(lower, @"\b" + Regex.Escape(candidate) + @"\b"))
	                        continue;

	                    if (period == RelativePeriod.Custom)
	                    {
	                        phrase = candidate;
	                        return RelativePeriod.None;
	                    }

	                    phrase = candidate;
	                    return period;
	                }
	            }

	            phrase = null;
	            return RelativePeriod.None;
	        }

	        /// <summary>
	        /// The first acceptable match wins: "2 hazar" gives 2000, "1,25,000" gives 125000, and
	        /// "50" is skipped. The phrase includes any currency prefix and leading spaces, so the
	        /// caller removes it whole.
	        /// </summary>
	        private static decimal? MatchAmount(string text, out string? phrase)
	        {
	            phrase = null;
	            foreach (Match match in Money.Matches(text))
	            {
	                if (!decimal.TryParse(match.Groups[1].Value.Replace(",", ""), NumberStyles.Number,
	                                      CultureInfo.InvariantCulture, out var value))
	                    continue;

	                if (match.Groups[2].Success)
	                    value *= 1000m;
	                else if (value < SmallestSearchableAmount)
	                    continue;

	                // Only a suffixed zero such as "0k" reaches this check with a non-positive
	                // value.
	                if (value <= 0)
	                    continue;

	                phrase = match.Value;
	                return value;
	            }

	            return null;
	        }

	        /// <summary>
	        /// Splits on everything except letters, digits, "&amp;" and dots, trims trailing dots
	        /// and ampersands, and drops one-character, filler and all-digit words; "A.K. &amp;
	        /// Sons" becomes "A.K Sons".
	        /// </summary>
	        private static string? LeftoverAsPartyName(string remaining)
	        {
	            var words = Regex.Split(remaining, @"[^\p{L}\p{Nd}&.]+")
	                .Select(w => w.Trim().TrimEnd('.', '&'))
	                .Where(w => w.Length > 1)
	                .Where(w => !Filler.Contains(w, StringComparer.OrdinalIgnoreCase))
	                .Where(w => !Regex.IsMatch(w, @"^\d+$"))
	                .ToList();

	            if (words.Count == 0)
	                return null;

	            var name = string.Join(' ', words).Trim();
	            return name.Length < 2 ? null : name;
	        }
	    }
}
