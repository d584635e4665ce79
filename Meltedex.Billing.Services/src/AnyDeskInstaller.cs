/*
 * Installs the remote-desktop tool when neither known install path has it. It downloads the
 * installer into a fresh temp folder under a size cap and holds the file open while its
 * Authenticode signer is checked against Publisher. It then runs the installer silently and
 * confirms the result by looking for the executable again. CreateDefault wires the real signature,
 * process and file checks. Every call returns one outcome and removes its temp folder.
 */
using System.Diagnostics;
using System.IO;

namespace Meltedex.Billing.Services;

/// <summary>Installs AnyDesk silently when it is absent.</summary>
public sealed class AnyDeskInstaller
{
    public const string DownloadUrl = "https://download.anydesk.com/AnyDesk.exe";

    public const string Publisher = "AnyDesk Software GmbH";

    /// <summary>
    /// Cap of 64 MiB (67,108,864 bytes), applied both to the declared Content-Length and to the
    /// bytes actually read.
    /// </summary>
    private const long MaximumBytes = 64L * 1024 * 1024;

    private readonly HttpClient httpClient;
    private readonly IAuthenticodeSigner authenticodeSigner;
    private readonly Func<ProcessStartInfo, CancellationToken, Task<int>> runProcess;
    private readonly Func<string, bool> fileExists;

    public AnyDeskInstaller(
        HttpClient http,
        IAuthenticodeSigner signer,
        Func<ProcessStartInfo, CancellationToken, Task<int>> run,
        Func<string, bool> exists)
    {
        httpClient = http;
        authenticodeSigner = signer;
        runProcess = run;
        fileExists = exists;
    }

    public static AnyDeskInstaller CreateDefault(HttpClient http) => new(
        http,
        new WindowsAuthenticodeSigner(),
        RunAsync,
        File.Exists);

    /// <summary>Downloads, verifies and installs AnyDesk.</summary>
    public async Task<AnyDeskInstallOutcome> InstallAsync(CancellationToken cancellationToken)
    {
        if (AnyDeskSupportLauncher.InstalledPath(fileExists) != null)
            return AnyDeskInstallOutcome.AlreadyInstalled;

        // A new GUID per call keeps runs from sharing a folder, which also lets DownloadAsync
        // create the file with FileMode.CreateNew.
        string folder = Path.Combine(Path.GetTempPath(), "Meltedex-AnyDesk-" + Guid.NewGuid().ToString("N"));
        string file = Path.Combine(folder, "AnyDesk.exe");
        try
        {
            Directory.CreateDirectory(folder);
            if (!await DownloadAsync(file, cancellationToken))
                return AnyDeskInstallOutcome.DownloadFailed;

            // Held without FileShare.Delete: nothing may replace the file between the check and launch.
            using FileStream stream = new(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Ordinal comparison means the signer name must match Publisher exactly, including
            // case; an unsigned or untrusted file gives null and fails here.
            if (!string.Equals(authenticodeSigner.SignerOf(file), Publisher, StringComparison.Ordinal))
                return AnyDeskInstallOutcome.NotSigned;

            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string target = Path.Combine(programFiles, "AnyDesk");
            ProcessStartInfo info = new(file) { UseShellExecute = false, CreateNoWindow = true };
            foreach (string argument in new[] { "--install", target, "--start-with-win", "--create-shortcuts", "--silent" })
                info.ArgumentList.Add(argument);

            int exitCode;
            try
            {
                exitCode = await runProcess(info, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                return AnyDeskInstallOutcome.InstallFailed;
            }
            // A zero exit code alone is not enough: the executable must also exist at a known
            // path, and the x86 Program Files target used above is one of them.
            return exitCode == 0 && AnyDeskSupportLauncher.InstalledPath(fileExists) != null
                ? AnyDeskInstallOutcome.Installed
                : AnyDeskInstallOutcome.InstallFailed;
        }
        finally
        {
            // The using-declared stream ends with the try block, so its lock is released before
            // this delete runs; any failure to delete is ignored.
            try { Directory.Delete(folder, recursive: true); } catch { }
        }
    }

    private async Task<bool> DownloadAsync(string file, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await httpClient.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A missing Content-Length compares as false against the cap, so such responses
            // continue and are limited only by the byte count below.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > MaximumBytes)
                return false;
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using FileStream target = new(file, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            byte[] buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                total += read;
                // Example: a 70,000,000-byte body trips this check once the running total passes
                // 67,108,864, and the partial file is removed later with the folder.
                if (total > MaximumBytes)
                    return false;
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            }
            return total > 0;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
            || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Network and file errors, and timeouts not requested by the caller, become false;
            // caller cancellation propagates.
            return false;
        }
    }

    private static async Task<int> RunAsync(ProcessStartInfo info, CancellationToken cancellationToken)
    {
        using Process child = Process.Start(info) ?? throw new InvalidOperationException("Setup did not start.");
        try
        {
            await child.WaitForExitAsync(cancellationToken);
            return child.ExitCode;
        }
        finally
        {
            // Reached when the wait was cancelled; the whole process tree is killed so no setup
            // child keeps running.
            if (!child.HasExited)
            {
                try { child.Kill(entireProcessTree: true); } catch { }
            }
        }
    }
}
