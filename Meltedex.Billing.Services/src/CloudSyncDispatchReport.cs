namespace Meltedex.Billing.Services;

/// <summary>Redacted aggregate of one dispatch pass.</summary>
/// <remarks>
/// The report deliberately omits batch identifiers, endpoint text, request/response
/// content, tokens, operation identifiers, fingerprints, and Clock instants.
/// </remarks>
public sealed record CloudSyncDispatchReport(
    int RecoveredStale = 0,
    int Sent = 0,
    int Acknowledged = 0,
    int Conflicted = 0,
    int Failed = 0,
    int Retrying = 0,
    int IgnoredAcknowledgements = 0,
    int TransportCalls = 0,
    int EncodedBytes = 0,
    CloudSyncTransportFailure Failure = CloudSyncTransportFailure.None,
    string? FailureCode = null,
    bool Cancelled = false);
