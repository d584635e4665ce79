using Bunit;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using System.Reflection;
using Meltedex.Billing.UI;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Forms;
using Microsoft.Extensions.DependencyInjection;

namespace Meltedex.Billing.Tests;

/// <summary>
/// The shell's screens as components, rendered from the firm's container the way the desktop
/// host hands it to its web view. The window types load from the desktop pack; none is created.
/// </summary>
[Collection("LicenseRuntime")]
public class ShellTests
{
    /// <summary>The forms Program registers in the firm's container.</summary>
    internal static void RegisterForms(IServiceCollection services) =>
        typeof(Program).GetMethod("RegisterForms", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { services });

    /// <summary>A renderer whose components take their services from the firm's container, as a window's web view does.</summary>
    internal static BunitContext Ui(TestBooks books)
    {
        var ui = new BunitContext();
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        ui.Services.AddFallbackServiceProvider(books.Services);
        return ui;
    }

    [Fact]
    public void Every_drill_key_opens_a_form_the_container_can_make()
    {
        var forms = new ServiceCollection();
        RegisterForms(forms);
        var keys = ("sales purchases outstanding pnl stock stockcount orderlist gstsummary filegst gstr2b tools "
            + "preferences migration plans transactionmessages whatsapp whatsappoutbox counter purchase newsale "
            + "itemsmaster bulkitems entrylists bulkpurchase parties bulkparties cashbook daybook reports expiry "
            + "expenses salesreturn returnlist moneyin moneyout vouchers salesorder pendingorders purchaseorder "
            + "pendingpos purchaseorderlist purchasereturn purchasereturnlist stockledger stockadjust production "
            + "accounts partyaccount trialbalance balancesheet itcreversal journal ledgers company users "
            + "permissions audit support home").Split(' ');
        var unregistered = keys.Where(k => MainForm.DrillDownTargetType(k) is not { } t
            || !forms.Any(d => d.ServiceType == t)).ToList();
        Assert.Empty(unregistered);
    }

    [Fact]
    public void The_dashboard_shows_the_cash_sale_saved_today_and_a_tile_asks_the_host_for_its_screen()
    {
        using var books = new TestBooks();
        SaveCashSale(books, 1000m);

        using var ui = ShellTests.Ui(books);
        var host = new BlazorHostBridge();
        var asked = new List<string>();
        host.NavigateRequested += asked.Add;
        var page = ui.Render<HomeDashboard>(p => p.Add(d => d.Host, host));

        Assert.Contains("₹1,180", page.Markup);
        page.Find("[data-nav='sales']").Click();
        Assert.Equal(new[] { "sales" }, asked);
    }

    /// <summary>A cash bill of one taxable item to the walk-in customer, saved as the counter saves it.</summary>
    internal static SalesInvoice SaveCashSale(TestBooks books, decimal rate)
    {
        var master = books.Get<MasterDataService>();
        var item = new Item
        {
            ItemCode = "SOAP", ItemName = "Soap", SaleRate = rate, PurchaseRate = rate * 0.7m, OpeningStockQty = 5,
            SalePriceTaxMode = SalePriceTaxMode.Exclusive,
            PrimaryUnitId = master.Units().First(u => u.Symbol == "PCS").Id,
            TaxSlabId = master.TaxSlabs().First(t => t.Name == "GST 18%").Id,
        };
        Assert.True(master.SaveItem(item).Success);
        int walkIn;
        using (var db = books.Db()) walkIn = db.Parties.Single(p => p.Name == DbSeeder.WalkInCustomerName).Id;
        var sale = books.Get<InvoiceService>().CreateSalesInvoice(new SalesInvoiceRequest
        {
            PartyId = walkIn, PaymentMode = PaymentMode.Cash,
            Lines = { new InvoiceLineInput { ItemId = item.Id, Quantity = 1, Rate = rate } },
        });
        Assert.True(sale.Success, sale.Error);
        return sale.Value!;
    }
}
