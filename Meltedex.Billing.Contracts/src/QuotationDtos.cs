/*
 * Quotation data has two shapes: a summary for lists with totals and status, and an item line with
 * optional multi-unit columns.
 */
using System;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// ValidUntil may be null, and IsExpired is carried as a ready-made flag rather than computed here.
/// </summary>
public sealed record MobileQuotationSummary(
    Guid SyncId,
    string QuotationNumber,
    DateOnly Date,
    DateOnly? ValidUntil,
    string CustomerName,
    Guid PartySyncId,
    DecimalText TotalTaxable,
    DecimalText TotalTax,
    DecimalText GrandTotal,
    string Status,
    int LineCount,
    bool IsExpired);

/// <summary>
/// The five trailing columns default to null, so callers that omit them still compile.
/// </summary>
public sealed record MobileQuotationLine(
    Guid ItemSyncId,
    string ItemName,
    string UnitName,
    DecimalText Quantity,
    DecimalText Rate,
    DecimalText DiscountAmount,
    DecimalText Taxable,
    DecimalText TaxAmount,
    DecimalText LineTotal,
    // Optional multi-unit columns; pre-multi-unit mobile rows leave these null.
    DecimalText? DisplayQuantity = null,
    DecimalText? DisplayRate = null,
    DecimalText? DisplayMrp = null,
    DecimalText? BaseUnitsPerDisplayUnit = null,
    DecimalText? DiscountPercent = null);
