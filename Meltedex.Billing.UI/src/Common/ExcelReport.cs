/*
 * Builds formatted Excel workbooks for reports and saves them. Export asks for a path, then SaveTo
 * creates the workbook, hands this object to the caller's build callback, runs Finish for page
 * setup and writes the file, which Export then opens in its default app. Inside the callback,
 * Sheet must come first for each worksheet: it registers a SheetState in _sheets, and Figures,
 * Heading, Table and Note look that state up and write at its Row. Each of them advances Row past
 * what it drew, so blocks stack top to bottom in call order. Finish later reads each sheet's first
 * table header for freezing panes and print titles.
 */
using System.Globalization;
using System.Windows.Forms;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.UI.Common;

/// <summary>
/// Excel export for the office: a letterhead band, the report's facts, headline figures and
/// banded tables whose total rows are SUBTOTAL formulas, so they follow the sheet's filters.
/// </summary>
internal sealed class ExcelReport
{
    private const string Font = "Calibri";
    // Indian lakh/crore digit grouping.
    public const string MoneyFormat = "[>=10000000]##\\,##\\,##\\,##0.00;[>=100000]##\\,##\\,##0.00;##,##0.00";
    /// <summary>
    /// Used instead of MoneyFormat for negative values in Money columns. The conditions mirror the
    /// positive ones and the minus sign is written literally in each section, so -250000 shows
    /// -2,50,000.00.
    /// </summary>
    private const string NegativeMoneyFormat = "[<=-10000000]-##\\,##\\,##\\,##0.00;[<=-100000]-##\\,##\\,##0.00;-##,##0.00";

    private readonly XLWorkbook _workbook;
    private readonly Company? _company;
    /// <summary>
    /// Holds one entry per worksheet created through Sheet. The other drawing methods index it
    /// directly, so passing a worksheet not made by Sheet throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<IXLWorksheet, SheetState> _sheets = [];

    private ExcelReport(XLWorkbook workbook, Company? company)
    {
        _workbook = workbook;
        _company = company;
    }

    /// <summary>
    /// Asks where to save, writes the workbook, and opens it. True when a file was written — a cancel
    /// says nothing, and a failure is already reported, so the caller needs to know neither.
    /// </summary>
    public static bool Export(IWin32Window? owner, string fileName, Action<ExcelReport> build)
    {
        // The suggested name gets .xlsx appended unless it already ends so in any casing.
        // Characters invalid in file names are then replaced with underscores.
        using var dialog = new SaveFileDialog
        {
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = SafeFileName(fileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
                ? fileName
                : fileName + ".xlsx"),
        };
        // The dialog is owned by the form when one is given. Any result but OK counts as a cancel,
        // and nothing is built.
        if ((owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) != DialogResult.OK)
            return false;

        // Failures while building, saving or launching the file all land in the catch. They are
        // reported to the user and return false instead of throwing.
        try
        {
            SaveTo(dialog.FileName, build);
            // UseShellExecute makes Windows open the path with whatever app is registered for
            // .xlsx.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Excel export failed · एक्सेल नहीं बना"), "Problem");
            return false;
        }
    }

    /// <summary>Builds and saves without asking — for the tests, and for anything already holding a path.</summary>
    public static void SaveTo(string path, Action<ExcelReport> build, Company? company = null)
    {
        using var workbook = new XLWorkbook();
        // An explicit company wins; otherwise the session's current company is used, which may be
        // null. With no company, the letterhead and print header fall back to the product name.
        var report = new ExcelReport(workbook, company ?? CurrentCompany());
        build(report);
        // If the callback drew nothing, an empty Report sheet is added so the saved file always
        // has at least one worksheet.
        if (!workbook.Worksheets.Any()) workbook.Worksheets.Add("Report");

        // Finish must run after build so that every sheet registered during the callback gets its
        // freeze panes and page setup.
        report.Finish();
        workbook.Properties.Author = report._company?.Name ?? "Meltedex Billing";
        workbook.Properties.Company = report._company?.Name ?? "";
        // The document title comes from the first SheetState that _sheets yields, or is Report
        // when no sheet went through Sheet.
        workbook.Properties.Title = report._sheets.Values.FirstOrDefault()?.Title ?? "Report";
        workbook.Properties.Comments = "Created with Meltedex Billing";
        workbook.SaveAs(path);
    }

    /// <summary>The active firm's details, for the letterhead block and the print header.</summary>
    private static Company? CurrentCompany()
    {
        // Any failure to resolve the session, including missing services, yields null rather than
        // stopping the export.
        try { return Program.Services?.GetService<Meltedex.Billing.Services.AppSession>()?.CurrentCompany; }
        catch { return null; }
    }

    /// <summary>The sheet — title band, facts, then the table, so it reads without its filters open.</summary>
    /// <param name="facts">period, counting basis, totals — shown across the top of the sheet.</param>
    public IXLWorksheet Sheet(string name, string title, string period, int columns,
        IEnumerable<(string Label, string Value)>? facts = null)
    {
        // Duplicate names are found case-insensitively and renumbered: a second Sales becomes
        // Sales (2) and a third Sales (3). The base is cut so base plus suffix stays within 31
        // characters; a 31-character name keeps 27 characters before " (2)".
        var sheetName = SheetName(name);
        var n = 2;
        while (_workbook.Worksheets.Any(w => string.Equals(w.Name, sheetName, StringComparison.OrdinalIgnoreCase)))
        {
            var suffix = $" ({n})";
            sheetName = SheetName(name)[..Math.Min(SheetName(name).Length, 31 - suffix.Length)] + suffix;
            n++;
        }

        var ws = _workbook.Worksheets.Add(sheetName);
        // The sheet is at least four columns wide, so the letterhead halves and fact columns have
        // room even for narrow tables.
        var state = new SheetState { Columns = Math.Max(columns, 4), Title = title };
        _sheets[ws] = state;
        ws.Style.Font.FontName = Font;
        ws.Style.Font.FontSize = 10.5;
        ws.ShowGridLines = false;
        ws.SheetView.ZoomScale = 100;

        var width = state.Columns;
        // The letterhead splits at mid. With 7 columns mid is 3, so the firm name spans columns
        // 1–3 and the title columns 4–7; with the minimum of 4 columns each half gets 2.
        var mid = Math.Max(2, width / 2);

        ws.Range(1, 1, 2, width).Style.Fill.BackgroundColor = Navy;
        var firm = ws.Range(1, 1, 1, mid).Merge();
        firm.Value = _company?.Name ?? "Meltedex Billing";
        firm.Style.Font.Bold = true;
        firm.Style.Font.FontSize = 15;
        firm.Style.Font.FontColor = XLColor.White;
        firm.Style.Alignment.Vertical = XLAlignmentVerticalValues.Bottom;
        firm.Style.Alignment.Indent = 1;

        var head = ws.Range(1, mid + 1, 1, width).Merge();
        head.Value = title;
        head.Style.Font.Bold = true;
        head.Style.Font.FontSize = 13;
        head.Style.Font.FontColor = XLColor.White;
        head.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        head.Style.Alignment.Vertical = XLAlignmentVerticalValues.Bottom;
        ws.Row(1).Height = 26;

        var firmLine = FirmDetails();
        var details = ws.Range(2, 1, 2, mid).Merge();
        details.Value = firmLine;
        details.Style.Font.FontColor = XLColor.FromHtml("#DCE6F7");
        details.Style.Font.FontSize = 9;
        details.Style.Alignment.Indent = 1;
        details.Style.Alignment.WrapText = true;
        details.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;

        // A blank period is dropped, so the stamp never begins with a separator.
        var generated = string.Join(
            "  ·  ",
            new[] { period, "Generated " + DateTime.Now.ToString("dd MMM yyyy, hh:mm tt", CultureInfo.InvariantCulture) }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
        var stamp = ws.Range(2, mid + 1, 2, width).Merge();
        stamp.Value = generated;
        stamp.Style.Font.FontColor = XLColor.FromHtml("#DCE6F7");
        stamp.Style.Font.FontSize = 9;
        stamp.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        stamp.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
        stamp.Style.Alignment.WrapText = true;
        // A firm line over 90 characters gets a taller row so its wrapped second line shows.
        ws.Row(2).Height = firmLine.Length > 90 ? 28 : 17;

        ws.Range(3, 1, 3, width).Style.Fill.BackgroundColor = Accent;
        ws.Row(3).Height = 3;

        // Row 4 is a thin spacer; r then tracks the next free row through the facts block.
        var r = 4;
        Gap(ws, r++);

        // Facts four to a row, each a small label above its value.
        var pairs = (facts ?? [])
            .Where(f => !string.IsNullOrWhiteSpace(f.Value))
            .ToList();
        // Facts with blank values were dropped; the rest go four to a pair of rows. Each fact
        // spans width / count columns and the last takes the remainder: 10 columns and 3 facts
        // give columns 1–3, 4–6 and 7–10.
        for (var i = 0; i < pairs.Count; i += 4)
        {
            var pair = pairs.Skip(i).Take(4).ToList();
            var each = Math.Max(1, width / pair.Count);
            var deepest = 0;

            for (var f = 0; f < pair.Count; f++)
            {
                var from = 1 + f * each;
                var to = f == pair.Count - 1 ? width : from + each - 1;

                var label = ws.Range(r, from, r, to).Merge();
                label.Value = pair[f].Label.ToUpperInvariant();
                label.Style.Font.FontSize = 8;
                label.Style.Font.Bold = true;
                label.Style.Font.FontColor = Muted;

                var value = ws.Range(r + 1, from, r + 1, to).Merge();
                value.Value = pair[f].Value;
                value.Style.Font.Bold = true;
                value.Style.Font.FontSize = 10.5;
                value.Style.Alignment.WrapText = true;
                value.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
                // deepest becomes 1 or more when a value is at least each × 9 characters long, for
                // example 27 characters for a three-column fact. The value row is then made taller
                // to hold a wrapped line.
                deepest = Math.Max(deepest, pair[f].Value.Length / Math.Max(1, each * 9));
            }

            ws.Row(r).Height = 12;
            ws.Row(r + 1).Height = deepest >= 1 ? 28 : 15;
            r += 2;
        }
        // The gap is added only when some fact was drawn, so a sheet without facts goes from the
        // spacer straight to its content.
        if (pairs.Count > 0)
            Gap(ws, r++);

        // Figures, headings, tables and notes start from this row.
        state.Row = r;
        return ws;
    }

    private static void Gap(IXLWorksheet ws, int row) => ws.Row(row).Height = 7;

    /// <summary>Headline figures, each in a tinted tile.</summary>
    public void Figures(IXLWorksheet ws, params Figure[] figures)
    {
        var state = _sheets[ws];
        var top = state.Row;
        var width = state.Columns;
        // Only the first four figures get tiles; any beyond that are not drawn. Tiles split the
        // width the same way facts do, with the last tile taking the remaining columns.
        var per = Math.Min(4, figures.Length);
        var each = Math.Max(1, width / Math.Max(1, per));

        for (var f = 0; f < per; f++)
        {
            var from = 1 + f * each;
            var to = f == per - 1 ? width : from + each - 1;

            // Each tile is two rows high, the merged label row over the merged amount row, and is
            // outlined as one box.
            var tile = ws.Range(top, from, top + 1, to);
            tile.Style.Fill.BackgroundColor = figures[f].Highlight ? XLColor.FromHtml("#EAF1FF") : CardFill;
            tile.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            tile.Style.Border.OutsideBorderColor = figures[f].Highlight ? Accent : Line;

            // Label and note share a cell as rich text, so the note follows the label.
            var inner = ws.Range(top, from, top, to).Merge();
            var label = inner.FirstCell().GetRichText();
            var head = label.AddText(figures[f].Label.ToUpperInvariant());
            head.Bold = true;
            head.FontSize = 8;
            head.FontColor = Muted;
            head.FontName = Font;
            if (!string.IsNullOrWhiteSpace(figures[f].Note))
            {
                var note = label.AddText("   " + figures[f].Note);
                note.FontSize = 8;
                note.FontColor = Muted;
                note.FontName = Font;
            }
            inner.Style.Alignment.Indent = 1;
            inner.Style.Alignment.Vertical = XLAlignmentVerticalValues.Bottom;

            var amount = ws.Range(top + 1, from, top + 1, to).Merge();
            amount.Value = figures[f].Amount;
            // Count figures use the quantity format. Other figures use MoneyFormat with a rupee
            // prefix inserted at the start of every section, so the prefix shows whichever
            // grouping applies.
            amount.Style.NumberFormat.Format = figures[f].Count
                ? QuantityFormat(figures[f].Amount)
                : "\"₹ \"" + MoneyFormat.Replace(";", ";\"₹ \"");
            amount.Style.Font.FontSize = 14;
            amount.Style.Font.Bold = true;
            amount.Style.Font.FontColor = figures[f].Highlight ? Accent : Navy;
            amount.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            amount.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            amount.Style.Alignment.Indent = 1;
        }

        // The row heights and the three-row advance happen even when no figures are passed,
        // leaving an empty block.
        ws.Row(top).Height = 15;
        ws.Row(top + 1).Height = 22;
        Gap(ws, top + 2);
        state.Row = top + 3;
    }

    /// <summary>A section heading above a table.</summary>
    public void Heading(IXLWorksheet ws, string text)
    {
        var state = _sheets[ws];
        var cell = ws.Range(state.Row, 1, state.Row, state.Columns).Merge();
        cell.Value = text;
        cell.Style.Font.Bold = true;
        cell.Style.Font.FontSize = 12;
        cell.Style.Font.FontColor = Navy;
        cell.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
        cell.Style.Border.BottomBorderColor = Accent;
        // Skips a row so the heading stands apart from the table below it.
        state.Row += 2;
    }

    /// <summary>
    /// Writes a header row, one row per item in rows, an optional total row and column widths,
    /// starting at the sheet's current row. Values are matched to columns by position, and a row
    /// shorter than columns leaves the rest empty. totalOverrides is keyed by zero-based column
    /// index and replaces that column's SUBTOTAL with a fixed value.
    /// </summary>
    public void Table(
        IXLWorksheet ws,
        IReadOnlyList<Column> columns,
        IEnumerable<object?[]> rows,
        string totalLabel = "Total",
        Func<object?[], bool>? emphasis = null,
        IReadOnlyDictionary<int, object?>? totalOverrides = null)
    {
        var state = _sheets[ws];
        var header = state.Row;
        // Only the first table on a sheet sets the row that Finish freezes and repeats on printed
        // pages.
        state.TableHeaderRow ??= header;

        for (var c = 0; c < columns.Count; c++)
        {
            var cell = ws.Cell(header, c + 1);
            cell.Value = columns[c].Header;
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Font.FontSize = 10;
            cell.Style.Fill.BackgroundColor = HeaderFill;
            cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            cell.Style.Alignment.WrapText = true;
            cell.Style.Alignment.Horizontal = IsNumeric(columns[c].Kind)
                ? XLAlignmentHorizontalValues.Right
                : XLAlignmentHorizontalValues.Left;
        }
        ws.Row(header).Height = 24;

        var first = header + 1;
        var r = first;
        var n = 0;

        foreach (var data in rows)
        {
            // Rows that the emphasis callback picks are set in muted italics.
            var faint = emphasis?.Invoke(data) ?? false;
            for (var c = 0; c < columns.Count; c++)
                Put(ws.Cell(r, c + 1), c < data.Length ? data[c] : null, columns[c].Kind);

            var band = ws.Range(r, 1, r, columns.Count);
            // Every second data row (n = 1, 3, …) is tinted, counting from the first row of this
            // table.
            if (n % 2 == 1) band.Style.Fill.BackgroundColor = Band;
            if (faint)
            {
                band.Style.Font.Italic = true;
                band.Style.Font.FontColor = Muted;
            }
            band.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            band.Style.Border.BottomBorderColor = Line;

            r++;
            n++;
        }

        var last = r - 1;

        // With no rows, a centred message takes the row and no autofilter is set, since the range
        // would hold only the header.
        if (n == 0)
        {
            var none = ws.Range(r, 1, r, columns.Count).Merge();
            none.Value = "No entries for this selection.";
            none.Style.Font.Italic = true;
            none.Style.Font.FontColor = Muted;
            none.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            r++;
        }
        else if (!ws.AutoFilter.IsEnabled)
        {
            // A sheet holds one autofilter, so it stays on the first table that has rows. The
            // filter spans the header to the last data row only, so the total row is never
            // filtered away.
            ws.Range(header, 1, last, columns.Count).SetAutoFilter();
        }

        // A total row appears when any column asks for a total or an override is given, even if
        // the table had no rows.
        var total = columns.Any(s => s.Total) || totalOverrides is { Count: > 0 };
        if (total)
        {
            // firstNumeric is the one-based index of the first non-numeric column, falling back to
            // column 1 when every column is numeric. The total label goes there if that cell is
            // still empty; for example, Money, Text, Money puts the label in column 2.
            var firstNumeric = Math.Max(1, columns.ToList().FindIndex(x => !IsNumeric(x.Kind)) + 1);

            for (var c = 0; c < columns.Count; c++)
            {
                var cell = ws.Cell(r, c + 1);
                if (totalOverrides != null && totalOverrides.TryGetValue(c, out var overridden))
                    Put(cell, overridden, columns[c].Kind);
                else if (columns[c].Total && n > 0)
                {
                    // SUBTOTAL with function 9 sums only the rows the filter leaves visible, so
                    // the total follows the user's filtering. With no rows, no formula is written.
                    cell.FormulaA1 = $"SUBTOTAL(9,{ws.Cell(first, c + 1).Address}:{ws.Cell(last, c + 1).Address})";
                    Format(cell, columns[c].Kind);
                }
            }

            if (firstNumeric <= columns.Count && ws.Cell(r, firstNumeric).IsEmpty())
                ws.Cell(r, firstNumeric).Value = totalLabel;

            var band = ws.Range(r, 1, r, columns.Count);
            band.Style.Font.Bold = true;
            band.Style.Fill.BackgroundColor = TotalFill;
            band.Style.Border.TopBorder = XLBorderStyleValues.Medium;
            band.Style.Border.TopBorderColor = HeaderFill;
            ws.Row(r).Height = 20;
            r++;
        }

        for (var c = 0; c < columns.Count; c++)
        {
            var col = ws.Column(c + 1);
            // An explicit Width wins. Otherwise each kind has a default width, and Text gets 0,
            // which means the width is sized from content.
            var designed = columns[c].Width > 0
                ? columns[c].Width
                : columns[c].Kind switch
                {
                    Kind.Date => 12.5,
                    Kind.DateTime => 17,
                    Kind.Money => 16,
                    Kind.Number or Kind.Quantity => 13,
                    Kind.Integer => 10,
                    Kind.Percent => 10,
                    _ => 0d
                };

            if (designed > 0)
            {
                // Widths only grow, so when several tables share a column the widest requirement
                // stays.
                col.Width = Math.Max(col.Width, designed);
                continue;
            }

            // Measures the header and data rows of this table; with no rows last equals header, so
            // only the header is measured. A longest value of 30 characters gives 30 × 1.05 + 2 =
            // 33.5, clamped to between 10 and 48.
            var grow = Enumerable.Range(header, Math.Max(1, last - header + 1))
                .Select(rr => ws.Cell(rr, c + 1).GetString().Length)
                .DefaultIfEmpty(10)
                .Max();
            col.Width = Math.Max(col.Width, Math.Clamp(grow * 1.05 + 2, 10, 48));
        }

        // Leaves one blank row after the table.
        state.Row = r + 1;
    }

    public void Note(IXLWorksheet ws, string text)
    {
        var state = _sheets[ws];
        var cell = ws.Range(state.Row, 1, state.Row, state.Columns).Merge();
        cell.Value = text;
        cell.Style.Font.FontSize = 9;
        cell.Style.Font.FontColor = Muted;
        cell.Style.Font.Italic = true;
        cell.Style.Alignment.WrapText = true;
        // Text over 140 characters gets a double-height row for its wrapped line.
        ws.Row(state.Row).Height = text.Length > 140 ? 26 : 15;
        // No spacer row follows a note.
        state.Row++;
    }

    private void Finish()
    {
        foreach (var (ws, state) in _sheets)
        {
            // FreezeRows keeps everything up to and including the first table's header on screen
            // while scrolling.
            if (state.TableHeaderRow is { } headerRow) ws.SheetView.FreezeRows(headerRow);

            var page = ws.PageSetup;
            page.PaperSize = XLPaperSize.A4Paper;
            // A sheet with more than seven columns prints landscape.
            page.PageOrientation = state.Columns > 7 ? XLPageOrientation.Landscape : XLPageOrientation.Portrait;
            // Printing fits one page wide and runs as many pages tall as needed.
            page.FitToPages(1, 0);
            page.Margins.Top = 0.6;
            page.Margins.Bottom = 0.6;
            page.Margins.Left = 0.4;
            page.Margins.Right = 0.4;
            page.Margins.Header = 0.25;
            page.Margins.Footer = 0.25;
            page.CenterHorizontally = true;
            if (state.TableHeaderRow is { } printed) page.SetRowsToRepeatAtTop(printed, printed);

            page.Header.Left.AddText(_company?.Name ?? "Meltedex Billing");
            page.Header.Right.AddText(state.Title);
            page.Footer.Left.AddText("Meltedex Billing");
            // &P and &N are Excel header codes for the current page number and the page count.
            page.Footer.Right.AddText("Page &P of &N");
        }
    }

    private string FirmDetails()
    {
        if (_company == null) return "";
        // Address parts are joined with commas, and blank parts are skipped. Line breaks inside a
        // part become ", " and carriage returns become spaces, so "Shop 4\nMain Bazar" reads "Shop
        // 4, Main Bazar"; with no company the line is empty.
        var address = string.Join(", ", new[] { _company.Address, _company.City, _company.Pincode }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Replace("\r", " ").Replace("\n", ", ").Trim()));
        var bits = new List<string>();
        if (address.Length > 0) bits.Add(address);
        if (!string.IsNullOrWhiteSpace(_company.Gstin)) bits.Add("GSTIN " + _company.Gstin);
        if (!string.IsNullOrWhiteSpace(_company.Phone)) bits.Add("Ph " + _company.Phone);
        if (!string.IsNullOrWhiteSpace(_company.Email)) bits.Add(_company.Email);
        return string.Join("   ·   ", bits);
    }

    private static bool IsNumeric(Kind kind) =>
        kind is Kind.Money or Kind.Number or Kind.Quantity or Kind.Integer or Kind.Percent;

    /// <summary>
    /// Typed values are stored as Excel numbers or dates so formulas and filters work on them. A
    /// bool becomes Yes or No text and anything else its ToString. Null leaves the cell empty, but
    /// the column's format is still applied.
    /// </summary>
    private static void Put(IXLCell cell, object? value, Kind kind)
    {
        switch (value)
        {
            case null: break;
            case DateTime d: cell.Value = d; break;
            // A DateOnly is stored as midnight of that day.
            case DateOnly d: cell.Value = d.ToDateTime(TimeOnly.MinValue); break;
            case decimal d: cell.Value = d; break;
            case double d: cell.Value = d; break;
            case int i: cell.Value = i; break;
            case long l: cell.Value = l; break;
            case bool b: cell.Value = b ? "Yes" : "No"; break;
            default: cell.Value = value.ToString(); break;
        }
        Format(cell, kind);
    }

    private static void Format(IXLCell cell, Kind kind)
    {
        var style = cell.Style;
        switch (kind)
        {
            case Kind.Date:
                style.DateFormat.Format = "dd-MMM-yyyy";
                style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                break;
            case Kind.DateTime:
                style.DateFormat.Format = "dd-MMM-yyyy hh:mm AM/PM";
                style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                break;
            case Kind.Money:
                style.NumberFormat.Format = MoneyFormat;
                style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                // The negative check reads the value already in the cell, so Put must set the
                // value before calling Format. Negatives get the literal-minus format and red
                // text.
                if (cell.Value.IsNumber && cell.Value.GetNumber() < 0)
                {
                    style.NumberFormat.Format = NegativeMoneyFormat;
                    style.Font.FontColor = XLColor.FromHtml("#B42318");
                }
                break;
            case Kind.Number:
                style.NumberFormat.Format = "#,##0.00";
                style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                break;
            case Kind.Quantity:
                // Whole numbers show no decimals and fractions show up to three places; a
                // non-numeric cell falls back to whole-number grouping.
                style.NumberFormat.Format = cell.Value.IsNumber
                    ? QuantityFormat((decimal)cell.Value.GetNumber())
                    : "#,##0";
                style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                break;
            case Kind.Integer:
                style.NumberFormat.Format = "#,##0";
                style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                break;
            case Kind.Percent:
                // The percent sign is literal text, so a stored 12.5 shows as 12.50%. Values are
                // not scaled by 100 as Excel's own % format would do.
                style.NumberFormat.Format = "0.00\"%\"";
                style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                break;
        }
    }

    /// <summary>Whole when it is whole (9 L sold is 9, never 9.000), to three where the fraction is real.</summary>
    private static string QuantityFormat(decimal value) =>
        value == decimal.Truncate(value) ? "#,##0" : "#,##0.###";

    /// <summary>Excel's sheet-name rules — 31 characters, and none of [ ] : * ? / \ — matched.</summary>
    private static string SheetName(string name)
    {
        // "GST [B2B]" becomes "GST B2B", and a name with nothing left after cleaning becomes
        // Report.
        var cleaned = new string(name.Where(ch => !"[]:*?/\\".Contains(ch)).ToArray()).Trim();
        if (cleaned.Length == 0) cleaned = "Report";
        return cleaned.Length <= 31 ? cleaned : cleaned[..31];
    }

    /// <summary>The "n bills · cancelled, not counted" line beneath a bill register's figure block.</summary>
    public static string BillCountNote(int live, int cancelled, string noun = "bill") =>
        $"{live} {noun}{(live == 1 ? "" : "s")}" + (cancelled > 0 ? $"  ·  {cancelled} cancelled, not counted" : "");

    /// <summary>Strips the characters a file name may not carry — the subject name is joined in as typed.</summary>
    public static string SafeFileName(string name) =>
        new(name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());

    /// <summary>One column of a table.</summary>
    /// <param name="Total">Sums this column with a SUBTOTAL in the total row.</param>
    public sealed record Column(string Header, Kind Kind = Kind.Text, bool Total = false, double Width = 0);

    /// <param name="Highlight">Drawn in the accent colour — the one number the tile exists for.</param>
    public sealed record Figure(string Label, decimal Amount, string? Note = null, bool Highlight = false, bool Count = false);

    /// <summary>
    /// These colours are shared by all sheets. Navy is used for the letterhead band and headline
    /// amounts, Accent for the rule and highlighted tiles, and the paler shades for bands, borders,
    /// totals and muted text.
    /// </summary>
    private static readonly XLColor Navy = XLColor.FromHtml("#14284B");
    private static readonly XLColor Accent = XLColor.FromHtml("#2563EB");
    private static readonly XLColor HeaderFill = XLColor.FromHtml("#1E3A6B");
    private static readonly XLColor Band = XLColor.FromHtml("#F4F7FC");
    private static readonly XLColor Line = XLColor.FromHtml("#D8E0EC");
    private static readonly XLColor TotalFill = XLColor.FromHtml("#E6EDF8");
    private static readonly XLColor Muted = XLColor.FromHtml("#5B677A");
    private static readonly XLColor CardFill = XLColor.FromHtml("#F7F9FD");

    /// <summary>How a column's values are typed — decides both the alignment and the number format.</summary>
    public enum Kind
    {
        /// <summary>
        /// Text, Date and DateTime are the kinds IsNumeric treats as non-numeric. Their headers
        /// align left, and the total label may be placed in their column.
        /// </summary>
        Text,
        Date,
        DateTime,
        Money,
        Number,
        Quantity,
        Integer,
        Percent,
    }

    /// <summary>
    /// Holds each sheet's drawing state. Row is the next free row and Columns the width every
    /// full-width block spans. TableHeaderRow is the first table's header row and stays null until
    /// a table is drawn.
    /// </summary>
    private sealed class SheetState
    {
        public int Row = 1;
        public string Title = "";
        public int Columns;
        public int? TableHeaderRow;
    }
}
