/*
 * Carries one return note, or one line of it when a scan involves items, as a flat row for the
 * returns datasets to read. A whole-note row has no item.
 */
namespace Meltedex.Billing.Services.Ask;

public sealed class ReturnRow
{
    public int NoteId { get; init; }
    public DateTime Date { get; init; }
    public int PartyId { get; init; }
    public int? ItemId { get; init; }
    public bool Cancelled { get; init; }
    public decimal Taxable { get; init; }
    public decimal Tax { get; init; }
    public decimal Amount { get; init; }
}
