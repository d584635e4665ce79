/*
 * Renders the reports and masters pages from the test firm's container, each with the
 * BlazorHostBridge its window would hand it. Every test seeds books through the services, renders
 * one page and works it through clicks and key presses. Where a page asks its window to act, the
 * test plays the window by handling the bridge's events or delegates. These cover money entry,
 * opening a record, printing, export and the result-returning export. Reload behaviour is checked
 * by changing the books outside the page and calling RaiseReload, as the window would. Assertions
 * read the page markup and the books afterwards.
 */
using Bunit;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;

namespace Meltedex.Billing.Tests;

/// <summary>
/// The reports and masters screens as their windows host them: each component from the firm's
/// container with the bridge its window hands it, driven as a user drives it.
/// </summary>
[Collection("LicenseRuntime")]
public class ReportsMastersScreenTests
{
    /// <summary>
    /// One credit bill is left outstanding and then received through the page's Receive button,
    /// with the window's part played in the handler.
    /// </summary>
    [Fact]
    public void Money_received_from_an_outstanding_bills_receive_button_takes_the_bill_off_the_list()
    {
        using var books = new TestBooks();
        var master = books.Get<MasterDataService>();
        // State code 27 on the party is the same one the other tests use, keeping the sale within
        // the state.
        var asha = new Party { Name = "Asha Stores", PartyType = PartyType.Customer, StateCode = "27" };
        Assert.True(master.SaveParty(asha).Success);
        var soap = new Item { ItemCode = "SOAP", ItemName = "Soap", SaleRate = 100, PurchaseRate = 70, OpeningStockQty = 5,
            PrimaryUnitId = master.Units().First(u => u.Symbol == "PCS").Id, TaxSlabId = master.TaxSlabs().First(t => t.Name == "GST 18%").Id };
        Assert.True(master.SaveItem(soap).Success);
        var sale = books.Get<InvoiceService>().CreateSalesInvoice(new SalesInvoiceRequest { PartyId = asha.Id, IsCredit = true,
            Lines = { new InvoiceLineInput { ItemId = soap.Id, Quantity = 1, Rate = 100 } } });
        Assert.True(sale.Success, sale.Error);

        using var ui = ShellTests.Ui(books);
        // As OutstandingBlazorForm does: Money In saves against the bill, then the screen is told to reload.
        var host = new BlazorHostBridge();
        // The prefill carries the ledger, the invoice and a suggested amount; the receipt is saved
        // for that full amount against that invoice.
        host.MoneyEntryRequested += (_, prefill) =>
        {
            Assert.True(books.Get<VoucherService>().CreateReceipt(new ReceiptVoucher { VoucherDate = DateTime.Today,
                AgainstLedgerId = prefill.LedgerId, Amount = prefill.SuggestedAmount!.Value, PaymentMode = PaymentMode.Cash,
                BankCashLedgerId = master.Ledgers().First(l => l.Name == "Cash").Id }, prefill.InvoiceId).Success);
            // The page learns of the saved receipt only through this reload signal, since the test
            // changes the books behind its back.
            host.RaiseReload();
        };
        var page = ui.Render<Outstanding>(p => p.Add(c => c.Host, host));
        Assert.Contains(sale.Value!.InvoiceNumber, page.Markup);
        // Single requires exactly one Receive button in the table body, which holds for the one
        // outstanding bill.
        page.FindAll("tbody button").Single(b => b.TextContent.Contains("Receive")).Click();

        // The page re-renders after the reload, so the check is retried until the invoice number
        // is gone from the markup.
        page.WaitForAssertion(() => Assert.DoesNotContain(sale.Value!.InvoiceNumber, page.Markup));
    }
    [Fact]
    public void A_purchase_saved_from_what_to_order_takes_the_item_off_the_list_when_its_window_reloads_it()
    {
        using var books = new TestBooks();
        var master = books.Get<MasterDataService>();
        var supplier = new Party { Name = "Agro Traders", PartyType = PartyType.Supplier, StateCode = "27" };
        Assert.True(master.SaveParty(supplier).Success);
        // Opening stock 2 against a reorder level of 10 puts Rice on the what-to-order list when
        // the page first loads.
        var rice = new Item { ItemCode = "RICE", ItemName = "Rice", SaleRate = 60, PurchaseRate = 50, OpeningStockQty = 2, ReorderLevel = 10,
            PrimaryUnitId = master.Units().First(u => u.Symbol == "PCS").Id, TaxSlabId = master.TaxSlabs().First(t => t.Name == "GST 5%").Id };
        Assert.True(master.SaveItem(rice).Success);

        using var ui = ShellTests.Ui(books);
        var host = new BlazorHostBridge();
        var page = ui.Render<PurchasePlan>(p => p.Add(c => c.Host, host));
        Assert.Contains("Rice", page.Markup);

        // As PurchasePlanBlazorForm does: the bulk purchase window saves the bill, then the queue is told to reload.
        Assert.True(books.Get<InvoiceService>().CreatePurchaseInvoice(new PurchaseInvoiceRequest { PartyId = supplier.Id,
            SupplierInvoiceNumber = "AT-1", Lines = { new InvoiceLineInput { ItemId = rice.Id, Quantity = 20, Rate = 50 } } }).Success);
        // The purchase of 20 is saved outside the page, which only sees it once told to reload.
        host.RaiseReload();

        // Rice must disappear, so the reloaded list is built from the stock after the purchase.
        page.WaitForAssertion(() => Assert.DoesNotContain("Rice", page.Markup));
    }

    [Fact]
    public void The_cash_book_opens_on_cash_with_the_cash_sale_and_the_money_in_hand()
    {
        using var books = new TestBooks();
        var sale = ShellTests.SaveCashSale(books, 1000m);

        using var ui = ShellTests.Ui(books);
        // As AccountStatementBlazorForm.UseCashBookMode does for the sidebar's Cash Book.
        var host = new BlazorHostBridge();
        // Cash-book mode is set on the bridge before the page is rendered, so the page starts on
        // the Cash ledger.
        host.StartCashBook();
        var page = ui.Render<Accounts>(p => p.Add(c => c.Host, host));

        Assert.Equal("Cash", page.Find(".accname").TextContent);
        Assert.Contains(sale.InvoiceNumber, page.Find(".acctbl").TextContent);
        // The summary line is matched as the full formatted text with the rupee sign and grouping
        // comma.
        Assert.Contains("₹1,180 in hand", page.Find(".accsum").TextContent);
    }

    [Fact]
    public void A_sale_picked_in_the_day_book_is_handed_to_its_window_to_open_print_and_export()
    {
        using var books = new TestBooks();
        var sale = ShellTests.SaveCashSale(books, 1000m);

        using var ui = ShellTests.Ui(books);
        var host = new BlazorHostBridge();
        (string Key, DocumentTarget Target)? opened = null;
        int? printed = null;
        SalesExportRequest? exported = null;
        // Each handler captures its argument so the assertions below can check what the page
        // handed the window.
        host.OpenRecordRequested += (key, target) => opened = (key, target);
        host.PrintA4Requested += id => printed = id;
        host.ExportRequested += request => exported = request;
        var page = ui.Render<DayBook>(p => p.Add(d => d.Host, host));
        // The select is changed to the enum member's name, the same text Enum.Parse reads back
        // from the export request below.
        page.Find("#dayBookKind").Change(nameof(DayBookFilter.Sales));
        // Rows may appear only after the filter re-render, so finding and clicking the sale's row
        // is retried until exactly one row matches.
        page.WaitForAssertion(() => page.FindAll(".dbrow").Single(r => r.TextContent.Contains(sale.InvoiceNumber)).Click());
        page.Find("#dayBookOpen").Click();
        page.Find("#dayBookPrint").Click();
        page.Find("#dayBookExcel").Click();

        // What DayBookBlazorForm does with each: MainForm's DrillDown opens the sales list on the
        // bill, PrintA4 reads the sale by the id, and the export reads the filter back.
        Assert.Equal(("sales", DocumentKind.SalesInvoice, sale.Id), (opened!.Value.Key, opened.Value.Target.Kind, opened.Value.Target.Id));
        // The printed id is resolved through InvoiceService and must give back the same invoice
        // number.
        Assert.Equal(sale.InvoiceNumber, books.Get<InvoiceService>().GetSalesInvoice(printed!.Value)?.InvoiceNumber);
        // The export carries today as both ends of its range and the Sales filter as text.
        Assert.Equal((DateTime.Today, DateTime.Today, DayBookFilter.Sales),
            (exported!.From, exported.To, Enum.Parse<DayBookFilter>(exported.Filter)));
    }

    [Fact]
    public void The_trial_balance_collapses_and_expands_a_group_from_the_keys_and_exports_as_on_its_date()
    {
        using var books = new TestBooks();
        ShellTests.SaveCashSale(books, 1000m);

        using var ui = ShellTests.Ui(books);
        var host = new BlazorHostBridge();
        SalesExportRequest? exported = null;
        host.ExportRequested += request => exported = request;
        var page = ui.Render<TrialBalance>(p => p.Add(t => t.Host, host));
        // The number of group rows is taken before collapsing and used as the baseline for the row
        // counts below.
        var groups = page.FindAll("tr.grp").Count;
        // The grand total row must show the balanced mark once the cash sale is in.
        Assert.Contains("✓ Balanced", page.Find(".grand").TextContent);

        page.FindAll(".filters button").Single(b => b.TextContent == "Collapse all").Click();
        // With everything collapsed, the only body rows left are the group rows.
        Assert.Equal(groups, page.FindAll("tbody tr").Count);
        page.Find(".tbapp").KeyDown("ArrowRight");
        var opened = page.FindAll("tbody tr").Count - groups;
        // ArrowRight on the table expands a group, so more body rows than groups must now show.
        Assert.True(opened > 0);
        page.Find(".tbapp").KeyDown("ArrowDown");
        page.Find(".tbapp").KeyDown("ArrowLeft");
        page.Find(".tbapp").KeyDown("ArrowLeft");
        // After ArrowDown and two ArrowLefts the table must be back to group rows only, equal to
        // the baseline count.
        Assert.Equal(groups, page.FindAll("tbody tr").Count);
        page.Find("#trialBalanceExcel").Click();

        // The export request's To date is the trial balance's as-on date, today by default.
        Assert.Equal(DateTime.Today, exported!.To);
    }

    [Fact]
    public void Filing_last_months_GST_through_the_wizard_makes_that_months_package_and_locks_the_books_to_its_end()
    {
        using var books = new TestBooks(firstYearAgo: 1);
        var master = books.Get<MasterDataService>();
        var sharma = new Party { Name = "Sharma Stationers", PartyType = PartyType.Customer, StateCode = "27", Gstin = "27AADCS0472N1Z2" };
        Assert.True(master.SaveParty(sharma).Success);
        var pen = new Item { ItemCode = "PEN", ItemName = "Pen", SaleRate = 100, PurchaseRate = 70, OpeningStockQty = 5, HsnCode = "9608",
            PrimaryUnitId = master.Units().First(u => u.Symbol == "PCS").Id, TaxSlabId = master.TaxSlabs().First(t => t.Name == "GST 18%").Id };
        Assert.True(master.SaveItem(pen).Success);
        // Midnight on the first of last month: the first of this month moved back one month. The
        // month's end below is that first plus one month minus one day, the last day of last month
        // whatever its length.
        var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
        // The credit sale is dated the tenth of that month, inside the period the wizard files.
        Assert.True(books.Get<InvoiceService>().CreateSalesInvoice(new SalesInvoiceRequest { PartyId = sharma.Id, IsCredit = true,
            InvoiceDate = month.AddDays(9), Lines = { new InvoiceLineInput { ItemId = pen.Id, Quantity = 2, Rate = 100 } } }).Success);

        using var ui = ShellTests.Ui(books);
        // FileGstBlazorForm saves the package into Documents and answers whether it did; here it is taken as saved.
        var host = new BlazorHostBridge();
        SalesExportRequest? package = null;
        // The export delegate records the package request and answers true, so the wizard goes on
        // as if the file were saved.
        host.ExportWithResult = request => { package = request; return true; };
        var page = ui.Render<FileGstWizard>(p => p.Add(c => c.Host, host));
        // The wizard is walked with its primary key; after the first press the checks must report
        // all clear.
        page.Find(".keys .primary").Click();
        Assert.Contains("All clear", page.Markup);
        page.Find(".keys .primary").Click();
        // The filing-files button asks for the package; the next press moves on to the
        // acknowledgement step.
        page.Find("#gstFilingFiles").Click();
        page.Find(".keys .primary").Click();
        // The acknowledgement box is ticked before the last primary press, which files and locks.
        page.Find(".ackrow input").Change(true);
        page.Find(".keys .primary").Click();

        // The package request is tagged gst-filing-package and spans last month from its first to
        // its last day.
        Assert.Equal(("gst-filing-package", month, month.AddMonths(1).AddDays(-1)), (package!.Filter, package.From, package.To));
        // The company's books are locked up to the last day of the filed month, read back from
        // CompanyService.
        Assert.Equal(month.AddMonths(1).AddDays(-1), books.Get<CompanyService>().GetCurrentCompany()!.BooksLockedUpto);
        Assert.Contains("is locked", page.Markup);
    }
}
