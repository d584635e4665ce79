/*
 * Provides two ILicensePayloadSigner implementations, each naming its key through KeyId and
 * returning signature bytes for a payload, plus an audit record for an issued licence. One signs
 * directly with an ECDsa key; the other wraps a caller-supplied function that returns a DER
 * signature and converts the result with EcdsaSignatureFormat.DerToFixedField.
 */
using System.Security.Cryptography;

namespace Meltedex.Billing.Core;

// Signs licence payloads with an ECDSA key over SHA-256.
public sealed class PemLicensePayloadSigner(ECDsa key, string keyId = "k1") : ILicensePayloadSigner
{
    private readonly ECDsa _key = key ?? throw new ArgumentNullException(nameof(key));
    /// <summary>
    /// A null key or a null, empty or whitespace key id throws at construction, so every instance
    /// has both.
    /// </summary>
    public string KeyId { get; } = !string.IsNullOrWhiteSpace(keyId)
        ? keyId
        : throw new ArgumentException("A signer must name its key.", nameof(keyId));

    public byte[] Sign(byte[] payload)
        => _key.SignData(payload, HashAlgorithmName.SHA256);
}

// Bridge for callers that already own a DER-native signer. Confirm its curve
// and algorithm choice at the call site; this class does not alter either.
public sealed class DerLicensePayloadSigner(string keyId, Func<byte[], byte[]> signToDer,
        int fieldBytes = 32) : ILicensePayloadSigner
{
    public string KeyId { get; } = !string.IsNullOrWhiteSpace(keyId)
        ? keyId
        : throw new ArgumentException("A signer must name its key.", nameof(keyId));
    private readonly Func<byte[], byte[]> _signToDer =
        signToDer ?? throw new ArgumentNullException(nameof(signToDer));

    /// <summary>
    /// A null result from the wrapped function throws here instead of reaching the conversion, and
    /// fieldBytes is forwarded unchanged.
    /// </summary>
    public byte[] Sign(byte[] payload) => EcdsaSignatureFormat.DerToFixedField(
        _signToDer(payload) ?? throw new InvalidOperationException("The signer returned no signature."),
        fieldBytes);
}

// Audit record of an issued licence; it holds a hash of the payload rather
// than the key itself.
public sealed record LicenseIssueAudit(string LicenseId, string KeyId, int PayloadVersion,
    string MachineId, string ExpiresOn, string PayloadSha256, DateTime IssuedUtc);
