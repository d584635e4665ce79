/*
 * Holds one process-wide access status, which starts as Blocked until something calls Update with
 * an evaluated result. Readers get the latest snapshot through Current or its derived flags.
 * Update swaps in the new record atomically and notifies Changed subscribers only when the value
 * really differs.
 */
namespace Meltedex.Billing.Core;

/// <summary>
/// Process-wide license truth. Infrastructure writes it; presentation and
/// business workflows only read it.
/// </summary>
public static class LicenseRuntime
{
    private static LicenseAccessStatus _current = new(
        LicenseAccessMode.Blocked,
        null,
        null,
        0,
        "Activation is required.");

    /// <summary>Thread-safe snapshot of the current license status.</summary>
    public static LicenseAccessStatus Current => Volatile.Read(ref _current);

    /// <summary>
    /// True when the user can view but every mutation must be refused.
    /// </summary>
    public static bool IsReadOnly => Current.IsReadOnly;

    /// <summary>True in Active mode only — grace and blocked both refuse writes.</summary>
    public static bool CanWrite => Current.Mode == LicenseAccessMode.Active;

    public static event Action<LicenseAccessStatus>? Changed;

    /// <summary>
    /// Publishes a new status and fires <see cref="Changed"/> only when the status
    /// changed, so polling does not spam subscribers.
    /// </summary>
    public static void Update(LicenseAccessStatus status)
    {
        // Exchange returns the old record, so the swap and the comparison act on the same value.
        // Because == is record value equality, publishing an equal status again from a poll fires
        // nothing.
        var previous = Interlocked.Exchange(ref _current, status);
        if (previous == status)
        {
            return;
        }

        // Copying the event to a local means an unsubscribe on another thread, between the null
        // check and the loop, cannot leave it null.
        var changed = Changed;
        if (changed is null)
        {
            return;
        }

        foreach (var d in changed.GetInvocationList())
        {
            try
            {
                ((Action<LicenseAccessStatus>)d)(status);
            }
            catch (Exception)
            {
                // license-lifecycle subscribers are advisory — one broken
                // listener must not stop the other subscribers.
            }
        }
    }
}
