/*
 * Defines a positional record holding everything a device sends to sync one sales invoice:
 * identifiers, header details, tax codes, totals, line items and payments. Each constructor
 * parameter is copied into an explicitly declared init-only property of the same name, so
 * construction, deconstruction and with-copies all go through these properties. Nothing here
 * validates or normalises the values; they are kept exactly as passed.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// SalesInvoiceCommand v1. Immutable record with init-only properties.
/// All amounts are <see cref="DecimalText"/>. Enum fields are carried as <c>int</c>;
/// <c>FirmGstinSnapshot</c> and <c>PaymentAccountJson</c> are optional and default to <c>null</c>.
/// </summary>
public sealed record SalesInvoiceCommandV1(
    Guid InvoiceSyncId,
    Guid CloudFirmId,
    Guid DeviceId,
    Guid SeriesAssignmentId,
    string InvoiceNumber,
    DateOnly InvoiceDate,
    Guid FinancialYearSyncId,
    Guid PartySyncId,
    string PlaceOfSupplyStateCode,
    int TaxType,
    int GstScheme,
    int CompositionCategory,
    string Narration,
    string? CustomerPhone,
    string? BillingAddress,
    string? ShippingAddress,
    bool IsCredit,
    int? CreditDays,
    int PaymentMode,
    DecimalText BillDiscount,
    DecimalText TotalTaxable,
    DecimalText TotalCgst,
    DecimalText TotalSgst,
    DecimalText TotalIgst,
    DecimalText TotalCess,
    DecimalText RoundOff,
    DecimalText GrandTotal,
    DecimalText PaidNowAmount,
    DecimalText CompositionTurnover,
    DecimalText CompositionCgstAmount,
    DecimalText CompositionSgstAmount,
    IReadOnlyList<SalesInvoiceLineV1> Lines,
    IReadOnlyList<SalesInvoicePaymentV1> Payments,
    string? FirmGstinSnapshot = null,
    string? PaymentAccountJson = null)
{
    /// <summary>
    /// The invoice's sync identifier.
    /// </summary>
    public Guid InvoiceSyncId { get; init; } = InvoiceSyncId;

    /// <summary>
    /// No check ties CloudFirmId, DeviceId and SeriesAssignmentId to each other, so any combination
    /// is accepted.
    /// </summary>
    public Guid CloudFirmId { get; init; } = CloudFirmId;

    public Guid DeviceId { get; init; } = DeviceId;

    public Guid SeriesAssignmentId { get; init; } = SeriesAssignmentId;

    /// <summary>
    /// The property is declared non-nullable, but nullable annotations are enforced only at compile
    /// time, so a null or empty string still constructs.
    /// </summary>
    public string InvoiceNumber { get; init; } = InvoiceNumber;

    /// <summary>Billing date as a calendar date — never a timestamp.</summary>
    public DateOnly InvoiceDate { get; init; } = InvoiceDate;

    public Guid FinancialYearSyncId { get; init; } = FinancialYearSyncId;

    public Guid PartySyncId { get; init; } = PartySyncId;

    public string PlaceOfSupplyStateCode { get; init; } = PlaceOfSupplyStateCode;

    /// <summary>
    /// TaxType, GstScheme and CompositionCategory accept any int, because nothing here limits them
    /// to defined values.
    /// </summary>
    public int TaxType { get; init; } = TaxType;

    public int GstScheme { get; init; } = GstScheme;

    public int CompositionCategory { get; init; } = CompositionCategory;

    public string Narration { get; init; } = Narration;

    public string? CustomerPhone { get; init; } = CustomerPhone;

    public string? BillingAddress { get; init; } = BillingAddress;

    public string? ShippingAddress { get; init; } = ShippingAddress;

    /// <summary>
    /// IsCredit and CreditDays are independent: a non-credit invoice may still carry CreditDays,
    /// and a credit one may leave it null.
    /// </summary>
    public bool IsCredit { get; init; } = IsCredit;

    public int? CreditDays { get; init; } = CreditDays;

    public int PaymentMode { get; init; } = PaymentMode;

    /// <summary>
    /// Totals are stored as passed; nothing recomputes GrandTotal from its parts or checks that
    /// they add up.
    /// </summary>
    public DecimalText BillDiscount { get; init; } = BillDiscount;

    public DecimalText TotalTaxable { get; init; } = TotalTaxable;

    public DecimalText TotalCgst { get; init; } = TotalCgst;

    public DecimalText TotalSgst { get; init; } = TotalSgst;

    public DecimalText TotalIgst { get; init; } = TotalIgst;

    public DecimalText TotalCess { get; init; } = TotalCess;

    public DecimalText RoundOff { get; init; } = RoundOff;

    public DecimalText GrandTotal { get; init; } = GrandTotal;

    public DecimalText PaidNowAmount { get; init; } = PaidNowAmount;

    public DecimalText CompositionTurnover { get; init; } = CompositionTurnover;

    public DecimalText CompositionCgstAmount { get; init; } = CompositionCgstAmount;

    public DecimalText CompositionSgstAmount { get; init; } = CompositionSgstAmount;

    /// <summary>
    /// Record equality compares the lists by reference, so two commands whose lines are equal but
    /// held in separate list instances are not equal.
    /// </summary>
    public IReadOnlyList<SalesInvoiceLineV1> Lines { get; init; } = Lines;

    public IReadOnlyList<SalesInvoicePaymentV1> Payments { get; init; } = Payments;

    public string? FirmGstinSnapshot { get; init; } = FirmGstinSnapshot;

    /// <summary>
    /// Both trailing parameters default to null, so callers may omit them.
    /// </summary>
    public string? PaymentAccountJson { get; init; } = PaymentAccountJson;
}
