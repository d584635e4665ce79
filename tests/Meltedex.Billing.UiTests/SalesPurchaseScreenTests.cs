/*
 * Works the sales and purchase pages as a shop user would, each rendered through bUnit from the
 * test firm's container with a BlazorHostBridge. Where a page needs its window, the test plays
 * that part through the bridge: new-item entry, file picking, exports and reloads. Some tests swap
 * process-wide state, namely Program.Services and the current culture, and restore it in a finally
 * block. One drives the local model through LlamaRig and needs an installation folder and
 * asynchronous disposal of the container. Results are checked on the page, in the books through
 * services or a fresh database context, or in an Excel file written by the report sheet the page's
 * export names.
 */
using System.Linq.Expressions;
using Bunit;
using ClosedXML.Excel;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.Services.LocalAi;
using Meltedex.Billing.UI;
using Meltedex.Billing.UI.Blazor;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Meltedex.Billing.Tests;

/// <summary>
/// The sales and purchase screens tried as a new shop user would, each rendered from the firm's
/// container with the bridge its window hands it.
/// </summary>
[Collection("LicenseRuntime")]
public class SalesPurchaseScreenTests
{
    /// <summary>
    /// Searching for an item that does not exist yet offers an add-new entry; the item appears on
    /// the bill only after the item window reports it closed.
    /// </summary>
    [Fact]
    public void An_item_added_from_the_counter_search_shows_on_the_bill_when_its_window_closes()
    {
        using var books = new TestBooks();
        using var ui = ShellTests.Ui(books);
        Action? closed = null;
        // OpenNewItemEntry only keeps the callback it is given, so nothing runs until the test
        // calls it.
        var bill = ui.Render<CounterBill>(p => p.Add(c => c.Host, new BlazorHostBridge { OpenNewItemEntry = (_, after) => closed = after }));
        bill.Find("#itemSearch").Focus();
        bill.Find("#itemSearch").Input("Kettle");
        // The add-new entry is pressed with MouseDown, as suggestion entries are driven throughout
        // these tests.
        bill.Find("#counterAddNewItem").MouseDown();

        ScreenSlipTests.SaveItem(books, "Kettle", 50m, "GST 5%"); // as the Item Master window saves it
        // Calling the stored callback plays the item window closing, after the item has been
        // saved.
        closed!();

        // The bill picks up the new item asynchronously, so the check is retried until the counter
        // lines show it.
        bill.WaitForAssertion(() => Assert.Contains("Kettle", bill.Find("#counterLines").TextContent));
    }

    [Fact]
    public void A_phone_picked_by_its_serial_on_the_counter_bill_leaves_stock_and_the_other_stays()
    {
        using var books = new TestBooks();
        var master = books.Get<MasterDataService>();
        Assert.True(master.SaveParty(new Party { Name = "Mobile Hub", PartyType = PartyType.Supplier, StateCode = "27", IsActive = true }).Success);
        Assert.True(master.SaveParty(new Party { Name = "Asha Stores", PartyType = PartyType.Customer, StateCode = "27", IsActive = true }).Success);
        var phone = new Item { ItemCode = "PHX", ItemName = "Phone X", SaleRate = 12000, PurchaseRate = 9000, SerialTracking = SerialTracking.Serial,
            PrimaryUnitId = master.Units().First(u => u.Symbol == "PCS").Id, TaxSlabId = master.TaxSlabs().First(t => t.Name == "GST 18%").Id };
        Assert.True(master.SaveItem(phone).Success);
        Assert.True(books.Get<InvoiceService>().CreatePurchaseInvoice(new PurchaseInvoiceRequest { PartyId = master.Parties("Mobile Hub").Single().Id,
            SupplierInvoiceNumber = "MH-1", Lines = [new() { ItemId = phone.Id, Quantity = 2, Rate = 9000, Serials = [new("SN100001"), new("SN100002")] }] }).Success);

        using var ui = ShellTests.Ui(books);
        var bill = ui.Render<CounterBill>(p => p.Add(c => c.Host, new BlazorHostBridge()));
        bill.Find("#counterParty").Focus();
        bill.Find("#counterParty").Input("Asha");
        // The customer is chosen from the suggestions by its name so other matches cannot be
        // picked by position.
        bill.FindAll(".sugg .sg").Single(s => s.TextContent.Contains("Asha Stores")).MouseDown();
        bill.Find("#itemSearch").Focus();
        bill.Find("#itemSearch").Input("Phone");
        bill.Find("#counterItemSuggestion-0").MouseDown();
        // The serial panel opens for a serial-tracked item; the row for SN100002 is ticked and
        // SN100001 is left alone.
        bill.FindAll("aside.snp .snp-row").Single(r => r.TextContent.Contains("SN100002")).Click();
        bill.Find("#serialDone").Click();
        bill.Find("#counterSave").Click();

        // The picked serial is now sold and only SN100001 is still in stock for the phone.
        Assert.Equal(SerialStatus.Sold, Assert.Single(books.Get<SerialService>().Find("SN100002")).Status);
        Assert.Equal("SN100001", Assert.Single(books.Get<SerialService>().InStock(phone.Id)).Number);
    }

    [Fact]
    public void An_item_added_from_the_sale_search_shows_on_the_bill_when_its_window_closes()
    {
        using var books = new TestBooks();
        using var ui = ShellTests.Ui(books);
        Action? closed = null;
        // The same add-new handshake as on the counter bill, on the detailed sale page.
        var page = ui.Render<DetailedSale>(p => p.Add(s => s.Host, new BlazorHostBridge { OpenNewItemEntry = (_, after) => closed = after }));
        page.Find("#itemSearch").Focus();
        page.Find("#itemSearch").Input("Toaster");
        page.Find("#detailAddNewItem").MouseDown();

        ScreenSlipTests.SaveItem(books, "Toaster", 50m, "GST 5%"); // as the Item Master window saves it
        closed!();

        // A single quantity input whose id starts with saleQty- means exactly one line was added,
        // for the new item.
        page.WaitForAssertion(() => Assert.Single(page.FindAll("[id^=saleQty-]")));
    }

    [Fact]
    public void The_sales_list_excel_lists_a_cancelled_bill_at_zero_and_a_part_returned_one_with_its_return()
    {
        using var books = new TestBooks();
        // The report sheets read the firm through Program.Services, so the test's container is
        // installed first and the old one kept.
        var before = Program.Services;
        Program.UseServices(books.Services);
        // The finally block puts the previous container back through reflection, even when an
        // assertion fails, so later tests see it again.
        try
        {
            Assert.True(books.Get<MasterDataService>().SaveParty(new Party { Name = "Asha Stores", PartyType = PartyType.Customer, StateCode = "27" }).Success);
            var asha = books.Get<MasterDataService>().Parties("Asha").Single().Id;
            var rice = ScreenSlipTests.SaveItem(books, "Rice", 100m, "GST 5%");
            var invoices = books.Get<InvoiceService>();
            var sold = invoices.CreateSalesInvoice(new SalesInvoiceRequest { PartyId = asha, IsCredit = true, Lines = { new() { ItemId = rice, Quantity = 2, Rate = 100 } } });
            // INV0002 is raised for one unit and then cancelled; INV0001 keeps two units, one of
            // which the credit note takes back.
            var wrong = invoices.CreateSalesInvoice(new SalesInvoiceRequest { PartyId = asha, IsCredit = true, Lines = { new() { ItemId = rice, Quantity = 1, Rate = 100 } } });
            Assert.True(invoices.CancelSalesInvoice(wrong.Value!.Id, "wrong party").Success);
            Assert.True(books.Get<CreditNoteService>().Create(new CreditNoteRequest { PartyId = asha, AgainstSalesInvoiceId = sold.Value!.Id,
                RefundMode = RefundMode.Refund, Lines = { new() { ItemId = rice, Quantity = 1, Rate = 100 } } }).Success);

            using var ui = ShellTests.Ui(books);
            var host = new BlazorHostBridge();
            // The workbook goes into the books' own folder, where the export handler writes it and
            // the test reads it back.
            var file = Path.Combine(books.Folder, "sales.xlsx");
            // Written where the window's save dialog would put it, from the request the page sends.
            host.ExportRequested += r => SaveSheet(file, "SalesList", r.From, r.To, r.Text, SalesListScope.All);
            var list = ui.Render<SalesList>(p => p.Add(c => c.Host, host));
            // The page's Excel button sends the request that the handler above turns into the
            // SalesList sheet over the page's range and text.
            list.FindAll("button").Single(b => b.TextContent.Contains("Excel")).Click();

            using var workbook = new XLWorkbook(file);
            // Each data row is read as the text of cells 2 to 10, matched below with list
            // patterns.
            var rows = workbook.Worksheet("Sales List").RowsUsed().Select(r => r.Cells(2, 10).Select(c => c.Value.ToString()).ToArray()).ToList();
            // The cancelled bill lists zero taxable value, tax and total, and no return.
            Assert.Contains(rows, r => r is ["INV0002", "Asha Stores", "", "Within state", "0", "0", "0", "", "Cancelled"]);
            // Two units at 100 give 200 taxable and 10 tax, 210 in all; the one unit returned at
            // 100 plus its tax gives 105.
            Assert.Contains(rows, r => r is ["INV0001", "Asha Stores", "", "Within state", "200", "10", "210", "105", "Part returned"]);
        }
        finally { typeof(Program).GetProperty(nameof(Program.Services))!.SetValue(null, before); }
    }

    /// <summary>One of the report sheets written into a workbook at path, as the window's export writes it.</summary>
    private static void SaveSheet(string path, string sheet, params object?[] args)
    {
        // Looks up a static method named by sheet on ReportSheets and the ExcelReport type, both
        // by name from the program's assembly.
        var build = typeof(Program).Assembly.GetType("Meltedex.Billing.UI.Forms.Reports.ReportSheets")!.GetMethod(sheet)!;
        var excel = typeof(Program).Assembly.GetType("Meltedex.Billing.UI.Common.ExcelReport")!;
        var report = Expression.Parameter(excel);
        var parameters = build.GetParameters();
        // The first builder parameter is the report itself, so argument i is typed to parameter i
        // + 1. Typing each constant lets null, enums and dates match. For example "SalesList" with
        // From, To, Text and All becomes SalesList(report, From, To, Text, All).
        var call = Expression.Call(build, [report, .. args.Select((a, i) => Expression.Constant(a, parameters[i + 1].ParameterType))]);
        // The call is wrapped in a lambda of type Action<ExcelReport> and passed with the path and
        // a null third argument to ExcelReport.SaveTo.
        excel.GetMethod("SaveTo")!.Invoke(null, [path, Expression.Lambda(typeof(Action<>).MakeGenericType(excel), call, report).Compile(), null]);
    }

    [Fact]
    public void Cancelling_a_pending_order_cancels_the_one_asked_about_when_an_older_order_arrives_meanwhile()
    {
        using var books = new TestBooks();
        Assert.True(books.Get<MasterDataService>().SaveParty(new Party { Name = "Asha Stores", PartyType = PartyType.Customer, StateCode = "27" }).Success);
        var asha = books.Get<MasterDataService>().Parties("Asha").Single().Id;
        var rice = ScreenSlipTests.SaveItem(books, "Rice", 100m, "GST 5%");
        var orders = books.Get<OrderService>();
        SalesOrder Order(DateTime date) => orders.Create(new SalesOrderRequest { PartyId = asha, OrderDate = date,
            Lines = { new() { ItemId = rice, Quantity = 1, Rate = 100 } } }).Value!;
        // One order, dated today, is open when the page first loads.
        Order(DateTime.Today);

        using var ui = ShellTests.Ui(books);
        var host = new BlazorHostBridge();
        var page = ui.Render<PendingOrders>(p => p.Add(c => c.Host, host));
        // Clicking the row selects the only order, and Cancel then opens the confirmation dialog
        // for it.
        page.Find("tbody tr").Click();
        page.FindAll("button").Single(b => b.TextContent.Contains("Cancel")).Click();
        // While the dialog is open, an older order is saved and the page is told to reload, so the
        // table changes under the question.
        var older = Order(DateTime.Today.AddDays(-1)); // saved from the order window while the question is open
        host.RaiseReload();
        // The reload must have landed, showing both orders, before the cancel is confirmed.
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("tbody tr").Count));
        page.Find(".dlg .go").Click();

        // Only the older order is still open, so the confirmation cancelled the order asked about,
        // not whatever now fills its row.
        Assert.Equal(new[] { older.Id }, orders.OpenOrders().Select(o => o.Id));
    }

    [Fact]
    public async Task A_purchase_paid_part_now_saves_on_the_first_bill_of_a_newly_opened_screen()
    {
        using var books = new TestBooks();
        // The bill reader the page takes from the container is disposed asynchronously only.
        await using var container = books.Services;
        var master = books.Get<MasterDataService>();
        Assert.True(master.SaveParty(new Party { Name = "Ravi Traders", PartyType = PartyType.Supplier, StateCode = "27", IsActive = true }).Success);
        ScreenSlipTests.SaveItem(books, "Rice", 50m, "GST 5%");

        using var ui = ShellTests.Ui(books);
        // A freshly rendered purchase page, whose first bill is the one saved below.
        var page = ui.Render<PurchaseEntry>(p => p.Add(c => c.Host, new BlazorHostBridge()));
        page.Find("#supplierSel").Focus();
        page.Find("#supplierSel").Input("Ravi");
        // With one supplier matching "Ravi", the first suggestion is the one wanted; the same
        // holds for the item.
        page.Find(".sugg .sg").MouseDown();
        page.Find("#supplierBillNo").Input("RT-77");
        page.Find("#itemSearch").Focus();
        page.Find("#itemSearch").Input("Rice");
        page.Find(".sugg .sg").MouseDown();
        page.Find("#purchaseQty-0").Input("100");
        // An amount paid now, lower than the bill's total, is typed before saving.
        page.Find("#purchasePaidNow").Input("1000");
        page.Find("#purchaseSave").Click();

        using var db = books.Db();
        var bill = Assert.Single(db.PurchaseInvoices.Include(p => p.PaymentParts));
        // The bill's grand total is 4200, and its payment parts add up to exactly the 1000 paid
        // now.
        Assert.Equal((4200m, 1000m), (bill.GrandTotal, bill.PaymentParts.Sum(p => p.Amount)));
    }

    [Fact]
    public void A_supplier_payment_typed_with_a_decimal_comma_on_the_purchase_list_is_saved_as_typed()
    {
        using var books = new TestBooks();
        var master = books.Get<MasterDataService>();
        Assert.True(master.SaveParty(new Party { Name = "Ravi Traders", PartyType = PartyType.Supplier, StateCode = "27", IsActive = true }).Success);
        Assert.True(books.Get<InvoiceService>().CreatePurchaseInvoice(new PurchaseInvoiceRequest { PartyId = master.Parties("Ravi Traders").Single().Id,
            SupplierInvoiceNumber = "RT-1", Lines = [new() { ItemId = ScreenSlipTests.SaveItem(books, "Rice", 50m, "GST 5%"), Quantity = 100, Rate = 40 }] }).Success);

        // The culture is switched to one where the comma is the decimal mark and is restored in
        // the finally block whatever happens.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        try
        {
            using var ui = ShellTests.Ui(books);
            var list = ui.Render<PurchaseList>(p => p.Add(c => c.Host, new BlazorHostBridge()));
            list.Find("#purchasePay").Click();
            // Under that culture "10,50" is ten and a half, not one thousand and fifty.
            list.Find("#payAmount").Input("10,50");
            list.Find(".paypanel .go").Click();
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }

        using var db = books.Db();
        // Exactly one payment voucher is saved, for 10.50.
        Assert.Equal(10.50m, Assert.Single(db.PaymentVouchers).Amount);
    }

    [Fact]
    public async Task A_supplier_bill_read_by_the_local_model_stand_in_is_checked_used_and_saved_with_its_file()
    {
        // A fresh folder under the temp path holds the model installation and the bill image, and
        // is removed at the end.
        var pack = Path.Combine(Path.GetTempPath(), "meltedex-tests", Guid.NewGuid().ToString("N"));
        LlamaRig.Install(pack);
        // The container is configured with the installation layout and the backend cache file,
        // both inside that folder.
        var books = new TestBooks(configure: services =>
        {
            services.AddSingleton(new LocalAiInstallationLayout(pack));
            services.AddSingleton<ILocalAiBackendCache>(new FileLocalAiBackendCache(Path.Combine(pack, "backend.json")));
        });
        // The firm's document folder, where the attached bill ends up, is also removed at the end.
        var firm = Meltedex.Billing.Services.DocumentStorage.FirmRoot(CompanyRegistry.DatabaseOf(books.ConnectionString));
        try
        {
            Assert.True(books.Get<MasterDataService>().SaveParty(new Party { Name = "Sharma Traders", Gstin = "27ABCDE1234F1Z5",
                PartyType = PartyType.Supplier, StateCode = "27", IsActive = true }).Success);
            ScreenSlipTests.SaveItem(books, "Sugar 1kg", 50m, "GST 5%");
            ScreenSlipTests.SaveItem(books, "Tea 250g", 150m, "GST 5%");
            var bill = Path.Combine(pack, "supplier-bill.png");
            // The bill's lines, 10 × 42 = 420 and 5 × 120 = 600, make 1,020 taxable; 25.50 CGST
            // and 25.50 SGST bring it to 1,071.
            File.WriteAllBytes(bill, LlamaRig.PageWithText($"""
                Sold By: Sharma Traders
                GSTIN: 27ABCDE1234F1Z5
                Bill To: Test Traders
                GSTIN: 27AAPFU0939F1ZV
                Invoice No: ST/101
                Invoice Date: {DateTime.Today:dd-MM-yyyy}
                Sr  Description  HSN  Qty  Rate  Amount
                1  Sugar 1kg  1701  10  42.00  420.00
                2  Tea 250g  0902  5  120.00  600.00
                Taxable Value: 1,020.00
                CGST @ 2.5%: 25.50
                SGST @ 2.5%: 25.50
                Grand Total: 1,071.00
                """));

            using var ui = ShellTests.Ui(books);
            // PickPurchaseBills hands the page the bill image as though chosen in a file dialog.
            var page = ui.Render<PurchaseEntry>(p => p.Add(c => c.Host, new BlazorHostBridge { PickPurchaseBills = () => [bill] }));
            page.FindAll(".aihbtn")[0].Click();
            // Reading the bill can take a while, so the note naming the file is waited for up to
            // sixty seconds.
            page.WaitForAssertion(() => Assert.Contains("“supplier-bill.png”", page.Find(".ainote").TextContent), TimeSpan.FromSeconds(60));
            page.Find(".aiinbox").Click();
            page.WaitForElement(".aiinboxitem .primary").Click();
            // The review is checked once the bill's page shows beside it.
            page.WaitForElement(".aireview .aisourcecanvas img");
            // A line's tick is given once its item is matched.
            page.WaitForAssertion(() => Assert.All(page.FindAll(".aiconfirm button"), b => Assert.False(b.HasAttribute("disabled"))));
            // The two ticks confirm the two read lines before the review is applied.
            page.FindAll(".aiconfirm button")[0].Click();
            page.FindAll(".aiconfirm button")[1].Click();
            page.Find(".aireview .apply").Click();
            // Applying closes the review, so the page's lines are filled before save is pressed.
            page.WaitForAssertion(() => Assert.Empty(page.FindAll(".aireview")));
            page.Find("#purchaseSave").Click();

            using var db = books.Db();
            var saved = Assert.Single(db.PurchaseInvoices);
            // The saved purchase carries the bill's number and its 1,071 total as read.
            Assert.Equal(("ST/101", 1071m), (saved.SupplierInvoiceNumber, saved.GrandTotal));
            // The bill file is stored as exactly one document for the purchase.
            Assert.Single(books.Get<DocumentService>().ForPurchase(saved.Id));
            // The inbox entry moves to Applied after the save; the list is read synchronously
            // because the assertion delegate cannot await.
            page.WaitForAssertion(() => Assert.Equal(PurchaseBillInboxStatus.Applied,
                Assert.Single(books.Get<PurchaseBillInboxService>().ListAsync().GetAwaiter().GetResult()).Status));
        }
        finally
        {
            // The runtime manager stops the model server; it only disposes asynchronously.
            await books.Services.DisposeAsync();
            // Dispose runs after the container's asynchronous disposal, and then both folders are
            // deleted, with IOException ignored.
            books.Dispose();
            foreach (var folder in new[] { pack, firm })
            {
                try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
            }
        }
    }

    [Fact]
    public async Task A_supplier_bill_attached_then_taken_off_leaves_the_purchase_window_nothing_unsaved()
    {
        using var books = new TestBooks();
        await using var container = books.Services;
        var file = Path.Combine(books.Folder, "supplier-bill.pdf");
        // A few bytes shaped like a PDF are enough for a file the page can attach.
        File.WriteAllBytes(file, "%PDF-1.4\n%bill\n%%EOF\n"u8.ToArray());

        using var ui = ShellTests.Ui(books);
        // The picker hands back that file when the attach button is pressed.
        var host = new BlazorHostBridge { PickPurchaseBills = () => [file] };
        var page = ui.Render<PurchaseEntry>(p => p.Add(c => c.Host, host));
        page.Find(".attachbtn").Click();
        // An attached bill alone marks the window as having unsaved changes.
        Assert.True(host.HasUnsavedChanges);
        page.Find(".attached .cx").Click();

        // Taking the only attachment off clears that flag, as nothing else on the page was
        // changed.
        Assert.False(host.HasUnsavedChanges);
    }

    [Fact]
    public async Task The_bill_inbox_says_why_it_keeps_a_used_bill_file_the_purchase_holds_no_copy_of()
    {
        using var books = new TestBooks();
        await using var container = books.Services;
        var inbox = books.Get<PurchaseBillInboxService>();
        var file = Path.Combine(books.Folder, "supplier-bill.pdf");
        File.WriteAllBytes(file, "%PDF-1.4\n%bill\n%%EOF\n"u8.ToArray());
        var firm = Meltedex.Billing.Services.DocumentStorage.FirmRoot(CompanyRegistry.DatabaseOf(books.ConnectionString));
        try
        {
            // A bill read, used in a purchase and marked so, its file never attached to it.
            var entry = await inbox.ImportFileAsync(file);
            await inbox.SetStatusAsync(entry.Id, PurchaseBillInboxStatus.Reading);
            await inbox.SetStatusAsync(entry.Id, PurchaseBillInboxStatus.Ready);
            await inbox.MarkAppliedAsync(entry.Id, "PUR0001", 1);

            using var ui = ShellTests.Ui(books);
            var page = ui.Render<PurchaseEntry>(p => p.Add(c => c.Host, new BlazorHostBridge()));
            page.Find(".aiinbox").Click();
            page.WaitForAssertion(() => page.Find(".aiinboxitem"));
            // The entry's action button asks to delete it, which must be refused with the message
            // checked below.
            page.Find(".aiinboxitem .aiinboxactions button").Click();

            // The dialog's error must say why: the purchase has no attached copy of the file of
            // its own.
            page.WaitForAssertion(() => Assert.Equal("Could not delete: the purchase must have its own attached copy first.",
                page.Find(".aiinboxdialog .aierror").TextContent));
        }
        finally
        {
            // Only the firm's document folder is cleaned up here, with IOException ignored.
            try { Directory.Delete(firm, recursive: true); } catch (IOException) { }
        }
    }

    [Fact]
    public void A_bulk_purchase_started_from_what_to_order_shows_the_suggested_lines_for_the_supplier()
    {
        using var books = new TestBooks();
        var master = books.Get<MasterDataService>();
        Assert.True(master.SaveParty(new Party { Name = "Ravi Traders", PartyType = PartyType.Supplier, StateCode = "27", IsActive = true }).Success);
        ScreenSlipTests.SaveItem(books, "Rice", 50m, "GST 5%");

        using var ui = ShellTests.Ui(books);
        var host = new BlazorHostBridge();
        // The prefill is put on the bridge before rendering, so it is already there when the page
        // first reads it.
        host.StartBulkPurchase(new BulkPurchasePrefill(master.Parties("Ravi Traders").Single().Id, "Ravi Traders", [new PurchaseDraftLine("Rice", 40, 28)]));
        var page = ui.Render<BulkPurchaseEntry>(p => p.Add(c => c.Host, host));

        Assert.Equal("Ravi Traders", page.Find("#bulkSupplier").GetAttribute("value"));
        // Row 0's item and quantity inputs show the suggested line's Rice and 40.
        Assert.Equal(("Rice", "40"), (page.Find("input[data-row='0'][data-field='ItemReference']").GetAttribute("value"),
            page.Find("input[data-row='0'][data-field='Quantity']").GetAttribute("value")));
    }

    [Fact]
    public void A_purchase_order_created_from_what_to_order_is_reported_with_its_number()
    {
        using var books = new TestBooks();
        var supplier = new Party { Name = "Agro Traders", PartyType = PartyType.Supplier, StateCode = "27", IsActive = true };
        Assert.True(books.Get<MasterDataService>().SaveParty(supplier).Success);
        var master = books.Get<MasterDataService>();
        // Opening stock 2 below a reorder level of 10 puts Rice on the plan, with one row to tick.
        Assert.True(master.SaveItem(new Item { ItemCode = "RICE", ItemName = "Rice", SaleRate = 60, PurchaseRate = 50, OpeningStockQty = 2, ReorderLevel = 10,
            PrimaryUnitId = master.Units().First(u => u.Symbol == "PCS").Id, TaxSlabId = master.TaxSlabs().First(t => t.Name == "GST 5%").Id }).Success);

        using var ui = ShellTests.Ui(books);
        var page = ui.Render<PurchasePlan>(p => p.Add(c => c.Host, new BlazorHostBridge()));
        page.Find("tbody input[type=checkbox]").Change(true);
        page.Find("#orderListCreatePo").Click();
        // The supplier is chosen by its id, the value of its option in the select.
        page.Find("#planSupplier").Change(supplier.Id.ToString());
        page.Find("button.save").Click();

        // The first purchase order the books make is numbered PO0001, and the message names its
        // supplier.
        Assert.Contains("Purchase order PO0001 created for Agro Traders", page.Markup);
    }

    [Fact]
    public void The_purchase_order_list_narrowed_to_cancelled_shows_the_cancelled_order()
    {
        using var books = new TestBooks();
        var supplier = new Party { Name = "Nashik Farms", PartyType = PartyType.Supplier, StateCode = "27", IsActive = true };
        Assert.True(books.Get<MasterDataService>().SaveParty(supplier).Success);
        var orders = books.Get<PurchaseOrderService>();
        var order = orders.Create(new PurchaseOrderRequest
        {
            PartyId = supplier.Id,
            Lines = { new InvoiceLineInput { ItemId = ScreenSlipTests.SaveItem(books, "Onion", 40m, "GST 5%"), Quantity = 100, Rate = 25m } },
        });
        // The order is cancelled before the page loads, so it shows only under the cancelled
        // status.
        Assert.True(orders.Cancel(order.Value!.Id).Success);

        using var ui = ShellTests.Ui(books);
        var page = ui.Render<PurchaseOrderList>(p => p.Add(c => c.Host, new BlazorHostBridge()));
        // The option is picked by its visible text and the select is set to that option's own
        // value.
        page.Find("#poListStatus").Change(page.FindAll("#poListStatus option").Single(o => o.TextContent == "Cancelled").GetAttribute("value"));

        // Exactly one row remains, showing the bilingual cancelled status.
        Assert.Contains("Cancelled · रद्द", Assert.Single(page.FindAll("tbody tr")).TextContent);
    }
}
