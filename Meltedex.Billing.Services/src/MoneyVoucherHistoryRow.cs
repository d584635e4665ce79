namespace Meltedex.Billing.Services;

/// <summary>
/// Wire row from the money-voucher history query.
/// </summary>
public sealed record MoneyVoucherHistoryRow(
    DateTime Date,
    string Number,
    int VoucherId,
    decimal Amount,
    string AccountAndMode,
    string? Reference,
    string? Narration,
    string? BillNumbers = null,
    int? ProofAttachmentId = null,
    bool Outgoing = false,
    Guid? OwnerSyncId = null,
    IReadOnlyList<MoneyVoucherPart>? Parts = null);
