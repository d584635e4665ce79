namespace Meltedex.Billing.Contracts;

/// <summary>
/// The settlement rows an original sales bill produced, returned with the view
/// so a correction edit can seed the payment panel from them instead of a
/// blank cash-only default. <paramref name="LedgerSyncId"/> ties the seed back
/// to the original bill's &quot;original_financial_ledger_id&quot; tender so the
/// recalculation replaces each one rather than adding a duplicate;
/// null when the original settled no credit.
/// </summary>
public sealed record MobileSalesCorrectionPaymentSeed(
    int PaymentMode,
    DecimalText Amount,
    Guid? LedgerSyncId = null);
