/*
 * Replays cancellations of sales and purchase bills, and corrections of purchase bills, inside a
 * transaction the caller already holds. Each public entry point is a thin wrapper that fixes the
 * admission: a cloud upload or a trusted desktop replica. Every core method throws when no
 * transaction is open. Otherwise it returns a refusal outcome, not an exception, for a malformed
 * command, a firm mismatch, an unknown, opening or already cancelled bill, or inventory that
 * cannot be reversed. Once the checks pass, it reverses stock, batches and ledger using dates from
 * the command, marks the bill cancelled, writes an audit line and saves, turning a
 * DbUpdateException into a NotStored refusal. A purchase correction also replays the replacement
 * through the ordinary purchase replay and moves existing settlements onto it.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class InvoiceService
{
    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly TaxCalculationService _tax;
    private readonly NumberSeriesService _numbers;
    private readonly IExecutionContext _session;
    private readonly AuditService _audit;
    private readonly BatchService _batches;
    /// <summary>
    /// Supplies only the ModifiedAt stamp; reversal entries take their date from the command, not
    /// from this clock.
    /// </summary>
    private readonly IBusinessClock _clock;
    private readonly ICloudSalesPosting _cloud;
    private readonly ICloudPurchasePosting _cloudPurchases;
    private readonly ICloudPurchaseOrderSync _cloudPurchaseOrders;
    private readonly ICloudSyncSignal _syncSignal;
    private readonly VoucherService _vouchers;
    private readonly SerialService _serials;

    /// <summary>
    /// Cloud upload: the firm is checked against the active cutover.
    /// </summary>
    internal CloudSalesReplayOutcome CancelSalesInvoiceInCurrentTransaction(
        BillingDbContext db, SalesInvoiceCancelV1 command) =>
        CancelSalesInvoiceCore(db, command, SalesReplayAdmission.CloudUpload);

    /// <summary>
    /// Trusted replica: the firm is checked by ReplicationFirmCheck instead of the cutover.
    /// </summary>
    internal CloudSalesReplayOutcome CancelReplicatedSalesInvoiceInCurrentTransaction(
        BillingDbContext db, SalesInvoiceCancelV1 command) =>
        CancelSalesInvoiceCore(
            db, command, SalesReplayAdmission.TrustedDesktopReplica);

    private CloudSalesReplayOutcome CancelSalesInvoiceCore(
        BillingDbContext db, SalesInvoiceCancelV1 command, SalesReplayAdmission admission)
    {
        // Running outside an open transaction throws rather than refusing, so reversals, status
        // and audit always commit or roll back with the receipt the caller records.
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException(
                "A replicated cancellation must run inside the transaction that owns its receipt.");

        // An empty Guid in any of the three identifiers leaves nothing usable, so the command is
        // refused as Malformed before any database read.
        if (command.InvoiceSyncId == Guid.Empty || command.CloudFirmId == Guid.Empty
            || command.DeviceId == Guid.Empty)
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.Malformed,
                "sales-invoice.cancel: the command does not name a bill, firm and device.");
        // A null reason passes because the property pattern never matches null; only a reason of
        // 201 or more characters is refused.
        if (command.Reason is { Length: > 200 })
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.Malformed,
                "sales-invoice.cancel: the reason exceeds its limit.");

        // Both checks return null when the firm is accepted, so any non-null value is already the
        // refusal to hand back.
        var firmRefusal = admission == SalesReplayAdmission.CloudUpload
            ? CancelOpeningPositionCheck(db, command.CloudFirmId)
            : ReplicationFirmCheck(db, command.CloudFirmId);
        if (firmRefusal is not null)
            return firmRefusal;

        // Lookup is by cloud sync id, not the local key; items are loaded because their batch ids
        // and quantities feed the batch reversal below.
        var invoice = db.SalesInvoices.Include(x => x.Items)
            .FirstOrDefault(x => x.CloudDocumentSyncId == command.InvoiceSyncId);
        // MasterUnknown means the bill has not been replayed here yet, not that the command is
        // bad.
        if (invoice is null)
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown,
                "The bill this cancels has not arrived here yet.");
        if (invoice.IsOpeningDocument)
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.Malformed,
                "An opening bill has no replayed stock or ledger entries to cancel directly.");
        // Refusing a second cancellation keeps a repeated command from reversing stock and ledger
        // twice.
        if (invoice.Status == InvoiceStatus.Cancelled)
            return CloudSalesReplayOutcome.Refuse(
                CloudPostingRefusal.DocumentIdentityAlreadyUsed, "That bill is already cancelled here.");

        // DateOnly becomes midnight, so a cancellation on the 5th yields reversal entries dated
        // the 5th at 00:00 whatever the time of receipt.
        var cancelledOn = command.CancelledOn.ToDateTime(TimeOnly.MinValue);
        // Sales order: stock first, then batch quantities per item with addBack true, then the
        // ledger under the bill's own number and financial year.
        ReverseStock(db, VoucherType.SalesInvoice, invoice.Id, addBack: true, on: cancelledOn);
        _batches.MirrorCancel(db, invoice.Items.Select(x => (x.BatchId, x.Quantity)), addBack: true);
        ReverseLedger(
            db, VoucherType.SalesInvoice, invoice.Id, invoice.InvoiceNumber, invoice.FinancialYearId,
            on: cancelledOn);

        // Status, stamp and audit note are only tracked here, so they are stored by the same save
        // as the reversals.
        invoice.Status = InvoiceStatus.Cancelled;
        invoice.ModifiedAt = _clock.Now;
        invoice.ModifiedBy = "Cloud sync";
        // Detail is the grand total to two decimals, a replicated marker and the reason when it is
        // not blank.
        _audit.Add(
            db,
            "Cancel",
            nameof(SalesInvoice),
            invoice.InvoiceNumber,
            $"₹{invoice.GrandTotal:N2} · replicated" +
                (string.IsNullOrWhiteSpace(command.Reason) ? "" : " · " + command.Reason));

        try
        {
            db.SaveChanges();
        }
        catch (DbUpdateException)
        {
            // A store failure becomes a NotStored refusal instead of an exception, leaving the
            // transaction to the caller.
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.NotStored,
                "This cancellation could not be stored as sent; it will be offered again.");
        }

        // Success carries the now-cancelled bill and no message.
        return new CloudSalesReplayOutcome(CloudPostingRefusal.None, null, invoice);
    }

    /// <summary>
    /// Returns null when the first Active cutover, read without tracking, names the same cloud
    /// firm. It returns CutoverNotActive when there is none and FirmMismatch when the cutover names
    /// another firm.
    /// </summary>
    private static CloudSalesReplayOutcome? CancelOpeningPositionCheck(
        BillingDbContext db, Guid cloudFirmId)
    {
        var cutover = db.CloudCutovers.AsNoTracking()
            .FirstOrDefault(x => x.State == CloudCutoverState.Active);
        if (cutover is null)
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.CutoverNotActive,
                "This firm's opening position has not been established yet.");
        if (cutover.CloudFirmId != cloudFirmId)
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.FirmMismatch,
                "The cancellation names a different cloud firm.");
        return null;
    }

    internal CloudPurchaseReplayOutcome CancelPurchaseInvoiceInCurrentTransaction(
        BillingDbContext db, PurchaseInvoiceCancelV1 command) =>
        CancelPurchaseInvoiceCore(db, command, PurchaseReplayAdmission.CloudUpload);

    internal CloudPurchaseReplayOutcome CancelReplicatedPurchaseInvoiceInCurrentTransaction(
        BillingDbContext db, PurchaseInvoiceCancelV1 command) =>
        CancelPurchaseInvoiceCore(
            db, command, PurchaseReplayAdmission.TrustedDesktopReplica);

    private CloudPurchaseReplayOutcome CancelPurchaseInvoiceCore(
        BillingDbContext db,
        PurchaseInvoiceCancelV1 command,
        PurchaseReplayAdmission admission)
    {
        // Same transaction rule as the sales path.
        if (db.Database.CurrentTransaction is null)
        {
            throw new InvalidOperationException(
                "A replicated purchase cancellation must run inside its receipt transaction.");
        }

        if (command.InvoiceSyncId == Guid.Empty ||
            command.CloudFirmId == Guid.Empty ||
            command.DeviceId == Guid.Empty)
        {
            return CloudPurchaseReplayOutcome.Refuse(
                CloudPostingRefusal.Malformed,
                "purchase-invoice.cancel: the command does not name a purchase, firm and device.");
        }
        if (command.Reason is { Length: > 200 })
        {
            return CloudPurchaseReplayOutcome.Refuse(
                CloudPostingRefusal.Malformed,
                "purchase-invoice.cancel: the reason exceeds its limit.");
        }

        // Same cutover test as CancelOpeningPositionCheck, inline because the outcome type
        // differs.
        if (admission == PurchaseReplayAdmission.CloudUpload)
        {
            var cutover = db.CloudCutovers
                .AsNoTracking()
                .FirstOrDefault(x => x.State == CloudCutoverState.Active);
            if (cutover is null)
                return CloudPurchaseReplayOutcome.Refuse(
                    CloudPostingRefusal.CutoverNotActive,
                    "This firm's opening position has not been established yet.");
            if (cutover.CloudFirmId != command.CloudFirmId)
                return CloudPurchaseReplayOutcome.Refuse(
                    CloudPostingRefusal.FirmMismatch,
                    "The cancellation names a different cloud firm.");
        }
        else
        {
            // SingleOrDefault throws if more than one link is Linked, so at most one Linked
            // link is expected.
            var link = db.CloudFirmLinks
                .AsNoTracking()
                .SingleOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
            // With no Linked link, link?.CloudFirmId is null and never equals the command's
            // Guid, so the command is refused rather than accepted.
            if (link?.CloudFirmId != command.CloudFirmId)
                return CloudPurchaseReplayOutcome.Refuse(
                    CloudPostingRefusal.FirmMismatch,
                    "The replicated cancellation names a different cloud firm.");
        }

        var invoice = db.PurchaseInvoices
            .Include(x => x.Items)
            .FirstOrDefault(x => x.CloudDocumentSyncId == command.InvoiceSyncId);
        if (invoice is null)
        {
            return CloudPurchaseReplayOutcome.Refuse(
                CloudPostingRefusal.MasterUnknown,
                "The purchase this cancels has not arrived here yet.");
        }

        if (invoice.IsOpeningDocument)
        {
            return CloudPurchaseReplayOutcome.Refuse(
                CloudPostingRefusal.Malformed,
                "An opening purchase has no replayed stock or ledger entries to cancel directly.");
        }

        if (invoice.Status == InvoiceStatus.Cancelled)
        {
            return CloudPurchaseReplayOutcome.Refuse(
                CloudPostingRefusal.DocumentIdentityAlreadyUsed,
                "That purchase is already cancelled here.");
        }

        // Checked before anything changes, so this refusal leaves no partial reversal; the check's
        // own error text is passed on.
        var inventoryCheck = CanReversePurchaseInventory(db, invoice);
        if (!inventoryCheck.Success)
        {
            return CloudPurchaseReplayOutcome.Refuse(
                CloudPostingRefusal.BatchInsufficient, inventoryCheck.Error);
        }

        var cancelledOn = command.CancelledOn.ToDateTime(TimeOnly.MinValue);
        // Unlike the sales path, batches are reversed before stock here, with addBack false.
        _batches.MirrorCancel(
            db, invoice.Items.Select(x => (x.BatchId, x.Quantity)), addBack: false);
        ReverseStock(
            db, VoucherType.Purchase, invoice.Id, addBack: false, on: cancelledOn);
        ReverseLedger(
            db,
            VoucherType.Purchase,
            invoice.Id,
            invoice.InvoiceNumber,
            invoice.FinancialYearId,
            on: cancelledOn);
        invoice.Status = InvoiceStatus.Cancelled;
        invoice.ModifiedAt = _clock.Now;
        invoice.ModifiedBy = "Cloud sync";
        // Same audit format as the sales cancellation, filed under PurchaseInvoice.
        _audit.Add(
            db,
            "Cancel",
            nameof(PurchaseInvoice),
            invoice.InvoiceNumber,
            $"₹{invoice.GrandTotal:N2} · replicated" +
                (string.IsNullOrWhiteSpace(command.Reason) ? "" : " · " + command.Reason));

        try
        {
            db.SaveChanges();
        }
        catch (DbUpdateException)
        {
            return CloudPurchaseReplayOutcome.Refuse(
                CloudPostingRefusal.NotStored,
                "This purchase cancellation could not be stored as sent; it will be offered again.");
        }

        return new CloudPurchaseReplayOutcome(
            CloudPostingRefusal.None, null, invoice);
    }

    /// <summary>
    /// Cloud upload: the replacement is later replayed as an uploaded purchase.
    /// </summary>
    internal CloudPurchaseReplayOutcome ReplacePurchaseInvoiceFromCloud(
        BillingDbContext db, PurchaseInvoiceReplaceV1 command) =>
        ReplacePurchaseInvoiceCore(db, command, PurchaseReplayAdmission.CloudUpload);

    /// <summary>
    /// Trusted replica: the replacement is later applied through the replica path.
    /// </summary>
    internal CloudPurchaseReplayOutcome
        ReplaceReplicatedPurchaseInvoiceInCurrentTransaction(
            BillingDbContext db, PurchaseInvoiceReplaceV1 command) =>
        ReplacePurchaseInvoiceCore(
            db, command, PurchaseReplayAdmission.TrustedDesktopReplica);

    private CloudPurchaseReplayOutcome ReplacePurchaseInvoiceCore(
        BillingDbContext db,
        PurchaseInvoiceReplaceV1 command,
        PurchaseReplayAdmission admission)
    {
        if (db.Database.CurrentTransaction is null)
        {
            throw new InvalidOperationException(
                "A replicated purchase correction must run inside the transaction that owns its receipt.");
        }
        // The replacement is dereferenced just below, so its null check must come first.
        if (command.OriginalInvoiceSyncId == Guid.Empty || command.Replacement is null)
        {
            return CloudPurchaseReplayOutcome.Refuse(
                CloudPostingRefusal.Malformed,
                "purchase-invoice.replace: the command does not name an original and a replacement.");
        }
        // The replacement must carry a different sync id from the bill it corrects.
        if (command.OriginalInvoiceSyncId == command.Replacement.InvoiceSyncId)
        {
            return CloudPurchaseReplayOutcome.Refuse(
                CloudPostingRefusal.Malformed, "purchase-invoice.replace: a purchase cannot replace itself.");
        }
        // The replacement's own shape is validated before any lookup, and its error text is passed
        // through unchanged.
        var shape = CloudPurchaseInvoiceCommand.Validate(command.Replacement);
        if (!shape.Success)
            return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.Malformed, shape.Error);

        var original = db.PurchaseInvoices.Include(x => x.Items).FirstOrDefault(
            x => x.CloudDocumentSyncId == command.OriginalInvoiceSyncId);
        if (original is null)
            return CloudPurchaseReplayOutcome.Refuse(
                CloudPostingRefusal.MasterUnknown, "The purchase this corrects has not arrived here yet.");
        if (original.IsOpeningDocument)
            return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.Malformed,
                "An opening-position purchase cannot be corrected; its effects are in the opening balances.");
        // Only an Active bill that has never been replaced may be corrected; a non-null
        // ReplacedByPurchaseInvoiceId means an earlier correction already succeeded.
        if (original.ReplacedByPurchaseInvoiceId is not null || original.Status != InvoiceStatus.Active)
            return CloudPurchaseReplayOutcome.Refuse(
                CloudPostingRefusal.DocumentIdentityAlreadyUsed,
                "That purchase has already been cancelled or corrected here.");

        // A correction keeps the original's GST treatment, input-tax eligibility and GSTIN.
        if (command.Replacement.GstScheme != (int)original.GstSchemeSnapshot
            || command.Replacement.IsInputTaxCreditEligible != original.IsInputTaxCreditEligible)
            return CloudPurchaseReplayOutcome.Refuse(
                CloudPostingRefusal.Malformed,
                "A corrected purchase must keep the original bill's GST and input-tax treatment.");
        // GSTINs are compared case-insensitively and only when both sides carry one, so an
        // original without a GSTIN accepts any corrected value.
        if (original.FirmGstinSnapshot is { } originalGstin
            && command.Replacement.FirmGstinSnapshot is { } correctedGstin
            && !string.Equals(originalGstin, correctedGstin, StringComparison.OrdinalIgnoreCase))
        {
            return CloudPurchaseReplayOutcome.Refuse(
                CloudPostingRefusal.Malformed,
                "A corrected purchase must keep the original bill's GSTIN.");
        }
        // The record copy keeps the original's GSTIN whenever it has one and falls back to the
        // replacement's only when the original's is null.
        var replacement = command.Replacement with
        {
            FirmGstinSnapshot = original.FirmGstinSnapshot ?? command.Replacement.FirmGstinSnapshot,
        };

        // The original's inventory must be reversible before anything is touched.
        var inventoryCheck = CanReversePurchaseInventory(db, original);
        if (!inventoryCheck.Success)
        {
            return CloudPurchaseReplayOutcome.Refuse(
                CloudPostingRefusal.BatchInsufficient, inventoryCheck.Error);
        }

        // Reversals are dated with the corrected bill's date. SamePeriod must accept it against
        // the original's date, which the message states as the same month.
        var correctedDate = command.Replacement.InvoiceDate.ToDateTime(TimeOnly.MinValue);
        if (!CloudCorrectionPeriod.SamePeriod(original.InvoiceDate, correctedDate))
        {
            return CloudPurchaseReplayOutcome.Refuse(
                CloudPostingRefusal.Malformed,
                "A correction must fall in the same month as the purchase it corrects.");
        }

        _batches.MirrorCancel(
            db, original.Items.Select(x => (x.BatchId, x.Quantity)), addBack: false);
        ReverseStock(
            db, VoucherType.Purchase, original.Id, addBack: false, on: correctedDate);
        ReverseLedger(
            db, VoucherType.Purchase, original.Id, original.InvoiceNumber,
            original.FinancialYearId, on: correctedDate);
        // No audit line is written for the original itself; the correction's line below names both
        // bills.
        original.Status = InvoiceStatus.Cancelled;
        original.ModifiedAt = _clock.Now;
        original.ModifiedBy = "Cloud sync";
        // This save stores the original as cancelled before the replacement is replayed in the
        // same transaction. A DbUpdateException here is not caught and reaches the caller.
        db.SaveChanges();
        // The replacement is replayed under the same admission as the correction, and any refusal
        // it returns is handed back unchanged.
        var replaced = admission == PurchaseReplayAdmission.CloudUpload
            ? ReplayPurchaseInvoiceInCurrentTransaction(db, replacement)
            : ApplyReplicatedPurchaseInvoiceInCurrentTransaction(db, replacement);
        if (replaced.Refusal != CloudPostingRefusal.None)
            return replaced;
        // A replay without a refusal carries its invoice, which the null-forgiving operator relies
        // on.
        var corrected = replaced.Invoice!;

        // This link is what makes the ReplacedByPurchaseInvoiceId check refuse any later
        // correction of the same original.
        original.ReplacedByPurchaseInvoiceId = corrected.Id;
        // Gathers every settlement recorded against the original purchase so it can move to the
        // corrected bill.
        var settlements = db.InvoiceSettlements
            .Where(x => x.InvoiceType == VoucherType.Purchase && x.InvoiceId == original.Id)
            .ToList();
        var settledFromCloud = settlements.Sum(x => x.Amount);
        // Settlements may move only when the supplier is unchanged; with no settlements the party
        // may change freely.
        if (settlements.Count > 0 && corrected.PartyId != original.PartyId)
            return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.SettlementExceedsDocument,
                "Money already paid against this purchase belongs to its original supplier.");
        // Settled money may not exceed what remains unpaid on the corrected bill, plus 0.005 of
        // rounding room. For a total of 1000.00 with 200.00 paid now, 800.005 passes and 800.01 is
        // refused.
        if (settledFromCloud > corrected.GrandTotal - corrected.PaidNowAmount + 0.005m)
            return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.SettlementExceedsDocument,
                "More money is already paid against this purchase than the corrected amount.");
        // Repointing each settlement carries existing payments over to the corrected bill.
        foreach (var settlement in settlements)
            settlement.InvoiceId = corrected.Id;
        // Filed under the corrected bill's number, naming the original and the corrected grand
        // total.
        _audit.Add(db, "Correct", nameof(PurchaseInvoice), corrected.InvoiceNumber,
            $"replaces {original.InvoiceNumber} · ₹{corrected.GrandTotal:N2} · replicated");
        try
        {
            // Saves the replacement link, moved settlements and audit line; a failure becomes
            // NotStored.
            db.SaveChanges();
        }
        catch (DbUpdateException)
        {
            return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.NotStored,
                "This purchase correction could not be stored as sent; it will be offered again.");
        }

        // Success returns the corrected bill, not the original.
        return new CloudPurchaseReplayOutcome(CloudPostingRefusal.None, null, corrected);
    }

    /// <summary>
    /// Replays a purchase as a cloud upload; the correction above uses it for uploaded
    /// replacements.
    /// </summary>
    internal CloudPurchaseReplayOutcome ReplayPurchaseInvoiceInCurrentTransaction(
        BillingDbContext db, PurchaseInvoiceCommandV1 command) =>
        ReplayPurchaseInvoiceCore(db, command, PurchaseReplayAdmission.CloudUpload);

    /// <summary>
    /// Applies a purchase from a trusted replica; the correction above uses it for replicated
    /// replacements.
    /// </summary>
    internal CloudPurchaseReplayOutcome ApplyReplicatedPurchaseInvoiceInCurrentTransaction(
        BillingDbContext db, PurchaseInvoiceCommandV1 command) =>
        ReplayPurchaseInvoiceCore(
            db, command, PurchaseReplayAdmission.TrustedDesktopReplica);
}
