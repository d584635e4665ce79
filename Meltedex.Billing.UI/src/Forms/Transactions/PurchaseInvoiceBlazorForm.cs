/*
 * Hosts the purchase bill page in a BlazorWebView and serves what the page asks of the desktop:
 * picking the supplier's bill files or a folder of them, opening a folder, the item entry lists,
 * the pack purchase dialog and the shell's full-window mode. A correction or an order received
 * is started through the shared bridge before the page opens; a correction runs as a dialog that
 * closes when the page reports it complete or cancelled, and closing its window first asks the
 * page whether the edits may be dropped.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms.Masters;

namespace Meltedex.Billing.UI.Forms.Transactions;

/// <summary>PurchaseEntry hosted in a maximized WinForms shell.</summary>
public sealed class PurchaseInvoiceBlazorForm : Form, IDirtyAware
{
    private readonly BlazorHostBridge _bridge = new();

    public bool HasUnsavedChanges => _bridge.HasUnsavedChanges;

    /// <summary>Assigned by the main window; the page asks for full-window mode while a bill is reviewed.</summary>
    public Action<bool>? ImmersiveRequested;

    public PurchaseInvoiceBlazorForm(IServiceProvider services)
    {
        Text = "Purchase Bill";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        var web = new BlazorWebView { Dock = DockStyle.Fill, HostPage = "wwwroot\\index.html", Services = services };
        web.RootComponents.Add<PurchaseEntry>("#app", new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(web);

        _bridge.ImmersiveModeRequested += OnImmersive;
        _bridge.NavigateRequested += OnNavigate;
        _bridge.PickPurchaseBills = () =>
        {
            using var d = new OpenFileDialog { Filter = "Bills (PDF/JPG/PNG)|*.pdf;*.jpg;*.jpeg;*.png", Multiselect = true, Title = "Choose supplier bill · सप्लायर का बिल चुनें" };
            return d.ShowDialog(this) == DialogResult.OK ? d.FileNames : null;
        };
        _bridge.PickPurchaseBillFolder = () =>
        {
            using var d = new FolderBrowserDialog { Description = "Choose the folder of supplier bills · बिलों का फ़ोल्डर चुनें" };
            return d.ShowDialog(this) == DialogResult.OK ? d.SelectedPath : null;
        };
        _bridge.OpenFolder = path => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        _bridge.OpenItemEntryLists = afterClose => BeginInvoke(new Action(() =>
        {
            using var dialog = services.GetRequiredService<ItemEntryListsBlazorForm>();
            dialog.ShowDialog(this);
            afterClose();
        }));
        // Packs in, loose units out: the dialog gives back the loose quantity, rate and MRP, or null.
        _bridge.ConvertPackPurchase = item =>
        {
            using var dialog = new PackPurchaseDialog(item);
            return dialog.ShowDialog(this) == DialogResult.OK ? dialog.Conversion : null;
        };
        FormClosing += OnClosing;
    }

    /// <summary>Opens the page on this posted bill for correction; any other status is refused.</summary>
    public bool LoadForCorrection(PurchaseInvoice invoice)
    {
        if (invoice.Status != InvoiceStatus.Active) return false;
        _bridge.StartCorrection(invoice.Id);
        Text = "Correct " + invoice.InvoiceNumber;
        return true;
    }

    /// <summary>Opens the page on a bill prefilled with what an order still awaits.</summary>
    public void StartFromOrder(PurchaseBillPrefill order) => _bridge.StartPurchaseBillFromOrder(order);

    private void OnImmersive(bool on) => BeginInvoke(new Action(() => ImmersiveRequested?.Invoke(on)));

    /// <summary>A correction ends as a dialog result; the page sends no other key.</summary>
    private void OnNavigate(string key) => BeginInvoke(new Action(() =>
    {
        if (IsDisposed || key is not ("correction-complete" or "correction-cancel")) return;
        DialogResult = key == "correction-complete" ? DialogResult.OK : DialogResult.Cancel;
        Close();
    }));

    /// <summary>The window of a correction stays open until the page has asked about its edits.</summary>
    private void OnClosing(object? sender, FormClosingEventArgs e)
    {
        if (_bridge.CorrectingRecordId is null || DialogResult != DialogResult.None || e.CloseReason != CloseReason.UserClosing) return;
        e.Cancel = true;
        _bridge.RaiseClose();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _bridge.ImmersiveModeRequested -= OnImmersive;
            _bridge.NavigateRequested -= OnNavigate;
            _bridge.OpenItemEntryLists = null;
            _bridge.ConvertPackPurchase = null;
        }
        base.Dispose(disposing);
    }
}
