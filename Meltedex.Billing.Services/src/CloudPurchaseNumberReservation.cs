namespace Meltedex.Billing.Services;

/// <summary>
/// The firm's number for a cloud purchase bill, leased beforehand together with the bill's sync
/// id, the series assignment and the device it was leased for. The posting compares InvoiceSyncId
/// with the saved bill's CloudDocumentSyncId.
/// </summary>
public sealed record CloudPurchaseNumberReservation(
    string Number, Guid InvoiceSyncId, Guid SeriesAssignmentId, Guid DeviceId);
