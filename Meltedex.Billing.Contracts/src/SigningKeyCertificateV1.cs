namespace Meltedex.Billing.Contracts;

/// <summary>
/// Certificate describing one signing public key, its validity window and the
/// root key that issued it.
/// </summary>
public sealed record SigningKeyCertificateV1(
    int Version,
    string Kid,
    string Purpose,
    string PublicKey,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter,
    string RootKeyId);
