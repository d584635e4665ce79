/*
 * Pairs a replay refusal with optional detail and a debit note.
 */
namespace Meltedex.Billing.Services;

public sealed record CloudPurchaseReturnReplayOutcome(
    CloudPostingRefusal Refusal,
    string? Detail = null,
    Meltedex.Billing.Domain.DebitNote? Note = null)
{
    /// <summary>
    /// Refuse always leaves Note null.
    /// </summary>
    public static CloudPurchaseReturnReplayOutcome Refuse(
        CloudPostingRefusal refusal,
        string detail)
        => new(refusal, detail);
}
