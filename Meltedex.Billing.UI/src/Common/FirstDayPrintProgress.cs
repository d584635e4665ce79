/*
 * When the first A4 and thermal test prints of a firm's books were prepared; null while that
 * printer has not been tried. The home screen's first-day checklist counts the print step done
 * once either one has been.
 */
namespace Meltedex.Billing.UI.Common;

public sealed record FirstDayPrintProgress(DateTime? A4PreparedAt, DateTime? ThermalPreparedAt)
{
    public bool AnyCompleted => A4PreparedAt is not null || ThermalPreparedAt is not null;
}
