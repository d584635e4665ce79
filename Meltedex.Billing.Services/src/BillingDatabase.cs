/*
 * Turns configured connection strings into canonical SQLite settings: an absolute path, foreign
 * keys, a 30-second timeout and a key. It then prepares the file behind them. EnsureEncrypted
 * normalizes the string and creates the folder. If the existing file still starts with the
 * plaintext SQLite header, it rebuilds the file as a keyed copy through ExportEncryptedSnapshot
 * and checks that the result opens with the key. Every export checks the source's integrity,
 * attaches a keyed target, copies schema and rows into it, carries user_version over and
 * validates the result, and it deletes the target on any failure. Pools are cleared before files
 * are swapped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Meltedex.Billing.Services;

/// <summary>A local SQLite company-data file.</summary>
public sealed class BillingDatabase
{
    public BillingDatabase(string connectionString) => ConnectionString = connectionString;

    public string ConnectionString { get; }

    /// <summary>
    /// Parses Data Source again on each access and, unlike ConfiguredFile, does not expand
    /// environment variables.
    /// </summary>
    public string FilePath => Path.GetFullPath(new SqliteConnectionStringBuilder(ConnectionString).DataSource);

    public string Name => Path.GetFileNameWithoutExtension(FilePath);

    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DalrovioBilling",
        "Data");

    public static string DefaultFile => Path.Combine(DefaultFolder, "DalrovioBilling.db");

    /// <summary>
    /// Reads DatabaseKeyStore.CurrentPassword on each access, because Build falls back to it when
    /// no password is given.
    /// </summary>
    public static string DefaultConnectionString => Build(DefaultFile);

    /// <summary>
    /// Bootstrap connection settings for the default file that carry no key.
    /// </summary>
    public static string DefaultConfigurationConnectionString => BuildConfiguration(DefaultFile);

    /// <summary>
    /// Differs from Build only in leaving Password unset and fixing the mode and pooling.
    /// </summary>
    public static string BuildConfiguration(string filePath) => new SqliteConnectionStringBuilder
    {
        DataSource = Path.GetFullPath(filePath),
        ForeignKeys = true,
        Pooling = true,
        DefaultTimeout = 30,
        Mode = SqliteOpenMode.ReadWriteCreate
    }.ToString();

    public static string Build(string filePath, string? password = null, SqliteOpenMode mode = SqliteOpenMode.ReadWriteCreate,
        bool pooling = true) => new SqliteConnectionStringBuilder
    {
        DataSource = Path.GetFullPath(filePath),
        ForeignKeys = true,
        Pooling = pooling,
        DefaultTimeout = 30,
        Mode = mode,
        // Used as the ciphering key; falls back to the installation's current key.
        Password = password ?? DatabaseKeyStore.CurrentPassword
    }.ToString();

    /// <summary>
    /// Never throws on bad input. Null, blank, unparseable or Data Source-less strings all fall
    /// back to DefaultFile, so callers that only need a location can use it. Example: "Data
    /// Source=%TEMP%\b.db" yields the expanded absolute path.
    /// </summary>
    public static string ConfiguredFile(string? connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString)) return DefaultFile;
        try
        {
            var source = new SqliteConnectionStringBuilder(connectionString).DataSource;
            return string.IsNullOrWhiteSpace(source) ? DefaultFile : Path.GetFullPath(Environment.ExpandEnvironmentVariables(source));
        }
        catch (ArgumentException) { return DefaultFile; }
    }

    /// <summary>
    /// Validates and canonicalizes the connection string. This release implements only
    /// the SQLite company-file provider; invalid values fail here instead of being accepted.
    /// </summary>
    public static string NormalizeConnectionString(string? connectionString)
    {
        // Blank input means the default file with the installation's current key.
        if (string.IsNullOrWhiteSpace(connectionString))
            return DefaultConnectionString;

        try
        {
            var builder = new SqliteConnectionStringBuilder(connectionString);
            // Only the file, password, mode and pooling carry over, and Build replaces every other
            // keyword with its fixed values. An empty "Password=" becomes null, so the current
            // installation key is used instead.
            if (!string.IsNullOrWhiteSpace(builder.DataSource))
            {
                return Build(
                    Environment.ExpandEnvironmentVariables(builder.DataSource),
                    string.IsNullOrWhiteSpace(builder.Password) ? null : builder.Password,
                    builder.Mode,
                    builder.Pooling);
            }
        }
        catch (ArgumentException ex)
        {
            // Parsing errors, such as an unknown keyword, are wrapped in the same configuration
            // error.
            throw UnsupportedDatabaseConfiguration(ex);
        }

        // Reached when the string parses but names no Data Source.
        throw UnsupportedDatabaseConfiguration();
    }

    private static InvalidOperationException UnsupportedDatabaseConfiguration(Exception? inner = null)
        => new(
            "Unsupported database configuration. This release accepts only a SQLite connection " +
            "string with a Data Source. A future PostgreSQL/MySQL multi-PC mode must use an " +
            "explicit database-provider setting.",
            inner);

    /// <summary>
    /// Normalizes the connection string, creates the data folder, encrypts an existing
    /// plaintext database file and verifies that an existing file opens with its key.
    /// </summary>
    public static string EnsureEncrypted(string connectionString)
    {
        var normalized = NormalizeConnectionString(connectionString);
        var builder = new SqliteConnectionStringBuilder(normalized);
        var file = Path.GetFullPath(builder.DataSource);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);

        // A missing or zero-length file is left for SQLite to create on first open, so there is
        // nothing to encrypt or verify yet.
        if (!File.Exists(file) || new FileInfo(file).Length == 0)
            return normalized;

        // A file with a plaintext SQLite header is encrypted first; any other
        // existing file must already open with the configured key.
        if (HasPlainSqliteHeader(file))
            EncryptPlaintextFile(file, builder.Password);
        // Also runs right after an upgrade, so the new file is checked again with the same key.
        ValidateEncryptedDatabase(file, builder.Password);
        return normalized;
    }

    /// <summary>
    /// The string must open the file with its key. WAL mode is stored in the file, while
    /// synchronous, wal_autocheckpoint and busy_timeout apply to this connection only.
    /// </summary>
    public static void ConfigureDurability(string connectionString)
    {
        using var connection = new SqliteConnection(connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; " +
            "PRAGMA wal_autocheckpoint=1000; PRAGMA busy_timeout=30000;";
        command.ExecuteNonQuery();
    }

    public static bool HasPlainSqliteHeader(string filePath)
    {
        // Files shorter than the 16-byte header count as not plaintext.
        if (!File.Exists(filePath) || new FileInfo(filePath).Length < 16) return false;
        Span<byte> header = stackalloc byte[16];
        // FileShare.ReadWrite lets the check run while another connection has the file open for
        // writing.
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // A short read also counts as not plaintext.
        return stream.Read(header) == header.Length && header.SequenceEqual("SQLite format 3\0"u8);
    }

    /// <summary>Builds an unpooled connection that supplies the given key.</summary>
    public static string BuildForBackup(string filePath, string password, bool readOnly = false)
        => Build(filePath, password, readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
            pooling: false);

    /// <summary>
    /// Carries no Password and is unpooled, so no pooled handle to the plaintext file outlives the
    /// swap.
    /// </summary>
    private static string BuildPlaintext(string filePath, SqliteOpenMode mode) => new SqliteConnectionStringBuilder
    {
        DataSource = Path.GetFullPath(filePath),
        ForeignKeys = true,
        Pooling = false,
        DefaultTimeout = 30,
        Mode = mode
    }.ToString();

    /// <summary>
    /// Clears the connection pools of both the given and the normalized connection string.
    /// </summary>
    public static void ReleasePool(string connectionString)
    {
        // Pools are keyed by connection string, and callers may have opened connections with
        // either the raw or the normalized form.
        var candidates = new List<string> { connectionString };
        try
        {
            candidates.Add(NormalizeConnectionString(connectionString));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // Best effort only. A caller may clear by the original string.
        }

        // Distinct avoids clearing the same pool twice when the input is already canonical.
        foreach (var candidate in candidates.Distinct(StringComparer.Ordinal))
        {
            using var connection = new SqliteConnection(candidate);
            SqliteConnection.ClearPool(connection);
        }
    }

    private static void EncryptPlaintextFile(string file, string? password)
    {
        // The copy is placed beside the original so File.Replace swaps within one folder, and the
        // GUID keeps concurrent attempts from colliding.
        var encrypted = file + "." + Guid.NewGuid().ToString("N") + ".encrypting";
        try
        {
            ExportEncryptedSnapshot(BuildPlaintext(file, SqliteOpenMode.ReadWriteCreate),
                encrypted, password);
            // Drops pooled connections so none is holding the file during the swap.
            SqliteConnection.ClearAllPools();
            // A null backup name means no copy of the plaintext file is kept.
            File.Replace(encrypted, file, null, ignoreMetadataErrors: true);
            // A leftover old WAL must not be read with the new key.
            foreach (var sidecar in new[] { file + "-wal", file + "-shm" })
                if (File.Exists(sidecar)) File.Delete(sidecar);
        }
        catch (Exception ex)
        {
            // Any failure, including integrity or key checks, surfaces as
            // DatabaseSecurityException with the cause inside.
            throw new DatabaseSecurityException(
                "The existing database could not be upgraded to encrypted storage. Its original file was not replaced.",
                ex);
        }
        finally
        {
            // Runs on success as well, but by then the temporary file has been moved and nothing
            // is left to delete.
            if (File.Exists(encrypted)) File.Delete(encrypted);
        }
    }

    public static void ExportEncryptedSnapshot(string sourceConnectionString,
        string destinationPath, string? destinationPassword)
    {
        destinationPath = Path.GetFullPath(destinationPath);
        // Deleting any existing destination makes the export always start from an empty file.
        if (File.Exists(destinationPath)) File.Delete(destinationPath);
        try
        {
            using var source = new SqliteConnection(sourceConnectionString);
            source.Open();
            using (var integrity = source.CreateCommand())
            {
                integrity.CommandText = "PRAGMA integrity_check;";
                // integrity_check returns "ok" when the database is healthy, and otherwise returns
                // the text of the first problem.
                if (!string.Equals(integrity.ExecuteScalar()?.ToString(), "ok", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The source database did not pass integrity_check.");
            }

            int sourceVersion;
            using (var version = source.CreateCommand())
            {
                version.CommandText = "PRAGMA user_version;";
                // Read before attaching so the same value can be stamped on the export after
                // copying.
                sourceVersion = Convert.ToInt32(version.ExecuteScalar());
            }

            using (var attach = source.CreateCommand())
            {
                // Export into a keyed database attached next to the source.
                attach.CommandText = "ATTACH DATABASE $path AS iftiexport KEY $key;";
                attach.Parameters.AddWithValue("$path", destinationPath);
                attach.Parameters.AddWithValue("$key", destinationPassword);
                // ATTACH creates the destination file and keys it with the bound password.
                attach.ExecuteNonQuery();
            }

            try
            {
                using (var export = source.CreateCommand())
                {
                    // Copies the main database's schema and data into the attached keyed
                    // database, as SQLCipher's sqlcipher_export does; the served engine (SQLite3
                    // Multiple Ciphers) has no such function.
                    ExportInto(source, "iftiexport");
                    // sourceVersion is an int from Convert.ToInt32, so only digits are
                    // interpolated into the SQL.
                    export.CommandText = $"PRAGMA iftiexport.user_version = {sourceVersion};";
                    export.ExecuteNonQuery();
                }
            }
            finally
            {
                // Detaching in finally releases the destination before validation opens it on its
                // own connection.
                using var detach = source.CreateCommand();
                detach.CommandText = "DETACH DATABASE iftiexport;";
                detach.ExecuteNonQuery();
            }

            // Reopening on a separate connection proves the key actually opens the copy.
            ValidateEncryptedDatabase(destinationPath, destinationPassword);
        }
        catch
        {
            // Any error removes the partial destination and then rethrows the original exception.
            if (File.Exists(destinationPath)) File.Delete(destinationPath);
            throw;
        }
    }

    /// <summary>
    /// Creates every table of main in the attached schema and copies its rows, then the indexes,
    /// views and triggers (after the rows, so no trigger fires on the copy) and the AUTOINCREMENT
    /// counters. Foreign keys are off meanwhile, since tables are copied in schema order.
    /// </summary>
    private static void ExportInto(SqliteConnection source, string schema)
    {
        var objects = new List<(string Type, string Name, string Sql)>();
        using (var read = source.CreateCommand())
        {
            read.CommandText = "SELECT type, name, sql FROM main.sqlite_master WHERE sql IS NOT NULL AND name NOT LIKE 'sqlite_%' " +
                "ORDER BY CASE type WHEN 'table' THEN 0 WHEN 'index' THEN 1 WHEN 'view' THEN 2 ELSE 3 END;";
            using var rows = read.ExecuteReader();
            while (rows.Read()) objects.Add((rows.GetString(0), rows.GetString(1), rows.GetString(2)));
        }
        using var copy = source.CreateCommand();
        copy.CommandText = "PRAGMA foreign_keys = OFF;";
        copy.ExecuteNonQuery();
        foreach (var (type, name, sql) in objects)
        {
            copy.CommandText = Regex.Replace(sql, @"^\s*CREATE\s+((?:UNIQUE\s+)?(?:TABLE|INDEX|VIEW|TRIGGER)\s+(?:IF\s+NOT\s+EXISTS\s+)?)",
                "CREATE $1" + schema + ".", RegexOptions.IgnoreCase);
            copy.ExecuteNonQuery();
            if (type != "table") continue;
            var quoted = "\"" + name.Replace("\"", "\"\"") + "\"";
            copy.CommandText = $"INSERT INTO {schema}.{quoted} SELECT * FROM main.{quoted};";
            copy.ExecuteNonQuery();
        }
        copy.CommandText = "SELECT count(*) FROM main.sqlite_master WHERE name = 'sqlite_sequence';";
        if (Convert.ToInt64(copy.ExecuteScalar()) > 0)
        {
            copy.CommandText = $"DELETE FROM {schema}.sqlite_sequence; INSERT INTO {schema}.sqlite_sequence SELECT * FROM main.sqlite_sequence;";
            copy.ExecuteNonQuery();
        }
        copy.CommandText = "PRAGMA foreign_keys = ON;";
        copy.ExecuteNonQuery();
    }

    public static void ValidateEncryptedDatabase(string filePath, string? password)
    {
        try
        {
            // Read-only and unpooled, so validation never creates a missing file or leaves a
            // pooled handle behind.
            using var connection = new SqliteConnection(BuildForBackup(filePath, password!, readOnly: true));
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA integrity_check;";
            if (!string.Equals(command.ExecuteScalar()?.ToString(), "ok", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SQLite integrity_check did not return ok.");
        }
        catch (Exception ex) when (ex is SqliteException or InvalidDataException)
        {
            // A wrong key, a corrupt file or a file that is not a database all end up here as the
            // same security error.
            throw new DatabaseSecurityException(
                "The encrypted database cannot be opened with this installation's key. Use the original Windows account, or restore a backup with its recovery code.",
                ex);
        }
    }
}
