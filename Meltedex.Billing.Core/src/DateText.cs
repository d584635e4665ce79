/*
 * Formats dates day-first for display and ISO for storage. Input is parsed as ISO first, then as
 * all-digit forms chosen by length, then as three separated fields, and every form passes one
 * range check before a date is built.
 */
using System.Globalization;

namespace Meltedex.Billing.Core;

/// Dates as the user types and reads them — 27-04-2026, the Malaysian convention. Storage and
/// filtering stay ISO (yyyy-MM-dd): SQLite orders it correctly and makes no assumption about the host.
public static class DateText
{
    public const string ShownFormat = "dd-MM-yyyy";
    public const string IsoFormat = "yyyy-MM-dd";

    public static string Show(DateTime date) => date.ToString(ShownFormat, CultureInfo.InvariantCulture);
    public static string Iso(DateTime date) => date.ToString(IsoFormat, CultureInfo.InvariantCulture);

    /// Accepts dd-MM-yyyy, d/M/yy, ddMMyyyy, ddMMyy and yyyy-MM-dd: day first, as anywhere a receipt is read,
    /// with two-digit years taken as 2000s. Returns false for anything that is not a real date.
    public static bool TryRead(string? text, out DateTime date)
    {
        date = default;
        var s = (text ?? "").Trim();
        if (s.Length == 0) return false;

        // A four-digit first field fails the separated branch later, so 2026/04/27 is refused and
        // only the dash ISO form is read year-first.
        if (DateTime.TryParseExact(s, IsoFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) return true;

        int day, month, year;
        if (s.All(char.IsDigit))
        {
            // Example: 270426 gives day 27, month 4 and year 2026; a seven-digit entry is refused.
            if (s.Length == 8) { day = Num(s, 0, 2); month = Num(s, 2, 2); year = Num(s, 4, 4); }
            else if (s.Length == 6) { day = Num(s, 0, 2); month = Num(s, 2, 2); year = 2000 + Num(s, 4, 2); }
            else return false;
        }
        else
        {
            var parts = s.Split('-', '/', '.');
            // Anything but three all-digit fields fails, so 27 Apr 2026 and 27--04-2026 are
            // refused.
            if (parts.Length != 3 || parts.Any(p => p.Length == 0 || !p.All(char.IsDigit))) return false;
            if (parts[0].Length > 2 || parts[1].Length > 2 || parts[2].Length is not (2 or 4)) return false;
            day = int.Parse(parts[0], CultureInfo.InvariantCulture);
            month = int.Parse(parts[1], CultureInfo.InvariantCulture);
            year = int.Parse(parts[2], CultureInfo.InvariantCulture);
            // Two-digit years always land in 2000–2099, so 1/1/99 becomes 2099.
            if (parts[2].Length == 2) year += 2000;
        }

        // The year and month are checked before DaysInMonth is called, so DaysInMonth never sees
        // an out-of-range value; 29-02-2025 is refused and 29-02-2024 passes.
        if (year is < 1900 or > 2999 || month is < 1 or > 12 || day is < 1 || day > DateTime.DaysInMonth(year, month)) return false;
        date = new DateTime(year, month, day);
        return true;
    }

    static int Num(string s, int start, int length) =>
        int.Parse(s.AsSpan(start, length), NumberStyles.None, CultureInfo.InvariantCulture);
}
