namespace Meltedex.Billing.Services.Ask;

/// <summary>An open bill/invoice for receivables or payables ageing.</summary>
public sealed record OpenBill(
    bool Receivable,
    string Document,
    int PartyId,
    DateTime Date,
    DateTime Due,
    decimal Balance,
    DateTime AsOf);
