/*
 * The clock services date their entries by. Services read the date and time through this seam
 * rather than DateTime directly, so a test can pin "today". SystemBusinessClock reads the
 * machine's clock.
 */
namespace Meltedex.Billing.Services;

/// <summary>The current business date and time.</summary>
public interface IBusinessClock
{
    /// <summary>Local date, time of day zero.</summary>
    DateTime Today { get; }

    /// <summary>Local date and time.</summary>
    DateTime Now { get; }

    DateTime UtcNow { get; }
}

/// <summary>Reads the machine's clock.</summary>
public sealed class SystemBusinessClock : IBusinessClock
{
    public DateTime Today => DateTime.Today;

    public DateTime Now => DateTime.Now;

    public DateTime UtcNow => DateTime.UtcNow;
}
