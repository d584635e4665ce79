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

        var report = await dispatcher.DispatchOnceAsync();

        // The bill and the master changes it brought (customer, its ledger, the items) go in one upload.
        Assert.Equal((5, 5, CloudSyncTransportFailure.Network), (report.Sent, report.Retrying, report.Failure));
        using (var db = rig.Books.Db())
        {
            var row = db.CloudSyncOutboxMessages.Single(x => x.AggregateType == "SalesInvoice");
            Assert.Equal((CloudSyncOutboxStatus.Pending, 1, report.FailureCode), (row.Status, row.AttemptCount, row.LastErrorCode));
            var wait = row.NextAttemptAtUtc!.Value - row.LastAttemptAtUtc!.Value;
            Assert.InRange(wait, CloudSyncDispatcher.RetryDelay(1, dispatcher.Options, 1), CloudSyncDispatcher.RetryDelay(1, dispatcher.Options, 0));
        }
        // Inside their wait they are not sent again; once the wait is cleared, they are.
        Assert.Equal(0, (await dispatcher.DispatchOnceAsync()).Sent);
        Assert.Equal(5, await dispatcher.ClearBackoffAsync());
        Assert.Equal(5, (await dispatcher.DispatchOnceAsync()).Sent);
        using (var db = rig.Books.Db())
            Assert.Equal(2, db.CloudSyncOutboxMessages.Single(x => x.AggregateType == "SalesInvoice").AttemptCount);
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
