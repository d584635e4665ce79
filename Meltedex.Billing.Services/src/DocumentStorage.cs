/*
 * Keeps each firm's document files in its own folder under the user's application data, and links
 * each database backup to an encrypted zip snapshot of that folder. BackupTo fingerprints the
 * store. For automatic backups it reuses the latest automatic snapshot whose stored fingerprint
 * matches, instead of writing a new one. ApplicableArchive lets a backup with no companion of its
 * own fall back to that earlier snapshot. RestoreFrom extracts into a staging folder and swaps it
 * in. Archives are built as a plain staging zip, then encrypted into place, and plain temporary
 * copies are deleted in finally blocks.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Stores attachment file contents in a per-firm documents folder, addressed by the stored
/// file name, and snapshots that folder into a companion archive next to each database backup.
/// </summary>
public static class DocumentStorage
{
    /// <summary>
    /// Default for RotateAutomaticArchives: the three newest automatic snapshots of a firm are
    /// kept.
    /// </summary>
    public const int AutomaticArchiveRetention = 3;

    /// <summary>
    /// Zip entry that holds the store's fingerprint. It is skipped when files are archived and
    /// deleted after extraction, so it never becomes a stored document.
    /// </summary>
    private const string ManifestEntry = ".dalrovio-documents-manifest.sha256";

    /// <summary>
    /// Resolves to ApplicationData/DalrovioBilling/Documents/&lt;Safe(name)&gt;, so every method
    /// here works on the same per-firm folder.
    /// </summary>
    public static string FirmRoot(string databaseName)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalrovioBilling", "Documents", Safe(databaseName));

    /// <summary>Companion to a SQL backup file, named after it: one document snapshot per backup.</summary>
    public static string CompanionArchive(string backupPath) => backupPath + ".documents.zip";

    /// <summary>
    /// Layout inside the firm folder is EntityType/EntityId/StoredFileName. Two rows with the same
    /// stored name on the same entity resolve to the same file.
    /// </summary>
    public static string AttachmentPath(string databaseName, DocumentAttachment row)
        => Path.Combine(FirmRoot(databaseName), row.EntityType, row.EntityId.ToString(), row.StoredFileName);

    /// <summary>Total size of the firm's stored documents.</summary>
    public static long TotalBytes(string databaseName)
    {
        var root = FirmRoot(databaseName);
        if (!Directory.Exists(root))
        {
            return 0;
        }
        // A file that vanishes or is locked during the walk makes the whole total 0, not a partial
        // sum.
        try
        {
            return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Sum(x => new FileInfo(x).Length);
        }
        catch (IOException)
        {
            return 0;
        }
        catch (UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// How many extra bytes writing this snapshot will need — zero when a companion archive
    /// already holds identical content, so the disk check doesn't refuse to rewrite an unchanged
    /// backup just because the firm's store is larger than the free space.
    /// Checkpoints never embed documents, so they need none.
    /// </summary>
    public static long RequiredSnapshotBytes(string backupPath, string databaseName, string? password = null)
    {
        // Same rule BackupTo uses: checkpoints never get a document archive.
        if (Path.GetFileName(backupPath).Contains("_Checkpoint_", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        var total = TotalBytes(databaseName);
        // An empty store needs nothing. Non-automatic backups always write a fresh archive, so
        // they need the full size.
        if (total == 0 || !IsRollingSnapshot(backupPath))
        {
            return total;
        }

        password ??= DatabaseKeyStore.CurrentPassword;
        var latest = LatestArchive(Path.GetDirectoryName(Path.GetFullPath(backupPath))!, databaseName, automaticOnly: true);
        // Example: a 500 MB store whose newest automatic snapshot has the same fingerprint needs 0
        // bytes. An unreadable snapshot yields null, which never matches, so the full 500 MB is
        // required.
        return latest is not null && ReadFingerprint(latest, password) == Fingerprint(FirmRoot(databaseName))
            ? 0
            : total;
    }

    // Hashed so two firms whose names sanitise alike can never share a documents folder.
    private static string Safe(string value)
    {
        // Example: "My Firm #2" becomes "MyFirm2_" followed by the first 10 hex digits of the
        // SHA-256 of the full original name. A name with no letters or digits falls back to
        // "Firm".
        var readable = new string(value.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
        var stable = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).Substring(0, 10);
        return (string.IsNullOrEmpty(readable) ? "Firm" : readable) + "_" + stable;
    }

    /// <summary>
    /// Snapshot the firm's documents alongside a database backup. A companion archive already
    /// holding identical content is left untouched.
    /// </summary>
    public static void BackupTo(string backupPath, string databaseName, string? password = null)
    {
        password ??= DatabaseKeyStore.CurrentPassword;
        var archive = CompanionArchive(backupPath);
        var folder = Path.GetDirectoryName(backupPath)!;

        if (Path.GetFileName(backupPath).Contains("_Checkpoint_", StringComparison.OrdinalIgnoreCase))
        {
            // A checkpoint carries NO documents — the files stay on disk.
            if (File.Exists(archive)) File.Delete(archive);
            return;
        }

        var root = FirmRoot(databaseName);
        // With no files stored and no earlier snapshot of this firm, any stale companion is
        // removed and nothing is written. If earlier snapshots exist, the code goes on, so an
        // emptied store is still recorded as an empty archive.
        if (!(Directory.Exists(root) && Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Any()))
        {
            // Nothing stored for this firm and no earlier snapshot of its own to compare against.
            if (!(Directory.Exists(folder) && OwnArchives(folder, databaseName, false).Any()))
            {
                if (File.Exists(archive))
                {
                    File.Delete(archive);
                }
                return;
            }
        }

        var fingerprint = Fingerprint(root);
        var rolling = IsRollingSnapshot(backupPath);
        // Only automatic snapshots are compared, so a manual backup's archive is never reused by a
        // rolling backup.
        var latest = LatestArchive(folder, databaseName, automaticOnly: true);
        // An unchanged store needs no new archive; a legacy unencrypted one is only encrypted.
        if (rolling && latest is not null && ReadFingerprint(latest, password) == fingerprint)
        {
            // A matching unencrypted snapshot is copied, encrypted, to this backup's companion
            // path; the legacy file itself is left as it is.
            if (!EncryptedBackupFile.IsEncrypted(latest))
            {
                EncryptLegacyArchive(latest, archive, password);
            }
            else if (File.Exists(archive) && !archive.Equals(latest, StringComparison.OrdinalIgnoreCase))
            {
                // Any stale companion of this backup is dropped, so ApplicableArchive falls back
                // to the matching earlier snapshot on restore.
                File.Delete(archive);
            }
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(archive)!);
        // The GUID keeps concurrent or leftover staging files from colliding. The plain zip lives
        // only until it is encrypted.
        var staging = archive + "." + Guid.NewGuid().ToString("N") + ".plain.tmp";
        try
        {
            // The zip must be disposed before encryption, because its central directory is only
            // written on dispose.
            using (var zip = ZipFile.Open(staging, ZipArchiveMode.Create))
            {
                if (Directory.Exists(root))
                {
                    foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                    {
                        var entry = Path.GetRelativePath(root, file);
                        if (!entry.Equals(ManifestEntry, StringComparison.OrdinalIgnoreCase))
                        {
                            zip.CreateEntryFromFile(file, entry, CompressionLevel.Optimal);
                        }
                    }
                }
                // Uncompressed, so ReadFingerprint can read the stored fingerprint directly from
                // this entry.
                using var content = new StreamWriter(zip.CreateEntry(ManifestEntry, CompressionLevel.NoCompression).Open());
                content.Write(fingerprint);
            }
            EncryptedBackupFile.Encrypt(staging, archive, password);
        }
        finally
        {
            if (File.Exists(staging))
            {
                File.Delete(staging);
            }
        }
    }

    /// <summary>
    /// Upgrade an existing plaintext companion archive to the encrypted form while the
    /// session still has its key.
    /// </summary>
    public static string? EnsureEncryptedArchive(string backupPath, string databaseName, string? password = null)
    {
        password ??= DatabaseKeyStore.CurrentPassword;
        // May return an earlier automatic snapshot instead of this backup's own companion.
        // File.Exists returns false for null, so no archive gives null.
        var archive = ApplicableArchive(backupPath, databaseName);
        if (!File.Exists(archive))
        {
            return null;
        }
        if (EncryptedBackupFile.IsEncrypted(archive))
        {
            return archive;
        }
        var destination = CompanionArchive(backupPath);
        // A fallback legacy archive is encrypted under this backup's own companion name. The
        // original plain file stays.
        EncryptLegacyArchive(archive, destination, password);
        return destination;
    }

    /// <summary>Bring a restored firm back to the documents it had then.</summary>
    public static void RestoreFrom(string backupPath, string databaseName, string? password = null)
    {
        password ??= DatabaseKeyStore.CurrentPassword;
        var archive = ApplicableArchive(backupPath, databaseName);
        if (!File.Exists(archive))
        {
            return;
        }

        var root = FirmRoot(databaseName);
        // Extraction goes to a sibling folder, so a failed or partial extract never touches the
        // live store.
        var staging = root + ".restore-" + Guid.NewGuid().ToString("N");
        // The current store is set aside, not deleted, until the snapshot is in place.
        var setAside = root + ".old-" + DateTime.Now.ToString("yyyyMMddHHmmss");
        string? decrypted = null;
        var plainArchive = archive;

        Directory.CreateDirectory(staging);
        try
        {
            if (EncryptedBackupFile.IsEncrypted(archive))
            {
                decrypted = archive + "." + Guid.NewGuid().ToString("N") + ".restore.tmp";
                EncryptedBackupFile.Decrypt(archive, decrypted, password);
                plainArchive = decrypted;
            }
            // Throws if the staging folder already holds a file of the same name; the GUID suffix
            // keeps that folder new and empty.
            ZipFile.ExtractToDirectory(plainArchive, staging);
            var manifest = Path.Combine(staging, ManifestEntry);
            if (File.Exists(manifest))
            {
                File.Delete(manifest);
            }
            // Two moves: the live folder to the set-aside name, then staging into its place. A
            // failure between them leaves no root, which the catch handles.
            if (Directory.Exists(root))
            {
                Directory.Move(root, setAside);
            }
            Directory.Move(staging, root);
            // The pre-restore copy is removed only AFTER the snapshot is in place — otherwise a
            // failed restore would leave the firm with NO copy of its documents.
            if (Directory.Exists(setAside))
            {
                Directory.Delete(setAside, recursive: true);
            }
        }
        catch
        {
            // Never leave a half-restored firm with no documents folder at all.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }
            // The set-aside copy is moved back only when root is missing, so a completed swap is
            // never undone.
            if (!Directory.Exists(root) && Directory.Exists(setAside))
            {
                Directory.Move(setAside, root);
            }
            throw;
        }
        finally
        {
            if (decrypted is not null && File.Exists(decrypted))
            {
                File.Delete(decrypted);
            }
        }
    }


    /// <summary>
    /// The snapshot a restore would actually apply. A rolling backup without its own companion
    /// uses the most recent automatic snapshot at or before its own time, never one from after it.
    /// </summary>
    public static string? ApplicableArchive(string backupPath, string databaseName)
    {
        var exact = CompanionArchive(backupPath);
        if (File.Exists(exact))
        {
            return exact;
        }
        if (!IsRollingSnapshot(backupPath)
            || Path.GetFileName(backupPath).Contains("_Checkpoint_", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var folder = Path.GetDirectoryName(backupPath);
        if (!Directory.Exists(folder))
        {
            return null;
        }

        // A missing backup file accepts every automatic snapshot.
        var targetTime = File.Exists(backupPath)
            ? File.GetLastWriteTimeUtc(backupPath)
            : DateTime.MaxValue;
        // Two seconds of slack covers an archive written just after its backup. Example: backup at
        // 12:00:00 accepts a snapshot at 12:00:01 but not one at 12:00:03.
        return OwnArchives(folder, databaseName, automaticOnly: true)
            .Where(x => File.GetLastWriteTimeUtc(x) <= targetTime.AddSeconds(2))
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }


    private static void EncryptLegacyArchive(string sourceArchive, string destinationArchive, string password)
    {
        // Encrypting to a staging file and then overwriting means a failed encryption never leaves
        // a half-written destination.
        var staging = destinationArchive + "." + Guid.NewGuid().ToString("N") + ".secure.tmp";
        try
        {
            EncryptedBackupFile.Encrypt(sourceArchive, staging, password);
            File.Move(staging, destinationArchive, true);
        }
        finally
        {
            if (File.Exists(staging))
            {
                File.Delete(staging);
            }
        }
    }

    public static void RotateAutomaticArchives(string folder, string databaseName, int keepLast = AutomaticArchiveRetention)
    {
        // Example: with five automatic snapshots and keepLast 3, the two oldest by write time are
        // deleted. Manual-backup archives are never touched.
        var old = OwnArchives(folder, databaseName, automaticOnly: true)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .Skip(keepLast);
        foreach (var archive in old)
        {
            // Deletion errors are ignored, so one locked file doesn't stop the rest of the
            // rotation.
            try { File.Delete(archive); }
            catch { }
        }
    }

    private static string? LatestArchive(string folder, string databaseName, bool automaticOnly)
        => Directory.Exists(folder)
            ? OwnArchives(folder, databaseName, automaticOnly).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
            : null;

    /// <summary>
    /// The ".documents.zip" suffix is cut off, and the remaining backup path is passed to
    /// MaintenanceService.BackupBelongsTo to decide which firm the archive belongs to.
    /// </summary>
    private static IEnumerable<string> OwnArchives(string folder, string databaseName, bool automaticOnly)
        => Directory.EnumerateFiles(folder, "*.bak.documents.zip")
            .Where(x => MaintenanceService.BackupBelongsTo(x[..^".documents.zip".Length], databaseName))
            .Where(x => !automaticOnly || IsRollingSnapshot(x));

    private static bool IsRollingSnapshot(string path)
    {
        var name = Path.GetFileName(path);
        // Checkpoints count as rolling, although callers exclude them before any archive is
        // written.
        return name.Contains("_Auto_", StringComparison.OrdinalIgnoreCase)
            || name.Contains("_Checkpoint_", StringComparison.OrdinalIgnoreCase);
    }

    private static string Fingerprint(string root)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        if (Directory.Exists(root))
        {
            // Case-insensitive ordering keeps the hash independent of enumeration order. Renames,
            // additions, removals and content changes all change the result.
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                         .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                // Forward slashes and a newline separator keep each path boundary clear and
                // platform-neutral.
                var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
                hash.AppendData(Encoding.UTF8.GetBytes(relative + "\n"));
                using var stream = File.OpenRead(file);
                var digest = SHA256.HashData(stream);
                hash.AppendData(digest);
            }
        }

        // A missing or empty folder yields the hash of no input, so any such store gives the same
        // fingerprint.
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private static string? ReadFingerprint(string archive, string password)
    {
        string? decrypted = null;
        try
        {
            var value = archive;
            // Legacy plain archives are read directly; encrypted ones are decrypted to a temporary
            // file, which is deleted in finally.
            if (EncryptedBackupFile.IsEncrypted(archive))
            {
                decrypted = archive + "." + Guid.NewGuid().ToString("N") + ".read.tmp";
                EncryptedBackupFile.Decrypt(archive, decrypted, password);
                value = decrypted;
            }
            using var zip = ZipFile.OpenRead(value);
            var entry = zip.GetEntry(ManifestEntry);
            if (entry is null)
            {
                // Archives without a manifest return null, which never equals a computed
                // fingerprint, so they always count as changed.
                return null;
            }
            using var reader = new StreamReader(entry.Open());
            return reader.ReadToEnd();
        }
        catch
        {
            // A damaged companion should never prevent the documents from being re-archived.
            return null;
        }
        finally
        {
            if (decrypted is not null && File.Exists(decrypted))
            {
                File.Delete(decrypted);
            }
        }
    }
}
