/*
 * Replaces QuestPDF's Document, its document container and page descriptor: Document.Create runs
 * the callers' page definitions, and GeneratePdf / GenerateImages lay them out and draw them.
 */
using QuestPDF.Drawing;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document
{
    readonly List<PageSetup> pages = [];

    Document()
    {
    }

    public static Document Create(Action<DocumentContainer> handler)
    {
        var document = new Document();
        handler(new DocumentContainer(document.pages));
        return document;
    }

    public byte[] GeneratePdf()
    {
        using var output = new MemoryStream();
        Pages.WritePdf(pages, output);
        return output.ToArray();
    }

    public void GeneratePdf(string filePath)
    {
        using var output = File.Create(filePath);
        Pages.WritePdf(pages, output);
    }

    /// <summary>One encoded image per page.</summary>
    public IEnumerable<byte[]> GenerateImages(ImageGenerationSettings settings) => Pages.Images(pages, settings);
}

public sealed class DocumentContainer
{
    readonly List<PageSetup> pages;

    internal DocumentContainer(List<PageSetup> pages) => this.pages = pages;

    public void Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        pages.Add(page.Setup);
    }
}

public sealed class PageDescriptor
{
    internal PageSetup Setup { get; } = new();

    public void Size(PageSize size)
    {
        Setup.Width = size.Width;
        Setup.Height = size.Height;
        Setup.Continuous = false;
    }

    /// <summary>A fixed width; the page is as tall as its content.</summary>
    public void ContinuousSize(float width, Unit unit = Unit.Point)
    {
        Setup.Width = width.ToPoints(unit);
        Setup.Continuous = true;
    }

    public void Margin(float value, Unit unit = Unit.Point) => Setup.Margin = value.ToPoints(unit);

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Setup.Style = handler(TextStyle.Default);

    public IContainer Header() => Setup.Header;

    public IContainer Content() => Setup.Content;

    public IContainer Footer() => Setup.Footer;

    /// <summary>Drawn over the content, header and footer, inside the margins.</summary>
    public IContainer Foreground() => Setup.Foreground;
}
