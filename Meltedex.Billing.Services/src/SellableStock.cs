using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>How many units of one stock item can be sold right now.</summary>
public sealed record SellableStock(decimal OnShelf, decimal Sellable, decimal Expired)
{
    /// <summary>Some of the on-shelf stock cannot be sold — it is past expiry.</summary>
    public bool HasExpired => Expired > 0m;

    /// <summary>Every on-shelf unit is past expiry — nothing may be sold.</summary>
    public bool AllExpired => Sellable <= 0m && OnShelf > 0m;
}

/// <summary>
/// Why an item could not be fulfilled — the cases that have to be told apart
/// before the user sees anything.
/// </summary>
public enum FefoFailure
{
    /// <summary>No stock at all, expired or not.</summary>
    Empty,

    /// <summary>Stock exists, but every unit of it is past expiry.</summary>
    Expired,

    /// <summary>The batch the line names is past expiry on the bill date.</summary>
    ChosenBatchExpired,

    /// <summary>Unexpired stock falls short of the line while expired stock is still on hand.</summary>
    NotEnoughUnexpiredStock
}

/// <summary>What FEFO turned up for one item when a pick failed to find live stock.</summary>
public sealed record FefoDiagnostic(
    FefoFailure Reason,
    int ItemId,
    IReadOnlyList<int> ExpiredBatchIds,
    IReadOnlyList<int> UsableBatchIds);
