/*
 * Works three screens the way a new user would. A detailed sale is filled and saved once, then its
 * totals are read back. The expiry report asks its host for a stock adjustment; the test performs
 * that adjustment itself and raises a reload. The Reports hub's Download all is answered by a
 * handler that writes the month-end workbook through reflection, and the test checks its sheet
 * names. SaveItem seeds the items these tests share.
 */
using System.Linq.Expressions;
using Bunit;
using ClosedXML.Excel;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Forms.Reports;

namespace Meltedex.Billing.Tests;

/// <summary>
/// Screens tried as a new user would, rendered from the firm's container with the bridge their
/// window hands them: the sale saved on its first Save, the expiry report after a write-off, and
/// the Reports hub's month-end pack.
/// </summary>
[Collection("LicenseRuntime")]
public class ScreenSlipTests
{
    /// <summary>
    /// Builds a tax-exclusive item whose code is the upper-cased name and whose purchase rate is
    /// 80% of the sale rate. Opening stock is 10, or 0 when batches are tracked, so batch stock
    /// comes only from adjustments. The slab name must match a seeded slab exactly, or First
    /// throws. The Id returned is read off the object passed in, after SaveItem.
    /// </summary>
    internal static int SaveItem(TestBooks books, string name, decimal rate, string slab, bool batches = false)
    {
        var master = books.Get<MasterDataService>();
        var item = new Item
        {
            ItemCode = name.ToUpperInvariant(), ItemName = name, SaleRate = rate, PurchaseRate = rate * 0.8m, OpeningStockQty = batches ? 0 : 10,
            SalePriceTaxMode = SalePriceTaxMode.Exclusive, TrackBatches = batches,
            PrimaryUnitId = master.Units().First(u => u.Symbol == "PCS").Id,
            TaxSlabId = master.TaxSlabs().First(t => t.Name == slab).Id,
        };
        Assert.True(master.SaveItem(item).Success);
        return item.Id;
    }

    /// <summary>
    /// Rice is 4 × 400 = 1600 plus 80 at 5%, and Fan is 1 × 1500 plus 270 at 18%. That gives 3450,
    /// with the 350 of tax split 175 CGST and 175 SGST.
    /// </summary>
    [Fact]
    public void A_new_sale_to_a_named_customer_saves_on_the_first_save()
    {
        using var books = new TestBooks();
        SaveItem(books, "Rice", 400m, "GST 5%");
        SaveItem(books, "Fan", 1500m, "GST 18%");
        Assert.True(books.Get<MasterDataService>().SaveParty(new Party
            { Name = "Ramesh Kirana", PartyType = PartyType.Customer, StateCode = "27", IsActive = true }).Success);

        using var ui = ShellTests.Ui(books);
        var page = ui.Render<DetailedSale>(p => p.Add(s => s.Host, new BlazorHostBridge()));

        page.Find("#dsParty").Input("Ramesh");
        page.Find(".sugg .sg").MouseDown();
        page.Find("#itemSearch").Input("Rice");
        page.Find("#detailItemSuggestion-0").MouseDown();
        // Only the first line's quantity is typed. The Fan line keeps the quantity it is added
        // with.
        page.Find("#saleQty-0").Input("4");
        page.Find("#itemSearch").Input("Fan");
        page.Find("#detailItemSuggestion-0").MouseDown();
        page.Find("#saleSave").Click();

        using var db = books.Db();
        // Assert.Single checks that the first Save made exactly one invoice.
        var sale = Assert.Single(db.SalesInvoices);
        Assert.Equal((3450m, 175m, 175m), (sale.GrandTotal, sale.TotalCgst, sale.TotalSgst));
    }

    [Fact]
    public void A_written_off_batch_leaves_the_expiry_report_when_its_window_reloads_it()
    {
        using var books = new TestBooks();
        var syrup = SaveItem(books, "Syrup", 90m, "GST 12%", batches: true);
        var stock = books.Get<StockService>();
        // Adds 5 of batch OLD1 dated five days ago, so it shows on the expiry report as expired.
        Assert.True(stock.AdjustBatch(syrup, null, 5, "Found on shelf", "OLD1", DateTime.Today.AddDays(-5), 90m, 50m).Success);

        using var ui = ShellTests.Ui(books);
        var host = new BlazorHostBridge();
        StockAdjustmentPrefill? asked = null;
        // Captures the prefill the report hands its host. That gives the item, batch and reason
        // the write-off below needs.
        host.StockAdjustmentRequested += r => asked = r;
        var page = ui.Render<ExpiryReport>(p => p.Add(r => r.Host, host));

        // The tb button on the OLD1 row raises StockAdjustmentRequested.
        page.FindAll("tbody tr").Single(r => r.TextContent.Contains("OLD1")).QuerySelector("button.tb")!.Click();
        // The adjustment window writes the batch off, then the expiry window asks for a reload.
        Assert.True(stock.AdjustBatch(asked!.ItemId, asked.BatchId, -5, "Expired", reversalReason: asked.Reason).Success);
        // RaiseReload stands for the expiry window telling the page to reload. WaitForAssertion
        // then retries until the row is gone.
        host.RaiseReload();

        page.WaitForAssertion(() => Assert.DoesNotContain("OLD1", page.Markup));
    }

    /// <summary>
    /// What the Reports window does with the hub's Download all: the shown rows with the banks,
    /// their pack written into one workbook, saved where its save dialog would put it.
    /// </summary>
    private static void SavePack(TestBooks books, ReportsBridge host, DateTime from, DateTime to, string path)
    {
        // Both types are reached by name through reflection. A rename breaks only at run time,
        // through the null-forgiving operators.
        var catalog = typeof(Program).Assembly.GetType("Meltedex.Billing.UI.Forms.Reports.ReportCatalog")!;
        var excel = typeof(Program).Assembly.GetType("Meltedex.Billing.UI.Common.ExcelReport")!;
        // Shown picks the catalogue rows for the menu keys, the company's GST scheme and the bank
        // entries.
        var shown = catalog.GetMethod("Shown")!.Invoke(null, [host.Menu.Select(m => m.Key),
            books.Get<AppSession>().CurrentCompany?.GstScheme, catalog.GetMethod("BankEntries")!.Invoke(null, null)]);
        var writePack = catalog.GetMethod("WritePack")!;
        var report = Expression.Parameter(excel);
        // Builds an Action of ExcelReport that calls WritePack with the shown rows and the date
        // range. The constant takes WritePack's second parameter type so the call binds. The
        // expression route is used because ExcelReport is reached only by reflection here.
        var build = Expression.Lambda(typeof(Action<>).MakeGenericType(excel), Expression.Call(writePack, report,
            Expression.Constant(shown, writePack.GetParameters()[1].ParameterType), Expression.Constant(from), Expression.Constant(to)), report);
        // SaveTo runs that action to write the workbook to path.
        excel.GetMethod("SaveTo")!.Invoke(null, [path, build.Compile(), null]);
    }

    [Fact]
    public void Download_all_writes_this_months_pack_with_a_sheet_per_month_end_report()
    {
        using var books = new TestBooks();
        var before = Program.Services;
        // The pack code reads Program.Services, so it is pointed at these books. The finally block
        // restores the previous provider even if an assert fails.
        Program.UseServices(books.Services);
        try
        {
            using var ui = ShellTests.Ui(books);
            var keys = "saleslist returnlist outstanding purchaselist purchasereturnlist orderlist stocksummary stockledger "
                + "expiry daybook cashbook accounts pnl trialbalance balancesheet gstsummary gstr2b itcreversal audit";
            // Each menu row uses its key for both fields.
            var host = new ReportsBridge { Menu = keys.Split(' ').Select(k => new ReportsMenuRow(k, k)).ToList() };
            var pack = Path.Combine(books.Folder, "pack.xlsx");
            // The handler writes the file synchronously, so the workbook exists once the click
            // returns.
            host.PackRequested += (from, to) => SavePack(books, host, from, to, pack);
            var page = ui.Render<ReportsHub>(p => p.Add(h => h.Host, host));

            page.Find("#repPackButton").Click();

            using var workbook = new XLWorkbook(pack);
            // Order list, expiry, expenses due, balance sheet and audit log stay out.
            Assert.Equal(new[] { "Sales List", "Sales Returns", "Receivables", "Purchase List", "Purchase Returns", "Payables",
                "Stock Summary", "Day Book", "Cash Book", "Profit & Loss", "Trial Balance", "GST Summary" },
                workbook.Worksheets.Select(w => w.Name));
        }
        finally { typeof(Program).GetProperty(nameof(Program.Services))!.SetValue(null, before); }
    }
}
