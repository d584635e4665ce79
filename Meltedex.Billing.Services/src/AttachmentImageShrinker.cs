/*
 * Decodes an attached image, redraws it upright on a fresh bitmap according to its encoded
 * orientation, and re-encodes it as JPEG, returning the new bytes only when they beat the input's
 * size. Shrink wraps ShrinkCore so any exception becomes null. Every path that cannot or should
 * not shrink also yields null, which callers take as keeping the original.
 */
using SkiaSharp;

namespace Meltedex.Billing.Services;

/// <summary>
/// Shrinks an attached image with SkiaSharp so it travels lighter, and
/// <b>never fatally</b>: an image that cannot be shrunk is carried as it is.
/// The image is turned upright from its encoded orientation and re-encoded
/// as JPEG at <see cref="JpegQuality"/>.
/// </summary>
public static class AttachmentImageShrinker
{
    /// <summary>The JPEG encode quality.</summary>
    public const int JpegQuality = 50;

    /// <summary>The JPEG bytes for <paramref name="original"/>; <c>null</c>
    /// when this image is not shrunk, and then it is carried as it is.
    /// Every failure inside is swallowed.</summary>
    public static byte[] Shrink(byte[] original)
    {
        try { return ShrinkCore(original); }
        catch (Exception) { return null; }
    }

    private static byte[] ShrinkCore(byte[] original)
    {
        using var data = SKData.CreateCopy(original);
        using var codec = SKCodec.Create(data);
        // A null codec means SkiaSharp recognised no image format in the bytes.
        if (codec == null) return null;

        // Only the upright orientation and the three plain rotations are
        // handled; a mirrored one is carried as it is.
        var o = codec.EncodedOrigin;
        bool handled = o == SKEncodedOrigin.TopLeft ||
                       o == SKEncodedOrigin.BottomRight ||
                       o == SKEncodedOrigin.RightTop ||
                       o == SKEncodedOrigin.LeftBottom;
        if (!handled) return null;

        using var bitmap = SKBitmap.Decode(codec);
        // A failed decode or a zero-sized image yields null rather than an empty JPEG.
        if (bitmap == null || bitmap.Width < 1 || bitmap.Height < 1) return null;

        // The two quarter turns swap the dimensions: a 4000 by 3000 decode marked RightTop gets a
        // 3000 by 4000 canvas.
        bool swapped = o == SKEncodedOrigin.RightTop ||
                       o == SKEncodedOrigin.LeftBottom;
        int outW = swapped ? bitmap.Height : bitmap.Width;
        int outH = swapped ? bitmap.Width : bitmap.Height;

        using var rotBitmap = new SKBitmap(outW, outH);
        using (var canvas = new SKCanvas(rotBitmap))
        {
            // JPEG has no alpha channel, so the image is drawn over white and transparent areas
            // come out white.
            canvas.Clear(SKColors.White);

            switch (o)
            {
                // Each case moves the origin before turning so the drawing lands inside the
                // canvas; for RightTop, translating by the height and turning 90 degrees maps
                // source point (0,0) to (Height,0), the canvas's top-right corner. TopLeft needs
                // no transform.
                case SKEncodedOrigin.RightTop:
                    canvas.Translate(bitmap.Height, 0);
                    canvas.RotateDegrees(90);
                    break;
                case SKEncodedOrigin.BottomRight:
                    canvas.Translate(bitmap.Width, bitmap.Height);
                    canvas.RotateDegrees(180);
                    break;
                case SKEncodedOrigin.LeftBottom:
                    canvas.Translate(0, bitmap.Width);
                    canvas.RotateDegrees(-90);
                    break;
            }

            canvas.DrawBitmap(bitmap, 0, 0);
        }

        using var image = SKImage.FromBitmap(rotBitmap);
        // Encode can return null, hence the null-conditional before ToArray.
        using var encoded = image.Encode(SKEncodedImageFormat.Jpeg, JpegQuality);
        var bytes = encoded?.ToArray();

        // Smaller than what it was handed, or not at all.
        return bytes != null && bytes.Length > 0 && bytes.Length < original.Length
            ? bytes
            : null;
    }
}
