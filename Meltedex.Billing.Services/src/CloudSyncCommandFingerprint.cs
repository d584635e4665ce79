/*
 * Validates a queued command and builds its fingerprint. Both ids must be non-empty, both types
 * must match a short identifier pattern, the aggregate id is trimmed and length-checked, and the
 * payload is size-checked, parsed and re-serialised compactly before hashing. The first failing
 * check returns its own error result. The SHA-256 is taken over the normalized UTF-8 text and
 * written as uppercase hex, so payloads differing only in whitespace share a digest.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>
/// The stable meaning of one cloud command.
///
/// Any two commands whose identity, type, aggregate address and normalized payload are equal are the same operation, so an unacknowledged row can be
/// replayed with its original operation id.
/// </summary>
public sealed record CloudSyncCommandFingerprint(
    Guid OperationId,
    Guid DeviceId,
    string CommandType,
    string AggregateType,
    string AggregateId,
    string NormalizedPayloadJson,
    string PayloadSha256)
{
    /// <summary>
    /// Must start with a letter, followed by up to 79 letters, digits, underscores, dots or
    /// hyphens, so 1 to 80 characters in total. CultureInvariant keeps matching independent of the
    /// machine's locale.
    /// </summary>
    private static readonly Regex SafeType = new(
        "^[A-Za-z][A-Za-z0-9_.-]{0,79}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Fails instead of approximating: a missing id, an invalid type or aggregate id, an oversized payload or invalid JSON produces an error result rather than a fingerprint.
    /// </summary>
    public static Result<CloudSyncCommandFingerprint> Create(CloudSyncCommand command)
    {
        if (command.OperationId == Guid.Empty)
            return Result<CloudSyncCommandFingerprint>.Fail("A non-empty operation id is required.");
        if (command.DeviceId == Guid.Empty)
            return Result<CloudSyncCommandFingerprint>.Fail("A registered device id is required.");

        // A null type becomes an empty string, which the pattern rejects, so it fails exactly like
        // an invalid type.
        var commandType = command.CommandType ?? string.Empty;
        var aggregateType = command.AggregateType ?? string.Empty;
        if (!SafeType.IsMatch(commandType))
            return Result<CloudSyncCommandFingerprint>.Fail("The sync command type is invalid.");
        if (!SafeType.IsMatch(aggregateType))
            return Result<CloudSyncCommandFingerprint>.Fail("The sync aggregate type is invalid.");

        // The id is trimmed before the length check and the trimmed value is stored, so " A1 " and
        // "A1" give the same fingerprint. A whitespace-only id trims to empty and fails.
        var aggregateId = command.AggregateId?.Trim() ?? string.Empty;
        if (aggregateId.Length is < 1 or > 100)
            return Result<CloudSyncCommandFingerprint>.Fail("The sync aggregate id is invalid.");

        var rawPayload = command.PayloadJson ?? string.Empty;
        string normalized;
        string digest;
        try
        {
            // The raw limit of 262144 bytes is counted in UTF-8 bytes, not characters, and is
            // checked before parsing.
            if (Encoding.UTF8.GetByteCount(rawPayload) > 256 * 1024)
                return Result<CloudSyncCommandFingerprint>.Fail("The sync command is larger than 256 KB.");

            // A null or empty payload becomes "", which the parser rejects with a JsonException.
            // That lands in the invalid-JSON error.
            using var document = JsonDocument.Parse(rawPayload);
            // Re-serialising the parsed root writes it compactly, so whitespace in the stored payload does not change the identity.
            normalized = JsonSerializer.Serialize(document.RootElement);
            // Checked again on the normalized text, because re-serialising can change its length
            // and this is the text that is stored and hashed.
            if (Encoding.UTF8.GetByteCount(normalized) > 256 * 1024)
                return Result<CloudSyncCommandFingerprint>.Fail("The normalized sync command is larger than 256 KB.");
        }
        catch (JsonException) { return Result<CloudSyncCommandFingerprint>.Fail("The sync command payload is not valid JSON."); }

        // Hashing runs outside the try because the text has already parsed. A 32-byte digest
        // becomes 64 hex characters.
        digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
        return Result<CloudSyncCommandFingerprint>.Ok(new CloudSyncCommandFingerprint(
            command.OperationId,
            command.DeviceId,
            commandType,
            aggregateType,
            aggregateId,
            normalized,
            digest));
    }
}
