/*
 * Immutable positional records shared by device and server for offline sync: metadata identifying
 * a device operation, the server's acknowledgement of it with an optional concurrency token, and
 * applied change events carrying a raw JSON payload with its checksum string.
 */
using System.Text.Json;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// Общая часть client -> server операции.
/// </summary>
public sealed record OfflineOperationMetadata(
    Guid OperationId,
    Guid DeviceId,
    DateTimeOffset CreatedAtUtc);

/// <summary>Бизнес-ответ сервера для одной девайс-операции.</summary>
public sealed record SyncCommandAcknowledgement(
    Guid OperationId,
    string Status,
    DateTimeOffset ServerUtc,
    ConcurrencyToken? ServerVersion = null);

/// <summary>Серверное событие.</summary>
public sealed record SyncChangeEventResponse(
    long Sequence,
    Guid OperationId,
    Guid OriginDeviceId,
    string CommandType,
    string AggregateType,
    string AggregateId,
    DateTimeOffset AppliedAtUtc,
    string PayloadSha256,
    JsonElement Payload,
    string? LateLockedCode = null);

/// <summary>
/// Record equality compares Events by list reference, not element by element, so two pages holding
/// equal events are unequal unless they share one list.
/// </summary>
public sealed record SyncChangesResponse(
    IReadOnlyList<SyncChangeEventResponse> Events,
    long NextCursor,
    bool HasMore,
    long? ReservedThrough = null);
