namespace Meltedex.Billing.Contracts;

/// <summary>
/// Represents a Sales Return (Credit Note) sync command.
/// </summary>
/// <param name="NoteSyncId">Unique sync identifier for this credit note.</param>
/// <param name="CloudFirmId">Cloud firm identifier (tenant identifier).</param>
/// <param name="DeviceId">Device identifier that created this command.</param>
/// <param name="SeriesAssignmentId">Series assignment ID for the credit note number series.</param>
/// <param name="NoteNumber">The credit note number for display.</param>
/// <param name="NoteDate">The date of the credit note.</param>
/// <param name="FinancialYearSyncId">Financial year identifier.</param>
/// <param name="PartySyncId">Party (customer) identifier.</param>
/// <param name="OriginalInvoiceSyncId">Original invoice identifier being credited.</param>
/// <param name="RefundMode">Refund mode (enum value).</param>
/// <param name="PlaceOfSupplyStateCode">
/// State code where the supply is deemed to take place (GST law).
/// </param>
/// <param name="TaxType">
/// Classification for GST intra vs inter state (enum value).
/// </param>
/// <param name="GstScheme">
/// GST scheme type (enum value).
/// </param>
/// <param name="CompositionCategory">
/// Composition category (enum value).
/// </param>
/// <param name="Narration">Free-text narration/reason for credit note.</param>
/// <param name="TotalTaxable">Total taxable value (decimal string).</param>
/// <param name="TotalCgst">Total CGST amount (decimal string).</param>
/// <param name="TotalSgst">Total SGST amount (decimal string).</param>
/// <param name="TotalIgst">Total IGST amount (decimal string).</param>
/// <param name="TotalCess">Total Cess amount (decimal string).</param>
/// <param name="BillDiscount">
/// Full credit note discount amount (decimal string).
/// </param>
/// <param name="RoundOff">
/// Round-off adjustment amount (decimal string).
/// </param>
/// <param name="GrandTotal">
/// Grand total credit note amount (decimal string).
/// </param>
/// <param name="CompositionTurnover">
/// Composition turnover (decimal string).
/// </param>
/// <param name="CompositionCgstAmount">
/// CGST amount for composition dealers (decimal string).
/// </param>
/// <param name="CompositionSgstAmount">
/// SGST amount for composition dealers (decimal string).
/// </param>
/// <param name="Allocations">
/// Invoice allocations list for this credit note.
/// </param>
/// <param name="Lines">
/// Credit note line items.
/// </param>
/// <param name="FirmGstinSnapshot">
/// Firm GSTIN snapshot at the time of creation. Optional.
/// </param>
public sealed record SalesReturnCommandV1(
    Guid NoteSyncId,
    Guid CloudFirmId,
    Guid DeviceId,
    Guid SeriesAssignmentId,
    string NoteNumber,
    DateOnly NoteDate,
    Guid FinancialYearSyncId,
    Guid PartySyncId,
    Guid OriginalInvoiceSyncId,
    int RefundMode,
    string PlaceOfSupplyStateCode,
    int TaxType,
    int GstScheme,
    int CompositionCategory,
    string? Narration,
    DecimalText TotalTaxable,
    DecimalText TotalCgst,
    DecimalText TotalSgst,
    DecimalText TotalIgst,
    DecimalText TotalCess,
    DecimalText BillDiscount,
    DecimalText RoundOff,
    DecimalText GrandTotal,
    DecimalText CompositionTurnover,
    DecimalText CompositionCgstAmount,
    DecimalText CompositionSgstAmount,
    IReadOnlyList<SalesReturnAllocationV1> Allocations,
    IReadOnlyList<SalesReturnLineV1> Lines,
    string? FirmGstinSnapshot = null
);

/// <summary>
/// Represents a Sales Return (Credit Note) cancel command.
/// </summary>
/// <param name="NoteSyncId">Unique sync identifier for this credit note.</param>
/// <param name="CloudFirmId">Cloud firm identifier (tenant identifier).</param>
/// <param name="DeviceId">Device identifier that created this command.</param>
/// <param name="CancelledOn">Date when the cancellation occurred.</param>
/// <param name="Reason">Free-text reason for cancellation.</param>
public sealed record SalesReturnCancelV1(
    Guid NoteSyncId,
    Guid CloudFirmId,
    Guid DeviceId,
    DateOnly CancelledOn,
    string? Reason
);
