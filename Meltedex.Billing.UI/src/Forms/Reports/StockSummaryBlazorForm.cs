/*
 * Hosts the web-based stock summary and turns the view's requests into desktop actions. Each
 * navigation key opens another screen as a dialog. The screen is resolved from the application's
 * service provider and queued with BeginInvoke, so the bridge callback returns first. After
 * screens that can change stock or items, the view is told to reload. Stock adjustment requests
 * open the adjustment screen pre-filled, and export requests write the summary workbook,
 * optionally limited to low-stock rows.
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

public sealed class StockSummaryBlazorForm : Form
{
    private readonly StockService _stock;
    private readonly AppSession _session;
    public static Type LedgerTargetType => typeof(StockLedgerBlazorForm);
    private readonly BlazorHostBridge _bridge = new();

    public StockSummaryBlazorForm(
        IServiceProvider services,
        StockService stock,
        AppSession session)
    {
        _stock = stock;
        _session = session;
        Text = "Stock Summary";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        BlazorWebView host = new()
        {
            Dock = DockStyle.Fill,
            HostPage = "wwwroot\\index.html",
            Services = services
        };
        host.RootComponents.Add<StockSummary>(
            "#app",
            new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(host);
        _bridge.ExportRequested += OnExport;
        _bridge.NavigateRequested += OnNavigate;
        _bridge.StockAdjustmentRequested += OnStockAdjustment;
    }

    /// <summary>
    /// Removes all three handlers, matching the subscriptions made in the constructor.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _bridge.ExportRequested -= OnExport;
            _bridge.NavigateRequested -= OnNavigate;
            _bridge.StockAdjustmentRequested -= OnStockAdjustment;
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// ShowDialog blocks with this form as owner, so RaiseReload runs only after the adjustment
    /// screen closes and the summary then shows the new stock.
    /// </summary>
    private void OnStockAdjustment(StockAdjustmentPrefill request)
    {
        BeginInvoke(new Action(() =>
        {
            using Transactions.StockAdjustBlazorForm form =
                Program.Services.GetRequiredService<
                    Transactions.StockAdjustBlazorForm>();
            form.StartFor(request);
            form.ShowDialog(this);
            _bridge.RaiseReload();
        }));
    }

    private void OnNavigate(string key)
    {
        if (key.Equals("stockcount-opening", StringComparison.OrdinalIgnoreCase))
        {
            BeginInvoke(new Action(() =>
            {
                using Transactions.StockCountBlazorForm form =
                    Program.Services.GetRequiredService<
                        Transactions.StockCountBlazorForm>();
                form.StartOpeningStock();
                form.ShowDialog(this);
                _bridge.RaiseReload();
            }));
            return;
        }
        if (key.Equals("itemmaster", StringComparison.OrdinalIgnoreCase))
        {
            BeginInvoke(new Action(() =>
            {
                using Masters.ItemMasterBlazorForm form =
                    Program.Services.GetRequiredService<
                        Masters.ItemMasterBlazorForm>();
                // Opens the item master at the bridge's initial record id, or at 0 when the bridge
                // has none.
                form.StartAt(_bridge.InitialRecordId ?? 0);
                form.EnableModalEscapeClose();
                form.ShowDialog(this);
                _bridge.RaiseReload();
            }));
            return;
        }
        // Unlike the other branches, closing the purchase plan does not reload the view.
        if (key.Equals("orderlist", StringComparison.OrdinalIgnoreCase))
        {
            BeginInvoke(new Action(() =>
            {
                using PurchasePlanBlazorForm form =
                    Program.Services.GetRequiredService<PurchasePlanBlazorForm>();
                form.ShowDialog(this);
            }));
            return;
        }
        if (key.Equals("expiry", StringComparison.OrdinalIgnoreCase))
        {
            BeginInvoke(new Action(() =>
            {
                using ExpiryReportBlazorForm form =
                    Program.Services.GetRequiredService<ExpiryReportBlazorForm>();
                form.ShowDialog(this);
                _bridge.RaiseReload();
            }));
            return;
        }
        // Any remaining key must start with "stock-ledger:". Unlike the keys above, this match is
        // case-sensitive, and other keys are ignored.
        if (!key.StartsWith("stock-ledger:", StringComparison.Ordinal))
        {
            return;
        }
        // The prefix is 13 characters long, so "stock-ledger:A100" gives the item code "A100".
        string code = key[13..];
        BeginInvoke(new Action(() =>
        {
            using StockLedgerBlazorForm form =
                Program.Services.GetRequiredService<StockLedgerBlazorForm>();
            // SelectItem must come before ShowDialog, which blocks until the ledger closes.
            form.SelectItem(code);
            form.ShowDialog(this);
        }));
    }

    private void OnExport(SalesExportRequest req)
    {
        Ui(() =>
        {
            // Only the exact filter "stock-summary-low" limits the export to low-stock rows; the
            // request text is passed on unchanged.
            bool lowOnly = req.Filter == "stock-summary-low";
            ExcelReport.Export(this, ReportSheets.StockSummaryFile(),
                report => ReportSheets.StockSummary(report, req.Text, lowOnly));
        });
    }

    // The Blazor bridge may raise its callbacks from the WebView thread.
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
