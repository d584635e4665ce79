/*
 * Runs the WhatsApp connector as a hidden child process and forwards commands to it through a
 * LoopbackWhatsAppBridgeClient. The child is either a native bridge executable or Node running a
 * bridge script. EnsureStartedAsync is the only start path: connect and send call it on demand,
 * while status and logout only use a child that is already running and never start one. At
 * start-up the child gets a free loopback port, a random token, the profile key and this process's
 * ID through environment variables, and the client is built with the same port and token. A
 * per-profile lock file keeps one process owning the session, _startLock lets only one start run
 * at a time, and the child's output goes to a log file after redaction.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Common;

/// <summary>
/// Starts the local WhatsApp connector as a child process for the active database
/// and routes all WhatsApp commands through its authenticated loopback API.
/// </summary>
public sealed class LocalWhatsAppBridgeProcessClient : IWhatsAppBridgeClient, IDisposable
{
    /// <summary>
    /// Sanitised profile key, used both in the lock file name and as DALROVIO_WA_PROFILE for the
    /// child.
    /// </summary>
    private readonly string _profile;
    private readonly string _profileLeasePath;
    /// <summary>
    /// One permit, so concurrent callers of EnsureStartedAsync start the connector at most once
    /// between them.
    /// </summary>
    private readonly SemaphoreSlim _startLock = new(1, 1);
    private readonly object _logLock = new();
    /// <summary>
    /// Set together by EnsureStartedAsync and cleared together by StopProcess; a usable connector
    /// needs both set and the process not exited.
    /// </summary>
    private Process? _process;
    private LoopbackWhatsAppBridgeClient? _client;
    /// <summary>
    /// The open handle is the lock itself; it stays open across connector restarts until Dispose.
    /// </summary>
    private FileStream? _profileLease;
    /// <summary>
    /// Last start failure message, shown by Unavailable and GetStatusAsync; cleared when a start
    /// succeeds.
    /// </summary>
    private string? _startupError;
    private bool _disposed;

    public LocalWhatsAppBridgeProcessClient(string profile)
    {
        // For example "Shop A.db" becomes "Shop_A_" plus 16 hex characters of the hash of "Shop
        // A.db".
        _profile = SafeProfileKey(profile);
        _profileLeasePath = Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData),
            "DalrovioBilling",
            "WhatsAppSessions",
            ".locks",
            _profile + ".lock");
    }

    public async Task<WhatsAppBridgeStatus> ConnectAsync(
        CancellationToken cancellationToken = default)
    {
        // Starts the connector lazily on first use; a failed start returns a Disconnected status
        // carrying the reason.
        if (!await EnsureStartedAsync(cancellationToken))
            return Unavailable();

        return await _client!.ConnectAsync(cancellationToken);
    }

    public async Task<WhatsAppBridgeStatus> GetStatusAsync(
        CancellationToken cancellationToken = default)
    {
        // Never starts the connector; reports Disconnected with the last start error, which may be
        // null.
        if (_client is null || _process is null || _process.HasExited)
            return new WhatsAppBridgeStatus(
                WhatsAppConnectionState.Disconnected,
                null,
                null,
                _startupError);

        return await _client.GetStatusAsync(cancellationToken);
    }

    public async Task<WhatsAppBridgeSendResult> SendAsync(
        WhatsAppBridgeSendRequest request,
        CancellationToken cancellationToken = default)
    {
        // A start failure is reported as transient, so the caller may retry the send later.
        if (!await EnsureStartedAsync(cancellationToken))
            return new WhatsAppBridgeSendResult(
                false,
                null,
                Unavailable().Error,
                IsTransient: true);

        return await _client!.SendAsync(request, cancellationToken);
    }

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        // Does nothing when no connector is running.
        if (_client is not null && _process is not null && !_process.HasExited)
            await _client.LogoutAsync(cancellationToken);
    }

    private async Task<bool> EnsureStartedAsync(CancellationToken cancellationToken)
    {
        if (_disposed) return false;
        // Fast path without the semaphore.
        if (_client is not null && _process is not null && !_process.HasExited)
            return true;

        // Waiting happens before the try block, so a cancelled wait never reaches the Release in
        // finally for a permit it did not take.
        await _startLock.WaitAsync(cancellationToken);
        try
        {
            // Checked again because another caller may have finished a start while this one
            // waited.
            if (_client is not null && _process is not null && !_process.HasExited)
                return true;

            // Drops a client and process left from a connector that has exited before a new one is
            // created.
            StopProcess();
            // On failure the lease method has already set _startupError.
            if (!TryAcquireProfileLease())
                return false;
            // The OS-chosen port is released right away and the child binds it from the
            // DALROVIO_WA_PORT value.
            int port = FreeLoopbackPort();
            // 32 random bytes give a 64-character hex token; the child and the client get the same
            // value.
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            string? executable = FindBridgeExecutable();
            ProcessStartInfo info;
            // The native executable is preferred; Node with the script is used only when no
            // executable is found.
            if (executable is not null)
            {
                info = new ProcessStartInfo(executable)
                {
                    WorkingDirectory = Path.GetDirectoryName(executable),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
            }
            else
            {
                string? script = FindBridgeScript();
                string? node = FindNode();
                if (script is null || node is null)
                {
                    // The script is checked first, so when both the script and Node are missing,
                    // the files message is the one shown.
                    _startupError = script is null
                        ? "WhatsApp connector files are not installed. Reinstall Meltedex Billing."
                        : "The WhatsApp connector runtime is not installed. Reinstall Meltedex Billing.";
                    return false;
                }

                // The script path is quoted in case it contains spaces; for
                // ...\WhatsAppBridge\src\server.js the working directory is ...\WhatsAppBridge.
                info = new ProcessStartInfo(node, '"' + script + '"')
                {
                    WorkingDirectory = Directory.GetParent(
                            Directory.GetParent(script)!.FullName)!.FullName,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                // Browser paths are passed only on the Node route: the first as
                // DALROVIO_WA_BROWSER, any others joined with ';' as DALROVIO_WA_BROWSER_ALTS.
                var alternateBrowsers = FindBrowsers();
                if (alternateBrowsers.Count > 0)
                {
                    info.Environment["DALROVIO_WA_BROWSER"] = alternateBrowsers[0];
                    if (alternateBrowsers.Count > 1)
                    {
                        info.Environment["DALROVIO_WA_BROWSER_ALTS"] = string.Join(
                            ';',
                            alternateBrowsers.Skip(1));
                    }
                }
            }
            // Settings shared by both routes; the invariant culture keeps the port as plain
            // digits.
            info.Environment["DALROVIO_WA_PORT"] = port.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            info.Environment["DALROVIO_WA_TOKEN"] = token;
            info.Environment["DALROVIO_WA_PROFILE"] = _profile;
            info.Environment["DALROVIO_WA_PARENT_PID"] = Environment.ProcessId
                .ToString(System.Globalization.CultureInfo.InvariantCulture);

            // EnableRaisingEvents is needed for the Exited handler to fire.
            _process = new Process { StartInfo = info, EnableRaisingEvents = true };
            // Every output and error line goes to the log; the null line at end of stream is
            // skipped by Log.
            _process.OutputDataReceived += (_, e) => Log(e.Data);
            _process.ErrorDataReceived += (_, e) => Log(e.Data);
            _process.Exited += (_, _) => Log("Connector stopped.");

            if (!_process.Start())
            {
                _startupError = "The local WhatsApp connector could not start.";
                return false;
            }
            // Asynchronous reading can begin only after Start, with the handlers already attached.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            _client = new LoopbackWhatsAppBridgeClient(
                new Uri($"http://127.0.0.1:{port}/"),
                token);

            // Polls up to 30 times, 100 ms apart, which is about three seconds plus request time.
            for (int attempt = 0; attempt < 30; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (_process.HasExited)
                {
                    _startupError = "The local WhatsApp connector stopped while starting. See whatsapp-bridge.log.";
                    return false;
                }

                var status = await _client.GetStatusAsync(cancellationToken);
                // Any status with no error, or with an error not containing "unavailable", counts
                // as a running connector.
                if (status.Error is null
                    || !status.Error.Contains(
                        "unavailable",
                        StringComparison.OrdinalIgnoreCase))
                {
                    _startupError = null;
                    return true;
                }

                await Task.Delay(100, cancellationToken);
            }

            _startupError = "The local WhatsApp connector took too long to start.";
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _startupError = "Could not start the local WhatsApp connector: " + ex.Message;
            Log(_startupError);
            return false;
        }
        finally
        {
            _startLock.Release();
        }
    }

    /// <summary>
    /// Fallback message for when no start error has been recorded.
    /// </summary>
    private WhatsAppBridgeStatus Unavailable()
        => new(
            WhatsAppConnectionState.Disconnected,
            null,
            null,
            _startupError ?? "The local WhatsApp connector is not running.");

    /// <summary>
    /// Candidates in order: the installed WhatsAppBridge folder, a tools folder five levels above
    /// the base directory, a tools folder under the current directory, then the base directory; the
    /// first that exists wins.
    /// </summary>
    private static string? FindBridgeExecutable()
        => new[]
        {
            Path.Combine(
                AppContext.BaseDirectory,
                "WhatsAppBridge",
                "whatsapp-bridge.exe"),
            Path.GetFullPath(Path.Combine(
                AppContext.BaseDirectory,
                "..",
                "..",
                "..",
                "..",
                "..",
                "tools",
                "Meltedex.Billing.WhatsAppBridge.Go",
                "whatsapp-bridge.exe")),
            Path.Combine(
                Environment.CurrentDirectory,
                "tools",
                "Meltedex.Billing.WhatsAppBridge.Go",
                "whatsapp-bridge.exe"),
            Path.Combine(
                AppContext.BaseDirectory,
                "whatsapp-bridge.exe")
        }.FirstOrDefault(File.Exists);

    /// <summary>
    /// The same search for the Node script, with no base-directory fallback.
    /// </summary>
    private static string? FindBridgeScript()
        => new[]
        {
            Path.Combine(
                AppContext.BaseDirectory,
                "WhatsAppBridge",
                "src",
                "server.js"),
            Path.GetFullPath(Path.Combine(
                AppContext.BaseDirectory,
                "..",
                "..",
                "..",
                "..",
                "..",
                "tools",
                "Meltedex.Billing.WhatsAppBridge",
                "src",
                "server.js")),
            Path.Combine(
                Environment.CurrentDirectory,
                "tools",
                "Meltedex.Billing.WhatsAppBridge",
                "src",
                "server.js")
        }.FirstOrDefault(File.Exists);

    /// <summary>
    /// The bundled node.exe wins; otherwise PATH entries are tried in order, and an empty PATH
    /// makes only a relative "node.exe" be checked.
    /// </summary>
    private static string? FindNode()
    {
        string bundled = Path.Combine(
            AppContext.BaseDirectory,
            "WhatsAppBridge",
            "node.exe");
        if (File.Exists(bundled)) return bundled;

        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        return path.Split(Path.PathSeparator)
            .Select(x => Path.Combine(x.Trim(), "node.exe"))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// First browser from FindBrowsers, or null when there is none.
    /// </summary>
    private static string? FindBrowser()
        => FindBrowsers().FirstOrDefault();

    /// <summary>
    /// Every Chromium-family browser this PC has, most preferred first:
    /// Microsoft Edge before Google Chrome, then browsers known only from
    /// their shell registration.
    /// </summary>
    private static List<string> FindBrowsers()
    {
        string programFiles = Environment.GetFolderPath(
            Environment.SpecialFolder.ProgramFiles);
        string programFilesX86 = Environment.GetFolderPath(
            Environment.SpecialFolder.ProgramFilesX86);
        string localAppData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData);

        // The list order sets the preference: the three Edge locations first, then the three
        // Chrome locations, keeping only files that exist.
        var found = new List<string>(
            new[]
            {
                Path.Combine(
                    programFilesX86,
                    "Microsoft",
                    "Edge",
                    "Application",
                    "msedge.exe"),
                Path.Combine(
                    programFiles,
                    "Microsoft",
                    "Edge",
                    "Application",
                    "msedge.exe"),
                Path.Combine(
                    localAppData,
                    "Microsoft",
                    "Edge",
                    "Application",
                    "msedge.exe"),
                Path.Combine(
                    programFiles,
                    "Google",
                    "Chrome",
                    "Application",
                    "chrome.exe"),
                Path.Combine(
                    programFilesX86,
                    "Google",
                    "Chrome",
                    "Application",
                    "chrome.exe"),
                Path.Combine(
                    localAppData,
                    "Google",
                    "Chrome",
                    "Application",
                    "chrome.exe")
            }.Where(File.Exists));

        // Also take browsers registered with the shell that the fixed paths miss.
        foreach (string progId in new[] { "MSEdgeHTM", "ChromeHTML" })
        {
            // Registered paths are added after the fixed paths, so they rank last.
            string? registered = RegisteredBrowserCommand(progId);
            if (registered is not null && File.Exists(registered))
                found.Add(registered);
        }

        // Distinct keeps the first occurrence, so a registered path that matches a fixed one keeps
        // its earlier place; the comparison ignores case like Windows paths do.
        return found
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The executable from a browser's registered shell open command, read
    /// from <see cref="Microsoft.Win32.Registry.ClassesRoot"/>. Null when the
    /// registration is missing or unreadable. This only reads the registry.
    /// </summary>
    private static string? RegisteredBrowserCommand(string progId)
    {
        try
        {
            using Microsoft.Win32.RegistryKey? key =
                Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(
                    progId + @"\shell\open\command");
            // GetValue(null) reads the key's default value, which holds the open command line.
            string? command = key?.GetValue(null) as string;
            if (string.IsNullOrEmpty(command)) return null;

            // Quoted where the path has a space: `"C:\Program Files\...\msedge.exe" --single-argument %1`.
            string executable = command.StartsWith('"')
                ? command[1..].Split('"')[0]
                : command.Split(' ')[0];
            // A quoted command like "C:\...\msedge.exe" --single-argument %1 yields the text
            // between the quotes; an unquoted one is cut at the first space; an empty result maps
            // to null.
            return executable.Length == 0 ? null : executable;
        }
        catch
        {
            // Any registry or parsing failure counts as no registration.
            return null;
        }
    }

    private static int FreeLoopbackPort()
    {
        // Port 0 asks the OS for a free port on 127.0.0.1.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Stopping frees the port so the child process can bind it.
        listener.Stop();
        return port;
    }

    private static string SafeProfileKey(string value)
    {
        // A blank profile name is treated as "default".
        string label = string.IsNullOrWhiteSpace(value) ? "default" : value;
        string safe = new(Path.GetFileNameWithoutExtension(label)
            .Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_')
            .ToArray());
        // Each character maps to itself or '_', so this holds only for an empty file name, for
        // example ".db".
        if (string.IsNullOrWhiteSpace(safe)) safe = "database";
        // The readable part is capped at 48 characters.
        safe = safe[..Math.Min(48, safe.Length)];
        // Hashing the unsanitised label keeps names that sanitise alike, such as "a.db" and
        // "a.sqlite", apart; 16 hex characters are 8 bytes of the digest.
        string hash = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(label)))[..16];
        return safe + "_" + hash;
    }

    private void Log(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        try
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData),
                "DalrovioBilling",
                "logs");
            Directory.CreateDirectory(dir);
            // Output and error handlers can fire on different threads, so appends are serialised.
            lock (_logLock)
            {
                // Messages are redacted before they are written to disk.
                File.AppendAllText(
                    Path.Combine(dir, "whatsapp-bridge.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " +
                    SensitiveDataRedactor.Redact(message) +
                    Environment.NewLine);
            }
        }
        catch { }
    }

    /// <summary>
    /// Grants one running process exclusive ownership of a database's
    /// linked-device profile through a lock file, so a second window for the
    /// same firm cannot start a competing session. The lock is held until
    /// this client is disposed or the process exits.
    /// </summary>
    private bool TryAcquireProfileLease()
    {
        // Already held by this client from an earlier start, so a restart reuses it.
        if (_profileLease is not null) return true;

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_profileLeasePath)!);
            // FileShare.Read makes a second ReadWrite open of the same file fail with IOException
            // while this handle is open, which is what enforces one owner.
            _profileLease = new FileStream(
                _profileLeasePath,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.Read);
            // Truncates any previous owner's text before the new PID line is written.
            _profileLease.SetLength(0);
            // leaveOpen keeps the lease stream open when the writer is disposed.
            using var writer = new StreamWriter(
                _profileLease,
                Encoding.UTF8,
                -1,
                leaveOpen: true);
            writer.Write(
                "PID=" + Environment.ProcessId +
                "; Started=" + DateTimeOffset.Now.ToString("O"));
            writer.Flush();
            // Flush(true) asks the OS to write the owner line through to disk.
            _profileLease.Flush(true);
            return true;
        }
        catch (IOException)
        {
            // A sharing violation is read as the profile being held by another window.
            _profileLease?.Dispose();
            _profileLease = null;
            _startupError =
                "WhatsApp is already open for this firm in another Meltedex Billing " +
                "window. Use that window, or close it and try again. Your " +
                "WhatsApp link is safe.";
            Log(_startupError);
            return false;
        }
        catch (UnauthorizedAccessException ex)
        {
            // Lack of permission gets its own message carrying the system reason.
            _profileLease?.Dispose();
            _profileLease = null;
            _startupError =
                "Could not open the protected WhatsApp session: " + ex.Message;
            Log(_startupError);
            return false;
        }
    }

    private void StopProcess()
    {
        // The client is dropped before the child is killed.
        _client?.Dispose();
        _client = null;

        try
        {
            // Kill(true) ends the child and its descendants; errors here, including from
            // HasExited, are ignored.
            if (_process is not null && !_process.HasExited)
                _process.Kill(true);
        }
        catch { }

        _process?.Dispose();
        _process = null;
    }

    public void Dispose()
    {
        // Set first so EnsureStartedAsync returns false from now on.
        _disposed = true;
        StopProcess();
        _profileLease?.Dispose();
        _profileLease = null;
        // The semaphore is disposed last, after the child and the lease are released.
        _startLock.Dispose();
    }
}
