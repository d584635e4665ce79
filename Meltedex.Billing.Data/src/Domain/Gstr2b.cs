/*
 * One imported GSTR-2B statement of a firm for a return period, and each supplier document it
 * reports, with how that document matched the purchase bills and how any difference was resolved.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Domain;

public class Gstr2bImport : TransactionalEntity
{
    public int Id { get; set; }
    public int CompanyId { get; set; }
    public Company? Company { get; set; }
    /// <summary>The return period as MMYYYY.</summary>
    public string ReturnPeriod { get; set; } = string.Empty;
    public string RecipientGstin { get; set; } = string.Empty;
    public string SourceFileName { get; set; } = string.Empty;
    public string SourceSha256 { get; set; } = string.Empty;
    public string? PortalVersion { get; set; }
    public DateTime? PortalGeneratedAt { get; set; }
    public DateTime ImportedAt { get; set; }
    /// <summary>False once a later import of the same period replaced it.</summary>
    public bool IsCurrent { get; set; }
    public int UnsupportedDocumentCount { get; set; }
    public List<Gstr2bDocument> Documents { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
}

public class Gstr2bDocument : TransactionalEntity
{
    public int Id { get; set; }
    public int Gstr2bImportId { get; set; }
    public Gstr2bImport? Import { get; set; }
    /// <summary>The statement section the row came from, such as B2B.</summary>
    public string Section { get; set; } = string.Empty;
    public Gstr2bDocumentKind DocumentKind { get; set; }
    public string SupplierGstin { get; set; } = string.Empty;
    public string? SupplierName { get; set; }
    public string DocumentNumber { get; set; } = string.Empty;
    public DateTime DocumentDate { get; set; }
    public decimal InvoiceValue { get; set; }
    public decimal TaxableValue { get; set; }
    public decimal CgstAmount { get; set; }
    public decimal SgstAmount { get; set; }
    public decimal IgstAmount { get; set; }
    public decimal CessAmount { get; set; }
    public bool? PortalItcAvailable { get; set; }
    public string? PortalItcReason { get; set; }
    public Gstr2bMatchStatus MatchStatus { get; set; }
    public Gstr2bDifference Differences { get; set; }
    public int? PurchaseInvoiceId { get; set; }
    public PurchaseInvoice? PurchaseInvoice { get; set; }
    public Gstr2bResolution Resolution { get; set; }
    public string? ResolutionNote { get; set; }
    public string? ResolvedBy { get; set; }
    public DateTime? ResolvedAt { get; set; }
    public DateTime CreatedAt { get; set; }
}
