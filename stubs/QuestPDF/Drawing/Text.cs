/*
 * Replaces QuestPDF's text engine and FontManager. A text block is a list of styled spans (page
 * numbers among them, filled in per page); it is cut into words, each word into runs of one font
 * (the first family of the style that has the glyph, then the system's fallback), shaped with
 * HarfBuzz so Devanagari joins as it should, and set in lines that wrap at the width given.
 */
using System.Globalization;
using System.Text;
using QuestPDF.Infrastructure;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace QuestPDF.Drawing;

public static class FontManager
{
    static readonly Dictionary<string, List<SKTypeface>> Registered = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Makes the font in <paramref name="stream"/> known under <paramref name="name"/>.</summary>
    public static void RegisterFontWithCustomName(string name, Stream stream)
    {
        // The data is copied, since callers close the stream once this returns.
        var typeface = SKTypeface.FromData(SKData.Create(stream))
            ?? throw new ArgumentException("The stream holds no font that can be read.", nameof(stream));
        lock (Registered)
        {
            if (!Registered.TryGetValue(name, out var list)) Registered[name] = list = [];
            list.Add(typeface);
        }
    }

    internal static SKTypeface? Find(string family, SKFontStyle style)
    {
        lock (Registered)
        {
            if (Registered.TryGetValue(family, out var list))
                return list.OrderBy(t => Math.Abs(t.FontWeight - style.Weight))
                    .ThenBy(t => t.FontSlant == style.Slant ? 0 : 1).First();
        }
        return SKFontManager.Default.MatchFamily(family, style);
    }
}

/// <summary>Typefaces and shapers for one document render, so renders on several threads don't share them.</summary>
internal sealed class FontCache : IDisposable
{
    readonly Dictionary<(string, int, bool), SKTypeface?> families = [];
    readonly Dictionary<(int, string, int, bool), SKTypeface> glyphs = [];
    readonly Dictionary<SKTypeface, SKShaper> shapers = [];

    public void Dispose()
    {
        foreach (var shaper in shapers.Values) shaper.Dispose();
    }

    public SKShaper Shaper(SKTypeface typeface)
    {
        if (!shapers.TryGetValue(typeface, out var shaper)) shapers[typeface] = shaper = new SKShaper(typeface);
        return shaper;
    }

    public SKTypeface Default(SKFontStyle style) =>
        Family("", style) ?? SKTypeface.Default;

    SKTypeface? Family(string name, SKFontStyle style)
    {
        var key = (name, style.Weight, style.Slant != SKFontStyleSlant.Upright);
        if (!families.TryGetValue(key, out var typeface))
            families[key] = typeface = name.Length == 0 ? SKTypeface.FromFamilyName(null, style) : FontManager.Find(name, style);
        return typeface;
    }

    /// <summary>The first of the families that draws <paramref name="codePoint"/>, else any font that does.</summary>
    public SKTypeface For(int codePoint, string[] names, SKFontStyle style)
    {
        var key = (codePoint, string.Join('\n', names), style.Weight, style.Slant != SKFontStyleSlant.Upright);
        if (glyphs.TryGetValue(key, out var found)) return found;
        found = names.Select(n => Family(n, style)).Append(Default(style))
                    .FirstOrDefault(t => t != null && Has(t, codePoint))
                ?? SKFontManager.Default.MatchCharacter(null, style, null, codePoint)
                ?? names.Select(n => Family(n, style)).FirstOrDefault(t => t != null)
                ?? Default(style);
        return glyphs[key] = found;
    }

    static bool Has(SKTypeface typeface, int codePoint)
    {
        using var font = new SKFont(typeface);
        return font.ContainsGlyph(codePoint);
    }
}

internal sealed class TextSpan
{
    public string Text { get; init; } = "";
    /// <summary>Text that depends on the page (its number, the page count).</summary>
    public Func<PageContext, string>? PageText { get; init; }
    public TextStyle Style { get; set; } = TextStyle.Default;
}

/// <summary>A text block: spans set one after the other, wrapped at the width given.</summary>
internal sealed class TextBlock : Element
{
    public List<TextSpan> Spans { get; } = [];

    sealed record Piece(string Text, SKFont Font, SKShaper Shaper, SKColor Colour, float X);

    sealed class TextLine
    {
        public List<Piece> Pieces { get; } = [];
        public float Width;
        public float Ascent;
        public float Descent;
    }

    public override Layout Measure(float width, float height, PageContext page)
    {
        var lines = Lines(width, page);
        var total = lines.Sum(l => l.Ascent + l.Descent);
        if (total > height + Layout.Slack) return Layout.Wrap;
        return new Layout(lines.Max(l => l.Width), total, null, (canvas, x, y, _, _) =>
        {
            using var paint = new SKPaint { IsAntialias = true };
            foreach (var line in lines)
            {
                y += line.Ascent;
                foreach (var piece in line.Pieces)
                {
                    paint.Color = piece.Colour;
                    canvas.DrawShapedText(piece.Shaper, piece.Text, new SKPoint(x + piece.X, y), SKTextAlign.Left, piece.Font, paint);
                }
                y += line.Descent;
            }
        });
    }

    List<TextLine> Lines(float width, PageContext page)
    {
        var lines = new List<TextLine>();
        var line = new TextLine();
        var x = 0f;
        var wrapped = false;
        SKFont? lastFont = null;

        void Close(SKFont font)
        {
            // A line with nothing on it still takes the height of its font.
            if (line.Pieces.Count == 0) Fit(line, font);
            lines.Add(line);
            line = new TextLine();
            x = 0;
        }

        foreach (var span in Spans)
        {
            var style = span.Style.Over(page.Style);
            var text = span.PageText?.Invoke(page) ?? span.Text;
            var size = style.Size ?? 12;
            var fontStyle = new SKFontStyle(style.Weight ?? 400, (int)SKFontStyleWidth.Normal,
                style.Italic == true ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
            var families = style.Families ?? [];
            var colour = SKColor.Parse(style.Color ?? "#000000");
            lastFont = MakeFont(page.Fonts.Default(fontStyle), size, fontStyle);

            var paragraphs = text.Replace("\r\n", "\n").Split('\n');
            for (var p = 0; p < paragraphs.Length; p++)
            {
                if (p > 0) { Close(lastFont); wrapped = false; }
                foreach (var word in Words(paragraphs[p]))
                {
                    var blank = string.IsNullOrWhiteSpace(word);
                    // Spaces that a wrap puts at the start of a line are dropped; those after a
                    // line break in the text itself are kept as an indent.
                    if (blank && x == 0 && wrapped) continue;
                    var runs = Runs(word, families, fontStyle, size, page.Fonts);
                    var wordWidth = runs.Sum(r => r.Width);
                    if (!blank && x > 0 && x + wordWidth > width + Layout.Slack)
                    {
                        Close(lastFont);
                        wrapped = true;
                    }
                    if (!blank && wordWidth > width + Layout.Slack)
                    {
                        // A word wider than the whole line is cut where the line ends.
                        foreach (var part in Cut(word, width, families, fontStyle, size, page.Fonts))
                        {
                            if (x > 0) { Close(lastFont); wrapped = true; }
                            Place(part, colour);
                        }
                        continue;
                    }
                    Place(runs, colour);
                }
            }
        }
        if (line.Pieces.Count > 0 || lines.Count == 0) Close(lastFont ?? MakeFont(SKTypeface.Default, 12, SKFontStyle.Normal));
        return lines;

        void Place(List<(string Text, SKFont Font, SKShaper Shaper, float Width)> runs, SKColor colour)
        {
            foreach (var run in runs)
            {
                line.Pieces.Add(new Piece(run.Text, run.Font, run.Shaper, colour, x));
                Fit(line, run.Font);
                x += run.Width;
            }
            // Spaces at the end of a line don't count towards its width (they would push
            // right-aligned text off its edge).
            if (runs.Any(r => !string.IsNullOrWhiteSpace(r.Text))) line.Width = x;
        }
    }

    static void Fit(TextLine line, SKFont font)
    {
        var metrics = font.Metrics;
        line.Ascent = Math.Max(line.Ascent, -metrics.Ascent);
        line.Descent = Math.Max(line.Descent, metrics.Descent);
    }

    /// <summary>Words and the spaces between them, in turn.</summary>
    static IEnumerable<string> Words(string text)
    {
        var start = 0;
        for (var i = 1; i <= text.Length; i++)
        {
            if (i == text.Length || char.IsWhiteSpace(text[i]) != char.IsWhiteSpace(text[i - 1]))
            {
                yield return text[start..i];
                start = i;
            }
        }
    }

    /// <summary>The word in runs of one typeface each, shaped and measured.</summary>
    static List<(string Text, SKFont Font, SKShaper Shaper, float Width)> Runs(
        string word, string[] families, SKFontStyle style, float size, FontCache fonts)
    {
        var runs = new List<(string, SKFont, SKShaper, float)>();
        var text = new StringBuilder();
        SKTypeface? current = null;
        foreach (var rune in word.EnumerateRunes())
        {
            // Spaces, joiners and combining marks stay with the letter before them.
            var category = Rune.GetUnicodeCategory(rune);
            var keep = current != null && (Rune.IsWhiteSpace(rune) || category is UnicodeCategory.NonSpacingMark
                or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark or UnicodeCategory.Format);
            var typeface = keep ? current! : fonts.For(rune.Value, families, style);
            if (current != null && typeface != current)
            {
                runs.Add(Shape(text.ToString(), current, style, size, fonts));
                text.Clear();
            }
            current = typeface;
            text.Append(rune.ToString());
        }
        if (current != null) runs.Add(Shape(text.ToString(), current, style, size, fonts));
        return runs;
    }

    static (string, SKFont, SKShaper, float) Shape(string text, SKTypeface typeface, SKFontStyle style, float size, FontCache fonts)
    {
        var font = MakeFont(typeface, size, style);
        var shaper = fonts.Shaper(typeface);
        return (text, font, shaper, shaper.Shape(text, font).Width);
    }

    static SKFont MakeFont(SKTypeface typeface, float size, SKFontStyle style) => new(typeface, size)
    {
        // A family without a bold or italic face gets one made from its regular face.
        Embolden = style.Weight >= 600 && typeface.FontWeight < 600,
        SkewX = style.Slant != SKFontStyleSlant.Upright && typeface.FontSlant == SKFontStyleSlant.Upright ? -0.2f : 0,
        Subpixel = true,
    };

    /// <summary>A word too wide for the line, cut into parts that each fit.</summary>
    static IEnumerable<List<(string Text, SKFont Font, SKShaper Shaper, float Width)>> Cut(
        string word, float width, string[] families, SKFontStyle style, float size, FontCache fonts)
    {
        var elements = StringInfo.GetTextElementEnumerator(word);
        var part = "";
        while (elements.MoveNext())
        {
            var longer = part + elements.GetTextElement();
            if (part.Length > 0 && Runs(longer, families, style, size, fonts).Sum(r => r.Width) > width)
            {
                yield return Runs(part, families, style, size, fonts);
                longer = elements.GetTextElement();
            }
            part = longer;
        }
        if (part.Length > 0) yield return Runs(part, families, style, size, fonts);
    }
}
