/*
 * Implements ICloudSettlementPosting for an installation without a cloud firm. It is never active,
 * refuses every number request, and reports success for receipts, payments, journals and
 * cancellations without queuing anything.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Voucher posting for an installation not linked to a cloud firm: vouchers are numbered from the
/// local series, and nothing is sent anywhere.
/// </summary>
public sealed class StandaloneSettlementPosting : ICloudSettlementPosting
{
    public bool IsActive(BillingDbContext db) => false;

    public Result<CloudSettlementNumberReservation> NextNumber(BillingDbContext db, FinancialYear year, VoucherType type) =>
        Result<CloudSettlementNumberReservation>.Fail("This installation is not linked to a cloud firm.");

    public Result EnqueueReceipt(BillingDbContext db, ReceiptVoucher voucher, FinancialYear year,
        CloudSettlementNumberReservation reservation) => Result.Ok();

    public Result EnqueuePayment(BillingDbContext db, PaymentVoucher voucher, FinancialYear year,
        CloudSettlementNumberReservation reservation) => Result.Ok();

    public Result EnqueueJournal(BillingDbContext db, JournalVoucher voucher, FinancialYear year,
        CloudSettlementNumberReservation reservation) => Result.Ok();

    public Result EnqueueCancellation(BillingDbContext db, Guid voucherSyncId, string voucherNumber, VoucherType type,
        DateOnly cancelledOn, string? reason) => Result.Ok();
}
