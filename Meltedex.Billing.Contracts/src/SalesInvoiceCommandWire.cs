/*
 * Names the sales-invoice commands (one create, one cancel and two replacement versions), all
 * under the SalesInvoice aggregate, and the field, line and payload bounds a sales-invoice
 * snapshot is checked against.
 */
using System.Text.Json;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// Browser-to-API wire contract for a complete sales-invoice snapshot.
/// </summary>
public static class SalesInvoiceCommandTypes
{
    /// <summary>A complete sales invoice and its item, tax, and party snapshots.</summary>
    public const string CreateV1 = "sales-invoice.create.v1";

    /// <summary>User-confirmed cancellation of one previously synced sales invoice.</summary>
    public const string CancelV1 = "sales-invoice.cancel.v1";

    /// <summary>
    /// Atomic replacement of one synced sales invoice by a fully refreshed
    /// sales invoice snapshot.
    /// </summary>
    public const string ReplaceV1 = "sales-invoice.replace.v1";

    /// <summary>
    /// Atomic replacement of one synced sales invoice by a fully refreshed
    /// sales invoice snapshot; the second version of the replacement contract.
    /// </summary>
    public const string ReplaceV2 = "sales-invoice.replace.v2";

    public const string Aggregate = "SalesInvoice";
}

/// <summary>
/// Wire bounds for a sales invoice.
/// </summary>
public static class SalesInvoiceCommandLimits
{
    public const int MaximumLines = 200;
    /// <summary>
    /// Each line may carry at most one allocation.
    /// </summary>
    public const int MaximumAllocationsPerLine = 1;
    public const int MaximumPaymentSplits = 8;
    public const int MaximumNumberLength = 16;
    public const int MaximumNarrationLength = 500;
    public const int MaximumPhoneLength = 30;
    public const int MaximumAddressLength = 500;
    /// <summary>
    /// State codes may be at most two characters long, so a three-character value exceeds the
    /// bound.
    /// </summary>
    public const int MaximumStateCodeLength = 2;
    public const int MaximumUnitLabelLength = 30;
    public const int MaximumHsnLength = 10;
    public const int MaximumBatchNumberLength = 50;
    public const int MaximumCancelReasonLength = 200;
    public const int MaximumPayloadBytes = 262_144;
}
