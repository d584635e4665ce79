/*
 * Corrects one earlier adjustment, recording the correction date and a reason under its own
 * correction sync id.
 */
using System;

namespace Meltedex.Billing.Contracts;

public sealed record ItcReversalCorrectV1(
    Guid CorrectionSyncId,
    Guid CloudFirmId,
    Guid DeviceId,
    Guid AdjustmentSyncId,
    DateOnly CorrectionDate,
    string Reason);
