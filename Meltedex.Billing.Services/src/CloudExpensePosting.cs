/*
 * Turns expense entries, expense payments and their cancellations into versioned command records,
 * serializes them as web-style JSON and adds each one to the sync outbox through the caller's
 * database context. Every enqueue method follows the same order: skip when an inbound replication
 * scope is active, require a cloud sync id, require one linked firm, resolve related rows to their
 * sync ids, read the device id, then build and queue the command. All lookups are no-tracking
 * reads. Missing records and an unreadable device identity come back as a failed Result with a
 * message.
 */
using System.Text.Json;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace Meltedex.Billing.Services;

/// <summary>
/// Queues expense create, payment and cancel commands to the cloud
/// outbox. Each command first checks the cloud link and the related
/// records, and fails loudly when the device identity cannot be read.
/// </summary>
public sealed class CloudExpensePosting : ICloudExpensePosting
{
    /// <summary>
    /// Built once and shared by every call; the web defaults give camelCase property names in the
    /// queued JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly CloudSyncOutboxService _outbox;
    private readonly IDeviceIdentityProvider _identity;
    /// <summary>
    /// Optional; when it is null the skip check in each enqueue method never fires.
    /// </summary>
    private readonly IInboundReplicationScope? _inbound;

    public CloudExpensePosting(CloudSyncOutboxService outbox,
        IDeviceIdentityProvider identity, IInboundReplicationScope? inbound = null)
    { _outbox = outbox; _identity = identity; _inbound = inbound; }

    /// <summary>
    /// None of the enqueue methods call this themselves, so checking it before enqueuing is left to
    /// the caller.
    /// </summary>
    public bool IsActive(BillingDbContext db) => CloudWriteSafety.IsOperationalCloudFirm(db);

    public Result EnqueueExpenseCreate(BillingDbContext db,
        ExpenseEntry entry,
        IReadOnlyList<AccountPaymentPart> paymentParts)
    {
        // Returns success without queuing anything, so the caller's save goes ahead with no outbox
        // message.
        if (_inbound?.IsActive == true) { return Result.Ok(); }
        // A null id and Guid.Empty are both treated as having no cloud identity.
        Guid syncId = entry.CloudDocumentSyncId ?? Guid.Empty;
        if (syncId == Guid.Empty)
        {
            return Result.Fail("The expense entry has no cloud identity.");
        }
        // SingleOrDefault throws if more than one link is in the Linked state, and that exception
        // is not caught here, unlike the device identity errors below.
        CloudFirmLink? link = db.CloudFirmLinks.AsNoTracking()
            .SingleOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        if (link is null) { return Result.Fail("This firm is not linked to the cloud."); }
        FinancialYear? year = db.FinancialYears.AsNoTracking().FirstOrDefault(x => x.Id == entry.FinancialYearId);
        if (year is null) { return Result.Fail("Financial year not found."); }
        Ledger? expenseLedger = db.Ledgers.AsNoTracking().FirstOrDefault(x => x.Id == entry.ExpenseLedgerId);
        if (expenseLedger is null) { return Result.Fail("Expense ledger not found."); }

        Guid? partySyncId = null;
        // A null PartyId leaves the party id null in the command, but a set id that matches no row
        // fails the whole call.
        if (entry.PartyId is int pid)
        {
            Party? p = db.Parties.AsNoTracking().FirstOrDefault(x => x.Id == pid);
            if (p is null) { return Result.Fail("Party not found."); }
            partySyncId = p.SyncId;
        }
        // The identity is read only after every record check has passed, so a missing record fails
        // before the provider is touched; exceptions other than the three listed propagate.
        Guid deviceId;
        try
        {
            deviceId = _identity.GetOrCreate().DeviceId;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
            or PlatformNotSupportedException)
        {
            return Result.Fail("This installation's device identity could not be read.");
        }

        // Parts keep their input order, and one unknown ledger fails the whole call; an empty list
        // queues an empty parts list.
        var parts = new List<SettlementPaymentPartV1>();
        foreach (AccountPaymentPart p in paymentParts)
        {
            Ledger? pl = db.Ledgers.AsNoTracking().FirstOrDefault(x => x.Id == p.LedgerId);
            if (pl is null) { return Result.Fail("Payment ledger not found."); }
            parts.Add(new SettlementPaymentPartV1(pl.SyncId,
                (int)p.PaymentMode, new DecimalText(p.Amount)));
        }

        Guid? paidFromSync = null;
        // Unlike the party, a paid-from id that matches no ledger does not fail; the command
        // simply carries null.
        if (entry.PaidFromLedgerId is int pflId)
        {
            Ledger? l = db.Ledgers.AsNoTracking().FirstOrDefault(x => x.Id == pflId);
            if (l is not null) { paidFromSync = l.SyncId; }
        }

        // The firm's active EX assignment for this financial year, if any.
        Guid docAssignment = Guid.Empty;
        // When no active Expense series exists for the year, Guid.Empty is sent as the assignment
        // id.
        OfflineDocumentSeries? series = db.OfflineDocumentSeries.AsNoTracking()
            .FirstOrDefault(x => x.FinancialYearId == year.Id
                && x.SeriesType == VoucherType.Expense && x.IsActive);
        if (series is not null) { docAssignment = series.AssignmentId; }

        // DateOnly.FromDateTime keeps only the stored date part with no zone conversion, so a
        // value at 23:30 stays on its own day; amounts go as DecimalText and enums as their int
        // values.
        var command = new ExpenseCreateCommandV1(syncId, link.CloudFirmId, deviceId,
            SeriesAssignmentId: docAssignment,
            ExpenseNumber: entry.ExpenseNumber,
            ExpenseDate: DateOnly.FromDateTime(entry.ExpenseDate),
            FinancialYearSyncId: year.SyncId,
            ExpenseLedgerSyncId: expenseLedger.SyncId,
            PartySyncId: partySyncId,
            SupplierBillNumber: entry.SupplierBillNumber,
            SupplierBillDate: entry.SupplierBillDate.HasValue
                ? DateOnly.FromDateTime(entry.SupplierBillDate.Value) : null,
            DueDate: entry.DueDate.HasValue ? DateOnly.FromDateTime(entry.DueDate.Value) : null,
            ClaimInputTax: entry.ClaimInputTax,
            GstRate: new DecimalText(entry.GstRate),
            TaxableAmount: new DecimalText(entry.TaxableAmount),
            CgstAmount: new DecimalText(entry.CgstAmount),
            SgstAmount: new DecimalText(entry.SgstAmount),
            IgstAmount: new DecimalText(entry.IgstAmount),
            TotalAmount: new DecimalText(entry.TotalAmount),
            PaidNowAmount: new DecimalText(entry.PaidNowAmount),
            PaidFromLedgerSyncId: paidFromSync,
            PaymentMode: (int)entry.PaymentMode,
            Narration: entry.Narration,
            PaymentParts: parts,
            FirmGstinSnapshot: entry.FirmGstinSnapshot,
            GstSchemeSnapshot: (int)entry.GstSchemeSnapshot);

        // syncId is already known to be non-empty here, so each fallback yields syncId itself; "N"
        // formatting gives 32 hex digits without hyphens, the same key used for the message below.
        Guid operationId = CloudMasterBootstrapService.OperationIdFor(
            "expense.create.v1", entry.CloudDocumentSyncId ?? Guid.Empty,
            (entry.CloudDocumentSyncId ?? Guid.Empty).ToString("N"));
        // The message carries the command name, the entity type name, the hyphenless key and the
        // serialized command body.
        Result<CloudSyncOutboxMessage> queued = _outbox.EnqueueInCurrentTransaction(db,
            new CloudSyncCommand(operationId, deviceId,
                "expense.create.v1", "ExpenseEntry",
                (entry.CloudDocumentSyncId ?? Guid.Empty).ToString("N"),
                JsonSerializer.Serialize(command, Json)));
        // The outbox error text is passed through unchanged in the non-generic Result.
        return queued.Success ? Result.Ok() : Result.Fail(queued.Error);
    }

    /// <summary>
    /// Follows the create order, but also requires the parent expense to carry a cloud id, because
    /// the command refers to the expense by that id.
    /// </summary>
    public Result EnqueueExpensePayment(BillingDbContext db,
        ExpensePayment payment, IReadOnlyList<AccountPaymentPart> paymentParts)
    {
        if (_inbound?.IsActive == true) { return Result.Ok(); }
        Guid syncId = payment.CloudDocumentSyncId ?? Guid.Empty;
        if (syncId == Guid.Empty)
        {
            return Result.Fail("The expense payment has no cloud identity.");
        }
        CloudFirmLink? link = db.CloudFirmLinks.AsNoTracking()
            .SingleOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        if (link is null) { return Result.Fail("This firm is not linked to the cloud."); }
        ExpenseEntry? entry = db.ExpenseEntries.AsNoTracking().FirstOrDefault(x => x.Id == payment.ExpenseEntryId);
        // A missing expense row and an expense without a sync id both end here with the same
        // message.
        if (entry?.CloudDocumentSyncId is not Guid expenseSync) { return Result.Fail("The target expense has no cloud identity."); }
        FinancialYear? year = db.FinancialYears.AsNoTracking().FirstOrDefault(x => x.Id == payment.FinancialYearId);
        if (year is null) { return Result.Fail("Financial year not found."); }
        // Here the paid-from ledger is required, whereas the create path tolerates a missing one.
        Ledger? paidFromLedger = db.Ledgers.AsNoTracking().FirstOrDefault(x => x.Id == payment.PaidFromLedgerId);
        if (paidFromLedger is null) { return Result.Fail("Paid-from ledger not found."); }
        Guid deviceId;
        try
        {
            deviceId = _identity.GetOrCreate().DeviceId;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
            or PlatformNotSupportedException)
        {
            return Result.Fail("This installation's device identity could not be read.");
        }
        // Same mapping as in the create path: ordered parts, and the first unknown ledger fails
        // the call.
        var parts = new List<SettlementPaymentPartV1>();
        foreach (AccountPaymentPart p in paymentParts)
        {
            Ledger? pl = db.Ledgers.AsNoTracking().FirstOrDefault(x => x.Id == p.LedgerId);
            if (pl is null) { return Result.Fail("Payment ledger not found."); }
            parts.Add(new SettlementPaymentPartV1(pl.SyncId,
                (int)p.PaymentMode, new DecimalText(p.Amount)));
        }
        Guid docAssignment = Guid.Empty;
        // Uses the active Expense series for the year; Guid.Empty is sent when none is
        // active.
        OfflineDocumentSeries? series = db.OfflineDocumentSeries.AsNoTracking()
            .FirstOrDefault(x => x.FinancialYearId == year.Id
                && x.SeriesType == VoucherType.Expense
                && x.IsActive);
        if (series is not null) { docAssignment = series.AssignmentId; }
        // Named arguments pair each value with its command field; the date again keeps only its
        // stored date part.
        var command = new ExpensePaymentCommandV1(
            PaymentSyncId: syncId,
            ExpenseSyncId: expenseSync,
            CloudFirmId: link.CloudFirmId,
            DeviceId: deviceId,
            SeriesAssignmentId: docAssignment,
            PaymentNumber: payment.PaymentNumber,
            PaymentDate: DateOnly.FromDateTime(payment.PaymentDate),
            Amount: new DecimalText(payment.Amount),
            PaidFromLedgerSyncId: paidFromLedger.SyncId,
            PaymentMode: (int)payment.PaymentMode,
            Narration: payment.Narration,
            PaymentParts: parts);
        // The command name and entity type differ from the create path, so a payment never shares
        // a message key type with its expense.
        Guid operationId = CloudMasterBootstrapService.OperationIdFor(
            "expense.payment.v1", syncId, syncId.ToString("N"));
        Result<CloudSyncOutboxMessage> queued = _outbox.EnqueueInCurrentTransaction(
            db, new CloudSyncCommand(operationId, deviceId,
                "expense.payment.v1", "ExpensePayment", syncId.ToString("N"),
                JsonSerializer.Serialize(command, Json)));
        return queued.Success ? Result.Ok() : Result.Fail(queued.Error);
    }

    /// <summary>
    /// A cancel needs only the entry's sync id, the linked firm and the device id; no related rows
    /// are looked up.
    /// </summary>
    public Result EnqueueExpenseCancel(BillingDbContext db,
        ExpenseEntry entry, string? reason, DateTime cancelledOn)
    {
        if (_inbound?.IsActive == true) { return Result.Ok(); }
        Guid syncId = entry.CloudDocumentSyncId ?? Guid.Empty;
        if (syncId == Guid.Empty)
        {
            return Result.Fail("The expense entry has no cloud identity.");
        }
        CloudFirmLink? link = db.CloudFirmLinks.AsNoTracking()
            .SingleOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        if (link is null) { return Result.Fail("This firm is not linked to the cloud."); }
        Guid deviceId;
        try
        {
            deviceId = _identity.GetOrCreate().DeviceId;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
            or PlatformNotSupportedException)
        {
            return Result.Fail("This installation's device identity could not be read.");
        }
        // The reason may be null and is sent as given; only the date part of cancelledOn is kept.
        var command = new ExpenseCancelCommandV1(syncId, link.CloudFirmId,
            deviceId, reason, DateOnly.FromDateTime(cancelledOn));
        Guid operationId = CloudMasterBootstrapService.OperationIdFor(
            "expense.cancel.v1", syncId, syncId.ToString("N"));
        Result<CloudSyncOutboxMessage> queued = _outbox.EnqueueInCurrentTransaction(db,
            new CloudSyncCommand(operationId, deviceId,
                "expense.cancel.v1", "ExpenseEntry",
                syncId.ToString("N"), JsonSerializer.Serialize(command, Json)));
        return queued.Success ? Result.Ok() : Result.Fail(queued.Error);
    }

    /// <summary>
    /// Mirrors the expense cancel path but tags the message as a payment cancel on the
    /// ExpensePayment entity.
    /// </summary>
    public Result EnqueueExpensePaymentCancel(BillingDbContext db,
        ExpensePayment payment, string? reason, DateTime cancelledOn)
    {
        if (_inbound?.IsActive == true) { return Result.Ok(); }
        Guid syncId = payment.CloudDocumentSyncId ?? Guid.Empty;
        if (syncId == Guid.Empty)
        {
            return Result.Fail("The expense payment has no cloud identity.");
        }
        CloudFirmLink? link = db.CloudFirmLinks.AsNoTracking()
            .SingleOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        if (link is null) { return Result.Fail("This firm is not linked to the cloud."); }
        Guid deviceId;
        try
        {
            deviceId = _identity.GetOrCreate().DeviceId;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
            or PlatformNotSupportedException)
        {
            return Result.Fail("This installation's device identity could not be read.");
        }
        // As with the expense cancel, the reason is passed through as given and the time of
        // cancelledOn is dropped.
        var command = new ExpensePaymentCancelCommandV1(syncId, link.CloudFirmId,
            deviceId, reason, DateOnly.FromDateTime(cancelledOn));
        Guid operationId = CloudMasterBootstrapService.OperationIdFor(
            "expense.payment-cancel.v1", syncId, syncId.ToString("N"));
        Result<CloudSyncOutboxMessage> queued = _outbox.EnqueueInCurrentTransaction(db,
            new CloudSyncCommand(operationId, deviceId,
                "expense.payment-cancel.v1", "ExpensePayment",
                syncId.ToString("N"), JsonSerializer.Serialize(command, Json)));
        return queued.Success ? Result.Ok() : Result.Fail(queued.Error);
    }
}
