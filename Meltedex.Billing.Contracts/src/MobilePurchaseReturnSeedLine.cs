namespace Meltedex.Billing.Contracts;

/// <summary>
/// One line of the picture served by GET /api/stock/purchase-returns/invoices/{saleSyncId}.
/// Quantities, rates and money are in DISPLAY units of the picked purchase line — the same
/// language the client draws the forward purchase invoice in; prices/money are snapshots off
/// the PURCHASE line, not the live item master. ItemSyncId/BatchSyncId identify the base item /
/// purchase batch. Everything already returned against this line (either direction, ACK only)
/// has been folded in, so `Quantity`/`RemainingQuantity`/`AvailableBatchStock` are offerable
/// room, not totals.
/// </summary>
public sealed record MobilePurchaseReturnSeedLine(
    int OriginalInvoiceLineNumber,
    Guid ItemSyncId,
    string ItemName,
    Guid UnitSyncId,
    string UnitName,
    Guid? BatchSyncId,
    string? BatchNumber,
    DateOnly? BatchExpiry,
    string? HsnCode,
    DecimalText Quantity,
    DecimalText ReturnedQuantity,
    DecimalText RemainingQuantity,
    DecimalText Rate,
    string? DisplayUnit = null,
    DecimalText DisplayRate = default,
    DecimalText DisplayMrp = default,
    DecimalText BaseUnitsPerDisplayUnit = default,
    DecimalText Taxable = default,
    DecimalText CgstRate = default,
    DecimalText SgstRate = default,
    DecimalText IgstRate = default,
    DecimalText CessRate = default,
    DecimalText CgstAmount = default,
    DecimalText SgstAmount = default,
    DecimalText IgstAmount = default,
    DecimalText CessAmount = default,
    DecimalText LineTotal = default,
    DecimalText AvailableStock = default,
    /// <summary>Remaining room still free in the original batch (<c>sys_purchase_invoice_mapping.ReturnableQuantity</c>).</summary>
    DecimalText? AvailableBatchStock = null);
