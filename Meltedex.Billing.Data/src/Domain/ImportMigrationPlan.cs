/*
 * A firm's one plan for bringing its books over from another program: the start date and the
 * moment each step of the checklist was saved.
 */
namespace Meltedex.Billing.Domain;

public class ImportMigrationPlan
{
    public int CompanyId { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime StartedAtUtc { get; set; }
    public DateTime? ItemsSavedAtUtc { get; set; }
    public DateTime? StockSavedAtUtc { get; set; }
    public DateTime? PartiesSavedAtUtc { get; set; }
    public DateTime? OutstandingSavedAtUtc { get; set; }
    public DateTime? LedgersSavedAtUtc { get; set; }
    public DateTime? TotalsCheckedAtUtc { get; set; }
    public string? TotalsReviewJson { get; set; }
}
