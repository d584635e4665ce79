/*
 * Turns saved sales bills, sales returns and their cancellations and corrections into versioned
 * cloud commands and hands them to the sync outbox. Numbering runs in two steps. First, NextNumber
 * or NextCreditNoteNumber reserves a number from this device's single active lease for the year
 * and derives the document's cloud sync id. The caller then stores both on the document, and the
 * matching Enqueue method checks they still agree before queuing. Every enqueue path requires a
 * Linked cloud firm and resolves customers, items, units, batches and bills to their sync ids,
 * failing with a user message on the first one missing. Before a bill is cancelled or corrected,
 * ArrivalOf reads applied inbound events and the outbox to tell how far the original bill got.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Queues cloud commands for sales bills, sales returns and their cancellations and
/// corrections, numbered from this installation's active cloud numbering lease.
/// </summary>
public sealed class CloudSalesPosting : ICloudSalesPosting
{
    private readonly OfflineDocumentSeriesService _series;
    private readonly CloudSyncOutboxService _outbox;
    private readonly IDeviceIdentityProvider _identity;
    /// <summary>
    /// Optional; when null, the inbound checks at the top of each enqueue method never
    /// short-circuit, so every call goes on to build and queue a command.
    /// </summary>
    private readonly IInboundReplicationScope? _inbound;

    public CloudSalesPosting(
        OfflineDocumentSeriesService series,
        CloudSyncOutboxService outbox,
        IDeviceIdentityProvider identity,
        IInboundReplicationScope? inbound = null) =>
        (_series, _outbox, _identity, _inbound) = (series, outbox, identity, inbound);

    /// <summary>
    /// Reports whether CloudFirmMode considers the firm live; the numbering and enqueue methods in
    /// this class do not call it, so they rely on the caller having checked.
    /// </summary>
    public bool IsActive(BillingDbContext db) => CloudFirmMode.IsLive(db);

    public Result<CloudSalesNumberReservation> NextNumber(
        BillingDbContext db, FinancialYear year)
    {
        // The device id decides which lease to draw from, so an unreadable device identity stops
        // numbering before any number is reserved.
        var device = CurrentDevice();
        if (!device.Success) return Result<CloudSalesNumberReservation>.Fail(device.Error);
        var series = ActiveSeries(db, year, device.Value, VoucherType.SalesInvoice);
        if (!series.Success)
            return Result<CloudSalesNumberReservation>.Fail(series.Error);

        var assignment = series.Value;
        // Draws the next number from the lease. The reservation returned also carries the lease
        // assignment and the device, so Enqueue can later confirm that this lease still belongs to
        // this device for this year.
        var number = _series.Next(db, assignment.AssignmentId);
        if (!number.Success) return Result<CloudSalesNumberReservation>.Fail(number.Error);
        var reserved = number.Value;
        // The invoice sync id is derived through InvoiceIdentity from the lease assignment and the
        // reserved number, not generated separately, and the caller must save it on the bill
        // together with the number.
        return Result<CloudSalesNumberReservation>.Ok(new(
            reserved,
            InvoiceIdentity(assignment.AssignmentId, reserved),
            assignment.AssignmentId,
            device.Value));
    }

    /// <summary>
    /// Expects a bill already given this reservation's number and sync id; the command is handed to
    /// the outbox through the same db context the bill lives in.
    /// </summary>
    public Result Enqueue(
        BillingDbContext db, SalesInvoice invoice, Company company,
        FinancialYear year, CloudSalesNumberReservation reservation)
    {
        // While an inbound replication scope is active, nothing is queued and success is returned,
        // so local writes made during that scope produce no outbound command.
        if (_inbound?.IsActive == true) return Result.Ok();

        // FirstOrDefault takes any one Linked link, and the cloud firm id it carries is written
        // into the command.
        var link = db.CloudFirmLinks.AsNoTracking()
            .FirstOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        if (link is null) return Result.Fail("This firm is not linked to the cloud.");
        // The bill must still carry the reserved number and sync id unchanged; if either differs,
        // for example because the bill was renumbered after reservation, nothing is queued.
        if (invoice.InvoiceNumber != reservation.Number ||
            invoice.CloudDocumentSyncId != reservation.InvoiceSyncId)
        {
            return Result.Fail(
                "The saved bill no longer matches its cloud number reservation.");
        }

        // Looks the lease up by assignment, year, Sales type and device without requiring
        // IsActive. The lease that issued the number is therefore still accepted here, whereas
        // ActiveSeries would demand an active one.
        var series = db.OfflineDocumentSeries.AsNoTracking().FirstOrDefault(x =>
            x.AssignmentId == reservation.SeriesAssignmentId &&
            x.FinancialYearId == year.Id &&
            x.SeriesType == VoucherType.SalesInvoice &&
            x.CloudDeviceRegistration.DeviceId == reservation.DeviceId);
        if (series is null)
            return Result.Fail("This installation has no active numbering lease.");

        // BuildCommand resolves every master to its sync id and returns the first missing one as
        // the failure message, which is passed through unchanged.
        var command = BuildCommand(
            db,
            invoice,
            company,
            reservation.InvoiceSyncId,
            link.CloudFirmId,
            reservation.DeviceId,
            series.AssignmentId,
            year);
        if (!command.Success) return Result.Fail(command.Error);
        // A failed validation is returned as is, so its own message reaches the caller.
        var validation = CloudSalesInvoiceCommand.Validate(command.Value);
        if (!validation.Success) return validation;

        // The operation id comes from the command type, the sync id and the number. ArrivalOf
        // rebuilds the create id from the bill's sync id and number to find applied inbound
        // events, so these inputs must stay in step with it.
        var operationId = CloudMasterBootstrapService.OperationIdFor(
            "sales-invoice.create.v1",
            command.Value.InvoiceSyncId,
            command.Value.InvoiceNumber);
        // The aggregate id is the sync id in "N" form, 32 hex digits without hyphens. ArrivalOf
        // matches outbox rows on exactly this form together with the "SalesInvoice" aggregate
        // type.
        var queued = _outbox.EnqueueInCurrentTransaction(
            db, new CloudSyncCommand(
                operationId,
                reservation.DeviceId,
                "sales-invoice.create.v1",
                "SalesInvoice",
                command.Value.InvoiceSyncId.ToString("N"),
                CloudSalesInvoiceCommand.Serialize(command.Value)));
        if (!queued.Success) return Result.Fail(queued.Error);
        return Result.Ok();
    }

    /// <summary>
    /// Queues a cancel command for a bill that has a cloud sync id, after checking from local
    /// receipts that it is not part of the opening history.
    /// </summary>
    public Result EnqueueCancellation(
        BillingDbContext db,
        SalesInvoice invoice,
        DateOnly cancelledOn,
        string? reason)
    {
        if (_inbound?.IsActive == true) return Result.Ok();

        var link = db.CloudFirmLinks.AsNoTracking()
            .FirstOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        if (link is null) return Result.Fail("This firm is not linked to the cloud.");

        // A bill without a sync id, or with an empty one, never had a create command queued, so
        // there is nothing in the cloud to cancel.
        if (invoice.CloudDocumentSyncId is not { } invoiceSyncId ||
            invoiceSyncId == Guid.Empty)
        {
            return Result.Fail(
                "This bill was not sent to the cloud, so its cancellation cannot be either.\n" +
                "यह बिल क्लाउड पर नहीं भेजा गया था।");
        }

        // Re-check the persisted receipt before allowing the dialog's success path.
        // An opening-history bill has no ordinary created command to replay.
        var arrival = ArrivalOf(db, link.CloudFirmId, invoiceSyncId,
            invoice.InvoiceNumber, out _);
        // Only opening history blocks a cancellation here. Accepted, OnItsWay and Refused all fall
        // through to queuing, and the refusal code from ArrivalOf is discarded.
        if (arrival == CloudDocumentArrival.OpeningHistory)
            return Result.Fail(
                "This bill belongs to the opening cloud history. Use Sales Return or "
                + "support guidance; direct cancellation cannot reconstruct its original "
                + "opening entries.");

        // Reads the device id inline with the same three caught exception types and message as
        // CurrentDevice; any other exception propagates.
        Guid sourceDeviceId;
        try { sourceDeviceId = _identity.GetOrCreate().DeviceId; }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
                                   or PlatformNotSupportedException)
        {
            return Result.Fail(
                "This installation's device identity could not be read.");
        }

        // Blank or whitespace-only reasons become null, and others are trimmed, so "  torn bill  "
        // is sent as "torn bill". The 200-character limit is checked after trimming.
        var normalizedReason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        if (normalizedReason is not null &&
            normalizedReason.Length > 200)
        {
            return Result.Fail(
                $"Shorten the cancellation reason to {200} " +
                "characters or fewer.\nरद्द करने का कारण छोटा करें।");
        }

        // The cancel payload names the bill only by its sync id and carries no number or lease,
        // together with the firm, the device, the date and the reason.
        var command = new SalesInvoiceCancelV1(
            invoiceSyncId,
            link.CloudFirmId,
            sourceDeviceId,
            cancelledOn,
            normalizedReason);
        // Using the cancel command type gives an operation id distinct from the create id built
        // over the same sync id and number.
        var operationId = CloudMasterBootstrapService.OperationIdFor(
            "sales-invoice.cancel.v1",
            invoiceSyncId,
            invoice.InvoiceNumber);
        var queued = _outbox.EnqueueInCurrentTransaction(
            db,
            new CloudSyncCommand(
                operationId,
                sourceDeviceId,
                "sales-invoice.cancel.v1",
                nameof(SalesInvoice),
                invoiceSyncId.ToString("N"),
                JsonSerializer.Serialize(command,
                    new JsonSerializerOptions(JsonSerializerDefaults.Web))));
        return queued.Success ? Result.Ok() : Result.Fail(queued.Error);
    }

    /// <summary>
    /// Follows the same steps as NextNumber against the CreditNote lease. The note sync id,
    /// however, is an operation id built over "sales-return.create.v1", the lease assignment and
    /// the reserved number.
    /// </summary>
    public Result<CloudReturnNumberReservation> NextCreditNoteNumber(
        BillingDbContext db, FinancialYear year)
    {
        var device = CurrentDevice();
        if (!device.Success) return Result<CloudReturnNumberReservation>.Fail(device.Error);
        var series = ActiveSeries(db, year, device.Value, VoucherType.CreditNote);
        if (!series.Success)
            return Result<CloudReturnNumberReservation>.Fail(series.Error);
        var number = _series.Next(db, series.Value.AssignmentId);
        if (!number.Success) return Result<CloudReturnNumberReservation>.Fail(number.Error);
        var reserved = number.Value;
        var noteSyncId = CloudMasterBootstrapService.OperationIdFor(
            "sales-return.create.v1", series.Value.AssignmentId, reserved);
        return Result<CloudReturnNumberReservation>.Ok(new(
            reserved, noteSyncId, series.Value.AssignmentId, device.Value));
    }

    /// <summary>
    /// Must run after the note, its items and any InvoiceSettlement rows it creates have been added
    /// to db but before SaveChanges. The allocations are read only from change-tracker entries
    /// still in the Added state.
    /// </summary>
    public Result EnqueueReturn(
        BillingDbContext db,
        CreditNote note,
        RefundMode refundMode,
        FinancialYear year,
        CloudReturnNumberReservation reservation)
    {
        if (_inbound?.IsActive == true) return Result.Ok();
        // SingleOrDefault throws if more than one link is Linked, whereas the sales bill paths
        // take the first such link.
        var link = db.CloudFirmLinks.AsNoTracking()
            .SingleOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        if (link is null) return Result.Fail("This firm is not linked to the cloud.");
        if (note.CloudDocumentSyncId != reservation.NoteSyncId ||
            note.NoteNumber != reservation.Number)
        {
            return Result.Fail("The saved return no longer matches its number reservation.");
        }
        // Only checks that the reserved lease still exists for this year, the CreditNote type and
        // this device; IsActive is not required.
        if (!db.OfflineDocumentSeries.AsNoTracking().Any(x =>
            x.AssignmentId == reservation.SeriesAssignmentId &&
            x.FinancialYearId == year.Id &&
            x.SeriesType == VoucherType.CreditNote &&
            x.CloudDeviceRegistration.DeviceId == reservation.DeviceId))
        {
            return Result.Fail("This installation has no Sales Return number lease.");
        }
        // A cloud return must name its original bill. A missing original row and an original
        // without a sync id both give the same failure.
        if (note.AgainstSalesInvoiceId is not { } originalId)
            return Result.Fail("Cloud Sales Return must be linked to its original bill.");

        var original = db.SalesInvoices.AsNoTracking()
            .Include(x => x.Items).SingleOrDefault(x => x.Id == originalId);
        if (original?.CloudDocumentSyncId is not { } originalSyncId)
            return Result.Fail("The original bill has no cloud identity.");

        var customerSyncId = db.Parties.AsNoTracking().Where(x => x.Id == note.PartyId)
            .Select(x => x.SyncId).SingleOrDefault();
        if (customerSyncId == Guid.Empty || year.SyncId == Guid.Empty)
            return Result.Fail("A Sales Return master has no cloud identity yet.");

        // Item, unit and batch sync ids are loaded in three set queries keyed by local id, so each
        // line below is resolved from dictionaries rather than by a query per line.
        var itemIds = note.Items.Select(x => x.ItemId).Distinct().ToList();
        var items = db.Items.AsNoTracking().Where(x => itemIds.Contains(x.Id))
            .Select(x => new { x.Id, x.SyncId, x.PrimaryUnitId })
            .ToDictionary(x => x.Id);
        var unitIds = items.Values.Select(x => x.PrimaryUnitId).Distinct().ToList();
        var units = db.Units.AsNoTracking().Where(x => unitIds.Contains(x.Id))
            .Select(x => new { x.Id, x.SyncId }).ToDictionary(x => x.Id, x => x.SyncId);
        var batchIds = note.Items.Where(x => x.BatchId.HasValue)
            .Select(x => x.BatchId!.Value).Distinct().ToList();
        var batches = db.ItemBatches.AsNoTracking().Where(x => batchIds.Contains(x.Id))
            .Select(x => new { x.Id, x.SyncId }).ToDictionary(x => x.Id, x => x.SyncId);
        // Original bill lines are numbered 1 upward in ascending Id order. With item Ids 40, 41
        // and 47, a return line pointing at 47 gets source position 3.
        var originalLines = original.Items.OrderBy(x => x.Id).Select((x, index) => new
        {
            x.Id,
            Position = index + 1
        }).ToDictionary(x => x.Id, x => x.Position);

        var lines = new List<SalesReturnLineV1>();
        // Return lines are also numbered 1 upward in ascending Id order, regardless of how
        // note.Items happens to be ordered in memory.
        foreach (var (line, index) in note.Items.OrderBy(x => x.Id).Select((line, index) => (line, index)))
        {
            // A missing item, an empty item or unit sync id, a line without
            // OriginalSalesInvoiceItemId, or a source line not among the original's items each
            // fails the whole return with one message.
            if (!items.TryGetValue(line.ItemId, out var item) ||
                item.SyncId == Guid.Empty ||
                !units.TryGetValue(item.PrimaryUnitId, out var unitSyncId) ||
                unitSyncId == Guid.Empty ||
                line.OriginalSalesInvoiceItemId is not { } sourceLineId ||
                !originalLines.TryGetValue(sourceLineId, out var sourcePosition))
            {
                return Result.Fail("A Sales Return line cannot be identified in the cloud.");
            }
            // A batch is optional per line, but when present it must resolve to a non-empty sync
            // id.
            Guid? batchSyncId = null;
            if (line.BatchId is { } batchId)
            {
                if (!batches.TryGetValue(batchId, out var syncId) || syncId == Guid.Empty)
                    return Result.Fail("A returned batch has no cloud identity yet.");
                batchSyncId = syncId;
            }
            // Amounts and rates are wrapped in DecimalText, enums are sent as their int values,
            // and the batch expiry keeps only its date part.
            lines.Add(new SalesReturnLineV1(
                index + 1, item.SyncId, unitSyncId, batchSyncId, sourcePosition,
                line.BatchNumber,
                line.BatchExpiry is { } expiry
                    ? DateOnly.FromDateTime(expiry) : (DateOnly?)null,
                line.HsnCode,
                new DecimalText(line.Quantity), new DecimalText(line.Rate),
                (int)line.SalePriceTaxMode, new DecimalText(line.AllocatedBillDiscount),
                new DecimalText(line.DisplayQuantity), line.DisplayUnit,
                new DecimalText(line.DisplayRate), new DecimalText(line.DisplayMrp),
                new DecimalText(line.BaseUnitsPerDisplayUnit),
                new DecimalText(line.Taxable), new DecimalText(line.CgstRate),
                new DecimalText(line.SgstRate), new DecimalText(line.IgstRate),
                new DecimalText(line.CessRate), new DecimalText(line.CgstAmount),
                new DecimalText(line.SgstAmount), new DecimalText(line.IgstAmount),
                new DecimalText(line.CessAmount),
                new DecimalText(line.CompositionTurnover),
                new DecimalText(line.LineTotal)));
        }

        // Only settlements this note is adding in the current unit of work become allocations.
        // Rows already saved are no longer in the Added state, so they are skipped.
        var settledInvoiceIds = db.ChangeTracker.Entries<InvoiceSettlement>()
            .Where(x => x.State == EntityState.Added &&
                x.Entity.SettledByType == VoucherType.CreditNote &&
                x.Entity.SettledById == note.Id)
            .Select(x => new { x.Entity.InvoiceId, x.Entity.Amount })
            .ToList();
        var allocationInvoiceIds = settledInvoiceIds.Select(x => x.InvoiceId)
            .Distinct().ToList();
        // Looks up sync ids for all settled bills at once. The value stays nullable so that a bill
        // without one is caught in the loop below.
        var invoiceSyncIds = db.SalesInvoices.AsNoTracking()
            .Where(x => allocationInvoiceIds.Contains(x.Id))
            .Select(x => new { x.Id, x.CloudDocumentSyncId })
            .ToDictionary(x => x.Id, x => x.CloudDocumentSyncId);
        var allocations = new List<SalesReturnAllocationV1>();
        // Allocations keep the order and amounts of the tracked settlements. A settled bill absent
        // from the lookup, or one lacking a sync id, fails the return.
        foreach (var adjustment in settledInvoiceIds)
        {
            if (!invoiceSyncIds.TryGetValue(adjustment.InvoiceId,
                    out var invoiceSyncId) ||
                invoiceSyncId is not { } syncId)
            {
                return Result.Fail(
                    "A bill adjusted by this Sales Return has no cloud identity.");
            }
            allocations.Add(new SalesReturnAllocationV1(syncId,
                new DecimalText(adjustment.Amount)));
        }

        // The header takes its number and sync id from the reservation-checked note, the year and
        // customer sync ids resolved above, and the note's own totals and snapshots as DecimalText
        // or int values.
        var command = new SalesReturnCommandV1(
            reservation.NoteSyncId, link.CloudFirmId, reservation.DeviceId,
            reservation.SeriesAssignmentId, note.NoteNumber,
            DateOnly.FromDateTime(note.NoteDate), year.SyncId, customerSyncId,
            originalSyncId, (int)refundMode, note.PlaceOfSupplyStateCode,
            (int)note.TaxType, (int)note.GstSchemeSnapshot,
            (int)note.CompositionCategorySnapshot, note.Narration,
            new DecimalText(note.TotalTaxable), new DecimalText(note.TotalCgst),
            new DecimalText(note.TotalSgst), new DecimalText(note.TotalIgst),
            new DecimalText(note.TotalCess), new DecimalText(note.BillDiscount),
            new DecimalText(note.RoundOff), new DecimalText(note.GrandTotal),
            new DecimalText(note.CompositionTurnover),
            new DecimalText(note.CompositionCgstAmount),
            new DecimalText(note.CompositionSgstAmount),
            allocations, lines, note.FirmGstinSnapshot);
        var validation = CloudSalesReturnCommand.Validate(command);
        if (!validation.Success) return validation;
        // The operation id is built from the note sync id and number, while the note sync id
        // itself came from the lease assignment and the number.
        var operation = CloudMasterBootstrapService.OperationIdFor(
            "sales-return.create.v1", command.NoteSyncId, command.NoteNumber);
        var queued = _outbox.EnqueueInCurrentTransaction(db, new CloudSyncCommand(
            operation, reservation.DeviceId, "sales-return.create.v1",
            "CreditNote", command.NoteSyncId.ToString("N"),
            CloudSalesReturnCommand.Serialize(command)));
        return queued.Success ? Result.Ok() : Result.Fail(queued.Error);
    }

    /// <summary>
    /// Queues cancellation of a Sales Return that already has a cloud identity.
    /// </summary>
    public Result EnqueueReturnCancellation(
        BillingDbContext db, CreditNote note, DateOnly cancelledOn, string? reason)
    {
        // Unlike bill cancellation, no receipt check runs here. Any note with a non-empty sync id
        // under a Linked firm gets a cancel command.
        if (_inbound?.IsActive == true) return Result.Ok();
        var link = db.CloudFirmLinks.AsNoTracking()
            .SingleOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        if (link is null) return Result.Fail("This firm is not linked to the cloud.");
        if (note.CloudDocumentSyncId is not { } noteSyncId || noteSyncId == Guid.Empty)
            return Result.Fail("This Sales Return has no cloud identity.");
        var device = CurrentDevice();
        if (!device.Success) return Result.Fail(device.Error);
        var normalizedReason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        // With no reason, normalizedReason?.Length is null and the comparison is false, so an
        // absent reason passes the limit.
        if (normalizedReason?.Length > 200)
            return Result.Fail(
                $"Shorten the cancellation reason to {200} characters or fewer.");

        var command = new SalesReturnCancelV1(
            noteSyncId, link.CloudFirmId, device.Value, cancelledOn, normalizedReason);
        var operationId = CloudMasterBootstrapService.OperationIdFor(
            "sales-return.cancel.v1", noteSyncId, note.NoteNumber);
        // Serialized with web defaults, which name properties in camelCase, the same options the
        // bill cancellation uses.
        var json = JsonSerializer.Serialize(command,
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var queued = _outbox.EnqueueInCurrentTransaction(db, new CloudSyncCommand(
            operationId, device.Value, "sales-return.cancel.v1",
            nameof(CreditNote), noteSyncId.ToString("N"), json));
        return queued.Success ? Result.Ok() : Result.Fail(queued.Error);
    }

    /// <summary>
    /// Queues the v1 replacement, which carries no receipt moves.
    /// </summary>
    public Result EnqueueReplacement(
        BillingDbContext db,
        SalesInvoice original,
        SalesInvoice replacement,
        Company company,
        FinancialYear year,
        CloudSalesNumberReservation reservation)
        => EnqueueReplacementCore(db, original, replacement, company, year,
            reservation, null);

    /// <summary>
    /// Like <see cref="EnqueueReplacement"/>, but also carries the client's decision
    /// on each settling Receipt voucher in the v2 replacement command.
    /// </summary>
    public Result EnqueueReplacementV2(
        BillingDbContext db,
        SalesInvoice original,
        SalesInvoice replacement,
        Company company,
        FinancialYear year,
        CloudSalesNumberReservation reservation,
        IReadOnlyList<ReceiptMoveV1> receiptMoves)
        => EnqueueReplacementCore(db, original, replacement, company, year,
            reservation, receiptMoves);

    /// <summary>
    /// Shared by both replacement entry points. The replacement bill is built into a full invoice
    /// command under the reservation's sync id and then wrapped together with the original bill's
    /// sync id.
    /// </summary>
    private Result EnqueueReplacementCore(
        BillingDbContext db,
        SalesInvoice original,
        SalesInvoice replacement,
        Company company,
        FinancialYear year,
        CloudSalesNumberReservation reservation,
        IReadOnlyList<ReceiptMoveV1>? receiptMoves)
    {
        if (_inbound?.IsActive == true) return Result.Ok();

        var link = db.CloudFirmLinks.AsNoTracking()
            .FirstOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        if (link is null) return Result.Fail("This firm is not linked to the cloud.");

        // The original's sync id identifies which cloud bill is being replaced, so without it
        // there is nothing to correct.
        if (original.CloudDocumentSyncId is not { } originalSyncId ||
            originalSyncId == Guid.Empty)
        {
            return Result.Fail(
                "This bill was not sent to the cloud, so its correction cannot be either.\n" +
                "यह बिल क्लाउड पर नहीं भेजा गया था।");
        }
        // An opening-history bill or one the cloud refused cannot be corrected;
        // the persisted receipt and outbox outcome decide which it is.
        var arrival = ArrivalOf(
            db, link.CloudFirmId, originalSyncId, original.InvoiceNumber,
            out var refusalCode);
        // Accepted and OnItsWay fall through, so a correction can be queued while the original's
        // create command is still pending or uploading.
        switch (arrival)
        {
            case CloudDocumentArrival.OpeningHistory:
                return Result.Fail(
                    "This bill belongs to the opening cloud history and cannot be " +
                    "corrected. Use Sales Return or support guidance instead.");
            case CloudDocumentArrival.Refused:
                return Result.Fail(
                    "The cloud could not accept this bill, so it cannot be corrected yet." +
                    "\nSort out the sync problem on the Cloud Account screen first" +
                    (string.IsNullOrWhiteSpace(refusalCode) ? "" : $" ({refusalCode})") +
                    ".\nयह बिल क्लाउड ने स्वीकार नहीं किया — पहले सिंक की समस्या ठीक करें।");
        }
        // Only the sync id is compared with the reservation here; the lease lookup below then ties
        // the reservation to this device, year and the Sales type.
        if (replacement.CloudDocumentSyncId != reservation.InvoiceSyncId)
            return Result.Fail("The corrected bill no longer matches its cloud number reservation.");
        var series = db.OfflineDocumentSeries.AsNoTracking().FirstOrDefault(x =>
            x.AssignmentId == reservation.SeriesAssignmentId &&
            x.FinancialYearId == year.Id &&
            x.SeriesType == VoucherType.SalesInvoice &&
            x.CloudDeviceRegistration.DeviceId == reservation.DeviceId);
        if (series is null)
            return Result.Fail("This installation has no active numbering lease.");

        var command = BuildCommand(
            db,
            replacement,
            company,
            reservation.InvoiceSyncId,
            link.CloudFirmId,
            reservation.DeviceId,
            series.AssignmentId,
            year);
        if (!command.Success) return Result.Fail(command.Error);
        var validation = CloudSalesInvoiceCommand.Validate(command.Value);
        if (!validation.Success) return validation;

        var serializerOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        // A null receiptMoves selects the v1 type and payload, while any non-null list, even an
        // empty one, selects v2.
        var (mutationType, mutationPayload) = receiptMoves is null
            ? ("sales-invoice.replace.v1",
               (object)new SalesInvoiceReplaceV1(originalSyncId, command.Value))
            : ("sales-invoice.replace.v2",
               (object)new SalesInvoiceReplaceV2(
                   originalSyncId, command.Value, receiptMoves));
        // Serializes by the payload's runtime type with web defaults, because the payload is held
        // as object.
        var json = JsonSerializer.Serialize(mutationPayload, mutationPayload.GetType(), serializerOptions);
        // The operation id uses the chosen replace type with the replacement's sync id and number.
        // These are the replace ids ArrivalOf rebuilds when the replacement is itself later
        // cancelled or corrected.
        var operationId = CloudMasterBootstrapService.OperationIdFor(
            mutationType,
            reservation.InvoiceSyncId,
            replacement.InvoiceNumber);
        // The aggregate id is the replacement's sync id, not the original's, so later receipt
        // checks on the replacement find this row.
        var queued = _outbox.EnqueueInCurrentTransaction(
            db, new CloudSyncCommand(
                operationId,
                reservation.DeviceId,
                mutationType,
                "SalesInvoice",
                reservation.InvoiceSyncId.ToString("N"),
                json));
        if (!queued.Success) return Result.Fail(queued.Error);
        return Result.Ok();
    }

    /// <summary>
    /// What the persisted cloud receipt and own outbox say about a local bill, read
    /// from local state. An applied inbound event, or a create or replace command
    /// that succeeded, means the cloud accepted the bill.
    /// </summary>
    private static CloudDocumentArrival ArrivalOf(
        BillingDbContext db, Guid cloudFirmId, Guid invoiceSyncId,
        string invoiceNumber, out string? errorCode)
    {
        // Decision order is: applied inbound event, then no outbox rows, then any succeeded, then
        // any pending or uploading, else refused. A bill with one failed create row and one
        // pending replace row is therefore OnItsWay.
        errorCode = null;
        var created = CloudMasterBootstrapService.OperationIdFor(
            "sales-invoice.create.v1", invoiceSyncId, invoiceNumber);
        var replaced = CloudMasterBootstrapService.OperationIdFor(
            "sales-invoice.replace.v1", invoiceSyncId, invoiceNumber);
        var replacedV2 = CloudMasterBootstrapService.OperationIdFor(
            "sales-invoice.replace.v2", invoiceSyncId, invoiceNumber);
        // An applied inbound event for any of the three operation ids in this cloud firm counts as
        // accepted before the outbox is consulted.
        if (db.CloudInboundAppliedEvents.AsNoTracking().Any(x =>
                x.CloudFirmId == cloudFirmId
                && (x.OperationId == created || x.OperationId == replaced
                    || x.OperationId == replacedV2)))
            return CloudDocumentArrival.Accepted;

        var aggregateId = invoiceSyncId.ToString("N");
        // The outbox query filters by aggregate type, aggregate id and the three command types,
        // but not by cloud firm.
        var streams = db.CloudSyncOutboxMessages.AsNoTracking().Where(x =>
                x.AggregateType == nameof(SalesInvoice) && x.AggregateId == aggregateId
                && (x.CommandType == "sales-invoice.create.v1"
                    || x.CommandType == "sales-invoice.replace.v1"
                    || x.CommandType == "sales-invoice.replace.v2"))
            .Select(x => new { x.Status, x.LastErrorCode })
            .ToList();
        // With no applied event and no outbox rows, a bill that has a sync id was never created
        // through this outbox, so it is read as opening history.
        if (streams.Count == 0) return CloudDocumentArrival.OpeningHistory;
        if (streams.Any(x => x.Status == CloudSyncOutboxStatus.Acknowledged))
            return CloudDocumentArrival.Accepted;
        if (streams.Any(x => x.Status is CloudSyncOutboxStatus.Pending
            or CloudSyncOutboxStatus.InFlight))
            return CloudDocumentArrival.OnItsWay;
        // Takes the first non-blank error code among the remaining rows in query order; it stays
        // null when none of them has one.
        errorCode = streams.Select(x => x.LastErrorCode)
            .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
        return CloudDocumentArrival.Refused;
    }

    /// <summary>
    /// Fails on the first master lacking a sync id, checked in the order customer, financial year,
    /// then item, unit and batch for each line, and finally the money accounts.
    /// </summary>
    internal static Result<SalesInvoiceCommandV1> BuildCommand(
        BillingDbContext db,
        SalesInvoice invoice,
        Company company,
        Guid invoiceSyncId,
        Guid cloudFirmId,
        Guid deviceId,
        Guid seriesAssignmentId,
        FinancialYear year)
    {
        var customer = db.Parties.AsNoTracking().Where(x => x.Id == invoice.PartyId)
            .Select(x => new { x.SyncId }).FirstOrDefault();
        if (customer?.SyncId is not { } customerSyncId || customerSyncId == Guid.Empty)
            return Result<SalesInvoiceCommandV1>.Fail("This customer has no cloud identity yet.");
        if (year.SyncId == Guid.Empty)
            return Result<SalesInvoiceCommandV1>.Fail("This financial year has no cloud identity yet.");

        // Masters are loaded in set queries keyed by local id, so a missing row shows up below as
        // a failed dictionary lookup.
        var itemIds = invoice.Items.Select(x => x.ItemId).Distinct().ToList();
        var items = db.Items.AsNoTracking().Where(x => itemIds.Contains(x.Id))
            .Select(x => new { x.Id, x.SyncId, x.PrimaryUnitId }).ToDictionary(x => x.Id);
        var unitIds = items.Values.Select(x => x.PrimaryUnitId).Distinct().ToList();
        var units = db.Units.AsNoTracking().Where(x => unitIds.Contains(x.Id))
            .Select(x => new { x.Id, x.SyncId }).ToDictionary(x => x.Id, x => x.SyncId);
        var batchIds = invoice.Items.Where(x => x.BatchId.HasValue)
            .Select(x => x.BatchId!.Value).Distinct().ToList();
        var batches = db.ItemBatches.AsNoTracking().Where(x => batchIds.Contains(x.Id))
            .Select(x => new { x.Id, x.SyncId }).ToDictionary(x => x.Id, x => x.SyncId);
        // Lines are numbered from 1 in the order invoice.Items enumerates, whereas return lines
        // are sorted by Id.
        var lines = new List<SalesInvoiceLineV1>(invoice.Items.Count);
        var line = 0;
        foreach (var row in invoice.Items)
        {
            if (!items.TryGetValue(row.ItemId, out var item) || item.SyncId == Guid.Empty)
                return Result<SalesInvoiceCommandV1>.Fail("An item on this bill has no cloud identity yet.");
            if (!units.TryGetValue(item.PrimaryUnitId, out var unitSyncId) || unitSyncId == Guid.Empty)
                return Result<SalesInvoiceCommandV1>.Fail("A unit on this bill has no cloud identity yet.");
            Guid? batch = null;
            if (row.BatchId.HasValue)
            {
                if (!batches.TryGetValue(row.BatchId.Value, out var batchSync) || batchSync == Guid.Empty)
                    return Result<SalesInvoiceCommandV1>.Fail("A batch on this bill has no cloud identity yet.");
                batch = batchSync;
            }
            lines.Add(CloudSalesInvoiceCommand.BuildLine(row, ++line, item.SyncId, unitSyncId, batch));
        }
        // A null result from BillMoneyAccounts.SyncIds is reported as a bank without a cloud
        // identity.
        var moneyAccountSyncIds = BillMoneyAccounts.SyncIds(db, invoice.PaymentParts);
        if (moneyAccountSyncIds is null)
            return Result<SalesInvoiceCommandV1>.Fail(
                "The bank on this bill has no cloud identity yet.");
        return Result<SalesInvoiceCommandV1>.Ok(CloudSalesInvoiceCommand.Build(
            invoice, company, invoiceSyncId, cloudFirmId, deviceId,
            seriesAssignmentId, year.SyncId, customerSyncId, lines,
            moneyAccountSyncIds));
    }

    /// <summary>
    /// Uses the bare type "sales-invoice", distinct from the create and replace command types used
    /// for operation ids, over the lease assignment and the number.
    /// </summary>
    internal static Guid InvoiceIdentity(Guid seriesAssignmentId, string invoiceNumber) =>
        CloudMasterBootstrapService.OperationIdFor(
            "sales-invoice",
            seriesAssignmentId,
            invoiceNumber);

    /// <summary>
    /// Only IOException, InvalidOperationException and PlatformNotSupportedException become a
    /// failed result; any other exception propagates to the caller.
    /// </summary>
    internal Result<Guid> CurrentDevice()
    {
        try { return Result<Guid>.Ok(_identity.GetOrCreate().DeviceId); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
                                   or PlatformNotSupportedException)
        {
            return Result<Guid>.Fail(
                "This installation's device identity could not be read.");
        }
    }

    /// <summary>
    /// Take(2) is enough to tell none, exactly one and more than one apart without loading every
    /// row. With three active leases the list holds two, and the call fails as ambiguous.
    /// </summary>
    internal static Result<OfflineDocumentSeries> ActiveSeries(
        BillingDbContext db, FinancialYear year, Guid deviceId, VoucherType seriesType)
    {
        var active = db.OfflineDocumentSeries.AsNoTracking()
            .Where(x => x.FinancialYearId == year.Id
                && x.SeriesType == seriesType && x.IsActive
                && x.CloudDeviceRegistration.DeviceId == deviceId)
            .Take(2).ToList();
        if (active.Count == 0)
            return Result<OfflineDocumentSeries>.Fail(
                "This installation has no active cloud numbering lease. Connect to renew it before billing.\n" +
                "इस पीसी का क्लाउड नंबर पट्टा सक्रिय नहीं है — बिलिंग से पहले कनेक्ट करें।");
        if (active.Count > 1)
        {
            // Sales appears as "sales" in the message, while other types such as CreditNote print
            // their enum name.
            var documentName = seriesType == VoucherType.SalesInvoice ? "sales" : seriesType.ToString();
            return Result<OfflineDocumentSeries>.Fail(
                $"This installation has more than one active {documentName} numbering lease. " +
                "Connect to repair the assignment before posting.");
        }
        return Result<OfflineDocumentSeries>.Ok(active[0]);
    }
}
