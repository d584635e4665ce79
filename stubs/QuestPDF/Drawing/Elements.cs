/*
 * Replaces QuestPDF's layout engine with a small measure-and-draw tree. Each element is asked how
 * much of it fits in a given width and height; it answers with the size it takes, a draw step for
 * that part, and the part left over for the next page (or that nothing of it fits). The draw step
 * gets the box its parent gives it, so a background, border or alignment fills that box.
 */
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Drawing;

internal delegate void Paint(SKCanvas canvas, float x, float y, float width, float height);

/// <summary>What one element takes on the current page.</summary>
internal sealed class Layout(float width, float height, Element? rest, Paint draw)
{
    public const float Slack = 0.01f;
    public static readonly Layout Wrap = new(0, 0, null, static (_, _, _, _, _) => { }) { IsWrap = true };
    public static readonly Layout Empty = new(0, 0, null, static (_, _, _, _, _) => { });

    public float Width { get; } = width;
    public float Height { get; } = height;
    /// <summary>The part that goes on to the next page, or null when all of it is placed.</summary>
    public Element? Rest { get; } = rest;
    /// <summary>Nothing of the element fits here: it moves whole to the next page.</summary>
    public bool IsWrap { get; private init; }
    public Paint Draw { get; } = draw;
}

/// <summary>The page being laid out: its number, the document's page count and its default style.</summary>
internal sealed class PageContext(int number, int total, TextStyle style, FontCache fonts)
{
    public int Number { get; } = number;
    public int Total { get; } = total;
    public TextStyle Style { get; } = style;
    public FontCache Fonts { get; } = fonts;
}

internal abstract class Element
{
    public abstract Layout Measure(float width, float height, PageContext page);

    protected static SKColor Colour(string hex) => SKColor.Parse(hex);
}

/// <summary>The slot behind <see cref="IContainer"/>: empty, or holding one element.</summary>
internal sealed class Slot : Element, IContainer
{
    public Element? Child { get; set; }
    /// <summary>The wrapper this slot sits in, so a following call (BorderColor) can reach it.</summary>
    public Wrapper? Owner { get; init; }

    public override Layout Measure(float width, float height, PageContext page) =>
        Child?.Measure(width, height, page) ?? Layout.Empty;
}

/// <summary>An element with one child slot that it sizes, moves or decorates.</summary>
internal abstract class Wrapper : Element
{
    protected Wrapper() => Inner = new Slot { Owner = this };

    public Slot Inner { get; private set; }

    /// <summary>A copy of this wrapper around the part of its child left for the next page.</summary>
    protected Element? Around(Element? rest)
    {
        if (rest is null) return null;
        var copy = (Wrapper)MemberwiseClone();
        copy.Inner = new Slot { Owner = copy, Child = rest };
        return copy;
    }
}

internal sealed class Padding(float left, float top, float right, float bottom) : Wrapper
{
    public override Layout Measure(float width, float height, PageContext page)
    {
        var inner = Inner.Measure(Math.Max(0, width - left - right), height - top - bottom, page);
        if (inner.IsWrap || inner.Height + top + bottom > height + Layout.Slack) return Layout.Wrap;
        return new Layout(inner.Width + left + right, inner.Height + top + bottom, Around(inner.Rest),
            (canvas, x, y, w, h) => inner.Draw(canvas, x + left, y + top, w - left - right, h - top - bottom));
    }
}

/// <summary>Places its child in the box it is given: 0 at the start, 0.5 in the middle, 1 at the end.</summary>
internal sealed class Align(float? horizontal, float? vertical) : Wrapper
{
    public override Layout Measure(float width, float height, PageContext page)
    {
        var inner = Inner.Measure(width, height, page);
        if (inner.IsWrap) return inner;
        return new Layout(inner.Width, inner.Height, Around(inner.Rest), (canvas, x, y, w, h) =>
        {
            if (horizontal is { } fx) { x += (w - inner.Width) * fx; w = inner.Width; }
            if (vertical is { } fy) { y += (h - inner.Height) * fy; h = inner.Height; }
            inner.Draw(canvas, x, y, w, h);
        });
    }
}

/// <summary>A fixed width, a fixed height, or both.</summary>
internal sealed class Extent(float? fixedWidth, float? fixedHeight) : Wrapper
{
    public override Layout Measure(float width, float height, PageContext page)
    {
        if (fixedHeight > height + Layout.Slack) return Layout.Wrap;
        var w = fixedWidth is { } fw ? Math.Min(fw, width) : width;
        var inner = Inner.Measure(w, fixedHeight ?? height, page);
        if (inner.IsWrap) return inner;
        return new Layout(fixedWidth is null ? inner.Width : w, fixedHeight ?? inner.Height,
            fixedHeight is null ? Around(inner.Rest) : null,
            (canvas, x, y, bw, bh) => inner.Draw(canvas, x, y, fixedWidth is null ? bw : w, fixedHeight ?? bh));
    }
}

/// <summary>A background fill and border lines around the box of its child.</summary>
internal sealed class Decoration : Wrapper
{
    public string? Fill { get; init; }
    public float Left { get; init; }
    public float Top { get; init; }
    public float Right { get; init; }
    public float Bottom { get; init; }
    public string Color { get; set; } = "#000000";

    public bool HasBorder => Left + Top + Right + Bottom > 0;

    public override Layout Measure(float width, float height, PageContext page)
    {
        var inner = Inner.Measure(width, height, page);
        if (inner.IsWrap) return inner;
        return new Layout(inner.Width, inner.Height, Around(inner.Rest), (canvas, x, y, w, h) =>
        {
            using var paint = new SKPaint { IsAntialias = true };
            if (Fill != null)
            {
                paint.Color = Colour(Fill);
                canvas.DrawRect(x, y, w, h, paint);
            }
            inner.Draw(canvas, x, y, w, h);
            if (!HasBorder) return;
            // Each line is centred on the edge of the box.
            paint.Color = Colour(Color);
            if (Top > 0) canvas.DrawRect(x - Left / 2, y - Top / 2, w + (Left + Right) / 2, Top, paint);
            if (Bottom > 0) canvas.DrawRect(x - Left / 2, y + h - Bottom / 2, w + (Left + Right) / 2, Bottom, paint);
            if (Left > 0) canvas.DrawRect(x - Left / 2, y - Top / 2, Left, h + (Top + Bottom) / 2, paint);
            if (Right > 0) canvas.DrawRect(x + w - Right / 2, y - Top / 2, Right, h + (Top + Bottom) / 2, paint);
        });
    }
}

internal sealed class Line(float thickness) : Element
{
    public string Color { get; set; } = "#000000";

    public override Layout Measure(float width, float height, PageContext page)
    {
        if (thickness > height + Layout.Slack) return Layout.Wrap;
        return new Layout(width, thickness, null, (canvas, x, y, w, _) =>
        {
            using var paint = new SKPaint { Color = Colour(Color), IsAntialias = true };
            canvas.DrawRect(x, y, w, thickness, paint);
        });
    }
}

/// <summary>An encoded image (PNG, JPEG), as wide as its box and as tall as its shape asks.</summary>
internal sealed class Picture(byte[] data) : Element
{
    readonly SKImage image = SKImage.FromEncodedData(data)
        ?? throw new ArgumentException("The image data could not be decoded.", nameof(data));

    public override Layout Measure(float width, float height, PageContext page)
    {
        var h = width * image.Height / image.Width;
        if (h > height + Layout.Slack) return Layout.Wrap;
        return new Layout(width, h, null, (canvas, x, y, bw, bh) =>
        {
            // Fit the whole image inside the box, keeping its shape.
            var scale = Math.Min(bw / image.Width, bh / image.Height);
            canvas.DrawImage(image, SKRect.Create(x, y, image.Width * scale, image.Height * scale),
                new SKSamplingOptions(SKFilterMode.Linear));
        });
    }
}

/// <summary>Items stacked top to bottom; the items that don't fit go on to the next page.</summary>
internal sealed class Column : Element
{
    public List<Element> Items { get; } = [];

    public override Layout Measure(float width, float height, PageContext page)
    {
        var placed = new List<Layout>();
        float used = 0, widest = 0;
        Column? rest = null;
        for (var i = 0; i < Items.Count; i++)
        {
            var item = Items[i].Measure(width, height - used, page);
            if (item.IsWrap)
            {
                if (placed.Count == 0) return Layout.Wrap;
                rest = Remaining(null, i);
                break;
            }
            placed.Add(item);
            used += item.Height;
            widest = Math.Max(widest, item.Width);
            if (item.Rest != null)
            {
                rest = Remaining(item.Rest, i + 1);
                break;
            }
        }
        return new Layout(widest, used, rest, (canvas, x, y, w, _) =>
        {
            foreach (var item in placed)
            {
                item.Draw(canvas, x, y, w, item.Height);
                y += item.Height;
            }
        });
    }

    Column Remaining(Element? first, int from)
    {
        var rest = new Column();
        if (first != null) rest.Items.Add(first);
        rest.Items.AddRange(Items.Skip(from));
        return rest;
    }
}

/// <summary>A fixed width (constant) or a share of the width left after the fixed ones (relative).</summary>
internal readonly record struct Track(float Size, bool Relative)
{
    public static float[] Widths(IReadOnlyList<Track> tracks, float width)
    {
        var fixedSum = tracks.Where(t => !t.Relative).Sum(t => t.Size);
        var shares = tracks.Where(t => t.Relative).Sum(t => t.Size);
        var left = Math.Max(0, width - fixedSum);
        return tracks.Select(t => t.Relative ? (shares > 0 ? left * t.Size / shares : 0) : t.Size).ToArray();
    }

    /// <summary>The full width when any track is relative, else the sum of the fixed ones.</summary>
    public static float Used(IReadOnlyList<Track> tracks, float width) =>
        tracks.Any(t => t.Relative) ? width : Math.Min(width, tracks.Sum(t => t.Size));
}

/// <summary>Items side by side, as tall as the tallest.</summary>
internal sealed class Row : Element
{
    public List<(Track Track, Element Item)> Items { get; } = [];

    public override Layout Measure(float width, float height, PageContext page)
    {
        var widths = Track.Widths(Items.Select(i => i.Track).ToList(), width);
        var parts = Items.Select((item, i) => item.Item.Measure(widths[i], height, page)).ToList();
        if (parts.Any(p => p.IsWrap)) return Layout.Wrap;
        Row? rest = null;
        if (parts.Any(p => p.Rest != null))
        {
            rest = new Row();
            rest.Items.AddRange(Items.Select((item, i) => (item.Track, parts[i].Rest ?? new Slot())));
        }
        var tallest = parts.Count == 0 ? 0 : parts.Max(p => p.Height);
        return new Layout(Track.Used(Items.Select(i => i.Track).ToList(), width), tallest, rest, (canvas, x, y, _, h) =>
        {
            for (var i = 0; i < parts.Count; i++)
            {
                parts[i].Draw(canvas, x, y, widths[i], h);
                x += widths[i];
            }
        });
    }
}

/// <summary>
/// Cells fill the columns left to right, a new row after each full set. The header rows are drawn
/// again at the top of every page the table reaches; a body row that doesn't fit moves whole to the
/// next page.
/// </summary>
internal sealed class Table : Element
{
    public List<Track> Columns { get; } = [];
    public List<Element> HeaderCells { get; } = [];
    public List<Element> Cells { get; } = [];
    /// <summary>The first body cell still to place (after earlier pages took the ones before).</summary>
    int first;

    public override Layout Measure(float width, float height, PageContext page)
    {
        if (Columns.Count == 0) return Layout.Empty;
        var widths = Track.Widths(Columns, width);
        var rows = new List<(List<Layout> Cells, float Height)>();
        float used = 0;
        foreach (var row in RowsOf(HeaderCells, 0))
        {
            var measured = MeasureRow(row, widths, page);
            used += measured.Height;
            rows.Add(measured);
        }
        if (used > height + Layout.Slack) return Layout.Wrap;

        var next = first;
        foreach (var row in RowsOf(Cells, first))
        {
            var measured = MeasureRow(row, widths, page);
            if (used + measured.Height > height + Layout.Slack) break;
            used += measured.Height;
            rows.Add(measured);
            next += row.Count;
        }
        if (next == first && first < Cells.Count) return Layout.Wrap;

        Table? rest = null;
        if (next < Cells.Count)
        {
            rest = new Table { first = next };
            rest.Columns.AddRange(Columns);
            rest.HeaderCells.AddRange(HeaderCells);
            rest.Cells.AddRange(Cells);
        }
        return new Layout(Track.Used(Columns, width), used, rest, (canvas, x, y, _, _) =>
        {
            foreach (var (cells, rowHeight) in rows)
            {
                var left = x;
                for (var i = 0; i < cells.Count; i++)
                {
                    cells[i].Draw(canvas, left, y, widths[i], rowHeight);
                    left += widths[i];
                }
                y += rowHeight;
            }
        });
    }

    IEnumerable<List<Element>> RowsOf(List<Element> cells, int from)
    {
        for (var i = from; i < cells.Count; i += Columns.Count)
            yield return cells.Skip(i).Take(Columns.Count).ToList();
    }

    static (List<Layout> Cells, float Height) MeasureRow(List<Element> row, float[] widths, PageContext page)
    {
        var cells = row.Select((cell, i) => cell.Measure(widths[i], float.PositiveInfinity, page)).ToList();
        return (cells, cells.Max(c => c.Height));
    }
}
