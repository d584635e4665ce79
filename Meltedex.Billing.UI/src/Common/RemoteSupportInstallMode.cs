/*
 * Lets the executable run as the elevated AnyDesk installer that Help & Support starts with
 * --install-anydesk. It downloads, checks and installs AnyDesk through AnyDeskInstaller and reports
 * how that ended as the process exit code, which the support page reads back as an
 * AnyDeskInstallOutcome. It shows no window of its own.
 */
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Common;

internal static class RemoteSupportInstallMode
{
    // Returns true when it ran as the installer and the caller should exit.
    public static bool TryRun(string[] args)
    {
        if (!args.Contains("--install-anydesk", StringComparer.OrdinalIgnoreCase)) return false;
        try
        {
            // The download has its own size cap, so no overall timeout cuts a slow line short.
            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            var outcome = AnyDeskInstaller.CreateDefault(http).InstallAsync(CancellationToken.None).GetAwaiter().GetResult();
            Environment.ExitCode = (int)outcome;
        }
        catch (Exception ex)
        {
            UiErrorReporter.Log(ex, "Install AnyDesk");
            Environment.ExitCode = (int)AnyDeskInstallOutcome.InstallFailed;
        }
        return true;
    }
}
