/*
 * Names the year-end close command and aggregate, and its status and close routes, which spell out
 * "/api/v1" literally and so do not follow MobileApiWire.Prefix.
 */
using System.Text.Json;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// Contract for the irreversible year-end close command.
/// </summary>
public static class YearEndCommandTypes
{
    public const string ClosedV1 = "year-end.close.v1";
    public const string Aggregate = "FinancialYear";
}

/// <summary>HTTP wire for the status path and the close route.</summary>
public static class YearEndWire
{
    public const string StatusPath = "/api/v1/year-end";
    public const string ClosePath = "/api/v1/year-end/close";
}
