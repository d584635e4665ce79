/*
 * Hosts the Blazor ReportsHub in a maximised window and turns its export requests into Excel
 * files. ReportsBridge is the one object shared with the hub. The hub raises ExcelRequested or
 * PackRequested, and the form, subscribed in its constructor, finds the rows in ReportCatalog and
 * calls ExcelReport.Export. The menu rows handed to the form are kept on the bridge and also
 * decide what goes into the month-end pack. Handlers are marshalled onto the UI thread and
 * unsubscribed on dispose.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms.Reports;

public sealed record ReportsMenuRow(string Key, string Label);

public sealed class ReportsBridge
{
    public event Action<string, DateTime, DateTime>? ExcelRequested;
    public event Action<DateTime, DateTime>? PackRequested;
    public Action<string>? OpenMenuItem { get; set; }
    /// <summary>
    /// With no subscriber, the null-conditional call makes the request do nothing.
    /// </summary>
    public void RequestExcel(string id, DateTime from, DateTime to) => ExcelRequested?.Invoke(id, from, to);
    public void RequestPack(DateTime from, DateTime to) => PackRequested?.Invoke(from, to);
    public IReadOnlyList<ReportsMenuRow> Menu { get; set; } = Array.Empty<ReportsMenuRow>();
}

public sealed class ReportsBlazorForm : Form
{
    private readonly ReportsBridge _bridge = new();

    public ReportsBlazorForm(IServiceProvider services)
    {
        Text = "Reports";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;

        var view = new BlazorWebView { Dock = DockStyle.Fill, HostPage = @"wwwroot\index.html", Services = services };
        // The hub gets the bridge as its Host parameter, and that is its only link back to this
        // form.
        view.RootComponents.Add<ReportsHub>("#app", new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(view);
        _bridge.ExcelRequested += OnExcel;
        _bridge.PackRequested += OnPack;
    }

    /// <summary>
    /// This setter is write-only and replaces the list the bridge hands to the hub and that OnPack
    /// reads.
    /// </summary>
    public IReadOnlyList<ReportsMenuRow> Menu { set => _bridge.Menu = value; }
    public Action<string>? OpenMenuItem { set => _bridge.OpenMenuItem = value; }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Detaching stops the bridge, which the hub still holds, from calling into a disposed
            // form.
            _bridge.ExcelRequested -= OnExcel;
            _bridge.PackRequested -= OnPack;
        }

        base.Dispose(disposing);
    }

    private void OnExcel(string id, DateTime from, DateTime to) => Ui(() =>
    {
        // Bank rows are rebuilt from the ledgers on every request, so an account added after the
        // list was drawn is still found. Other ids are looked up in All without menu or scheme
        // filtering.
        var all = id.StartsWith(ReportCatalog.BankPrefix, StringComparison.Ordinal) ? ReportCatalog.BankEntries() : ReportCatalog.All;
        var entry = all.FirstOrDefault(e => e.Id == id);
        // An unknown id or a screen-only row returns silently without a file.
        if (entry?.Write is null || entry.FileName is null) return;
        ExcelReport.Export(this, entry.FileName(from, to), report => entry.Write!(report, from, to));
    });

    private void OnPack(DateTime from, DateTime to) => Ui(() =>
    {
        // With no current company the scheme is null, which Shown treats as not Regular.
        var scheme = Program.Services.GetRequiredService<AppSession>().CurrentCompany?.GstScheme;
        var shown = ReportCatalog.Shown(_bridge.Menu.Select(m => m.Key), scheme, ReportCatalog.BankEntries());
        // The finally restores the cursor even when the export throws.
        Cursor = Cursors.WaitCursor;
        try { ExcelReport.Export(this, ReportCatalog.PackFile(from, to), report => ReportCatalog.WritePack(report, shown, from, to)); }
        finally { Cursor = Cursors.Default; }
    });

    private void Ui(Action action)
    {
        // Off the UI thread, BeginInvoke queues the action and returns at once. On the UI thread
        // it runs directly.
        if (InvokeRequired) { BeginInvoke(action); return; }
        action();
    }
}
