/*
 * Names the one physical stock-count command and aggregate, with up to 500 lines, a 200-character
 * reason and the same 3 and 4 decimal places as adjustments.
 */
using System.Text.Json;

namespace Meltedex.Billing.Contracts;

/// <summary>Exact v1 wire contract for one user-confirmed physical count.</summary>
public static class StockCountCommandTypes
{
    public const string CreateV1 = "stock-count.create.v1";
    public const string Aggregate = "StockCount";
}

/// <summary>Count, text, and decimal bounds for a stock count.</summary>
public static class StockCountCommandLimits
{
    public const int MaximumReasonLength = 200;
    public const int MaximumLines = 500;
    public const int QuantityDecimals = 3;
    public const int RateDecimals = 4;
}
