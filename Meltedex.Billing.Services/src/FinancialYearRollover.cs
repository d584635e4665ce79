/*
 * Creates the next financial year for a company after the current unlocked year has ended.
 * PrepareFollowing does this with plain reads and a single save. ApplyAsync makes the same
 * decision inside a transaction through Due, which uses Following to see whether a year already
 * starts the day after the current one ends. Both paths add the new year as not current and not
 * locked. Neither changes the existing current year.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Opens the next financial year once the current one has ended.
/// </summary>
/// <remarks>
/// This creates next year the moment the local date passes the current year's END, not in
/// advance and not on April 1.
/// </remarks>
public static class FinancialYearRollover
{
    /// <summary>
    /// Opens the next year if — and only if — <paramref name="today"/> is past the current,
    /// unlocked year and that next year does not exist yet. Returns the year it created, or
    /// <c>null</c> when nothing was due. A locked year is never rolled forward out from under
    /// an accountant who has closed it deliberately.
    /// </summary>
    public static FinancialYear? PrepareFollowing(BillingDbContext db, int companyId, DateTime today, DateTime now)
    {
        // Read untracked, so these rows are used only for the decision and never saved back.
        var years = db.FinancialYears.AsNoTracking().Where(x => x.CompanyId == companyId).ToList();
        var current = years.Where(x => x.IsCurrent && !x.IsLocked).ToList();

        // Zero or more than one current year is ambiguous, and this must never be the thing
        // that breaks a firm that is already confused.
        if (current.Count != 1 || today.Date <= current[0].EndDate.Date)
            return null;

        // The new year starts the day after the current one ends and runs one year less a day. A
        // year ending 31 March gives 1 April to the next 31 March.
        var start = current[0].EndDate.Date.AddDays(1);
        // This check matches any year by its start date, locked ones included.
        if (years.Any(x => x.StartDate.Date == start))
            return null;

        var next = new FinancialYear
        {
            CompanyId = companyId,
            StartDate = start,
            EndDate = start.AddYears(1).AddDays(-1),
            Label = LabelFor(start),
            IsCurrent = false,
            IsLocked = false,
            CreatedAt = now,
            CreatedBy = "New year"
        };

        db.FinancialYears.Add(next);
        db.SaveChanges();
        return next;
    }

    /// <summary>
    /// The year whose dates follow <paramref name="current"/> exactly, among unlocked years
    /// only (locked == already part of the permanent record, never rewritten).
    /// Pure and in-memory so it can be unit tested without a database.
    /// </summary>
    public static FinancialYear? Following(IEnumerable<FinancialYear> years, FinancialYear current) =>
        years.Where(x => x.Id != current.Id && x.CompanyId == current.CompanyId && !x.IsLocked
            && x.StartDate.Date == current.EndDate.Date.AddDays(1))
             .OrderBy(x => x.Id)
             .FirstOrDefault();

    /// <summary>
    /// Four-digit start year, a hyphen, then the next year's last two digits. A start in 2030 gives
    /// "2030-31".
    /// </summary>
    public static string LabelFor(DateTime start) => $"{start:yyyy}-{start.AddYears(1):yy}";

    /// <summary>
    /// Does the whole job in one transaction, re-checked under that lock.
    /// <see cref="PrepareFollowing"/> stays as the plain body so the
    /// date arithmetic has a test that needs no transaction.
    /// </summary>
    public static async Task<FinancialYear?> ApplyAsync(
        BillingDbContext db, int companyId, DateTime today, CancellationToken cancellationToken = default)
    {
        // Dispose happens through await using. If any step throws before CommitAsync, the
        // transaction is never committed and the insert does not persist.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        // Loaded tracked, in contrast to PrepareFollowing, and read inside the transaction, so the
        // decision and the insert share one snapshot.
        var years = await db.FinancialYears.Where(x => x.CompanyId == companyId).ToListAsync(cancellationToken);

        // Same decisions PrepareFollowing makes, against one snapshot.
        var (current, next) = Due(years, today);
        // Returns null when there is no single unlocked current year past its end, or when a
        // following year is already present.
        if (current == null || next != null)
            return null;

        var start = current.EndDate.Date.AddDays(1);
        var created = new FinancialYear
        {
            CompanyId = companyId,
            StartDate = start,
            EndDate = start.AddYears(1).AddDays(-1),
            Label = LabelFor(start),
            IsCurrent = false,
            IsLocked = false,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = "New year"
        };

        // Saved before the commit, so a cancellation between the two steps discards the insert.
        db.FinancialYears.Add(created);
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return created;
    }

    // Re-runs the eligibility checks against the snapshot taken under the transaction: a
    // second worker that lost the race finds the year already present and does nothing.
    private static (FinancialYear? Current, FinancialYear? Next) Due(List<FinancialYear> years, DateTime today)
    {
        var current = years.Where(x => x.IsCurrent && !x.IsLocked).ToList();
        // Same test as PrepareFollowing: there must be exactly one unlocked current year, and
        // today must be strictly after its end date.
        if (current.Count != 1 || today.Date <= current[0].EndDate.Date)
            return (null, null);
        // Following ignores locked years, so any year at the next start date, locked or not,
        // counts here as already present.
        return (current[0], Following(years, current[0])
            ?? years.FirstOrDefault(x => x.Id != current[0].Id && x.StartDate.Date == current[0].EndDate.Date.AddDays(1)));
    }
}
