/*
 * Validates a supplier delivery against its purchase order and applies it to the tracked entities.
 * Received quantities are spread over the order lines, a receipt row ties the order to its
 * purchase bill, and the status, linked bill, revision and modified time are updated. Nothing is
 * saved here; the order and the revision read before the update come back in ApplyOutcome. The
 * checks run in a fixed order, so a repeated bill is recognised before the status checks could
 * refuse it.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Applies a delivery to its purchase order: links the order to the purchase
/// bill and distributes the received quantity across the order lines.
/// </summary>
internal static class PurchaseOrderReceiptPosting
{
    /// <summary>
    /// Quantities are kept to thousandths, so differences below half a
    /// thousandth are treated as rounding noise.
    /// </summary>
    private static readonly decimal QuantityTolerance = 0.0005m;

    /// <summary>
    /// ExpectedRevision is SyncRevision as loaded, before the cloud-mode increment. Changed is
    /// false only for a repeated bill whose quantity matches the stored receipt.
    /// </summary>
    internal sealed record ApplyOutcome(PurchaseOrder Order, long ExpectedRevision, bool Changed);

    internal static Result<ApplyOutcome> Apply(BillingDbContext db, PurchaseOrderReceiptInput receipt,
        PurchaseInvoice? invoice, DateTime receivedOn, DateTime now, bool cloudMode)
    {
        // An id of zero or less gets the same message as a missing order, without querying.
        if (receipt.PurchaseOrderId <= 0)
            return Result<ApplyOutcome>.Fail("Purchase order not found.");
        if (receipt.ReceivedByItemId?.Any(x => x.Value < 0) == true)
            return Result<ApplyOutcome>.Fail("Received quantity cannot be negative.");

        // Items and Receipts are loaded eagerly because the repeat check, the distribution and the
        // status recalculation all read them.
        var po = db.PurchaseOrders
            .Include(o => o.Items)
            .Include(o => o.Receipts)
            .FirstOrDefault(o => o.Id == receipt.PurchaseOrderId);
        if (po is null) return Result<ApplyOutcome>.Fail("Purchase order not found.");

        // A purchase bill must belong to the same supplier as the order.
        int purchaseInvoiceId = invoice?.Id ?? 0;
        if (invoice is not null && po.PartyId != invoice.PartyId)
            return Result<ApplyOutcome>.Fail("The purchase bill supplier does not match the purchase order supplier.");
        long expectedRevision = po.SyncRevision;
        // A cloud order needs a cloud sync id and a revision of at least 1, and it must arrive
        // with a purchase bill.
        if (cloudMode)
        {
            if (!po.CloudDocumentSyncId.HasValue || expectedRevision < 1)
                return Result<ApplyOutcome>.Fail("This purchase order predates cloud synchronization and cannot be received on this counter.");
        }

        if (cloudMode && invoice is null)
            return Result<ApplyOutcome>.Fail("A cloud-linked purchase order can only be received through its purchase bill.");

        // Re-queueing a bill the counter already attached is a no-op: the
        // receive line has been applied once, and a different quantity for it
        // is a corrupt retry rather than a new delivery.
        if (purchaseInvoiceId > 0)
        {
            // This runs before the Cancelled and Converted checks, so re-sending the bill that
            // fully received an order returns unchanged instead of failing as already received.
            var previous = po.Receipts.FirstOrDefault(r => r.PurchaseInvoiceId == purchaseInvoiceId);
            if (previous is not null)
            {
                // Counts only positive quantities for items on the order, the same amounts the
                // loop below adds to appliedQuantity, so a faithful retry matches the stored
                // receipt.
                decimal recordedQuantity = TotalKnownQuantity(po.Items, receipt.ReceivedByItemId ?? new Dictionary<int, decimal>());
                if (Math.Abs(previous.Quantity - recordedQuantity) > QuantityTolerance)
                    return Result<ApplyOutcome>.Fail("This purchase bill is already attached to the order with different quantities.");

                return Result<ApplyOutcome>.Ok(new ApplyOutcome(po, expectedRevision, Changed: false));
            }

            if (db.PurchaseOrderReceipts.Any(r => r.PurchaseInvoiceId == purchaseInvoiceId))
                return Result<ApplyOutcome>.Fail("This purchase bill is already attached to another purchase order.");
        }

        if (po.Status == OrderStatus.Cancelled)
            return Result<ApplyOutcome>.Fail("This purchase order was cancelled.");
        if (po.Status == OrderStatus.Converted)
            return Result<ApplyOutcome>.Fail("This purchase order is already fully received.");

        decimal appliedQuantity = 0m;
        foreach (var entry in (receipt.ReceivedByItemId ?? new Dictionary<int, decimal>()).Where(x => x.Value > 0))
        {
            // A product may be ordered on several lines; pour the delivered
            // quantity across its lines in order rather than losing the rest.
            var ordered = po.Items.Where(i => i.ItemId == entry.Key).OrderBy(i => i.Id).ToList();
            // Items absent from the order are skipped and add nothing to the receipt quantity.
            if (ordered.Count == 0) continue;

            decimal remaining = entry.Value;
            for (var k = 0; k < ordered.Count && remaining > 0; k++)
            {
                var line = ordered[k];
                // Each earlier line takes at most its outstanding amount, clamped at zero when
                // already over-received, and the last line takes the rest, overage included.
                // Example: with lines of 10 (3 already received) and 5, a delivery of 12 gives 7
                // and 5, and a delivery of 20 gives 7 and 13.
                decimal share = k == ordered.Count - 1
                    ? remaining
                    : Math.Min(remaining, Math.Max(0m, line.Quantity - line.ReceivedQuantity));
                line.ReceivedQuantity += share;
                remaining -= share;
            }

            // A delivered quantity beyond the order still arrived, so it counts in full.
            appliedQuantity += entry.Value;
        }

        if (purchaseInvoiceId > 0)
        {
            // Only a delivery with a purchase bill leaves a receipt row, and its Quantity is what
            // the repeat check later compares.
            po.Receipts.Add(new PurchaseOrderReceipt
            {
                PurchaseOrderId = po.Id,
                PurchaseInvoiceId = purchaseInvoiceId,
                ReceivedOn = receivedOn.Date,
                Quantity = appliedQuantity,
                CreatedAt = now
            });
        }

        // The order closes once every line is received within tolerance;
        // otherwise it stays partially received.
        po.Status = po.Items.All(i => i.ReceivedQuantity >= i.Quantity - QuantityTolerance)
            ? OrderStatus.Converted
            : OrderStatus.PartiallyReceived;
        // The bill is linked even when the order stays PartiallyReceived, so a later bill replaces an
        // earlier link.
        if (purchaseInvoiceId > 0)
            po.ConvertedPurchaseInvoiceId = purchaseInvoiceId;
        if (cloudMode)
            po.SyncRevision = expectedRevision + 1;
        po.ModifiedAt = now;

        return Result<ApplyOutcome>.Ok(new ApplyOutcome(po, expectedRevision, Changed: true));
    }

    /// <summary>
    /// Returns 0 when no positive quantity names an ordered item.
    /// </summary>
    private static decimal TotalKnownQuantity(IEnumerable<PurchaseOrderItem> orderItems,
        IReadOnlyDictionary<int, decimal> receivedByItemId)
    {
        var known = orderItems.Select(i => i.ItemId).ToHashSet();
        return receivedByItemId
            .Where(x => x.Value > 0 && known.Contains(x.Key))
            .Sum(x => x.Value);
    }
}

/// <summary>
/// Outcome of replaying a cloud purchase-order receipt.
/// </summary>
/// <param name="Refusal">Reason the replay was refused.</param>
public sealed record CloudPurchaseOrderReplayOutcome(CloudPostingRefusal Refusal, string? Detail)
{
    /// <summary>Creates a refused outcome with its detail.</summary>
    public static CloudPurchaseOrderReplayOutcome Refuse(CloudPostingRefusal refusal, string detail) => new(refusal, detail);
}
