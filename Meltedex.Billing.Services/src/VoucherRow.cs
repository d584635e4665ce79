/*
 * Holds one flat row of a voucher list, whatever the voucher's kind.
 */
using System;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;

/// <summary>
/// Against and Note may be null, and Status and Type are plain strings.
/// </summary>
public record VoucherRow(
    int Id,
    string Number,
    DateTime Date,
    string Account,
    string? Against,
    decimal Amount,
    string? Note,
    string Status,
    string Type);
