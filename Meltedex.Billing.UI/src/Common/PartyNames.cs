/*
 * Chooses a party's display name. Only system parties whose names contain Devanagari characters
 * are replaced with their English text, and only while the UI is in English.
 */
using System.Linq;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.UI.Common;

/// <summary>
/// A system party whose stored name is in Hindi is shown in English while the UI language is English,
/// and as stored otherwise.
/// </summary>
public static class PartyNames
{
    public static string Shown(Party? party)
        => party is null ? "" : Shown(party.Name, party.IsSystem);

    public static string Shown(string? name, bool isSystem)
    {
        if (string.IsNullOrEmpty(name)) return name ?? "";
        if (!isSystem || UiLocalizer.CurrentLanguageCode != "en") return name;

        var isHindi = name.Any(c => c >= '\u0900' && c <= '\u097F');
        if (!isHindi) return name;

        var english = UiLocalizer.EnglishOnlyText(name).Trim();
        // If the English-only text is empty after trimming, the stored name is kept so the party
        // is never shown blank.
        return english.Length > 0 ? english : name;
    }
}
