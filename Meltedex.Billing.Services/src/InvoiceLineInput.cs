/*
 * Describes one invoice line as a client sends it: item, quantity, rate and discount, optional tax
 * overrides, and optional display-unit values. It also carries scanned serials, an explicit batch,
 * and identifiers linking the line to an original line or to the client's own numbering.
 */
namespace Meltedex.Billing.Services;

/// <summary>
/// Input for a single invoice line.
/// </summary>
public class InvoiceLineInput
{
    public int ItemId { get; set; }
    /// <summary>
    /// Decimal, so fractional quantities can be expressed.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal Rate { get; set; }
    public decimal DiscountPercent { get; set; }
    /// <summary>
    /// Both overrides are nullable, so an absent override is distinct from a zero rate or slab id.
    /// </summary>
    public decimal? PurchaseGstRateOverride { get; set; }
    public int? SalesTaxSlabOverrideId { get; set; }

    /// <summary>
    /// Display fields typed against a different packing than the line's base unit.
    /// Null on every path that doesn't name a unit.
    /// </summary>
    public decimal? DisplayQuantity { get; set; }
    public string? DisplayUnit { get; set; }
    public decimal? DisplayRate { get; set; }
    public decimal? DisplayMrp { get; set; }

    public int? OriginalLineId { get; set; }

    /// <summary>
    /// Which rate layer the app sent the line's Rate from (product MRP / last sales / purchase MRP / manual).
    /// </summary>
    public SaleRateSource PriceSource { get; set; }

    /// <summary>
    /// Serial pieces for a serial-tracked product. Null/empty when no serials were scanned.
    /// </summary>
    public List<SerialPieceInput>? Serials { get; set; }

    /// <summary>
    /// Explicit stock batch for the line. A batch-less product leaves all four null.
    /// </summary>
    public string? BatchNumber { get; set; }
    public DateTime? BatchExpiry { get; set; }
    public decimal? BatchMrp { get; set; }
    public int? BatchId { get; set; }

    /// <summary>
    /// Per-line client identity, echoed verbatim. Null keeps the index matching.
    /// </summary>
    public int? ClientLineId { get; set; }

    /// <summary>
    /// Defaults to 1 rather than 0, so a line that never names a display unit still carries a
    /// neutral conversion factor.
    /// </summary>
    public decimal BaseUnitsPerDisplayUnit { get; set; } = 1m;
}
