/*
 * Lets the executable run as the elevated update helper that DesktopUpdateHandoff starts with
 * --apply-update. It builds the DesktopUpdateHelperHost the applier needs: the drop folder, a
 * private folder only administrators can write, the installed version, file versions, a wait for
 * every other copy of Meltedex to close, a start of setup that waits for it to finish, and a log
 * beside the drop folder. With --restart it opens Meltedex again once setup has run. The outcome
 * is the exit code.
 */
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Common;

internal static class UpdateHelperMode
{
    public const string ApplySwitch = "--apply-update";
    public const string RestartSwitch = "--restart";

    // Returns true when it ran as the helper and the caller should exit.
    public static bool TryRun(string[] args)
    {
        if (!args.Contains(ApplySwitch, StringComparer.OrdinalIgnoreCase)) return false;
        var root = Path.GetDirectoryName(DesktopInstall.UpdateDropFolder)!;
        var log = Path.Combine(root, "update-helper.log");
        void Log(string line)
        {
            try { File.AppendAllText(log, DateTime.Now.ToString("s") + " " + line + Environment.NewLine); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        try
        {
            var host = new DesktopUpdateHelperHost(
                DesktopInstall.UpdateDropFolder,
                () => CreatePrivateFolder(Path.Combine(root, "UpdateInstall", Guid.NewGuid().ToString("N"))),
                typeof(Program).Assembly.GetName().Version ?? new Version(0, 0, 0),
                FileVersionOf,
                WaitForOtherCopies,
                StartAndWait,
                Log);
            var signer = new WindowsAuthenticodeSigner();
            var outcome = new DesktopUpdateApplier(host, signer, DesktopInstall.Publisher(signer)).Apply();
            if (outcome == DesktopUpdateApplyOutcome.Started && args.Contains(RestartSwitch, StringComparer.OrdinalIgnoreCase)
                && Environment.ProcessPath is { } program)
            {
                // Started through Explorer, so the program opens as the signed-in user and not
                // with this helper's elevation.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + program + "\"") { UseShellExecute = false });
            }
            Environment.ExitCode = (int)outcome;
        }
        catch (Exception ex)
        {
            Log("Failed: " + ex.GetType().Name + ": " + ex.Message);
            Environment.ExitCode = (int)DesktopUpdateApplyOutcome.Failed;
        }
        return true;
    }

    /// <summary>A new folder that only administrators and the system can change.</summary>
    private static string CreatePrivateFolder(string path)
    {
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(path).Create(security);
        return path;
    }

    /// <summary>The product version a setup file carries, or null when it has none.</summary>
    private static Version FileVersionOf(string path)
    {
        var info = FileVersionInfo.GetVersionInfo(path);
        return DesktopUpdateVersions.TryParse(info.ProductVersion?.Split('+')[0], out var version)
            || DesktopUpdateVersions.TryParse(info.FileVersion, out version)
            ? version
            : null!;
    }

    /// <summary>Waits for every other running copy of this program to end; false when one is still open.</summary>
    private static bool WaitForOtherCopies(TimeSpan timeout)
    {
        var self = Process.GetCurrentProcess();
        var until = DateTime.UtcNow + timeout;
        foreach (var other in Process.GetProcessesByName(self.ProcessName).Where(p => p.Id != self.Id))
        {
            using (other)
            {
                var left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || !other.WaitForExit(left)) return false;
            }
        }
        return true;
    }

    /// <summary>Runs setup with its arguments and waits for it to finish.</summary>
    private static bool StartAndWait(string setup, IReadOnlyList<string> arguments)
    {
        var info = new ProcessStartInfo(setup) { UseShellExecute = false };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info);
        if (process is null) return false;
        process.WaitForExit();
        return true;
    }
}
