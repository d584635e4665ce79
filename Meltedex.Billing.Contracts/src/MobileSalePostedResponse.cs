namespace Meltedex.Billing.Contracts;

/// <summary>
/// Serializable result of posting a mobile sale invoice.
/// </summary>
public sealed record MobileSalePostedResponse(
    Guid DocumentSyncId,
    string InvoiceNumber,
    DateOnly InvoiceDate,
    string PartyName,
    DecimalText TotalTaxable,
    DecimalText TotalTax,
    DecimalText RoundOff,
    DecimalText GrandTotal,
    DecimalText AmountPaid,
    DecimalText AmountOutstanding,
    bool AlreadyApplied);
