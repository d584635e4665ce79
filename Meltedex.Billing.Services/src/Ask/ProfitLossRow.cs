/*
 * Defines one profit-and-loss cube row: its date, group, a trading flag, an amount and a
 * contribution.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// The P&L as a cube row.
/// </summary>
public sealed class ProfitLossRow
{
    public DateTime Date { get; init; }
    public bool Trading { get; init; }
    public decimal Amount { get; init; }
    public decimal Contribution { get; init; }
    public string Group { get; init; } = "";
}
