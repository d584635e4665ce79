/*
 * Runs a one-minute background loop that, under a single non-blocking gate, first makes the day's
 * automatic backup when none exists for today's local date, then adds a checkpoint once committed
 * data has changed, stayed quiet for 45 seconds and the policy interval has passed. A successful
 * daily backup is handed to a fire-and-forget offsite step that copies it to the sync folder and,
 * when signed in, uploads it to the cloud. An interlocked flag allows only one offsite step at a
 * time. Start must run before any periodic pass; BackupOnShutdown takes a final checkpoint;
 * Dispose cancels the loop. Failures surface through LastWarning instead of being thrown.
 */
using System.Diagnostics;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>
/// Keeps recovery points fresh while the application is open. The daily local backup
/// is also copied offsite; a checkpoint is added only when committed writes have changed
/// the data since the last protection point.
/// </summary>
public sealed class BackupProtectionService : IDisposable
{
    private readonly MaintenanceService _maintenance;
    private readonly CloudBackupService _cloud;
    /// <summary>
    /// Allows one protection pass at a time; callers try it with a zero timeout and skip their pass
    /// rather than queue when it is taken.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// CommittedDataActivity.Version at the last successful checkpoint; an equal current value
    /// means nothing new needs protecting.
    /// </summary>
    private long _protectedVersion;
    /// <summary>
    /// Time of the last checkpoint; MinValue lets the first interval check pass at once.
    /// </summary>
    private DateTime _lastLocalUtc = DateTime.MinValue;
    /// <summary>
    /// 1 while an offsite copy runs, 0 otherwise; set with Interlocked.Exchange so a second copy
    /// returns immediately.
    /// </summary>
    private int _offsiteBackupInProgress;
    // Written in the background loop, read by the UI thread. Volatile gives both
    // threads a fresh value without taking the backup gate, which the loop holds for
    // the whole duration of a disk copy.
    private string? _lastWarning;
    /// <summary>
    /// Progress text from the offsite step, cleared to null when it ends, and read without the gate
    /// like LastWarning.
    /// </summary>
    private string? _currentOperation;
    public string? LastWarning => Volatile.Read(ref _lastWarning);

    public string? CurrentOperation => Volatile.Read(ref _currentOperation);

    public BackupProtectionService(MaintenanceService maintenance, CloudBackupService cloud)
    {
        _maintenance = maintenance;
        _cloud = cloud;
    }

    public void Start()
    {
        // A second call does nothing because _loop is never reset, so one instance runs at most
        // one loop.
        if (_loop is not null) return;
        // Baselines the version so data already present at start does not count as a change
        // needing a checkpoint.
        _protectedVersion = CommittedDataActivity.Version;
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunLoopAsync(_cts.Token));
    }

    /// <summary>
    /// Passes null for keepLast and shares the in-progress flag, so it is skipped while a daily
    /// copy is running.
    /// </summary>
    public async Task UploadStartupBackupAsync(string path)
        => await ProtectOffsiteAsync(path, null);

    private async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        // The first pass runs one minute after Start, not immediately.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
                await RunOnceAsync(DateTime.UtcNow, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Any other exception ends the loop for good; it is only traced, and Start will not
            // restart it.
            Trace.WriteLine("Backup protection stopped: " + ex);
        }
    }

    /// <summary>
    /// utcNow is a parameter so a pass can be driven with a chosen clock; the loop passes
    /// DateTime.UtcNow.
    /// </summary>
    internal async Task RunOnceAsync(DateTime utcNow, CancellationToken cancellationToken = default)
    {
        // Returns at once if another pass or BackupOnShutdown holds the gate, so overlapping ticks
        // are dropped.
        if (!await _gate.WaitAsync(0, cancellationToken)) return;
        try
        {
            // Once per day, protect even a quiet installation. This avoids stale offsite
            // protection when no bill or document changed that day.
            var last = _maintenance.LastAutomaticBackup();
            // Compares local calendar dates: a last backup at 23:50 yesterday and a tick at 00:05
            // today triggers one; any backup earlier today does not.
            if (last is null || last.Value.LocalDateTime.Date < utcNow.ToLocalTime().Date)
            {
                var auto = _maintenance.AutoBackup();
                // The verified local file is safe immediately. Remote protection must
                // never delay the billing loop on a slow connection. It runs
                // independently and is attempted once per day after the local copy succeeds.
                if (auto.Success) _ = Task.Run(() => ProtectOffsiteAsync(auto.Value, null), cancellationToken);
                else if (!auto.Success) SetWarning(auto.Error);
            }

            var version = CommittedDataActivity.Version;
            if (version == _protectedVersion) return;
            // Let rapid changes finish. Waiting until the data has been quiet for a short
            // while avoids copying the same unstable state repeatedly.
            if (utcNow - CommittedDataActivity.LastChangedUtc < TimeSpan.FromSeconds(45)) return;
            var policy = _maintenance.CurrentProtectionPolicy();
            // Example: with a 30-minute interval and the last checkpoint at 10:00, changes settled
            // at 10:20 wait for the 10:30 tick.
            if (utcNow - _lastLocalUtc < policy.LocalCheckpointInterval) return;

            var result = _maintenance.CheckpointBackup(policy.LocalCheckpointRetention);
            if (!result.Success)
            {
                SetWarning(result.Error);
                return;
            }
            // Records the version read before the checkpoint, so writes committed during the copy
            // still differ and get a later checkpoint.
            _protectedVersion = version;
            _lastLocalUtc = utcNow;
            // A successful checkpoint clears any earlier warning, including one left by an offsite
            // copy.
            Volatile.Write(ref _lastWarning, null);
        }
        finally { _gate.Release(); }
    }

    public void BackupOnShutdown()
    {
        // Skips entirely when a loop pass holds the gate, so shutdown never waits on a running
        // backup.
        if (!_gate.Wait(0)) return;
        try
        {
            // No quiet-period or interval checks here: any unprotected change is checkpointed
            // before exit.
            if (CommittedDataActivity.Version == _protectedVersion) return;
            var result = _maintenance.CheckpointBackup(_maintenance.CurrentProtectionPolicy().LocalCheckpointRetention);
            if (!result.Success)
            {
                SetWarning(result.Error);
                return;
            }
            _protectedVersion = CommittedDataActivity.Version;
        }
        finally { _gate.Release(); }
    }

    public void Dispose()
    {
        // Cancelling ends the timer wait; maintenance calls inside a pass take no token and run to
        // completion.
        _cts?.Cancel();
        try { _loop?.Wait(TimeSpan.FromSeconds(2)); } catch { /* process is closing */ }
        _cts?.Dispose();
        // The gate is disposed only if the loop finished or never started, since a running pass
        // still releases it.
        if (_loop?.IsCompleted != false) _gate.Dispose();
    }

    private void SetWarning(string? warning)
    {
        Volatile.Write(ref _lastWarning, warning);
        // Also traced, so warnings reach diagnostics even if the UI never reads LastWarning.
        Trace.WriteLine(warning);
    }

    private async Task ProtectOffsiteAsync(string path, int? keepLast)
    {
        // Returns if the flag was already 1, so a startup upload and a daily copy never overlap.
        if (Interlocked.Exchange(ref _offsiteBackupInProgress, 1) != 0) return;
        try
        {
            // This is operational copying, not the billing data path. Keep it off the
            // UI/billing thread so shutdown and normal bills are never delayed behind it.
            var local = await Task.Run(() => _maintenance.ExportDailyBackupToOneDrive(
                path,
                keepLast: keepLast,
                progress: status => Volatile.Write(ref _currentOperation, status)));
            // Copying to the computer's sync folder is a convenience; a failure only
            // raises a warning.
            if (!local.Success) SetWarning(local.Error);

            // The cloud copy is independent of the computer's backup folder.
            // It is attempted after the verified local daily file exists, and a cloud
            // error never blocks billing.
            if (_cloud.IsConfigured && _cloud.IsSignedIn)
            {
                Volatile.Write(ref _currentOperation, "Uploading encrypted daily backup to Google Drive");
                // Uploads the same local daily file and runs even when the sync-folder copy
                // failed.
                var cloud = await _cloud.UploadBackupAsync(path, keepLast);
                if (!cloud.Success)
                    SetWarning("Daily Google Drive backup is delayed: " + cloud.Error);
            }
        }
        finally
        {
            Volatile.Write(ref _currentOperation, null);
            // Cleared in finally so the next daily copy can run even after an exception.
            Volatile.Write(ref _offsiteBackupInProgress, 0);
        }
    }
}
