/*
 * Cancels a sales return that cloud sync identifies by its sync id, inside a transaction the
 * caller has already opened. The two cancel entry points differ only in the cloudUpload flag,
 * which decides which firm check applies and which refusal is reported. Cancel validates the
 * command and finds the note, then hands it to ReverseStoredCreditNote. That method checks stock
 * and batches before changing anything, takes the goods out of stock, and calls
 * MirrorLedgerAndSettlements to post reversing ledger lines and drop bill adjustments. SaveChanges
 * runs only after the audit entry is added, and a DbUpdateException becomes a NotStored refusal.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class CreditNoteService(IDbContextFactory<BillingDbContext> factory, TaxCalculationService tax,
    NumberSeriesService numbers, IExecutionContext session, SettlementService settlements, AuditService audit,
    ICloudSalesPosting cloud, BatchService batches, IBusinessClock businessClock, SerialService serials)
{
    private readonly IDbContextFactory<BillingDbContext> _factory = factory;
    private readonly TaxCalculationService _tax = tax;
    private readonly NumberSeriesService _numbers = numbers;
    private readonly IExecutionContext _session = session;
    private readonly SettlementService _settlements = settlements;
    private readonly AuditService _audit = audit;
    private readonly ICloudSalesPosting _cloud = cloud;
    private readonly BatchService _batches = batches;
    private readonly IBusinessClock _businessClock = businessClock;
    private readonly SerialService _serials = serials;

    /// <summary>
    /// Passes cloudUpload true, so an active cloud cutover for the firm is required.
    /// </summary>
    internal CloudSalesReturnReplayOutcome CancelSalesReturnInCurrentTransaction(
        BillingDbContext db, Contracts.SalesReturnCancelV1 command) => Cancel(db, command, cloudUpload: true);
    /// <summary>
    /// Passes cloudUpload false, so an archived firm link is required instead.
    /// </summary>
    internal CloudSalesReturnReplayOutcome CancelReplicatedSalesReturnInCurrentTransaction(
        BillingDbContext db, Contracts.SalesReturnCancelV1 command) => Cancel(db, command, cloudUpload: false);

    private CloudSalesReturnReplayOutcome Cancel(BillingDbContext db,
        Contracts.SalesReturnCancelV1 command, bool cloudUpload)
    {
        // SaveChanges below never commits, so the work lasts only if the caller's transaction
        // commits.
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException("A synchronized cancellation requires a transaction.");
        // A null Reason passes because null?.Length > 200 is false, and only reasons over 200
        // characters are refused.
        if (command.NoteSyncId == Guid.Empty || command.CloudFirmId == Guid.Empty
            || command.DeviceId == Guid.Empty || command.Reason?.Length > 200)
            return CloudSalesReturnReplayOutcome.Refuse(CloudPostingRefusal.Malformed, "The Sales Return cancellation is malformed.");
        // The refusal code follows the same flag: CutoverNotActive for uploaded commands and
        // FirmNotLinked for replicated ones.
        if (cloudUpload
            ? !db.CloudCutovers.AsNoTracking().Any(x => x.State == CloudCutoverState.Active && x.CloudFirmId == command.CloudFirmId)
            : !db.CloudFirmLinks.AsNoTracking().Any(x => x.LinkState == CloudFirmLinkState.Linked && x.CloudFirmId == command.CloudFirmId))
        {
            return CloudSalesReturnReplayOutcome.Refuse(cloudUpload ? CloudPostingRefusal.CutoverNotActive : CloudPostingRefusal.FirmNotLinked,
                "These books are not active for that cloud firm.");
        }
        // Items are loaded eagerly because the reversal walks them, and the note is matched by its
        // cloud sync id, not its local id.
        var note = db.CreditNotes.Include(x => x.Items).FirstOrDefault(x => x.CloudDocumentSyncId == command.NoteSyncId);
        if (note == null)
            return CloudSalesReturnReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown, "The Sales Return has not arrived yet.");
        // Refusing an already cancelled note means a repeated command never reverses stock or
        // ledgers twice.
        if (note.Status == InvoiceStatus.Cancelled)
            return CloudSalesReturnReplayOutcome.Refuse(CloudPostingRefusal.DocumentIdentityAlreadyUsed, "That Sales Return is already cancelled here.");
        // The cancellation date is taken at midnight and stamps every stock and ledger row. Every
        // reversal failure is reported as BatchInsufficient, including a plain stock shortfall.
        var result = ReverseStoredCreditNote(db, note, command.CancelledOn.ToDateTime(TimeOnly.MinValue), "Cloud sync");
        if (!result.Success) return CloudSalesReturnReplayOutcome.Refuse(CloudPostingRefusal.BatchInsufficient, result.Error);
        _audit.Add(db, "Cancel", "CreditNote", note.NoteNumber,
            $"₹{note.GrandTotal:N2} · replicated" + (string.IsNullOrWhiteSpace(command.Reason) ? "" : " · " + command.Reason));
        try { db.SaveChanges(); }
        catch (DbUpdateException)
        { return CloudSalesReturnReplayOutcome.Refuse(CloudPostingRefusal.NotStored, "The Sales Return cancellation could not be stored yet."); }
        return new CloudSalesReturnReplayOutcome(CloudPostingRefusal.None, null, note);
    }

    private Result ReverseStoredCreditNote(BillingDbContext db, CreditNote note,
        DateTime cancelledOn, string modifiedBy)
    {
        // Quantities are summed per item so that lines of the same item are checked together. For
        // example, with stock 5, lines of 3 and 3 need 6 and fail, though each line alone would
        // pass. All checks run before any stock is changed.
        foreach (var group in note.Items.GroupBy(x => x.ItemId))
        {
            // First throws if a line refers to an item that is not stored.
            var item = db.Items.First(x => x.Id == group.Key);
            if (!item.IsService && item.CurrentStockQty < group.Sum(x => x.Quantity))
                return Result.Fail($"Not enough stock of {item.ItemName} to take back — it may already be sold.");
        }
        var batchCheck = _batches.CanRemove(db, note.Items.Select(x => ((int?)x.BatchId, x.Quantity)));
        if (!batchCheck.Success) return batchCheck;
        // Batches are mirrored with addBack false: the returned goods leave their batches again.
        _batches.MirrorCancel(db, note.Items.Select(x => ((int?)x.BatchId, x.Quantity)), addBack: false);

        foreach (var line in note.Items)
        {
            var item = db.Items.First(x => x.Id == line.ItemId);
            if (item.IsService) continue;
            // Each line is deducted and logged on its own as a QtyOut row whose reference carries
            // a "(Cancelled)" suffix.
            item.CurrentStockQty -= line.Quantity;
            db.StockTransactions.Add(new StockTransaction {
                ItemId = item.Id, TransactionDate = cancelledOn,
                TransactionType = VoucherType.CreditNote, ReferenceId = note.Id,
                ReferenceNumber = note.NoteNumber + " (Cancelled)",
                QtyOut = line.Quantity, Rate = line.Rate, ValueOut = line.Taxable, CreatedAt = DateTime.Now });
        }

        var type = VoucherType.CreditNote;
        MirrorLedgerAndSettlements(db, type, note.Id, note.NoteNumber, note.FinancialYearId, cancelledOn);

        // The status changes only on the success path, after stock and ledger reversal.
        note.Status = InvoiceStatus.Cancelled;
        note.ModifiedAt = DateTime.Now; note.ModifiedBy = modifiedBy;
        return Result.Ok();
    }

    /// <summary>
    /// Each existing CreditNote posting is copied with debit and credit swapped, so a debit of 1180
    /// gets a credit of 1180 and the ledger nets to zero while the originals stay. ToList
    /// materialises the query before rows are added.
    /// </summary>
    private static void MirrorLedgerAndSettlements(BillingDbContext db, VoucherType type, int noteId,
        string number, int financialYearId, DateTime cancelledOn)
    {
        // reversing postings
        foreach (var t in db.LedgerTransactions.Where(x => x.VoucherType == type && x.VoucherId == noteId).ToList())
            db.LedgerTransactions.Add(new LedgerTransaction { LedgerId = t.LedgerId, VoucherType = type,
                VoucherId = noteId, VoucherNumber = number, TransactionDate = cancelledOn,
                DebitAmount = t.CreditAmount, CreditAmount = t.DebitAmount,
                Narration = $"Cancellation of {number}", FinancialYearId = financialYearId, CreatedAt = DateTime.Now });

        // takes its adjustment back so the bill reopens
        db.InvoiceSettlements.RemoveRange(db.InvoiceSettlements
            .Where(x => x.SettledByType == type && x.SettledById == noteId).ToList());
    }

    /// <summary>
    /// Sales-return replay follows the same pattern, passing true for uploaded commands.
    /// </summary>
    internal CloudSalesReturnReplayOutcome ReplaySalesReturnInCurrentTransaction(
        BillingDbContext db, Contracts.SalesReturnCommandV1 command) => Replay(db, command, true);
    /// <summary>
    /// Passes false for commands replicated from elsewhere.
    /// </summary>
    internal CloudSalesReturnReplayOutcome ApplyReplicatedSalesReturnInCurrentTransaction(
        BillingDbContext db, Contracts.SalesReturnCommandV1 command) => Replay(db, command, false);
}
