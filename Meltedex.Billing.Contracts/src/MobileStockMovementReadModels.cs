/*
 * Defines the read models the mobile API returns for an item's stock history. A response record
 * holds the item's identity, its current stock, one page of ledger movements and an optional
 * period summary. Each movement pairs a legacy Kind label with an optional KindKey taken from the
 * fixed key set below. Clients can sort entries by that key instead of parsing display text, and
 * fall back to the label when the key is null.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// A single line in the item stock movement ledger — a sale, purchase, return or adjustment
/// that changed the running stock. <see cref="QtyIn"/> / <see cref="QtyOut"/> carry the unit
/// impact on stock; <see cref="Balance"/> is the running total after the movement.
/// </summary>
public sealed record MobileStockMovement(
    DateOnly Date,
    // Legacy display label, kept for API compatibility. New consumers should prefer
    // KindKey and fall back to this string for older servers.
    string Kind,
    // Human-readable reference of the movement.
    string Reference,
    DecimalText QtyIn,
    DecimalText QtyOut,
    DecimalText Balance,
    // The source document type name (e.g. "SalesInvoice") so the mobile client can
    // deep-link a source document. These are null when the movement is not document-backed.
    string? DocumentType = null,
    Guid? DocumentSyncId = null,
    // Stable classification for clients that localize or render by category.
    string? KindKey = null);

/// <summary>
/// Stable movement classification keys shared by the server and mobile clients.
/// </summary>
public static class MobileStockMovementKinds
{
    /// <summary>
    /// These strings are what travels in KindKey, so renaming one changes the value existing
    /// clients receive for that category.
    /// </summary>
    public const string Sales = "sales";
    public const string Purchases = "purchases";
    public const string Returns = "returns";
    public const string Corrections = "corrections";
    public const string Opening = "opening";
    public const string Other = "other";

    /// <summary>
    /// All repeats each constant by hand, in declaration order; a key added above must also be
    /// added here, or code that enumerates All will not see it.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Sales,
        Purchases,
        Returns,
        Corrections,
        Opening,
        Other,
    ];
}

/// <summary>
/// Period totals for the whole stock movement ledger, computed over every matching
/// ledger row (not just the returned page) so a client can show the opening balance,
/// net movement, closing balance and per-type counts in a histogram.
/// </summary>
public sealed record MobileStockMovementSummary(
    DateOnly? FromDate,
    DateOnly? ToDate,
    DecimalText OpeningBalance,
    DecimalText QtyIn,
    DecimalText QtyOut,
    DecimalText ClosingBalance,
    int Count,
    IReadOnlyDictionary<string, int> Counts);

/// <summary>
/// Paged item stock movement history. <see cref="CurrentStock"/> is the item's current
/// stock total and each movement's <see cref="MobileStockMovement.Balance"/> reconciles
/// back to it when it is the newest movement. When a date range is supplied,
/// <see cref="Summary"/> carries the period opening / net / closing totals for that range.
/// </summary>
public sealed record MobileStockMovementsResponse(
    Guid ItemSyncId,
    string ItemName,
    string UnitName,
    DecimalText CurrentStock,
    MobilePage<MobileStockMovement> Movements,
    MobileStockMovementSummary? Summary = null);
