/*
 * Immutable record for one expense, with amounts held as DecimalText and payments nested as
 * MobileExpensePaymentSummary entries.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// Nullable members mark optional data, and nothing here checks that the tax parts and the paid and
/// balance amounts agree with TotalAmount.
/// </summary>
public sealed record MobileExpenseDetail(
    Guid SyncId,
    string ExpenseNumber,
    DateOnly ExpenseDate,
    string ExpenseType,
    Guid ExpenseLedgerSyncId,
    string Vendor,
    Guid? PartySyncId,
    string? BillNumber,
    DateOnly? BillDate,
    DateOnly? DueDate,
    bool ClaimInputTax,
    DecimalText GstRate,
    DecimalText TaxableAmount,
    DecimalText CgstAmount,
    DecimalText SgstAmount,
    DecimalText IgstAmount,
    DecimalText TotalAmount,
    DecimalText PaidNowAmount,
    DecimalText BalanceAmount,
    string PaymentMode,
    string PaidFromAccount,
    string Status,
    string? Note,
    IReadOnlyList<MobileExpensePaymentSummary> Payments);
