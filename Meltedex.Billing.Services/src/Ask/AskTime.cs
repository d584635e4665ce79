/*
 * Finds Monday week starts and April-based quarter starts, then walks a date range in day, week,
 * month or quarter steps, yielding each period with a sortable key and bounds clipped to the
 * range. Buckets uses WeekStart and QuarterStart to align its first period, and Label formats the
 * From/To pairs it yields.
 */
using System.Globalization;

namespace Meltedex.Billing.Services.Ask;

/// <summary>Week starts Monday, quarters April-March, per business convention.</summary>
public static class AskTime
{
    public static DateTime WeekStart(DateTime day)
    {
        // DayOfWeek counts Sunday as 0, so (n+6)%7 gives days since Monday: Sunday gives 6, Monday
        // gives 0.
        return day.Date.AddDays(-(((int)day.DayOfWeek + 6) % 7));
    }

    public static DateTime QuarterStart(DateTime day)
    {
        var financialYear = new DateTime(day.Month >= 4 ? day.Year : day.Year - 1, 4, 1);
        // Months since April, rounded down to a multiple of three: February gives 12+2-4=10, then
        // 9, so January.
        return financialYear.AddMonths(((day.Year - financialYear.Year) * 12 + day.Month - 4) / 3 * 3);
    }

    /// <summary>Bucket start dates across a range for the series.</summary>
    public static IEnumerable<(string Label, DateTime From, DateTime To)> Buckets(
        string dimension, DateTime from, DateTime to)
    {
        DateTime cursor = dimension switch
        {
            "week" => WeekStart(from),
            "month" => new DateTime(from.Year, from.Month, 1),
            "quarter" => QuarterStart(from),
            _ => from.Date,
        };
        while (cursor <= to)
        {
            DateTime next = dimension switch
            {
                "week" => cursor.AddDays(7),
                "month" => cursor.AddMonths(1),
                "quarter" => cursor.AddMonths(3),
                _ => cursor.AddDays(1),
            };
            string label = dimension is "month" or "quarter"
                ? cursor.ToString("yyyy-MM", CultureInfo.InvariantCulture)
                : cursor.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // An aligned first period can start before from, so From is clipped; the last To is
            // clipped likewise.
            yield return (label, cursor < from ? from : cursor,
                next.AddDays(-1) > to ? to : next.AddDays(-1));
            cursor = next;
        }
    }

    public static string Label(string dimension, DateTime from, DateTime to)
    {
        // A week inside one month omits the start's month name. For quarters, (Month+8)%12/3+1
        // maps April to Q1 and January to Q4.
        return dimension switch
        {
            "week" => from.Month != to.Month
                ? $"{Format(from, "d MMM")}-{Format(to, "d MMM")}"
                : $"{Format(from, "%d")}-{Format(to, "d MMM")}",
            "month" => Format(from, "MMM yyyy"),
            "quarter" => $"Q{(from.Month + 8) % 12 / 3 + 1} {(from.Month < 4 ? from.Year - 1 : from.Year)}"
                + $"-{((from.Month < 4 ? from.Year : from.Year + 1) % 100):00}",
            _ => Format(from, "d MMM yyyy"),
        };
    }

    /// <summary>
    /// Invariant culture keeps month names and digits independent of the thread's culture.
    /// </summary>
    internal static string Format(DateTime d, string f) =>
        d.ToString(f, CultureInfo.InvariantCulture);
}
