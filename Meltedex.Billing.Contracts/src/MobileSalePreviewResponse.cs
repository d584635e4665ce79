/*
 * Returns a previewed sale's lines and tax totals, with a token that posting must echo back.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// TaxOverridesApplied defaults to false when omitted.
/// </summary>
public sealed record MobileSalePreviewResponse(
    IReadOnlyList<MobileSalePreviewLine> Lines,
    DecimalText TotalTaxable,
    DecimalText TotalCgst,
    DecimalText TotalSgst,
    DecimalText TotalIgst,
    DecimalText TotalCess,
    DecimalText TotalTax,
    DecimalText RoundOff,
    DecimalText GrandTotal,
    string PreviewToken,      // echo in MobileSalePostRequest.PreviewToken
    DateTimeOffset PreviewExpiresAtUtc,
    bool TaxOverridesApplied = false);
