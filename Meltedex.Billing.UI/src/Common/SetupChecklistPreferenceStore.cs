/*
 * Keeps the home screen's first-day checklist and notice flags per firm database on this PC, in
 * one JSON file: whether the finished checklist was put away, and named flags such as
 * "print-skipped" or a year's "newyear-...-done". First-day print progress lives in the same file
 * through FirstDayPrintPreferenceStore. Reads of a missing or broken file give no flags, and a
 * failed write is dropped, since none of this may stop the home screen.
 */
using System.IO;
using System.Text.Json;

namespace Meltedex.Billing.UI.Common;

public static class SetupChecklistPreferenceStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "DalrovioBilling", "setup-checklist.json");

    public static bool IsDismissed(string database) => Read().GetValueOrDefault(database)?.Dismissed == true;

    public static void SetDismissed(string database, bool dismissed) => Change(database, e => e.Dismissed = dismissed);

    public static bool IsFlagSet(string database, string flag) =>
        Read().GetValueOrDefault(database)?.Flags.Contains(flag, StringComparer.Ordinal) == true;

    public static void SetFlag(string database, string flag, bool set) => Change(database, e =>
    {
        e.Flags.Remove(flag);
        if (set) e.Flags.Add(flag);
    });

    internal static DatabaseEntry? Entry(string database) => Read().GetValueOrDefault(database);

    internal static Dictionary<string, DatabaseEntry> Read()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, DatabaseEntry>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    internal static void Change(string database, Action<DatabaseEntry> change)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var entries = Read();
            if (!entries.TryGetValue(database, out var entry)) entries[database] = entry = new DatabaseEntry();
            change(entry);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch { }
    }

    internal sealed class DatabaseEntry
    {
        public bool Dismissed { get; set; }
        public List<string> Flags { get; set; } = new();
        public DateTime? A4PrintPreparedAt { get; set; }
        public DateTime? ThermalPrintPreparedAt { get; set; }
    }
}
