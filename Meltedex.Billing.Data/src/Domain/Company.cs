/*
 * The firm: its profile, GST posture and the settings its screens keep as JSON, with the history
 * of GST scheme periods (each with the GSTIN in force) and its financial years.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Domain;

public class Company
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string StateCode { get; set; } = string.Empty;
    public string? Gstin { get; set; }
    public string? Pan { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? Pincode { get; set; }
    public string? LogoPath { get; set; }
    public BusinessType BusinessType { get; set; }
    public GstScheme GstScheme { get; set; }
    public DateTime? GstSchemeEffectiveFrom { get; set; }
    public CompositionCategory CompositionCategory { get; set; }
    public DateTime? BooksLockedUpto { get; set; }
    /// <summary>Raised by one on every saved change to the profile fields.</summary>
    public long ProfileRevision { get; set; }
    public string? SecondaryLanguageCode { get; set; }
    public string? DefaultItemCategory { get; set; }
    public decimal DefaultOpdFee { get; set; }
    public string? InvoiceTerms { get; set; }
    public string? InvoiceTemplateJson { get; set; }
    public string? ItemEntryOptionsJson { get; set; }
    public string? PaymentAccountsJson { get; set; }
    public string? WhatsAppSettingsJson { get; set; }
    public List<CompanyGstSchemePeriod> GstSchemePeriods { get; set; } = new();
    public List<FinancialYear> FinancialYears { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}

/// <summary>One period of a firm's GST scheme; EffectiveTo is null for the period in force.</summary>
public class CompanyGstSchemePeriod
{
    public int Id { get; set; }
    public int CompanyId { get; set; }
    public Company? Company { get; set; }
    public DateTime EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }
    public GstScheme GstScheme { get; set; }
    public CompositionCategory CompositionCategory { get; set; }
    public string? Gstin { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}
