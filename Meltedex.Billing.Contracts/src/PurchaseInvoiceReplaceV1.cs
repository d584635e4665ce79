namespace Meltedex.Billing.Contracts;

/// <summary>
/// One correction push: the original invoice together with the invoice that
/// replaces it.
/// </summary>
/// <param name="OriginalInvoiceSyncId">The invoice being corrected.</param>
/// <param name="Replacement">The replacing invoice's own payload.</param>
public sealed record PurchaseInvoiceReplaceV1(
    Guid OriginalInvoiceSyncId,
    PurchaseInvoiceCommandV1 Replacement);
