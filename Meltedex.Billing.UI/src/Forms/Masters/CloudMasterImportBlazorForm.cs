/*
 * Hosts the import view for one kind of master list, chosen by the entity string. It supplies what
 * the view cannot do itself: picking a file, closing the window and recording that an import
 * finished. The file callback reads the chosen file into memory for the view, and Added is set
 * only when the bridge reports completion. CreateForEvaluation swaps the file callback for fixed
 * bytes so the same view runs without a file dialog.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System;

namespace Meltedex.Billing.UI.Forms.Masters;

internal sealed class CloudMasterImportBlazorForm : Form
{
    public bool Added { get; private set; }
    private readonly BlazorHostBridge bridge = new();

    public CloudMasterImportBlazorForm(
        IServiceProvider services, IMasterImportClient client,
        string entity, bool fromMigrationChecklist = false)
    {
        // Any entity other than the four listed falls back to parties.
        this.Text = entity switch
        {
            "items" => "Import Items",
            "stock" => "Opening Stock",
            "outstanding" => "Unpaid Bills",
            "ledgers" => "Account Balances",
            _ => "Import Parties"
        };
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(650, 560);
        Size = new Size(980, 760);
        // Returns null when the user cancels; otherwise it returns the file name and the file's
        // full contents.
        bridge.PickImportFile = () => OnUi(() =>
        {
            using OpenFileDialog dlg = new()
            {
                Filter = entity is "stock" or "outstanding" or "ledgers"
                    ? "Excel or CSV list|*.xlsx;*.xls;*.csv"
                    : "Excel, CSV or Tally export|*.xlsx;*.xls;*.csv;*.xml",
                Title = entity switch
                {
                    "items" => "Choose items file",
                    "stock" => "Choose stock summary",
                    "outstanding" => "Choose unpaid bills list",
                    "ledgers" => "Choose account balances list",
                    _ => "Choose parties file"
                },
                CheckFileExists = true
            };
            if (dlg.ShowDialog(this) != DialogResult.OK)
            { return null; }
            FileInfo info = new(dlg.FileName);
            // XML files may be up to 40 MiB (41,943,040 bytes), and spreadsheets and CSV up to 5
            // MiB (5,242,880 bytes). A larger file throws IOException to whoever called the
            // callback.
            int limit = info.Extension.Equals(".xml",
                StringComparison.OrdinalIgnoreCase)
                ? 40 * 1024 * 1024
                : 5 * 1024 * 1024;
            if (info.Length > limit)
            { throw new IOException("Choose a smaller file."); }
            return new ImportPickedFile(info.Name,
                File.ReadAllBytes(info.FullName));
        });
        bridge.CloseModalScreen = () => OnUi(() => { Close(); return true; });
        bridge.ImportCompleted += () => OnUi(() =>
        {
            Added = true;
            Close();
            return true;
        });
        BlazorWebView host = new()
        {
            Dock = DockStyle.Fill,
            HostPage = "wwwroot\\index.html",
            Services = services
        };
        host.RootComponents.Add<CloudMasterImport>("#app",
            new Dictionary<string, object?>
            {
                ["Host"] = bridge,
                ["Client"] = client,
                ["Entity"] = entity,
                ["FromMigrationChecklist"] = fromMigrationChecklist
            });
        Controls.Add(host);
    }

    internal static CloudMasterImportBlazorForm CreateForEvaluation(
        IServiceProvider services, IMasterImportClient client,
        string entity, string fileName, byte[] bytes)
    {
        CloudMasterImportBlazorForm form = new(
            services, client, entity);
        // The picker returns the given name and bytes every time, with no dialog and no size
        // check.
        form.bridge.PickImportFile = () =>
            new ImportPickedFile(fileName, bytes);
        return form;
    }

    /// <summary>
    /// Uses the blocking Invoke because the callbacks must return a value; on the UI thread the
    /// action runs directly.
    /// </summary>
    private T OnUi<T>(Func<T> action) =>
        InvokeRequired ? Invoke(action)! : action();
}
