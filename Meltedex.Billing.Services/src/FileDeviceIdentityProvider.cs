/*
 * Gets or creates a random installation GUID and its creation time, stored as plain indented JSON
 * in a primary file plus a backup copy. GetOrCreate takes an exclusive lock file, then reads both
 * copies. A valid primary refreshes the backup, and a valid backup restores the primary. A new
 * identity is created only when neither file exists; files that exist but can't be parsed raise an
 * error.
 */
using System.Text;
using System.Text.Json;

namespace Meltedex.Billing.Services;

/// <summary>Atomic, writer-locked desktop identity. The file has no private material and no user identity.</summary>
public sealed class FileDeviceIdentityProvider : IDeviceIdentityProvider
{
    private const int FormatVersion = 1;
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);
    /// <summary>
    /// Web defaults write camelCase property names; Read must deserialize with these same options
    /// to match the keys.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private const int LockAttempts = 40;
    private readonly string _path;
    private readonly string _backupPath;
    /// <summary>
    /// The lock file sits next to the identity file and stays on disk after use.
    /// </summary>
    private readonly string _lockPath;

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DalrovioBilling", "device-identity.v1.json");

    public FileDeviceIdentityProvider() : this(DefaultPath) { }

    public FileDeviceIdentityProvider(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A device-identity path is required.", nameof(path));
        }
        _path = Path.GetFullPath(path);
        _backupPath = _path + ".backup";
        _lockPath = _path + ".lock";
    }

    public DeviceIdentity GetOrCreate()
    {
        // The folder must exist before the lock file can be opened inside it.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        using var _ = AcquireFileLock();
        var primary = Read(_path);
        var backup = Read(_backupPath);
        if (primary.Identity is not null)
        {
            // Value equality of the records means any differing field, including the timestamp,
            // causes the backup to be rewritten.
            if (backup.Identity is null || backup.Identity != primary.Identity)
            {
                WriteAtomic(_backupPath, primary.Identity);
            }
            return primary.Identity;
        }
        if (backup.Identity is not null)
        {
            WriteAtomic(_path, backup.Identity);
            return backup.Identity;
        }
        // Existing but unreadable files cause an error rather than a new GUID, so the stored
        // identity is never replaced silently.
        if (primary.Exists || backup.Exists)
        {
            throw new InvalidOperationException(
                "The desktop device identity and its safety copy are damaged. Keep both files and contact support; a new identity was not created.");
        }
        // NewGuid sets version bits, so the result is never Guid.Empty, which Read would reject.
        var identity = new DeviceIdentity(Guid.NewGuid(), DateTime.UtcNow);
        // The primary is written before the backup. If the process stops between the two writes,
        // the next call writes the missing backup from the primary.
        WriteAtomic(_path, identity);
        WriteAtomic(_backupPath, identity);
        return identity;
    }

    private FileStream AcquireFileLock()
    {
        // The exception filter lets the final attempt's IOException escape to the caller; earlier
        // failures pause 50 ms and retry.
        for (var attempt = 0; attempt < LockAttempts; attempt++)
        {
            try
            {
                // FileShare.None makes a concurrent open throw IOException, and that failure acts
                // as the lock.
                return new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.WriteThrough);
            }
            catch (IOException) when (attempt < LockAttempts - 1)
            {
                Thread.Sleep(50);
            }
        }
        throw new IOException("The desktop device identity is in use by another Meltedex Billing process.");
    }

    private static (bool Exists, DeviceIdentity? Identity) Read(string path)
    {
        if (!File.Exists(path))
        {
            return (false, null);
        }
        try
        {
            // Encoding.UTF8 reads files with or without a byte-order mark; WriteAtomic writes them
            // without one.
            var stored = JsonSerializer.Deserialize<StoredIdentity>(File.ReadAllText(path, Encoding.UTF8), Json);
            if (stored is null || stored.Version != FormatVersion || stored.DeviceId == Guid.Empty || stored.CreatedAtUtc == default)
            {
                return (true, null);
            }
            // A timestamp with no offset is taken as already UTC, whereas a Local value is shifted
            // to UTC.
            var createdAt = stored.CreatedAtUtc.Kind switch
            {
                DateTimeKind.Utc => stored.CreatedAtUtc,
                DateTimeKind.Local => stored.CreatedAtUtc.ToUniversalTime(),
                _ => DateTime.SpecifyKind(stored.CreatedAtUtc, DateTimeKind.Utc),
            };
            return (true, new DeviceIdentity(stored.DeviceId, createdAt));
        }
        catch (JsonException)
        {
            // Only JSON, I/O and access failures mark a file as damaged; other exceptions
            // propagate to the caller.
            return (true, null);
        }
        catch (IOException)
        {
            return (true, null);
        }
        catch (UnauthorizedAccessException)
        {
            return (true, null);
        }
    }

    private static void WriteAtomic(string path, DeviceIdentity identity)
    {
        var stored = new StoredIdentity(FormatVersion, identity.DeviceId, identity.CreatedAtUtc);
        // Writing to a uniquely named file beside the target, then moving it over the target,
        // replaces the old file in one rename.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(stored, Json), Utf8NoBom);
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// The persisted shape; with the Web options its properties become camelCase JSON keys.
    /// </summary>
    private sealed record StoredIdentity(int Version, Guid DeviceId, DateTime CreatedAtUtc);
}
