namespace Meltedex.Billing.Services;

using Meltedex.Billing.Core;

/// <summary>
/// A flat, view-ready reconciliation row — one per portal document or, for
/// <see cref="Gstr2bMatchStatus.BooksOnly"/>, one per posted purchase
/// invoice no portal document claimed. Numeric fields are the raw values
/// exactly as received/posted, independently useful (not only for the
/// diff), so the workbook has something to show even for a clean row.
/// </summary>
public sealed record Gstr2bReconciliationRow(
    int? PortalDocumentId,
    int? PurchaseInvoiceId,
    Gstr2bDocumentKind DocumentKind,
    string SupplierGstin,
    string SupplierName,
    string DocumentNumber,
    DateTime DocumentDate,
    // Raw (not side-stripped) figures, kept alongside the diff so the
    // export can show "what the portal said" next to "what our books said"
    // without a second lookup.
    decimal PortalTaxable,
    decimal BooksTaxable,
    decimal PortalTax,
    decimal BooksTax,
    bool? PortalItcAvailable,
    bool BooksItcEligible,
    Gstr2bMatchStatus Status,
    Gstr2bDifference Differences,
    Gstr2bResolution Resolution,
    string? ResolutionNote);
