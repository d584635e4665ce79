/*
 * Records purchase returns (debit notes) against a supplier. Each return takes goods out of stock
 * and batches, credits the Purchase and input tax ledgers, debits the supplier or cash, and
 * settles the amount against the supplier's outstanding bills. Create builds a return from a local
 * request inside its own transaction, splitting each requested quantity across the bill lines that
 * still have quantity left. Replay applies a return command that arrives over sync, inside a
 * transaction the caller has already opened, and checks every line against the original bill
 * instead of recomputing it. Both cancellation paths end in ReverseStoredDebitNote, and the
 * remaining methods are read-only lookups.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public class DebitNoteService
{
    /// <summary>
    /// Each public method opens and disposes its own context from this factory. The internal sync
    /// methods never use it; they work in the context and transaction their caller passes in, and
    /// they never commit.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly TaxCalculationService _tax;
    private readonly NumberSeriesService _numbers;
    private readonly IExecutionContext _session;
    private readonly SettlementService _settlements;
    private readonly AuditService _audit;
    private readonly BatchService _batches;
    /// <summary>
    /// Decides whether cloud sync is on for a context, reserves cloud return numbers, and queues
    /// created or cancelled returns. Create and the public Cancel touch it only when IsActive
    /// reports true.
    /// </summary>
    private readonly ICloudPurchasePosting _cloud;
    private readonly IBusinessClock _businessClock;
    /// <summary>
    /// Built in the constructor from the same factory and clock rather than injected. Create
    /// records serial units leaving through it, and the public Cancel reverses those movements.
    /// </summary>
    private readonly SerialService _serials;

    /// <summary>
    /// Replay a server-authorized Purchase Return cancellation in an already-open
    /// synchronized context; this method owns the financial reversal.
    /// </summary>
    internal CloudPurchaseReturnReplayOutcome CancelPurchaseReturnInCurrentTransaction(
        BillingDbContext db, Meltedex.Billing.Contracts.PurchaseReturnCancelV1 command)
    {
        // Passing cloudUpload true makes Cancel require an active cloud cutover for the firm, and
        // reports a missing one as FirmMismatch.
        return Cancel(db, command, cloudUpload: true);
    }

    /// <summary>
    /// Applies a cancellation replicated from elsewhere. It behaves like the method above, except
    /// that the firm needs an active firm link, and a missing link is refused as MasterUnknown.
    /// </summary>
    internal CloudPurchaseReturnReplayOutcome CancelReplicatedPurchaseReturnInCurrentTransaction(
        BillingDbContext db, Meltedex.Billing.Contracts.PurchaseReturnCancelV1 command)
    {
        return Cancel(db, command, cloudUpload: false);
    }

    /// <summary>
    /// Every data problem becomes a refusal rather than an exception, so the caller decides what
    /// happens to the command. Only a missing transaction throws, because the reversal must land in
    /// the caller's transaction. Checks run in this order: shape, firm, the note itself, already
    /// cancelled. Only then are the reversal and save done.
    /// </summary>
    private CloudPurchaseReturnReplayOutcome Cancel(
        BillingDbContext db,
        Meltedex.Billing.Contracts.PurchaseReturnCancelV1 command,
        bool cloudUpload)
    {
        if (db.Database.CurrentTransaction == null)
            throw new InvalidOperationException("A synchronized cancellation requires a transaction.");
        // A null Reason passes, because null?.Length > 200 evaluates to false. Only an empty
        // identity or a reason longer than 200 characters is Malformed.
        if (command.NoteSyncId == Guid.Empty ||
            command.CloudFirmId == Guid.Empty ||
            command.DeviceId == Guid.Empty ||
            command.Reason?.Length > 200)
            return Refuse(CloudPostingRefusal.Malformed, "The Purchase Return cancellation is malformed.");
        // The firm reads are AsNoTracking because nothing about the firm changes here. The refusal
        // code tells the two paths apart.
        if (cloudUpload
            ? !db.CloudCutovers.AsNoTracking().Any(x => x.State == CloudCutoverState.Active && x.CloudFirmId == command.CloudFirmId)
            : !db.CloudFirmLinks.AsNoTracking().Any(x => x.LinkState == CloudFirmLinkState.Linked && x.CloudFirmId == command.CloudFirmId))
            return Refuse(cloudUpload ? CloudPostingRefusal.FirmMismatch : CloudPostingRefusal.MasterUnknown,
                "These books are not active for that cloud firm.");

        // The note is found by its cloud sync identity, not its local id. Its Items are included
        // because the reversal walks every line for batches and stock.
        var note = db.DebitNotes.Include(x => x.Items)
            .FirstOrDefault(x => x.CloudDocumentSyncId == command.NoteSyncId);
        // A cancellation that comes before its return is refused as MasterUnknown, the same code
        // this class uses for any data that has not arrived yet.
        if (note == null)
            return Refuse(CloudPostingRefusal.MasterUnknown, "The Purchase Return has not arrived yet.");
        // Reversing twice would add the stock back twice and post a second set of mirror ledger
        // rows, so an already-cancelled note is refused.
        if (note.Status == InvoiceStatus.Cancelled)
            return Refuse(CloudPostingRefusal.DocumentIdentityAlreadyUsed,
                "That Purchase Return is already cancelled here.");

        // The business date is the command's CancelledOn at midnight. Stock and ledger reversal
        // rows therefore carry the server's date, not today's.
        var reversal = ReverseStoredDebitNote(db, note, command.CancelledOn.ToDateTime(TimeOnly.MinValue), "Cloud sync");
        if (!reversal.Success)
            return Refuse(CloudPostingRefusal.BatchInsufficient, reversal.Error!);
        // The audit entry is handed the same context before SaveChanges, unlike the public
        // methods, which call _audit.Log only after committing.
        _audit.Add(db, "Cancel", nameof(DebitNote), note.NoteNumber,
            $"₹{note.GrandTotal:N2} · replicated" +
            (string.IsNullOrWhiteSpace(command.Reason) ? "" : " · " + command.Reason));
        try
        {
            db.SaveChanges();
        }
        catch (DbUpdateException)
        {
            // A store failure becomes a NotStored refusal. No rollback happens here because the
            // transaction belongs to the caller.
            return Refuse(CloudPostingRefusal.NotStored,
                "The Purchase Return cancellation could not be stored yet.");
        }
        // A success carries the tracked note and no detail text.
        return new CloudPurchaseReturnReplayOutcome(CloudPostingRefusal.None, null, note);
    }

    /// <summary>
    /// Undoes a stored note without deleting anything. It mirrors the batch quantities back, gives
    /// each non-service item its quantity back through a StockAdjustment row, posts a twin with
    /// debit and credit swapped for every DebitNote ledger row, and removes the note's settlements.
    /// The caller saves.
    /// </summary>
    private Result ReverseStoredDebitNote(BillingDbContext db, DebitNote note,
        DateTime cancelledOn, string? modifiedBy)
    {
        // Stock, batch, and ledger reversal, dated on the given cancellation date so a
        // historical cloud note keeps the server's business date.
        _batches.MirrorCancel(db, note.Items.Select(x => (x.BatchId, x.Quantity)), addBack: true);
        foreach (var line in note.Items)
        {
            // First is used because the note line must point to an existing item.
            var item = db.Items.First(x => x.Id == line.ItemId);
            if (item.IsService) continue;
            item.CurrentStockQty += line.Quantity;
            // The value uses the same AccountingCost call that set the return's ValueOut, so the
            // adjustment's ValueIn cancels it exactly. For example, a cost of 1000 over 4 units
            // gives RoundRate(250). A zero quantity gives rate 0 instead of dividing by zero.
            var accountingCost = PurchaseTaxTreatment.AccountingCost(line, note.IsInputTaxCreditEligible);
            db.StockTransactions.Add(new StockTransaction
            {
                ItemId = item.Id, TransactionDate = cancelledOn,
                TransactionType = VoucherType.StockAdjustment, ReferenceId = note.Id,
                ReferenceNumber = note.NoteNumber + " (Cancelled)",
                QtyIn = line.Quantity,
                Rate = line.Quantity == 0 ? 0
                    : PackUnitService.RoundRate(accountingCost / line.Quantity),
                ValueIn = accountingCost,
                CreatedAt = DateTime.Now,
            });
        }
        // The original rows are read fully before any twin is added. For a return that credited
        // Purchase 1000, Input CGST 90 and Input SGST 90 and debited the supplier 1180, the twins
        // debit those three and credit the supplier 1180. The voucher's net is then zero. The
        // twins share the note's VoucherId.
        foreach (var x in db.LedgerTransactions
                     .Where(x => x.VoucherType == VoucherType.DebitNote && x.VoucherId == note.Id)
                     .ToList())
            db.LedgerTransactions.Add(new LedgerTransaction
            {
                LedgerId = x.LedgerId, VoucherType = VoucherType.DebitNote, VoucherId = note.Id,
                VoucherNumber = note.NoteNumber, TransactionDate = cancelledOn,
                DebitAmount = x.CreditAmount, CreditAmount = x.DebitAmount,
                Narration = "Cancellation of " + note.NoteNumber,
                FinancialYearId = note.FinancialYearId, CreatedAt = DateTime.Now,
            });
        // Removing these settlements releases what this return had taken off the supplier's bills,
        // so those bills show that amount outstanding again.
        db.InvoiceSettlements.RemoveRange(db.InvoiceSettlements
            .Where(x => x.SettledByType == VoucherType.DebitNote && x.SettledById == note.Id).ToList());
        note.Status = InvoiceStatus.Cancelled;
        note.ModifiedAt = DateTime.Now;
        // ModifiedBy is "Cloud sync" on the replicated path and the user's name, or null, on the
        // local path.
        note.ModifiedBy = modifiedBy;
        return Result.Ok();
    }

    /// <summary>
    /// Every refusal in this class goes through here, so each one carries both a code and a
    /// readable detail.
    /// </summary>
    private static CloudPurchaseReturnReplayOutcome Refuse(CloudPostingRefusal refusal, string detail)
        => CloudPurchaseReturnReplayOutcome.Refuse(refusal, detail);

    /// <summary>
    /// Line-level mismatches default to TotalsDisagree. Callers pass another code when the cause is
    /// missing masters, a missing batch or too little stock.
    /// </summary>
    private static CloudPurchaseReturnReplayOutcome RefuseLine(string detail,
        CloudPostingRefusal refusal = CloudPostingRefusal.TotalsDisagree)
        => Refuse(refusal, detail);

    internal CloudPurchaseReturnReplayOutcome ReplayPurchaseReturnInCurrentTransaction(
        BillingDbContext db, Meltedex.Billing.Contracts.PurchaseReturnCommandV1 command)
    {
        // Uploaded returns need an active cutover and are checked against the device's offline
        // numbering series, including its sequence bookkeeping.
        return Replay(db, command, cloudUpload: true);
    }

    internal CloudPurchaseReturnReplayOutcome ApplyReplicatedPurchaseReturnInCurrentTransaction(
        BillingDbContext db, Meltedex.Billing.Contracts.PurchaseReturnCommandV1 command)
    {
        // Replicated returns need an active firm link. They skip the series and device checks, so
        // no sequence is recorded for them.
        return Replay(db, command, cloudUpload: false);
    }

    /// <summary>
    /// Everything is checked before anything is written: shape, unused identity, firm, year and
    /// date, numbering (upload only), an unused and unvoided number, agreement with the supplier
    /// and bill, then each line. Only then is the note saved, followed by stock, ledgers,
    /// allocations and series bookkeeping, and a second save. Amounts come from the command and are
    /// accepted only when they equal the bill line's proportional share.
    /// </summary>
    private CloudPurchaseReturnReplayOutcome Replay(
        BillingDbContext db, Meltedex.Billing.Contracts.PurchaseReturnCommandV1 command,
        bool cloudUpload)
    {
        if (db.Database.CurrentTransaction == null)
            throw new InvalidOperationException("A synchronized Purchase Return requires a transaction.");
        var valid = CloudPurchaseReturnCommand.Validate(command);
        if (!valid.Success)
            return Refuse(CloudPostingRefusal.Malformed, valid.Error!);
        // A sync id already carried by any debit note means this command was applied before or
        // clashes with another document. Writing it again would duplicate stock and ledger
        // effects.
        if (db.DebitNotes.Any(x => x.CloudDocumentSyncId == command.NoteSyncId))
            return Refuse(CloudPostingRefusal.DocumentIdentityAlreadyUsed,
                "That Purchase Return identity already belongs to another operation.");

        var firmLinked = cloudUpload
            ? db.CloudCutovers.AsNoTracking()
                .Any(x => x.State == CloudCutoverState.Active && x.CloudFirmId == command.CloudFirmId)
            : db.CloudFirmLinks.AsNoTracking()
                .Any(x => x.LinkState == CloudFirmLinkState.Linked && x.CloudFirmId == command.CloudFirmId);
        if (!firmLinked)
            return Refuse(cloudUpload ? CloudPostingRefusal.FirmMismatch : CloudPostingRefusal.MasterUnknown,
                "These books are not active for the return's cloud firm.");
        // The year is found by its sync id. The date must fall between the year's start and end
        // dates, both inclusive and compared by date only.
        var year = db.FinancialYears.FirstOrDefault(x => x.SyncId == command.FinancialYearSyncId);
        if (year == null)
            return Refuse(CloudPostingRefusal.MasterUnknown, "The financial year has not arrived yet.");
        var noteDate = command.NoteDate.ToDateTime(TimeOnly.MinValue);
        if (noteDate < year.StartDate.Date || noteDate > year.EndDate.Date)
            return Refuse(CloudPostingRefusal.OutsideFinancialYear, "The return date is outside its financial year.");

        // On the replicated path these stay null and 0, so RecordAccepted below is skipped.
        OfflineDocumentSeries? series = null;
        int sequence = 0;
        if (cloudUpload)
        {
            series = db.OfflineDocumentSeries.AsNoTracking()
                .FirstOrDefault(x => x.AssignmentId == command.SeriesAssignmentId);
            // The lease is the device registration behind the series. Without both, the device
            // that issued the number cannot be checked.
            var lease = series == null ? null
                : db.CloudDeviceRegistrations.AsNoTracking().FirstOrDefault(x => x.Id == series.CloudDeviceRegistrationId);
            if (series == null || lease == null)
                return Refuse(CloudPostingRefusal.DeviceUnknown, "The Purchase Return numbering lease has not arrived yet.");
            if (lease.DeviceId != command.DeviceId)
                return Refuse(CloudPostingRefusal.NumberNotOwnedByDevice, "The Purchase Return number belongs to another device.");
            if (series.SeriesType != VoucherType.DebitNote || series.FinancialYearId != year.Id)
                return Refuse(CloudPostingRefusal.SeriesMismatch, "The number was not issued by a Purchase Return series.");
            // Checks the number against the series prefix, suffix and pad width, and outputs the
            // sequence it encodes. That sequence is what RecordAccepted receives after the save.
            var numberShape = CloudPostingNumberPolicy.ValidateShape(
                command.NoteNumber, series.Prefix, series.Suffix, series.PadWidth, out sequence);
            if (numberShape != CloudPostingRefusal.None)
                return Refuse(numberShape, "The Purchase Return number was not issued by this device.");
        }
        // This and the void check apply on both paths. A number may appear only once per financial
        // year.
        if (db.DebitNotes.Any(x => x.FinancialYearId == year.Id && x.NoteNumber == command.NoteNumber))
            return Refuse(CloudPostingRefusal.NumberAlreadyUsed, "That Purchase Return number is already used.");
        // A number recorded as void is refused with the same code as a used one. The NUMBER_VOIDED
        // prefix in the detail tells the two apart.
        if (MobileDocumentNumberVoids.IsVoid(db, VoucherType.DebitNote, year.Id, command.NoteNumber))
            return Refuse(CloudPostingRefusal.NumberAlreadyUsed,
                "NUMBER_VOIDED: That number was recorded as unused and void, so no document may carry it.");

        var party = db.Parties.FirstOrDefault(x => x.SyncId == command.PartySyncId);
        var parent = db.PurchaseInvoices.Include(x => x.Items)
            .FirstOrDefault(x => x.CloudDocumentSyncId == command.OriginalInvoiceSyncId);
        if (party == null || parent == null)
            return Refuse(CloudPostingRefusal.MasterUnknown, "The supplier or original purchase has not arrived yet.");
        // The return must agree with its bill on supplier, Final status, a date not before the
        // bill, place of supply, tax type, scheme and input tax credit eligibility. The GSTINs are
        // compared case-insensitively, and only when both sides have one.
        if (parent.PartyId != party.Id || parent.Status != InvoiceStatus.Active ||
            noteDate < parent.InvoiceDate.Date ||
            command.PlaceOfSupplyStateCode != parent.PlaceOfSupplyStateCode ||
            command.TaxType != (int)parent.TaxType ||
            command.GstScheme != (int)parent.GstSchemeSnapshot ||
            (command.FirmGstinSnapshot != null && parent.FirmGstinSnapshot != null &&
             !string.Equals(command.FirmGstinSnapshot, parent.FirmGstinSnapshot, StringComparison.OrdinalIgnoreCase)) ||
            command.IsInputTaxCreditEligible != parent.IsInputTaxCreditEligible)
            return Refuse(CloudPostingRefusal.Malformed, "The Purchase Return does not match its original purchase.");
        // This is called before prior returns and outstanding amounts are read, because both feed
        // the limits checked below.
        _settlements.LockPartyForSettlement(db, party.Id);
        // Ordering by Id defines the positions that OriginalInvoiceLineNumber refers to. Position
        // 1 is the bill line with the smallest Id.
        var originalLines = parent.Items.OrderBy(x => x.Id).ToList();
        // Sums what final debit notes have already returned, per original bill line. Cancelled
        // notes are left out, so quantity freed by a cancellation can be returned again. Only this
        // bill's line ids are looked up later.
        var priorLines = db.DebitNoteItems
            .Where(x => x.DebitNote.Status == InvoiceStatus.Active &&
                        x.OriginalPurchaseInvoiceItemId != null)
            .Select(x => new
            {
                Original = x.OriginalPurchaseInvoiceItemId!.Value,
                x.Quantity, x.Taxable, x.CgstAmount, x.SgstAmount, x.IgstAmount, x.CessAmount,
            })
            .ToList()
            .GroupBy(x => x.Original)
            .ToDictionary(x => x.Key, x => new PriorReturn(
                x.Sum(y => y.Quantity), x.Sum(y => y.Taxable), x.Sum(y => y.CgstAmount),
                x.Sum(y => y.SgstAmount), x.Sum(y => y.IgstAmount), x.Sum(y => y.CessAmount)));
        // Turns the stored expiry into a DateOnly so it can be compared with the command's. Null
        // stays null, so a bill line without an expiry matches only a command line without one.
        DateOnly? DateOnlyValue(DateTime? value)
            => value.HasValue ? DateOnly.FromDateTime(value.Value) : null;
        // The totals are copied from the command, not summed from the lines. The bill's GSTIN wins
        // when it has one.
        var note = new DebitNote
        {
            Status = InvoiceStatus.Active,
            CloudDocumentSyncId = command.NoteSyncId,
            NoteNumber = command.NoteNumber, NoteDate = noteDate,
            PartyId = party.Id, FinancialYearId = year.Id,
            AgainstPurchaseInvoiceId = parent.Id,
            PlaceOfSupplyStateCode = command.PlaceOfSupplyStateCode,
            TaxType = (TaxType)command.TaxType,
            GstSchemeSnapshot = (GstScheme)command.GstScheme,
            FirmGstinSnapshot = parent.FirmGstinSnapshot ?? command.FirmGstinSnapshot,
            IsInputTaxCreditEligible = command.IsInputTaxCreditEligible,
            Narration = command.Narration,
            TotalTaxable = command.TotalTaxable.Value, TotalCgst = command.TotalCgst.Value,
            TotalSgst = command.TotalSgst.Value, TotalIgst = command.TotalIgst.Value,
            TotalCess = command.TotalCess.Value, RoundOff = command.RoundOff.Value,
            GrandTotal = command.GrandTotal.Value,
            AmountInWords = Core.AmountInWords.ToRupees(command.GrandTotal.Value),
            CreatedAt = DateTime.Now, CreatedBy = "Cloud sync",
        };
        var taken = new Dictionary<int, decimal>(); // per item, across all lines of this return
        foreach (var wire in command.Lines)
        {
            // Positions are 1-based, so a bill with 3 lines accepts 1 to 3. Anything past the end
            // is refused.
            if (wire.OriginalInvoiceLineNumber > originalLines.Count)
                return RefuseLine("An original Purchase Return line does not exist.");
            var bought = originalLines[wire.OriginalInvoiceLineNumber - 1];
            var item = db.Items.FirstOrDefault(x => x.SyncId == wire.ItemSyncId);
            var unit = db.Units.AsNoTracking().FirstOrDefault(x => x.SyncId == wire.UnitSyncId);
            if (item == null || unit == null)
                return RefuseLine("A returned item or unit has not arrived yet.", CloudPostingRefusal.MasterUnknown);
            // The item and unit must be the very master rows on the bill line, not just rows with
            // equal values.
            if (bought.ItemId != item.Id || bought.UnitId != unit.Id)
                return RefuseLine("A returned line does not match the original purchase.");
            ItemBatch? batch = null;
            // With no BatchSyncId, batch stays null, which then matches only a bill line that has
            // no batch.
            if (wire.BatchSyncId.HasValue)
            {
                var batchSync = wire.BatchSyncId.Value;
                batch = db.ItemBatches.FirstOrDefault(x => x.SyncId == batchSync);
                if (batch == null) return RefuseLine("A returned batch has not arrived yet.", CloudPostingRefusal.BatchUnknown);
            }
            // Every rate, the HSN code, the display fields and the batch fields must equal the
            // bill line exactly. Any difference is refused as TotalsDisagree.
            if (bought.BatchId != batch?.Id || bought.Rate != wire.Rate.Value || bought.CgstRate != wire.CgstRate.Value ||
                bought.SgstRate != wire.SgstRate.Value || bought.IgstRate != wire.IgstRate.Value ||
                bought.CessRate != wire.CessRate.Value || bought.HsnCode != wire.HsnCode ||
                bought.DisplayUnit != wire.DisplayUnit || bought.DisplayRate != wire.DisplayRate.Value ||
                bought.DisplayMrp != wire.DisplayMrp.Value ||
                bought.BaseUnitsPerDisplayUnit != wire.BaseUnitsPerDisplayUnit.Value ||
                bought.BatchNumber != wire.BatchNumber ||
                DateOnlyValue(bought.BatchExpiry) != wire.BatchExpiry)
                return RefuseLine("A Purchase Return line contradicts the original purchase.");
            var was = priorLines.GetValueOrDefault(bought.Id, PriorReturn.Empty);
            var remainingQuantity = bought.Quantity - was.Quantity;
            var take = wire.Quantity.Value;
            // The 0.0001 allowance absorbs decimal noise. If 10 were bought and 7 returned, a take
            // of 3.00005 passes and 3.001 is refused.
            if (take > remainingQuantity + 0.0001m)
                return RefuseLine("The original line has already been returned.", CloudPostingRefusal.BatchInsufficient);
            // Goods already sold on cannot be sent back, so both the item's stock and the batch
            // must still hold the quantity. Services skip the check.
            var takenQty = taken[item.Id] = taken.GetValueOrDefault(item.Id) + take;
            if (!item.IsService && (item.CurrentStockQty < takenQty ||
                                    (batch != null && batch.Quantity < take)))
                return RefuseLine("The returned stock is no longer available.", CloudPostingRefusal.BatchInsufficient);
            // The factor is floored at 1 so a zero factor still divides safely. Taking 12 with a
            // factor of 6 requires a display quantity of exactly 2. With a factor of 0 the display
            // quantity must equal the take.
            var hsn = Math.Max(1m, bought.BaseUnitsPerDisplayUnit);
            if (wire.DisplayQuantity.Value != take / hsn)
                return RefuseLine("The returned display quantity contradicts the purchase.");

            // Takes the rounded share of originalValue for all units returned so far, including
            // this one, and subtracts the rounded share for the units returned before. With
            // two-place rounding, taxable 1000.00 over 3 units with 1 already returned gives
            // 666.67 − 333.33 = 333.34. The last unit then gets 1000.00 − 666.67 = 333.33, and the
            // three returns add up to exactly 1000.00.
            decimal MaxFromOriginal(decimal originalValue, decimal priorValue)
                => Rounding.Money(
                    Rounding.Money(originalValue * (was.Quantity + take) / bought.Quantity) -
                    Rounding.Money(originalValue * was.Quantity / bought.Quantity));
            // Each amount must match its share exactly, with no allowance, so a sender that rounds
            // differently is refused.
            if (wire.Taxable.Value != MaxFromOriginal(bought.Taxable, was.Taxable) ||
                wire.CgstAmount.Value != MaxFromOriginal(bought.CgstAmount, was.Cgst) ||
                wire.SgstAmount.Value != MaxFromOriginal(bought.SgstAmount, was.Sgst) ||
                wire.IgstAmount.Value != MaxFromOriginal(bought.IgstAmount, was.Igst) ||
                wire.CessAmount.Value != MaxFromOriginal(bought.CessAmount, was.Cess))
                return RefuseLine("The returned values do not match the original purchase.");
            // The line is stored from the command's values, all of which have now been checked
            // against the bill line.
            note.Items.Add(new DebitNoteItem
            {
                ItemId = item.Id, Quantity = take, UnitId = unit.Id,
                BatchId = batch?.Id,
                OriginalPurchaseInvoiceItemId = bought.Id,
                Rate = wire.Rate.Value,
                HsnCode = wire.HsnCode, BatchNumber = wire.BatchNumber,
                BatchExpiry = wire.BatchExpiry?.ToDateTime(TimeOnly.MinValue),
                DisplayQuantity = wire.DisplayQuantity.Value, DisplayUnit = wire.DisplayUnit,
                DisplayRate = wire.DisplayRate.Value,
                DisplayMrp = wire.DisplayMrp.Value,
                BaseUnitsPerDisplayUnit = wire.BaseUnitsPerDisplayUnit.Value,
                Taxable = wire.Taxable.Value, CgstRate = wire.CgstRate.Value,
                SgstRate = wire.SgstRate.Value, IgstRate = wire.IgstRate.Value,
                CessRate = wire.CessRate.Value, CgstAmount = wire.CgstAmount.Value,
                SgstAmount = wire.SgstAmount.Value, IgstAmount = wire.IgstAmount.Value,
                CessAmount = wire.CessAmount.Value, LineTotal = wire.LineTotal.Value,
                CreatedAt = DateTime.Now,
            });
        }
        try
        {
            // This first save gives the note its Id, which the stock rows, the ledger poster and
            // the settlements all reference.
            db.DebitNotes.Add(note);
            db.SaveChanges();
            foreach (var line in note.Items)
            {
                var item = db.Items.First(x => x.Id == line.ItemId);
                if (item.IsService) continue;
                if (line.BatchId is { } batchId)
                {
                    var batchResult = _batches.RemoveFrom(db, batchId, line.Quantity, item.ItemName);
                    if (!batchResult.Success)
                        return Refuse(CloudPostingRefusal.BatchInsufficient, batchResult.Error!);
                }
                // CurrentStockQty is lowered by the base quantity. A batch line has already been
                // taken out of its batch just above.
                item.CurrentStockQty -= line.Quantity;
                var accountingCost = PurchaseTaxTreatment.AccountingCost(
                    line, note.IsInputTaxCreditEligible);
                db.StockTransactions.Add(new StockTransaction
                {
                    ItemId = item.Id, TransactionDate = note.NoteDate,
                    TransactionType = VoucherType.DebitNote, ReferenceId = note.Id,
                    ReferenceNumber = note.NoteNumber, QtyOut = line.Quantity,
                    Rate = line.Quantity == 0 ? 0
                        : PackUnitService.RoundRate(accountingCost / line.Quantity),
                    ValueOut = accountingCost, CreatedAt = DateTime.Now,
                });
            }
            // Post from the server command's totals.
            PostReturnLedger(db, note, party, (RefundMode)command.RefundMode);
            // The bill totals stay as originally stated; the amended bill is described by
            // additive returns.
            var returnAllocation = AddReturnAllocations(db, note, party, command.Allocations);
            // The first allocation that fails ends the replay with its refusal, skipping the
            // series bookkeeping and the final save.
            if (returnAllocation != null) return returnAllocation;
            // The series is read again as a tracked entity, because the copy read earlier was
            // AsNoTracking and changes made to it would not be saved.
            if (series != null)
                OfflineDocumentSeriesService.RecordAccepted(
                    db.OfflineDocumentSeries.First(x => x.Id == series.Id), sequence);
            // The second save stores the stock rows, ledger rows, settlements and series update in
            // one go.
            db.SaveChanges();
            return new CloudPurchaseReturnReplayOutcome(CloudPostingRefusal.None, null, note);
        }
        catch (DbUpdateException)
        {
            return Refuse(CloudPostingRefusal.NotStored,
                "The Purchase Return could not be stored yet.");
        }
    }

    /// <summary>
    /// Settles the return against the bills named in the command. Each bill must be present, belong
    /// to the same supplier and still have enough outstanding. Returns null when every allocation
    /// was added, which includes an empty list; otherwise it returns the first refusal.
    /// </summary>
    private CloudPurchaseReturnReplayOutcome? AddReturnAllocations(
        BillingDbContext db, DebitNote note, Party party,
        IReadOnlyList<Meltedex.Billing.Contracts.PurchaseReturnAllocationV1> allocations)
    {
        foreach (var allocation in allocations)
        {
            var invoice = db.PurchaseInvoices.FirstOrDefault(
                x => x.CloudDocumentSyncId == allocation.InvoiceSyncId);
            if (invoice == null)
                return Refuse(CloudPostingRefusal.MasterUnknown,
                    "An adjusted purchase has not arrived yet.");
            if (invoice.PartyId != party.Id)
                return Refuse(CloudPostingRefusal.Malformed,
                    "An adjusted purchase belongs to another supplier.");
            // The settlement amounts are summed in memory after ToList, so a bill with no
            // settlements sums to 0.
            decimal creditSettled = db.InvoiceSettlements
                .Where(x => x.InvoiceType == VoucherType.Purchase && x.InvoiceId == invoice.Id)
                .Select(x => x.Amount).ToList().Sum();
            creditSettled += db.ChangeTracker.Entries<InvoiceSettlement>()
                .Where(e => e.State == EntityState.Added
                            && e.Entity.InvoiceType == VoucherType.Purchase
                            && e.Entity.InvoiceId == invoice.Id)
                .Sum(e => e.Entity.Amount);
            // For a bill of 1180 with 180 paid at purchase time and 500 settled, outstanding is
            // 500.
            decimal outstanding = invoice.GrandTotal - invoice.PaidNowAmount - creditSettled;
            // The half-paisa allowance means that, with 500 outstanding, an allocation of 500.004
            // is accepted and 500.01 is refused.
            if (allocation.Amount.Value > outstanding + 0.005m)
                return Refuse(CloudPostingRefusal.BatchInsufficient,
                    "An adjusted purchase no longer has that much outstanding.");
            db.InvoiceSettlements.Add(new InvoiceSettlement
            {
                SettledByType = VoucherType.DebitNote, SettledById = note.Id,
                InvoiceType = VoucherType.Purchase, InvoiceId = invoice.Id,
                Amount = allocation.Amount.Value, CreatedAt = DateTime.Now,
            });
        }
        return null;
    }

    /// <summary>
    /// Posts the return from the note's stored totals. Credits go first, then round-off, then one
    /// debit of GrandTotal, then the balance check. With taxable 1000, CGST 90 and SGST 90
    /// intra-state, it credits Purchase 1000 and each input tax 90, then debits the supplier 1180.
    /// </summary>
    private static void PostReturnLedger(
        BillingDbContext db, DebitNote note, Party party, RefundMode refundMode)
    {
        // Looks up a ledger by exact name. First throws when no ledger has that name.
        int Ledger(string name) => db.Ledgers.Where(x => x.Name == name).Select(x => x.Id).First();
        var post = new LedgerPoster(db, VoucherType.DebitNote, note.Id, note.NoteNumber,
            note.NoteDate, note.FinancialYearId);
        if (note.IsInputTaxCreditEligible)
        {
            post.Credit(Ledger("Purchase"), note.TotalTaxable, "Purchase Return " + note.NoteNumber);
            if (note.TaxType == TaxType.IntraState)
            {
                post.Credit(Ledger("Input CGST"), note.TotalCgst, "Input CGST reversal");
                post.Credit(Ledger("Input SGST"), note.TotalSgst, "Input SGST reversal");
            }
            else
            {
                post.Credit(Ledger("Input IGST"), note.TotalIgst, "Input IGST reversal");
            }
            post.Credit(Ledger("Input Cess"), note.TotalCess, "Input Cess reversal");
        }
        else
        {
            // Without input tax credit, the tax was part of the cost, so the whole 1180 in the
            // example above goes back to Purchase as one credit.
            var costReversal = note.TotalTaxable + note.TotalCgst + note.TotalSgst +
                               note.TotalIgst + note.TotalCess;
            post.Credit(Ledger("Purchase"), costReversal,
                "Purchase Return " + note.NoteNumber + " (GST included in cost)");
        }
        post.RoundOff(Ledger("Round Off"), note.RoundOff);
        // A cash return debits Cash. Anything else debits the supplier's own ledger, which lowers
        // what is owed to them.
        if (refundMode == RefundMode.Cash)
            post.Debit(Ledger("Cash"), note.GrandTotal, "Cash back " + note.NoteNumber);
        else
            post.Debit(party.LedgerId, note.GrandTotal, "Debit Note " + note.NoteNumber);
        post.AssertBalanced();
    }

    public DebitNoteService(IDbContextFactory<BillingDbContext> factory, TaxCalculationService tax,
        NumberSeriesService numbers, IExecutionContext session, SettlementService settlements,
        AuditService audit, BatchService batches, ICloudPurchasePosting cloud, IBusinessClock businessClock)
    {
        _factory = factory; _tax = tax; _numbers = numbers; _session = session;
        _settlements = settlements; _audit = audit; _serials = new SerialService(factory, businessClock);
        _batches = batches;
        _cloud = cloud;
        _businessClock = businessClock;
    }

    /// <summary>Return goods against a purchase bill (purchase return):
    /// debit the supplier, reverse input tax & stock, allocate against the original bill.</summary>
    public Result<DebitNote> Create(DebitNoteRequest req)
    {
        // The messages here are bilingual, and every refusal before the context is opened costs no
        // database work.
        if (req.Lines.Count == 0) return Result<DebitNote>.Fail("Add at least one item.\nकम से कम एक माल डालें।");
        // A line duplicated within the request is refused before any year, company or stock is
        // looked at.
        var duplicateReturnLine = ReturnLineRules.DuplicateError(req.Lines);
        if (duplicateReturnLine != null) return Result<DebitNote>.Fail(duplicateReturnLine);

        var company = _session.CurrentCompany;
        // The financial year is chosen from the note date, and any refusal text is passed through
        // unchanged.
        var choice = PostingYear.For(_factory, _session, req.NoteDate);
        if (choice.Refusal != null) return Result<DebitNote>.Fail(choice.Refusal);
        var year = choice.Year;
        if (company == null || year == null) return Result<DebitNote>.Fail("No active company / financial year.");
        if (!req.AgainstPurchaseInvoiceId.HasValue)
        {
            // A historical return must preserve the GSTIN under which the original bill
            // was created. Only a standalone note is a fresh document.
            var purchasePeriodError = GstSchemePeriodPolicy.NewDocumentError(company, req.NoteDate);
            if (purchasePeriodError != null) return Result<DebitNote>.Fail(purchasePeriodError);
        }
        // The scheme and GSTIN in force on the note date. They are used only for a standalone note
        // or where the bill carries no snapshot.
        var posture = GstSchemePeriodPolicy.ForDocument(company, req.NoteDate);
        // A pharmacy takes whole quantities only, and lines are
        // labelled "item" in messages.
        var invalidLine = NumericRules.ValidateInvoiceLines(req.Lines,
            company.BusinessType == BusinessType.Pharmacy, "item");
        if (invalidLine != null) return Result<DebitNote>.Fail(invalidLine);
        // A Debit Note lowers supplier outstanding and reverses stock, so a locked period refuses it.
        var lockError = FyGuard.Check(year, req.NoteDate, company.BooksLockedUpto, _businessClock.Today);
        if (!lockError.Success) return Result<DebitNote>.Fail(lockError.Error);
        // Everything below runs in this transaction. An early return leaves it uncommitted, and
        // disposing it rolls back, so a note already saved by SaveChanges disappears if a later
        // step fails.
        using var db = _factory.CreateDbContext();
        using var tx = db.Database.BeginTransaction();
        try
        {
            // When the lock call reports false, the supplier is treated as unselected. The Find
            // after it guards against a missing row.
            if (!_settlements.LockPartyForSettlement(db, req.PartyId))
                return Result<DebitNote>.Fail("Select a supplier.");
            var party = db.Parties.Find(req.PartyId);
            if (party == null) return Result<DebitNote>.Fail("Select a supplier.");
            // A supplier with no state code is treated as being in the company's own state, which
            // makes the return intra-state.
            var stateCode = string.IsNullOrWhiteSpace(party.StateCode) ? company.StateCode : party.StateCode;
            var taxType = TaxRules.Determine(company.StateCode, stateCode);
            PurchaseInvoice? original = null;
            var boughtOn = new Dictionary<int, (decimal Quantity, decimal Rate)>();
            var returnedByItem = new Dictionary<int, decimal>(); // what's already been returned against the bill, per item
            var remaining = new Dictionary<int, decimal>();
            // For a standalone note the three lookups stay empty and original stays null, so every
            // later bill check is skipped.
            if (req.AgainstPurchaseInvoiceId.HasValue)
            {
                int billId = req.AgainstPurchaseInvoiceId.Value;
                original = db.PurchaseInvoices.Include(i => i.Items).FirstOrDefault(i => i.Id == billId);
                if (original == null) return Result<DebitNote>.Fail("Original purchase bill not found.");
                if (original.Status != InvoiceStatus.Active)
                    return Result<DebitNote>.Fail("A cancelled/corrected purchase cannot be returned.\nरद्द या सुधारी गई खरीद की वापसी नहीं बन सकती।");
                if (original.PartyId != req.PartyId)
                    return Result<DebitNote>.Fail("The selected supplier does not belong to the original purchase.\nचुना सप्लायर मूल खरीद का सप्लायर नहीं है।");
                if (req.NoteDate.Date < original.InvoiceDate.Date)
                    return Result<DebitNote>.Fail($"Return date cannot be before the purchase date {original.InvoiceDate:dd-MM-yyyy}.\nवापसी की तारीख खरीद की तारीख से पहले नहीं हो सकती।");
                // Per item, the total bought and the first bill line's rate. Lines of 5 at 100 and
                // 4 at 110 give (9, 100).
                boughtOn = original.Items.GroupBy(l => l.ItemId)
                    .ToDictionary(g => g.Key, g => (g.Sum(x => x.Quantity), g.First().Rate));
                // Amounts already returned against this bill — so a second return can only be for what's left.
                returnedByItem = db.DebitNoteItems.Where(di => di.DebitNote.AgainstPurchaseInvoiceId == billId && di.DebitNote.Status == InvoiceStatus.Active)
                    .Select(di => new { di.ItemId, di.Quantity })
                    .ToList().GroupBy(di => di.ItemId).ToDictionary(g => g.Key, g => g.Sum(di => di.Quantity));
                // Per-line remaining quantities come from the bill lines and prior final returns.
                // The loop below lowers them as this return takes quantity, so two rows cannot
                // claim the same units.
                var returnLedger = original.Items.Select(l => (l.Id, l.ItemId, l.Quantity)).ToList();
                var priorReturns = db.DebitNoteItems
                    .Where(di => di.DebitNote.AgainstPurchaseInvoiceId == billId &&
                                 di.DebitNote.Status == InvoiceStatus.Active)
                    .Select(di => new
                    {
                        di.OriginalPurchaseInvoiceItemId,
                        di.ItemId,
                        di.Quantity,
                    })
                    .ToList()
                    .Select(di => (di.OriginalPurchaseInvoiceItemId, di.ItemId, di.Quantity))
                    .ToList();
                remaining = ReturnLineRules.RemainingByLine(returnLedger, priorReturns);
                // Against a bill, the place of supply and tax type come from the bill, not from
                // the supplier's current state.
                stateCode = original.PlaceOfSupplyStateCode; taxType = original.TaxType;
            }

            // Snapshots of scheme, GSTIN and eligibility come from the bill when there is one, so
            // a late return carries the bill's GST posture.
            // A posted return is Active; the lists, the remaining quantities and cancelling read
            // only Active notes.
            var note = new DebitNote { Status = InvoiceStatus.Active, NoteDate = req.NoteDate, PartyId = party.Id,
                FinancialYearId = year.Id, AgainstPurchaseInvoiceId = req.AgainstPurchaseInvoiceId,
                PlaceOfSupplyStateCode = stateCode, TaxType = taxType,
                // Preserve the original GSTIN/scheme posture when correcting historical data.
                GstSchemeSnapshot = original?.GstSchemeSnapshot ?? posture.GstScheme,
                FirmGstinSnapshot = original?.FirmGstinSnapshot ??
                    ((original?.GstSchemeSnapshot ?? posture.GstScheme) ==
                     GstScheme.Unregistered ? "" : posture.Gstin),
                IsInputTaxCreditEligible = original?.IsInputTaxCreditEligible ??
                    PurchaseTaxTreatment.IsInputTaxCreditEligible(posture.GstScheme),
                Narration = req.Narration,
                CreatedAt = DateTime.Now, CreatedBy = _session.CurrentUser?.Username };
            CloudPurchaseReturnNumberReservation? cloudReservation = null;
            // When sync is on, the return must point to a bill with a cloud identity. The number
            // and sync id are reserved here and used again when the return is queued.
            if (_cloud.IsActive(db))
            {
                var parentSync = original?.CloudDocumentSyncId;
                if (parentSync == null)
                    return Result<DebitNote>.Fail("A cloud Purchase Return must be linked to a synchronized purchase bill.");
                var reserved = _cloud.NextDebitNoteNumber(db, year);
                if (!reserved.Success)
                    return Result<DebitNote>.Fail(reserved.Error!);
                cloudReservation = reserved.Value!;
                note.CloudDocumentSyncId = cloudReservation.NoteSyncId;
            }
            // Shared across every line and passed to each PrepareOutward call, so serial choices
            // of earlier lines are visible to later ones.
            var pendingSerialsByLine = new HashSet<int>();
            var taken = new Dictionary<int, decimal>(); // per item, across all lines of THIS return
            foreach (var line in req.Lines)
            {
                // The slab and primary unit are loaded for the standalone tax calculation and the
                // display-unit fallback.
                var item = db.Items.Include(i => i.TaxSlab).Include(i => i.PrimaryUnit).First(i => i.Id == line.ItemId);
                var slab = item.TaxSlab;
                // Items that need whole quantities refuse fractions, for example 2.5 pieces.
                if (QuantityUnitRules.RequiresWholeQuantity(item, company.BusinessType) &&
                    line.Quantity != decimal.Truncate(line.Quantity))
                    return Result<DebitNote>.Fail($"{item.ItemName} return quantity must be a whole number.\n{item.ItemName} की वापसी मात्रा पूरी संख्या में रखें।");
                // Untrusted UI/API input must never make a stock or accounting calculation throw.
                var invalidPack = PackUnitService.ValidateInput(item, line);
                if (!invalidPack.Success) return Result<DebitNote>.Fail(invalidPack.Error!);

                // Serial-tracked goods cannot return as an anonymous count: the exact
                // machine units must be named.
                Queue<ItemSerial>? leaving = null;
                // Serial handling applies when the item is serial-tracked, or when serials were
                // supplied for it anyway.
                if (!item.IsService && (item.SerialTracking != SerialTracking.None ||
                                        line.Serials is { Count: > 0 }))
                {
                    var suppliedSerials = SerialService.PrepareOutward(
                        db, item, line.Serials, line.Quantity, pendingSerialsByLine);
                    if (!suppliedSerials.Success)
                        return Result<DebitNote>.Fail(suppliedSerials.Error!);
                    // The named units are queued and handed out slice by slice below, so each
                    // stored row gets only as many serials as its quantity.
                    leaving = new Queue<ItemSerial>(suppliedSerials.Value!);
                }

                // The credit must match what was actually charged for this item on the bill,
                // and can't exceed the bill. On the bill's own rate — not a (possibly edited) one.
                decimal rate = line.Rate;
                if (original != null)
                {
                    if (!boughtOn.TryGetValue(item.Id, out var bought))
                        return Result<DebitNote>.Fail($"{item.ItemName} was not on bill {original.InvoiceNumber} — it cannot be returned against this bill.\n{item.ItemName} इस बिल में नहीं था।");
                    // The bill's first rate for the item replaces the request's rate, and a bill
                    // slice later replaces it again with its own line rate.
                    rate = bought.Rate;
                    var was = returnedByItem.GetValueOrDefault(item.Id);
                    // This item-level check uses the bill's totals. With 9 bought and 4 already
                    // returned, up to 5 may go.
                    if (line.Quantity > bought.Quantity - was + 0.0001m)
                        return Result<DebitNote>.Fail(
                            $"Cannot return {line.Quantity:0.##} × {item.ItemName}.\n" +
                            $"Bought {bought.Quantity:0.##}, already returned {was:0.##}, only {bought.Quantity - was:0.##} left.\n{item.ItemName}: सिर्फ़ {bought.Quantity - was:0.##} वापस हो सकते हैं।");
                }

                // The running total covers every row of this request. With 5 in stock, rows of 3
                // and 3 fail on the second row, at 6.
                var takenQty = taken[item.Id] = taken.GetValueOrDefault(item.Id) + line.Quantity;
                if (!item.IsService && item.CurrentStockQty < takenQty)
                    return Result<DebitNote>.Fail(
                        $"Not enough stock of {item.ItemName} to return (have {item.CurrentStockQty:0.##}, returning {takenQty:0.##}).\n{item.ItemName} का स्टॉक कम है — शायद बिक चुका है।");

                var slices = new List<(PurchaseInvoiceItem? source, decimal sliceQty, decimal priorQty)>();
                // These are the item's bill lines in Id order, or only the one line the request
                // names.
                var targetLines = original?.Items
                    .Where(l => l.ItemId == item.Id &&
                                (!line.OriginalLineId.HasValue || l.Id == line.OriginalLineId.Value))
                    .OrderBy(l => l.Id)
                    .ToList();
                if (targetLines != null)
                {
                    if (line.OriginalLineId.HasValue && targetLines.Count == 0)
                        return Result<DebitNote>.Fail(
                            $"That line of {item.ItemName} is not on bill {original!.InvoiceNumber} - reload the bill and try again.");
                    // A row that names a bill line is held to that line's remaining quantity, and
                    // the batch appears in the message when there is one.
                    if (line.OriginalLineId.HasValue)
                    {
                        var originalLine = line.OriginalLineId.Value;
                        var lineRemaining = remaining.GetValueOrDefault(originalLine);
                        if (line.Quantity > lineRemaining + 0.0001m)
                        {
                            var batchLabel = string.IsNullOrWhiteSpace(targetLines[0].BatchNumber)
                                ? string.Empty : $" (batch {targetLines[0].BatchNumber})";
                            return Result<DebitNote>.Fail(
                                $"Cannot return {line.Quantity:0.##} × {item.ItemName}{batchLabel}: only {lineRemaining:0.##} left on this line of the bill.\n" +
                                $"{item.ItemName}: इस लाइन से सिर्फ़ {lineRemaining:0.##} वापस हो सकते हैं।");
                        }
                    }
                    // rowPriorQty holds the part of this row's quantity not yet placed on a bill
                    // line.
                    var rowPriorQty = line.Quantity;
                    foreach (var target in targetLines)
                    {
                        if (rowPriorQty <= 0) break;
                        var targetRemaining = remaining.GetValueOrDefault(target.Id);
                        // Bill lines are filled in Id order. If line A has 2 left and line B 4,
                        // returning 3 puts 2 on A and 1 on B.
                        var sliceQty = Math.Min(targetRemaining, rowPriorQty);
                        if (sliceQty <= 0) continue;
                        // The prior quantity is what earlier returns and earlier rows of this
                        // return have already taken from the bill line. It is the starting point
                        // for Slice.
                        slices.Add((target, sliceQty, target.Quantity - targetRemaining));
                        remaining[target.Id] = targetRemaining - sliceQty;
                        rowPriorQty -= sliceQty;
                    }
                    // Quantity that no bill line could absorb means the remaining figures shifted
                    // since the screen loaded.
                    if (rowPriorQty > 0.0001m)
                        return Result<DebitNote>.Fail(
                            $"{item.ItemName}: purchase-line return quantities do not add up — reload and retry.");
                }
                else
                {
                    // A standalone row becomes one slice with no source and no prior quantity.
                    slices.Add((null, line.Quantity, 0));
                }

                foreach (var (source, sliceQty, priorQty) in slices)
                {
                    // Split within each original bill line so basis-adjusted passed-through tax
                    // is never smeared into line cost. Later slices absorb rounding remainders.
                    decimal Slice(decimal original) => Rounding.Money(
                        Rounding.Money(original * (priorQty + sliceQty) / source!.Quantity) -
                        Rounding.Money(original * priorQty / source.Quantity));
                    decimal taxable;
                    decimal cgst, sgst, igst, cess, lineTotal;
                    decimal cgstRate, sgstRate, igstRate, cessRate;
                    if (source != null)
                    {
                        taxable = Slice(source.Taxable);
                        cgst = Slice(source.CgstAmount);
                        sgst = Slice(source.SgstAmount);
                        igst = Slice(source.IgstAmount);
                        cess = Slice(source.CessAmount);
                        lineTotal = Rounding.Money(taxable + cgst + sgst + igst + cess);
                        cgstRate = source.CgstRate; sgstRate = source.SgstRate;
                        igstRate = source.IgstRate; cessRate = source.CessRate;
                        rate = source.Rate;
                    }
                    else
                    {
                        // Standalone lines are priced from the item's tax slab, tax exclusive, at
                        // the request's rate.
                        var t = _tax.ComputeLine(sliceQty, rate, 0, taxType, slab.CgstRate, slab.SgstRate,
                            slab.IgstRate, slab.CessRate, SalePriceTaxMode.Exclusive);
                        taxable = t.Taxable; cgst = t.CgstAmount; sgst = t.SgstAmount; igst = t.IgstAmount;
                        cess = t.CessAmount; lineTotal = t.LineTotal;
                        cgstRate = t.CgstRate; sgstRate = t.SgstRate; igstRate = t.IgstRate; cessRate = t.CessRate;
                    }

                    // The factor is floored at 1. Each display value falls back from the bill
                    // line, to the request, to the item.
                    var hsnUnits = Math.Max(1, source?.BaseUnitsPerDisplayUnit ?? line.BaseUnitsPerDisplayUnit);
                    var displayUnit = source?.DisplayUnit ?? (line.DisplayUnit ?? item.PrimaryUnit?.Symbol ?? item.PrimaryUnit?.Name);
                    var displayRate = source?.DisplayRate ?? line.DisplayRate ?? rate * hsnUnits;
                    var displayMrp = source?.DisplayMrp ?? line.DisplayMrp ?? item.Mrp * hsnUnits;
                    var batch = source?.BatchNumber ?? line.BatchNumber;
                    var expiry = source?.BatchExpiry ?? line.BatchExpiry;
                    note.Items.Add(new DebitNoteItem
                    {
                        PendingSerials = leaving == null ? null
                            : Enumerable.Range(0, (int)Math.Min(sliceQty, leaving.Count))
                                .Select(_ => leaving.Dequeue()).ToList(),
                        ItemId = item.Id, Quantity = sliceQty, UnitId = item.PrimaryUnitId,
                        OriginalPurchaseInvoiceItemId = source?.Id,
                        HsnCode = source?.HsnCode ?? item.HsnCode,
                        BatchId = source?.BatchId,
                        DisplayQuantity = sliceQty / hsnUnits,
                        DisplayUnit = displayUnit,
                        DisplayRate = displayRate,
                        DisplayMrp = displayMrp,
                        BaseUnitsPerDisplayUnit = hsnUnits,
                        BatchNumber = batch, BatchExpiry = expiry,
                        Rate = rate,
                        Taxable = taxable, CgstRate = cgstRate, SgstRate = sgstRate,
                        IgstRate = igstRate, CessRate = cessRate,
                        CgstAmount = cgst, SgstAmount = sgst, IgstAmount = igst,
                        CessAmount = cess, LineTotal = lineTotal, CreatedAt = DateTime.Now,
                    });
                }
            }

            // Header totals are summed from the stored slices, so they always match the lines.
            note.TotalTaxable = note.Items.Sum(i => i.Taxable);
            note.TotalCgst = note.Items.Sum(i => i.CgstAmount);
            note.TotalSgst = note.Items.Sum(i => i.SgstAmount);
            note.TotalIgst = note.Items.Sum(i => i.IgstAmount);
            note.TotalCess = note.Items.Sum(i => i.CessAmount);
            var gt = note.TotalTaxable + note.TotalCgst + note.TotalSgst + note.TotalIgst + note.TotalCess;
            // The grand total is rounded, and the difference is kept as RoundOff for the ledger.
            var (payable, roundOff) = Rounding.RoundInvoiceTotal(gt);
            note.RoundOff = roundOff; note.GrandTotal = payable;
            note.AmountInWords = AmountInWords.ToRupees(payable);
            // The number is taken only after every check has passed, from the cloud reservation
            // when there is one, otherwise from the DBN series.
            note.NoteNumber = cloudReservation?.Number ??
                _numbers.Next(db, year.Id, VoucherType.DebitNote, "DBN");

            db.DebitNotes.Add(note);
            // Saving here gives the note and its rows their ids, which serial movements, stock
            // rows and ledger rows need.
            db.SaveChanges();

            var partyName = party.Name;
            foreach (var row in note.Items.Where(r => r.PendingSerials?.Count > 0))
                _serials.RecordOutward(db, row.PendingSerials!, SerialMovementKind.PurchaseReturn,
                    SerialStatus.ReturnedToSupplier, note.NoteDate, note.Id, row.Id, note.NoteNumber, partyName);

            // Send the goods back.
            foreach (var line in note.Items)
            {
                var item = db.Items.First(i => i.Id == line.ItemId);
                if (!item.IsService)
                {
                    // Batch lines leave their batch first. A failure returns inside the
                    // uncommitted transaction, which rolls back.
                    if (line.BatchId is { } batchId)
                    {
                        var batchResult = _batches.RemoveFrom(db, batchId, line.Quantity, item.ItemName);
                        if (!batchResult.Success) return Result<DebitNote>.Fail(batchResult.Error!);
                    }
                    item.CurrentStockQty -= line.Quantity;
                    var accountingCost = PurchaseTaxTreatment.AccountingCost(
                        line, note.IsInputTaxCreditEligible);
                    db.StockTransactions.Add(new StockTransaction
                    {
                        ItemId = item.Id, TransactionDate = note.NoteDate, TransactionType = VoucherType.DebitNote,
                        ReferenceId = note.Id, ReferenceNumber = note.NoteNumber, QtyOut = line.Quantity,
                        Rate = line.Quantity == 0 ? 0
                            : PackUnitService.RoundRate(accountingCost / line.Quantity),
                        ValueOut = accountingCost, CreatedAt = DateTime.Now,
                    });
                }
            }

            // Ledgers: original Purchase splits taxable vs tax, so reversing it credits
            // Purchase and the input taxes. Debit goes to the party (reducing
            // supplier dues) or to Cash for a cash-back return.
            var ledgerId = new Func<string, int>(name => db.Ledgers.Where(l => l.Name == name)
                .Select(l => l.Id).First());
            // Ledger rows are dated on the note date and filed in the year chosen above.
            var post = new LedgerPoster(db, VoucherType.DebitNote, note.Id, note.NoteNumber,
                note.NoteDate, year.Id);
            if (!note.IsInputTaxCreditEligible)
            {
                var inclusiveReversal = note.TotalTaxable + note.TotalCgst + note.TotalSgst +
                                        note.TotalIgst + note.TotalCess;
                post.Credit(ledgerId("Purchase"), inclusiveReversal,
                    "Purchase Return " + note.NoteNumber + " (GST included in cost)");
            }
            else
            {
                post.Credit(ledgerId("Purchase"), note.TotalTaxable, "Purchase Return " + note.NoteNumber);
                if (taxType == TaxType.IntraState)
                {
                    post.Credit(ledgerId("Input CGST"), note.TotalCgst, "Input CGST reversal");
                    post.Credit(ledgerId("Input SGST"), note.TotalSgst, "Input SGST reversal");
                }
                else
                {
                    post.Credit(ledgerId("Input IGST"), note.TotalIgst, "Input IGST reversal");
                }
                post.Credit(ledgerId("Input Cess"), note.TotalCess, "Input Cess reversal");
            }
            post.RoundOff(ledgerId("Round Off"), note.RoundOff);
            if (req.RefundMode == RefundMode.Cash)
                post.Debit(ledgerId("Cash"), note.GrandTotal, "Cash back " + note.NoteNumber);
            else
                post.Debit(party.LedgerId, note.GrandTotal, "Debit Note " + note.NoteNumber);
            post.AssertBalanced();

            // A cash return is settled by the cash itself. Anything else is allocated against the
            // supplier's bills, starting from the named bill when there is one.
            if (req.RefundMode != RefundMode.Cash)
                _settlements.AllocateDebitNote(db, party.Id, note.Id, note.GrandTotal, req.AgainstPurchaseInvoiceId);
            if (cloudReservation != null)
            {
                // Queuing runs inside the transaction, so the return and its upload entry are
                // committed together.
                var enqueued = _cloud.EnqueueReturn(db, note, req.RefundMode, year, cloudReservation);
                if (!enqueued.Success) return Result<DebitNote>.Fail(enqueued.Error!);
            }
            db.SaveChanges();
            tx.Commit();
            // The log is written only after commit, so a rolled-back return leaves no audit entry.
            _audit.Log("Post", nameof(DebitNote), note.NoteNumber,
                $"₹{note.GrandTotal:N2}" + (original != null ? " against " + original.InvoiceNumber : ""));
            return Result<DebitNote>.Ok(note);
        }
        catch (Exception ex)
        { tx.Rollback(); return Result<DebitNote>.Fail("Failed to save debit note: " + ex.Message); }
    }

    /// <summary>For a bill: how many units of each bill line still haven't been returned against it — the ceiling for the next return.</summary>
    public Dictionary<int, decimal> RemainingByLine(int invoiceId)
    {
        using var db = _factory.CreateDbContext();
        // Both queries are materialised before becoming tuples, because ReturnLineRules works on
        // in-memory sequences.
        var bought = db.PurchaseInvoiceItems.Where(l => l.PurchaseInvoiceId == invoiceId)
            .Select(l => new { l.Id, l.ItemId, l.Quantity }).ToList()
            .Select(l => (l.Id, l.ItemId, l.Quantity));
        var returned = db.DebitNoteItems
            .Where(di => di.DebitNote.AgainstPurchaseInvoiceId == invoiceId &&
                         di.DebitNote.Status == InvoiceStatus.Active)
            .Select(di => new { di.OriginalPurchaseInvoiceItemId, di.ItemId, di.Quantity }).ToList()
            .Select(di => (di.OriginalPurchaseInvoiceItemId, di.ItemId, di.Quantity));
        return ReturnLineRules.RemainingByLine(bought, returned);
    }

    /// <summary>
    /// A per-item version: units bought on the bill minus units on final returns against it. Bought
    /// 9 and returned 4 gives 5. Items that were returned but are not on the bill do not appear.
    /// </summary>
    public Dictionary<int, decimal> RemainingToReturn(int invoiceId)
    {
        using var db = _factory.CreateDbContext();
        var bought = db.PurchaseInvoiceItems.Where(l => l.PurchaseInvoiceId == invoiceId)
            .Select(l => new { l.ItemId, l.Quantity }).ToList()
            .GroupBy(l => l.ItemId).ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));
        var returned = db.DebitNoteItems.Where(di => di.DebitNote.AgainstPurchaseInvoiceId == invoiceId && di.DebitNote.Status == InvoiceStatus.Active)
            .Select(di => new { di.ItemId, di.Quantity }).ToList()
            .GroupBy(di => di.ItemId).ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));
        return bought.ToDictionary(kv => kv.Key, kv => kv.Value - returned.GetValueOrDefault(kv.Key));
    }

    public DebitNote? Get(int id)
    {
        using var db = _factory.CreateDbContext();
        // Loads the supplier and each line's item with the note, so callers can show them after
        // the context is disposed.
        return db.DebitNotes.Include(n => n.Party).Include(n => n.Items).ThenInclude(l => l.Item)
            .FirstOrDefault(n => n.Id == id);
    }

    /// <summary>
    /// Both date ends are inclusive. The text is trimmed, and an empty text leaves only the date
    /// filter. Otherwise the note number or supplier name must contain it, compared in lower case.
    /// </summary>
    private static IQueryable<DebitNote> SearchQuery(BillingDbContext db, DateTime from, DateTime to, string? text)
    {
        text = (text ?? "").Trim();
        var q = db.DebitNotes.Include(n => n.Party).Where(n => n.NoteDate >= from && n.NoteDate <= to);
        if (text.Length > 0)
            q = q.Where(n => n.NoteNumber.ToLower().Contains(text.ToLower()) || n.Party.Name.ToLower().Contains(text.ToLower()));
        return q;
    }

    /// <summary>
    /// Uses the same filter as Search, so a count and a page always agree.
    /// </summary>
    public int CountSearch(DateTime from, DateTime to, string? text)
    { using var db = _factory.CreateDbContext(); return SearchQuery(db, from, to, text).Count(); }

    public List<DebitNoteRow> Search(DateTime from, DateTime to, string? text, int take = 2000)
    {
        using var db = _factory.CreateDbContext();
        // Newest notes first by Id, capped at take, with 2000 as the default.
        var notes = SearchQuery(db, from, to, text).OrderByDescending(n => n.Id).Take(take).ToList();
        var billIds = notes.Where(n => n.AgainstPurchaseInvoiceId.HasValue).Select(n => n.AgainstPurchaseInvoiceId!.Value).Distinct().ToList();
        var bills = db.PurchaseInvoices.Where(i => billIds.Contains(i.Id)).ToDictionary(i => i.Id, i => i.InvoiceNumber);   // the bill this return is for — "" if it wasn't against a bill you have
        return notes.Select(n => new DebitNoteRow(
            n.Id, n.NoteNumber, n.NoteDate, n.Party?.Name ?? "",
            n.AgainstPurchaseInvoiceId.HasValue ? bills.GetValueOrDefault(n.AgainstPurchaseInvoiceId.Value, "") : "",
            n.GrandTotal, n.Status.ToString(), n.Narration)).ToList();
    }

    /// <summary>The original purchase bill a return is adjusting — number and date — or none.</summary>
    public (string InvoiceNumber, DateTime InvoiceDate)? AgainstBillOf(int debitNoteId)
    {
        using var db = _factory.CreateDbContext();
        // The projection yields null both when the note is missing and when it was not raised
        // against a bill.
        var billId = db.DebitNotes.Where(n => n.Id == debitNoteId).Select(n => n.AgainstPurchaseInvoiceId).FirstOrDefault();
        if (!billId.HasValue) return null;
        var bill = db.PurchaseInvoices.Where(i => i.Id == billId.Value).Select(i => new { i.InvoiceNumber, i.InvoiceDate }).FirstOrDefault();
        // A bill id that points to no bill also gives null.
        return bill == null ? null : (bill.InvoiceNumber, bill.InvoiceDate);
    }

    /// <summary>For each purchase bill, how much has gone back against it (debit notes raised) — a bill's
    /// "return" flag. Bills with none are left out.</summary>
    public Dictionary<int, decimal> ReturnedByInvoice(IEnumerable<int> invoiceIds)
    {
        // The ids are read once, and an empty list returns without opening a context.
        var ids = invoiceIds.ToList();
        if (ids.Count == 0) return new Dictionary<int, decimal>();
        using var db = _factory.CreateDbContext();
        // Only final notes count. Returns of 1180 and 500 against one bill give 1680 for that
        // bill.
        return db.DebitNotes.Where(n => n.Status == InvoiceStatus.Active && n.AgainstPurchaseInvoiceId != null && ids.Contains(n.AgainstPurchaseInvoiceId!.Value))
            .Select(n => new { InvoiceId = n.AgainstPurchaseInvoiceId!.Value, n.GrandTotal }).ToList()
            .GroupBy(n => n.InvoiceId).ToDictionary(g => g.Key, g => g.Sum(n => n.GrandTotal));
    }

    /// <summary>
    /// Cancels a local return dated today. The checks come first: present, not cancelled, books not
    /// locked, year open. Then serials are reversed, then stock and ledgers, then the cloud
    /// cancellation is queued. Commit and audit come last, and any exception rolls everything back.
    /// </summary>
    public Result Cancel(int id, string? reason = null)
    {
        using var db = _factory.CreateDbContext();
        using var tx = db.Database.BeginTransaction();
        try
        {
            var n = db.DebitNotes.Include(x => x.Items).FirstOrDefault(x => x.Id == id);
            if (n == null) return Result.Fail("Return not found.");
            // The supplier lock is taken before the status and period checks.
            _settlements.LockPartyForSettlement(db, n.PartyId);
            if (n.Status == InvoiceStatus.Cancelled) return Result.Fail("This return is already cancelled.\nयह वापसी पहले ही रद्द है।");
            // Same rule as editing a bill — a closed period is closed. Without this, a
            // cancellation would silently reinstate stock and payables after books were locked.
            if (_session.CurrentCompany?.BooksLockedUpto is { } lockedTill && n.NoteDate.Date <= lockedTill.Date)
                return Result.Fail($"Books are locked till {lockedTill:dd-MM-yyyy} — this return cannot be cancelled now.\nबही लॉक है।");
            // A missing or locked financial year blocks cancellation, even where the books-lock
            // date would allow it.
            var cancelYear = db.FinancialYears.Find(n.FinancialYearId);
            if (cancelYear == null || cancelYear.IsLocked)
                return Result.Fail(
                    "This return belongs to a closed year and cannot be cancelled.\nयह वापसी बंद साल की है — रद्द नहीं हो सकती।");

            // Today's date is used for the serial movements and the reversal rows, not the note's
            // own date.
            var returnedDate = DateOnly.FromDateTime(DateTime.Today);
            // The serials this return marked Returned go back to InStock first. A failure stops
            // the cancellation before any stock or ledger change.
            var serialReturn = _serials.Reverse(db,
                SerialMovementKind.PurchaseReturn, n.Items.Select(i => i.Id).ToList(),
                SerialStatus.ReturnedToSupplier, SerialStatus.InStock,
                SerialMovementKind.CancelledDocument, returnedDate.ToDateTime(TimeOnly.MinValue),
                n.Id, n.NoteNumber, null);
            if (!serialReturn.Success) return serialReturn;

            var reversed = ReverseStoredDebitNote(db, n,
                returnedDate.ToDateTime(TimeOnly.MinValue), _session.CurrentUser?.Username);
            if (!reversed.Success) return reversed;
            // When sync is on, the cancellation is queued inside the same transaction, with
            // today's date and the reason.
            if (_cloud.IsActive(db))
            {
                var change = _cloud.EnqueueReturnCancellation(db, n, returnedDate, reason);
                if (!change.Success) return change;
            }
            db.SaveChanges(); tx.Commit();
            // The reason is added to the audit text only when one was given.
            _audit.Log("Cancel", nameof(DebitNote), n.NoteNumber, $"₹{n.GrandTotal:N2}" + (reason == null ? "" : " · " + reason));
            return Result.Ok();
        }
        catch (Exception ex) { tx.Rollback(); return Result.Fail("Cancel failed: " + ex.Message); }
    }

    /// <summary>
    /// Resolves a ledger id by its exact name. First throws when no ledger has that name.
    /// </summary>
    private static int LedgerId(BillingDbContext db, string name)
        => db.Ledgers.Where(l => l.Name == name).Select(l => l.Id).First();
    /// <summary>
    /// Quantities and amounts already returned against one bill line, summed over final notes.
    /// Empty stands for a line with no returns yet.
    /// </summary>
    private sealed record PriorReturn(
        decimal Quantity, decimal Taxable, decimal Cgst, decimal Sgst,
        decimal Igst, decimal Cess)
    {
        public static readonly PriorReturn Empty = new(0, 0, 0, 0, 0, 0);
    }
}
