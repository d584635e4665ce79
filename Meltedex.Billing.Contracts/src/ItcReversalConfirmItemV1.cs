/*
 * Pairs an earlier adjustment's sync id with its confirmed reversal amount for each of four taxes.
 */
using System;

namespace Meltedex.Billing.Contracts;

public sealed record ItcReversalConfirmItemV1(
    Guid AdjustmentSyncId,
    DecimalText Cgst,
    DecimalText Sgst,
    DecimalText Igst,
    DecimalText Cess);
