/*
 * Carries one receipt or payment as plain properties, so reports can read both kinds through the
 * same shape.
 */
using System;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// A single normalised money row, projected from either a Receipt (income)
/// or a Payment (expense) so the Ask tools can treat them uniformly.
/// </summary>
public sealed class MoneyRow
{
    /// <summary>True for a Payment (expense), false for a Receipt (income).</summary>
    public bool IsVoucher { get; init; }

    public int DocumentId { get; init; }
    public DateTime Date { get; init; }
    /// <summary>
    /// Nullable, so a row may carry no party at all.
    /// </summary>
    public int? PartyId { get; init; }      // paid-to (payment) / received-from (receipt)
    public PaymentMode Mode { get; init; }
    /// <summary>
    /// This is the only property with a public setter, so the account can be changed after the row
    /// is created.
    /// </summary>
    public int AccountId { get; set; }
    public decimal Amount { get; init; }
    public bool Cancelled { get; init; }
}
