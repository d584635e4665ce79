/*
 * Immutable records carry requests to create expense categories, common categories, and a
 * cursor-paged expense list whose page bundles item rows with one aggregate record; a static class
 * fixes three lowercase status strings.
 */
namespace Meltedex.Billing.Contracts;

public sealed record MobileCreateExpenseTypeRequest(
    string Name,
    bool Direct);

public sealed record MobileCommonExpenseType(
    string Name,
    bool Direct);

public static class MobileExpenseStatuses
{
    public const string Due = "due";
    public const string Paid = "paid";
    public const string Cancelled = "cancelled";

    /// <summary>
    /// Lists the three status constants in declaration order; the collection expression builds the
    /// list once, when the type is initialized.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Due,
        Paid,
        Cancelled
    ];
}

public sealed record MobileExpenseSummary(
    Guid SyncId,
    string? ExpenseNumber,
    DateOnly ExpenseDate,
    string? ExpenseType,
    string Vendor,
    string? BillNumber,
    DecimalText Total,
    DecimalText Paid,
    DecimalText Balance,
    DateOnly? DueDate,
    bool ClaimInputTax,
    string Status,
    string? Note);

public sealed record MobileExpenseListSummary(
    DateOnly? FromDate,
    DateOnly? ToDate,
    int Count,
    int DueCount,
    int PaidCount,
    int CancelledCount,
    DecimalText Total,
    DecimalText Paid,
    DecimalText Balance);

/// <summary>
/// NextCursor is nullable and HasMore is a separate flag; the record itself does not tie the two
/// together.
/// </summary>
public sealed record MobileExpensePage(
    IReadOnlyList<MobileExpenseSummary> Items,
    string? NextCursor,
    bool HasMore,
    MobileExpenseListSummary Summary);
