/*
 * Two immutable records with value equality carry a device's request to record an expense payment
 * and to cancel one, both keyed by PaymentSyncId.
 */
namespace Meltedex.Billing.Contracts;

public sealed record ExpensePaymentCommandV1(
    Guid PaymentSyncId,
    Guid ExpenseSyncId,
    Guid CloudFirmId,
    Guid DeviceId,
    Guid SeriesAssignmentId,
    string PaymentNumber,
    DateOnly PaymentDate,
    DecimalText Amount,
    Guid PaidFromLedgerSyncId,
    int PaymentMode,
    string Narration,
    IReadOnlyList<SettlementPaymentPartV1> PaymentParts);

/// <summary>
/// Callers may leave out CancelledOn, which then stays null.
/// </summary>
public sealed record ExpensePaymentCancelCommandV1(
    Guid PaymentSyncId,
    Guid CloudFirmId,
    Guid DeviceId,
    string Reason,
    DateOnly? CancelledOn = null);
