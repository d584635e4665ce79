/*
 * Defines the signed entitlement envelope and the constants both sides share. To produce an
 * envelope, pass a payload to Serialize, sign the exact bytes it returns, then hand those same
 * bytes and the P1363 signature to Seal. Seal only base64-encodes them. Re-serializing the payload
 * instead of reusing the returned bytes would yield a payload the signature was never computed
 * over.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// Signed envelope. <c>Payload</c> and <c>Signature</c> are base64 strings; the
/// signature is an IEEE P1363 ECDSA signature over the payload bytes.
/// </summary>
public sealed record SignedBlob(string Payload, string Signature);

/// <summary>
/// Json is built from JsonSerializerDefaults.Web, so property names are camelCase and name matching
/// on read ignores case; every serialized payload depends on these options.
/// </summary>
public static class DesktopEntitlementWire
{
    /// <summary>Bumped only by a breaking change to any signed payload shape.</summary>
    public const int FormatVersion = 1;

    public const string CertificatePurpose = "desktop-entitlement-signing";

    public const string Audience = "meltedex-desktop";

    public const string Product = "desktop-cloud";

    /// <summary>
    /// An entitlement envelope's own validity is bounded at fourteen days.
    /// </summary>
    public static readonly TimeSpan MaximumEntitlementLifetime = TimeSpan.FromDays(14);

    /// <summary>
    /// Validity period of a signing-key certificate.
    /// </summary>
    public static readonly TimeSpan CertificateLifetime = TimeSpan.FromDays(60);

    /// <summary>
    /// A key retires only once no envelope could still be valid beneath it, i.e.
    /// after the maximum entitlement lifetime from its issue.
    /// </summary>
    public static readonly TimeSpan MinimumIssuingCertificateLife = MaximumEntitlementLifetime;

    /// <summary>Shared serializer options: web defaults (camelCase), no extras.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// UTF-8 of the serialized payload, exactly as its base64 goes into the envelope.
    /// Sign the returned bytes and pass both the bytes and the raw signature to
    /// <see cref="Seal"/>.
    /// </summary>
    public static byte[] Serialize<T>(T payload) => JsonSerializer.SerializeToUtf8Bytes(payload, Json);

    /// <summary>Assembles an envelope. <paramref name="payload"/> is the bytes actually signed.</summary>
    public static SignedBlob Seal(byte[] payload, byte[] p1363Signature)
        => new(Convert.ToBase64String(payload), Convert.ToBase64String(p1363Signature));
}
