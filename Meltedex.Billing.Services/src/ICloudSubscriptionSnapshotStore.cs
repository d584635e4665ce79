/*
 * Where the last-known subscription snapshot of a linked firm is kept for offline use, keyed by
 * origin and firm. FileCloudSubscriptionSnapshotStore writes it beside the other cloud files.
 */
namespace Meltedex.Billing.Services;

public interface ICloudSubscriptionSnapshotStore
{
    /// <summary>Null when nothing usable is stored.</summary>
    CloudSubscriptionSnapshot? Read(string cloudOrigin, Guid cloudFirmId);

    void Save(string cloudOrigin, Guid cloudFirmId, CloudSubscriptionSnapshot snapshot);
}
