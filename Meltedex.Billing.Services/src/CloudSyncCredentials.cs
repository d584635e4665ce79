/*
 * What a cloud call on a linked firm's books carries: the signed-in access token, this PC's
 * device id and its device credential. An ICloudSyncCredentialSource hands them out per call;
 * without a signed-in cloud firm there are none, and the unauthenticated source never has any.
 */
namespace Meltedex.Billing.Services;

public sealed record CloudSyncCredentials(string AccessToken, Guid DeviceId, string DeviceCredential)
{
    /// <summary>Names only the device, so the token and credential never reach a log.</summary>
    public override string ToString() => $"{nameof(CloudSyncCredentials)}({DeviceId})";
}

public interface ICloudSyncCredentialSource
{
    /// <summary>Null when this PC cannot make a signed cloud call right now.</summary>
    ValueTask<CloudSyncCredentials?> CurrentAsync(CancellationToken cancellationToken);
}

/// <summary>The standalone default: there is no signed-in cloud firm, so there are no credentials.</summary>
public sealed class UnauthenticatedCloudSyncCredentialSource : ICloudSyncCredentialSource
{
    public ValueTask<CloudSyncCredentials?> CurrentAsync(CancellationToken cancellationToken)
        => ValueTask.FromResult<CloudSyncCredentials?>(null);
}
