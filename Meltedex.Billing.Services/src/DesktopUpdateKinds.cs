/*
 * The closed sets of the desktop update and remote support paths: where an update stands, how the
 * helper's attempt to install one ended, how an AnyDesk install ended and how opening remote
 * support went. DesktopUpdateVersions reads a release's version text, and the two seams stand for
 * the Windows signature check and the processes remote support starts.
 */
using System.Diagnostics;

namespace Meltedex.Billing.Services;

/// <summary>Where a desktop update stands.</summary>
public enum DesktopUpdateStage
{
    None,
    Downloading,
    /// <summary>Downloaded and verified; installs when the program closes.</summary>
    Ready,
    /// <summary>Updating was stopped for now.</summary>
    Deferred,
    Failed,
}

/// <summary>How the update helper's attempt to install a release ended.</summary>
public enum DesktopUpdateApplyOutcome
{
    Started,
    NothingToInstall,
    NotConfigured,
    NotSigned,
    NotNewer,
    Failed,
}

/// <summary>How installing AnyDesk ended.</summary>
public enum AnyDeskInstallOutcome
{
    Installed,
    AlreadyInstalled,
    DownloadFailed,
    NotSigned,
    InstallFailed,
}

/// <summary>How opening remote support went.</summary>
public enum RemoteSupportState
{
    Opened,
    NotInstalled,
    /// <summary>AnyDesk is open already, though not from where it installs.</summary>
    AlreadyRunning,
    Failed,
}

/// <summary>Reads the Windows (Authenticode) signer of a file.</summary>
public interface IAuthenticodeSigner
{
    /// <summary>The signer's name when the file's signature verifies, else null.</summary>
    string? SignerOf(string path);
}

/// <summary>Starts the remote-desktop tool, and runs it to read what it prints.</summary>
public interface IRemoteSupportProcess
{
    void Open(ProcessStartInfo info);

    Task<string?> ReadAsync(ProcessStartInfo info, CancellationToken cancellationToken);
}

/// <summary>Release versions in their three-part form.</summary>
public static class DesktopUpdateVersions
{
    /// <summary>
    /// Reads "2.4.1" (a leading "v" and a fourth part allowed) as 2.4.1; a missing minor or build
    /// part reads as 0. Text that is not a version gives false.
    /// </summary>
    public static bool TryParse(string? text, out Version version)
    {
        version = new Version(0, 0, 0);
        var value = text?.Trim().TrimStart('v', 'V');
        if (string.IsNullOrEmpty(value)) return false;
        if (!value.Contains('.')) value += ".0";
        if (!Version.TryParse(value, out var parsed)) return false;
        version = new Version(parsed.Major, Math.Max(0, parsed.Minor), Math.Max(0, parsed.Build));
        return true;
    }
}
