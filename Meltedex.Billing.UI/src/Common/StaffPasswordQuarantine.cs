/*
 * Shows the staff password form when CloudStaffPasswordGate reports a pending step for the linked
 * cloud firm on this device. It returns true when startup may continue: no service provider,
 * nothing pending, a read error, or a saved password. It returns false when blocked, and by
 * default exits the application on decline.
 */
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Forms.Tools;

namespace Meltedex.Billing.UI.Common;

/// <summary>
/// Keeps a staff Firm in quarantine until that staff member has saved the new login
/// password on this machine.
/// </summary>
internal static class StaffPasswordQuarantine
{
    /// <summary>
    /// This guards against reentry, so a nested call while the form is open returns false instead
    /// of opening a second form.
    /// </summary>
    private static bool _showing;

    public static bool Enforce(IWin32Window? owner, string? proof = null, bool exitOnDecline = true)
    {
        if (_showing) return false;
        CloudStaffPasswordStep? step;
        try
        {
            var services = Program.Services;
            if (services is null) return true;
            var sessions = services.GetRequiredService<CloudSessionManager>();
            step = CloudStaffPasswordGate.PendingAtStartup(
                services.GetRequiredService<ICloudStaffPasswordPendingStore>(),
                services.GetRequiredService<CloudFirmLinkService>().Current,
                services.GetRequiredService<IDeviceIdentityProvider>(),
                (link, deviceId) => sessions.StateOf(link.CloudOrigin, link.CloudFirmId, deviceId));
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
            or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            UiErrorReporter.ReportReadOnly(ex, "The staff password step could not open");
            return true;
        }
        if (step is null) return true;

        _showing = true;
        try
        {
            using var form = new CloudStaffPasswordForm(Program.Services, step.Link, step.Marker, proof);
            UiKit.ShowInForeground(form);
            // The owner is used only if it is a control that has not been disposed; otherwise the
            // dialog has no owner.
            var accepted = owner is Control { IsDisposed: false }
                ? form.ShowDialog(owner) == DialogResult.OK
                : form.ShowDialog() == DialogResult.OK;
            if (accepted) return true;
        }
        finally
        {
            _showing = false;
        }
        if (exitOnDecline) Application.Exit();
        return false;
    }
}
