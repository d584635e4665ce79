/*
 * One account entry with separate debit and credit amounts and optional narration.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed record DayBookLine(string Account, decimal Debit, decimal Credit, string? Narration);
