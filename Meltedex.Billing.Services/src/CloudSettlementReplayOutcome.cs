/*
 * Carries the result of replaying a cloud settlement locally, with a shortcut for refusals.
 */
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;

/// <summary>
/// The result of applying one transcribed settlement to the local ledger:
/// the refusal reason, an optional detail text and, when a voucher was
/// recorded, its id.
/// </summary>
public sealed record CloudSettlementReplayOutcome(
    CloudPostingRefusal Refusal,
    string? Detail = null,
    int? VoucherId = null)
{
    /// <summary>
    /// Builds a refusal outcome that always carries detail text and leaves VoucherId null.
    /// </summary>
    public static CloudSettlementReplayOutcome Refuse(
        CloudPostingRefusal refusal, string detail)
        => new(refusal, Detail: detail);
}
