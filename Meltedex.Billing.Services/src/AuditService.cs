/*
 * Writes audit entries for user and device actions and reads them back. Each entry's username
 * comes from the injected actor first, falling back to the signed-in session user.
 * DesktopCloudStaffAuditActor supplies that actor by reading the paired link and cloud session,
 * caching the answer for a few seconds under a lock. Log opens its own context and swallows
 * failures, while Add only queues an entry on a context the caller saves. Search and CountSearch
 * share one filter through Query, and every query treats its To date as covering that whole day.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Who the device is currently acting as through a paired cloud: the staff
/// username, or <c>null</c> when there is none.
/// </summary>
public interface IAuditActor
{
    string CloudStaffUsername { get; }
}

/// <summary>An actor that never names a cloud staff member.</summary>
public sealed class NoAuditActor : IAuditActor
{
    public string CloudStaffUsername => null;
}

/// <summary>
/// The desktop's side of <see cref="IAuditActor"/>. Reads the paired cloud
/// session and reports the staff username on it.
/// <para>The session is looked up when asked for, never held for long.</para>
/// </summary>
public sealed class DesktopCloudStaffAuditActor : IAuditActor
{
    private readonly CloudFirmLinkService _links;
    private readonly CloudSessionManager _sessions;
    private readonly IDeviceIdentityProvider _identity;
    /// <summary>
    /// Serialises the cache check and refresh, so concurrent readers see a matching time and name
    /// pair and only one of them runs the lookup.
    /// </summary>
    private readonly object _gate = new();

    // A short reuse spares every write the session lookup.
    private static readonly TimeSpan Keep = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Starts at the default time, so the first read always misses and runs a lookup; a null answer
    /// is cached like any name.
    /// </summary>
    private (DateTime At, string Username) _cached;

    public DesktopCloudStaffAuditActor(
        CloudFirmLinkService links, CloudSessionManager sessions,
        IDeviceIdentityProvider identity)
    {
        _links = links;
        _sessions = sessions;
        _identity = identity;
    }

    public string CloudStaffUsername
    {
        get
        {
            lock (_gate)
            {
                // A lookup at t = 0 s is served, null included, to every read before t = 5 s.
                if (DateTime.UtcNow - _cached.At < Keep) return _cached.Username;
                // Read runs inside the lock, so a slow lookup holds other readers until it
                // returns.
                _cached = (DateTime.UtcNow, Read());
                return _cached.Username;
            }
        }
    }

    private string Read()
    {
        try
        {
            var link = _links.Current();
            // With no paired link the device acts as no cloud staff member.
            if (link == null) return null;

            // The identity is the link's own; only a staff identifier names
            // a staff member.
            var identity = _sessions.AccountIdentifier(link.CloudOrigin, link.CloudFirmId,
                _identity.GetOrCreate().DeviceId);
            // The name is whatever follows the six-character "staff:" prefix, so staff:clerk1
            // gives clerk1.
            return DesktopCloudStaffService.IsStaffIdentifier(identity)
                ? identity["staff:".Length..]
                : null;
        }
        catch (Exception)
        {
            // Any failure in the lookup yields null, and Add then falls back to the session user.
            return null;
        }
    }
}

/// <summary>
/// Blank or whitespace-only text fields impose no condition; Text matches as a substring, the other
/// four match exactly.
/// </summary>
public sealed record AuditSearchFilter(
    DateTime From, DateTime To,
    string Text = null, string Username = null, string Machine = null,
    string Action = null, string Entity = null);

/// <summary>
/// The distinct values stored within a date range, each list sorted, for offering as filter
/// choices.
/// </summary>
public sealed record AuditFilterOptions(
    IReadOnlyList<string> Users, IReadOnlyList<string> Machines,
    IReadOnlyList<string> Actions, IReadOnlyList<string> Entities);

/// <summary>
/// Records who did what.
/// <para>The actor's identity is resolved on every write, not once at
/// construction.</para>
/// </summary>
public class AuditService
{
    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly IExecutionContext _session;
    private readonly IAuditActor _actor;

    public AuditService(IDbContextFactory<BillingDbContext> factory,
                        IExecutionContext session,
                        IAuditActor actor = null)
    {
        _factory = factory;
        _session = session;
        // Without an actor, usernames always come from the session user.
        _actor = actor ?? new NoAuditActor();
    }

    /// <summary>Logging that never fails the caller.</summary>
    public void Log(string action, string entity, string reference = null, string detail = null)
        => Log(action, entity, reference, detail, null);

    /// <summary>A sign-in has no session to write through yet; its username is passed.</summary>
    public void LogSignIn(string username, string detail = null)
        => Log("Login", "User", username, detail, username);

    /// <summary>
    /// A sign-in's username fills Username only when Add left it null, so a cloud staff name or a
    /// session user still takes precedence.
    /// </summary>
    private void Log(string action, string entity, string reference, string detail, string signingInAs)
    {
        try
        {
            using var db = _factory.CreateDbContext();
            Add(db, action, entity, reference, detail);
            // Local.Last() is the entry Add just queued, since the context is new and tracks
            // nothing else.
            if (signingInAs != null)
                db.AuditLogs.Local.Last().Username ??= signingInAs;
            db.SaveChanges();
        }
        catch
        {
            // Auditing must never break a user operation.
        }
    }

    /// <summary>
    /// Queue an audit entry on a context the caller already owns, so that it is
    /// written — or rolled back — together with that operation. Saving the
    /// context is the caller's business.
    /// </summary>
    public void Add(BillingDbContext db, string action, string entity,
                    string reference = null, string detail = null)
    {
        // At is local time, so the From and To given to searches are compared against local clock
        // values; Machine records the computer that wrote the entry.
        db.AuditLogs.Add(new AuditLog
        {
            At = DateTime.Now,
            Username = _actor.CloudStaffUsername ?? _session.CurrentUser?.Username,
            Action = action,
            Entity = entity,
            Reference = reference,
            Detail = detail,
            Machine = Environment.MachineName,
            CreatedAt = DateTime.Now,
        });
    }

    /// <summary>
    /// The upper bound is To plus one day, exclusive: From and To set to the same midnight cover
    /// everything up to the next midnight.
    /// </summary>
    private static IQueryable<AuditLog> Query(BillingDbContext db, AuditSearchFilter filter)
    {
        var text = (filter.Text ?? "").Trim();
        var username = (filter.Username ?? "").Trim();
        var machine = (filter.Machine ?? "").Trim();
        var action = (filter.Action ?? "").Trim();
        var entity = (filter.Entity ?? "").Trim();
        IQueryable<AuditLog> q = db.AuditLogs
            .Where(a => a.At >= filter.From && a.At < filter.To.AddDays(1));
        // Free text matches without regard to case in any column; nullable columns are guarded so
        // a null value never matches.
        if (text.Length > 0)
            q = q.Where(a =>
                a.Action.ToLower().Contains(text.ToLower()) ||
                a.Entity.ToLower().Contains(text.ToLower()) ||
                (a.Reference != null && a.Reference.ToLower().Contains(text.ToLower())) ||
                (a.Username != null && a.Username.ToLower().Contains(text.ToLower())) ||
                (a.Detail != null && a.Detail.ToLower().Contains(text.ToLower())) ||
                (a.Machine != null && a.Machine.ToLower().Contains(text.ToLower())));
        // Only the filter value is trimmed; the stored value must equal it exactly.
        if (username.Length > 0) q = q.Where(a => a.Username == username);
        if (machine.Length > 0) q = q.Where(a => a.Machine == machine);
        if (action.Length > 0) q = q.Where(a => a.Action == action);
        if (entity.Length > 0) q = q.Where(a => a.Entity == entity);
        return q;
    }

    public List<AuditLog> Search(DateTime from, DateTime to, string text, int take = 2000)
        => Search(new AuditSearchFilter(from, to, text), take);

    public List<AuditLog> Search(AuditSearchFilter filter, int take = 2000)
    {
        using var db = _factory.CreateDbContext();
        // Newest first by Id and capped at take (2000 by default), so CountSearch can report more
        // rows than Search returns.
        return Query(db, filter).OrderByDescending(a => a.Id).Take(take).ToList();
    }

    public int CountSearch(DateTime from, DateTime to, string text)
        => CountSearch(new AuditSearchFilter(from, to, text));

    public int CountSearch(AuditSearchFilter filter)
    {
        using var db = _factory.CreateDbContext();
        return Query(db, filter).Count();
    }

    public AuditFilterOptions FilterOptions(DateTime from, DateTime to)
    {
        using var db = _factory.CreateDbContext();
        // Blank usernames and machines are left out of the choices, while the Action and Entity
        // lists keep every distinct value.
        var q = db.AuditLogs.AsNoTracking().Where(a => a.At >= from && a.At < to.AddDays(1));
        return new AuditFilterOptions(
            q.Where(a => a.Username != null && a.Username != "").Select(a => a.Username)
                .Distinct().OrderBy(x => x).ToList(),
            q.Where(a => a.Machine != null && a.Machine != "").Select(a => a.Machine)
                .Distinct().OrderBy(x => x).ToList(),
            q.Select(a => a.Action).Distinct().OrderBy(x => x).ToList(),
            q.Select(a => a.Entity).Distinct().OrderBy(x => x).ToList());
    }
}
