using System;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// A financial-year row definition as the desktop sends it, identified by its <c>sync_id</c>,
/// with its period, label and current/locked flags.
/// </summary>
public sealed record FinancialYearSyncPayload(
    Guid SyncId,
    string Label,
    DateOnly StartDate,
    DateOnly EndDate,
    bool IsCurrent,
    bool IsLocked);
