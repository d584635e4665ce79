/*
 * Two immutable records describe a drafted sales order. One holds per-line figures in base units,
 * plus optional values in a display unit that stay null when no unit was picked. The other holds
 * order totals and carries those lines. Neither computes anything, so whoever builds them must
 * keep the totals consistent with the lines.
 */
using System;
using System.Collections.Generic;

namespace Meltedex.Billing.Services
{
    /// <summary>
    /// Immutable aggregate of the running SO draft — replaces the
    /// six `_decimal` fields + four ad-hoc tax fields the page used to
    /// keep in flat state. Every consumer (BoundingRectangle, TaxBreakup,
    /// QuantityRow, plus the Submit/Edit validators) reads from one
    /// place; back-end Submit math (`SalesOrderCommandService:319-367`)
    /// still recomputes authoritatively from the persisted lines, so
    /// drift between this projection and the back-end stays
    /// caught-by-rounding-tolerance, not by silent miscompute.
    ///
    /// Per-line unit-bridge values (`DisplayQuantity`,
    /// `DisplayRate`, `DisplayMrp`, `DisplayUnit`) flow through to the
    /// page's `LineItem` wrapper so the grid can render in the picked
    /// unit.
    /// </summary>
    public sealed record SalesOrderLineProjection(
        Guid ItemSyncId,
        string? ItemName,
        string? HsnCode,
        string? BaseUnit,
        decimal Quantity,
        decimal FulfilledQuantity,
        decimal PendingQuantity,
        decimal Rate,
        decimal DiscountPercent,
        decimal DiscountAmount,
        decimal Taxable,
        decimal TaxRate,
        decimal TaxAmount,
        decimal LineTotal,
        decimal? DisplayQuantity = null,
        decimal? DisplayFulfilledQuantity = null,
        decimal? DisplayPendingQuantity = null,
        string? DisplayUnit = null,
        decimal? DisplayRate = null,
        decimal? DisplayMrp = null,
        decimal? BaseUnitsPerDisplayUnit = null);

    /// <summary>
    /// Nothing here checks that GrandTotal equals TotalTaxable plus TotalTax, or that pending plus
    /// fulfilled equals ordered. Omitting IsTaxEstimated yields true. Record equality compares
    /// Lines through the list's own Equals, which for ordinary lists means by reference.
    /// </summary>
    public sealed record SalesOrderProjection(
        decimal TotalTaxable,
        decimal TotalTax,
        decimal GrandTotal,
        decimal OrderedQuantity,
        decimal FulfilledQuantity,
        decimal PendingQuantity,
        IReadOnlyList<SalesOrderLineProjection> Lines,
        bool IsTaxEstimated = true);
}
