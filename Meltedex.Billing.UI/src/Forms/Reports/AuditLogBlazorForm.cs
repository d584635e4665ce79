/*
 * Hosts the audit trail Blazor component in a maximized form and turns its export requests into an
 * Excel audit log. One BlazorHostBridge is passed to the component as its Host parameter. The form
 * listens to the bridge's ExportRequested event and unhooks it on dispose. Each export copies the
 * request's dates, text, user, machine, action and entity into an AuditSearchFilter.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Forms.Reports;

namespace Meltedex.Billing.UI.Forms.Reports;

public sealed class AuditLogBlazorForm : Form
{
    private readonly AuditService _audit;
    private readonly BlazorHostBridge _bridge = new();

    public AuditLogBlazorForm(IServiceProvider services, AuditService audit)
    {
        _audit = audit;
        Text = "Audit Log";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        BlazorWebView view = new() { Dock = DockStyle.Fill, HostPage = "wwwroot\\index.html", Services = services };
        view.RootComponents.Add<AuditTrail>("#app", new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(view);
        _bridge.ExportRequested += OnExport;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _bridge.ExportRequested -= OnExport;
        base.Dispose(disposing);
    }

    private void OnExport(SalesExportRequest request)
    {
        Ui(() => OperationalReportExcel.AuditLog(this, _audit, new AuditSearchFilter(request.From, request.To, request.Text, request.User, request.Machine, request.Action, request.Entity)));
    }

    /// <summary>
    /// Runs the action at once on the UI thread; from another thread, BeginInvoke queues it and
    /// returns without waiting.
    /// </summary>
    private void Ui(Action action) { if (InvokeRequired) BeginInvoke(action); else action(); }
}
