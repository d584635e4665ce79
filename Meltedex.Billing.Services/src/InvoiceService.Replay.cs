/*
 * Posts purchase bills and sales-bill corrections that come from a phone upload or from another
 * desktop, always inside a database transaction the caller has already opened. The purchase path
 * runs a fixed series of checks: contract, firm GSTIN, document identity, firm, financial year,
 * number lease, number reuse, voids and supplier. Each failed check returns a refusal instead of
 * throwing, and only after all of them pass is the invoice stored with its stock, ledger and
 * series bookkeeping. The correction path first reverses the original bill's stock, batch and
 * ledger effects and marks it cancelled. It then posts the replacement through the same path a
 * fresh bill takes and moves any receipts already taken onto the replacement. The public entry
 * points differ only in how the document was admitted and whether receipt moves are supplied.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class InvoiceService
{
    /// <summary>Stores the cloud command as the ordinary mobile purchase document, inside the receipt's transaction.</summary>
    private CloudPurchaseReplayOutcome ReplayPurchaseInvoiceCore(
        BillingDbContext db,
        Meltedex.Billing.Contracts.PurchaseInvoiceCommandV1 command,
        PurchaseReplayAdmission admission)
    {
        // The invoice, its stock, its ledger and the series update are written by several
        // SaveChanges calls, so only the enclosing transaction can make them commit or vanish
        // together with the receipt.
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException("A replayed purchase invoice must be posted inside the transaction that owns its receipt.");

        // The contract shape is checked before any database read, and the refusal carries the
        // validator's own message.
        var contractValidation = CloudPurchaseInvoiceCommand.Validate(command);
        if (!contractValidation.Success)
            return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.Malformed, contractValidation.Error);

        // SingleOrDefault assumes at most one firm row and throws if there are more; the GST
        // scheme periods are loaded so the firm's identity can be resolved as of the invoice date.
        var firm = db.Companies.AsNoTracking().Include(c => c.GstSchemePeriods)
            .SingleOrDefault();
        if (!FirmGstIdentity.TryResolveLegacy(firm, (GstScheme)command.GstScheme,
                command.FirmGstinSnapshot, command.InvoiceDate.ToDateTime(TimeOnly.MinValue), out var firmGstin))
            return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.Malformed, "This older purchase has no firm GSTIN and its historical identity is ambiguous. Review it before syncing; no accounting was changed.");

        // A sync id that is already stored is refused rather than treated as a repeat of the same
        // purchase.
        if (db.PurchaseInvoices.AsNoTracking().Any(x => x.CloudDocumentSyncId == command.InvoiceSyncId))
            return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.DocumentIdentityAlreadyUsed, "That permanent purchase identity already belongs to another operation.");

        // Phone uploads must match the firm of the active cutover; replicated purchases are
        // matched against the mobile firm link instead.
        if (admission == PurchaseReplayAdmission.CloudUpload)
        {
            var cutoverState = db.CloudCutovers.AsNoTracking().FirstOrDefault(x => x.State == CloudCutoverState.Active);
            if (cutoverState is null)
                return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.CutoverNotActive, "This firm's opening position has not been established yet.");
            if (cutoverState.CloudFirmId != command.CloudFirmId)
                return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.FirmMismatch, "The purchase names a different cloud firm.");
        }
        else
        {
            // The cast to Guid? makes a missing link come back as null rather than Guid.Empty, and
            // SingleOrDefault throws if more than one Linked link exists.
            var cloudFirmId = db.CloudFirmLinks.AsNoTracking().Where(x => x.LinkState == CloudFirmLinkState.Linked).Select(x => (Guid?)x.CloudFirmId).SingleOrDefault();
            if (cloudFirmId != command.CloudFirmId)
                return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.FirmMismatch, "The replicated purchase names a different cloud firm.");
        }

        var financialYear = db.FinancialYears.FirstOrDefault(x => x.SyncId == command.FinancialYearSyncId);
        if (financialYear is null) return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown, "This financial year has not arrived here yet.");
        var purchaseDate = command.InvoiceDate.ToDateTime(TimeOnly.MinValue);
        // Only the date parts are compared and both bounds are inclusive, so a purchase on the
        // year's first or last day is accepted.
        if (purchaseDate.Date < financialYear.StartDate.Date || purchaseDate.Date > financialYear.EndDate.Date)
            return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.OutsideFinancialYear, "The purchase date is outside the financial year it names.");

        // For replicated purchases the series stays null and the number stays 0, so the lease
        // bookkeeping before the final save is skipped.
        OfflineDocumentSeries? series = null;
        var number = 0;
        if (admission == PurchaseReplayAdmission.CloudUpload)
        {
            // The lease must exist, belong to the sending device, be a purchase-invoice series of
            // this year, and the number's shape must fit its prefix, suffix and pad width; the
            // shape check also returns the sequence number that is later recorded as accepted.
            series = db.OfflineDocumentSeries.AsNoTracking()
                .FirstOrDefault(x => x.AssignmentId == command.SeriesAssignmentId);
            if (series is null)
                return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.DeviceUnknown, "This installation's purchase-number lease has not arrived here yet.");
            var device = db.CloudDeviceRegistrations.AsNoTracking().FirstOrDefault(x => x.Id == series.CloudDeviceRegistrationId);
            if (device is null || device.DeviceId != command.DeviceId)
                return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.NumberNotOwnedByDevice, "That purchase-number lease belongs to another installation.");
            if (series.SeriesType != VoucherType.Purchase || series.FinancialYearId != financialYear.Id)
                return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.SeriesMismatch, "That lease is not a purchase-invoice series for this financial year.");
            var shape = CloudPostingNumberPolicy.ValidateShape(
                command.InvoiceNumber, series.Prefix, series.Suffix, series.PadWidth, out number);
            if (shape != CloudPostingRefusal.None)
                return CloudPurchaseReplayOutcome.Refuse(shape, "The purchase number was not issued by this installation's series.");
        }
        // Number uniqueness within the financial year is checked for both admissions, not only for
        // leased numbers.
        if (db.PurchaseInvoices.Any(x => x.FinancialYearId == financialYear.Id && x.InvoiceNumber == command.InvoiceNumber))
            return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.NumberAlreadyUsed, "That purchase number already exists here.");
        // A voided number uses the same refusal kind as a taken number, and the NUMBER_VOIDED
        // prefix in the message is what tells the two apart.
        if (MobileDocumentNumberVoids.IsVoid(db, VoucherType.Purchase, financialYear.Id, command.InvoiceNumber))
            return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.NumberAlreadyUsed, "NUMBER_VOIDED: That number was recorded as unused and void, so no document may carry it.");

        var party = db.Parties.FirstOrDefault(x => x.SyncId == command.PartySyncId);
        if (party is null) return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown, "This supplier has not arrived here yet.");
        // A party typed Both counts as a supplier.
        if (party.PartyType is not (PartyType.Supplier or PartyType.Both))
            return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.Malformed, "The party named by a purchase is not a supplier.");
        // A supplier's own invoice number is checked only when one is given, and only against
        // active purchases from the same supplier, so a cancelled purchase does not block it.
        if (!string.IsNullOrWhiteSpace(command.SupplierInvoiceNumber))
        {
            var supplierNumberUsed = db.PurchaseInvoices.Any(x => x.PartyId == party.Id
                && x.Status == InvoiceStatus.Active
                && x.SupplierInvoiceNumber == command.SupplierInvoiceNumber);
            if (supplierNumberUsed)
                return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.NumberAlreadyUsed, "That supplier invoice is already recorded for this supplier.");
        }

        PurchaseInvoice invoice;
        CloudPurchaseReplayOutcome built;
        // A database failure while building becomes a NotStored refusal so the purchase is offered
        // again; other refusals from the build are returned unchanged.
        try
        {
            built = BuildReplayPurchase(db, command, financialYear, party, purchaseDate, firmGstin);
        }
        catch (DbUpdateException)
        {
            return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.NotStored, "A purchase batch could not be stored as sent; it will be offered again.");
        }
        if (built.Refusal != CloudPostingRefusal.None) return built;
        invoice = built.Invoice!;
        try
        {
            // The first save gives the stored invoice its key before the stock and ledger entries
            // are posted against it.
            db.PurchaseInvoices.Add(invoice);
            db.SaveChanges();
            PostPurchaseStock(db, invoice);
            PostPurchaseLedger(db, invoice, party);
            // The series is read again as a tracked entity because the earlier read was
            // AsNoTracking, and RecordAccepted's changes must be tracked to reach the final save.
            if (series is not null) OfflineDocumentSeriesService.RecordAccepted(db.OfflineDocumentSeries.First(x => x.Id == series.Id), number);
            db.SaveChanges();
        }
        catch (DbUpdateException)
        {
            return CloudPurchaseReplayOutcome.Refuse(CloudPostingRefusal.NotStored, "This purchase could not be stored as sent; it will be offered again.");
        }
        return new CloudPurchaseReplayOutcome(CloudPostingRefusal.None, null, invoice);
    }


    /// <summary>
    /// Replays a correction a phone made against a bill that already reached the desktop: the
    /// original is cancelled and the replacement posted, inside the caller's database transaction.
    /// </summary>
    /// <exception cref="InvalidOperationException">Called outside a transaction.</exception>
    internal CloudSalesReplayOutcome ReplaceSalesInvoiceFromCloud(
        BillingDbContext db,
        Meltedex.Billing.Contracts.SalesInvoiceReplaceV1 command)
        => ReplaceSalesInvoiceCore(db, command, SalesReplayAdmission.CloudUpload, receiptMoves: null);

    /// <summary>
    /// Replicated correction without receipt moves: receipts can stay on the bill only if the
    /// customer is unchanged.
    /// </summary>
    internal CloudSalesReplayOutcome ReplaceReplicatedSalesInvoiceInCurrentTransaction(
        BillingDbContext db, Meltedex.Billing.Contracts.SalesInvoiceReplaceV1 command)
        => ReplaceSalesInvoiceCore(db, command, SalesReplayAdmission.TrustedDesktopReplica, receiptMoves: null);

    /// <summary>
    /// The command's receipt moves carry the receipts already recorded on this bill, each to
    /// follow the bill to the customer it names.
    /// </summary>
    internal CloudSalesReplayOutcome ReplaceSalesInvoiceFromCloud(
        BillingDbContext db,
        Meltedex.Billing.Contracts.SalesInvoiceReplaceV2 command)
        => ReplaceSalesInvoiceCore(db, new Meltedex.Billing.Contracts.SalesInvoiceReplaceV1(
                command.OriginalInvoiceSyncId, command.Replacement),
            SalesReplayAdmission.CloudUpload, command.ReceiptMoves);

    /// <summary>
    /// The V2 command is unpacked into V1's original id and replacement, and its receipt moves are
    /// passed alongside.
    /// </summary>
    internal CloudSalesReplayOutcome ReplaceReplicatedSalesInvoiceInCurrentTransaction(
        BillingDbContext db, Meltedex.Billing.Contracts.SalesInvoiceReplaceV2 command)
        => ReplaceSalesInvoiceCore(db, new Meltedex.Billing.Contracts.SalesInvoiceReplaceV1(
                command.OriginalInvoiceSyncId, command.Replacement),
            SalesReplayAdmission.TrustedDesktopReplica, command.ReceiptMoves);

    /// <exception cref="InvalidOperationException">Called outside a transaction.</exception>
    private CloudSalesReplayOutcome ReplaceSalesInvoiceCore(
        BillingDbContext db,
        Meltedex.Billing.Contracts.SalesInvoiceReplaceV1 command,
        SalesReplayAdmission admission,
        IReadOnlyList<Meltedex.Billing.Contracts.ReceiptMoveV1>? receiptMoves = null)
    {
        // Moving receipts needs the voucher service, so a host without one refuses before any
        // other check instead of failing partway through.
        if (receiptMoves is not null && _vouchers == null)
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.NotStored,
                "This host cannot re-record receipts yet.");

        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException(
                "A replicated correction must run inside the transaction that owns its receipt.");

        // An empty original id or a missing replacement makes the command malformed.
        if (command.OriginalInvoiceSyncId == Guid.Empty || command.Replacement is null)
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.Malformed, "sales-invoice.replace: the command does not name an original and a replacement.");

        if (command.OriginalInvoiceSyncId == command.Replacement.InvoiceSyncId)
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.Malformed, "sales-invoice.replace: a bill cannot replace itself.");

        var contractValidation = CloudSalesInvoiceCommand.Validate(command.Replacement);
        if (!contractValidation.Success)
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.Malformed, contractValidation.Error);

        // ----- the bill being corrected ---------------------------------------
        var original = db.SalesInvoices
            .Include(x => x.Items)
            .FirstOrDefault(x => x.CloudDocumentSyncId == command.OriginalInvoiceSyncId);
        if (original is null)
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown, "The bill this corrects has not arrived here yet.");

        if (original.IsOpeningDocument)
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.Malformed, "An opening-position bill cannot be corrected; its effects are in the opening balances.");

        // Refusing a bill that is already replaced or not active stops a second correction from
        // reversing the same effects twice.
        if (original.ReplacedByInvoiceId is not null || original.Status != InvoiceStatus.Active)
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.DocumentIdentityAlreadyUsed, "That bill has already been cancelled or corrected here.");

        // The replacement's date is taken at midnight and serves both for the period check and as
        // the date of the reversals below.
        var correctionDate = command.Replacement.InvoiceDate.ToDateTime(TimeOnly.MinValue);
        if (!CloudCorrectionPeriod.SamePeriod(original.InvoiceDate, correctionDate))
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.Malformed, "A correction must fall in the same month as the bill it corrects.");

        // The phone cannot change how this bill is charged.
        if (command.Replacement.GstScheme != (int)original.GstSchemeSnapshot
            || command.Replacement.CompositionCategory != (int)original.CompositionCategorySnapshot)
        {
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.Malformed,
                "A corrected bill must keep the original bill's GST treatment.");
        }

        // A bill is issued by one firm. A GSTIN the replacement carries must match the
        // bill's; an empty one takes the bill's.
        if (original.FirmGstinSnapshot is not null && command.Replacement.FirmGstinSnapshot is not null &&
            !string.Equals(original.FirmGstinSnapshot, command.Replacement.FirmGstinSnapshot, StringComparison.OrdinalIgnoreCase))
        {
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.Malformed, "A corrected bill must keep the original bill's GSTIN.");
        }

        // The original GSTIN wins when present, and the replacement's GSTIN is kept only when the
        // original had none; a payment account missing from the replacement falls back to the
        // original's.
        var replacementCommand = command.Replacement with
        {
            FirmGstinSnapshot = original.FirmGstinSnapshot ?? command.Replacement.FirmGstinSnapshot,
            PaymentAccountJson = command.Replacement.PaymentAccountJson ?? original.PaymentAccountJson,
        };

        // ----- cancel the original ---------------------------------------------
        ReverseStock(db, VoucherType.SalesInvoice, original.Id, true, on: correctionDate);
        // Batch quantities are read from the stored items and mirrored back, while the stock
        // and ledger reversals are dated at the correction date through on.
        var batchEffects = db.SalesInvoiceItems.AsNoTracking()
            .Where(x => x.SalesInvoiceId == original.Id)
            .Select(x => new { x.BatchId, x.Quantity })
            .ToList();
        _batches.MirrorCancel(db, batchEffects.Select(x => (x.BatchId, x.Quantity)), addBack: true);
        ReverseLedger(db, VoucherType.SalesInvoice, original.Id, original.InvoiceNumber, original.FinancialYearId, on: correctionDate);

        // The cancellation is saved before the replacement is posted, and nothing in this method
        // rolls it back when a later step refuses; only the open transaction can undo it.
        original.Status = InvoiceStatus.Cancelled;
        original.ModifiedAt = _clock.Now;
        original.ModifiedBy = "Cloud sync";
        db.SaveChanges();

        // ----- then the replacement, on the path a fresh bill takes -----------
        var replacement = admission == SalesReplayAdmission.CloudUpload
            ? ReplaySalesInvoiceInCurrentTransaction(db, replacementCommand)
            : ApplyReplicatedSalesInvoiceInCurrentTransaction(db, replacementCommand);
        // A refusal from the fresh-bill path is returned as it stands.
        if (replacement.Refusal != CloudPostingRefusal.None) return replacement;

        var replacementInvoice = replacement.Invoice!;
        // The link is saved by the final SaveChanges, since the original is still tracked.
        original.ReplacedByInvoiceId = replacementInvoice.Id;

        // Money already received against the original follows it; when the customer changed,
        // the command's receipt moves re-record it against the new customer.
        var receipts = db.InvoiceSettlements
            .Where(x => x.InvoiceType == VoucherType.SalesInvoice && x.InvoiceId == original.Id)
            .ToList();
        // Receipts move through vouchers only when the customer changed; for the same customer
        // they are simply re-pointed below.
        if (receipts.Count > 0 && replacementInvoice.PartyId != original.PartyId)
        {
            // Without moves, money received from one customer cannot be assigned to another, so
            // the correction is refused.
            if (receiptMoves is null)
                return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.SettlementExceedsDocument,
                    "Money already received against this bill belongs to its original customer.");

            // The callback follows the admission, so moved receipts take the same upload or
            // replica path that a freshly sent receipt would.
            var moved = ApplyReceiptMoves(db, original, replacementInvoice, receipts,
                receiptMoves, correctionDate,
                receiptCommand => admission == SalesReplayAdmission.CloudUpload
                    ? _vouchers!.ReplaySettlementInCurrentTransaction(db, receiptCommand, VoucherType.Receipt)
                    : _vouchers!.ApplyReplicatedSettlementInCurrentTransaction(db, receiptCommand, VoucherType.Receipt));
            if (moved.Refusal != CloudPostingRefusal.None) return moved;
        }

        // What was received against the bill must still fit under the corrected amount,
        // allowing half a paisa for rounding.
        var takenAgainst = receipts.Sum(x => x.Amount);
        // The half paisa absorbs rounding: with GrandTotal 1000 and PaidNowAmount 200, the ceiling
        // is 800.005, so receipts of 800.00 pass and 800.01 are refused.
        var ceiling = replacementInvoice.GrandTotal - replacementInvoice.PaidNowAmount + 0.005m;
        if (takenAgainst > ceiling)
            return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.SettlementExceedsDocument,
                "More money is already received against this bill than the corrected amount.");

        // Receipts are tracked entities, so re-pointing them here is stored by the save below.
        foreach (var receipt in receipts) receipt.InvoiceId = replacementInvoice.Id;

        // The audit line records both bill numbers and the new total, formatted to two decimals.
        _audit.Add(db, "Correct", "SalesInvoice", replacementInvoice.InvoiceNumber,
            $"replaces {original.InvoiceNumber} · ₹{replacementInvoice.GrandTotal:N2} · replicated");
        // One save stores the replacement link, the re-pointed receipts and the audit entry; a
        // failure is refused as NotStored so the correction is offered again.
        try { db.SaveChanges(); }
        catch (DbUpdateException) { return CloudSalesReplayOutcome.Refuse(CloudPostingRefusal.NotStored, "This correction could not be stored as sent; it will be offered again."); }

        return new CloudSalesReplayOutcome(CloudPostingRefusal.None, null, replacementInvoice);
    }

    /// <summary>
    /// Stores a cloud bill at its own identity, inside the caller's transaction.
    /// </summary>
    internal CloudSalesReplayOutcome ReplaySalesInvoiceInCurrentTransaction(
        BillingDbContext db, Meltedex.Billing.Contracts.SalesInvoiceCommandV1 command)
        => ReplaySalesInvoiceCore(db, command, SalesReplayAdmission.CloudUpload);

    /// <summary>
    /// Same path as a phone bill, but admitted as a trusted desktop replica.
    /// </summary>
    internal CloudSalesReplayOutcome ApplyReplicatedSalesInvoiceInCurrentTransaction(
        BillingDbContext db, Meltedex.Billing.Contracts.SalesInvoiceCommandV1 command)
        => ReplaySalesInvoiceCore(db, command, SalesReplayAdmission.TrustedDesktopReplica);
}
