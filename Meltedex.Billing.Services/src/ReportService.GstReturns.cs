/*
 * Builds the HSN summary tables of the GST return. Invoice and credit-note lines are flattened
 * into signed HsnLine records, and HsnSummary then keeps one buyer side, groups by HSN, quantity
 * code and rate, and emits numbered rows with summed, rounded amounts. It is called once per side
 * over the same combined list, and AddSection puts each non-empty table into the upload payload.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class ReportService
{
    // === GSTR-1 HSN summary ===

    /// <summary>One invoice or credit-note line as the HSN table sees it; credit notes come in negated.</summary>
    sealed record HsnLine(bool B2b, string Hsn, string? Unit, decimal Rt, int ItemId, decimal Qty, decimal Tx, decimal Ia, decimal Ca, decimal Sa, decimal Cs);

    /// <summary>The grouping key of an HSN row: code, GSTN unit quantity code and rate.</summary>
    sealed record HsnKey(string Hsn, string Uqc, decimal Rt);

    /// <summary>
    /// Each invoice line becomes one record. The HSN is trimmed, a missing HSN becomes "-", and the
    /// unit symbol is null when the unit id is not in the dictionary.
    /// </summary>
    static IEnumerable<HsnLine> HsnLinesOf(SalesInvoice i, Dictionary<int, string> unitSymbols) =>
        i.Items.Select(l => new HsnLine(
            !IsUnregistered(i.Party?.Gstin),
            l.HsnCode?.Trim() ?? "-",
            l.UnitId is int unit ? unitSymbols.GetValueOrDefault(unit) : null,
            TotalRate(l),
            l.ItemId, l.Quantity, l.Taxable, l.IgstAmount, l.CgstAmount, l.SgstAmount, l.CessAmount));

    /// <summary>
    /// Quantity and every amount are negated so that credit notes net off against invoices when
    /// summed. For example, 1000 of invoice taxable value and a 200 credit note on the same HSN,
    /// unit and rate give a txval of 800.
    /// </summary>
    static IEnumerable<HsnLine> HsnLinesOf(CreditNote n, Dictionary<int, string> unitSymbols) =>
        n.Items.Select(l => new HsnLine(
            !IsUnregistered(n.Party?.Gstin),
            l.HsnCode?.Trim() ?? "-",
            l.UnitId is int unit ? unitSymbols.GetValueOrDefault(unit) : null,
            TotalRate(l),
            l.ItemId, -l.Quantity, -l.Taxable, -l.IgstAmount, -l.CgstAmount, -l.SgstAmount, -l.CessAmount));

    /// <summary>The HSN table of one side (B2B or B2C) in the GSTN upload shape: one row per HSN, unit and rate,
    /// described by the item carrying the most taxable value; quantity is zero where the unit is "NA".</summary>
    static List<object> HsnSummary(List<HsnLine> hsnLines, Dictionary<int, string> itemNames, bool b2b) =>
        hsnLines
            .Where(l => l.B2b == b2b)
            .GroupBy(l => new HsnKey(l.Hsn, GstUqc.For(l.Unit, l.Hsn), l.Rt))
            .OrderBy(g => g.Key.Hsn, StringComparer.Ordinal)
            .ThenBy(g => g.Key.Rt)
            .ThenBy(g => g.Key.Uqc, StringComparer.Ordinal)
            .Select((g, ix) => (object)new
            {
                // Rows are numbered from 1 in sort order within one side. The description comes
                // from the item with the largest summed taxable value in the group, and on a tie
                // the item met first wins. Amounts are rounded once per row, after summing.
                num = ix + 1,
                hsn_sc = g.Key.Hsn,
                user_desc = CleanName(itemNames.GetValueOrDefault(
                    g.GroupBy(l => l.ItemId).OrderByDescending(x => x.Sum(l => l.Tx)).First().Key)),
                uqc = g.Key.Uqc,
                qty = g.Key.Uqc == "NA" ? 0m : g.Sum(l => l.Qty),
                rt = g.Key.Rt,
                txval = Rounding.Money(g.Sum(l => l.Tx)),
                iamt = Rounding.Money(g.Sum(l => l.Ia)),
                camt = Rounding.Money(g.Sum(l => l.Ca)),
                samt = Rounding.Money(g.Sum(l => l.Sa)),
                csamt = Rounding.Money(g.Sum(l => l.Cs)),
            })
            .ToList();

    /// <summary>A section goes into the upload only when it has rows.</summary>
    static void AddSection(Dictionary<string, object> payload, string key, System.Collections.ICollection rows)
    {
        // Empty tables are left out of the payload, not sent as empty arrays. A non-empty table
        // overwrites any earlier value under the same key.
        if (rows.Count > 0)
            payload[key] = rows;
    }
}
