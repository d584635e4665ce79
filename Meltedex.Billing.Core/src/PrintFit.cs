/*
 * Computes where the bill image lands on a printed page, as a box in 1/100-inch units, without
 * touching any printing API. Place starts from the printable area the driver reports and keeps
 * SafeEdge clear of the paper edge. It falls back to the inset paper when the driver reports too
 * little, then applies the firm's PrintMargins. The image is scaled uniformly to fit what remains
 * after the shrink percentage and is then centred; NextShrink steps that percentage up to its cap.
 */
namespace Meltedex.Billing.Core;

/// <summary>
/// A rectangle on the printer page, in 1/100-inch print units.
/// Plain data — the geometry is testable without the printing assembly.
/// </summary>
public readonly record struct PrintBox(float Left, float Top, float Width, float Height)
{
    public float Right => Left + Width;
    public float Bottom => Top + Height;
}

/// <summary>Printer margins requested by the firm, in 1/100 inches.</summary>
/// <param name="Top">Top blank band.</param>
/// <param name="Bottom">Extra blank band reserved at the bottom.</param>
/// <param name="Left">Left blank band.</param>
/// <param name="Right">Right blank band.</param>
public readonly record struct PrintMargins(float Top, float Bottom, float Left, float Right)
{
    /// <summary>The largest margin accepted, in millimetres.</summary>
    public const int MaximumMillimetres = 80;

    /// <summary>The top margin used for letterhead paper, in millimetres.</summary>
    public const int LetterheadTopMillimetres = 45;

    /// <summary>
    /// Each value is clamped to 0–80 mm and then converted with 100/25.4. For example, the 45 mm
    /// letterhead top is about 177.2 units, and 120 mm is treated as 80, about 315.
    /// </summary>
    public static PrintMargins FromMillimetres(int top, int bottom, int left, int right) => new(
        Hundredths(top), Hundredths(bottom), Hundredths(left), Hundredths(right));

    // Anything outside the accepted range is a corrupt setting, not
    // something the printer can do anything sensible with.
    private static float Hundredths(int millimetres)
        => Math.Clamp(millimetres, 0, MaximumMillimetres) * 100f / 25.4f;
}

/// <summary>
/// Fits the bill image inside the printer's printable area, shrinking it by a
/// whole number of percent when the user asks.
/// </summary>
public static class PrintFit
{
    /// <summary>A4 portrait in 1/100-inch units: 8.27in × 11.69in.</summary>
    public const float A4Width = 826.8f;
    /// <summary>
    /// IsA4 accepts either orientation within 8 units, about 2 mm, of these sizes.
    /// </summary>
    public const float A4Height = 1169.3f;

    /// <summary>
    /// Keep this much clear on every edge (~0.5cm). Some drivers leave far less
    /// than their reported margins and clip the last few pixels of each line.
    /// </summary>
    public const float SafeEdge = 19.7f;

    /// <summary>
    /// More than this and the digits stop being readable — at that point
    /// "make it smaller" has become a layout bug, not a help.
    /// </summary>
    public const int MaximumShrinkPercent = 16;

    /// <summary>
    /// Starting from 0, taps give 4, 8, 12, 16, then null; a value such as 14 jumps straight to 16.
    /// </summary>
    public const int ShrinkStepPercent = 4;

    /// <summary>
    /// True when the reported paper size is one of the two A4 orientations.
    /// </summary>
    public static bool IsA4(float width, float height)
        => (Math.Abs(width - A4Width) <= 8 && Math.Abs(height - A4Height) <= 8)
           || (Math.Abs(width - A4Height) <= 8 && Math.Abs(height - A4Width) <= 8);

    /// <summary>
    /// Where the image goes and how big it is. The image is sized against what
    /// is left after the safe edge and the margins, shrunk, and then centred in
    /// that area.
    /// </summary>
    /// <param name="paper">The full printer paper, in print units. Top-left origin.</param>
    /// <param name="printable">The printable area, also top-left. Empty = use <paramref name="paper"/>.</param>
    /// <param name="originAtPrintable">True when the target surface IS the printable area, so the offset is relative to its own corner.</param>
    public static PrintBox Place(PrintBox paper, PrintBox printable, bool originAtPrintable,
        float imageWidth, float imageHeight, int shrinkPercent, PrintMargins margins = default)
    {
        if (imageWidth <= 0 || imageHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(imageWidth));

        // No printable area reported: fall back to the whole paper.
        var area = printable.Width > 0 && printable.Height > 0 ? printable : paper;

        // The printable area is intersected with the paper inset by SafeEdge on each side. On A4,
        // when the driver reports the whole sheet, this leaves 787.4 by 1129.9.
        var left = Math.Max(area.Left, paper.Left + SafeEdge);
        var top = Math.Max(area.Top, paper.Top + SafeEdge);
        var right = Math.Min(area.Right, paper.Right - SafeEdge);
        var down = Math.Min(area.Bottom, paper.Bottom - SafeEdge);

        // A driver reporting a sliver (or an inverted rectangle) would make the
        // box negative and the image vanish. Fall back to the safe edge inside
        // the full paper rather than printing nothing.
        if (right - left < paper.Width / 2f || down - top < paper.Height / 2f)
        {
            // Used when the intersection is narrower or shorter than half the paper, which
            // includes a negative size.
            left = paper.Left + SafeEdge;
            top = paper.Top + SafeEdge;
            right = paper.Right - SafeEdge;
            down = paper.Bottom - SafeEdge;
        }

        // Then the firm's own margins, measured from the PAPER edge.
        left = Math.Max(left, paper.Left + margins.Left);
        // Margins do not add to the safe edge; the larger of the two wins. A 3 mm margin (about
        // 11.8 units) changes nothing, while a 45 mm top moves the box down to 177.2.
        top = Math.Max(top, paper.Top + margins.Top);
        right = Math.Min(right, paper.Right - margins.Right);
        down = Math.Min(down, paper.Bottom - margins.Bottom);
        // Less than a quarter of the paper is refused. On A4, 80 mm left and right margins leave
        // about 196.8 of 826.8 across, below the 206.7 limit, and throw.
        if (right - left < paper.Width / 4f || down - top < paper.Height / 4f)
            throw new ArgumentOutOfRangeException(nameof(margins), "The margins leave no room for the page.");

        var shrink = Math.Clamp(shrinkPercent, 0, MaximumShrinkPercent) / 100f;
        var usableWidth = (right - left) * (1f - shrink);
        var usableHeight = (down - top) * (1f - shrink);

        // A single scale for both axes keeps the aspect ratio and may enlarge as well as reduce.
        // For example, a 1654 by 2339 image in 787.4 by 1129.9 at 8 percent shrink has 724.4 by
        // 1039.5 usable, so the scale is about 0.438 and the result is about 724.4 by 1024.4.
        var scale = Math.Min(usableWidth / imageWidth, usableHeight / imageHeight);
        var width = imageWidth * scale;
        var height = imageHeight * scale;

        // The image is centred in the unshrunk box, so the shrink becomes an even border; in the
        // example, x is 19.7 + 31.5 = 51.2.
        var x = left + ((right - left) - width) / 2f;
        var y = top + ((down - top) - height) / 2f;

        // A surface that already starts at the printable area's origin must not
        // get that offset counted a second time.
        if (originAtPrintable)
        {
            x -= area.Left;
            y -= area.Top;
        }

        return new PrintBox(x, y, width, height);
    }

    /// <summary>
    /// The smaller size one tap of "Shrink a little" should ask for, or null
    /// when the maximum shrink has been reached.
    /// </summary>
    public static int? NextShrink(int current)
        => current < MaximumShrinkPercent
            ? Math.Min(MaximumShrinkPercent, current + ShrinkStepPercent)
            : null;
}
