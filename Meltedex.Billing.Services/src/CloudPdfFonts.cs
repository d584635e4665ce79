/*
 * Registers the embedded Hind font once under the Devanagari name, then gives styles a family list
 * of Lato followed by that font.
 */
using System;
using System.Threading;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace Meltedex.Billing.Services;

/// <summary>
/// Keeps Latin text and Hindi text in one PDF paragraph.
/// </summary>
public static class CloudPdfFonts
{
    public const string Devanagari = "Meltedex Hind";
    /// <summary>
    /// ExecutionAndPublication runs the registration once even with concurrent callers. A missing
    /// resource throws, and Lazy caches that exception for later reads.
    /// </summary>
    static readonly Lazy<bool> Registered = new(() =>
    {
        using var stream = typeof(CloudPdfFonts).Assembly.GetManifestResourceStream(
            "Meltedex.Billing.Services.Fonts.Hind-Regular.ttf")
            ?? throw new InvalidOperationException("The Hind font is not embedded.");
        FontManager.RegisterFontWithCustomName(Devanagari, stream);
        return true;
    }, LazyThreadSafetyMode.ExecutionAndPublication);

    public static TextStyle Base(TextStyle style)
    {
        // Reading Value forces the font registration before any style names the family.
        _ = Registered.Value;
        return style.FontFamily("Lato", Devanagari);
    }
}
