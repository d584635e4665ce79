/*
 * Names the receipt and payment voucher commands, a create and a cancel for each, under separate
 * ReceiptVoucher and PaymentVoucher aggregates, and the bounds on a voucher's parts, allocations,
 * text and payload.
 */
using System.Text.Json;

namespace Meltedex.Billing.Contracts;

/// <summary>Browser-to-API wire contract for one receipt or payment disposition.</summary>
public static class SettlementVoucherCommandTypes
{
    /// <summary>One customer money receipt.</summary>
    public const string ReceiptCreateV1 = "receipt-voucher.create.v1";

    /// <summary>One supplier money payment.</summary>
    public const string PaymentCreateV1 = "payment-voucher.create.v1";

    /// <summary>A user-confirmed disposition of one synced money receipt.</summary>
    public const string ReceiptCancelV1 = "receipt-voucher.cancel.v1";

    /// <summary>A user-confirmed disposition of one synced supplier money payment.</summary>
    public const string PaymentCancelV1 = "payment-voucher.cancel.v1";

    public const string ReceiptAggregate = "ReceiptVoucher";
    public const string PaymentAggregate = "PaymentVoucher";
}

/// <summary>Wire bounds surfaced for schema generation and review.</summary>
public static class SettlementVoucherCommandLimits
{
    public const int MaximumPaymentParts = 8;
    /// <summary>
    /// One voucher can settle up to 200 allocations while splitting its money across at most 8
    /// payment parts.
    /// </summary>
    public const int MaximumAllocations = 200;
    public const int MaximumNumberLength = 16;
    public const int MaximumReferenceLength = 100;
    public const int MaximumNarrationLength = 500;
    /// <summary>
    /// Cancel reasons are capped at 200 characters, the same as for invoices and returns.
    /// </summary>
    public const int MaximumCancelReasonLength = 200;
    public const int MaximumPayloadBytes = 262_144;
}
