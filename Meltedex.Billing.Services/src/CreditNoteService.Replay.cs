/*
 * Replays a cloud-synced sales return inside the caller's open transaction and returns either the
 * stored credit note or a refusal code with a message. Checks run from cheapest to costliest:
 * command shape, document identity, firm state, financial year, numbering lease, number reuse,
 * party and original bill, then each line against its original sale and what earlier returns
 * already took. Nothing is added to the context until every check has passed. Once they pass, the
 * note is saved, stock and batches are restored, the ledger and allocations are posted, and the
 * lease records the number as accepted.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
namespace Meltedex.Billing.Services;

public partial class CreditNoteService
{
    /// <summary>
    /// cloudUpload selects the mode: when true, the firm must have a cutover row and the note
    /// number must come from a device's Sales Return lease; when false, a firm link row is checked
    /// and no lease is consulted.
    /// </summary>
    private CloudSalesReturnReplayOutcome Replay(BillingDbContext db, SalesReturnCommandV1 command, bool cloudUpload)
    {
        // Every read and write below relies on the caller's single transaction, so a refused or
        // failed replay can be undone as a unit.
        if (db.Database.CurrentTransaction is null) throw new InvalidOperationException("A synchronized Sales Return requires a transaction.");
        var shape = CloudSalesReturnCommand.Validate(command); if (!shape.Success) return CloudSalesReturnReplayOutcome.Refuse(CloudPostingRefusal.Malformed, shape.Error!);
        // Checked before anything else, so a replay of an already stored note is refused early.
        if (db.CreditNotes.Any(x => x.CloudDocumentSyncId == command.NoteSyncId)) return CloudSalesReturnReplayOutcome.Refuse(CloudPostingRefusal.DocumentIdentityAlreadyUsed, "That Sales Return identity already belongs to another operation.");
        // An Active cutover or a Linked firm link is required, and the refusal code used depends
        // on the mode.
        if (cloudUpload ? !db.CloudCutovers.AsNoTracking().Any(x => x.State == CloudCutoverState.Active && x.CloudFirmId == command.CloudFirmId) : !db.CloudFirmLinks.AsNoTracking().Any(x => x.LinkState == CloudFirmLinkState.Linked && x.CloudFirmId == command.CloudFirmId)) return CloudSalesReturnReplayOutcome.Refuse(cloudUpload ? CloudPostingRefusal.CutoverNotActive : CloudPostingRefusal.FirmNotLinked, "These books are not active for the return's cloud firm.");
        var year = db.FinancialYears.FirstOrDefault(x => x.SyncId == command.FinancialYearSyncId); if (year is null) return CloudSalesReturnReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown, "The financial year has not arrived yet.");
        // NoteDate becomes midnight and is compared with the year's bounds inclusively, so a
        // return dated on EndDate is accepted.
        var noteDate = command.NoteDate.ToDateTime(TimeOnly.MinValue); if (noteDate < year.StartDate.Date || noteDate > year.EndDate.Date) return CloudSalesReturnReplayOutcome.Refuse(CloudPostingRefusal.OutsideFinancialYear, "The return date is outside its financial year.");
        // These stay null and 0 when cloudUpload is false, and the lease step near the end is then
        // skipped.
        OfflineDocumentSeries? series = null; int expectedNumber = 0;
        if (cloudUpload)
        {
            series = db.OfflineDocumentSeries.AsNoTracking().FirstOrDefault(x => x.AssignmentId == command.SeriesAssignmentId);
            // The device is looked up only through the lease, so an unknown lease and an unknown
            // device give the same refusal.
            var device = series is null ? null : db.CloudDeviceRegistrations.AsNoTracking().FirstOrDefault(x => x.Id == series.CloudDeviceRegistrationId);
            if (series is null || device is null) return CloudSalesReturnReplayOutcome.Refuse(CloudPostingRefusal.DeviceUnknown, "The Sales Return numbering lease has not arrived yet.");
            if (device.DeviceId != command.DeviceId) return CloudSalesReturnReplayOutcome.Refuse(CloudPostingRefusal.NumberNotOwnedByDevice, "The Sales Return number belongs to another device.");
            if (series.SeriesType != VoucherType.CreditNote || series.FinancialYearId != year.Id) return CloudSalesReturnReplayOutcome.Refuse(CloudPostingRefusal.SeriesMismatch, "The number was not issued by a Sales Return series.");
            // ValidateShape checks the number against the lease's prefix, suffix and padding and
            // outputs the sequence number that RecordAccepted later receives.
            var numberRefusal = CloudPostingNumberPolicy.ValidateShape(command.NoteNumber, series.Prefix, series.Suffix, series.PadWidth, out expectedNumber);
            if (numberRefusal != CloudPostingRefusal.None) return CloudSalesReturnReplayOutcome.Refuse(numberRefusal, "The Sales Return number was not issued by this device.");
        }
        // Numbers must be unique within a financial year in both modes, not only among
        // lease-issued ones.
        if (db.CreditNotes.Any(x => x.FinancialYearId == year.Id && x.NoteNumber == command.NoteNumber)) return CloudSalesReturnReplayOutcome.Refuse(CloudPostingRefusal.NumberAlreadyUsed, "That Sales Return number is already used.");
        if (MobileDocumentNumberVoids.IsVoid(db, VoucherType.CreditNote, year.Id, command.NoteNumber)) return CloudSalesReturnReplayOutcome.Refuse(CloudPostingRefusal.NumberAlreadyUsed, "NUMBER_VOIDED: That number was recorded as unused and void, so no document may carry it.");
        var party = db.Parties.FirstOrDefault(x => x.SyncId == command.PartySyncId);
        var original = db.SalesInvoices.Include(x => x.Items).FirstOrDefault(x => x.CloudDocumentSyncId == command.OriginalInvoiceSyncId);
        if (party is null || original is null) return CloudSalesReturnReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown, "The customer or original bill has not arrived yet.");
        // The GSTIN pair is compared only when both sides have one, and the comparison ignores
        // case; every other header field must match exactly.
        if (original.PartyId != party.Id || original.Status != InvoiceStatus.Active || noteDate < original.InvoiceDate.Date || command.PlaceOfSupplyStateCode != original.PlaceOfSupplyStateCode || command.TaxType != (int)original.TaxType || command.GstScheme != (int)original.GstSchemeSnapshot || (command.FirmGstinSnapshot is not null && original.FirmGstinSnapshot is not null && !string.Equals(command.FirmGstinSnapshot, original.FirmGstinSnapshot, StringComparison.OrdinalIgnoreCase)) || command.CompositionCategory != (int)original.CompositionCategorySnapshot) return CloudSalesReturnReplayOutcome.Refuse(CloudPostingRefusal.Malformed, "The Sales Return does not match its original bill.");
        _settlements.LockPartyForSettlement(db, party.Id);
        var soldItems = original.Items.OrderBy(x => x.Id).ToList();
        // Only earlier Active notes against this bill with a link to an original line count toward
        // what has already been returned.
        var priorRows = db.CreditNoteItems.Where(x => x.CreditNote.AgainstSalesInvoiceId == original.Id && x.CreditNote.Status == InvoiceStatus.Active && x.OriginalSalesInvoiceItemId != null).Select(x => new { Original = x.OriginalSalesInvoiceItemId!.Value, x.Quantity, x.Taxable, x.CgstAmount, x.SgstAmount, x.IgstAmount, x.CessAmount, x.CompositionTurnover, x.AllocatedBillDiscount }).ToList();
        // Totals per original line; for example, two earlier returns of 2 and 3 units of the same
        // line give Quantity 5.
        var prior = priorRows.GroupBy(x => x.Original).ToDictionary(x => x.Key, x => new PriorReturn(x.Sum(y => y.Quantity), x.Sum(y => y.Taxable), x.Sum(y => y.CgstAmount), x.Sum(y => y.SgstAmount), x.Sum(y => y.IgstAmount), x.Sum(y => y.CessAmount), x.Sum(y => y.CompositionTurnover), x.Sum(y => y.AllocatedBillDiscount)));
        // Stored expiries are DateTime and wire expiries are DateOnly, so the time part is dropped
        // before comparing.
        static DateOnly? DateOnlyValue(DateTime? value) => value.HasValue ? DateOnly.FromDateTime(value.Value) : null;
        // Header totals are copied as sent; of these only the composition levy is rechecked below.
        // The original's GSTIN wins when it has one.
        var note = new CreditNote { Status = InvoiceStatus.Active, CloudDocumentSyncId = command.NoteSyncId, NoteNumber = command.NoteNumber, NoteDate = noteDate, PartyId = party.Id, FinancialYearId = year.Id, AgainstSalesInvoiceId = original.Id, PlaceOfSupplyStateCode = command.PlaceOfSupplyStateCode, TaxType = (TaxType)command.TaxType, GstSchemeSnapshot = (GstScheme)command.GstScheme, FirmGstinSnapshot = original.FirmGstinSnapshot ?? command.FirmGstinSnapshot, CompositionCategorySnapshot = (CompositionCategory)command.CompositionCategory, Narration = command.Narration, TotalTaxable = command.TotalTaxable.Value, TotalCgst = command.TotalCgst.Value, TotalSgst = command.TotalSgst.Value, TotalIgst = command.TotalIgst.Value, TotalCess = command.TotalCess.Value, BillDiscount = command.BillDiscount.Value, RoundOff = command.RoundOff.Value, GrandTotal = command.GrandTotal.Value, CompositionTurnover = command.CompositionTurnover.Value, CompositionCgstAmount = command.CompositionCgstAmount.Value, CompositionSgstAmount = command.CompositionSgstAmount.Value, AmountInWords = AmountInWords.ToRupees(command.GrandTotal.Value), CreatedAt = DateTime.Now, CreatedBy = "Cloud sync" };
        foreach (var wire in command.Lines)
        {
            // Any refusal in this loop returns before the note reaches the context, so nothing is
            // staged.
            if (wire.OriginalInvoiceLineNumber > soldItems.Count) return Refuse("An original Sales Return line does not exist.", CloudPostingRefusal.TotalsDisagree);
            var sold = soldItems[wire.OriginalInvoiceLineNumber - 1];
            var item = db.Items.FirstOrDefault(x => x.SyncId == wire.ItemSyncId); var unit = db.Units.AsNoTracking().FirstOrDefault(x => x.SyncId == wire.UnitSyncId);
            if (item is null || unit is null) return Refuse("A returned item or unit has not arrived yet.", CloudPostingRefusal.MasterUnknown);
            if (sold.ItemId != item.Id || sold.UnitId != unit.Id) return Refuse("A returned line does not match the original bill.", CloudPostingRefusal.TotalsDisagree);
            ItemBatch? batch = null;
            if (wire.BatchSyncId is { } batchSync) { batch = db.ItemBatches.FirstOrDefault(x => x.SyncId == batchSync); if (batch is null) return Refuse("A returned batch has not arrived yet.", CloudPostingRefusal.BatchUnknown); }
            // Comparing BatchId with batch?.Id also refuses a batch on a return whose sale had
            // none, and the reverse.
            if (sold.BatchId != batch?.Id || sold.SalePriceTaxMode != (SalePriceTaxMode)wire.SalePriceTaxMode || sold.Rate != wire.Rate.Value || sold.CgstRate != wire.CgstRate.Value || sold.SgstRate != wire.SgstRate.Value || sold.IgstRate != wire.IgstRate.Value || sold.CessRate != wire.CessRate.Value || sold.HsnCode != wire.HsnCode || sold.DisplayUnit != wire.DisplayUnit || sold.DisplayRate != wire.DisplayRate.Value || sold.DisplayMrp != wire.DisplayMrp.Value || sold.BaseUnitsPerDisplayUnit != wire.BaseUnitsPerDisplayUnit.Value || sold.BatchNumber != wire.BatchNumber || DateOnlyValue(sold.BatchExpiry) != wire.BatchExpiry) return Refuse("A Sales Return line contradicts the original sale.", CloudPostingRefusal.TotalsDisagree);
            // remaining is the sold quantity minus everything earlier returns took from this line.
            var already = prior.GetValueOrDefault(sold.Id, PriorReturn.Empty); var remaining = sold.Quantity - already.Quantity; var take = wire.Quantity.Value;
            // A tolerance of 0.0005 absorbs decimal noise; with 2 remaining, 2.0004 passes and
            // 2.001 is refused.
            if (take > remaining + .0005m) return Refuse("The original line has already been returned.", CloudPostingRefusal.BatchInsufficient);
            // The return counts as final once it takes what is left within that tolerance, for
            // example 1.9996 of 2.
            var final = take >= remaining - .0005m;
            // Quantities are in base units. Taking 12 with 6 per display unit gives 2. Factors
            // below 1 are treated as 1, and the wire value must match exactly.
            var displayQty = take / Math.Max(1m, sold.BaseUnitsPerDisplayUnit); if (wire.DisplayQuantity.Value != displayQty) return Refuse("The returned display quantity contradicts the original sale.", CloudPostingRefusal.TotalsDisagree);
            // Non-final returns take a proportional rounded share; the final one takes the whole
            // total less what earlier returns took, so rounding leftovers land there. Selling 3
            // units for 100 and returning them one at a time gives 33.33, 33.33, then 33.34.
            decimal ShareOf(decimal total, decimal done) => Rounding.Money(final ? total - done : sold.Quantity == 0 ? 0 : total * take / sold.Quantity);
            // Each amount must equal its computed share exactly; any difference refuses the whole
            // note.
            if (wire.Taxable.Value != ShareOf(sold.Taxable, already.Taxable) || wire.CgstAmount.Value != ShareOf(sold.CgstAmount, already.Cgst) || wire.SgstAmount.Value != ShareOf(sold.SgstAmount, already.Sgst) || wire.IgstAmount.Value != ShareOf(sold.IgstAmount, already.Igst) || wire.CessAmount.Value != ShareOf(sold.CessAmount, already.Cess) || wire.CompositionTurnover.Value != ShareOf(sold.CompositionTurnover, already.Composition) || wire.AllocatedBillDiscount.Value != ShareOf(sold.AllocatedBillDiscount, already.Discount)) return Refuse("The returned values do not match the original sale.", CloudPostingRefusal.TotalsDisagree);
            note.Items.Add(new CreditNoteItem { ItemId = item.Id, UnitId = unit.Id, BatchId = batch?.Id, OriginalSalesInvoiceItemId = sold.Id, Quantity = take, Rate = wire.Rate.Value, SalePriceTaxMode = (SalePriceTaxMode)wire.SalePriceTaxMode, HsnCode = wire.HsnCode, BatchNumber = wire.BatchNumber, BatchExpiry = wire.BatchExpiry?.ToDateTime(TimeOnly.MinValue), DisplayQuantity = wire.DisplayQuantity.Value, DisplayUnit = wire.DisplayUnit, DisplayRate = wire.DisplayRate.Value, DisplayMrp = wire.DisplayMrp.Value, BaseUnitsPerDisplayUnit = wire.BaseUnitsPerDisplayUnit.Value, AllocatedBillDiscount = wire.AllocatedBillDiscount.Value, Taxable = wire.Taxable.Value, CgstRate = wire.CgstRate.Value, SgstRate = wire.SgstRate.Value, IgstRate = wire.IgstRate.Value, CessRate = wire.CessRate.Value, CgstAmount = wire.CgstAmount.Value, SgstAmount = wire.SgstAmount.Value, IgstAmount = wire.IgstAmount.Value, CessAmount = wire.CessAmount.Value, CompositionTurnover = wire.CompositionTurnover.Value, LineTotal = wire.LineTotal.Value, CreatedAt = DateTime.Now });
        }
        // A DbUpdateException from either save becomes a NotStored refusal instead of an
        // exception.
        try
        {
            // Only the second and third tuple values are checked; under other schemes both
            // composition amounts must be zero.
            var levy = note.GstSchemeSnapshot == GstScheme.Composition ? CompositionTaxPolicy.Levy(note.CompositionTurnover, note.CompositionCategorySnapshot) : (0m, 0m, 0m);
            if (note.CompositionCgstAmount != levy.Item2 || note.CompositionSgstAmount != levy.Item3) return CloudSalesReturnReplayOutcome.Refuse(CloudPostingRefusal.TotalsDisagree, "The Sales Return composition levy does not add up.");
            // This first save assigns note.Id, which the stock rows, ledger and allocations below
            // refer to.
            db.CreditNotes.Add(note); db.SaveChanges();
            foreach (var line in note.Items)
            {
                var item = db.Items.First(x => x.Id == line.ItemId);
                // Service items move no stock; for goods the returned quantity goes back to the
                // item, to its batch when there is one, and into a stock row valued at the line's
                // taxable amount.
                if (!item.IsService)
                {
                    item.CurrentStockQty += line.Quantity;
                    if (line.BatchId is { } batch) _batches.RestoreInto(db, batch, line.Quantity);
                    db.StockTransactions.Add(new StockTransaction { ItemId = item.Id, TransactionDate = note.NoteDate, TransactionType = VoucherType.CreditNote, ReferenceId = note.Id, ReferenceNumber = note.NoteNumber, QtyIn = line.Quantity, Rate = line.Rate, ValueIn = line.Taxable, CreatedAt = DateTime.Now });
                }
            }
            PostReturnLedger(db, note, party, (RefundMode)command.RefundMode);
            // A non-null result is a refusal outcome returned as is, after the note has already
            // been saved inside the transaction.
            if (AddReturnAllocations(db, note, party, command.Allocations) is { } badAllocation) return badAllocation;
            // The lease was read without tracking, so it is fetched again here so that
            // RecordAccepted's change is included in the next save.
            if (series is not null) OfflineDocumentSeriesService.RecordAccepted(db.OfflineDocumentSeries.First(x => x.Id == series.Id), expectedNumber);
            db.SaveChanges();
            return new CloudSalesReturnReplayOutcome(CloudPostingRefusal.None, null, note);
        }
        catch (DbUpdateException) { return CloudSalesReturnReplayOutcome.Refuse(CloudPostingRefusal.NotStored, "The Sales Return could not be stored yet."); }
    }
}
