/*
 * A standalone shop's plan for moving its books over from another program. Start fixes the date
 * the imported balances stand at: it must lie inside the open financial year, not in the future,
 * and after any date the books are locked to; it can be moved only while nothing has been saved
 * under it. CheckStartStillOpen tells whether that date still accepts imports today, and
 * MarkSaved stamps the checklist step an import saved, inside the importing transaction.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// One plan row per company is looked up by CompanyId. StartAsync checks the financial-year bounds
/// itself and then runs the same StartOpen rules that both CheckStartStillOpen variants reach
/// through Check. The two check variants run the same untracked queries, one synchronously and one
/// asynchronously. Because they re-read the company and year each time, a year or books lock set
/// after the plan started is caught. MarkSaved expects the plan row to exist already.
/// </summary>
public static class ImportMigrationPlanService
{
    public static async Task<Result<ImportMigrationPlan>> StartAsync(BillingDbContext db, Company company, FinancialYear year,
        DateOnly startDate, DateTime today, DateTime utcNow, CancellationToken ct = default)
    {
        // Midnight of the chosen day, so the comparisons with the year bounds, today and the lock
        // date are by calendar day.
        var start = startDate.ToDateTime(TimeOnly.MinValue);
        if (start < year.StartDate.Date || start > year.EndDate.Date)
            return Result<ImportMigrationPlan>.Fail("Choose a start date inside the open financial year.");
        var open = StartOpen(company, year, start, today);
        if (!open.Success) return Result<ImportMigrationPlan>.Fail(open.Error!);

        var plan = await db.ImportMigrationPlans.SingleOrDefaultAsync(x => x.CompanyId == company.Id, ct);
        if (plan is null)
        {
            plan = new ImportMigrationPlan { CompanyId = company.Id, StartDate = start, StartedAtUtc = utcNow };
            db.ImportMigrationPlans.Add(plan);
        }
        else if (plan.StartDate.Date != start)
        {
            // A date equal to the stored one skips this branch, so the existing plan is returned
            // unchanged even after totals are checked.
            if (plan.TotalsCheckedAtUtc is not null)
                return Result<ImportMigrationPlan>.Fail("This migration has already been checked. No more files can be added.");
            if (AnySaved(plan))
                return Result<ImportMigrationPlan>.Fail("The start date cannot change once a file has been saved under it.");
            plan.StartDate = start;
            // Moving the date also restarts StartedAtUtc.
            plan.StartedAtUtc = utcNow;
        }
        // One save covers both the new row and the moved date.
        await db.SaveChangesAsync(ct);
        return Result<ImportMigrationPlan>.Ok(plan);
    }

    public static Result CheckStartStillOpen(BillingDbContext db, ImportMigrationPlan plan, DateTime today)
    {
        var company = db.Companies.AsNoTracking().SingleOrDefault(x => x.Id == plan.CompanyId);
        // Picks the first year of the company whose bounds hold the plan's start date; with none,
        // Check fails.
        var year = db.FinancialYears.AsNoTracking()
            .FirstOrDefault(x => x.CompanyId == plan.CompanyId && x.StartDate <= plan.StartDate && x.EndDate >= plan.StartDate.Date);
        return Check(company, year, plan.StartDate.Date, today);
    }

    public static async Task<Result> CheckStartStillOpenAsync(BillingDbContext db, ImportMigrationPlan plan, DateTime today,
        CancellationToken ct = default)
    {
        var company = await db.Companies.AsNoTracking().SingleOrDefaultAsync(x => x.Id == plan.CompanyId, ct);
        var year = await db.FinancialYears.AsNoTracking()
            .FirstOrDefaultAsync(x => x.CompanyId == plan.CompanyId && x.StartDate <= plan.StartDate && x.EndDate >= plan.StartDate.Date, ct);
        return Check(company, year, plan.StartDate.Date, today);
    }

    /// <summary>Stamps the checklist step of <paramref name="entity"/> and saves it in the caller's transaction.</summary>
    public static void MarkSaved(BillingDbContext db, int companyId, string entity, DateTime utcNow)
    {
        // Single throws when the company has no plan, so StartAsync must have run first; the
        // exception reaches the caller's transaction.
        var plan = db.ImportMigrationPlans.Single(x => x.CompanyId == companyId);
        switch (entity)
        {
            case "items": plan.ItemsSavedAtUtc = utcNow; break;
            case "parties": plan.PartiesSavedAtUtc = utcNow; break;
            case "stock": plan.StockSavedAtUtc = utcNow; break;
            case "outstanding": plan.OutstandingSavedAtUtc = utcNow; break;
            case "ledgers": plan.LedgersSavedAtUtc = utcNow; break;
            default: throw new ArgumentException("Unknown import kind: " + entity, nameof(entity));
        }
        // Only saves; committing is left to the caller's transaction.
        db.SaveChanges();
    }

    private static Result Check(Company? company, FinancialYear? year, DateTime start, DateTime today) =>
        company is null || year is null
            ? Result.Fail("The migration start date is no longer inside an open financial year.")
            : StartOpen(company, year, start, today);

    private static Result StartOpen(Company company, FinancialYear year, DateTime start, DateTime today)
    {
        // Today itself is allowed, since only the date part of today is compared.
        if (start > today.Date) return Result.Fail("The start date cannot be in the future.");
        if (year.IsLocked) return Result.Fail("The financial year of the start date is locked.");
        // Inclusive: with books locked up to 31-03, a start of 31-03 is refused and 01-04 passes.
        if (company.BooksLockedUpto is { } locked && start <= locked.Date)
            return Result.Fail("The books are locked up to " + locked.ToString("dd-MM-yyyy") + ". Choose a later start date.");
        return Result.Ok();
    }

    /// <summary>
    /// TotalsCheckedAtUtc is not counted here; StartAsync tests it separately before this.
    /// </summary>
    private static bool AnySaved(ImportMigrationPlan plan) =>
        plan.ItemsSavedAtUtc is not null || plan.StockSavedAtUtc is not null || plan.PartiesSavedAtUtc is not null
        || plan.OutstandingSavedAtUtc is not null || plan.LedgersSavedAtUtc is not null;
}
