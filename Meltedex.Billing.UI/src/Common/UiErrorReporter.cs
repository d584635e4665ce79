/*
 * Sends error-level exceptions, whether from Microsoft.Extensions.Logging or from direct calls, to
 * one redacted error log, and returns a reference code for the user. The logger provider passes
 * only entries at Error or above that carry an exception, and hands them to UiErrorReporter.Log.
 * The Report variants also build a message for the user that includes the reference. All file work
 * shares one static lock. Each write first creates the log folder, then migrates any older log
 * kept at the root, then rotates the log once it reaches 5 MiB, keeping up to five numbered
 * archives.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.UI.Common;

public sealed class UiErrorLoggerProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new UiErrorLogger(categoryName);

    public void Dispose()
    {
    }

    private sealed class UiErrorLogger : ILogger
    {
        private readonly string categoryName;

        public UiErrorLogger(string category) => categoryName = category;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Only Error and Critical pass this check; Trace through Warning are ignored.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Error;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            } // end if

            // Entries without an exception are dropped, because the reporter logs an exception
            // together with a text.
            if (exception is null)
            {
                return;
            } // end if

            ArgumentNullException.ThrowIfNull(formatter);
            // The category comes first, so category "Sales" with message "Save failed" gives
            // "Sales: Save failed".
            UiErrorReporter.Log(exception, categoryName + ": " + formatter(state, exception));
        }
    }
}

public static class UiErrorReporter
{
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes. Size is checked before each append, so the file can end
    /// up one entry larger than this.
    /// </summary>
    public const long MaxLogBytes = 5L * 1024L * 1024L;
    public const int ArchivesToKeep = 5;
    /// <summary>
    /// The lock is re-entrant, so PrepareLogFolder can take it again while WriteLog already holds
    /// it.
    /// </summary>
    private static readonly object WriteLock = new();

    private static string AppDataRoot =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DalrovioBilling");

    public static string LogFolder => Path.Combine(AppDataRoot, "logs");
    public static string LogPath => Path.Combine(LogFolder, "errors.log");
    private static string LegacyLogPath => Path.Combine(AppDataRoot, "errors.log");

    public static void PrepareLogFolder()
    {
        lock (WriteLock)
        {
            Directory.CreateDirectory(LogFolder);
            if (!File.Exists(LegacyLogPath))
            {
                return;
            } // end if

            // Legacy text is redacted before it is merged. The merged copy is written first and
            // the legacy file is deleted afterwards, so the migration happens once. Exceptions are
            // not caught here; a direct caller receives them.
            var legacyText = SensitiveDataRedactor.Redact(File.ReadAllText(LegacyLogPath));
            if (File.Exists(LogPath))
            {
                File.AppendAllText(
                    LogPath,
                    Environment.NewLine + "--- Migrated legacy log ---" + Environment.NewLine + legacyText,
                    new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            }
            else
            {
                File.WriteAllText(
                    LogPath,
                    legacyText,
                    new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            }

            File.Delete(LegacyLogPath);
        }
    }

    public static string Report(Exception exception, string action)
    {
        return Report(exception, action, "Error_NoChange");
    }

    public static string ReportReadOnly(Exception exception, string action)
    {
        return Report(exception, action, "Error_DataSafe");
    }

    public static string ReportAfterSave(Exception exception, string action)
    {
        return Report(exception, action, "Error_AfterSave");
    }

    public static void Log(Exception exception, string action)
    {
        _ = WriteLog(exception, action);
    }

    /// <summary>
    /// The public variants differ only in the reassurance key passed here.
    /// </summary>
    private static string Report(Exception exception, string action, string reassuranceKey)
    {
        var reference = WriteLog(exception, action);
        // The message is the action, then the localized text, then the reference in parentheses.
        return $"{action}. {UiLocalizer.Bilingual(reassuranceKey, "Error")} (Ref: {reference})";
    }

    private static string WriteLog(Exception exception, string action)
    {
        // The reference is created before the try block, so it is returned even when the write
        // fails.
        var reference = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
        try
        {
            lock (WriteLock)
            {
                // This runs on every write, so a deleted folder is recreated and a legacy log is
                // migrated before the append.
                PrepareLogFolder();
                RotateIfNeeded();
                var version = System.Reflection.Assembly.GetEntryAssembly()
                    ?.GetName().Version?.ToString() ?? "unknown";
                var safeAction = SensitiveDataRedactor.Redact(action);
                // The full exception text, stack trace included, is redacted, not just the
                // message.
                var safeException = SensitiveDataRedactor.Redact(exception.ToString());
                // Each entry is a header line, a line with the app version, OS and architecture,
                // the exception text, and a blank line. The text is written as UTF-8 without a
                // byte-order mark.
                File.AppendAllText(
                    LogPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Reference {reference}; {safeAction}{Environment.NewLine}" +
                    $"App {version}; OS {RuntimeInformation.OSDescription}; " +
                    $"Process {RuntimeInformation.ProcessArchitecture}{Environment.NewLine}" +
                    safeException + Environment.NewLine + Environment.NewLine,
                    new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            } // end lock
        }
        catch
        {
            // Never let an error report hide the original error to the owner.
        }

        return reference;
    }

    private static void RotateIfNeeded()
    {
        if (!File.Exists(LogPath) || new FileInfo(LogPath).Length < MaxLogBytes)
        {
            return;
        } // end if

        // With five archives, errors.5.log is deleted. The loop then moves 4→5, 3→4, 2→3 and 1→2,
        // going downward so that no archive is overwritten before it has moved. Finally the live
        // log becomes errors.1.log.
        var oldest = Path.Combine(LogFolder, $"errors.{ArchivesToKeep}.log");
        if (File.Exists(oldest))
        {
            File.Delete(oldest);
        }

        for (var index = ArchivesToKeep - 1; index >= 1; index--)
        {
            var source = Path.Combine(LogFolder, $"errors.{index}.log");
            if (File.Exists(source))
            {
                File.Move(source, Path.Combine(LogFolder, $"errors.{index + 1}.log"), overwrite: true);
            } // end if
        } // end for

        File.Move(LogPath, Path.Combine(LogFolder, "errors.1.log"), overwrite: true);
    }
}
