/*
 * The desktop's one background sync worker. Each pass keeps the device lease renewed, pushes the
 * outbox in batches until nothing more goes or a batch fails, pulls change pages until the feed
 * says there is no more (within a page budget), uploads due attachments, then republishes the
 * sync status with what the pass saw. Passes run one at a time: the loop between them waits for
 * a signal (a queued change, the network coming back, a new sign-in) or the idle interval, and
 * waits longer after the cloud refused this PC's sign-in. SyncNowAsync runs a pass at once and
 * reports it. Pause holds passes off while other work needs the database to itself, waiting a
 * bounded time for a running pass to end. Nothing here throws into the caller except its own
 * cancellation; a failed pass leaves the last published status in place.
 */
namespace Meltedex.Billing.Services;

public sealed class CloudSyncBackgroundRunner : ICloudSyncSignal, IBackgroundDatabaseWork
{
    /// <summary>Outbox batches pushed in one pass at most, so a long queue cannot hold the pass forever.</summary>
    private const int MaximumBatchesPerPass = 20;

    private readonly CloudFirmLinkService _links;
    private readonly ICloudSyncCredentialSource _credentials;
    private readonly CloudSyncDispatcher _dispatcher;
    private readonly CloudInboundSyncService _inbound;
    private readonly CloudAttachmentUploader _attachments;
    private readonly CloudDeviceLeaseRenewal _leases;
    private readonly CloudSyncStatusService _status;
    private readonly CloudSyncRunnerOptions _options;

    /// <summary>One pass at a time, whether from the loop, SyncNowAsync or a Pause waiting on it.</summary>
    private readonly SemaphoreSlim _pass = new(1, 1);
    /// <summary>Released by every signal; the loop waits on it between passes.</summary>
    private readonly SemaphoreSlim _wake = new(0, int.MaxValue);
    private readonly object _gate = new();
    private CancellationTokenSource? _stop;
    private Task? _loop;
    private int _paused;
    private int _networkReturned;
    private volatile bool _pausedForSignIn;

    public CloudSyncBackgroundRunner(
        CloudFirmLinkService links,
        ICloudSyncCredentialSource credentials,
        CloudSyncDispatcher dispatcher,
        CloudInboundSyncService inbound,
        CloudAttachmentUploader attachments,
        CloudDeviceLeaseRenewal leases,
        CloudSyncStatusService status,
        CloudSyncRunnerOptions? options = null)
    {
        _links = links;
        _credentials = credentials;
        _dispatcher = dispatcher;
        _inbound = inbound;
        _attachments = attachments;
        _leases = leases;
        _status = status;
        _options = (options ?? new CloudSyncRunnerOptions()).Normalized();
    }

    /// <summary>Starts the loop once; later calls do nothing while it runs.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_loop is not null) return;
            _stop = new CancellationTokenSource();
            var token = _stop.Token;
            _loop = Task.Run(() => LoopAsync(token));
        }
    }

    /// <summary>Stops the loop, letting a running pass finish within the shutdown grace.</summary>
    public async Task StopAsync()
    {
        Task? loop;
        CancellationTokenSource? stop;
        lock (_gate)
        {
            loop = _loop;
            stop = _stop;
            _loop = null;
            _stop = null;
        }
        if (loop is null || stop is null) return;
        stop.Cancel();
        try
        {
            await loop.WaitAsync(_options.ShutdownGrace);
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
        {
            // A pass still stuck on the network is abandoned; its work stays queued for next time.
        }
        finally
        {
            stop.Dispose();
        }
    }

    /// <summary>One full pass now, with the inbound page budget of a manual sync.</summary>
    public async Task<CloudSyncNowReport> SyncNowAsync(CancellationToken cancellationToken = default)
    {
        await _pass.WaitAsync(cancellationToken);
        try
        {
            return await PassAsync(_options.SyncNowMaximumPages, forceLeaseCheck: true, cancellationToken);
        }
        finally
        {
            _pass.Release();
        }
    }

    public void QueueChanged() => _wake.Release();

    public void NetworkAvailable()
    {
        // Entries waiting out a backoff because the network was down go on the next pass.
        Interlocked.Exchange(ref _networkReturned, 1);
        _wake.Release();
    }

    public void AuthenticationChanged()
    {
        _pausedForSignIn = false;
        _status.SetPausedForSignIn(false);
        _wake.Release();
    }

    /// <summary>
    /// Holds passes off until the handle is disposed. Waits for a running pass to end, up to the
    /// configured wait; a pass that takes longer finishes on its own while no new one starts.
    /// </summary>
    public IDisposable Pause()
    {
        Interlocked.Increment(ref _paused);
        if (_pass.Wait(_options.PauseWait))
        {
            _pass.Release();
        }
        return new NoBackgroundDatabaseWork.Resume(() =>
        {
            Interlocked.Decrement(ref _paused);
            _wake.Release();
        });
    }

    private async Task LoopAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await _pass.WaitAsync(stop);
                try
                {
                    if (Volatile.Read(ref _paused) == 0)
                    {
                        await PassAsync(1, forceLeaseCheck: false, stop);
                    }
                }
                finally
                {
                    _pass.Release();
                }

                // A refused sign-in waits longer: retrying it every few seconds only earns a lockout.
                var idle = _pausedForSignIn ? _options.SignInPause : _options.IdleInterval;
                await _wake.WaitAsync(idle, stop);
                // Signals that arrive together are served by one pass.
                while (_wake.CurrentCount > 0 && _wake.Wait(0))
                {
                }
                await Task.Delay(_options.MinimumDelay, stop);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
                // A pass that failed outright is tried again after the idle interval; what it
                // had queued stays queued.
                try { await Task.Delay(_options.IdleInterval, stop); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    /// <summary>Push, pull and attachments for the linked firm; the caller holds the pass gate.</summary>
    private async Task<CloudSyncNowReport> PassAsync(int inboundPageBudget, bool forceLeaseCheck, CancellationToken cancellationToken)
    {
        if (_links.Current() is null)
        {
            await _status.RefreshAsync(cancellationToken);
            return new CloudSyncNowReport(
                new CloudSyncDispatchReport(Failure: CloudSyncTransportFailure.Unconfigured, FailureCode: CloudSyncErrorCodes.Unconfigured),
                0, 0, false, CloudApiFailure.Unconfigured, CloudSyncErrorCodes.Unconfigured);
        }

        _status.SetRunActive(true);
        try
        {
            CloudLeaseRenewalOutcome lease;
            // While the opening checkpoint holds the books, the renewed lease cannot be saved; the
            // pass still pushes and pulls, and the lease is renewed on a later pass.
            try { lease = await _leases.RenewIfDueAsync(cancellationToken, forceLeaseCheck); }
            catch (InvalidOperationException) { lease = CloudLeaseRenewalOutcome.Failed; }
            var credentials = await _credentials.CurrentAsync(cancellationToken);
            _status.SetNoCredentials(credentials is null);

            if (Interlocked.Exchange(ref _networkReturned, 0) == 1)
            {
                await _dispatcher.ClearBackoffAsync(cancellationToken);
            }

            var outbound = await PushAsync(cancellationToken);

            var pages = 0;
            var applied = 0;
            var hasMore = false;
            var inboundFailure = CloudApiFailure.None;
            string? inboundCode = null;
            while (pages < inboundPageBudget)
            {
                var pulled = await _inbound.PullOnceAsync(cancellationToken);
                pages++;
                applied += pulled.Applied;
                hasMore = pulled.HasMore;
                inboundFailure = pulled.Failure;
                inboundCode = pulled.ErrorCode;
                if (pulled.Stopped || !pulled.HasMore) break;
            }

            await _attachments.UploadDueAsync(cancellationToken);

            var report = new CloudSyncNowReport(outbound, pages, applied, hasMore, inboundFailure, inboundCode);
            _pausedForSignIn = report.NeedsSignIn || lease == CloudLeaseRenewalOutcome.SignInRequired;
            _status.SetPausedForSignIn(_pausedForSignIn);
            _status.SetUnreachable(
                outbound.Failure is CloudSyncTransportFailure.Network or CloudSyncTransportFailure.Timeout
                || inboundFailure is CloudApiFailure.Network or CloudApiFailure.Timeout);
            await _status.RefreshAsync(cancellationToken);
            // More pages waiting are fetched on the next pass, which comes at once.
            if (hasMore && inboundFailure == CloudApiFailure.None) _wake.Release();
            return report;
        }
        finally
        {
            _status.SetRunActive(false);
        }
    }

    /// <summary>Outbox batches until one sends nothing or fails; the counts of all of them together.</summary>
    private async Task<CloudSyncDispatchReport> PushAsync(CancellationToken cancellationToken)
    {
        var total = new CloudSyncDispatchReport();
        for (var batch = 0; batch < MaximumBatchesPerPass; batch++)
        {
            var report = await _dispatcher.DispatchOnceAsync(cancellationToken);
            total = new CloudSyncDispatchReport(
                total.RecoveredStale + report.RecoveredStale,
                total.Sent + report.Sent,
                total.Acknowledged + report.Acknowledged,
                total.Conflicted + report.Conflicted,
                total.Failed + report.Failed,
                total.Retrying + report.Retrying,
                total.IgnoredAcknowledgements + report.IgnoredAcknowledgements,
                total.TransportCalls + report.TransportCalls,
                total.EncodedBytes + report.EncodedBytes,
                report.Failure,
                report.FailureCode,
                report.Cancelled);
            if (report.Sent == 0 || report.Failure != CloudSyncTransportFailure.None || report.Cancelled) break;
        }
        return total;
    }
}
