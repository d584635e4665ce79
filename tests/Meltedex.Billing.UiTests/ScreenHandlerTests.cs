/*
 * Drives finished screens through bUnit as a user would, then checks what landed in the books or
 * on the page. Each test builds its own TestBooks and seeds it through the services before
 * rendering. The screen is made with ShellTests.Ui, which resolves its services from that
 * container, and gets a new BlazorHostBridge. It is then worked with Focus, Input, Change,
 * MouseDown and Click events. Results are read back from a fresh BillingDbContext, a service, or
 * the rendered markup.
 */
using Bunit;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Microsoft.EntityFrameworkCore;

namespace Meltedex.Billing.Tests;

/// <summary>
/// The clicks, typing and dates of the screens whose markup takes its event attributes from the
/// project's imports: each screen rendered from the firm's container with the bridge its window
/// hands it, and driven as a user drives it.
/// </summary>
[Collection("LicenseRuntime")]
public class ScreenHandlerTests
{
    /// <summary>
    /// The item's rate of 4800 is tax-inclusive, so the bill's grand total is also 4800. The split
    /// parts, 1000 cash and 2000 UPI, total 3000; the test asserts only that these two parts are
    /// stored as typed.
    /// </summary>
    [Fact]
    public void A_counter_bill_paid_cash_1000_and_upi_2000_through_split_saves_two_payment_parts()
    {
        using var books = new TestBooks();
        var master = books.Get<MasterDataService>();
        Assert.True(master.SaveParty(new Party { Name = "Asha Stores", PartyType = PartyType.Customer, StateCode = "27" }).Success);
        Assert.True(master.SaveItem(new Item
        {
            ItemCode = "FAN", ItemName = "Fan", SaleRate = 4800, PurchaseRate = 3000, OpeningStockQty = 5,
            SalePriceTaxMode = SalePriceTaxMode.Inclusive,
            PrimaryUnitId = master.Units().First(u => u.Symbol == "PCS").Id,
            TaxSlabId = master.TaxSlabs().First(t => t.Name == "GST 18%").Id,
        }).Success);

        using var ui = ShellTests.Ui(books);
        var bill = ui.Render<CounterBill>(p => p.Add(c => c.Host, new BlazorHostBridge()));
        // The field is focused before typing, as a user's click into it would. Suggestions are
        // then picked with MouseDown rather than Click.
        bill.Find("#counterParty").Focus();
        bill.Find("#counterParty").Input("Asha");
        // Single throws unless exactly one suggestion row names Asha Stores, so a duplicate party
        // or an empty list fails here.
        bill.FindAll(".sugg .sg").Single(s => s.TextContent.Contains("Asha Stores")).MouseDown();
        bill.Find("#itemSearch").Focus();
        bill.Find("#itemSearch").Input("Fan");
        // The suffix -0 picks the first suggestion the item search shows for "Fan".
        bill.Find("#counterItemSuggestion-0").MouseDown();

        // Opens the split-payment panel. Its cash and UPI fields are filled next, and its apply
        // button is pressed before the bill is saved.
        bill.Find("#counterSplitPayment").Click();
        bill.Find("#splitCash").Input("1000");
        bill.Find("#splitUpi").Input("2000");
        bill.Find(".splitpay .apply").Click();
        bill.Find("#counterSave").Click();

        using var db = books.Db();
        // Single means exactly one invoice was saved. Include loads the payment parts with it.
        var sale = db.SalesInvoices.Include(i => i.PaymentParts).Single();
        Assert.Equal(4800m, sale.GrandTotal);
        // The parts are sorted by mode so their storage order does not matter. The expected list
        // puts Cash first, so this relies on Cash sorting below Upi.
        Assert.Equal(new[] { (PaymentMode.Cash, 1000m), (PaymentMode.Upi, 2000m) },
            sale.PaymentParts.OrderBy(p => p.PaymentMode).Select(p => (p.PaymentMode, p.Amount)));
    }

    [Fact]
    public void A_pnl_as_on_a_typed_date_shows_that_date_and_leaves_out_a_later_sale()
    {
        using var books = new TestBooks();
        ShellTests.SaveCashSale(books, 1000m);

        using var ui = ShellTests.Ui(books);
        var pnl = ui.Render<ProfitLoss>(p => p.Add(c => c.Host, new BlazorHostBridge()));
        // The first bold summary figure shows 1,000.00 for the sale's 1000 rate, not the 1,180
        // that includes its 18% tax.
        Assert.Contains("₹1,000.00", pnl.Find(".stmtsum .ssrow b").TextContent);
        var before = DateTime.Today.AddDays(-1);
        // The date is typed as dd-MM-yyyy and raised as a change event. Yesterday comes before
        // today's sale.
        pnl.Find("#asOn").Change(before.ToString("dd-MM-yyyy"));

        // The chip echoes the typed date. The total drops to zero because the sale is dated after
        // it.
        Assert.Equal("as on " + before.ToString("dd-MM-yyyy"), pnl.Find(".chip").TextContent);
        Assert.Contains("₹0.00", pnl.Find(".stmtsum .ssrow b").TextContent);
    }

    [Fact]
    public void A_receipt_is_cancelled_from_the_voucher_register()
    {
        using var books = new TestBooks();
        var master = books.Get<MasterDataService>();
        Assert.True(master.SaveParty(new Party { Name = "Asha Stores", PartyType = PartyType.Customer, StateCode = "27" }).Success);
        var receipt = books.Get<VoucherService>().CreateReceipt(new ReceiptVoucher { VoucherDate = DateTime.Today, Amount = 500,
            AgainstLedgerId = master.Parties("Asha Stores").Single().LedgerId, PaymentMode = PaymentMode.Cash,
            BankCashLedgerId = master.Ledgers().First(l => l.Name == "Cash").Id });
        // The receipt's Error is the failure message, so a refused receipt says why.
        Assert.True(receipt.Success, receipt.Error);

        using var ui = ShellTests.Ui(books);
        var list = ui.Render<VoucherList>(p => p.Add(c => c.Host, new BlazorHostBridge()));
        // The register holds only this receipt, so row 0 is the one selected for cancelling.
        list.Find("#voucherRow-0").Click();
        list.FindAll(".keys button").Single(b => b.TextContent.Contains("Cancel Voucher")).Click();
        // The danger button in the cancel prompt confirms the cancel.
        list.Find(".cancel-actions .danger").Click();

        Assert.Contains("Cancelled", list.Find("#voucherRow-0").TextContent);
        using var db = books.Db();
        // Receipts carry the InvoiceStatus enum. The row is looked up by the Id CreateReceipt
        // returned.
        Assert.Equal(InvoiceStatus.Cancelled, db.ReceiptVouchers.Single(v => v.Id == receipt.Value!.Id).Status);
    }

    [Fact]
    public void The_audit_log_narrows_to_the_entries_matching_the_typed_search()
    {
        using var books = new TestBooks();
        var sale = ShellTests.SaveCashSale(books, 100m);

        using var ui = ShellTests.Ui(books);
        var log = ui.Render<AuditTrail>(p => p.Add(c => c.Host, new BlazorHostBridge()));
        // The unfiltered row count is taken first; the narrowing check needs it.
        var all = log.FindAll("tbody tr").Count;
        log.Find("#findBox").Input(sale.InvoiceNumber);

        // WaitForAssertion retries until the filter has run. The range 1 to all-1 requires at
        // least one row dropped and at least one kept, so the log needs two or more rows
        // beforehand.
        log.WaitForAssertion(() => Assert.InRange(log.FindAll("tbody tr").Count, 1, all - 1));
        // Every row still shown must carry the typed invoice number.
        Assert.All(log.FindAll("tbody tr"), r => Assert.Contains(sale.InvoiceNumber, r.TextContent));
    }

    [Fact]
    public void A_batch_expiry_is_corrected_in_the_expiry_fix_dialog()
    {
        using var books = new TestBooks();
        var master = books.Get<MasterDataService>();
        Assert.True(master.SaveParty(new Party { Name = "Pharma Distributors", PartyType = PartyType.Supplier, StateCode = "27" }).Success);
        Assert.True(master.SaveItem(new Item
        {
            ItemCode = "SYR", ItemName = "Cough Syrup", SaleRate = 80, PurchaseRate = 50, TrackBatches = true,
            PrimaryUnitId = master.Units().First(u => u.Symbol == "PCS").Id,
            TaxSlabId = master.TaxSlabs().First(t => t.Name == "GST 12%").Id,
        }).Success);
        var syrup = master.Items("Cough Syrup").Single().Id;
        // The purchase brings in batch SOON expiring in 40 days. That puts it on the expiry report
        // for the dialog to correct.
        Assert.True(books.Get<InvoiceService>().CreatePurchaseInvoice(new PurchaseInvoiceRequest
        {
            PartyId = master.Parties("Pharma Distributors").Single().Id, SupplierInvoiceNumber = "PD-1",
            Lines = [new() { ItemId = syrup, Quantity = 5, Rate = 50, BatchNumber = "SOON", BatchExpiry = DateTime.Today.AddDays(40), BatchMrp = 90 }],
        }).Success);

        using var ui = ShellTests.Ui(books);
        var report = ui.Render<ExpiryReport>(p => p.Add(c => c.Host, new BlazorHostBridge()));
        // The first id link in the table opens the expiry-fix dialog for the only batch.
        report.Find("tbody .idlink").Click();
        var fixedTo = DateTime.Today.AddYears(2);
        report.Find("#expFixDate").Change(fixedTo.ToString("dd-MM-yyyy"));
        report.Find("#expFixReason").Input("typed the wrong year");
        // The dialog's checkbox is ticked before Save, alongside the new date and reason.
        report.Find(".dlg input[type=checkbox]").Change(true);
        report.Find(".dlg .save").Click();

        // The dialog is gone once the save has gone through.
        Assert.Empty(report.FindAll(".dlg"));
        // BatchesOf returns a single batch, now dated two years ahead.
        Assert.Equal(fixedTo, books.Get<BatchService>().BatchesOf(syrup).Single().ExpiryDate);
    }
}
