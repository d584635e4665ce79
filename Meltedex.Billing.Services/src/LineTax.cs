namespace Meltedex.Billing.Services;

/// <summary>
/// Immutable tax breakdown for one bill line.
/// </summary>
public record LineTax(
    decimal Taxable,
    decimal CgstRate,
    decimal SgstRate,
    decimal IgstRate,
    decimal CessRate,
    decimal CgstAmount,
    decimal SgstAmount,
    decimal IgstAmount,
    decimal CessAmount,
    decimal LineTotal);
