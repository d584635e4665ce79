using System;

namespace Meltedex.Billing.Data;

/// <summary>
/// Allows explicit cutover-gate and rollback-marker persistence while a billing cutover block is active.
/// </summary>
public interface ICutoverWriteGate
{
    /// <summary>
    /// True when business writes are blocked by an active cutover.
    /// </summary>
    bool BlocksBusinessWrites { get; }

    /// <summary>
    /// Opens an explicit cutover write window.
    /// </summary>
    IDisposable AllowCutoverWrites();
}
