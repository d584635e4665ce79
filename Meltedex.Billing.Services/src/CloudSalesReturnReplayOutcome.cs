/*
 * Immutable replay result pairing a refusal code with optional detail text and an optional credit
 * note.
 */
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed record CloudSalesReturnReplayOutcome(
    CloudPostingRefusal Refusal, string? Detail = null, CreditNote? Note = null)
{
    /// <summary>
    /// Always leaves Note null; only the constructor can attach one.
    /// </summary>
    public static CloudSalesReturnReplayOutcome Refuse(CloudPostingRefusal refusal, string detail)
        => new(refusal, detail);
}
