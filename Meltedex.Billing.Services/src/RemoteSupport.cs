/*
 * Opens the installed remote-desktop tool, then tries to learn its connection ID by running it
 * again with --get-id. OpenAsync finds the executable at known Program Files paths and starts it
 * through IRemoteSupportProcess. It then probes on a schedule until it gets a plausible ID, runs
 * out of time, or is cancelled. The result is NotInstalled, AlreadyRunning, Failed, or Opened with or
 * without an ID.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Meltedex.Billing.Services;

public sealed record RemoteSupportResult(RemoteSupportState State, string? Id = null);

/// <summary>Starts AnyDesk interactively and separately reads its ID.</summary>
public sealed class AnyDeskSupportLauncher
{
    private static readonly TimeSpan IdRetryInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan IdBudget = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Worst case, with every read timing out at 3 s, reads end near 3, 8, 13 and 18 s, so the 15 s
    /// budget stops after four attempts; fast rejected replies allow all six in about 10 s.
    /// </summary>
    private const int IdAttempts = 6;

    private readonly IRemoteSupportProcess remoteProcess;
    private readonly Func<string, bool> fileExists;
    private readonly Func<bool>? isAnyDeskRunning;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;

    public AnyDeskSupportLauncher(
        IRemoteSupportProcess process,
        Func<string, bool> exists,
        Func<bool>? anyDeskRunning = null,
        Func<TimeSpan, CancellationToken, Task>? wait = null)
    {
        remoteProcess = process;
        fileExists = exists;
        isAnyDeskRunning = anyDeskRunning;
        delay = wait ?? Task.Delay;
    }

    public AnyDeskSupportLauncher()
        : this(new NativeRemoteSupportProcess(), File.Exists, IsAnyDeskRunning)
    {
    }

    private static bool IsAnyDeskRunning()
    {
        Process[] processes = Process.GetProcessesByName("AnyDesk");
        try { return processes.Length > 0; }
        finally
        {
            foreach (Process process in processes)
                process.Dispose();
        }
    }

    /// <summary>The first known AnyDesk location that exists, or <c>null</c> when it is not installed.</summary>
    public static string? InstalledPath(Func<string, bool> exists)
        => new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(Environment.GetFolderPath)
            .Where(Path.IsPathRooted)
            .Select(root => Path.Combine(root, "AnyDesk", "AnyDesk.exe"))
            .FirstOrDefault(exists);

    /// <summary>
    /// Opens AnyDesk, then reads the ID by probing — the arguments that key off a running
    /// instance fail during the very first launch, when the instance is still starting.
    /// </summary>
    public async Task<RemoteSupportResult> OpenAsync(CancellationToken cancellationToken)
    {
        string? installed = InstalledPath(fileExists);
        if (installed == null)
            return new RemoteSupportResult(isAnyDeskRunning?.Invoke() == true ? RemoteSupportState.AlreadyRunning : RemoteSupportState.NotInstalled);
        try
        {
            // A cancelled token lands in the catch below, so cancellation before launch reports
            // Failed rather than throwing.
            cancellationToken.ThrowIfCancellationRequested();
            remoteProcess.Open(new ProcessStartInfo { FileName = installed, UseShellExecute = false });
        }
        catch
        {
            // Elevation refused or the file would not run. Reporting it spares the technician
            // waiting for a remote session that never arrived.
            return new RemoteSupportResult(RemoteSupportState.Failed);
        }

        Stopwatch asking = Stopwatch.StartNew();

        // Probed rather than waited for: the process never ends, and a short id alone is not
        // accepted as valid.
        for (int attempt = 0; attempt < IdAttempts; attempt++)
        {
            if (attempt > 0)
            {
                // A cancelled delay ends probing; the tool is already open, so the result is
                // Opened without an ID.
                try { await delay(IdRetryInterval, cancellationToken); }
                catch { break; }
            }

            try
            {
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Each probe gets its own 3-second limit, linked to the caller's token so either
                // one can stop the read.
                timeout.CancelAfter(TimeSpan.FromSeconds(3));
                ProcessStartInfo info = new()
                {
                    FileName = installed,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                };
                info.ArgumentList.Add("--get-id");
                string? raw = await remoteProcess.ReadAsync(info, timeout.Token);
                string? candidate = raw?.Trim();
                // Example: nine digits followed by a line break trim to nine digits and are
                // accepted; five digits, or any letter or inner space, are rejected and probed
                // again.
                if (candidate is { Length: >= 6 and <= 12 } && candidate.All(c => c is >= '0' and <= '9'))
                    return new RemoteSupportResult(RemoteSupportState.Opened, candidate);
            }
            catch when (!cancellationToken.IsCancellationRequested)
            {
            }
            catch
            {
                // Reached only once the caller has cancelled; probe timeouts and process errors
                // fall into the empty catch above and retry.
                break;
            }

            if (asking.Elapsed >= IdBudget)
                break;
        }

        return new RemoteSupportResult(RemoteSupportState.Opened);
    }
}

internal sealed class NativeRemoteSupportProcess : IRemoteSupportProcess
{
    public void Open(ProcessStartInfo info) => Process.Start(info)?.Dispose();

    public async Task<string?> ReadAsync(ProcessStartInfo info, CancellationToken cancellationToken)
    {
        using Process? child = Process.Start(info);
        if (child is null)
            return null;
        try
        {
            // Output is read to the end before waiting for exit, so a full output pipe cannot
            // stall the child while it is waited on.
            string output = await child.StandardOutput.ReadToEndAsync(cancellationToken);
            await child.WaitForExitAsync(cancellationToken);
            // A non-zero exit discards the output, so OpenAsync treats it like no reply.
            return child.ExitCode == 0 ? output : null;
        }
        finally
        {
            // Reached when the read or wait was cancelled, for example by the 3-second probe
            // limit; only this process is killed, not its children.
            if (!child.HasExited)
            {
                try { child.Kill(); } catch { }
            }
        }
    }
}
