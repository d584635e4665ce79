/*
 * The outbound half of sync at the network edge: one upload of encoded commands, answered with
 * an acknowledgement per operation or a failure class. The failure classes are the client's own;
 * the acknowledgement outcomes are the server's status tokens (SyncAcknowledgementStatuses).
 */
namespace Meltedex.Billing.Services;

public interface ICloudSyncTransport
{
    Task<CloudSyncUploadResult> UploadAsync(CloudSyncUploadBatch batch, CancellationToken cancellationToken);
}

/// <summary>Why an upload never became acknowledgements.</summary>
public enum CloudSyncTransportFailure
{
    None,
    Unconfigured,
    Authentication,
    Network,
    Timeout,
    Server,
    Protocol,
}

/// <summary>What the server did with one uploaded command.</summary>
public enum CloudSyncAcknowledgementOutcome
{
    Accepted,
    Duplicate,
    Conflict,
    Rejected,
    Retryable,
}
