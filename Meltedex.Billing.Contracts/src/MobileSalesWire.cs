/*
 * Holds the mobile sales preview and post routes, the two device headers sent with both requests,
 * and the caps on lines, payment parts and narration.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// Action routes and body caps for staff-initiated sales documents authored
/// on the mobile apps. A mobile sale is real, GST-registered, immediately
/// posted commerce: the server recomputes every GST element from the
/// persisted item, tax-slab and rate-precedence data, prices in the item's
/// stored tax mode, resolves payments against the firm's own receipt
/// accounts on the server clock, and snapshots a printable HTML/PDF invoice.
/// </summary>
public static class MobileSalesWire
{
    public const string PreviewPath = MobileApiWire.Prefix + "/sales/preview";
    public const string PostPath = MobileApiWire.Prefix + "/sales";
    // Sent on both the preview and the post: the device identity plus a
    // detached proof of possession.
    public const string DeviceHeader = "X-Meltedex-Device";
    public const string DeviceProofHeader = "X-Meltedex-Device-Proof";

    /// <summary>The per-document transaction bound; larger sales are split.</summary>
    public const int MaximumLines = 200;

    /// <summary>
    /// A mobile sale allows at most 4 payment parts, half the 8 splits that
    /// SalesInvoiceCommandLimits allows on the browser wire.
    /// </summary>
    public const int MaximumPaymentParts = 4;
    /// <summary>
    /// MobilePurchaseWire reuses this value as its own narration cap.
    /// </summary>
    public const int MaximumNarrationLength = 500;
}
