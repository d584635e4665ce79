/*
 * Hosts a web-based stock ledger view in a maximised window and answers the requests it sends
 * through a shared bridge object. The constructor connects the view to the bridge and subscribes
 * to its export and navigation events, and SelectItem tells the view which item to start on. An
 * export request finds the item by its exact code, reads its ledger rows and writes a workbook
 * with header details, totals and one row per movement. A pack-count column is added when the item
 * has a pack size.
 */
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Windows.Forms;
using Meltedex.Billing.Domain;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms.Common;

namespace Meltedex.Billing.UI.Forms.Reports;

public sealed class StockLedgerBlazorForm : Form
{
    private readonly MasterDataService _data;
    private readonly StockService _stock;
    /// <summary>
    /// Passed to the view as its Host parameter, it carries the view's requests out and commands
    /// such as the starting item back in.
    /// </summary>
    private readonly BlazorHostBridge _bridge = new();

    public StockLedgerBlazorForm(
        IServiceProvider services,
        MasterDataService data,
        StockService stock)
    {
        _data = data;
        _stock = stock;
        Text = "Stock Ledger";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        BlazorWebView host = new()
        {
            Dock = DockStyle.Fill,
            HostPage = "wwwroot\\index.html",
            Services = services
        };
        host.RootComponents.Add<StockLedger>(
            "#app",
            new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(host);
        BlazorDialogEscape.Enable(host, this);
        _bridge.ExportRequested += OnExport;
        _bridge.NavigateRequested += OnNavigate;
    }

    /// <summary>
    /// Callers resolve the form, call this, then show it, so the view starts on this item.
    /// </summary>
    public void SelectItem(string itemCode)
        => _bridge.StartStockLedger(itemCode);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Detaching stops the bridge from calling back into a disposed form.
            _bridge.ExportRequested -= OnExport;
            _bridge.NavigateRequested -= OnNavigate;
        }
        base.Dispose(disposing);
    }

    private void OnNavigate(string key)
    {
        // Any other key is ignored, and so is a close request while the form is not shown as a
        // dialog.
        if (key != "close" || !Modal)
        {
            return;
        }
        Ui(() =>
        {
            // Setting Cancel before Close makes the caller's ShowDialog return Cancel.
            DialogResult = DialogResult.Cancel;
            Close();
        });
    }

    private void OnExport(SalesExportRequest req)
    {
        Ui(() =>
        {
            // The search is capped at 2000 active items. Only a non-service item whose code equals
            // the request text, ignoring case, is taken, so a partial match leaves item null.
            Item? item = _data.Items(req.Text, activeOnly: true, take: 2000)
                .FirstOrDefault(i => !i.IsService
                    && i.ItemCode.Equals(req.Text, StringComparison.OrdinalIgnoreCase));
            if (item is null)
            {
                UiKit.Error("Item not found.", "Problem");
                return;
            }
            List<StockLedgerRow> rows = _stock.Ledger(item.Id);
            bool pack = PackUnitService.HasPack(item);
            string unit = item.PrimaryUnit?.Symbol ?? "unit";
            ExcelReport.Export(this, "Stock Ledger - " + item.ItemCode + ".xlsx",
                report =>
                {
                    // The column count is 7 when the pack column is added below and 6 otherwise,
                    // matching the column list. Rack and Pack get null when there is nothing to
                    // show.
                    IXLWorksheet sheet = report.Sheet("Stock Ledger", "Stock Ledger",
                        "Every movement, in " + unit, pack ? 7 : 6,
                        new (string Label, string? Value)[] { ("Item", item.ItemName + "  (" + item.ItemCode + ")"),
                        ("Rack", string.IsNullOrWhiteSpace(item.RackLocation)
                            ? null : item.RackLocation),
                        ("Pack", pack ? $"1 {item.PackName} = {item.UnitsPerPack:0.##} {unit}" : null) });
                    // The last row's running balance is the closing figure; with no movements it
                    // is 0 instead of an index error.
                    decimal closing = rows.Count == 0 ? 0m : rows[^1].Balance;
                    report.Figures(sheet,
                        new ExcelReport.Figure("Total in", rows.Sum(r => r.QtyIn), unit, false, true),
                        new ExcelReport.Figure("Total out", rows.Sum(r => r.QtyOut), unit, false, true),
                        new ExcelReport.Figure("Balance now", closing,
                            pack ? QuantityText(item, closing) : unit, true, true));
                    var columns = new List<ExcelReport.Column>
                    {
                        new("Date", ExcelReport.Kind.Date),
                        new("Type", ExcelReport.Kind.Text, false, 20),
                        new("Reference", ExcelReport.Kind.Text, false, 22),
                        new("In (" + unit + ")", ExcelReport.Kind.Quantity, true),
                        new("Out (" + unit + ")", ExcelReport.Kind.Quantity, true),
                        new("Balance (" + unit + ")", ExcelReport.Kind.Quantity)
                    };
                    if (pack) columns.Add(new("Balance in packs", ExcelReport.Kind.Text, false, 20));
                    report.Table(sheet, columns,
                        rows.Select(row =>
                        {
                            // Zero quantities become null so those cells stay blank; for example,
                            // a row with QtyIn 0 and QtyOut 5 shows only 5 under Out.
                            List<object?> values = new()
                            {
                                row.Date,
                                Labels.Voucher(row.Type),
                                row.Reference,
                                row.QtyIn == 0m ? null : row.QtyIn,
                                row.QtyOut == 0m ? null : row.QtyOut,
                                row.Balance
                            };
                            if (pack) values.Add(QuantityText(item, row.Balance));
                            return values.ToArray();
                        }),
                        "Total");
                });
        });
    }

    /// <summary>
    /// With a pack size the text comes from PackConversionService. Otherwise it is the quantity to
    /// at most two decimals plus the unit symbol, so 12.5 with kg gives "12.5 kg", and with no unit
    /// the trailing space is trimmed to leave "12.5".
    /// </summary>
    private static string QuantityText(Item item, decimal quantity)
        => PackUnitService.HasPack(item)
            ? PackConversionService.StockText(quantity, item.UnitsPerPack,
                item.PackName, item.PrimaryUnit?.Symbol ?? "unit")
            : $"{quantity:0.##} {item.PrimaryUnit?.Symbol}".Trim();

    /// <summary>
    /// Called off the UI thread, the action is queued with BeginInvoke and this returns before it
    /// runs; on the UI thread it runs at once.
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
