/*
 * Names the create and cancel commands for a sales return, and its field and payload bounds, which
 * repeat the purchase-return values one for one.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>Browser-to-API wire contract for a sales return.</summary>
public static class SalesReturnCommandTypes
{
    /// <summary>A complete sales return.</summary>
    public const string CreateV1 = "sales-return.create.v1";

    /// <summary>User-confirmed cancellation of one synced sales return.</summary>
    public const string CancelV1 = "sales-return.cancel.v1";

    /// <summary>
    /// Stored under the "CreditNote" aggregate rather than a sales-return name; match on this
    /// string when filtering by aggregate type.
    /// </summary>
    public const string Aggregate = "CreditNote";
}

/// <summary>Wire bounds for a sales return.</summary>
public static class SalesReturnCommandLimits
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
