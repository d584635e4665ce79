/*
 * Stores one DPAPI-encrypted session file per origin, firm and device, named by a hash of those
 * three values. Save writes JSON to a temporary file and moves it over the old one, then removes
 * any uncertain marker. Read checks, in order, for a missing directory, an uncertain marker and a
 * missing session file before it decrypts and validates the file. Save and Clear share a
 * per-session lock file, while refreshers hold a separate refresh lock. MarkRefreshUncertain
 * leaves a marker that makes Read report Uncertain until Save or Clear removes it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.Versioning;
using System.IO;
namespace Meltedex.Billing.Services;
public sealed class ProtectedCloudSessionStore : ICloudSessionStore
{
    private const int FormatVersion = 1;
    private const int LockAttempts = 40;
    private static readonly byte[] BaseEntropy = Encoding.UTF8.GetBytes("Meltedex.Billing.Cloud.Session.v1");
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _directory;
    public static string DefaultDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DalrovioBilling", "CloudSessions");
    public ProtectedCloudSessionStore() : this(DefaultDirectory) { }
    public ProtectedCloudSessionStore(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("A session directory is required.", nameof(directory));
        // Relative paths are resolved against the current directory once, here, so later changes
        // to it do not move the store.
        _directory = Path.GetFullPath(directory);
    }
    public IDisposable AcquireRefreshLock(string cloudOrigin, Guid cloudFirmId, Guid deviceId,
        CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "Desktop cloud sessions require Windows DPAPI. Mobile clients need platform secure storage.");
        Directory.CreateDirectory(_directory);
        // The refresh lock is a different file from the save lock, so a holder of it can still
        // call Save; with int.MaxValue attempts it waits in 50 ms steps until it gets the lock or
        // the token is cancelled.
        return Acquire(Path.Combine(_directory, $"{Key(cloudOrigin, cloudFirmId, deviceId)}.session.v1.refresh.lock"),
            int.MaxValue, cancellationToken);
    }
    public CloudSessionLookup Read(string cloudOrigin, Guid cloudFirmId, Guid deviceId)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "Desktop cloud sessions require Windows DPAPI. Mobile clients need platform secure storage.");
        var file = Key(cloudOrigin, cloudFirmId, deviceId);
        var path = Path.Combine(_directory, $"{file}.session.v1.bin");
        var uncertain = path + ".uncertain";
        if (!Directory.Exists(_directory)) return new(CloudSessionState.None, null);
        // The marker is checked before the session file, so a refresh that may have been
        // interrupted hides even a valid stored session.
        if (File.Exists(uncertain)) return new(CloudSessionState.Uncertain, null);
        if (!File.Exists(path)) return new(CloudSessionState.None, null);
        var session = Read(path, cloudOrigin, cloudFirmId, deviceId);
        if (session is null) return new(CloudSessionState.Damaged, null);
        // A token expiring exactly now counts as Expired; only Available returns the session.
        return session.RefreshTokenExpiresAtUtc <= DateTime.UtcNow ? new(CloudSessionState.Expired, null) : new(CloudSessionState.Available, session);
    }
    public void MarkRefreshUncertain(string cloudOrigin, Guid cloudFirmId, Guid deviceId)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "Desktop cloud sessions require Windows DPAPI. Mobile clients need platform secure storage.");
        Directory.CreateDirectory(_directory);
        var path = Path.Combine(_directory, $"{Key(cloudOrigin, cloudFirmId, deviceId)}.session.v1.bin.uncertain");
        // Only the marker's existence matters; write-through plus Flush(true) pushes it to disk
        // before the refresh goes on. No lock is taken here.
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.WriteThrough);
        stream.WriteByte(1);
        stream.Flush(true);
    }
    public void Save(CloudStoredSession session)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "Desktop cloud sessions require Windows DPAPI. Mobile clients need platform secure storage.");
        ArgumentNullException.ThrowIfNull(session);
        Directory.CreateDirectory(_directory);
        var key = Key(session.CloudOrigin, session.CloudFirmId, session.DeviceId);
        var path = Path.Combine(_directory, $"{key}.session.v1.bin");
        var uncertain = path + ".uncertain";
        // Up to 40 tries 50 ms apart, about two seconds, before giving up.
        using var _ = Acquire(path + ".lock", LockAttempts, CancellationToken.None);
        Write(path, session);
        // The marker is deleted only after the new file is in place, so a crash between the two
        // steps still leaves the session Uncertain.
        if (File.Exists(uncertain)) File.Delete(uncertain);
    }
    public void Clear(string cloudOrigin, Guid cloudFirmId, Guid deviceId)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(
            "Desktop cloud sessions require Windows DPAPI. Mobile clients need platform secure storage.");
        if (!Directory.Exists(_directory)) return;
        var path = Path.Combine(_directory, $"{Key(cloudOrigin, cloudFirmId, deviceId)}.session.v1.bin");
        using var _ = Acquire(path + ".lock", LockAttempts, CancellationToken.None);
        foreach (var file in new[] { path, path + ".uncertain" }) if (File.Exists(file)) File.Delete(file);
    }
    /// <summary>
    /// The key is SHA-256 over lower-cased origin, firm and device in "N" form, rendered as 64
    /// upper-case hex characters and cut to the first 32. A null origin hashes like an empty one.
    /// </summary>
    private static string Key(string cloudOrigin, Guid cloudFirmId, Guid deviceId) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes($"{(cloudOrigin ?? string.Empty).ToLowerInvariant()}|{cloudFirmId:N}|{deviceId:N}")))[..32];

    [SupportedOSPlatform("windows")]
    private static CloudStoredSession? Read(string path, string origin, Guid firmId, Guid deviceId)
    {
        try
        {
            // The entropy must match the one used by Write, so a file copied under another
            // session's name fails to decrypt and is reported as Damaged.
            var data = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(origin, firmId, deviceId),
                DataProtectionScope.CurrentUser);
            var stored = JsonSerializer.Deserialize<Stored>(data, Json);
            // The origin is compared ignoring case, in line with the lower-cased key and entropy.
            if (stored is null || stored.Version != FormatVersion || stored.CloudFirmId != firmId ||
                stored.DeviceId != deviceId || !string.Equals(stored.CloudOrigin, origin, StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(stored.RefreshToken)) return null;
            // Values of other kinds go through ToUniversalTime, which treats Unspecified as local
            // time.
            var expires = stored.RefreshTokenExpiresAtUtc.Kind == DateTimeKind.Utc
                ? stored.RefreshTokenExpiresAtUtc : stored.RefreshTokenExpiresAtUtc.ToUniversalTime();
            return new CloudStoredSession(stored.CloudOrigin, stored.CloudFirmId, stored.DeviceId, stored.RefreshToken,
                expires, stored.AccountEmail);
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private static void Write(string path, CloudStoredSession session)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new Stored(FormatVersion, session.CloudOrigin, session.CloudFirmId,
            session.DeviceId, session.RefreshToken, session.RefreshTokenExpiresAtUtc, session.AccountIdentifier), Json);
        var protectedData = ProtectedData.Protect(payload, Entropy(session.CloudOrigin, session.CloudFirmId, session.DeviceId),
            DataProtectionScope.CurrentUser);
        // A random name per write keeps concurrent writers from sharing a temporary file.
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096,
                FileOptions.WriteThrough))
            {
                stream.Write(protectedData);
                stream.Flush(true);
            }
            // The replace happens only after the data is flushed to disk, so readers see either
            // the old file or the complete new one.
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static FileStream Acquire(string lockPath, int attempts, CancellationToken cancellationToken)
    {
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // FileShare.None makes the open itself the lock; the returned stream holds it until
            // disposed.
            try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.WriteThrough); }
            catch (IOException) when (attempt < attempts - 1) { Thread.Sleep(50); }
        }
        throw new IOException("The cloud session is in use by another Meltedex Billing process.");
    }

    /// <summary>
    /// The base bytes, lower-cased origin and the two GUIDs' raw bytes are hashed into a fixed
    /// 32-byte value, binding each ciphertext to its session.
    /// </summary>
    private static byte[] Entropy(string origin, Guid firmId, Guid deviceId) => SHA256.HashData(
        BaseEntropy.Concat(Encoding.UTF8.GetBytes((origin ?? string.Empty).ToLowerInvariant()))
            .Concat(firmId.ToByteArray()).Concat(deviceId.ToByteArray()).ToArray());
    /// <summary>
    /// Web defaults give camel-cased JSON names.
    /// </summary>
    private sealed record Stored(int Version, string CloudOrigin, Guid CloudFirmId, Guid DeviceId, string RefreshToken,
        DateTime RefreshTokenExpiresAtUtc, string AccountEmail);
}
