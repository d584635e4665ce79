/*
 * Rejects one earlier adjustment by its sync id, giving a reason, under its own rejection sync id.
 */
using System;

namespace Meltedex.Billing.Contracts;

public sealed record ItcReversalRejectV1(
    Guid RejectionSyncId,
    Guid CloudFirmId,
    Guid DeviceId,
    Guid AdjustmentSyncId,
    string Reason);
