/*
 * Holds a device credential record whose ToString prints only the type name.
 */
namespace Meltedex.Billing.Services;

public sealed record DeviceCredential(Guid FirmId, Guid DeviceId, string Credential, DateTime CreatedAtUtc)
{
    public override string ToString() => "DeviceCredential";
}
