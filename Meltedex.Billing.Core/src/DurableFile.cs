/*
 * Writes a sibling .tmp file with write-through and an explicit flush, then renames it over the
 * target, so readers see either the old file or the complete new one.
 */
namespace Meltedex.Billing.Core;

/// <summary>Durable writes for files Meltedex cannot afford to lose to a crash or a power cut.</summary>
public static class DurableFile
{
    /// <summary>
    /// Write <paramref name="bytes"/> to <paramref name="path"/> so that after a crash the path holds
    /// either its previous content or these bytes in full — never a truncated mix.
    /// <para>The data is flushed to the device (write-through) before the temporary file is renamed over
    /// the target, so the new name can only ever appear with the bytes behind it.</para>
    /// </summary>
    public static void Write(string path, byte[] bytes)
    {
        var temp = path + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 4096,
                                           FileOptions.WriteThrough))
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(flushToDisk: true);
        }
        // Without overwrite the move would throw when the target already exists.
        File.Move(temp, path, overwrite: true);
    }
}
