namespace Meltedex.Billing.Core;

/// Expiry and stock-age helpers for the period-end batch screen. Dates are day-only; every comparison
/// uses the date part so the time of day never decides a result.
public static class BatchRules
{
    /// Strictly past — an item whose expiry is today is not yet expired.
    public static bool IsExpired(DateTime? expiry, DateTime today) =>
        expiry is { } value && today.Date > value.Date;

    /// Expiring within the window but not yet past.
    public static bool IsNearExpiry(DateTime? expiry, DateTime today, int windowDays = 90) =>
        expiry is { } value && !IsExpired(value, today) && value.Date <= today.Date.AddDays(windowDays);

    /// Whole days to expiry; negative once past. Null when the item has no expiry.
    public static int? DaysLeft(DateTime? expiry, DateTime today) =>
        (expiry?.Date - today.Date)?.Days;

    /// The last day of a month.
    public static DateTime MonthEnd(int year, int month) =>
        new DateTime(year, month, 1).AddMonths(1).AddDays(-1);
}
