/*
 * Holds one import's reconciliation rows and derives four status totals from them, recounting Rows
 * on every property read.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public sealed record Gstr2bReconciliationReport(
    int ImportId,
    string ReturnPeriod,
    DateTime ImportedAt,
    string? SourceFileName,
    int UnsupportedDocumentCount,
    IReadOnlyList<Gstr2bReconciliationRow> Rows)
{
    /// <summary>
    /// Confirmed rows are counted here together with exact ones, not in a separate total.
    /// </summary>
    public int Exact => Rows.Count(x => x.Status is Gstr2bMatchStatus.Exact or Gstr2bMatchStatus.Confirmed);
    /// <summary>
    /// One-difference matches share one total with ambiguous rows.
    /// </summary>
    public int NeedsReview => Rows.Count(x => x.Status is Gstr2bMatchStatus.Ambiguous or Gstr2bMatchStatus.DirectoryMatch);
    public int PortalOnly => Rows.Count(x => x.Status == Gstr2bMatchStatus.NoBookMatch);
    public int BooksOnly => Rows.Count(x => x.Status == Gstr2bMatchStatus.BooksOnly);
}
