/*
 * A receipt, payment or journal voucher number taken from this device's cloud lease, with the
 * voucher sync id derived from it and the lease and device it came from.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed record CloudSettlementNumberReservation(
    string Number,
    Guid VoucherSyncId,
    Guid SeriesAssignmentId,
    Guid DeviceId,
    VoucherType Type);
