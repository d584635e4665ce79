/*
 * Records for a cloud posting plan: a preassigned number, device and series-assignment ids, and
 * per-line allocations of item quantity with an optional batch.
 */
using System;
using System.Collections.Generic;

namespace Meltedex.Billing.Services;

public sealed record CloudPostingPlan(
    string PreassignedNumber,
    Guid DeviceId,
    Guid SeriesAssignmentId,
    IReadOnlyList<CloudPostingAllocation> Allocations)
{
    public override string ToString() => "CloudPostingPlan(" + PreassignedNumber + ")";
}

public sealed record CloudPostingAllocation(
    int LineIndex,
    Guid ItemSyncId,
    Guid? BatchSyncId,
    decimal Quantity);
