/*
 * The GST postures the books record and compare: a firm's scheme and composition category, whether
 * a supply stays within the state, whether a sale price already holds the tax, an input-credit
 * reversal's state and how much credit was availed, and the outcome of matching a GSTR-2B
 * statement against the purchase bills and how a difference was resolved. Unregistered is 2;
 * the migrations that blank the firm's GSTIN on such documents test for that number.
 */
namespace Meltedex.Billing.Core;

/// <summary>The GST scheme a firm, or a document's snapshot of it, was under.</summary>
public enum GstScheme
{
    Regular = 0,
    Composition = 1,
    Unregistered = 2
}

/// <summary>Whether a supply is taxed as CGST plus SGST (within the state) or as IGST.</summary>
public enum TaxType
{
    IntraState = 0,
    InterState = 1
}

/// <summary>Whether an item's sale price is before GST or already holds it.</summary>
public enum SalePriceTaxMode
{
    Exclusive = 0,
    Inclusive = 1
}

/// <summary>The state of an input-tax-credit reversal entry.</summary>
public enum ItcReversalStatus
{
    Pending = 0,
    Posted = 1,
    Rejected = 2,
    Reversed = 3
}

/// <summary>How one GSTR-2B document matched the purchase bills in the books.</summary>
public enum Gstr2bMatchStatus
{
    Exact = 0,
    DirectoryMatch = 1,
    Ambiguous = 2,
    NoBookMatch = 3,
    BooksOnly = 4,
    Confirmed = 5,
    Ignored = 6
}

/// <summary>The kind of document a GSTR-2B row reports.</summary>
public enum Gstr2bDocumentKind
{
    Invoice = 0,
    CreditNote = 1,
    DebitNote = 2
}

/// <summary>The fields in which a matched GSTR-2B document differs from the bill; combinable.</summary>
[Flags]
public enum Gstr2bDifference
{
    None = 0,
    DocumentNumber = 1,
    DocumentDate = 2,
    InvoiceValue = 4,
    TaxableValue = 8,
    TaxAmount = 16,
    TaxRateOrHead = 32,
    ItcAvailability = 64
}

/// <summary>
/// The composition category on the firm's registration; None for a firm not under composition
/// (the value existing firms took when the column came in).
/// </summary>
public enum CompositionCategory
{
    None = 0,
    Trader = 1,
    Manufacturer = 2,
    RestaurantCaterer = 3,
    ServiceProvider = 4
}

/// <summary>How much of the input credit on the goods was availed.</summary>
public enum ItcAvailedStatus
{
    FullyAvailed = 0,
    PartiallyAvailed = 1
}

/// <summary>How the user resolved a GSTR-2B difference.</summary>
public enum Gstr2bResolution
{
    None = 0,
    AskSupplierToAmend = 1,
    AcceptedInGstr3b = 2,
    ProvisionalBlock = 3
}
