/*
 * Converts a period token, either from the plan or a per-dataset default, into a concrete date
 * range with a unit. Requests that would be in the future, malformed, or unknown come back as
 * failure codes instead. The range then goes through Build, which splits it into one segment per
 * financial year and records any days before the cloud cap or outside every year as unavailable
 * spans. An optional comparison is shifted from the main range according to its unit and passes
 * through Build in the same way. Years and quarters fall back to a 1 April start whenever a tenant
 * year does not cover the date. All members are static and share no state.
 */
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// Turns every spoken period into one concrete <see cref="AskResolvedPeriod"/> before a
/// read runs. Dates are local business dates; <paramref name="cloudHistoryStart"/>
/// caps everything that can reach the cloud layers.
/// </summary>
public static class PeriodResolver
{
    /// <summary>
    /// The period token a question is answered over when it names none. Point-in-time
    /// datasets (dues, stock, parties, batches, cash/bank, balances, items) default to
    /// "as of today"; a party statement and profit default to the current financial
    /// year; day close to today; documents, and stock movements for one item, to the
    /// whole history. Any other dataset defaults to the current financial year when it
    /// is about one party and to the current month otherwise.
    /// </summary>
    public static string DefaultToken(string dataset, bool forOneParty, bool forOneItem = false) => dataset switch
    {
        "outstanding" or "stock" or "party" or "batches" or "cashBank" or "balances" or "item" => "as_of_today",
        "stockMovements" when forOneItem => "all_history",
        "partyStatement" or "profitLoss" => "this_fy",
        "dayClose" => "today", // pins one business date, which "as of" cannot
        "documents" => "all_history",
        _ when forOneParty => "this_fy",
        _ => "this_month",
    };

    /// <summary>
    /// <paramref name="years"/> are the tenant's financial years;
    /// <paramref name="dataset"/> and <paramref name="forOneParty"/> only shape the
    /// period a plan that names none is assumed to mean, per
    /// <see cref="DefaultToken"/>.
    /// </summary>
    public static AskPeriodResult Resolve(AskPeriod? period, AskCompare? compare, DateTime today,
        IReadOnlyList<AskFinancialYear> years, DateTime? cloudHistoryStart = null,
        string dataset = "sales", bool forOneParty = false, bool forOneItem = false)
    {
        // Dropping the time of day keeps every comparison on whole days; without this, a year
        // whose End is midnight today would not cover today at noon.
        today = today.Date;
        // A token named by the plan always wins, and the dataset default is used only when the
        // plan gives no period.
        var token = period?.Token ?? DefaultToken(dataset, forOneParty, forOneItem);
        // The financial year covering today gives the current FY's start; without one
        // the 1 April rule applies.
        var currentFyStart = years.FirstOrDefault(y => y.Start <= today && today <= y.End)?.Start
                             ?? FyStartOf(today);
        DateTime from, to;
        DateTime? asOf = null;
        // The unit decides how a comparison period is derived later, and "asof" rules out
        // comparisons entirely.
        string unit;
        switch (token)
        {
            case "today": from = to = today; unit = "day"; break;
            case "yesterday": from = to = today.AddDays(-1); unit = "day"; break;
            case "this_week": from = Monday(today); to = today; unit = "week"; break;
            // The previous Monday–Sunday week: on Wed 10 Jul 2024 the week starts Mon 8 Jul, so
            // the result is 1–7 Jul.
            case "last_week": { var monday = Monday(today).AddDays(-7); from = monday; to = monday.AddDays(6); unit = "week"; break; }
            case "this_month": from = new DateTime(today.Year, today.Month, 1); to = today; unit = "month"; break;
            case "last_month":
                {
                    var firstOfThis = new DateTime(today.Year, today.Month, 1);
                    from = firstOfThis.AddMonths(-1);
                    // The last day of the previous month, for example 1–29 Feb 2024 when today is
                    // 15 Mar 2024.
                    to = from.AddMonths(1).AddDays(-1);
                    unit = "month"; break;
                }
            case "month":
                {
                    var m = period!.Month!.Value;
                    // With no year given, a month after the current one means last year: on 10 Jul
                    // 2024 "March" is 2024 and "November" is 2023.
                    var y = period.Year ?? (m <= today.Month ? today.Year : today.Year - 1);
                    from = new DateTime(y, m, 1);
                    to = Min(from.AddMonths(1).AddDays(-1), today);
                    if (from > today) return AskPeriodResult.Fail("future_period");
                    unit = "month"; break;
                }
            // Quarters count from the financial-year start, as computed in QuarterStart.
            case "this_quarter": from = QuarterStart(today); to = today; unit = "quarter"; break;
            case "last_quarter":
                {
                    var q = QuarterStart(today);
                    from = q.AddMonths(-3);
                    to = from.AddMonths(3).AddDays(-1);
                    unit = "quarter"; break;
                }
            case "this_fy": from = currentFyStart; to = today; unit = "fy"; break;
            // This is exactly one calendar year before the current FY start, whatever bounds the
            // tenant's earlier year actually has.
            case "last_fy": from = currentFyStart.AddYears(-1); to = currentFyStart.AddDays(-1); unit = "fy"; break;
            case "fy":
                {
                    // The year is the calendar year the FY starts in, always 1 April: 2023 gives 1
                    // Apr 2023–31 Mar 2024, capped at today.
                    from = new DateTime(period!.Year!.Value, 4, 1);
                    to = Min(from.AddYears(1).AddDays(-1), today);
                    if (from > today) return AskPeriodResult.Fail("future_period");
                    unit = "fy"; break;
                }
            case "last_n_days":
                // Counts today as one of the N days: N=7 on 10 Jul gives 4–10 Jul.
                from = today.AddDays(-(period!.N!.Value - 1));
                to = today;
                unit = "span";
                break;
            case "date":
                {
                    var m = period!.Month!.Value;
                    var d = period.Day!.Value;
                    var y = period.Year ?? today.Year;
                    // Checking the day against the chosen year's month turns 29 Feb in a non-leap
                    // year into a failure code instead of letting the constructor throw.
                    if (d > DateTime.DaysInMonth(y, m)) return AskPeriodResult.Fail("invalid_date");
                    var date = new DateTime(y, m, d);
                    // A yearless date that lies ahead is read as last year's: on 10 Jul 2024, "20
                    // Dec" becomes 20 Dec 2023.
                    if (period.Year == null && date > today && d > DateTime.DaysInMonth(y - 1, m)) return AskPeriodResult.Fail("invalid_date");
                    if (period.Year == null && date > today) date = date.AddYears(-1);
                    if (date > today) return AskPeriodResult.Fail("future_period");
                    from = to = date; unit = "day"; break;
                }
            case "range":
                // Both ends must be exact yyyy-MM-dd. A start after today fails, while an end
                // after today is only capped.
                if (!TryDate(period!.From, out from) || !TryDate(period.To, out to)) return AskPeriodResult.Fail("invalid_date");
                if (from > to) return AskPeriodResult.Fail("invalid_range");
                if (from > today) return AskPeriodResult.Fail("future_period");
                to = Min(to, today);
                unit = "span";
                break;
            case "as_of_today":
                // Setting asOf makes Build pick a single year for the day and makes a comparison
                // request fail.
                from = to = today; asOf = today; unit = "asof"; break;
            case "as_of":
                if (!TryDate(period!.From, out var point)) return AskPeriodResult.Fail("invalid_date");
                if (point > today) return AskPeriodResult.Fail("future_period");
                from = to = point; asOf = point; unit = "asof"; break;
            case "all_history":
                // The range starts at the earliest tenant year; with no years it collapses to
                // today alone.
                from = years.Count == 0 ? today : years.Min(y => y.Start);
                to = today; unit = "span"; break;
            default:
                return AskPeriodResult.Fail("period_token_unknown");
        }

        var main = Build(token, from, to, asOf, years, cloudHistoryStart);

        if (compare == null) return new AskPeriodResult(main);
        // A point-in-time reading has no span to shift, so asking for any comparison fails.
        if (unit == "asof") return AskPeriodResult.Fail("compare_needs_period");

        (DateTime From, DateTime To) other = compare.Token switch
        {
            "previous_period" => PreviousSameDays(from, to, unit),
            "previous_full_period" => PreviousFull(from, unit),
            "previous_year" => (from.AddYears(-1), to.AddYears(-1)),
            _ => (DateTime.MinValue, DateTime.MinValue),
        };
        // MinValue is the marker the switch above returns for an unrecognised comparison token.
        if (other.From == DateTime.MinValue) return AskPeriodResult.Fail("compare_token_unknown");
        // The comparison is built with no asOf but the same years and cap, so it gets its own
        // segments and unavailable spans.
        return new AskPeriodResult(main with { Compare = Build(compare.Token, other.From, other.To, null, years, cloudHistoryStart) });
    }

    /// <summary>
    /// The same span one unit earlier, truncated to matching days (1–5 Jul vs 1–5 Jun,
    /// not all of June): this is how a comparison becomes like-for-like while a period
    /// is still in progress. A complete month or quarter compares with the whole
    /// previous one.
    /// </summary>
    private static (DateTime From, DateTime To) PreviousSameDays(DateTime from, DateTime to, string unit)
    {
        // A month or quarter that runs to its last day compares with the whole previous unit: 1–31
        // May gives 1–30 Apr.
        switch (unit)
        {
            case "month" when to == from.AddMonths(1).AddDays(-1):
            case "quarter" when to == from.AddMonths(3).AddDays(-1):
                return PreviousFull(from, unit);
            case "month":
                // AddMonths clamps to month length, so 1–30 Mar 2023 compares with 1–28 Feb 2023.
                return (from.AddMonths(-1), Min(to.AddMonths(-1), from.AddDays(-1)));
            case "quarter":
                return (from.AddMonths(-3), Min(to.AddMonths(-3), from.AddDays(-1)));
            case "day":
                return (from.AddDays(-1), to.AddDays(-1));
            case "week":
                return (from.AddDays(-7), to.AddDays(-7));
            case "fy":
                // An in-progress FY shifts by one calendar year: 1 Apr–10 Jul 2024 becomes 1
                // Apr–10 Jul 2023.
                return (from.AddYears(-1), to.AddYears(-1));
            default:
                // An equal-length span ending the day before: 4–10 Jul (7 days) gives 27 Jun–3
                // Jul.
                var span = (to - from).Days + 1;
                return (from.AddDays(-span), from.AddDays(-1));
        }
    }

    /// <summary>
    /// Takes the whole unit before the one containing from, using the 1 April rule for fy; span
    /// units fall back to the single day before from.
    /// </summary>
    private static (DateTime From, DateTime To) PreviousFull(DateTime from, string unit) => unit switch
    {
        "day" => (from.AddDays(-1), from.AddDays(-1)),
        "week" => (Monday(from).AddDays(-7), Monday(from).AddDays(-1)),
        "month" => (new DateTime(from.Year, from.Month, 1).AddMonths(-1), new DateTime(from.Year, from.Month, 1).AddDays(-1)),
        "quarter" => (QuarterStart(from).AddMonths(-3), QuarterStart(from).AddDays(-1)),
        "fy" => (FyStartOf(from).AddYears(-1), FyStartOf(from).AddDays(-1)),
        _ => (from.AddDays(-1), from.AddDays(-1)),
    };

    /// <summary>
    /// Splits [from..to] into per-year segments against the financial years, with any
    /// part before the cloud cap, or not covered by any year, named as unavailable
    /// rather than retrieved.
    /// </summary>
    private static AskResolvedPeriod Build(string token, DateTime from, DateTime to, DateTime? asOf,
        IReadOnlyList<AskFinancialYear> years, DateTime? cloudHistoryStart)
    {
        var unavailable = new List<AskUnavailableSpan>();
        var segments = new List<AskYearSpan>();
        var start = from;
        // Everything before the cap becomes one unavailable span clipped to "to", and retrieval
        // starts at the cap.
        if (cloudHistoryStart is { } cap && from < cap.Date)
        {
            unavailable.Add(new AskUnavailableSpan(from, Min(to, cap.Date.AddDays(-1)), "before_cloud_history"));
            start = cap.Date;
        }
        // When the whole range lies before the cap, only that unavailable span is returned.
        if (start > to) return new AskResolvedPeriod(token, from, to, asOf, segments, unavailable);

        if (asOf != null)
        {
            var day = asOf.Value;
            // Picks the latest year starting on or before the day, even one that has already
            // ended, so an as-of day after the last year still maps to that year.
            var year = years.Where(y => y.Start <= day).MaxBy(y => y.Start);
            if (year == null) unavailable.Add(new AskUnavailableSpan(day, day, "no_books"));
            else segments.Add(new AskYearSpan(year.Id, day, day));
            return new AskResolvedPeriod(token, from, to, asOf, segments, unavailable);
        }

        var cursor = start;
        // Walks the years in start order while the cursor marks the first uncovered day. With
        // years Apr23–Mar24 and Apr24–Mar25, 1 Jan–10 Jul 2024 yields 1 Jan–31 Mar and 1 Apr–10
        // Jul.
        foreach (var fy in years.OrderBy(y => y.Start))
        {
            // Years that end before the cursor or start after "to" are skipped, and Max(cursor,
            // Start) keeps overlapping years from claiming the same day twice.
            if (fy.End < cursor || fy.Start > to) continue;
            if (fy.Start > cursor) unavailable.Add(new AskUnavailableSpan(cursor, fy.Start.AddDays(-1), "no_books"));
            var end = Min(to, fy.End);
            segments.Add(new AskYearSpan(fy.Id, Max(cursor, fy.Start), end));
            cursor = end.AddDays(1);
        }
        // Any days after the last covering year's end have no books.
        if (cursor <= to) unavailable.Add(new AskUnavailableSpan(cursor, to, "no_books"));
        return new AskResolvedPeriod(token, from, to, asOf, segments, unavailable);
    }

    /// <summary>
    /// Sunday is 0, so (DayOfWeek+6)%7 counts days since Monday: Sunday gives 6 and Monday gives 0.
    /// </summary>
    private static DateTime Monday(DateTime day) => day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
    /// <summary>
    /// For example, 15 Feb 2024 belongs to the FY starting 1 Apr 2023.
    /// </summary>
    private static DateTime FyStartOf(DateTime day) => new(day.Month >= 4 ? day.Year : day.Year - 1, 4, 1);

    private static DateTime QuarterStart(DateTime day)
    {
        var fy = FyStartOf(day);
        // Months since the FY start divided by 3: for 15 Feb 2024 that is (12+2−4)/3 = 3, giving 1
        // Jan 2024.
        var quarter = ((day.Year - fy.Year) * 12 + day.Month - 4) / 3;
        return fy.AddMonths(quarter * 3);
    }

    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    /// <summary>
    /// Only the exact ISO form in the invariant culture parses; null or any other shape returns
    /// false.
    /// </summary>
    private static bool TryDate(string? text, out DateTime date) =>
        DateTime.TryParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out date);
}
