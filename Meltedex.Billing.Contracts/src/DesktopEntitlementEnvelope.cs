namespace Meltedex.Billing.Contracts;

/// <summary>
/// Billing이 발급하는 데스크톱 entitlement 봉투 v1 — 서명 인증서와 서명된 entitlement를 함께 담는다.
/// </summary>
public sealed record DesktopEntitlementEnvelope(SignedBlob? Certificate, SignedBlob? Entitlement);

/// <summary>
/// Published signing certificate payload v1.
/// </summary>
public sealed record PublishedSigningCertificateV1(SignedBlob? Certificate, string? KmsKeyId);
