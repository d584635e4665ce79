/*
 * Replaces QuestPDF's page generation. Each page definition flows its content over as many pages as
 * it needs, with its header and footer on every one and its foreground drawn over each. A
 * continuous page is one page as tall as its content. The layout runs twice, the second time
 * knowing the page count that "page N of M" prints. The pages are then drawn into a PDF (Skia's
 * PDF backend) or into PNG images.
 */
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Drawing;

/// <summary>One page definition as the fluent calls set it up.</summary>
internal sealed class PageSetup
{
    public float Width { get; set; } = 595.28f;
    public float Height { get; set; } = 841.89f;
    public bool Continuous { get; set; }
    public float Margin { get; set; }
    public TextStyle Style { get; set; } = TextStyle.Default;
    public Slot Header { get; } = new();
    public Slot Content { get; } = new();
    public Slot Footer { get; } = new();
    public Slot Foreground { get; } = new();
}

internal sealed record PagePlan(float Width, float Height, Action<SKCanvas> Draw);

internal static class Pages
{
    static List<PagePlan> Plan(IReadOnlyList<PageSetup> setups, FontCache fonts) =>
        Plan(setups, Plan(setups, 0, fonts).Count, fonts);

    static List<PagePlan> Plan(IReadOnlyList<PageSetup> setups, int total, FontCache fonts)
    {
        var pages = new List<PagePlan>();
        foreach (var setup in setups)
        {
            Element? content = setup.Content;
            while (content != null)
            {
                var page = new PageContext(pages.Count + 1, total, setup.Style, fonts);
                var margin = setup.Margin;
                var width = setup.Width - 2 * margin;
                var room = setup.Continuous ? float.PositiveInfinity : setup.Height - 2 * margin;
                var header = Fit(setup.Header, width, room, page);
                var footer = Fit(setup.Footer, width, room, page);
                var body = Fit(content, width, room - header.Height - footer.Height, page);
                var height = setup.Continuous ? body.Height + header.Height + footer.Height + 2 * margin : setup.Height;
                var bodyHeight = height - 2 * margin - header.Height - footer.Height;
                var foreground = Fit(setup.Foreground, width, height - 2 * margin, page);
                pages.Add(new PagePlan(setup.Width, height, canvas =>
                {
                    header.Draw(canvas, margin, margin, width, header.Height);
                    body.Draw(canvas, margin, margin + header.Height, width, bodyHeight);
                    footer.Draw(canvas, margin, height - margin - footer.Height, width, footer.Height);
                    foreground.Draw(canvas, margin, margin, width, height - 2 * margin);
                }));
                content = body.Rest;
            }
        }
        return pages;
    }

    /// <summary>
    /// What fits; an element that doesn't fit even on an empty page is placed whole and runs over
    /// the page's edge, so the document still ends.
    /// </summary>
    static Layout Fit(Element element, float width, float height, PageContext page)
    {
        var layout = element.Measure(width, height, page);
        return layout.IsWrap ? element.Measure(width, float.PositiveInfinity, page) : layout;
    }

    public static void WritePdf(IReadOnlyList<PageSetup> setups, Stream output)
    {
        using var fonts = new FontCache();
        using var document = SKDocument.CreatePdf(output);
        foreach (var page in Plan(setups, fonts))
        {
            page.Draw(document.BeginPage(page.Width, page.Height));
            document.EndPage();
        }
        document.Close();
    }

    public static List<byte[]> Images(IReadOnlyList<PageSetup> setups, ImageGenerationSettings settings)
    {
        var scale = settings.RasterDpi / 72f;
        var images = new List<byte[]>();
        using var fonts = new FontCache();
        foreach (var page in Plan(setups, fonts))
        {
            var info = new SKImageInfo((int)Math.Ceiling(page.Width * scale), (int)Math.Ceiling(page.Height * scale));
            using var surface = SKSurface.Create(info);
            surface.Canvas.Clear(SKColors.White);
            surface.Canvas.Scale(scale);
            page.Draw(surface.Canvas);
            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            images.Add(data.ToArray());
        }
        return images;
    }
}
