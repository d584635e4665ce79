/*
 * Checks a goods return for repeated items or bill lines, and works out how much of each bill line
 * can still be returned. Both methods are stateless and work only on the values passed in.
 */
namespace Meltedex.Billing.Services;

/// <summary>
/// The correction rules around return lines — pure value logic.
/// </summary>
public static class ReturnLineRules
{
    /// <summary>
    /// Reason returned when the request names the same bill item twice, or
    /// the same bill line twice — the whole return fails then. Null when the
    /// request is clean.
    /// </summary>
    public static string? DuplicateError(IEnumerable<InvoiceLineInput> lines)
    {
        // Only items entered more than once are checked, so an item on a single return line always
        // passes.
        foreach (var group in lines.GroupBy(l => l.ItemId).Where(g => g.Count() > 1))
        {
            if (group.Any(l => l.OriginalLineId is null))
                return "The same item is entered twice in this return. Combine it into one quantity.\n" +
                       "एक ही माल वापसी में दो बार है। मात्रा को एक ही पंक्ति में जोड़ें।";
            if (group.Select(l => l.OriginalLineId).Distinct().Count() < group.Count())
                return "The same bill line is entered twice in this return. Combine it into one quantity.\n" +
                       "एक ही लाइन वापसी में दो बार है। मात्रा को एक ही पंक्ति में जोड़ें।";
        }
        return null;
    }

    /// <summary>
    /// What is still returnable on each bill line after the returns already made.
    /// A return that names a known line draws from that line; any other return
    /// draws from its item's lines in line order. Never below zero.
    /// </summary>
    public static Dictionary<int, decimal> RemainingByLine(
        IEnumerable<(int LineId, int ItemId, decimal Qty)> billLines,
        IEnumerable<(int? LineId, int ItemId, decimal Qty)> returned)
    {
        // Sorting by line id sets the order in which returns without a known line draw from the
        // item's lines.
        var ordered = billLines.OrderBy(l => l.LineId).ToList();
        var remaining = ordered.ToDictionary(l => l.LineId, l => l.Qty);
        var unmatchedByItem = new Dictionary<int, decimal>();

        foreach (var r in returned)
        {
            // A line id that is missing or not on this bill falls through to the item's pool.
            if (r.LineId is int lineId && remaining.ContainsKey(lineId))
            {
                remaining[lineId] -= r.Qty;
                continue;
            }
            unmatchedByItem[r.ItemId] = unmatchedByItem.GetValueOrDefault(r.ItemId) + r.Qty;
        }

        foreach (var (itemId, qty) in unmatchedByItem)
        {
            var left = qty;
            foreach (var line in ordered.Where(l => l.ItemId == itemId))
            {
                if (left <= 0m)
                    break;
                var take = Math.Min(Math.Max(0m, remaining[line.LineId]), left);
                remaining[line.LineId] -= take;
                left -= take;
            }
        }

        return remaining.ToDictionary(kv => kv.Key, kv => Math.Max(0m, kv.Value));
    }
}
