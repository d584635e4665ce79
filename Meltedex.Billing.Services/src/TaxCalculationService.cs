/*
 * Works out GST for each invoice line and spreads a whole-bill discount across those lines.
 * ApplyBillDiscount splits the discount into whole-paisa shares and subtracts each share from its
 * line's LineTotal. It then passes that reduced amount back into ComputeLine as a tax-inclusive
 * price, with quantity 1 and no percent discount. As a result, every discounted line's total
 * equals its old total minus its share, and the tax is backed out of that amount.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>
/// Per-line tax math: GST split (CGST/SGST or IGST) plus CESS, and the spreading of
/// a bill-level discount across the lines.
/// </summary>
public class TaxCalculationService
{
    /// <summary>
    /// Spread <paramref name="billDiscount"/> across <paramref name="lines"/> proportionally
    /// to each line's <see cref="LineTax.LineTotal"/>, recompute each line's tax on its
    /// discounted (tax-inclusive) value, and reconcile any floor-rounding shortfall by adding
    /// whole paise starting from the line with the largest fractional remainder (ties go to the
    /// higher line index). Lines that can't absorb the extra paisa (it would exceed their own
    /// LineTotal) are skipped.
    /// Throws when <paramref name="billDiscount"/> is more than <c>Σ lines.LineTotal</c>.
    /// </summary>
    public IReadOnlyList<DiscountedLine> ApplyBillDiscount(
        IReadOnlyList<LineTax> lines,
        decimal billDiscount,
        TaxType taxType)
    {
        // A negative discount is clamped to zero. In that case every line is still recomputed
        // through ComputeLine with a zero share.
        billDiscount = Math.Max(0m, Rounding.Money(billDiscount));

        // The line totals are tax-inclusive, so the discount is capped at the amount actually
        // payable.
        var sum = Rounding.Money(lines.Sum(x => x.LineTotal));
        if (billDiscount > sum)
            throw new ArgumentOutOfRangeException(nameof(billDiscount), "Discount is more than the bill amount.");

        var shares = new decimal[lines.Count];
        // Requiring sum > 0 avoids dividing by zero when every line total is zero.
        if (billDiscount > 0 && sum > 0)
        {
            var fracs = new List<(int Index, decimal Frac)>(lines.Count);
            for (var i = 0; i < lines.Count; i++)
            {
                var share = billDiscount * lines[i].LineTotal / sum;
                var floored = Math.Floor(share * 100m) / 100m;
                shares[i] = floored;
                fracs.Add((i, share - floored));
            }

            // This is the shortfall in whole paise. With the example above it is 1000 − 999 = 1,
            // and it is always below lines.Count.
            var remaining = (int)((billDiscount - shares.Sum()) * 100m);
            // In the example all the fractions tie, so index 2 takes the paisa, giving shares of
            // 3.33, 3.33 and 3.34.
            foreach (var (idx, _) in fracs.OrderByDescending(x => x.Frac).ThenByDescending(x => x.Index))
            {
                if (remaining == 0) break;
                if (shares[idx] + 0.01m > lines[idx].LineTotal) continue;   // would exceed the line total → skip
                shares[idx] += 0.01m;
                remaining--;
            }
            // This is reached only when every line that still has a shortfall paisa to take is
            // already at its own LineTotal.
            if (remaining != 0)
                throw new InvalidOperationException("Could not reconcile the bill discount to line values.");
        }

        var result = new List<DiscountedLine>(lines.Count);
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var share = shares[i];
            var discountedTaxable = Rounding.Money(line.LineTotal - share);
            // Any percent discount is already inside LineTotal, so passing 0 avoids discounting
            // the line twice. The non-applicable rates arrive as zero because ComputeLine zeroes
            // them in LineTax.
            var tax = ComputeLine(1m, discountedTaxable, 0m, taxType, line.CgstRate, line.SgstRate, line.IgstRate, line.CessRate, SalePriceTaxMode.Inclusive);
            result.Add(new DiscountedLine(tax, share));
        }

        return result;
    }

    /// <returns>
    /// The per-line taxable amount, GST split (CGST/SGST or IGST), CESS, and line total.
    /// Each amount is rounded to paise via <see cref="Rounding.Money"/>. For tax-inclusive
    /// prices any rounding difference between the total tax and the sum of its parts is
    /// absorbed by one tax component.
    /// </returns>
    public LineTax ComputeLine(decimal quantity, decimal rate, decimal discountPercent, TaxType taxType,
                               decimal cgstRate, decimal sgstRate, decimal igstRate, decimal cessRate,
                               SalePriceTaxMode mode = SalePriceTaxMode.Exclusive)
    {
        // The unused pair of amounts (IGST for intrastate, CGST/SGST for interstate) stays zero in
        // the result.
        decimal taxable, cgst = 0m, sgst = 0m, igst = 0m, cess, lineTotal;

        if (mode == SalePriceTaxMode.Inclusive)
        {
            var amount       = Rounding.Money(quantity * rate);
            var discount     = Rounding.Money(amount * discountPercent / 100m);
            var amountAfterDisc = Rounding.Money(amount - discount);
            // CESS is charged on the same taxable base as GST, so it is added into the rate used
            // to back out the taxable value.
            var totalTaxRate = (taxType == TaxType.IntraState ? cgstRate + sgstRate : igstRate) + cessRate;
            // With no tax rate at all, the whole discounted amount is taxable.
            taxable = totalTaxRate > 0 ? Rounding.Money(amountAfterDisc * 100m / (100m + totalTaxRate)) : amountAfterDisc;
            var totalTaxAmount = Rounding.Money(amountAfterDisc - taxable);

            if (taxType == TaxType.IntraState)
            {
                cgst = Rounding.Money(taxable * cgstRate / 100m);
                sgst = Rounding.Money(taxable * sgstRate / 100m);
            }
            else
            {
                igst = Rounding.Money(taxable * igstRate / 100m);
            }
            cess = Rounding.Money(taxable * cessRate / 100m);
            // Example: 100.00 at 9% + 9% gives taxable 84.75 and total tax 15.25. CGST and SGST
            // each round to 7.63, totalling 15.26, so delta is −0.01 and CGST becomes 7.62.
            var delta = totalTaxAmount - (cgst + sgst + igst + cess);
            if (delta != 0m)
            {
                // The order of preference is the main GST component if it is non-zero, then CESS,
                // then the main component regardless.
                if (taxType == TaxType.IntraState && cgst > 0) cgst = Rounding.Money(cgst + delta);
                else if (taxType == TaxType.InterState && igst > 0) igst = Rounding.Money(igst + delta);
                else if (cess > 0) cess = Rounding.Money(cess + delta);
                else if (taxType == TaxType.IntraState) cgst = Rounding.Money(cgst + delta);
                else igst = Rounding.Money(igst + delta);
            }
            // The line total is the price paid, not a sum of the parts. The delta step makes the
            // parts add up to it exactly.
            lineTotal = amountAfterDisc;
        }
        else
        {
            var amount = Rounding.Money(quantity * rate);
            var discount = Rounding.Money(amount * discountPercent / 100m);
            taxable = Rounding.Money(amount - discount);

            if (taxType == TaxType.IntraState)
            {
                cgst = Rounding.Money(taxable * cgstRate / 100m);
                sgst = Rounding.Money(taxable * sgstRate / 100m);
            }
            else
            {
                igst = Rounding.Money(taxable * igstRate / 100m);
            }
            cess = Rounding.Money(taxable * cessRate / 100m);
            // For exclusive prices, tax is added on top, so the line total is built from the
            // rounded parts.
            lineTotal = Rounding.Money(taxable + cgst + sgst + igst + cess);
        }

        return new LineTax(
            Taxable: taxable,
            CgstRate: taxType == TaxType.IntraState ? cgstRate : 0m,
            SgstRate: taxType == TaxType.IntraState ? sgstRate : 0m,
            IgstRate: taxType == TaxType.InterState ? igstRate : 0m,
            CessRate: cessRate,
            CgstAmount: cgst,
            SgstAmount: sgst,
            IgstAmount: igst,
            CessAmount: cess,
            LineTotal: lineTotal);
    }

    /// <summary>
    /// The DiscountShare added to Tax.LineTotal gives back the line's total before the bill
    /// discount.
    /// </summary>
    public record DiscountedLine(LineTax Tax, decimal DiscountShare);
}
