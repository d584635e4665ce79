/*
 * Immutable records describe a resolved reporting period: financial-year pieces clipped to the
 * range, spans without journals, and an optional comparison period of the same shape. A result
 * pairs a period with a null error code, or a null period with a code through the failure factory.
 */
using System;
using System.Collections.Generic;

namespace Meltedex.Billing.Services.Ask;

/// <summary>A financial year as kept in the books, not a calendar year.</summary>
public sealed record AskFinancialYear(int Id, string Label, DateTime Start, DateTime End);

/// <summary>A span of days with no journals, with the reason why.</summary>
public sealed record AskUnavailableSpan(DateTime From, DateTime To, string Reason);

/// <summary>A piece of a financial year clipped to the requested from-to range.</summary>
public sealed record AskYearSpan(int FinancialYearId, DateTime From, DateTime To);

/// <summary>
/// An empty Years list alone marks the period fully unavailable, whatever Unavailable holds. Label
/// compares full DateTime values, so equal days with different times still print as a range. It
/// formats with invariant culture, giving English month abbreviations on every machine.
/// </summary>
public sealed record AskResolvedPeriod(
    string Token,
    DateTime From,
    DateTime To,
    DateTime? AsOf,
    IReadOnlyList<AskYearSpan> Years,
    IReadOnlyList<AskUnavailableSpan> Unavailable,
    AskResolvedPeriod? Compare = null)
{
    /// <summary>No financial year covers the range - nothing to report.</summary>
    public bool FullyUnavailable => Years.Count == 0;

    /// <summary>Human-readable label of the period.</summary>
    public string Label =>
        From == To
            ? From.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)
            : From.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)
              + " - " + To.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Either the period, or the code of the reason there isn't one.
/// </summary>
public sealed record AskPeriodResult(AskResolvedPeriod? Period, string? ErrorCode = null)
{
    /// <summary>
    /// Only the error code is set here, and it is not checked, so a null code yields a result with
    /// neither period nor code.
    /// </summary>
    public static AskPeriodResult Fail(string code) => new(null, code);
}
