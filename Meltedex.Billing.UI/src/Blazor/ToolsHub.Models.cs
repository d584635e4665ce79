/*
 * Supplies the header's build label from the entry assembly's version attributes. It also holds
 * the bilingual formatting helper used by the update line, and the theme switch, which hands off
 * to a page-side JavaScript function.
 */
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

public partial class ToolsHub
{
    // What this build identifies as: the version, plus the first seven
    // characters of the build id when one is stamped after a '+'.
    private static string BuildLabel
    {
        get
        {
            // Falls back to this component's own assembly when no entry assembly is available.
            var asm = Assembly.GetEntryAssembly() ?? typeof(ToolsHub).Assembly;
            var informational = asm
                .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                .OfType<AssemblyInformationalVersionAttribute>()
                .FirstOrDefault()?.InformationalVersion;
            if (string.IsNullOrWhiteSpace(informational))
                return "v" + (asm.GetName().Version?.ToString(3) ?? "?");

            var plus = informational.IndexOf('+');
            if (plus < 0) return "v" + informational;
            var version = informational[..plus];
            var build = informational[(plus + 1)..];
            // 1.4.2+abcdef9876 gives "v1.4.2 · build abcdef9". With fewer than seven build
            // characters, as in 1.4.2+ab, only v1.4.2 shows.
            return build.Length < 7 ? "v" + version
                                    : "v" + version + " · build " + build[..7];
        }
    }

    /// <summary>
    /// Bilingual key text with its formatting done exactly once.
    /// </summary>
    internal static string FormatText(string key, object[] args) =>
        UiLocalizer.BilingualFormat(key, "Tools", args);

    private async Task ToggleTheme()
    {
        // Nothing in this class tracks which theme is on. The call is only awaited.
        await JS.InvokeVoidAsync("dalrovioToggleTheme");
    }
}
