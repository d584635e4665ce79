/*
 * Result of applying an incoming cloud record, where Applied, AlreadyPresent and Deferred all count as
 * success.
 */
namespace Meltedex.Billing.Services;

public sealed record CloudInboundApplyResult(
    CloudInboundApplyOutcome Outcome,
    string? Code)
{
    public bool Success => Outcome is CloudInboundApplyOutcome.Applied
        or CloudInboundApplyOutcome.AlreadyPresent
        or CloudInboundApplyOutcome.Deferred;
}
