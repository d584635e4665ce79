/*
 * Shows the plans and pricing Blazor component and turns its two requests, licence renewal and
 * cloud account, into desktop dialogs. When no service provider is supplied, the form builds a
 * minimal one of its own and disposes it on close.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms.Tools;

public sealed class PlansPricingBlazorForm : Form
{
    /// <summary>
    /// Set only when this form built its own provider. It is disposed when the form closes; a
    /// provider passed in is left alone.
    /// </summary>
    private readonly ServiceProvider? _ownServices;

    public PlansPricingBlazorForm(IServiceProvider? services)
    {
        Text = "Plans & Pricing · योजनाएँ और कीमतें";
        StartPosition = FormStartPosition.CenterParent;
        WindowState = FormWindowState.Maximized;
        if (services is null) _ownServices = BuildStandaloneServices();
        BlazorWebView web = new()
        {
            Dock = DockStyle.Fill,
            HostPage = "wwwroot\\index.html",
            Services = services ?? _ownServices!
        };
        Dictionary<string, object?> parameters = new()
        {
            ["OnRenewLicenseRequested"] = new Action(HandleRenewLicense),
            ["OnCloudAccountRequested"] = new Action(HandleCloudAccount)
        };
        web.RootComponents.Add<PlansPricing>("#app", parameters);
        Controls.Add(web);
    }

    private static ServiceProvider BuildStandaloneServices()
    {
        ServiceCollection services = new();
        services.AddWindowsFormsBlazorWebView();
        services.AddSingleton(new SubscriptionPlanService(null!, null, null, null, null));
        return services.BuildServiceProvider();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        _ownServices?.Dispose();
    }

    private void HandleRenewLicense()
    {
        // A successful renewal shows a notice and then restarts the desktop app; a declined or
        // failed one just returns.
        void OpenModal()
        {
            if (LicenseGate.TryRenew(this))
            {
                UiKit.Info(
                    "Licence renewed successfully. Meltedex Billing will restart.\nलाइसेंस नवीनीकरण सफल रहा। ऐप दोबारा खुलेगा।",
                    "Licence renewed · लाइसेंस चालू");
                Program.RestartDesktop();
            }
        }
        // Posting through BeginInvoke lets the component's callback return before a modal loop
        // starts. Without a usable handle, the dialog opens directly.
        if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(OpenModal));
        else OpenModal();
    }

    private void HandleCloudAccount()
    {
        void OpenModal()
        {
            try
            {
                using CloudAccountBlazorForm dialog = new(Program.Services);
                dialog.ShowDialog(this);
            }
            catch (Exception ex)
            {
                UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Could not open Cloud Account"), "Problem");
            }
        }
        if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(OpenModal));
        else OpenModal();
    }
}
