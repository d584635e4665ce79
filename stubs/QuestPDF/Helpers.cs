/*
 * Replaces QuestPDF.Helpers: the paper sizes (in points, 72 to the inch) and the named colours the
 * documents use, as hex strings from the Material palette.
 */
namespace QuestPDF.Helpers;

public sealed record PageSize(float Width, float Height);

public static class PageSizes
{
    public static PageSize A4 { get; } = new(595.28f, 841.89f);
    public static PageSize A5 { get; } = new(419.53f, 595.28f);
}

/// <summary>
/// Only a few shades are defined here, while QuestPDF's Colors class carries the full Material
/// palette of hues and shades.
/// </summary>
public static class Colors
{
    public const string White = "#FFFFFF";
    public const string Black = "#000000";

    public static class Red
    {
        public const string Medium = "#F44336";
        public const string Lighten3 = "#EF9A9A";
    }

    public static class Grey
    {
        public const string Darken1 = "#757575";
        public const string Medium = "#9E9E9E";
        public const string Lighten1 = "#BDBDBD";
        public const string Lighten2 = "#E0E0E0";
        public const string Lighten3 = "#EEEEEE";
    }

    public static class Green
    {
        public const string Medium = "#4CAF50";
        public const string Lighten3 = "#A5D6A7";
    }

    public static class Blue
    {
        public const string Darken2 = "#1976D2";
        public const string Darken3 = "#1565C0";
    }

    public static class Orange
    {
        public const string Medium = "#FF9800";
    }
}
