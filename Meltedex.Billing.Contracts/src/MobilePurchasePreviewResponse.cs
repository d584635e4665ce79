/*
 * Carries a purchase preview back to the mobile client: line details, taxable and tax totals,
 * round-off and grand total, plus a preview token that expires at PreviewExpiresAtUtc.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// SupportsSalePriceUpdate is optional and defaults to false when callers omit it.
/// </summary>
public sealed record MobilePurchasePreviewResponse(
    System.Collections.Generic.IReadOnlyList<MobilePurchasePreviewLine> Lines,
    DecimalText TotalTaxable,
    DecimalText TotalCgst,
    DecimalText TotalSgst,
    DecimalText TotalIgst,
    DecimalText TotalCess,
    DecimalText TotalTax,
    DecimalText RoundOff,
    DecimalText GrandTotal,
    bool IsInputTaxCreditEligible,
    string TaxType,
    string PreviewToken,
    System.DateTimeOffset PreviewExpiresAtUtc,
    bool SupportsSalePriceUpdate = false);
