namespace Meltedex.Billing.Contracts;

/// <summary>
/// A request to cancel one posted purchase invoice.
/// </summary>
/// <param name="InvoiceSyncId">The invoice being cancelled.</param>
/// <param name="CloudFirmId">The cloud firm the device belongs to.</param>
/// <param name="DeviceId">The sending device's own id.</param>
/// <param name="CancelledOn">The local cancel date.</param>
/// <param name="Reason">Free text for the audit.</param>
public sealed record PurchaseInvoiceCancelV1(
    Guid InvoiceSyncId,
    Guid CloudFirmId,
    Guid DeviceId,
    DateOnly CancelledOn,
    string Reason);
