/*
 * Holds voucher counts by kind plus a posted-amount total for one search.
 */
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;

/// <summary>
/// Total is stored apart from the three per-kind counts and is not checked against them.
/// </summary>
public record VoucherSearchSummary(
    int Total,
    int Receipts,
    int Payments,
    int Journals,
    decimal PostedAmount);
