/*
 * Keeps the single row that links this database to one cloud firm, and answers questions about it.
 * Begin writes the row as Pending after checking rights, the address, the open company and the
 * name, and Activate later flips it to Confirmed. Once confirmed, RecordContact and
 * RecordBillAccountChoiceEnabled update it. Reads go through ReadSafely, which turns database
 * failures into null. Every method opens and disposes its own context from the factory, so the
 * methods share no tracked state. CloudFirmMode.IsLive joins that confirmed row with the cutover
 * records to decide whether the database is live.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>What Billing writes about the cloud firm this database is linked to.</summary>
public sealed record CloudFirmBinding(
    Guid CloudFirmId,
    string CloudOrigin,
    string? CloudDisplayName,
    int LinkedCompanyId,
    DateTime LinkedAtUtc,
    string LinkedByUsername,
    CloudFirmLinkState LinkState,
    DateTime? ActivatedAtUtc,
    DateTime? LastContactServerUtc)
{
    /// <summary>
    /// Prints only the firm id, so the origin, the display name and the username never appear in
    /// any text built from this record.
    /// </summary>
    public override string ToString() => $"{nameof(CloudFirmBinding)}({CloudFirmId})";
}

/// <summary>
/// Records the join between this Billing database and the cloud firm it is linked
/// to -- the foundation of the hybrid model. It owns nothing but that one row: it
/// does not set up Cloud Sync, it does not cut back over, it does not move a single
/// invoice. Those are the next steps.
///
/// <para>Linking is a decision about this firm's data, so it takes administration
/// rights -- and unlike every other product setting, the link is written once per
/// database. There is no overwrite path: a database already linked has to be
/// linked to the same firm again through this same service, which turns the call
/// into a comparison.</para>
/// </summary>
public sealed class CloudFirmLinkService
{
    /// <summary>
    /// Each call creates a short-lived context from this factory, so a change is saved or dropped
    /// within the call that made it.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext> _factory;
    /// <summary>
    /// Supplies the signed-in user, the open company and the permission check that Begin and
    /// Activate depend on.
    /// </summary>
    private readonly IExecutionContext _context;
    /// <summary>
    /// Stamps every created, modified, linked and activated time, so those times come from this
    /// clock and not from the server.
    /// </summary>
    private readonly IBusinessClock _clock;

    public CloudFirmLinkService(
        IDbContextFactory<BillingDbContext> factory,
        IExecutionContext context,
        IBusinessClock clock)
    {
        _factory = factory;
        _context = context;
        _clock = clock;
    }

    /// <summary>
    /// The confirmed link, or <c>null</c> when this database stands alone. <b>A
    /// database that has not been migrated, or cannot be read, is reported as
    /// standing alone</b>, because a caller asking "am I linked?" means "may I take
    /// the cloud path?", and the safe answer to either is no.
    /// </summary>
    public CloudFirmBinding? Current()
        => ReadSafely(CloudFirmLinkState.Linked);

    /// <summary>
    /// Records that the linked firm offers Bill Account. It only ever switches the
    /// choice <i>on</i>. A database with no confirmed link is left alone.
    /// </summary>
    public void RecordBillAccountChoiceEnabled()
    {
        using var db = _factory.CreateDbContext();
        var link = db.CloudFirmLinks
            .SingleOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        // Returns without a write both when there is no confirmed link and when the flag is
        // already set, so a repeated call saves nothing.
        if (link is null || link.BillAccountChoiceEnabled)
        {
            return;
        }
        link.BillAccountChoiceEnabled = true;
        db.SaveChanges();
    }

    /// <summary>
    /// The link that has been begun and is waiting to be finished, or <c>null</c>.
    /// There is at most one, because the database holds at most one link.
    /// </summary>
    public CloudFirmBinding? Pending()
        => ReadSafely(CloudFirmLinkState.Pending);

    /// <summary>
    /// The link record, whatever its state, but only if it belongs to the given
    /// cloud firm. A database that cannot be read has nothing for anyone.
    /// </summary>
    internal CloudFirmBinding? ForSetup(Guid cloudFirmId)
    {
        // Reads the row in any state, so a Pending or a Confirmed link is returned, but only when
        // its firm id matches the one asked for.
        var pending = ReadSafely();
        return pending is not null && pending.CloudFirmId == cloudFirmId
            ? pending
            : null;
    }

    private CloudFirmBinding? ReadSafely(CloudFirmLinkState? state = null)
    {
        try
        {
            using var db = _factory.CreateDbContext();
            // SingleOrDefault throws InvalidOperationException when more than one row matches, so
            // that case is reported as null here as well.
            return Read(db, state);
        }
        catch (Exception ex) when (ex is DbException or DbUpdateException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Both parts must hold: a signed-in user with Edit rights on "CloudAccount"; a signed-out
    /// session fails before any permission is asked.
    /// </summary>
    public bool CanLink() => _context.IsLoggedIn && _context.Can("CloudAccount", PermissionAction.Edit);

    /// <summary>
    /// Begin a link to a cloud firm.
    ///
    /// <para>Re-beginning is safe and is how a firm that was interrupted gets
    /// recovered: the same firm again only refreshes its display name, a different
    /// <i>origin</i> for the same firm id is refused by name, and a <i>different</i>
    /// firm id is refused outright because it would orphan the work already in this
    /// database.</para>
    /// </summary>
    public Result<CloudFirmBinding> Begin(Guid cloudFirmId, string cloudOrigin, string? displayName)
    {
        if (!CanLink())
        {
            return Result<CloudFirmBinding>.Fail(
                "Only an administrator signed in on this PC can link this firm to the cloud.");
        }
        if (cloudFirmId == Guid.Empty)
        {
            return Result<CloudFirmBinding>.Fail("A cloud firm id is required.");
        }
        var origin = NormalizeOrigin(cloudOrigin);
        if (origin is null)
        {
            return Result<CloudFirmBinding>.Fail("A valid https cloud address is required.");
        }
        var company = _context.CurrentCompany;
        if (company is null)
        {
            return Result<CloudFirmBinding>.Fail("Open a company before linking it to the cloud.");
        }
        // A null name becomes empty and is refused; "  Acme  " is trimmed to four characters and
        // passes; a 201-character name fails.
        var name = (displayName ?? string.Empty).Trim();
        if (name.Length is 0 or > 200)
        {
            return Result<CloudFirmBinding>.Fail("The cloud firm name is missing or too long.");
        }

        using var db = _factory.CreateDbContext();
        // Reads without a state filter, so a Confirmed row is also found and handled as a re-begin
        // instead of a new insert.
        var existing = db.CloudFirmLinks.SingleOrDefault();
        if (existing is not null)
        {
            if (existing.CloudFirmId != cloudFirmId)
            {
                return Result<CloudFirmBinding>.Fail(
                    "This database is already linked to a different cloud firm. Linking it to another " +
                    "firm would orphan the bills and numbering already issued, so it must be done by " +
                    "support, not from here.");
            }
            // Compares without regard to case, so an origin stored before normalization in a
            // different case still matches.
            if (!string.Equals(existing.CloudOrigin, origin, StringComparison.OrdinalIgnoreCase))
            {
                return Result<CloudFirmBinding>.Fail(
                    "This firm is already linked to a different cloud address.");
            }
            if (existing.LinkedCompanyId != company.Id)
            {
                return Result<CloudFirmBinding>.Fail(
                    "The cloud link belongs to a different company in this database.");
            }
            // Only the name and the audit fields change; the state, LinkedAtUtc and
            // LinkedByUsername are kept, so re-beginning a confirmed link leaves it confirmed.
            existing.CloudDisplayName = name;
            existing.ModifiedAt = _clock.UtcNow;
            existing.ModifiedBy = _context.CurrentUser?.Username;
            db.SaveChanges();
            // Read queries with AsNoTracking after the save, so it returns the stored row, and
            // that row exists because it was just loaded.
            return Result<CloudFirmBinding>.Ok(Read(db)!);
        }

        // A new row always starts as Pending; the link takes the cloud path through Current only
        // after Activate.
        db.CloudFirmLinks.Add(new CloudFirmLink
        {
            SingletonKey = 1,
            CloudFirmId = cloudFirmId,
            CloudOrigin = origin,
            CloudDisplayName = name,
            LinkedCompanyId = company.Id,
            LinkedAtUtc = _clock.UtcNow,
            LinkedByUsername = _context.CurrentUser?.Username ?? string.Empty,
            LinkState = CloudFirmLinkState.Pending,
            CreatedAt = _clock.UtcNow,
            CreatedBy = _context.CurrentUser?.Username,
        });
        try
        {
            db.SaveChanges();
        }
        catch (DbUpdateException)
        {
            // A second, different row -- the singleton key is what makes "one per
            // database" true, and it is what stops two screens racing to link two
            // different firms to the same book.
            return Result<CloudFirmBinding>.Fail(
                "This database was linked to a cloud firm already.");
        }
        // Read has no state filter, so it returns the freshly inserted Pending row.
        return Result<CloudFirmBinding>.Ok(Read(db)!);
    }

    /// <summary>
    /// Confirm the link for the given cloud firm.
    /// </summary>
    public Result<CloudFirmBinding> Activate(Guid cloudFirmId)
    {
        if (!CanLink())
        {
            return Result<CloudFirmBinding>.Fail(
                "Only an administrator signed in on this PC can link this firm to the cloud.");
        }
        using var db = _factory.CreateDbContext();
        // The origin and the company are not checked again here; only the firm id must match the
        // row that Begin wrote.
        var link = db.CloudFirmLinks.SingleOrDefault();
        if (link is null || link.CloudFirmId != cloudFirmId)
        {
            return Result<CloudFirmBinding>.Fail("The pending cloud firm does not match this setup.");
        }
        // Returns Ok without writing, so ActivatedAtUtc keeps the time of the first confirmation.
        if (link.LinkState == CloudFirmLinkState.Linked)
        {
            // Already confirmed -- this is a retry that has nothing left to do.
            return Result<CloudFirmBinding>.Ok(Read(db)!);
        }
        // The state, the activation time and the audit fields are saved in a single SaveChanges
        // call, so they change together.
        link.LinkState = CloudFirmLinkState.Linked;
        link.ActivatedAtUtc = _clock.UtcNow;
        link.ModifiedAt = _clock.UtcNow;
        link.ModifiedBy = _context.CurrentUser?.Username;
        db.SaveChanges();
        return Result<CloudFirmBinding>.Ok(Read(db)!);
    }

    /// <summary>Note a verified cloud contact, <b>never moving backwards</b>.</summary>
    public Result RecordContact(Guid cloudFirmId, DateTime serverUtc)
    {
        using var db = _factory.CreateDbContext();
        // A Pending link is refused just like a missing one; contacts are recorded only for a
        // confirmed link.
        var link = db.CloudFirmLinks.SingleOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        if (link is null || link.CloudFirmId != cloudFirmId)
        {
            return Result.Fail("This database is not linked to that cloud firm.");
        }
        // A default DateTime (0001-01-01) means no time was supplied; the link is checked first,
        // so a wrong firm gets that message instead.
        if (serverUtc == default)
        {
            return Result.Fail("A server time is required.");
        }
        // The null test is needed because comparing with a null value is always false. With 10:00
        // stored, 09:59 and 10:00 are both ignored and 10:01 is saved. Either way the call returns
        // Ok.
        if (link.LastContactServerUtc is null || serverUtc > link.LastContactServerUtc)
        {
            link.LastContactServerUtc = serverUtc;
            link.ModifiedAt = _clock.UtcNow;
            db.SaveChanges();
        }
        return Result.Ok();
    }

    /// <summary>
    /// The canonical form a cloud address is stored and compared in:
    /// <c>https://cloud.example</c>, no path, no trailing slash, lower-cased
    /// (a host is case-insensitive), default port dropped. Anything that is not an
    /// https address is refused.
    /// </summary>
    public static string? NormalizeOrigin(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // The address is trimmed and must be absolute, so a bare host such as "cloud.example" is
        // refused.
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri))
        {
            return null;
        }
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
        {
            return null;
        }
        // GetLeftPart(Authority) is scheme://host[:port] with the case and the
        // default port already normalised by Uri itself.
        return uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant();
    }

    /// <summary>
    /// Shared by the safe readers and by the write paths, which pass their own context; a null
    /// state means whichever single row exists.
    /// </summary>
    private static CloudFirmBinding? Read(BillingDbContext db, CloudFirmLinkState? state = null)
    {
        // The pattern unwraps the nullable state into a plain value for the query; without a
        // state, the single row is read in any state.
        var link = state is { } wanted
            ? db.CloudFirmLinks.AsNoTracking()
                .SingleOrDefault(x => x.LinkState == wanted)
            : db.CloudFirmLinks.AsNoTracking().SingleOrDefault();
        if (link is null)
        {
            return null;
        }
        return new CloudFirmBinding(
            link.CloudFirmId,
            link.CloudOrigin,
            link.CloudDisplayName,
            link.LinkedCompanyId,
            link.LinkedAtUtc,
            link.LinkedByUsername,
            link.LinkState,
            link.ActivatedAtUtc,
            link.LastContactServerUtc);
    }
}

/// <summary>
/// Whether this Billing database has been cut over to the cloud -- the single
/// question every later step of the hybrid model asks before it does anything
/// visible.
///
/// <para>Only a database with a confirmed cloud link and a completed cutover --
/// either the queued cutover command or the cutover ledger row for that firm --
/// is live.</para>
/// </summary>
public static class CloudFirmMode
{
    /// <summary><c>true</c> once this database is on the live, per-firm mode.</summary>
    public static bool IsLive(BillingDbContext db)
    {
        // Unlike the service readers, this method lets database errors reach the caller; only a
        // null context is refused up front.
        ArgumentNullException.ThrowIfNull(db);
        var firmId = db.CloudFirmLinks.AsNoTracking()
            .Where(x => x.LinkState == CloudFirmLinkState.Linked)
            .Select(x => (Guid?)x.CloudFirmId)
            .FirstOrDefault();
        // Without a confirmed link, the database is never live, whatever the cutover tables hold.
        if (firmId is null)
        {
            return false;
        }
        // The completed cutover command counts, and so does the ledger row.
        return db.CloudSyncOutboxMessages.AsNoTracking().Any(x =>
                x.CommandType == "cutover.complete"
                && x.Status == Domain.CloudSyncOutboxStatus.Acknowledged)
            || db.CloudCutovers.AsNoTracking().Any(x =>
                x.State == CloudCutoverState.Active && x.CloudFirmId == firmId);
    }
}
