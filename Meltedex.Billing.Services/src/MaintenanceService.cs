/*
 * Backs up and restores the open firm's database file. Every backup is a full copy taken through
 * SQLite's VACUUM INTO on the live file, keyed with the firm's own database key, checked with
 * integrity_check and only then moved to its final name, so a half-written backup never carries a
 * backup's name. Names tell the kinds apart and carry the firm: Shop_Auto_<stamp>.bak for the
 * daily and startup backups, Shop_Checkpoint_ for the rolling recovery points, Shop_Backup_ for a
 * backup the user saves, Shop_PreUpgrade_ before a schema upgrade and Shop_PreRestore_ before a
 * restore. Rolling kinds are rotated to the size-based BackupProtectionPolicy. A restore first
 * proves the chosen file opens (with this computer's key, or the recovery code of the PC that
 * made it), saves a safety copy of the current data, then rebuilds the file under this computer's
 * key beside the live one and swaps it in, with the background cloud work held off meanwhile.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>Local, OneDrive-folder and upgrade backups of the firm's database, and restores.</summary>
public sealed class MaintenanceService
{
    /// <summary>
    /// The kinds of backup, as they appear in a file name right after the database name.
    /// CloudBackupService reads the same markers back from the names.
    /// </summary>
    private static readonly string[] Markers = ["_Auto_", "_Checkpoint_", "_Backup_", "_PreRestore_", "_PreUpgrade_"];

    /// <summary>
    /// The screens test a failed restore for this prefix and then ask for the recovery code.
    /// </summary>
    private const string RecoveryKeyRequired = "RECOVERY_KEY_REQUIRED:";

    private readonly BillingDatabase _database;
    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly IBusinessClock _clock;
    private readonly IBackgroundDatabaseWork? _background;
    /// <summary>
    /// One backup or restore at a time: the protection loop, startup and the Tools screen all
    /// reach the same file.
    /// </summary>
    private readonly object _gate = new();

    public MaintenanceService(BillingDatabase database, IDbContextFactory<BillingDbContext> factory,
        IBusinessClock clock, IBackgroundDatabaseWork? background = null)
    {
        _database = database;
        _factory = factory;
        _clock = clock;
        _background = background;
    }

    /// <summary>The database file's name without its extension, e.g. "DalrovioBilling".</summary>
    public string DatabaseName() => _database.Name;

    public static string GetDefaultBackupFolder() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DalrovioBilling",
        "Backups");

    /// <summary>
    /// A backup folder inside the user's OneDrive folder, which OneDrive copies off this PC; null
    /// when OneDrive is not set up for this Windows user.
    /// </summary>
    public static string? GetOneDriveBackupFolder()
    {
        foreach (var variable in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
        {
            var root = Environment.GetEnvironmentVariable(variable);
            if (!string.IsNullOrWhiteSpace(root) && Directory.Exists(root))
                return Path.Combine(root, "Meltedex Billing Backups");
        }
        return null;
    }

    /// <summary>
    /// True when the file name (a path is accepted) is a backup of the named database: the name
    /// followed directly by one of the kind markers, so "Shop_2_Auto_..." is not a backup of
    /// "Shop".
    /// </summary>
    public static bool BackupBelongsTo(string backup, string databaseName)
    {
        var name = Path.GetFileName(backup);
        return Markers.Any(marker => name.StartsWith(databaseName + marker, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Checkpoint cadence and retention for the database's present size.</summary>
    public BackupProtectionPolicy CurrentProtectionPolicy()
        => BackupProtectionPolicy.ForDatabaseSize(DatabaseExists ? new FileInfo(_database.FilePath).Length : 0);

    /// <summary>The daily and startup backup, with its documents archive, in the default folder.</summary>
    public Result<string> AutoBackup()
    {
        if (!DatabaseExists) return Result<string>.Fail("There is no data to back up yet.");
        lock (_gate)
        {
            try
            {
                var folder = GetDefaultBackupFolder();
                var path = Path.Combine(folder, BackupName("_Auto_"));
                WriteSnapshot(path);
                DocumentStorage.BackupTo(path, DatabaseName(), Password);
                var keep = CurrentProtectionPolicy().LocalDailyRetention;
                Rotate(folder, "_Auto_", keep);
                DocumentStorage.RotateAutomaticArchives(folder, DatabaseName(), keep);
                return Result<string>.Ok(path);
            }
            catch (Exception ex)
            {
                return Result<string>.Fail("Today's automatic backup could not be saved: " + ex.Message);
            }
        }
    }

    /// <summary>A rolling recovery point of the database alone; the newest keepLast are kept.</summary>
    public Result CheckpointBackup(int keepLast)
    {
        if (!DatabaseExists) return Result.Ok();
        lock (_gate)
        {
            try
            {
                var folder = GetDefaultBackupFolder();
                WriteSnapshot(Path.Combine(folder, BackupName("_Checkpoint_")));
                Rotate(folder, "_Checkpoint_", keepLast);
                return Result.Ok();
            }
            catch (Exception ex)
            {
                return Result.Fail("A recovery checkpoint could not be saved: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// A copy taken before pending schema migrations are applied; nothing is written when the
    /// file is new or already up to date.
    /// </summary>
    public Result BackupBeforeUpgrade()
    {
        if (!DatabaseExists) return Result.Ok();
        lock (_gate)
        {
            try
            {
                using (var db = _factory.CreateDbContext())
                {
                    if (!db.Database.GetPendingMigrations().Any()) return Result.Ok();
                }
                WriteSnapshot(Path.Combine(GetDefaultBackupFolder(), BackupName("_PreUpgrade_")));
                return Result.Ok();
            }
            catch (Exception ex)
            {
                return Result.Fail("The safety copy before the update could not be saved: " + ex.Message);
            }
        }
    }

    /// <summary>A backup saved where the user chose, with the documents archive beside it.</summary>
    public Result BackupTo(string path)
    {
        if (!DatabaseExists) return Result.Fail("There is no data to back up yet.");
        lock (_gate)
        {
            try
            {
                WriteSnapshot(path);
                DocumentStorage.BackupTo(Path.GetFullPath(path), DatabaseName(), Password);
                return Result.Ok();
            }
            catch (Exception ex)
            {
                return Result.Fail("The backup could not be saved: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Copies a daily backup, compressed where that makes it smaller, and its documents archive
    /// into the OneDrive folder, keeping the newest keepLast dailies there. Without OneDrive
    /// there is nothing to do.
    /// </summary>
    public Result ExportDailyBackupToOneDrive(string path, int? keepLast = null, Action<string>? progress = null)
    {
        var folder = GetOneDriveBackupFolder();
        if (folder is null) return Result.Ok();
        try
        {
            Directory.CreateDirectory(folder);
            progress?.Invoke("Copying the daily backup to the OneDrive folder");
            var target = Path.Combine(folder, Path.GetFileName(path));
            var staging = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // The compressed archive is sealed with the same key; a database it would not
                // shrink is copied as it is.
                if (!CompressedCloudDatabase.TryCreate(path, Password, staging))
                    File.Copy(path, staging, overwrite: true);
                File.Move(staging, target, overwrite: true);
            }
            finally
            {
                if (File.Exists(staging)) File.Delete(staging);
            }
            var documents = DocumentStorage.EnsureEncryptedArchive(path, DatabaseName(), Password);
            if (File.Exists(documents))
                File.Copy(documents, DocumentStorage.CompanionArchive(target), overwrite: true);
            var keep = keepLast ?? CurrentProtectionPolicy().CloudDailyRetention;
            Rotate(folder, "_Auto_", keep);
            DocumentStorage.RotateAutomaticArchives(folder, DatabaseName(), keep);
            return Result.Ok();
        }
        catch (Exception ex)
        {
            return Result.Fail("The daily copy to the OneDrive folder is delayed: " + ex.Message);
        }
    }

    /// <summary>The newest backup of this firm in the default folder, of any kind.</summary>
    public (DateTime when, string path)? LastBackup() => Newest(GetDefaultBackupFolder(), null);

    public DateTimeOffset? LastAutomaticBackup()
        => Newest(GetDefaultBackupFolder(), "_Auto_") is { } last ? new DateTimeOffset(last.when) : null;

    public (DateTime when, string path)? LastOneDriveBackup()
        => GetOneDriveBackupFolder() is { } folder ? Newest(folder, null) : null;

    /// <summary>The newest backup to recover a damaged database from, here or in OneDrive.</summary>
    public (DateTime when, string path)? LatestRecoveryBackup()
    {
        var local = LastBackup();
        var offsite = LastOneDriveBackup();
        if (local is null) return offsite;
        if (offsite is null) return local;
        return offsite.Value.when > local.Value.when ? offsite : local;
    }

    /// <summary>
    /// A warning when the computer's date cannot be right: before the start of the financial year
    /// in use, or before the newest bill already in the books.
    /// </summary>
    public string? ClockWarning(FinancialYear? year)
    {
        var today = _clock.Today;
        if (year is not null && today < year.StartDate.Date)
            return $"The computer's date is {today:dd-MM-yyyy}, before the financial year {year.Label} starts " +
                   $"({year.StartDate:dd-MM-yyyy}). Set the correct date in Windows before making bills.\n" +
                   "कंप्यूटर की तारीख गलत लगती है। बिल बनाने से पहले Windows में सही तारीख लगाएँ।";
        using var db = _factory.CreateDbContext();
        var newest = db.SalesInvoices.AsNoTracking().Max(i => (DateTime?)i.InvoiceDate);
        if (newest is { } last && last.Date > today)
            return $"The computer's date is {today:dd-MM-yyyy}, but a bill in the books is dated {last:dd-MM-yyyy}. " +
                   "Set the correct date in Windows before making bills.\n" +
                   "कंप्यूटर की तारीख गलत लगती है। बिल बनाने से पहले Windows में सही तारीख लगाएँ।";
        return null;
    }

    /// <summary>
    /// Replaces the open firm's data with a backup. A safety copy of the current data is saved
    /// first (into safetyCopyFolder, or the default folder). recoveryCode is the paper code of the
    /// PC that made the backup; without it the backup must open with this computer's key.
    /// </summary>
    public Result RestoreFrom(string backupPath, string? recoveryCode = null, string? safetyCopyFolder = null,
        IProgress<DatabaseRestoreProgress>? progress = null)
        => Restore(backupPath, recoveryCode, safetyCopyFolder, damaged: false, progress);

    /// <summary>
    /// Replaces a database that no longer opens. No safety copy can be read from it, so the damaged
    /// file is kept beside the restored one under a ".damaged-" name.
    /// </summary>
    public Result RestoreCorruptDatabaseFrom(string backupPath, string? recoveryCode,
        IProgress<DatabaseRestoreProgress>? progress = null)
        => Restore(backupPath, recoveryCode, null, damaged: true, progress);

    private Result Restore(string backupPath, string? recoveryCode, string? safetyCopyFolder, bool damaged,
        IProgress<DatabaseRestoreProgress>? progress)
    {
        if (!File.Exists(backupPath)) return Result.Fail("The backup file was not found: " + backupPath);
        var backupPassword = Password;
        if (recoveryCode is not null && !DatabaseKeyStore.TryParseRecoveryCode(recoveryCode, out backupPassword))
            return Result.Fail("That is not a valid recovery code. It starts with DALROVIO1 and is printed in groups of five.");

        progress?.Report(new DatabaseRestoreProgress(DatabaseRestoreStage.Validating, "Checking the backup..."));
        var archive = CompressedCloudDatabase.IsArchive(backupPath);
        var plain = !archive && BillingDatabase.HasPlainSqliteHeader(backupPath);
        var opened = Opens(backupPath, archive, plain, backupPassword);
        if (opened is null)
            return Result.Fail(recoveryCode is null
                ? RecoveryKeyRequired + " This backup does not open with this computer's key. Enter the recovery code of the PC that made it."
                : "This recovery code does not open this backup. It may belong to another PC or another shop.");
        if (opened is false)
            return Result.Fail("This file is not a Meltedex Billing backup.");

        lock (_gate)
        {
            if (!damaged && DatabaseExists)
            {
                try
                {
                    var first = Path.Combine(safetyCopyFolder ?? GetDefaultBackupFolder(), BackupName("_PreRestore_"));
                    var safety = first;
                    // A restore undone within the same minute must not overwrite the copy it restores from.
                    for (var n = 2; File.Exists(safety); n++) safety = Path.ChangeExtension(first, null) + $"_{n}.bak";
                    WriteSnapshot(safety);
                    DocumentStorage.BackupTo(safety, DatabaseName(), Password);
                }
                catch (Exception ex)
                {
                    return Result.Fail("A safety copy of the current data could not be saved, so nothing was changed: " + ex.Message);
                }
            }

            using (_background?.Pause())
            {
                var live = _database.FilePath;
                var staging = live + "." + Guid.NewGuid().ToString("N") + ".restoring";
                try
                {
                    progress?.Report(new DatabaseRestoreProgress(DatabaseRestoreStage.RebuildingDatabase,
                        "Rebuilding the encrypted billing database..."));
                    // The restored file is keyed for this computer, whichever key the backup had.
                    if (archive)
                        CompressedCloudDatabase.Restore(backupPath, backupPassword, staging, Password, progress);
                    else
                        Copy(SourceConnection(backupPath, plain, backupPassword), staging, Password);
                    BillingDatabase.ValidateEncryptedDatabase(staging, Password);

                    SqliteConnection.ClearAllPools();
                    if (damaged && File.Exists(live))
                        File.Move(live, live + ".damaged-" + _clock.Now.ToString("yyyyMMdd-HHmmss"), overwrite: true);
                    // An old write-ahead log must never be replayed into the restored file.
                    foreach (var sidecar in new[] { live + "-wal", live + "-shm" })
                        if (File.Exists(sidecar)) File.Delete(sidecar);
                    File.Move(staging, live, overwrite: true);
                }
                catch (Exception ex)
                {
                    return Result.Fail("The backup could not be restored: " + ex.Message);
                }
                finally
                {
                    if (File.Exists(staging)) File.Delete(staging);
                }

                try
                {
                    DocumentStorage.RestoreFrom(backupPath, DatabaseName(), backupPassword);
                }
                catch (Exception ex)
                {
                    return Result.Fail("The books were restored, but the attached bill files could not be: " + ex.Message);
                }
                SuspendCloudNumbering();
            }
        }
        return Result.Ok();
    }

    /// <summary>
    /// A restored cloud-linked firm must not go on numbering from series the cloud may since have
    /// handed on; they wait until the desktop connects again.
    /// </summary>
    private void SuspendCloudNumbering()
    {
        using var db = _factory.CreateDbContext();
        try
        {
            CloudRestoreSafety.SuspendNumbering(db);
        }
        catch (SqliteException)
        {
            // A backup from before the cloud tables existed has no link whose numbering could clash.
        }
    }

    private bool DatabaseExists => File.Exists(_database.FilePath) && new FileInfo(_database.FilePath).Length > 0;

    /// <summary>The key the open database is keyed with.</summary>
    private string Password => new SqliteConnectionStringBuilder(_database.ConnectionString).Password is { Length: > 0 } password
        ? password
        : DatabaseKeyStore.CurrentPassword;

    private string BackupName(string marker) => $"{DatabaseName()}{marker}{_clock.Now:yyyy-MM-dd_HHmm}.bak";

    /// <summary>
    /// Copies the live database into the destination through a staging file beside it, keyed with
    /// the database's own key.
    /// </summary>
    private void WriteSnapshot(string destination)
    {
        destination = Path.GetFullPath(destination);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var staging = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Copy(BillingDatabase.BuildForBackup(_database.FilePath, Password), staging, Password);
            BillingDatabase.ValidateEncryptedDatabase(staging, Password);
            File.Move(staging, destination, overwrite: true);
        }
        finally
        {
            if (File.Exists(staging)) File.Delete(staging);
        }
    }

    /// <summary>
    /// VACUUM INTO writes every table, index and user_version of the source, as one consistent
    /// read, into a new single file in rollback-journal mode. The key goes with the target's URI,
    /// so a plaintext or differently keyed source comes out keyed with targetPassword (SQLite's
    /// online backup refuses to copy between a plaintext and a keyed file).
    /// </summary>
    private static void Copy(string sourceConnectionString, string targetPath, string targetPassword)
    {
        if (File.Exists(targetPath)) File.Delete(targetPath);
        using var source = new SqliteConnection(sourceConnectionString);
        source.Open();
        using var vacuum = source.CreateCommand();
        vacuum.CommandText = "VACUUM main INTO $target;";
        vacuum.Parameters.AddWithValue("$target", KeyedUri(targetPath, targetPassword));
        vacuum.ExecuteNonQuery();
    }

    /// <summary>
    /// A SQLite URI for the file with its key; characters the URI reserves are escaped, and a
    /// Windows drive path becomes file:///C:/....
    /// </summary>
    private static string KeyedUri(string path, string key)
    {
        var file = Path.GetFullPath(path).Replace('\\', '/').Replace("%", "%25").Replace("?", "%3F").Replace("#", "%23");
        return "file:" + (file.StartsWith('/') ? "" : "///") + file + "?key=" + Uri.EscapeDataString(key);
    }

    private static string SourceConnection(string path, bool plain, string password) => plain
        ? new SqliteConnectionStringBuilder
        {
            DataSource = Path.GetFullPath(path),
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString()
        : BillingDatabase.BuildForBackup(path, password, readOnly: true);

    /// <summary>
    /// Null when the file does not open with the key, false when it opens but holds no firm's
    /// books, true when it is a sound billing database or archive.
    /// </summary>
    private static bool? Opens(string path, bool archive, bool plain, string password)
    {
        try
        {
            if (archive)
            {
                CompressedCloudDatabase.Validate(path, password);
                return true;
            }
            using var connection = new SqliteConnection(SourceConnection(path, plain, password));
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA integrity_check;";
            if (!string.Equals(command.ExecuteScalar()?.ToString(), "ok", StringComparison.OrdinalIgnoreCase))
                return null;
            command.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'Companies';";
            return Convert.ToInt64(command.ExecuteScalar()) > 0;
        }
        catch (Exception ex) when (ex is SqliteException or CryptographicException or InvalidDataException or EndOfStreamException)
        {
            return null;
        }
    }

    /// <summary>The newest of this firm's backups in a folder, optionally of one kind only.</summary>
    private (DateTime when, string path)? Newest(string folder, string? marker)
    {
        if (!Directory.Exists(folder)) return null;
        var newest = Directory.EnumerateFiles(folder, "*.bak")
            .Where(file => BackupBelongsTo(file, DatabaseName()))
            .Where(file => marker is null || Path.GetFileName(file).StartsWith(DatabaseName() + marker, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(File.GetLastWriteTime)
            .FirstOrDefault();
        return newest is null ? null : (File.GetLastWriteTime(newest), newest);
    }

    /// <summary>Deletes all but the newest keepLast backups of one kind; a locked file is skipped.</summary>
    private void Rotate(string folder, string marker, int keepLast)
    {
        var old = Directory.EnumerateFiles(folder, DatabaseName() + marker + "*.bak")
            .Where(file => BackupBelongsTo(file, DatabaseName()))
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .Skip(Math.Max(keepLast, 1));
        foreach (var file in old)
        {
            try { File.Delete(file); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
