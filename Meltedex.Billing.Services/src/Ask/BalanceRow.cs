/*
 * Balance row whose id, date and amount are fixed at creation, while mode and group stay settable.
 */
namespace Meltedex.Billing.Services.Ask;

public sealed class BalanceRow
{
    public int LedgerId { get; init; }
    public DateTime Date { get; init; }
    public string Mode { get; set; } = "";
    public string Group { get; set; } = "";
    public decimal Amount { get; init; }
}
