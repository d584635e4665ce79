/*
 * Holds a named compliance check outcome and a composition filing working. Every total on the
 * working is recomputed by summing its rows each time the property is read.
 */
using System.Collections.Generic;
using System.Linq;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>A compliance gate result: the named check, whether it passed, and its detail.</summary>
public record GstCheck(bool Ok, string Name, string Detail);

/// <summary>
/// Filing working for a quarterly composition (CMP-08 / GSTR-4) period: the calculated and
/// provisional tax and the net turnover, summed over its rows.
/// </summary>
public record CompositionFilingWorking(IReadOnlyList<CompositionSummaryRow> Rows)
{
    /// <summary>
    /// An empty row list gives zero for this total and for every other total.
    /// </summary>
    public decimal CalculatedCgst => Rows.Sum(r => r.Cgst);
    public decimal CalculatedSgst => Rows.Sum(r => r.Sgst);
    public decimal ProvisionalCgst => Rows.Sum(r => r.ProvisionalCgst);
    public decimal ProvisionalSgst => Rows.Sum(r => r.ProvisionalSgst);
    public decimal NetTurnover => Rows.Sum(r => r.NetTurnover);
}
