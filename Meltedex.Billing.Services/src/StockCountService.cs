/*
 * Plain data carriers with no behaviour except two computed properties. Each entered row is a
 * StockCountRowInput, and any problem with it comes back as a StockCountRowError carrying the same
 * RowNumber. StockCountCatalogItem lists the items that can be counted, with their batches as
 * StockCountBatchChoice values, and StockCountOutcome summarises the count.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed class StockCountRowInput
{
    public string ItemReference { get; set; } = "";
    public int RowNumber { get; set; }
    public string? BatchNumber { get; set; }
    public DateTime? BatchExpiry { get; set; }
    public decimal CountedQuantity { get; set; }
    public decimal QuantityDisplayFactor { get; set; }
    public decimal MrpPerDisplayUnit { get; set; }
    public decimal CostPerDisplayUnit { get; set; }
    public string? RackLocation { get; set; }
    public StockAdjustmentReason Reason { get; set; }
}

public sealed record StockCountRowError(int RowNumber, string Field, string Message);

public sealed record StockCountBatchChoice(string Number, DateTime? ExpiryDate, decimal Quantity)
{
    /// <summary>
    /// Quoting the slash keeps it literal instead of the culture's date separator, so expiry always
    /// shows as two-digit month/year.
    /// </summary>
    public string Display => ExpiryDate == null ? $"{Number} · no expiry" : $"{Number} · EXP {ExpiryDate:MM'/'yy}";
}

public sealed record StockCountCatalogItem(
    int Id,
    string Code,
    string Name,
    string Barcode,
    string Unit,
    string LooseUnit,
    decimal Factor,
    decimal Quantity,
    bool TrackBatches,
    decimal MrpPerDisplayUnit,
    decimal CostPerDisplayUnit,
    string RackLocation,
    IReadOnlyList<StockCountBatchChoice> Batches,
    bool CanEnterOpeningStock);

public sealed class StockCountOutcome
{
    public int AdjustedCount { get; init; }
    /// <summary>
    /// Both conditions are required: zero errors with zero adjusted rows still reports false.
    /// </summary>
    public bool Success => Errors.Count == 0 && AdjustedCount > 0;
    /// <summary>
    /// Defaults to an empty array so Success can read Count when no errors are set.
    /// </summary>
    public IReadOnlyList<StockCountRowError> Errors { get; init; } = Array.Empty<StockCountRowError>();
}
