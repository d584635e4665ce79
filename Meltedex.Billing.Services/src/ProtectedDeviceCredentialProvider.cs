/*
 * Gets or creates a per-firm secret of 32 random bytes, encrypted with DPAPI for the current
 * Windows user and kept as a primary file plus a backup copy. GetOrCreate holds an exclusive lock
 * file while it calls Read on both copies. Read reports whether each file exists and whether it
 * decrypted and passed validation. A valid primary refreshes the backup, and a valid backup
 * restores the primary. A new secret is generated only when neither file exists; files that exist
 * but can't be read raise an error. Entropy binds each payload to its firm and device ids, so Read
 * and Write must derive it the same way.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Meltedex.Billing.Services;

/// <summary>Windows-wrapped file secret on the signed-in user's local profile.
/// Do not copy this DPAPI file between machines or profiles: decryption is intentionally impossible there.
/// Future mobile clients must use the equivalent platform secure-storage service.</summary>
public sealed class ProtectedDeviceCredentialProvider : IDeviceCredentialProvider
{
    /// <summary>
    /// Read rejects any payload with a different Version, so changing this value turns every
    /// existing file into a damaged one.
    /// </summary>
    private const int FormatVersion = 1;
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);
    /// <summary>
    /// Hashed together with both ids in Entropy; changing these bytes makes every stored file
    /// undecryptable and therefore damaged.
    /// </summary>
    private static readonly byte[] BaseEntropy = Encoding.UTF8
        .GetBytes("Meltedex.Billing.Cloud.DeviceCredential.v1");
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// With 50 ms pauses between tries, a held lock is retried for about two seconds before the
    /// call fails.
    /// </summary>
    private const int LockAttempts = 40;
    private readonly string _directory;

    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DalrovioBilling",
        "CloudCredentials");

    public ProtectedDeviceCredentialProvider() : this(DefaultDirectory) { }

    public ProtectedDeviceCredentialProvider(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new ArgumentException("A device-credential directory is required.", nameof(directory));
        }
        _directory = Path.GetFullPath(directory);
    }

    public DeviceCredential GetOrCreate(Guid firmId, Guid deviceId)
    {
        // ProtectedData works only on Windows, and this guard also covers the Windows-only Read
        // and Write calls below.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "Desktop cloud credentials require Windows DPAPI. Mobile clients need platform secure storage.");
        }
        if (firmId == Guid.Empty)
        {
            throw new ArgumentException("A firm id is required.", nameof(firmId));
        }
        if (deviceId == Guid.Empty)
        {
            throw new ArgumentException("A device id is required.", nameof(deviceId));
        }

        Directory.CreateDirectory(_directory);
        // Files are named by firm id alone, written as 32 hex digits. A different deviceId for the
        // same firm gives a different Entropy and fails the id check, so it reads the existing
        // file as damaged and throws rather than creating a new secret.
        var path = Path.Combine(_directory, $"{firmId:N}.device.v1.bin");
        var backupPath = path + ".backup";
        // The lock is held until the method returns, so reading, repairing and creating happen as
        // one step across processes; the lock file itself is left in place.
        using var _ = Acquire(path + ".lock");
        var primary = Read(path, firmId, deviceId);
        var backup = Read(backupPath, firmId, deviceId);
        if (primary.Credential is not null)
        {
            // Records compare by value, so the backup is rewritten when it is missing, damaged or
            // differs in any field, including CreatedAtUtc.
            if (backup.Credential is null || backup.Credential != primary.Credential)
            {
                Write(backupPath, primary.Credential);
            }
            return primary.Credential;
        }
        if (backup.Credential is not null)
        {
            Write(path, backup.Credential);
            return backup.Credential;
        }
        // A file that exists but has no credential failed decryption or validation. Minting a
        // fresh secret here would silently replace this device's secret, so the method stops
        // instead.
        if (primary.Exists || backup.Exists)
        {
            throw new InvalidOperationException(
                "The protected cloud-device credential and its safety copy are damaged. Keep both files and revoke this device from another administrator account.");
        }
        // 32 random bytes encode to a 44-character Base64 string, which is the decoded length
        // ValidCredential requires on read.
        var created = new DeviceCredential(
            firmId, deviceId,
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), DateTime.UtcNow);
        // The primary is written first. If the process stops before the backup is written, the
        // next call finds a valid primary and writes the missing backup.
        Write(path, created);
        Write(backupPath, created);
        return created;
    }

    private static FileStream Acquire(string lockPath)
    {
        // On the last attempt the exception filter is false, so the FileStream's own IOException
        // reaches the caller.
        for (var attempt = 0; attempt < LockAttempts; attempt++)
        {
            try
            {
                // FileShare.None makes a second open fail with IOException while another process
                // holds the stream; that failure is the lock signal.
                return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.WriteThrough);
            }
            catch (IOException) when (attempt < LockAttempts - 1)
            {
                Thread.Sleep(50);
            }
        }
        throw new IOException("The cloud-device credential is in use by another Meltedex Billing process.");
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static (bool Exists, DeviceCredential? Credential) Read(string path, Guid firmId, Guid deviceId)
    {
        if (!File.Exists(path))
        {
            return (false, null);
        }
        try
        {
            var protectedPayload = File.ReadAllBytes(path);
            // Unprotect succeeds only for the same Windows user and the same firm and device
            // entropy; any mismatch throws CryptographicException, which counts as damage.
            var body = ProtectedData.Unprotect(
                protectedPayload,
                Entropy(firmId, deviceId),
                DataProtectionScope.CurrentUser);
            var stored = JsonSerializer.Deserialize<StoredCredential>(body, Json);
            // The ids inside the decrypted body must also match, and the secret must decode to
            // exactly 32 bytes.
            if (stored is null || stored.Version != FormatVersion || stored.FirmId != firmId ||
                stored.DeviceId != deviceId || stored.CreatedAtUtc == default || !ValidCredential(stored.Credential))
            {
                return (true, null);
            }
            // Non-UTC values are converted with ToUniversalTime, which treats an Unspecified kind
            // as local time.
            var createdAt = stored.CreatedAtUtc.Kind == DateTimeKind.Utc
                ? stored.CreatedAtUtc
                : stored.CreatedAtUtc.ToUniversalTime();
            return (true, new DeviceCredential(firmId, deviceId, stored.Credential, createdAt));
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or IOException or UnauthorizedAccessException)
        {
            // Only these exception types mark a file as damaged; any other exception propagates to
            // the caller.
            return (true, null);
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void Write(string path, DeviceCredential value)
    {
        var stored = new StoredCredential(FormatVersion, value.FirmId, value.DeviceId, value.Credential, value.CreatedAtUtc);
        var body = JsonSerializer.SerializeToUtf8Bytes(stored, Json);
        var protectedBytes = ProtectedData.Protect(
            body, Entropy(value.FirmId, value.DeviceId), DataProtectionScope.CurrentUser);
        // The temporary file sits beside its target, so the move below replaces the target in a
        // single rename and a reader never sees a half-written file.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporaryPath, protectedBytes);
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this cleanup acts only when
            // writing or moving failed.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private static byte[] Entropy(Guid firmId, Guid deviceId)
    {
        // Hashing the prefix with the two 16-byte ids gives 32 bytes of entropy that is unique to
        // each firm and device pair.
        return SHA256.HashData(BaseEntropy.Concat(firmId.ToByteArray()).Concat(deviceId.ToByteArray()).ToArray());
    }

    private static bool ValidCredential(string value)
    {
        try
        {
            // A 44-character string ending in one '=' decodes to 32 bytes and passes; a 24-byte
            // value or malformed Base64 returns false.
            return Convert.FromBase64String(value).Length == 32;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private sealed record StoredCredential(int Version, Guid FirmId, Guid DeviceId, string Credential, DateTime CreatedAtUtc);
}
