using Bunit;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;

namespace Meltedex.Billing.Tests;

/// <summary>
/// The money and stock screens tried as a new shop user would, rendered from the firm's container
/// with the bridge their windows hand them.
/// </summary>
[Collection("LicenseRuntime")]
public class MoneyStockScreenTests
{
    [Fact]
    public void Retiring_a_ticked_item_in_the_stock_summary_says_so_and_drops_its_row()
    {
        using var books = new TestBooks();
        ShellTests.SaveCashSale(books, 100m);

        using var ui = ShellTests.Ui(books);
        var page = ui.Render<StockSummary>(p => p.Add(s => s.Host, new BlazorHostBridge()));
        page.Find("tbody tr .pick input").Change(true);
        page.FindAll(".selbar button").Single(b => b.TextContent.Contains("Retire")).Click();
        page.Find(".dlg .go").Click();

        Assert.Contains("1 item(s) retired", page.Find(".notify").TextContent);
        Assert.Empty(page.FindAll("tbody tr"));
    }
}
