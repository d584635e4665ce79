/*
 * Finds database files left unreadable by a missing key file. It then either proves a typed paper
 * code against them and stores the key that code carries, or moves the files, their companions,
 * their documents and the company registry into a timestamped folder. OrphanedDatabases builds the
 * list that both Unlock and SetAside take. Unlock relies on DatabaseKeyStore to parse and save the
 * code, and on Opens to test each file with its own connection. SQLite connection pools are
 * cleared after every probe and again before moving, so no handle held by this process blocks a
 * move.
 */
using Microsoft.Data.Sqlite;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Everything a shop needs to live through the loss of her database key, and
/// nothing more.
/// </summary>
/// <remarks>
/// These are the three moves, with no UI in them:
///
/// * <see cref="OrphanedDatabases"/> -- tell the two cases apart. A key file that is
///   missing while database files are still here means the key was lost whole-sale,
///   and only a paper recovery code can bring that data back.
/// * <see cref="Unlock"/> -- accept the "DALROVIO1-..." code the app writes on the
///   paper card, verifying it against the orphaned file before anything is accepted.
///   Without that check, typing a wrong code would plant a wrong key and destroy the
///   last hope of ever reading the data.
/// * <see cref="SetAside"/> -- remove the orphaned data without a code and without
///   loss. A key minted over a database that is still there can never open it. Moved,
///   not deleted: the shop may get the old PC back.
/// </remarks>
public static class DatabaseKeyRecovery
{
    /// <summary>
    /// Database files in the folder that will not open as SQLite without a key.
    /// </summary>
    /// <remarks>
    /// Returned only when the key file itself is absent, which is what separates a
    /// shop whose data is orphaned from a first ever launch, where there is nothing
    /// here to recover and creating a key is exactly right.
    /// </remarks>
    public static IReadOnlyList<string> OrphanedDatabases(string dataFolder, string? keyPath = null)
    {
        // An existing key file at keyPath or at the default location means nothing is orphaned,
        // and a missing data folder means there is nothing to look at. Both give an empty list.
        if (File.Exists(keyPath ?? DatabaseKeyStore.DefaultPath) || !Directory.Exists(dataFolder))
        {
            return [];
        }

        // Only .db files directly in the folder count. Anything under 16 bytes is skipped because
        // it cannot hold even the 16-byte SQLite header, so an empty file is never reported. The
        // ordinal, case-insensitive sort keeps the order the same between calls.
        return Directory.EnumerateFiles(dataFolder, "*.db")
            .Where(file => new FileInfo(file).Length >= 16 && !BillingDatabase.HasPlainSqliteHeader(file))
            .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Accepts a recovery code and writes <c>database-key.v1</c> from it.
    /// </summary>
    /// <remarks>
    /// The code is <i>proven</i> against one of the orphaned databases before anything
    /// is written. The code format carries a four byte check value, but that only says
    /// a code was typed correctly; only opening the database says it may be used.
    /// </remarks>
    public static Core.Result Unlock(string recoveryCode, IReadOnlyList<string> databases, string? keyPath = null)
    {
        if (!DatabaseKeyStore.TryParseRecoveryCode(recoveryCode, out var password))
        {
            return Core.Result.Fail("That is not a valid recovery code. It starts with DALROVIO1 and is printed in groups of five.");
        }

        // An empty list is refused, so a code is never accepted without proof. Any stops at the
        // first file that opens: with three orphans and a code that opens the second, the third is
        // never tried.
        if (databases.Count == 0 || !databases.Any(file => Opens(file, password)))
        {
            return Core.Result.Fail("This recovery code does not unlock this shop's data. It may belong to another PC or another shop.");
        }

        // The parsed code always holds 32 bytes. If a key file already exists at keyPath, though,
        // the save throws InvalidOperationException, and it is not caught here.
        DatabaseKeyStore.SaveRecoveredKey(password, keyPath);
        return Core.Result.Ok();
    }

    /// <summary>
    /// Moves the data that a missing key has orphaned into a sibling folder.
    /// </summary>
    /// <remarks>
    /// A new key will never open the data that is already here, so creating one over it
    /// produces an empty, authentic-looking database and nothing else. Moving the old
    /// files, their documents and the company registry aside lets the app start fresh
    /// without losing them.
    /// </remarks>
    public static Core.Result<string> SetAside(string dataFolder, IReadOnlyList<string> databases,
        string? registryPath = null, Func<string, string>? documentsOf = null)
    {
        registryPath ??= CompanyRegistry.DefaultPath;
        documentsOf ??= DocumentStorage.FirmRoot;

        // The name uses local time to the second, so a second call within the same second reuses
        // the folder. A file of the same name already in it makes the move throw, and that failure
        // is returned.
        var folder = Path.Combine(dataFolder, $"KeyMissing-{DateTime.Now:yyyyMMdd-HHmmss}");
        try
        {
            // Windows will not move a file this process still holds, and pooled SQLite
            // connections may keep one open. If it still fails, the Result says so plainly.
            SqliteConnection.ClearAllPools();
            Directory.CreateDirectory(folder);
            foreach (var database in databases)
            {
                // The -wal and -shm files are SQLite's write-ahead log and shared-memory files,
                // moved with their database so the set stays together. Any that are absent are
                // skipped.
                foreach (var companion in new[] { database, database + "-wal", database + "-shm" })
                {
                    if (File.Exists(companion))
                    {
                        File.Move(companion, Path.Combine(folder, Path.GetFileName(companion)));
                    }
                }

                // A firm's PDFs saved under the same name. Taken with the file it
                // belongs to.
                var documents = documentsOf(Path.GetFileNameWithoutExtension(database));
                if (Directory.Exists(documents))
                {
                    // The Documents subfolder is made only when some firm has documents, and each
                    // firm's folder keeps its own name inside it.
                    Directory.CreateDirectory(Path.Combine(folder, "Documents"));
                    Directory.Move(documents, Path.Combine(folder, "Documents", Path.GetFileName(documents)));
                }
            }

            // The registry's file paths all point at what has just been moved. Left
            // behind, it would make the app open a file that is no longer there.
            if (File.Exists(registryPath))
            {
                File.Move(registryPath, Path.Combine(folder, Path.GetFileName(registryPath)));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Files moved before the failure stay in the new folder, and nothing is moved back.
            // Exceptions of other types, such as one thrown by documentsOf, are not caught here.
            return Core.Result<string>.Fail(
                "The old data could not be moved aside, so nothing was started fresh. "
                + "Close every other Meltedex Billing window and try again.\n" + exception.Message);
        }

        return Core.Result<string>.Ok(folder);
    }

    /// <summary>Proves a code against one file without touching the shared key cache.</summary>
    private static bool Opens(string file, string password)
    {
        try
        {
            using var connection = new SqliteConnection(BillingDatabase.BuildForBackup(file, password, true));
            connection.Open();
            using var command = connection.CreateCommand();
            // Reading the schema forces a page of the encrypted file to be read, which is where a
            // wrong key makes the call fail even when Open succeeded.
            command.CommandText = "SELECT count(*) FROM sqlite_master;";
            command.ExecuteScalar();
            return true;
        }
        catch (SqliteException)
        {
            // Only a SqliteException counts as a code that does not fit. Any other exception
            // passes out through Unlock.
            return false;
        }
        finally
        {
            // Releases the pooled handle, so that moving the orphan aside straight
            // afterwards is not refused by this process.
            SqliteConnection.ClearAllPools();
        }
    }
}
