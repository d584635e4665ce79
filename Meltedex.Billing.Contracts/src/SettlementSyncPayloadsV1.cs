using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

/// <summary>Move a committed migrated receipt between accounts or fields (payload for <c>document_type = receiptMove</c>).</summary>
public sealed record ReceiptMoveV1(
    [property: JsonPropertyName("receiptSyncId")] Guid ReceiptSyncId,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("replacement")] SettlementVoucherCommandV1? Replacement = null);

/// <summary>Cancel a committed migrated sales invoice (payload for <c>document_type = salesInvoiceCancel</c>).</summary>
public sealed record SalesInvoiceCancelV1(
    [property: JsonPropertyName("invoiceSyncId")] Guid InvoiceSyncId,
    [property: JsonPropertyName("cloudFirmId")] Guid CloudFirmId,
    [property: JsonPropertyName("deviceId")] Guid DeviceId,
    [property: JsonPropertyName("cancelledOn")] DateOnly CancelledOn,
    [property: JsonPropertyName("reason")] string Reason);
