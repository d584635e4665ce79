/*
 * Carries one stock movement for an item, with init-only properties and separate incoming and
 * outgoing quantities.
 */
using Meltedex.Billing.Core;
namespace Meltedex.Billing.Services.Ask;

public sealed class MovementRow
{
    public long Id { get; init; }
    public int ItemId { get; init; }
    public DateTime Date { get; init; }
    public VoucherType Type { get; init; }
    /// <summary>
    /// Nullable, so a movement may have no reference.
    /// </summary>
    public int? ReferenceId { get; init; }
    public decimal In { get; init; }
    public decimal Out { get; init; }
}
