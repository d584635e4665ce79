using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

/// <summary>Purchase-invoice request from the mobile app body.</summary>
/// <param name="Lines">Lines from the scan form.</param>
/// <param name="PurchaseOrderSyncId">The PO this invoice arrives against, if any.</param>
/// <param name="ExpectedPurchaseOrderRevision">The PO document revision this client's form was rendered against, if any.</param>
public sealed record MobilePurchaseRequest(
    Guid PartySyncId,
    IReadOnlyList<MobilePurchaseLineRequest> Lines,
    string? SupplierInvoiceNumber = null,
    DateOnly? SupplierInvoiceDate = null,
    string? DeliveryChallanNumber = null,
    DateOnly? DeliveryChallanDate = null,
    DateOnly? InvoiceDate = null,
    string PaymentMode = "Cash",
    bool IsCredit = true,
    DecimalText? PaidNowAmount = null,
    string? Narration = null,
    Guid? PurchaseOrderSyncId = null,
    long? ExpectedPurchaseOrderRevision = null);

/// <summary>One preview line - an echo of the submitted line's identity with the computed tax split.</summary>
public sealed record MobilePurchasePreviewLine(
    int LineIndex,
    Guid ItemSyncId,
    string ItemName,
    string? BatchNumber,
    DateOnly? BatchExpiry,
    DecimalText Quantity,
    DecimalText Rate,
    DecimalText Taxable,
    DecimalText Cgst,
    DecimalText Sgst,
    DecimalText Igst,
    DecimalText Cess,
    DecimalText LineTotal);
