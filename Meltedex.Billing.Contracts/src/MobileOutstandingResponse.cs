namespace Meltedex.Billing.Contracts;

/// <summary>Per-party outstanding for the Receivables/Payables screen.</summary>
public sealed record MobileOutstandingResponse(
    Guid PartySyncId,
    string PartyName,
    DecimalText TotalOutstanding,
    MobilePage<MobileOutstandingRow> Bills,
    Guid PartyLedgerSyncId = default,
    // Party balance totals — null when not applicable.
    DecimalText? Balance = default,
    DecimalText? ToCollect = default,
    DecimalText? ToPay = default);
