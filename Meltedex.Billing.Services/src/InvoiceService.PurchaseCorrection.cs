/*
 * Replaces a posted purchase bill inside one database transaction. ReplacePurchaseInvoice first
 * checks the session and the new date, then loads the original and runs its guards in a fixed
 * order: status, month, scheme, returns, stock and serials. It then reverses batches, serials,
 * stock and ledger, and hands the request to PostNewPurchase. PostNewPurchase builds the bill,
 * fills its payment parts and passes it to FinishNewPurchase. Payments are moved and cloud work is
 * queued only after the replacement exists. One SaveChanges and Commit at the end make all of it
 * durable together.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services
{
    public partial class InvoiceService
    {
    /// <summary>
    /// Returns the replacement bill on success; oldId must name a posted purchase in the current
    /// month.
    /// </summary>
    public Result<PurchaseInvoice> ReplacePurchaseInvoice(int oldId, PurchaseInvoiceRequest req)
    {
        if (req.Lines.Count == 0) return Result<PurchaseInvoice>.Fail("Add at least one item.");
        var company = _session.CurrentCompany; var fy = _session.CurrentFinancialYear;
        if (company == null || fy == null) return Result<PurchaseInvoice>.Fail("No active company / financial year.");
        // This checks only the new date against the year and books lock; the original's date is
        // checked by LockedMessage further down.
        var fyCheck = FyGuard.Check(fy, req.InvoiceDate, company.BooksLockedUpto, _clock.Today);
        if (!fyCheck.Success) return Result<PurchaseInvoice>.Fail(fyCheck.Error!);

        using var db = _factory.CreateDbContext();
        // Every early Fail return inside the try leaves through disposal of this uncommitted
        // transaction, so reversals already applied are discarded with it.
        using var dbTx = db.Database.BeginTransaction();
        try
        {
            var original = db.PurchaseInvoices.Include(i => i.Items).FirstOrDefault(i => i.Id == oldId);
            if (original == null) return Result<PurchaseInvoice>.Fail("Original purchase bill not found.");
            bool cloudSave = _cloudPurchases.IsActive(db);
            if (cloudSave && original.IsOpeningDocument) return Result<PurchaseInvoice>.Fail("This purchase came from the opening position and cannot be corrected in the cloud.\nUse a Purchase Return instead.\nयह खरीद शुरुआती हिसाब की है — इसके बजाय खरीद वापसी बनाएँ।");
            if (original.Status != InvoiceStatus.Active) return Result<PurchaseInvoice>.Fail("Only a posted purchase can be corrected.\nरद्द खरीद बिल सुधार नहीं सकते।");
            var locked = LockedMessage(original.InvoiceDate);
            if (locked != null) return Result<PurchaseInvoice>.Fail(locked);
            // Input GST taken in a filing-locked month is already in that month's credit ledger and
            // cannot be reversed retroactively without a formal return adjustment — the reversal
            // would silently alter the month's locked input-tax credit. Only the current month is
            // correctable live; anything earlier goes through Purchase Return instead.
            var today = _clock.Today;
            // For example, a bill dated 15 March is refused on 2 April, even if April's books are
            // open.
            if (original.InvoiceDate.Year != today.Year || original.InvoiceDate.Month != today.Month)
                return Result<PurchaseInvoice>.Fail("This purchase is from an earlier month — its input GST may already be filed.\nUse Purchase Return for old-period changes.\nपुराने महीने के लिए खरीद वापसी का उपयोग करें।");
            if (!CloudCorrectionPeriod.SamePeriod(original.InvoiceDate, req.InvoiceDate))
                return Result<PurchaseInvoice>.Fail("The corrected purchase must carry a date in the same month as the original.\nसुधरी खरीद की तारीख उसी महीने की होनी चाहिए।");
            {
                var schemeError = GstSchemePeriodPolicy.CorrectionError(company, original.InvoiceDate,
                    req.InvoiceDate, original.GstSchemeSnapshot);

                if (schemeError != null)
                {
                    return Result<PurchaseInvoice>.Fail(schemeError);
                }
            }
            // Only posted debit notes block the correction; cancelled ones are ignored.
            if (db.DebitNotes.Any(n => n.AgainstPurchaseInvoiceId == oldId && n.Status == InvoiceStatus.Active))
                return Result<PurchaseInvoice>.Fail("This purchase has a return against it — cancel that return first.\nपहले खरीद वापसी रद्द करें।");

            // Non-batch lines are summed per item and compared with current stock, with a
            // tolerance of .0005; lines of 3 and 2 for one item need 5, so stock 4.9996 passes and
            // 4.999 fails.
            foreach (var required in original.Items.Where(l=>!l.BatchId.HasValue).GroupBy(l=>l.ItemId)
                         .ToDictionary(g=>g.Key,g=>g.Sum(l=>l.Quantity)))
                if (db.Items.Where(i=>i.Id==required.Key).Select(i=>i.CurrentStockQty).First() + .0005m < required.Value)
                    return Result<PurchaseInvoice>.Fail("Some goods from this purchase are already sold or consumed. Use Purchase Return/correction advice instead.\nइस खरीद का कुछ माल बिक चुका है — इसे सीधे नहीं सुधार सकते।");
            // Serialised lines are tracked per unit, not through the batch ledger — check that each
            // serial on this bill is still unsold (in stock, and the stock came from this very bill).
            var selfReversePreview = CanReversePurchaseInventory(db, original);
            // Fails before any reversal runs, so a refused correction changes nothing.
            if (!selfReversePreview.Success) return Result<PurchaseInvoice>.Fail(selfReversePreview.Error!);

            // The reversals run before the status changes and are dated with the new invoice date,
            // so they land in the same month as the replacement.
            _batches.MirrorCancel(db, original.Items.Select(l=>(l.BatchId,l.Quantity)), addBack: false);
            var serialReverse = ReversePurchaseSerials(db, original, req.InvoiceDate);
            if (!serialReverse.Success) return Result<PurchaseInvoice>.Fail(serialReverse.Error!);
            ReverseStock(db, VoucherType.Purchase, oldId, addBack: false, on: req.InvoiceDate);
            ReverseLedger(db, VoucherType.Purchase, oldId, original.InvoiceNumber, original.FinancialYearId, req.InvoiceDate);
            original.Status = InvoiceStatus.Cancelled;
            original.ModifiedAt = _clock.Now;
            original.ModifiedBy = _session.CurrentUser?.Username;
            // Captured so the replacement keeps the original's input-credit eligibility rather
            // than deciding it again.
            bool originalIsItc = original.IsInputTaxCreditEligible;
            if (string.IsNullOrWhiteSpace(req.Narration))
                req.Narration = $"Corrected purchase · replaces {original.InvoiceNumber}";
            // When the request names no UPI account, the account kept on the original is reused.
            if (req.UpiLedgerId == null)
                req.UpiLedgerId = BillMoneyAccounts.KeptUpiAccount(db, purchaseInvoiceId: oldId);
            // The deferral exists only for cloud saves; the later deferral! relies on this pairing
            // with cloudSave.
            var deferral = cloudSave ? new CloudPurchaseCommandDeferral() : null;
            // duplicateIgnoreId keeps the original's own number from counting as a duplicate of
            // the replacement.
            var posted = PostNewPurchase(db, req, company, fy, duplicateIgnoreId: oldId,
                itcEligibilityOverride: originalIsItc, deferral: deferral);
            if (!posted.Success) return posted;
            var replacement = posted.Value!;
            // The original's firm GSTIN is kept when it has one.
            replacement.FirmGstinSnapshot = original.FirmGstinSnapshot ?? replacement.FirmGstinSnapshot;
            original.ReplacedByPurchaseInvoiceId = replacement.Id;
            var settlements = db.InvoiceSettlements.Where(s=>s.InvoiceType==VoucherType.Purchase && s.InvoiceId==oldId).ToList();
            // These checks run after posting; a failure here still discards the new bill and all
            // reversals through the uncommitted transaction.
            if (settlements.Count>0 && replacement.PartyId!=original.PartyId)
                return Result<PurchaseInvoice>.Fail("A payment is already recorded against this purchase for its supplier, so the supplier cannot be changed.\nKeep the same supplier, or cancel that payment first.");
            // Settlements may not exceed the unpaid part; with a total of 10,000 and 2,000 paid
            // now, 8,000.004 passes and 8,010 fails.
            if (settlements.Sum(s=>s.Amount)>replacement.GrandTotal-replacement.PaidNowAmount+.005m)
                return Result<PurchaseInvoice>.Fail("More money is already paid against this purchase than the corrected amount.\nसुधरी खरीद से ज़्यादा भुगतान हो चुका है — पहले भुगतान जाँचें।");
            // Existing payments are re-pointed to the replacement, so supplier balances carry
            // over.
            foreach(var settlement in settlements)settlement.InvoiceId=replacement.Id;
            if (cloudSave)
            {
                var queue = _cloudPurchases.EnqueueReplacement(
                    db, original, replacement, fy, deferral!.Reservation);
                if (!queue.Success) return Result<PurchaseInvoice>.Fail(queue.Error!);
            }
            // The audit entry is written only after Commit, so a failed correction leaves no audit
            // record.
            db.SaveChanges();
            dbTx.Commit();
            _audit.Log("Correct", nameof(PurchaseInvoice), replacement.InvoiceNumber, $"replaces {original.InvoiceNumber} · ₹{replacement.GrandTotal:N2}");
            return posted;
        }
        catch (DbUpdateConcurrencyException)
        {
            // Any concurrent change undoes the whole correction, including reversals and the new
            // bill.
            dbTx.Rollback();
            return Result<PurchaseInvoice>.Fail("A record was changed by another user. Please retry.");
        }
        catch (Exception ex) { dbTx.Rollback(); return Result<PurchaseInvoice>.Fail("Failed to correct purchase: " + ex.Message); }
    }
        /// <summary>
        /// Builds a purchase from the request, attaches its payment parts and money accounts, then
        /// delegates posting to FinishNewPurchase.
        /// </summary>
        private Result<PurchaseInvoice> PostNewPurchase(
                    BillingDbContext db,
                    PurchaseInvoiceRequest req,
                    Company company,
                    FinancialYear fy,
                    int? duplicateIgnoreId = null,
                    bool? itcEligibilityOverride = null,
                    CloudPurchaseCommandDeferral? deferral = null
                )
        {
            var built = BuildPurchase(
                db,
                req,
                company,
                fy,
                duplicateIgnoreId,
                itcEligibilityOverride,
                true
            );

            if (!built.Success)
            {
                return Result<PurchaseInvoice>.Fail(built.Error!);
            }

            var inv = built.Value!;

            var party = inv.Party;

            // Splits what was paid now against the built GrandTotal, and fails when the parts are
            // invalid.
            var parts = ResolvePaymentParts(
                req.PaymentParts,
                req.PaidNowAmount,
                req.IsCredit,
                req.PaymentMode,
                inv.GrandTotal
            );

            if (!parts.Success)
            {
                return Result<PurchaseInvoice>.Fail(parts.Error!);
            }

            // Reads the saved payment accounts fresh and untracked from the database.
            var savedAccounts = Queryable.FirstOrDefault(
                db.Companies
                    .AsNoTracking()
                    .Where(c => c.Id == company.Id)
                    .Select(c => c.PaymentAccountsJson)
            );

            var purchaseAccount = BillMoneyAccounts.ForPurchase(
                db,
                req.UpiLedgerId,
                savedAccounts
            );

            if (!purchaseAccount.Success)
            {
                return Result<PurchaseInvoice>.Fail(purchaseAccount.Error!);
            }

            // Each part gets a ledger chosen from its payment mode and the resolved purchase
            // account.
            foreach (var p in parts.Value!)
            {
                inv.PaymentParts.Add(new InvoicePaymentPart
                {
                    PaymentMode = p.PaymentMode,
                    Amount = p.Amount,
                    LedgerId = BillMoneyAccounts.ForPart(
                        p.PaymentMode,
                        purchaseAccount.Value
                    ),
                    CreatedAt = _clock.Now
                });
            }

            // The paid amount is recomputed from the parts and overrides whatever the request
            // carried.
            inv.PaidNowAmount = inv.PaymentParts.Sum(p => p.Amount);

            // One part gives its own mode, several give Other, and none falls back to the
            // request's mode.
            inv.PaymentMode = inv.PaymentParts.Count == 1
                ? inv.PaymentParts.Single().PaymentMode
                : inv.PaymentParts.Count > 1
                    ? PaymentMode.Other
                    : req.PaymentMode;

            // More than half a paisa unpaid makes the bill credit; a total of 1,000 with 999.99
            // paid leaves 0.01, so it is credit.
            inv.IsCredit = inv.GrandTotal - inv.PaidNowAmount > 0.005m;

            // The deferral is passed through so cloud commands can be held until the caller queues
            // them.
            return FinishNewPurchase(
                db,
                inv,
                party,
                fy,
                deferral
            );
        }
    }
}
