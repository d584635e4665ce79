/*
 * Lets an active system administrator of a shop with no cloud link read its migration plan, start
 * it from a date, and read or check the imported totals. Every public method first calls
 * Available, which checks the session and then queries for a cloud link, and each call opens its
 * own short-lived context from the factory. Calls that change data also need write permission. The
 * real work is passed to ImportMigrationPlanService and ImportMigrationTotalsService, and the
 * outcome comes back as a Result rather than an exception.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed partial class OfflineMigrationPlanClient(
    IDbContextFactory<BillingDbContext> factory,
    IExecutionContext session,
    IBusinessClock clock,
    IBillingWriteAuthorization writes) : IMigrationChecklistClient
{
    /// <summary>
    /// Returns false without touching the database when no company or year is open or the user is
    /// not an active Admin; otherwise true only when no CloudFirmLinks row points at the current
    /// company.
    /// </summary>
    public bool Available()
    {
        if (session.CurrentCompany == null || session.CurrentFinancialYear == null || !IsAdministrator()) return false;
        using var db = factory.CreateDbContext();
        return !db.CloudFirmLinks.AsNoTracking()
            .Any(x => x.LinkedCompanyId == session.CurrentCompany!.Id);
    }

    public async Task<Result<CloudImportMigrationPlan>> MigrationPlanAsync(CancellationToken ct = default)
    {
        if (!Available()) return Result<CloudImportMigrationPlan>.Fail("Open a standalone shop as administrator.");
        await using var db = await factory.CreateDbContextAsync(ct);
        // SingleOrDefault allows at most one plan per company; with no plan, null is passed to
        // ToView instead of failing.
        var plan = await db.ImportMigrationPlans.AsNoTracking().SingleOrDefaultAsync(x =>
            x.CompanyId == session.CurrentCompany!.Id, ct);
        return Result<CloudImportMigrationPlan>.Ok(ToView(plan));
    }

    public async Task<Result<CloudImportMigrationPlan>> StartMigrationAsync(DateOnly startDate,
        CancellationToken ct = default)
    {
        if (!Available()) return Result<CloudImportMigrationPlan>.Fail("Open a standalone shop as administrator.");
        if (!writes.CanWrite) return Result<CloudImportMigrationPlan>.Fail(writes.DenialMessage);
        await using var db = await factory.CreateDbContextAsync(ct);
        // Company and year are reloaded in this context rather than taken from the session, and
        // the year must belong to that company; either missing gives the same reopen message.
        var company = await db.Companies.SingleOrDefaultAsync(x => x.Id == session.CurrentCompany!.Id, ct);
        if (company is null) return Result<CloudImportMigrationPlan>.Fail("Reopen this shop and its financial year.");
        var year = await db.FinancialYears.SingleOrDefaultAsync(x => x.Id == session.CurrentFinancialYear!.Id && x.CompanyId == company.Id, ct);
        if (year is null) return Result<CloudImportMigrationPlan>.Fail("Reopen this shop and its financial year.");
        // The business date and UTC time come from the clock, so the service does not read the
        // system time itself.
        var result = await ImportMigrationPlanService.StartAsync(db, company, year, startDate, clock.Today, clock.UtcNow, ct);
        return result.Success ? Result<CloudImportMigrationPlan>.Ok(ToView(result.Value)) : Result<CloudImportMigrationPlan>.Fail(result.Error);
    }

    public async Task<Result<CloudImportTotalsView>> TotalsAsync(ImportMigrationTotalsService.Expected? expected = null, CancellationToken ct = default)
    {
        if (!Available()) return Result<CloudImportTotalsView>.Fail("Open a standalone shop as administrator.");
        // Only a check against expected figures needs write permission; a plain read does not.
        if (expected is not null && !writes.CanWrite) return Result<CloudImportTotalsView>.Fail(writes.DenialMessage);
        await using var db = await factory.CreateDbContextAsync(ct);
        var plan = await db.ImportMigrationPlans.AsNoTracking().SingleOrDefaultAsync(x => x.CompanyId == session.CurrentCompany!.Id, ct);
        if (plan is null) return Result<CloudImportTotalsView>.Fail("Choose the migration start date first.");
        if (expected is null)
        {
            // Read path: live totals together with the last saved review, or null when
            // TotalsReviewJson is empty.
            var totals = await ImportMigrationTotalsService.ReadAsync(db, plan.CompanyId, ct);
            var saved = plan.TotalsReviewJson is null ? null : System.Text.Json.JsonSerializer.Deserialize<ImportMigrationTotalsService.Review>(plan.TotalsReviewJson);
            return Result<CloudImportTotalsView>.Ok(new CloudImportTotalsView(totals, saved));
        }
        // The start must still be open as of today before any checking; this runs before the
        // transaction begins.
        var currentStart = await ImportMigrationPlanService.CheckStartStillOpenAsync(db, plan, clock.Today, ct);
        if (!currentStart.Success) return Result<CloudImportTotalsView>.Fail(currentStart.Error);
        // Serializable isolation keeps the data CheckAsync reads from changing under it until
        // commit. An ArgumentException leaves the transaction uncommitted and becomes a failed
        // Result; other exceptions propagate.
        await using var transaction = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            var review = await ImportMigrationTotalsService.CheckAsync(db, plan.CompanyId, expected, clock.UtcNow, ct);
            await transaction.CommitAsync(ct);
            return Result<CloudImportTotalsView>.Ok(new CloudImportTotalsView(review.Actual, review));
        }
        catch (ArgumentException ex) { return Result<CloudImportTotalsView>.Fail(ex.Message); }
    }

    /// <summary>
    /// The role must be a system role named exactly "Admin", and the user must be active.
    /// </summary>
    private bool IsAdministrator() => session.CurrentUser is { IsActive: true } user &&
        user.Role is { IsSystem: true, Name: "Admin" };
}
