/*
 * Turns a sales or purchase order into read-only projections. Each row, taken in Id order so
 * output is stable, gets a tax rate from its item's slab, a taxable value, tax, a total,
 * quantities that depend on the order status, and optional display-unit figures. The order
 * projection then sums those line values. Both methods are static and stateless, and the optional
 * company's GST scheme decides whether any tax applies.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public static class OrderFinancialProjection
{
    /// <summary>
    /// Sales rows take a discount before tax and may carry tax-inclusive prices, and the order
    /// totals are rebuilt from the already rounded line figures.
    /// </summary>
    public static SalesOrderProjection ProjectSalesOrder(SalesOrder order, Company? company)
    {
        ArgumentNullException.ThrowIfNull(order);
        // A null company counts as regular, because null is not equal to Composition, so only a
        // composition-scheme company zeroes every rate.
        var regular = company?.GstScheme != GstScheme.Composition;
        var lines = new List<SalesOrderLineProjection>();
        foreach (var row in order.Items.OrderBy(l => l.Id))
        {
            var gst = row.Item?.TaxSlab;
            // The rate is IGST plus cess as a percentage, e.g. 18 + 0 = 18, and a row without an
            // item or a slab gets 0.
            var rate = gst is null || !regular ? 0m : gst.IgstRate + gst.CessRate;

            // Quantity × Rate first, then the effective discount.
            var gross = row.Quantity * row.Rate;
            // A positive percent wins over a fixed amount: 10 × 50 = 500 gross at 10% gives a
            // discount of 50 even if DiscountAmount is also set, and with neither the discount is
            // 0.
            var lineDiscount = row.DiscountPercent > 0m
                ? Rounding.Money(gross * row.DiscountPercent / 100m)
                : row.DiscountAmount > 0m ? row.DiscountAmount : 0m;
            // Clamping at zero keeps a discount larger than the gross from producing a negative
            // amount.
            var postDiscountLineAmount = Rounding.Money(Math.Max(0m, gross - lineDiscount));
            var itemPricesTaxInclusive = row.Item?.SalePriceTaxMode == SalePriceTaxMode.Inclusive;

            // For an inclusive-priced item, back out the tax
            // from this post-discount final amount.
            var taxable = itemPricesTaxInclusive && rate > 0m
                ? Rounding.Money(postDiscountLineAmount * 100m / (100m + rate))
                : postDiscountLineAmount;
            // Continuing the example at 18% inclusive, 450 × 100 / 118 ≈ 381.356 before rounding
            // becomes the taxable value and is taxed at 18%, while exclusive prices tax the 450
            // itself.
            var source = Rounding.Money(taxable * rate / 100m);
            var total = Rounding.Money(taxable + source);

            // Only a Converted order counts the whole quantity as dispatched. Cancelled leaves
            // nothing dispatched or pending, and every other status leaves the whole quantity
            // pending.
            decimal dispatched = 0m, pending;
            if (order.Status == OrderStatus.Converted)
            {
                dispatched = row.Quantity;
                pending = 0m;
            }
            else if (order.Status == OrderStatus.Cancelled)
            {
                dispatched = 0m; pending = 0m;
            }
            else
            {
                dispatched = 0m; pending = row.Quantity;
            }

            // Display-unit projection: when the bill line carries a
            // BaseUnitsPerDisplayUnit (1 display unit = N base units),
            // mirror qty / pending under the display unit too. The
            // projection still uses the BASE qty for math, then divides.
            var hasDisplayConv = row.BaseUnitsPerDisplayUnit > 0m
                && (row.DisplayQuantity > 0m || !string.IsNullOrWhiteSpace(row.DisplayUnit));
            // All display fields stay null unless the row has a positive conversion and either a
            // display quantity or a display unit, so callers can test them for null.
            decimal? disQty = null, disDispatched = null, disPending = null;
            string? disUnit = null;
            decimal? disRate = null, disMrp = null;
            decimal? disConv = null;
            if (hasDisplayConv)
            {
                var convRate = row.BaseUnitsPerDisplayUnit;
                disConv = convRate;
                // An explicit display quantity is kept as given, and otherwise the base quantity
                // is divided, e.g. 24 base units at 12 per display unit gives 2.
                disQty = row.DisplayQuantity > 0m ? row.DisplayQuantity : row.Quantity / convRate;
                disDispatched = dispatched / convRate;
                disPending = pending / convRate;
                disUnit = row.DisplayUnit ?? row.Item?.PrimaryUnit?.Symbol;
                // The display rate falls back to the base rate times the conversion, so 5 per base
                // unit at 12 per display unit gives 60.
                disRate = row.DisplayRate > 0m ? row.DisplayRate : row.Rate * convRate;
                disMrp = row.DisplayMrp > 0m ? row.DisplayMrp : (decimal?)null;
            }

            lines.Add(new SalesOrderLineProjection(
                row.Item?.SyncId ?? Guid.Empty,
                row.Item?.ItemName ?? "Item",
                row.Item?.HsnCode ?? "-",
                row.Item?.PrimaryUnit?.Symbol,
                row.Quantity,
                dispatched,
                pending,
                row.Rate,
                row.DiscountPercent,
                lineDiscount,
                taxable,
                rate,
                source,
                total,

                // Display-unit projection — populated only when the
                // bill line carries a BaseUnitsPerDisplayUnit.
                disQty,
                disDispatched,
                disPending,
                disUnit,
                disRate,
                disMrp,
                disConv));
        }

        // Order tax is summed from the rounded line taxes rather than recomputed on the order's
        // taxable value, so the order total matches the sum of the line parts.
        var orderTaxable = Rounding.Money(lines.Sum(l => l.Taxable));
        var orderSource = Rounding.Money(lines.Sum(l => l.TaxAmount));
        var orderTotal = Rounding.Money(orderTaxable + orderSource);
        return new SalesOrderProjection(
            orderTaxable,
            orderSource,
            orderTotal,
            lines.Sum(l => l.Quantity),
            lines.Sum(l => l.FulfilledQuantity),
            lines.Sum(l => l.PendingQuantity),
            lines,
            true);
    }

    /// <summary>
    /// Purchase rows have no discount and no tax-inclusive handling, so the taxable value is simply
    /// quantity × rate.
    /// </summary>
    public static PurchaseOrderProjection ProjectPurchaseOrder(PurchaseOrder order, Company? company)
    {
        ArgumentNullException.ThrowIfNull(order);
        var regular = company?.GstScheme != GstScheme.Composition;
        var lines = new List<PurchaseOrderLineProjection>();
        foreach (var row in order.Items.OrderBy(l => l.Id))
        {
            var gst = row.Item?.TaxSlab;
            var rate = gst is null || !regular ? 0m : gst.IgstRate + gst.CessRate;
            var taxable = Rounding.Money(row.Quantity * row.Rate);
            var source = Rounding.Money(taxable * rate / 100m);
            var total = Rounding.Money(taxable + source);
            // Physical pending is what is still unreceived, floored at 0 when more than ordered
            // arrived (e.g. 12 received of 10 gives 0), and it is reported whatever the status.
            var receiptPendingPhysical = Math.Max(0m, row.Quantity - row.ReceivedQuantity);
            // Converted or Cancelled orders report no pending quantity even while goods are still
            // physically outstanding.
            var pending = order.Status == OrderStatus.Converted || order.Status == OrderStatus.Cancelled
                ? 0m
                : receiptPendingPhysical;

            var hasDisplayConv = row.BaseUnitsPerDisplayUnit > 0m
                && (row.DisplayQuantity > 0m || !string.IsNullOrWhiteSpace(row.DisplayUnit));
            decimal? disQty = null, disReceived = null, disPending = null;
            string? disUnit = null;
            decimal? disRate = null, disMrp = null;
            decimal? disConv = null;
            if (hasDisplayConv)
            {
                var convRate = row.BaseUnitsPerDisplayUnit;
                disConv = convRate;
                disQty = row.DisplayQuantity > 0m ? row.DisplayQuantity : row.Quantity / convRate;
                disReceived = row.ReceivedQuantity / convRate;
                disPending = pending / convRate;
                disUnit = row.DisplayUnit ?? row.Item?.PrimaryUnit?.Symbol;
                disRate = row.DisplayRate > 0m ? row.DisplayRate : row.Rate * convRate;
                disMrp = row.DisplayMrp > 0m ? row.DisplayMrp : (decimal?)null;
            }

            lines.Add(new PurchaseOrderLineProjection(
                row.Item?.SyncId ?? Guid.Empty,
                row.Item?.ItemName ?? "Item",
                row.Item?.HsnCode ?? "-",
                row.Item?.PrimaryUnit?.Symbol,
                row.Quantity,
                row.ReceivedQuantity,
                pending,
                receiptPendingPhysical,
                row.Rate,
                taxable,
                rate,
                source,
                total,
                disQty,
                disReceived,
                disPending,
                disUnit,
                disRate,
                disMrp,
                disConv,
                row.Item?.PrimaryUnit?.Name));
        }

        return new PurchaseOrderProjection(
            Rounding.Money(lines.Sum(l => l.Taxable)),
            Rounding.Money(lines.Sum(l => l.TaxAmount)),
            Rounding.Money(lines.Sum(l => l.Taxable)) + Rounding.Money(lines.Sum(l => l.TaxAmount)),
            lines.Sum(l => l.Quantity),
            lines.Sum(l => l.ReceivedQuantity),
            lines.Sum(l => l.PendingQuantity),
            lines.Sum(l => l.PhysicalPendingQuantity),
            lines,
            true);
    }
}
