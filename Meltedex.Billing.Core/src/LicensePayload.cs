namespace Meltedex.Billing.Core;

/// <summary>
/// The content of a signed licence: schema version, licence and machine identity, customer, edition,
/// issue time, expiry date and the optional key, plan, account and entitlement details.
/// </summary>
public sealed record LicensePayload(
    int Version,
    string LicenseId,
    string MachineId,
    string Customer,
    string Edition,
    DateTime IssuedUtc,
    string ExpiresOn,
    string? KeyId = null,
    string? PlanCode = null,
    string? AccountId = null,
    IReadOnlyDictionary<string, string>? Entitlements = null);
