/*
 * Positional records define the JSON shape for a settlement voucher and for its cancellation, with
 * each property renamed to a short key by JsonPropertyName. A voucher command nests its payment
 * parts and invoice allocations as lists of the smaller records. Keys apply only within their own
 * object, so reusing "m" or "a" in nested records does not clash.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// PartySyncId is the only nullable identifier, so a voucher may carry no party and serialize that
/// field as null.
/// </summary>
public sealed record SettlementVoucherCommandV1(
    [property: JsonPropertyName("v")] Guid VoucherSyncId,
    [property: JsonPropertyName("f")] Guid CloudFirmId,
    [property: JsonPropertyName("d")] Guid DeviceId,
    [property: JsonPropertyName("sa")] Guid SeriesAssignmentId,
    [property: JsonPropertyName("vt")] int VoucherType,
    [property: JsonPropertyName("vn")] string VoucherNumber,
    [property: JsonPropertyName("vd")] DateOnly VoucherDate,
    [property: JsonPropertyName("fy")] Guid FinancialYearSyncId,
    [property: JsonPropertyName("cr")] Guid AgainstLedgerSyncId,
    [property: JsonPropertyName("p")] Guid? PartySyncId,
    [property: JsonPropertyName("a")] DecimalText Amount,
    [property: JsonPropertyName("m")] int PaymentMode,
    [property: JsonPropertyName("r")] string RefNumber,
    [property: JsonPropertyName("n")] string Narration,
    [property: JsonPropertyName("px")] IReadOnlyList<SettlementPaymentPartV1> PaymentParts,
    [property: JsonPropertyName("al")] IReadOnlyList<SettlementAllocationV1> Allocations);

/// <summary>
/// Each part pairs a ledger with its own payment mode and amount.
/// </summary>
public sealed record SettlementPaymentPartV1(
    [property: JsonPropertyName("l")] Guid LedgerSyncId,
    [property: JsonPropertyName("m")] int PaymentMode,
    [property: JsonPropertyName("a")] DecimalText Amount);

public sealed record SettlementAllocationV1(
    [property: JsonPropertyName("i")] Guid InvoiceSyncId,
    [property: JsonPropertyName("a")] DecimalText Amount);

/// <summary>
/// The cancel record reuses the command's v, f, d and vt keys, so both payloads identify a voucher
/// the same way.
/// </summary>
public sealed record SettlementVoucherCancelV1(
    [property: JsonPropertyName("v")] Guid VoucherSyncId,
    [property: JsonPropertyName("f")] Guid CloudFirmId,
    [property: JsonPropertyName("d")] Guid DeviceId,
    [property: JsonPropertyName("vt")] int VoucherType,
    [property: JsonPropertyName("co")] DateOnly CancelledOn,
    [property: JsonPropertyName("rn")] string Reason);
