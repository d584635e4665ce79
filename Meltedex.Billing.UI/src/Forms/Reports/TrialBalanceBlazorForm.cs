/*
 * Hosts the web-based trial balance. When the view asks for an export, it writes the workbook
 * through FinancialReportExcel on the UI thread. Only the export event is subscribed, and it is
 * detached on dispose.
 */
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using System.Collections.Generic;
using System;
using System.Windows.Forms;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms.Common;

namespace Meltedex.Billing.UI.Forms.Reports;

public sealed class TrialBalanceBlazorForm : Form
{
    private readonly ReportService _reports;
    private readonly BlazorHostBridge _bridge = new();

    public TrialBalanceBlazorForm(
        IServiceProvider services,
        ReportService reports)
    {
        _reports = reports;
        Text = "Trial Balance";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        BlazorWebView host = new()
        {
            Dock = DockStyle.Fill,
            HostPage = "wwwroot\\index.html",
            Services = services
        };
        host.RootComponents.Add<TrialBalance>(
            "#app",
            new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(host);
        _bridge.ExportRequested += OnExport;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _bridge.ExportRequested -= OnExport;
        }
        base.Dispose(disposing);
    }

    private void OnExport(SalesExportRequest req)
    {
        // Only the request's To value is passed along with the report service; the other request
        // fields are not used here.
        Ui(() => FinancialReportExcel.TrialBalance(this, _reports, req.To));
    }

    /// <summary>
    /// Runs the action inline on the UI thread, or queues it with BeginInvoke without waiting when
    /// called from another thread.
    /// </summary>
    private void Ui(Action action)
    {
        if (InvokeRequired)
        {
            BeginInvoke(action);
            return;
        }
        action();
    }
}
