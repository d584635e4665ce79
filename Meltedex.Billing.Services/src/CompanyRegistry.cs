/*
 * Keeps the company list as indented JSON and maps each company to its own SQLite file. Load and
 * Save share DefaultPath when no path is given, and the connection-string helpers normalize
 * through BillingDatabase before reading DataSource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Meltedex.Billing.Services;

/// <summary>
/// The list of known companies, kept as a JSON file in the user's application data folder,
/// plus helpers that map a company to its own .db file.
/// </summary>
public static class CompanyRegistry
{
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalrovioBilling", "companies.json");

    public static List<CompanyEntry> Load(string path = null)
    {
        // A missing file, a JSON null or any read or parse exception all yield an empty list, so a
        // corrupt file looks like no companies.
        try
        {
            path ??= DefaultPath;
            if (!File.Exists(path)) return new List<CompanyEntry>();
            return JsonSerializer.Deserialize<List<CompanyEntry>>(File.ReadAllText(path)) ?? new List<CompanyEntry>();
        }
        catch { return new List<CompanyEntry>(); }
    }

    public static void Save(List<CompanyEntry> entries, string path = null)
    {
        path ??= DefaultPath;
        // WriteAllText fails if the folder is missing, so the folder is created first on a first
        // save.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>A connection string pointed at a different database in the same folder as
    /// the one we were already using.</summary>
    public static string WithDatabase(string baseConnectionString, string database)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(
            new SqliteConnectionStringBuilder(BillingDatabase.NormalizeConnectionString(baseConnectionString)).DataSource));
        // GetDirectoryName returns null for a root path.
        folder ??= BillingDatabase.DefaultFolder;
        // Any folder part is dropped so the result stays beside the base database, e.g. "x\Acme"
        // becomes "Acme.db".
        database = Path.GetFileName(database);
        if (!database.EndsWith(".db", StringComparison.OrdinalIgnoreCase)) database += ".db";
        return BillingDatabase.Build(Path.Combine(folder, database));
    }

    /// <summary>The database-name portion of a Meltedex DB connection string — used to tell
    /// which company we're looking at.</summary>
    public static string DatabaseOf(string connectionString)
        => Path.GetFileNameWithoutExtension(
            new SqliteConnectionStringBuilder(BillingDatabase.NormalizeConnectionString(connectionString)).DataSource);

    /// <summary>Full path to the database file behind a connection string.</summary>
    public static string FileOf(string connectionString)
        => Path.GetFullPath(
            new SqliteConnectionStringBuilder(BillingDatabase.NormalizeConnectionString(connectionString)).DataSource);

    public static string SanitizeDbName(string firmName)
    {
        // Only letters and digits are kept, e.g. "A&B Co." gives "DalrovioBilling_ABCo"; at most
        // 40 are kept, and a null name throws.
        var clean = new string(firmName.Where(char.IsLetterOrDigit).ToArray());
        if (clean.Length == 0) clean = "Firm";
        return "DalrovioBilling_" + (clean.Length > 40 ? clean[..40] : clean);
    }
}
