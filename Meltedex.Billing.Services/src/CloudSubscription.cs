/*
 * Copies the subscription fields of a token response into a snapshot record and keeps the newest
 * snapshot for each cloud origin and firm id as a JSON file in one local directory. From returns
 * null when the response carries neither access nor status, which gives callers nothing to save.
 * Save writes a temporary file and then moves it over the destination, so the destination holds a
 * whole earlier or later snapshot rather than a partial write. Read turns a missing, unreadable or
 * malformed file into no snapshot. File names come from a hash of the lowercased origin and the
 * firm id.
 */
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services
{
    /// <summary>
    /// What the desktop knew about the account's subscription when the last token came back.
    /// </summary>
    public sealed record CloudSubscriptionSnapshot(
        string Access,
        string Status,
        DateTime? EndsAtUtc,
        DateTime? ReadOnlyUntilUtc,
        DateTime ObservedAtUtc,
        string? PlanCode = null,
        int? MaximumDevices = null,
        string? AccountIdentifier = null)
    {
        /// <summary>
        /// A snapshot is built when either access or status is present, and the other may then be
        /// null. Offset times are converted to UTC DateTime values, and AccountIdentifier keeps its
        /// default of null.
        /// </summary>
        public static CloudSubscriptionSnapshot? From(CloudTokenResponse tokens, DateTime observedAtUtc) =>
            tokens.SubscriptionAccess is null && tokens.SubscriptionStatus is null
                ? null
                : new CloudSubscriptionSnapshot(
                    tokens.SubscriptionAccess,
                    tokens.SubscriptionStatus,
                    tokens.SubscriptionEndsAtUtc?.UtcDateTime,
                    tokens.ReadOnlyUntilUtc?.UtcDateTime,
                    observedAtUtc,
                    tokens.SubscriptionPlanCode,
                    tokens.SubscriptionMaximumDevices);
    }

    /// <summary>
    /// Keeps the newest subscription snapshot for each API/account pair in a local directory.
    /// A file that cannot be read yields no snapshot.
    /// </summary>
    public sealed class FileCloudSubscriptionSnapshotStore : ICloudSubscriptionSnapshotStore
    {
        /// <summary>
        /// Web defaults give camelCase names and case-insensitive property matching, and the same
        /// options are used for reading and writing so the round trip matches.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
        private readonly string _directory;

        public static string DefaultDirectory => Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "DalrovioBilling", "CloudSubscription");

        public FileCloudSubscriptionSnapshotStore() : this(DefaultDirectory) { }

        public FileCloudSubscriptionSnapshotStore(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("A directory is required.", nameof(directory));
            // Resolved to an absolute path once, so a relative argument keeps pointing at the same
            // folder if the process's current directory changes later.
            _directory = Path.GetFullPath(directory);
        }

        public CloudSubscriptionSnapshot? Read(string cloudOrigin, Guid cloudFirmId)
        {
            try
            {
                var path = PathFor(cloudOrigin, cloudFirmId);
                // A file that exists but holds the JSON literal null also yields null.
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<CloudSubscriptionSnapshot>(File.ReadAllText(path), Json)
                    : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return null;
            }
        }

        public void Save(string cloudOrigin, Guid cloudFirmId, CloudSubscriptionSnapshot snapshot)
        {
            Directory.CreateDirectory(_directory);
            var destination = PathFor(cloudOrigin, cloudFirmId);
            // The temporary file sits beside the destination in the same directory. If the write
            // throws, the previous snapshot is left untouched.
            var temp = destination + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(snapshot, Json));
            // overwrite replaces the previous snapshot for this pair, which keeps only the newest
            // one.
            File.Move(temp, destination, overwrite: true);
        }

        /// <summary>
        /// The key is the SHA-256 of "lowercased-origin|firm-id", with the Guid in D format,
        /// written as lowercase hex and cut to its first 32 characters. Origins that differ only in
        /// letter case therefore share a file.
        /// </summary>
        private string PathFor(string cloudOrigin, Guid cloudFirmId)
        {
            // Local filenames are not contract data; keep opaque whatever the organisation identifier is.
            var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                $"{cloudOrigin.ToLowerInvariant()}|{cloudFirmId:D}"))).ToLowerInvariant()[..32];
            // A name is the 32 hex characters followed by ".subscription.v1.json", with no
            // per-pair subfolder.
            return Path.Combine(_directory, key + ".subscription.v1.json");
        }
    }
}
