/*
 * Turns saved receipt, payment and journal vouchers, and their cancellations, into versioned cloud
 * commands and adds them to the sync outbox through the caller's database context. NextNumber runs
 * first: it finds this device's single active lease for the year and voucher type, takes the next
 * number, and returns a reservation. The Enqueue methods then check that the saved voucher still
 * matches that reservation and lease. They map every referenced account, party, bill and the year
 * to its cloud sync id, validate the command, serialise it, and add it to the outbox. While an
 * inbound replication scope is active, the enqueue and cancel paths return success without writing
 * anything.
 */
using Meltedex.Billing.Contracts;
using System.Text.Json;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Holds no per-call state; every method works on the context passed in, so one instance can serve
/// many postings.
/// </summary>
public sealed class CloudSettlementPosting : ICloudSettlementPosting
{
    /// <summary>
    /// Source of voucher numbers; only NextNumber draws from it.
    /// </summary>
    private readonly OfflineDocumentSeriesService _series;
    /// <summary>
    /// Outbox writer shared by every create and cancel path.
    /// </summary>
    private readonly CloudSyncOutboxService _outbox;
    /// <summary>
    /// Supplies this installation's device id, read through CurrentDevice.
    /// </summary>
    private readonly IDeviceIdentityProvider _identity;
    /// <summary>
    /// Optional; when no scope is supplied, the inbound checks never skip enqueuing.
    /// </summary>
    private readonly IInboundReplicationScope? _inbound;

    public CloudSettlementPosting(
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
    /// Reports whether the firm is in live cloud mode by delegating to CloudFirmMode.IsLive on the
    /// given context.
    /// </summary>
    public bool IsActive(BillingDbContext db)
        => CloudFirmMode.IsLive(db);

    public Result<CloudSettlementNumberReservation> NextNumber(
        BillingDbContext db,
        FinancialYear year,
        VoucherType type)
    {
        // Other voucher types are rejected before the device identity is read or any query runs.
        if (type is not (VoucherType.Payment or VoucherType.Receipt or VoucherType.Journal))
            return Result<CloudSettlementNumberReservation>.Fail("That voucher type has no cloud lease.");
        var device = CurrentDevice();
        if (!device.Success)
            return Result<CloudSettlementNumberReservation>.Fail(device.Error);
        // Take(2) is enough to tell none, exactly one, or more than one lease apart without
        // loading every match.
        var matches = db.OfflineDocumentSeries.AsNoTracking()
            .Where(x => x.FinancialYearId == year.Id
                && x.SeriesType == type
                && x.IsActive
                && x.CloudDeviceRegistration.DeviceId == device.Value)
            .Take(2)
            .ToList();
        // Zero matches and two or more matches fail with different messages; a reservation comes
        // only from exactly one active lease for this device, year and type.
        if (matches.Count != 1)
            return Result<CloudSettlementNumberReservation>.Fail(
                matches.Count == 0
                    ? $"This installation has no active cloud {type.ToString().ToLowerInvariant()}-number lease."
                    : $"This installation has more than one active {type.ToString().ToLowerInvariant()}-number lease.");
        var assignment = matches[0];
        // The series service supplies the next number under that assignment; if it fails, its
        // error is passed back unchanged and no reservation is built.
        var number = _series.Next(db, assignment.AssignmentId);
        if (!number.Success)
            return Result<CloudSettlementNumberReservation>.Fail(number.Error);
        // Only the three accepted types reach this point, so the default arm always means a
        // journal voucher.
        var operation = type switch
        {
            VoucherType.Payment => "payment-voucher",
            VoucherType.Receipt => "receipt-voucher",
            _ => "journal-voucher"
        };
        // The voucher sync id is derived from the operation name, the lease assignment and the
        // reserved number. The caller stores it on the voucher so the Enqueue checks can match it
        // later.
        var syncId = CloudMasterBootstrapService.OperationIdFor(operation, assignment.AssignmentId, number.Value);
        return Result<CloudSettlementNumberReservation>.Ok(
            new CloudSettlementNumberReservation(
                number.Value,
                syncId,
                assignment.AssignmentId,
                device.Value,
                type));
    }

    public Result EnqueueReceipt(
        BillingDbContext db,
        ReceiptVoucher voucher,
        FinancialYear year,
        CloudSettlementNumberReservation reservation)
    {
        // Passes the receipt's fields to the shared Enqueue with the receipt type, which chooses
        // the receipt operation name and sales invoices for allocations.
        return Enqueue(db, voucher.Id, voucher.CloudDocumentSyncId, voucher.VoucherNumber, voucher.VoucherDate,
            voucher.AgainstLedgerId, voucher.PartyId, voucher.Amount, voucher.PaymentMode, voucher.RefNumber,
            voucher.Narration, voucher.PaymentParts, year, reservation, VoucherType.Receipt);
    }

    public Result EnqueuePayment(
        BillingDbContext db,
        PaymentVoucher voucher,
        FinancialYear year,
        CloudSettlementNumberReservation reservation)
    {
        // Same path as receipts, but the payment type selects the payment operation name and
        // purchase invoices for allocations.
        return Enqueue(db, voucher.Id, voucher.CloudDocumentSyncId, voucher.VoucherNumber, voucher.VoucherDate,
            voucher.AgainstLedgerId, voucher.PartyId, voucher.Amount, voucher.PaymentMode, voucher.RefNumber,
            voucher.Narration, voucher.PaymentParts, year, reservation, VoucherType.Payment);
    }

    public Result EnqueueJournal(
        BillingDbContext db,
        JournalVoucher voucher,
        FinancialYear year,
        CloudSettlementNumberReservation reservation)
    {
        // Inbound (master download / pull) writes through the same posting
        // code; those rows are evidence, never re-announcements.
        if (_inbound?.IsActive == true) return Result.Ok();
        // SingleOrDefault expects at most one healthy link; with none, the method fails.
        var link = db.CloudFirmLinks.AsNoTracking()
            .SingleOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        if (link is null) return Result.Fail("This firm is not linked to the cloud.");
        // Rejects the enqueue if the voucher's number or sync id changed after the reservation was
        // made, or if the reservation was for another voucher type.
        if (reservation.Type != VoucherType.Journal
            || reservation.Number != voucher.VoucherNumber
            || voucher.CloudDocumentSyncId != reservation.VoucherSyncId)
        {
            return Result.Fail("The saved journal no longer matches its cloud number reservation.");
        }
        // Checks that the lease still exists for this year, type and device. Unlike NextNumber,
        // this lookup does not filter on IsActive.
        if (db.OfflineDocumentSeries.AsNoTracking().FirstOrDefault(x =>
                x.AssignmentId == reservation.SeriesAssignmentId
                && x.FinancialYearId == year.Id
                && x.SeriesType == VoucherType.Journal
                && x.CloudDeviceRegistration.DeviceId == reservation.DeviceId) is null)
        {
            return Result.Fail("This installation has no matching journal-number lease.");
        }
        if (year.SyncId == Guid.Empty)
            return Result.Fail("The financial year has no cloud identity yet.");

        // Distinct ids are looked up once. For example, lines on ledgers 4, 7 and 4 give ids [4,
        // 7]; if only ledger 4 exists, the dictionary holds 1 entry against 2 ids and the journal
        // fails.
        var ledgerIds = voucher.Lines.Select(x => x.LedgerId).Distinct().ToList();
        var ledgers = db.Ledgers.AsNoTracking()
            .Where(x => ledgerIds.Contains(x.Id))
            .ToDictionary(x => x.Id, x => x.SyncId);
        if (ledgers.Count != ledgerIds.Count || ledgers.Values.Any(x => x == Guid.Empty))
            return Result.Fail("A journal account has no cloud identity yet.");

        // Lines are ordered by Id, so the serialised line order follows saved row order and not
        // collection order.
        var lines = voucher.Lines
            .OrderBy(x => x.Id)
            .Select(x => new JournalVoucherLineV1(
                ledgers[x.LedgerId],
                new DecimalText(x.DebitAmount),
                new DecimalText(x.CreditAmount),
                Snapshot(x.Narration)))
            .ToList();
        var command = new JournalVoucherCommandV1(
            reservation.VoucherSyncId,
            link.CloudFirmId,
            reservation.DeviceId,
            reservation.SeriesAssignmentId,
            voucher.VoucherNumber,
            DateOnly.FromDateTime(voucher.VoucherDate),
            year.SyncId,
            Snapshot(voucher.Narration),
            lines);
        // The command is validated before an operation id is made or anything reaches the outbox;
        // an invalid command leaves the outbox untouched.
        var valid = CloudJournalVoucherCommand.Validate(command);
        if (!valid.Success) return valid;
        // The create operation id comes from the operation name, the voucher sync id and the
        // number. The cancel path uses a different operation name, so its id differs for the same
        // voucher.
        var operationId = CloudMasterBootstrapService.OperationIdFor(
            "journal-voucher.create.v1",
            command.VoucherSyncId,
            command.VoucherNumber);
        // Unlike the cancel path, the create path takes the device from the reservation, so the
        // command names the device that leased the number.
        var enqueued = _outbox.EnqueueInCurrentTransaction(db, new CloudSyncCommand(
            operationId,
            reservation.DeviceId,
            "journal-voucher.create.v1",
            nameof(JournalVoucher),
            command.VoucherSyncId.ToString("N"),
            CloudJournalVoucherCommand.Serialize(command)));
        return enqueued.Success ? Result.Ok() : Result.Fail(enqueued.Error);
    }

    /// <summary>
    /// Needs no reservation: a cancellation refers to an existing cloud voucher by sync id and is
    /// signed with the current device.
    /// </summary>
    public Result EnqueueCancellation(
        BillingDbContext db,
        Guid voucherSyncId,
        string voucherNumber,
        VoucherType type,
        DateOnly cancelledOn,
        string? reason)
    {
        // Inbound (master download / pull) writes through the same posting
        // code; those rows are evidence, never re-announcements.
        if (_inbound?.IsActive == true) return Result.Ok();
        // An unsupported type and an empty sync id fail with the same message, because neither can
        // name a cloud voucher.
        if (type is not (VoucherType.Payment or VoucherType.Receipt or VoucherType.Journal)
            || voucherSyncId == Guid.Empty)
        {
            return Result.Fail("This voucher has no cloud identity.");
        }
        var link = db.CloudFirmLinks.AsNoTracking()
            .SingleOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        if (link is null) return Result.Fail("This firm is not linked to the cloud.");
        var device = CurrentDevice();
        if (!device.Success) return Result.Fail(device.Error);
        // Whitespace-only reasons become null, and other reasons are trimmed. A reason is rejected
        // only if it is still longer than 200 characters after trimming.
        var trimmedReason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        var reasonLimit = type == VoucherType.Journal ? 200 : 200;
        if (trimmedReason?.Length > reasonLimit)
            return Result.Fail($"Shorten the cancellation reason to {reasonLimit} characters or fewer.");
        // Journals validate through CloudJournalVoucherCommand; receipts and payments build
        // SettlementVoucherCancelV1 below, with no separate validation step.
        if (type == VoucherType.Journal)
        {
            // A cancelled journal ships its own contract shape and the
            // journal-voucher.cancel.v1 operation.
            var command = new JournalVoucherCancelV1(
                voucherSyncId,
                link.CloudFirmId,
                device.Value,
                cancelledOn,
                trimmedReason);
            var valid = CloudJournalVoucherCommand.Validate(command);
            if (!valid.Success) return valid;
            var journalOperationId = CloudMasterBootstrapService.OperationIdFor(
                "journal-voucher.cancel.v1",
                voucherSyncId,
                voucherNumber);
            // Web defaults give camelCase property names in the JSON.
            var journalJson = JsonSerializer.Serialize(command, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            var enqueuedJournal = _outbox.EnqueueInCurrentTransaction(db, new CloudSyncCommand(
                journalOperationId,
                device.Value,
                "journal-voucher.cancel.v1",
                nameof(JournalVoucher),
                voucherSyncId.ToString("N"),
                journalJson));
            return enqueuedJournal.Success ? Result.Ok() : Result.Fail(enqueuedJournal.Error);
        }
        // The voucher type is sent as its integer value, so one contract shape carries both
        // receipt and payment cancellations.
        var body = new SettlementVoucherCancelV1(
            voucherSyncId,
            link.CloudFirmId,
            device.Value,
            (int)type,
            cancelledOn,
            trimmedReason);
        // Any type that reaches here and is not a receipt is a payment, because journals returned
        // earlier.
        var operation = type == VoucherType.Receipt ? "receipt-voucher.cancel.v1" : "payment-voucher.cancel.v1";
        var aggregate = type == VoucherType.Receipt ? nameof(ReceiptVoucher) : nameof(PaymentVoucher);
        var operationId = CloudMasterBootstrapService.OperationIdFor(
            operation,
            voucherSyncId,
            voucherNumber);
        var json = JsonSerializer.Serialize(body, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var enqueued = _outbox.EnqueueInCurrentTransaction(db, new CloudSyncCommand(
            operationId,
            device.Value,
            operation,
            aggregate,
            voucherSyncId.ToString("N"),
            json));
        return enqueued.Success ? Result.Ok() : Result.Fail(enqueued.Error);
    }

    /// <summary>
    /// Builds the receipt command without enqueuing it and without the inbound-scope check, so it
    /// returns a command even during replication.
    /// </summary>
    public Result<SettlementVoucherCommandV1> BuildReceiptCommand(
        BillingDbContext db,
        ReceiptVoucher voucher,
        FinancialYear year,
        CloudSettlementNumberReservation reservation)
    {
        var link = db.CloudFirmLinks.AsNoTracking()
            .SingleOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        if (link is null) return Result<SettlementVoucherCommandV1>.Fail("This firm is not linked to the cloud.");
        return BuildCommand(db, link.CloudFirmId, voucher.Id, voucher.CloudDocumentSyncId, voucher.VoucherNumber,
            voucher.VoucherDate, voucher.AgainstLedgerId, voucher.PartyId, voucher.Amount, voucher.PaymentMode,
            voucher.RefNumber, voucher.Narration, voucher.PaymentParts, year, reservation, VoucherType.Receipt);
    }

    /// <summary>
    /// Shared create path for receipts and payments; journals use EnqueueJournal because their
    /// command has lines instead of payment parts and allocations.
    /// </summary>
    private Result Enqueue(
        BillingDbContext db,
        int voucherId,
        Guid? voucherSyncId,
        string voucherNumber,
        DateTime voucherDate,
        int againstLedgerId,
        int? partyId,
        decimal amount,
        PaymentMode paymentMode,
        string? reference,
        string? narration,
        ICollection<AccountPaymentPart> parts,
        FinancialYear year,
        CloudSettlementNumberReservation reservation,
        VoucherType type)
    {
        // Inbound (master download / pull) writes through the same posting
        // code; those rows are evidence, never re-announcements.
        if (_inbound?.IsActive == true) return Result.Ok();
        var link = db.CloudFirmLinks.AsNoTracking()
            .SingleOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        if (link is null) return Result.Fail("This firm is not linked to the cloud.");
        var built = BuildCommand(db, link.CloudFirmId, voucherId, voucherSyncId, voucherNumber, voucherDate,
            againstLedgerId, partyId, amount, paymentMode, reference, narration, parts, year, reservation, type);
        // The build error is copied into a non-generic Result so the public Enqueue methods share
        // one return type.
        if (!built.Success) return Result.Fail(built.Error);
        var command = built.Value;
        var operation = type == VoucherType.Receipt ? "receipt-voucher.create.v1" : "payment-voucher.create.v1";
        var aggregate = type == VoucherType.Receipt ? nameof(ReceiptVoucher) : nameof(PaymentVoucher);
        var operationId = CloudMasterBootstrapService.OperationIdFor(operation, command.VoucherSyncId, command.VoucherNumber);
        var enqueued = _outbox.EnqueueInCurrentTransaction(db, new CloudSyncCommand(
            operationId,
            reservation.DeviceId,
            operation,
            aggregate,
            command.VoucherSyncId.ToString("N"),
            CloudSettlementVoucherCommand.Serialize(command)));
        return enqueued.Success ? Result.Ok() : Result.Fail(enqueued.Error);
    }

    /// <summary>
    /// Resolves every local id to a cloud sync id and fails on the first one that is missing.
    /// Checks run in order: reservation, lease, against account, party, year, payment-part ledgers,
    /// then bills.
    /// </summary>
    private Result<SettlementVoucherCommandV1> BuildCommand(
        BillingDbContext db,
        Guid cloudFirmId,
        int voucherId,
        Guid? voucherSyncId,
        string voucherNumber,
        DateTime voucherDate,
        int againstLedgerId,
        int? partyId,
        decimal amount,
        PaymentMode paymentMode,
        string? reference,
        string? narration,
        ICollection<AccountPaymentPart> parts,
        FinancialYear year,
        CloudSettlementNumberReservation reservation,
        VoucherType type)
    {
        // A null voucher sync id never equals the reservation's id, so a voucher saved without its
        // reserved sync id fails here.
        if (reservation.Type != type || reservation.Number != voucherNumber || voucherSyncId != reservation.VoucherSyncId)
            return Fail("The saved voucher no longer matches its cloud number reservation.");
        if (db.OfflineDocumentSeries.AsNoTracking().FirstOrDefault(x =>
                x.AssignmentId == reservation.SeriesAssignmentId
                && x.FinancialYearId == year.Id
                && x.SeriesType == type
                && x.CloudDeviceRegistration.DeviceId == reservation.DeviceId) is null)
        {
            return Fail("This installation has no matching voucher-number lease.");
        }
        // FirstOrDefault on the projected Guid returns Guid.Empty when no ledger row exists. A
        // missing account and an unsynced account therefore fail the same way.
        var againstLedgerSyncId = db.Ledgers.AsNoTracking().Where(x => x.Id == againstLedgerId).Select(x => x.SyncId).FirstOrDefault();
        if (againstLedgerSyncId == Guid.Empty) return Fail("The against account has no cloud identity yet.");
        Guid? partySyncId = null;
        // A voucher without a party is allowed and sends a null party sync id; a party id that is
        // given must resolve to a sync id.
        if (partyId is not null)
        {
            var id = partyId.Value;
            var party = db.Parties.AsNoTracking().Where(x => x.Id == id).Select(x => x.SyncId).FirstOrDefault();
            if (party == Guid.Empty) return Fail("The party has no cloud identity yet.");
            partySyncId = party;
        }
        if (year.SyncId == Guid.Empty) return Fail("The financial year has no cloud identity yet.");
        // Uses the same count check as journals: a part that points at a missing ledger makes the
        // dictionary smaller than the id list.
        var ledgerIds = parts.Select(x => x.LedgerId).Distinct().ToList();
        var ledgers = db.Ledgers.AsNoTracking()
            .Where(x => ledgerIds.Contains(x.Id))
            .ToDictionary(x => x.Id, x => x.SyncId);
        if (ledgers.Count != ledgerIds.Count || ledgers.Values.Any(x => x == Guid.Empty))
            return Fail("A cash or bank account has no cloud identity yet.");
        var contractParts = parts
            .OrderBy(x => x.Id)
            .Select(x => new SettlementPaymentPartV1(
                ledgers[x.LedgerId],
                (int)x.PaymentMode,
                new DecimalText(x.Amount)))
            .ToList();
        // Allocations are read from change-tracker entries in the Added state, so this must run
        // before those settlement rows are saved. After SaveChanges they become Unchanged and the
        // command would carry no allocations.
        var settlements = db.ChangeTracker.Entries<InvoiceSettlement>()
            .Where(x => x.State == EntityState.Added
                && x.Entity.SettledByType == type
                && x.Entity.SettledById == voucherId)
            .Select(x => x.Entity)
            .ToList();
        var invoiceIds = settlements.Select(x => x.InvoiceId).Distinct().ToList();
        // Receipts settle sales invoices and payments settle purchase invoices. A null cloud id
        // maps to Guid.Empty so the next check catches it.
        var documents = type == VoucherType.Receipt
            ? db.SalesInvoices.AsNoTracking().Where(x => invoiceIds.Contains(x.Id)).ToDictionary(x => x.Id, x => x.CloudDocumentSyncId ?? Guid.Empty)
            : db.PurchaseInvoices.AsNoTracking().Where(x => invoiceIds.Contains(x.Id)).ToDictionary(x => x.Id, x => x.CloudDocumentSyncId ?? Guid.Empty);
        if (documents.Count != invoiceIds.Count || documents.Values.Any(x => x == Guid.Empty))
            return Fail("A selected bill has no cloud identity yet.");
        // One allocation is produced for each pending settlement row, not for each distinct
        // invoice. Two rows against the same bill give two allocations.
        var allocations = settlements
            .Select(x => new SettlementAllocationV1(documents[x.InvoiceId], new DecimalText(x.Amount)))
            .ToList();
        var command = new SettlementVoucherCommandV1(
            reservation.VoucherSyncId,
            cloudFirmId,
            reservation.DeviceId,
            reservation.SeriesAssignmentId,
            (int)type,
            voucherNumber,
            DateOnly.FromDateTime(voucherDate),
            year.SyncId,
            againstLedgerSyncId,
            partySyncId,
            new DecimalText(amount),
            (int)paymentMode,
            Snapshot(reference),
            Snapshot(narration),
            contractParts,
            allocations);
        // The type is passed to the validator along with the command, so checks can differ between
        // receipts and payments.
        var valid = CloudSettlementVoucherCommand.Validate(command, type);
        return valid.Success ? Result<SettlementVoucherCommandV1>.Ok(command) : Fail(valid.Error);
    }

    /// <summary>
    /// Only I/O, invalid-operation and platform errors become a failed Result; any other exception
    /// from the identity provider propagates to the caller.
    /// </summary>
    private Result<Guid> CurrentDevice()
    {
        try { return Result<Guid>.Ok(_identity.GetOrCreate().DeviceId); }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or PlatformNotSupportedException)
        { return Result<Guid>.Fail("This installation's device identity could not be read."); }
    }

    /// <summary>
    /// Trims text for the contract and sends blank text as null; for example "  cash  " becomes
    /// "cash" and "   " becomes null.
    /// </summary>
    private static string? Snapshot(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Shortens the generic failure used throughout BuildCommand.
    /// </summary>
    internal static Result<SettlementVoucherCommandV1> Fail(string why)
        => Result<SettlementVoucherCommandV1>.Fail(why);
}
