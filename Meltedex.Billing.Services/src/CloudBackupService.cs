/*
 * Signs a shop user in to Google Drive through an OAuth desktop client, keeps the token in a
 * per-user folder, and uploads, rotates, lists and downloads database backups in one Drive folder.
 * Every public operation builds a fresh DriveService through GetServiceAsync, resolves the folder
 * id with EnsureFolderAsync, and then works only on files found inside that folder. An upload
 * sends the document archive first and the database copy second, then prunes older automatic or
 * checkpoint copies by file-name prefix. Listing and downloading order restore points by the
 * timestamp inside each file name. Downloads write to a temporary file that is moved into place
 * only after Drive reports completion.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util.Store;
using Meltedex.Billing.Core;
using DriveFile = Google.Apis.Drive.v3.Data.File;

namespace Meltedex.Billing.Services;

/// <summary>Google Drive backup - one-time setup. The app ships a google_credentials.json (OAuth Desktop
/// client from Google Cloud Console, where the API + consent screen + test users are configured). A shop admin
/// signs in with their own Google account; the exported DATABASE BACKUPS are then uploaded to (and listed from)
/// a "Meltedex Billing Backups" folder in their Drive.</summary>
public class CloudBackupService
{
    /// <summary>
    /// The folder is found by this exact name, not by a stored id, on every call, so each operation
    /// resolves it afresh through EnsureFolderAsync.
    /// </summary>
    public const string DriveFolderName = "Meltedex Billing Backups";
    /// <summary>
    /// Appended to the failure message of every operation that finds the client JSON missing, so
    /// the user sees how to produce it.
    /// </summary>
    public static readonly string SetupInstructions =
        "One-time setup (free, ~10 minutes, done by the software provider):\n\n" +
        "1. Go to console.cloud.google.com and create a project\n" +
        "2. 'APIs & Services' → Enable the Google Drive API\n" +
        "3. 'OAuth consent screen' → External → fill app name → add test users (or publish)\n" +
        "4. 'Credentials' → Create OAuth client ID → type 'Desktop app' → Download JSON\n" +
        "5. Rename the file to google_credentials.json and place it next to the app exe\n\n" +
        "Then every shop just clicks Sign In with their own Google account.";

    /// <summary>
    /// Only the file's existence decides IsConfigured; its contents are read again on every
    /// GetServiceAsync call.
    /// </summary>
    private readonly string _credentialsPath;
    /// <summary>
    /// The FileDataStore keeps the OAuth token here; IsSignedIn and SignOut judge and clear sign-in
    /// by this folder alone.
    /// </summary>
    private readonly string _tokenDir;

    /// <summary>
    /// Defaults put the client JSON beside the executable and the token under the user's roaming
    /// application data.
    /// </summary>
    public CloudBackupService(string? credentialsPath = null, string? tokenDir = null)
    {
        _credentialsPath = credentialsPath ?? Path.Combine(AppContext.BaseDirectory, "google_credentials.json");
        _tokenDir = tokenDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalrovioBilling", "GoogleDriveToken");
    }

    public bool IsConfigured => File.Exists(_credentialsPath);
    /// <summary>
    /// Any file in the token folder counts as signed in; the token is not checked against Google
    /// here, so a revoked token still reads as signed in until a Drive call fails.
    /// </summary>
    public bool IsSignedIn => Directory.Exists(_tokenDir) && Directory.EnumerateFiles(_tokenDir).Any();

    /// <summary>
    /// The broker uses the fixed user key "user" and the DriveFile scope; with a stored token it
    /// returns without a browser, otherwise it opens the browser sign-in and waits. That scope lets
    /// the app see only files it created or was given, which is why every lookup stays in its own
    /// folder. Callers own and dispose the returned service.
    /// </summary>
    private async Task<DriveService> GetServiceAsync(CancellationToken ct = default)
    {
        await using var stream = new FileStream(_credentialsPath, FileMode.Open, FileAccess.Read);
        var secrets = (await GoogleClientSecrets.FromStreamAsync(stream, ct)).Secrets;
        var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
            secrets, new[] { DriveService.Scope.DriveFile }, "user", ct, new FileDataStore(_tokenDir, true));
        return new DriveService(new BaseClientService.Initializer { HttpClientInitializer = credential, ApplicationName = "Meltedex Billing" });
    }

    /// <summary>Opens the Google sign-in page in the browser; returns the signed-in email.</summary>
    public async Task<Result<string>> SignInAsync()
    {
        if (!IsConfigured) return Result<string>.Fail("google_credentials.json not found next to the app.\n\n" + SetupInstructions);
        try
        {
            // With no stored token this call opens the browser consent; the About request then
            // only proves the token works and fetches the email.
            using var service = await GetServiceAsync();
            var request = service.About.Get();
            request.Fields = "user(emailAddress)";
            var about = await request.ExecuteAsync();
            // If Drive returns no user block, the text "signed in" stands in for the email.
            return Result<string>.Ok(about.User?.EmailAddress ?? "signed in");
        }
        catch (Exception ex) { return Result<string>.Fail("Google sign-in failed: " + ex.Message); }
    }

    public void SignOut()
    {
        // Removing the whole token folder makes IsSignedIn false and forces a browser sign-in next
        // time; any error, such as a locked file, is swallowed and the folder may stay.
        try { if (Directory.Exists(_tokenDir)) Directory.Delete(_tokenDir, true); } catch { }
    }

    /// <summary>Uploads one backup file, with its document archive, to the shop's Drive folder.</summary>
    public async Task<Result<string>> UploadBackupAsync(string filePath, int? keepLast = null)
    {
        if (!IsConfigured) return Result<string>.Fail("google_credentials.json not found next to the app.\n\n" + SetupInstructions);
        if (!File.Exists(filePath)) return Result<string>.Fail("Backup file not found: " + filePath);
        try
        {
            using var service = await GetServiceAsync();
            var folderId = await EnsureFolderAsync(service);
            var name = Path.GetFileName(filePath);
            // A name containing "_Checkpoint_" rotates within its own checkpoint set; every other
            // name rotates by "_Auto_".
            var isCheckpoint = name.Contains("_Checkpoint_", StringComparison.OrdinalIgnoreCase);
            var policy = BackupProtectionPolicy.ForDatabaseSize(new FileInfo(filePath).Length);
            // Without an explicit count, the number of rotating copies kept comes from the
            // size-based policy.
            keepLast ??= policy.CloudDailyRetention;
            var rotationMarker = isCheckpoint ? "_Checkpoint_" : "_Auto_";
            // autoIdx is above zero only when the marker follows a database name, e.g.
            // "Shop_Auto_<stamp>.bak" gives 4; a manual "Shop_Backup_<stamp>.bak" gives -1 and is
            // never rotated.
            var autoIdx = name.IndexOf(rotationMarker, StringComparison.OrdinalIgnoreCase);
            var dbName = DatabaseNameFromBackup(name);
            // The returned archive path is checked for existence before upload, so a database
            // without documents uploads only the .bak.
            var documents = DocumentStorage.EnsureEncryptedArchive(filePath, dbName);
            // A unique name in the temp folder keeps parallel uploads from sharing a compressed
            // copy.
            var compact = Path.Combine(Path.GetTempPath(), "DalrovioBillingCloud_" + Guid.NewGuid().ToString("N") + ".bak");
            var uploadPath = filePath;
            try
            {
                // When compression succeeds the smaller file is sent, but still under the original
                // backup name, so listing, rotation and companion matching see the same name
                // either way.
                if (CompressedCloudDatabase.TryCreate(filePath, DatabaseKeyStore.CurrentPassword, compact))
                    uploadPath = compact;
                // The archive goes first and is replaced only when its MD5 differs, so an
                // unchanged archive costs one list call and a local hash.
                if (File.Exists(documents)) await UploadOneAsync(documents, replaceIfChanged: true);
                // Rotating backups carry a timestamp in their name, so an existing file of that
                // name is kept without comparing; other names are replaced whenever their content
                // changes.
                await UploadOneAsync(uploadPath, replaceIfChanged: autoIdx <= 0, remoteName: name);
            }
            finally
            {
                // Runs on success and failure alike, so the compressed temp copy never outlives
                // the call.
                if (File.Exists(compact)) File.Delete(compact);
            }
            if (autoIdx > 0)
            {
                // The prefix is the name up to the end of the marker, e.g. "Shop_Auto_"; keepLast
                // newest .bak files and the policy's count of document archives stay.
                await RotateCloudAsync(service, folderId, keepLast.Value,
                    name[..(autoIdx + rotationMarker.Length)], policy.CloudDailyRetention);
                // A fresh automatic backup removes every checkpoint copy and checkpoint archive of
                // the same database, since both keep counts are 0.
                if (!isCheckpoint)
                    await RotateCloudAsync(service, folderId, 0, dbName + "_Checkpoint_", 0);
            }
            return Result<string>.Ok(name);

            // Captures service and folderId from the enclosing call; it throws on failure, so the
            // outer catch turns any upload error into a Fail result.
            async Task UploadOneAsync(string path, bool replaceIfChanged = false, string? remoteName = null)
            {
                var uploadName = remoteName ?? Path.GetFileName(path);
                var existing = await FindAsync(service, folderId, uploadName);
                await using var fs = File.OpenRead(path);
                if (existing is not null)
                {
                    // Md5 reads the stream to its end, so the stream must be rewound before it can
                    // be sent as the replacement body.
                    if (!replaceIfChanged
                        || string.Equals(existing.Md5Checksum, Md5(fs), StringComparison.OrdinalIgnoreCase))
                        return;
                    fs.Position = 0;
                }
                var metadata = new DriveFile { Name = uploadName };
                IUploadProgress progress;
                if (existing is null)
                {
                    // Parents are set only on create; an update keeps the file where it already
                    // is.
                    metadata.Parents = new[] { folderId };
                    progress = await service.Files.Create(metadata, fs, "application/octet-stream").UploadAsync();
                }
                else
                {
                    progress = await service.Files.Update(metadata, existing.Id, fs, "application/octet-stream").UploadAsync();
                }
                // UploadAsync reports failure through its status instead of throwing, so the
                // status must be checked here.
                if (progress.Status != UploadStatus.Completed)
                    throw new IOException("Upload failed: " + (progress.Exception?.Message ?? progress.Status.ToString()));
            }
        }
        catch (Exception ex) { return Result<string>.Fail("Google Drive upload failed: " + ex.Message); }
    }

    public async Task<Result<IReadOnlyList<CloudBackupEntry>>> ListBackupsAsync(string dbName)
    {
        if (!IsConfigured) return Result<IReadOnlyList<CloudBackupEntry>>.Fail("google_credentials.json not found next to the app.\n\n" + SetupInstructions);
        // Requiring a stored token first keeps a listing from opening a browser sign-in on its
        // own.
        if (!IsSignedIn) return Result<IReadOnlyList<CloudBackupEntry>>.Fail("Sign in to Google Drive first.");

        try
        {
            using var service = await GetServiceAsync();
            var folderId = await EnsureFolderAsync(service);
            var files = await ListFolderFilesAsync(service, folderId);
            // Document archives end in ".zip" and are filtered out; entries sort by the time in
            // the name, so a re-uploaded older backup still sorts by when it was taken.
            IReadOnlyList<CloudBackupEntry> entries = files.Where(f =>
                    f.Name.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)
                    && MaintenanceService.BackupBelongsTo(f.Name, dbName))
                .OrderByDescending(f => LogicalBackupTime(f.Name, f.CreatedAt))
                .Select(f => new CloudBackupEntry(
                    f.Id,
                    f.Name,
                    LogicalBackupTime(f.Name, f.CreatedAt),
                    f.Size))
                .ToList();
            return Result<IReadOnlyList<CloudBackupEntry>>.Ok(entries);
        }
        catch (Exception ex)
        {
            return Result<IReadOnlyList<CloudBackupEntry>>.Fail("Could not read Google Drive backups: " + ex.Message);
        }
    }

    /// <summary>
    /// Downloads the selected database backup and, when available, the encrypted document companion that was
    /// uploaded with the same cloud restore point. A temporary file and atomic move prevent a failed transfer from
    /// replacing a previously valid local archive.
    /// </summary>
    public async Task<Result<string>> DownloadBackupSetAsync(
        CloudBackupEntry backup,
        string dbName,
        string destinationFolder,
        IProgress<DatabaseRestoreProgress>? restoreProgress = null)
    {
        if (!IsConfigured || !IsSignedIn)
            return Result<string>.Fail("Google Drive is not signed in on this computer.");
        // A name with any directory part differs from its own file name and is rejected, so
        // Path.Combine below always stays inside destinationFolder.
        if (backup.Name != Path.GetFileName(backup.Name)
            || !backup.Name.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)
            || !MaintenanceService.BackupBelongsTo(backup.Name, dbName))
            return Result<string>.Fail("The selected cloud backup does not belong to this firm.");

        try
        {
            restoreProgress?.Report(new DatabaseRestoreProgress(
                DatabaseRestoreStage.Downloading,
                "Connecting to Google Drive and locating the backup...",
                0));
            Directory.CreateDirectory(destinationFolder);
            using var service = await GetServiceAsync();
            var folderId = await EnsureFolderAsync(service);
            var files = await ListFolderFilesAsync(service, folderId);
            // Matching both id and name rejects an entry from an older listing whose file was
            // since renamed or deleted.
            var storedBackup = files.FirstOrDefault(file => file.Id == backup.FileId && file.Name == backup.Name);
            if (storedBackup is null)
                return Result<string>.Fail("That Google Drive backup no longer exists.");

            var documents = SelectDocumentForBackup(storedBackup, files, dbName);
            // The floor of 1 keeps the percent division valid when Drive reports both sizes as 0.
            var totalBytes = Math.Max(1L, storedBackup.Size + (documents?.Size ?? 0));
            var downloadedBytes = 0L;
            restoreProgress?.Report(new DatabaseRestoreProgress(
                DatabaseRestoreStage.Downloading,
                "Downloading the database backup from Google Drive...",
                0));
            var target = Path.Combine(destinationFolder, backup.Name);
            // Progress is cumulative across both files: with an 80 MB backup and a 20 MB archive,
            // half the archive gives (80 + 10) * 100 / 100 = 90 percent.
            await DownloadOneAsync(service, storedBackup.Id, target, storedBackup.Size, downloadedBytes,
                totalBytes, "Downloading the database backup from Google Drive...", restoreProgress);
            downloadedBytes += storedBackup.Size;
            if (documents is not null)
            {
                // The archive is saved under the companion name DocumentStorage derives from the
                // .bak path, so restore finds it beside the database.
                await DownloadOneAsync(service, documents.Id, DocumentStorage.CompanionArchive(target), documents.Size,
                    downloadedBytes, totalBytes, "Downloading attached bill documents...", restoreProgress);
            }
            // DownloadOneAsync caps its reports at 99, so 100 appears only once both files are in
            // place.
            restoreProgress?.Report(new DatabaseRestoreProgress(
                DatabaseRestoreStage.Downloading,
                "Download complete.",
                100));
            return Result<string>.Ok(target);
        }
        catch (Exception ex)
        {
            return Result<string>.Fail("Google Drive download failed: " + ex.Message);
        }
    }

    /// <summary>Most recent cloud backup (for the "no cloud copy" advisory). Null if unknown.</summary>
    public async Task<(DateTime When, string Name)?> LastCloudBackupAsync(string? dbName = null)
    {
        // Returns null instead of prompting, so the advisory check never opens a browser.
        if (!IsConfigured || !IsSignedIn) return null;
        try
        {
            using var service = await GetServiceAsync();
            var folderId = await EnsureFolderAsync(service);
            var files = await ListFolderFilesAsync(service, folderId);
            // Files arrive newest upload first, so the first matching .bak is the most recently
            // uploaded one, whatever time its name carries.
            var latest = files.FirstOrDefault(f => f.Name.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)
                                                   && (dbName == null || MaintenanceService.BackupBelongsTo(f.Name, dbName)));
            return latest == null ? null : (latest.CreatedAt, latest.Name);
        }
        catch { return null; }
    }

    /// <summary>
    /// Uses the first matching folder if several exist; with none, a new folder is created at the
    /// Drive root, and later calls find it by name.
    /// </summary>
    private static async Task<string> EnsureFolderAsync(DriveService service)
    {
        var req = service.Files.List();
        req.Q = $"mimeType = 'application/vnd.google-apps.folder' and name = '{DriveFolderName}' and trashed = false";
        req.Fields = "files(id)";
        var existing = (await req.ExecuteAsync()).Files;
        if (existing is { Count: > 0 }) return existing[0].Id;

        var folder = new DriveFile { Name = DriveFolderName, MimeType = "application/vnd.google-apps.folder" };
        var create = service.Files.Create(folder);
        create.Fields = "id";
        return (await create.ExecuteAsync()).Id;
    }

    /// <summary>
    /// Single quotes in the name are backslash-escaped as Drive's query syntax needs; if duplicates
    /// exist, the first one returned is used.
    /// </summary>
    private static async Task<CloudStoredFile?> FindAsync(DriveService service, string folderId, string name)
    {
        var req = service.Files.List();
        req.Q = $"name = '{name.Replace("'", "\\'")}' and '{folderId}' in parents and trashed = false";
        req.Fields = "files(id,name,createdTime,size,md5Checksum)";
        var found = (await req.ExecuteAsync()).Files?.FirstOrDefault();
        return found is null ? null : Stored(found);
    }

    /// <summary>
    /// Follows nextPageToken in pages of up to 1000 until none is returned; the final sort on the
    /// converted CreatedAt gives every caller a newest-first list.
    /// </summary>
    private static async Task<List<CloudStoredFile>> ListFolderFilesAsync(DriveService service, string folderId)
    {
        var result = new List<CloudStoredFile>();
        string? pageToken = null;
        do
        {
            var request = service.Files.List();
            request.Q = "'" + folderId + "' in parents and trashed = false";
            request.OrderBy = "createdTime desc";
            request.PageSize = 1000;
            request.PageToken = pageToken;
            request.Fields = "nextPageToken,files(id,name,createdTime,size,md5Checksum)";
            var page = await request.ExecuteAsync();
            if (page.Files is not null) result.AddRange(page.Files.Select(Stored));
            pageToken = page.NextPageToken;
        } while (!string.IsNullOrWhiteSpace(pageToken));
        return result.OrderByDescending(x => x.CreatedAt).ToList();
    }

    /// <summary>
    /// A missing creation time becomes DateTime.MinValue and a missing size 0; times are converted
    /// to local so they compare with names parsed as local.
    /// </summary>
    private static CloudStoredFile Stored(DriveFile file) => new(
        file.Id, file.Name, file.CreatedTimeDateTimeOffset?.LocalDateTime ?? DateTime.MinValue,
        file.Size ?? 0, file.Md5Checksum);

    /// <summary>
    /// Prefers the document archive uploaded beside the backup; otherwise a rolling snapshot
    /// may use the nearest earlier rolling document archive.
    /// </summary>
    internal static CloudStoredFile? SelectDocumentForBackup(
        CloudStoredFile backup, IReadOnlyList<CloudStoredFile> files, string dbName)
    {
        // The exact companion is the backup name plus ".documents.zip", as uploaded beside it.
        var directName = backup.Name + ".documents.zip";
        var exact = files.FirstOrDefault(file => file.Name.Equals(directName, StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return exact;
        // Only rolling snapshots fall back: with archives from 09:00 and 11:00 and a backup from
        // 10:30, the 09:00 archive is chosen; manual backups with no companion get none.
        if (!IsRollingSnapshot(backup.Name)) return null;
        var backupTime = LogicalBackupTime(backup.Name, backup.CreatedAt);
        // The ".documents.zip" suffix is stripped so ownership and timestamp are read from the
        // .bak name inside the archive name.
        return files
            .Where(file => file.Name.EndsWith(".bak.documents.zip", StringComparison.OrdinalIgnoreCase))
            .Where(file => MaintenanceService.BackupBelongsTo(
                file.Name[..^".documents.zip".Length], dbName))
            .Where(file => IsRollingSnapshot(file.Name))
            .Where(file => LogicalBackupTime(file.Name[..^".documents.zip".Length], file.CreatedAt)
                <= backupTime)
            .OrderByDescending(file => LogicalBackupTime(
                file.Name[..^".documents.zip".Length], file.CreatedAt))
            .FirstOrDefault();
    }

    private static async Task DownloadOneAsync(
        DriveService service,
        string fileId,
        string destination,
        long fileSize,
        long completedBefore,
        long totalBytes,
        string detail,
        IProgress<DatabaseRestoreProgress>? restoreProgress)
    {
        // The temp file sits beside the destination, so the final move is a rename within one
        // folder; CreateNew fails rather than reuse a leftover file.
        var temp = destination + "." + Guid.NewGuid().ToString("N") + ".download";
        try
        {
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var request = service.Files.Get(fileId);
                request.MediaDownloader.ProgressChanged += current =>
                {
                    // Only in-flight events are reported; the percent is capped at 99 so 100 is
                    // left to the caller after all files finish.
                    if (current.Status != Google.Apis.Download.DownloadStatus.Downloading) return;
                    var currentBytes = Math.Min(fileSize, current.BytesDownloaded);
                    var percent = (int)Math.Clamp((completedBefore + currentBytes) * 100L / totalBytes, 0L, 99L);
                    restoreProgress?.Report(new DatabaseRestoreProgress(
                        DatabaseRestoreStage.Downloading, detail, percent));
                };
                // DownloadAsync signals failure through its status, so a failed transfer throws
                // here and leaves the destination untouched.
                var progress = await request.DownloadAsync(output);
                if (progress.Status != Google.Apis.Download.DownloadStatus.Completed)
                    throw new IOException("Download failed: " + (progress.Exception?.Message ?? progress.Status.ToString()));
                // Flushing before the stream closes ensures the whole body is on disk before the
                // move.
                await output.FlushAsync();
            }
            // The previous local file is replaced only now, after a complete download.
            File.Move(temp, destination, overwrite: true);
        }
        finally
        {
            // On any failure the partial temp file is removed; after a successful move it no
            // longer exists.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Markers are tried in list order and must follow at least one character, e.g.
    /// "Shop_Auto_&lt;stamp&gt;.bak" gives "Shop"; with no marker the name minus its extension is
    /// used.
    /// </summary>
    private static string DatabaseNameFromBackup(string name)
    {
        foreach (var marker in new[] { "_Auto_", "_Checkpoint_", "_Backup_", "_PreRestore_", "_PreUpgrade_" })
        {
            var index = name.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index > 0) return name[..index];
        }
        return Path.GetFileNameWithoutExtension(name);
    }

    private static bool IsRollingSnapshot(string name)
        => name.Contains("_Auto_", StringComparison.OrdinalIgnoreCase)
           || name.Contains("_Checkpoint_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the backup moment from the timestamp in the file name, falling back to the given date.
    /// </summary>
    internal static DateTime LogicalBackupTime(string name, DateTime fallback)
    {
        // The text after each marker, less ".bak", must match "yyyy-MM-dd_HHmm" or "yyyy-MM-dd"
        // exactly, read as local time; a marker whose stamp does not parse moves on to the next
        // marker, and with none the fallback is returned.
        foreach (var marker in new[] { "_Auto_", "_Checkpoint_", "_Backup_", "_PreRestore_", "_PreUpgrade_" })
        {
            var index = name.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index < 0) continue;
            var stamp = name[(index + marker.Length)..];
            if (stamp.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)) stamp = stamp[..^4];
            if (DateTime.TryParseExact(stamp, ["yyyy-MM-dd_HHmm", "yyyy-MM-dd"],
                                       System.Globalization.CultureInfo.InvariantCulture,
                                       System.Globalization.DateTimeStyles.AssumeLocal, out var parsed))
                return parsed;
        }
        return fallback;
    }

    /// <summary>
    /// Lowercase hex matches the form compared against Drive's md5Checksum; the hash reads the
    /// stream from its current position to the end.
    /// </summary>
    private static string Md5(Stream stream) => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(stream)).ToLowerInvariant();

    /// <summary>
    /// Only the 100 newest files whose name contains the prefix are fetched; the StartsWith filter
    /// then drops names holding the prefix elsewhere.
    /// </summary>
    private static async Task RotateCloudAsync(DriveService service, string folderId, int keepLast,
        string autoPrefix, int documentKeepLast)
    {
        var req = service.Files.List();
        req.Q = $"'{folderId}' in parents and name contains '{autoPrefix.Replace("'", "\\'")}' and trashed = false";
        req.OrderBy = "createdTime desc";
        req.PageSize = 100;
        req.Fields = "files(id, name)";
        var files = (await req.ExecuteAsync()).Files;
        if (files is null) return;
        // Skip keeps the keepLast newest .bak files, as the list is newest first; Files.Delete
        // removes the rest permanently, bypassing trash.
        foreach (var old in files.Where(f => f.Name.StartsWith(autoPrefix, StringComparison.OrdinalIgnoreCase)
                                             && f.Name.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)).Skip(keepLast))
        {
            // A failed delete is ignored so one file cannot stop the rest of the rotation or fail
            // an upload that already succeeded.
            try { await service.Files.Delete(old.Id).ExecuteAsync(); } catch { }
        }
        // Document archives rotate separately with their own keep count.
        foreach (var old in files.Where(f => f.Name.StartsWith(autoPrefix, StringComparison.OrdinalIgnoreCase)
                         && f.Name.EndsWith(".bak.documents.zip", StringComparison.OrdinalIgnoreCase))
                     .Skip(documentKeepLast))
        {
            try { await service.Files.Delete(old.Id).ExecuteAsync(); } catch { }
        }

        // Files in this set that were moved to the trash are then deleted permanently as well.
        var trashedRequest = service.Files.List();
        trashedRequest.Q = "'" + folderId + "' in parents and trashed = true";
        trashedRequest.PageSize = 1000;
        trashedRequest.Fields = "files(id,name)";
        var trashed = (await trashedRequest.ExecuteAsync()).Files;
        if (trashed is null) return;
        foreach (var file in trashed.Where(f => f.Name.StartsWith(autoPrefix, StringComparison.OrdinalIgnoreCase)
                                                && (f.Name.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)
                                                    || f.Name.EndsWith(".bak.documents.zip",
                                                        StringComparison.OrdinalIgnoreCase))))
        {
            try { await service.Files.Delete(file.Id).ExecuteAsync(); } catch { }
        }
    }
}
