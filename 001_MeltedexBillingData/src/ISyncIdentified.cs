/*
 * The identity a row carries across every device of a cloud firm: a SyncId that never changes
 * once given, and a SyncRevision that counts the row's accepted changes. BillingDbContext stamps
 * a SyncId on new rows; the cloud sync reads and advances the revision.
 */
namespace Meltedex.Billing.Domain;

/// <summary>A master row that syncs under one identity on every device.</summary>
public interface ISyncIdentified
{
    Guid SyncId { get; set; }

    long SyncRevision { get; set; }
}
