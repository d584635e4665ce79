using Bunit;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;

namespace Meltedex.Billing.Tests;

/// <summary>
/// Screens tried as a new user would, rendered from the firm's container with the bridge their
/// window hands them: the sale saved on its first Save.
/// </summary>
[Collection("LicenseRuntime")]
public class ScreenSlipTests
{
    private static int SaveItem(TestBooks books, string name, decimal rate, string slab, bool batches = false)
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

    [Fact]
    public void A_new_sale_to_a_named_customer_saves_on_the_first_save()
    {
        using var books = new TestBooks();
        SaveItem(books, "Rice", 400m, "GST 5%");
        SaveItem(books, "Fan", 1500m, "GST 18%");
        Assert.True(books.Get<MasterDataService>().SaveParty(new Party
            { Name = "Ramesh Kirana", PartyType = PartyType.Customer, StateCode = "27", IsActive = true }).Success);

        using var ui = new BunitContext();
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        ui.Services.AddFallbackServiceProvider(books.Services);
        var page = ui.Render<DetailedSale>(p => p.Add(s => s.Host, new BlazorHostBridge()));

        page.Find("#dsParty").Input("Ramesh");
        page.Find(".sugg .sg").MouseDown();
        page.Find("#itemSearch").Input("Rice");
        page.Find("#detailItemSuggestion-0").MouseDown();
        page.Find("#saleQty-0").Input("4");
        page.Find("#itemSearch").Input("Fan");
        page.Find("#detailItemSuggestion-0").MouseDown();
        page.Find("#saleSave").Click();

        using var db = books.Db();
        var sale = Assert.Single(db.SalesInvoices);
        Assert.Equal((3450m, 175m, 175m), (sale.GrandTotal, sale.TotalCgst, sale.TotalSgst));
    }

    [Fact]
    public void A_written_off_batch_leaves_the_expiry_report_when_its_window_reloads_it()
    {
        using var books = new TestBooks();
        var syrup = SaveItem(books, "Syrup", 90m, "GST 12%", batches: true);
        var stock = books.Get<StockService>();
        Assert.True(stock.AdjustBatch(syrup, null, 5, "Found on shelf", "OLD1", DateTime.Today.AddDays(-5), 90m, 50m).Success);

        using var ui = new BunitContext();
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        ui.Services.AddFallbackServiceProvider(books.Services);
        var host = new BlazorHostBridge();
        StockAdjustmentPrefill? asked = null;
        host.StockAdjustmentRequested += r => asked = r;
        var page = ui.Render<ExpiryReport>(p => p.Add(r => r.Host, host));

        page.FindAll("tbody tr").Single(r => r.TextContent.Contains("OLD1")).QuerySelector("button.tb")!.Click();
        // The adjustment window writes the batch off, then the expiry window asks for a reload.
        Assert.True(stock.AdjustBatch(asked!.ItemId, asked.BatchId, -5, "Expired", reversalReason: asked.Reason).Success);
        host.RaiseReload();

        page.WaitForAssertion(() => Assert.DoesNotContain("OLD1", page.Markup));
    }
}
