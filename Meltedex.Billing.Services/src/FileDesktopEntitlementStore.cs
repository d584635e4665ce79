/*
 * Stores one signed entitlement envelope per origin, firm and device, as a JSON file in a single
 * directory. PathFor hashes the lowercased origin and both IDs into the filename. Save writes a
 * temporary file and then moves it over the target. Read returns null for a missing, unreadable or
 * unparsable file instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;

/// <summary>
/// Persists the newest signed cloud decision on this device.
///
/// Envelopes are public signed data, not secrets, so no credential is read here and no DPAPI is
/// involved. Every write goes through a same-directory temporary file followed by replacement,
/// so a read never observes a partial envelope and an interrupted save cannot turn the last
/// decision into corrupt JSON.
///
/// The filename is a short deterministic digest of origin + firm + device. It avoids leaking the
/// full cloud origin and IDs through directory listings while keeping each seat independent.
/// </summary>
public sealed class FileDesktopEntitlementStore : IDesktopEntitlementStore
{
    /// <summary>
    /// A folder under the user's local application data. Each slot in it is isolated by a
    /// digest of cloud origin, cloud firm and device.
    /// </summary>
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DalrovioBilling", "CloudEntitlements");

    private readonly string _directory;

    public FileDesktopEntitlementStore() : this(DefaultDirectory) { }

    public FileDesktopEntitlementStore(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new ArgumentException("A directory is required.", nameof(directory));
        }
        // The path is made absolute once, so a relative directory is resolved against the working
        // directory at construction time.
        _directory = Path.GetFullPath(directory);
    }

    public DesktopEntitlementEnvelope? Read(string cloudOrigin, Guid cloudFirmId, Guid deviceId)
    {
        try
        {
            var path = PathFor(cloudOrigin, cloudFirmId, deviceId);
            return File.Exists(path)
                ? System.Text.Json.JsonSerializer.Deserialize<DesktopEntitlementEnvelope>(File.ReadAllText(path), Json)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    public void Save(string cloudOrigin, Guid cloudFirmId, Guid deviceId, DesktopEntitlementEnvelope envelope)
    {
        // Unlike Read, Save lets IO and access errors propagate. DesktopEntitlementKeeper.Keep
        // catches IOException and UnauthorizedAccessException.
        Directory.CreateDirectory(_directory);
        var path = PathFor(cloudOrigin, cloudFirmId, deviceId);
        // The temporary file sits beside the target, so the move stays within one directory and
        // one volume.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, System.Text.Json.JsonSerializer.Serialize(envelope, Json));
        // The overwrite replaces any earlier decision for the same seat. A crash before this line
        // leaves the old file as it was.
        File.Move(temporary, path, overwrite: true);
    }

    private string PathFor(string cloudOrigin, Guid cloudFirmId, Guid deviceId)
    {
        // Only the origin is lowercased; D-format GUIDs are already lowercase, so the same seat
        // always maps to the same file.
        var identity = $"{cloudOrigin.ToLowerInvariant()}|{cloudFirmId:D}|{deviceId:D}";
        // Keeps 32 of the 64 hex characters, which is the first 16 bytes of the SHA-256 digest.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))).ToLowerInvariant()[..32];
        return Path.Combine(_directory, digest + ".entitlement.v1.json");
    }

    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive reading.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web);
}
