using System.Text.Json;
using CloudServer;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Meltedex.Billing.Tests;

/// The cloud sync jobs: a bill queued (or not) for the cloud, the push with the cloud unreachable,
/// a bill made on the phone pulled into the books, and the locked period on both paths.
[Collection("LicenseRuntime")]
public class CloudSyncTests
{
    [Fact]
    public void An_unlinked_firms_bill_is_numbered_locally_and_queues_nothing()
    {
        using var books = new TestBooks();

        var saved = books.Get<InvoiceService>().CreateSalesInvoice(Bills.TwoLines(books));

        Assert.True(saved.Success, saved.Error);
        Assert.StartsWith("INV", saved.Value!.InvoiceNumber);
        Assert.Null(saved.Value.CloudDocumentSyncId);
        using var db = books.Db();
        Assert.Empty(db.CloudSyncOutboxMessages);
    }

    [Fact]
    public void A_linked_firms_bill_takes_a_leased_number_and_queues_one_command_with_a_stable_fingerprint()
    {
        using var rig = CloudRig.Live();

        var saved = rig.Books.Get<InvoiceService>().CreateSalesInvoice(Bills.TwoLines(rig.Books));

        Assert.True(saved.Success, saved.Error);
        Assert.Equal("D101/0001", saved.Value!.InvoiceNumber);
        using var db = rig.Books.Db();
        var row = Assert.Single(db.CloudSyncOutboxMessages, x => x.AggregateType == "SalesInvoice");
        Assert.Equal(("sales-invoice.create.v1", saved.Value.CloudDocumentSyncId!.Value.ToString("N"), CloudSyncOutboxStatus.Pending),
            (row.CommandType, row.AggregateId, row.Status));
        // The same command, however its JSON is spaced, has the same fingerprint; queued again it
        // is the same row, and another payload under its operation id is refused.
        var command = new CloudSyncCommand(row.OperationId, row.DeviceId, row.CommandType, row.AggregateType, row.AggregateId,
            JsonSerializer.Serialize(JsonDocument.Parse(row.PayloadJson), new JsonSerializerOptions { WriteIndented = true }));
        Assert.Equal(row.PayloadSha256, CloudSyncCommandFingerprint.Create(command).Value!.PayloadSha256);
        var outbox = rig.Books.Get<CloudSyncOutboxService>();
        using var tx = db.Database.BeginTransaction();
        Assert.Equal(row.Id, outbox.EnqueueInCurrentTransaction(db, command).Value!.Id);
        Assert.Equal("That operation id is already attached to a different sync command.",
            outbox.EnqueueInCurrentTransaction(db, command with { PayloadJson = "{}" }).Error);
    }

    [Fact]
    public async Task A_push_with_the_cloud_unreachable_keeps_the_command_pending_with_the_failure_and_retries_it_later()
    {
        using var rig = CloudRig.Live();
        Assert.True(rig.Books.Get<InvoiceService>().CreateSalesInvoice(Bills.TwoLines(rig.Books)).Success);
        var dispatcher = rig.Books.Get<CloudSyncDispatcher>();

        var attempt = System.Diagnostics.Stopwatch.StartNew();
        var report = await dispatcher.DispatchOnceAsync();
        attempt.Stop();

        // The bill and the master changes it brought (customer, its ledger, the items) go in one upload.
        Assert.Equal((5, 5, CloudSyncTransportFailure.Network), (report.Sent, report.Retrying, report.Failure));
        using (var db = rig.Books.Db())
        {
            var row = db.CloudSyncOutboxMessages.Single(x => x.AggregateType == "SalesInvoice");
            Assert.Equal((CloudSyncOutboxStatus.Pending, 1, report.FailureCode), (row.Status, row.AttemptCount, row.LastErrorCode));
            var wait = row.NextAttemptAtUtc!.Value - row.LastAttemptAtUtc!.Value;
            // The wait runs from the failure, so it is the retry delay plus the time the attempt took.
            Assert.InRange(wait, CloudSyncDispatcher.RetryDelay(1, dispatcher.Options, 1), CloudSyncDispatcher.RetryDelay(1, dispatcher.Options, 0) + attempt.Elapsed);
        }
        // Inside their wait they are not sent again; once the wait is cleared, they are.
        Assert.Equal(0, (await dispatcher.DispatchOnceAsync()).Sent);
        Assert.Equal(5, await dispatcher.ClearBackoffAsync());
        Assert.Equal(5, (await dispatcher.DispatchOnceAsync()).Sent);
        using (var db = rig.Books.Db())
            Assert.Equal(2, db.CloudSyncOutboxMessages.Single(x => x.AggregateType == "SalesInvoice").AttemptCount);
    }

    [Fact]
    public async Task A_bill_made_on_the_phone_is_posted_once_and_a_bill_already_here_or_delivered_again_is_not()
    {
        var feed = new Feed();
        using var rig = CloudRig.Live(s => s.AddSingleton<ICloudChangePullTransport>(feed));
        var own = rig.Books.Get<InvoiceService>().CreateSalesInvoice(Bills.TwoLines(rig.Books));
        Assert.True(own.Success, own.Error);
        var ownRow = feed.Echo(rig.Books);
        var phone = feed.PhoneBill(ownRow, "M201/0001");
        var sync = rig.Books.Get<CloudInboundSyncService>();

        var first = await sync.PullOnceAsync();

        // This PC's own bill coming back is already here; the phone's bill is posted.
        Assert.Equal((2, 1, 1, 2L, (string?)null), (first.Received, first.Applied, first.AlreadyPresent, first.Cursor, first.ErrorCode));
        using (var db = rig.Books.Db())
        {
            var posted = db.SalesInvoices.Include(x => x.Party).Single(x => x.InvoiceNumber == "M201/0001");
            Assert.Equal(("Asha Traders", own.Value!.GrandTotal), (posted.Party!.Name, posted.GrandTotal));
        }
        // The same change delivered again under a later sequence is held as a conflict, not posted twice.
        feed.Events.Add(phone with { Sequence = 3 });
        var second = await sync.PullOnceAsync();
        Assert.Equal((0, 2L, "inbound.receipt-conflict"), (second.Applied, second.Cursor, second.ErrorCode));
        using (var db = rig.Books.Db())
            Assert.Equal(2, db.SalesInvoices.Count());
    }

    [Fact]
    public async Task A_page_whose_payload_was_altered_or_that_skips_a_sequence_is_refused_whole_until_the_cloud_sends_it_intact()
    {
        var feed = new Feed();
        using var rig = CloudRig.Live(s => s.AddSingleton<ICloudChangePullTransport>(feed));
        Assert.True(rig.Books.Get<InvoiceService>().CreateSalesInvoice(Bills.TwoLines(rig.Books)).Success);
        var phone = feed.PhoneBill(feed.Echo(rig.Books, deliver: false), "M201/0001");
        var sync = rig.Books.Get<CloudInboundSyncService>();

        feed.Events[0] = phone with { PayloadSha256 = new string('A', 64) };
        Assert.Equal((0, 0L, "pull.payload-hash-mismatch"), Summary(await sync.PullOnceAsync()));
        feed.Events[0] = phone with { Sequence = 2 };
        Assert.Equal((0, 0L, "pull.sequence-gap"), Summary(await sync.PullOnceAsync()));
        using (var db = rig.Books.Db())
            Assert.Equal(1, db.SalesInvoices.Count());

        feed.Events[0] = phone;
        Assert.Equal((1, 1L, (string?)null), Summary(await sync.PullOnceAsync()));
        static (int, long, string?) Summary(CloudInboundSyncReport r) => (r.Applied, r.Cursor, r.ErrorCode);
    }

    [Fact]
    public async Task In_a_locked_period_this_PCs_bill_is_refused_and_a_phone_bill_the_cloud_accepted_is_posted_for_review()
    {
        var feed = new Feed();
        using var rig = CloudRig.Live(s => s.AddSingleton<ICloudChangePullTransport>(feed));
        var bill = Bills.TwoLines(rig.Books);
        Assert.True(rig.Books.Get<InvoiceService>().CreateSalesInvoice(bill).Success);
        var template = feed.Echo(rig.Books, deliver: false);
        var companies = rig.Books.Get<CompanyService>();
        Assert.True(companies.SetBooksLock(rig.Books.Company.Id, DateTime.Today).Success);
        rig.Books.Get<AppSession>().CurrentCompany = companies.GetCurrentCompany();

        var refused = rig.Books.Get<InvoiceService>().CreateSalesInvoice(bill);
        Assert.StartsWith($"Books are locked till {DateTime.Today:dd-MM-yyyy}", refused.Error);

        var lockedThrough = DateOnly.FromDateTime(DateTime.Today);
        feed.PhoneBill(template, "M201/0002", CloudLateLockedEntry.AcknowledgementCode(lockedThrough));
        var pulled = await rig.Books.Get<CloudInboundSyncService>().PullOnceAsync();
        Assert.Equal((1, (string?)null), (pulled.Applied, pulled.ErrorCode));
        using var db = rig.Books.Db();
        var review = Assert.Single(db.AuditLogs, x => x.Action == CloudLateLockedEntry.AuditAction);
        Assert.Equal("M201/0002", review.Reference);
        Assert.Contains($"books locked through {lockedThrough:dd-MM-yyyy}", review.Detail);
    }

    [Fact]
    public async Task Masters_made_or_changed_on_one_PC_arrive_on_the_other_and_a_year_the_cloud_opens_is_added()
    {
        await using var pcs = await TwoPcs.StartAsync();
        var here = pcs.Here.Books;
        var masters = here.Get<MasterDataService>();
        // The bulk item sheet adds a new unit with its item; the item form adds a new category.
        var sheet = masters.CreateItemsBulk([new BulkItemInput { RowNumber = 1, ItemCode = "WSH6", ItemName = "Washers 6mm",
            UnitSymbol = "BOX", HsnCode = "7318", SellingPrice = 25, Mrp = 30, GstPercent = 18 }], here.Company.BusinessType);
        Assert.True(sheet.SavedCount == 1, string.Join("; ", sheet.Errors.Select(e => e.Message)));
        var category = masters.EnsureCategory("Fasteners");
        var party = new Party { Name = "Kiran Hardware", PartyType = PartyType.Supplier, StateCode = "29", Gstin = "29ABCDE1234F1Z5", Phone = "9811002233", City = "Bengaluru" };
        Assert.True(masters.SaveParty(party).Success);
        Assert.True(masters.SaveLedger(new Ledger { Name = "Shop Rent", LedgerGroupId = masters.LedgerGroups().First(g => g.Name == "Indirect Expenses").Id }).Success);
        var item = new Item { ItemCode = "NUT8", ItemName = "Hex nuts 8mm", PrimaryUnitId = masters.Units().First(u => u.Symbol == "BOX").Id,
            TaxSlabId = masters.TaxSlabs().First(t => t.IgstRate == 18).Id, CategoryId = category, HsnCode = "7318", SaleRate = 40, Mrp = 50,
            TrackBatches = true };
        var savedItem = masters.SaveItem(item);
        Assert.True(savedItem.Success, savedItem.Error);
        // A batch-tracked item's batches are entered in Stock Entry.
        var batch = here.Get<StockService>().AdjustBatch(item.Id, null, 12, "Counted on shelf", "N-24", DateTime.Today.AddYears(2), 50m, 30m);
        Assert.True(batch.Success, batch.Error);
        // A year the cloud opens comes to every device as a year delta, as the phone's contract has it.
        var next = new FinancialYearDeltaV1(Guid.NewGuid(), 0, 1, FinancialYearRollover.LabelFor(here.Year.EndDate.AddDays(1)),
            DateOnly.FromDateTime(here.Year.EndDate.AddDays(1)), DateOnly.FromDateTime(here.Year.EndDate.AddYears(1)), false, false);
        var year = CloudSyncCommandFingerprint.Create(new CloudSyncCommand(Guid.NewGuid(), Guid.NewGuid(), "master.financial-year.delta.v1",
            nameof(FinancialYear), next.SyncId.ToString("N"), JsonSerializer.Serialize(next, new JsonSerializerOptions(JsonSerializerDefaults.Web)))).Value!;
        pcs.Cloud.Book.Events.Add(new SyncChangeEventResponse(pcs.Cloud.Book.Events.Count + 1, year.OperationId, year.DeviceId, year.CommandType,
            year.AggregateType, year.AggregateId, DateTimeOffset.UtcNow, year.PayloadSha256, JsonDocument.Parse(year.NormalizedPayloadJson).RootElement));

        await pcs.SyncAsync();

        pcs.AssertSame(Masters);
        using (var db = CloudRig.Db(pcs.There))
        {
            Assert.Equal(("Kiran Hardware", "Sundry Creditors"), db.Ledgers.Where(l => l.Id == db.Parties.Single(p => p.SyncId == party.SyncId).LedgerId).Select(l => ValueTuple.Create(l.Name, l.LedgerGroup!.Name)).Single());
            Assert.Equal((next.Label, false), db.FinancialYears.Where(y => y.SyncId == next.SyncId).Select(y => ValueTuple.Create(y.Label, y.IsCurrent)).Single());
        }
        // A change to a party goes across as its next revision.
        party.Phone = "9811004455";
        party.City = "Mysuru";
        Assert.True(masters.SaveParty(party).Success);
        Assert.Equal(1, await pcs.SyncAsync());
        pcs.AssertSame(Masters);
        await pcs.RedeliverAsync();
    }

    [Fact]
    public async Task A_sales_bill_corrected_and_then_cancelled_on_one_PC_is_replaced_and_cancelled_on_the_other()
    {
        SalesInvoiceRequest bill = null!;
        await using var pcs = await TwoPcs.StartAsync(books => bill = Bills.TwoLines(books));
        var invoices = pcs.Here.Books.Get<InvoiceService>();
        var sale = invoices.CreateSalesInvoice(bill);
        Assert.True(sale.Success, sale.Error);
        await pcs.SyncAsync();

        bill.Lines[0].Quantity = 6;
        var corrected = invoices.ReplaceSalesInvoice(sale.Value!.Id, bill);
        Assert.True(corrected.Success, corrected.Error);
        Assert.Equal(1, await pcs.SyncAsync());
        pcs.AssertSame(SalesBills);
        using (var db = CloudRig.Db(pcs.There))
        {
            var old = db.SalesInvoices.Single(x => x.CloudDocumentSyncId == sale.Value.CloudDocumentSyncId);
            Assert.Equal((InvoiceStatus.Cancelled, corrected.Value!.CloudDocumentSyncId), (old.Status, db.SalesInvoices.Single(x => x.Id == old.ReplacedByInvoiceId).CloudDocumentSyncId));
        }

        Assert.True(invoices.CancelSalesInvoice(corrected.Value.Id, "Customer returned the goods").Success);
        Assert.Equal(1, await pcs.SyncAsync());
        pcs.AssertSame(SalesBills);
        using (var db = CloudRig.Db(pcs.There))
            Assert.All(db.SalesInvoices, x => Assert.Equal(InvoiceStatus.Cancelled, x.Status));
        await pcs.RedeliverAsync();
    }

    [Fact]
    public async Task A_sales_bill_moved_to_another_customer_with_its_receipt_moves_the_receipt_on_the_other_PC()
    {
        SalesInvoiceRequest bill = null!;
        Party other = null!;
        await using var pcs = await TwoPcs.StartAsync(books =>
        {
            bill = Bills.TwoLines(books);
            other = new Party { Name = "Meena Stores", PartyType = PartyType.Customer, StateCode = "27" };
            Assert.True(books.Get<MasterDataService>().SaveParty(other).Success);
        });
        var books = pcs.Here.Books;
        var sale = books.Get<InvoiceService>().CreateSalesInvoice(bill);
        Assert.True(sale.Success, sale.Error);
        using (var db = books.Db())
        {
            var receipt = books.Get<VoucherService>().CreateReceipt(new ReceiptVoucher
            {
                VoucherDate = DateTime.Today, AgainstLedgerId = db.Parties.Single(p => p.Id == bill.PartyId).LedgerId, Amount = 500m,
                PaymentMode = PaymentMode.Cash, BankCashLedgerId = db.Ledgers.First(l => l.Name == "Cash").Id,
            }, sale.Value!.Id);
            Assert.True(receipt.Success, receipt.Error);
            await pcs.SyncAsync();
            bill.PartyId = other.Id;
            bill.ReceiptMoves = [new ReceiptMoveInput(receipt.Value!.Id, ReceiptMoveKind.ReassignToSelectedCustomer)];
        }

        var corrected = books.Get<InvoiceService>().ReplaceSalesInvoice(sale.Value.Id, bill);
        Assert.True(corrected.Success, corrected.Error);
        await pcs.SyncAsync();

        Assert.Contains(pcs.Cloud.Book.Events, e => e.CommandType == "sales-invoice.replace.v2");
        pcs.AssertSame(SalesBills);
        pcs.AssertSame(db => db.ReceiptVouchers.Include(x => x.Party).AsEnumerable()
            .Select(x => $"{x.VoucherNumber} {x.Status} {x.Party?.Name} {x.Amount:0.00}"));
        await pcs.RedeliverAsync();
    }

    [Fact]
    public async Task A_purchase_made_corrected_and_cancelled_on_one_PC_is_posted_replaced_and_cancelled_on_the_other()
    {
        PurchaseInvoiceRequest bill = null!;
        await using var pcs = await TwoPcs.StartAsync(books => bill = Purchase(books, Bills.TwoLines(books)));
        var invoices = pcs.Here.Books.Get<InvoiceService>();

        var purchase = invoices.CreatePurchaseInvoice(bill);
        Assert.True(purchase.Success, purchase.Error);
        Assert.Equal(1, await pcs.SyncAsync());
        pcs.AssertSame(PurchaseBills);

        bill.Lines[0].Quantity = 30;
        bill.SupplierInvoiceNumber = "KH/778-R";
        var corrected = invoices.ReplacePurchaseInvoice(purchase.Value!.Id, bill);
        Assert.True(corrected.Success, corrected.Error);
        Assert.Equal(1, await pcs.SyncAsync());
        pcs.AssertSame(PurchaseBills);

        Assert.True(invoices.CancelPurchaseInvoice(corrected.Value!.Id, "Wrong supplier").Success);
        Assert.Equal(1, await pcs.SyncAsync());
        pcs.AssertSame(PurchaseBills);
        using (var db = CloudRig.Db(pcs.There))
            Assert.All(db.PurchaseInvoices, x => Assert.Equal(InvoiceStatus.Cancelled, x.Status));
        await pcs.RedeliverAsync();
    }

    [Fact]
    public async Task A_sales_return_made_and_cancelled_on_one_PC_is_posted_and_cancelled_on_the_other()
    {
        SalesInvoiceRequest bill = null!;
        await using var pcs = await TwoPcs.StartAsync(books =>
        {
            bill = Bills.TwoLines(books);
            Assert.True(books.Get<InvoiceService>().CreatePurchaseInvoice(Purchase(books, bill)).Success);
        });
        var books = pcs.Here.Books;
        var sale = books.Get<InvoiceService>().CreateSalesInvoice(bill);
        Assert.True(sale.Success, sale.Error);
        await pcs.SyncAsync();

        var notes = books.Get<CreditNoteService>();
        var note = notes.Create(new CreditNoteRequest
        {
            PartyId = bill.PartyId, AgainstSalesInvoiceId = sale.Value!.Id, RefundMode = RefundMode.Cash,
            Lines = [new() { ItemId = bill.Lines[0].ItemId, Quantity = 3, Rate = 100m }],
        });
        Assert.True(note.Success, note.Error);
        Assert.Equal(1, await pcs.SyncAsync());
        pcs.AssertSame(SalesReturns);

        var cancelled = notes.Cancel(note.Value!.Id, "Entered twice");
        Assert.True(cancelled.Success, cancelled.Error);
        Assert.Equal(1, await pcs.SyncAsync());
        pcs.AssertSame(SalesReturns);
        using (var db = CloudRig.Db(pcs.There))
            Assert.Equal(InvoiceStatus.Cancelled, db.CreditNotes.Single().Status);
        await pcs.RedeliverAsync();
    }

    [Fact]
    public async Task A_purchase_return_made_and_cancelled_on_one_PC_is_posted_and_cancelled_on_the_other()
    {
        PurchaseInvoiceRequest bill = null!;
        await using var pcs = await TwoPcs.StartAsync(books => bill = Purchase(books, Bills.TwoLines(books)));
        var books = pcs.Here.Books;
        var purchase = books.Get<InvoiceService>().CreatePurchaseInvoice(bill);
        Assert.True(purchase.Success, purchase.Error);
        await pcs.SyncAsync();

        var notes = books.Get<DebitNoteService>();
        var note = notes.Create(new DebitNoteRequest
        {
            PartyId = bill.PartyId, AgainstPurchaseInvoiceId = purchase.Value!.Id, RefundMode = RefundMode.Refund,
            Lines = [new() { ItemId = bill.Lines[0].ItemId, Quantity = 5, Rate = 60m }],
        });
        Assert.True(note.Success, note.Error);
        Assert.Equal(1, await pcs.SyncAsync());
        pcs.AssertSame(PurchaseReturns);

        Assert.True(notes.Cancel(note.Value!.Id, "Supplier took none back").Success);
        Assert.Equal(1, await pcs.SyncAsync());
        pcs.AssertSame(PurchaseReturns);
        using (var db = CloudRig.Db(pcs.There))
            Assert.Equal(InvoiceStatus.Cancelled, db.DebitNotes.Single().Status);
        await pcs.RedeliverAsync();
    }

    [Fact]
    public async Task A_sales_order_made_and_changed_on_one_PC_arrives_as_it_now_stands_on_the_other()
    {
        SalesInvoiceRequest bill = null!;
        await using var pcs = await TwoPcs.StartAsync(books => bill = Bills.TwoLines(books));
        var orders = pcs.Here.Books.Get<OrderService>();
        var request = new SalesOrderRequest { PartyId = bill.PartyId, Narration = "Deliver Monday",
            Lines = [new() { ItemId = bill.Lines[0].ItemId, Quantity = 4, Rate = 100m }] };
        var order = orders.Create(request);
        Assert.True(order.Success, order.Error);
        Assert.Equal(1, await pcs.SyncAsync());
        pcs.AssertSame(SalesOrders);

        request.Lines.Add(new() { ItemId = bill.Lines[1].ItemId, Quantity = 1, Rate = 90m });
        Assert.True(orders.Update(order.Value!.Id, request).Success);
        Assert.Equal(1, await pcs.SyncAsync());
        pcs.AssertSame(SalesOrders);
        await pcs.RedeliverAsync();
    }

    [Fact]
    public async Task A_purchase_order_made_changed_and_cancelled_on_one_PC_arrives_as_it_now_stands_on_the_other()
    {
        PurchaseInvoiceRequest bill = null!;
        await using var pcs = await TwoPcs.StartAsync(books => bill = Purchase(books, Bills.TwoLines(books)));
        var orders = pcs.Here.Books.Get<PurchaseOrderService>();
        var request = new PurchaseOrderRequest { PartyId = bill.PartyId, ExpectedDate = DateTime.Today.AddDays(7),
            Lines = [new() { ItemId = bill.Lines[0].ItemId, Quantity = 50, Rate = 60m }] };
        var order = orders.Create(request);
        Assert.True(order.Success, order.Error);
        Assert.Equal(1, await pcs.SyncAsync());
        pcs.AssertSame(PurchaseOrders);

        request.Lines[0].Quantity = 80;
        Assert.True(orders.Update(order.Value!.Id, request).Success);
        Assert.Equal(1, await pcs.SyncAsync());
        pcs.AssertSame(PurchaseOrders);

        Assert.True(orders.Cancel(order.Value.Id).Success);
        Assert.Equal(1, await pcs.SyncAsync());
        pcs.AssertSame(PurchaseOrders);
        await pcs.RedeliverAsync();
    }

    /// A supplier bill from another state for the items of <paramref name="sale"/>, as the purchase screen sends it.
    static PurchaseInvoiceRequest Purchase(TestBooks books, SalesInvoiceRequest sale)
    {
        var supplier = new Party { Name = "Kiran Hardware", PartyType = PartyType.Supplier, StateCode = "29", Gstin = "29ABCDE1234F1Z5" };
        Assert.True(books.Get<MasterDataService>().SaveParty(supplier).Success);
        return new PurchaseInvoiceRequest
        {
            PartyId = supplier.Id, SupplierInvoiceNumber = "KH/778", SupplierInvoiceDate = DateTime.Today, IsCredit = true,
            Lines = [new() { ItemId = sale.Lines[0].ItemId, Quantity = 40, Rate = 60m }, new() { ItemId = sale.Lines[1].ItemId, Quantity = 5, Rate = 55m }],
        };
    }

    static string Money(params decimal[] amounts) => string.Join(" ", amounts.Select(x => x.ToString("0.00")));

    static IEnumerable<string> Masters(BillingDbContext db) =>
        db.Units.AsEnumerable().Select(x => $"unit {x.SyncId} {x.SyncRevision} {x.Symbol} {x.Name}")
            .Concat(db.ItemCategories.AsEnumerable().Select(x => $"category {x.SyncId} {x.SyncRevision} {x.Name}"))
            .Concat(db.Parties.Include(x => x.Ledger).AsEnumerable().Select(x => $"party {x.SyncId} {x.SyncRevision} {x.Name} {x.PartyType} {x.StateCode} {x.Gstin} {x.Phone} {x.City} {x.Ledger?.SyncId}"))
            .Concat(db.Ledgers.Include(x => x.LedgerGroup).AsEnumerable().Select(x => $"ledger {x.SyncId} {x.SyncRevision} {x.Name} {x.LedgerGroup?.Name}"))
            .Concat(db.Items.Include(x => x.PrimaryUnit).Include(x => x.Category).Include(x => x.TaxSlab).AsEnumerable()
                .Select(x => $"item {x.SyncId} {x.SyncRevision} {x.ItemCode} {x.ItemName} {x.PrimaryUnit?.Symbol} {x.Category?.Name} {x.HsnCode} {x.TaxSlab?.IgstRate:0.##} {Money(x.SaleRate, x.Mrp)} {x.TrackBatches}"))
            .Concat(db.ItemBatches.Include(x => x.Item).AsEnumerable().Select(x => $"batch {x.SyncId} {x.SyncRevision} {x.Item?.ItemCode} {x.BatchNumber} {x.ExpiryDate:d} {Money(x.Mrp)}"));

    static IEnumerable<string> SalesBills(BillingDbContext db) => db.SalesInvoices.Include(x => x.Party).Include(x => x.Items).ThenInclude(x => x.Item).AsEnumerable()
        .Select(x => $"{x.CloudDocumentSyncId} {x.InvoiceNumber} {x.Status} {x.Party!.Name} {Money(x.TotalTaxable, x.TotalCgst, x.TotalSgst, x.TotalIgst, x.GrandTotal)} | "
            + string.Join("; ", x.Items.Select(l => $"{l.Item!.ItemCode} {Money(l.Quantity, l.Rate, l.Taxable, l.CgstAmount, l.SgstAmount, l.LineTotal)}").Order()));

    static IEnumerable<string> PurchaseBills(BillingDbContext db) => db.PurchaseInvoices.Include(x => x.Party).Include(x => x.Items).ThenInclude(x => x.Item).AsEnumerable()
        .Select(x => $"{x.CloudDocumentSyncId} {x.InvoiceNumber} {x.SupplierInvoiceNumber} {x.Status} {x.Party!.Name} {Money(x.TotalTaxable, x.TotalIgst, x.GrandTotal)} | "
            + string.Join("; ", x.Items.Select(l => $"{l.Item!.ItemCode} {Money(l.Quantity, l.Rate, l.Taxable, l.IgstAmount, l.LineTotal)}").Order()));

    static IEnumerable<string> SalesReturns(BillingDbContext db) => db.CreditNotes.Include(x => x.Party).Include(x => x.Items).ThenInclude(x => x.Item).AsEnumerable()
        .Select(x => $"{x.CloudDocumentSyncId} {x.NoteNumber} {x.Status} {x.Party!.Name} {Money(x.TotalTaxable, x.TotalCgst, x.TotalSgst, x.GrandTotal)} | "
            + string.Join("; ", x.Items.Select(l => $"{l.Item!.ItemCode} {Money(l.Quantity, l.Rate, l.Taxable, l.CgstAmount, l.SgstAmount, l.LineTotal)}").Order()));

    static IEnumerable<string> PurchaseReturns(BillingDbContext db) => db.DebitNotes.Include(x => x.Party).Include(x => x.Items).ThenInclude(x => x.Item).AsEnumerable()
        .Select(x => $"{x.CloudDocumentSyncId} {x.NoteNumber} {x.Status} {x.Party!.Name} {Money(x.TotalTaxable, x.TotalIgst, x.GrandTotal)} | "
            + string.Join("; ", x.Items.Select(l => $"{l.Item!.ItemCode} {Money(l.Quantity, l.Rate, l.Taxable, l.IgstAmount, l.LineTotal)}").Order()));

    static IEnumerable<string> SalesOrders(BillingDbContext db) => db.SalesOrders.Include(x => x.Party).Include(x => x.Items).ThenInclude(x => x.Item).AsEnumerable()
        .Select(x => $"{x.CloudDocumentSyncId} {x.SyncRevision} {x.OrderNumber} {x.OrderDate:d} {x.Status} {x.Party!.Name} {x.Narration} | "
            + string.Join("; ", x.Items.Select(l => $"{l.Item!.ItemCode} {Money(l.Quantity, l.Rate)}").Order()));

    static IEnumerable<string> PurchaseOrders(BillingDbContext db) => db.PurchaseOrders.Include(x => x.Party).Include(x => x.Items).ThenInclude(x => x.Item).AsEnumerable()
        .Select(x => $"{x.CloudDocumentSyncId} {x.SyncRevision} {x.OrderNumber} {x.ExpectedDate:d} {x.Status} {x.Party!.Name} | "
            + string.Join("; ", x.Items.Select(l => $"{l.Item!.ItemCode} {Money(l.Quantity, l.Rate)}").Order()));

    /// This PC and a copy of the firm on another PC, both live on the cloud stand-in: a document
    /// is made here, pushed by this PC's sync runner and pulled by the other's.
    sealed class TwoPcs : IAsyncDisposable
    {
        public CloudRig Here { get; } = new();
        public CloudStandIn Cloud { get; private set; } = null!;
        public ServiceProvider There { get; private set; } = null!;

        /// <paramref name="masters"/> runs before the firm goes live, so what it saves is in both copies.
        public static async Task<TwoPcs> StartAsync(Action<TestBooks>? masters = null)
        {
            var pcs = new TwoPcs();
            pcs.Cloud = await pcs.Here.StartCloudAsync();
            masters?.Invoke(pcs.Here.Books);
            await pcs.Here.GoLiveAsync(pcs.Cloud);
            pcs.There = pcs.Here.CopyToAnotherPc();
            Assert.True((await CloudRig.LinkAsync(pcs.There, pcs.Cloud)).Success);
            return pcs;
        }

        /// Pushes what this PC queued and pulls it on the other; the count the other posted.
        public async Task<int> SyncAsync()
        {
            var pushed = await Here.Books.Get<CloudSyncBackgroundRunner>().SyncNowAsync();
            Assert.Equal((0, 0, (string?)null), (pushed.Outbound.Failed, pushed.Outbound.Retrying, pushed.InboundErrorCode));
            var pulled = await There.GetRequiredService<CloudSyncBackgroundRunner>().SyncNowAsync();
            Assert.Null(pulled.InboundErrorCode);
            return pulled.InboundApplied;
        }

        /// The documents <paramref name="rows"/> reads, every ledger's balance and every item's
        /// and batch's stock are the same on both PCs.
        public void AssertSame(Func<BillingDbContext, IEnumerable<string>> rows)
        {
            Assert.Equal(Read(Here.Books.Services), Read(There));
            IEnumerable<string> Read(IServiceProvider pc)
            {
                using var db = CloudRig.Db(pc);
                return rows(db).Order()
                    .Concat(db.LedgerTransactions.Include(x => x.Ledger).AsEnumerable().GroupBy(x => x.Ledger!.Name)
                        .Select(g => $"{g.Key} {Money(g.Sum(x => x.DebitAmount - x.CreditAmount))}").Order())
                    .Concat(db.Items.AsEnumerable().Select(x => $"{x.ItemCode} {Money(x.CurrentStockQty)}").Order())
                    .Concat(db.ItemBatches.Include(x => x.Item).AsEnumerable().Select(x => $"{x.Item!.ItemCode} {x.BatchNumber} {Money(x.Quantity)}").Order())
                    .ToList();
            }
        }

        /// The other PC reads the whole feed again from the start and posts nothing new.
        public async Task RedeliverAsync()
        {
            using (var db = CloudRig.Db(There))
                db.CloudPullCursors.ExecuteUpdate(s => s.SetProperty(x => x.LastAppliedSequence, 0L));
            var again = await There.GetRequiredService<CloudSyncBackgroundRunner>().SyncNowAsync();
            Assert.Equal((0, (string?)null), (again.InboundApplied, again.InboundErrorCode));
        }

        public async ValueTask DisposeAsync()
        {
            There?.Dispose();
            await Cloud.DisposeAsync();
            Here.Dispose();
        }
    }
}

/// The bills the cloud tests save: two lines for a named customer, as the sales screen sends them.
internal static class Bills
{
    public static SalesInvoiceRequest TwoLines(TestBooks books, DateTime? date = null)
    {
        var masters = books.Get<MasterDataService>();
        using var db = books.Db();
        var unit = db.Units.First().Id;
        var slab = db.TaxSlabs.First(x => x.CgstRate == 9m).Id;
        var party = new Party { Name = "Asha Traders", PartyType = PartyType.Customer, StateCode = "27", Phone = "9822001122" };
        Assert.True(masters.SaveParty(party).Success);
        Item NewItem(string code, string name, decimal rate)
        {
            var item = new Item { ItemCode = code, ItemName = name, PrimaryUnitId = unit, TaxSlabId = slab, SaleRate = rate,
                SalePriceTaxMode = SalePriceTaxMode.Exclusive, HsnCode = "7318" };
            var saved = masters.SaveItem(item);
            Assert.True(saved.Success, saved.Error);
            return item;
        }
        var bolts = NewItem("BOLT10", "Steel bolts 10mm", 100m);
        var wire = NewItem("CUWIRE", "Copper wire", 90m);
        return new SalesInvoiceRequest
        {
            PartyId = party.Id, InvoiceDate = date ?? DateTime.Today, PaymentMode = PaymentMode.Cash, IsCredit = true,
            Lines = [new() { ItemId = bolts.Id, Quantity = 10, Rate = 100m }, new() { ItemId = wire.Id, Quantity = 2, Rate = 90m }],
        };
    }
}

/// The cloud's change feed for this PC, handed in where the desktop's pull transport stands: each
/// pull gets the changes after its cursor, each with the payload hash the cloud computes.
internal sealed class Feed : ICloudChangePullTransport
{
    public List<SyncChangeEventResponse> Events { get; } = [];
    public Guid Phone { get; } = Guid.NewGuid();

    public Task<CloudChangePullResult> PullAsync(long after, int limit, CancellationToken cancellationToken)
    {
        var page = Events.Where(x => x.Sequence > after).Take(limit).ToList();
        return Task.FromResult(CloudChangePullResult.Ok(new SyncChangesResponse(page, page.Count > 0 ? page[^1].Sequence : after, false)));
    }

    SyncChangeEventResponse Add(Guid operation, Guid device, string commandType, string aggregateType, string aggregateId, string payload, string? lateLocked = null)
    {
        var fingerprint = CloudSyncCommandFingerprint.Create(new CloudSyncCommand(operation, device, commandType, aggregateType, aggregateId, payload)).Value!;
        var change = new SyncChangeEventResponse(Events.Count + 1, operation, device, commandType, aggregateType, aggregateId,
            DateTimeOffset.UtcNow, fingerprint.PayloadSha256, JsonDocument.Parse(fingerprint.NormalizedPayloadJson).RootElement, lateLocked);
        Events.Add(change);
        return change;
    }

    /// The bill this PC queued, as the cloud sends it back (or only read, when not delivered).
    public CloudSyncOutboxMessage Echo(TestBooks books, bool deliver = true)
    {
        using var db = books.Db();
        var row = db.CloudSyncOutboxMessages.AsNoTracking().Single(x => x.AggregateType == "SalesInvoice");
        if (deliver) Add(row.OperationId, row.DeviceId, row.CommandType, row.AggregateType, row.AggregateId, row.PayloadJson);
        return row;
    }

    /// A bill made on the phone: the same customer and items as this PC's bill, under the phone's
    /// own identity, number and series.
    public SyncChangeEventResponse PhoneBill(CloudSyncOutboxMessage template, string number, string? lateLocked = null)
    {
        Assert.True(CloudSalesInvoiceCommand.TryDeserialize(template.PayloadJson, out var command));
        var bill = command! with { InvoiceSyncId = Guid.NewGuid(), InvoiceNumber = number, DeviceId = Phone, SeriesAssignmentId = Guid.NewGuid() };
        return Add(Guid.NewGuid(), Phone, template.CommandType, "SalesInvoice", bill.InvoiceSyncId.ToString("N"),
            CloudSalesInvoiceCommand.Serialize(bill), lateLocked);
    }
}
