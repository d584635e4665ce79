namespace Meltedex.Billing.Contracts;

/// <summary>Committed view of a firm's profile.</summary>
public sealed record FirmProfileV1(
    Guid FirmId,
    long ExpectedRevision,
    long Revision,
    string? Name,
    string? Address,
    string? City,
    string? Pincode,
    string? StateCode,
    string? Gstin,
    string? Pan,
    string? Email,
    string? Phone,
    string? InvoiceTerms,
    string? InvoiceTemplateJson,
    string? ItemEntryOptionsJson,
    string? SecondaryLanguageCode,
    string? DefaultItemCategory,
    DecimalText DefaultOpdFee,
    int BusinessType,
    DateOnly? BooksLockedUpto,
    string? WhatsAppSettingsJson,
    /// <summary>Historical GST scheme + composition category.</summary>
    FirmGstHistoryV1? GstHistory = null,
    /// <summary>Payment accounts settings JSON; null when unset.</summary>
    string? PaymentAccountsJson = null);
