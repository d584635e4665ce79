/*
 * Hosts a Blazor board of open orders and quotations and serves its requests from the desktop
 * side. The component raises export, print, view and navigate events on a shared bridge. Each
 * handler runs its work through Ui so that it lands on the UI thread, loads orders through
 * OrderService, and uses the session's current company. The preview can hand back to print, and
 * editing reloads the board after the order dialog closes. Dispose removes all four subscriptions.
 */
using System.Globalization;
using System.Windows.Forms;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms.Transactions;

/// <summary>
/// Open orders & quotations board. Every export/print flows through the host.
/// </summary>
public sealed class PendingOrdersBlazorForm : Form
{
    private readonly BlazorHostBridge _bridge = new();
    private readonly OrderService _orders;
    private readonly AppSession _session;
    /// <summary>
    /// Kept so the edit handler can resolve a new SalesOrderBlazorForm each time it runs.
    /// </summary>
    private readonly IServiceProvider _services;

    public PendingOrdersBlazorForm(IServiceProvider services, OrderService orders, AppSession session)
    {
        _orders = orders;
        _session = session;
        _services = services;
        Text = "Orders & Quotations";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;

        var web = new BlazorWebView
        {
            Dock = DockStyle.Fill,
            HostPage = "wwwroot\\index.html",
            Services = services,
        };
        web.RootComponents.Add<PendingOrders>("#app", new Dictionary<string, object?> { [nameof(PendingOrders.Host)] = _bridge });
        Controls.Add(web);

        _bridge.ExportRequested += OnExport;
        _bridge.PrintA4Requested += OnPrint;
        _bridge.ViewRequested += OnView;
        _bridge.NavigateRequested += OnEdit;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _bridge.ExportRequested -= OnExport;
            _bridge.PrintA4Requested -= OnPrint;
            _bridge.ViewRequested -= OnView;
            _bridge.NavigateRequested -= OnEdit;
        }
        base.Dispose(disposing);
    }

    /// <summary>READ-ONLY preview of the exact paper that prints.</summary>
    private void OnView(int id)
    {
        Ui(() =>
        {
            var order = _orders.Get(id);
            // Returns silently when the order no longer exists or no company is selected, since
            // the preview needs both.
            if (order == null || _session.CurrentCompany == null) return;
            try
            {
                var title = (order.IsQuotation ? "Quotation" : "Order") + " " + order.OrderNumber + " · " + order.Party?.Name;
                // The preview's print action calls OnPrint with the same id, so printing from the
                // preview reloads the order and follows the normal print path. The dialog is
                // disposed once it closes.
                using var preview = new BillPreviewDialog(title, InvoicePdf.RenderSalesOrderPreview(order, _session.CurrentCompany), () => OnPrint(id));
                preview.ShowDialog(this);
            }
            catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Could not show the order")); }
        });
    }

    /// <summary>The green print button — A4 PDF through the desktop print job.</summary>
    private void OnPrint(int id)
    {
        Ui(() =>
        {
            var order = _orders.Get(id);
            if (order == null || _session.CurrentCompany == null) return;
            try
            {
                // Slashes in the order number become dashes so that they are not read as folder
                // separators. For example, a sales order numbered SO/12 is written as
                // SalesOrder_SO-12.pdf in the temp folder.
                var fileName = (order.IsQuotation ? "Quotation" : "SalesOrder") + "_" + order.OrderNumber.Replace('/', '-') + ".pdf";
                var path = Path.Combine(Path.GetTempPath(), fileName);
                InvoicePdf.GenerateSalesOrder(order, _session.CurrentCompany, path);
                DesktopPrintJob.PrintPdf(() => path, order.IsQuotation ? "Quotation" : "Sales order", this);
            }
            catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Printing failed")); }
        });
    }

    /// <summary>Open the order itself for editing in the sales order form.</summary>
    private void OnEdit(string key)
    {
        Ui(() =>
        {
            // Only the salesorder key is acted on; any other navigation request from the board is
            // ignored.
            if (key != "salesorder") return;
            using var dialog = _services.GetRequiredService<SalesOrderBlazorForm>();
            // Opens at the bridge's initial record id, or at 0 when the bridge has none.
            dialog.StartAt(_bridge.InitialRecordId ?? 0);
            dialog.ShowDialog(this);
            // A row may have been edited, deleted — or converted into a sale — in
            // the dialog; reload so the board never shows a stale picture.
            _bridge.RaiseReload();
        });
    }

    /// <summary>The green EXCEL button.</summary>
    private void OnExport(SalesExportRequest report)
    {
        Ui(() =>
        {
            // Open orders are read once, and the same list feeds the figures and the table, so the
            // two always agree.
            var rows = _orders.OpenOrders();
            // Must match the seven columns passed to Table below.
            const int Columns = 7;
            ExcelReport.Export(this, "Pending Orders - " + DateTime.Today.ToString("dd-MMM-yyyy") + ".xlsx", r =>
            {
                var sheet = r.Sheet("Pending Orders", "Pending Orders", "As on " + DateTime.Today.ToString("dd MMM yyyy", CultureInfo.InvariantCulture), Columns);
                // Oldest order counts whole days from the earliest order date to today, so an
                // order placed ten days ago gives 10. It is 0 for an empty list, because Min
                // throws on no rows. Customers counts distinct PartyId values, not orders.
                r.Figures(sheet,
                    new ExcelReport.Figure("Order value", rows.Sum(o => ValueBeforeGst(o)), ExcelReport.BillCountNote(rows.Count, 0, "order") + " · before GST", true, false),
                    new ExcelReport.Figure("Oldest order", rows.Count == 0 ? 0 : (DateTime.Today - rows.Min(o => o.OrderDate).Date).Days, "Days waiting", false, true),
                    new ExcelReport.Figure("Customers", rows.Select(o => o.PartyId).Distinct().Count(), "Waiting for goods", false, true));
                // Each row's cells follow the column order above. Days open uses only the date
                // part of the order date, so the time of day does not change the count.
                r.Table(sheet,
                    new[]
                    {
                        new ExcelReport.Column("Order No.",                ExcelReport.Kind.Text,    false),
                        new ExcelReport.Column("Date",                     ExcelReport.Kind.Date,    false),
                        new ExcelReport.Column("Days open",                ExcelReport.Kind.Integer, false),
                        new ExcelReport.Column("Customer",                 ExcelReport.Kind.Text,    false, 30),
                        new ExcelReport.Column("Items",                    ExcelReport.Kind.Integer, true),
                        new ExcelReport.Column("Value before GST (₹)",     ExcelReport.Kind.Money,   true),
                        new ExcelReport.Column("Note",                     ExcelReport.Kind.Text,    false, 34),
                    },
                    rows.Select(o => (object[])[
                        o.OrderNumber,
                        o.OrderDate,
                        (DateTime.Today - o.OrderDate.Date).Days,
                        o.Party?.Name,
                        o.Items.Count,
                        ValueBeforeGst(o),
                        o.Narration,
                    ]),
                    "Total");
            });
        });
    }

    private void Ui(Action action)
    {
        // Runs the action directly when already on the UI thread, and otherwise queues it with
        // BeginInvoke. Either way, bridge events raised from another thread only touch controls on
        // the UI thread.
        if (InvokeRequired) BeginInvoke(action);
        else              action();
    }

    /// <summary>Before GST — quantity times rate over all items.</summary>
    internal static decimal ValueBeforeGst(Domain.SalesOrder o) => o.Items.Sum(i => i.Quantity * i.Rate);
}
