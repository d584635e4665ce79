/*
 * The rows and groups of a SidebarSnapshot. The shell fills each from its menu entry; the menu
 * component draws English, the caption's first part before " · ", with Second, the muted part
 * after it, under it, and a count badge when Badge is above zero.
 */
namespace Meltedex.Billing.UI.Common;

public sealed record SidebarRow
{
    public required string Key { get; init; }
    public string Label { get; init; } = "";
    /// <summary>The localised, bilingual caption the row shows.</summary>
    public string Caption { get; init; } = "";
    public string? EnglishCaption { get; init; }
    public string? HinglishCaption { get; init; }
    public string Icon { get; init; } = "";
    public bool OpensDialog { get; init; }
    public bool Selected { get; init; }
    public int Badge { get; init; }

    public string English => SidebarCaptionParts.Split(Caption).English;
    public string? Second => SidebarCaptionParts.Split(Caption).Second;
}

public sealed record SidebarModule
{
    public required string Key { get; init; }
    /// <summary>The localised, bilingual group title.</summary>
    public string Title { get; init; } = "";
    public string? EnglishCaption { get; init; }
    public string? HinglishCaption { get; init; }
    public string Icon { get; init; } = "";
    public bool Expanded { get; init; }
    public IReadOnlyList<SidebarRow> Rows { get; init; } = [];
    public int Badge { get; init; }

    public string English => SidebarCaptionParts.Split(Title).English;
    public string? Second => SidebarCaptionParts.Split(Title).Second;
}

internal static class SidebarCaptionParts
{
    /// <summary>"Sales · बिक्री" gives ("Sales", "बिक्री"); a caption without " · " has no second part.</summary>
    public static (string English, string? Second) Split(string caption)
    {
        const string separator = " · ";
        var at = caption.IndexOf(separator, StringComparison.Ordinal);
        return at < 0 ? (caption, null) : (caption[..at], caption[(at + separator.Length)..]);
    }
}
