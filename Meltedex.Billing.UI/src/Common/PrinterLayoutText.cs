/*
 * One line telling how bills come out of a saved printer, from the choices DesktopPrinterChoice
 * keeps for it: for A4 the margins, black-and-white printing and any shrink; for thermal paper
 * the shrink, or full width when there is none.
 */
namespace Meltedex.Billing.UI.Common;

public static class PrinterLayoutText
{
    public static string Describe(string printer, bool isA4)
    {
        var shrink = DesktopPrinterChoice.Shrink(printer);
        var shrinkText = shrink > 0 ? $"shrink {shrink}%" : null;
        if (!isA4) return shrinkText ?? "full width";

        var layout = DesktopPrinterChoice.Layout(printer);
        var parts = new List<string>
        {
            layout.Margins switch
            {
                "letterhead" => "letterhead space at top",
                "own" => $"margins {layout.Top}/{layout.Bottom}/{layout.Left}/{layout.Right} mm",
                _ => "automatic margins",
            }
        };
        if (layout.BlackAndWhite) parts.Add("black and white");
        if (shrinkText is not null) parts.Add(shrinkText);
        return string.Join(" · ", parts);
    }
}
