/*
 * The single-instance lock of the desktop app: a lock file opened with no sharing, kept open for
 * as long as the program runs. A second copy cannot open the same file and gets null back.
 */
namespace Meltedex.Billing.UI.Common;

internal static class DesktopInstanceLock
{
    /// <summary>The open lock file, or null when another running copy holds it.</summary>
    public static FileStream? TryAcquire(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try
        {
            var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // The process id in the file only helps someone looking at it; the open handle is the lock.
            stream.SetLength(0);
            var id = System.Text.Encoding.ASCII.GetBytes(Environment.ProcessId.ToString());
            stream.Write(id, 0, id.Length);
            stream.Flush();
            return stream;
        }
        catch (IOException)
        {
            return null;
        }
    }
}
