/*
 * Turns resource keys and existing control captions into "English · second line" text for the
 * active language, or strips them back to English alone. Embedded JSON catalogues are read once
 * for English and Hindi, and on first use for any other language, into caches. Reverse maps from
 * English or Hindi text to a key let captions that are already rendered be recognised again. Apply
 * walks a control tree and remembers each control's first caption, so later passes translate from
 * that caption; RefreshOpenForms repeats the walk after SetLanguage. Misses are written once each
 * to a CSV report, and every lookup reads the shared CurrentLanguageCode.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Common;

/// <summary>
/// Applies the active UI language to labels: English with the active language’s own second line.
/// </summary>
public static class UiLocalizer
{
    /// <summary>
    /// This is the only code that removes the second line. Comparisons against it use plain
    /// equality, which works because SetLanguage always stores the casing from SupportedLanguages.
    /// </summary>
    public const string EnglishOnlyLanguage = "en";
    // Hindi is the default interface language.
    public const string DefaultLanguage = "hi-IN";
    /// <summary>
    /// TranslateCaption shows only the second-language part of a caption carrying this marker, and
    /// ToEnglishOnlyCaption turns such a caption into an empty string.
    /// </summary>
    private const string LocalOnlyPrefix = "__DALROVIO_LOCAL_ONLY__";
    /// <summary>
    /// Only SetLanguage changes this value; until it is called, every lookup behaves as Hindi.
    /// </summary>
    public static string CurrentLanguageCode { get; private set; } = DefaultLanguage;
    /// <summary>
    /// The folder is shared with the saved preference and is created by ReportMissing on its first
    /// write.
    /// </summary>
    public static string MissingReportPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalrovioBilling", "missing-translations.csv");
    // The user's language choice is a per-computer preference, so it lives with the app's local
    // settings rather than in the database.
    public static string SavedPreferencePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalrovioBilling", "ui-language.txt");
    /// <summary>
    /// SetLanguage, LoadSavedPreference and SavePreference accept only codes in this list, matched
    /// ignoring case.
    /// </summary>
    public static IReadOnlyList<UiLanguage> SupportedLanguages { get; } =
    [
        new UiLanguage("en", "English only", "No second language"),
        new UiLanguage("hi-IN", "Hindi", "हिन्दी"), new UiLanguage("mr-IN", "Marathi", "मराठी"),
        new UiLanguage("gu-IN", "Gujarati", "ગુજરાતી"), new UiLanguage("bn-IN", "Bengali", "বাংলা"),
        new UiLanguage("pa-IN", "Punjabi", "ਪੰਜਾਬੀ"), new UiLanguage("ta-IN", "Tamil", "தமிழ்"),
        new UiLanguage("te-IN", "Telugu", "తెలుగు"), new UiLanguage("kn-IN", "Kannada", "ಕನ್ನಡ"),
        new UiLanguage("ml-IN", "Malayalam", "മലയാളം")
    ];

    /// <summary>
    /// Keyed by resource key. If the resource is absent the dictionary is empty, and Bilingual and
    /// EnglishOnly then show the key itself.
    /// </summary>
    private static readonly Dictionary<string, string> English = Load("en");
    private static readonly Dictionary<string, string> Hindi = Load("hi-IN");
    /// <summary>
    /// Groups by English text and keeps the first key in each group, so when two keys share the
    /// same text, lookups always resolve to whichever key was read first.
    /// </summary>
    private static readonly Dictionary<string, string> KeysByEnglish = English
        .GroupBy(x => x.Value, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(x => x.Key, x => x.First().Key, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Blank Hindi values are skipped, so an empty translation can never map a caption back to a
    /// key.
    /// </summary>
    private static readonly Dictionary<string, string> KeysByHindi = Hindi.Where(x => !string.IsNullOrWhiteSpace(x.Value))
        .GroupBy(x => x.Value, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(x => x.Key, x => x.First().Key, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Catalogues for languages other than English and Hindi, filled by Load the first time a
    /// language is looked up.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Dictionary<string, string>> Languages = new();
    /// <summary>
    /// Older caption catalogues per language, keyed by English caption text and filled lazily by
    /// LoadLegacyCaptions.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Dictionary<string, string>> LegacyCaptions = new();
    private static readonly Dictionary<string, string> LegacyHindiCaptions = LoadLegacyCaptions("hi-IN");
    /// <summary>
    /// Inverts the Hindi caption catalogue after trimming each Hindi value, so a Hindi caption
    /// leads back to its English caption. For duplicate Hindi text the first English caption wins.
    /// </summary>
    private static readonly Dictionary<string, string> LegacyKeysByHindi = LegacyHindiCaptions.Where(x => !string.IsNullOrWhiteSpace(x.Value))
        .Select(x => new { Key = x.Key, Hindi = x.Value.Trim() })
        .GroupBy(x => x.Hindi, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(x => x.Key, x => x.First().Key, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Fingerprints of rows already written during this run. Only the keys matter; the byte value
    /// is unused.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> Reported = new();
    /// <summary>
    /// Holds each control's first non-blank caption without keeping the control alive. This lets a
    /// language switch translate from the untouched caption instead of an already translated one.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, OriginalCaption> Originals = new();
    /// <summary>
    /// Serialises appends to the report file when several threads report at once.
    /// </summary>
    private static readonly object ReportLock = new();
    /// <summary>
    /// All 128 characters of the Unicode Devanagari block, used as the character set for IndexOfAny
    /// searches.
    /// </summary>
    private static readonly char[] DevanagariChars = Enumerable.Range(0x0900, 0x80).Select(x => (char)x).ToArray();
    private sealed record OriginalCaption(string Text);

    /// <summary>
    /// A code that is unknown or null falls back to Hindi. A match stores the list's own casing, so
    /// "HI-in" becomes "hi-IN". Open forms are not updated here; RefreshOpenForms does that.
    /// </summary>
    public static void SetLanguage(string code)
        => CurrentLanguageCode = SupportedLanguages.Any(x => x.Code.Equals(code, StringComparison.OrdinalIgnoreCase))
            ? SupportedLanguages.First(x => x.Code.Equals(code, StringComparison.OrdinalIgnoreCase)).Code : DefaultLanguage;

    /// <summary>
    /// The language the user last chose on this computer, or null if they never have or the saved
    /// value is not a supported language.
    /// </summary>
    public static string? LoadSavedPreference()
    {
        // Any read failure is treated as having no saved preference.
        try
        {
            if (!File.Exists(SavedPreferencePath)) return null;
            // Trimmed so a trailing newline or stray spaces in the file still match a code.
            var code = File.ReadAllText(SavedPreferencePath, UTF8Encoding.UTF8).Trim();
            // Returns the code with the casing stored in the file; SetLanguage normalises it
            // afterwards.
            return SupportedLanguages.Any(x => x.Code.Equals(code, StringComparison.OrdinalIgnoreCase)) ? code : null;
        }
        catch { return null; }
    }

    /// <summary>Remembers the language chosen by the user, so the next launch restores it.</summary>
    public static void SavePreference(string code)
    {
        try
        {
            // Looks up the canonical code, so the file always holds the list's casing.
            var supported = SupportedLanguages.FirstOrDefault(x => x.Code.Equals(code, StringComparison.OrdinalIgnoreCase))?.Code;
            if (supported is null) return; // refuses anything that is not a real language, so a bad value never reaches disk
            Directory.CreateDirectory(Path.GetDirectoryName(SavedPreferencePath)!);
            // Written as UTF-8 without a byte-order mark, so the file contains only the code.
            File.WriteAllText(SavedPreferencePath, supported, new UTF8Encoding(false));
        }
        catch { /* a missing save location is not worth surfacing to the user */ }
    }

    /// <summary>
    /// An unknown key is shown as its own English text. With English E and Hindi H under hi-IN the
    /// result is "E · H"; under en it is "E". For other languages Resolve picks that language's
    /// text or falls back to H.
    /// </summary>
    public static string Bilingual(string key, string? screen = null)
    {
        var english = English.TryGetValue(key, out var value) ? value : key;
        var second = Resolve(key, english, Hindi.GetValueOrDefault(key), screen);
        return FormatBilingual(english, second);
    }

    public static string EnglishOnly(string key) => English.TryGetValue(key, out var value) ? value : key;

    /// <summary>
    /// For the English-only interface, the English part (before '·') of a category value the application
    /// seeds in both languages; otherwise the value unchanged.
    /// </summary>
    public static string CategoryName(string? name)
    {
        // Null becomes an empty string, and an empty name is returned unchanged.
        if (string.IsNullOrEmpty(name)) return name ?? "";
        // Concerns only value the application seeded in both languages; a category the user typed keeps
        // whatever character they used as an actual part of it.
        if (CurrentLanguageCode != EnglishOnlyLanguage || !BusinessProfiles.IsSeededCategory(name)) return name;
        // "Food · X" becomes "Food". A name with no '·', or one that starts with it, is returned
        // unchanged.
        var middot = name.IndexOf('·');
        return middot <= 0 ? name : name[..middot].TrimEnd();
    }

    /// <summary>
    /// The pattern is the combined bilingual text, so a placeholder such as {0} in both lines
    /// receives the same argument.
    /// </summary>
    public static string BilingualFormat(string key, string? screen = null, params object[] args)
        => string.Format(System.Globalization.CultureInfo.CurrentCulture, Bilingual(key, screen), args);

    /// <summary>
    /// Main English line and, where present, the active language’s second line for form-rendered CLR labels.
    /// </summary>
    public static (string Main, string? Second) BilingualParts(string key, string? screen = null, params object[] args)
    {
        // Uses the same lookup as Bilingual but returns the two lines separately.
        var english = English.TryGetValue(key, out var value) ? value : key;
        var second = Resolve(key, english, Hindi.GetValueOrDefault(key), screen);
        // A second line that is blank, or equal to English ignoring case and outer spaces, is
        // dropped.
        if (string.IsNullOrWhiteSpace(second) || Same(english, second)) return (format(english, args), null);
        // A leading decoration (no letters or digits) shared by both lines is shown only on the main line.
        var prefix = english.Split(' ', 2)[0];
        if (prefix.Length > 0 && !prefix.Any(char.IsLetterOrDigit) && second.StartsWith(prefix + " ", StringComparison.Ordinal))
            second = second[(prefix.Length + 1)..];
        // Both lines are formatted with the same arguments, so a translation's placeholders must
        // fit those arguments or string.Format throws FormatException.
        return (format(english, args), format(second, args));
    }
    private static string format(string text, object[] args) => string.Format(System.Globalization.CultureInfo.CurrentCulture, text, args);

    /// <summary>Translates a caption rendered in HTML.</summary>
    public static string TranslateHtmlCaption(string caption, string? screen = null) => TranslateCaption(caption, screen);

    /// <summary>Returns the keys that a language has no translation for, in order.</summary>
    public static IReadOnlyList<string> MissingResourceKeys(string languageCode)
    {
        // For "en" the English catalogue is compared with itself, so only keys with blank English
        // values are listed. Hindi uses the bundled field, and other languages go through the
        // cache.
        var language = languageCode.Equals(EnglishOnlyLanguage, StringComparison.OrdinalIgnoreCase) ? English
            : languageCode.Equals(DefaultLanguage, StringComparison.OrdinalIgnoreCase) ? Hindi : Languages.GetOrAdd(languageCode, Load);
        // A key counts as missing when it is absent or blank. The list is sorted with the default
        // string comparer.
        return English.Keys.Where(key => !language.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value)).Order().ToList();
    }

    /// <summary>Returns the keys whose translation is still identical to the English text, in order.</summary>
    public static IReadOnlyList<string> PendingTranslationKeys(string languageCode)
    {
        // The English-only setting has no translations, so nothing is pending.
        if (languageCode.Equals(EnglishOnlyLanguage, StringComparison.OrdinalIgnoreCase)) return [];
        var language = languageCode.Equals(DefaultLanguage, StringComparison.OrdinalIgnoreCase) ? Hindi : Languages.GetOrAdd(languageCode, Load);
        // Ordinal comparison, so a translation that differs from English only in letter case is
        // not counted as pending.
        return English.Keys.Where(key => language.TryGetValue(key, out var value) && string.Equals(value, English[key], StringComparison.Ordinal)).Order().ToList();
    }

    /// <summary>
    /// Precedence is the selected text, then the Hindi text, then English; whitespace-only values
    /// count as absent.
    /// </summary>
    public static string ChooseTranslation(string english, string? hindi, string? selected)
        => string.IsNullOrWhiteSpace(selected) ? string.IsNullOrWhiteSpace(hindi) ? english : hindi : selected;

    public static string TranslateIfRegistered(string text, string? screen = null)
    {
        // Blank text, text with several lines and any text with a Devanagari character are
        // returned unchanged, with null becoming "". Nothing is reported from here.
        if (string.IsNullOrWhiteSpace(text) || text.Contains('\n') || text.Any(c => c is >= '\u0900' and <= '\u097f')) return text ?? "";
        // Only an exact match, after trimming and ignoring case, against a catalogued English
        // value is made bilingual.
        return KeysByEnglish.TryGetValue(text.Trim(), out var key) ? Bilingual(key, screen) : text;
    }
    /// <summary>Translates text that is not pre-registered: registered English becomes bilingual, Hindi text stays as authored (English lines only for the English-only language), and other text is reported and kept.</summary>
    public static string ReviewUserText(string text, string? screen = null)
    {
        // Blank input, including null, is returned as it was given.
        if (string.IsNullOrWhiteSpace(text)) return text;
        // Newly scanned review/OCR text is intentionally human-readable source data: it is not a
        // registered label and must never be mistaken for a missing translation.
        if (text.Any(c => c is >= '\u0900' and <= '\u097f')) return CurrentLanguageCode == EnglishOnlyLanguage ? EnglishOnlyText(text) : text;
        // Text with several lines is never treated as a label.
        if (!text.Contains('\n') && KeysByEnglish.TryGetValue(text.Trim(), out var key)) return Bilingual(key, screen);
        // Anything else is recorded under the key UNREGISTERED and shown unchanged.
        ReportMissing("UNREGISTERED", text, null, screen); return text;
    }

    /// <summary>
    /// Recursive: the control is handled first, then its children. The screen name recorded for
    /// misses is the owning form's current caption, or the control's Name when it is not on a form.
    /// </summary>
    public static void Apply(Control root)
    {
        ApplyOne(root, root.FindForm()?.Text ?? root.Name);
        foreach (Control child in root.Controls) Apply(child);
        // Placeholders, grid and list headers and strip items are translated from their current
        // text, not from a remembered original. Each pass therefore works on the previous result,
        // and TranslateCaption replaces the second part of an existing "English · Hindi" caption.
        if (root is TextBox textBox && !string.IsNullOrWhiteSpace(textBox.PlaceholderText))
            textBox.PlaceholderText = TranslateCaption(textBox.PlaceholderText, root.FindForm()?.Text);
        if (root is DataGridView grid)
        {
            foreach (DataGridViewColumn column in grid.Columns) column.HeaderText = TranslateCaption(column.HeaderText ?? string.Empty, root.FindForm()?.Text);
        }
        if (root is ListView list)
        {
            foreach (ColumnHeader column in list.Columns) column.Text = TranslateCaption(column.Text ?? string.Empty, root.FindForm()?.Text);
        }
        if (root is ToolStrip toolStrip)
        {
            // Only the strip's own items are visited; items nested inside drop-downs keep their
            // text.
            foreach (ToolStripItem item in toolStrip.Items) item.Text = TranslateCaption(item.Text ?? string.Empty, root.FindForm()?.Text);
        }
    }

    /// <summary>Opens the local report of missing translations, if one has been recorded.</summary>
    public static bool OpenMissingTranslationsReport(out string message)
    {
        // When no report exists, nothing is launched and the caller receives the message to show.
        if (!File.Exists(MissingReportPath)) { message = "No missing translations have been recorded yet."; return false; }
        // Shell execution opens the file with the program the system associates with .csv files.
        Process.Start(new ProcessStartInfo(MissingReportPath) { UseShellExecute = true });
        message = MissingReportPath; return true;
    }

    public static void RefreshOpenForms()
    {
        // ToArray takes a snapshot, so forms opening or closing during the refresh do not disturb
        // the loop.
        foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
        {
            Apply(form);
            HtmlLocalization.Refresh(form);
        }
    }

    private static void ApplyOne(Control control, string screen)
    {
        // The tag only exempts this control's own text; Apply still visits its children.
        if (control.Tag as string == "EnglishOnly") return;
        // Entry widgets contain data and may also have native ghost text. Translating that ghost text
        // without retaining its original English can permanently lose the instruction after a refresh.
        if (control is TextBoxBase or ComboBox or ListBox or NumericUpDown or DateTimePicker) return;
        // A blank caption is not remembered, so a control that receives text later is captured on
        // a later pass.
        if (string.IsNullOrWhiteSpace(control.Text)) return;
        // GetValue stores the caption only the first time; later passes ignore whatever Text holds
        // by then.
        var original = Originals.GetValue(control, c => new OriginalCaption(c.Text));
        control.Text = TranslateCaption(original.Text, screen);
    }

    private static string TranslateCaption(string caption, string? screen)
    {
        // Attempts run in order: English-only stripping, a bare second line, the local-only
        // marker, a whole legacy Hindi caption, an existing "English · Hindi" caption, then key
        // lookup with legacy fallbacks.
        if (string.IsNullOrWhiteSpace(caption)) return caption;
        if (CurrentLanguageCode == EnglishOnlyLanguage) return ToEnglishOnlyCaption(caption);
        var trimmedCaption = caption.Trim();
        // A caption beginning with '·' is a bare second line. If its Hindi is a known legacy
        // caption, the translation is returned with the dot kept.
        if (trimmedCaption.StartsWith('·') && TryTranslateLegacyHindi(trimmedCaption[1..].Trim(), screen, out var translatedPrefix))
            return "· " + translatedPrefix;
        if (caption.StartsWith(LocalOnlyPrefix, StringComparison.Ordinal))
        {
            // For "E · H", rawHindi is the text after the last dot. If legacy lookup fails, the
            // whole value is translated recursively and only the part after its first dot is
            // returned. If the value comes back unchanged, the original text after its first dot
            // is returned.
            var value = caption[LocalOnlyPrefix.Length..];
            var hindiIndex = value.LastIndexOf('·');
            var rawHindi = hindiIndex < 0 ? value.Trim() : value[(hindiIndex + 1)..].Trim();
            if (TryTranslateLegacyHindi(rawHindi, screen, out var localHindi)) return localHindi;
            var localTranslated = TranslateCaption(value, screen);
            var localEnglishIndex = localTranslated.IndexOf('·');
            if (localEnglishIndex >= 0) return localTranslated[(localEnglishIndex + 1)..].Trim();
            if (!string.Equals(localTranslated, value, StringComparison.Ordinal)) return localTranslated.Trim();
            var fallbackHindiIndex = value.IndexOf('·');
            return fallbackHindiIndex < 0 ? value : value[(fallbackHindiIndex + 1)..].Trim();
        }
        if (TryTranslateLegacyHindi(caption.Trim(), screen, out var legacy)) return legacy;
        // A caption already shown as “English · Hindi” gets its second part in the active language.
        var displayEnglishIndex = caption.LastIndexOf('·');
        // Greater than zero so a caption starting with '·' is skipped. The English before the dot
        // is kept exactly as shown and is not read again from the catalogue.
        if (displayEnglishIndex > 0)
        {
            var hindiPart = caption[(displayEnglishIndex + 1)..].Trim();
            // Only applies when the part after the last dot starts with a Devanagari character,
            // such as "Total · H" where H is registered Hindi.
            if (hindiPart.Length > 0 && hindiPart[0] is >= '\u0900' and <= '\u097f')
            {
                string? localized = null;
                if (KeysByHindi.TryGetValue(hindiPart, out var hindiKey))
                {
                    var eng = English.GetValueOrDefault(hindiKey) ?? hindiKey;
                    localized = Resolve(hindiKey, eng, hindiPart, screen);
                }
                else if (TryTranslateLegacyHindi(hindiPart, screen, out var legacyLocalized))
                    localized = legacyLocalized;
                if (!string.IsNullOrWhiteSpace(localized)) return caption[..displayEnglishIndex].TrimEnd() + " · " + localized;
            }
        }
        // Splits at the first '·'. Without one, the first Devanagari character marks where the
        // second line begins.
        var index = caption.IndexOf('·');
        var hindiStart = index < 0 ? caption.IndexOfAny(DevanagariChars) : -1;
        // A caption wholly in Hindi is translated when it is a registered label.
        if (index < 0 && hindiStart == 0)
        {
            // Reached only when the caption starts with Devanagari and has no dot.
            var hindiCaption = caption.Trim();
            if (KeysByHindi.TryGetValue(hindiCaption, out var exactHindiKey))
            {
                var exactEnglish = English.GetValueOrDefault(exactHindiKey) ?? exactHindiKey;
                return Resolve(exactHindiKey, exactEnglish, hindiCaption, screen);
            }
            if (TryTranslateLegacyHindi(hindiCaption, screen, out var legacyHindiInlineCaption))
                return legacyHindiInlineCaption;
        }
        // For "Amount X", with X in Devanagari, first is "Amount" and second is X.
        var first = (index >= 0 ? caption[..index] : hindiStart > 0 ? caption[..hindiStart] : caption).Trim();
        var second = index >= 0 ? caption[(index + 1)..].Trim()
            : hindiStart > 0 ? caption[hindiStart..].Trim() : null;
        var secondIsLatin = second is not null && HasLatinText(second);
        // When only the second part has Latin letters the two are swapped, so "H · Amount" is read
        // as English "Amount" with Hindi H.
        var english = !HasLatinText(first) && secondIsLatin ? second! : first;
        var hindi = !HasLatinText(first) && secondIsLatin ? first : second;
        var decorationFree = StripLeadingDecoration(english);
        // Lookup order is the exact English text, then English without leading decoration, then
        // the Hindi part.
        var key = KeysByEnglish.GetValueOrDefault(english) ?? KeysByEnglish.GetValueOrDefault(decorationFree)
            ?? (hindi is null ? null : KeysByHindi.GetValueOrDefault(hindi));
        if (key is null)
        {
            // Under Hindi an unknown caption is left alone; other languages first try the older
            // caption catalogue.
            if (CurrentLanguageCode != DefaultLanguage)
            {
                var goodOffline = LegacyCaptions.GetOrAdd(CurrentLanguageCode, LoadLegacyCaptions);
                // Legacy caption catalogues may be keyed by the Hindi text rather than the English value.
                if (hindi is not null && LegacyKeysByHindi.TryGetValue(hindi.Trim(), out var legacyEnglishKey)
                    && TryLegacyCaption(goodOffline, legacyEnglishKey, out var mappedLegacy))
                    return FormatBilingual(english, mappedLegacy);
                // Direct lookup by English caption, which TryLegacyCaption widens to
                // decoration-free and long-phrase matches.
                if (TryLegacyCaption(goodOffline, english, out var directLegacy)) return FormatBilingual(english, directLegacy);
                // A label starting with “Correct ” keeps its suffix and translates only the label portion.
                if (decorationFree.StartsWith("Correct ", StringComparison.OrdinalIgnoreCase)
                    && TryLegacyCaption(goodOffline, "Correct", out var correctLabel))
                {
                    // For "Correct amount" the result is the catalogued "Correct" followed by "
                    // amount".
                    var suffix = decorationFree["Correct ".Length..].Trim();
                    return FormatBilingual(english, (correctLabel + " " + suffix).Trim());
                }
            }
            // Text without Latin letters is never reported. Under Hindi, a caption that already
            // carries a Hindi part is not reported either.
            if (HasLatinText(english))
            {
                // A Hindi → Hindi display alternative is intentionally English+Hindi; only genuine misses are reported.
                if (CurrentLanguageCode != DefaultLanguage || hindi is null)
                    ReportMissing("UNREGISTERED", english, hindi, screen);
            }
            // The caption is shown exactly as it came in.
            return caption;
        }
        // A Hindi part found in the caption takes the place of the catalogue's Hindi as the
        // fallback.
        var localisedSecond = Resolve(key!, english, hindi ?? Hindi.GetValueOrDefault(key!), screen);
        return FormatBilingual(english, localisedSecond);
    }

    private static string Resolve(string key, string english, string? existingHindi, string? screen)
    {
        if (CurrentLanguageCode == EnglishOnlyLanguage) return english;
        // For Hindi the bundled Hindi catalogue is used directly.
        if (CurrentLanguageCode == DefaultLanguage) return ChooseTranslation(english, Hindi.GetValueOrDefault(key) ?? existingHindi, null);
        // A non-blank entry in the active language's catalogue wins.
        if (Languages.GetOrAdd(CurrentLanguageCode, Load).TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)) return value;
        // Otherwise the catalogue's Hindi is used, or the caption's own Hindi, and the miss is
        // reported. ChooseTranslation falls back to English when both are blank.
        var hi = Hindi.GetValueOrDefault(key) ?? existingHindi;
        ReportMissing(key, english, hi, screen); return ChooseTranslation(english, hi, null);
    }

    private static void ReportMissing(string key, string english, string? hindi, string? screen)
    {
        // A null screen gives an empty field, so the same key on another screen produces a
        // separate row.
        var fingerprint = $"{CurrentLanguageCode}|{key}|{english}|{screen}";
        // TryAdd fails for a fingerprint already seen, so each row is written at most once per
        // run.
        if (!Reported.TryAdd(fingerprint, 0)) return;
        lock (ReportLock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(MissingReportPath)!);
                // The header is written only when the file is new; later runs append below it.
                var writeHeader = !File.Exists(MissingReportPath);
                // Each call opens and closes the file, appending UTF-8 text that begins with a
                // byte-order mark.
                using var writer = new StreamWriter(MissingReportPath, append: true, new UTF8Encoding(true));
                if (writeHeader) writer.WriteLine("Language,Key,Screen,English,Hindi fallback,Your translation");
                // The last column is left empty for the user to fill in; every other field is quoted
                // by Csv.
                writer.WriteLine(string.Join(',', [Csv(CurrentLanguageCode), Csv(key), Csv(screen), Csv(english), Csv(hindi), ""]));
            }
            // A report file held open elsewhere leaves the row unwritten, so a later call tries it again.
            catch (IOException) { Reported.TryRemove(fingerprint, out _); }
        }
    }

    private static Dictionary<string, string> Load(string code)
    {
        // The resource name is matched by suffix ignoring case, and the first match wins.
        var suffix = "Resources.strings_" + code + ".json";
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var name = assembly.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        // A missing resource yields an empty case-insensitive dictionary.
        if (name is null) return new(StringComparer.OrdinalIgnoreCase);
        using var stream = assembly.GetManifestResourceStream(name)!;
        // A JSON document that is literally null also yields an empty dictionary.
        return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new(StringComparer.OrdinalIgnoreCase);
    }

    private static Dictionary<string, string> LoadLegacyCaptions(string code)
    {
        var suffix = "Resources.captions_" + code + ".json";
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var name = assembly.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        if (name is null) return new(StringComparer.OrdinalIgnoreCase);
        using var stream = assembly.GetManifestResourceStream(name)!;
        // Copied into a case-insensitive dictionary, so caption lookups ignore letter case.
        return new(System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
    }

    private static bool TryLegacyCaption(IReadOnlyDictionary<string, string> captions, string english, out string translated)
    {
        // Tries the exact caption first, then the caption without leading decoration, then the
        // longest catalogued phrase found inside the text.
        if (captions.TryGetValue(english, out translated!) && !string.IsNullOrWhiteSpace(translated)) return true;
        var trimmed = StripLeadingDecoration(english);
        if (!string.Equals(trimmed, english, StringComparison.Ordinal) && captions.TryGetValue(trimmed, out translated!) && !string.IsNullOrWhiteSpace(translated)) return true;
        // Otherwise use the longest catalogued phrase of at least 24 characters contained in the text.
        var match = captions.Where(x => x.Key.Length >= 24 && english.Contains(x.Key, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.Key.Length).FirstOrDefault();
        // With no match FirstOrDefault gives a default pair whose Value is null, so the result is
        // an empty string and false.
        translated = match.Value ?? string.Empty;
        return !string.IsNullOrWhiteSpace(translated);
    }

    private static bool TryTranslateLegacyHindi(string hindi, string? screen, out string translated)
    {
        // Returns false only when the Hindi text is not a known legacy caption. Once it is
        // recognised the result is always true.
        translated = string.Empty;
        if (!LegacyKeysByHindi.TryGetValue(hindi.Trim(), out var english)) return false;
        // Under Hindi the input is already the wanted text.
        if (CurrentLanguageCode == DefaultLanguage) { translated = hindi; return true; }
        if (TryLegacyCaption(LegacyCaptions.GetOrAdd(CurrentLanguageCode, LoadLegacyCaptions), english, out translated)) return true;
        // With no target translation, the Hindi text is shown and the miss is reported under
        // "CAPTION:" plus the English caption.
        ReportMissing("CAPTION:" + english, english, hindi, screen); translated = hindi; return true;
    }

    private static string StripLeadingDecoration(string value)
        => Regex.Replace(value.Trim(), @"^[^\p{L}\p{Nd}₹]+", "").TrimStart();

    internal static string EnglishOnlyText(string text)
    {
        // Keeps the English lines, and the English form of lines that have one.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var result = new List<string>(lines.Length);
        foreach (var source in lines)
        {
            // Lines without non-ASCII letters are kept exactly as they are.
            if (!HasNonLatinLetters(source)) { result.Add(source); continue; }
            var translated = ToEnglishOnlyCaption(source);
            // A line whose English-only form is blank, or still contains non-Latin letters, is
            // dropped.
            if (!string.IsNullOrWhiteSpace(translated) && !HasNonLatinLetters(translated)) result.Add(translated);
        }
        while (result.Count > 0 && string.IsNullOrWhiteSpace(result[^1])) result.RemoveAt(result.Count - 1);
        return string.Join("\n", result);
    }

    private static string ToEnglishOnlyCaption(string caption)
    {
        // Local-only captions have no English form, so they disappear.
        if (caption.StartsWith(LocalOnlyPrefix, StringComparison.Ordinal)) return "";
        var trimmed = caption.Trim();
        // Captions with no letters above ASCII are returned untrimmed.
        if (!HasNonLatinLetters(trimmed)) return caption;
        // A bare second line has no English part, so it becomes empty.
        if (trimmed.StartsWith('·')) return "";
        if (KeysByHindi.TryGetValue(trimmed, out var key)) return English.GetValueOrDefault(key) ?? key;
        if (LegacyKeysByHindi.TryGetValue(trimmed, out var legacyKey)) return legacyKey;
        // "Total · H" gives "Total", "H · Total" gives "Total", and "A · B · H1 · H2" gives "A ·
        // B".
        var parts = trimmed.Split('·', StringSplitOptions.TrimEntries);
        if (parts.Length > 1)
        {
            var last = parts.Length;
            while (last > 1 && HasNonLatinLetters(parts[last - 1])) last--;
            if (last < parts.Length && !HasNonLatinLetters(string.Join(" ", parts[..last]))) return string.Join(" · ", parts[..last]).Trim();
            // Reached when the remaining head still has non-Latin letters; then only the last part
            // is removed.
            if (HasNonLatinLetters(parts[^1])) return string.Join(" · ", parts[..^1]).Trim();
            if (HasNonLatinLetters(parts[0])) return string.Join(" · ", parts[1..]).Trim();
        }
        // Cuts at the first Devanagari character. If the caption starts with one, or has none, it
        // is returned unchanged, so a caption in another script without a dot stays as it is.
        var external = trimmed.IndexOfAny(DevanagariChars);
        return external <= 0 ? caption : trimmed[..external].TrimEnd();
    }

    /// <summary>
    /// Always quoted, with embedded quotes doubled; null becomes an empty quoted field.
    /// </summary>
    private static string Csv(string? value) => "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";
    private static string FormatBilingual(string english, string second)
    {
        // When the two lines match ignoring case and outer spaces, only English is returned.
        if (Same(english, second)) return english;
        // When both lines end with '*', the marker is shown only on the English line.
        if (english.TrimEnd().EndsWith('*') && second.TrimEnd().EndsWith('*'))
            second = second.TrimEnd()[..^1].TrimEnd();
        // "Name *" with "H *" gives "Name * · H".
        return Same(english, second) ? english : english + " · " + second;
    }
    /// <summary>
    /// Trims both values and ignores case.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only ASCII letters count.
    /// </summary>
    private static bool HasLatinText(string value) => value.Any(c => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z');
    /// <summary>
    /// Any letter above U+007F counts, so accented Latin letters such as 'é' do too.
    /// </summary>
    private static bool HasNonLatinLetters(string value) => value.Any(c => char.IsLetter(c) && c > 127);
}

public sealed record UiLanguage(string Code, string EnglishName, string NativeName)
{
    /// <summary>
    /// Gives "en · English only" for English and "hi-IN · Hindi / हिन्दी" style text for the
    /// others.
    /// </summary>
    public string DisplayName => Code == UiLocalizer.EnglishOnlyLanguage ? $"{Code} · {EnglishName}" : $"{Code} · {EnglishName} / {NativeName}";
    /// <summary>What the language list shows. For a display language the code is only internal routing — offices should choose among the
    /// native language names, never see “hi-IN · Hindi”. English keeps its bare code since it is the control.</summary>
    public string ListName => Code == UiLocalizer.EnglishOnlyLanguage ? $"{Code} · {EnglishName}" : $"{NativeName} — {EnglishName}";
    /// <summary>
    /// List controls that show items without a display member use ToString, so they show
    /// DisplayName.
    /// </summary>
    public override string ToString() => DisplayName;
}
