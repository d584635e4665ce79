/*
 * Finds extracted lines that may be a row printed again at the top of the next page, and tracks
 * the operator's keep-or-drop choice in each line's Included flag. A suspect sits exactly one page
 * after its predecessor and matches its content key, unless both carry differing serials.
 * PendingDecisions lists the suspects still undecided, while Selected removes only lines
 * explicitly set to false.
 */
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services.LocalAi;

/// <summary>
/// Page-break re-read guard (owner rule, no flag): a next page can print its column header AGAIN
/// and repeat the last line, so an unselected bill must not silently double it at posting; a real
/// row may legitimately look identical (C-SEED/F-CHOCO style). Each suspect needs one explicit
/// keep/drop, stored as <c>ExtractedPurchaseLine.Included</c> and carried by the post time. A row
/// with a Serial is proof it is a DIFFERENT printed line, which by definition is not a break.
/// </summary>
public static class PurchaseBillRowSelection
{
    public static IReadOnlyList<int> SuspectedPageBreakRepeats(IReadOnlyList<ExtractedPurchaseLine> lines)
    {
        var result = new List<int>();
        // Each line is compared only with the line directly before it. For example, two identical
        // lines on pages 1 and 2 return index 1.
        for (var i = 1; i < lines.Count; i++)
        {
            var page = PageOf(lines[i]);
            var previousPage = PageOf(lines[i - 1]);
            if (page is not null && previousPage is not null
                && page == previousPage + 1 && SameRow(lines[i], lines[i - 1]))
            {
                result.Add(i);
            }
        }
        return result;
    }

    /// <summary>True unless this exact line was explicitly switched off; null (never asked) counts as selected.</summary>
    public static bool IsSelected(ExtractedPurchaseLine line) => line.Included is not false;

    public static IReadOnlyList<ExtractedPurchaseLine> Selected(IReadOnlyList<ExtractedPurchaseLine> lines)
        => [.. lines.Where(IsSelected)];

    /// <summary>Suspects nobody has looked at yet — create/repost stays blocked until this is empty.</summary>
    public static IReadOnlyList<int> PendingDecisions(IReadOnlyList<ExtractedPurchaseLine> lines)
        => [.. SuspectedPageBreakRepeats(lines).Where(i => lines[i].Included is null)];

    /// <summary>
    /// The page comes from the first evidence entry, and a line with no evidence gets null and is
    /// never a suspect.
    /// </summary>
    internal static int? PageOf(ExtractedPurchaseLine line) => line.Evidence.Count > 0 ? line.Evidence[0].Page : null;

    /// <summary>
    /// Fields are joined with "|", and null fields become empty. Only the description is
    /// lower-cased and the rest are just trimmed, so "10" and "10.00" count as different.
    /// </summary>
    internal static string ContentKey(ExtractedPurchaseLine l) => string.Join("|",
        l.Description?.Trim().ToLowerInvariant(), l.Quantity?.Trim(), l.Rate?.Trim(), l.TaxableValue?.Trim(),
        l.LineTotal?.Trim(), l.BatchNumber?.Trim(), l.DiscountPercent?.Trim());

    private static bool SameRow(ExtractedPurchaseLine a, ExtractedPurchaseLine b)
    {
        // A printed Sr/Sl/No that DIFFERS is proof of two distinct printed lines — the exact case
        // that made two consecutive real rows (C-SEED/F-CHOCO, 5.5.52, case 10) unsavable.
        var serialA = a.Serial?.Trim();
        var serialB = b.Serial?.Trim();
        // When either serial is missing, the decision falls back to the content key comparison.
        if (!string.IsNullOrEmpty(serialA) && !string.IsNullOrEmpty(serialB) && serialA != serialB)
        {
            return false;
        }
        return ContentKey(a) == ContentKey(b);
    }
}
