/*
 * Immutable result record whose Groups map is keyed by string, with separate Cancelled and
 * Ungrouped accumulators.
 */
using Meltedex.Billing.Services.Ask;

namespace Meltedex.Billing.Services.Ask;

public sealed record AskAggregate(
    IReadOnlyDictionary<string, AskGroup> Groups,
    AskAccumulator Cancelled,
    AskAccumulator Ungrouped,
    long RowsRead);
