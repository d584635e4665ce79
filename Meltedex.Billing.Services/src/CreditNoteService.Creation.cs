/*
 * Records a sales return as one database transaction and turns it into a credit note with its
 * items, stock movements, ledger voucher and settlement allocation. Checks that need no database
 * run first: lines, duplicates, posting year, scheme policy, line values and the books lock. Then
 * the party is locked and, for a return linked to a bill, quantities and money are capped at what
 * that bill sold less what active credit notes have already returned. Figures are copied or
 * pro-rated from the original lines; a standalone return is priced at the item's current slab. The
 * note is saved once to obtain its keys, the posting rows that use those keys are added, and a
 * second save plus commit finish the work.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Creates a <b>credit note</b> (Sales Return):
/// a true <b>reverse</b> sale — goods come back to stock, tax is reversed
/// (debit side), and the party is due LESS (Accounts Receivable) — or the
/// amount is paid back in cash.
/// Voucher type 7, DEDICATED series (credit note numbers run independently
/// of bill numbers).
/// </summary>
public partial class CreditNoteService
{
    /// <summary>
    /// Each refusal returns a failed Result instead of throwing. Once the transaction is open, an
    /// early return leaves without committing, and any exception is rolled back in the catch block.
    /// </summary>
    public Result<CreditNote> Create(CreditNoteRequest req)
    {
        if (req.Lines.Count == 0)
            return Result<CreditNote>.Fail("Add at least one item.\nकम से कम एक माल डालें।");

        // Refuses requests in which the same return line is repeated, judged by ReturnLineRules,
        // before any database work starts.
        var dupe = ReturnLineRules.DuplicateError(req.Lines);
        if (dupe != null) return Result<CreditNote>.Fail(dupe);

        var company = _session.CurrentCompany;
        // The return lands in the financial year of its own date.
        var choice = PostingYear.For(_factory, _session, req.NoteDate);
        // A refusal from PostingYear is reported before the null check below, so its specific
        // message wins over the generic one.
        if (choice.Refusal != null) return Result<CreditNote>.Fail(choice.Refusal);
        var fy = choice.Year;
        if (company == null || fy == null)
            return Result<CreditNote>.Fail("No active company / financial year.");

        // A standalone return must pass the current period's scheme policy;
        // a linked return is governed by its original bill.
        if (req.AgainstSalesInvoiceId == null)
        {
            // Only standalone returns face the current period's new-document policy; a return
            // linked to a bill inherits that bill's treatment further down.
            var policyError = GstSchemePeriodPolicy.NewDocumentError(company, req.NoteDate);
            if (policyError != null) return Result<CreditNote>.Fail(policyError);
        }
        // The current period's scheme snapshot is the fallback for every field a linked bill does
        // not supply: scheme, category, GSTIN and the taxless flag.
        var historySource = GstSchemePeriodPolicy.ForDocument(company, req.NoteDate);
        // The last argument only labels the line kind in messages; a pharmacy takes
        // whole quantities only.
        var lineError = NumericRules.ValidateInvoiceLines(
            req.Lines, company.BusinessType == BusinessType.Pharmacy, "item");
        if (lineError != null) return Result<CreditNote>.Fail(lineError);

        // The note date must fall inside the chosen year and after the books lock date, judged
        // against the business clock's today.
        var lockWhen = FyGuard.Check(fy, req.NoteDate, company.BooksLockedUpto, _businessClock.Today);
        if (!lockWhen.Success) return Result<CreditNote>.Fail(lockWhen.Error);

        // Outside the regular scheme a standalone return carries no tax;
        // stock/ledger reversal is unaffected.
        bool taxless = (historySource.GstScheme) != GstScheme.Regular;
        using var db = _factory.CreateDbContext();
        // Online status is read once, before the transaction, and decides both the numbering
        // source and whether a standalone return is allowed.
        bool online = _cloud.IsActive(db);
        // Everything from the party lock to the sync queue row commits or rolls back together.
        using var tx = db.Database.BeginTransaction();
        try
        {
            // Lock the party for settlement before reading it.
            if (!_settlements.LockPartyForSettlement(db, req.PartyId))
                return Result<CreditNote>.Fail("Select a customer.");
            var party = db.Parties.Find(req.PartyId);
            if (party == null) return Result<CreditNote>.Fail("Select a customer.");
            // A walk-in Cash Sale customer is cash with no identity — it has no
            // ledger, so a credit note can only refund it in cash, and never
            // adjusts against a bill.
            if (party.IsSystem && req.RefundMode != RefundMode.Cash)
                return Result<CreditNote>.Fail(
                    "Refund a walk-in Cash Sale in cash. To keep the amount as credit, use a named customer.");
            // Place of supply is the party's state, or the firm's own state when the party has
            // none. A linked return replaces both this and the tax type with the bill's values.
            var pos = string.IsNullOrWhiteSpace(party.StateCode) ? company.StateCode : party.StateCode;
            var tax = TaxRules.Determine(company.StateCode, pos);
            // Validate the original bill BEFORE issuing a number and before
            // persisting anything.
            SalesInvoice? bill = null;
            // Per item id: quantity sold on the bill. It stays empty for a standalone return.
            var sold = new Dictionary<int, decimal>();
            // Per item id: quantity already returned by active credit notes against the same bill.
            var done = new Dictionary<int, decimal>();

            if (req.AgainstSalesInvoiceId != null)
            {
                // Items are loaded eagerly because every later cap and slice reads the bill's own
                // lines.
                bill = db.SalesInvoices.Include(i => i.Items)
                    .FirstOrDefault(i => i.Id == req.AgainstSalesInvoiceId);
                if (bill == null)
                    return Result<CreditNote>.Fail("Original bill not found.");
                if (bill.Status != InvoiceStatus.Active)
                    return Result<CreditNote>.Fail(
                        "A cancelled/corrected bill cannot be returned.\nरद्द या सुधारे गए बिल की वापसी नहीं बन सकती।");
                // The bill's party must match the requested party, so one customer's bill can
                // never credit another customer's ledger.
                if (bill.PartyId != req.PartyId)
                    return Result<CreditNote>.Fail(
                        "The selected customer does not belong to the original bill.\nचुना ग्राहक मूल बिल का ग्राहक नहीं है।");
                // Only the date part is compared, so a return later on the bill's own day is
                // accepted.
                if (req.NoteDate.Date < bill.InvoiceDate.Date)
                    return Result<CreditNote>.Fail(
                            "Return date cannot be before the bill date " +
                            $"{bill.InvoiceDate:dd-MM-yyyy}.\nवापसी की तारीख बिल की तारीख से पहले नहीं हो सकती।");

                // Quantities are summed across all lines of an item. For example, two batch lines
                // of 5 and 3 give sold 8 for that item.
                sold = bill.Items.GroupBy(l => l.ItemId)
                    .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));
                // Only active notes count, so a cancelled return frees its quantity again. Rows
                // are fetched first and grouped in memory.
                done = db.CreditNoteItems.Where(ci =>
                        ci.CreditNote!.AgainstSalesInvoiceId == req.AgainstSalesInvoiceId &&
                        ci.CreditNote.Status == InvoiceStatus.Active)
                    .Select(ci => new { ci.ItemId, ci.Quantity }).ToList()
                    .GroupBy(ci => ci.ItemId)
                    .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));
                // The bill's historical place of supply and tax type win, so a later change to the
                // party's state cannot change how the sale is reversed.
                pos = bill.PlaceOfSupplyStateCode; tax = bill.TaxType;
            }
            else if (online)
                // Cloud-issued numbers are reserved only for returns linked
                // to an original bill.
                return Result<CreditNote>.Fail("Cloud Sales Return must be linked to the original bill.");
            else if (historySource.GstScheme == GstScheme.Composition &&
                     tax == TaxType.InterState)
                return Result<CreditNote>.Fail(
                    "A standalone inter-state outward return cannot be posted " +
                    "for a Composition firm. Link the original bill so its " +
                    "historical treatment can be reversed.");

            // A linked return takes the scheme and composition category of the
            // original sale; a standalone one takes the current period's.
            var returnScheme = bill?.GstSchemeSnapshot ?? historySource.GstScheme;
            // A non-composition return always records no category (None). A composition one takes
            // the bill's snapshot, or the current period's when there is no bill.
            var returnCategory = returnScheme != GstScheme.Composition
                ? CompositionCategory.None
                : (bill?.CompositionCategorySnapshot ?? historySource.CompositionCategory);
            // A posted return is Active; the lists, the remaining quantities and cancelling read
            // only Active notes.
            var note = new CreditNote
            {
                Status = InvoiceStatus.Active,
                NoteDate = req.NoteDate,
                PartyId = party.Id,
                FinancialYearId = fy.Id,
                AgainstSalesInvoiceId = req.AgainstSalesInvoiceId,
                PlaceOfSupplyStateCode = pos,
                TaxType = tax,
                GstSchemeSnapshot = returnScheme,
                // The historical original wins. Without one, a trade-scheme
                // return carries no GSTIN.
                FirmGstinSnapshot = bill?.FirmGstinSnapshot ?? (
                    returnScheme == GstScheme.Unregistered
                        ? "" : historySource.Gstin),
                CompositionCategorySnapshot = returnCategory,
                Narration = req.Narration,
                CreatedAt = DateTime.Now,
                CreatedBy = _session.CurrentUser?.Username
            };

            // One set lives for the whole request and is handed to every PrepareSaleReturn call,
            // rather than a fresh set per line.
            var returnedSerials = new HashSet<int>();
            foreach (var line in req.Lines)
            {
                // First throws when the item id does not exist. The catch block below turns that
                // into a "Failed to save" result.
                var item = db.Items.Include(i => i.TaxSlab).Include(i => i.PrimaryUnit)
                                   .First(i => i.Id == line.ItemId);
                var slab = item.TaxSlab!;
                // Decimal.Truncate keeps the integer part: 2.0 passes, while 2.5 fails for items
                // that need whole quantities.
                if (QuantityUnitRules.RequiresWholeQuantity(item, company.BusinessType) &&
                    line.Quantity != decimal.Truncate(line.Quantity))
                    return Result<CreditNote>.Fail(
                        $"{item.ItemName} return quantity must be a whole number.\n" +
                        $"{item.ItemName} की वापसी मात्रा पूरी संख्या में रखें।");
                var packCheck = PackUnitService.ValidateInput(item, line);
                if (!packCheck.Success)
                    return Result<CreditNote>.Fail(packCheck.Error);
                var returnRows = new List<ReturnSlice>();

                // A serialized physical return restores the same serial rows.
                List<(ItemSerial Row, int InvoiceLineId)>? serialReturnPairs = null;
                Dictionary<int, decimal>? serialReturnedForLine = null;
                // Services never move serials. Goods take this path when the item tracks serials
                // or when the line supplies serials anyway.
                if (!item.IsService && (item.SerialTracking != SerialTracking.None ||
                    (line.Serials is { Count: > 0 })))
                {
                    // For a linked return, the candidate bill line ids of this item are passed in.
                    // A standalone return passes null.
                    var preparedSerials = SerialService.PrepareSaleReturn(
                        db, item, line.Serials, line.Quantity,
                        bill?.Items.Where(l => l.ItemId == item.Id).Select(l => l.Id).ToList(),
                        returnedSerials);
                    if (!preparedSerials.Success)
                        return Result<CreditNote>.Fail(preparedSerials.Error);
                    serialReturnPairs = preparedSerials.Value!;
                    if (bill != null)
                        serialReturnedForLine = serialReturnPairs
                            .GroupBy(p => p.InvoiceLineId)
                            .ToDictionary(g => g.Key, g => (decimal)g.Count());
                }
                // ── Against an original bill: cap the return at what was ───
                // sold and slice the original line's own figures.
                if (bill != null)
                {
                    // An item that never appeared on the bill cannot be returned against it,
                    // whatever line id the form sent.
                    if (!sold.TryGetValue(item.Id, out var soldQty))
                        return Result<CreditNote>.Fail(
                            $"{item.ItemName} was not on bill {bill.InvoiceNumber} — it cannot be returned against this bill.\n" +
                            $"{item.ItemName} इस बिल में नहीं था।");
                    // Item-level cap across all lines. For example, sold 10 with 7 already
                    // returned leaves 3.
                    var remaining = soldQty - done.GetValueOrDefault(item.Id);
                    // A 0.0005 tolerance absorbs decimal noise: with 3 left, 3.0004 passes and
                    // 3.001 is refused.
                    if (line.Quantity > remaining + 0.0005m)
                        return Result<CreditNote>.Fail(
                            $"Cannot return {line.Quantity:0.##} × {item.ItemName}.\n" +
                            $"Sold {soldQty:0.##}, already returned {done.GetValueOrDefault(item.Id):0.##}, only {remaining:0.##} left.\n" +
                            $"{item.ItemName}: सिर्फ़ {remaining:0.##} वापस हो सकते हैं।");

                    // Which line? The selling form already knows the exact
                    // bill line the row was picked from — honour it, so a
                    // mixed-pack item or a repeated batch is never mistaken
                    // for something else. A stated line that is not on this
                    // bill is refused.
                    var sourceLines = bill.Items
                        .Where(l => l.ItemId == item.Id &&
                                    (line.OriginalLineId == null || l.Id == line.OriginalLineId))
                        .OrderBy(l => l.Id).ToList();

                    // A stated original line that matches nothing on this bill for this item
                    // leaves sourceLines empty and is refused here.
                    if (line.OriginalLineId != null && sourceLines.Count == 0)
                        return Result<CreditNote>.Fail(
                            $"That line of {item.ItemName} is not on bill {bill.InvoiceNumber} - reload the bill and try again.");

                    // Per original bill line, sums quantity and every money figure of earlier
                    // active returns of this item. Rows with no original line id are left out.
                    var returned = db.CreditNoteItems.Where(ci =>
                            ci.CreditNote!.AgainstSalesInvoiceId == bill.Id &&
                            ci.CreditNote.Status == InvoiceStatus.Active &&
                            ci.ItemId == item.Id &&
                            ci.OriginalSalesInvoiceItemId != null)
                        .Select(ci => new
                        {
                            OriginalLineId = ci.OriginalSalesInvoiceItemId!.Value,
                            ci.Quantity,
                            ci.Taxable,
                            ci.CgstAmount,
                            ci.SgstAmount,
                            ci.IgstAmount,
                            ci.CessAmount,
                            ci.CompositionTurnover,
                            ci.AllocatedBillDiscount
                        }).ToList()
                        .GroupBy(ci => ci.OriginalLineId)
                        .ToDictionary(g => g.Key, g => (
                            Qty: g.Sum(x => x.Quantity),
                            Taxable: g.Sum(x => x.Taxable),
                            Cgst: g.Sum(x => x.CgstAmount),
                            Sgst: g.Sum(x => x.SgstAmount),
                            Igst: g.Sum(x => x.IgstAmount),
                            Cess: g.Sum(x => x.CessAmount),
                            Comp: g.Sum(x => x.CompositionTurnover),
                            BillDisc: g.Sum(x => x.AllocatedBillDiscount)));

                    // When the form names one bill line, that line's own remainder is checked as
                    // well as the item-wide one, and its batch is shown in the message.
                    if (line.OriginalLineId != null)
                    {
                        var source = sourceLines[0];
                        // GetValueOrDefault returns an all-zero tuple for a line with no earlier
                        // returns, so Qty reads as 0.
                        var alreadyReturned = returned.GetValueOrDefault(source.Id).Qty;
                        if (line.Quantity > source.Quantity - alreadyReturned + 0.0005m)
                        {
                            var batch = string.IsNullOrWhiteSpace(source.BatchNumber)
                                ? "" : $" (batch {source.BatchNumber})";
                            return Result<CreditNote>.Fail(
                                $"Cannot return {line.Quantity:0.##} × {item.ItemName}{batch}: " +
                                $"only {source.Quantity - alreadyReturned:0.##} left on this line of the bill.\n" +
                                $"{item.ItemName}: इस लाइन से सिर्फ़ {source.Quantity - alreadyReturned:0.##} वापस हो सकते हैं।");
                        }
                    }

                    // Fills the requested quantity line by line in Id order. For example, lines of
                    // 5 (2 returned) and 4 with a request of 6 take 3 from the first and 3 from
                    // the second.
                    var stillToReturn = line.Quantity;
                    foreach (var src in sourceLines)
                    {
                        if (stillToReturn <= 0) break;
                        var prior = returned.GetValueOrDefault(src.Id);
                        var remain = src.Quantity - prior.Qty;
                        // Without serials the line gives min(its remainder, quantity still
                        // wanted). With serials it gives min(its remainder, serials picked from
                        // it), which is not limited by the quantity still wanted.
                        var take = Math.Min(remain, serialReturnedForLine == null
                            ? stillToReturn
                            : serialReturnedForLine.GetValueOrDefault(src.Id));
                        // Fully returned lines, and lines that gave no serials, contribute
                        // nothing.
                        if (take <= 0) continue;

                        decimal taxable, cgst, sgst, igst, cess, comp, billDisc, disLine;
                        // Returning everything left on a line takes the bill's figures minus
                        // earlier returns instead of multiplying. For example, with taxable 100.00
                        // over 3 units, two single returns of 33.33 leave 33.34 for the last one,
                        // so the line reverses exactly 100.00.
                        if (take >= remain - 0.0005m)
                        {
                            // The whole remaining slice returns: take what is
                            // left of the bill's own figures for it, so no
                            // rounding pennies are lost.
                            taxable = Rounding.Money(src.Taxable - prior.Taxable);
                            cgst = Rounding.Money(src.CgstAmount - prior.Cgst);
                            sgst = Rounding.Money(src.SgstAmount - prior.Sgst);
                            igst = Rounding.Money(src.IgstAmount - prior.Igst);
                            cess = Rounding.Money(src.CessAmount - prior.Cess);
                            comp = Rounding.Money(src.CompositionTurnover - prior.Comp);
                            billDisc = Rounding.Money(src.AllocatedBillDiscount - prior.BillDisc);
                        }
                        else
                        {
                            // Pro-rate the original figures by quantity.
                            var f = take / src.Quantity;
                            taxable = Rounding.Money(src.Taxable * f);
                            cgst = Rounding.Money(src.CgstAmount * f);
                            sgst = Rounding.Money(src.SgstAmount * f);
                            igst = Rounding.Money(src.IgstAmount * f);
                            cess = Rounding.Money(src.CessAmount * f);
                            comp = Rounding.Money(src.CompositionTurnover * f);
                            billDisc = Rounding.Money(src.AllocatedBillDiscount * f);
                        }
                        // The line total is the taxable value plus the four taxes. Composition
                        // turnover and allocated bill discount are kept separately and are not
                        // part of it.
                        disLine = Rounding.Money(taxable + cgst + sgst + igst + cess);

                        // The slice keeps the bill line's rates, HSN, batch and display data, so
                        // the return mirrors the sale at its historical rates rather than the item
                        // master's. The display quantity is take divided by the units per display
                        // unit: 24 base units at 12 per display unit give 2, and a factor below 1
                        // is treated as 1.
                        returnRows.Add(new ReturnSlice(
                            src.BatchId, src.Id,
                            take, taxable, comp, cgst, sgst, igst, cess,
                            disLine, billDisc,
                            src.Rate, src.SalePriceTaxMode, src.CgstRate, src.SgstRate, src.IgstRate,
                            src.CessRate, src.HsnCode,
                            take / Math.Max(1m, src.BaseUnitsPerDisplayUnit), src.DisplayUnit,
                            src.DisplayRate, src.DisplayMrp,
                            Math.Max(1m, src.BaseUnitsPerDisplayUnit),
                            src.BatchNumber, src.BatchExpiry));
                        // Bookkeeping for the loop guard above and the shortfall check below.
                        stillToReturn -= take;
                    }

                    // Quantity still left after every source line, for example when serial counts
                    // per line add up to less than the requested quantity, is refused instead of
                    // being under-credited.
                    if (stillToReturn > 0.0005m)
                        return Result<CreditNote>.Fail(
                            $"{item.ItemName}: batch-wise return quantities do not add up — reload and retry.");
                }
                // ── Without a bill: reverse the CURRENT slab. ──
                else
                {
                    // A standalone return uses the requested rate and the item's current slab.
                    // When the current scheme is not Regular (taxless), zero rates are passed so
                    // the line carries no tax.
                    var rate = line.Rate;
                    // Outside the regular scheme the return carries no tax.
                    var lineTax = taxless
                        ? _tax.ComputeLine(line.Quantity, rate, 0, tax, 0, 0, 0, 0,
                            item.SalePriceTaxMode)
                        : _tax.ComputeLine(line.Quantity, rate, 0, tax,
                            slab.CgstRate, slab.SgstRate, slab.IgstRate, slab.CessRate,
                            item.SalePriceTaxMode);
                    // A standalone slice has no batch id, no original line and no bill discount.
                    // Missing display values fall back to the plain quantity and rate, and to the
                    // item's MRP.
                    returnRows.Add(new ReturnSlice(
                        null, null, line.Quantity, lineTax.Taxable,
                        // Standalone returns count composition turnover under
                        // the current period's category.
                        returnScheme == GstScheme.Composition
                            ? CompositionTaxPolicy.IncludedTurnover(returnCategory,
                                item, lineTax.Taxable)
                            : 0m,
                        lineTax.CgstAmount, lineTax.SgstAmount, lineTax.IgstAmount,
                        lineTax.CessAmount, lineTax.LineTotal, 0,
                        rate, item.SalePriceTaxMode,
                        lineTax.CgstRate, lineTax.SgstRate, lineTax.IgstRate,
                        lineTax.CessRate, item.HsnCode,
                        line.DisplayQuantity ?? line.Quantity,
                        line.DisplayUnit, line.DisplayRate ?? line.Rate,
                        line.DisplayMrp ?? item.Mrp, Math.Max(1m, line.BaseUnitsPerDisplayUnit),
                        line.BatchNumber, line.BatchExpiry));
                }

                foreach (var s in returnRows)
                {
                    // A standalone slice (no original line) takes every prepared serial. A slice
                    // from the bill takes only the serials picked from its own original line.
                    note.Items.Add(new CreditNoteItem
                    {
                        ItemId = item.Id,
                        Quantity = s.Qty,
                        UnitId = item.PrimaryUnitId,
                        HsnCode = s.HsnCode,
                        BatchId = s.BatchId,
                        OriginalSalesInvoiceItemId = s.OriginalLineId,
                        PendingSerials = serialReturnPairs?
                            .Where(p => s.OriginalLineId == null || p.InvoiceLineId == s.OriginalLineId)
                            .Select(p => p.Row).ToList(),
                        DisplayQuantity = s.DisplayQty,
                        DisplayUnit = s.DisplayUnit,
                        DisplayRate = s.DisplayRate,
                        DisplayMrp = s.DisplayMrp,
                        BaseUnitsPerDisplayUnit = s.DisplayFactor,
                        BatchNumber = s.BatchNumber,
                        BatchExpiry = s.BatchExpiry,
                        Rate = s.Rate, SalePriceTaxMode = s.Mode,
                        AllocatedBillDiscount = s.AllocatedBillDiscount,
                        Taxable = s.Taxable, CompositionTurnover = s.CompositionTurnover,
                        CgstRate = s.CgstRate, SgstRate = s.SgstRate, IgstRate = s.IgstRate,
                        CessRate = s.CessRate,
                        CgstAmount = s.CgstAmount, SgstAmount = s.SgstAmount,
                        IgstAmount = s.IgstAmount, CessAmount = s.CessAmount,
                        LineTotal = s.LineTotal,
                        CreatedAt = DateTime.Now
                    });
                }
            }

            // Header totals are sums over every item row of the note, across all request lines and
            // their slices.
            note.TotalTaxable = note.Items.Sum(i => i.Taxable);
            note.TotalCgst = note.Items.Sum(i => i.CgstAmount);
            note.TotalSgst = note.Items.Sum(i => i.SgstAmount);
            note.TotalIgst = note.Items.Sum(i => i.IgstAmount);
            note.TotalCess = note.Items.Sum(i => i.CessAmount);
            note.BillDiscount = note.Items.Sum(i => i.AllocatedBillDiscount);
            // Composition turnover is rounded only once, after summing, because each row was
            // already rounded.
            note.CompositionTurnover = Rounding.Money(
                note.Items.Sum(i => i.CompositionTurnover));
            // The levy amounts are computed only for composition notes and drive the balancing
            // composition entries in the ledger below.
            if (note.GstSchemeSnapshot == GstScheme.Composition)
            {
                var levy = CompositionTaxPolicy.Levy(
                    note.CompositionTurnover, note.CompositionCategorySnapshot);
                note.CompositionCgstAmount = levy.Cgst;
                note.CompositionSgstAmount = levy.Sgst;
            }
            // The invoice total is taxable value plus taxes only. The composition levy is not
            // added; the returned round-off is the difference between the rounded grand total and
            // that sum.
            var (grand, round) = Rounding.RoundInvoiceTotal(
                note.TotalTaxable + note.TotalCgst + note.TotalSgst + note.TotalIgst + note.TotalCess);
            note.RoundOff = round;
            note.GrandTotal = grand;
            note.AmountInWords = AmountInWords.ToRupees(grand);

            // ONLINE: the number, its voucher and the pending queue row are
            // all in this transaction. No cloud number means no return.
            CloudReturnNumberReservation? cloudReservation = null;
            // Online numbering happens inside the open transaction. A failure returns before
            // anything is saved, and the undisposed transaction is rolled back when the using
            // scope ends.
            if (online)
            {
                var n = _cloud.NextCreditNoteNumber(db, fy);
                if (!n.Success) return Result<CreditNote>.Fail(n.Error);
                cloudReservation = n.Value!;
                note.NoteNumber = cloudReservation.Number;
                note.CloudDocumentSyncId = cloudReservation.NoteSyncId;
            }
            else
                note.NoteNumber = _numbers.Next(db, fy.Id, VoucherType.CreditNote, "CRN");

            db.CreditNotes.Add(note);
            // The first save gives the note and its rows their keys, which the serial, stock,
            // ledger and sync rows below need. It is still inside the transaction, so a later
            // failure undoes it.
            db.SaveChanges();

            // Returned serials become sellable again.
            foreach (var sr in note.Items.Where(r => r.PendingSerials is { Count: > 0 }))
                _serials.RecordInward(db, sr.PendingSerials!,
                    SerialMovementKind.SalesReturn, note.NoteDate,
                    note.Id, sr.Id, note.NoteNumber, party.Name);

            // ── Post: stock back IN, ledger REVERSED ───────────────────
            // Sales was originally credited → now DEBITED. Output tax was
            // credited → now DEBITED. The party was debited →
            // now CREDITED (receivable down) or cash out.
            foreach (var line in note.Items)
            {
                // Services are skipped for stock. The same context already tracks this item, so
                // the quantity change is saved by the final SaveChanges.
                var item = db.Items.First(i => i.Id == line.ItemId);
                // A service has no goods movement.
                if (item.IsService) continue;
                // Quantity is in base units, because sliced rows carry the bill line's base
                // quantity.
                item.CurrentStockQty += line.Quantity; // goods back
                if (line.BatchId != null)
                    _batches.RestoreInto(db, line.BatchId.Value, line.Quantity);

                // The inward stock row is valued at the return's taxable amount and its rate is
                // the selling rate.
                db.StockTransactions.Add(new StockTransaction
                {
                    ItemId = item.Id,
                    TransactionDate = note.NoteDate,
                    TransactionType = VoucherType.CreditNote,
                    ReferenceId = note.Id,
                    ReferenceNumber = note.NoteNumber,
                    QtyIn = line.Quantity,
                    Rate = line.Rate,
                    ValueIn = line.Taxable,
                    CreatedAt = DateTime.Now
                });
            }

            var led = new LedgerPoster(db, VoucherType.CreditNote, note.Id, note.NoteNumber, note.NoteDate, fy.Id);
            // Sales is debited with the taxable value only; the bill discount is not posted
            // separately.
            led.Debit(LedgerId(db, "Sales"), note.TotalTaxable, $"Sales Return {note.NoteNumber}");
            // Intra-state returns reverse CGST and SGST; every other tax type reverses IGST alone.
            // Cess is not posted to its own ledger here.
            if (note.TaxType == TaxType.IntraState)
            {
                led.Debit(LedgerId(db, "Output CGST"), note.TotalCgst, "Output CGST reversal");
                led.Debit(LedgerId(db, "Output SGST"), note.TotalSgst, "Output SGST reversal");
            }
            else
            {
                led.Debit(LedgerId(db, "Output IGST"), note.TotalIgst, "Output IGST reversal");
            }
            // The composition entries balance among themselves, with payables debited and expense
            // credited by the same total. They are posted only when that total is positive.
            var compoTotal = Rounding.Money(note.CompositionCgstAmount + note.CompositionSgstAmount);
            if (compoTotal > 0)
            {
                led.Debit(LedgerId(db, "Composition CGST Payable"), note.CompositionCgstAmount, "Composition CGST reversal");
                led.Debit(LedgerId(db, "Composition SGST Payable"), note.CompositionSgstAmount, "Composition SGST reversal");
                led.Credit(LedgerId(db, "Composition GST Expense"), compoTotal,
                    $"Composition levy reversal on {note.NoteNumber}");
            }
            // Debits add up to the unrounded sum, while the refund credit below is the rounded
            // grand total. The round-off, passed negated, closes the gap.
            led.RoundOff(LedgerId(db, "Round Off"), -note.RoundOff);

            // Cash mode pays the grand total out of Cash. Otherwise the party's own ledger is
            // credited, which lowers what it owes. A walk-in system party was already forced into
            // cash mode.
            if (req.RefundMode == RefundMode.Cash)
                led.Credit(LedgerId(db, "Cash"), note.GrandTotal, $"Cash refund {note.NoteNumber}");
            else
                led.Credit(party.LedgerId, note.GrandTotal, $"Credit Note {note.NoteNumber}");

            // Runs after every debit and credit has been posted, so it sees the whole voucher.
            led.AssertBalanced();

            // A credit-side adjustment is allocated against the original bill.
            if (req.RefundMode != RefundMode.Cash)
                _settlements.AllocateCreditNote(db, party.Id, note.Id, note.GrandTotal,
                                                req.AgainstSalesInvoiceId);

            // Queue the return for cloud sync in the same transaction.
            if (cloudReservation != null)
            {
                // The sync queue row uses the number reserved earlier and the saved note, so it is
                // added inside the same transaction.
                var queued = _cloud.EnqueueReturn(db, note, req.RefundMode, fy, cloudReservation);
                if (!queued.Success)
                {
                    // A failed enqueue undoes the note, its postings and the reserved number
                    // together.
                    tx.Rollback();
                    return Result<CreditNote>.Fail(queued.Error);
                }
            }

            // The second save writes the stock, ledger, settlement and queue rows added since the
            // first save; the commit then makes them visible together.
            db.SaveChanges();
            tx.Commit();
            // The audit entry is written only after a successful commit and names the original
            // bill when there is one.
            _audit.Log("Post", "CreditNote", note.NoteNumber,
                $"₹{note.GrandTotal:N2}" + (bill != null ? $" against {bill.InvoiceNumber}" : ""));
            return Result<CreditNote>.Ok(note);
        }
        catch (Exception ex)
        {
            // Any exception, including a missing item or a posting failure, rolls back everything
            // and returns the exception's message.
            tx.Rollback();
            return Result<CreditNote>.Fail($"Failed to save credit note: {ex.Message}");
        }
    }
}
