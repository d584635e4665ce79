/*
 * Names the one stock-adjustment command and aggregate, with a 200-character reason cap and 3
 * decimal places for quantity and 4 for rate.
 */
using System.Text.Json;

namespace Meltedex.Billing.Contracts;

/// <summary>Exact v1 wire contract for one stock adjustment.</summary>
public static class StockAdjustmentCommandTypes
{
    public const string CreateV1 = "stock-adjustment.create.v1";
    public const string Aggregate = "StockAdjustment";
}

/// <summary>Decimal and text bounds for a stock adjustment.</summary>
public static class StockAdjustmentCommandLimits
{
    public const int MaximumReasonLength = 200;
    public const int QuantityDecimals = 3;
    public const int RateDecimals = 4;
}
