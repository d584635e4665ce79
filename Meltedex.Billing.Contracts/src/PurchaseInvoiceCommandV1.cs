namespace Meltedex.Billing.Contracts;

/// <summary>
/// A purchase-invoice submission from a desktop client to cloud-billing.
///
/// The GST rate is NOT a header field. TotalTaxable, the tax totals, the
/// round-off and the GRAND TOTAL are shipped as DecimalText alongside the
/// lines and payments.
/// </summary>
public sealed record PurchaseInvoiceCommandV1(
    Guid InvoiceSyncId,
    Guid CloudFirmId,
    Guid DeviceId,
    Guid SeriesAssignmentId,
    string InvoiceNumber,
    DateOnly InvoiceDate,
    Guid FinancialYearSyncId,
    Guid PartySyncId,
    string? SupplierInvoiceNumber,
    DateOnly? SupplierInvoiceDate,
    string? DeliveryChallanNumber,
    DateOnly? DeliveryChallanDate,
    string? PlaceOfSupplyStateCode,
    int TaxType,
    int GstScheme,
    bool IsReverseCharge,
    bool IsInputTaxCreditEligible,
    int PaymentMode,
    bool IsCredit,
    int? CreditDays,
    string? Narration,
    DecimalText TotalTaxable,
    DecimalText TotalCgst,
    DecimalText TotalSgst,
    DecimalText TotalIgst,
    DecimalText TotalCess,
    DecimalText RoundOff,
    DecimalText GrandTotal,
    DecimalText PaidNowAmount,
    IReadOnlyList<PurchaseInvoiceLineV1> Lines,
    IReadOnlyList<PurchaseInvoicePaymentV1> Payments,
    // The firm's GSTIN as the desktop knew it when the transaction was made.
    string? FirmGstinSnapshot = null);
