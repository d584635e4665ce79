namespace Meltedex.Billing.Tests;

/// The llama-server stand-in put where an AI pack keeps its CPU engine, and a supplier bill page
/// for it to read.
internal static class LlamaRig
{
    /// <summary>
    /// Puts the llama-server stand-in where the AI pack keeps the CPU engine, under the name the
    /// launch plan starts.
    /// </summary>
    public static void Install(string pack)
    {
        var runtime = Path.Combine(pack, "runtime", "cpu");
        Directory.CreateDirectory(runtime);
        var built = AppContext.BaseDirectory;
        foreach (var file in new[] { "llama-server.dll", "llama-server.runtimeconfig.json", "llama-server.deps.json" })
            File.Copy(Path.Combine(built, file), Path.Combine(runtime, file));
        var host = Path.Combine(built, OperatingSystem.IsWindows() ? "llama-server.exe" : "llama-server");
        File.Copy(host, Path.Combine(runtime, "llama-server.exe"));
    }

    /// <summary>A one-pixel PNG page carrying its printed text as a text chunk, as a scanner's text layer does.</summary>
    public static byte[] PageWithText(string text)
    {
        static byte[] Chunk(string type, byte[] data)
        {
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            var crc = 0xFFFFFFFFu;
            foreach (var b in body)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
            }
            static byte[] BigEndian(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
            return [.. BigEndian((uint)data.Length), .. body, .. BigEndian(~crc)];
        }
        using var pixels = new MemoryStream();
        using (var zlib = new System.IO.Compression.ZLibStream(pixels, System.IO.Compression.CompressionLevel.Optimal))
            zlib.Write([0, 255, 255, 255]);
        return [137, 80, 78, 71, 13, 10, 26, 10,
            .. Chunk("IHDR", [0, 0, 0, 1, 0, 0, 0, 1, 8, 2, 0, 0, 0]),
            .. Chunk("tEXt", [.. "Description"u8, 0, .. System.Text.Encoding.Latin1.GetBytes(text)]),
            .. Chunk("IDAT", pixels.ToArray()),
            .. Chunk("IEND", [])];
    }
}
