/*
 * Declares two immutable positional records carrying expense messages; they share no state and
 * relate only through the ExpenseSyncId value each holds.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// Records compare by value, but PaymentParts compares by list reference, so equal contents in
/// different lists make unequal commands. The last two parameters default to null.
/// </summary>
public sealed record ExpenseCreateCommandV1(
    Guid ExpenseSyncId,
    Guid CloudFirmId,
    Guid DeviceId,
    Guid SeriesAssignmentId,
    string ExpenseNumber,
    DateOnly ExpenseDate,
    Guid FinancialYearSyncId,
    Guid ExpenseLedgerSyncId,
    Guid? PartySyncId,
    string SupplierBillNumber,
    DateOnly? SupplierBillDate,
    DateOnly? DueDate,
    bool ClaimInputTax,
    DecimalText GstRate,
    DecimalText TaxableAmount,
    DecimalText CgstAmount,
    DecimalText SgstAmount,
    DecimalText IgstAmount,
    DecimalText TotalAmount,
    DecimalText PaidNowAmount,
    Guid? PaidFromLedgerSyncId,
    int PaymentMode,
    string Narration,
    IReadOnlyList<SettlementPaymentPartV1> PaymentParts,
    string FirmGstinSnapshot = null,
    int? GstSchemeSnapshot = null);

/// <summary>
/// Only CancelledOn may be omitted; it then defaults to null.
/// </summary>
public sealed record ExpenseCancelCommandV1(
    Guid ExpenseSyncId,
    Guid CloudFirmId,
    Guid DeviceId,
    string Reason,
    DateOnly? CancelledOn = null);
