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
    /// Claimed rows are counted here together with Matched ones, not in a separate total.
    /// </summary>
    public int Exact => Rows.Count(x => x.Status is Gstr2bMatchStatus.Matched or Gstr2bMatchStatus.Claimed);
    /// <summary>
    /// Tax mismatches share one total with review-required rows.
    /// </summary>
    public int NeedsReview => Rows.Count(x => x.Status is Gstr2bMatchStatus.ReviewRequired or Gstr2bMatchStatus.TaxMismatch);
    public int PortalOnly => Rows.Count(x => x.Status == Gstr2bMatchStatus.PresentInGstr2bNotInBooks);
    public int BooksOnly => Rows.Count(x => x.Status == Gstr2bMatchStatus.PresentInBooksNotInGstr2b);
}
