/*
 * Hands a downloaded and verified update to the installer when the program closes. The setup and
 * its signed release note are copied into the drop folder, and this program is started again as
 * the elevated update helper (UpdateHelperMode), which checks them once more, waits for Meltedex to
 * close and runs setup. Declining the Windows permission prompt leaves the update for the next
 * close; any other failure is logged and the program closes as usual.
 */
using System.ComponentModel;
using System.Diagnostics;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Common;

internal static class DesktopUpdateHandoff
{
    public static void Hand(DesktopUpdateState update, bool restart)
    {
        if (update.InstallerPath is not { } installer || update.Release is null || !File.Exists(installer)) return;
        try
        {
            Directory.CreateDirectory(DesktopInstall.UpdateDropFolder);
            var dropped = Path.Combine(DesktopInstall.UpdateDropFolder, Path.GetFileName(installer));
            File.Copy(installer, dropped, overwrite: true);
            File.WriteAllText(DesktopUpdateApplier.ReleaseNoteFor(dropped), DesktopUpdateApplier.Serialize(update.Release));
            Process.Start(new ProcessStartInfo(Environment.ProcessPath ?? Application.ExecutablePath)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = UpdateHelperMode.ApplySwitch + (restart ? " " + UpdateHelperMode.RestartSwitch : ""),
                WindowStyle = ProcessWindowStyle.Hidden,
            });
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // ERROR_CANCELLED: permission was refused; the update stays ready for the next close.
        }
        catch (Exception ex)
        {
            UiErrorReporter.Log(ex, "Hand the update to the installer");
        }
    }
}
