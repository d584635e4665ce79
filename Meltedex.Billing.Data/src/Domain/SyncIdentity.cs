/*
 * The shapes the context's save pipeline works through: a master row that carries a sync identity
 * and revision, a transactional row that carries a row-version token, and the identity a new item
 * category derives from its owning cloud firm and its name, so the same category made on two PCs
 * of one firm gets the same identity.
 */
using System.Security.Cryptography;
using System.Text;

namespace Meltedex.Billing.Domain;

/// <summary>
/// A master row shared with the cloud: a stable identity, and the revision each accepted change
/// raises by one.
/// </summary>
public interface ISyncIdentified
{
    Guid SyncId { get; set; }

    long SyncRevision { get; set; }
}

/// <summary>
/// A row whose RowVersion the context refreshes on every insert and update, so a save against a
/// copy another writer has changed since it was read is refused.
/// </summary>
public abstract class TransactionalEntity
{
    public byte[]? RowVersion { get; set; }
}

/// <summary>Derives the shared identity of an item category.</summary>
public static class ItemCategoryIdentity
{
    /// <summary>
    /// A name-based (version 5) identity within the firm: the name is trimmed and compared without
    /// regard to case, so "Tea" and " tea " give the same identity for one firm and different
    /// identities for two firms.
    /// </summary>
    public static Guid For(Guid cloudFirmId, string name)
    {
        var firm = cloudFirmId.ToByteArray(bigEndian: true);
        var text = Encoding.UTF8.GetBytes(name.Trim().ToUpperInvariant());
        var input = new byte[firm.Length + text.Length];
        firm.CopyTo(input, 0);
        text.CopyTo(input, firm.Length);
        var hash = SHA1.HashData(input);
        var bytes = hash.AsSpan(0, 16).ToArray();
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x50);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new Guid(bytes, bigEndian: true);
    }
}
