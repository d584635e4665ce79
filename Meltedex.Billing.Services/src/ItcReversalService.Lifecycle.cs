/*
 * Pending reversal entries are created from stock removals, valued from credit-bearing purchase
 * lines (latest first) with a tax-slab estimate for any remainder, and then approved, rejected or
 * corrected. Approval and correction post a balanced journal voucher through LedgerPoster and move
 * an entry from Pending to Posted, then to Reversed alongside a negative companion entry. On an
 * operational cloud firm the same decisions are queued in the sync outbox inside a transaction.
 * The matching Apply…InCurrentTransaction methods replay them inside the caller's receipt
 * transaction, finding entries through the stock movement's cloud sync id. Table4B1 sums Posted
 * and Reversed entries per return month.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// GST Input Tax Credit Reversal — CGST Act 2017 Section 17(5), Rule 42 & 43.
///
/// When stock on which input tax credit was claimed leaves the business in a way the law
/// treats as ineligible credit — drawings by the owner, free-sample give-away, theft, loss,
/// destruction, damage — the credit must be reversed. The reversal is posted through a
/// Journal Voucher and summed per return period for GSTR-3B Table 4(B)(1).
/// </summary>
public class ItcReversalService
{
    /// <summary>
    /// Each public method opens its own short-lived context from this factory, except the
    /// InCurrentTransaction methods, which work on the caller's context.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext> _factory;
    /// <summary>
    /// Supplies local voucher numbers; the cloud paths build their numbers from sync ids instead.
    /// </summary>
    private readonly NumberSeriesService _numbers;
    /// <summary>
    /// Gives the current user for CreatedBy and ApprovedBy, the current company for the GST scheme,
    /// GSTIN and books lock, and the financial year that Reverse uses.
    /// </summary>
    private readonly IExecutionContext _session;
    private readonly AuditService _audit;
    /// <summary>
    /// Optional; when it or _identity is null, every Queue… path fails and CanConfirmForReturn
    /// reports false on an operational cloud firm.
    /// </summary>
    private readonly CloudSyncOutboxService? _outbox;
    /// <summary>
    /// Supplies the device id that is stamped into each queued cloud command and mixed into its
    /// operation id.
    /// </summary>
    private readonly IDeviceIdentityProvider? _identity;

    /// <summary>
    /// The outbox and identity parameters default to null, so an installation built without them
    /// can still create, approve, reject and correct entries locally.
    /// </summary>
    public ItcReversalService(IDbContextFactory<BillingDbContext> factory,
                              NumberSeriesService numbers, IExecutionContext session, AuditService audit,
                              CloudSyncOutboxService? outbox = null, IDeviceIdentityProvider? identity = null)
    {
        // Only the two cloud collaborators may be null.
        _factory = factory; _numbers = numbers; _session = session; _audit = audit;
        _outbox = outbox; _identity = identity;
    }

    // ---------------------------------------------------------------
    // 1. Creation — pending entry for an OUT stock adjustment
    // ---------------------------------------------------------------

    /// <summary>
    /// Hook for StockService adjustments. Creates a PENDING entry when <paramref name="reason"/>
    /// requires one. Opens its own DbContext; use
    /// <see cref="CreateForAdjustmentInCurrentTransaction"/> when the entry must commit
    /// together with the stock movement.
    /// </summary>
    public Result<int?> CreateForAdjustment(int stockAdjustmentId, int itemId, int? batchId,
                                             decimal quantityRemoved, StockAdjustmentReason reason,
                                             DateTime adjustmentDate, bool treatedAsScheduleISupply = false)
    {
        // The context lives only for this call, so the entry commits on its own and not with the
        // stock movement that caused it.
        using var db = _factory.CreateDbContext();
        // Passes audit: true, which turns on both the audit log rows and the duplicate-save race
        // recovery in the transactional overload. With no current company the scheme test yields
        // false, so nothing is created.
        return CreateForAdjustmentInCurrentTransaction(
            db, stockAdjustmentId, itemId, batchId, quantityRemoved, reason, adjustmentDate,
            _session.CurrentCompany?.GstScheme == GstScheme.Regular,
            _session.CurrentCompany?.Id ?? 0, _session.CurrentCompany?.Gstin,
            treatedAsScheduleISupply, true);
    }

    /// <summary>
    /// Use this when the stock movement and its GST reversal document must commit together.
    /// Caller owns <paramref name="db"/> and its transaction.
    /// </summary>
    public Result<int?> CreateForAdjustmentInCurrentTransaction(
        BillingDbContext db, int stockAdjustmentId, int itemId, int? batchId,
        decimal quantityRemoved, StockAdjustmentReason reason, DateTime adjustmentDate,
        bool regularGst, int companyId, string? gstin,
        bool treatedAsScheduleISupply = false, bool audit = false)
    {
        // Zero or negative quantities are not removals, so they return Ok(null) and not a failure;
        // callers treat null as "no entry needed".
        if (quantityRemoved <= 0)
            return Result<int?>.Ok(null);

        // The reason decides eligibility first, so movements that need no reversal never touch the
        // item or purchase tables.
        if (!ItcReversalRules.RequiresReversal(reason, treatedAsScheduleISupply))
            return Result<int?>.Ok(null);

        // Composition / Unregistered make no input tax credit claim.
        if (!regularGst)
            return Result<int?>.Ok(null);

        // A second call for the same stock adjustment returns the first entry's id instead of
        // adding a duplicate, which lets a movement be replayed safely.
        if (db.ItcReversals.FirstOrDefault(r => r.StockAdjustmentId == stockAdjustmentId) is { } existing)
            return Result<int?>.Ok(existing.Id);     // idempotent

        // A missing item is the only failure on this path; every other skip returns Ok(null).
        var item = db.Items.Find(itemId);
        if (item == null) return Result<int?>.Fail("Item not found.");

        // NoCreditProven holds only when the item has posted purchases, none of them carries
        // credit, and no other stock source exists. An item with no purchase history at all still
        // gets an entry, valued wholly by the estimate below.
        var credit = CreditSources(db, item);
        if (credit.NoCreditProven)
        {
            // A skipped reversal is still logged on the hook path, so the reader of the audit
            // trail can see why no entry followed the stock movement.
            if (audit)
                _audit.Log("Skip", "ItcReversal", stockAdjustmentId.ToString(),
                    $"{ItcReversalRules.Label(reason)} · {item.ItemName} × {quantityRemoved:0.##}: no GST credit was taken on this item");
            return Result<int?>.Ok(null);
        }
        // FullyAvailed only says that at least one credit-bearing purchase exists. It does not
        // mean the whole quantity was matched, because the estimate may still cover part of it.
        var availed = credit.HasCreditPurchases
            ? ItcAvailedStatus.FullyAvailed
            : ItcAvailedStatus.PartiallyAvailed;

        // Tax totals are filled in from the allocations later; the entry starts Pending and has no
        // return period until it is approved.
        var entry = new ItcReversalEntry
        {
            CompanyId         = companyId,
            GstRegistration   = gstin,
            StockAdjustmentId = stockAdjustmentId,
            ItemId            = itemId,
            BatchId           = batchId,
            Quantity          = quantityRemoved,
            Reason            = reason,
            AdjustmentDate    = adjustmentDate.Date,
            AvailedStatus     = availed,
            Status            = ItcReversalStatus.Pending,
            CreatedAt         = DateTime.Now,
            CreatedBy         = _session.CurrentUser?.Username,
        };

        // --- attribute to the eligible CREDIT-BEARING purchase lines, latest first ---
        // A stock-only purchase (eligible tax but no ITC, e.g. GST paid under reverse
        // charge) is excluded — it has no credit to reverse.
        decimal remaining = quantityRemoved;

        // Skipping the query when there are no credit purchases leaves the whole quantity to the
        // estimate branch.
        if (credit.HasCreditPurchases)
        {
            // This filter repeats the credit-bearing test in CreditSources and also narrows to the
            // batch when one is given. A batch whose lines are not credit-bearing therefore falls
            // through to the estimate even when other batches carry credit.
            var eligibleLines = db.PurchaseInvoiceItems
                .Include(l => l.PurchaseInvoice)
                .Where(l => l.ItemId == item.Id
                         && l.PurchaseInvoice.Status == InvoiceStatus.Active
                         && l.PurchaseInvoice.IsInputTaxCreditEligible
                         && !l.PurchaseInvoice.IsReverseCharge
                         && (l.CgstAmount + l.SgstAmount + l.IgstAmount + l.CessAmount) > 0
                         && (batchId == null || l.BatchId == batchId))
                .OrderByDescending(l => l.PurchaseInvoice.InvoiceDate).ThenByDescending(l => l.Id)
                .ToList();

            // Newest invoice first, with the higher line id first on equal dates. Example:
            // removing 15 against lines of 10 (newer) and 20 (older) takes all 10 at factor 1,
            // then 5 of 20 at factor 0.25, leaving 0.
            foreach (var line in eligibleLines)
            {
                // The small threshold absorbs decimal residue, so a remainder below 0.0001 counts
                // as fully allocated and produces no estimate row.
                if (remaining <= 0.0001m) break;
                // A zero quantity would divide by zero in the factor, and a negative one would
                // invert the proportion, so such lines are skipped.
                if (line.Quantity <= 0) continue;

                // The factor scales the line's taxable value and each tax head by the share taken.
                // Each amount is rounded on its own, so the entry total is the sum of rounded
                // parts.
                decimal portion = Math.Min(remaining, line.Quantity);
                decimal factor  = portion / line.Quantity;

                // Each allocation keeps the source line id, so approval and review can trace the
                // amount back to the invoice it came from.
                entry.Allocations.Add(new ItcReversalAllocation
                {
                    PurchaseInvoiceLineId = line.Id,
                    SourceType   = ItcReversalSourceType.PurchaseLine,
                    IsEstimated  = false,
                    Quantity     = Math.Round(portion, 3),
                    TaxableBasis = Rounding.Money(line.Taxable   * factor),
                    CgstAmount   = Rounding.Money(line.CgstAmount * factor),
                    SgstAmount   = Rounding.Money(line.SgstAmount * factor),
                    IgstAmount   = Rounding.Money(line.IgstAmount * factor),
                    CessAmount   = Rounding.Money(line.CessAmount * factor),
                    CreatedAt    = DateTime.Now,
                });
                // remaining falls only by what was actually matched, and whatever is left goes to
                // the estimate branch.
                remaining -= portion;
            }
        }

        // --- any remainder: estimate from the item's configured purchase tax slab ---
        // This is a MATERIAL valuation judgement; the allocation is therefore marked
        // Estimated and left for the user/CA to review at approval.
        if (remaining > 0.0001m)
        {
            // The estimate values the leftover quantity at the item's PurchaseRate and applies its
            // tax slab. With no slab every tax head is zero, so later approval fails because there
            // is nothing to reverse.
            var slab = db.TaxSlabs.Find(item.TaxSlabId);
            // Example: a remainder of 5 at PurchaseRate 100 gives a taxable basis of 500; a slab
            // of 9% CGST and 9% SGST then gives 45 and 45.
            decimal estTaxable = Rounding.Money(remaining * item.PurchaseRate);
            decimal estC = 0, estS = 0, estI = 0, estCess = 0;

            // IGST is used only when the slab has an IGST rate and no CGST rate; any other slab is
            // split into CGST and SGST, and an IGST rate alongside a CGST rate is ignored.
            if (slab != null && slab.IgstRate > 0 && slab.CgstRate == 0)
            {
                estI = Rounding.Money(estTaxable * slab.IgstRate / 100m);
            }
            else if (slab != null)
            {
                estC = Rounding.Money(estTaxable * slab.CgstRate / 100m);
                estS = Rounding.Money(estTaxable * slab.SgstRate / 100m);
            }

            // A null line id together with IsEstimated marks this row as a valuation judgement and
            // not a matched purchase.
            entry.Allocations.Add(new ItcReversalAllocation
            {
                PurchaseInvoiceLineId = null,
                SourceType   = ItcReversalSourceType.Estimated,
                IsEstimated  = true,
                Quantity     = Math.Round(remaining, 3),
                TaxableBasis = estTaxable,
                CgstAmount   = estC,
                SgstAmount   = estS,
                IgstAmount   = estI,
                CessAmount   = slab != null ? Rounding.Money(estTaxable * slab.CessRate / 100m) : 0,
                CreatedAt    = DateTime.Now,
            });
        }

        // The header totals are always the sum of the allocations, so the two cannot disagree when
        // the entry is saved.
        entry.TaxableBasis = entry.Allocations.Sum(a => a.TaxableBasis);
        entry.CgstAmount   = entry.Allocations.Sum(a => a.CgstAmount);
        entry.SgstAmount   = entry.Allocations.Sum(a => a.SgstAmount);
        entry.IgstAmount   = entry.Allocations.Sum(a => a.IgstAmount);
        entry.CessAmount   = entry.Allocations.Sum(a => a.CessAmount);
        // The entry is flagged as estimated unless exactly one posted purchase line exists, it
        // carries credit and no other source exists. Even a fully matched allocation counts as
        // estimated when there were several purchase sources.
        entry.IsEstimated  = !credit.SingleCreditPurchaseSource || entry.Allocations.Any(a => a.IsEstimated);

        // The entry and its allocations are saved in one SaveChanges on the given context. Inside
        // a caller's transaction they commit or roll back with the stock movement.
        db.ItcReversals.Add(entry);
        // Recovery runs only on the audit (own-context) path. On the caller-transaction path the
        // exception reaches the caller, which owns the rollback.
        try { db.SaveChanges(); }
        catch (DbUpdateException) when (audit)
        {
            // Parallel sync application can observe the same movement before either
            // commit is visible. A retry belongs to a fresh database context.
            using var fresh = _factory.CreateDbContext();
            // The failed context still tracks the unsaved entry, so the existing row is looked for
            // in a new context. If none is found, the original error is rethrown.
            if (fresh.ItcReversals.FirstOrDefault(r => r.StockAdjustmentId == stockAdjustmentId) is { } racedEntry)
                return Result<int?>.Ok(racedEntry.Id);
            throw;
        }

        // The audit row is written only after a successful save, so a failed or raced save logs
        // nothing here.
        if (audit)
            _audit.Log("Create", "ItcReversal", entry.Id.ToString(),
                $"{ItcReversalRules.Label(reason)} · {item.ItemName} × {quantityRemoved:0.##}");

        // The id is valid here because SaveChanges has assigned it.
        return Result<int?>.Ok(entry.Id);
    }

    /// <summary>
    /// Every tax-paying source that can have fed this item's credit: posted purchase
    /// invoices, opening stock and other stock receipts. Fail closed — any other
    /// source counts, because the only harm being avoided is reversing credit that
    /// was never availed.
    /// </summary>
    private static CreditSourceFacts CreditSources(BillingDbContext db, Item item)
    {
        // Only posted invoices count; each line is reduced to its eligibility flags and total tax
        // so the counts below run in memory.
        var purchaseLines = db.PurchaseInvoiceItems
            .Include(l => l.PurchaseInvoice)
            .Where(l => l.ItemId == item.Id
                     && l.PurchaseInvoice.Status == InvoiceStatus.Active)
            .Select(l => new
            {
                l.PurchaseInvoice.IsInputTaxCreditEligible,
                l.PurchaseInvoice.IsReverseCharge,
                Tax = l.CgstAmount + l.SgstAmount + l.IgstAmount + l.CessAmount,
            })
            .ToList();
        // Credit-bearing means ITC-eligible, not reverse charge, and with a positive total tax,
        // the same test the allocation query uses.
        int creditPurchases = purchaseLines.Count(p =>
            p.IsInputTaxCreditEligible && !p.IsReverseCharge && p.Tax > 0);
        // A reverse-charge line counts as another source, so an item bought only under reverse
        // charge is never treated as proven credit-free.
        bool hasReverseCharge = purchaseLines.Any(p => p.IsReverseCharge);
        // Any inward stock that is not opening, purchase or adjustment-in, or any non-zero opening
        // quantity on the item, counts as a possible credit source. Its presence blocks the skip
        // and blocks the single-source flag.
        bool hasOtherSource = db.StockTransactions.Any(t =>
            t.ItemId == item.Id && t.QtyIn > 0
            && t.TransactionType != VoucherType.OpeningStock
            && t.TransactionType != VoucherType.Purchase
            && t.TransactionType != VoucherType.StockAdjustment) || item.OpeningStockQty != 0
            || hasReverseCharge;

        // Example: one posted, credit-bearing line and no other inflow gives (false, true, true).
        // Adding one non-eligible posted line gives (false, true, false), so the entry is flagged
        // estimated.
        return new CreditSourceFacts(
            NoCreditProven: purchaseLines.Count > 0 && creditPurchases == 0 && !hasOtherSource,
            HasCreditPurchases: creditPurchases > 0,
            SingleCreditPurchaseSource: creditPurchases == 1 && purchaseLines.Count == 1 && !hasOtherSource);
    }

    /// <summary>
    /// The three flags carry everything CreateForAdjustmentInCurrentTransaction needs from the
    /// source scan: whether to skip, whether to match purchases, and whether a single source
    /// decides the estimate flag.
    /// </summary>
    private sealed record CreditSourceFacts(bool NoCreditProven, bool HasCreditPurchases,
                                            bool SingleCreditPurchaseSource);

    // ---------------------------------------------------------------
    // 2. Listing / lookup
    // ---------------------------------------------------------------

    public List<ItcReversalRow> PendingForReturn(DateTime from, DateTime to, string? gstin)
    {
        // Lists every pending entry dated on or before the end of the period, oldest first, so
        // earlier removals still awaiting review appear in the current return. A null GSTIN means
        // all registrations.
        using var db = _factory.CreateDbContext();
        var q = db.ItcReversals.Include(r => r.Item)
                  .Where(r => r.Status == ItcReversalStatus.Pending
                           && r.AdjustmentDate <= to
                           && (gstin == null || r.GstRegistration == gstin))
                  .OrderBy(r => r.AdjustmentDate);
        // Row labels are built in memory, because ItcReversalRules.Label is ordinary code and not
        // part of the query.
        return q.AsEnumerable().Select(Row).ToList();
    }

    /// <summary>
    /// Confirms several reviewed stock-removal credit reversals in one transaction. The
    /// rows are already attributed; this only makes established reports and
    /// the local books agree. It cannot create a stock movement or change inventory.
    /// </summary>
    public Result<int> ConfirmForReturn(IEnumerable<int> entryIds, string returnPeriod)
    {
        // The period must be "yyyy-MM"; see TryReturnMonth.
        if (!TryReturnMonth(returnPeriod, out _))
            return Result<int>.Fail("Choose the GSTR-3B return period.");
        var ids = entryIds.ToList();
        // Duplicate ids would make the second approval fail as "not pending" and roll back the
        // whole batch, so they are refused up front with a clearer message.
        if (ids.Count != ids.Distinct().Count())
            return Result<int>.Fail("The same stock removal was selected twice.");
        using var db = _factory.CreateDbContext();
        // Cloud firms never post locally; the decision is queued, and the trimmed period is what
        // gets hashed into the operation id.
        if (CloudWriteSafety.IsOperationalCloudFirm(db))
            return QueueCloudConfirmation(db, ids, returnPeriod.Trim());
        // Local posting is refused when the database is in a state that does not support this
        // write.
        var writable = CloudWriteSafety.EnsureSupported(db, CloudUnsupportedWrite.ItcReversal);
        if (!writable.Success) return Result<int>.Fail(writable.Error!);
        // A single transaction makes the batch all-or-nothing: one failing entry undoes every
        // voucher already posted in this call.
        using var scope = db.Database.BeginTransaction();
        var audit = new List<(int Id, string Voucher, decimal Tax)>();
        try
        {
            // An empty id list commits an empty transaction and returns 0.
            foreach (int entryId in ids)
            {
                var result = ApproveInCurrentTransaction(
                    db, entryId, returnPeriod, audit);
                if (!result.Success)
                {
                    scope.Rollback();
                    return Result<int>.Fail(result.Error!);
                }
            }
            // Audit rows collected during the loop are written only after commit, so a rolled-back
            // batch leaves no approval log.
            scope.Commit();
            foreach (var row in audit)
                _audit.Log("Approve", "ItcReversal", row.Id.ToString(), $"{row.Voucher} · ₹{row.Tax:0.00} · period {returnPeriod.Trim()}");
            return Result<int>.Ok(ids.Count);
        }
        catch (Exception ex)
        {
            // Exceptions, for example a failed balance check in the poster, are turned into a
            // Result, so callers see one failure shape.
            scope.Rollback();
            return Result<int>.Fail("Could not post the GST credit reversal: " + ex.Message);
        }
    }

    /// <summary>
    /// The queue is all-or-nothing: every entry must still be pending and its stock movement
    /// already synced, or the call fails before anything is enqueued.
    /// </summary>
    private Result<int> QueueCloudConfirmation(BillingDbContext db, IReadOnlyList<int> ids, string returnPeriod)
    {
        if (_outbox == null || _identity == null)
            return Result<int>.Fail("Cloud GST confirmation is not available on this installation.");
        // This is checked before the link lookup, so an empty selection succeeds even on an
        // unlinked shop.
        if (ids.Count == 0)
            return Result<int>.Ok(0);
        var link = db.CloudFirmLinks.AsNoTracking().SingleOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        if (link == null) return Result<int>.Fail("This shop is not linked to Meltedex Cloud.");
        var deviceId = _identity.GetOrCreate().DeviceId;
        var entries = db.ItcReversals.AsNoTracking().Where(x => ids.Contains(x.Id)).ToList();
        // A missing id or an entry decided elsewhere since the list was shown fails the whole
        // request, so a stale screen cannot confirm a changed entry.
        if (entries.Count != ids.Count || entries.Any(x => x.Status != ItcReversalStatus.Pending))
            return Result<int>.Fail("Some GST credit reviews have changed. Refresh and try again.");
        // The result is ignored because ConfirmForReturn has already validated the period.
        TryReturnMonth(returnPeriod, out var returnMonth);
        // Example: an entry dated 2026-08-02 cannot go into period 2026-07, because its month ends
        // on 2026-07-31.
        if (entries.Any(x => x.AdjustmentDate.Date > ReturnMonthEnd(returnMonth)))
            return Result<int>.Fail("A stock removal cannot be reported before it happened.");
        var items = new List<Meltedex.Billing.Contracts.ItcReversalConfirmItemV1>();
        foreach (var entry in entries)
        {
            // Entries without a stock adjustment id, or whose movement has no cloud sync id,
            // cannot be addressed in the cloud and stop the request.
            var movement = entry.StockAdjustmentId is int movementId
                ? db.StockTransactions.AsNoTracking().SingleOrDefault(x => x.Id == movementId)
                : null;
            if (movement?.CloudDocumentSyncId is not Guid documentId)
                return Result<int>.Fail("This GST credit review has not reached Meltedex Cloud yet.");
            // The snapshot must already have been applied from the cloud for this firm, which
            // shows the cloud holds the same review before it is confirmed.
            var snapshotOperation = CloudMasterBootstrapService.OperationIdFor(
                "itc-reversal.snapshot.v1", documentId, "");
            if (!db.CloudInboundAppliedEvents.AsNoTracking().Any(x => x.CloudFirmId == link.CloudFirmId
                    && x.OperationId == snapshotOperation))
                return Result<int>.Fail("Finish syncing stock corrections before confirming GST credit.");
            // The reviewed amounts are sent with each item; the replay refuses any item whose
            // local amounts no longer match them exactly.
            items.Add(new Meltedex.Billing.Contracts.ItcReversalConfirmItemV1(
                documentId,
                new Meltedex.Billing.Contracts.DecimalText(entry.CgstAmount),
                new Meltedex.Billing.Contracts.DecimalText(entry.SgstAmount),
                new Meltedex.Billing.Contracts.DecimalText(entry.IgstAmount),
                new Meltedex.Billing.Contracts.DecimalText(entry.CessAmount)));
        }
        // Sorting by sync id makes the operation-id input independent of the order in which
        // entries were selected.
        items.Sort((a, b) => a.AdjustmentSyncId.CompareTo(b.AdjustmentSyncId));
        // The operation id is derived from device, firm, period and the sorted sync ids, so
        // repeating the same confirmation produces the same id.
        var operation = CloudMasterBootstrapService.OperationIdFor(
            "itc-reversal.confirm.v1", deviceId,
            $"{link.CloudFirmId:N}|{returnPeriod}|{string.Join(',', items.Select(x => x.AdjustmentSyncId.ToString("N")))}");
        var envelope = new Meltedex.Billing.Contracts.ItcReversalConfirmV1(
            operation, link.CloudFirmId, deviceId, returnPeriod, items);
        // The outbox row is written in its own transaction and committed only when enqueueing
        // succeeds; nothing in the local books changes here.
        using var scope = db.Database.BeginTransaction();
        var queued = _outbox.EnqueueInCurrentTransaction(db, new CloudSyncCommand(
            operation, deviceId, "itc-reversal.confirm.v1", "ItcReversal", operation.ToString("N"),
            System.Text.Json.JsonSerializer.Serialize(envelope,
                new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))));
        // Rolling back leaves no partial outbox row.
        if (!queued.Success) { scope.Rollback(); return Result<int>.Fail(queued.Error!); }
        db.SaveChanges();
        scope.Commit();
        return Result<int>.Ok(ids.Count);
    }

    /// <summary>
    /// Replays a queued confirmation inside the caller's receipt transaction. cloudUpload selects
    /// whether the firm must have a completed cutover or an active local link, and whether the
    /// books lock is enforced.
    /// </summary>
    public CloudSettlementReplayOutcome ApplyCloudConfirmationInCurrentTransaction(
        BillingDbContext db, Meltedex.Billing.Contracts.ItcReversalConfirmV1 command, bool cloudUpload)
    {
        // Without an ambient transaction a refusal part-way through could leave earlier items
        // saved, so the call throws instead.
        if (db.Database.CurrentTransaction == null)
            throw new InvalidOperationException("GST confirmation requires its receipt transaction.");
        // Malformed means missing ids, no items, more than 500 items, duplicate sync ids, or a
        // period that is not "yyyy-MM".
        if (command.ConfirmationSyncId == Guid.Empty || command.CloudFirmId == Guid.Empty
            || command.DeviceId == Guid.Empty || command.Items == null || command.Items.Count == 0
            || command.Items.Count > 500 || command.Items.Any(x => x.AdjustmentSyncId == Guid.Empty)
            || command.Items.Select(x => x.AdjustmentSyncId).Distinct().Count() != command.Items.Count
            || !TryReturnMonth(command.ReturnPeriod, out var returnMonth))
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.Malformed, "The GST confirmation is invalid.");
        if (cloudUpload
                ? !db.CloudCutovers.AsNoTracking().Any(x => x.CloudFirmId == command.CloudFirmId
                    && x.State == CloudCutoverState.Active)
                : !db.CloudFirmLinks.AsNoTracking().Any(x => x.CloudFirmId == command.CloudFirmId
                    && x.LinkState == CloudFirmLinkState.Linked))
        {
            return CloudSettlementReplayOutcome.Refuse(
                cloudUpload ? CloudPostingRefusal.CutoverNotActive : CloudPostingRefusal.FirmNotLinked,
                "These books are not active for the GST confirmation's firm.");
        }
        var audit = new List<(int Id, string Voucher, decimal Tax)>();
        // Items are applied in order. A refusal part-way leaves earlier items approved in the
        // caller's transaction, so the caller's handling of that transaction decides whether they
        // persist.
        foreach (var item in command.Items)
        {
            var movement = db.StockTransactions.AsNoTracking()
                .SingleOrDefault(x => x.CloudDocumentSyncId == item.AdjustmentSyncId);
            if (movement == null)
                return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown, "The stock correction has not arrived here yet.");
            // The entry is found through the local movement row, because the command carries only
            // the movement's sync id.
            var entry = db.ItcReversals.SingleOrDefault(x => x.StockAdjustmentId == movement.Id);
            if (entry == null)
                return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown, "The GST credit review has not arrived here yet.");
            if (entry.Status != ItcReversalStatus.Pending)
                return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.RevisionConflict, "This GST credit review was already decided.");
            if (entry.AdjustmentDate.Date > ReturnMonthEnd(returnMonth))
                return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.Malformed, "A stock removal cannot be reported before it happened.");
            // Exact equality guards against posting a figure the user did not see; any drift since
            // the review refuses as TotalsDisagree.
            if (entry.CgstAmount != item.Cgst.Value || entry.SgstAmount != item.Sgst.Value
                || entry.IgstAmount != item.Igst.Value || entry.CessAmount != item.Cess.Value)
            {
                return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.TotalsDisagree, "The GST credit figure changed since it was reviewed. Refresh and check it again.");
            }
            // The voucher number is derived from the sync id, so every device that replays the
            // command gives the same voucher the same number.
            var voucherNumber = CloudReversalVoucherNumber(item.AdjustmentSyncId);
            // A voucher already carrying this sync id means the item was posted before, so the
            // replay refuses rather than posting twice.
            if (db.JournalVouchers.Any(x => x.CloudDocumentSyncId == item.AdjustmentSyncId))
                return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.RevisionConflict, "This GST credit reversal is already in the books.");
            // The books-lock check runs only for cloud uploads; linked-device replays post
            // regardless of the local lock.
            var result = ApproveInCurrentTransaction(
                db, entry.Id, command.ReturnPeriod, audit,
                cloudVoucherNumber: voucherNumber, cloudDocumentSyncId: item.AdjustmentSyncId,
                enforceBooksLock: cloudUpload);
            if (!result.Success)
                return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.RevisionConflict, result.Error!);
        }
        return new CloudSettlementReplayOutcome(CloudPostingRefusal.None, null);
    }

    /// <summary>
    /// Returns null, not a failure, when the id does not exist.
    /// </summary>
    public ItcReversalRow? Find(int entryId)
    {
        using var db = _factory.CreateDbContext();
        var r = db.ItcReversals.Include(x => x.Item).FirstOrDefault(x => x.Id == entryId);
        return r == null ? null : Row(r);
    }

    /// <summary>
    /// True when this database may post the GST adjustment directly. Operational cloud devices
    /// first ask the firm's cloud desk; returning false here is an availability decision, not a
    /// disabled correction option.
    /// </summary>
    public bool CanPostHere()
    {
        // True on any database that is not an operational cloud firm.
        using var db = _factory.CreateDbContext();
        return !CloudWriteSafety.IsOperationalCloudFirm(db);
    }

    public bool CanConfirmForReturn()
    {
        using var db = _factory.CreateDbContext();
        // A cloud firm can still confirm when both outbox and identity are present, because
        // confirmation is then queued and not posted.
        return !CloudWriteSafety.IsOperationalCloudFirm(db) || (_outbox != null && _identity != null);
    }

    /// <summary>
    /// Correction follows the same queue-or-post rule as confirmation, so it shares the same
    /// availability.
    /// </summary>
    public bool CanCorrectPosted() => CanConfirmForReturn();

    public Result Approve(int entryId, string returnPeriod)
    {
        // returnPeriod: the GSTR-3B month the adjustment belongs to e.g. "2026-07"
        if (!TryReturnMonth(returnPeriod, out _))
            return Result.Fail("Choose the GSTR-3B return period (e.g. 2026-07).");

        // Unlike ConfirmForReturn, this path has no cloud branch; EnsureSupported decides whether
        // posting is allowed on this database.
        using var db = _factory.CreateDbContext();
        var writable = CloudWriteSafety.EnsureSupported(db, CloudUnsupportedWrite.ItcReversal);
        if (!writable.Success) return writable;
        // The voucher, ledger lines and status change commit together; a failure leaves the entry
        // Pending.
        using var scope = db.Database.BeginTransaction();
        var audit = new List<(int Id, string Voucher, decimal Tax)>();

        try
        {
            var result = ApproveInCurrentTransaction(
                db, entryId, returnPeriod, audit);
            if (!result.Success)
            {
                scope.Rollback();
                return result;
            }
            scope.Commit();
            // The audit log is written after commit, with the voucher number and total tax
            // collected by ApproveInCurrentTransaction.
            foreach (var row in audit)
                _audit.Log("Approve", "ItcReversal", row.Id.ToString(), $"{row.Voucher} · ₹{row.Tax:0.00} · period {returnPeriod.Trim()}");
            return Result.Ok();
        }
        catch (Exception ex)
        {
            scope.Rollback();
            return Result.Fail("Could not post the reversal: " + ex.Message);
        }
    }

    /// <summary>
    /// Shared by local and cloud approval. It never commits; it only saves into the transaction
    /// already open on db and appends one audit tuple on success.
    /// </summary>
    private Result ApproveInCurrentTransaction(
        BillingDbContext db, int entryId, string returnPeriod,
        List<(int Id, string Voucher, decimal Tax)> auditRows,
        string? cloudVoucherNumber = null,
        Guid? cloudDocumentSyncId = null,
        bool enforceBooksLock = true)
    {
        // Allocations are loaded with the entry but are not used for posting; the header totals
        // drive the voucher.
        var entry = db.ItcReversals.Include(r => r.Allocations)
                      .FirstOrDefault(r => r.Id == entryId);
        if (entry == null) return Result.Fail("Reversal entry not found.");
        if (entry.Status != ItcReversalStatus.Pending)
            return Result.Fail("Only a pending entry can be approved.");
        if (!TryReturnMonth(returnPeriod, out var returnMonth))
            return Result.Fail("Choose a valid GSTR-3B return period.");
        // Example: with period 2026-07, a removal dated 2026-07-15 posts on 2026-07-15, one dated
        // 2026-06-20 posts on 2026-07-01, and one dated 2026-08-02 is refused.
        if (entry.AdjustmentDate.Date > ReturnMonthEnd(returnMonth))
            return Result.Fail("A stock removal cannot be reported before it happened.");
        // Posting in the return month keeps the voucher in the same month as the reported
        // adjustment, even when the removal itself happened earlier.
        var postingDate = entry.AdjustmentDate.Year == returnMonth.Year
            && entry.AdjustmentDate.Month == returnMonth.Month
            ? entry.AdjustmentDate.Date
            : returnMonth;

        // SingleOrDefault throws if two financial years overlap the date; the catch in Approve or
        // ConfirmForReturn turns that into a failure message.
        var fy = db.FinancialYears.SingleOrDefault(x =>
            x.StartDate <= postingDate && x.EndDate >= postingDate);
        if (fy == null) return Result.Fail("No open financial year covers this return month.");

        // Only a positive total can be posted; an estimate with no slab, for example, yields zero
        // and must be rejected.
        decimal totalReversed = Rounding.Money(entry.CgstAmount + entry.SgstAmount
                                                + entry.IgstAmount + entry.CessAmount);
        if (totalReversed <= 0)
            return Result.Fail("This entry has no ITC to reverse — reject it instead.");
        if (enforceBooksLock)
        {
            // The lock is checked against the company's BooksLockedUpto and today; the cloud
            // replay of a linked device skips this check.
            var lockCheck = FyGuard.Check(fy, postingDate,
                db.Companies.Select(x => (DateTime?)x.BooksLockedUpto).SingleOrDefault(),
                DateTime.Today);
            if (!lockCheck.Success) return Result.Fail(lockCheck.Error!);
        }

        // A cloud-derived number that already exists in this year under another voucher stops the
        // post, because numbers come from only the first 12 hex digits of the sync id.
        if (cloudVoucherNumber != null && db.JournalVouchers.Any(x =>
            x.FinancialYearId == fy.Id && x.VoucherNumber == cloudVoucherNumber))
        {
            return Result.Fail("This GST reversal number is already used. Contact support.");
        }

        // ---- ledgers ----
        var expLedger = EnsureLedger(db, "ITC Reversal (Ineligible Credit)", "Indirect Expenses");
        var cgstLedger = EnsureLedger(db, "Input CGST", "Duties & Taxes");
        var sgstLedger = EnsureLedger(db, "Input SGST", "Duties & Taxes");
        var igstLedger = EnsureLedger(db, "Input IGST", "Duties & Taxes");
        var cessLedger = EnsureLedger(db, "Input Cess", "Duties & Taxes");

        // ---- journal voucher (itc_reversal) ----
        var jv = new JournalVoucher
        {
            VoucherDate = postingDate,
            FinancialYearId = fy.Id, CloudDocumentSyncId = cloudDocumentSyncId,
            Narration = "ITC reversal — " + ItcReversalRules.Label(entry.Reason),
            CreatedAt = DateTime.Now, CreatedBy = _session.CurrentUser?.Username,
        };
        // The voucher is saved before lines are posted because LedgerPoster needs its generated
        // Id.
        jv.VoucherNumber = cloudVoucherNumber ?? _numbers.Next(db, fy.Id, VoucherType.ItcReversal, "JV");
        db.JournalVouchers.Add(jv);
        db.SaveChanges();

        var poster = new LedgerPoster(db, VoucherType.ItcReversal, jv.Id, jv.VoucherNumber,
                                      postingDate, fy.Id);

        // Debit the expense, credit the input-tax accounts (reverses the credit book value).
        void Line(int ledgerId, decimal dr, decimal cr)
        {
            // Zero amounts skip the poster but still add a zero journal line, so every voucher
            // shows all four tax heads.
            if (dr > 0) poster.Debit(ledgerId, dr, "ITC reversal");
            if (cr > 0) poster.Credit(ledgerId, cr, "ITC reversal");
            jv.Lines.Add(new JournalVoucherLine
            {
                LedgerId = ledgerId, DebitAmount = dr, CreditAmount = cr,
                Narration = "ITC reversal", CreatedAt = DateTime.Now,
            });
        }

        // The expense debit equals the rounded sum of the tax heads, and each tax ledger is
        // credited with its own amount, which is what the balance check tests.
        Line(expLedger.Id, totalReversed, 0);
        Line(cgstLedger.Id, 0, entry.CgstAmount);
        Line(sgstLedger.Id, 0, entry.SgstAmount);
        Line(igstLedger.Id, 0, entry.IgstAmount);
        Line(cessLedger.Id, 0, entry.CessAmount);

        // The balance check runs before the status changes, so an unbalanced voucher never leaves
        // a Posted entry behind.
        poster.AssertBalanced();

        entry.Status           = ItcReversalStatus.Posted;
        entry.JournalVoucherId = jv.Id;
        entry.PostedDate       = DateTime.Now;
        // The stored period is the trimmed text; Table4B1 groups by exactly this string.
        entry.ReturnPeriod     = returnPeriod.Trim();
        entry.ApprovedBy       = _session.CurrentUser?.Username;
        entry.ApprovedAt       = DateTime.Now;
        entry.ModifiedAt       = DateTime.Now;

        // This second save writes the ledger postings, journal lines and status in the caller's
        // transaction.
        db.SaveChanges();

        auditRows.Add((entry.Id, jv.VoucherNumber, totalReversed));
        return Result.Ok();
    }

    /// <summary>
    /// Appends "-01" and parses exactly: "2026-07" gives 1 July 2026, while "2026-7", " 2026-07" or
    /// null fail because of the strict format.
    /// </summary>
    private static bool TryReturnMonth(string? period, out DateTime firstDay)
        => DateTime.TryParseExact(period + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                                  System.Globalization.DateTimeStyles.None, out firstDay);
    /// <summary>
    /// Last calendar day of the month, so February 2024 ends on the 29th.
    /// </summary>
    private static DateTime ReturnMonthEnd(DateTime firstDay)
        => new(firstDay.Year, firstDay.Month, DateTime.DaysInMonth(firstDay.Year, firstDay.Month));

    /// <summary>
    /// Example: a sync id whose N form starts with "a1b2c3d4e5f6" gives "IR-A1B2C3D4E5F6".
    /// </summary>
    private static string CloudReversalVoucherNumber(Guid adjustmentSyncId)
        => "IR-" + adjustmentSyncId.ToString("N")[..12].ToUpperInvariant();

    public Result Reject(int entryId, string reason)
    {
        // The reason is required and trimmed on both the local and the cloud path.
        if (string.IsNullOrWhiteSpace(reason)) return Result.Fail("Enter a reason for rejecting.");
        using var db = _factory.CreateDbContext();
        if (CloudWriteSafety.IsOperationalCloudFirm(db))
            return QueueCloudRejection(db, entryId, reason.Trim());
        // The local rejection has no voucher and no transaction; it only changes the status and
        // stamps who rejected it and why.
        var e = db.ItcReversals.Find(entryId);
        if (e == null) return Result.Fail("Reversal entry not found.");
        if (e.Status != ItcReversalStatus.Pending)
            return Result.Fail("Only a pending entry can be rejected.");
        e.Status = ItcReversalStatus.Rejected;
        e.RejectedBy = _session.CurrentUser?.Username;
        e.RejectedAt = DateTime.Now;
        e.RejectionReason = reason.Trim();
        e.ModifiedAt = DateTime.Now;
        db.SaveChanges();
        _audit.Log("Reject", "ItcReversal", e.Id.ToString(), reason.Trim());
        return Result.Ok();
    }

    /// <summary>
    /// Queues a rejection only when the entry is still pending, its movement is synced, the firm
    /// link is active and the cloud snapshot has been applied here.
    /// </summary>
    private Result QueueCloudRejection(BillingDbContext db, int entryId, string reason)
    {
        if (_outbox == null || _identity == null)
            return Result.Fail("Cloud GST review is not available on this installation.");
        // Refused locally at the same 200-character limit the replay enforces, so a queued
        // rejection is never refused as malformed for its length.
        if (reason.Length > 200) return Result.Fail("Shorten the reason to 200 characters.");
        var entry = db.ItcReversals.AsNoTracking().SingleOrDefault(x => x.Id == entryId);
        if (entry == null || entry.Status != ItcReversalStatus.Pending)
            return Result.Fail("This GST credit review has changed. Refresh and try again.");
        var movement = entry.StockAdjustmentId is int movementId
            ? db.StockTransactions.AsNoTracking().SingleOrDefault(x => x.Id == movementId) : null;
        if (movement?.CloudDocumentSyncId is not Guid documentId)
            return Result.Fail("Finish syncing this stock correction before deciding its GST credit.");
        var link = db.CloudFirmLinks.AsNoTracking().SingleOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        if (link == null) return Result.Fail("This shop is not linked to Meltedex Cloud.");
        var snapshotOperation = CloudMasterBootstrapService.OperationIdFor(
            "itc-reversal.snapshot.v1", documentId, "");
        if (!db.CloudInboundAppliedEvents.AsNoTracking().Any(x => x.CloudFirmId == link.CloudFirmId
            && x.OperationId == snapshotOperation))
        {
            return Result.Fail("Finish syncing this GST credit review before deciding it.");
        }
        var deviceId = _identity.GetOrCreate().DeviceId;
        // The operation id mixes device, document and reason, so the same reason from the same
        // device maps to one operation, while a different reason makes a new one.
        var operation = CloudMasterBootstrapService.OperationIdFor(
            "itc-reversal.reject.v1", deviceId, $"{documentId:N}|{reason}");
        var envelope = new Meltedex.Billing.Contracts.ItcReversalRejectV1(
            operation, link.CloudFirmId, deviceId, documentId, reason);
        using var scope = db.Database.BeginTransaction();
        var queued = _outbox.EnqueueInCurrentTransaction(db, new CloudSyncCommand(
            operation, deviceId, "itc-reversal.reject.v1", "ItcReversal", operation.ToString("N"),
            System.Text.Json.JsonSerializer.Serialize(
                envelope, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))));
        if (!queued.Success) { scope.Rollback(); return Result.Fail(queued.Error!); }
        db.SaveChanges();
        scope.Commit();
        return Result.Ok();
    }

    /// <summary>
    /// Replays a queued rejection inside the caller's receipt transaction; only an entry that is
    /// still pending can be rejected.
    /// </summary>
    public CloudSettlementReplayOutcome ApplyCloudRejectionInCurrentTransaction(
        BillingDbContext db, Meltedex.Billing.Contracts.ItcReversalRejectV1 command, bool cloudUpload)
    {
        if (db.Database.CurrentTransaction == null)
            throw new InvalidOperationException("GST rejection requires its receipt transaction.");
        // Rejects empty ids and a blank or over-long reason before any lookup.
        if (command.RejectionSyncId == Guid.Empty || command.CloudFirmId == Guid.Empty || command.DeviceId == Guid.Empty
            || command.AdjustmentSyncId == Guid.Empty || string.IsNullOrWhiteSpace(command.Reason) || command.Reason.Length > 200)
        {
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.Malformed, "The GST rejection is invalid.");
        }
        if (cloudUpload
            ? !db.CloudCutovers.AsNoTracking().Any(x => x.CloudFirmId == command.CloudFirmId && x.State == CloudCutoverState.Active)
            : !db.CloudFirmLinks.AsNoTracking().Any(x => x.CloudFirmId == command.CloudFirmId && x.LinkState == CloudFirmLinkState.Linked))
        {
            return CloudSettlementReplayOutcome.Refuse(
                cloudUpload ? CloudPostingRefusal.CutoverNotActive : CloudPostingRefusal.FirmNotLinked,
                "These books are not active for the GST rejection's firm.");
        }
        var movement = db.StockTransactions.AsNoTracking().SingleOrDefault(x => x.CloudDocumentSyncId == command.AdjustmentSyncId);
        if (movement == null) return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown, "The stock correction has not arrived here yet.");
        var entry = db.ItcReversals.SingleOrDefault(x => x.StockAdjustmentId == movement.Id);
        if (entry == null) return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown, "The GST credit review has not arrived here yet.");
        if (entry.Status != ItcReversalStatus.Pending)
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.RevisionConflict, "This GST credit review was already decided.");
        entry.Status = ItcReversalStatus.Rejected;
        entry.RejectionReason = command.Reason.Trim();
        // The device id in N form stands in for a user name, because the replay has no session
        // user.
        entry.RejectedBy = command.DeviceId.ToString("N");
        entry.RejectedAt = DateTime.Now;
        entry.ModifiedAt = DateTime.Now;
        db.SaveChanges();
        return new CloudSettlementReplayOutcome(CloudPostingRefusal.None, null);
    }

    /// <summary>
    /// Reverses a POSTED ITC reversal of the current return month. Posts a mirror
    /// journal voucher that nets the original out and reports a NEGATIVE adjustment
    /// in the current return month, then marks the original entry Reversed. The entry
    /// stays in the ledger for audit — it is never deleted or edited.
    /// - Books lock: the correction voucher is dated TODAY (posting-date correction
    ///   model) and must be in an open FY and after the books-lock date. It is a
    ///   reportable GST adjustment, never a synthetic Miscellaneous voucher.
    /// </summary>
    public Result Reverse(int entryId, string reason)
    {
        // The reason becomes part of both entries' notes and the voucher narration.
        if (string.IsNullOrWhiteSpace(reason))
            return Result.Fail("Enter why this posted reversal is being undone.");

        using var db = _factory.CreateDbContext();
        // On a cloud firm the correction is queued and not posted here.
        if (CloudWriteSafety.IsOperationalCloudFirm(db))
            return QueueCloudCorrection(db, entryId, reason.Trim());
        // The voucher is dated today in the session's financial year; the year is not looked up by
        // date here.
        var fy = _session.CurrentFinancialYear;
        if (fy == null) return Result.Fail("No active financial year.");
        var writable = CloudWriteSafety.EnsureSupported(db, CloudUnsupportedWrite.ItcReversal);
        if (!writable.Success) return writable;

        using var scope = db.Database.BeginTransaction();
        try
        {
            var entry = db.ItcReversals.FirstOrDefault(r => r.Id == entryId);
            if (entry == null) return Result.Fail("Reversal entry not found.");
            if (entry.Status != ItcReversalStatus.Posted)
                return Result.Fail("Only a posted reversal can be corrected.");
            // Only entries approved into the current calendar month's return can be corrected. For
            // example, in July 2026 only period "2026-07" passes, so the original and its negative
            // companion net out within one return.
            if (entry.ReturnPeriod != DateTime.Today.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture))
                return Result.Fail("This reversal belongs to an earlier GST return. Ask your CA how to correct that return.");

            // An early return inside the try leaves the transaction uncommitted; disposing the
            // scope ends it without saving.
            var lockCheck = FyGuard.Check(fy, DateTime.Today, _session.CurrentCompany?.BooksLockedUpto);
            if (!lockCheck.Success) return Result.Fail(lockCheck.Error!);

            // ---- ledgers (same as Approve) ----
            var expLedger = EnsureLedger(db, "ITC Reversal (Ineligible Credit)", "Indirect Expenses");
            var cgstLedger = EnsureLedger(db, "Input CGST", "Duties & Taxes");
            var sgstLedger = EnsureLedger(db, "Input SGST", "Duties & Taxes");
            var igstLedger = EnsureLedger(db, "Input IGST", "Duties & Taxes");
            var cessLedger = EnsureLedger(db, "Input Cess", "Duties & Taxes");
            decimal totalReversed = Rounding.Money(entry.CgstAmount + entry.SgstAmount
                                                    + entry.IgstAmount + entry.CessAmount);

            // ---- mirror journal voucher (ITC reversal type) ----
            // MIRROR of Approve: credit the expense, debit the input-GST references back.
            // Dated TODAY and using the current return month's reference. After this, the
            // journal contains both the credit and its complete debit reversal.
            var jv = new JournalVoucher
            {
                VoucherDate = DateTime.Today, FinancialYearId = fy.Id,
                Narration = "ITC reversal correction — " + reason.Trim(),
                CreatedAt = DateTime.Now, CreatedBy = _session.CurrentUser?.Username,
            };
            jv.VoucherNumber = _numbers.Next(db, fy.Id, VoucherType.ItcReversal, "JV");
            db.JournalVouchers.Add(jv);
            db.SaveChanges();

            var poster = new LedgerPoster(db, VoucherType.ItcReversal, jv.Id, jv.VoucherNumber,
                                          DateTime.Today, fy.Id);
            void Line(int ledgerId, decimal dr, decimal cr)
            {
                if (dr > 0) poster.Debit(ledgerId, dr, "ITC reversal correction");
                if (cr > 0) poster.Credit(ledgerId, cr, "ITC reversal correction");
                jv.Lines.Add(new JournalVoucherLine
                {
                    LedgerId = ledgerId, DebitAmount = dr, CreditAmount = cr,
                    Narration = "ITC reversal correction", CreatedAt = DateTime.Now,
                });
            }
            // Mirror of approval: the tax ledgers are debited and the expense credited with the
            // same rounded total, so the two vouchers cancel.
            Line(cgstLedger.Id, entry.CgstAmount, 0);
            Line(sgstLedger.Id, entry.SgstAmount, 0);
            Line(igstLedger.Id, entry.IgstAmount, 0);
            Line(cessLedger.Id, entry.CessAmount, 0);
            Line(expLedger.Id, 0, totalReversed);
            poster.AssertBalanced();

            // ---- mark original reversed; remember the correction ----
            entry.Status = ItcReversalStatus.Reversed;
            entry.Notes = string.IsNullOrEmpty(entry.Notes) ? "Reversed: " + reason.Trim()
                          : entry.Notes + " | Reversed: " + reason.Trim();
            entry.ModifiedAt = DateTime.Now;
            // The companion entry carries negated amounts, Posted status, the current period and
            // CorrectsEntryId. Table4B1 counts both, so with CGST 45 and -45 the month shows 0
            // across two entries.
            db.ItcReversals.Add(new ItcReversalEntry
            {
                CompanyId = entry.CompanyId, GstRegistration = entry.GstRegistration,
                ItemId = entry.ItemId, BatchId = entry.BatchId, Quantity = entry.Quantity,
                Reason = entry.Reason, AdjustmentDate = DateTime.Today,
                AvailedStatus = entry.AvailedStatus, IsEstimated = entry.IsEstimated,
                TaxableBasis = -entry.TaxableBasis, CgstAmount = -entry.CgstAmount,
                SgstAmount = -entry.SgstAmount, IgstAmount = -entry.IgstAmount,
                CessAmount = -entry.CessAmount, Status = ItcReversalStatus.Posted,
                JournalVoucherId = jv.Id, PostedDate = DateTime.Now,
                ReturnPeriod = DateTime.Today.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture),
                ApprovedBy = _session.CurrentUser?.Username, ApprovedAt = DateTime.Now,
                CorrectsEntryId = entry.Id, Notes = $"Correction of #{entry.Id}: {reason.Trim()}",
                CreatedAt = DateTime.Now, CreatedBy = _session.CurrentUser?.Username,
            });

            // The companion entry, the status change and the voucher lines commit together.
            db.SaveChanges();
            scope.Commit();
            _audit.Log("Reverse", "ItcReversal", entry.Id.ToString(),
                (jv.VoucherNumber ?? "") + " · " + reason.Trim());
            return Result.Ok();
        }
        catch (Exception ex)
        {
            scope.Rollback();
            return Result.Fail("Could not correct the reversal: " + ex.Message);
        }
    }

    /// <summary>
    /// Queues a correction for a posted entry of the current month whose movement is synced; no
    /// snapshot check is made here, unlike confirmation and rejection.
    /// </summary>
    private Result QueueCloudCorrection(BillingDbContext db, int entryId, string reason)
    {
        if (_outbox == null || _identity == null)
            return Result.Fail("Cloud GST correction is not available on this installation.");
        if (reason.Length > 200)
            return Result.Fail("Shorten the reason to 200 characters.");
        var entry = db.ItcReversals.AsNoTracking().SingleOrDefault(x => x.Id == entryId);
        if (entry == null || entry.Status != ItcReversalStatus.Posted)
            return Result.Fail("This posted GST reversal has changed. Refresh and try again.");
        if (entry.ReturnPeriod != DateTime.Today.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture))
            return Result.Fail("This reversal belongs to an earlier GST return. Ask your CA how to correct that return.");
        var date = DateTime.Today;
        var movement = entry.StockAdjustmentId is int movementId
            ? db.StockTransactions.AsNoTracking().SingleOrDefault(x => x.Id == movementId) : null;
        if (movement?.CloudDocumentSyncId is not Guid documentId)
            return Result.Fail("This GST reversal has no synced stock correction.");
        var link = db.CloudFirmLinks.AsNoTracking().SingleOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        if (link == null) return Result.Fail("This shop is not linked to Meltedex Cloud.");
        var deviceId = _identity.GetOrCreate().DeviceId;
        // The operation id depends only on the document, so every request to correct the same
        // adjustment maps to one operation, whatever the device or reason.
        var operation = CloudMasterBootstrapService.OperationIdFor("itc-reversal.correct.v1", documentId, "");
        var envelope = new Meltedex.Billing.Contracts.ItcReversalCorrectV1(
            operation, link.CloudFirmId, deviceId, documentId, DateOnly.FromDateTime(date), reason);
        using var scope = db.Database.BeginTransaction();
        var queued = _outbox.EnqueueInCurrentTransaction(db, new CloudSyncCommand(
            operation, deviceId, "itc-reversal.correct.v1", "ItcReversal", operation.ToString("N"),
            System.Text.Json.JsonSerializer.Serialize(
                envelope, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))));
        if (!queued.Success) { scope.Rollback(); return Result.Fail(queued.Error!); }
        db.SaveChanges();
        scope.Commit();
        return Result.Ok();
    }

    /// <summary>
    /// Replays a queued correction on the command's date: it needs a covering financial year, a
    /// Posted entry whose period is that date's month, and no voucher already carrying the
    /// correction sync id.
    /// </summary>
    public CloudSettlementReplayOutcome ApplyCloudCorrectionInCurrentTransaction(
        BillingDbContext db, Meltedex.Billing.Contracts.ItcReversalCorrectV1 command, bool cloudUpload)
    {
        if (db.Database.CurrentTransaction == null)
            throw new InvalidOperationException("GST correction requires its receipt transaction.");
        if (command.CorrectionSyncId == Guid.Empty || command.CloudFirmId == Guid.Empty || command.DeviceId == Guid.Empty
            || command.AdjustmentSyncId == Guid.Empty || string.IsNullOrWhiteSpace(command.Reason) || command.Reason.Length > 200)
        {
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.Malformed, "The GST correction is invalid.");
        }
        if (cloudUpload
                ? !db.CloudCutovers.AsNoTracking().Any(x => x.CloudFirmId == command.CloudFirmId
                    && x.State == CloudCutoverState.Active)
                : !db.CloudFirmLinks.AsNoTracking().Any(x => x.CloudFirmId == command.CloudFirmId
                    && x.LinkState == CloudFirmLinkState.Linked))
        {
            return CloudSettlementReplayOutcome.Refuse(
                cloudUpload ? CloudPostingRefusal.CutoverNotActive : CloudPostingRefusal.FirmNotLinked,
                "These books are not active for the GST correction's firm.");
        }
        // The date is taken at midnight, so the financial-year and period tests work on whole
        // days.
        var date = command.CorrectionDate.ToDateTime(TimeOnly.MinValue);
        var fy = db.FinancialYears.SingleOrDefault(x => x.StartDate <= date && x.EndDate >= date);
        if (fy == null)
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.RevisionConflict, "No financial year covers this correction date.");
        if (cloudUpload)
        {
            // The lock check uses the day after the current UTC date as its reference date.
            var lockCheck = FyGuard.Check(fy, date,
                db.Companies.Select(x => (DateTime?)x.BooksLockedUpto).SingleOrDefault(),
                DateTime.UtcNow.Date.AddDays(1));
            if (!lockCheck.Success)
                return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.RevisionConflict, lockCheck.Error!);
        }
        var movement = db.StockTransactions.AsNoTracking().SingleOrDefault(x => x.CloudDocumentSyncId == command.AdjustmentSyncId);
        if (movement == null) return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown, "The stock correction has not arrived here yet.");
        var entry = db.ItcReversals.SingleOrDefault(x => x.StockAdjustmentId == movement.Id);
        if (entry == null) return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown, "The GST credit reversal has not arrived here yet.");
        if (entry.Status != ItcReversalStatus.Posted)
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.RevisionConflict, "This GST credit reversal was already corrected or not yet confirmed.");
        // Example: a correction dated 2026-08-03 refuses an entry posted into "2026-07".
        if (entry.ReturnPeriod != date.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture))
        {
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.RevisionConflict,
                "This reversal belongs to an earlier GST return and needs a CA-reviewed correction.");
        }
        if (db.JournalVouchers.Any(x => x.CloudDocumentSyncId == command.CorrectionSyncId))
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.RevisionConflict, "This GST correction is already in the books.");
        // Derived from the correction sync id, so every device gives the replayed voucher the same
        // number; the year-wide check below catches a clash on the shortened prefix.
        var voucherNumber = "IR-C-" + command.CorrectionSyncId.ToString("N")[..10].ToUpperInvariant();
        if (db.JournalVouchers.Any(x => x.FinancialYearId == fy.Id && x.VoucherNumber == voucherNumber))
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.RevisionConflict, "This GST correction number is already used.");
        var expLedger = EnsureLedger(db, "ITC Reversal (Ineligible Credit)", "Indirect Expenses");
        var cgstLedger = EnsureLedger(db, "Input CGST", "Duties & Taxes");
        var sgstLedger = EnsureLedger(db, "Input SGST", "Duties & Taxes");
        var igstLedger = EnsureLedger(db, "Input IGST", "Duties & Taxes");
        var cessLedger = EnsureLedger(db, "Input Cess", "Duties & Taxes");
        decimal totalReversed = Rounding.Money(entry.CgstAmount + entry.SgstAmount + entry.IgstAmount + entry.CessAmount);
        // The voucher carries the correction's sync id, which is what the duplicate check above
        // matches on a second replay.
        var jv = new JournalVoucher
        {
            VoucherDate = date, FinancialYearId = fy.Id, CloudDocumentSyncId = command.CorrectionSyncId,
            VoucherNumber = voucherNumber, Narration = "ITC reversal correction - " + command.Reason.Trim(),
            CreatedAt = DateTime.Now, CreatedBy = command.DeviceId.ToString("N"),
        };
        db.JournalVouchers.Add(jv);
        db.SaveChanges();
        var poster = new LedgerPoster(db, VoucherType.ItcReversal, jv.Id, jv.VoucherNumber, date, fy.Id);
        void Line(int ledgerId, decimal dr, decimal cr)
        {
            if (dr > 0) poster.Debit(ledgerId, dr, "ITC reversal correction");
            if (cr > 0) poster.Credit(ledgerId, cr, "ITC reversal correction");
            jv.Lines.Add(new JournalVoucherLine { LedgerId = ledgerId, DebitAmount = dr, CreditAmount = cr,
                                                  Narration = "ITC reversal correction", CreatedAt = DateTime.Now });
        }
        // Same mirror order as the local correction: the tax ledgers are debited and the expense
        // credited with the rounded total.
        Line(cgstLedger.Id, entry.CgstAmount, 0);
        Line(sgstLedger.Id, entry.SgstAmount, 0);
        Line(igstLedger.Id, entry.IgstAmount, 0);
        Line(cessLedger.Id, entry.CessAmount, 0);
        Line(expLedger.Id, 0, totalReversed);
        poster.AssertBalanced();
        entry.Status = ItcReversalStatus.Reversed;
        entry.Notes = string.IsNullOrEmpty(entry.Notes) ? "Reversed: " + command.Reason.Trim()
                      : entry.Notes + " | Reversed: " + command.Reason.Trim();
        entry.ModifiedAt = DateTime.Now;
        // Same companion entry as the local path, dated with the command's date and attributed to
        // the device.
        db.ItcReversals.Add(new ItcReversalEntry
        {
            CompanyId = entry.CompanyId, GstRegistration = entry.GstRegistration,
            ItemId = entry.ItemId, BatchId = entry.BatchId, Quantity = entry.Quantity,
            Reason = entry.Reason, AdjustmentDate = date, AvailedStatus = entry.AvailedStatus,
            IsEstimated = entry.IsEstimated, TaxableBasis = -entry.TaxableBasis,
            CgstAmount = -entry.CgstAmount, SgstAmount = -entry.SgstAmount,
            IgstAmount = -entry.IgstAmount, CessAmount = -entry.CessAmount,
            Status = ItcReversalStatus.Posted, JournalVoucherId = jv.Id, PostedDate = DateTime.Now,
            ReturnPeriod = date.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture),
            ApprovedBy = command.DeviceId.ToString("N"), ApprovedAt = DateTime.Now,
            CorrectsEntryId = entry.Id, Notes = $"Correction of #{entry.Id}: {command.Reason.Trim()}",
            CreatedAt = DateTime.Now, CreatedBy = command.DeviceId.ToString("N"),
        });
        db.SaveChanges();
        return new CloudSettlementReplayOutcome(CloudPostingRefusal.None, null);
    }

    /// <summary>
    /// A null status lists everything. Ordering is newest removal first, and among entries with the
    /// same date the higher id comes first.
    /// </summary>
    public List<ItcReversalRow> List(ItcReversalStatus? status = null)
    {
        using var db = _factory.CreateDbContext();
        var q = db.ItcReversals.Include(r => r.Item).AsQueryable();
        if (status != null) q = q.Where(r => r.Status == status);
        return q.OrderByDescending(r => r.AdjustmentDate).ThenByDescending(r => r.Id)
                .AsEnumerable().Select(Row).ToList();
    }

    public int PendingCount()
    {
        using var db = _factory.CreateDbContext();
        // Counts pending entries across all companies and registrations in this database.
        return db.ItcReversals.Count(r => r.Status == ItcReversalStatus.Pending);
    }

    /// <summary>
    /// Aggregated Table 4(B)(1) figures by return period, ready for the GSTR-3B screen.
    /// </summary>
    public List<Table4B1Summary> Table4B1(string? returnPeriod = null)
    {
        using var db = _factory.CreateDbContext();
        // Pending and Rejected entries never reach the return. Reversed originals stay in, so
        // their negative companions can cancel them.
        var q = db.ItcReversals
            .Where(r => (r.Status == ItcReversalStatus.Posted || r.Status == ItcReversalStatus.Reversed)
                        && r.ReturnPeriod != null);
        // A blank filter returns every period.
        if (!string.IsNullOrWhiteSpace(returnPeriod)) q = q.Where(r => r.ReturnPeriod == returnPeriod);

        // Grouping runs in memory on the stored period text. Because "yyyy-MM" sorts the same way
        // as the calendar, the descending order puts the newest month first.
        return q.AsEnumerable()
                .GroupBy(r => r.ReturnPeriod!)
                .Select(g => new Table4B1Summary(
                    g.Key,
                    Rounding.Money(g.Sum(x => x.CgstAmount)),
                    Rounding.Money(g.Sum(x => x.SgstAmount)),
                    Rounding.Money(g.Sum(x => x.IgstAmount)),
                    Rounding.Money(g.Sum(x => x.CessAmount)),
                    Rounding.Money(g.Sum(x => x.CgstAmount + x.SgstAmount + x.IgstAmount + x.CessAmount)),
                    g.Count()))
                .OrderByDescending(s => s.ReturnPeriod)
                .ToList();
    }

    /// <summary>
    /// A missing item gives an empty name and a missing voucher gives 0, so the row never carries
    /// nulls for either.
    /// </summary>
    private static ItcReversalRow Row(ItcReversalEntry r) => new(
        r.Id, r.AdjustmentDate, r.Item?.ItemName ?? "", r.Quantity, r.Reason,
        ItcReversalRules.Label(r.Reason), r.Status, ItcReversalRules.Label(r.Status),
        r.AvailedStatus, ItcReversalRules.Label(r.AvailedStatus),
        r.IsEstimated, r.TaxableBasis, r.CgstAmount, r.SgstAmount, r.IgstAmount, r.CessAmount,
        Rounding.Money(r.CgstAmount + r.SgstAmount + r.IgstAmount + r.CessAmount),
        r.ReturnPeriod, r.PostedDate, r.Notes, r.JournalVoucherId ?? 0);

    /// <summary>
    /// Finds a ledger by name alone, whatever its group, and otherwise creates a system ledger
    /// under the named group and saves it at once so its Id is available. First throws when the
    /// group does not exist.
    /// </summary>
    private static Ledger EnsureLedger(BillingDbContext db, string name, string groupName)
    {
        var existing = db.Ledgers.FirstOrDefault(l => l.Name == name);
        if (existing != null) return existing;
        var grp = db.LedgerGroups.First(g => g.Name == groupName);
        var led = new Ledger { Name = name, LedgerGroupId = grp.Id, IsSystem = true,
                               OpeningBalanceType = BalanceType.Debit, CreatedAt = DateTime.Now };
        db.Ledgers.Add(led); db.SaveChanges();
        return led;
    }
}
