/*
 * Lets the executable run as a one-shot AI pack helper instead of the normal app, chosen by
 * command-line switches. Two headless modes prepare or install an offline payload from a folder
 * named right after the switch, and report through the exit code and an optional result file. A
 * third mode shows a progress window that probes the GPU with ChoosePreferredBackend and downloads
 * the pack. The window's cancel, close and finish paths all meet in InstallAsync, which is the
 * only place that lets the window close.
 */
using System.Diagnostics;
using Meltedex.Billing.Services.LocalAi;

namespace Meltedex.Billing.UI.Common;

internal static class AiPackHelperMode
{
    // Returns true when it ran as a helper and the caller should exit.
    public static bool TryRun(string[] args)
    {
        // Switches are matched case-insensitively and checked in a fixed order: prepare-offline
        // wins over install-offline, which wins over the interactive --install-ai-pack. With none
        // of them present, false is returned and the caller carries on normally.
        int offlineIndex = Array.FindIndex(args,
            x => x.Equals("--prepare-ai-pack-offline-all", StringComparison.OrdinalIgnoreCase));
        if (offlineIndex >= 0)
        {
            RunHeadless(args, offlineIndex, install: false);
            return true;
        }

        int installIndex = Array.FindIndex(args,
            x => x.Equals("--install-ai-pack-offline-all", StringComparison.OrdinalIgnoreCase));
        if (installIndex >= 0)
        {
            RunHeadless(args, installIndex, install: true);
            return true;
        }

        if (!args.Contains("--install-ai-pack", StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        // Blocks until the progress window closes, so by the time true is returned the install has
        // finished, failed or paused.
        Application.Run(new AiPackInstallProgressForm());
        return true;
    }

    /// <summary>
    /// Expects the payload folder right after the switch and an optional --result-file path. For
    /// example, --install-ai-pack-offline-all D:\pack --result-file r.txt installs from the full
    /// path of D:\pack and writes OK to r.txt.
    /// </summary>
    private static void RunHeadless(string[] args, int optionIndex, bool install)
    {
        int resultIndex = Array.FindIndex(args, x => x.Equals("--result-file", StringComparison.OrdinalIgnoreCase));
        // A --result-file given as the last argument has no path after it and is ignored.
        string? resultFile = resultIndex >= 0 && resultIndex + 1 < args.Length ? args[resultIndex + 1] : null;
        try
        {
            if (optionIndex + 1 >= args.Length || string.IsNullOrWhiteSpace(args[optionIndex + 1]))
            {
                throw new ArgumentException("The AI payload folder was not provided.");
            }

            var payloadFolder = Path.GetFullPath(args[optionIndex + 1]);
            // There is no timeout, so long transfers are not cut off. The async installer calls
            // are waited on synchronously because this helper has nothing else to do until they
            // finish.
            using var http = new System.Net.Http.HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            var installer = new LocalAiPackInstaller(http, new LocalAiArtifactVerifier());
            if (install)
            {
                installer.InstallOfflineAllAsync(payloadFolder).GetAwaiter().GetResult();
            }
            else
            {
                installer.PrepareOfflinePayloadAsync(payloadFolder).GetAwaiter().GetResult();
            }

            if (resultFile != null)
            {
                // If writing OK itself throws, control falls into the catch below, so the result
                // file gets the exception text and the exit code becomes 1.
                File.WriteAllText(resultFile, "OK");
            }

            Environment.ExitCode = 0;
        }
        catch (Exception exception)
        {
            if (resultFile != null)
            {
                // A failure to write the report is swallowed so that exit code 1 is still set.
                try { File.WriteAllText(resultFile, exception.ToString()); } catch { }
            }

            Environment.ExitCode = 1;
        }
    }

    internal static LocalAiBackendKind ChoosePreferredBackend()
    {
        // CUDA only on hardware that can use it well. nvidia-smi ships with every NVIDIA driver.
        try
        {
            // Asks for each GPU's total memory in MiB as bare numbers, one line per GPU; only the
            // first line is read.
            var startInfo = new ProcessStartInfo("nvidia-smi.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                Arguments = "--query-gpu=memory.total --format=csv,noheader,nounits"
            };
            using var process = Process.Start(startInfo);
            if (process != null)
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit(5000);
                string first = output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "";
                // For example, 4096 selects CUDA, while 1024, an empty or non-numeric first line,
                // a missing tool or any exception selects Vulkan.
                if (int.TryParse(first, out int vramMb) && vramMb >= 1800)
                {
                    return LocalAiBackendKind.Cuda;
                }
            }
        }
        catch
        {
        }

        return LocalAiBackendKind.Vulkan;
    }

    private sealed class AiPackInstallProgressForm : Form
    {
        /// <summary>
        /// Set on every exit path of InstallAsync. Until then FormClosing refuses to close the
        /// window and only cancels the download.
        /// </summary>
        private bool _finished;
        private readonly Label _status = new() { AutoSize = false, Left = 24, Top = 24, Width = 520, Height = 55, Text = "Preparing the Local Bill Reader…\nस्थानीय बिल रीडर तैयार हो रहा है…" };
        private readonly ProgressBar _bar = new() { Left = 24, Top = 88, Width = 520, Height = 24 };
        private readonly Label _size = new() { Left = 24, Top = 120, Width = 520, Height = 28 };
        private readonly Button _cancel = new() { Left = 404, Top = 158, Width = 140, Height = 38, Text = "Cancel · रोकें" };
        private readonly CancellationTokenSource _cancellation = new();

        public AiPackInstallProgressForm()
        {
            Text = "Install Local Bill Reader · स्थानीय बिल रीडर";
            ClientSize = new Size(568, 218);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            Controls.AddRange([_status, _bar, _size, _cancel]);
            _cancel.Click += (_, _) => _cancellation.Cancel();
            // Closing the window early therefore turns into a cancellation, and the
            // OperationCanceledException branch later sets _finished and closes the window for
            // real.
            FormClosing += (_, e) => { if (!_finished) { _cancellation.Cancel(); e.Cancel = true; } };
            // The install starts once the window is visible, and its errors are handled inside
            // InstallAsync.
            Shown += async (_, _) => await InstallAsync();
        }

        private async Task InstallAsync()
        {
            try
            {
                var backend = ChoosePreferredBackend();
                _status.Text = backend == LocalAiBackendKind.Cuda
                    ? "NVIDIA detected — installing CUDA + CPU fallback…\nNVIDIA मिला — CUDA और CPU बैकअप इंस्टॉल हो रहा है…"
                    : "Installing Vulkan + CPU fallback…\nVulkan और CPU बैकअप इंस्टॉल हो रहा है…";
                using var http = new System.Net.Http.HttpClient { Timeout = Timeout.InfiniteTimeSpan };
                var installer = new LocalAiPackInstaller(http, new LocalAiArtifactVerifier());
                // Created on the UI thread, so Progress posts each report back to that thread and
                // the controls can be updated directly.
                var progress = new Progress<LocalAiInstallProgress>(p =>
                {
                    _status.Text = "Downloading " + p.ArtifactId + "…\nफाइल डाउनलोड हो रही है…";
                    // Math.Max avoids dividing by zero while the total is still 0, and the clamp
                    // keeps the bar within 0–100. For example, 52,428,800 of 104,857,600 bytes
                    // gives 50 and the text 50.0 MB / 100.0 MB.
                    long total = Math.Max(1, p.TotalBytes);
                    _bar.Value = (int)Math.Clamp(p.ReceivedBytes * 100 / total, 0, 100);
                    _size.Text = $"{p.ReceivedBytes / 1048576d:N1} MB / {p.TotalBytes / 1048576d:N1} MB";
                });
                await installer.InstallAsync(backend, null, progress, _cancellation.Token);
                _finished = true;
                MessageBox.Show(this, "Local Bill Reader installed and verified.\nस्थानीय बिल रीडर इंस्टॉल और सत्यापित हो गया।", "Ready · तैयार", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            catch (OperationCanceledException)
            {
                _finished = true;
                MessageBox.Show(this, "Installation paused. Run it again to continue the download.\nइंस्टॉल रुका है; दोबारा चलाने पर डाउनलोड आगे से चलेगा।", "Paused · रुका", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            catch (Exception exception)
            {
                _finished = true;
                MessageBox.Show(this, "The AI pack was not installed. No downloaded file will be trusted until its size and SHA-256 match.\n\n" + exception.Message, "Installation failed · इंस्टॉल नहीं हुआ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }
    }
}
