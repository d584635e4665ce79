/*
 * What the migration checklist asks of whoever keeps its progress: whether it can be used here,
 * the plan with its start date and step flags, setting the start date, and the totals to check.
 * CloudMasterImportClient keeps it on the linked cloud firm, OfflineMigrationPlanClient on this PC.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public interface IMigrationChecklistClient
{
    bool Available();

    Task<Result<CloudImportMigrationPlan?>> MigrationPlanAsync(CancellationToken ct = default);

    Task<Result<CloudImportMigrationPlan>> StartMigrationAsync(DateOnly startDate, CancellationToken ct = default);

    Task<Result<CloudImportTotalsView>> TotalsAsync(
        ImportMigrationTotalsService.Expected? expected = null, CancellationToken ct = default);
}
