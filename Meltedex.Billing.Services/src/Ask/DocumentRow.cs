/*
 * Carries one document, possibly a return, as a flat row of party, settlement, tax and amount
 * fields for the datasets to read.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services.Ask;

public sealed class DocumentRow
{
    public bool IsReturn { get; init; }
    public int DocumentId { get; init; }
    public int? BillId { get; init; }
    public DateTime Date { get; init; }
    public int PartyId { get; init; }
    public string PartyCity { get; init; }
    public bool PartyWholesale { get; init; }
    public bool Cancelled { get; init; }
    public bool? IsCredit { get; init; }
    public PaymentMode? Mode { get; init; }
    /// <summary>
    /// PartModes counts payment legs: with exactly one leg Tender uses PartMode, and with more than
    /// one it reports 'mixed'.
    /// </summary>
    public int PartModes { get; init; }
    public PaymentMode? PartMode { get; init; }
    public TaxType? TaxType { get; init; }
    public bool ItcEligible { get; init; }
    public string CreatedBy { get; init; }
    public decimal Taxable { get; init; }
    public decimal Tax { get; init; }
    public decimal Total { get; init; }
    public decimal PaidNow { get; init; }
    /// <summary>
    /// Due is the only property that can be set after construction, so it can change once the row
    /// exists.
    /// </summary>
    public decimal Due { get; set; }
}
