/*
 * Builds and carries the data of one sync upload. CloudSyncWireCodec encodes the command items
 * into a single JSON body, and CloudSyncUploadBatch carries that body together with its commands
 * to an ICloudSyncTransport. The transport answers with a CloudSyncUploadResult that holds either
 * per-operation acknowledgements or a failure. UnconfiguredCloudSyncTransport answers every upload
 * with the unconfigured failure.
 */
using System.Text.Json;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;

/// <summary>
/// One command part of an upload envelope, already decrypted. The payload is the exact command JSON whose SHA-256 is
/// embedded in the envelope; the server recomputes that hash from these bytes byte-for-byte.
/// </summary>
public sealed record CloudSyncUploadItem(
    Guid OperationId,
    Guid DeviceId,
    string CommandType,
    string AggregateType,
    string AggregateId,
    string PayloadJson,
    string PayloadSha256)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would list every property including the
    /// payload JSON and hash, with just the type name and OperationId.
    /// </summary>
    public override string ToString()
    {
        return $"{nameof(CloudSyncUploadItem)}({OperationId})";
    }
}

/// <summary>A complete upload request: the commands, and the exact bytes that go over the wire.</summary>
public sealed record CloudSyncUploadBatch(
    IReadOnlyList<CloudSyncUploadItem> Commands,
    ReadOnlyMemory<byte> EncodedBody)
{
    /// <summary>
    /// This is a count of encoded UTF-8 bytes, not of characters.
    /// </summary>
    public int EncodedBytes => EncodedBody.Length;

    /// <summary>
    /// Summarises as counts, such as 3 commands and 512 bytes, instead of the generated form that
    /// would print the list and memory objects.
    /// </summary>
    public override string ToString()
    {
        return $"{nameof(CloudSyncUploadBatch)}({Commands.Count} commands, {EncodedBytes} bytes)";
    }
}

/// <summary>
/// One acknowledgement, already factual: <see cref="ErrorCode"/> is the server's lower-case dotted token and is the
/// only place a reason survives — the display text is forever assembled from it.
/// </summary>
public sealed record CloudSyncAcknowledgement(
    Guid OperationId,
    CloudSyncAcknowledgementOutcome Outcome,
    DateTimeOffset ServerUtc,
    ConcurrencyToken? ServerVersion = null,
    string? ErrorCode = null);

/// <summary>
/// Encodes an upload request. It is a member of the sync package — not a private detail of one transport — because
/// the envelope shape is one wire contract that must not drift between implementations.
/// </summary>
public static class CloudSyncWireCodec
{
    /// <summary>
    /// Writes {"commands":[...]} with one object per item, in list order and with a fixed key
    /// order; an empty list yields {"commands":[]}.
    /// </summary>
    public static CloudSyncUploadBatch Encode(IReadOnlyList<CloudSyncUploadItem> commands)
    {
        // One ArrayBufferWriter, passed straight to Utf8JsonWriter: no intermediate byte[]/MemoryStream, no larger
        // copy than the encoded body itself. Capacity grows geometrically and the frozen-payload rule lives in ONE
        // place: the PayloadJson string is appended to the writer as raw, validated JSON.
        var buffer = new System.Buffers.ArrayBufferWriter<byte>();
        // Disposing the writer at the end of this block flushes its pending bytes into the buffer,
        // and WrittenMemory is read only after that, so the body is complete.
        using (var writer = new System.Text.Json.Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WritePropertyName("commands");
            writer.WriteStartArray();
            foreach (var item in commands)
            {
                writer.WriteStartObject();
                writer.WriteString("operationId", item.OperationId);
                writer.WriteString("deviceId", item.DeviceId);
                writer.WriteString("commandType", item.CommandType);
                writer.WriteString("aggregateType", item.AggregateType);
                writer.WriteString("aggregateId", item.AggregateId);
                writer.WritePropertyName("payload");
                // The payload is inserted as given rather than re-serialised, so the server sees
                // the same text the hash was taken over; WriteRawValue validates it and throws if
                // PayloadJson is not a single valid JSON value.
                writer.WriteRawValue(item.PayloadJson);
                writer.WriteString("payloadSha256", item.PayloadSha256);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        // ArrayBufferWriter's WrittenSpan is only valid until the next write; materialise once (ONE allocation, minimal).
        return new CloudSyncUploadBatch(commands, buffer.WrittenMemory.ToArray());
    }
}

/// <summary>The result of one upload attempt at the network edge, before it is applied to storage.</summary>
public sealed record CloudSyncUploadResult(
    bool Delivered,
    CloudSyncTransportFailure Failure,
    string? FailureCode,
    IReadOnlyList<CloudSyncAcknowledgement> Acknowledgements)
{
    public static CloudSyncUploadResult Ok(IReadOnlyList<CloudSyncAcknowledgement> acknowledgements)
    {
        return new CloudSyncUploadResult(true, CloudSyncTransportFailure.None, null, acknowledgements);
    }

    /// <summary>
    /// Acknowledgements is an empty array here, never null, so callers can enumerate any result
    /// without checking Delivered first.
    /// </summary>
    public static CloudSyncUploadResult Failed(CloudSyncTransportFailure failure, string? code = null)
    {
        return new CloudSyncUploadResult(false, failure, code, Array.Empty<CloudSyncAcknowledgement>());
    }
}

/// <summary>
/// The transport before it is wired to a server. The remote path is a factual "unconfigured" result: commands stay
/// pending on this device and nothing is half-applied.
/// </summary>
public sealed class UnconfiguredCloudSyncTransport : ICloudSyncTransport
{
    /// <summary>
    /// Returns an already completed task without using batch or cancellationToken; the discards
    /// only mark both as unused, and the code is the same one For gives for Unconfigured.
    /// </summary>
    public Task<CloudSyncUploadResult> UploadAsync(CloudSyncUploadBatch batch, CancellationToken cancellationToken)
    {
        _ = batch;
        _ = cancellationToken;
        return Task.FromResult(
            CloudSyncUploadResult.Failed(CloudSyncTransportFailure.Unconfigured, CloudSyncErrorCodes.Unconfigured));
    }
}
