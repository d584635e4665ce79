/*
 * Snapshot of a planned sale: pending, override and discounted lines, the bill discount, and two
 * signatures.
 */
using System.Collections.Generic;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Microsoft.EntityFrameworkCore;

namespace Meltedex.Billing.Services;

// ── Local plan snapshot record ───────────────────────────────────────────
internal record SalePlan(
    List<PendingSalesLine> Pending,
    IReadOnlyList<TaxCalculationService.DiscountedLine> Discounted,
    decimal BillDiscount,
    List<PendingSalesLine> Overrides,
    string AllocationSignature,
    string PricingSignature)
{
    /// <summary>
    /// Joins the allocation and pricing signatures with a pipe, so "A" and "P" give "A|P".
    /// </summary>
    public string Signature => AllocationSignature + "|" + PricingSignature;
}
