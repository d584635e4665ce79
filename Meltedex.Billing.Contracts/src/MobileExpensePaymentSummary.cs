/*
 * Immutable record for one payment made against an expense, compared by value.
 */
namespace Meltedex.Billing.Contracts;

public sealed record MobileExpensePaymentSummary(
    Guid SyncId,
    string PaymentNumber,
    DateOnly PaymentDate,
    DecimalText Amount,
    string PaymentMode,
    string PaidFromAccount,
    string Status,
    string? Note);
