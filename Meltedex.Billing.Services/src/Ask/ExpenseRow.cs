/*
 * Defines the row shape for reporting business expenses. Every field is fixed when the row is
 * created except Paid, which stays settable.
 */
namespace Meltedex.Billing.Services.Ask;

public sealed class ExpenseRow
{
  public int Id { get; init; }
  public DateTime Date { get; init; }
  public int HeadId { get; init; }
  public int? PartyId { get; init; }
  public bool Cancelled { get; init; }
  public decimal Total { get; init; }
  public bool ClaimInputTax { get; init; }
  public decimal Tax { get; init; }
  public decimal PaidNow { get; init; }

  public decimal Paid { get; set; }
}
