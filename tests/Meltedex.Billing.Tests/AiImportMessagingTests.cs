/*
 * Drives the import, purchase-bill reading, inbox retention, catalogue, WhatsApp outbox, update,
 * sample data, command search and AI pack jobs through their services, then checks what each
 * leaves in the books or on disk. Most tests build their own TestBooks, take services from it with
 * Get, and swap in a double through its configure hook where a model or connector is needed. The
 * import tests that save first review a file, then save with the session token that review
 * returns, naming cells to correct and rows to leave out. Tests that write under the firm folder
 * or a temp folder delete it themselves in a finally block. Being in the LicenseRuntime
 * collection, these tests never run in parallel with other tests of that collection.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using ClosedXML.Excel;
using Meltedex.Billing.Api.Import;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.Services.LocalAi;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Meltedex.Billing.Tests;

/// <summary>
/// The import, bill reader, catalogue, WhatsApp, update, sample data and command search jobs,
/// through the services their screens call. The local model and the WhatsApp connector stand
/// behind their interfaces here, answered by small doubles in this file.
/// </summary>
[Collection("LicenseRuntime")]
public sealed class AiImportMessagingTests
{
    /// <summary>
    /// Builds an .xlsx in memory with one sheet, writing rows[0] to spreadsheet row 1, so the
    /// header is row 1 and the first data row is row 2; every row number the import tests assert or
    /// pass follows this count.
    /// </summary>
    private static byte[] Workbook(params object[][] rows)
    {
        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("Sheet1");
        // ClosedXML cells are 1-based, hence the +1 on both indexes; rows may be of different
        // lengths.
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                sheet.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
        using var stream = new MemoryStream();
        // The workbook is saved to a stream and handed back as bytes, the form the import services
        // take a file in.
        book.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// The middle row's sale price is the text "abc", so it is sheet row 3; review counts three
    /// data rows and two valid ones, and saving with row 3 listed to leave out adds the other two.
    /// </summary>
    [Fact]
    public async Task Items_from_an_Excel_file_are_reviewed_and_added_leaving_out_the_bad_row()
    {
        using var books = new TestBooks();
        // Values go in as their own types, so prices are numbers, "abc" stays text and the HSN
        // codes stay text with their leading zero.
        var file = Workbook(
            ["Item Name", "Sale Price", "Purchase Price", "GST %", "HSN Code"],
            ["Sugar 1 kg", 45, 40, 5, "1701"],
            ["Rock Salt", "abc", 10, 5, "2501"],
            ["Tea 250 g", 120, 100, 5, "0902"]);
        var import = books.Get<OfflineMasterImportClient>();

        var review = await import.ReviewAsync(file, "items.xlsx");

        Assert.True(review.Success, review.Error);
        var summary = review.Value!.Summary;
        // Entity, data rows and valid rows are compared as one tuple so a failure shows all three.
        Assert.Equal(("items", 3, 2), (summary.Entity, summary.DataRows, summary.ValidRows));
        // Assert.Single both checks that there is exactly one issue group and returns it; that
        // group holds just row 3.
        Assert.Equal([3], Assert.Single(summary.IssueGroups!).Rows);
        Assert.Equal(3, Assert.Single(summary.AttentionRows!).SourceRow);

        // The empty list carries no cell corrections; the last list names row 3 to be left out.
        var saved = await import.SaveAsync(new CloudImportSave(review.Value.SessionToken, [], [3]));

        Assert.True(saved.Success, saved.Error);
        Assert.Equal(2, saved.Value!.Added);
        // The Tea row's figures come through unchanged: 120 sale, 100 purchase, and "0902" still
        // with its leading zero.
        var tea = Assert.Single(books.Get<MasterDataService>().Items("Tea"));
        Assert.Equal((120m, 100m, "0902"), (tea.SaleRate, tea.PurchaseRate, tea.HsnCode));
        // The left-out row is absent from the item master, not saved with a blank or zero price.
        Assert.Empty(books.Get<MasterDataService>().Items("Rock Salt"));
    }

    /// <summary>
    /// A party already in the books is flagged at review on its name and left out at save, so only
    /// the new supplier is added.
    /// </summary>
    [Fact]
    public async Task Parties_from_an_Excel_file_are_added_and_one_already_in_the_books_is_held_back()
    {
        using var books = new TestBooks();
        // The existing party is saved before the review, since the review is what checks the file
        // against the books.
        AskTests.SaveParty(books, "Asha Stores", PartyType.Customer);
        var file = Workbook(
            ["Party Name", "Party Type", "Phone", "City"],
            ["Verma Traders", "Supplier", "9876543210", "Pune"],
            ["Asha Stores", "Customer", "9123456780", "Nashik"]);
        var import = books.Get<OfflineMasterImportClient>();

        // The entity is named here; the items test relies on the call's default.
        var review = await import.ReviewAsync(file, "parties.xlsx", entity: "parties");

        Assert.True(review.Success, review.Error);
        // The clash is reported on sheet row 3 against the party.name field.
        Assert.Contains(review.Value!.Summary.Issues, i => i.Row == 3 && i.Field == "party.name");
        var saved = await import.SaveAsync(new CloudImportSave(review.Value.SessionToken, [], [3]));
        Assert.True(saved.Success, saved.Error);
        Assert.Equal(1, saved.Value!.Added);
        using var db = books.Db();
        var verma = db.Parties.Single(p => p.Name == "Verma Traders");
        Assert.Equal((PartyType.Supplier, "Pune"), (verma.PartyType, verma.City));
        // Still exactly one Asha Stores: the file's copy of that party was not added.
        Assert.Single(db.Parties, p => p.Name == "Asha Stores");
    }

    /// <summary>
    /// Shows two separate refusals: a user without the administrator role cannot review or save,
    /// and even the owner cannot save once the company has a cloud link.
    /// </summary>
    [Fact]
    public async Task The_offline_import_is_only_for_an_administrator_of_a_shop_with_no_cloud_link()
    {
        using var books = new TestBooks();
        var file = Workbook(["Item Name", "Sale Price", "GST %"], ["Sugar 1 kg", 45, 5]);
        var import = books.Get<OfflineMasterImportClient>();
        // The owner's review succeeds first, giving a valid session token for the later refused
        // saves.
        var review = await import.ReviewAsync(file, "items.xlsx");
        Assert.True(review.Success, review.Error);
        var session = books.Get<AppSession>();

        // Replacing the session's current user is how the test changes who is asking; this user
        // holds a system role named Cashier.
        session.CurrentUser = new User { Username = "cashier", IsActive = true, Role = new Role { Name = "Cashier", IsSystem = true } };
        Assert.False((await import.ReviewAsync(file, "items.xlsx")).Success);
        Assert.False((await import.SaveAsync(new CloudImportSave(review.Value!.SessionToken, [], []))).Success);

        // With the owner back, the cloud link added next is the only thing left to refuse the
        // save.
        session.CurrentUser = books.Owner;
        using (var db = books.Db())
        {
            // The link row marks the current company as linked; its origin uses the reserved
            // .invalid domain, so it names no real host.
            db.CloudFirmLinks.Add(new CloudFirmLink { CloudFirmId = Guid.NewGuid(), CloudOrigin = "https://cloud.invalid", CloudDisplayName = "Test Traders",
                LinkedCompanyId = books.Company.Id, LinkState = CloudFirmLinkState.Linked, LinkedAtUtc = DateTime.UtcNow, LinkedByUsername = "owner" });
            db.SaveChanges();
        }
        // The same token that was valid for the owner is refused once the link exists.
        Assert.False((await import.SaveAsync(new CloudImportSave(review.Value.SessionToken, [], []))).Success);
        // Neither refused save wrote the Sugar item.
        Assert.Empty(books.Get<MasterDataService>().Items("Sugar"));
    }

    /// <summary>
    /// Some files are refused by the static dry run with an ImportFileException and a code, instead
    /// of getting row-by-row issues.
    /// </summary>
    [Fact]
    public void A_file_the_dry_run_cannot_read_safely_is_refused_whole()
    {
        // A batch-quantity column gets pack_batch_not_supported.
        var batches = Workbook(["Item Name", "Sale Price", "Batch Qty Left"], ["Crocin", 30, "B12"]);
        Assert.Equal("pack_batch_not_supported",
            Assert.Throws<ImportFileException>(() => ImportDryRunService.Run(batches, "items.xlsx", entity: "items")).Code);
        // Both a Sale Price and a Selling Price column in one sheet gets headers_ambiguous.
        var twice = Workbook(["Item Name", "Sale Price", "Selling Price"], ["Sugar", 45, 46]);
        Assert.Equal("headers_ambiguous",
            Assert.Throws<ImportFileException>(() => ImportDryRunService.Run(twice, "items.xlsx", entity: "items")).Code);
    }

    /// <summary>
    /// An XML master export with two stock items: the rice has an opening balance, HSN code, a sale
    /// price of 450 and a cost of 400; the dal has only a price of 160. Neither names a GST rate.
    /// </summary>
    private const string TallyItems = """
        <ENVELOPE><BODY><IMPORTDATA><REQUESTDATA>
          <TALLYMESSAGE><STOCKITEM NAME="Basmati Rice 5 kg"><PARENT>Grains</PARENT><BASEUNITS>Nos</BASEUNITS>
            <OPENINGBALANCE>0 Nos</OPENINGBALANCE><HSNCODE>1006</HSNCODE>
            <STANDARDPRICELIST.LIST><RATE>450/Nos</RATE></STANDARDPRICELIST.LIST>
            <STANDARDCOSTLIST.LIST><RATE>400/Nos</RATE></STANDARDCOSTLIST.LIST></STOCKITEM></TALLYMESSAGE>
          <TALLYMESSAGE><STOCKITEM NAME="Toor Dal 1 kg"><PARENT>Pulses</PARENT><BASEUNITS>Nos</BASEUNITS>
            <STANDARDPRICELIST.LIST><RATE>160/Nos</RATE></STANDARDPRICELIST.LIST></STOCKITEM></TALLYMESSAGE>
        </REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>
        """;

    /// <summary>
    /// The XML master comes in through the same review and save as a spreadsheet; directly
    /// projecting it shows a decimal zero opening balance is accepted and a file that also holds a
    /// voucher is refused.
    /// </summary>
    [Fact]
    public async Task Tally_master_items_come_in_for_review_asking_only_their_gst_and_a_voucher_file_is_refused()
    {
        using var books = new TestBooks();
        var import = books.Get<OfflineMasterImportClient>();

        // The XML arrives as UTF-8 bytes with an .xml name, through the same ReviewAsync the Excel
        // files use.
        var review = await import.ReviewAsync(Encoding.UTF8.GetBytes(TallyItems), "Masters.xml", entity: "items");

        // A Tally master names no GST rate, so each row waits for one.
        Assert.True(review.Success, review.Error);
        var summary = review.Value!.Summary;
        // Two data rows, neither valid until a GST rate is supplied.
        Assert.Equal((2, 0), (summary.DataRows, summary.ValidRows));
        Assert.All(summary.Issues, i => Assert.Equal("item.gstRate", i.Field));
        // Each correction names a sheet row, a field and the new value; the two items are rows 2
        // and 3, and nothing is left out.
        var saved = await import.SaveAsync(new CloudImportSave(review.Value.SessionToken,
            [new(2, "item.gstRate", "5"), new(3, "item.gstRate", "5")], []));
        Assert.True(saved.Success, saved.Error);
        Assert.Equal(2, saved.Value!.Added);
        var rice = Assert.Single(books.Get<MasterDataService>().Items("Basmati"));
        Assert.Equal((450m, 400m, "1006"), (rice.SaleRate, rice.PurchaseRate, rice.HsnCode));

        // Tally writes a zero stock with decimals too; that is still a zero-stock file.
        Assert.NotEmpty(TallyXmlMasterProjector.Project(
            Encoding.UTF8.GetBytes(TallyItems.Replace("<OPENINGBALANCE>0 Nos", "<OPENINGBALANCE>0.00 Nos")), "items"));
        // A VOUCHER message is inserted just before the closing REQUESTDATA tag, so masters and a
        // voucher share one file.
        var vouchers = Encoding.UTF8.GetBytes(TallyItems.Replace("</REQUESTDATA>", "<TALLYMESSAGE><VOUCHER/></TALLYMESSAGE></REQUESTDATA>"));
        Assert.Equal("transactions_separate",
            Assert.Throws<ImportFileException>(() => TallyXmlMasterProjector.Project(vouchers, "items")).Code);
    }

    /// <summary>Answers every page with the JSON it was given, as the local model would.</summary>
    private sealed class FixedModel(string json) : ILocalAiChatClient
    {
        /// <summary>
        /// A running total of images received over every call, so a single photo read should leave
        /// it at 1.
        /// </summary>
        public int Images;
        public Task<string> CompleteJsonAsync(string systemPrompt, string userPrompt, IReadOnlyList<LocalAiImage>? images,
            int maxTokens, CancellationToken cancellationToken)
        {
            // A call with no images adds nothing.
            Images += images?.Count ?? 0;
            return Task.FromResult(json);
        }
    }

    /// <summary>
    /// The model double always answers the same bill, whose printed grand total does not reconcile;
    /// the read must still give a draft, and the validator must tie the issue to that total alone.
    /// </summary>
    [Fact]
    public async Task A_photographed_purchase_bill_is_read_into_a_draft_and_totals_that_do_not_add_up_are_refused()
    {
        // 1000 taxable + 25 CGST + 25 SGST is 1050, not the 1150 printed.
        var model = new FixedModel("""
            {"supplierName":"Verma Traders","supplierGstin":"27AAPFU0939F1ZV","invoiceNumber":"VT/118","invoiceDate":"02-04-2026",
             "taxableValue":"1000.00","cgstRate":"2.5","cgstAmount":"25.00","sgstRate":"2.5","sgstAmount":"25.00","grandTotal":"1150.00",
             "lines":[{"serial":"1","description":"Sugar 50 kg bag","hsnSac":"1701","quantity":"1","rate":"1000.00","taxableValue":"1000.00"}]}
            """);
        // The model double is registered as a singleton so the test keeps a handle on its image
        // count.
        using var books = new TestBooks(configure: s => s.AddSingleton<ILocalAiChatClient>(model));
        var photo = Path.Combine(books.Folder, "bill.png");
        // The photo is random bytes under a .png name; the asserts only check that one image
        // reached the model.
        await File.WriteAllBytesAsync(photo, RandomNumberGenerator.GetBytes(256));
        // The inbox folder under the firm's storage is worked out up front so the finally block
        // can remove the entry the read leaves there.
        var inbox = Path.Combine(Meltedex.Billing.Services.DocumentStorage.FirmRoot(CompanyRegistry.DatabaseOf(books.ConnectionString)), "PurchaseInbox");
        try
        {
            var read = await books.Get<PurchaseBillExtractionService>().ReadFileAsync(photo);

            Assert.Null(read.Error);
            Assert.Equal(1, model.Images);
            Assert.Equal(("Verma Traders", "VT/118"), (read.Bill.SupplierName, read.Bill.InvoiceNumber));
            Assert.Equal("1000.00", Assert.Single(read.Bill.Lines).TaxableValue);
            // The read is queued in the inbox as needing review, and its validation lists
            // grand_total_does_not_reconcile.
            Assert.Equal(PurchaseBillInboxStatus.NeedsReview, read.InboxEntry.Status);
            Assert.Contains(read.Validation.Issues, i => i.Code == "grand_total_does_not_reconcile");

            var validator = books.Get<PurchaseBillExtractionValidator>();
            // The state code "27" matches the first two characters of the supplier GSTIN in the
            // model's answer; the dates are the test books' financial year.
            var context = new PurchaseExtractionValidationContext("27", books.Year.StartDate, books.Year.EndDate, BusinessType.Retail);
            // A JSON round trip copies the bill with 1150.00 replaced by 1050.00, which is 1000 +
            // 25 + 25.
            var fixedBill = System.Text.Json.JsonSerializer.Deserialize<ExtractedPurchaseBill>(
                System.Text.Json.JsonSerializer.Serialize(read.Bill).Replace("1150.00", "1050.00"))!;
            // The corrected copy no longer raises the grand-total issue, so the issue came from
            // that printed total.
            Assert.DoesNotContain(validator.Validate(fixedBill, context).Issues, i => i.Code == "grand_total_does_not_reconcile");
        }
        finally
        {
            // Removed only if the read created it.
            if (Directory.Exists(inbox)) Directory.Delete(inbox, recursive: true);
        }
    }

    /// <summary>
    /// Of three inbox bills, two saved as purchases and one not, only a saved bill older than the
    /// 30-day retention loses its stored file, and the daily sweep runs at most once a day.
    /// </summary>
    [Fact]
    public async Task Bill_files_past_the_retention_lose_their_file_once_a_day_and_the_saved_purchase_stays()
    {
        using var books = new TestBooks();
        var inbox = books.Get<PurchaseBillInboxService>();
        var retention = books.Get<PurchaseBillRetentionService>();
        var supplier = Shop.Party(books, "Verma Traders", PartyType.Supplier);
        var sugar = Shop.Item(books, "Sugar 50 kg bag", gst: 5);
        var firm = Meltedex.Billing.Services.DocumentStorage.FirmRoot(CompanyRegistry.DatabaseOf(books.ConnectionString));
        // A PDF bill queued and read; when saved, its purchase gets the file attached, as the purchase screen does.
        async Task<(Guid Id, int? Purchase)> Bill(string number, bool save)
        {
            // Each bill gets its own random 256-byte PDF in the books folder.
            var pdf = Path.Combine(books.Folder, number + ".pdf");
            await File.WriteAllBytesAsync(pdf, RandomNumberGenerator.GetBytes(256));
            // Importing copies the file into the inbox and gives the entry its id.
            var id = (await inbox.ImportFileAsync(pdf)).Id;
            // The entry is stepped through Reading to Ready before anything is applied to it.
            await inbox.SetStatusAsync(id, PurchaseBillInboxStatus.Reading);
            await inbox.SetStatusAsync(id, PurchaseBillInboxStatus.Ready);
            // An unsaved bill stops here, with no purchase and a null purchase id.
            if (!save) return (id, null);
            // One line of one bag at 1000, with the bill's number as the invoice number.
            var purchase = Shop.Purchase(books, supplier, null, number, (sugar, 1, 1000m));
            // The attachment made here is the one later verified after the inbox file is gone.
            Assert.True(books.Get<DocumentService>().AddToPurchase(purchase.Id, pdf).Success);
            // Links the inbox entry to the saved purchase, which makes it one the retention may
            // clear.
            await inbox.MarkAppliedAsync(id, purchase.InvoiceNumber, purchase.Id);
            return (id, purchase.Id);
        }
        // Moves the given bills' last change back by the given days in the inbox's own queue file.
        async Task Age(int days, params Guid[] ids)
        {
            // The queue file sits in the firm folder's PurchaseInbox, which the inbox service
            // reads back, so editing it changes what retention sees.
            var queue = Path.Combine(firm, "PurchaseInbox", "queue.json");
            var entries = System.Text.Json.JsonSerializer.Deserialize<List<PurchaseBillInboxEntry>>(await File.ReadAllTextAsync(queue))!;
            // Only the named entries are moved; with 31 days against the 30-day retention they
            // fall one day past it. Others are written back as they were.
            await File.WriteAllTextAsync(queue, System.Text.Json.JsonSerializer.Serialize(entries.Select(e =>
                ids.Contains(e.Id) ? e with { UpdatedAtUtc = e.UpdatedAtUtc.AddDays(-days) } : e)));
        }
        // True while the stored copy of the bill is still in the inbox's source folder.
        async Task<bool> HasFile(Guid id)
        {
            var entry = (await inbox.ListAsync()).Single(e => e.Id == id);
            return File.Exists(Path.Combine(inbox.SourceFolderPath, entry.StoredFileName));
        }
        try
        {
            var old = await Bill("VT-1", save: true);
            var recent = await Bill("VT-2", save: true);
            var unsaved = await Bill("VT-3", save: false);
            // 30 is the default retention the aging below is measured against.
            Assert.Equal(30, retention.RetentionDays);
            // The old saved bill and the unsaved bill are aged; the recent one stays fresh.
            await Age(31, old.Id, unsaved.Id);

            // Opening the inbox sweeps once and records the day.
            retention.RunDailyInBackground();
            // The background sweep returns before its work is done, so the test polls every 10 ms,
            // for at most 10 seconds, until the cleanup day reads today.
            var waited = System.Diagnostics.Stopwatch.StartNew();
            while (inbox.LastCleanupLocalDate != DateTime.Today && waited.Elapsed < TimeSpan.FromSeconds(10)) await Task.Delay(10);
            // If the sweep never finished, this fails instead of the file checks below.
            Assert.Equal(DateTime.Today, inbox.LastCleanupLocalDate);
            Assert.False(await HasFile(old.Id));
            // The entry stays in the queue with the deletion time recorded; only its file is
            // removed.
            Assert.NotNull((await inbox.ListAsync()).Single(e => e.Id == old.Id).SourceDeletedAtUtc);
            // The purchase's attachment still passes its integrity check after the inbox copy was
            // deleted.
            var attachment = Assert.Single(books.Get<DocumentService>().ForPurchase(old.Purchase!.Value));
            Assert.True(books.Get<DocumentService>().VerifyIntegrity(attachment.Id).Success);
            // A recent bill keeps its file, and so does one never saved as a purchase, however old.
            Assert.True(await HasFile(recent.Id));
            // The unsaved bill is past retention too, yet keeps its file.
            Assert.True(await HasFile(unsaved.Id));

            // A second visit the same day does not sweep again, though the recent bill is now due.
            await Age(31, recent.Id);
            // A second call on the same day; the fixed 100 ms wait gives any sweep time to run.
            retention.RunDailyInBackground();
            await Task.Delay(100);
            Assert.True(await HasFile(recent.Id));
            // A direct RunAsync sweeps regardless of the day already recorded and returns the
            // number of files removed: 1, the recent bill, as the old one is already gone and the
            // unsaved one is kept.
            Assert.Equal(1, await retention.RunAsync());
            Assert.False(await HasFile(recent.Id));
        }
        finally
        {
            // Deleting the firm folder clears the inbox, queue file and stored documents together.
            if (Directory.Exists(firm)) Directory.Delete(firm, recursive: true);
        }
    }

    /// <summary>
    /// Catalogue search matches the start of a word, not text from its middle, and the exact lookup
    /// trims spaces and ignores case.
    /// </summary>
    [Fact]
    public void The_catalogue_finds_a_product_by_the_start_of_its_name()
    {
        // The catalogue is searched per business type, so the books are made as Kirana.
        using var books = new TestBooks(businessType: BusinessType.Kirana);
        var catalogue = books.Get<CatalogueService>();

        var found = catalogue.Search(BusinessType.Kirana, "basm");

        Assert.Contains(found, s => s.DisplayName == "Basmati Rice 1 kg");
        // Every result holds "basm" in its display name, generic name or search text, compared in
        // lower case.
        Assert.All(found, s => Assert.Contains("basm", (s.DisplayName + " " + s.GenericName + " " + s.SearchText).ToLowerInvariant()));
        // "asmati" is in Basmati but not at its start, so nothing is found.
        Assert.Empty(catalogue.Search(BusinessType.Kirana, "asmati"));
        // Leading and trailing spaces and the upper-case KG still find the same product.
        Assert.Equal("Basmati Rice 1 kg", catalogue.FindExact(BusinessType.Kirana, " basmati rice 1 KG ")!.DisplayName);
    }

    /// <summary>The WhatsApp connector: up, answering with a message id, or down.</summary>
    private sealed class Connector : IWhatsAppBridgeClient
    {
        /// <summary>
        /// When set, status reads Disconnected and every send throws as a refused connection would.
        /// </summary>
        public bool Down;
        public List<WhatsAppBridgeSendRequest> Sent { get; } = [];
        /// <summary>
        /// Connecting does nothing more than report the current status.
        /// </summary>
        public Task<WhatsAppBridgeStatus> ConnectAsync(CancellationToken cancellationToken = default) => GetStatusAsync(cancellationToken);
        public Task<WhatsAppBridgeStatus> GetStatusAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new WhatsAppBridgeStatus(Down ? WhatsAppConnectionState.Disconnected : WhatsAppConnectionState.Connected));
        public Task<WhatsAppBridgeSendResult> SendAsync(WhatsAppBridgeSendRequest request, CancellationToken cancellationToken = default)
        {
            // Throws before recording, so Sent holds only requests that went through.
            if (Down) throw new HttpRequestException("Connection refused");
            Sent.Add(request);
            // Every accepted send gets the same provider id, which the sending test finds stored
            // on the message.
            return Task.FromResult(new WhatsAppBridgeSendResult(true, "wamid.TEST1"));
        }
        public Task LogoutAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    /// <summary>A credit sale to a customer with a mobile number, and its message queued with consent.</summary>
    private static (WhatsAppOutboxMessage Message, SalesInvoice Sale) QueueBillMessage(TestBooks books)
    {
        // Two of the saved item are sold on credit to a new customer.
        var item = AskTests.SaveItem(books, "SUG1", "Sugar 1 kg", 20);
        var party = AskTests.SaveParty(books, "Meena Devi", PartyType.Customer);
        var sale = AskTests.CreditSale(books, party.Id, item, 2);
        var messaging = books.Get<WhatsAppMessagingService>();
        var template = messaging.GetSettings().Templates.Single(t => t.DocumentType == WhatsAppDocumentType.SalesInvoice);
        // The sales-invoice template is rendered with the firm, party, invoice number, date and
        // totals; 0m is the amount paid, as the rendered "Paid: ₹0.00" shows.
        var text = WhatsAppMessagingService.RenderTemplate(template.Body,
            new(books.Company.Name, party.Name, "Sales invoice", sale.InvoiceNumber, sale.InvoiceDate, sale.GrandTotal, 0m, sale.GrandTotal));
        Assert.True(text.Success, text.Error);
        Assert.StartsWith($"Thank you for shopping with Test Traders. Invoice {sale.InvoiceNumber}: ₹{sale.GrandTotal:N2}. Paid: ₹0.00;", text.Value);

        // The phone is given with a space and no country code.
        var request = new WhatsAppQueueRequest(Guid.NewGuid(), WhatsAppDocumentType.SalesInvoice, sale.Id, sale.InvoiceNumber, party.Id, "98765 43210", text.Value);
        // Queueing is refused until the customer's consent is recorded.
        Assert.False(messaging.Queue(request).Success);
        // Consent is recorded with a +91 prefix and spaces, and still matches the number in the
        // request.
        Assert.True(messaging.RecordConsent("+91 98765 43210", true, party.Id).Success);
        var queued = messaging.Queue(request);
        Assert.True(queued.Success, queued.Error);
        // A queued message is only stored; nothing is sent until DispatchAsync is called.
        Assert.Equal(WhatsAppOutboxStatus.Queued, queued.Value!.Status);
        return (queued.Value, sale);
    }

    /// <summary>
    /// Reads the message from a fresh context with no tracking, so it reflects what the service
    /// saved rather than an entity it still holds.
    /// </summary>
    private static WhatsAppOutboxMessage Stored(TestBooks books, int id)
    {
        using var db = books.Db();
        return db.WhatsAppOutboxMessages.AsNoTracking().Single(m => m.Id == id);
    }

    /// <summary>
    /// Dispatch hands the queued text to the connector, then stores the provider's id, the Sent
    /// status and one attempt.
    /// </summary>
    [Fact]
    public async Task A_bill_message_queued_with_consent_is_sent_through_the_connector_and_marked_sent()
    {
        var connector = new Connector();
        using var books = new TestBooks(configure: s => s.AddSingleton<IWhatsAppBridgeClient>(connector));
        var (message, sale) = QueueBillMessage(books);

        var sent = await books.Get<WhatsAppMessagingService>().DispatchAsync(message.Id);

        Assert.True(sent.Success, sent.Error);
        var request = Assert.Single(connector.Sent);
        // The number is sent as digits with the country code: "98765 43210" goes out as
        // "919876543210".
        Assert.Equal("919876543210", request.RecipientPhone);
        Assert.Contains(sale.InvoiceNumber, request.MessageText);
        var stored = Stored(books, message.Id);
        Assert.Equal((WhatsAppOutboxStatus.Sent, "wamid.TEST1", 1), (stored.Status, stored.ProviderMessageId, stored.AttemptCount));
    }

    /// <summary>
    /// A send that throws leaves the message Failed with the error and a later retry time;
    /// withdrawing consent then stops every further try.
    /// </summary>
    [Fact]
    public async Task A_bill_message_the_connector_cannot_take_is_marked_failed_with_a_retry_time()
    {
        var connector = new Connector { Down = true };
        using var books = new TestBooks(configure: s => s.AddSingleton<IWhatsAppBridgeClient>(connector));
        var (message, _) = QueueBillMessage(books);

        var sent = await books.Get<WhatsAppMessagingService>().DispatchAsync(message.Id);

        Assert.False(sent.Success);
        var stored = Stored(books, message.Id);
        Assert.Equal(WhatsAppOutboxStatus.Failed, stored.Status);
        Assert.Contains("Connection refused", stored.LastError);
        // The retry time is set in the future, not left due at once.
        Assert.True(stored.NextAttemptAt > DateTime.UtcNow);

        // Once the customer withdraws consent the waiting message is never tried again.
        Assert.True(books.Get<WhatsAppMessagingService>().RecordConsent("9876543210", false).Success);
        // Consent is withdrawn by the bare ten-digit number, and the waiting message turns
        // SkippedNoConsent.
        Assert.Equal(WhatsAppOutboxStatus.SkippedNoConsent, Stored(books, message.Id).Status);
        Assert.False((await books.Get<WhatsAppMessagingService>().DispatchAsync(message.Id)).Success);
        // The count stays at 1: the refused dispatch made no second attempt.
        Assert.Equal(1, Stored(books, message.Id).AttemptCount);
    }

    /// <summary>
    /// Answers every request, whatever its address, with 200 and the installer bytes, counting how
    /// many were made.
    /// </summary>
    private sealed class Downloads(byte[] installer) : HttpMessageHandler
    {
        public int Requests;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(installer) });
        }
    }

    private sealed class AnySigner : IAuthenticodeSigner
    {
        /// <summary>
        /// Reports no signer for any file.
        /// </summary>
        public string? SignerOf(string path) => null;
    }

    /// <summary>
    /// An offer whose signature comes from a key the service does not trust is dropped before any
    /// download; the same offer signed with the trusted key is downloaded and made ready.
    /// </summary>
    [Fact]
    public async Task An_update_offer_whose_signature_does_not_verify_is_refused_before_any_download()
    {
        // A fresh temp folder per run, so leftover installers from other runs cannot be counted.
        var folder = Path.Combine(Path.GetTempPath(), "meltedex-tests", Guid.NewGuid().ToString("N"));
        using var trusted = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var installer = RandomNumberGenerator.GetBytes(1000);
        var sha = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant();
        // Signs the version, size and installer SHA-256 with the given key; the download address
        // is never contacted, as the Downloads handler answers every request.
        DesktopUpdateOffer Offer(ECDsa key) => new("9.1.0", "https://updates.invalid/setup.exe", installer.Length, sha,
            DesktopUpdateSigning.Sign(key, "9.1.0", installer.Length, sha));
        var offer = Offer(stranger);
        var downloads = new Downloads(installer);
        using var http = new HttpClient(downloads);
        // The running version is 1.0.0, older than the 9.1.0 offered, and the only trusted key is
        // the trusted key's public PEM.
        using var updates = new DesktopUpdateService(folder, new Version(1, 0, 0), 10, true,
            (_, _, _) => Task.FromResult(CloudApiResult<DesktopUpdateOffer>.Ok(offer)), http, new AnySigner(), "",
            trustedKeys: [trusted.ExportSubjectPublicKeyInfoPem()]);
        try
        {
            await updates.RunAsync(true);

            Assert.Equal(DesktopUpdateStage.None, updates.State.Stage);
            // No request was made, so the check happened before the download.
            Assert.Equal(0, downloads.Requests);
            Assert.Empty(Directory.EnumerateFiles(folder, "MeltedexBilling-Setup-*"));

            // The same offer signed with the trusted key is fetched and made ready.
            offer = Offer(trusted);
            await updates.RunAsync(true);
            Assert.Equal(DesktopUpdateStage.Ready, updates.State.Stage);
            // The downloaded installer matches the offered bytes exactly.
            Assert.Equal(installer, File.ReadAllBytes(updates.State.InstallerPath!));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// Loading sample data fills a new firm with a fixed set of items, bills and vouchers, and a
    /// second load is refused.
    /// </summary>
    [Fact]
    public void Sample_data_fills_a_new_firm_once()
    {
        using var books = new TestBooks();
        var sample = books.Get<SampleDataService>();

        var loaded = sample.Load();

        Assert.True(loaded.Success, loaded.Error);
        using (var db = books.Db())
        {
            // Counts are exact, so the firm must start empty.
            Assert.Equal(8, db.Items.Count());
            Assert.Equal(3, db.SalesInvoices.Count());
            Assert.Equal(2, db.PurchaseInvoices.Count());
            Assert.Equal(1, db.ReceiptVouchers.Count());
            Assert.Equal(1, db.PaymentVouchers.Count());
            Assert.Equal(650m, db.Items.Single(i => i.ItemName == "Ball Pen (Blue)").CurrentStockQty);
        }
        // The second Load fails rather than adding the set twice.
        Assert.False(sample.Load().Success);
    }

    /// <summary>
    /// One command search returns screens, items with their stock, and bills that open a specific
    /// document.
    /// </summary>
    [Fact]
    public void Command_search_finds_a_screen_an_item_and_a_bill()
    {
        using var books = new TestBooks();
        var rice = AskTests.SaveItem(books, "RICE1", "Basmati Rice", 50);
        var party = AskTests.SaveParty(books, "Ramesh Kumar", PartyType.Customer);
        var sale = AskTests.CreditSale(books, party.Id, rice, 3);
        var search = books.Get<CommandSearchService>();

        // A screen result has a key and no target document.
        Assert.Contains(search.Search("sales list"), r => r.Key == "sales" && r.Target is null);
        // The item result points at the items master, and its text carries the stock left after
        // the sale of 3.
        Assert.Contains(search.Search("basmati"), r => r.Key == "itemsmaster" && r.Text.Contains("Basmati Rice") && r.Text.Contains("stock 47"));
        // Of the results for the invoice number, exactly one carries a target; it opens the sales
        // screen at that sales invoice.
        var bill = Assert.Single(search.Search(sale.InvoiceNumber), r => r.Target is not null);
        Assert.Equal(("sales", DocumentKind.SalesInvoice, sale.Id), (bill.Key, bill.Target!.Kind, bill.Target.Id));
    }

    /// <summary>A file of the given size that holds no data (sparse where the disk allows), in a folder made for it.</summary>
    private static void SizedFile(string path, long size)
    {
        // Creates the parent folders, which the pack layout's nested paths need.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var file = File.Create(path);
        // File.Create truncates an existing file, so calling SizedFile again on the same path
        // resizes it, as the status test does for the projector.
        file.SetLength(size);
    }

    // The manifest is fixed in code with the real model's and engines' sizes and SHA-256, so no
    // small payload can ever pass: the offline install is tested refusing a wrong file. The pack
    // folder is the installer's root parameter, here a temp folder instead of the machine-wide one.
    [Fact]
    public async Task An_offline_AI_pack_payload_with_a_wrong_model_file_is_refused_and_nothing_is_installed()
    {
        // The payload and the pack root are separate folders, so the test can show the root was
        // never created.
        var payload = Path.Combine(Path.GetTempPath(), "meltedex-tests", Guid.NewGuid().ToString("N"));
        var root = Path.Combine(payload, "pack");
        Directory.CreateDirectory(payload);
        try
        {
            // A 1 KB random file under the model's file name cannot match the manifest's size.
            await File.WriteAllBytesAsync(Path.Combine(payload, "Qwen3.5-0.8B-Q6_K.gguf"), RandomNumberGenerator.GetBytes(1024));
            // Built as --install-ai-pack-offline-all builds it.
            using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            var installer = new LocalAiPackInstaller(http, new LocalAiArtifactVerifier());

            // The installer throws InvalidDataException for the bad payload instead of returning a
            // failure.
            var refused = await Assert.ThrowsAsync<InvalidDataException>(() => installer.InstallOfflineAllAsync(payload, root));

            // The message names the model's id and the WrongSize status.
            Assert.Contains($"{LocalAiArtifactManifest.Model.Id} in the payload folder is {LocalAiArtifactStatus.WrongSize}", refused.Message);
            // The root does not exist, so the payload was checked before anything was written.
            Assert.False(Directory.Exists(root));
        }
        finally
        {
            Directory.Delete(payload, recursive: true);
        }
    }

    // The Tools card `localai` asks the status service over the folder the layout setting names.
    // Files of the manifest's sizes but not its bytes stand for a damaged pack: the quick status
    // goes by sizes, the full check by SHA-256.
    [Fact]
    public async Task The_Tools_card_finds_no_AI_pack_then_one_of_the_right_sizes_that_its_full_check_finds_damaged()
    {
        var root = Path.Combine(Path.GetTempPath(), "meltedex-tests", Guid.NewGuid().ToString("N"));
        // The layout is registered over a temp root, so the status service looks there instead of
        // the machine-wide folder.
        using var books = new TestBooks(configure: s => s.AddSingleton(new LocalAiInstallationLayout(root)));
        var status = books.Get<LocalAiPackStatusService>();
        var layout = books.Get<LocalAiInstallationLayout>();
        try
        {
            // An empty root reports nothing installed, no backends, and a failed full check.
            Assert.Equal((false, 0), (status.GetQuickStatus().Installed, status.GetQuickStatus().InstalledBackends.Count));
            Assert.False(await status.VerifyInstalledPackAsync());

            SizedFile(layout.ModelPath, LocalAiArtifactManifest.Model.DownloadSize);
            // The projector is one byte short, and that alone keeps the quick status from
            // reporting installed.
            SizedFile(layout.ProjectorPath, LocalAiArtifactManifest.Projector.DownloadSize - 1);
            // A one-byte server file is enough for the quick status here.
            SizedFile(layout.CpuServerPath, 1);
            var cpuArchive = Path.Combine(root, LocalAiArtifactManifest.CpuRuntime.RelativePath);
            SizedFile(cpuArchive, LocalAiArtifactManifest.CpuRuntime.DownloadSize);
            Assert.False(status.GetQuickStatus().Installed);

            // Rewriting the projector at its exact manifest size makes every checked size match.
            SizedFile(layout.ProjectorPath, LocalAiArtifactManifest.Projector.DownloadSize);
            var quick = status.GetQuickStatus();
            Assert.True(quick.Installed);
            // Only the CPU backend is listed, as only the CPU runtime archive was made.
            Assert.Equal([LocalAiBackendKind.Cpu], quick.InstalledBackends);
            Assert.False(await status.VerifyInstalledPackAsync());
            // The archive has the right size but zero bytes, so hashing it gives WrongHash, which
            // is why the full check above fails.
            var damaged = await books.Get<LocalAiArtifactVerifier>().VerifyAsync(root, LocalAiArtifactManifest.CpuRuntime);
            Assert.Equal(LocalAiArtifactStatus.WrongHash, damaged.Status);
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
        }
    }
}
