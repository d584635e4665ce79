/*
 * Stands in for the vision half of the model: the stand-in cannot see pixels, so it reads the
 * printed text a page image carries with it, as a scanner's text layer does: the text chunks of a
 * PNG (tEXt, zTXt and iTXt) and the comment segments of a JPEG. An image with neither reads as
 * blank.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace LlamaServer;

public static class ImageText
{
    private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];

    public static string Read(byte[] image)
    {
        var texts = new List<string>();
        if (image.AsSpan().StartsWith(PngSignature))
        {
            for (var at = 8; at + 12 <= image.Length;)
            {
                var length = (int)BinaryPrimitives.ReadUInt32BigEndian(image.AsSpan(at));
                if (length < 0 || at + 12 + length > image.Length) break;
                var type = Encoding.ASCII.GetString(image, at + 4, 4);
                var data = image.AsSpan(at + 8, length);
                var keyEnd = data.IndexOf((byte)0);
                if (keyEnd >= 0 && type == "tEXt")
                    texts.Add(Encoding.Latin1.GetString(data[(keyEnd + 1)..]));
                else if (keyEnd >= 0 && type == "zTXt" && data.Length > keyEnd + 2)
                    texts.Add(Encoding.Latin1.GetString(Inflate(data[(keyEnd + 2)..])));
                else if (keyEnd >= 0 && type == "iTXt" && data.Length > keyEnd + 3)
                {
                    var compressed = data[keyEnd + 1] == 1;
                    var rest = data[(keyEnd + 3)..];
                    var language = rest.IndexOf((byte)0);
                    var translated = language < 0 ? -1 : rest[(language + 1)..].IndexOf((byte)0);
                    if (translated >= 0)
                    {
                        var text = rest[(language + 1 + translated + 1)..];
                        texts.Add(Encoding.UTF8.GetString(compressed ? Inflate(text) : text.ToArray()));
                    }
                }
                if (type == "IEND") break;
                at += 12 + length;
            }
        }
        else if (image.Length > 4 && image[0] == 0xFF && image[1] == 0xD8)
        {
            for (var at = 2; at + 4 <= image.Length && image[at] == 0xFF;)
            {
                var marker = image[at + 1];
                if (marker == 0xDA || marker == 0xD9) break;
                var length = BinaryPrimitives.ReadUInt16BigEndian(image.AsSpan(at + 2));
                if (length < 2 || at + 2 + length > image.Length) break;
                if (marker == 0xFE) texts.Add(Encoding.UTF8.GetString(image, at + 4, length - 2));
                at += 2 + length;
            }
        }
        return string.Join('\n', texts);
    }

    private static byte[] Inflate(ReadOnlySpan<byte> data)
    {
        using var input = new ZLibStream(new MemoryStream(data.ToArray()), CompressionMode.Decompress);
        using var output = new MemoryStream();
        input.CopyTo(output);
        return output.ToArray();
    }
}
