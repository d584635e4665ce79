/*
 * Holds what a caller posts to create a purchase invoice, including the supplier's own invoice and
 * challan references and a reverse-charge flag. It can also link to a purchase order through a
 * positional record that carries the order id and a map from order item id to the quantity
 * received. The payment fields follow the sales request's shape.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>
/// Input for creating a purchase invoice.
/// </summary>
public class PurchaseInvoiceRequest
{
    public int PartyId { get; set; }
    public DateTime InvoiceDate { get; set; } = DateTime.Today;
    public string? SupplierInvoiceNumber { get; set; }
    public DateTime? SupplierInvoiceDate { get; set; }
    public string? DeliveryChallanNumber { get; set; }
    public DateTime? DeliveryChallanDate { get; set; }
    public string? PlaceOfSupplyStateCode { get; set; }
    public bool IsReverseCharge { get; set; }
    /// <summary>
    /// Defaults to true, the opposite of the sales request, so a request that omits the flag is a
    /// credit purchase.
    /// </summary>
    public bool IsCredit { get; set; } = true;
    public int? CreditDays { get; set; }
    public PaymentMode PaymentMode { get; set; }
    public decimal? PaidNowAmount { get; set; }
    // Multi-tender part set, mirror of SalesInvoiceRequest.PaymentParts. Older clients still
    // post the legacy single PaymentMode + PaidNowAmount pair.
    public List<PaymentPartInput>? PaymentParts { get; set; }
    // Explicit UPI ledger for a UPI tender, mirror of SalesInvoiceRequest.UpiLedgerId.
    public int? UpiLedgerId { get; set; }
    public string? Narration { get; set; }
    public List<InvoiceLineInput> Lines { get; set; } = new();

    /// <summary>
    /// Purchase order this invoice is received against (null if standalone).
    /// </summary>
    public PurchaseOrderReceiptInput? PurchaseOrderReceipt { get; set; }
}

/// <summary>
/// Carries which purchase order (and per item how much of it) a purchase invoice is received
/// against.
/// </summary>
public sealed record PurchaseOrderReceiptInput(
    int PurchaseOrderId,
    // Per PO-item received quantity.
    IReadOnlyDictionary<int, decimal>? ReceivedByItemId);
