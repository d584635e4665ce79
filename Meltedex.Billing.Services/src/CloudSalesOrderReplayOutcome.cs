/*
 * Carries the refusal category and a detail text for a refused replay of a sales-order posting.
 */
namespace Meltedex.Billing.Services;

/// <summary>Why a replayed sales-order posting was refused.</summary>
public sealed record CloudSalesOrderReplayOutcome(CloudPostingRefusal Refusal, string Detail)
{
    public static CloudSalesOrderReplayOutcome Refuse(CloudPostingRefusal refusal, string detail)
        => new(refusal, detail);
}
