/*
 * Names the create, cancel and replace command types for a supplier invoice, all carried under the
 * PurchaseInvoice aggregate, and the bounds a purchase-invoice payload is measured against.
 */
using System.Text.Json;

namespace Meltedex.Billing.Contracts;

/// <summary>Browser-to-API wire contract for a complete supplier-invoice snapshot.</summary>
public static class PurchaseInvoiceCommandTypes
{
    /// <summary>A complete purchase invoice, never a field-by-field operation.</summary>
    public const string CreateV1 = "purchase-invoice.create.v1";

    /// <summary>User-confirmed cancellation of one synced supplier invoice.</summary>
    public const string CancelV1 = "purchase-invoice.cancel.v1";

    /// <summary>Atomic replacement of one supplier invoice by another.</summary>
    public const string ReplaceV1 = "purchase-invoice.replace.v1";

    public const string Aggregate = "PurchaseInvoice";
}

/// <summary>
/// Wire bounds for a purchase invoice.
/// </summary>
public static class PurchaseInvoiceCommandLimits
{
    public const int MaximumLines = 200;
    public const int MaximumPaymentSplits = 8;
    /// <summary>
    /// Numbers are capped at 16 characters while references allow 100, so a 20-character value fits
    /// the reference but not the number.
    /// </summary>
    public const int MaximumNumberLength = 16;
    public const int MaximumReferenceLength = 100;
    public const int MaximumNarrationLength = 500;
    public const int MaximumStateCodeLength = 2;
    public const int MaximumUnitLabelLength = 30;
    public const int MaximumHsnLength = 10;
    public const int MaximumBatchNumberLength = 50;
    /// <summary>
    /// The whole payload may be at most 262,144 bytes, so 200 lines can average no more than about
    /// 1,310 bytes each.
    /// </summary>
    public const int MaximumPayloadBytes = 262_144;
    public const int MaximumCancelReasonLength = 200;
}
