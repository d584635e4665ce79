/*
 * Immutable record pairing the Enabled flag with a read-only list of device strings needing
 * update.
 */
namespace Meltedex.Billing.Contracts;

public sealed record BillAccountChoiceResponse(
    bool Enabled,
    IReadOnlyList<string> DevicesNeedingUpdate);
