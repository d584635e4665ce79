/*
 * Defines the JSON shapes exchanged with the cloud service for password, Google-token and refresh
 * sign-in, sign-out, firm selection and the token reply. Each class that holds a password, ID
 * token or refresh token overrides ToString to return only its type name, so logging an instance
 * never reveals those values.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace Meltedex.Billing.Contracts;

public sealed class CloudLoginRequest
{
    public string Password { get; init; } = string.Empty;

    public string ClientName { get; init; } = string.Empty;

    /// <summary>
    /// Phone, Email and StaffUsername are left out of the written JSON when null, so a request
    /// carries only the identifiers that are set. FirmId and DeviceId have no such attribute and
    /// are written even when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Phone { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Email { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? StaffUsername { get; init; }

    public Guid? FirmId { get; init; }

    public Guid? DeviceId { get; init; }

    /// <summary>
    /// Returns only the type name, so string interpolation or logging never exposes the password or
    /// the contact details.
    /// </summary>
    public override string ToString()
    {
        return nameof(CloudLoginRequest);
    }
}

public sealed class CloudGoogleLoginRequest
{
    public string IdToken { get; init; } = string.Empty;

    public string ClientName { get; init; } = string.Empty;

    public Guid? FirmId { get; init; }

    public Guid? DeviceId { get; init; }

    public override string ToString()
    {
        return nameof(CloudGoogleLoginRequest);
    }
}

public sealed class CloudRefreshRequest
{
    public string RefreshToken { get; init; } = string.Empty;

    public override string ToString()
    {
        return nameof(CloudRefreshRequest);
    }
}

public sealed class CloudLogoutRequest
{
    public string RefreshToken { get; init; } = string.Empty;

    public override string ToString()
    {
        return nameof(CloudLogoutRequest);
    }
}

public sealed record CloudFirmChoice(Guid FirmId, string DisplayName, string Role);

public sealed class CloudTokenResponse
{
    /// <summary>
    /// Keeps "Bearer" when the incoming JSON has no TokenType property, because deserialization
    /// only overwrites properties that are present.
    /// </summary>
    public string TokenType { get; init; } = "Bearer";

    public string AccessToken { get; init; } = string.Empty;

    public DateTimeOffset AccessTokenExpiresAtUtc { get; init; }

    public string RefreshToken { get; init; } = string.Empty;

    public DateTimeOffset RefreshTokenExpiresAtUtc { get; init; }

    public string? SubscriptionAccess { get; init; }

    public string? SubscriptionStatus { get; init; }

    public string? SubscriptionPlanCode { get; init; }

    public int? SubscriptionMaximumDevices { get; init; }

    public DateTimeOffset? SubscriptionEndsAtUtc { get; init; }

    /// <summary>
    /// Null when the reply omits the field.
    /// </summary>
    public DateTimeOffset? ReadOnlyUntilUtc { get; init; }

    public IReadOnlyList<string>? Products { get; init; }

    /// <summary>
    /// The family the rotated refresh token belongs to; null when the reply omits the field.
    /// </summary>
    public string? SessionFamilyId { get; init; }

    public override string ToString()
    {
        return nameof(CloudTokenResponse);
    }
}
