/*
 * Builds a newline-separated statement from an update's version, byte size and SHA-256 text. It
 * signs that statement with ECDSA over SHA-256 in fixed 64-byte form, and verification succeeds on
 * the first given or built-in key that accepts the signature.
 */
using System.Security.Cryptography;
using System.Text;

namespace Meltedex.Billing.Core;

public static class DesktopUpdateSigning
{
    private const string Purpose = "meltedex-desktop-update-v1";

    /// <summary>
    /// Trimming both fields and lowercasing the hash make signer and verifier produce identical
    /// bytes for equivalent input.
    /// </summary>
    public static byte[] Statement(string version, long sizeBytes, string sha256) =>
        Encoding.UTF8.GetBytes($"{Purpose}\n{version.Trim()}\n{sizeBytes}\n{sha256.Trim().ToLowerInvariant()}");

    public static string Sign(ECDsa key, string version, long sizeBytes, string sha256) =>
        Convert.ToBase64String(key.SignData(Statement(version, sizeBytes, sha256), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    /// Fail-closed verification. Only 256-bit keys are considered; a key of any other size is skipped.
    public static bool Verify(string version, long sizeBytes, string sha256, string signature, IReadOnlyCollection<string>? publicKeys = null)
    {
        // A non-blank version and signature, a positive size and a 64-character hash are required
        // before any key is tried.
        if (string.IsNullOrWhiteSpace(version) || sizeBytes <= 0 || sha256 is not { Length: 64 } || string.IsNullOrWhiteSpace(signature)) return false;
        byte[] raw;
        try { raw = Convert.FromBase64String(signature.Trim()); } catch (FormatException) { return false; }
        // A 256-bit key's fixed-field signature is two 32-byte halves, so any other length cannot
        // verify.
        if (raw.Length != 64) return false;
        var statement = Statement(version, sizeBytes, sha256);
        foreach (var pem in publicKeys ?? TrustedKeys.Values)
        {
            // An import or verification error skips to the next key instead of failing the whole
            // check.
            try
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportFromPem(pem);
                if (ecdsa.KeySize != 256) continue;
                if (ecdsa.VerifyData(statement, raw, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) return true;
            }
            catch (Exception ex) when (ex is ArgumentException or CryptographicException) { }
        }
        return false;
    }

    public static readonly IReadOnlyDictionary<string, string> TrustedKeys = new Dictionary<string, string>
    {
        ["update-k1"] = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE4EwQFIi3jWjh97hHaLmE20ifnwih
r5hFtlbffb2wjVoGMbY/v+FpN5iOLFaREqiLbcczu5zpcvIhlX5FSK/ofA==
-----END PUBLIC KEY-----
""",
    };
}
