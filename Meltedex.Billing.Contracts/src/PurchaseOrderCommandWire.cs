/*
 * Names the single snapshot command for a purchase order and its aggregate, plus the order's line,
 * receipt, text and payload bounds.
 */
using System.Text.Json;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// Browser-to-API wire contract for a complete purchase-order snapshot.
/// </summary>
public static class PurchaseOrderCommandTypes
{
    /// <summary>A complete supplier-procurement order snapshot.</summary>
    public const string SnapshotV1 = "purchase-order.snapshot.v1";

    public const string Aggregate = "PurchaseOrder";
}

/// <summary>
/// Wire bounds for a purchase order.
/// </summary>
public static class PurchaseOrderCommandLimits
{
    /// <summary>
    /// Orders allow 500 lines, more than the 200 allowed on a purchase invoice.
    /// </summary>
    public const int MaximumLines = 500;
    public const int MaximumReceipts = 500;
    public const int MaximumNumberLength = 50;
    public const int MaximumTextLength = 500;
    public const int MaximumPayloadBytes = 262_144;
}
