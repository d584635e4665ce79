/*
 * The update server's answer to a desktop release check: the newer version on offer, where its
 * installer lies, and the size, SHA-256 and signature that the client checks before it keeps the
 * download.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// Signature is the base64 ECDSA signature over the version, size and hash statement that
/// DesktopUpdateSigning builds; Sha256 is the installer's hash as 64 hex characters.
/// </summary>
public sealed record DesktopUpdateOffer(
    string Version,
    string DownloadUrl,
    long SizeBytes,
    string Sha256,
    string Signature);
