/*
 * Immutable positional records in which a snapshot header owns a read-only list of line records.
 * The generated record equality compares Lines by list reference, not element by element.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// The members marked ? are the optional ones, and Status and ChallanReason are carried as plain
/// int values.
/// </summary>
public sealed record SalesOrderSnapshotV1(
    Guid OrderSyncId,
    Guid CloudFirmId,
    Guid DeviceId,
    Guid? SeriesAssignmentId,
    long ExpectedRevision,
    long Revision,
    string OrderNumber,
    DateOnly OrderDate,
    Guid FinancialYearSyncId,
    Guid PartySyncId,
    int Status,
    bool IsQuotation,
    bool IsDeliveryChallan,
    int? ChallanReason,
    DateOnly? ValidUntil,
    string? QuotedAs,
    string? VehicleNumber,
    Guid? ConvertedInvoiceSyncId,
    string? Narration,
    IReadOnlyList<SalesOrderLineV1> Lines);

/// <summary>
/// DisplayUnit is the line's only nullable member.
/// </summary>
public sealed record SalesOrderLineV1(
    Guid ItemSyncId,
    DecimalText Quantity,
    DecimalText Rate,
    DecimalText DisplayQuantity,
    string? DisplayUnit,
    DecimalText DisplayRate,
    DecimalText DisplayMrp,
    DecimalText BaseUnitsPerDisplayUnit,
    DecimalText DiscountPercent,
    DecimalText DiscountAmount);
