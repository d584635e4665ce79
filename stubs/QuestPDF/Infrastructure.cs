/*
 * Replaces QuestPDF.Infrastructure: the container slot the fluent calls hang off, the text style a
 * page hands down to its text, the measuring unit, the licence type and the PNG settings.
 */
namespace QuestPDF.Infrastructure;

/// <summary>One place in the layout that takes exactly one element.</summary>
public interface IContainer
{
}

/// <summary>
/// A text style. Every field left unset falls back to the page's default style, then to 12-point
/// black text in the system's default family.
/// </summary>
public sealed record TextStyle
{
    public static TextStyle Default { get; } = new();

    internal float? Size { get; init; }
    internal int? Weight { get; init; }
    internal bool? Italic { get; init; }
    internal string? Color { get; init; }
    internal string[]? Families { get; init; }

    /// <summary>This style with every unset field taken from <paramref name="parent"/>.</summary>
    internal TextStyle Over(TextStyle parent) => new()
    {
        Size = Size ?? parent.Size,
        Weight = Weight ?? parent.Weight,
        Italic = Italic ?? parent.Italic,
        Color = Color ?? parent.Color,
        Families = Families ?? parent.Families,
    };
}

public enum Unit
{
    Point,
    Millimetre,
}

public enum LicenseType
{
    Community,
}

public enum ImageFormat
{
    Png,
}

public sealed class ImageGenerationSettings
{
    public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;
    public int RasterDpi { get; set; } = 144;
}

internal static class UnitConversion
{
    internal static float ToPoints(this float value, Unit unit) => unit == Unit.Millimetre ? value * 72f / 25.4f : value;
}
