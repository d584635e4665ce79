/*
 * Defines the data shapes for bulk item import. Each spreadsheet row, already mapped, is held in a
 * mutable input object whose defaults fill any column the mapper leaves unset. Each problem is
 * recorded by row, field and message. The save outcome gathers the written count and those
 * problems.
 */
using ExcelDataReader;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>One spreadsheet row, already mapped onto the import columns.</summary>
public sealed class BulkItemInput
{
    public int RowNumber { get; set; }
    public string ItemCode { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string? SearchAlias { get; set; }
    public string? CategoryName { get; set; }
    /// <summary>
    /// A row that never sets a unit gets "PCS".
    /// </summary>
    public string UnitSymbol { get; set; } = "PCS";
    public string? HsnCode { get; set; }
    public decimal OpeningQuantity { get; set; }
    public decimal PurchasePrice { get; set; }
    public decimal SellingPrice { get; set; }
    public decimal Mrp { get; set; }
    public decimal GstPercent { get; set; }
    /// <summary>False = the selling price is taxed on top (exclusive).</summary>
    public bool GstIncludedInSellingPrice { get; set; } = true;
    public string? Barcode { get; set; }
    public string? RackLocation { get; set; }
    public decimal ReorderLevel { get; set; }
    public string? PackName { get; set; }
    /// <summary>
    /// Defaults to 1, so an item with no pack data counts one unit per pack.
    /// </summary>
    public decimal UnitsPerPack { get; set; } = 1;
    public decimal WholesalePrice { get; set; }
    public bool IsService { get; set; }
    public bool TrackBatches { get; set; }
}

/// <summary>One problem found while saving an item sheet.</summary>
public sealed record BulkItemRowError(int RowNumber, string Field, string Message);

/// <summary>What the save did, and what it would not do.</summary>
public sealed class BulkItemSaveOutcome
{
    /// <summary>Rows actually written.</summary>
    public int SavedCount { get; init; }
    /// <summary>
    /// Defaults to an empty list, so Errors.Count can be read even when no errors were assigned.
    /// </summary>
    public IReadOnlyList<BulkItemRowError> Errors { get; init; } = Array.Empty<BulkItemRowError>();
    /// <summary>
    /// Depends only on errors and ignores SavedCount, so a save that wrote zero rows and raised no
    /// errors still counts as a success.
    /// </summary>
    public bool Success => Errors.Count == 0;
}
