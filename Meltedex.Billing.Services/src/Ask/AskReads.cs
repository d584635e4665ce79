/*
 * Streams a query one entity at a time and charges each row to the scan's shared budget, so a
 * supporting lookup costs exactly as many units as rows it yields.
 */
using Microsoft.EntityFrameworkCore;

namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// The server-side reads behind the ask datasets.
///
/// <para>
/// <b>Enumeration.</b> <c>AsAsyncEnumerable</c>, never <c>ToListAsync</c>, so a scan materializes one
/// row at a time rather than the entity's whole history.
/// </para>
/// </summary>
static class AskReads
{
    /// <summary>
    /// Streams rows for a supporting lookup: each row spends one scan-budget unit.
    /// </summary>
    public static async IAsyncEnumerable<T> Supporting<T>(IQueryable<T> query, AskScan scan,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        await foreach (T row in query.AsAsyncEnumerable().WithCancellation(ct))
        {
            // Spending comes before the yield, so a row is charged even if the caller stops right
            // after receiving it.
            scan.Budget.Spend();
            yield return row;
        }
    }
}
