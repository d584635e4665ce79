/*
 * Opens the data-migration screen as a Blazor component and passes it a migration-plan client, an
 * import client and a close callback as parameters.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.UI;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;

namespace Meltedex.Billing.UI.Forms.Tools;

public sealed class MigrationChecklistBlazorForm : Form
{
    /// <summary>
    /// Always uses the offline plan and import clients, whether or not the cloud is available.
    /// </summary>
    public static MigrationChecklistBlazorForm CreateForEvaluation(IServiceProvider services)
        => new(services, services.GetRequiredService<OfflineMigrationPlanClient>(), services.GetRequiredService<OfflineMasterImportClient>());

    /// <summary>Uses the cloud import client when it is available; otherwise
    /// the screen falls back to the offline clients.</summary>
    public static MigrationChecklistBlazorForm Create(IServiceProvider services)
    {
        CloudMasterImportClient cloud = services.GetRequiredService<CloudMasterImportClient>();
        // One availability check decides both roles. When it is true, the same cloud client serves
        // as plan and import client; otherwise both offline clients come from the container.
        bool cloudMode = cloud.Available();
        return new(
            services,
            cloudMode ? cloud : services.GetRequiredService<OfflineMigrationPlanClient>(),
            cloudMode ? cloud : services.GetRequiredService<OfflineMasterImportClient>());
    }

    public Action? CloseRequested { get; set; }

    public MigrationChecklistBlazorForm(IServiceProvider services, IMigrationChecklistClient client, IMasterImportClient importClient)
    {
        Text = "Move from old software";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(960, 700);
        Size = new Size(1240, 840);
        BlazorWebView web = new()
        {
            Dock = DockStyle.Fill,
            HostPage = "wwwroot\\index.html",
            Services = services
        };
        web.RootComponents.Add<MoveData>("#app", new Dictionary<string, object>
        {
            ["Plan"] = client,
            ["Import"] = importClient,
            ["CloseScreen"] = new Action(() => OnUi(() =>
            {
                if (CloseRequested is not null) CloseRequested();
                else Close();
                return true;
            }))
        });
        Controls.Add(web);
    }

    /// <summary>
    /// Invoke blocks until the UI thread runs the delegate and returns its result.
    /// </summary>
    private T OnUi<T>(Func<T> action) => InvokeRequired ? Invoke(action) : action();
}
