/*
 * The month models of the purchase-side GSTR-2A and the GSTR-3B summary. GSTR-2A groups the
 * month's purchase bills by supplier GSTIN (B2B), unregistered purchases by place of supply (B2C)
 * and debit notes by supplier GSTIN (CDNR), each with its lines summed per GST rate slab, plus an
 * HSN summary. GSTR-3B holds the month's outward supply, the input tax credit available and the
 * credit reversed, per tax head.
 */
namespace Meltedex.Billing.Services;

public sealed class Gstr2aMonth
{
    public int Year { get; set; }
    public int Month { get; set; }
    public string FinancialYear { get; set; } = "";
    public string ReturnType { get; set; } = "";
    public List<Gstr2aB2bParty> B2b { get; set; } = new();
    public List<Gstr2aB2cPos> B2c { get; set; } = new();
    public List<Gstr2aCdnrParty> Cdnr { get; set; } = new();
    public List<GstSummaryRow> HsnSummary { get; set; } = new();
}

/// <summary>Purchases from one registered supplier.</summary>
public sealed class Gstr2aB2bParty
{
    public string Gstin { get; set; } = "";
    public string InvoiceNumber { get; set; } = "";
    public string InvoiceDate { get; set; } = "";
    public decimal InvoiceValue { get; set; }
    public List<Gstr1RateSlab> Rates { get; set; } = new();
}

/// <summary>Purchases from unregistered suppliers in one place of supply.</summary>
public sealed class Gstr2aB2cPos
{
    public string PlaceOfSupplyStateCode { get; set; } = "";
    public string StateName { get; set; } = "";
    public int InvoiceCount { get; set; }
    public decimal InvoiceValue { get; set; }
    public List<Gstr1RateSlab> Rates { get; set; } = new();
}

/// <summary>Debit notes raised on one registered supplier.</summary>
public sealed class Gstr2aCdnrParty
{
    public string Gstin { get; set; } = "";
    public string NoteType { get; set; } = "";
    public string NoteNumber { get; set; } = "";
    public string NoteDate { get; set; } = "";
    public string PlaceOfSupplyStateCode { get; set; } = "";
    public decimal NoteValue { get; set; }
    public List<Gstr1RateSlab> Rates { get; set; } = new();
}

/// <summary>The lines of one GST rate, numbered from 1 as the return numbers its slabs.</summary>
public sealed class Gstr1RateSlab
{
    public int Slab { get; set; }
    public decimal RatePercent { get; set; }
    public decimal Taxable { get; set; }
    public decimal Igst { get; set; }
    public decimal Cgst { get; set; }
    public decimal Sgst { get; set; }
    public decimal Cess { get; set; }
}

public sealed class Gstr3bMonth
{
    public int Year { get; set; }
    public int Month { get; set; }
    public string FinancialYear { get; set; } = "";
    public decimal TaxableOutwardSuppliesTaxable { get; set; }
    public decimal TaxableOutwardSuppliesIgst { get; set; }
    public decimal TaxableOutwardSuppliesCgst { get; set; }
    public decimal TaxableOutwardSuppliesSgst { get; set; }
    public decimal TaxableOutwardSuppliesCess { get; set; }
    public decimal ItcAvailableIgst { get; set; }
    public decimal ItcAvailableCgst { get; set; }
    public decimal ItcAvailableSgst { get; set; }
    public decimal ItcAvailableCess { get; set; }
    public decimal ItcReversalIgst { get; set; }
    public decimal ItcReversalCgst { get; set; }
    public decimal ItcReversalSgst { get; set; }
    public decimal ItcReversalCess { get; set; }
}
