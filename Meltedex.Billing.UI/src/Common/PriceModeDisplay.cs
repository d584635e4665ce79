/*
 * Formats sales invoice lines the same way for every bill layout. The Shown helpers prefer the
 * display values stored on the line. When those are zero or blank, they fall back to the stored
 * figures or to the item master. The cell and text builders are composed from those helpers. The
 * Bill discount helpers decide whether the discount spread across lines can be shown as one row,
 * and if so they add it back into line amounts and the subtotal.
 */
using System.Collections.Generic;
using System.Linq;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.UI.Common;

/// <summary>
/// How a line reads on screen, the printed invoice and its thermal receipt - kept in one place so the
/// three always agree.
/// </summary>
public static class PriceModeDisplay
{
    public const string BillDiscountLabel = "Bill discount";
    public const string InclusiveFootnote = "* Rate (Incl.) — GST is already included in this rate. · भाव में GST शामिल है।";

    /// <summary>
    /// Example: 2 kg at an inclusive display rate of 45 reads "2 kg x 45.00 (Incl)".
    /// </summary>
    public static string QtyRate(SalesInvoiceItem line)
        => $"{QuantityCell(line)} x {ShownRate(line):0.00}" + (line.SalePriceTaxMode == SalePriceTaxMode.Inclusive ? " (Incl)" : "");

    /// <summary>
    /// Returns null when there is no discount, so callers can skip the text. A value of 12.5 gives
    /// "12.5% off" and 10 gives "10% off".
    /// </summary>
    public static string? LineDiscount(SalesInvoiceItem line) => line.DiscountPercent > 0 ? $"{line.DiscountPercent:0.##}% off" : null;

    /// <summary>
    /// True when there is a Bill discount and it is fully spread over the lines, so it can be shown
    /// as its own row under <see cref="BillDiscountLabel"/>.
    /// </summary>
    public static bool ShowsBillDiscountSeparately(SalesInvoice inv)
        => inv.BillDiscount > 0
           && Rounding.Money(inv.Items.Sum(l => l.AllocatedBillDiscount)) == Rounding.Money(inv.BillDiscount);

    /// <summary>A line's amount before the Bill discount when it is being shown separately.</summary>
    public static decimal ShownAmount(SalesInvoiceItem line, bool billDiscountSeparately)
        => billDiscountSeparately ? line.LineTotal + line.AllocatedBillDiscount : line.LineTotal;

    /// <summary>
    /// Adds each line's allocated share back, so this is the total before the Bill discount. For
    /// example, lines of 90 and 45 with shares of 10 and 5 give 150.
    /// </summary>
    public static decimal SubTotal(SalesInvoice inv)
        => Rounding.Money(inv.Items.Sum(l => l.LineTotal + l.AllocatedBillDiscount));

    // '*' marks a rate that already includes GST; see InclusiveFootnote.
    public static string RateCell(SalesInvoiceItem line)
        => ShownRate(line).ToString("0.00") + (line.SalePriceTaxMode == SalePriceTaxMode.Inclusive ? "*" : "");

    /// <summary>
    /// Quantity as typed; a line without one falls back to the stored quantity.
    /// </summary>
    public static decimal ShownQuantity(SalesInvoiceItem line)
        => line.DisplayQuantity > 0 ? line.DisplayQuantity : line.Quantity;

    public static decimal ShownRate(SalesInvoiceItem line)
        => line.DisplayRate > 0 ? line.DisplayRate : line.Rate;

    /// <summary>
    /// Falls back to the item's MRP, or to zero when no item is loaded, and PharmaDetails treats
    /// zero as having no MRP.
    /// </summary>
    public static decimal ShownMrp(SalesInvoiceItem line)
        => line.DisplayMrp > 0 ? line.DisplayMrp : (line.Item?.Mrp ?? 0m);

    public static string ShownUnit(SalesInvoiceItem line)
        => string.IsNullOrWhiteSpace(line.DisplayUnit) ? line.Item?.PrimaryUnit?.Symbol ?? "" : line.DisplayUnit;

    /// <summary>
    /// The printed quantity and unit, with at most two decimals.
    /// </summary>
    public static string QuantityCell(SalesInvoiceItem line)
    {
        var unit = ShownUnit(line);
        // The "0.##" format drops trailing zeros: 1.500 with unit kg prints "1.5 kg", and 2 with
        // no unit prints "2".
        return $"{ShownQuantity(line):0.##}{(unit.Length > 0 ? " " + unit : "")}";
    }

    /// <summary>
    /// The descriptive half of the item cell: batch · expiry · MRP · serial/IMEI · warranty-till, joined
    /// " · ". One list both bills read so an inkjet and a thermal receipt always say the same thing.
    /// </summary>
    public static string PharmaDetails(SalesInvoiceItem line)
    {
        var clauses = new List<string>();
        if (!string.IsNullOrWhiteSpace(line.BatchNumber)) clauses.Add("Batch " + line.BatchNumber);
        if (line.BatchExpiry is { } expiry) clauses.Add("Exp " + expiry.ToString("MM/yy"));
        if (ShownMrp(line) > 0m)
        {
            var unit = ShownUnit(line);
            clauses.Add($"MRP ₹{ShownMrp(line):0.00}{(unit.Length > 0 ? " / " + unit : "")}");
        }
        if (line.PendingSerials is { Count: > 0 } serials)
        {
            // Each serial prints as its Number, followed by a slash and Number2 when Number2 is
            // present.
            clauses.Add((line.Item?.SerialTracking == SerialTracking.Imei ? "IMEI " : "S/N ")
                + string.Join(", ", serials.Select(p => p.Number2 is null ? p.Number : p.Number + " / " + p.Number2)));

            // The warranty runs from this sale's date; without one nothing is printed.
            if (line.Item?.WarrantyMonths is { } cover && cover > 0
                && line.SalesInvoice?.InvoiceDate is { } sold)
            {
                // The last covered day is the day before the same date the given number of months
                // later. A sale on the 15th with 12 months of cover prints the 14th of the same
                // month one year on.
                clauses.Add($"Warranty till {sold.Date.AddMonths(cover).AddDays(-1):dd-MM-yyyy}");
            }
        }
        // Returns an empty string when no clause applies, because joining an empty list gives "".
        return string.Join(" · ", clauses);
    }
}
