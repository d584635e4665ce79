/*
 * Shows the staff startup page for one firm link and password-change marker. It passes the cloud
 * origin, firm id, username, firm name and an optional proof to the page. When the page reports a
 * sign-in, SignedInAsync completes the link for that user, clears the pending-password store and
 * closes with OK. Otherwise it returns a message for the page to show. Cancel closes with Cancel,
 * and CreateForEvaluation builds an instance from newly generated binding and marker values.
 */
using System.Windows.Forms;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;

namespace Meltedex.Billing.UI.Forms.Tools;

/// <summary>Modal for the self-service link and password step.</summary>
public sealed class CloudStaffPasswordForm : Form
{
    private readonly IServiceProvider _services;
    private readonly CloudFirmBinding _link;
    private readonly CloudStaffPasswordChangeMarker _marker;
    private readonly BlazorWebView _view;

    public CloudStaffPasswordForm(
        IServiceProvider services,
        CloudFirmBinding link,
        CloudStaffPasswordChangeMarker marker,
        string? proof = null)
    {
        _services = services;
        _link = link;
        _marker = marker;
        Text = "Choose your own password";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(960, 700);
        MinimumSize = new Size(760, 620);
        MinimizeBox = false;
        _view = new BlazorWebView { Dock = DockStyle.Fill, HostPage = @"wwwroot\index.html", Services = services };
        // OnCancel is wrapped as an EventCallback on this form, so the page's cancel button runs
        // NotNow.
        _view.RootComponents.Add<StaffPasswordStartup>("#app", new Dictionary<string, object?>
        {
            ["CloudOrigin"] = _link.CloudOrigin,
            ["FirmId"] = _marker.FirmId,
            ["Username"] = _marker.Username,
            ["FirmName"] = _link.CloudDisplayName,
            ["Proof"] = proof,
            ["CancelLabel"] = "Exit Meltedex Billing",
            ["OnSignedIn"] = (Func<DesktopCloudStaffSignIn, Task<string?>>)SignedInAsync,
            ["OnCancel"] = EventCallback.Factory.Create(this, NotNow)
        });
        Controls.Add(_view);
    }

    public static Form CreateForEvaluation(IServiceProvider services) => new CloudStaffPasswordForm(services,
        new CloudFirmBinding(Guid.NewGuid(), "https://api.cloud.example", "Demo Firm", 1, DateTime.UtcNow, "admin", CloudFirmLinkState.Linked, DateTime.UtcNow, null),
        new CloudStaffPasswordChangeMarker(Guid.NewGuid(), Guid.NewGuid(), "cashier.1"),
        proof: null);

    private async Task<string?> SignedInAsync(DesktopCloudStaffSignIn signIn)
    {
        // Without tokens nothing is linked and the form stays open with this message.
        if (signIn.Tokens is null)
        {
            return "Sign in again to finish.";
        }
        var link = _services.GetRequiredService<CloudLinkService>();
        // The account identifier is derived from the marker's username, not from the signed-in
        // firm.
        var completed = await link.CompleteLinkAsync(
            _link.CloudOrigin,
            signIn.Firm,
            DesktopCloudStaffService.AccountIdentifierFor(_marker.Username),
            signIn.Tokens);
        // On failure the error goes back to the page and the pending store is left untouched.
        if (!completed.Success)
        {
            return completed.Error;
        }
        // Cleared only after a successful link.
        _services.GetRequiredService<ICloudStaffPasswordPendingStore>().Clear();
        // Closing is queued on the UI thread, so null reaches the page before the form closes.
        BeginInvoke(() =>
        {
            DialogResult = DialogResult.OK;
            Close();
        });
        return null;
    }

    private void NotNow()
    {
        // Cancel tells the caller the password step was not finished.
        DialogResult = DialogResult.Cancel;
        Close();
    }
}
