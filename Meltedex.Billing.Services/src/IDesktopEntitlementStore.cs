/*
 * Where the last accepted signed desktop entitlement of a firm and device is kept.
 * FileDesktopEntitlementStore writes it as plain JSON: the envelope is public signed data.
 */
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;

public interface IDesktopEntitlementStore
{
    /// <summary>Null when nothing is stored or the stored copy cannot be read.</summary>
    DesktopEntitlementEnvelope? Read(string cloudOrigin, Guid cloudFirmId, Guid deviceId);

    void Save(string cloudOrigin, Guid cloudFirmId, Guid deviceId, DesktopEntitlementEnvelope envelope);
}
