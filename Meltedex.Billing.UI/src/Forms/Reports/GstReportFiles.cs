/*
 * Builds the GST review files behind the report screens and writes them to disk: an Excel summary,
 * a zipped GSTR-1 return for the offline tool, and per-period filing folders under the user's
 * Documents. Each public Save method gets its figures from ReportService and builds a ClosedXML
 * workbook or zip through the internal Create methods and private sheet writers. It then opens the
 * result through the shell. Every Save method catches any failure, shows it through UiKit.Error
 * and returns false, so callers learn only success or failure. The package methods also write an
 * AuditService entry, and only after every file has been written.
 */
using ClosedXML.Excel;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms.Reports;

internal static class GstReportFiles
{
    /// <summary>
    /// Asks for a path first and returns false on cancel without reading any report data; the
    /// workbook is built, saved and disposed inside the try, and the file is opened only after
    /// SaveAs succeeds.
    /// </summary>
    public static bool SaveSummary(IWin32Window owner, ReportService reports, DateTime from, DateTime to)
    {
        using var save = new SaveFileDialog
        {
            Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            FileName = $"GST_Summary_{from:yyyyMMdd}_{to:yyyyMMdd}.xlsx"
        };
        if (save.ShowDialog(owner) != DialogResult.OK) return false;
        try { using var wb = CreateSummaryWorkbook(reports, from, to); wb.SaveAs(save.FileName); Open(save.FileName); return true; }
        catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Could not create the Excel file · Excel फाइल नहीं बन सकी"), "Problem"); return false; }
    }

    public static bool SaveGstr1Json(IWin32Window owner, ReportService reports, DateTime from, DateTime to)
    {
        string draftJson;
        // The return is built before the dialog, so a data error is reported without first asking
        // the user for a path.
        try { draftJson = reports.Gstr1Json(from, to); }
        catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Could not create the GSTR-1 file · GSTR-1 फाइल नहीं बन सकी"), "Problem"); return false; }

        // One timestamp feeds both the suggested file name and the zip contents, so the name and
        // the contents agree.
        var generatedAt = DateTime.Now;
        using var save = new SaveFileDialog
        {
            Filter = "GST Offline Tool file (*.zip)|*.zip",
            FileName = Gstr1OfflineFile.Stem(Gstr1OfflineFile.GstinOf(draftJson), generatedAt) + ".zip"
        };
        if (save.ShowDialog(owner) != DialogResult.OK) return false;
        try
        {
            // The stream is closed at the end of this using, before the message is shown.
            using (var stream = File.Create(save.FileName))
                Gstr1OfflineFile.WriteZip(stream, draftJson, generatedAt);
            UiKit.Info("GSTR-1 file saved. In the GST Offline Tool choose \"Open Downloaded Return file\" and pick this ZIP. Check every table with your CA before upload.\n\n" + save.FileName, "File ready · फाइल तैयार");
            return true;
        }
        catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Could not create the GSTR-1 file · GSTR-1 फाइल नहीं बन सकी"), "Problem"); return false; }
    }

    public static bool SaveFilingPackage(IWin32Window owner, ReportService reports, AuditService audit, DateTime from, DateTime to, GstFilingIdentity? identity = null)
    {
        // Invariant culture keeps the month abbreviation in English whatever the machine's locale,
        // giving Apr-yyyy for an April start. Only the month of from is used, so every range
        // starting in the same month, with the same GSTIN, gets one folder and the same file
        // names; without an identity no GSTIN suffix is added.
        var label = from.ToString("MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture) + (identity == null ? "" : "_" + identity.Gstin);
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Meltedex Billing GST Filing", label);
        try
        {
            // CreateDirectory does nothing when the folder already exists, so rerunning a month
            // reuses it.
            Directory.CreateDirectory(folder);
            var gstr3b = Path.Combine(folder, "GSTR3B_" + label + ".xlsx");
            // This WriteZip overload takes the folder and returns the path it wrote, which is used
            // below only for its file name in the message.
            var gstr1 = Gstr1OfflineFile.WriteZip(folder, reports.Gstr1Json(from, to, identity), DateTime.Now);
            using (var wb = CreateGstr3BWorkbook(reports, from, to, identity)) wb.SaveAs(gstr3b);
            // Reached only when both files were written; any exception above skips the audit
            // entry.
            audit.Log("GstFiles", "FinancialYear", label, folder);
            UiKit.Info($"GST review files are ready.\n\n{folder}\n\n{Path.GetFileName(gstr1)} → GST Offline Tool: Open Downloaded Return file\n" +
                $"GSTR3B_{label}.xlsx → reconcile with portal/GSTR-2B before filing", "Files ready · फाइलें तैयार");
            Open(folder);
            return true;
        }
        catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Could not create the GST files · GST फाइलें नहीं बन सकीं"), "Problem"); return false; }
    }

    public static bool SaveCompositionPackage(IWin32Window owner, ReportService reports, AuditService audit, DateTime from, DateTime to, GstFilingIdentity? identity = null)
    {
        // The label carries both ends of the range as yyyyMMdd after Q_, so two runs share a
        // folder only when the dates and GSTIN match.
        var label = $"Q_{from:yyyyMMdd}_{to:yyyyMMdd}" + (identity == null ? "" : "_" + identity.Gstin);
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Meltedex Billing GST Filing", label);
        try
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "CMP08_Working_" + label + ".xlsx");
            using (var wb = CreateCompositionWorkbook(reports, from, to, identity)) wb.SaveAs(path);
            audit.Log("CompositionGstWorking", "FinancialYear", label, folder);
            UiKit.Info("CMP-08 quarterly working is ready.\n\n" + folder +
                "\n\nIt is a review workbook, not a portal-filed return. Confirm category, turnover and liability with your CA/GST practitioner before filing.",
                "CMP-08 working ready · समीक्षा फ़ाइल तैयार");
            Open(folder);
            return true;
        }
        catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Could not create the CMP-08 working file · CMP-08 फ़ाइल नहीं बन सकी"), "Problem"); return false; }
    }

    /// <summary>
    /// Three sheets in a fixed order: outward HSN, inward HSN, then GSTR-3B, all without a filing
    /// identity; the caller owns and disposes the returned workbook.
    /// </summary>
    internal static XLWorkbook CreateSummaryWorkbook(ReportService reports, DateTime from, DateTime to)
    {
        var wb = new XLWorkbook();
        WriteHsnSheet(wb, "Outward (GSTR-1)", reports.GstOutwardSummary(from, to));
        WriteHsnSheet(wb, "Inward (ITC)", reports.GstInwardSummary(from, to));
        WriteGstr3BSheet(wb, reports.Gstr3B(from, to));
        return wb;
    }

    internal static XLWorkbook CreateGstr3BWorkbook(ReportService reports, DateTime from, DateTime to, GstFilingIdentity? identity = null)
    {
        var wb = new XLWorkbook();
        WriteGstr3BSheet(wb, reports.Gstr3B(from, to, identity));
        // Worksheets.First() is the GSTR-3B sheet, the only one added; row 12 sits below its five
        // written rows, leaving rows 6 to 11 empty above the identity label.
        if (identity != null) wb.Worksheets.First().Cell(12, 1).Value = identity.Label;
        return wb;
    }

    internal static XLWorkbook CreateCompositionWorkbook(ReportService reports, DateTime from, DateTime to, GstFilingIdentity? identity = null)
    {
        var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("CMP-08 Working");
        // Thirteen columns; headers.Length also sets the width of the merged note below, so adding
        // a column here widens the note too.
        var headers = new[] { "Category snapshot", "Suggested rate %", "Sales turnover", "Returns", "Net turnover", "Quarter CGST", "Quarter SGST", "Quarter total", "Invoice accrual CGST", "Invoice accrual SGST", "CGST difference", "SGST difference", "Total difference" };
        for (var i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];
        ws.Row(1).Style.Font.Bold = true;
        var rows = reports.CompositionSummary(from, to, identity);
        var row = 2;
        foreach (var item in rows)
        {
            ws.Cell(row, 1).Value = CompositionTaxPolicy.Label(item.Category);
            ws.Cell(row, 2).Value = item.Rate;
            ws.Cell(row, 3).Value = item.SalesTurnover;
            ws.Cell(row, 4).Value = item.ReturnTurnover;
            ws.Cell(row, 5).Value = item.NetTurnover;
            ws.Cell(row, 6).Value = item.Cgst;
            ws.Cell(row, 7).Value = item.Sgst;
            ws.Cell(row, 8).Value = item.TotalLevy;
            ws.Cell(row, 9).Value = item.ProvisionalCgst;
            ws.Cell(row, 10).Value = item.ProvisionalSgst;
            ws.Cell(row, 11).Value = item.CgstDifference;
            ws.Cell(row, 12).Value = item.SgstDifference;
            ws.Cell(row, 13).Value = item.ReconciliationDifference;
            row++;
        }
        // The note goes one row below the last data row, leaving a blank row; with no rows, row is
        // still 2 and the note lands in row 3.
        ws.Cell(row + 1, 1).Value = "CA/GST practitioner review required. Suggested rates and turnover treatment must be checked against the registration and current portal rules. CMP-08 is quarterly; GSTR-4 is annual.";
        ws.Range(row + 1, 1, row + 1, headers.Length).Merge();
        ws.Range(row + 1, 1, row + 1, headers.Length).Style.Font.Italic = true;
        // Keeps the header row visible while scrolling.
        ws.SheetView.FreezeRows(1);
        ws.Columns().AdjustToContents();
        return wb;
    }

    private static void WriteHsnSheet(XLWorkbook workbook, string name, List<GstSummaryRow> rows)
    {
        var ws = workbook.Worksheets.Add(name);
        var headers = new[] { "HSN/SAC", "Taxable", "CGST", "SGST", "IGST", "Cess", "Total" };
        for (var i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];
        ws.Row(1).Style.Font.Bold = true;
        var row = 2;
        foreach (var item in rows)
        {
            ws.Cell(row, 1).Value = item.Hsn;
            ws.Cell(row, 2).Value = item.Taxable;
            ws.Cell(row, 3).Value = item.Cgst;
            ws.Cell(row, 4).Value = item.Sgst;
            ws.Cell(row, 5).Value = item.Igst;
            ws.Cell(row, 6).Value = item.Cess;
            ws.Cell(row, 7).Value = item.Total;
            row++;
        }
        // The total row follows the last item directly. Its values are sums computed here, not
        // Excel formulas, so editing a cell in the sheet does not update them; an empty list puts
        // TOTAL in row 2 with zeros.
        ws.Cell(row, 1).Value = "TOTAL";
        ws.Cell(row, 2).Value = rows.Sum(x => x.Taxable);
        ws.Cell(row, 3).Value = rows.Sum(x => x.Cgst);
        ws.Cell(row, 4).Value = rows.Sum(x => x.Sgst);
        ws.Cell(row, 5).Value = rows.Sum(x => x.Igst);
        ws.Cell(row, 6).Value = rows.Sum(x => x.Cess);
        ws.Cell(row, 7).Value = rows.Sum(x => x.Total);
        ws.Range(row, 1, row, 7).Style.Font.Bold = true;
        ws.Columns().AdjustToContents();
    }

    private static void WriteGstr3BSheet(XLWorkbook workbook, ReportService.Gstr3BResult result)
    {
        var ws = workbook.Worksheets.Add("GSTR-3B");
        // Local helper that fills columns 1 to 6 of one row in header order.
        void Write(int row, string section, decimal taxable, decimal cgst, decimal sgst, decimal igst, decimal cess)
        { ws.Cell(row, 1).Value = section; ws.Cell(row, 2).Value = taxable; ws.Cell(row, 3).Value = cgst; ws.Cell(row, 4).Value = sgst; ws.Cell(row, 5).Value = igst; ws.Cell(row, 6).Value = cess; }

        var headers = new[] { "Section", "Taxable", "CGST", "SGST", "IGST", "Cess" };
        for (var i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];
        ws.Row(1).Style.Font.Bold = true;
        // Heads is read by index 0 to 3, and the index alone decides the column: CGST, SGST, IGST,
        // then Cess. Fewer than four entries throws here.
        Write(2, "3.1(a) Outward supplies (Sales − Returns)", result.OutwardTaxable, result.Heads[0].Output, result.Heads[1].Output, result.Heads[2].Output, result.Heads[3].Output);
        Write(3, "Provisional net ITC (Purchases − Returns − posted 4(B)(1); reconcile GSTR-2B)", result.InwardTaxable, result.Heads[0].Input, result.Heads[1].Input, result.Heads[2].Input, result.Heads[3].Input);
        // Payable and carry-forward rows have no taxable value, so 0 is written in that column.
        Write(4, "GST Payable", 0m, result.Heads[0].Payable, result.Heads[1].Payable, result.Heads[2].Payable, result.Heads[3].Payable);
        Write(5, "ITC Carried Forward", 0m, result.Heads[0].CarryForward, result.Heads[1].CarryForward, result.Heads[2].CarryForward, result.Heads[3].CarryForward);
        ws.Columns().AdjustToContents();
    }

    /// <summary>
    /// UseShellExecute lets the shell open a file in its associated program or a folder in
    /// Explorer; without it Process.Start would try to run the path as an executable.
    /// </summary>
    private static void Open(string path) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
}
