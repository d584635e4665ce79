/*
 * Defines a positional record that carries one returned slice's amounts, rates and display details
 * as a single immutable value.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Being a record, two slices with identical values compare equal, and the batch, original line,
/// HSN code, display unit, batch number and expiry fields may be null.
/// </summary>
internal record ReturnSlice(
    int? BatchId,
    int? OriginalLineId,
    decimal Qty,
    decimal Taxable,
    decimal CompositionTurnover,
    decimal CgstAmount,
    decimal SgstAmount,
    decimal IgstAmount,
    decimal CessAmount,
    decimal LineTotal,
    decimal AllocatedBillDiscount,
    decimal Rate,
    SalePriceTaxMode Mode,
    decimal CgstRate,
    decimal SgstRate,
    decimal IgstRate,
    decimal CessRate,
    string? HsnCode,
    decimal DisplayQty,
    string? DisplayUnit,
    decimal DisplayRate,
    decimal DisplayMrp,
    decimal DisplayFactor,
    string? BatchNumber,
    DateTime? BatchExpiry);
