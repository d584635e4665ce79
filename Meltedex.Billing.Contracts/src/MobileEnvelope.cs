namespace Meltedex.Billing.Contracts;

/// <summary>Standard mobile API envelope.</summary>
/// <typeparam name="T">Payload type.</typeparam>
/// <param name="Data">Request-specific data.</param>
/// <param name="ServerUtc">Authoritative server time.</param>
/// <param name="BusinessDate">Rolling-day aware server business date.</param>
/// <param name="ApiVersion">Mobile API version.</param>
public sealed record MobileEnvelope<T>(
    T Data,
    DateTimeOffset ServerUtc,
    DateOnly BusinessDate,
    string ApiVersion);
