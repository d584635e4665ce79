/*
 * Turns the operating system's network notifications into a NetworkAvailable call on the cloud
 * sync signal. Start subscribes once and Dispose unsubscribes. Both handlers are built once in the
 * constructor and kept in fields, so the delegates removed are exactly the ones that were added.
 * Either event may call Raise, which swallows every exception.
 */
using System.Net.NetworkInformation;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Common;

/// <summary>
/// Tells the cloud sync the moment the operating system reports that the network is there again, so a
/// pending send does not wait for some other trigger.
///
/// <para>
/// Two signals are watched: <see cref="NetworkChange.NetworkAvailabilityChanged"/> when it reports the
/// network as available, and <see cref="NetworkChange.NetworkAddressChanged"/> while the network is up.
/// </para>
/// </summary>
public sealed class NetworkReturnWatcher : IDisposable
{
    private readonly ICloudSyncSignal _signal;
    /// <summary>
    /// Kept in a field rather than written inline at subscription, because removing a handler from
    /// a static event needs the same delegate instance. A fresh lambda would leave the original one
    /// subscribed.
    /// </summary>
    private readonly NetworkAvailabilityChangedEventHandler _availability;
    private readonly NetworkAddressChangedEventHandler _address;
    /// <summary>
    /// Prevents a second subscription in Start and a second removal in Dispose. After Dispose,
    /// Start can subscribe again.
    /// </summary>
    private bool _started;

    public NetworkReturnWatcher(ICloudSyncSignal signal)
    {
        _signal = signal;
        _availability = (_, e) => { if (e.IsAvailable) Raise(); };
        _address = (_, _) =>
        {
            // This signal also moves when an address is added or dropped on a LAN that never loses its
            // internet, so it must ask whether the network is <b>up</b> before it claims one has come back.
            if (NetworkInterface.GetIsNetworkAvailable()) Raise();
        };
    }

    /// <summary>
    /// Subscribes to the network notifications; calling it again while started does nothing.
    /// </summary>
    public void Start()
    {
        if (_started) return;
        _started = true;
        NetworkChange.NetworkAvailabilityChanged += _availability;
        NetworkChange.NetworkAddressChanged += _address;
    }

    private void Raise()
    {
        try { _signal.NetworkAvailable(); }
        // A notification can land after the signal has been disposed: it is a wake nobody is listening
        // for, not a fault.
        catch (ObjectDisposedException) { }
        catch (Exception)
        {
            // This handler must never take the process down.
        }
    }

    public void Dispose()
    {
        if (!_started) return;
        _started = false;
        NetworkChange.NetworkAvailabilityChanged -= _availability;
        NetworkChange.NetworkAddressChanged -= _address;
    }
}
