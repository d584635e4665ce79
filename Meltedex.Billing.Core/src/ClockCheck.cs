/*
 * Sorts the current time against the last activity and the financial year end; a clock more than
 * six hours behind outranks a passed year end.
 */
namespace Meltedex.Billing.Core;

public static class ClockCheck
{
    /// How far the clock may sit behind the company's last activity before posting is refused;
    /// anything beyond it reads as a wrong clock.
    public static readonly TimeSpan Tolerance = TimeSpan.FromHours(6);

    public static ClockStatus Evaluate(DateTime now, DateTime? lastActivity, DateTime? financialYearEnd)
    {
        if (lastActivity is { } last && now < last - Tolerance) return ClockStatus.Behind;
        return financialYearEnd is { } end && now.Date > end.Date ? ClockStatus.AfterFinancialYear : ClockStatus.Ok;
    }
}

/// Where the clock stands against the last activity and the financial year end.
public enum ClockStatus
{
    Ok,
    Behind,
    AfterFinancialYear
}
