/*
 * Turns a licence payload into a signed activation key plus an audit record. Issue and IssueAsync
 * each check the payload for their kind of signer, then share two steps. Prepare stamps a version
 * 2 payload with the signer's key id and serialises it to UTF-8 JSON once. Finish composes the key
 * from those bytes and the signature, and hashes the same bytes for the audit. The bytes from
 * Prepare must reach both the signer and Finish unchanged, because a second serialisation could
 * differ from what was signed.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Meltedex.Billing.Core;

/// <summary>
/// A signed activation key and the facts about it that the ledger records.
/// </summary>
public sealed record LicenseIssue(string ActivationKey, LicenseIssueAudit Audit);

/// <summary>
/// The offline half of signing an activation key. It stamps the payload with
/// the identity of the key that signs it (version 2), serialises it once, and
/// hands those exact bytes to the <see cref="ILicensePayloadSigner"/>.
/// Verification re-reads those same bytes, so they must never be
/// re-serialised or re-stamped afterwards.
/// </summary>
public static class LicenseIssuer
{
    public static LicenseIssue Issue(LicensePayload payload, ILicensePayloadSigner signer)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(signer);

        // Any other version is refused before signing, so no key of an unknown version is
        // produced.
        if (payload.Version is not 1 and not 2)
        {
            throw new ArgumentOutOfRangeException(nameof(payload), "Only version 1 and 2 activation keys can be issued.");
        }

        // A blank or whitespace-only machine id is refused here, before any signing work is done.
        if (string.IsNullOrWhiteSpace(payload.MachineId))
        {
            throw new ArgumentException("A licence must name the machine it binds to.", nameof(payload));
        }

        // A version 1 key carries no key id and is verified against the
        // original key, so it can be signed with that key and nothing else —
        // refuse rather than produce one that would not verify.
        if (payload.Version == 1 && signer.KeyId != LicenseProduct.OriginalKeyId)
        {
            throw new InvalidOperationException("A version 1 activation key can only be signed with the original key. Issue version 2.");
        }

        // The stamped payload, not the caller's, goes on to Finish, so the audit records the key
        // id that was actually signed.
        var (stamped, bytes) = Prepare(payload, signer.KeyId);
        return Finish(stamped, bytes, signer.KeyId, signer.Sign(bytes));
    }

    /// <summary>
    /// The same composition as <see cref="Issue"/>, but for signers whose
    /// signature has to be awaited.
    /// </summary>
    public static async Task<LicenseIssue> IssueAsync(
        LicensePayload payload,
        IAsyncLicensePayloadSigner signer,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(signer);

        // Only a version 2 key names the key that signed it.
        if (payload.Version != 2)
        {
            throw new ArgumentOutOfRangeException(nameof(payload), "A server signer issues version 2 keys only.");
        }

        if (string.IsNullOrWhiteSpace(payload.MachineId))
        {
            throw new ArgumentException("A licence must name the machine it binds to.", nameof(payload));
        }

        var (stamped, bytes) = Prepare(payload, signer.KeyId);
        return Finish(stamped, bytes, signer.KeyId, await signer.SignAsync(bytes, cancellationToken));
    }

    private static (LicensePayload Stamped, byte[] Bytes) Prepare(LicensePayload payload, string keyId)
    {
        // A version 1 payload is passed through untouched because it has no key id to set; in
        // Issue it only gets this far when the signer is the original key.
        var stamped = payload.Version == 2
            ? payload with { KeyId = keyId }
            : payload;

        // Serialised exactly once; these bytes are both signed and hashed.
        return (stamped, JsonSerializer.SerializeToUtf8Bytes(stamped));
    }

    private static LicenseIssue Finish(LicensePayload stamped, byte[] bytes, string keyId, byte[] signature)
    {
        // The key is built from the signed bytes and the signature alone; the stamped payload is
        // not serialised again.
        var key = OfflineLicense.Compose(bytes, signature);

        // The audit takes its fields from the stamped payload, so a version 2 record carries the
        // signer's key id. Its time is the moment of finishing, in UTC.
        var audit = new LicenseIssueAudit(
            stamped.LicenseId,
            keyId,
            stamped.Version,
            stamped.MachineId,
            stamped.ExpiresOn,
            // SHA-256 of exactly the bytes that were signed — what makes the
            // issuance ledger an audit trail rather than a claim.
            Convert.ToHexString(SHA256.HashData(bytes)),
            DateTime.UtcNow);

        return new LicenseIssue(key, audit);
    }
}

/// <summary>Signs the exact payload bytes with the key named by <see cref="KeyId"/>.</summary>
public interface ILicensePayloadSigner
{
    string KeyId { get; }
    byte[] Sign(byte[] payload);
}

/// <summary>A signer whose signature has to be awaited, such as a remote key service.</summary>
public interface IAsyncLicensePayloadSigner
{
    string KeyId { get; }
    Task<byte[]> SignAsync(byte[] payload, CancellationToken cancellationToken);
}
