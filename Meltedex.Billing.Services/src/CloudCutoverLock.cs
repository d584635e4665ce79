/*
 * The handoff lock of a cloud cutover, and the write gate that stands on it. The lock is held
 * from the moment the statement is queued until the cloud confirms the checkpoint, and it has to
 * survive a restart: the question "is this PC still mid-handoff?" is asked after every in-memory
 * flag is gone. So it lives in a small file, written whole and moved into place, and is kept in
 * memory beside it so the gate can be asked on every save without touching the disk. One desktop
 * holds one cutover at a time. While the lock is held, the gate refuses business writes except
 * inside AllowCutoverWrites, which the cutover itself uses for the commands it queues.
 */
using System.Text.Json;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services;

/// <summary>Who holds the handoff lock, for which firm and which snapshot.</summary>
public sealed record CloudCutoverLockState(Guid SnapshotId, Guid CloudFirmId, string Owner);

public sealed class CloudCutoverLock
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _path;
    private readonly object _gate = new();
    private CloudCutoverLockState? _current;
    private bool _loaded;

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DalrovioBilling", "cloud-cutover.lock.v1.json");

    public CloudCutoverLock() : this(DefaultPath) { }

    public CloudCutoverLock(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A lock path is required.", nameof(path));
        _path = Path.GetFullPath(path);
    }

    /// <summary>The lock as it stands, or null when no handoff holds it.</summary>
    public CloudCutoverLockState? Current()
    {
        lock (_gate)
        {
            if (!_loaded)
            {
                _current = Load();
                _loaded = true;
            }
            return _current;
        }
    }

    /// <summary>Takes the lock for one snapshot; refused while any handoff holds it.</summary>
    public Result Acquire(Guid snapshotId, Guid cloudFirmId, string owner)
    {
        lock (_gate)
        {
            if (Current() is not null)
            {
                return Result.Fail("A cloud opening checkpoint is already in progress. Sync it or stop it explicitly.");
            }
            var state = new CloudCutoverLockState(snapshotId, cloudFirmId, owner);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var temporary = _path + ".tmp";
                File.WriteAllText(temporary, JsonSerializer.Serialize(state, Json));
                File.Move(temporary, _path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Result.Fail("The cloud opening checkpoint could not be started on this PC: " + ex.Message);
            }
            _current = state;
            return Result.Ok();
        }
    }

    /// <summary>
    /// Lets go of the lock held for <paramref name="snapshotId"/>. Another handoff's lock is left
    /// alone unless <paramref name="force"/> is set. Releasing a lock nobody holds is fine.
    /// </summary>
    public Result Release(Guid snapshotId, bool force = false)
    {
        lock (_gate)
        {
            var held = Current();
            if (held is null)
            {
                return Result.Ok();
            }
            if (!force && held.SnapshotId != snapshotId)
            {
                return Result.Fail("Another cloud opening checkpoint holds this PC. Finish or stop that one first.");
            }
            try
            {
                File.Delete(_path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Result.Fail("The cloud opening checkpoint could not be closed on this PC: " + ex.Message);
            }
            _current = null;
            return Result.Ok();
        }
    }

    /// <summary>
    /// A file that cannot be read still means a handoff was under way: it is read as held, by an
    /// unknown snapshot, so writes stay stopped until someone stops it on purpose.
    /// </summary>
    private CloudCutoverLockState? Load()
    {
        if (!File.Exists(_path)) return null;
        try
        {
            return JsonSerializer.Deserialize<CloudCutoverLockState>(File.ReadAllText(_path), Json)
                   ?? new CloudCutoverLockState(Guid.Empty, Guid.Empty, "unknown");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new CloudCutoverLockState(Guid.Empty, Guid.Empty, "unknown");
        }
    }
}

/// <summary>The write gate of the desktop: closed to business writes while the handoff lock is held.</summary>
public sealed class CutoverWriteGate : ICutoverWriteGate
{
    private readonly CloudCutoverLock _lock;
    /// <summary>Per async flow, so only the cutover's own writes pass while it runs.</summary>
    private readonly AsyncLocal<int> _allowed = new();

    public CutoverWriteGate(CloudCutoverLock cutoverLock) => _lock = cutoverLock;

    public bool BlocksBusinessWrites => _allowed.Value == 0 && _lock.Current() is not null;

    public IDisposable AllowCutoverWrites()
    {
        var prior = _allowed.Value;
        _allowed.Value = prior + 1;
        return new Allowance(this, prior);
    }

    private sealed class Allowance(CutoverWriteGate owner, int prior) : IDisposable
    {
        private CutoverWriteGate? _owner = owner;

        /// <summary>Restores the depth seen at entry, once, however often it is disposed.</summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _owner, null) is { } gate) gate._allowed.Value = prior;
        }
    }
}
