namespace Meltedex.Billing.Services;

/// <summary>
/// The firm's number for a cloud purchase debit note, leased beforehand together with the
/// note's sync id, the series assignment and the device it was leased for.
/// </summary>
public sealed record CloudPurchaseReturnNumberReservation(
    string Number,
    Guid NoteSyncId,
    Guid SeriesAssignmentId,
    Guid DeviceId);
