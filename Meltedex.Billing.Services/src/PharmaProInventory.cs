using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// One row of the stock summary report.
/// </summary>
public record StockSummaryRow(
    string ItemCode,
    string ItemName,
    string Rack,
    string Unit,
    decimal Quantity,
    decimal Value,
    decimal ReorderLevel,
    string? PackName = null,
    decimal UnitsPerPack = 1m,
    int ItemId = 0,
    decimal AvgDailySales = 0m,
    bool TracksBatches = false,
    DateTime? NearestExpiry = null,
    decimal ExpiredQuantity = 0m)
{
    /// <summary>True when part of the stock is past its expiry date.</summary>
    public bool HasExpiredStock => ExpiredQuantity > 0;

    /// <summary>Whole days until the nearest-expiring batch — negative when it is
    /// already past its expiry. Null when no expiry date is known.</summary>
    public int? DaysToExpiry => NearestExpiry is { } d ? (d.Date - DateTime.Today).Days : null;

    /// <summary>True when the nearest batch expires within 30 days but has not
    /// yet expired. Expired batches are flagged separately by
    /// <see cref="HasExpiredStock"/>, which drives the much stronger alert.</summary>
    public bool ExpiringSoon => DaysToExpiry is >= 0 and <= 30;

    /// <summary>The nearest expiry for display — "03-08-2026 · 142d", "… · today"
    /// or "… · expired". When no expiry is known, a dash for an item that tracks
    /// batches, or empty for an item that does not track expiry at all.</summary>
    public string ExpiryText => NearestExpiry is { } d
        ? DaysToExpiry == 0 ? $"{d:dd-MM-yyyy} · today"
            : DaysToExpiry < 0 ? $"{d:dd-MM-yyyy} · expired"
            : $"{d:dd-MM-yyyy} · {DaysToExpiry}d"
        : TracksBatches ? "—" : "";

    /// <summary>True when the stock is at zero or has fallen to the reorder level.</summary>
    public bool BelowReorder => Quantity <= 0 || (ReorderLevel > 0 && Quantity <= ReorderLevel);

    /// <summary>True when the item is packed in a bundle larger than one — so the
    /// report can offer to show the stock counted in packs, not just the base unit.</summary>
    public bool HasPack => UnitsPerPack > 1 && !string.IsNullOrWhiteSpace(PackName);

    /// <summary>Quantity as it is stocked, in PharmaPro's form — "5 Boxes 10 Tabs".</summary>
    public string QuantityText => HasPack
        ? PackConversionService.StockText(Quantity, UnitsPerPack, PackName, Unit)
        : $"{Quantity:0.##} {Unit}".Trim();

    /// <summary>Reorder level as it is stocked, in PharmaPro's form — "1 Box".</summary>
    public string ReorderText => HasPack
        ? PackConversionService.StockText(ReorderLevel, UnitsPerPack, PackName, Unit)
        : $"{ReorderLevel:0.##} {Unit}".Trim();

    /// <summary>True when the item has no stock at all.</summary>
    public bool OutOfStock => Quantity <= 0;

    /// <summary>True when stock is down to the reorder level without being out.</summary>
    public bool LowStock => BelowReorder && !OutOfStock;

    /// <summary>How many days the on-hand stock covers at the recent sales rate;
    /// null when the item has had no sales in the window (the cover is unknown).</summary>
    public decimal? DaysOfCover => AvgDailySales > 0 && Quantity > 0
        ? Quantity / AvgDailySales : null;

    /// <summary>Movement band, computed from the recent sales window.</summary>
    public StockTurnover Turnover => AvgDailySales <= 0
        ? (Quantity > 0 ? StockTurnover.Zero : StockTurnover.Unknown)
        : DaysOfCover is { } cover
            ? cover <= 15m ? StockTurnover.Fast
              : cover <= 45m ? StockTurnover.Medium
              : StockTurnover.Slow
            : StockTurnover.Unknown;

    /// <summary>The daily sales rate as a display string — "0.6 Nos" or "—" when no sales.</summary>
    public string AvgDailyText => AvgDailySales <= 0
        ? "—"
        : HasPack ? $"{AvgDailySales / UnitsPerPack:0.##} {PackName}"
                  : $"{AvgDailySales:0.##} {Unit}".Trim();
}

/// <summary>Stock ledger row for a single item — one line of a stock card.</summary>
public record StockLedgerRow(
    DateTime Date,
    string Type,
    string Reference,
    decimal QtyIn,
    decimal QtyOut,
    decimal Balance);
