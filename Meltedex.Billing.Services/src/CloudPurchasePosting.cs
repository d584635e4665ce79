/*
 * Turns purchase bills, their corrections and cancellations, and purchase returns into typed cloud
 * commands, and queues each one in the outbox inside the caller's current database transaction.
 * Numbering takes two steps. NextNumber or NextDebitNoteNumber claims a number from the single
 * active lease registered to this device. The caller saves the document with that number, then
 * hands the same reservation to Enqueue, EnqueueReplacement or EnqueueReturn, which refuse if the
 * saved document no longer matches it. Every enqueue method does nothing while an inbound
 * replication scope is active, and requires one linked cloud firm. ArrivalOf, shared by
 * cancellation and correction, reads applied inbound events and outbox rows to judge what became
 * of the original bill.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// A cloud firm is live, so saving a purchase is a cloud command, not a
/// local posting.
/// </summary>
public sealed class CloudPurchasePosting : ICloudPurchasePosting
{
    /// <summary>
    /// Advances a lease's own counter through Next; its failures are passed on with their own
    /// message.
    /// </summary>
    private readonly OfflineDocumentSeriesService _series;
    private readonly CloudSyncOutboxService _outbox;
    private readonly IDeviceIdentityProvider _identity;
    /// <summary>
    /// Optional. When null, no inbound scope is ever active, so every enqueue method goes on to
    /// queue its command.
    /// </summary>
    private readonly IInboundReplicationScope? _inbound;

    public CloudPurchasePosting(
        OfflineDocumentSeriesService series,
        CloudSyncOutboxService outbox,
        IDeviceIdentityProvider identity,
        IInboundReplicationScope? inbound = null)
    {
        _series = series;
        _outbox = outbox;
        _identity = identity;
        _inbound = inbound;
    }

    /// <summary>
    /// The cloud path applies only while CloudFirmMode reports the firm as live for this database.
    /// </summary>
    public bool IsActive(BillingDbContext db)
    {
        return CloudFirmMode.IsLive(db);
    }

    /// <summary>
    /// Claims the next bill number from this device's own lease.
    ///
    /// The claim is of THIS device, worked out here: only a lease registered
    /// to this installation's device identity is counted.
    ///
    /// Nothing has been saved when this runs, so a gap here costs nothing.
    /// </summary>
    public Result<CloudPurchaseNumberReservation> NextNumber(BillingDbContext db, FinancialYear year)
    {
        // Only IO, invalid-operation and platform-not-supported exceptions become a failed result;
        // any other exception from the identity provider propagates to the caller.
        Guid deviceId;
        try
        {
            deviceId = _identity.GetOrCreate().DeviceId;
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or PlatformNotSupportedException)
        {
            return Result<CloudPurchaseNumberReservation>.Fail("This installation's device identity could not be read.");
        }

        // The lease must match the year, the purchase series, be active, and be registered to this
        // device. Take(2) is enough to tell none, exactly one and more than one apart without
        // reading every row.
        var leases = db.OfflineDocumentSeries.AsNoTracking()
            .Where(x => x.FinancialYearId == year.Id
                && x.SeriesType == VoucherType.Purchase
                && x.IsActive
                && x.CloudDeviceRegistration!.DeviceId == deviceId)
            .Take(2)
            .ToList();
        if (leases.Count == 0)
        {
            return Result<CloudPurchaseNumberReservation>.Fail(
                "This installation has no active cloud purchase-number lease. Connect to renew it before entering the bill.");
        }
        if (leases.Count > 1)
        {
            return Result<CloudPurchaseNumberReservation>.Fail("This installation has more than one active purchase-number lease.");
        }

        var lease = leases[0];
        // The number comes from the one matching lease's assignment. A failed claim returns before
        // any operation id is made.
        var number = _series.Next(db, lease.AssignmentId);
        if (!number.Success)
        {
            return Result<CloudPurchaseNumberReservation>.Fail(number.Error!);
        }

        // The id is known before anything is saved, because the form labels
        // the document with it if the save fails - that label is how support
        // finds the command afterwards.
        var operationId = CloudMasterBootstrapService.OperationIdFor(
            "purchase-invoice", lease.AssignmentId, number.Value!);
        // The caller must save the bill with this number and the reservation's sync id. Enqueue
        // compares both and refuses the bill if either differs.
        return Result<CloudPurchaseNumberReservation>.Ok(new CloudPurchaseNumberReservation(
            number.Value!, operationId, lease.AssignmentId, deviceId));
    }

    public Result Enqueue(
        BillingDbContext db,
        PurchaseInvoice invoice,
        FinancialYear year,
        CloudPurchaseNumberReservation reservation)
    {
        // A reseller company applies a firm's own cloud facts rather than
        // posting them, so its save must not queue them back up.
        if (_inbound?.IsActive == true)
        {
            return Result.Ok();
        }
        // SingleOrDefault yields null when no link is Linked, and throws if more than one is.
        var link = db.CloudFirmLinks
            .AsNoTracking()
            .SingleOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        if (link is null)
        {
            return Result.Fail("This firm is not linked to the cloud.");
        }
        // Guards against the bill being renumbered or re-identified between the reservation and
        // the save.
        if (invoice.InvoiceNumber != reservation.Number || invoice.CloudDocumentSyncId != reservation.InvoiceSyncId)
        {
            return Result.Fail("The saved purchase no longer matches its cloud number reservation.");
        }
        // Re-reads the reserved series by assignment, year, purchase type and device. A lease that
        // was removed or moved to another device since the reservation stops the queueing here.
        var leaseStillHere = db.OfflineDocumentSeries
            .AsNoTracking()
            .FirstOrDefault(x => x.AssignmentId == reservation.SeriesAssignmentId
                && x.FinancialYearId == year.Id
                && x.SeriesType == VoucherType.Purchase
                && x.CloudDeviceRegistration!.DeviceId == reservation.DeviceId);
        if (leaseStillHere is null)
        {
            return Result.Fail("This installation has no active purchase-number lease.");
        }

        // Resolves every master to its cloud sync id and fails on the first one that has none.
        var command = BuildCommand(db, invoice, reservation, link.CloudFirmId, year);
        if (!command.Success)
        {
            return Result.Fail(command.Error!);
        }
        var typed = command.Value!;
        // A validation failure is returned unchanged, so its own message reaches the caller.
        var done = CloudPurchaseInvoiceCommand.Validate(typed);
        if (!done.Success)
        {
            return done;
        }

        // The id is derived from the command type, the invoice sync id and the number, so queuing
        // the same bill twice gives the same id. ArrivalOf recomputes exactly this value to find
        // the matching applied inbound event.
        var operationId = CloudMasterBootstrapService.OperationIdFor(
            "purchase-invoice.create.v1", typed.InvoiceSyncId, typed.InvoiceNumber);
        // The aggregate id is the sync id in "N" format, 32 hex digits without hyphens. ArrivalOf
        // matches outbox rows by this same string.
        var queued = _outbox.EnqueueInCurrentTransaction(db, new CloudSyncCommand(
            operationId,
            reservation.DeviceId,
            "purchase-invoice.create.v1",
            nameof(PurchaseInvoice),
            typed.InvoiceSyncId.ToString("N"),
            CloudPurchaseInvoiceCommand.Serialize(typed)));
        if (!queued.Success)
        {
            return Result.Fail(queued.Error!);
        }
        return Result.Ok();
    }

    /// <summary>
    /// Needs no reservation, because a cancellation reuses the sync id and number the bill already
    /// carries.
    /// </summary>
    public Result EnqueueCancellation(
        BillingDbContext db,
        PurchaseInvoice invoice,
        DateOnly cancelledOn,
        string? reason)
    {
        // Applying a firm's own cancellation must not turn around and reverse
        // its own stock again as an offline purchase.
        if (_inbound?.IsActive == true)
        {
            return Result.Ok();
        }
        var link = db.CloudFirmLinks
            .AsNoTracking()
            .SingleOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        if (link is null)
        {
            return Result.Fail("This firm is not linked to the cloud.");
        }
        // A null sync id and an all-empty one are refused alike.
        if (invoice.CloudDocumentSyncId is not { } invoiceSyncId || invoiceSyncId == Guid.Empty)
        {
            return Result.Fail("This purchase was not sent to the cloud, so its cancellation cannot be either.");
        }

        // A document that belongs to the opening history was never sent as
        // a creation command, so there is nothing for a cancellation to
        // pair with: refusing here says something honest.
        if (ArrivalOf(db, link.CloudFirmId, invoiceSyncId, invoice.InvoiceNumber, out _) == CloudDocumentArrival.OpeningHistory)
        {
            return Result.Fail(
                "This purchase belongs to the opening cloud history. Use Purchase Return or support guidance; direct cancellation cannot reconstruct its original opening entries.");
        }
        // Only the opening-history case stops a cancellation. A bill the cloud refused, or one
        // still on its way, is cancelled anyway, unlike in EnqueueReplacement.
        Guid deviceId;
        try
        {
            deviceId = _identity.GetOrCreate().DeviceId;
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or PlatformNotSupportedException)
        {
            return Result.Fail("This installation's device identity could not be read.");
        }

        // The reason is trimmed, and a blank or whitespace-only reason becomes null. The
        // 200-character limit is counted after trimming, so 195 characters with ten surrounding
        // spaces pass.
        var note = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        if (note is { Length: > 200 })
        {
            return Result.Fail($"Shorten the cancellation reason to {200} " +
                "characters or fewer.\nरद्द करने का कारण छोटा करें।");
        }

        // The payload names the bill by its cloud sync id, not by its local row.
        var typed = new PurchaseInvoiceCancelV1(invoiceSyncId, link.CloudFirmId, deviceId, cancelledOn, note);
        // The cancel type gives an id distinct from the creation id of the same bill and number,
        // so both commands can exist in the outbox.
        var operationId = CloudMasterBootstrapService.OperationIdFor(
            "purchase-invoice.cancel.v1", invoiceSyncId, invoice.InvoiceNumber);
        // Serialized with the Web defaults, which give camelCase property names, rather than
        // through CloudPurchaseInvoiceCommand.Serialize as the creation is.
        var queued = _outbox.EnqueueInCurrentTransaction(db, new CloudSyncCommand(
            operationId,
            deviceId,
            "purchase-invoice.cancel.v1",
            nameof(PurchaseInvoice),
            invoiceSyncId.ToString("N"),
            System.Text.Json.JsonSerializer.Serialize(
                typed, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))));
        if (!queued.Success)
        {
            return Result.Fail(queued.Error!);
        }
        return Result.Ok();
    }

    /// <summary>
    /// The original and the replacement are separate invoices. The replacement carries its own
    /// reservation and sync id, and the command pairs it with the original's sync id.
    /// </summary>
    public Result EnqueueReplacement(
        BillingDbContext db,
        PurchaseInvoice original,
        PurchaseInvoice replacement,
        FinancialYear year,
        CloudPurchaseNumberReservation reservation)
    {
        if (_inbound?.IsActive == true)
        {
            return Result.Ok();
        }
        var link = db.CloudFirmLinks
            .AsNoTracking()
            .SingleOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        if (link is null)
        {
            return Result.Fail("This firm is not linked to the cloud.");
        }
        // The original must have a cloud sync id, because the replace command names it.
        if (original.CloudDocumentSyncId is not { } originalSyncId || originalSyncId == Guid.Empty)
        {
            return Result.Fail("This purchase was not sent to the cloud, so its correction cannot be either.");
        }
        // The same reservation match as Enqueue, applied to the corrected bill rather than the
        // original.
        if (replacement.InvoiceNumber != reservation.Number || replacement.CloudDocumentSyncId != reservation.InvoiceSyncId)
        {
            return Result.Fail("The corrected purchase no longer matches its cloud number reservation.");
        }
        if (replacement.IsInputTaxCreditEligible != original.IsInputTaxCreditEligible)
        {
            // The cloud restores the reversed input-taxed stock into the
            // corrected bill's batches. If the bill's tax treatment changed,
            // counting those units as eligible would change what the firm's
            // closing stock is worth, so the two must agree.
            return Result.Fail("A corrected purchase must keep the original bill's input-tax treatment.");
        }
        // The same lease re-check as Enqueue, keyed on the replacement's reservation.
        var leaseStillHere = db.OfflineDocumentSeries
            .AsNoTracking()
            .FirstOrDefault(x => x.AssignmentId == reservation.SeriesAssignmentId
                && x.FinancialYearId == year.Id
                && x.SeriesType == VoucherType.Purchase
                && x.CloudDeviceRegistration!.DeviceId == reservation.DeviceId);
        if (leaseStillHere is null)
        {
            return Result.Fail("This installation has no active purchase-number lease.");
        }

        // Only OpeningHistory and Refused stop a correction. Accepted and OnItsWay both fall
        // through, so a correction can be queued while the original is still pending. refusedBy
        // receives the outbox's last error code.
        switch (ArrivalOf(db, link.CloudFirmId, originalSyncId, original.InvoiceNumber, out var refusedBy))
        {
            case CloudDocumentArrival.OpeningHistory:
                return Result.Fail(
                    "This purchase belongs to the opening cloud history and cannot be corrected. Use Purchase Return or support guidance instead.");
            case CloudDocumentArrival.Refused:
                // The error code is added in parentheses only when it is not blank; otherwise the
                // sentence simply ends with the period.
                return Result.Fail(
                    "The cloud could not accept this purchase, so it cannot be corrected yet.\n" +
                    "Sort out the sync problem on the Cloud Account screen first" +
                    (string.IsNullOrWhiteSpace(refusedBy) ? "" : " (" + refusedBy + ")") +
                    ".\nयह खरीद क्लाउड ने स्वीकार नहीं की — पहले सिंक की समस्या ठीक करें।");
        }

        // Built from the replacement and its own reservation, so the corrected bill is numbered
        // and identified by its own lease.
        var command = BuildCommand(db, replacement, reservation, link.CloudFirmId, year);
        if (!command.Success)
        {
            return Result.Fail(command.Error!);
        }
        var done = CloudPurchaseInvoiceCommand.Validate(command.Value!);
        if (!done.Success)
        {
            return done;
        }

        // Wraps the whole validated new bill together with the original's sync id.
        var typed = new PurchaseInvoiceReplaceV1(originalSyncId, command.Value!);
        // Keyed on the replacement's sync id and number. That is exactly the "replaced" id
        // ArrivalOf computes when later asked about this replacement, so a correction of a
        // correction can see it arrived.
        var operationId = CloudMasterBootstrapService.OperationIdFor(
            "purchase-invoice.replace.v1", reservation.InvoiceSyncId, replacement.InvoiceNumber);
        var queued = _outbox.EnqueueInCurrentTransaction(db, new CloudSyncCommand(
            operationId,
            reservation.DeviceId,
            "purchase-invoice.replace.v1",
            nameof(PurchaseInvoice),
            reservation.InvoiceSyncId.ToString("N"),
            System.Text.Json.JsonSerializer.Serialize(
                typed, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))));
        if (!queued.Success)
        {
            return Result.Fail(queued.Error!);
        }
        return Result.Ok();
    }

    /// <summary>
    /// What has become of a document this device sent, as far as this
    /// device knows it.
    ///
    /// Facts that have actually happened decide it: the master holding the
    /// document, and the reply to the creation or correction that was sent.
    /// </summary>
    private static CloudDocumentArrival ArrivalOf(
        BillingDbContext db, Guid cloudFirmId, Guid invoiceSyncId, string invoiceNumber, out string? errorCode)
    {
        // Checks run in order. An applied inbound event decides Accepted before any outbox row is
        // read. After that, the outbox rows for this aggregate decide the result, and having none
        // means opening history.
        errorCode = null;
        // Both ids are computed because a bill may have reached the cloud either as a creation or
        // as a correction, keyed on its own sync id and number.
        var created = CloudMasterBootstrapService.OperationIdFor(
            "purchase-invoice.create.v1", invoiceSyncId, invoiceNumber);
        var replaced = CloudMasterBootstrapService.OperationIdFor(
            "purchase-invoice.replace.v1", invoiceSyncId, invoiceNumber);
        // Only events for this cloud firm count, so an event with the same operation id under
        // another firm is ignored.
        var applied = db.CloudInboundAppliedEvents.AsNoTracking().Any(x =>
            x.CloudFirmId == cloudFirmId && (x.OperationId == created || x.OperationId == replaced));
        if (applied)
        {
            return CloudDocumentArrival.Accepted;
        }

        // The id of THIS exact invoice: a correction that reuses the number
        // must not borrow the refusal of the one it replaced.
        var aggregateId = invoiceSyncId.ToString("N");
        // Only creation and correction rows are read, so a queued cancellation of the bill never
        // counts as its arrival.
        var outcome = db.CloudSyncOutboxMessages
            .AsNoTracking()
            .Where(x => x.AggregateType == nameof(PurchaseInvoice)
                && x.AggregateId == aggregateId
                && (x.CommandType == "purchase-invoice.create.v1"
                    || x.CommandType == "purchase-invoice.replace.v1"))
            .Select(x => new { x.Status, x.LastErrorCode })
            .ToList();

        // No such command here: a masterdata migration's own documents are
        // never sent through the outbox.
        if (outcome.Count == 0)
        {
            return CloudDocumentArrival.OpeningHistory;
        }
        // Precedence is Acknowledged, then Pending or Sent, then Refused. For example, one failed
        // row beside one Pending row gives OnItsWay, and any Acknowledged row gives Accepted.
        if (outcome.Any(x => x.Status == CloudSyncOutboxStatus.Acknowledged))
        {
            return CloudDocumentArrival.Accepted;
        }
        if (outcome.Any(x => x.Status is CloudSyncOutboxStatus.Pending or CloudSyncOutboxStatus.InFlight))
        {
            return CloudDocumentArrival.OnItsWay;
        }
        // Takes the first non-blank error code in query order. It stays null when every row has a
        // blank code, and the caller then shows no code.
        errorCode = outcome.Select(x => x.LastErrorCode).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
        return CloudDocumentArrival.Refused;
    }


    /// <summary>
    /// Checks run in a fixed order: supplier, year, items, units, batches, then bank. The first
    /// missing or empty sync id ends the build with its own message, and nothing is partly built.
    /// </summary>
    internal static Result<PurchaseInvoiceCommandV1> BuildCommand(
        BillingDbContext db,
        PurchaseInvoice invoice,
        CloudPurchaseNumberReservation reservation,
        Guid cloudFirmId,
        FinancialYear year)
    {
        // Projects only the sync id. A missing party and an empty sync id give the same failure.
        var supplier = db.Parties.AsNoTracking().Where(x => x.Id == invoice.PartyId).Select(x => new { x.SyncId })
            .FirstOrDefault();
        if (supplier is null || supplier.SyncId == Guid.Empty)
        {
            return Result<PurchaseInvoiceCommandV1>.Fail("This supplier has no cloud identity yet.");
        }
        if (year.SyncId == Guid.Empty)
        {
            return Result<PurchaseInvoiceCommandV1>.Fail("This financial year has no cloud identity yet.");
        }

        // Distinct ids keep it to one query per kind of master, however many lines share an item,
        // unit or batch.
        var itemIds = invoice.Items.Select(x => x.ItemId).Distinct().ToList();
        var itemFacts = db.Items.AsNoTracking().Where(x => itemIds.Contains(x.Id))
            .Select(x => new { x.Id, x.SyncId, x.PrimaryUnitId }).ToList()
            .ToDictionary(x => x.Id);
        // Units are taken from each item's primary unit, so every line is sent with its item's
        // primary unit sync id.
        var unitIds = itemFacts.Values.Select(x => x.PrimaryUnitId).Distinct().ToList();
        var unitFacts = db.Units.AsNoTracking().Where(x => unitIds.Contains(x.Id))
            .Select(x => new { x.Id, x.SyncId }).ToList()
            .ToDictionary(x => x.Id, x => x.SyncId);

        var batchIds = invoice.Items.Where(x => x.BatchId is not null).Select(x => x.BatchId!.Value).Distinct().ToList();
        var batchFacts = db.ItemBatches.AsNoTracking().Where(x => batchIds.Contains(x.Id))
            .Select(x => new { x.Id, x.SyncId, x.Mrp }).ToList()
            .ToDictionary(x => x.Id);

        var lines = new List<PurchaseInvoiceLineV1>(invoice.Items.Count);
        // The loop index gives a one-based line position. The third line in the collection's order
        // is sent as position 3.
        for (var index = 0; index < invoice.Items.Count; index++)
        {
            var line = invoice.Items.ElementAt(index);
            // An item that is absent from the lookup, for example deleted since entry, fails just
            // like one with an empty sync id.
            if (!itemFacts.TryGetValue(line.ItemId, out var item) || item.SyncId == Guid.Empty)
            {
                return Result<PurchaseInvoiceCommandV1>.Fail("An item on this purchase has no cloud identity yet.");
            }
            if (!unitFacts.TryGetValue(item.PrimaryUnitId, out var unitSyncId) || unitSyncId == Guid.Empty)
            {
                return Result<PurchaseInvoiceCommandV1>.Fail("A unit on this purchase has no cloud identity yet.");
            }
            // An unbatched line is sent with a null batch and an MRP of zero.
            Guid? batchSyncId = null;
            var batchMrp = 0m;
            if (line.BatchId is { } batchId)
            {
                if (!batchFacts.TryGetValue(batchId, out var batch) || batch.SyncId == Guid.Empty)
                {
                    return Result<PurchaseInvoiceCommandV1>.Fail("A batch on this purchase has no cloud identity yet.");
                }
                batchSyncId = batch.SyncId;
                batchMrp = batch.Mrp;
            }
            lines.Add(CloudPurchaseInvoiceCommand.BuildLine(
                line, index + 1, item.SyncId, unitSyncId, batchSyncId, batchMrp));
        }

        // A null from SyncIds is read as an unresolved bank, and the build fails.
        var paymentMoneyAccounts = BillMoneyAccounts.SyncIds(db, invoice.PaymentParts);
        if (paymentMoneyAccounts is null)
        {
            return Result<PurchaseInvoiceCommandV1>.Fail("The bank on this purchase has no cloud identity yet.");
        }

        // The sync ids come from the reservation rather than the invoice. Enqueue and
        // EnqueueReplacement have already checked that the two agree.
        return Result<PurchaseInvoiceCommandV1>.Ok(CloudPurchaseInvoiceCommand.Build(
            invoice,
            reservation.InvoiceSyncId,
            cloudFirmId,
            reservation.DeviceId,
            reservation.SeriesAssignmentId,
            year.SyncId,
            supplier.SyncId,
            lines,
            paymentMoneyAccounts));
    }

    /// <summary>
    /// No arrival check is made. A return that has a cloud sync id is queued for cancellation
    /// whatever became of its creation.
    /// </summary>
    public Result EnqueueReturnCancellation(BillingDbContext db, DebitNote note, DateOnly cancelledOn, string? reason)
    {
        if (_inbound?.IsActive == true)
        {
            return Result.Ok();
        }
        var link = db.CloudFirmLinks
            .AsNoTracking()
            .SingleOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        if (link is null)
        {
            return Result.Fail("This firm is not linked to the cloud.");
        }
        if (note.CloudDocumentSyncId is not { } sync || sync == Guid.Empty)
        {
            return Result.Fail("This Purchase Return has no cloud identity.");
        }
        Guid deviceId;
        try
        {
            deviceId = _identity.GetOrCreate().DeviceId;
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or PlatformNotSupportedException)
        {
            return Result.Fail("This installation's device identity could not be read.");
        }

        // A null text makes the lifted comparison false, so a blank reason passes the length
        // check. The limit again counts characters after trimming.
        var text = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        if (text?.Length > 200)
        {
            return Result.Fail(
                $"Shorten the cancellation reason to {200} " +
                "characters or fewer.");
        }
        var command = new PurchaseReturnCancelV1(
            sync, link.CloudFirmId, deviceId, cancelledOn, text);
        // Keyed on the return's sync id and its note number, not on the lease assignment.
        var operationId = CloudMasterBootstrapService.OperationIdFor(
            "purchase-return.cancel.v1", sync, note.NoteNumber);
        var payload = System.Text.Json.JsonSerializer.Serialize(
            command, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
        var queued = _outbox.EnqueueInCurrentTransaction(db, new CloudSyncCommand(
            operationId,
            deviceId,
            "purchase-return.cancel.v1",
            nameof(DebitNote),
            sync.ToString("N"),
            payload));
        // An outbox failure is returned with the outbox's own message.
        return queued.Success ? Result.Ok() : Result.Fail(queued.Error!);
    }

    /// <summary>
    /// Claims the next Purchase Return number from this device's own lease.
    /// </summary>
    public Result<CloudPurchaseReturnNumberReservation> NextDebitNoteNumber(BillingDbContext db, FinancialYear year)
    {
        // Same device lookup as NextNumber, with the same three exception kinds turned into a
        // failed result.
        Guid deviceId;
        try
        {
            deviceId = _identity.GetOrCreate().DeviceId;
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or PlatformNotSupportedException)
        {
            return Result<CloudPurchaseReturnNumberReservation>.Fail("This installation's device identity could not be read.");
        }

        // Same single-lease rule as for bills, but on the debit-note series of the year.
        var leases = db.OfflineDocumentSeries.AsNoTracking()
            .Where(x => x.FinancialYearId == year.Id
                && x.SeriesType == VoucherType.DebitNote
                && x.IsActive
                && x.CloudDeviceRegistration!.DeviceId == deviceId)
            .Take(2)
            .ToList();
        // Zero leases and two leases are both refused, each with its own message.
        if (leases.Count != 1)
        {
            return Result<CloudPurchaseReturnNumberReservation>.Fail(leases.Count == 0
                ? "This installation has no active Purchase Return number lease."
                : "This installation has more than one active Purchase Return number lease.");
        }

        // The number is claimed from the one lease found. The assignment id is kept in the
        // reservation so EnqueueReturn can re-check it.
        var number = _series.Next(db, leases[0].AssignmentId);
        if (!number.Success)
        {
            return Result<CloudPurchaseReturnNumberReservation>.Fail(number.Error!);
        }
        var operationId = CloudMasterBootstrapService.OperationIdFor(
            "purchase-return.create.v1", leases[0].AssignmentId, number.Value!);
        return Result<CloudPurchaseReturnNumberReservation>.Ok(
            new CloudPurchaseReturnNumberReservation(number.Value!, operationId, leases[0].AssignmentId, deviceId));
    }

    /// <summary>
    /// Builds the full return command, including per-line links back to the original bill and any
    /// settlement allocations added in this same unit of work.
    /// </summary>
    public Result EnqueueReturn(
        BillingDbContext db,
        DebitNote note,
        RefundMode refundMode,
        FinancialYear year,
        CloudPurchaseReturnNumberReservation reservation)
    {
        if (_inbound?.IsActive == true)
        {
            return Result.Ok();
        }
        var link = db.CloudFirmLinks
            .AsNoTracking()
            .SingleOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        if (link is null)
        {
            return Result.Fail("This firm is not linked to the cloud.");
        }
        // The saved note must carry exactly the reserved sync id and number.
        if (note.CloudDocumentSyncId != reservation.NoteSyncId || note.NoteNumber != reservation.Number)
        {
            return Result.Fail("The saved return no longer matches its number reservation.");
        }
        // Uses SingleOrDefault, so two series matching the same assignment, year, type and device
        // would throw rather than pick one.
        if (db.OfflineDocumentSeries.AsNoTracking().SingleOrDefault(x =>
            x.AssignmentId == reservation.SeriesAssignmentId
            && x.FinancialYearId == year.Id
            && x.SeriesType == VoucherType.DebitNote
            && x.CloudDeviceRegistration!.DeviceId == reservation.DeviceId) is null)
        {
            return Result.Fail("This installation has no Purchase Return number lease.");
        }

        // A cloud return is always tied to one original bill; a free-standing debit note is
        // refused.
        if (note.AgainstPurchaseInvoiceId is not { } originalId)
        {
            return Result.Fail("Cloud Purchase Return must be linked to its original bill.");
        }
        // The items are loaded because each return line is sent with its position on the original
        // bill.
        var original = db.PurchaseInvoices.AsNoTracking().Include(x => x.Items)
            .SingleOrDefault(x => x.Id == originalId);
        // Fails when the original row is missing or its sync id is null.
        if (original?.CloudDocumentSyncId is not { } originalSync)
        {
            return Result.Fail("The original purchase has no cloud identity.");
        }
        // A missing party yields Guid.Empty from SingleOrDefault, so it is caught by the same
        // empty check as an unsynced one.
        var supplierSync = db.Parties.AsNoTracking()
            .Where(x => x.Id == note.PartyId).Select(x => x.SyncId).SingleOrDefault();
        if (supplierSync == Guid.Empty || year.SyncId == Guid.Empty)
        {
            return Result.Fail("A Purchase Return master has no cloud identity yet.");
        }

        var itemIds = note.Items.Select(x => x.ItemId).Distinct().ToList();
        var items = db.Items.AsNoTracking().Where(x => itemIds.Contains(x.Id))
            .Select(x => new { x.Id, x.SyncId, x.PrimaryUnitId }).ToList()
            .ToDictionary(x => x.Id);
        var unitIds = items.Values.Select(x => x.PrimaryUnitId).Distinct().ToList();
        var units = db.Units.AsNoTracking().Where(x => unitIds.Contains(x.Id))
            .Select(x => new { x.Id, x.SyncId }).ToList().ToDictionary(x => x.Id, x => x.SyncId);
        var batchIds = note.Items.Where(x => x.BatchId is not null).Select(x => x.BatchId!.Value).Distinct().ToList();
        var batches = db.ItemBatches.AsNoTracking().Where(x => batchIds.Contains(x.Id))
            .Select(x => new { x.Id, x.SyncId }).ToList().ToDictionary(x => x.Id, x => x.SyncId);
        // Positions follow the original items ordered by Id, counting from 1. Items with ids 40,
        // 12 and 25 map to 12→1, 25→2 and 40→3.
        var originalLines = original.Items.OrderBy(x => x.Id).Select((line, index) => new { line.Id, Position = index + 1 })
            .ToDictionary(x => x.Id, x => x.Position);

        var lines = new List<PurchaseReturnLineV1>();
        // Return lines are likewise ordered by Id and numbered from 1, independent of the
        // original's positions.
        foreach (var line in note.Items.OrderBy(x => x.Id).Select((x, index) => new { Line = x, index }))
        {
            var row = line.Line;
            // Four conditions share one message: an unresolved item, an unresolved unit, a line
            // with no original-item reference, or a reference not found on this original bill.
            if (!items.TryGetValue(row.ItemId, out var item) || item.SyncId == Guid.Empty
                || !units.TryGetValue(item.PrimaryUnitId, out var unitSyncId) || unitSyncId == Guid.Empty
                || row.OriginalPurchaseInvoiceItemId is not { } originalItemId
                || !originalLines.TryGetValue(originalItemId, out var originalPosition))
            {
                return Result.Fail("A Purchase Return line cannot be identified in the cloud.");
            }
            Guid? batchSync = null;
            if (row.BatchId is { } batchId)
            {
                if (!batches.TryGetValue(batchId, out var sync) || sync == Guid.Empty)
                {
                    return Result.Fail("A returned batch has no cloud identity yet.");
                }
                batchSync = sync;
            }
            // Amounts are wrapped in DecimalText. The expiry keeps only its date, and a null
            // expiry is sent as null.
            lines.Add(new PurchaseReturnLineV1(
                line.index + 1,
                item.SyncId,
                unitSyncId,
                batchSync,
                originalPosition,
                row.BatchNumber,
                row.BatchExpiry.HasValue ? DateOnly.FromDateTime(row.BatchExpiry.Value) : null,
                row.HsnCode,
                new DecimalText(row.Quantity),
                new DecimalText(row.Rate),
                new DecimalText(row.DisplayQuantity),
                row.DisplayUnit,
                new DecimalText(row.DisplayRate),
                new DecimalText(row.DisplayMrp),
                new DecimalText(row.BaseUnitsPerDisplayUnit),
                new DecimalText(row.Taxable),
                new DecimalText(row.CgstRate),
                new DecimalText(row.SgstRate),
                new DecimalText(row.IgstRate),
                new DecimalText(row.CessRate),
                new DecimalText(row.CgstAmount),
                new DecimalText(row.SgstAmount),
                new DecimalText(row.IgstAmount),
                new DecimalText(row.CessAmount),
                new DecimalText(row.LineTotal)));
        }

        // Allocations are read only from change-tracker entries in the Added state for this note.
        // They must be added to the same context and must not yet be saved when this runs, because
        // after a save their state is no longer Added.
        var allocations = db.ChangeTracker.Entries<Domain.InvoiceSettlement>()
            .Where(x => x.State == EntityState.Added && x.Entity.SettledByType == VoucherType.DebitNote
                && x.Entity.SettledById == note.Id)
            .Select(x => new { x.Entity.InvoiceId, x.Entity.Amount }).ToList();
        var invoiceIds = allocations.Select(x => x.InvoiceId).Distinct().ToList();
        // One query fetches the cloud ids of every bill the return settles.
        var invoices = db.PurchaseInvoices.AsNoTracking().Where(x => invoiceIds.Contains(x.Id))
            .Select(x => new { x.Id, x.CloudDocumentSyncId }).ToList().ToDictionary(x => x.Id);
        var purchaseAllocations = new List<PurchaseReturnAllocationV1>();
        foreach (var allocation in allocations)
        {
            // Any adjusted bill without a cloud sync id fails the whole return, so no allocation
            // is silently dropped.
            if (!invoices.TryGetValue(allocation.InvoiceId, out var invoice) || invoice.CloudDocumentSyncId is not { } invoiceSync)
            {
                return Result.Fail("A purchase adjusted by this return has no cloud identity.");
            }
            purchaseAllocations.Add(new PurchaseReturnAllocationV1(invoiceSync, new DecimalText(allocation.Amount)));
        }

        // The refund mode, tax type and GST scheme are sent as their integer values. The supplier
        // and year sync ids were checked above.
        var typed = new PurchaseReturnCommandV1(
            reservation.NoteSyncId,
            link.CloudFirmId,
            reservation.DeviceId,
            reservation.SeriesAssignmentId,
            note.NoteNumber,
            DateOnly.FromDateTime(note.NoteDate),
            year.SyncId,
            supplierSync,
            originalSync,
            (int)refundMode,
            note.PlaceOfSupplyStateCode,
            (int)note.TaxType,
            (int)note.GstSchemeSnapshot,
            note.IsInputTaxCreditEligible,
            note.Narration,
            new DecimalText(note.TotalTaxable),
            new DecimalText(note.TotalCgst),
            new DecimalText(note.TotalSgst),
            new DecimalText(note.TotalIgst),
            new DecimalText(note.TotalCess),
            new DecimalText(note.RoundOff),
            new DecimalText(note.GrandTotal),
            purchaseAllocations,
            lines,
            note.FirmGstinSnapshot);
        // A validation failure is returned as it is, so its message reaches the caller.
        var done = CloudPurchaseReturnCommand.Validate(typed);
        if (!done.Success)
        {
            return done;
        }

        // Keyed on the note's sync id and number, matching the aggregate id used below.
        var operationId = CloudMasterBootstrapService.OperationIdFor(
            "purchase-return.create.v1", typed.NoteSyncId, typed.NoteNumber);
        // The aggregate type is DebitNote, so these rows are never read by ArrivalOf's
        // purchase-invoice query.
        var queued = _outbox.EnqueueInCurrentTransaction(db, new CloudSyncCommand(
            operationId,
            reservation.DeviceId,
            "purchase-return.create.v1",
            nameof(DebitNote),
            typed.NoteSyncId.ToString("N"),
            CloudPurchaseReturnCommand.Serialize(typed)));
        if (!queued.Success)
        {
            return Result.Fail(queued.Error!);
        }
        return Result.Ok();
    }
}
