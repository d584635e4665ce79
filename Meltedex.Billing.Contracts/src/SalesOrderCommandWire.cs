/*
 * Names the one snapshot command for a sales order and its aggregate, with line, number, text and
 * payload bounds that match the purchase-order values, except that no receipt count applies.
 */
using System.Text.Json;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// Browser-to-API wire contract for a complete sales-order snapshot.
/// </summary>
public static class SalesOrderCommandTypes
{
    /// <summary>A complete sales-order snapshot.</summary>
    public const string SnapshotV1 = "sales-order.snapshot.v1";

    public const string Aggregate = "SalesOrder";
}

/// <summary>
/// Wire bounds for a sales order: this document's line and text size bounds.
/// </summary>
public static class SalesOrderCommandLimits
{
    public const int MaximumLines = 500;
    public const int MaximumNumberLength = 50;
    public const int MaximumTextLength = 500;
    public const int MaximumPayloadBytes = 262_144;
}
