/*
 * Hosts the GSTR-2B reconciliation component and lets it ask the desktop for a JSON file. The
 * bridge's PickGstr2bJson callback is set before the component is added. It opens a file dialog
 * owned by this form.
 */
using System.Windows.Forms;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Meltedex.Billing.UI.Blazor;

namespace Meltedex.Billing.UI.Forms.Reports;

/// <summary>Blazor host for the GSTR-2B reconciliation.</summary>
public sealed class Gstr2bReconciliationBlazorForm : Form
{
    private readonly BlazorHostBridge _bridge = new();

    public Gstr2bReconciliationBlazorForm(IServiceProvider services)
    {
        Text = "GSTR-2B Reconciliation";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        _bridge.PickGstr2bJson = PickJson;
        BlazorWebView view = new() { Dock = DockStyle.Fill, HostPage = "wwwroot\\index.html", Services = services };
        view.RootComponents.Add<Gstr2bReconciliation>("#app", new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(view);
    }

    private string? PickJson()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Choose GSTR-2B JSON downloaded from the GST portal",
            Filter = "GST portal JSON (*.json)|*.json",
            CheckFileExists = true,
            Multiselect = false,
            RestoreDirectory = true
        };
        // Returns the chosen path, or null when the dialog is cancelled. Only one existing .json
        // file can be chosen.
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
    }
}
