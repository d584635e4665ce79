namespace Meltedex.Billing.Contracts;

/// <summary>
/// Captures the editable aggregate fields from an original sales invoice before the
/// server persists a tenant-scoped correction draft.
/// </summary>
/// <param name="OriginalInvoiceSyncId">Public id of the original invoice being corrected.</param>
/// <param name="OriginalInvoiceNumber">Human invoice number from the original voucher identity.</param>
/// <param name="OriginalInvoiceDate">Voucher event date in the firm-local operating date domain.</param>
/// <param name="PartySyncId">Public party id copied as the correction draft party reference.</param>
/// <param name="PartyName">Party identity snapshot copied from the original voucher.</param>
/// <param name="PartyGstin">Party GSTIN snapshot copied from the original voucher.</param>
/// <param name="CustomerPhone">Customer phone snapshot copied from the original voucher.</param>
/// <param name="BillingAddress">Billing address snapshot copied from the original voucher.</param>
/// <param name="ShippingAddress">Shipping address snapshot copied from the original voucher.</param>
/// <param name="PlaceOfSupplyStateCode">Place-of-supply state code copied from the original voucher.</param>
/// <param name="TaxType">Raw tax type accepted by local sales save/calculation rules.</param>
/// <param name="GstScheme">Raw GST scheme accepted by local sales save/calculation rules.</param>
/// <param name="CompositionCategory">Raw composition category accepted by local sales save/calculation rules.</param>
/// <param name="BillDiscount">Aggregate bill discount copied as exact decimal text.</param>
/// <param name="PaidNowAmount">Aggregate paid-now amount copied as exact decimal text.</param>
/// <param name="SettledAmount">Aggregate settled amount copied as exact decimal text.</param>
/// <param name="PaymentMode">Raw payment mode copied before accounting validation.</param>
/// <param name="IsCredit">Whether the original sale was credit/on-account.</param>
/// <param name="CreditDays">Credit day value copied from the original sale when present.</param>
/// <param name="Narration">Voucher narration copied from the original document.</param>
/// <param name="Payments">Copied payment splits. Ledger ids remain public ids, never bigint ids.</param>
/// <param name="Lines">Copied sales lines. Product ids remain public ids, never bigint ids.</param>
/// <param name="FirmGstinSnapshot">Firm GSTIN captured at original post time when available.</param>
/// <remarks>
/// The seed is immutable and display-safe. It does not include private bigint keys or raw
/// source content; callers must use the persisted correction workflow to allocate tenant keys.
/// </remarks>
public sealed record MobileSalesCorrectionSeed(
    Guid OriginalInvoiceSyncId,
    string OriginalInvoiceNumber,
    DateOnly OriginalInvoiceDate,
    Guid PartySyncId,
    string PartyName,
    string PartyGstin,
    string CustomerPhone,
    string BillingAddress,
    string ShippingAddress,
    string PlaceOfSupplyStateCode,
    int TaxType,
    int GstScheme,
    int CompositionCategory,
    DecimalText BillDiscount,
    DecimalText PaidNowAmount,
    DecimalText SettledAmount,
    int PaymentMode,
    bool IsCredit,
    int? CreditDays,
    string Narration,
    IReadOnlyList<MobileSalesCorrectionPaymentSeed> Payments,
    IReadOnlyList<MobileSalesCorrectionSeedLine> Lines,
    string? FirmGstinSnapshot = null);

/// <summary>
/// Captures one editable original payment split from a purchase invoice.
/// </summary>
/// <param name="PaymentMode">Raw payment mode copied before accounting validation.</param>
/// <param name="Amount">Copied payment amount as exact decimal text.</param>
/// <param name="LedgerSyncId">Public ledger id copied from the original split when present.</param>
/// <remarks>
/// This type intentionally does not expose bigint account ids.
/// </remarks>
public sealed record MobilePurchaseCorrectionPaymentSeed(
    int PaymentMode,
    DecimalText Amount,
    Guid? LedgerSyncId = null);
