/*
 * Seams between the business services and the background cloud worker. ICloudSyncSignal wakes the
 * worker when local changes are queued, the network returns or the sign-in changes;
 * IBackgroundDatabaseWork lets a caller that replaces the database file hold the worker off until
 * the returned handle is disposed. The no-op versions for installations without a worker are in
 * LocalOnly.cs.
 */
namespace Meltedex.Billing.Services;

/// <summary>Nudges the background cloud worker.</summary>
public interface ICloudSyncSignal
{
    /// <summary>The network came back.</summary>
    void NetworkAvailable();

    /// <summary>New rows were written to the outbox.</summary>
    void QueueChanged();

    /// <summary>The cloud sign-in changed.</summary>
    void AuthenticationChanged();
}

/// <summary>Holds off background database work.</summary>
public interface IBackgroundDatabaseWork
{
    /// <summary>
    /// Stops background work from starting; disposing the handle lets it run again.
    /// </summary>
    IDisposable Pause();
}
