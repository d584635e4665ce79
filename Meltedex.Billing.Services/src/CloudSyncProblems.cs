/*
 * Result records for a sync problem report, where the outbound total is kept separately from the
 * possibly shortened outbound list.
 */
namespace Meltedex.Billing.Services;

public sealed record CloudOutboundProblem(
    Guid OperationId,
    string Kind,
    string Reference,
    string State,
    string ErrorCode,
    DateTime? LastAttemptAtUtc,
    string Advice);

public sealed record CloudInboundProblem(
    long Sequence,
    Guid OperationId,
    string ErrorCode,
    string Detail,
    DateTime FailedAtUtc);

public sealed record CloudSyncProblems(
    int OutboundTotal,
    IReadOnlyList<CloudOutboundProblem> Outbound,
    IReadOnlyList<CloudInboundProblem> Inbound)
{
    public bool HasAny => OutboundTotal > 0 || Inbound.Count > 0;
    /// <summary>
    /// For example, a total of 120 with 50 listed rows means the list is truncated.
    /// </summary>
    public bool OutboundTruncated => OutboundTotal > Outbound.Count;
}
