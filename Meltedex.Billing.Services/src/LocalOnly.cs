/*
 * No-op versions of the background-pause and sync-signal services for installations with no cloud
 * worker.
 */
namespace Meltedex.Billing.Services;

/// <summary>Standalone mode has no inbound cloud work to pause.</summary>
public sealed class NoBackgroundDatabaseWork : IBackgroundDatabaseWork
{
    /// <summary>
    /// The returned handle has no release action, so disposing it does nothing.
    /// </summary>
    public IDisposable Pause() => new Resume(null);

    internal sealed class Resume(Action? release) : IDisposable
    {
        /// <summary>
        /// The exchange clears the action atomically, so it runs at most once even when Dispose is
        /// called repeatedly or concurrently.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref release, null)?.Invoke();
    }
}

/// <summary>Standalone environments have no cloud worker attached.</summary>
public sealed class NoCloudSyncSignal : ICloudSyncSignal
{
    public void NetworkAvailable() { }
    public void QueueChanged() { }
    public void AuthenticationChanged() { }
}
