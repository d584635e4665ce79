/*
 * The seam that hands out this PC's protected device credential for one cloud firm.
 * ProtectedDeviceCredentialProvider keeps it sealed on disk and mints it on first use.
 */
namespace Meltedex.Billing.Services;

/// <summary>The per-firm secret this device proves itself with to the cloud.</summary>
public interface IDeviceCredentialProvider
{
    DeviceCredential GetOrCreate(Guid firmId, Guid deviceId);
}
