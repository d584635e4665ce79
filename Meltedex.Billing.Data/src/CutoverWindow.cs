/*
 * Holds one process-wide write gate that business-write paths consult. CutoverWindow starts with
 * the open gate, Use swaps in another for a cutover or rollback, and Reset puts a fresh open gate
 * back. The open gate never blocks and returns a do-nothing disposable, so callers can always wrap
 * housekeeping writes in a using block.
 */
namespace Meltedex.Billing.Data;

/// <summary>
/// Gates business writes while a master cutover or rollback builds the target
/// ledger. During that window the local database holds a half-built mirror
/// that is not yet the master's, so any write (a billing row, the settings
/// timestamps the next merge push reads) would fork the ledger and strand in a
/// datastore the operation then copies over and deletes.
/// </summary>
public interface ICutoverWriteGate
{
    /// <summary>
    /// True while business writes must be refused; the open gate always reports false.
    /// </summary>
    bool BlocksBusinessWrites { get; }

    /// <summary>
    /// Exempts the caller's own writes from the gate, for the cutover's
    /// internal housekeeping (the "pending" bookkeeping row and the generated
    /// codes it seeds, which are rows a whole-file copy in either direction
    /// carries over on purpose).
    /// </summary>
    IDisposable AllowCutoverWrites();
}

/// <summary>The production gate: no cutover window is active, writes proceed.</summary>
public sealed class OpenCutoverWriteGate : ICutoverWriteGate
{
    public bool BlocksBusinessWrites => false;

    public IDisposable AllowCutoverWrites() => new Nothing();

    private sealed class Nothing : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

/// <summary>
/// The ambient cutover window. The application swaps the gate for an active
/// one while a cutover or rollback runs, restoring the open gate when it
/// finishes (success, disconnect, or failure alike). A process-wide slot
/// rather than connection state: one desktop holds one master connection, and
/// a connection swap closes the window before the new connection opens.
/// </summary>
public static class CutoverWindow
{
    /// <summary>
    /// A single static slot shared by every thread and context; Current returns whatever Use or
    /// Reset last stored.
    /// </summary>
    private static ICutoverWriteGate _gate = new OpenCutoverWriteGate();

    public static ICutoverWriteGate Current => _gate;

    /// <summary>
    /// Installs a gate for the duration of a cutover or rollback and returns
    /// the gate the caller then restores. A null gate installs the open one.
    /// </summary>
    public static ICutoverWriteGate Use(ICutoverWriteGate gate)
    {
        // A null argument falls back to a new open gate, so Current is never null.
        _gate = gate ?? new OpenCutoverWriteGate();
        // Returns the gate just installed, not the one it replaced, so closing the window means
        // calling Reset.
        return _gate;
    }

    /// <summary>Restores the open gate. Call on every exit path of the window.</summary>
    public static void Reset() => _gate = new OpenCutoverWriteGate();
}
