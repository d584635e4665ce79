/*
 * Where a device's cloud refresh token lives between runs, keyed by origin, firm and device.
 * ProtectedCloudSessionStore keeps it sealed per Windows user; CloudSessionManager reads,
 * saves and clears it.
 */
namespace Meltedex.Billing.Services;

public interface ICloudSessionStore
{
    /// <summary>Holds off other processes refreshing the same session until the handle is disposed.</summary>
    IDisposable AcquireRefreshLock(string cloudOrigin, Guid cloudFirmId, Guid deviceId, CancellationToken cancellationToken);

    CloudSessionLookup Read(string cloudOrigin, Guid cloudFirmId, Guid deviceId);

    /// <summary>Marks the stored session as possibly rotated by a refresh whose answer was lost.</summary>
    void MarkRefreshUncertain(string cloudOrigin, Guid cloudFirmId, Guid deviceId);

    void Save(CloudStoredSession session);

    void Clear(string cloudOrigin, Guid cloudFirmId, Guid deviceId);
}
