/*
 * Remembers, across a restart, that a staff member signed in on this PC still owes the forced
 * password change. FileCloudStaffPasswordPendingStore keeps one marker file.
 */
namespace Meltedex.Billing.Services;

public interface ICloudStaffPasswordPendingStore
{
    /// <summary>Null when no change is owed or the marker cannot be read.</summary>
    CloudStaffPasswordChangeMarker? Read();

    void Save(CloudStaffPasswordChangeMarker marker);

    void Clear();
}
