/*
 * Carries out an administrator's factory reset in two steps across a restart. Schedule writes a
 * marker file, and ProcessPending, run at the next startup, acts on that marker. ProcessPending
 * gathers every firm database through DatabasesToReset, deletes each SQLite file with its side
 * files and the firm's document folder, then removes the company registry. The marker is deleted
 * only after all of that succeeds, so a failed run is retried on the next startup.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>
/// Factory reset: an administrator deletes every firm and its data, going back to the first
/// launch state. Done as a marker file + restart rather than inside the running app because
/// the live database is locked (and SQLite would keep serving the old rows) after its
/// connections open. <see cref="ProcessPending"/> does the deletion on the next startup,
/// before any company database is created again.
/// </summary>
public static class FactoryResetService
{
    /// <summary>
    /// Sits under the user's roaming application-data folder, so the marker belongs to the
    /// signed-in user.
    /// </summary>
    public static string DefaultMarkerPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalrovioBilling",
        "factory-reset.pending");

    /// <summary>
    /// The marker's presence is the whole signal, and its text is never read.
    /// </summary>
    public static bool IsPending(string? markerPath = null) => File.Exists(markerPath ?? DefaultMarkerPath);

    public static void Schedule(string? markerPath = null)
    {
        var path = markerPath ?? DefaultMarkerPath;
        // Creates the folder first, because on a first run it may not exist yet and the write
        // would otherwise fail.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "Factory reset requested by an administrator.");
    }

    /// <summary>
    /// Every database the reset has to remove: each registered firm plus the base firm the
    /// connection string points at. The base firm is not necessarily in the registry —
    /// connection strings can be supplied directly — and a firm missed here is a firm left intact.
    /// </summary>
    public static IReadOnlyList<string> DatabasesToReset(string baseConnectionString, string? registryPath = null)
    {
        // Blank names are dropped, and duplicates are removed ignoring case, so a base firm that
        // is also in the registry appears only once.
        var baseFirm = CompanyRegistry.DatabaseOf(baseConnectionString);
        return CompanyRegistry.Load(registryPath)
            .Select(f => f.Database)
            .Append(baseFirm)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Run at startup, before any database is opened: if a factory reset is pending, delete
    /// the local database files and document folders, drop the registry, and clear the pools
    /// so the next sign-in starts from a brand-new firm. A no-op when nothing is pending.
    /// </summary>
    public static Result<int> ProcessPending(string baseConnectionString, string? markerPath = null,
        string? registryPath = null)
    {
        markerPath ??= DefaultMarkerPath;
        registryPath ??= CompanyRegistry.DefaultPath;
        if (!File.Exists(markerPath))
            return Result<int>.Ok(0);

        try
        {
            var databases = DatabasesToReset(baseConnectionString, registryPath);

            // Pooled connections are cleared before any delete so that no idle connection still
            // holds a database file open.
            SqliteConnection.ClearAllPools();
            var baseFile = CompanyRegistry.FileOf(baseConnectionString);

            foreach (var database in databases)
            {
                // The base firm's file comes straight from its own connection string. Every other
                // firm's file comes from the base string rewritten to point at that firm's
                // database.
                var file = database.Equals(CompanyRegistry.DatabaseOf(baseConnectionString), StringComparison.OrdinalIgnoreCase)
                    ? baseFile
                    : CompanyRegistry.FileOf(CompanyRegistry.WithDatabase(baseConnectionString, database));

                // The -wal and -shm side files go too, so a leftover write-ahead log cannot bring
                // old rows back into a recreated file.
                foreach (var part in new[] { file, file + "-wal", file + "-shm" })
                    if (File.Exists(part)) File.Delete(part);

                var docs = DocumentStorage.FirmRoot(database);
                if (Directory.Exists(docs))
                    Directory.Delete(docs, recursive: true);
            }

            // The registry is dropped after the per-firm loop, because DatabasesToReset had to
            // read it first.
            if (File.Exists(registryPath))
                File.Delete(registryPath);

            // This runs last, so any exception above leaves the marker in place and the whole
            // reset runs again on the next startup.
            File.Delete(markerPath);
            SqliteConnection.ClearAllPools();
            return Result<int>.Ok(databases.Count);
        }
        catch (Exception e)
        {
            // On failure the marker and any files not yet reached stay where they are, and only
            // the message is reported.
            return Result<int>.Fail("Factory reset could not finish: " + e.Message);
        }
    }
}
