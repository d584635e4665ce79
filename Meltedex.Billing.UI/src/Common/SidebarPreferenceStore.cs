/*
 * Keeps each user's sidebar, text, accent and bill-printing preferences in one shared JSON file,
 * as a dictionary keyed by normalized username. Load and Save both pass every value through
 * Normalize. Normalize upgrades old versions, replaces undefined enum values, fills the print
 * channels and clamps the width, so callers always get a complete preference. Read and write
 * failures never throw; they fall back to defaults or are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Meltedex.Billing.UI.Common;

public sealed class SidebarPreference
{
    public int Version { get; set; } = SidebarPreferenceStore.CurrentVersion;
    public SidebarDisplayMode Mode { get; set; }
    public int ExpandedWidth { get; set; } = SidebarPreferenceStore.DefaultWidth;
    public string? ExpandedGroup { get; set; } = "sales";
    public NavigationFeatureMode FeatureMode { get; set; } = NavigationFeatureMode.AllFeatures;
    public ApplicationTextSize TextSize { get; set; }
    public AppAccent Accent { get; set; }
    public BillPrintPreference DefaultBillPrint { get; set; }
    public BillPrintPreference? PosBillPrint { get; set; }
    public BillPrintPreference? SaleBillPrint { get; set; }

    /// <summary>
    /// Null means the user has never chosen for that channel; nothing here reads these two flags.
    /// </summary>
    public bool? PosPrintEveryBill { get; set; }
    public bool? SalePrintEveryBill { get; set; }

    public bool SalesReturnOpenA4 { get; set; }
    public bool PurchaseReturnOpenA4 { get; set; }

    public bool ShowPurchaseCost { get; set; }

    /// <summary>
    /// This is a shallow copy, but every property is a value type or string, so editing the copy
    /// leaves the original unchanged.
    /// </summary>
    public SidebarPreference Clone() => (SidebarPreference)MemberwiseClone();

    [JsonIgnore]
    public BillPrintPreference PosPrint => PosBillPrint ?? BillPrintPreference.Thermal;

    [JsonIgnore]
    public BillPrintPreference SalePrint => SaleBillPrint.GetValueOrDefault();
}

public static class SidebarPreferenceStore
{
    public const int CurrentVersion = 6;
    public const int MinWidth = 240, MaxWidth = 360, DefaultWidth = 330, CompactWidth = 70;

    /// <summary>
    /// There is one file for all users, so Save must read and merge before writing.
    /// </summary>
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalrovioBilling", "ui-preferences.json");

    /// <summary>
    /// A missing or unreadable file gives defaults. An unknown user falls back to the "default"
    /// entry, then to a new preference. For example, with only "default" stored, Load("Admin")
    /// returns that entry after normalizing.
    /// </summary>
    public static SidebarPreference Load(string username)
    {
        try
        {
            if (!File.Exists(FilePath)) return Normalize(new SidebarPreference());
            var all = JsonSerializer.Deserialize<Dictionary<string, SidebarPreference>>(File.ReadAllText(FilePath))
                ?? new Dictionary<string, SidebarPreference>();
            var key = Key(username);
            var value = all.GetValueOrDefault(key);
            if (value == null && key != "default") value = all.GetValueOrDefault("default");
            return Normalize(value);
        }
        catch { return Normalize(new SidebarPreference()); }
    }

    /// <summary>
    /// Other users' entries are kept. If the existing file cannot be parsed, it is replaced by a
    /// dictionary holding only this user. The data is written to a temp file and then moved over
    /// the old one, so a failed write leaves the previous file intact. All errors are swallowed.
    /// </summary>
    public static void Save(string username, SidebarPreference preference)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            Dictionary<string, SidebarPreference> all;
            try
            {
                all = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, SidebarPreference>>(File.ReadAllText(FilePath)) ?? []
                    : [];
            }
            catch { all = []; }
            all[Key(username)] = Normalize(preference);
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, FilePath, true);
        }
        catch { }
    }

    /// <summary>
    /// This changes and returns the same instance, and creates a new one for null. For example,
    /// version 5 with width 290 becomes version 6 with width 330, while version 5 with width 400 is
    /// clamped to 360.
    /// </summary>
    public static SidebarPreference Normalize(SidebarPreference? preference)
    {
        preference ??= new SidebarPreference();
        // Before v6 the default width was 290; such preferences move to the current default.
        var migrateV6 = preference.Version < 6;
        if (preference.Version < 6 && preference.ExpandedWidth == 290) preference.ExpandedWidth = DefaultWidth;
        preference.Version = CurrentVersion;
        if (!Enum.IsDefined(preference.Mode)) preference.Mode = SidebarDisplayMode.Expanded;
        // Zero also counts as unset here, so it becomes AllFeatures.
        if (!Enum.IsDefined(preference.FeatureMode) || preference.FeatureMode == default) preference.FeatureMode = NavigationFeatureMode.AllFeatures;
        if (!Enum.IsDefined(preference.TextSize)) preference.TextSize = ApplicationTextSize.Normal;
        if (!Enum.IsDefined(preference.Accent)) preference.Accent = AppAccent.Blue;
        if (!Enum.IsDefined(preference.DefaultBillPrint)) preference.DefaultBillPrint = BillPrintPreference.A4;
        if (migrateV6)
        {
            // A pre-split preference seeds both channels from the old single setting.
            preference.PosBillPrint ??= preference.DefaultBillPrint;
            preference.SaleBillPrint ??= preference.DefaultBillPrint;
        }
        // A channel that was never picked falls back to its usual printer.
        preference.PosBillPrint ??= BillPrintPreference.Thermal;
        preference.SaleBillPrint ??= BillPrintPreference.A4;
        if (!Enum.IsDefined(preference.PosBillPrint.Value)) preference.PosBillPrint = BillPrintPreference.Thermal;
        if (!Enum.IsDefined(preference.SaleBillPrint.Value)) preference.SaleBillPrint = BillPrintPreference.A4;
        // The legacy field mirrors the sale channel.
        preference.DefaultBillPrint = preference.SaleBillPrint.Value;
        // For example, a width of 200 becomes 240 and 500 becomes 360.
        preference.ExpandedWidth = Math.Clamp(preference.ExpandedWidth, MinWidth, MaxWidth);
        preference.ExpandedGroup = string.IsNullOrWhiteSpace(preference.ExpandedGroup) ? null : preference.ExpandedGroup!.Trim();
        return preference;
    }

    /// <summary>
    /// For example, " Admin " maps to "admin", and a blank name maps to "default".
    /// </summary>
    private static string Key(string username) =>
        string.IsNullOrWhiteSpace(username) ? "default" : username.Trim().ToLowerInvariant();
}
