/*
 * Immutable records carry a subscription quote: priced lines per item and tier, and a response
 * with counts, money amounts held as whole paise in long, and a tax rate in basis points. A result
 * wraps either that response or a problem with a code and message.
 */
using System.Collections.Generic;

namespace Meltedex.Billing.Contracts;

/// <summary>One priced line in a quote.</summary>
public sealed record SubscriptionQuoteLine(
    string Item,
    string Tier,
    int Quantity,
    long UnitPaise,
    long AmountPaise);

/// <summary>Success body of a subscription quote.</summary>
public sealed record SubscriptionQuoteResponse(
    string CatalogVersion,
    string PlanCode,
    string BillingPeriod,
    int Desktops,
    int Phones,
    int Firms,
    IReadOnlyList<SubscriptionQuoteLine> Lines,
    long SubtotalPaise,
    long SavingPaise,
    bool PriceIncludesTax,
    int TaxRateBasisPoints,
    long TaxablePaise,
    long TaxPaise,
    long TotalPaise,
    long PerMonthPaise);

/// <summary>Why a quote could not be built.</summary>
public sealed record SubscriptionQuoteProblem(string Code, string Message);

/// <summary>
/// Result of building a quote. It succeeded when a quote is set.
/// </summary>
public sealed record SubscriptionQuoteResult(
    SubscriptionQuoteResponse? Quote,
    SubscriptionQuoteProblem? Problem)
{
    /// <summary>
    /// Only Quote is checked, so a result with both Quote and Problem set counts as succeeded, and
    /// one with neither counts as failed.
    /// </summary>
    public bool Succeeded => Quote is not null;
}
