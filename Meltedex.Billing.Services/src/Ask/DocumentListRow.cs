/*
 * Carries one business document or voucher as a flat row of kind, key, date, party, amount and
 * the references the documents dataset groups and filters by. ItemId is set after reading, from
 * the item lines that matched an item filter.
 */
namespace Meltedex.Billing.Services.Ask;

public sealed class DocumentListRow
{
    public string Kind { get; init; } = "";
    /// <summary>The kind-prefixed id, such as sb:12 for a sales bill.</summary>
    public string Key { get; init; } = "";
    public int Id { get; init; }
    public DateTime Date { get; init; }
    public int? PartyId { get; init; }
    public string? PartyName { get; init; }
    /// <summary>Null for orders and quotations, which carry no amount.</summary>
    public decimal? Amount { get; init; }
    public bool Cancelled { get; init; }
    public string? Mode { get; init; }
    public int? HeadId { get; init; }
    public string? Challan { get; init; }
    public string? SupplierBill { get; init; }
    public int? ItemId { get; set; }
}
