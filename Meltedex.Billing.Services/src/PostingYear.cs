/*
 * Resolves the financial year a dated entry posts into. A date on or after the open year's start,
 * or a session with no open year, goes straight to the open year without querying the database. An
 * earlier date loads the company's years and looks for the unlocked year that ends the day before
 * the open year starts. The date is routed into that year only if it falls on or after its start
 * and the user holds the create permission. Older dates fall back to the open year so its own
 * checks reject them.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Decides WHICH financial year a posted day lands in. Normally that's the open one
/// (<see cref="IExecutionContext.CurrentFinancialYear"/>); but one step back — the last
/// year, while it's still OPEN for late entries — a user with the Entries-in-last-year
/// permission may post into that year. The books then change cleanly across the year
/// end: last year gets its late bills, and the new year simply starts at its opening
/// balance. The check is on FY DATES and only an unlocked previous year qualifies, so
/// closing a year ends this route into it.
/// </summary>
public static class PostingYear
{
    /// <summary>The capability that lets a user post a LATE BILL into the previous
    /// year while it's still open.</summary>
    public const string Permission = "PreviousYear";

    /// <summary>Outcome of the year decision: the year to post into, or a refusal message.</summary>
    public sealed record Choice(FinancialYear? Year, string? Refusal);

    /// <summary>
    /// Factory-driven variant (one DB query — only when <paramref name="date"/> is
    /// before the open year's start).
    /// </summary>
    public static Choice For(IDbContextFactory<BillingDbContext> factory, IExecutionContext session, DateTime date)
    {
        // This repeats the test in the other overload so the common case never creates a context.
        FinancialYear? open = session.CurrentFinancialYear;
        if (open == null || date.Date >= open.StartDate.Date)
            return new Choice(open, null); // normal path: no DB hit at all
        using BillingDbContext db = factory.CreateDbContext();
        return For(db, session, date);
    }

    public static Choice For(BillingDbContext db, IExecutionContext session, DateTime date)
    {
        FinancialYear? open = session.CurrentFinancialYear;
        // Example: with no open year, Choice carries a null Year and no refusal, so callers must
        // handle both a null year and a refusal message.
        if (open == null || date.Date >= open.StartDate.Date)
            return new Choice(open, null);

        // The previous year is the one that ENDS the day before our start —
        // date proximity only, not "the year before in the list".
        List<FinancialYear> years = db.FinancialYears.AsNoTracking()
            .Where(x => x.CompanyId == open.CompanyId).ToList();
        // Since the previous year ends exactly the day before the open start, any date that passes
        // the start check below lies inside it without an end-date test.
        var previous = OpenPrevious(years, open);

        // BEFORE that (or no open previous year): land it in the open year and
        // let the open year's own checks speak.
        if (previous == null || date.Date < previous.StartDate.Date)
            return new Choice(open, null);
        // A refusal returns a null Year, so no year is offered for posting rather than silently
        // falling back to the open year.
        if (!session.Can(Permission, PermissionAction.Create))
            return new Choice(null,
                $"{previous.Label} is still open for late entries, but your login is not allowed to post into it. " +
                $"Ask the owner to allow \"Entries in last year\" in Users, or date it in {open.Label}.");
        return new Choice(previous, null);
    }

    /// <summary>
    /// "The year immediately before" — an unlocked year of the same company that
    /// ENDS THE DAY BEFORE THIS YEAR'S START ("previous" is about when the year is,
    /// never about being before a fixed month). A non-adjacent year doesn't qualify.
    /// </summary>
    public static FinancialYear? OpenPrevious(IEnumerable<FinancialYear> years,
        FinancialYear open) => years
        .Where(x => x.Id != open.Id && x.CompanyId == open.CompanyId && !x.IsLocked &&
                    x.EndDate.Date == open.StartDate.Date.AddDays(-1))
        .OrderBy(x => x.Id).FirstOrDefault();
}
