/*
 * The seam that hands out this installation's cloud device identity. FileDeviceIdentityProvider
 * keeps it on disk; every caller reads it through GetOrCreate, which makes it on first use.
 */
namespace Meltedex.Billing.Services;

/// <summary>This PC's one cloud device identity, made once and read back the same.</summary>
public interface IDeviceIdentityProvider
{
    DeviceIdentity GetOrCreate();
}
