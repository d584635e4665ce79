/*
 * Immutable report payload records holding display strings or DecimalText values; being records,
 * instances compare equal when every field matches.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// All fields are strings, so quantities and amounts arrive already formatted.
/// </summary>
public sealed record MobileDayBookDetailItem(
    string Name,
    string Quantity,
    string Rate,
    string Gst,
    string Amount,
    string Discount);

public sealed record MobileDayBookDetailRow(
    string Label,
    string Value,
    bool Strong,
    string Tone);

public sealed record MobileGstSummaryHead(
    string Name,
    DecimalText Output,
    DecimalText Input,
    DecimalText Payable,
    DecimalText CarryForward);

public sealed record MobileGstHsnRow(
    string Hsn,
    DecimalText Taxable,
    DecimalText Cgst,
    DecimalText Sgst,
    DecimalText Igst,
    DecimalText Cess,
    DecimalText TotalTax);

/// <summary>
/// Totals are stored alongside the B2b and B2c parts; nothing here checks that they add up.
/// </summary>
public sealed record MobileGstTurnoverSummary(
    DecimalText B2bTaxable,
    DecimalText B2bTax,
    int B2bCount,
    DecimalText B2cTaxable,
    DecimalText B2cTax,
    int B2cCount,
    DecimalText TotalTaxable,
    DecimalText TotalTax);
