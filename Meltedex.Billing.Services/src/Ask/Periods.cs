/*
 * Finds up to two periods in a Question, and the word positions spent on them. It tries a from–to
 * date range first, then month names with optional days, "last N days", fixed phrases such as
 * "this month", and years such as "fy 2023". A range returns on its own. Other readings are
 * collected with their positions, ordered, deduplicated, and the first two are kept. Day checks
 * use the year of today, and an impossible day or a backwards range comes back as a reading with
 * only an error.
 */
using System.Globalization;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services.Ask;

public static partial class RulesInterpreter
{
    // The time a question names, before it becomes a plan period.
    sealed record PeriodReading(string? Token, int? Day = null, int? Month = null, int? Year = null,
        int? N = null, string? From = null, string? To = null, string? Error = null)
    {
        /// <summary>
        /// A reading with no token, including one that only carries an error, has no plan period.
        /// AskPeriod receives month, year and day in that positional order, not in the record's
        /// order.
        /// </summary>
        public AskPeriod? AsPeriod() =>
            Token is null ? null : new AskPeriod(Token, Month, Year, Day, N, From, To);
    }

    // Reads the periods a question names, and which of its words were spent on them.
    static class Periods
    {
        /// <summary>
        /// Full month names and common short forms; UseAll also leaves these words out.
        /// </summary>
        public static readonly Dictionary<string, int> Months = new()
        {
            ["january"] = 1, ["jan"] = 1, ["february"] = 2, ["feb"] = 2, ["march"] = 3, ["mar"] = 3,
            ["april"] = 4, ["apr"] = 4, ["may"] = 5, ["june"] = 6, ["jun"] = 6,
            ["july"] = 7, ["jul"] = 7, ["august"] = 8, ["aug"] = 8,
            ["september"] = 9, ["sep"] = 9, ["sept"] = 9, ["october"] = 10, ["oct"] = 10,
            ["november"] = 11, ["nov"] = 11, ["december"] = 12, ["dec"] = 12,
        };

        // Returns (first period, optional second period) and every word that was spent on time.
        public static (RulesInterpreter.PeriodReading, RulesInterpreter.PeriodReading?) Read(RulesInterpreter.Question q, out HashSet<int> used)
        {
            // spent refers to the same set as the out parameter, so the local functions can add to
            // it.
            used = new HashSet<int>();
            var spent = used;

            void Spend(int start, int count)
            {
                for (int i = start; i < start + count && i < q.Words.Count; i++) spent.Add(i);
            }

            // Turns a character index in Text into a word index by counting the spaces before it,
            // which works because Text is words joined by single spaces. Ago returns the index of
            // the space before a phrase in the padded text, and that equals the phrase's start in
            // Text. In "sales last month", "last month" is found at 6, and 6 maps to word 1.
            int CharToWord(int charIndex)
            {
                if (charIndex < 0) return -1;
                // Every space before the match is one word before it.
                return q.Text[..Math.Min(charIndex, q.Text.Length)].Count(c => c == ' ');
            }

            // Each found period remembers where it was asked, so two periods keep question order.
            var found = new List<(int Position, RulesInterpreter.PeriodReading Reading)>();
            void Take(int position, RulesInterpreter.PeriodReading reading) => found.Add((position, reading));

            var text = " " + q.Text + " ";
            int Ago(string phrase) => text.IndexOf(" " + phrase + " ", StringComparison.Ordinal);

            // A date range reads first: its own days are what it names.
            var range = System.Text.RegularExpressions.Regex.Match(q.Text,
                @"\bfrom (\d{1,2}) ([a-z]+) to (\d{1,2}) ([a-z]+)\b");
            // Both month words must be known months; otherwise no range is read and the
            // single-month rules below see the words instead. "from 1 april to 30 april" gives a
            // range over April of today's year.
            if (range.Success && Months.TryGetValue(range.Groups[2].Value, out var ra) && Months.TryGetValue(range.Groups[4].Value, out var rb))
            {
                int startDay = int.Parse(range.Groups[1].Value, CultureInfo.InvariantCulture);
                int endDay = int.Parse(range.Groups[3].Value, CultureInfo.InvariantCulture);
                if (startDay < 1 || endDay < 1 || startDay > DateTime.DaysInMonth(q.Today.Year, ra) || endDay > DateTime.DaysInMonth(q.Today.Year, rb))
                    return (new(Token: null, Error: "invalid_date"), null);
                var from = new DateTime(q.Today.Year, ra, startDay);
                var to = new DateTime(q.Today.Year, rb, endDay);
                if (from > to) return (new(Token: null, Error: "invalid_range"), null);
                // A range always spends six words: from, day, month, to, day, month.
                Spend(CharToWord(range.Index), 6);
                return (new("range", From: from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    To: to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), null);
            }

            // A month name — and a day before or after it when the question gives one. Both are spent
            // together: "13 january" is one date.
            for (int i = 0; i < q.Words.Count; i++)
            {
                if (!Months.TryGetValue(q.Words[i], out var month)) continue;
                // A number from 1 to 40 beside the month is taken as its day, with the number
                // before the month preferred; a larger number, such as a year, leaves it a whole
                // month. "13 january" gives day 13 of month 1 and spends both words, while "35
                // jan" passes the 1–40 test and then fails as invalid_date.
                int? day = i > 0 && int.TryParse(q.Words[i - 1], out var d) && d is >= 1 and <= 40
                    ? d : i + 1 < q.Words.Count && int.TryParse(q.Words[i + 1], out var d2) && d2 is >= 1 and <= 40 ? d2 : null;
                if (day is { } dated)
                {
                    if (dated > DateTime.DaysInMonth(q.Today.Year, month))
                        return (new(Token: null, Error: "invalid_date"), null);
                    Take(q.Words.Take(i).Sum(w => w.Length + 1), new("date", Day: dated, Month: month));
                    Spend(i > 0 && int.TryParse(q.Words[i - 1], out _) ? i - 1 : i, 2);
                }
                else { Take(q.Words.Take(i).Sum(w => w.Length + 1), new("month", Month: month)); Spend(i, 1); }
            }

            // "last 30 days": the word before the number decides.
            if (q.NumberAfter("last", "pichle", "past") is decimal n && q.Has("days", "din"))
            {
                // The period is placed where "last", "pichle" or "past" first appears, and three
                // words are spent, as in "last 30 days".
                var at = Ago("last") >= 0 ? Ago("last") : Ago("pichle") >= 0 ? Ago("pichle") : Ago("past");
                Take(at, new("last_n_days", N: (int)n));
                Spend(CharToWord(at), 3);
            }

            var tokens = new[]
            {
                (new[] { "today", "todays", "aaj", "aj" }, "today"),
                (new[] { "yesterday", "kal" }, "yesterday"),
                (new[] { "this week", "is hafte", "iss hafte", "this wk" }, "this_week"),
                (new[] { "last week", "pichle hafte", "pichhle hafte" }, "last_week"),
                (new[] { "this month", "is mahine", "iss mahine", "is month", "this months", "current month" }, "this_month"),
                (new[] { "last month", "pichle mahine", "pichhle mahine", "pichla mahina", "previous month" }, "last_month"),
                (new[] { "this quarter", "is quarter" }, "this_quarter"),
                (new[] { "last quarter", "pichle quarter" }, "last_quarter"),
                (new[] { "this financial year", "is financial year", "iss financial year", "current financial year",
                         "this year", "is saal", "iss saal", "this fy", "is year", "so far this year", "current year" }, "this_fy"),
                (new[] { "last financial year", "pichle financial year", "previous financial year",
                         "last year", "pichle saal", "pichhle saal", "previous year", "last fy" }, "last_fy"),
            };

            // Each phrase is found at its first whole-word occurrence; two phrases with the same
            // token are merged later by the distinct step.
            foreach (var (phrases, token) in tokens)
                foreach (var phrase in phrases)
                    if (Ago(phrase) is var at && at >= 0)
                    {
                        Take(at, new(token));
                        Spend(CharToWord(at), phrase.Split(' ').Length);
                    }

            // "FY 2023" — the year label a person sees on a report header.
            var asked = System.Text.RegularExpressions.Regex.Match(q.Text, @"\b(?:of|fy|year|saal) (20\d\d)\b");
            // A four-digit year starting with 20, after of, fy, year or saal, names a financial
            // year with that Year.
            if (asked.Success)
            {
                Take(asked.Index, new("fy", Year: int.Parse(asked.Groups[1].Value, CultureInfo.InvariantCulture)));
                Spend(CharToWord(asked.Index), 2);
            }

            // Words spent on time are not reported as unhandled.
            foreach (var word in new[] { "today","todays","aaj","aj","yesterday","kal","this","last","week","month",
                    "months", "year", "is", "iss", "pichle", "pichhle", "pichla", "mahine", "mahina", "hafte", "saal",
                    "fy", "quarter", "previous", "current", "so", "far", "wk", "from", "to", "on", "days", "din", "past", "of", "full", "financial" })
                if (q.Words.Contains(word)) q.MarkUsed(word);

            // One period is a window; two are a comparison; any further ones are not read.
            var periods = found.OrderBy(f => f.Position).Select(f => f.Reading)
                .DistinctBy(r => (r.Token, r.Month, r.Day, r.N, r.Year)).ToList();
            // Readings equal in token, month, day, count and year collapse to one, so "this year"
            // and "current year" in one question give one period. The fixed period words listed
            // just above are marked used whenever they appear, even outside any period.
            return periods.Count switch
            {
                0 => (new(Token: null), null),
                1 => (periods[0], null),
                _ => (periods[0], periods[1]),
            };
        }
    }
}
