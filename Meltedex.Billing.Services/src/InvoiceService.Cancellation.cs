/*
 * Cancels sales and purchase bills in one database transaction: each cancel loads the bill,
 * refuses it if it is missing, already cancelled, inside locked books or under a posted return,
 * then reverses stock, batches, device serials and ledger entries dated today. It marks the bill
 * cancelled and may queue a cloud notice before saving. Audit and sync run only after the commit.
 * Purchase cancels first run a gate that checks stock, serials and batches before anything
 * changes. Payment helpers turn either a split-payment list or a single paid-now amount into
 * validated parts, and they describe how an edit changes what was collected.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services
{
    /// <summary>
    /// Sales and purchase billing.
    /// </summary>
    public partial class InvoiceService
    {
        /// <summary>
        /// When an edit would change how a bill was PAID, return a short "old → new" description.
        /// Only applies to a bill that had money collected: the old composition is reconstructed
        /// from its split parts, or, for a single payment, from its mode and the amount collected.
        /// </summary>
        internal static string? PaidEarlierChange(BillingDbContext db, SalesInvoice old,
                                                  IReadOnlyList<PaymentPartInput>? corrected)
        {
            if (corrected == null) return null;                       // payment wasn't part of this edit

            // Groups the parts by mode, sorts by mode and sums each group after rounding, so the
            // comparison ignores order and repeats: Cash 100 plus Cash 50 gives the same text as
            // one Cash 150.
            string Said(IEnumerable<PaymentPartInput> parts) =>
                CorrectionPayment.Describe(parts.GroupBy(p => p.PaymentMode)
                    .OrderBy(g => g.Key)
                    .Select(g => new PaymentPartInput
                    {
                        PaymentMode = g.Key,
                        Amount = Rounding.Money(g.Sum(p => p.Amount)),
                    }));

            // Reads the saved split parts without tracking, so building the description never
            // marks anything in the context as changed.
            var before = db.InvoicePaymentParts.AsNoTracking()
                .Where(p => p.SalesInvoiceId == old.Id)
                .Select(p => new PaymentPartInput { PaymentMode = p.PaymentMode, Amount = p.Amount })
                .ToList();
            // A bill paid in one mode keeps no split rows, so its one part is rebuilt from the
            // bill's mode and PaidNowAmount. Amounts up to 0.005 count as nothing collected.
            if (before.Count == 0 && old.PaidNowAmount > 0.005m)
                before.Add(new PaymentPartInput { PaymentMode = old.PaymentMode, Amount = old.PaidNowAmount });

            var said = Said(before);
            var now  = Said(corrected);
            // Null when nothing was collected before, even if the correction adds payments, or
            // when both grouped descriptions match.
            return before.Count > 0 && said != now ? $"{said} → {now}" : null;
        }

        private static string? CleanSnapshot(string? value)
            => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        /// <summary>
        /// Compares calendar dates only, so a bill dated on the lock day itself is refused. With no
        /// current company or no lock date, the result is null and nothing is locked.
        /// </summary>
        private string? LockedMessage(DateTime docDate)
        {
            var locked = _session.CurrentCompany?.BooksLockedUpto;
            return locked != null && docDate.Date <= locked.Value.Date
                ? $"Books are locked till {locked:dd-MM-yyyy} (GST filed) — this bill cannot be changed now.\n" +
                  $"बही {locked:dd-MM-yyyy} तक लॉक है।"
                : null;
        }

        /// <summary>Ledger Id by its exact name.</summary>
        private static int LedgerId(BillingDbContext db, string name)
            => db.Ledgers.Where(l => l.Name == name).Select(l => l.Id).First();

        /// <summary>
        /// Cash, UPI and Card are the only modes ResolvePaymentParts accepts for money collected
        /// now.
        /// </summary>
        private static bool IsImmediatePaymentMode(PaymentMode mode)
            => mode == PaymentMode.Cash ||
               mode == PaymentMode.Upi ||
               mode == PaymentMode.Card;

        /// <summary>
        /// The default branch gives the Cash label to Cash and to every mode not listed.
        /// </summary>
        private static string PaymentModeLabel(PaymentMode mode)
            => mode switch
            {
                PaymentMode.Upi => "UPI received/paid",
                PaymentMode.Card => "Card received/paid",
                _ => "Cash received/paid",
            };

        /// <summary>
        /// Saved split parts win. Otherwise any positive PaidNowAmount becomes one part in the
        /// bill's mode, and a bill with nothing paid yields no parts. The threshold here is zero,
        /// unlike the 0.005 used in PaidEarlierChange.
        /// </summary>
        private static IEnumerable<InvoicePaymentPart> EffectivePaymentParts(SalesInvoice invoice)
            => invoice.PaymentParts.Count > 0
                ? invoice.PaymentParts
                : invoice.PaidNowAmount > 0
                    ? new[] { new InvoicePaymentPart
                    {
                        PaymentMode = invoice.PaymentMode,
                        Amount = invoice.PaidNowAmount,
                    }}
                    : Array.Empty<InvoicePaymentPart>();

        /// <summary>
        /// Same rule as the sales overload, applied to a purchase bill's parts, mode and
        /// PaidNowAmount.
        /// </summary>
        private static IEnumerable<InvoicePaymentPart> EffectivePaymentParts(PurchaseInvoice invoice)
            => invoice.PaymentParts.Count > 0
                ? invoice.PaymentParts
                : invoice.PaidNowAmount > 0
                    ? new[] { new InvoicePaymentPart
                    {
                        PaymentMode = invoice.PaymentMode,
                        Amount = invoice.PaidNowAmount,
                    }}
                    : Array.Empty<InvoicePaymentPart>();

        /// <summary>
        /// A null list selects the single paid-now path. A non-null list, even an empty one, is
        /// checked as a split payment. Parts may add up to less than the total, and the rest stays
        /// on credit.
        /// </summary>
        internal static Result<List<PaymentPartInput>> ResolvePaymentParts(
            IReadOnlyCollection<PaymentPartInput>? requested, decimal? legacyPaidNow,
            bool traditionalCredit, PaymentMode legacyMode, decimal grandTotal)
        {
            if (requested == null)
            {
                // Settles the paid-now amount first, so its negative and over-total errors come
                // back unchanged.
                var legacy = ResolvePaidNow(legacyPaidNow, traditionalCredit, grandTotal);
                if (!legacy.Success) return Result<List<PaymentPartInput>>.Fail(legacy.Error!);
                // Nothing collected gives an empty list, and the mode is not checked then, so a
                // credit bill may carry any mode.
                if (legacy.Value <= 0m)
                    return Result<List<PaymentPartInput>>.Ok(new List<PaymentPartInput>());
                if (!IsImmediatePaymentMode(legacyMode))
                    return Result<List<PaymentPartInput>>.Fail(
                        "Paid-now mode must be Cash, UPI or Card.\nअभी की रकम के लिए नकद, UPI या कार्ड चुनें।");
                return Result<List<PaymentPartInput>>.Ok(new List<PaymentPartInput>
                {
                    new() { PaymentMode = legacyMode, Amount = legacy.Value },
                });
            }

            // Works on rounded copies, so the caller's list is never changed.
            var parts = requested
                .Select(p => new PaymentPartInput { PaymentMode = p.PaymentMode, Amount = Rounding.Money(p.Amount) })
                .ToList();
            // Checks the caller's unrounded amounts, because rounding would hide extra decimals:
            // 10.005 is refused rather than quietly stored as a two-place amount.
            if (requested.Any(p => NumericRules.HasMoreThan(p.Amount, 2)))
                return Result<List<PaymentPartInput>>.Fail(
                    "Payment amounts can have at most 2 decimal places.\nभुगतान में अधिकतम 2 दशमलव रखें।");
            if (parts.Any(p => !IsImmediatePaymentMode(p.PaymentMode)))
                return Result<List<PaymentPartInput>>.Fail(
                    "Split payment can use only Cash, UPI and Card.\nबँटे भुगतान में केवल नकद, UPI और कार्ड रखें।");
            // Runs after rounding, so this sees the stored amounts. A zero or negative part is
            // refused, not dropped.
            if (parts.Any(p => p.Amount <= 0m))
                return Result<List<PaymentPartInput>>.Fail(
                    "Every split-payment amount must be more than zero.\nबँटे भुगतान की हर रकम शून्य से अधिक होनी चाहिए।");
            // Each mode may appear once, which keeps one saved row per mode.
            if (parts.GroupBy(p => p.PaymentMode).Any(g => g.Count() > 1))
                return Result<List<PaymentPartInput>>.Fail(
                    "Enter each payment mode only once.\nहर भुगतान तरीका केवल एक बार दर्ज करें।");
            // Allows 0.005 over the total for rounding. With a total of 1000, Cash 600 plus UPI
            // 400.01 sums to 1000.01, which is above 1000.005, so it is refused.
            if (Rounding.Money(parts.Sum(p => p.Amount)) > grandTotal + 0.005m)
                return Result<List<PaymentPartInput>>.Fail(
                    "Split payment cannot be more than the bill total.\nबँटा भुगतान बिल के कुल से अधिक नहीं हो सकता।");
            return Result<List<PaymentPartInput>>.Ok(parts);
        }

        private static Result<decimal> ResolvePaidNow(decimal? requested, bool traditionalCredit, decimal grandTotal)
        {
            // With no amount given, a traditional credit bill collects 0 and any other bill
            // collects the full total.
            var paidNow = Rounding.Money(requested ?? (traditionalCredit ? 0m : grandTotal));
            if (paidNow < 0m)
                return Result<decimal>.Fail("Paid-now amount cannot be negative.\nअभी दी गई रकम शून्य से कम नहीं हो सकती।");
            if (paidNow > grandTotal + 0.005m)
                return Result<decimal>.Fail("Paid-now amount cannot be more than the bill total.\nअभी दी गई रकम बिल के कुल से अधिक नहीं हो सकती।");
            // A rounded amount that is over the total but within the tolerance is capped to
            // exactly grandTotal.
            return Result<decimal>.Ok(Math.Min(paidNow, grandTotal));
        }

        public Result CancelSalesInvoice(int id, string? reason = null)
        {
            // Every early return before Commit leaves the transaction uncommitted and the changes
            // unsaved, so disposing the context and transaction discards partial reversals.
            using var db = _factory.CreateDbContext();
            using var tx = db.Database.BeginTransaction();
            try
            {
                // A blank reason becomes null, and this trimmed value feeds both the cloud notice
                // and the audit text.
                var reasonCore = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
                var inv = db.SalesInvoices.Include(i => i.Items).FirstOrDefault(i => i.Id == id);
                if (inv == null) return Result.Fail("Invoice not found.");
                if (inv.Status == InvoiceStatus.Cancelled) return Result.Fail("Invoice is already cancelled.");
                // The lock is tested against the bill's own date, not against today.
                var lockedMessage = LockedMessage(inv.InvoiceDate);
                if (lockedMessage != null) return Result.Fail(lockedMessage);

                // A bill under a POSTED return cannot be cancelled out from under it — the return's
                // stock and ledger rows hang off this bill. Cancel the return first, then the bill.
                if (db.CreditNotes.Any(n => n.AgainstSalesInvoiceId == id && n.Status == InvoiceStatus.Active))
                    return Result.Fail("This bill has a posted return. Cancel the return from Return List before cancelling the bill.\n" +
                        "इस बिल की वापसी बनी हुई है। बिल रद्द करने से पहले वापसी सूची से उसे रद्द करें।");

                // The reversal is dated today.
                var restoreOn = _clock.Today;

                // On sales, stock is put back and then the batches are restocked. The purchase
                // path passes addBack false to both.
                ReverseStock(db, VoucherType.SalesInvoice, id, addBack: true, on: restoreOn);
                // Each line's stock returns to its own batch.
                _batches.MirrorCancel(db, inv.Items.Select(l => (l.BatchId, l.Quantity)),
                                      addBack: true);

                // Tracked (IMEI) lines return to stock.
                var serialReversal = ReverseSaleSerials(db, inv, restoreOn);
                // A serial failure returns after stock and batch changes are already made in the
                // context. Those changes are never saved.
                if (!serialReversal.Success) return Result.Fail(serialReversal.Error!);

                // The ledger reversal carries the bill's number and financial year but uses
                // today's date, like the stock and serial reversals.
                ReverseLedger(db, VoucherType.SalesInvoice, id, inv.InvoiceNumber, inv.FinancialYearId, restoreOn);

                // The status changes only after every reversal has succeeded, so a failed cancel
                // leaves the bill in its earlier state.
                inv.Status = InvoiceStatus.Cancelled;
                inv.ModifiedAt = _clock.Now;
                inv.ModifiedBy = _session.CurrentUser?.Username;

                // The cloud is told the bill was cancelled —
                // inside the same transaction, so the cloud and the phone agree on what happened.
                if (_cloud.IsActive(db))
                {
                    // Uses the same reversal day as a DateOnly. A failed enqueue aborts the whole
                    // cancel before SaveChanges.
                    var ingested = _cloud.EnqueueCancellation(
                        db, inv, DateOnly.FromDateTime(restoreOn), reasonCore);
                    if (!ingested.Success) return Result.Fail(ingested.Error!);
                }

                // Everything is saved in one SaveChanges and then committed. The audit entry and
                // sync signal follow, so they run only for a committed cancel.
                db.SaveChanges();
                tx.Commit();
                _audit.Log("Cancel", "SalesInvoice", inv.InvoiceNumber,
                    $"₹{inv.GrandTotal:N2}" + (reasonCore == null ? "" : " · " + reasonCore));
                _syncSignal.QueueChanged();
                return Result.Ok();
            }
            catch (Exception ex)
            {
                // Any exception rolls back, and the caller gets the exception message after the
                // prefix.
                tx.Rollback();
                return Result.Fail("Cancel failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Cancel a purchase bill — take the goods back out of stock and reverse its ledger entries. Refused if
        /// any of the goods have already been sold (that would take stock negative; use a Debit Note instead),
        /// if a return is posted against it, or if the books are locked (GST filed) for the bill-date period.
        /// </summary>
        public Result CancelPurchaseInvoice(int id, string? reason = null)
        {
            using var db = _factory.CreateDbContext();
            using var tx = db.Database.BeginTransaction();
            try
            {
                var reasonCore = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
                var inv = db.PurchaseInvoices.Include(i => i.Items).FirstOrDefault(i => i.Id == id);
                if (inv == null) return Result.Fail("Invoice not found.");
                if (inv.Status == InvoiceStatus.Cancelled) return Result.Fail("Invoice is already cancelled.");
                var lockedMessage = LockedMessage(inv.InvoiceDate);
                if (lockedMessage != null) return Result.Fail(lockedMessage);
                // A posted debit note against this purchase blocks the cancel, just as a posted
                // credit note blocks a sales cancel.
                if (db.DebitNotes.Any(n => n.AgainstPurchaseInvoiceId == id && n.Status == InvoiceStatus.Active))
                    return Result.Fail("This purchase has a posted return. Cancel the return before cancelling the purchase.\n" +
                        "इस खरीद की वापसी बनी हुई है। खरीद रद्द करने से पहले वापसी रद्द करें।");

                // Goods or IMEIs already sold/burned mean reversing here would drive
                // stock negative / corrupt the device lifecycle. Refuse up front and let the user issue a Debit Note.
                var blocked = CanReversePurchaseInventory(db, inv);
                // The gate runs before any change is made, so a refused purchase leaves stock,
                // serials and batches untouched.
                if (!blocked.Success) return Result.Fail(blocked.Error!);

                // Batches go out first (addBack false), and then serials move
                // before stock and ledger.
                _batches.MirrorCancel(db, inv.Items.Select(l => (l.BatchId, l.Quantity)),
                                      addBack: false);

                var on = _clock.Today;
                var serialReversal = ReversePurchaseSerials(db, inv, on);
                if (!serialReversal.Success) return Result.Fail(serialReversal.Error!);
                // Stock is reversed after the serials, with addBack false.
                ReverseStock(db, VoucherType.Purchase, id, addBack: false, on: on);
                ReverseLedger(db, VoucherType.Purchase, id, inv.InvoiceNumber, inv.FinancialYearId, on);

                inv.Status = InvoiceStatus.Cancelled;
                inv.ModifiedAt = _clock.Now;
                inv.ModifiedBy = _session.CurrentUser?.Username;

                // Purchases use their own cloud service, so whether it is active is checked apart
                // from the sales one.
                if (_cloudPurchases.IsActive(db))
                {
                    var ingested = _cloudPurchases.EnqueueCancellation(
                        db, inv, DateOnly.FromDateTime(on), reasonCore);
                    if (!ingested.Success) return Result.Fail(ingested.Error!);
                }

                db.SaveChanges();
                tx.Commit();
                _audit.Log("Cancel", "PurchaseInvoice", inv.InvoiceNumber,
                    $"₹{inv.GrandTotal:N2}" + (reasonCore == null ? "" : " · " + reasonCore));
                _syncSignal.QueueChanged();
                return Result.Ok();
            }
            catch (Exception ex)
            {
                tx.Rollback();
                return Result.Fail("Cancel failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Whether this purchase's goods and IMEIs can still be reversed. Goods or IMEIs already sold/burned
        /// mean reversing here would drive stock negative / corrupt the device lifecycle — those cases get a
        /// Debit Note instead, so we refuse up front rather than leave the books half-reversed.
        /// </summary>
        private Result CanReversePurchaseInventory(BillingDbContext db, PurchaseInvoice invoice)
        {
            // Gate and reversal must not use different arithmetic. When several lines from
            // one purchase affect the same product, add their quantities before checking whether
            // that product still has enough goods in stock. Otherwise a product with no prior stock
            // could receive 2 + 3 = 5 and then fail a one-line-at-a-time check midway through
            // posting the purchase's stock reversal.
            var requiredByItem = invoice.Items
                .Where(x => x.BatchId == null)
                .GroupBy(x => x.ItemId)
                .Select(x => new { ItemId = x.Key, Quantity = x.Sum(y => y.Quantity) })
                .ToList();
            // Only lines without a batch are checked against item stock here. Batch lines are
            // checked by _batches.CanRemove at the end.
            if (requiredByItem.Count > 0)
            {
                var itemIds = requiredByItem.Select(x => x.ItemId).ToList();
                // Loads all needed items in one query, keyed by Id for the lookups below.
                var items = db.Items
                    .Where(x => itemIds.Contains(x.Id))
                    .ToDictionary(x => x.Id);
                foreach (var needed in requiredByItem)
                {
                    // A line whose item row is gone fails the whole gate.
                    if (!items.TryGetValue(needed.ItemId, out var item))
                        return Result.Fail("An item from this purchase no longer exists.");
                    // Services hold no stock and are skipped. The 0.0005 tolerance absorbs decimal
                    // drift: stock 4.9998 against a need of 5 gives 5.0003, which passes.
                    if (!item.IsService && item.CurrentStockQty + 0.0005m < needed.Quantity)
                        return Result.Fail(item.ItemName + ": goods from this purchase are already sold or consumed. Use Purchase Return guidance instead.");
                }
            }

            // Every serial received on these purchase lines must still be InStock. A serial that
            // was sold or moved makes the reversal fail here.
            var serialReversal = SerialService.CanReverse(db, SerialMovementKind.Purchase,
                invoice.Items.Select(x => x.Id).ToList(), SerialStatus.InStock);
            if (!serialReversal.Success) return serialReversal;

            // Runs last, so the first failure among items, serials and batches is the one
            // returned.
            return _batches.CanRemove(db,
                invoice.Items.Select(x => (x.BatchId, x.Quantity)));
        }

        /// <summary>
        /// Line ids are queried again rather than taken from the loaded Items. The party name is
        /// null when the party row is missing.
        /// </summary>
        private Result ReverseSaleSerials(BillingDbContext db, SalesInvoice invoice, DateTime on)
        {
            var lineIds = db.SalesInvoiceItems.Where(l => l.SalesInvoiceId == invoice.Id).Select(l => l.Id).ToList();
            var party = db.Parties.Where(p => p.Id == invoice.PartyId).Select(p => p.Name).FirstOrDefault();
            // Serials recorded as Sold on these lines go back from Sold to InStock, with a
            // SaleCancelled movement that names the bill and party.
            return _serials.Reverse(db, SerialMovementKind.Sold, lineIds,
                SerialStatus.Sold, SerialStatus.InStock, SerialMovementKind.SaleCancelled, on,
                invoice.Id, invoice.InvoiceNumber, party);
        }

        private Result ReversePurchaseSerials(BillingDbContext db, PurchaseInvoice invoice, DateTime on)
        {
            var lineIds = db.PurchaseInvoiceItems.Where(l => l.PurchaseInvoiceId == invoice.Id).Select(l => l.Id).ToList();
            var party = db.Parties.Where(p => p.Id == invoice.PartyId).Select(p => p.Name).FirstOrDefault();
            // Serials received on these lines move from InStock to Removed, with a PurchaseVoided
            // movement. The gate has already required them to be InStock.
            return _serials.Reverse(db, SerialMovementKind.Purchase, lineIds,
                SerialStatus.InStock, SerialStatus.Removed, SerialMovementKind.PurchaseVoided, on,
                invoice.Id, invoice.InvoiceNumber, party);
        }
    }
}
