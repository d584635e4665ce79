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
    /// <summary>
    /// Baseline for the cloud path: books made by plain TestBooks have no link, so a sale keeps its
    /// local series, gets no cloud document id and leaves the outbox empty.
    /// </summary>
    [Fact]
    public void An_unlinked_firms_bill_is_numbered_locally_and_queues_nothing()
    {
        using var books = new TestBooks();

        var saved = books.Get<InvoiceService>().CreateSalesInvoice(Bills.TwoLines(books));

        Assert.True(saved.Success, saved.Error);
        // The local series prefix; a linked firm's number comes from its lease instead, as the
        // next test shows.
        Assert.StartsWith("INV", saved.Value!.InvoiceNumber);
        Assert.Null(saved.Value.CloudDocumentSyncId);
        using var db = books.Db();
        // No outbox row of any kind, not even for the party and items the bill brought, because
        // nothing here is linked.
        Assert.Empty(db.CloudSyncOutboxMessages);
    }

    /// <summary>
    /// Runs on CloudRig.Live, whose Link hands in a sales series lease with prefix D101/ and whose
    /// acknowledged cutover.complete row puts the firm past its handoff, so new work is queued for
    /// the cloud.
    /// </summary>
    [Fact]
    public void A_linked_firms_bill_takes_a_leased_number_and_queues_one_command_with_a_stable_fingerprint()
    {
        using var rig = CloudRig.Live();

        var saved = rig.Books.Get<InvoiceService>().CreateSalesInvoice(Bills.TwoLines(rig.Books));

        Assert.True(saved.Success, saved.Error);
        // First number of the leased series: the prefix D101/ followed by 0001.
        Assert.Equal("D101/0001", saved.Value!.InvoiceNumber);
        using var db = rig.Books.Db();
        // Master changes queued with the bill have other aggregate types, so this filter picks out
        // the one bill command.
        var row = Assert.Single(db.CloudSyncOutboxMessages, x => x.AggregateType == "SalesInvoice");
        // The aggregate id is the bill's cloud document id in N format (32 hex digits, no
        // hyphens), and the row waits as Pending until a push.
        Assert.Equal(("sales-invoice.create.v1", saved.Value.CloudDocumentSyncId!.Value.ToString("N"), CloudSyncOutboxStatus.Pending),
            (row.CommandType, row.AggregateId, row.Status));
        // The same command, however its JSON is spaced, has the same fingerprint; queued again it
        // is the same row, and another payload under its operation id is refused.
        var command = new CloudSyncCommand(row.OperationId, row.DeviceId, row.CommandType, row.AggregateType, row.AggregateId,
            JsonSerializer.Serialize(JsonDocument.Parse(row.PayloadJson), new JsonSerializerOptions { WriteIndented = true }));
        // Rebuilding the command from the stored row but with indented JSON must give the stored
        // hash, so the fingerprint is taken over a normalized payload and not over the raw text.
        Assert.Equal(row.PayloadSha256, CloudSyncCommandFingerprint.Create(command).Value!.PayloadSha256);
        var outbox = rig.Books.Get<CloudSyncOutboxService>();
        // The enqueue runs inside an open transaction on the same context, as the services do when
        // they save a document and its command together.
        using var tx = db.Database.BeginTransaction();
        // Same operation id and same normalized payload: the existing row's id comes back and no
        // second row is added.
        Assert.Equal(row.Id, outbox.EnqueueInCurrentTransaction(db, command).Value!.Id);
        // Same operation id with a different payload is refused with this exact message, so one
        // operation id cannot stand for two commands.
        Assert.Equal("That operation id is already attached to a different sync command.",
            outbox.EnqueueInCurrentTransaction(db, command with { PayloadJson = "{}" }).Error);
    }

    /// <summary>
    /// Uses a rig that is linked but not live (Link only, no acknowledged cutover), so the opening
    /// checkpoint can still be planned. With pageRows set to 1 each page holds one bill, so the two
    /// sales made before linking must give two cutover.document.page commands.
    /// </summary>
    [Fact]
    public void The_opening_checkpoint_queues_every_open_bill_whatever_the_number_of_pages()
    {
        using var rig = new CloudRig();
        var pen = Shop.Item(rig.Books, "Pen", openQty: 10);
        var asha = Shop.Party(rig.Books, "Asha Stores", PartyType.Customer);
        // Two open sales, of one pen and of two pens at 150, made before the link so they belong
        // to the opening state.
        Shop.Sale(rig.Books, asha, null, (pen, 1, 150));
        Shop.Sale(rig.Books, asha, null, (pen, 2, 150));
        Assert.True(rig.Link(CloudRig.ClosedOrigin()).Success);

        var plan = rig.Books.Get<CloudCutoverService>().Enqueue(pageRows: 1);

        Assert.True(plan.Success, plan.Error);
        using var db = rig.Books.Db();
        Assert.Equal(2, db.CloudSyncOutboxMessages.Count(x => x.CommandType == "cutover.document.page"));
    }

    /// <summary>
    /// A live rig points at ClosedOrigin, where nothing listens, so every push fails with a network
    /// error; the test checks what the failed attempt writes to the outbox and when the row may be
    /// tried again.
    /// </summary>
    [Fact]
    public async Task A_push_with_the_cloud_unreachable_keeps_the_command_pending_with_the_failure_and_retries_it_later()
    {
        using var rig = CloudRig.Live();
        Assert.True(rig.Books.Get<InvoiceService>().CreateSalesInvoice(Bills.TwoLines(rig.Books)).Success);
        var dispatcher = rig.Books.Get<CloudSyncDispatcher>();

        // The stopwatch gives the upper bound of the expected wait, since the next-attempt time is
        // measured from the end of the failed attempt.
        var attempt = System.Diagnostics.Stopwatch.StartNew();
        var report = await dispatcher.DispatchOnceAsync();
        attempt.Stop();

        // The bill and the master changes it brought (customer, its ledger, the items) go in one upload.
        Assert.Equal((5, 5, CloudSyncTransportFailure.Network), (report.Sent, report.Retrying, report.Failure));
        using (var db = rig.Books.Db())
        {
            var row = db.CloudSyncOutboxMessages.Single(x => x.AggregateType == "SalesInvoice");
            // The status stays Pending rather than failed, the attempt count rises to 1 and the
            // row keeps the report's failure code.
            Assert.Equal((CloudSyncOutboxStatus.Pending, 1, report.FailureCode), (row.Status, row.AttemptCount, row.LastErrorCode));
            var wait = row.NextAttemptAtUtc!.Value - row.LastAttemptAtUtc!.Value;
            // The wait runs from the failure, so it is the retry delay plus the time the attempt took.
            Assert.InRange(wait, CloudSyncDispatcher.RetryDelay(1, dispatcher.Options, 1), CloudSyncDispatcher.RetryDelay(1, dispatcher.Options, 0) + attempt.Elapsed);
        }
        // Inside their wait they are not sent again; once the wait is cleared, they are.
        Assert.Equal(0, (await dispatcher.DispatchOnceAsync()).Sent);
        // ClearBackoffAsync returns how many rows had their wait lifted: all five from the failed
        // upload.
        Assert.Equal(5, await dispatcher.ClearBackoffAsync());
        // Sent counts the rows put on the wire even though the cloud is still unreachable, as the
        // first report already showed (Sent 5 with a network failure), so this retry fails again.
        Assert.Equal(5, (await dispatcher.DispatchOnceAsync()).Sent);
        // That second failed attempt brings the bill's attempt count to 2.
        using (var db = rig.Books.Db())
            Assert.Equal(2, db.CloudSyncOutboxMessages.Single(x => x.AggregateType == "SalesInvoice").AttemptCount);
    }

    /// <summary>
    /// Feed replaces the pull transport, so the test scripts exactly what the cloud returns: this
    /// PC's own bill echoed back as sequence 1 and a phone bill built from it as sequence 2.
    /// </summary>
    [Fact]
    public async Task A_bill_made_on_the_phone_is_posted_once_and_a_bill_already_here_or_delivered_again_is_not()
    {
        var feed = new Feed();
        using var rig = CloudRig.Live(s => s.AddSingleton<ICloudChangePullTransport>(feed));
        var own = rig.Books.Get<InvoiceService>().CreateSalesInvoice(Bills.TwoLines(rig.Books));
        Assert.True(own.Success, own.Error);
        // Echo adds the bill's outbox row to the feed under its own operation and device ids, as
        // the cloud returns a command it accepted.
        var ownRow = feed.Echo(rig.Books);
        // The phone bill copies the customer and lines of this PC's bill under a new identity and
        // the number M201/0001.
        var phone = feed.PhoneBill(ownRow, "M201/0001");
        var sync = rig.Books.Get<CloudInboundSyncService>();

        var first = await sync.PullOnceAsync();

        // This PC's own bill coming back is already here; the phone's bill is posted.
        Assert.Equal((2, 1, 1, 2L, (string?)null), (first.Received, first.Applied, first.AlreadyPresent, first.Cursor, first.ErrorCode));
        using (var db = rig.Books.Db())
        {
            // The posted copy has the phone's number; its customer and grand total match this PC's
            // bill because the lines were copied.
            var posted = db.SalesInvoices.Include(x => x.Party).Single(x => x.InvoiceNumber == "M201/0001");
            Assert.Equal(("Asha Traders", own.Value!.GrandTotal), (posted.Party!.Name, posted.GrandTotal));
        }
        // The same change delivered again under a later sequence is held as a conflict, not posted twice.
        feed.Events.Add(phone with { Sequence = 3 });
        // The cursor stays at 2 and the error names the conflict, so the repeated operation id
        // under sequence 3 is neither applied nor passed over.
        var second = await sync.PullOnceAsync();
        Assert.Equal((0, 2L, "inbound.receipt-conflict"), (second.Applied, second.Cursor, second.ErrorCode));
        // Only this PC's bill and the one phone bill exist.
        using (var db = rig.Books.Db())
            Assert.Equal(2, db.SalesInvoices.Count());
    }

    /// <summary>
    /// The feed holds one event, the phone bill at sequence 1, because the echo is read with
    /// deliver set to false. Each bad variant takes its place in turn. A page that fails a check
    /// applies nothing and leaves the cursor at 0, so the same position is asked for again.
    /// </summary>
    [Fact]
    public async Task A_page_whose_payload_was_altered_or_that_skips_a_sequence_is_refused_whole_until_the_cloud_sends_it_intact()
    {
        var feed = new Feed();
        using var rig = CloudRig.Live(s => s.AddSingleton<ICloudChangePullTransport>(feed));
        Assert.True(rig.Books.Get<InvoiceService>().CreateSalesInvoice(Bills.TwoLines(rig.Books)).Success);
        // With deliver set to false the outbox row is only read as a template, so the phone bill
        // becomes event 1.
        var phone = feed.PhoneBill(feed.Echo(rig.Books, deliver: false), "M201/0001");
        var sync = rig.Books.Get<CloudInboundSyncService>();

        // A 64-character hash, the length of a hex SHA-256, that cannot match the payload.
        feed.Events[0] = phone with { PayloadSha256 = new string('A', 64) };
        Assert.Equal((0, 0L, "pull.payload-hash-mismatch"), Summary(await sync.PullOnceAsync()));
        // Sequence 2 after cursor 0 leaves sequence 1 missing, which is reported as a gap rather
        // than applied.
        feed.Events[0] = phone with { Sequence = 2 };
        Assert.Equal((0, 0L, "pull.sequence-gap"), Summary(await sync.PullOnceAsync()));
        // Only this PC's bill: neither refused page posted anything.
        using (var db = rig.Books.Db())
            Assert.Equal(1, db.SalesInvoices.Count());

        // The intact event at sequence 1 is applied and the cursor moves to 1.
        feed.Events[0] = phone;
        Assert.Equal((1, 1L, (string?)null), Summary(await sync.PullOnceAsync()));
        // Reduces a report to its applied count, cursor and error code for one-line comparisons.
        static (int, long, string?) Summary(CloudInboundSyncReport r) => (r.Applied, r.Cursor, r.ErrorCode);
    }

    /// <summary>
    /// The same bill request is saved once before and once after the books lock is set to today.
    /// The desktop refuses its own new bill, while a phone bill carrying the cloud's late-locked
    /// acknowledgement is still posted and recorded in the audit log for review.
    /// </summary>
    [Fact]
    public async Task In_a_locked_period_this_PCs_bill_is_refused_and_a_phone_bill_the_cloud_accepted_is_posted_for_review()
    {
        var feed = new Feed();
        using var rig = CloudRig.Live(s => s.AddSingleton<ICloudChangePullTransport>(feed));
        var bill = Bills.TwoLines(rig.Books);
        Assert.True(rig.Books.Get<InvoiceService>().CreateSalesInvoice(bill).Success);
        // Read without delivering; it serves only as the phone bill's template.
        var template = feed.Echo(rig.Books, deliver: false);
        var companies = rig.Books.Get<CompanyService>();
        Assert.True(companies.SetBooksLock(rig.Books.Company.Id, DateTime.Today).Success);
        // The session's company is replaced with a fresh read so that it carries the lock date
        // just saved.
        rig.Books.Get<AppSession>().CurrentCompany = companies.GetCurrentCompany();

        var refused = rig.Books.Get<InvoiceService>().CreateSalesInvoice(bill);
        // The refusal message starts with the lock date in dd-MM-yyyy form.
        Assert.StartsWith($"Books are locked till {DateTime.Today:dd-MM-yyyy}", refused.Error);

        var lockedThrough = DateOnly.FromDateTime(DateTime.Today);
        // The late-locked value is the acknowledgement code for the locked-through date, which
        // Feed.Add passes on with the event.
        feed.PhoneBill(template, "M201/0002", CloudLateLockedEntry.AcknowledgementCode(lockedThrough));
        var pulled = await rig.Books.Get<CloudInboundSyncService>().PullOnceAsync();
        Assert.Equal((1, (string?)null), (pulled.Applied, pulled.ErrorCode));
        using var db = rig.Books.Db();
        // Exactly one audit row with the late-locked action, naming the phone bill's number and
        // the date the books were locked through.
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
        // The sheet's errors are joined into the failure message, so a refused row shows why.
        Assert.True(sheet.SavedCount == 1, string.Join("; ", sheet.Errors.Select(e => e.Message)));
        // EnsureCategory returns the category's id, used as the item's CategoryId below.
        var category = masters.EnsureCategory("Fasteners");
        var party = new Party { Name = "Kiran Hardware", PartyType = PartyType.Supplier, StateCode = "29", Gstin = "29ABCDE1234F1Z5", Phone = "9811002233", City = "Bengaluru" };
        Assert.True(masters.SaveParty(party).Success);
        // The ledger group is looked up by name among the firm's groups.
        Assert.True(masters.SaveLedger(new Ledger { Name = "Shop Rent", LedgerGroupId = masters.LedgerGroups().First(g => g.Name == "Indirect Expenses").Id }).Success);
        // Uses the BOX unit that the bulk sheet created and the slab with 18% IGST.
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
        // The year delta is wrapped in a command and fingerprinted, so its operation id, hash and
        // normalized JSON match what the cloud would store; it is serialized with web defaults,
        // which give camel-case names.
        var year = CloudSyncCommandFingerprint.Create(new CloudSyncCommand(Guid.NewGuid(), Guid.NewGuid(), "master.financial-year.delta.v1",
            nameof(FinancialYear), next.SyncId.ToString("N"), JsonSerializer.Serialize(next, new JsonSerializerOptions(JsonSerializerDefaults.Web)))).Value!;
        pcs.Cloud.Book.Events.Add(new SyncChangeEventResponse(pcs.Cloud.Book.Events.Count + 1, year.OperationId, year.DeviceId, year.CommandType,
            year.AggregateType, year.AggregateId, DateTimeOffset.UtcNow, year.PayloadSha256, JsonDocument.Parse(year.NormalizedPayloadJson).RootElement));

        // One sync both pushes the first PC's masters and pulls them, with the cloud's year, on
        // the second PC.
        await pcs.SyncAsync();

        // Masters compares units, categories, parties, ledgers, items and batches together with
        // their sync ids and revisions, so a missed revision shows as a difference.
        pcs.AssertSame(Masters);
        using (var db = CloudRig.Db(pcs.There))
        {
            // The supplier's ledger on the second PC sits under Sundry Creditors, though only the
            // party was saved on the first.
            Assert.Equal(("Kiran Hardware", "Sundry Creditors"), db.Ledgers.Where(l => l.Id == db.Parties.Single(p => p.SyncId == party.SyncId).LedgerId).Select(l => ValueTuple.Create(l.Name, l.LedgerGroup!.Name)).Single());
            // The cloud's year is added but not made current.
            Assert.Equal((next.Label, false), db.FinancialYears.Where(y => y.SyncId == next.SyncId).Select(y => ValueTuple.Create(y.Label, y.IsCurrent)).Single());
        }
        // A change to a party goes across as its next revision.
        party.Phone = "9811004455";
        party.City = "Mysuru";
        Assert.True(masters.SaveParty(party).Success);
        // Exactly one applied change: the party's next revision.
        Assert.Equal(1, await pcs.SyncAsync());
        pcs.AssertSame(Masters);
        // So does a change of the city alone.
        var edited = masters.GetParty(party.Id)!;
        edited.City = "Hubballi";
        Assert.True(masters.SaveParty(edited).Success);
        // A change of one field is still a new revision and applies as one change.
        Assert.Equal(1, await pcs.SyncAsync());
        pcs.AssertSame(Masters);
        // Rereading the whole feed on the second PC must post nothing.
        await pcs.RedeliverAsync();
    }

    /// <summary>
    /// A bill is pushed and pulled, then replaced with a new quantity, then cancelled. After each
    /// step both PCs must hold the same bills, balances and stock, and a full redelivery at the end
    /// posts nothing.
    /// </summary>
    [Fact]
    public async Task A_sales_bill_corrected_and_then_cancelled_on_one_PC_is_replaced_and_cancelled_on_the_other()
    {
        // Assigned inside the masters callback, so the bill's party and items exist before going
        // live and are therefore in both copies.
        SalesInvoiceRequest bill = null!;
        await using var pcs = await TwoPcs.StartAsync(books => bill = Bills.TwoLines(books));
        var invoices = pcs.Here.Books.Get<InvoiceService>();
        var sale = invoices.CreateSalesInvoice(bill);
        Assert.True(sale.Success, sale.Error);
        await pcs.SyncAsync();

        // Changes the first line's quantity from 10 to 6 on the same request object.
        bill.Lines[0].Quantity = 6;
        var corrected = invoices.ReplaceSalesInvoice(sale.Value!.Id, bill);
        Assert.True(corrected.Success, corrected.Error);
        // The replacement arrives as one applied change.
        Assert.Equal(1, await pcs.SyncAsync());
        pcs.AssertSame(SalesBills);
        using (var db = CloudRig.Db(pcs.There))
        {
            // The original keeps its cloud id; on the second PC it is cancelled and linked through
            // ReplacedByInvoiceId to the bill that carries the corrected cloud id.
            var old = db.SalesInvoices.Single(x => x.CloudDocumentSyncId == sale.Value.CloudDocumentSyncId);
            Assert.Equal((InvoiceStatus.Cancelled, corrected.Value!.CloudDocumentSyncId), (old.Status, db.SalesInvoices.Single(x => x.Id == old.ReplacedByInvoiceId).CloudDocumentSyncId));
        }

        // Cancelling the replacement leaves every sales bill on the second PC cancelled.
        Assert.True(invoices.CancelSalesInvoice(corrected.Value.Id, "Customer returned the goods").Success);
        Assert.Equal(1, await pcs.SyncAsync());
        pcs.AssertSame(SalesBills);
        using (var db = CloudRig.Db(pcs.There))
            Assert.All(db.SalesInvoices, x => Assert.Equal(InvoiceStatus.Cancelled, x.Status));
        await pcs.RedeliverAsync();
    }

    /// <summary>
    /// A bill with a cash receipt of 500 against it is moved to another customer and the receipt is
    /// reassigned along with it. The replacement must go out as a sales-invoice.replace.v2 command,
    /// and the receipt must follow on the second PC.
    /// </summary>
    [Fact]
    public async Task A_sales_bill_moved_to_another_customer_with_its_receipt_moves_the_receipt_on_the_other_PC()
    {
        SalesInvoiceRequest bill = null!;
        Party other = null!;
        await using var pcs = await TwoPcs.StartAsync(books =>
        {
            bill = Bills.TwoLines(books);
            // A second customer saved before going live, so it exists on both PCs.
            other = new Party { Name = "Meena Stores", PartyType = PartyType.Customer, StateCode = "27" };
            Assert.True(books.Get<MasterDataService>().SaveParty(other).Success);
        });
        var books = pcs.Here.Books;
        var sale = books.Get<InvoiceService>().CreateSalesInvoice(bill);
        Assert.True(sale.Success, sale.Error);
        using (var db = books.Db())
        {
            // The receipt is made against the bill's own customer ledger and the Cash ledger, and
            // tied to the sale by its id.
            var receipt = books.Get<VoucherService>().CreateReceipt(new ReceiptVoucher
            {
                VoucherDate = DateTime.Today, AgainstLedgerId = db.Parties.Single(p => p.Id == bill.PartyId).LedgerId, Amount = 500m,
                PaymentMode = PaymentMode.Cash, BankCashLedgerId = db.Ledgers.First(l => l.Name == "Cash").Id,
            }, sale.Value!.Id);
            Assert.True(receipt.Success, receipt.Error);
            // Synced before the move, so the second PC holds the bill and the receipt under the
            // first customer.
            await pcs.SyncAsync();
            bill.PartyId = other.Id;
            // Moves the bill to Meena Stores and asks that the receipt be reassigned to the
            // selected customer with it.
            bill.ReceiptMoves = [new ReceiptMoveInput(receipt.Value!.Id, ReceiptMoveKind.ReassignToSelectedCustomer)];
        }

        var corrected = books.Get<InvoiceService>().ReplaceSalesInvoice(sale.Value.Id, bill);
        Assert.True(corrected.Success, corrected.Error);
        await pcs.SyncAsync();

        // The replacement went to the cloud as a v2 command.
        Assert.Contains(pcs.Cloud.Book.Events, e => e.CommandType == "sales-invoice.replace.v2");
        pcs.AssertSame(SalesBills);
        // Receipts are compared by number, status, customer and amount, so the receipt's new
        // customer must match on both PCs.
        pcs.AssertSame(db => db.ReceiptVouchers.Include(x => x.Party).AsEnumerable()
            .Select(x => $"{x.VoucherNumber} {x.Status} {x.Party?.Name} {x.Amount:0.00}"));
        await pcs.RedeliverAsync();
    }

    /// <summary>
    /// A purchase bill goes through create, replace and cancel, and each step must be one applied
    /// change on the second PC.
    /// </summary>
    [Fact]
    public async Task A_purchase_made_corrected_and_cancelled_on_one_PC_is_posted_replaced_and_cancelled_on_the_other()
    {
        PurchaseInvoiceRequest bill = null!;
        // Purchase saves a supplier before going live and builds a bill for the items of a
        // two-line sale request.
        await using var pcs = await TwoPcs.StartAsync(books => bill = Purchase(books, Bills.TwoLines(books)));
        var invoices = pcs.Here.Books.Get<InvoiceService>();

        var purchase = invoices.CreatePurchaseInvoice(bill);
        Assert.True(purchase.Success, purchase.Error);
        Assert.Equal(1, await pcs.SyncAsync());
        pcs.AssertSame(PurchaseBills);

        // Changes the quantity from 40 to 30 and the supplier's bill number, both of which
        // PurchaseBills compares.
        bill.Lines[0].Quantity = 30;
        bill.SupplierInvoiceNumber = "KH/778-R";
        var corrected = invoices.ReplacePurchaseInvoice(purchase.Value!.Id, bill);
        Assert.True(corrected.Success, corrected.Error);
        Assert.Equal(1, await pcs.SyncAsync());
        pcs.AssertSame(PurchaseBills);

        // After the cancellation every purchase bill on the second PC must be cancelled, the
        // replaced one and its replacement alike.
        Assert.True(invoices.CancelPurchaseInvoice(corrected.Value!.Id, "Wrong supplier").Success);
        Assert.Equal(1, await pcs.SyncAsync());
        pcs.AssertSame(PurchaseBills);
        using (var db = CloudRig.Db(pcs.There))
            Assert.All(db.PurchaseInvoices, x => Assert.Equal(InvoiceStatus.Cancelled, x.Status));
        await pcs.RedeliverAsync();
    }

    /// <summary>
    /// A purchase is posted before going live, so the items have stock on both PCs. The sale is
    /// then pushed, and a credit note of 3 bolts at 100 against it is made and later cancelled.
    /// </summary>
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
        // The credit note names its sale, so the sale must already be on the second PC; the sync
        // above sees to that.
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

    /// <summary>
    /// A refunded debit note for 5 of the first item at 60 against the purchase is made and then
    /// cancelled.
    /// </summary>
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

    /// <summary>
    /// A sales order is made and then updated with a second line. SalesOrders includes the sync
    /// revision, so the second PC must end at the same revision as the first.
    /// </summary>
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

        // Adds the wire line, 1 at 90, to the same request before the update.
        request.Lines.Add(new() { ItemId = bill.Lines[1].ItemId, Quantity = 1, Rate = 90m });
        Assert.True(orders.Update(order.Value!.Id, request).Success);
        Assert.Equal(1, await pcs.SyncAsync());
        pcs.AssertSame(SalesOrders);
        await pcs.RedeliverAsync();
    }

    /// <summary>
    /// A purchase order goes through create, update and cancel, and each step arrives as one change
    /// showing the order as it now stands.
    /// </summary>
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

        // Raises the quantity from 50 to 80.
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
        // The supplier has state code 29 and a GSTIN; the bill's lines reuse the sale request's
        // two items, 40 of the first at 60 and 5 of the second at 55, on credit.
        var supplier = new Party { Name = "Kiran Hardware", PartyType = PartyType.Supplier, StateCode = "29", Gstin = "29ABCDE1234F1Z5" };
        Assert.True(books.Get<MasterDataService>().SaveParty(supplier).Success);
        return new PurchaseInvoiceRequest
        {
            PartyId = supplier.Id, SupplierInvoiceNumber = "KH/778", SupplierInvoiceDate = DateTime.Today, IsCredit = true,
            Lines = [new() { ItemId = sale.Lines[0].ItemId, Quantity = 40, Rate = 60m }, new() { ItemId = sale.Lines[1].ItemId, Quantity = 5, Rate = 55m }],
        };
    }

    /// <summary>
    /// Formats amounts with two decimals, joined by spaces, so decimals of different stored scale
    /// compare as the same text; for example 1000m and 1000.00m both become 1000.00.
    /// </summary>
    static string Money(params decimal[] amounts) => string.Join(" ", amounts.Select(x => x.ToString("0.00")));

    /// <summary>
    /// One text line per master with its sync id and revision, with related rows given by name or
    /// sync id; AsEnumerable moves the string building into memory after the rows are read.
    /// </summary>
    static IEnumerable<string> Masters(BillingDbContext db) =>
        db.Units.AsEnumerable().Select(x => $"unit {x.SyncId} {x.SyncRevision} {x.Symbol} {x.Name}")
            .Concat(db.ItemCategories.AsEnumerable().Select(x => $"category {x.SyncId} {x.SyncRevision} {x.Name}"))
            .Concat(db.Parties.Include(x => x.Ledger).AsEnumerable().Select(x => $"party {x.SyncId} {x.SyncRevision} {x.Name} {x.PartyType} {x.StateCode} {x.Gstin} {x.Phone} {x.City} {x.Ledger?.SyncId}"))
            .Concat(db.Ledgers.Include(x => x.LedgerGroup).AsEnumerable().Select(x => $"ledger {x.SyncId} {x.SyncRevision} {x.Name} {x.LedgerGroup?.Name}"))
            .Concat(db.Items.Include(x => x.PrimaryUnit).Include(x => x.Category).Include(x => x.TaxSlab).AsEnumerable()
                .Select(x => $"item {x.SyncId} {x.SyncRevision} {x.ItemCode} {x.ItemName} {x.PrimaryUnit?.Symbol} {x.Category?.Name} {x.HsnCode} {x.TaxSlab?.IgstRate:0.##} {Money(x.SaleRate, x.Mrp)} {x.TrackBatches}"))
            .Concat(db.ItemBatches.Include(x => x.Item).AsEnumerable().Select(x => $"batch {x.SyncId} {x.SyncRevision} {x.Item?.ItemCode} {x.BatchNumber} {x.ExpiryDate:d} {Money(x.Mrp)}"));

    /// <summary>
    /// One line per sales bill: its cloud id, number, status, customer and tax totals, then its
    /// lines sorted so that the order of lines in the database does not matter.
    /// </summary>
    static IEnumerable<string> SalesBills(BillingDbContext db) => db.SalesInvoices.Include(x => x.Party).Include(x => x.Items).ThenInclude(x => x.Item).AsEnumerable()
        .Select(x => $"{x.CloudDocumentSyncId} {x.InvoiceNumber} {x.Status} {x.Party!.Name} {Money(x.TotalTaxable, x.TotalCgst, x.TotalSgst, x.TotalIgst, x.GrandTotal)} | "
            + string.Join("; ", x.Items.Select(l => $"{l.Item!.ItemCode} {Money(l.Quantity, l.Rate, l.Taxable, l.CgstAmount, l.SgstAmount, l.LineTotal)}").Order()));

    /// <summary>
    /// Purchase bills compare IGST only, alongside the supplier's own bill number.
    /// </summary>
    static IEnumerable<string> PurchaseBills(BillingDbContext db) => db.PurchaseInvoices.Include(x => x.Party).Include(x => x.Items).ThenInclude(x => x.Item).AsEnumerable()
        .Select(x => $"{x.CloudDocumentSyncId} {x.InvoiceNumber} {x.SupplierInvoiceNumber} {x.Status} {x.Party!.Name} {Money(x.TotalTaxable, x.TotalIgst, x.GrandTotal)} | "
            + string.Join("; ", x.Items.Select(l => $"{l.Item!.ItemCode} {Money(l.Quantity, l.Rate, l.Taxable, l.IgstAmount, l.LineTotal)}").Order()));

    /// <summary>
    /// Sales returns are compared like sales bills, by note number, with CGST and SGST totals.
    /// </summary>
    static IEnumerable<string> SalesReturns(BillingDbContext db) => db.CreditNotes.Include(x => x.Party).Include(x => x.Items).ThenInclude(x => x.Item).AsEnumerable()
        .Select(x => $"{x.CloudDocumentSyncId} {x.NoteNumber} {x.Status} {x.Party!.Name} {Money(x.TotalTaxable, x.TotalCgst, x.TotalSgst, x.GrandTotal)} | "
            + string.Join("; ", x.Items.Select(l => $"{l.Item!.ItemCode} {Money(l.Quantity, l.Rate, l.Taxable, l.CgstAmount, l.SgstAmount, l.LineTotal)}").Order()));

    /// <summary>
    /// Purchase returns are compared like purchase bills, by note number, with IGST totals.
    /// </summary>
    static IEnumerable<string> PurchaseReturns(BillingDbContext db) => db.DebitNotes.Include(x => x.Party).Include(x => x.Items).ThenInclude(x => x.Item).AsEnumerable()
        .Select(x => $"{x.CloudDocumentSyncId} {x.NoteNumber} {x.Status} {x.Party!.Name} {Money(x.TotalTaxable, x.TotalIgst, x.GrandTotal)} | "
            + string.Join("; ", x.Items.Select(l => $"{l.Item!.ItemCode} {Money(l.Quantity, l.Rate, l.Taxable, l.IgstAmount, l.LineTotal)}").Order()));

    /// <summary>
    /// Orders include their sync revision and date, so an update that failed to arrive shows as a
    /// different revision.
    /// </summary>
    static IEnumerable<string> SalesOrders(BillingDbContext db) => db.SalesOrders.Include(x => x.Party).Include(x => x.Items).ThenInclude(x => x.Item).AsEnumerable()
        .Select(x => $"{x.CloudDocumentSyncId} {x.SyncRevision} {x.OrderNumber} {x.OrderDate:d} {x.Status} {x.Party!.Name} {x.Narration} | "
            + string.Join("; ", x.Items.Select(l => $"{l.Item!.ItemCode} {Money(l.Quantity, l.Rate)}").Order()));

    /// <summary>
    /// Purchase orders carry the expected date in place of a narration.
    /// </summary>
    static IEnumerable<string> PurchaseOrders(BillingDbContext db) => db.PurchaseOrders.Include(x => x.Party).Include(x => x.Items).ThenInclude(x => x.Item).AsEnumerable()
        .Select(x => $"{x.CloudDocumentSyncId} {x.SyncRevision} {x.OrderNumber} {x.ExpectedDate:d} {x.Status} {x.Party!.Name} | "
            + string.Join("; ", x.Items.Select(l => $"{l.Item!.ItemCode} {Money(l.Quantity, l.Rate)}").Order()));

    /// This PC and a copy of the firm on another PC, both live on the cloud stand-in: a document
    /// is made here, pushed by this PC's sync runner and pulled by the other's.
    sealed class TwoPcs : IAsyncDisposable
    {
        /// <summary>
        /// The first PC; Cloud and There are set by StartAsync after the masters callback has run.
        /// </summary>
        public CloudRig Here { get; } = new();
        public CloudStandIn Cloud { get; private set; } = null!;
        public ServiceProvider There { get; private set; } = null!;

        /// <paramref name="masters"/> runs before the firm goes live, so what it saves is in both copies.
        public static async Task<TwoPcs> StartAsync(Action<TestBooks>? masters = null)
        {
            var pcs = new TwoPcs();
            // Runs before TwoPcsAsync copies the file, which is why masters saved here need no
            // sync.
            masters?.Invoke(pcs.Here.Books);
            (pcs.Cloud, pcs.There) = await TwoPcsAsync(pcs.Here);
            return pcs;
        }

        /// Pushes what this PC queued and pulls it on the other; the count the other posted.
        public async Task<int> SyncAsync()
        {
            // The first PC's pass pushes, and none of its commands may fail or wait for retry; its
            // own pull must raise no error either.
            var pushed = await Here.Books.Get<CloudSyncBackgroundRunner>().SyncNowAsync();
            Assert.Equal((0, 0, (string?)null), (pushed.Outbound.Failed, pushed.Outbound.Retrying, pushed.InboundErrorCode));
            // The second PC's pass pulls what was pushed; the count it applied is returned for the
            // test to check.
            var pulled = await There.GetRequiredService<CloudSyncBackgroundRunner>().SyncNowAsync();
            Assert.Null(pulled.InboundErrorCode);
            return pulled.InboundApplied;
        }

        /// The documents <paramref name="rows"/> reads, every ledger's balance and every item's
        /// and batch's stock are the same on both PCs.
        public void AssertSame(Func<BillingDbContext, IEnumerable<string>> rows)
        {
            // Both sides are read into sorted lists, so the comparison ignores row order.
            Assert.Equal(Read(Here.Books.Services), Read(There));
            IEnumerable<string> Read(IServiceProvider pc)
            {
                using var db = CloudRig.Db(pc);
                // After the document lines come each ledger's debit minus credit, each item's
                // current stock and each batch's quantity, all keyed by name or code.
                return rows(db).Order()
                    .Concat(db.LedgerTransactions.Include(x => x.Ledger).AsEnumerable().GroupBy(x => x.Ledger!.Name)
                        .Select(g => $"{g.Key} {Money(g.Sum(x => x.DebitAmount - x.CreditAmount))}").Order())
                    .Concat(db.Items.AsEnumerable().Select(x => $"{x.ItemCode} {Money(x.CurrentStockQty)}").Order())
                    .Concat(db.ItemBatches.Include(x => x.Item).AsEnumerable().Select(x => $"{x.Item!.ItemCode} {x.BatchNumber} {Money(x.Quantity)}").Order())
                    .ToList();
            }
        }

        /// The other PC reads the whole feed again from the start and posts nothing new.
        public Task RedeliverAsync() => CloudSyncTests.RedeliverAsync(There);

        public async ValueTask DisposeAsync()
        {
            There?.Dispose();
            await Cloud.DisposeAsync();
            Here.Dispose();
        }
    }

    /// <summary>
    /// A sale and a purchase of 10 pens at 100 each stand at 1180, as the totals after cancellation
    /// show. A receipt of 500 leaves 1180 − 500 = 680 receivable, and a payment of 300 leaves 1180
    /// − 300 = 880 payable on the second PC.
    /// </summary>
    [Fact]
    public async Task A_receipt_and_a_payment_against_bills_and_their_cancellation_reach_the_other_PC_once()
    {
        using var first = new CloudRig();
        var pen = Shop.Item(first.Books, "Pen", openQty: 50);
        var customer = Shop.Party(first.Books, "Asha Stores", PartyType.Customer);
        var supplier = Shop.Party(first.Books, "Mehta Wholesale", PartyType.Supplier);
        var cash = Shop.Ledger(first.Books, "Cash");
        // The masters above are made before the copy, so only the documents below travel through
        // sync.
        var (cloud, second) = await TwoPcsAsync(first);
        // These locals exist only to dispose the cloud and the second PC when the test ends.
        await using var _ = cloud;
        using var __ = second;
        var sale = Shop.Sale(first.Books, customer, null, (pen, 10, 100));
        var bill = Shop.Purchase(first.Books, supplier, null, "MW-1", (pen, 10, 100));
        var vouchers = first.Books.Get<VoucherService>();
        var receipt = vouchers.CreateReceipt(new ReceiptVoucher { VoucherDate = DateTime.Today, AgainstLedgerId = customer.LedgerId,
            BankCashLedgerId = cash, PaymentMode = PaymentMode.Cash, Amount = 500, RefNumber = "R-1" }, againstInvoiceId: sale.Id);
        Assert.True(receipt.Success, receipt.Error);
        var payment = vouchers.CreatePayment(new PaymentVoucher { VoucherDate = DateTime.Today, AgainstLedgerId = supplier.LedgerId,
            BankCashLedgerId = cash, PaymentMode = PaymentMode.Cash, Amount = 300 }, againstInvoiceId: bill.Id);
        Assert.True(payment.Success, payment.Error);

        await PushAndPullAsync(first, second);

        var settlements = second.GetRequiredService<SettlementService>();
        Assert.Equal((680m, 880m), (settlements.ReceivableOfLedger(customer.LedgerId), settlements.PayableOfLedger(supplier.LedgerId)));
        using (var db = CloudRig.Db(second))
        {
            // Matched by cloud document id; the voucher number, amount, ledgers, reference and
            // status must all come across.
            var copy = db.ReceiptVouchers.Single(x => x.CloudDocumentSyncId == receipt.Value!.CloudDocumentSyncId);
            Assert.Equal((receipt.Value!.VoucherNumber, 500m, customer.LedgerId, cash, "R-1", InvoiceStatus.Active),
                (copy.VoucherNumber, copy.Amount, copy.AgainstLedgerId, copy.BankCashLedgerId, copy.RefNumber, copy.Status));
            var paid = db.PaymentVouchers.Single(x => x.CloudDocumentSyncId == payment.Value!.CloudDocumentSyncId);
            Assert.Equal((payment.Value!.VoucherNumber, 300m, InvoiceStatus.Active), (paid.VoucherNumber, paid.Amount, paid.Status));
        }
        SameBooks(first, second);

        // The receipt is cancelled with a reason, the payment without one.
        Assert.True(vouchers.CancelReceipt(receipt.Value!.Id, "bounced").Success);
        Assert.True(vouchers.CancelPayment(payment.Value!.Id).Success);
        await PushAndPullAsync(first, second);
        // Rewinding the cursor after the cancellations shows that neither the vouchers nor their
        // cancellations post twice.
        await RedeliverAsync(second);

        // With both vouchers cancelled, the full 1180 is owed both ways again.
        Assert.Equal((1180m, 1180m), (settlements.ReceivableOfLedger(customer.LedgerId), settlements.PayableOfLedger(supplier.LedgerId)));
        using (var db = CloudRig.Db(second))
        {
            Assert.Equal(InvoiceStatus.Cancelled, db.ReceiptVouchers.Single().Status);
            Assert.Equal(InvoiceStatus.Cancelled, db.PaymentVouchers.Single().Status);
        }
        SameBooks(first, second);
    }

    /// <summary>
    /// A three-line journal, 50 debit against credits of 30 and 20 to Cash, must arrive with its
    /// lines and amounts intact, and its cancellation must follow.
    /// </summary>
    [Fact]
    public async Task A_journal_and_its_cancellation_reach_the_other_PC_once()
    {
        using var first = new CloudRig();
        var customer = Shop.Party(first.Books, "Asha Stores", PartyType.Customer);
        var cash = Shop.Ledger(first.Books, "Cash");
        var (cloud, second) = await TwoPcsAsync(first);
        await using var _ = cloud;
        using var __ = second;
        var vouchers = first.Books.Get<VoucherService>();
        var journal = vouchers.CreateJournal(new JournalVoucher { VoucherDate = DateTime.Today, Narration = "Cash discount", Lines =
            [new() { LedgerId = customer.LedgerId, DebitAmount = 50 }, new() { LedgerId = cash, CreditAmount = 30 }, new() { LedgerId = cash, CreditAmount = 20 }] });
        Assert.True(journal.Success, journal.Error);

        await PushAndPullAsync(first, second);

        using (var db = CloudRig.Db(second))
        {
            var copy = db.JournalVouchers.Include(x => x.Lines).Single(x => x.CloudDocumentSyncId == journal.Value!.CloudDocumentSyncId);
            Assert.Equal((journal.Value!.VoucherNumber, "Cash discount", InvoiceStatus.Active), (copy.VoucherNumber, copy.Narration, copy.Status));
            // Lines are ordered by id on the copy, so they must be stored in the order in which
            // they were entered.
            Assert.Equal([(customer.LedgerId, 50m, 0m), (cash, 0m, 30m), (cash, 0m, 20m)],
                copy.Lines.OrderBy(l => l.Id).Select(l => (l.LedgerId, l.DebitAmount, l.CreditAmount)));
        }
        SameBooks(first, second);

        Assert.True(vouchers.CancelJournal(journal.Value!.Id).Success);
        await PushAndPullAsync(first, second);
        await RedeliverAsync(second);

        using (var db = CloudRig.Db(second))
            Assert.Equal(InvoiceStatus.Cancelled, db.JournalVouchers.Single().Status);
        SameBooks(first, second);
    }

    /// <summary>
    /// An expense of 1180 with input tax claimed at 18% splits into 1000 taxable plus 90 CGST and
    /// 90 SGST and is paid in full in cash; both entries are pushed, then cancelled.
    /// </summary>
    [Fact]
    public async Task An_expense_its_payment_and_their_cancellation_reach_the_other_PC_once()
    {
        using var first = new CloudRig();
        var expenses = first.Books.Get<ExpenseService>();
        // An indirect expense ledger made before the copy.
        var repairs = expenses.CreateExpenseLedger("Repairs", direct: false).Value!.Id;
        var supplier = Shop.Party(first.Books, "Cool Air Services", PartyType.Supplier, gstin: "27AADCS0472N1Z2");
        var cash = Shop.Ledger(first.Books, "Cash");
        var (cloud, second) = await TwoPcsAsync(first);
        await using var _ = cloud;
        using var __ = second;
        var entry = expenses.Create(new ExpenseCreateRequest { ExpenseLedgerId = repairs, PartyId = supplier.Id, SupplierBillNumber = "CA-1",
            TotalAmount = 1180, ClaimInputTax = true, GstRate = 18 });
        Assert.True(entry.Success, entry.Error);
        var paid = expenses.Pay(new ExpensePaymentRequest { ExpenseEntryId = entry.Value!.Id, Amount = 1180,
            PaidFromLedgerId = cash, PaymentMode = PaymentMode.Cash });
        Assert.True(paid.Success, paid.Error);

        await PushAndPullAsync(first, second);

        using (var db = CloudRig.Db(second))
        {
            var copy = db.ExpenseEntries.Single(x => x.CloudDocumentSyncId == entry.Value.CloudDocumentSyncId);
            // 1180 / 1.18 = 1000 taxable, and the 180 of tax is split evenly into 90 and 90.
            Assert.Equal((entry.Value.ExpenseNumber, supplier.Id, "CA-1", 1000m, 90m, 90m, 1180m, InvoiceStatus.Active),
                (copy.ExpenseNumber, copy.PartyId, copy.SupplierBillNumber, copy.TaxableAmount, copy.CgstAmount, copy.SgstAmount, copy.TotalAmount, copy.Status));
            var payment = db.ExpensePayments.Single(x => x.CloudDocumentSyncId == paid.Value!.CloudDocumentSyncId);
            // The payment on the second PC points at the copied entry's id, as looked up there,
            // not at the first PC's id.
            Assert.Equal((copy.Id, 1180m, cash), (payment.ExpenseEntryId, payment.Amount, payment.PaidFromLedgerId));
        }
        SameBooks(first, second);

        // The payment is cancelled before the expense it pays.
        Assert.True(expenses.CancelPayment(paid.Value!.Id, "wrong month").Success);
        Assert.True(expenses.Cancel(entry.Value.Id, "wrong month").Success);
        await PushAndPullAsync(first, second);
        await RedeliverAsync(second);

        using (var db = CloudRig.Db(second))
            Assert.Equal(InvoiceStatus.Cancelled, db.ExpenseEntries.Single().Status);
        // Once both are cancelled, nothing is left posted on the second PC for today.
        Assert.Equal(0m, second.GetRequiredService<ExpenseService>().PostedTotal(DateTime.Today, DateTime.Today));
        SameBooks(first, second);
    }

    /// <summary>
    /// Breakage of 2 from 50 pens leaves 48 on both PCs; the copy's value and reference number must
    /// match the first PC's movement.
    /// </summary>
    [Fact]
    public async Task A_stock_adjustment_reaches_the_other_PC_once()
    {
        using var first = new CloudRig();
        var pen = Shop.Item(first.Books, "Pen", openQty: 50);
        var (cloud, second) = await TwoPcsAsync(first);
        await using var _ = cloud;
        using var __ = second;
        var adjusted = first.Books.Get<StockService>().Adjust(pen, -2, "Broken in transit", StockAdjustmentReason.Breakage);
        Assert.True(adjusted.Success, adjusted.Error);

        await PushAndPullAsync(first, second);
        await RedeliverAsync(second);

        using (var db = CloudRig.Db(second))
        {
            // The first PC's movement is read back by the id that Adjust returned, to get its
            // cloud id, value and reference.
            var sent = first.Books.Db().StockTransactions.Single(x => x.Id == adjusted.Value);
            var copy = db.StockTransactions.Single(x => x.CloudDocumentSyncId == sent.CloudDocumentSyncId);
            Assert.Equal((pen, 0m, 2m, sent.ValueOut, sent.ReferenceNumber), (copy.ItemId, copy.QtyIn, copy.QtyOut, copy.ValueOut, copy.ReferenceNumber));
            Assert.Equal(48m, db.Items.Single(x => x.Id == pen).CurrentStockQty);
        }
        SameBooks(first, second);
    }

    /// <summary>
    /// A counted sheet moves Pen from 50 to 47 and Ink from 10 to 12, a loss and a gain, and both
    /// must arrive.
    /// </summary>
    [Fact]
    public async Task A_physical_stock_count_reaches_the_other_PC_once()
    {
        using var first = new CloudRig();
        var pen = Shop.Item(first.Books, "Pen", openQty: 50);
        var ink = Shop.Item(first.Books, "Ink", openQty: 10);
        var (cloud, second) = await TwoPcsAsync(first);
        await using var _ = cloud;
        using var __ = second;
        // Items are referenced by name with a display factor of 1, so the counted quantities are
        // base quantities.
        var count = first.Books.Get<StockCountService>().Reconcile([
            new StockCountRowInput { ItemReference = "Pen", RowNumber = 1, CountedQuantity = 47, QuantityDisplayFactor = 1, Reason = StockAdjustmentReason.PhysicalCount },
            new StockCountRowInput { ItemReference = "Ink", RowNumber = 2, CountedQuantity = 12, QuantityDisplayFactor = 1, Reason = StockAdjustmentReason.PhysicalCount }]);
        Assert.True(count.Success, string.Join("; ", count.Errors.Select(e => e.Message)));

        await PushAndPullAsync(first, second);
        await RedeliverAsync(second);

        using (var db = CloudRig.Db(second))
            Assert.Equal((47m, 12m), (db.Items.Single(x => x.Id == pen).CurrentStockQty, db.Items.Single(x => x.Id == ink).CurrentStockQty));
        SameBooks(first, second);
    }

    /// <summary>
    /// Opening stock of 40 at 25 gives an opening value of 40 × 25 = 1000 and a purchase rate of 25
    /// on the second PC.
    /// </summary>
    [Fact]
    public async Task Opening_stock_posted_after_going_live_reaches_the_other_PC_once()
    {
        using var first = new CloudRig();
        // The item is made with no purchase rate and with the code PEN1, the reference that the
        // sheet uses.
        var pen = Shop.Item(first.Books, "Pen", purchase: 0, shape: i => i.ItemCode = "PEN1");
        var (cloud, second) = await TwoPcsAsync(first);
        await using var _ = cloud;
        using var __ = second;
        var opening = first.Books.Get<StockCountService>().PostOpeningStock([new StockCountRowInput { ItemReference = "PEN1", RowNumber = 1,
            CountedQuantity = 40, QuantityDisplayFactor = 1, CostPerDisplayUnit = 25, MrpPerDisplayUnit = 40 }], first.Books.Year.StartDate);
        Assert.True(opening.Success, string.Join("; ", opening.Errors.Select(e => e.Message)));

        await PushAndPullAsync(first, second);
        await RedeliverAsync(second);

        using (var db = CloudRig.Db(second))
        {
            var item = db.Items.Single(x => x.Id == pen);
            Assert.Equal((40m, 40m, 1000m, 25m), (item.CurrentStockQty, item.OpeningStockQty, item.OpeningStockValue, item.PurchaseRate));
        }
        SameBooks(first, second);
    }

    /// <summary>
    /// Opening balances of 700 debit for the customer and 450.50 credit for the supplier, dated the
    /// year start, must reach both the ledger and the party on the second PC.
    /// </summary>
    [Fact]
    public async Task Opening_balances_set_after_going_live_reach_the_other_PC_once()
    {
        using var first = new CloudRig();
        var customer = Shop.Party(first.Books, "Asha Stores", PartyType.Customer);
        var supplier = Shop.Party(first.Books, "Mehta Wholesale", PartyType.Supplier);
        var (cloud, second) = await TwoPcsAsync(first);
        await using var _ = cloud;
        using var __ = second;
        var saved = first.Books.Get<OpeningBalanceImportService>().Save(DateOnly.FromDateTime(first.Books.Year.StartDate),
            [new LedgerOpeningInput(customer.LedgerId, 700, BalanceType.Debit), new LedgerOpeningInput(supplier.LedgerId, 450.50m, BalanceType.Credit)]);
        // Save's value is the count of balances saved: two.
        Assert.Equal(2, saved.Value);

        await PushAndPullAsync(first, second);
        await RedeliverAsync(second);

        using (var db = CloudRig.Db(second))
        {
            Assert.Equal((700m, BalanceType.Debit, 700m), db.Parties.Where(x => x.Id == customer.Id)
                .Select(x => ValueTuple.Create(x.Ledger!.OpeningBalance, x.Ledger.OpeningBalanceType, x.OpeningBalance)).Single());
            Assert.Equal((450.50m, BalanceType.Credit, BalanceType.Credit), db.Parties.Where(x => x.Id == supplier.Id)
                .Select(x => ValueTuple.Create(x.Ledger!.OpeningBalance, x.Ledger.OpeningBalanceType, x.OpeningBalanceType)).Single());
        }
        SameBooks(first, second);
    }

    /// <summary>
    /// Two opening bills dated 20 and 5 days before the year start, with due dates 10 and 25 days
    /// after it, so both give 30 credit days (20 + 10 and 5 + 25).
    /// </summary>
    [Fact]
    public async Task Opening_bills_entered_after_going_live_reach_the_other_PC_once()
    {
        using var first = new CloudRig();
        var customer = Shop.Party(first.Books, "Asha Stores", PartyType.Customer);
        var supplier = Shop.Party(first.Books, "Mehta Wholesale", PartyType.Supplier);
        var (cloud, second) = await TwoPcsAsync(first);
        await using var _ = cloud;
        using var __ = second;
        var start = DateOnly.FromDateTime(first.Books.Year.StartDate);
        var saved = first.Books.Get<OpeningDocumentImportService>().Save(start, [
            new OpeningDocumentInput(customer.Id, 1, "OLD-7", start.AddDays(-20), start.AddDays(10), 1500),
            new OpeningDocumentInput(supplier.Id, 2, "MW-88", start.AddDays(-5), start.AddDays(25), 820.40m)]);
        Assert.Equal(2, saved.Value);

        await PushAndPullAsync(first, second);
        await RedeliverAsync(second);

        using (var db = CloudRig.Db(second))
        {
            var sale = db.SalesInvoices.Single(x => x.InvoiceNumber == "OLD-7");
            Assert.Equal((true, customer.Id, 1500m, 30, start.AddDays(-20).ToDateTime(TimeOnly.MinValue), InvoiceStatus.Active),
                (sale.IsOpeningDocument, sale.PartyId, sale.GrandTotal, sale.CreditDays, sale.InvoiceDate, sale.Status));
            var bill = db.PurchaseInvoices.Single(x => x.InvoiceNumber == "MW-88");
            Assert.Equal((true, supplier.Id, 820.40m, 30), (bill.IsOpeningDocument, bill.PartyId, bill.GrandTotal, bill.CreditDays));
        }
        var settlements = second.GetRequiredService<SettlementService>();
        // On the second PC the customer owes, and the supplier is owed, exactly the opening
        // amounts.
        Assert.Equal((1500m, 820.40m), (settlements.ReceivableOfLedger(customer.LedgerId), settlements.PayableOfLedger(supplier.LedgerId)));
        SameBooks(first, second);
    }

    /// <summary>
    /// A file attached to an expense is uploaded separately from the push. The test follows it
    /// through the upload, its announcement and a download on the second PC, which must return the
    /// same bytes.
    /// </summary>
    [Fact]
    public async Task A_file_attached_to_an_expense_reaches_the_other_PC_once_and_opens_there()
    {
        using var first = new CloudRig();
        var expenses = first.Books.Get<ExpenseService>();
        var rent = expenses.CreateExpenseLedger("Shop Rent", direct: false).Value!.Id;
        var (cloud, second) = await TwoPcsAsync(first);
        await using var _ = cloud;
        using var __ = second;
        var entry = expenses.Create(new ExpenseCreateRequest { ExpenseLedgerId = rent, TotalAmount = 900,
            PaidFromLedgerId = Shop.Ledger(first.Books, "Cash"), PaymentMode = PaymentMode.Cash, PaidNowAmount = 900 });
        Assert.True(entry.Success, entry.Error);
        var file = Path.Combine(first.Folder, "rent receipt.pdf");
        // A PDF header followed by 300 random bytes, so the file's content and hash are new in
        // each run.
        File.WriteAllBytes(file, [.. "%PDF-1.4\n"u8, .. System.Security.Cryptography.RandomNumberGenerator.GetBytes(300)]);
        var attached = first.Books.Get<DocumentService>().AddToExpense(entry.Value!.Id, file, "April rent");
        Assert.True(attached.Success, attached.Error);

        // A pass uploads the file after its push; the file's announcement goes with the next push.
        await first.Books.Get<CloudSyncBackgroundRunner>().SyncNowAsync();
        // After that pass the file is uploaded but not yet announced.
        using (var db = first.Books.Db())
            Assert.Equal(CloudAttachmentState.UploadedPendingAnnouncement, db.DocumentAttachments.Single().CloudState);
        // The next pass pushes the announcement, and the second PC pulls it.
        await PushAndPullAsync(first, second);
        await RedeliverAsync(second);

        int copyId;
        using (var db = CloudRig.Db(second))
        {
            var copy = db.DocumentAttachments.Single();
            var owner = db.ExpenseEntries.Single(x => x.CloudDocumentSyncId == entry.Value.CloudDocumentSyncId);
            // The copy is attached to the second PC's own expense row and keeps the original's
            // name, type, size, hash and note.
            Assert.Equal(("Expense", owner.Id, "rent receipt.pdf", "application/pdf", attached.Value!.SizeBytes, attached.Value.Sha256, "April rent"),
                (copy.EntityType, copy.EntityId, copy.OriginalFileName, copy.ContentType, copy.SizeBytes, copy.Sha256, copy.Note));
            // Kept so that the file can be resolved after the context is disposed.
            copyId = copy.Id;
        }
        // ResolveAsync gives a local path whose bytes must equal those of the original file.
        var opened = await second.GetRequiredService<CloudAttachmentFiles>().ResolveAsync(copyId);
        Assert.True(opened.Success, opened.Error);
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(opened.Value!));
    }

    [Fact]
    public async Task The_firm_profile_changed_on_one_PC_reaches_the_other_PC_once()
    {
        using var first = new CloudRig();
        var (cloud, second) = await TwoPcsAsync(first);
        await using var _ = cloud;
        using var __ = second;
        var companies = first.Books.Get<CompanyService>();
        var company = companies.GetCurrentCompany()!;
        company.Address = "14 Station Road";
        company.City = "Pune";
        company.Phone = "9822012345";
        company.InvoiceTerms = "Goods once sold are not taken back.";
        Assert.True(companies.UpdateCompany(company).Success);

        await PushAndPullAsync(first, second);
        await RedeliverAsync(second);

        var copy = second.GetRequiredService<CompanyService>().GetCurrentCompany()!;
        Assert.Equal(("14 Station Road", "Pune", "9822012345", "Goods once sold are not taken back.", companies.GetCurrentCompany()!.ProfileRevision),
            (copy.Address, copy.City, copy.Phone, copy.InvoiceTerms, copy.ProfileRevision));
        Assert.Equal("14 Station Road", cloud.Book.Profile!.Address);
    }

    [Fact]
    public async Task Closing_the_year_on_a_cloud_firm_goes_to_the_cloud_and_its_refusal_is_told()
    {
        using var first = new CloudRig();
        await using var cloud = await first.StartCloudAsync();
        await first.GoLiveAsync(cloud);

        // The books are closed by the cloud, not on this PC.
        Assert.False(first.Books.Get<YearEndService>().CloseYear().Success);
        var yearEnd = first.Books.Get<CloudYearEndClient>();
        var status = await yearEnd.StatusAsync(CancellationToken.None);
        Assert.True(status.Success, status.Error);
        // The status gives the current year's sync id, which the close request names.
        var closed = await yearEnd.CloseAsync(status.Value!.FinancialYearSyncId!.Value, CancellationToken.None);

        Assert.Equal("That financial year has not ended yet.", closed.Error);
        // The refusal adds no year-end command to the feed, and the local year stays unlocked.
        Assert.DoesNotContain(cloud.Book.Events, e => e.CommandType == "year-end.close.v1");
        using var db = first.Books.Db();
        Assert.False(db.FinancialYears.Single(x => x.IsCurrent).IsLocked);
    }

    /// <summary>
    /// The cloud's GST credit reviews for two breakage movements are put into the feed as
    /// itc-reversal.snapshot.v1 events. One review is confirmed for this month's return and the
    /// other rejected, then the confirmed one is reversed, and each state must match on the second
    /// PC.
    /// </summary>
    [Fact]
    public async Task GST_credit_reviews_the_cloud_makes_are_confirmed_rejected_and_corrected_on_one_PC_and_reach_the_other_once()
    {
        using var first = new CloudRig();
        var pen = Shop.Item(first.Books, "Pen");
        var supplier = Shop.Party(first.Books, "Mehta Wholesale", PartyType.Supplier, gstin: "27AADCS0472N1Z2");
        var (cloud, second) = await TwoPcsAsync(first);
        await using var _ = cloud;
        using var __ = second;
        // Buys 10 pens at 100, so the credit on each removed pen is 9 of CGST and 9 of SGST.
        Shop.Purchase(first.Books, supplier, null, "MW-1", (pen, 10, 100));
        var stock = first.Books.Get<StockService>();
        // Two breakages, of 2 pens and 1 pen, each with its own movement id.
        var broken = stock.Adjust(pen, -2, "Broken in transit", StockAdjustmentReason.Breakage).Value;
        var lost = stock.Adjust(pen, -1, "Lost", StockAdjustmentReason.Breakage).Value;
        await PushAndPullAsync(first, second);

        // The cloud works out each removal's GST credit and sends the review to every device.
        using (var db = first.Books.Db())
            foreach (var (movement, quantity) in new[] { (broken, 2m), (lost, 1m) })
            {
                var row = db.StockTransactions.Single(x => x.Id == movement);
                // 9 per unit for each tax: 18 for two pens, 9 for one.
                var tax = new DecimalText(9m * quantity);
                // The snapshot ties the review to the movement's cloud id, the item's sync id and
                // the firm's GSTIN, with one purchase-line allocation carrying the same amounts.
                var snapshot = new ItcReversalSnapshotV1(row.CloudDocumentSyncId!.Value, first.Books.Get<IDeviceIdentityProvider>().GetOrCreate().DeviceId,
                    db.Items.Single(x => x.Id == pen).SyncId, null, DateOnly.FromDateTime(row.TransactionDate), first.Books.Company.Gstin!,
                    (int)StockAdjustmentReason.Breakage, (int)ItcAvailedStatus.FullyAvailed, false, new DecimalText(quantity),
                    new DecimalText(100m * quantity), tax, tax, new DecimalText(0m), new DecimalText(0m),
                    [new ItcReversalAllocationSnapshotV1((int)ItcReversalSourceType.PurchaseLine, false, new DecimalText(quantity),
                        new DecimalText(100m * quantity), tax, tax, new DecimalText(0m), new DecimalText(0m))]);
                // The operation id is derived by OperationIdFor from the command type and the
                // movement's id rather than made at random.
                CloudSends(cloud, CloudMasterBootstrapService.OperationIdFor("itc-reversal.snapshot.v1", snapshot.AdjustmentSyncId, ""),
                    snapshot.DeviceId, "itc-reversal.snapshot.v1", "ItcReversal", snapshot.AdjustmentSyncId.ToString("N"),
                    JsonSerializer.Serialize(snapshot, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
            }
        // There is nothing new to push this time, but the pull must still apply the reviews.
        await PushAndPullAsync(first, second, pushed: false);
        var itc = first.Books.Get<ItcReversalService>();
        var pending = itc.List(ItcReversalStatus.Pending);
        Assert.Equal(2, pending.Count);
        // Tells the two pending reviews apart by quantity.
        var (brokenEntry, lostEntry) = (pending.Single(x => x.Quantity == 2).Id, pending.Single(x => x.Quantity == 1).Id);

        // The return period in yyyy-MM form under the invariant culture.
        var period = DateTime.Today.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
        // ConfirmForReturn returns the number confirmed: one.
        Assert.Equal(1, itc.ConfirmForReturn([brokenEntry], period).Value);
        Assert.True(itc.Reject(lostEntry, "Found in the back room").Success);
        await PushAndPullAsync(first, second);

        using (var db = CloudRig.Db(second))
        {
            var entries = db.ItcReversals.OrderByDescending(x => x.Quantity).ToList();
            // The posted review keeps 18 for each tax and the period; the rejected one keeps 9 for
            // each tax and no period.
            Assert.Equal([(ItcReversalStatus.Posted, 18m, 18m, period), (ItcReversalStatus.Rejected, 9m, 9m, (string?)null)],
                entries.Select(x => (x.Status, x.CgstAmount, x.SgstAmount, x.ReturnPeriod)));
            Assert.Equal("Found in the back room", entries[1].RejectionReason);
        }
        SameBooks(first, second);

        Assert.True(itc.Reverse(brokenEntry, "Counted wrong").Success);
        await PushAndPullAsync(first, second);
        await RedeliverAsync(second);

        // Reversing marks the review Reversed on the first PC.
        Assert.Equal(ItcReversalStatus.Reversed, itc.Find(brokenEntry)!.Status);
        using (var one = first.Books.Db())
        using (var other = CloudRig.Db(second))
        {
            static List<string> Reviews(BillingDbContext db) =>
                [.. db.ItcReversals.AsEnumerable().Select(x => $"{x.Quantity:0.##} {x.Status} {x.CgstAmount:0.##} {x.SgstAmount:0.##} {x.ReturnPeriod}").Order()];
            // After the reversal there are three rows: the rejected one, the original marked
            // Reversed with its 18s, and a new Posted row of −18 for each tax in the same period.
            Assert.Equal([$"1 Rejected 9 9 ", $"2 Posted -18 -18 {period}", $"2 Reversed 18 18 {period}"], Reviews(other));
            Assert.Equal(Reviews(one), Reviews(other));
        }
        SameBooks(first, second);
    }

    /// The cloud stand-in with <paramref name="first"/>'s books live on it (their masters made
    /// before), and a copy of the books on another PC linked to it too.
    static async Task<(CloudServer.CloudStandIn, ServiceProvider)> TwoPcsAsync(CloudRig first)
    {
        // The first PC goes live before its file is copied, so the copy holds everything the first
        // PC had at that point, including the masters made before.
        var cloud = await first.StartCloudAsync();
        await first.GoLiveAsync(cloud);
        var second = first.CopyToAnotherPc();
        // The copy signs in and links on its own, as the owner would on the second PC.
        Assert.True((await CloudRig.LinkAsync(second, cloud)).Success);
        return (cloud, second);
    }

    /// The first PC's sync pushes what it saved and the other PC's sync pulls it in.
    static async Task PushAndPullAsync(CloudRig first, IServiceProvider second, bool pushed = true)
    {
        var push = await first.Books.Get<CloudSyncBackgroundRunner>().SyncNowAsync();
        Assert.Equal((0, 0, (string?)null), (push.Outbound.Failed, push.Outbound.Retrying, push.InboundErrorCode));
        // pushed states whether this pass must have sent something; with false it must send
        // nothing, for when only the cloud has added changes.
        Assert.Equal(pushed, push.Outbound.Sent > 0);
        var pulled = await second.GetRequiredService<CloudSyncBackgroundRunner>().SyncNowAsync();
        Assert.Equal((CloudApiFailure.None, (string?)null), (pulled.InboundFailure, pulled.InboundErrorCode));
        // The second PC must apply at least one change.
        Assert.NotEqual(0, pulled.InboundApplied);
    }

    /// The cloud adds a change of its own making to the feed, as it does after the command it answers.
    static void CloudSends(CloudServer.CloudStandIn cloud, Guid operation, Guid device, string type, string aggregateType, string aggregateId, string payload)
    {
        // Normalizes the payload by re-serializing its root element, then hashes those UTF-8 bytes
        // with SHA-256, as uppercase hex from Convert.ToHexString.
        var normalized = JsonSerializer.Serialize(JsonDocument.Parse(payload).RootElement);
        lock (cloud.Book.Gate)
            cloud.Book.Events.Add(new SyncChangeEventResponse(cloud.Book.Events.Count + 1, operation, device, type, aggregateType, aggregateId,
                DateTimeOffset.UtcNow, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalized))),
                JsonDocument.Parse(normalized).RootElement));
    }

    /// The other PC's pull starts over from the beginning of the feed, as after a lost cursor: every
    /// change is delivered a second time.
    static async Task RedeliverAsync(IServiceProvider second)
    {
        // Sets every pull cursor to 0 in one update statement, without loading rows.
        using (var db = CloudRig.Db(second))
            db.CloudPullCursors.ExecuteUpdate(s => s.SetProperty(x => x.LastAppliedSequence, 0L));
        var again = await second.GetRequiredService<CloudSyncBackgroundRunner>().SyncNowAsync();
        // A full redelivery applies nothing and reports no error.
        Assert.Equal((0, (string?)null), (again.InboundApplied, again.InboundErrorCode));
    }

    /// Both PCs' books agree: every ledger's balance, every item's stock and stock value, and the
    /// stock movements, by name.
    static void SameBooks(CloudRig first, IServiceProvider second)
    {
        // Ledger balances as debit minus credit per ledger name, each item's stock with its
        // opening value, and each stock movement's quantities and values, all sorted.
        static List<string> Books(BillingDbContext db) =>
        [
            .. db.LedgerTransactions.Select(t => new { t.Ledger!.Name, t.DebitAmount, t.CreditAmount }).AsEnumerable()
                .GroupBy(t => t.Name).Select(g => $"{g.Key}: {g.Sum(t => t.DebitAmount - t.CreditAmount)}").Order(),
            .. db.Items.AsEnumerable().Select(i => $"{i.ItemName}: {i.CurrentStockQty} at {i.OpeningStockValue}").Order(),
            .. db.StockTransactions.Select(t => new { t.Item!.ItemName, t.TransactionType, t.QtyIn, t.QtyOut, t.ValueIn, t.ValueOut }).AsEnumerable()
                .Select(t => $"{t.ItemName} {t.TransactionType} +{t.QtyIn} -{t.QtyOut} +{t.ValueIn} -{t.ValueOut}").Order(),
        ];
        using var one = first.Books.Db();
        using var other = CloudRig.Db(second);
        Assert.Equal(Books(one), Books(other));
    }
}

/// The bills the cloud tests save: two lines for a named customer, as the sales screen sends them.
internal static class Bills
{
    /// <summary>
    /// Each call saves a new customer, Asha Traders, and two new items, BOLT10 at 100 and CUWIRE at
    /// 90. The request asks for 10 bolts and 2 wire, 1000 + 180 = 1180 of line value.
    /// </summary>
    public static SalesInvoiceRequest TwoLines(TestBooks books, DateTime? date = null)
    {
        var masters = books.Get<MasterDataService>();
        using var db = books.Db();
        var unit = db.Units.First().Id;
        // The first slab with 9% CGST.
        var slab = db.TaxSlabs.First(x => x.CgstRate == 9m).Id;
        var party = new Party { Name = "Asha Traders", PartyType = PartyType.Customer, StateCode = "27", Phone = "9822001122" };
        Assert.True(masters.SaveParty(party).Success);
        Item NewItem(string code, string name, decimal rate)
        {
            // Exclusive tax mode: the sale rate is before GST.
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
    /// <summary>
    /// Events in feed order; Add numbers each event Events.Count + 1, so events added only through
    /// Add run 1, 2, 3, while tests that replace or add events directly set the sequence
    /// themselves.
    /// </summary>
    public List<SyncChangeEventResponse> Events { get; } = [];
    /// <summary>
    /// One device id for every phone bill in this feed.
    /// </summary>
    public Guid Phone { get; } = Guid.NewGuid();

    public Task<CloudChangePullResult> PullAsync(long after, int limit, CancellationToken cancellationToken)
    {
        // Returns up to limit events after the cursor, with the last returned sequence as the next
        // cursor, or the same cursor when nothing is newer; with events 1 and 2 and after = 1,
        // only event 2 comes back, with cursor 2.
        var page = Events.Where(x => x.Sequence > after).Take(limit).ToList();
        return Task.FromResult(CloudChangePullResult.Ok(new SyncChangesResponse(page, page.Count > 0 ? page[^1].Sequence : after, false)));
    }

    SyncChangeEventResponse Add(Guid operation, Guid device, string commandType, string aggregateType, string aggregateId, string payload, string? lateLocked = null)
    {
        // The fingerprint normalizes and hashes the payload, so each event carries the hash and
        // JSON that the desktop's check recomputes.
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
        // Read without tracking; Single fails the test unless there is exactly one sales bill row.
        var row = db.CloudSyncOutboxMessages.AsNoTracking().Single(x => x.AggregateType == "SalesInvoice");
        // Delivered with the same operation and device ids, so the desktop sees its own command
        // coming back.
        if (deliver) Add(row.OperationId, row.DeviceId, row.CommandType, row.AggregateType, row.AggregateId, row.PayloadJson);
        return row;
    }

    /// A bill made on the phone: the same customer and items as this PC's bill, under the phone's
    /// own identity, number and series.
    public SyncChangeEventResponse PhoneBill(CloudSyncOutboxMessage template, string number, string? lateLocked = null)
    {
        // The template's payload is parsed back into a command, and the test fails if it cannot
        // be.
        Assert.True(CloudSalesInvoiceCommand.TryDeserialize(template.PayloadJson, out var command));
        // Only the identity, number, device and series change; the party, lines and totals stay as
        // this PC's bill had them.
        var bill = command! with { InvoiceSyncId = Guid.NewGuid(), InvoiceNumber = number, DeviceId = Phone, SeriesAssignmentId = Guid.NewGuid() };
        // A fresh operation id, so the phone bill is a distinct command although its payload is
        // close to that of this PC's bill.
        return Add(Guid.NewGuid(), Phone, template.CommandType, "SalesInvoice", bill.InvoiceSyncId.ToString("N"),
            CloudSalesInvoiceCommand.Serialize(bill), lateLocked);
    }
}
