/*
 * Upload reply records returning one acknowledgement per device operation.
 */
namespace Meltedex.Billing.Contracts;

public sealed record SyncUploadResponse(
    IReadOnlyList<SyncCommandAcknowledgementResponse> Acknowledgements);

/// <summary>
/// Unlike SyncCommandAcknowledgement, it also carries an optional ErrorCode, and both optional
/// fields default to null.
/// </summary>
public sealed record SyncCommandAcknowledgementResponse(
    Guid OperationId,
    string Status,
    DateTimeOffset ServerUtc,
    ConcurrencyToken? ServerVersion = null,
    string? ErrorCode = null);
