/*
 * Decides, without a database, whether a search may run and what it covers. Validate normalises
 * the proposed filter, drops criteria too weak to count, and refuses an empty query or a bare
 * amount. It then calls ResolvePeriod to turn the named period into a From/To pair clipped to the
 * open financial year. The returned filter, with From and To filled in, is what the search runs
 * on. StartOfWeek feeds the week periods, and AmountMatches gives the slack an amount is compared
 * with.
 */
namespace Meltedex.Billing.Services;

using Meltedex.Billing.Domain;

/// <summary>
/// The judgement that is owed about a search before a single row is searched.
///
/// <para>
/// Pulled out of <see cref="DocumentLocator"/> so it is testable without a database and without
/// a window. Everything here is decided by fixed rules.
/// </para>
/// </summary>
public static class DocumentFilterRules
{
    /// <summary>Most a lookup may surface. The answer is "which invoice did you mean", not "all of them".</summary>
    public const int MaxTake = 8;

    /// <summary>Shorter is not searched for — it matches half the desk.</summary>
    public const int MinPartyTextLength = 2;

    /// <summary>
    /// Percent allowed either side in AmountMatches: a wanted 1000 accepts 990 to 1010 before the
    /// half-paisa margin.
    /// </summary>
    public const decimal AmountTolerancePercent = 1m;

    /// <summary>
    /// Keys handed back as the Reason when Validate refuses a filter, in which case the filter
    /// comes back null.
    /// </summary>
    public static readonly string EmptyQuery = "DocumentSearch_Empty";
    public static readonly string AmountNeedsCompany = "DocumentSearch_AmountAlone";
    public static readonly string InvalidCustomRange = "DocumentSearch_BadRange";

    /// <summary>
    /// Accept the filter as proposed, or hand back the reason it cannot be.
    ///
    /// <para>
    /// An amount, named on its own, is refused. An amount together with a number, a company or a
    /// period is just a way of telling candidates apart, and is kept.
    /// </para>
    /// </summary>
    public static (DocumentFilter? Filter, string? Reason) Validate(DocumentFilter proposed, FinancialYear year, DateTime today)
    {
        // Blank text becomes null and the rest is trimmed, so later checks only test for null. A
        // zero or negative amount is dropped. A Take of zero or less becomes MaxTake and any other
        // Take is held to 1..MaxTake, so 0 gives 8, 3 stays 3 and 50 gives 8.
        var f = proposed with
        {
            DocumentNumber = Clean(proposed.DocumentNumber),
            SupplierBillNumber = Clean(proposed.SupplierBillNumber),
            ChallanNumber = Clean(proposed.ChallanNumber),
            PartyText = Clean(proposed.PartyText),
            Amount = proposed.Amount is > 0 ? proposed.Amount : null,
            Take = Math.Clamp(proposed.Take <= 0 ? MaxTake : proposed.Take, 1, MaxTake),
        };

        // Too short a name is not a criterion, it is noise.
        if (f.PartyText is { Length: < MinPartyTextLength })
            f = f with { PartyText = null };

        if (!f.HasAnyCriterion)
            return (null, EmptyQuery);

        // A period counts as a discriminator, so an amount with "last month" is kept while an
        // amount on its own is refused below.
        var discriminator = f.PartyText is not null || f.DocumentNumber is not null
            || f.SupplierBillNumber is not null || f.ChallanNumber is not null || f.Period != RelativePeriod.None;

        if (f.Amount is > 0 && !discriminator)
            return (null, AmountNeedsCompany);

        // The period is checked last, so an empty query or a bare amount is reported as such even
        // when the custom range is also bad.
        var (from, to, ok) = ResolvePeriod(f, year, today);
        if (!ok)
            return (null, InvalidCustomRange);

        // From and To always come from ResolvePeriod, so with no period both are null even if the
        // caller sent dates.
        return (f with { From = from, To = to }, null);
    }

    /// <summary>
    /// The window the named period stands for, pinned to the year that is open.
    ///
    /// <para>
    /// "Last month" is the calendar month before this one. A window that lies wholly outside the
    /// open year comes back as one that admits nothing, rather than being widened.
    /// </para>
    /// </summary>
    public static (DateTime? From, DateTime? To, bool Resolvable) ResolvePeriod(DocumentFilter filter, FinancialYear year, DateTime today)
    {
        today = today.Date;
        DateTime? from, to;
        switch (filter.Period)
        {
            case RelativePeriod.None:
                from = null;
                to = null;
                break;
            case RelativePeriod.Today:
                from = today;
                to = today;
                break;
            case RelativePeriod.Yesterday:
                from = today.AddDays(-1);
                to = today.AddDays(-1);
                break;
            case RelativePeriod.ThisWeek:
                from = StartOfWeek(today);
                to = today;
                break;
            case RelativePeriod.LastWeek:
                from = StartOfWeek(today).AddDays(-7);
                to = StartOfWeek(today).AddDays(-1);
                break;
            case RelativePeriod.ThisMonth:
                from = new DateTime(today.Year, today.Month, 1);
                to = today;
                break;
            case RelativePeriod.LastMonth:
                var thisMonth = new DateTime(today.Year, today.Month, 1);
                // From is the first of the previous month and To is the day before the first of
                // this one, which is that month's last day whatever its length.
                from = thisMonth.AddMonths(-1);
                to = thisMonth.AddDays(-1);
                break;
            case RelativePeriod.Custom:
                // A custom range needs both ends and From no later than To. Otherwise, or for any
                // period value not listed, it is unresolvable and Validate reports
                // InvalidCustomRange.
                if (filter.From is not { } a || filter.To is not { } b)
                    return (null, null, false);
                if (a.Date > b.Date)
                    return (null, null, false);
                from = a.Date;
                to = b.Date;
                break;
            default:
                return (null, null, false);
        }

        // Clipping only applies when there is an open year and a window; with no period the search
        // stays unbounded in time.
        if (year is not null && from is not null && to is not null)
        {
            from = from < year.StartDate ? year.StartDate : from;
            // A window wholly outside the year leaves From above To after clipping. The year start
            // and the day before it form a range no date can fall in, and it is still marked
            // resolvable, so the search runs and finds nothing.
            to = to > year.EndDate ? year.EndDate : to;

            // Nothing of the window is left inside the open year: hand back one that admits nothing.
            if (from > to)
                return (year.StartDate, year.StartDate.AddDays(-1), true);
        }

        return (from, to, true);
    }

    public static DateTime StartOfWeek(DateTime day)
    {
        // Monday, whatever the machine thinks — the books end the week on Sunday.
        var offset = ((int)day.DayOfWeek + 6) % 7;
        // DayOfWeek counts Sunday as 0, so adding 6 and taking mod 7 gives days since Monday:
        // Sunday 6, Monday 0, Wednesday 2.
        return day.Date.AddDays(-offset);
    }

    /// <summary>
    /// An amount carries a little slack, because a figure as typed is never the figure as billed:
    /// <see cref="AmountTolerancePercent"/> of the wanted amount either side, plus half a paisa.
    /// A wanted amount of zero or less matches everything.
    /// </summary>
    public static bool AmountMatches(decimal candidate, decimal wanted)
    {
        if (wanted <= 0)
            return true;

        if (candidate == wanted)
            return true;

        var band = Math.Abs(wanted) * AmountTolerancePercent / 100m;
        // Wanted 250.00 gives a band of 2.50, so candidates from 247.495 to 252.505 match.
        return Math.Abs(candidate - wanted) <= band + 0.005m;
    }

    /// <summary>
    /// Whitespace-only text becomes null; anything else loses its outer spaces.
    /// </summary>
    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
