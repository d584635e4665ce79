using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;

/// <summary>
/// A receipt voucher saved for transfer, together with the settlement
/// command created for it.
/// </summary>
public sealed record TransferredReceipt(
    Meltedex.Billing.Domain.ReceiptVoucher Voucher,
    SettlementVoucherCommandV1 Command);
