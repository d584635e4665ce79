/*
 * Records, numbers, settles, posts, lists and cancels payment, receipt and journal vouchers. Each
 * public operation opens its own context from the factory and, when it writes, a single
 * transaction. In it the voucher is numbered (a cloud reservation when cloud posting is active,
 * otherwise the local series), saved to get its id, settled against bills through
 * SettlementService, and posted through a LedgerPoster that must balance. Any cloud queue entry is
 * added in the same transaction before the commit. The internal InCurrentTransaction methods
 * instead run on a caller's context and open transaction, and report refusals as codes rather than
 * throwing. Those methods come in pairs: uploads from this installation's devices are checked
 * against an active cutover and a numbering lease, while replicated entries are checked against an
 * active firm link.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>Payments, receipts, journals — all posting to the ledger, all listing and cancelling in one place.
/// पेमेंट, रसीद, जर्नल — सब खाते में दर्ज, यहीं से सूची और रद्द।</summary>
public class VoucherService
{
    private readonly IDbContextFactory<BillingDbContext> _factory;
    /// <summary>
    /// Supplies local voucher numbers per financial year and prefix; it is used only when cloud
    /// posting is not active.
    /// </summary>
    private readonly NumberSeriesService _numbers;
    /// <summary>
    /// Supplies the current company, whose BooksLockedUpto date guards posting and cancelling, and
    /// the current user recorded as creator or modifier.
    /// </summary>
    private readonly IExecutionContext _session;
    private readonly SettlementService _settlements;
    private readonly AuditService _audit;
    /// <summary>
    /// Decides whether cloud posting is active for a context, reserves cloud numbers and queues
    /// outgoing vouchers and cancellations. When the constructor is given none, it holds a
    /// StandaloneSettlementPosting.
    /// </summary>
    private readonly ICloudSettlementPosting _cloud;
    /// <summary>
    /// Supplies Now and Today for the cloud paths, the reversal dates of local cancellations and
    /// the transferred receipt's creation time.
    /// </summary>
    private readonly IBusinessClock _clock;

    /// <summary>
    /// Entry for a settlement cancellation uploaded from one of this firm's devices: the books must
    /// have an active cutover for the command's cloud firm.
    /// </summary>
    internal CloudSettlementReplayOutcome CancelSettlementInCurrentTransaction(
        BillingDbContext db,
        SettlementVoucherCancelV1 command,
        VoucherType type) => CancelSettlementCore(db, command, type, cloudUpload: true);

    /// <summary>
    /// Entry for a settlement cancellation replicated from elsewhere: the books need an active firm
    /// link instead of a cutover.
    /// </summary>
    internal CloudSettlementReplayOutcome CancelReplicatedSettlementInCurrentTransaction(
        BillingDbContext db,
        SettlementVoucherCancelV1 command,
        VoucherType type) => CancelSettlementCore(db, command, type, cloudUpload: false);

    /// <summary>
    /// Checks, in order, the caller's transaction, the command's shape and the firm's state. It
    /// then finds the voucher by its cloud sync id and refuses one that is missing or already
    /// cancelled. Only after those checks does it lock the party, mirror the ledger rows, drop the
    /// bill settlements and mark the voucher cancelled. Every refusal returns before anything is
    /// changed. On success the outcome carries the local voucher id.
    /// </summary>
    private CloudSettlementReplayOutcome CancelSettlementCore(
        BillingDbContext db,
        SettlementVoucherCancelV1 command,
        VoucherType type,
        bool cloudUpload)
    {
        // Never begins, commits or rolls back a transaction itself; the caller's transaction
        // decides whether the reversal and status change last, so running outside one is a
        // programming error and throws.
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException("A replicated settlement cancellation must run inside its receipt transaction.");
        // The command's own voucher type must agree with the type the caller routed it by, and the
        // ids and date must be set. A null Reason passes, because a lifted comparison of null with
        // 200 is false; only a reason longer than 200 characters is refused.
        if (type is not (VoucherType.Payment or VoucherType.Receipt) ||
            command.VoucherType != (int)type ||
            command.VoucherSyncId == Guid.Empty ||
            command.CloudFirmId == Guid.Empty ||
            command.DeviceId == Guid.Empty ||
            command.CancelledOn == default ||
            command.Reason?.Length > 200)
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.Malformed, "The settlement cancellation is malformed.");
        // An uploaded command needs an active cutover for its cloud firm, and a replicated one
        // needs an active firm link. The refusal code below tells the two cases apart, while the
        // message stays the same.
        var firmIsActive = cloudUpload
            ? db.CloudCutovers.AsNoTracking().Any(x => x.State == CloudCutoverState.Active &&
                x.CloudFirmId == command.CloudFirmId)
            : db.CloudFirmLinks.AsNoTracking().Any(x => x.LinkState == CloudFirmLinkState.Linked &&
                x.CloudFirmId == command.CloudFirmId);
        if (!firmIsActive)
            return CloudSettlementReplayOutcome.Refuse(
                cloudUpload
                    ? CloudPostingRefusal.CutoverNotActive
                    : CloudPostingRefusal.FirmNotLinked,
                "These books are not active for the command's cloud firm.");

        // Receipt and payment branches run the same steps against their own table; only the entity
        // set differs.
        if (type == VoucherType.Receipt)
        {
            // Loaded tracked, because its status and modification fields are changed and saved
            // below.
            var voucher = db.ReceiptVouchers.FirstOrDefault(x => x.CloudDocumentSyncId == command.VoucherSyncId);
            if (voucher is null)
                return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown,
                    "The receipt to cancel has not arrived here yet.");
            // A cancellation that arrives again after being applied is refused here, so the ledger
            // is never mirrored a second time for it.
            if (voucher.Status == InvoiceStatus.Cancelled)
                return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.DocumentIdentityAlreadyUsed,
                    "This receipt was already cancelled by another operation.");
            // Takes the settlement lock for the party that owns the against ledger before any
            // settlement rows are touched, the same lock every settlement path in this class takes
            // first.
            _settlements.LockPartyByLedgerForSettlement(db, voucher.AgainstLedgerId);
            // The mirror rows are dated on the command's cancellation date at midnight, not on the
            // receipt's own date, so the original period's figures stay as they were.
            ReverseLedger(
                db,
                VoucherType.Receipt,
                voucher.Id,
                voucher.VoucherNumber,
                voucher.FinancialYearId,
                command.CancelledOn.ToDateTime(TimeOnly.MinValue));
            // Removing every settlement this receipt made reopens the bills it paid. The rows are
            // matched by settling type and voucher id.
            db.InvoiceSettlements.RemoveRange(db.InvoiceSettlements.Where(
                x => x.SettledByType == type && x.SettledById == voucher.Id));
            voucher.Status = InvoiceStatus.Cancelled;
            voucher.ModifiedAt = _clock.Now;
            voucher.ModifiedBy = "Cloud sync";
            // One save writes the mirror rows, the removed settlements and the new status together
            // inside the caller's transaction.
            db.SaveChanges();
            return new CloudSettlementReplayOutcome(
                CloudPostingRefusal.None,
                null,
                voucher.Id);
        }

        // Payment branch: the same lookup, refusals, lock, reversal, settlement removal and status
        // change as the receipt branch above.
        var payment = db.PaymentVouchers.FirstOrDefault(x => x.CloudDocumentSyncId == command.VoucherSyncId);
        if (payment is null)
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown,
                "The payment to cancel has not arrived here yet.");
        if (payment.Status == InvoiceStatus.Cancelled)
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.DocumentIdentityAlreadyUsed,
                "This payment was already cancelled by another operation.");
        _settlements.LockPartyByLedgerForSettlement(db, payment.AgainstLedgerId);
        ReverseLedger(
            db,
            VoucherType.Payment,
            payment.Id,
            payment.VoucherNumber,
            payment.FinancialYearId,
            command.CancelledOn.ToDateTime(TimeOnly.MinValue));
        db.InvoiceSettlements.RemoveRange(db.InvoiceSettlements.Where(
            x => x.SettledByType == type && x.SettledById == payment.Id));
        payment.Status = InvoiceStatus.Cancelled;
        payment.ModifiedAt = _clock.Now;
        payment.ModifiedBy = "Cloud sync";
        db.SaveChanges();
        return new CloudSettlementReplayOutcome(
            CloudPostingRefusal.None,
            null,
            payment.Id);
    }

    /// <summary>
    /// Entry for a journal uploaded from one of this firm's devices; its number must come from that
    /// device's lease.
    /// </summary>
    internal CloudSettlementReplayOutcome ReplayJournalInCurrentTransaction(
        BillingDbContext db,
        JournalVoucherCommandV1 command) => ReplayJournalCore(db, command, cloudUpload: true);

    /// <summary>
    /// Entry for a journal replicated from elsewhere; the firm link is checked and no lease or
    /// number shape is checked.
    /// </summary>
    internal CloudSettlementReplayOutcome ApplyReplicatedJournalInCurrentTransaction(
        BillingDbContext db,
        JournalVoucherCommandV1 command) => ReplayJournalCore(db, command, cloudUpload: false);

    /// <summary>
    /// Checks the command in a fixed order, each failure returning a refusal before anything is
    /// written. The order is shape, unused identity, firm state, known financial year, date inside
    /// that year, the lease (uploads only), an unused and unvoided number, and known accounts. It
    /// then saves the journal, posts every line, records the accepted lease number and saves again.
    /// </summary>
    private CloudSettlementReplayOutcome ReplayJournalCore(
        BillingDbContext db,
        JournalVoucherCommandV1 command,
        bool cloudUpload)
    {
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException("A replicated journal must be posted inside its receipt transaction.");
        var validation = CloudJournalVoucherCommand.Validate(command);
        if (!validation.Success) return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.Malformed, validation.Error);
        // A journal already carrying this permanent sync id means the identity is taken, whether
        // by an earlier delivery of this command or by another one.
        if (db.JournalVouchers.AsNoTracking().Any(
            x => x.CloudDocumentSyncId == command.VoucherSyncId))
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.DocumentIdentityAlreadyUsed,
                "That permanent journal identity already belongs to another operation.");
        var firmIsActive = cloudUpload
            ? db.CloudCutovers.AsNoTracking().Any(x => x.State == CloudCutoverState.Active &&
                x.CloudFirmId == command.CloudFirmId)
            : db.CloudFirmLinks.AsNoTracking().Any(x => x.LinkState == CloudFirmLinkState.Linked &&
                x.CloudFirmId == command.CloudFirmId);
        if (!firmIsActive)
            return CloudSettlementReplayOutcome.Refuse(
                cloudUpload
                    ? CloudPostingRefusal.CutoverNotActive
                    : CloudPostingRefusal.FirmNotLinked,
                "These books are not active for the command's cloud firm.");
        var year = db.FinancialYears.FirstOrDefault(x => x.SyncId == command.FinancialYearSyncId);
        if (year is null)
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown,
                "This financial year has not arrived here yet.");
        // The date is taken at midnight and compared inclusively with the year's start and end
        // dates, so both boundary days are accepted.
        var date = command.VoucherDate.ToDateTime(TimeOnly.MinValue);
        if (date < year.StartDate.Date || date > year.EndDate.Date)
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.OutsideFinancialYear,
                "The journal date is outside the financial year it names.");
        // Both stay empty for replicated journals; the lease is recorded as used after posting
        // only when series was set here.
        OfflineDocumentSeries? series = null;
        var seriesNumber = 0;
        if (cloudUpload)
        {
            // Read without tracking; a tracked copy is fetched later only when the journal is
            // actually stored.
            series = db.OfflineDocumentSeries.AsNoTracking().FirstOrDefault(
                x => x.AssignmentId == command.SeriesAssignmentId);
            if (series is null)
                return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.DeviceUnknown,
                    "This installation's journal-number lease has not arrived here yet.");
            // The lease's owner is the device of its registration. A missing registration yields
            // null, which never equals the command's DeviceId, so the command is refused as not
            // owned.
            var owner = db.CloudDeviceRegistrations.AsNoTracking()
                .FirstOrDefault(x => x.Id == series.CloudDeviceRegistrationId)?.DeviceId;
            if (owner != command.DeviceId)
                return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.NumberNotOwnedByDevice,
                    "That lease belongs to another installation.");
            if (series.SeriesType != VoucherType.Journal || series.FinancialYearId != year.Id)
                return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.SeriesMismatch,
                    "That lease is for a different voucher type or financial year.");
            // Checks that the number is built from this lease's prefix, suffix and pad width, and
            // puts the running number it carries into seriesNumber for RecordAccepted below.
            var shape = CloudPostingNumberPolicy.ValidateShape(
                command.VoucherNumber,
                series.Prefix,
                series.Suffix,
                series.PadWidth,
                out seriesNumber);
            if (shape != CloudPostingRefusal.None)
                return CloudSettlementReplayOutcome.Refuse(shape,
                    "The journal number was not issued by that installation's series.");
        }
        // Checked for uploaded and replicated journals alike: a voucher number is unique per
        // journal type within a financial year.
        if (db.JournalVouchers.Any(x => x.FinancialYearId == year.Id && x.VoucherNumber == command.VoucherNumber))
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.NumberAlreadyUsed,
                "That journal number is already used in this financial year.");
        // A voided number gets the same refusal code as a used one; the NUMBER_VOIDED prefix in
        // the message is what tells the two apart.
        if (MobileDocumentNumberVoids.IsVoid(db, VoucherType.Journal, year.Id, command.VoucherNumber))
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.NumberAlreadyUsed,
                "NUMBER_VOIDED: That number was recorded as unused and void, so no document may carry it.");
        // Distinct ids are compared with the rows found. For example, lines naming A, B and A give
        // two ids, and finding only A gives one row, so the journal is refused until B arrives.
        var ledgerSyncIds = command.Lines.Select(x => x.LedgerSyncId).Distinct().ToList();
        var ledgers = db.Ledgers.Where(x => ledgerSyncIds.Contains(x.SyncId)).ToDictionary(x => x.SyncId);
        if (ledgers.Count != ledgerSyncIds.Count)
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown,
                "A journal account has not arrived here yet.");
        // Only a database update failure is turned into a refusal; any other exception reaches the
        // caller and its transaction.
        try
        {
            var voucher = new JournalVoucher
            {
                CloudDocumentSyncId = command.VoucherSyncId,
                VoucherNumber = command.VoucherNumber,
                VoucherDate = date,
                FinancialYearId = year.Id,
                Narration = command.Narration,
                Status = InvoiceStatus.Active,
                CreatedAt = _clock.Now,
                CreatedBy = "Cloud sync"
            };
            foreach (var line in command.Lines)
            {
                // Each line keeps both its debit and credit amounts as sent, with the ledger's
                // sync id mapped to the local ledger id.
                voucher.Lines.Add(new JournalVoucherLine
                {
                    LedgerId = ledgers[line.LedgerSyncId].Id,
                    DebitAmount = line.DebitAmount!.Value,
                    CreditAmount = line.CreditAmount!.Value,
                    Narration = line.Narration,
                    CreatedAt = _clock.Now,
                    CreatedBy = "Cloud sync"
                });
            }
            db.JournalVouchers.Add(voucher);
            // Saved first so that the database assigns voucher.Id, which the ledger rows created
            // next refer to.
            db.SaveChanges();
            var poster = new LedgerPoster(db, VoucherType.Journal, voucher.Id,
                voucher.VoucherNumber, voucher.VoucherDate, year.Id);
            // Each line posts its debit and its credit to the same ledger, and a line without its
            // own narration uses the voucher's.
            foreach (var line in voucher.Lines)
            {
                poster.Debit(line.LedgerId, line.DebitAmount, line.Narration ?? voucher.Narration);
                poster.Credit(line.LedgerId, line.CreditAmount, line.Narration ?? voucher.Narration);
            }
            // Checks that the posted debits and credits agree before the lease is touched or the
            // second save happens.
            poster.AssertBalanced();
            // The lease was read without tracking, so a tracked row is fetched for RecordAccepted
            // to change and the save below to write.
            if (series is not null)
                OfflineDocumentSeriesService.RecordAccepted(
                    db.OfflineDocumentSeries.First(x => x.Id == series.Id),
                    seriesNumber);
            db.SaveChanges();
            return new CloudSettlementReplayOutcome(
                CloudPostingRefusal.None,
                null,
                voucher.Id);
        }
        catch (DbUpdateException)
        {
            // A store failure is reported as NotStored rather than as a malformed command; the
            // message says the journal will be offered again.
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.NotStored,
                "This journal could not be stored as sent; it will be offered again.");
        }
    }

    /// <summary>
    /// Entry for a journal cancellation uploaded from one of this firm's devices; an active cutover
    /// is required.
    /// </summary>
    internal CloudSettlementReplayOutcome CancelJournalInCurrentTransaction(
        BillingDbContext db,
        JournalVoucherCancelV1 command) => CancelJournalCore(db, command, cloudUpload: true);

    /// <summary>
    /// Entry for a journal cancellation replicated from elsewhere; an active firm link is required.
    /// </summary>
    internal CloudSettlementReplayOutcome CancelReplicatedJournalInCurrentTransaction(
        BillingDbContext db,
        JournalVoucherCancelV1 command) => CancelJournalCore(db, command, cloudUpload: false);

    /// <summary>
    /// Follows the settlement cancellation's checks but takes no party lock and removes no
    /// settlement rows. It only mirrors the journal's ledger rows on the cancellation date and
    /// marks the journal cancelled.
    /// </summary>
    private CloudSettlementReplayOutcome CancelJournalCore(
        BillingDbContext db,
        JournalVoucherCancelV1 command,
        bool cloudUpload)
    {
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException("A replicated journal cancellation must run inside its receipt transaction.");
        var validation = CloudJournalVoucherCommand.Validate(command);
        if (!validation.Success) return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.Malformed, validation.Error);
        var firmIsActive = cloudUpload
            ? db.CloudCutovers.AsNoTracking().Any(x => x.State == CloudCutoverState.Active &&
                x.CloudFirmId == command.CloudFirmId)
            : db.CloudFirmLinks.AsNoTracking().Any(x => x.LinkState == CloudFirmLinkState.Linked &&
                x.CloudFirmId == command.CloudFirmId);
        if (!firmIsActive)
            return CloudSettlementReplayOutcome.Refuse(
                cloudUpload
                    ? CloudPostingRefusal.CutoverNotActive
                    : CloudPostingRefusal.FirmNotLinked,
                "These books are not active for the command's cloud firm.");
        var voucher = db.JournalVouchers.FirstOrDefault(
            x => x.CloudDocumentSyncId == command.VoucherSyncId);
        if (voucher is null)
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown,
                "The journal to cancel has not arrived here yet.");
        if (voucher.Status == InvoiceStatus.Cancelled)
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.DocumentIdentityAlreadyUsed,
                "This journal was already cancelled by another operation.");
        ReverseLedger(db, VoucherType.Journal, voucher.Id, voucher.VoucherNumber,
            voucher.FinancialYearId, command.CancelledOn.ToDateTime(TimeOnly.MinValue));
        voucher.Status = InvoiceStatus.Cancelled;
        voucher.ModifiedAt = _clock.Now;
        voucher.ModifiedBy = "Cloud sync";
        db.SaveChanges();
        return new CloudSettlementReplayOutcome(
            CloudPostingRefusal.None,
            null,
            voucher.Id);
    }

    /// <summary>
    /// Entry for a receipt or payment uploaded from one of this firm's devices; its number must
    /// come from that device's lease for the same type and year.
    /// </summary>
    internal CloudSettlementReplayOutcome ReplaySettlementInCurrentTransaction(
        BillingDbContext db,
        SettlementVoucherCommandV1 command,
        VoucherType type) => ReplaySettlementCore(db, command, type, cloudUpload: true);

    /// <summary>Posts a settlement replicated from the cloud; the firm link is checked instead of the cutover and numbering lease.</summary>
    internal CloudSettlementReplayOutcome ApplyReplicatedSettlementInCurrentTransaction(
        BillingDbContext db,
        SettlementVoucherCommandV1 command,
        VoucherType type) => ReplaySettlementCore(db, command, type, cloudUpload: false);

    /// <summary>
    /// Refuses, before writing anything, on a bad shape, a taken identity, an inactive firm or an
    /// unknown year. It also refuses a date outside that year, a bad lease (uploads only), a used
    /// or voided number, or an unknown account, party or bill. It then stores the voucher,
    /// allocates it to the named bills, posts it and records the lease number. The type decides
    /// whether receipt or payment tables, sales or purchase bills and which ledger side are used.
    /// </summary>
    private CloudSettlementReplayOutcome ReplaySettlementCore(
        BillingDbContext db,
        SettlementVoucherCommandV1 command,
        VoucherType type,
        bool cloudUpload)
    {
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException("A replicated settlement must be posted inside its receipt transaction.");
        // Validation takes the type, so the same command contract is checked against receipt or
        // payment rules.
        var validation = CloudSettlementVoucherCommand.Validate(command, type);
        if (!validation.Success)
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.Malformed, validation.Error);
        // Identity is checked only in the table of the voucher's own type.
        if ((type == VoucherType.Receipt
                ? db.ReceiptVouchers.AsNoTracking().Any(x => x.CloudDocumentSyncId == command.VoucherSyncId)
                : db.PaymentVouchers.AsNoTracking().Any(x => x.CloudDocumentSyncId == command.VoucherSyncId)))
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.DocumentIdentityAlreadyUsed,
                "That permanent voucher identity already belongs to another operation.");

        var firmIsActive = cloudUpload
            ? db.CloudCutovers.AsNoTracking().Any(x => x.State == CloudCutoverState.Active &&
                x.CloudFirmId == command.CloudFirmId)
            : db.CloudFirmLinks.AsNoTracking().Any(x => x.LinkState == CloudFirmLinkState.Linked &&
                x.CloudFirmId == command.CloudFirmId);
        if (!firmIsActive)
            return CloudSettlementReplayOutcome.Refuse(
                cloudUpload
                    ? CloudPostingRefusal.CutoverNotActive
                    : CloudPostingRefusal.FirmNotLinked,
                "These books are not active for the command's cloud firm.");
        var year = db.FinancialYears.FirstOrDefault(x => x.SyncId == command.FinancialYearSyncId);
        if (year is null)
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown,
                "This financial year has not arrived here yet.");
        var date = command.VoucherDate.ToDateTime(TimeOnly.MinValue);
        if (date < year.StartDate.Date || date > year.EndDate.Date)
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.OutsideFinancialYear,
                "The voucher date is outside the financial year it names.");

        OfflineDocumentSeries? series = null;
        var seriesNumber = 0;
        if (cloudUpload)
        {
            series = db.OfflineDocumentSeries.AsNoTracking().FirstOrDefault(
                x => x.AssignmentId == command.SeriesAssignmentId);
            if (series is null)
                return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.DeviceUnknown,
                    "This installation's numbering lease has not arrived here yet.");
            var owner = db.CloudDeviceRegistrations.AsNoTracking()
                .FirstOrDefault(x => x.Id == series.CloudDeviceRegistrationId)?.DeviceId;
            if (owner != command.DeviceId)
                return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.NumberNotOwnedByDevice,
                    "That lease belongs to another installation.");
            // The lease must be for this very voucher type, receipt or payment, and for the same
            // financial year.
            if (series.SeriesType != type || series.FinancialYearId != year.Id)
                return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.SeriesMismatch,
                    "That lease is for a different voucher type or financial year.");
            var shape = CloudPostingNumberPolicy.ValidateShape(
                command.VoucherNumber,
                series.Prefix,
                series.Suffix,
                series.PadWidth,
                out seriesNumber);
            if (shape != CloudPostingRefusal.None)
                return CloudSettlementReplayOutcome.Refuse(shape,
                    "The voucher number was not issued by that installation's series.");
        }
        // Number uniqueness is per voucher type within the year, so a receipt and a payment may
        // share a number.
        if (type == VoucherType.Receipt
                ? db.ReceiptVouchers.Any(x => x.FinancialYearId == year.Id && x.VoucherNumber == command.VoucherNumber)
                : db.PaymentVouchers.Any(x => x.FinancialYearId == year.Id && x.VoucherNumber == command.VoucherNumber))
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.NumberAlreadyUsed,
                "That voucher number is already used in this financial year.");
        if (MobileDocumentNumberVoids.IsVoid(db, type, year.Id, command.VoucherNumber))
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.NumberAlreadyUsed,
                "NUMBER_VOIDED: That number was recorded as unused and void, so no document may carry it.");

        var against = db.Ledgers.FirstOrDefault(x => x.SyncId == command.AgainstLedgerSyncId);
        if (against is null)
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown,
                "The against account has not arrived here yet.");
        // The lock call also returns the id of the party owning the against ledger, or null when
        // the ledger is not a party's.
        var lockedPartyId = _settlements.LockPartyByLedgerForSettlement(db, against.Id);
        Party? party = null;
        // A named party must exist, own the against ledger and be the party the lock found. A
        // party's ledger sent without the party identity is malformed. A non-party ledger sent
        // without a party is accepted with no party.
        if (command.PartySyncId is { } partySyncId)
        {
            party = db.Parties.FirstOrDefault(x => x.SyncId == partySyncId);
            if (party is null || party.LedgerId != against.Id || lockedPartyId != party.Id)
                return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown,
                    "The party and its account do not match these books.");
        }
        else if (lockedPartyId is not null)
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.Malformed,
                "A party account was sent without the party identity.");
        // These ids are not made distinct, so two parts naming the same ledger give one row for
        // two ids and the voucher is refused as missing an account.
        var partIds = command.PaymentParts.Select(x => x.LedgerSyncId).ToList();
        var accountRows = db.Ledgers.Where(x => partIds.Contains(x.SyncId)).ToList()
            .ToDictionary(x => x.SyncId);
        if (accountRows.Count != partIds.Count)
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown,
                "A cash or bank account has not arrived here yet.");
        // Every part must post to a cash or bank ledger.
        if (accountRows.Values.Any(x => !x.IsBankCash))
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.Malformed,
                "A payment account is not a cash or bank ledger.");
        // Unlike the local CreatePayment and CreateReceipt paths, no fallback ledger is given. The
        // parts must therefore stand as sent against the command's mode and total.
        var parts = AccountPaymentResolver.Resolve(
            db,
            command.PaymentParts.Select(x => new AccountPaymentPartInput
            {
                LedgerId = accountRows[x.LedgerSyncId].Id,
                PaymentMode = (PaymentMode)x.PaymentMode,
                Amount = x.Amount!.Value
            }).ToList(),
            null,
            (PaymentMode)command.PaymentMode,
            command.Amount!.Value);
        if (!parts.Success)
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.Malformed, parts.Error);
        var allocations = new List<BillAllocation>();
        foreach (var allocation in command.Allocations)
        {
            // Receipts settle sales invoices and payments settle purchase invoices. The cast to
            // int? makes a missing bill come back as null instead of 0.
            var invoiceId = type == VoucherType.Receipt
                ? db.SalesInvoices.AsNoTracking().Where(x => x.CloudDocumentSyncId == allocation.InvoiceSyncId).Select(x => (int?)x.Id).FirstOrDefault()
                : db.PurchaseInvoices.AsNoTracking().Where(x => x.CloudDocumentSyncId == allocation.InvoiceSyncId).Select(x => (int?)x.Id).FirstOrDefault();
            if (invoiceId is null)
                return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown,
                    "A bill selected by this voucher has not arrived here yet.");
            allocations.Add(new BillAllocation(invoiceId.Value, allocation.Amount!.Value));
        }

        try
        {
            int posted;
            if (type == VoucherType.Receipt)
            {
                // The first part's ledger becomes the voucher's headline bank or cash account; all
                // parts are still kept below.
                var voucher = new ReceiptVoucher
                {
                    CloudDocumentSyncId = command.VoucherSyncId,
                    VoucherNumber = command.VoucherNumber,
                    VoucherDate = date,
                    FinancialYearId = year.Id,
                    AgainstLedgerId = against.Id,
                    PartyId = party?.Id,
                    BankCashLedgerId = accountRows[command.PaymentParts[0].LedgerSyncId].Id,
                    Amount = command.Amount!.Value,
                    PaymentMode = (PaymentMode)command.PaymentMode,
                    RefNumber = command.RefNumber,
                    Narration = command.Narration,
                    Status = InvoiceStatus.Active,
                    CreatedAt = _clock.Now,
                    CreatedBy = "Cloud sync"
                };
                foreach (var part in command.PaymentParts)
                {
                    voucher.PaymentParts.Add(new AccountPaymentPart
                    {
                        LedgerId = accountRows[part.LedgerSyncId].Id,
                        PaymentMode = (PaymentMode)part.PaymentMode,
                        Amount = part.Amount!.Value
                    });
                }
                db.ReceiptVouchers.Add(voucher);
                // Saved before allocation so the settlements can refer to the new voucher's id.
                db.SaveChanges();
                var allocated = _settlements.AllocateReceiptExplicit(db, voucher, allocations);
                // A failed allocation is refused as BatchInsufficient, with the settlement
                // service's own message.
                if (!allocated.Success)
                    return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.BatchInsufficient, allocated.Error);
                // Receipt posting: each part debits its cash or bank ledger and the total credits
                // the against ledger. For example, 1000 received as cash 400 and UPI 600 gives Dr
                // cash 400, Dr UPI 600 and Cr party 1000.
                var poster = new LedgerPoster(db, type, voucher.Id, voucher.VoucherNumber, voucher.VoucherDate, year.Id);
                foreach (var part in voucher.PaymentParts)
                    poster.Debit(part.LedgerId, part.Amount, voucher.Narration ?? $"Receipt · {part.PaymentMode}");
                poster.Credit(against.Id, voucher.Amount, voucher.Narration ?? "Receipt");
                poster.AssertBalanced();
                posted = voucher.Id;
            }
            else
            {
                var voucher = new PaymentVoucher
                {
                    CloudDocumentSyncId = command.VoucherSyncId,
                    VoucherNumber = command.VoucherNumber,
                    VoucherDate = date,
                    FinancialYearId = year.Id,
                    AgainstLedgerId = against.Id,
                    PartyId = party?.Id,
                    BankCashLedgerId = accountRows[command.PaymentParts[0].LedgerSyncId].Id,
                    Amount = command.Amount!.Value,
                    PaymentMode = (PaymentMode)command.PaymentMode,
                    RefNumber = command.RefNumber,
                    Narration = command.Narration,
                    Status = InvoiceStatus.Active,
                    CreatedAt = _clock.Now,
                    CreatedBy = "Cloud sync"
                };
                foreach (var part in command.PaymentParts)
                {
                    voucher.PaymentParts.Add(new AccountPaymentPart
                    {
                        LedgerId = accountRows[part.LedgerSyncId].Id,
                        PaymentMode = (PaymentMode)part.PaymentMode,
                        Amount = part.Amount!.Value
                    });
                }
                db.PaymentVouchers.Add(voucher);
                db.SaveChanges();
                // Payments allocate against the purchase bills found above.
                var allocated = _settlements.AllocatePaymentExplicit(db, voucher, allocations);
                if (!allocated.Success)
                    return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.BatchInsufficient, allocated.Error);
                // Payment posting is the receipt's reversed: the total debits the against ledger
                // and each part credits its cash or bank ledger.
                var poster = new LedgerPoster(db, type, voucher.Id, voucher.VoucherNumber, voucher.VoucherDate, year.Id);
                poster.Debit(against.Id, voucher.Amount, voucher.Narration ?? "Payment");
                foreach (var part in voucher.PaymentParts)
                    poster.Credit(part.LedgerId, part.Amount, voucher.Narration ?? $"Payment · {part.PaymentMode}");
                poster.AssertBalanced();
                posted = voucher.Id;
            }
            // Marks the lease number as accepted only for uploads; replicated vouchers have no
            // lease here.
            if (series is not null)
                OfflineDocumentSeriesService.RecordAccepted(
                    db.OfflineDocumentSeries.First(x => x.Id == series.Id),
                    seriesNumber);
            db.SaveChanges();
            return new CloudSettlementReplayOutcome(
                CloudPostingRefusal.None,
                null,
                posted);
        }
        catch (DbUpdateException)
        {
            // As for journals, a store failure becomes a NotStored refusal that says the voucher
            // will be offered again.
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.NotStored,
                "This voucher could not be stored as sent; it will be offered again.");
        }
    }

    public VoucherService(
        IDbContextFactory<BillingDbContext> factory,
        NumberSeriesService numbers,
        IExecutionContext session,
        SettlementService settlements,
        AuditService audit,
        ICloudSettlementPosting? cloud = null,
        IBusinessClock? clock = null)
    {
        _factory = factory;
        _numbers = numbers;
        _session = session;
        _settlements = settlements;
        _audit = audit;
        // Without a cloud posting service the standalone one is used, and each create and cancel
        // method asks it whether cloud mode is active.
        _cloud = cloud ?? new StandaloneSettlementPosting();
        // Without a clock the system business clock is used.
        _clock = clock ?? new SystemBusinessClock();
    }

    // ---- ACCOUNTS, auto-picked by mode · खाते, माध्यम से चुनें ----

    /// <summary>The active cash and bank accounts a payment can be recorded to, the mode's usual account first.</summary>
    public List<Ledger> PaymentAccounts(PaymentMode mode)
    {
        // Uses a short-lived context of its own; the returned ledgers carry their group so callers
        // can test Cash-in-Hand membership.
        using var db = _factory.CreateDbContext();
        var all = db.Ledgers.Include(l => l.LedgerGroup)
            .Where(l => l.IsBankCash && l.IsActive)
            .OrderBy(l => l.Name)
            .ToList();
        // Cheque and NEFT get only bank accounts, still in name order, and nothing is moved to the
        // front.
        if (IsBankMode(mode)) return all.Where(IsBankAccount).ToList();
        // Each of these modes has one preferred account, matched by exact name; other modes keep
        // the alphabetical list unchanged.
        var preferred = mode switch
        {
            PaymentMode.Upi => "UPI Collection · यूपीआई",
            PaymentMode.Card => "Card Collection · कार्ड",
            PaymentMode.Cash => "Cash",
            _ => null
        };
        if (preferred is null) return all;
        // Moves the preferred account to the front only when it is found and not already first.
        // For example, with Bank, Cash and Petty in name order and mode Cash, the result is Cash,
        // Bank, Petty; if Cash is missing, the order stays as it is.
        var index = all.FindIndex(l => l.Name == preferred);
        if (index > 0)
        {
            var selected = all[index];
            all.RemoveAt(index);
            all.Insert(0, selected);
        }
        return all;
    }

    /// <summary>
    /// Only Cheque and NEFT count as bank modes; UPI, card and cash pick from the full list.
    /// </summary>
    public static bool IsBankMode(PaymentMode mode) => mode is PaymentMode.Cheque or PaymentMode.Bank;

    /// <summary>
    /// Keeps the current account when it is a bank account, otherwise picks the only bank account
    /// there is. For example, if the current account is Cash and the list holds one bank ledger
    /// with id 5, the result is 5. With two bank ledgers, or none, the result is 0, meaning no
    /// choice.
    /// </summary>
    public static int BankAccountFor(IReadOnlyList<Ledger> accounts, int currentId)
    {
        var current = accounts.FirstOrDefault(x => x.Id == currentId);
        if (current is not null && IsBankAccount(current))
            return currentId;
        var banks = accounts.Where(IsBankAccount).ToList();
        return banks.Count == 1 ? banks[0].Id : 0;
    }

    /// <summary>
    /// A ledger counts as cash by its exact name or by belonging to the Cash-in-Hand group.
    /// </summary>
    public static bool IsCashAccount(Ledger ledger) =>
        ledger.Name == "Cash" || ledger.LedgerGroup?.Name == "Cash-in-Hand";

    /// <summary>
    /// Derives the mode from the chosen account and keeps the current mode when no account is
    /// given. Cash ledgers give Cash, and the two collection ledgers give UPI or Card. Any other
    /// account is treated as a bank, giving Cheque if that was current and NEFT otherwise; for
    /// example, a bank ledger chosen while the mode is UPI gives NEFT.
    /// </summary>
    public static PaymentMode ModeForAccount(Ledger? ledger, PaymentMode current) => ledger is null
        ? current
        : IsCashAccount(ledger)
            ? PaymentMode.Cash
            : ledger.Name == "UPI Collection · यूपीआई"
                ? PaymentMode.Upi
                : ledger.Name == "Card Collection · कार्ड"
                    ? PaymentMode.Card
                    : current == PaymentMode.Cheque ? PaymentMode.Cheque : PaymentMode.Bank;

    /// <summary>
    /// A bank account is anything that is neither one of the three named cash or collection ledgers
    /// nor in the Cash-in-Hand group.
    /// </summary>
    public static bool IsBankAccount(Ledger ledger)
        => ledger.Name is not ("Cash" or "UPI Collection · यूपीआई" or "Card Collection · कार्ड") &&
           ledger.LedgerGroup?.Name != "Cash-in-Hand";

    /// <summary>
    /// Null when no active cash or bank account exists for the mode.
    /// </summary>
    public int? DefaultPaymentAccountId(PaymentMode mode) => PaymentAccounts(mode).FirstOrDefault()?.Id;

    // ---- LIST · सूची ----

    public List<VoucherRow> SearchReceipts(DateTime from, DateTime to, string? text, int take = 2000)
    {
        using var db = _factory.CreateDbContext();
        // All ledger names are loaded once so that each row's accounts are captioned in memory,
        // with "?" for an id that is not found.
        var names = db.Ledgers.ToDictionary(l => l.Id, l => l.Name);
        // Sorting by id and the limit run in the query; the caption and name lookups run on the
        // fetched rows.
        return ReceiptQuery(db, from, to, text).Include(v => v.PaymentParts)
            .OrderByDescending(v => v.Id).Take(take).ToList()
            .Select(v => new VoucherRow(v.Id, v.VoucherNumber, v.VoucherDate,
                AccountCaption(v.PaymentParts, names, v.BankCashLedgerId),
                names.GetValueOrDefault(v.AgainstLedgerId, "?"),
                v.Amount, v.Narration, v.Status.ToString(), "Receipt"))
            .ToList();
    }

    public List<VoucherRow> SearchPayments(DateTime from, DateTime to, string? text, int take = 2000)
    {
        using var db = _factory.CreateDbContext();
        var names = db.Ledgers.ToDictionary(l => l.Id, l => l.Name);
        return PaymentQuery(db, from, to, text).Include(v => v.PaymentParts)
            .OrderByDescending(v => v.Id).Take(take).ToList()
            .Select(v => new VoucherRow(v.Id, v.VoucherNumber, v.VoucherDate,
                AccountCaption(v.PaymentParts, names, v.BankCashLedgerId),
                names.GetValueOrDefault(v.AgainstLedgerId, "?"),
                v.Amount, v.Narration, v.Status.ToString(), "Payment"))
            .ToList();
    }

    public List<VoucherRow> SearchJournals(DateTime from, DateTime to, string? text, int take = 2000)
    {
        using var db = _factory.CreateDbContext();
        // A journal row shows its line count as the account and the sum of its debits as the
        // amount, with no against account.
        return JournalQuery(db, from, to, text).Include(v => v.Lines)
            .OrderByDescending(v => v.Id).Take(take).ToList()
            .Select(v => new VoucherRow(v.Id, v.VoucherNumber, v.VoucherDate,
                $"{v.Lines.Count} line(s)", "", v.Lines.Sum(l => l.DebitAmount),
                v.Narration, v.Status.ToString(), "Journal"))
            .ToList();
    }

    /// <summary>All three types together, newest first — for a combined view.
    /// तीनों एक साथ, नवीनतम पहले।</summary>
    public List<VoucherRow> SearchAll(DateTime from, DateTime to, string? text, int take = 2000)
        => SearchReceipts(from, to, text, take)
            .Concat(SearchPayments(from, to, text, take))
            .Concat(SearchJournals(from, to, text, take))
            .OrderByDescending(v => v.Date).ThenByDescending(v => v.Id)
            .Take(take).ToList();

    /// <summary>
    /// Counts include cancelled vouchers, while the amount adds only active ones, and a journal's
    /// amount is the sum of its line debits. The kind must be "All", "Receipt", "Payment" or
    /// "Journal". For example, "Receipt" leaves payments and journals out as zero, and any other
    /// text gives all zeros.
    /// </summary>
    public VoucherSearchSummary Summary(DateTime from, DateTime to, string? text, string kind)
    {
        using var db = _factory.CreateDbContext();
        var receipts = kind is "All" or "Receipt" ? ReceiptQuery(db, from, to, text) : null;
        var payments = kind is "All" or "Payment" ? PaymentQuery(db, from, to, text) : null;
        var journals = kind is "All" or "Journal" ? JournalQuery(db, from, to, text) : null;
        var receiptCount = receipts?.Count() ?? 0;
        var paymentCount = payments?.Count() ?? 0;
        var journalCount = journals?.Count() ?? 0;
        // Each amount list is fetched and then summed in memory; a kind that was left out adds 0.
        var amount = (receipts?.Where(x => x.Status == InvoiceStatus.Active).Select(x => x.Amount).ToList().Sum() ?? 0m) +
                     (payments?.Where(x => x.Status == InvoiceStatus.Active).Select(x => x.Amount).ToList().Sum() ?? 0m) +
                     (journals?.Where(x => x.Status == InvoiceStatus.Active)
                        .SelectMany(x => x.Lines).Select(x => x.DebitAmount).ToList().Sum() ?? 0m);
        return new(receiptCount + paymentCount + journalCount, receiptCount, paymentCount, journalCount, amount);
    }

    /// <summary>
    /// Filters on voucher date between the two days inclusive, comparing with the date parts of
    /// from and to.
    /// </summary>
    private static IQueryable<ReceiptVoucher> ReceiptQuery(BillingDbContext db, DateTime from, DateTime to, string? text)
    {
        var query = db.ReceiptVouchers.Where(v => v.VoucherDate >= from.Date && v.VoucherDate <= to.Date);
        // Blank or whitespace-only text applies no search filter.
        if (string.IsNullOrWhiteSpace(text)) return query;
        var t = text.Trim();
        // A subquery of ledgers whose names contain the text, composed into the filter below
        // rather than run on its own.
        var ledgerIds = db.Ledgers.Where(l => l.Name.Contains(t)).Select(l => l.Id);
        // A receipt matches on its number, narration or reference, or when its headline account,
        // any payment part or its against ledger has a matching name.
        return query.Where(v => v.VoucherNumber.Contains(t) ||
            (v.Narration != null && v.Narration.Contains(t)) ||
            (v.RefNumber != null && v.RefNumber.Contains(t)) ||
            ledgerIds.Contains(v.BankCashLedgerId) ||
            v.PaymentParts.Any(p => ledgerIds.Contains(p.LedgerId)) ||
            ledgerIds.Contains(v.AgainstLedgerId));
    }

    /// <summary>
    /// Payments are filtered in the same way and on the same fields as receipts.
    /// </summary>
    private static IQueryable<PaymentVoucher> PaymentQuery(BillingDbContext db, DateTime from, DateTime to, string? text)
    {
        var query = db.PaymentVouchers.Where(v => v.VoucherDate >= from.Date && v.VoucherDate <= to.Date);
        if (string.IsNullOrWhiteSpace(text)) return query;
        var t = text.Trim();
        var ledgerIds = db.Ledgers.Where(l => l.Name.Contains(t)).Select(l => l.Id);
        return query.Where(v => v.VoucherNumber.Contains(t) ||
            (v.Narration != null && v.Narration.Contains(t)) ||
            (v.RefNumber != null && v.RefNumber.Contains(t)) ||
            ledgerIds.Contains(v.BankCashLedgerId) ||
            v.PaymentParts.Any(p => ledgerIds.Contains(p.LedgerId)) ||
            ledgerIds.Contains(v.AgainstLedgerId));
    }

    private static IQueryable<JournalVoucher> JournalQuery(BillingDbContext db, DateTime from, DateTime to, string? text)
    {
        var query = db.JournalVouchers.Where(v => v.VoucherDate >= from.Date && v.VoucherDate <= to.Date);
        if (string.IsNullOrWhiteSpace(text)) return query;
        var t = text.Trim();
        var ledgerIds = db.Ledgers.Where(l => l.Name.Contains(t)).Select(l => l.Id);
        // Journals match on their number or narration, or on any line whose ledger name or own
        // narration contains the text.
        return query.Where(v => v.VoucherNumber.Contains(t) ||
            (v.Narration != null && v.Narration.Contains(t)) ||
            v.Lines.Any(l => ledgerIds.Contains(l.LedgerId) || (l.Narration != null && l.Narration.Contains(t))));
    }

    // ---- CANCEL · रद्द ----

    private string? CancelGuard(BillingDbContext db, InvoiceStatus status, DateTime date, int fyId)
    {
        // Refuses, in order, an already cancelled voucher, a date on or before the books' lock
        // date, and a year that is missing or locked. A null result allows the cancellation. For
        // example, with books locked up to some day, a voucher dated that same day is refused.
        if (status == InvoiceStatus.Cancelled) return "Already cancelled.\nपहले ही रद्द है।";
        if (_session.CurrentCompany?.BooksLockedUpto is { } lockd && date.Date <= lockd.Date)
            return $"Books are locked till {lockd:dd-MM-yyyy} — this entry cannot be cancelled now.\nबही लॉक है।";
        var fy = db.FinancialYears.Find(fyId);
        if (fy is null || fy.IsLocked) return "This entry belongs to a closed year.\nयह बंद साल की एंट्री है।";
        return null;
    }

    /// <summary>Adds a mirror entry for every ledger row the voucher posted, debit and credit swapped,
    /// dated on the reversal date.
    /// हर मूल प्रविष्टि डेबिट-क्रेडिट बदलकर रद्द करने की तारीख पर दर्ज होती है।</summary>
    private static void ReverseLedger(
        BillingDbContext db,
        VoucherType type,
        int id,
        string number,
        int fyId,
        DateTime reversalDate)
    {
        // Materialised with ToList before new rows are added, so the mirrors are not enumerated
        // while they are being created. The callers refuse an already cancelled voucher first,
        // because a second call would also mirror the earlier mirrors.
        foreach (var original in db.LedgerTransactions.Where(t => t.VoucherType == type && t.VoucherId == id).ToList())
        {
            // The mirror keeps the voucher's type, id and number, so it is found with the original
            // rows, and the original's debit and credit amounts are swapped.
            db.LedgerTransactions.Add(new LedgerTransaction
            {
                LedgerId = original.LedgerId,
                VoucherType = type,
                VoucherId = id,
                VoucherNumber = number,
                TransactionDate = reversalDate.Date,
                DebitAmount = original.CreditAmount,
                CreditAmount = original.DebitAmount,
                Narration = "Cancellation of " + number,
                FinancialYearId = fyId,
                CreatedAt = DateTime.Now
            });
        }
    }

    /// <summary>
    /// Runs, in order: find the receipt, lock its party, guard, check cloud mode, mirror the
    /// ledger, remove its settlements, mark it cancelled, queue the cloud cancellation, save,
    /// commit and only then log to audit. Early returns happen before the commit, and disposing the
    /// uncommitted transaction discards the work.
    /// </summary>
    public Result CancelReceipt(int id, string? reason = null)
    {
        using var db = _factory.CreateDbContext();
        using var tx = db.Database.BeginTransaction();
        try
        {
            var v = db.ReceiptVouchers.Find(id);
            if (v is null) return Result.Fail("Receipt not found.");
            // The party lock is taken before the guard reads the status, so the checks and the
            // changes happen under the same lock.
            _settlements.LockPartyByLedgerForSettlement(db, v.AgainstLedgerId);
            var why = CancelGuard(db, v.Status, v.VoucherDate, v.FinancialYearId);
            if (why is not null) return Result.Fail(why);
            var cloudMode = _cloud.IsActive(db);
            var cloudSyncId = v.CloudDocumentSyncId;
            // In cloud mode a receipt without a cloud sync id has nothing for the cloud to
            // identify, so it is refused.
            if (cloudMode && cloudSyncId is null)
                return Result.Fail("This receipt predates cloud synchronization and cannot be cancelled in cloud mode.");
            // The reversal is dated on today's business date, not on the receipt's own date.
            ReverseLedger(db, VoucherType.Receipt, v.Id, v.VoucherNumber, v.FinancialYearId, _clock.Today);
            db.InvoiceSettlements.RemoveRange(
                db.InvoiceSettlements.Where(s => s.SettledByType == VoucherType.Receipt && s.SettledById == v.Id));
            v.Status = InvoiceStatus.Cancelled;
            v.ModifiedAt = DateTime.Now; v.ModifiedBy = _session.CurrentUser?.Username;
            if (cloudMode)
            {
                // Queued inside the same transaction, so the local cancellation and its cloud
                // message are both kept or both discarded.
                var enqueued = _cloud.EnqueueCancellation(
                    db,
                    cloudSyncId!.Value,
                    v.VoucherNumber,
                    VoucherType.Receipt,
                    DateOnly.FromDateTime(_clock.Today),
                    reason);
                if (!enqueued.Success)
                {
                    tx.Rollback();
                    return Result.Fail(enqueued.Error!);
                }
            }
            db.SaveChanges(); tx.Commit();
            // The audit entry is written only after a successful commit, with the amount to two
            // decimals and any reason appended.
            _audit.Log("Cancel", "Receipt", v.VoucherNumber, $"₹{v.Amount:N2}" + (reason is null ? "" : " · " + reason));
            return Result.Ok();
        }
        catch (Exception ex) { tx.Rollback(); return Result.Fail("Cancel failed: " + ex.Message); }
    }

    /// <summary>
    /// Payment cancellation follows exactly the receipt's sequence, with the payment's own
    /// settlements removed.
    /// </summary>
    public Result CancelPayment(int id, string? reason = null)
    {
        using var db = _factory.CreateDbContext();
        using var tx = db.Database.BeginTransaction();
        try
        {
            var v = db.PaymentVouchers.Find(id);
            if (v is null) return Result.Fail("Payment not found.");
            _settlements.LockPartyByLedgerForSettlement(db, v.AgainstLedgerId);
            var why = CancelGuard(db, v.Status, v.VoucherDate, v.FinancialYearId);
            if (why is not null) return Result.Fail(why);
            var cloudMode = _cloud.IsActive(db);
            var cloudSyncId = v.CloudDocumentSyncId;
            if (cloudMode && cloudSyncId is null)
                return Result.Fail("This payment predates cloud synchronization and cannot be cancelled in cloud mode.");
            ReverseLedger(db, VoucherType.Payment, v.Id, v.VoucherNumber, v.FinancialYearId, _clock.Today);
            db.InvoiceSettlements.RemoveRange(
                db.InvoiceSettlements.Where(s => s.SettledByType == VoucherType.Payment && s.SettledById == v.Id));
            v.Status = InvoiceStatus.Cancelled;
            v.ModifiedAt = DateTime.Now; v.ModifiedBy = _session.CurrentUser?.Username;
            if (cloudMode)
            {
                var enqueued = _cloud.EnqueueCancellation(
                    db,
                    cloudSyncId!.Value,
                    v.VoucherNumber,
                    VoucherType.Payment,
                    DateOnly.FromDateTime(_clock.Today),
                    reason);
                if (!enqueued.Success)
                {
                    tx.Rollback();
                    return Result.Fail(enqueued.Error!);
                }
            }
            db.SaveChanges(); tx.Commit();
            _audit.Log("Cancel", "Payment", v.VoucherNumber, $"₹{v.Amount:N2}" + (reason is null ? "" : " · " + reason));
            return Result.Ok();
        }
        catch (Exception ex) { tx.Rollback(); return Result.Fail("Cancel failed: " + ex.Message); }
    }

    public Result CancelJournal(int id, string? reason = null)
    {
        using var db = _factory.CreateDbContext();
        using var tx = db.Database.BeginTransaction();
        try
        {
            var v = db.JournalVouchers.Find(id);
            if (v is null) return Result.Fail("Journal not found.");
            // A journal linked to a GST credit reversal is refused here; the message points to the
            // GST reversal register instead.
            if (db.ItcReversals.Any(x => x.JournalVoucherId == id))
                return Result.Fail("Correct this GST credit reversal from the GST reversal register; do not cancel its journal here.");
            var why = CancelGuard(db, v.Status, v.VoucherDate, v.FinancialYearId);
            if (why is not null) return Result.Fail(why);
            var cloudMode = _cloud.IsActive(db);
            var cloudSyncId = v.CloudDocumentSyncId;
            if (cloudMode && cloudSyncId is null)
                return Result.Fail("This journal predates cloud synchronization and cannot be cancelled in cloud mode.");
            // Journals settle no bills, so there is no party lock and no settlement removal, only
            // the mirror rows and the status change.
            ReverseLedger(db, VoucherType.Journal, v.Id, v.VoucherNumber, v.FinancialYearId, _clock.Today);
            v.Status = InvoiceStatus.Cancelled;
            v.ModifiedAt = DateTime.Now; v.ModifiedBy = _session.CurrentUser?.Username;
            if (cloudMode)
            {
                var enqueued = _cloud.EnqueueCancellation(
                    db,
                    cloudSyncId!.Value,
                    v.VoucherNumber,
                    VoucherType.Journal,
                    DateOnly.FromDateTime(_clock.Today),
                    reason);
                if (!enqueued.Success)
                {
                    tx.Rollback();
                    return Result.Fail(enqueued.Error!);
                }
            }
            db.SaveChanges(); tx.Commit();
            // The audit detail is only the reason, which may be null.
            _audit.Log("Cancel", "Journal", v.VoucherNumber, reason);
            return Result.Ok();
        }
        catch (Exception ex) { tx.Rollback(); return Result.Fail("Cancel failed: " + ex.Message); }
    }

    /// <summary>Current balance of a cash ledger and the shortfall if <paramref name="amount"/> is withdrawn.
    /// Null when the ledger is not cash-in-hand. नकदी शेष और कमी (यदि निकासी की जाए)।</summary>
    public (decimal balance, decimal shortfall)? CashShortfall(int bankCashLedgerId, decimal amount)
    {
        using var db = _factory.CreateDbContext();
        var ledger = db.Ledgers.Include(l => l.LedgerGroup).FirstOrDefault(l => l.Id == bankCashLedgerId);
        // Only ledgers in the Cash-in-Hand group are checked; a ledger named Cash that sits in
        // another group gives null.
        if (ledger is null || ledger.LedgerGroup?.Name != "Cash-in-Hand") return null;
        // A debit opening balance counts as positive and a credit one as negative.
        var opening = ledger.OpeningBalanceType == BalanceType.Debit ? ledger.OpeningBalance : -ledger.OpeningBalance;
        // Adds every transaction of the ledger, whatever its year or date, reversal rows included.
        var deltas = db.LedgerTransactions.Where(t => t.LedgerId == ledger.Id)
            .Select(t => new { t.DebitAmount, t.CreditAmount }).ToList();
        var balance = opening + deltas.Sum(t => t.DebitAmount - t.CreditAmount);
        // For example, an opening debit of 1000 with a net movement of +200 gives 1200;
        // withdrawing 1500 leaves -300, below the -0.001 tolerance, so (1200, 300) is returned.
        // Withdrawing 1200 leaves 0, so the result is null.
        return balance - amount < -0.001m ? (balance, amount - balance) : null;
    }

    /// <summary>Post a payment voucher and, if <paramref name="againstInvoiceId"/> is given, settle it.
    /// भुगतान दर्ज और बिल से भुनान। <paramref name="allocations"/> = बंटवारा।</summary>
    public Result<PaymentVoucher> CreatePayment(PaymentVoucher v, int? againstInvoiceId = null,
        IReadOnlyList<BillAllocation>? allocations = null,
        IReadOnlyList<AccountPaymentPartInput>? paymentParts = null)
    {
        // The amount is validated before any year or context work, and zero is not allowed.
        var moneyFault = NumericRules.ValidateMoney(v.Amount, "Amount", allowZero: false);
        if (moneyFault is not null) return Result<PaymentVoucher>.Fail(moneyFault);
        // The posting year is chosen from the voucher date; a refusal or a missing year stops the
        // payment before any context is opened.
        var chosen = PostingYear.For(_factory, _session, v.VoucherDate);
        if (chosen.Refusal is not null)
            return Result<PaymentVoucher>.Fail(chosen.Refusal);
        var fy = chosen.Year;
        if (fy is null) return Result<PaymentVoucher>.Fail("No active financial year.");
        // The date must fall in the chosen year and after the company's books lock date.
        var dateCheck = FyGuard.Check(fy, v.VoucherDate, _session.CurrentCompany?.BooksLockedUpto);
        if (!dateCheck.Success) return Result<PaymentVoucher>.Fail(dateCheck.Error!);
        using var db = _factory.CreateDbContext();
        using var tx = db.Database.BeginTransaction();
        try
        {
            // Records the party owning the against ledger, or null when the ledger is not a
            // party's, while taking the settlement lock.
            v.PartyId = _settlements.LockPartyByLedgerForSettlement(db, v.AgainstLedgerId);
            // With no parts given, the voucher's own account and mode are used, where 0 means no
            // account, which the resolver refuses. A failure here returns before the commit,
            // so the transaction is discarded.
            var resolved = AccountPaymentResolver.Resolve(
                db,
                paymentParts,
                v.BankCashLedgerId != 0 ? v.BankCashLedgerId : null,
                v.PaymentMode,
                v.Amount);
            if (!resolved.Success)
                return Result<PaymentVoucher>.Fail(resolved.Error!);
            var accountParts = resolved.Value!;
            // The first resolved part becomes the headline account, and the voucher's mode is
            // summarised from all the parts.
            v.BankCashLedgerId = accountParts[0].LedgerId;
            v.PaymentMode = AccountPaymentResolver.SummaryMode(accountParts, v.PaymentMode);
            foreach (var part in accountParts)
                v.PaymentParts.Add(new AccountPaymentPart
                {
                    LedgerId = part.LedgerId,
                    PaymentMode = part.PaymentMode,
                    Amount = part.Amount
                });
            v.FinancialYearId = fy.Id;
            v.CreatedAt = DateTime.Now; v.CreatedBy = _session.CurrentUser?.Username;
            CloudSettlementNumberReservation? reservation = null;
            // In cloud mode the number and permanent sync id come from a cloud reservation;
            // otherwise the local series with prefix PMT numbers it.
            if (_cloud.IsActive(db))
            {
                var numbered = _cloud.NextNumber(db, fy, VoucherType.Payment);
                if (!numbered.Success) return Result<PaymentVoucher>.Fail(numbered.Error!);
                reservation = numbered.Value!;
                v.VoucherNumber = reservation.Number;
                v.CloudDocumentSyncId = reservation.VoucherSyncId;
            }
            else
            {
                v.VoucherNumber = _numbers.Next(db, fy.Id, VoucherType.Payment, "PMT");
            }
            db.PaymentVouchers.Add(v);
            // Saved so the voucher has an id before settlements and ledger rows refer to it.
            db.SaveChanges();

            // An allocation list, even an empty one, takes precedence. Otherwise a single bill is
            // settled for the whole amount. Without either, the payment is allocated to open bills
            // in first-in, first-out order.
            if (allocations is not null)
            {
                var explicitSettlement = _settlements.AllocatePaymentExplicit(db, v, allocations);
                if (!explicitSettlement.Success)
                { tx.Rollback(); return Result<PaymentVoucher>.Fail(explicitSettlement.Error!); }
            }
            else if (againstInvoiceId is int billId)
            {
                var settled = _settlements.AllocatePaymentExplicit(db, v,
                    [new BillAllocation(billId, v.Amount)]);
                if (!settled.Success)
                { tx.Rollback(); return Result<PaymentVoucher>.Fail(settled.Error!); }
            }
            else _settlements.AllocatePaymentFifo(db, v);

            // The against ledger is debited with the total and each cash or bank part is credited
            // with its own amount.
            var poster = new LedgerPoster(db, VoucherType.Payment, v.Id, v.VoucherNumber, v.VoucherDate, fy.Id);
            poster.Debit(v.AgainstLedgerId, v.Amount, v.Narration ?? "Payment");
            foreach (var part in accountParts)
                poster.Credit(part.LedgerId, part.Amount, v.Narration ?? $"Payment · {part.PaymentMode}");
            poster.AssertBalanced();
            // Queued only when a reservation was taken, inside the same transaction as the
            // payment.
            if (reservation is not null)
            {
                var enqueued = _cloud.EnqueuePayment(db, v, fy, reservation);
                if (!enqueued.Success)
                {
                    tx.Rollback();
                    return Result<PaymentVoucher>.Fail(enqueued.Error!);
                }
            }
            db.SaveChanges();
            tx.Commit();
            _audit.Log("Post", "Payment", v.VoucherNumber, $"₹{v.Amount:N2}");
            return Result<PaymentVoucher>.Ok(v);
        }
        catch (Exception ex) { tx.Rollback(); return Result<PaymentVoucher>.Fail(ex.Message); }
    }

    /// <summary>Post a receipt voucher and, if <paramref name="againstInvoiceId"/> is given, settle it.
    /// भुनान दर्ज करे और दिए गए बिल से समायोजित करे।</summary>
    public Result<ReceiptVoucher> CreateReceipt(ReceiptVoucher v, int? againstInvoiceId = null,
        IReadOnlyList<BillAllocation>? allocations = null,
        IReadOnlyList<AccountPaymentPartInput>? paymentParts = null)
    {
        // Receipts follow the payment sequence: validate, choose the year, lock the party, resolve
        // the accounts, number, save, settle, post, queue, commit and log.
        var moneyFault = NumericRules.ValidateMoney(v.Amount, "Amount", allowZero: false);
        if (moneyFault is not null) return Result<ReceiptVoucher>.Fail(moneyFault);
        var chosen = PostingYear.For(_factory, _session, v.VoucherDate);
        if (chosen.Refusal is not null)
            return Result<ReceiptVoucher>.Fail(chosen.Refusal);
        var fy = chosen.Year;
        if (fy is null) return Result<ReceiptVoucher>.Fail("No active financial year.");
        var dateCheck = FyGuard.Check(fy, v.VoucherDate, _session.CurrentCompany?.BooksLockedUpto);
        if (!dateCheck.Success) return Result<ReceiptVoucher>.Fail(dateCheck.Error!);
        using var db = _factory.CreateDbContext();
        using var tx = db.Database.BeginTransaction();
        try
        {
            v.PartyId = _settlements.LockPartyByLedgerForSettlement(db, v.AgainstLedgerId);
            var resolved = AccountPaymentResolver.Resolve(
                db,
                paymentParts,
                v.BankCashLedgerId != 0 ? v.BankCashLedgerId : null,
                v.PaymentMode,
                v.Amount);
            if (!resolved.Success)
                return Result<ReceiptVoucher>.Fail(resolved.Error!);
            var accountParts = resolved.Value!;
            v.BankCashLedgerId = accountParts[0].LedgerId;
            v.PaymentMode = AccountPaymentResolver.SummaryMode(accountParts, v.PaymentMode);
            foreach (var part in accountParts)
                v.PaymentParts.Add(new AccountPaymentPart
                {
                    LedgerId = part.LedgerId,
                    PaymentMode = part.PaymentMode,
                    Amount = part.Amount
                });
            v.FinancialYearId = fy.Id;
            v.CreatedAt = DateTime.Now; v.CreatedBy = _session.CurrentUser?.Username;
            CloudSettlementNumberReservation? reservation = null;
            if (_cloud.IsActive(db))
            {
                var numbered = _cloud.NextNumber(db, fy, VoucherType.Receipt);
                if (!numbered.Success) return Result<ReceiptVoucher>.Fail(numbered.Error!);
                reservation = numbered.Value!;
                v.VoucherNumber = reservation.Number;
                v.CloudDocumentSyncId = reservation.VoucherSyncId;
            }
            else
            {
                // Local receipt numbers use the RCP prefix of the receipt series.
                v.VoucherNumber = _numbers.Next(db, fy.Id, VoucherType.Receipt, "RCP");
            }
            db.ReceiptVouchers.Add(v);
            db.SaveChanges();

            if (allocations is not null)
            {
                var explicitSettlement = _settlements.AllocateReceiptExplicit(db, v, allocations);
                if (!explicitSettlement.Success)
                { tx.Rollback(); return Result<ReceiptVoucher>.Fail(explicitSettlement.Error!); }
            }
            else if (againstInvoiceId is int billId)
            {
                var settled = _settlements.AllocateReceiptExplicit(db, v,
                    [new BillAllocation(billId, v.Amount)]);
                if (!settled.Success)
                { tx.Rollback(); return Result<ReceiptVoucher>.Fail(settled.Error!); }
            }
            else _settlements.AllocateReceiptFifo(db, v);

            // The receipt's sides are the payment's reversed: each part is debited and the against
            // ledger is credited with the total.
            var poster = new LedgerPoster(db, VoucherType.Receipt, v.Id, v.VoucherNumber, v.VoucherDate, fy.Id);
            foreach (var part in accountParts)
                poster.Debit(part.LedgerId, part.Amount, v.Narration ?? $"Receipt · {part.PaymentMode}");
            poster.Credit(v.AgainstLedgerId, v.Amount, v.Narration ?? "Receipt");
            poster.AssertBalanced();
            if (reservation is not null)
            {
                var enqueued = _cloud.EnqueueReceipt(db, v, fy, reservation);
                if (!enqueued.Success)
                {
                    tx.Rollback();
                    return Result<ReceiptVoucher>.Fail(enqueued.Error!);
                }
            }
            db.SaveChanges();
            tx.Commit();
            _audit.Log("Post", "Receipt", v.VoucherNumber, $"₹{v.Amount:N2}");
            return Result<ReceiptVoucher>.Ok(v);
        }
        catch (Exception ex) { tx.Rollback(); return Result<ReceiptVoucher>.Fail(ex.Message); }
    }

    private static string AccountCaption(
        ICollection<AccountPaymentPart> parts,
        IReadOnlyDictionary<int, string> names,
        int fallbackLedgerId)
    {
        // One part or none shows the headline ledger's name. Several parts, ordered by id, show
        // each ledger with its amount, for example "Cash ₹400.00 + Bank ₹600.00".
        if (parts.Count <= 1)
            return names.GetValueOrDefault(fallbackLedgerId, "?");
        return string.Join(" + ", parts.OrderBy(x => x.Id)
            .Select(x => $"{names.GetValueOrDefault(x.LedgerId, "?")} ₹{x.Amount:N2}"));
    }

    // ---- JOURNAL · जर्नल ----

    /// <summary>Every line must have either Dr or Cr, never both, and the totals must
    /// agree — so a journal can never post unbalanced.
    /// हर पंक्ति में डेबिट या क्रेडिट दोनों में से एक हो (दोनों नहीं!) और जोड़ बराबर हो — जर्नल असंतुलित पोस्ट नहीं होता।</summary>
    public Result<JournalVoucher> CreateJournal(JournalVoucher v)
    {
        // Amount checks come first: no negative value and no more than two decimal places on
        // either side of any line.
        if (v.Lines.Any(l => l.DebitAmount < 0 || l.CreditAmount < 0 ||
            NumericRules.HasMoreThan(l.DebitAmount, 2) || NumericRules.HasMoreThan(l.CreditAmount, 2)))
            return Result<JournalVoucher>.Fail(
                "Journal amounts cannot be negative and can have at most 2 decimal places.\nजर्नल की रकम सही भरें।");
        // A line with both sides set, or with neither, is refused.
        if (v.Lines.Any(l => l.DebitAmount > 0 && l.CreditAmount > 0) ||
            v.Lines.Any(l => l.DebitAmount == 0 && l.CreditAmount == 0))
            return Result<JournalVoucher>.Fail(
                "Each journal line must contain either Debit or Credit, not both.\nहर पंक्ति में केवल डेबिट या क्रेडिट भरें।");
        var dr = v.Lines.Sum(l => l.DebitAmount);
        var cr = v.Lines.Sum(l => l.CreditAmount);
        // The line count is checked after the sums, and an empty journal is refused here as having
        // fewer than two lines.
        if (v.Lines.Count < 2) return Result<JournalVoucher>.Fail("A journal needs at least two lines.");
        // Totals are compared after money rounding. For example, Dr 500 against Cr 300 and Cr 200
        // balances, while Dr 500 against Cr 450 is refused with both totals in the message.
        if (Rounding.Money(dr) != Rounding.Money(cr))
            return Result<JournalVoucher>.Fail($"Journal not balanced: Dr {dr:0.00} vs Cr {cr:0.00}.");
        var chosen = PostingYear.For(_factory, _session, v.VoucherDate);
        if (chosen.Refusal is not null)
            return Result<JournalVoucher>.Fail(chosen.Refusal);
        var fy = chosen.Year;
        if (fy is null) return Result<JournalVoucher>.Fail("No active financial year.");
        var dateCheck = FyGuard.Check(fy, v.VoucherDate, _session.CurrentCompany?.BooksLockedUpto);
        if (!dateCheck.Success) return Result<JournalVoucher>.Fail(dateCheck.Error!);
        using var db = _factory.CreateDbContext();
        using var tx = db.Database.BeginTransaction();
        try
        {
            // The year is assigned only after all line checks and the year and date guards have
            // passed.
            v.FinancialYearId = fy.Id; v.CreatedAt = DateTime.Now; v.CreatedBy = _session.CurrentUser?.Username;
            CloudSettlementNumberReservation? reservation = null;
            if (_cloud.IsActive(db))
            {
                var numbered = _cloud.NextNumber(db, fy, VoucherType.Journal);
                if (!numbered.Success) return Result<JournalVoucher>.Fail(numbered.Error!);
                reservation = numbered.Value!;
                v.VoucherNumber = reservation.Number;
                v.CloudDocumentSyncId = reservation.VoucherSyncId;
            }
            else
            {
                // Local journal numbers use the JV prefix.
                v.VoucherNumber = _numbers.Next(db, fy.Id, VoucherType.Journal, "JV");
            }
            db.JournalVouchers.Add(v);
            db.SaveChanges();
            var poster = new LedgerPoster(db, VoucherType.Journal, v.Id, v.VoucherNumber, v.VoucherDate, fy.Id);
            // Each line posts both its sides to its own ledger, with the line's narration or else
            // the voucher's.
            foreach (var l in v.Lines)
            {
                poster.Debit(l.LedgerId, l.DebitAmount, l.Narration ?? v.Narration);
                poster.Credit(l.LedgerId, l.CreditAmount, l.Narration ?? v.Narration);
            }
            poster.AssertBalanced();
            if (reservation is not null)
            {
                // The cloud journal is queued before the final save and the commit, so a queue
                // failure rolls back the whole journal.
                var enqueued = _cloud.EnqueueJournal(db, v, fy, reservation);
                if (!enqueued.Success)
                {
                    tx.Rollback();
                    return Result<JournalVoucher>.Fail(enqueued.Error!);
                }
            }
            db.SaveChanges();
            tx.Commit();
            return Result<JournalVoucher>.Ok(v);
        }
        catch (Exception ex) { tx.Rollback(); return Result<JournalVoucher>.Fail(ex.Message); }
    }

    /// <summary>Re-records the money of a cancelled receipt for the new customer's replacement invoice,
    /// inside the correction's transaction.</summary>
    internal Result<TransferredReceipt> PostTransferredReceiptInCurrentTransaction(
        BillingDbContext db,
        ReceiptVoucher cancelled,
        Party newCustomer,
        SalesInvoice replacement,
        FinancialYear fy)
    {
        // The correction's caller owns the transaction; nothing here commits or rolls back, so any
        // failure returned below is left for the caller to discard.
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException(
                "A transferred receipt must be posted inside the correction's transaction.");
        // Only a receipt already cancelled can have its money re-recorded.
        if (cancelled.Status != InvoiceStatus.Cancelled)
            return Result<TransferredReceipt>.Fail("Only a cancelled receipt can be re-recorded.");

        // The lock is taken by the new customer's party id, since the transferred receipt settles
        // that customer's replacement invoice.
        _settlements.LockPartyForSettlement(db, newCustomer.Id);
        // Keeps the cancelled receipt's date, accounts, amount, mode and reference, and points it
        // at the new customer's ledger in the year the caller gives.
        var transferred = new ReceiptVoucher
        {
            VoucherDate = cancelled.VoucherDate,
            FinancialYearId = fy.Id,
            BankCashLedgerId = cancelled.BankCashLedgerId,
            AgainstLedgerId = newCustomer.LedgerId,
            PartyId = newCustomer.Id,
            Amount = cancelled.Amount,
            PaymentMode = cancelled.PaymentMode,
            RefNumber = cancelled.RefNumber,
            Narration = $"Re-recorded from {cancelled.VoucherNumber} for {replacement.InvoiceNumber}",
            Status = InvoiceStatus.Active,
            CreatedAt = _clock.Now,
            CreatedBy = _session.CurrentUser?.Username
        };
        // Parts are copied in their original id order, so the first part, and with it the headline
        // account, stays the same.
        foreach (var part in cancelled.PaymentParts.OrderBy(p => p.Id))
            transferred.PaymentParts.Add(new AccountPaymentPart
            {
                LedgerId = part.LedgerId,
                PaymentMode = part.PaymentMode,
                Amount = part.Amount
            });
        // A cancelled receipt without parts gets a single part for its headline account, so the
        // posting below always has at least one debit.
        if (transferred.PaymentParts.Count == 0)
            transferred.PaymentParts.Add(new AccountPaymentPart
            {
                LedgerId = cancelled.BankCashLedgerId,
                PaymentMode = cancelled.PaymentMode,
                Amount = cancelled.Amount
            });
        CloudSettlementNumberReservation? reservation = null;
        if (_cloud.IsActive(db))
        {
            var numbered = _cloud.NextNumber(db, fy, VoucherType.Receipt);
            if (!numbered.Success) return Result<TransferredReceipt>.Fail(numbered.Error!);
            reservation = numbered.Value!;
            transferred.VoucherNumber = reservation.Number;
            transferred.CloudDocumentSyncId = reservation.VoucherSyncId;
        }
        else
        {
            transferred.VoucherNumber = _numbers.Next(
                db,
                fy.Id,
                VoucherType.Receipt,
                "RCP");
        }
        db.ReceiptVouchers.Add(transferred);
        db.SaveChanges();

        // The whole amount settles the replacement invoice; a failed settlement is returned to the
        // caller as is.
        var settled = _settlements.AllocateReceiptExplicit(db, transferred,
            [new BillAllocation(replacement.Id, transferred.Amount)]);
        if (!settled.Success) return Result<TransferredReceipt>.Fail(settled.Error!);

        // Posts like any receipt: each part is debited and the new customer's ledger is credited
        // with the total.
        var poster = new LedgerPoster(db, VoucherType.Receipt, transferred.Id,
            transferred.VoucherNumber, transferred.VoucherDate, fy.Id);
        foreach (var part in transferred.PaymentParts)
            poster.Debit(part.LedgerId, part.Amount, transferred.Narration);
        poster.Credit(transferred.AgainstLedgerId, transferred.Amount, transferred.Narration);
        poster.AssertBalanced();

        SettlementVoucherCommandV1? command = null;
        if (reservation is not null)
        {
            // A cloud command can be built only by the concrete cloud posting service; any other
            // active implementation refuses.
            if (_cloud is not CloudSettlementPosting concreteCloud)
                return Result<TransferredReceipt>.Fail(
                    "This installation cannot describe the receipt for the cloud.");

            var described = concreteCloud.BuildReceiptCommand(
                db,
                transferred,
                fy,
                reservation);
            if (!described.Success)
                return Result<TransferredReceipt>.Fail(described.Error!);
            command = described.Value;
        }
        // The audit entry is added through this context, unlike the Log calls elsewhere that run
        // after their own commit.
        _audit.Add(db, "Post", "Receipt", transferred.VoucherNumber,
            $"₹{transferred.Amount:N2} · re-recorded from {cancelled.VoucherNumber} for {newCustomer.Name}");
        // Returns the new receipt together with its cloud command, which is null outside cloud
        // mode; nothing is queued here.
        return Result<TransferredReceipt>.Ok(new TransferredReceipt(transferred, command));
    }
}
