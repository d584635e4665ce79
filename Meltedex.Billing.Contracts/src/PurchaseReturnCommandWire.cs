/*
 * Names the create and cancel commands for a purchase return, and the field and payload bounds its
 * payload is held to.
 */
using System.Text.Json;

namespace Meltedex.Billing.Contracts;

/// <summary>Browser-to-API wire contract for a purchase return.</summary>
public static class PurchaseReturnCommandTypes
{
    /// <summary>A complete purchase return.</summary>
    public const string CreateV1 = "purchase-return.create.v1";

    /// <summary>User-confirmed cancellation of one synced purchase return.</summary>
    public const string CancelV1 = "purchase-return.cancel.v1";

    /// <summary>
    /// The aggregate type is "DebitNote", not a purchase-return name, so code that matches commands
    /// or changes by aggregate type must use this value.
    /// </summary>
    public const string Aggregate = "DebitNote";
}

/// <summary>
/// Wire bounds for a purchase return.
/// </summary>
public static class PurchaseReturnCommandLimits
{
    public const int MaximumLines = 200;
    public const int MaximumNumberLength = 16;
    public const int MaximumNarrationLength = 500;
    public const int MaximumUnitLabelLength = 30;
    public const int MaximumHsnLength = 10;
    public const int MaximumBatchNumberLength = 50;
    public const int MaximumPayloadBytes = 262_144;
    public const int MaximumCancelReasonLength = 200;
}
