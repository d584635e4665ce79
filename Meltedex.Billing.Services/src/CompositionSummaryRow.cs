/*
 * Each row's derived properties recompute on every read from the stored tax shares and provisional
 * amounts, which default to zero.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public record CompositionSummaryRow(
    CompositionCategory Category,
    decimal Rate,
    decimal SalesTurnover,
    decimal ReturnTurnover,
    decimal NetTurnover,
    decimal Cgst,
    decimal Sgst,
    decimal ProvisionalCgst = 0m,
    decimal ProvisionalSgst = 0m)
{
    public decimal TotalLevy => Cgst + Sgst;
    public decimal ProvisionalTotalLevy => ProvisionalCgst + ProvisionalSgst;
    /// <summary>
    /// Positive when computed tax exceeds the provisional amount, e.g. 60 + 60 against 50 + 50
    /// gives 20.
    /// </summary>
    public decimal ReconciliationDifference => TotalLevy - ProvisionalTotalLevy;
    public decimal CgstDifference => Cgst - ProvisionalCgst;
    public decimal SgstDifference => Sgst - ProvisionalSgst;
}
