namespace Meltedex.Billing.Contracts;

/// <summary>
/// 오프라인 데스크톱 entitlement 페이로드 v1 — 기기 바인딩, 전체 접근 및 읽기 전용 기한 포함.
/// </summary>
public sealed record DesktopEntitlementV1(
    int Version,
    string Kid,
    string Audience,
    Guid FirmId,
    Guid DeviceId,
    string CredentialSha256,
    string Product,
    string PlanCode,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset FullAccessUntilUtc,
    DateTimeOffset ReadOnlyUntilUtc);
