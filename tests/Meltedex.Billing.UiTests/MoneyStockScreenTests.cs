/*
 * Renders the money and stock screens from the firm's container, each with a new BlazorHostBridge,
 * and drives them as a user would. The tests retire items, record found serial pieces in a stock
 * adjust, scan phones in, pay an expense by UPI, and filter and close the stock ledger's item
 * list. Each test checks the result either in the markup or in the books, through a service or a
 * db context.
 */
using Bunit;
using Meltedex.Billing.Core;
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
        // The cash sale leaves the stock summary with a row to tick; the final assertion shows it
        // was the only one.
        ShellTests.SaveCashSale(books, 100m);

        using var ui = ShellTests.Ui(books);
        var page = ui.Render<StockSummary>(p => p.Add(s => s.Host, new BlazorHostBridge()));
        // The item is ticked, retired from the selection bar and then confirmed in the dialog.
        page.Find("tbody tr .pick input").Change(true);
        page.FindAll(".selbar button").Single(b => b.TextContent.Contains("Retire")).Click();
        page.Find(".dlg .go").Click();

        Assert.Contains("1 item(s) retired", page.Find(".notify").TextContent);
        Assert.Empty(page.FindAll("tbody tr"));
    }

    [Fact]
    public async Task A_piece_found_in_stock_adjust_is_saved_only_against_the_item_picked_last()
    {
        using var books = new TestBooks();
        var master = books.Get<MasterDataService>();
        // Both phones are serial-tracked, so found stock is entered as numbered pieces.
        var phones = new[] { "Phone A", "Phone B" }.Select(name => new Item { ItemCode = name.Replace(" ", ""), ItemName = name, SaleRate = 12000, PurchaseRate = 9000,
            SerialTracking = SerialTracking.Serial, PrimaryUnitId = master.Units().First(u => u.Symbol == "PCS").Id,
            TaxSlabId = master.TaxSlabs().First(t => t.Name == "GST 18%").Id }).ToList();
        Assert.All(phones, phone => Assert.True(master.SaveItem(phone).Success));

        using var ui = ShellTests.Ui(books);
        var page = ui.Render<StockAdjust>(p => p.Add(s => s.Host, new BlazorHostBridge()));
        foreach (var (phone, number) in phones.Zip(new[] { "SN100001", "SN100002" }))
        {
            page.Find("#itemSearch").Input(phone.ItemName);
            // Suggestions react to MouseDown rather than Click.
            page.FindAll(".sugg .sg").Single(s => s.TextContent.Contains(phone.ItemName)).MouseDown();
            page.Find("#stockFoundPieces").Click();
            var panel = page.FindComponent<SerialPanel>();
            // Scanned is called on the component itself, so it runs through InvokeAsync on the
            // renderer's dispatcher.
            await panel.InvokeAsync(() => panel.Instance.Scanned(number));
            page.Find("#serialDone").Click();
        }
        // A chip is clicked before saving. The assertion then shows that only Phone B's piece,
        // SN100002, was saved to stock.
        page.FindAll(".rchip")[0].Click();
        page.FindAll(".keys button").Single(b => b.TextContent.Contains("Save")).Click();

        Assert.Equal("SN100002", Assert.Single(books.Get<SerialService>().InStock(phones[1].Id)).Number);
    }

    [Fact]
    public async Task A_phone_scanned_in_after_an_earlier_one_is_removed_still_takes_its_imei_2()
    {
        using var books = new TestBooks();
        using var ui = ShellTests.Ui(books);
        var pieces = new List<SerialPieceInput>();
        // The panel is rendered on its own in Inward mode and fills the list it is handed.
        var panel = ui.Render<SerialPanel>(p => p.Add(s => s.Mode, SerialPanel.SerialPanelMode.Inward).Add(s => s.Pieces, pieces));
        // The three scans make two phones: 809 with 817 as its second number, and 825 still
        // waiting for its second one.
        foreach (var imei in new[] { "356938035643809", "356938035643817", "356938035643825" })
            await panel.InvokeAsync(() => panel.Instance.Scanned(imei));
        // The newest phone is drawn first, so the first phone's row is the last one.
        panel.FindAll("#serialList .snp-act")[^1].Click();
        // With the first phone removed, this scan becomes 825's second number rather than starting
        // a new phone.
        await panel.InvokeAsync(() => panel.Instance.Scanned("356938035643833"));

        Assert.Equal(("356938035643825", "356938035643833"), (Assert.Single(pieces).Number, pieces[0].Number2));
    }

    [Fact]
    public void An_expense_paid_by_UPI_keeps_UPI_Collection_as_its_account_when_a_common_type_is_picked_after()
    {
        using var books = new TestBooks();
        using var ui = ShellTests.Ui(books);
        var page = ui.Render<UI.Blazor.ExpenseEntry>(p => p.Add(e => e.Host, new BlazorHostBridge()));
        // UPI is chosen before the type is picked, and the assertion shows that picking the type
        // afterwards keeps UPI Collection as the account.
        page.Find("#expenseMode-upi").Click();
        page.Find("#expenseType").Click();
        page.FindAll(".sugg .sg").First(s => s.TextContent.Contains("common type")).MouseDown();
        page.Find("#expenseAmount").Input("500");
        page.Find("#expenseSave").Click();

        using var db = books.Db();
        var expense = db.ExpenseEntries.Single();
        Assert.Equal(("UPI Collection · यूपीआई", PaymentMode.Upi),
            (db.Ledgers.Single(l => l.Id == expense.PaidFromLedgerId).Name, expense.PaymentMode));
    }

    [Fact]
    public void This_year_in_the_stock_ledger_runs_from_the_firms_financial_year_start()
    {
        // The books start a year back, so a purchase can fall on the day before the current year
        // begins.
        using var books = new TestBooks(firstYearAgo: 1);
        var rice = ScreenSlipTests.SaveItem(books, "Rice", 60m, "GST 5%", batches: true);
        var master = books.Get<MasterDataService>();
        var supplier = new Party { Name = "Agro Traders", PartyType = PartyType.Supplier, StateCode = "27" };
        Assert.True(master.SaveParty(supplier).Success);
        // One purchase is dated the day before the year start and one on the start itself, so
        // "This year" keeps 1 of the 2.
        var dates = new[] { books.Year.StartDate.AddDays(-1), books.Year.StartDate };
        foreach (var (date, n) in dates.Select((d, n) => (d, n)))
            Assert.True(books.Get<InvoiceService>().CreatePurchaseInvoice(new PurchaseInvoiceRequest { PartyId = supplier.Id,
                InvoiceDate = date, SupplierInvoiceNumber = $"AT-{n}",
                Lines = [new() { ItemId = rice, Quantity = 10, Rate = 50, BatchNumber = $"B{n}", BatchExpiry = DateTime.Today.AddYears(2) }] }).Success);

        using var ui = ShellTests.Ui(books);
        var page = ui.Render<StockLedger>(p => p.Add(s => s.Host, new BlazorHostBridge()));
        // The field is focused before typing so that the suggestion list opens.
        page.Find("#itemSel").Focus();
        page.Find("#itemSel").Input("Rice");
        page.Find(".sugg .sg").MouseDown();
        page.FindAll(".seg button").Single(b => b.TextContent == "This year").Click();

        Assert.Contains("showing 1 of 2 movements", page.Find(".summary").TextContent);
        Assert.Equal(dates[1].ToString("dd-MM-yyyy"), page.Find("tbody tr td").TextContent);
    }

    [Fact]
    public void Escape_in_the_stock_ledger_item_list_closes_the_list_and_leaves_the_screen_open()
    {
        using var books = new TestBooks();
        ScreenSlipTests.SaveItem(books, "Rice", 60m, "GST 5%");

        using var ui = ShellTests.Ui(books);
        var host = new BlazorHostBridge();
        var asked = new List<string>();
        // Every navigation the screen asks for is recorded; the list staying empty shows that
        // Escape did not leave the screen.
        host.NavigateRequested += asked.Add;
        var page = ui.Render<StockLedger>(p => p.Add(s => s.Host, host));
        page.Find("#itemSel").Focus();
        page.Find("#itemSel").Input("Rice");
        page.Find("#itemSel").KeyDown("Escape");

        Assert.Empty(page.FindAll(".sugg"));
        Assert.Empty(asked);
    }
}
