/*
 * Hosts the HomeDashboard component in a full-window Blazor web view and hands it a bridge object
 * as its Host parameter. Navigation requests from the bridge go to the Navigate delegate.
 * Test-print requests are queued onto the form's UI thread and run there, and only successful runs
 * are recorded per database and print kind. The result goes back to the dashboard through the
 * bridge and is then shown to the user.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms;

public sealed class DashboardBlazorForm : Form
{
    private readonly BlazorWebView _view;
    private readonly BlazorHostBridge _bridge = new();
    private readonly MaintenanceService _maintenance;

    /// <summary>
    /// When this is null, navigation requests from the dashboard are ignored.
    /// </summary>
    public Action<string>? Navigate;

    public DashboardBlazorForm(IServiceProvider services)
    {
        _maintenance = services.GetRequiredService<MaintenanceService>();
        Text = "Dashboard";
        StartPosition = FormStartPosition.CenterParent;
        WindowState = FormWindowState.Maximized;
        _view = new BlazorWebView
        {
            Dock = DockStyle.Fill,
            HostPage = @"wwwroot\index.html",
            Services = services,
        };
        // Navigate is read when each request arrives, so it can be assigned after construction.
        _bridge.NavigateRequested += key => Navigate?.Invoke(key);
        // Test prints can open a native Win32 print panel, so they must run on the Winforms UI loop,
        // never on a WebView callback.
        _bridge.TestPrintRequested += OnTestPrintRequested;
        _view.RootComponents.Add<HomeDashboard>("#app",
            new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(_view);
    }

    private void OnTestPrintRequested(TestPrintRequest request)
    {
        BeginInvoke(() =>
        {
            // The queued work can run after the form has closed, so it does nothing then.
            if (IsDisposed) return;
            var execution = TestPrintWorkflow.Run(request.Kind, request.Company, this);

            if (execution.Success)
                FirstDayPrintPreferenceStore.MarkCompleted(_maintenance.DatabaseName(), request.Kind);

            // The dashboard gets the result before the toast or error dialog is shown.
            _bridge.RaiseTestPrintCompleted(request.Kind, execution.Success, execution.Message);
            if (execution.Success)
                UiKit.Toast(this, execution.Message);
            else
                UiKit.Error(execution.Message, "Printer test");
        });
    }

    protected override void Dispose(bool disposing)
    {
        // The handler is removed so the bridge holds no reference to the disposed form.
        if (disposing)
            _bridge.TestPrintRequested -= OnTestPrintRequested;
        base.Dispose(disposing);
    }
}
