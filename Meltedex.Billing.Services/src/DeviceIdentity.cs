namespace Meltedex.Billing.Services;

/// <summary>Non-secret installation identity.</summary>
public sealed record DeviceIdentity(Guid DeviceId, DateTime CreatedAtUtc);
