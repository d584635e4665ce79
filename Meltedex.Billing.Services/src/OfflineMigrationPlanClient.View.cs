/*
 * Turns a stored migration plan into the checklist view the screens show: the start date and
 * which steps have been saved. No plan yet shows as no date and nothing saved.
 */
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed partial class OfflineMigrationPlanClient
{
    private static CloudImportMigrationPlan ToView(ImportMigrationPlan? plan) => plan is null
        ? new CloudImportMigrationPlan(null, false, false, false, false, false, false)
        : new CloudImportMigrationPlan(DateOnly.FromDateTime(plan.StartDate), plan.ItemsSavedAtUtc is not null,
            plan.StockSavedAtUtc is not null, plan.PartiesSavedAtUtc is not null, plan.OutstandingSavedAtUtc is not null,
            plan.LedgersSavedAtUtc is not null, plan.TotalsCheckedAtUtc is not null);
}
