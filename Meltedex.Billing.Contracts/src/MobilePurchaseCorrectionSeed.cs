using System;
using System.Collections.Generic;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// Contract-only correction seed. This deliberately carries no tax, settlement, bank,
/// or GST posting action.
/// </summary>
public sealed record MobilePurchaseCorrectionSeed(
    Guid OriginalInvoiceSyncId,
    string? OriginalInvoiceNumber,
    DateOnly OriginalInvoiceDate,
    Guid PartySyncId,
    string? PartyName,
    string? SupplierInvoiceNumber,
    DateOnly? SupplierInvoiceDate,
    string? DeliveryChallanNumber,
    DateOnly? DeliveryChallanDate,
    string? PlaceOfSupplyStateCode,
    int TaxType,
    int GstScheme,
    bool IsReverseCharge,
    bool IsInputTaxCreditEligible,
    int PaymentMode,
    bool IsCredit,
    int? CreditDays,
    DecimalText TotalTaxable,
    DecimalText TotalCgst,
    DecimalText TotalSgst,
    DecimalText TotalIgst,
    DecimalText TotalCess,
    DecimalText RoundOff,
    DecimalText GrandTotal,
    DecimalText PaidNowAmount,
    DecimalText SettledAmount,
    string? Narration,
    IReadOnlyList<MobilePurchaseCorrectionPaymentSeed> Payments,
    IReadOnlyList<MobilePurchaseCorrectionSeedLine> Lines);
