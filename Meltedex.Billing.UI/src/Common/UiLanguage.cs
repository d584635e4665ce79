/*
 * Holds one language choice as an immutable value record; its text form pairs both labels for
 * display.
 */
namespace Meltedex.Billing.UI.Common;

/// <summary>
/// One row in the per-user UI-language picker. Code is the BCP-47 tag we
/// feed to <see cref="System.Globalization.CultureInfo"/>; Name is the
/// English label; NativeName is the language's self-name (used in the
/// picker so a Sinhala speaker who set the combobox to English still sees
/// "සිංහල" listed).
/// </summary>
public sealed record UiLanguage(string Code, string Name, string NativeName)
{
    public override string ToString()
    {
        // The Code is left out of the text, so German with Deutsch shows "German · Deutsch".
        return $"{Name} · {NativeName}";
    }
}
