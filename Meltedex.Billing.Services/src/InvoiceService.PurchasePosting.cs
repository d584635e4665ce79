/*
 * Records a supplier purchase bill in stages: BuildPurchase validates one request and stages the
 * invoice, its lines, batches and pending serials without saving, and FinishNewPurchase numbers,
 * saves and posts a built invoice. CreatePurchaseInvoice is the entry point: it checks the posting
 * year, GST scheme and books lock, hands the request to PostNewPurchase, and then applies any
 * purchase-order receipt against the saved invoice. Numbering happens before the first
 * SaveChanges, and serial, stock and ledger postings happen after it because they need the invoice
 * and line ids. BillPaymentAccount separately resolves which bank-account snapshot a sales bill
 * carries.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Creates invoices: computes tax, allocates number, posts stock + ledger
/// movements.
/// </summary>
public partial class InvoiceService
{
    /// <summary>
    /// Validates one purchase request and stages its invoice and lines without
    /// saving. A duplicate supplier bill returns a failure.
    /// </summary>
    private Result<PurchaseInvoice> BuildPurchase(
        BillingDbContext db,
        PurchaseInvoiceRequest req,
        Company company,
        FinancialYear fy,
        int? duplicateIgnoreId,
        bool? itcEligibilityOverride,
        bool receiveStock)
    {
        // The scheme treatment depends on the invoice date as well as the company, and it later
        // sets the GST scheme and GSTIN snapshots and the default input-credit eligibility.
        var treatment = GstSchemePeriodPolicy.ForDocument(company, req.InvoiceDate);
        // The pharmacy flag changes how lines are validated; any message returned stops the build
        // before a database lookup.
        var scale = NumericRules.ValidateInvoiceLines(req.Lines, company.BusinessType == BusinessType.Pharmacy, "item");
        if (scale is not null) return Result<PurchaseInvoice>.Fail(scale);

        // The paid-now amount is checked only when the request supplies one.
        if (req.PaidNowAmount is { } paid)
        {
            var moneyError = NumericRules.ValidateMoney(paid, "Paid-now amount", true);
            if (moneyError is not null) return Result<PurchaseInvoice>.Fail(moneyError);
        }

        var supplier = db.Parties.Find(req.PartyId);
        if (supplier is null) return Result<PurchaseInvoice>.Fail("Select a supplier.");
        // Reverse-charge bills are refused after the supplier is found but before any duplicate
        // check, batch, serial or number is touched.
        if (req.IsReverseCharge)
            return Result<PurchaseInvoice>.Fail(
                "Reverse-charge purchase accounting is not supported yet. Do not post " +
                "this bill as a normal GST purchase; use your accountant's reviewed " +
                "journal workflow.");

        // The duplicate check runs only when a supplier bill number is given. It compares the
        // trimmed number exactly with Final invoices of the same supplier. duplicateIgnoreId
        // leaves one invoice out of the search; when it is null, every invoice is searched.
        if (!string.IsNullOrWhiteSpace(req.SupplierInvoiceNumber))
        {
            var suppNo = req.SupplierInvoiceNumber.Trim();
            var dup = db.PurchaseInvoices
                .FirstOrDefault(i => i.Id != duplicateIgnoreId && i.PartyId == req.PartyId
                                     && i.Status == InvoiceStatus.Active
                                     && i.SupplierInvoiceNumber == suppNo);
            if (dup is not null)
                return Result<PurchaseInvoice>.Fail(
                    $"Supplier bill '{suppNo}' from {supplier.Name} is already entered as " +
                    $"{dup.InvoiceNumber} ({dup.InvoiceDate:dd-MM-yyyy}).\n" +
                    "यह बिल पहले से दर्ज है — दोबारा न डालें।");
        }

        // The place of supply and the intra- or inter-state tax type come from the company, the
        // supplier and the requested state code. The tax type decides which GST rates each line
        // uses.
        var (pos, taxType) = PurchaseTaxTreatment.Jurisdiction(
            company, supplier, req.PlaceOfSupplyStateCode);

        // CreditDays is stored only for a credit bill whose days differ from the supplier's own
        // default, and negative input is clamped to 0. For example, with a supplier default of 30,
        // a request of 30 stores null and a request of -5 stores 0. An explicit ITC override wins
        // over the scheme-derived eligibility.
        var inv = new PurchaseInvoice
        {
            InvoiceDate = req.InvoiceDate,
            SupplierInvoiceNumber = req.SupplierInvoiceNumber?.Trim(),
            SupplierInvoiceDate = req.SupplierInvoiceDate,
            // Our inward no. — distinct from the supplier's own bill no. above.
            DeliveryChallanNumber = string.IsNullOrWhiteSpace(req.DeliveryChallanNumber)
                ? null : req.DeliveryChallanNumber.Trim(),
            DeliveryChallanDate = req.DeliveryChallanDate,
            PartyId = supplier.Id,
            Party = supplier,
            FinancialYearId = fy.Id,
            PlaceOfSupplyStateCode = pos,
            TaxType = taxType,
            GstSchemeSnapshot = treatment.GstScheme,
            FirmGstinSnapshot = treatment.GstScheme == GstScheme.Unregistered
                ? "" : treatment.Gstin,
            IsReverseCharge = req.IsReverseCharge,
            Status = InvoiceStatus.Active,
            IsInputTaxCreditEligible =
                itcEligibilityOverride
                ?? PurchaseTaxTreatment.IsInputTaxCreditEligible(treatment.GstScheme),
            PaymentMode = req.PaymentMode,
            IsCredit = req.IsCredit,
            CreditDays = req.IsCredit
            && req.CreditDays is int bc
            && Math.Max(0, bc) != supplier.CreditDays
                ? Math.Max(0, bc)
                : null,
            Narration = req.Narration,
            CreatedAt = _clock.Now,
            CreatedBy = _session.CurrentUser?.Username,
        };

        // One set is shared by every line of this bill and passed to each PrepareInward call, so
        // serials prepared for earlier lines are visible to later ones.
        var reservedSerials = new HashSet<string>();
        foreach (var line in req.Lines)
        {
            // The bounds are inclusive: an override of 100 passes, and 100.01 fails the whole
            // bill.
            if (line.PurchaseGstRateOverride is { } sg
                && (sg < 0m || sg > 100m))
                return Result<PurchaseInvoice>.Fail(
                    "Supplier GST rate must be between 0 and 100 percent.");
            // TaxSlab and PrimaryUnit are loaded eagerly because the rate lookup and the unit
            // snapshot read them. A missing item and an item without a slab give the same message.
            var item = db.Items
                .Include(i => i.TaxSlab)
                .Include(i => i.PrimaryUnit)
                .FirstOrDefault(i => i.Id == line.ItemId);
            if (item?.TaxSlab is null)
                return Result<PurchaseInvoice>.Fail("Purchase item was not found.");
            var unitCheck =
                PackUnitService.ValidateInput(item, line);
            if (!unitCheck.Success)
                return Result<PurchaseInvoice>.Fail(unitCheck.Error!);
            var rates = PurchaseTaxTreatment.Rates(
                item.TaxSlab,
                taxType,
                line.PurchaseGstRateOverride);
            // ComputeLine returns the taxable value, the applied rates, the tax amounts and the
            // line total that are copied onto the line below.
            var calc = _tax.ComputeLine(
                line.Quantity,
                line.Rate,
                line.DiscountPercent,
                taxType,
                rates.Cgst,
                rates.Sgst,
                rates.Igst,
                rates.Cess);
            // batchId stays null for items without batch tracking, for services, and when stock is
            // not being received.
            int? batchId = null;
            if (item.TrackBatches && !item.IsService)
            {
                // Pharmacy batch items need a positive printed MRP whether or not stock is
                // received. The message names the batch only when a batch number was entered.
                if (company.BusinessType == BusinessType.Pharmacy
                    && (line.BatchMrp is not { } printedMrp || printedMrp <= 0m))
                    return Result<PurchaseInvoice>.Fail(
                        $"Enter the printed MRP for {item.ItemName}" +
                        (string.IsNullOrWhiteSpace(line.BatchNumber)
                            ? ""
                            : $" batch {line.BatchNumber}") +
                        ".\n" +
                        $"{item.ItemName} के बैच की छपी MRP भरें।");

                // When stock is received, StockIn supplies the batch id. Otherwise no batch is
                // created, and the line must still carry a batch number and an expiry.
                if (receiveStock)
                {
                    var batchR = _batches.StockIn(db, item, line);
                    if (!batchR.Success) return Result<PurchaseInvoice>.Fail(batchR.Error!);
                    batchId = batchR.Value;
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(line.BatchNumber))
                        return Result<PurchaseInvoice>.Fail(
                            $"{item.ItemName}: batch number required — " +
                            "इस दवाई का बैच नंबर डालें।");
                    if (line.BatchExpiry is null)
                        return Result<PurchaseInvoice>.Fail(
                            $"{item.ItemName}: batch expiry required — " +
                            "इस दवाई की एक्सपायरी डालें।");
                }
            }

            List<ItemSerial>? pendingSerials = null;
            // Serials are prepared when the item tracks serials, or when the line lists serials
            // even though the item's tracking is None. Service items are always skipped.
            if (!item.IsService
                && (item.SerialTracking != SerialTracking.None
                    || (line.Serials is { Count: > 0 })))
            {
                var prepared =
                    SerialService.PrepareInward(db, item, line.Serials,
                        line.Quantity, reservedSerials);
                if (!prepared.Success) return Result<PurchaseInvoice>.Fail(prepared.Error!);
                pendingSerials = prepared.Value;
            }

            // Prefer batch MRP; fall back to the item's MRP.
            decimal stockMrp =
                (line.BatchMrp is { } bm && bm > 0) ? bm : item.Mrp;
            // The display quantity, unit, rate and MRP are derived from stockMrp, so a positive
            // batch MRP overrides the item's MRP on the display too.
            var unitPack = PackUnitService.Snapshot(item, line, stockMrp);
            // Prepared serials are kept on the line only when stock is received. DiscountAmount is
            // quantity × rate × percent / 100, rounded; for example, 10 × 25.00 × 5 gives 12.50.
            // Batch numbers are stored trimmed and upper-cased.
            inv.Items.Add(new PurchaseInvoiceItem
            {
                PendingSerials = receiveStock ? pendingSerials : null,
                ItemId = item.Id,
                Quantity = line.Quantity,
                UnitId = item.PrimaryUnitId,
                HsnCode = item.HsnCode,   // snapshot
                BatchId = batchId,
                Rate = line.Rate,
                DisplayQuantity = unitPack.DisplayQuantity,
                DisplayUnit = unitPack.DisplayUnit,
                DisplayRate = unitPack.DisplayRate,
                DisplayMrp = unitPack.DisplayMrp,
                BaseUnitsPerDisplayUnit = unitPack.BaseUnitsPerDisplayUnit,
                BatchNumber = line.BatchNumber?.Trim().ToUpperInvariant(),
                BatchExpiry = line.BatchExpiry?.Date,
                DiscountPercent = line.DiscountPercent,
                DiscountAmount = Rounding.Money(
                    line.Quantity * line.Rate * line.DiscountPercent / 100m),
                Taxable = calc.Taxable,
                CgstRate = calc.CgstRate,
                SgstRate = calc.SgstRate,
                IgstRate = calc.IgstRate,
                CessRate = calc.CessRate,
                CgstAmount = calc.CgstAmount,
                SgstAmount = calc.SgstAmount,
                IgstAmount = calc.IgstAmount,
                CessAmount = calc.CessAmount,
                LineTotal = calc.LineTotal,
                CreatedAt = _clock.Now,
            });
        }

        // Totals are computed once, after every line is staged, so an early failure returns before
        // any totals exist.
        ComputePurchaseTotals(inv);
        return Result<PurchaseInvoice>.Ok(inv);
    }

    /// <summary>
    /// Numbers, saves, and posts one built purchase. Returns the saved
    /// invoice.
    /// </summary>
    private Result<PurchaseInvoice> FinishNewPurchase(
        BillingDbContext db,
        PurchaseInvoice inv,
        Party party,
        FinancialYear fy,
        CloudPurchaseCommandDeferral? deferral)
    {
        // With the cloud service active, the number and the sync id come from a reservation.
        // Otherwise the next local number in the "PUR" purchase series for this financial year is
        // used.
        var cloudActive = _cloudPurchases.IsActive(db);
        CloudPurchaseNumberReservation? reservation = null;
        string previousPartyName;
        if (cloudActive)
        {
            var reserved = _cloudPurchases.NextNumber(db, fy);
            if (!reserved.Success) return Result<PurchaseInvoice>.Fail(reserved.Error!);
            reservation = reserved.Value;
            inv.InvoiceNumber = reservation.Number;
            inv.CloudDocumentSyncId = reservation.InvoiceSyncId;
        }
        else
        {
            inv.InvoiceNumber = _numbers.Next(
                db, fy.Id, VoucherType.Purchase, "PUR");
        }

        // This first save assigns inv.Id and the line ids that RecordInward, the stock
        // transactions and the ledger poster all reference.
        db.PurchaseInvoices.Add(inv);
        db.SaveChanges();
        previousPartyName = party.Name;

        // Only lines that kept prepared serials record inward movements, tagged with the saved
        // invoice and line ids, the number and the supplier name.
        foreach (var line in inv.Items.Where(r =>
                     r.PendingSerials is { Count: > 0 }))
            _serials.RecordInward(db, line.PendingSerials!, SerialMovementKind.Purchase,
                inv.InvoiceDate, inv.Id, line.Id, inv.InvoiceNumber,
                previousPartyName);
        // Stock is posted before the ledger, and a single second save persists the serial, stock
        // and ledger rows together.
        PostPurchaseStock(db, inv);
        PostPurchaseLedger(db, inv, party);

        db.SaveChanges();
        // When a deferral is passed, the reservation is handed back through it instead of being
        // enqueued here. Otherwise an active cloud service enqueues the invoice, and a third save
        // persists that enqueue.
        if (cloudActive && deferral != null)
        {
            deferral.Reservation = reservation;
        }
        else if (cloudActive)
        {
            var enqueue = _cloudPurchases.Enqueue(db, inv, fy, reservation);
            if (!enqueue.Success) return Result<PurchaseInvoice>.Fail(enqueue.Error!);
            db.SaveChanges();
        }
        return Result<PurchaseInvoice>.Ok(inv);
    }

    /// <summary>
    /// Header totals are plain sums over the lines, and the rounding works on their grand sum. For
    /// example, taxable 1000.00 + CGST 45.00 + SGST 45.00 + IGST 0 + cess 0 gives 1090.00 before
    /// rounding. The amount in words is built from the rounded grand total.
    /// </summary>
    private static void ComputePurchaseTotals(PurchaseInvoice inv)
    {
        inv.TotalTaxable = inv.Items.Sum(i => i.Taxable);
        inv.TotalCgst = inv.Items.Sum(i => i.CgstAmount);
        inv.TotalSgst = inv.Items.Sum(i => i.SgstAmount);
        inv.TotalIgst = inv.Items.Sum(i => i.IgstAmount);
        inv.TotalCess = inv.Items.Sum(i => i.CessAmount);
        var roundSum = inv.TotalTaxable + inv.TotalCgst + inv.TotalSgst + inv.TotalIgst + inv.TotalCess;
        var (grand, roundOff) = Rounding.RoundInvoiceTotal(roundSum);
        inv.RoundOff = roundOff;
        inv.GrandTotal = grand;
        inv.AmountInWords = AmountInWords.ToRupees(grand);
    }

    /// <summary>
    /// Each non-service line raises the item's on-hand quantity and adds one inward stock
    /// transaction. Its value comes from AccountingCost, which takes the ITC flag, so
    /// non-recoverable GST can raise the stock value.
    /// </summary>
    private void PostPurchaseStock(BillingDbContext db, PurchaseInvoice inv)
    {
        foreach (var line in inv.Items)
        {
            // First throws if the item row no longer exists, which aborts the posting.
            var item = db.Items.First(i => i.Id == line.ItemId);
            if (item.IsService) continue;
            item.CurrentStockQty += line.Quantity;
            var stockValue =
                PurchaseTaxTreatment.AccountingCost(
                    line, inv.IsInputTaxCreditEligible);
            // The rate is value / quantity, rounded; for example, 1090.00 over 10 units gives
            // 109.00. A zero quantity records a rate of 0 instead of dividing by zero.
            db.StockTransactions.Add(new StockTransaction
            {
                ItemId = item.Id,
                TransactionDate = inv.InvoiceDate,
                TransactionType = VoucherType.Purchase,
                ReferenceId = inv.Id,
                ReferenceNumber = inv.InvoiceNumber,
                QtyIn = line.Quantity,
                Rate = line.Quantity == 0
                        ? 0
                        : PackUnitService.RoundRate(
                            stockValue / line.Quantity),
                // Non-ITC purchase changes inventory cost, not
                // whether the invoice was a purchase event.
                ValueIn = stockValue,
                CreatedAt = _clock.Now,
            });
        }
    }

    /// <summary>
    /// Checks the posting year, GST scheme and books lock, posts a new purchase,
    /// then applies any purchase-order receipt it fulfils.
    /// </summary>
    internal Result<PurchaseInvoice> CreatePurchaseInvoice(
        BillingDbContext db, PurchaseInvoiceRequest req,
        bool admitDeviceReservedCloudUpload = false)
    {
        // An empty bill is rejected before any session, year or database work.
        if (req.Lines.Count == 0)
            return Result<PurchaseInvoice>.Fail("Add at least one item.");

        var company = _session.CurrentCompany;
        // The posting year is picked from the invoice date, and a refusal from that choice is
        // returned as the failure.
        var chosen = PostingYear.For(db, _session, req.InvoiceDate);
        if (chosen.Refusal is not null) return Result<PurchaseInvoice>.Fail(chosen.Refusal);
        var fy = chosen.Year;
        if (company is null || fy is null)
            return Result<PurchaseInvoice>.Fail("No active company / financial year.");

        var schemeError =
            GstSchemePeriodPolicy.NewDocumentError(company, req.InvoiceDate);
        if (schemeError is not null)
            return Result<PurchaseInvoice>.Fail(schemeError);

        // A device-reserved cloud upload passes no books-lock date to FyGuard. Every other call is
        // checked against the company's BooksLockedUpto and today's date.
        var fyCheck = FyGuard.Check(fy, req.InvoiceDate,
            admitDeviceReservedCloudUpload
                ? null
                : company.BooksLockedUpto,
            _clock.Today);
        if (!fyCheck.Success)
            return Result<PurchaseInvoice>.Fail(fyCheck.Error!);

        var normalResult = PostNewPurchase(
            db, req, company, fy, null, null, null);
        // The purchase-order step runs only after a successful purchase that carries a receipt, so
        // a failed purchase never touches the order.
        if (!normalResult.Success || req.PurchaseOrderReceipt == null)
            return normalResult;

        var orderServiceActive = _cloudPurchaseOrders.IsActive(db);
        // The receipt is applied against the invoice already posted, and the flag tells Apply
        // whether the cloud order service is active.
        var orderApplied = PurchaseOrderReceiptPosting.Apply(
            db, req.PurchaseOrderReceipt, normalResult.Value,
            req.InvoiceDate, _clock.Now, orderServiceActive);
        if (!orderApplied.Success)
            return Result<PurchaseInvoice>.Fail(orderApplied.Error!);

        // A cloud snapshot is queued only when the order actually changed, carrying the expected
        // revision. The final save then persists both the order change and the queued snapshot.
        if (orderServiceActive && orderApplied.Value.Changed)
        {
            var published = _cloudPurchaseOrders.EnqueueSnapshot(
                db, orderApplied.Value.Order, fy,
                orderApplied.Value.ExpectedRevision);
            if (!published.Success) return Result<PurchaseInvoice>.Fail(published.Error!);
        }
        db.SaveChanges();
        return normalResult;
    }

    /// <summary>
    /// Dr Purchase + GST inputs, Cr supplier; or Cr cash/bank for cash purchase.
    /// </summary>
    private void PostPurchaseLedger(BillingDbContext db, PurchaseInvoice inv, Party party)
    {
        // Every debit and credit below shares this voucher's type, invoice id, number, date and
        // financial year.
        var lr = new LedgerPoster(db, VoucherType.Purchase, inv.Id, inv.InvoiceNumber,
            inv.InvoiceDate, inv.FinancialYearId);

        // Ineligible GST remains part of inventory/expense cost rather than
        // recoverable input credit.
        if (inv.IsInputTaxCreditEligible)
        {
            // The taxable value goes to Purchase. CGST and SGST are debited only for intra-state
            // bills and IGST otherwise. Cess is always debited, even when it is zero.
            lr.Debit(LedgerId(db, "Purchase"), inv.TotalTaxable, "Purchase");
            if (inv.TaxType == TaxType.IntraState)
            {
                lr.Debit(LedgerId(db, "Input CGST"), inv.TotalCgst, "Input CGST");
                lr.Debit(LedgerId(db, "Input SGST"), inv.TotalSgst, "Input SGST");
            }
            else
                lr.Debit(LedgerId(db, "Input IGST"), inv.TotalIgst, "Input IGST");
            lr.Debit(LedgerId(db, "Input Cess"), inv.TotalCess, "Input Cess");
        }
        else
        {
            // For ineligible bills, all GST is folded into a single Purchase debit. For example,
            // taxable 1000.00 with CGST 45.00 and SGST 45.00 posts one debit of 1090.00.
            var nonRecoverableGst = inv.TotalCgst + inv.TotalSgst
                                    + inv.TotalIgst + inv.TotalCess;
            lr.Debit(LedgerId(db, "Purchase"),
                inv.TotalTaxable + nonRecoverableGst,
                "Purchase (GST included in cost)");
        }

        // The invoice's RoundOff is passed with its sign flipped so the entries stay in step with
        // the rounded GrandTotal that the credits below cover.
        lr.RoundOff(LedgerId(db, "Round Off"), -inv.RoundOff);

        // The saved parts of a part-payment purchase, else the whole amount.
        foreach (var part in EffectivePaymentParts(inv))
            lr.Credit(BillMoneyAccounts.LedgerFor(
                    db, part.PaymentMode, part.LedgerId),
                part.Amount,
                PaymentModeLabel(part.PaymentMode) + " · Purchase Inv " + inv.InvoiceNumber);

        // Cr the supplier for the balance still due after the amount paid now.
        var balance = Rounding.Money(
            inv.GrandTotal - inv.PaidNowAmount);
        // The supplier is credited only with GrandTotal minus PaidNowAmount, rounded, and only
        // when that is positive. For example, 1090.00 with 500.00 paid credits the supplier
        // 590.00, and a fully paid bill adds no supplier entry.
        if (balance > 0)
            lr.Credit(party.LedgerId, balance,
                "Balance due · Purchase Inv " + inv.InvoiceNumber);

        // AssertBalanced runs after all entries are added, so the tax, round-off, payment and
        // balance amounts must add up together.
        lr.AssertBalanced();
    }

    /// <summary>
    /// Only an explicit command can refer to the old account. A stale screen
    /// now fails rather than silently following an administrator delete/add.
    /// </summary>
    internal static Result<string> BillPaymentAccount(
        string? accountsJson,
        string? templateJson,
        SalesInvoiceRequest req)
    {
        // An explicit keep value wins over everything else. "-" is returned unchanged, and any
        // other value is parsed and re-serialised through the snapshot format.
        if (!string.IsNullOrWhiteSpace(req.KeepPaymentAccountJson))
            return Result<string>.Ok(
                req.KeepPaymentAccountJson == "-"
                    ? "-"
                    : PaymentAccounts.SnapshotJson(
                        PaymentAccounts.FromSnapshot(
                            req.KeepPaymentAccountJson)));
        // The effective account list is built from both the company accounts JSON and the template
        // JSON.
        var accounts = PaymentAccounts.Effective(accountsJson, templateJson);
        // A chosen account id that is no longer in the list fails the bill instead of falling back
        // to the default account.
        if (!string.IsNullOrWhiteSpace(req.PaymentAccountId))
        {
            var chosen = accounts.FirstOrDefault(a =>
                a.Id == req.PaymentAccountId);
            return chosen == null
                ? Result<string>.Fail("The bank account chosen for this bill was " +
                    "removed in Company Setup. Choose the account again.")
                : Result<string>.Ok(
                    PaymentAccounts.SnapshotJson(chosen));
        }
        // With no keep value and no chosen id, the snapshot of the default account is used.
        return Result<string>.Ok(
            PaymentAccounts.SnapshotJson(
                PaymentAccounts.Default(accounts)));
    }
}
