/*
 * The sync journal with the cloud: commands queued to go out and what became of them, receipts of
 * commands taken in, the local change sequence and its events, each device's pull cursor, and the
 * inbound events applied, deferred or failed.
 */
namespace Meltedex.Billing.Domain;

public class CloudSyncOutboxMessage : TransactionalEntity
{
    public int Id { get; set; }
    /// <summary>Unique, so one operation is queued once.</summary>
    public Guid OperationId { get; set; }
    public Guid DeviceId { get; set; }
    public string CommandType { get; set; } = string.Empty;
    public string AggregateType { get; set; } = string.Empty;
    public string AggregateId { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = string.Empty;
    /// <summary>The hex SHA-256 of PayloadJson.</summary>
    public string PayloadSha256 { get; set; } = string.Empty;
    public CloudSyncOutboxStatus Status { get; set; }
    public int AttemptCount { get; set; }
    public DateTime? NextAttemptAtUtc { get; set; }
    public DateTime? LastAttemptAtUtc { get; set; }
    public string? LastErrorCode { get; set; }
    public DateTime? AcknowledgedAtUtc { get; set; }
    public string? AcknowledgedServerVersion { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}

/// <summary>The record that one inbound command was received and how it was acknowledged.</summary>
public class CloudSyncInboxReceipt : TransactionalEntity
{
    public int Id { get; set; }
    public Guid OperationId { get; set; }
    public Guid DeviceId { get; set; }
    public string CommandType { get; set; } = string.Empty;
    public string AggregateType { get; set; } = string.Empty;
    public string AggregateId { get; set; } = string.Empty;
    public string PayloadSha256 { get; set; } = string.Empty;
    public string AcknowledgementStatus { get; set; } = string.Empty;
    public string? ServerVersion { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>The one row (SingletonKey 1) that hands out the local change sequence.</summary>
public class CloudChangeSequence
{
    public int Id { get; set; }
    public int SingletonKey { get; set; }
    public long NextSequence { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>One local change, numbered from the change sequence.</summary>
public class CloudChangeEvent
{
    public int Id { get; set; }
    public long Sequence { get; set; }
    public Guid OperationId { get; set; }
    public string CommandType { get; set; } = string.Empty;
    public string AggregateType { get; set; } = string.Empty;
    public string AggregateId { get; set; } = string.Empty;
    public string PayloadSha256 { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}

/// <summary>How far one device has read the cloud firm's event stream.</summary>
public class CloudPullCursor : TransactionalEntity
{
    public int Id { get; set; }
    public Guid CloudFirmId { get; set; }
    public Guid DeviceId { get; set; }
    public long LastAppliedSequence { get; set; }
    public DateTime? LastAdvancedAtUtc { get; set; }
    public DateTime? LastPullAtUtc { get; set; }
    public bool LastPageHadMore { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ModifiedAt { get; set; }
}

/// <summary>An inbound event that was applied to these books.</summary>
public class CloudInboundAppliedEvent
{
    public int Id { get; set; }
    public Guid OperationId { get; set; }
    public Guid CloudFirmId { get; set; }
    public long Sequence { get; set; }
    public Guid OriginDeviceId { get; set; }
    public string CommandType { get; set; } = string.Empty;
    public string PayloadSha256 { get; set; } = string.Empty;
    public DateTime AppliedAtUtc { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>An inbound event held back until what it depends on has arrived.</summary>
public class CloudInboundDeferredEvent
{
    public int Id { get; set; }
    public Guid OperationId { get; set; }
    public Guid CloudFirmId { get; set; }
    public long Sequence { get; set; }
    public Guid OriginDeviceId { get; set; }
    public string CommandType { get; set; } = string.Empty;
    public string AggregateType { get; set; } = string.Empty;
    public string AggregateId { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = string.Empty;
    public string PayloadSha256 { get; set; } = string.Empty;
    public DateTime AppliedAtUtc { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>An inbound event that could not be applied, until it is resolved.</summary>
public class CloudInboundFailure
{
    public int Id { get; set; }
    public Guid CloudFirmId { get; set; }
    public Guid DeviceId { get; set; }
    public long Sequence { get; set; }
    public Guid OperationId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public DateTime FailedAtUtc { get; set; }
    public DateTime? ResolvedAtUtc { get; set; }
    public DateTime CreatedAt { get; set; }
}
