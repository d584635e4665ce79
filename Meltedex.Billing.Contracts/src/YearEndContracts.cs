/*
 * Contracts for closing a firm's financial year. A status record reports the year, its balances
 * and checks, and each device's last check-in. A close request carries the year's id back along
 * with a confirmation flag.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// The state of the financial year a firm is closing.
/// </summary>
/// <param name="FinancialYearSyncId">Sent back with the request to close, so the request names the year it closes.</param>
public sealed record YearEndStatusResponse(
    Guid? FinancialYearSyncId,
    string? Label,
    DateOnly? StartDate,
    DateOnly? EndDate,
    bool IsClosed,
    DecimalText? ProfitToTransfer,
    bool TrialBalanceTallies,
    int NegativeStockItems,
    IReadOnlyList<YearEndDeviceStatus> Devices,
    bool CanClose,
    string? Reason);

/// <summary>What is known about a device from its most recent check-in.</summary>
public sealed record YearEndDeviceStatus(
    string DisplayName,
    string DeviceKind,
    DateTimeOffset? LastSeenUtc,
    bool ReportedSinceYearEnd);

/// <summary>
/// Unlike the status, whose id may be null, the request always carries a year id.
/// </summary>
public sealed record YearEndCloseRequest(Guid FinancialYearSyncId, bool Confirmed);
