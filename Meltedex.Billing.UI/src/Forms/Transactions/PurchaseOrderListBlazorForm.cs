/*
 * Hosts the purchase order register and serves its requests on the desktop side: previewing and
 * printing an order, opening the order screen to change one or start a new one, and receiving an
 * order's pending goods on a prefilled purchase bill. The order and bill screens open as dialogs
 * over the register, which reloads once they close.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms.Transactions;

/// <summary>Purchase order register hosted in Blazor.</summary>
public sealed class PurchaseOrderListBlazorForm : Form
{
    private readonly BlazorHostBridge _bridge = new();
    private readonly PurchaseOrderService _orders;
    private readonly AppSession _session;
    private readonly IServiceProvider _services;

    public PurchaseOrderListBlazorForm(IServiceProvider services, PurchaseOrderService orders, AppSession session)
    {
        _orders = orders; _session = session; _services = services;
        Text = "Purchase Orders";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        var web = new BlazorWebView { Dock = DockStyle.Fill, HostPage = "wwwroot\\index.html", Services = services };
        web.RootComponents.Add<PurchaseOrderList>("#app", new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(web);

        _bridge.ViewRequested += OnView;
        _bridge.PrintA4Requested += OnPrint;
        _bridge.NavigateRequested += OnEdit;
        _bridge.PurchaseBillFromOrderRequested += OnReceive;
    }

    /// <summary>Asks the page to open positioned at the given order.</summary>
    public void StartAt(int id) => _bridge.StartAtRecord(id);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _bridge.ViewRequested -= OnView;
            _bridge.PrintA4Requested -= OnPrint;
            _bridge.NavigateRequested -= OnEdit;
            _bridge.PurchaseBillFromOrderRequested -= OnReceive;
        }
        base.Dispose(disposing);
    }

    private void Ui(Action action) { if (InvokeRequired) BeginInvoke(action); else action(); }

    private void OnView(int id) => Ui(() =>
    {
        var order = _orders.Get(id);
        if (order == null || _session.CurrentCompany == null) return;
        try
        {
            using var preview = new BillPreviewDialog("Purchase Order " + order.OrderNumber + " · " + order.Party?.Name,
                InvoicePdf.RenderPurchaseOrderPreview(order, _session.CurrentCompany), () => OnPrint(id));
            preview.ShowDialog(this);
        }
        catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Could not show the purchase order")); }
    });

    private void OnPrint(int id) => Ui(() =>
    {
        var order = _orders.Get(id);
        if (order == null || _session.CurrentCompany == null) return;
        try
        {
            var path = Path.Combine(Path.GetTempPath(), "PurchaseOrder_" + order.OrderNumber.Replace('/', '-') + ".pdf");
            InvoicePdf.GeneratePurchaseOrder(order, _session.CurrentCompany, path);
            DesktopPrintJob.PrintPdf(() => path, "Purchase order", this);
        }
        catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Printing failed")); }
    });

    /// <summary>The register sends "purchaseorder" after pointing the bridge at the order to change, or at 0 for a new one.</summary>
    private void OnEdit(string key) => Ui(() =>
    {
        if (key != "purchaseorder") return;
        using var dialog = _services.GetRequiredService<PurchaseOrderEntryBlazorForm>();
        dialog.StartAt(_bridge.InitialRecordId ?? 0);
        dialog.ShowDialog(this);
        _bridge.RaiseReload();
    });

    private void OnReceive(PurchaseBillPrefill order) => Ui(() =>
    {
        using var dialog = _services.GetRequiredService<PurchaseInvoiceBlazorForm>();
        dialog.StartFromOrder(order);
        dialog.ShowDialog(this);
        _bridge.RaiseReload();
    });
}
