/*
 * Confirms reversals for one firm, device and return period in a single message, whose items each
 * name an adjustment.
 */
using System;
using System.Collections.Generic;

namespace Meltedex.Billing.Contracts;

public sealed record ItcReversalConfirmV1(
    Guid ConfirmationSyncId,
    Guid CloudFirmId,
    Guid DeviceId,
    string ReturnPeriod,
    IReadOnlyList<ItcReversalConfirmItemV1> Items);
