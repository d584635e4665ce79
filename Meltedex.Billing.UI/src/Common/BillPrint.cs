/*
 * Reads and writes per-user print preferences for POS and Sale bills, and the open-A4 choice for
 * sales and purchase returns, through SidebarPreferenceStore and the remembered printer for each
 * paper kind. The Save methods store an edited clone and then return a fresh Load, so callers get
 * what Load would now report. While the Evaluation or ReturnEvaluation dictionaries are set, calls
 * use them instead and nothing reaches the stores.
 */
namespace Meltedex.Billing.UI.Common;

/// <summary>The resolved choice shown on POS/Sale bill actions: should this bill
/// be printed right away, on which paper, and on which printer.</summary>
public sealed record BillPrintChoice(bool PrintEvery, BillPrintPreference Paper, string? Printer);

/// <summary>One place that decides how POS/Sale bills are printed.</summary>
public static class BillPrintSetup
{
    /// <summary>Evaluation hook: while set, load the seeded choice for POS
    /// (true) or Sale (false), and remember nothing.</summary>
    internal static Dictionary<bool, BillPrintChoice>? Evaluation { get; set; }

    public static BillPrintChoice Load(bool pos, string username)
    {
        if (Evaluation is { } eval)
        {
            // A key that was never seeded falls back to no automatic printing, on A4, with no
            // printer.
            return eval.TryGetValue(pos, out var seeded)
                ? seeded
                : new BillPrintChoice(false, BillPrintPreference.A4, null);
        }

        var prefs = SidebarPreferenceStore.Load(username);
        var paper = pos ? prefs.PosPrint : prefs.SalePrint;
        string? printer = DesktopPrinterChoice.Saved(PaperOf(paper));
        // The stored flag is nullable, and ?? binds looser than !=, so an unset flag becomes
        // printer != null. For example, an unset flag with a saved thermal printer gives true, and
        // an unset flag with none gives false.
        bool everyBill = (pos ? prefs.PosPrintEveryBill : prefs.SalePrintEveryBill)
            // No remembered printer means the user has never printed — ask first time.
            ?? printer != null;
        return new BillPrintChoice(everyBill, paper, printer);
    }

    /// <summary>Choice from the Print icon question.</summary>
    public static BillPrintChoice Save(bool pos, string username, bool printEvery, BillPrintPreference paper)
    {
        if (Evaluation is { } eval)
        {
            // Keeps the seeded printer and replaces only the two chosen values; a key that was
            // never seeded gets its entry on first save.
            var seeded = Load(pos, username) with { PrintEvery = printEvery, Paper = paper };
            eval[pos] = seeded;
            return seeded;
        }

        // Changes go to a clone, which is then saved as a whole.
        var prefs = SidebarPreferenceStore.Load(username).Clone();
        if (pos)
        {
            prefs.PosPrintEveryBill = printEvery;
            prefs.PosBillPrint = paper;
        }
        else
        {
            prefs.SalePrintEveryBill = printEvery;
            prefs.SaleBillPrint = paper;
        }

        SidebarPreferenceStore.Save(username, prefs);
        return Load(pos, username);
    }

    /// <summary>Called after every bill print with the printer the user actually
    /// picked — becomes the remembered default for any later print of that kind.</summary>
    public static void SavePrinter(BillPrintPreference paper, string? printer)
    {
        if (Evaluation != null)
        {
            return;
        }

        // A blank or whitespace printer name is passed on as null.
        DesktopPrinterChoice.Save(PaperOf(paper), string.IsNullOrWhiteSpace(printer) ? null : printer);
    }

    internal static Dictionary<bool, bool>? ReturnEvaluation { get; set; }

    /// <summary>Sales/Purchase return form: open the A4 PDF after saving.
    /// Returns areas have no thermal paper option — A4 only.</summary>
    public static BillPrintChoice LoadReturn(bool purchase, string username)
    {
        bool openA4;
        if (ReturnEvaluation is { } eval)
        {
            // A key that was never seeded reads as false.
            openA4 = eval.TryGetValue(purchase, out var seeded) && seeded;
        }
        else
        {
            var prefs = SidebarPreferenceStore.Load(username);
            openA4 = purchase ? prefs.PurchaseReturnOpenA4 : prefs.SalesReturnOpenA4;
        }

        // PrintEvery doubles as "open the A4 PDF after saving".
        return new BillPrintChoice(openA4, BillPrintPreference.A4, null);
    }

    /// <summary>Return areas: the on-save A4 question remembers straight to the
    /// settings.</summary>
    public static BillPrintChoice SaveReturn(bool purchase, string username, bool openA4)
    {
        if (ReturnEvaluation is { } eval)
        {
            eval[purchase] = openA4;
            return LoadReturn(purchase, username);
        }

        var prefs = SidebarPreferenceStore.Load(username).Clone();
        if (purchase)
        {
            prefs.PurchaseReturnOpenA4 = openA4;
        }
        else
        {
            prefs.SalesReturnOpenA4 = openA4;
        }

        SidebarPreferenceStore.Save(username, prefs);
        return LoadReturn(purchase, username);
    }

    /// <summary>
    /// Only Thermal maps to thermal paper; every other preference value maps to A4.
    /// </summary>
    public static PrinterPaper PaperOf(BillPrintPreference paper) =>
        paper == BillPrintPreference.Thermal ? PrinterPaper.Thermal : PrinterPaper.A4;
}
