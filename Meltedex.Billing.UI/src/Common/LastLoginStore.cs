/*
 * Keeps a small per-user JSON file that maps each firm name to its last signed-in username and to
 * the usernames already asked about a PIN. Every read parses the whole file afresh. Every change
 * reads the file, edits one firm's entry and rewrites the whole file through a temporary file. All
 * file errors are swallowed: reads give an empty map, and failed writes are dropped.
 */
using System.IO;
using System.Text.Json;

namespace Meltedex.Billing.UI.Common;

/// <summary>
/// Remembers, LOCALLY on this machine, who last signed in to which company, and
/// which people have already been asked about a PIN.
///
/// This replaces "the product remembers logins across runs" with one deliberate,
/// owned thing. The old <c>Application.Settings</c> keys silently stopped round-
/// tripping — single-file publish with <c>IncludeNativeLibrariesForSelfExtract</c>
/// changes which assembly resolves <c>Settings.Default</c>, separating the reader
/// from the writer — and the next security gate (a 10-character password) would
/// have stranded everyone behind a login screen.
///
/// It holds a username and two flags. No password, no PIN, no database path. The
/// password is still never restored anywhere; only the username is carried across.
/// </summary>
public static class LastLoginStore
{
    static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "DalrovioBilling", "last-login.json");

    /// <summary>The last username that signed in to this company on this machine.
    /// Returned regardless of where that user now stands — the caller must still go
    /// through Authenticator.Authenticate, which is what tells a valid account from
    /// one that no longer signs in (deleted, deactivated, password changed): this
    /// only restores the familiar typing, it never widens who gets in.</summary>
    public static string? LastUser(string firm)
        => Read().GetValueOrDefault(firm)?.LastUser;

    /// <summary>Whether this person was already asked about a PIN on this machine —
    /// so the choice is offered once, not after every Change-password.</summary>
    public static bool PinOffered(string firm, string username)
        => Read().GetValueOrDefault(firm)?.PinOffered.Contains(username, StringComparer.Ordinal) == true;

    public static void Remember(string firm, string username)
        => Change(firm, e => e.LastUser = username);

    public static void MarkPinOffered(string firm, string username)
        => Change(firm, e => { if (!e.PinOffered.Contains(username, StringComparer.Ordinal)) e.PinOffered.Add(username); });

    static Dictionary<string, FirmEntry> Read()
    {
        // A missing, empty, corrupt or unreadable file reads as no entries. Because Change starts
        // from this result, its next write then holds only the firm being changed.
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, FirmEntry>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    static void Change(string firm, Action<FirmEntry> change)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var entries = Read();
            // A firm seen for the first time gets a blank entry that the change then fills in.
            // Firm keys must match exactly, case included.
            if (!entries.TryGetValue(firm, out var entry)) entries[firm] = entry = new FirmEntry();
            change(entry);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
            // Written beside and then swapped in, so an interrupted write never
            // leaves a half-written file in place.
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch { /* a convenience that fails must never block the sign-in it serves */ }
    }

    sealed class FirmEntry
    {
        public string? LastUser { get; set; }
        /// <summary>
        /// Initialised so that a fresh entry, or JSON without this list, can be added to without a
        /// null check.
        /// </summary>
        public List<string> PinOffered { get; set; } = new();
    }
}
