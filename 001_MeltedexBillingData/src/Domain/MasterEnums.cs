/*
 * Choices stored on the masters: the nature of a ledger group, a firm's composition category, how
 * an item's sale price is worked out, how a wholesale tier lowers it, and the life of one tracked
 * piece and each step it takes. The numbers are stored, so a member keeps its number.
 */
namespace Meltedex.Billing.Domain;

/// <summary>What a ledger group holds, which decides the side its balances sit on.</summary>
public enum LedgerNature
{
    Asset = 0,
    Liability = 1,
    Income = 2,
    Expense = 3,
    Equity = 4
}

/// <summary>
/// The composition category on the firm's registration; None for a firm not under composition
/// (the value existing firms took when the column came in).
/// </summary>
public enum CompositionCategory
{
    None = 0,
    Trader = 1,
    Manufacturer = 2,
    RestaurantCaterer = 3,
    ServiceProvider = 4
}

/// <summary>How an item's sale price is set.</summary>
public enum SalePriceMethod
{
    Fixed = 0,
    MrpDiscount = 1,
    MarkupOnCost = 2
}

/// <summary>How a wholesale tier's value lowers the rate.</summary>
public enum WholesaleTierMode
{
    Percentage = 0,
    Amount = 1
}

/// <summary>Where one tracked piece stands.</summary>
public enum SerialStatus
{
    InStock = 0,
    Sold = 1,
    ReturnedToSupplier = 2,
    Removed = 3
}

/// <summary>One step in a tracked piece's story.</summary>
public enum SerialMovementKind
{
    Opening = 0,
    Purchase = 1,
    Sold = 2,
    SalesReturn = 3,
    PurchaseReturn = 4,
    SaleCancelled = 5,
    PurchaseVoided = 6,
    ReturnReversal = 7,
    CancelledDocument = 8,
    RecoveredFromShop = 9,
    AdjustmentOut = 10,
    TrackingOff = 11,
    Association = 12
}
