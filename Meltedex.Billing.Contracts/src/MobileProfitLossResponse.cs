/*
 * Bundles one date range, given as From and To strings, with head, stock, and separate income and
 * expense row lists.
 */
using System.Collections.Generic;

namespace Meltedex.Billing.Contracts;

public sealed record MobileProfitLossResponse(
    string From,
    string To,
    MobileProfitLossHead Head,
    MobileProfitLossStock Stock,
    IReadOnlyList<MobileProfitLossLedgerRow> Incomes,
    IReadOnlyList<MobileProfitLossLedgerRow> Expenses);
