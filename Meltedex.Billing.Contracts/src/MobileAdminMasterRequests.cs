/*
 * Defines immutable records a mobile client sends to edit a firm profile, an invoice template or
 * an item's stock, plus the stock reply.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// Only Name is required; omitted fields stay null or false.
/// </summary>
public sealed record MobileUpdateFirmRequest(
    string Name,
    string? Gstin = null,
    string? Address = null,
    string? City = null,
    string? Pincode = null,
    string? Phone = null,
    string? Email = null,
    string? Pan = null,
    string? UpiId = null,
    string? InvoiceTerms = null,
    string? StateCode = null,
    int? BusinessType = null,
    int? GstScheme = null,
    string? DefaultItemCategory = null,
    long? ExpectedProfileRevision = null,
    int? CompositionCategory = null,
    bool LocalWritesPausedAndSynced = false);

/// <summary>
/// ExpectedProfileRevision has no default here, unlike in the firm request.
/// </summary>
public sealed record MobileInvoiceTemplateUpdateRequest(
    string TemplateJson,
    long ExpectedProfileRevision);

/// <summary>
/// Omitted OperationId and AdjustmentSyncId become Guid.Empty, not fresh identifiers.
/// </summary>
public sealed record MobileStockAdjustmentRequest(
    Guid ItemSyncId,
    DecimalText QuantityDelta,
    string? Reason = null,
    Guid OperationId = default,
    Guid AdjustmentSyncId = default,
    Guid? BatchSyncId = null,
    DateOnly? AdjustmentDate = null,
    int? GstReversalReasonCode = null);

public sealed record MobileStockAdjustmentResponse(
    Guid ItemSyncId,
    DecimalText NewStockQty,
    string Message);
