/*
 * The GST state and union-territory codes: the two digits a GSTIN starts with and a place of
 * supply is written as, each with the state's name for lists, headers and printed bills.
 */
namespace Meltedex.Billing.Core;

/// <summary>One state or union territory under its two-digit GST code.</summary>
public sealed record GstState(string Code, string Name);

public static class GstStateCodes
{
    /// <summary>Every code a firm, party or place of supply may carry, in code order.</summary>
    public static IReadOnlyList<GstState> All { get; } =
    [
        new("01", "Jammu & Kashmir"), new("02", "Himachal Pradesh"), new("03", "Punjab"),
        new("04", "Chandigarh"), new("05", "Uttarakhand"), new("06", "Haryana"), new("07", "Delhi"),
        new("08", "Rajasthan"), new("09", "Uttar Pradesh"), new("10", "Bihar"), new("11", "Sikkim"),
        new("12", "Arunachal Pradesh"), new("13", "Nagaland"), new("14", "Manipur"),
        new("15", "Mizoram"), new("16", "Tripura"), new("17", "Meghalaya"), new("18", "Assam"),
        new("19", "West Bengal"), new("20", "Jharkhand"), new("21", "Odisha"),
        new("22", "Chhattisgarh"), new("23", "Madhya Pradesh"), new("24", "Gujarat"),
        new("26", "Dadra & Nagar Haveli and Daman & Diu"), new("27", "Maharashtra"),
        new("29", "Karnataka"), new("30", "Goa"), new("31", "Lakshadweep"), new("32", "Kerala"),
        new("33", "Tamil Nadu"), new("34", "Puducherry"), new("35", "Andaman & Nicobar Islands"),
        new("36", "Telangana"), new("37", "Andhra Pradesh"), new("38", "Ladakh"),
        new("97", "Other Territory")
    ];

    private static readonly Dictionary<string, string> Names = All.ToDictionary(s => s.Code, s => s.Name);

    public static bool IsValidCode(string? code) => code is not null && Names.ContainsKey(code.Trim());

    /// <summary>The state's name, or null for a blank or unknown code.</summary>
    public static string? NameForCode(string? code) =>
        code is not null && Names.TryGetValue(code.Trim(), out var name) ? name : null;

    /// <summary>"Maharashtra (27)"; the bare code when it names no state, blank when there is none.</summary>
    public static string DisplayNameAndCode(string? code) =>
        NameForCode(code) is { } name ? $"{name} ({code!.Trim()})" : code?.Trim() ?? "";
}
