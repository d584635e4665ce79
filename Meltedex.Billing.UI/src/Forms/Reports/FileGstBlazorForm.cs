/*
 * Hosts the GST filing wizard component, saves filing packages when it asks, and handles its
 * navigation to the home screen or the GST portal. Export goes through the bridge's
 * ExportWithResult callback. That callback returns whether a package was saved, so the wizard
 * learns the outcome. Navigation arrives through the NavigateRequested event, which is
 * unsubscribed on dispose.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms.Reports;

namespace Meltedex.Billing.UI.Forms.Reports;

/// <summary>Blazor host for the File GST wizard. Filing packages are saved locally; the portal is only opened
/// in the browser.</summary>
public sealed class FileGstBlazorForm : Form
{
    private readonly ReportService _reports;
    private readonly AuditService _audit;
    public Action? NavigateHome { get; set; }
    /// <summary>When set, an export reports success without saving a package.</summary>
    public bool SimulateSuccessfulExportForEvaluation { get; set; }
    private readonly BlazorHostBridge _bridge = new();

    public FileGstBlazorForm(IServiceProvider services, ReportService reports, AuditService audit)
    {
        _reports = reports;
        _audit = audit;
        Text = "File GST";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        BlazorWebView view = new() { Dock = DockStyle.Fill, HostPage = "wwwroot\\index.html", Services = services };
        _bridge.ExportWithResult = OnExport;
        _bridge.NavigateRequested += OnNavigate;
        view.RootComponents.Add<FileGstWizard>("#app", new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(view);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _bridge.NavigateRequested -= OnNavigate;
        base.Dispose(disposing);
    }

    private bool OnExport(SalesExportRequest request)
    {
        if (SimulateSuccessfulExportForEvaluation) return true;
        // The request's Filter picks the package kind; any other value saves nothing and reports
        // false.
        return request.Filter switch
        {
            "gst-filing-package" => GstReportFiles.SaveFilingPackage(this, _reports, _audit, request.From, request.To, request.GstIdentity),
            "composition-filing-package" => GstReportFiles.SaveCompositionPackage(this, _reports, _audit, request.From, request.To, request.GstIdentity),
            _ => false
        };
    }

    private void OnNavigate(string key)
    {
        if (key == "home")
        {
            // A home request is dropped if the window handle does not exist yet, since BeginInvoke
            // needs one.
            if (IsHandleCreated)
                BeginInvoke(new Action(() => NavigateHome?.Invoke()));
            return;
        }
        // Only "home" and "gst-portal" are acted on; any other key is ignored.
        if (key != "gst-portal") return;
        // UseShellExecute hands the address to the shell, which opens it in the default browser. A
        // failure is shown in an error box rather than thrown.
        try { Process.Start(new ProcessStartInfo("https://www.gst.gov.in/") { UseShellExecute = true }); }
        catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Could not open the GST portal · GST पोर्टल नहीं खुल सका"), "Problem"); }
    }
}
