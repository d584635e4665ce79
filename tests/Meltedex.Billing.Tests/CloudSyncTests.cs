using System.Text.Json;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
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
