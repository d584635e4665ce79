/*
 * Reads an uploaded sheet file for the dry run. Run refuses files over the size, row, column, cell
 * and cell-length limits, reads every sheet of an Excel workbook (or the one table of a CSV file)
 * into source-numbered rows of trimmed text, picks the sheet and header row whose cells the kind's
 * alias table knows best, and hands that to Validate with the user's earlier choices. With no kind
 * given it asks GuessEntity for one, and a file no kind clearly fits is refused.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using ExcelDataReader;
using ExcelDataReader.Exceptions;

namespace Meltedex.Billing.Api.Import;

public static partial class ImportDryRunService
{
    /// <summary>
    /// How far down each sheet the header row is looked for, so title rows above it are passed over.
    /// </summary>
    private const int HeaderSearchRows = 20;
    /// <summary>
    /// An Excel workbook is a zip; its unpacked parts may not exceed this, so a small file cannot
    /// unpack into something far larger.
    /// </summary>
    private const long MaxUnpackedBytes = 20L * MaxFileBytes;

    /// <summary>
    /// Parses the file and checks it as one kind (items, parties, stock, outstanding or ledgers),
    /// saving nothing. decisions, edits, skipped, matchingFixes and headerMappings carry the user's
    /// earlier choices (see Validate); a null entity lets GuessEntity choose. File-level problems
    /// throw ImportFileException.
    /// </summary>
    public static ImportDryRunResult Run(
        byte[] file, string fileName,
        IReadOnlyList<ImportTokenDecision>? decisions = null,
        IReadOnlyDictionary<(int Row, string Field), string>? edits = null,
        IReadOnlySet<int>? skipped = null,
        IReadOnlyDictionary<(string Field, string Raw), string>? matchingFixes = null,
        string? entity = null,
        IReadOnlyList<ImportHeaderMapping>? headerMappings = null,
        bool useMrpForZeroPrice = false)
    {
        entity ??= GuessEntity(file, fileName)
            ?? throw new ImportFileException("entity_unknown", "We couldn't tell whether this file holds items, parties, stock, bills or accounts. Try a different export.");
        var picked = Pick(ReadSheets(file, fileName), entity);
        return Validate(picked, decisions ?? [], edits, skipped, matchingFixes, headerMappings, useMrpForZeroPrice) with
        {
            AppliedTokenDecisions = decisions ?? []
        };
    }

    /// <summary>
    /// Chooses the sheet and header row: within the first HeaderSearchRows non-blank rows of each
    /// sheet, the row with the most cells the kind's alias table knows wins, the earlier sheet and
    /// row on a tie. When no row knows any header, the first non-blank row of the first sheet that
    /// has one is the header, so the user can still map its columns. Skipped counts the non-blank
    /// rows above the header.
    /// </summary>
    static (string Name, List<(int, string[])> Rows, int HeaderRow, string Entity, int Skipped) Pick(
        IReadOnlyList<(string Name, List<(int, string[])> Rows)> sheets, string entity)
    {
        var aliases = entity == "items" ? ItemAliases : entity == "stock" ? StockAliases : entity == "outstanding" ? OutstandingAliases : entity == "ledgers" ? LedgerAliases : PartyAliases;
        (string Name, List<(int, string[])> Rows, int HeaderRow, int Above, int Known)? best = null;
        foreach (var sheet in sheets)
        {
            var above = 0;
            foreach (var row in sheet.Rows.Where(r => r.Item2.Any(c => c.Length > 0)).Take(HeaderSearchRows))
            {
                var known = row.Item2.Where(c => c.Length > 0).Select(NormalizeHeader).Distinct(StringComparer.Ordinal).Count(aliases.ContainsKey);
                if (best == null || known > best.Value.Known) best = (sheet.Name, sheet.Rows, row.Item1, above, known);
                above++;
            }
        }
        if (best == null) throw new ImportFileException("file_empty", "This file has no rows to add.");
        return (best.Value.Name, best.Value.Rows, best.Value.HeaderRow, entity, best.Value.Above);
    }

    /// <summary>
    /// Reads every sheet as (1-based source row number, trimmed cell texts), dropping empty cells at
    /// the end of a row and empty rows at the end of a sheet. A .csv name is read as CSV (UTF-8
    /// unless the file says otherwise, separator detected); anything else must be an Excel workbook
    /// (.xlsx or .xls, told apart by content).
    /// </summary>
    static List<(string Name, List<(int, string[])> Rows)> ReadSheets(byte[] file, string fileName)
    {
        if (file.Length == 0 || file.Length > MaxFileBytes) throw new ImportFileException("file_size", "Choose a file up to 5 MB.");
        var csv = fileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);
        if (!csv && file.Length > 4 && file[0] == (byte)'P' && file[1] == (byte)'K')
        {
            // Sums the sizes the zip declares before anything is unpacked.
            using var zip = new ZipArchive(new MemoryStream(file, writable: false), ZipArchiveMode.Read);
            if (zip.Entries.Sum(e => e.Length) > MaxUnpackedBytes) throw new ImportFileException("file_size", "This workbook is too large once opened. Save it as CSV and try again.");
        }
        // Excel's older files and CSV files name Windows code pages, which .NET reads only once the
        // code-page provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var sheets = new List<(string Name, List<(int, string[])> Rows)>();
        var cells = 0;
        var filledRows = 0;
        try
        {
            using var stream = new MemoryStream(file, writable: false);
            var configuration = new ExcelReaderConfiguration { FallbackEncoding = Encoding.UTF8 };
            using var reader = csv ? ExcelReaderFactory.CreateCsvReader(stream, configuration) : ExcelReaderFactory.CreateReader(stream, configuration);
            do
            {
                var rows = new List<(int, string[])>();
                var number = 0;
                var lastFilled = 0;
                while (reader.Read())
                {
                    number++;
                    var values = new string[reader.FieldCount];
                    var width = 0;
                    for (var i = 0; i < values.Length; i++)
                    {
                        values[i] = CellText(reader.GetValue(i));
                        if (values[i].Length == 0) continue;
                        width = i + 1;
                        if (values[i].Length > MaxCellCharacters) throw new ImportFileException("cell_too_long", $"A cell on row {number} has more than {MaxCellCharacters} characters. Shorten it and try again.");
                        if (++cells > MaxCells) throw new ImportFileException("too_many_cells", "This file has too many filled cells. Split it into smaller files.");
                    }
                    if (width > MaxColumns) throw new ImportFileException("too_many_columns", $"This file has more than {MaxColumns} columns. Keep only the columns you need.");
                    // Empty rows count for numbering but are kept only up to the last filled one.
                    rows.Add((number, values[..width]));
                    if (width == 0) continue;
                    lastFilled = number;
                    // The limit is on data rows, so one header row comes on top of it.
                    if (++filledRows > MaxRows + 1) throw new ImportFileException("too_many_rows", $"This file has more than {MaxRows:N0} rows. Split it into smaller files.");
                }
                rows.RemoveAll(r => r.Item1 > lastFilled);
                sheets.Add((reader.Name ?? "", rows));
            }
            while (reader.NextResult());
        }
        catch (ExcelReaderException) { throw new ImportFileException("file_unreadable", "Could not read this file. Save it as .xlsx or .csv and try again."); }
        return sheets;
    }

    /// <summary>
    /// Cell text as the dry run reads it: numbers in invariant form ("1250.5"), dates as yyyy-MM-dd
    /// (with the time only when there is one), and everything trimmed.
    /// </summary>
    static string CellText(object? value) => value switch
    {
        null => "",
        DateTime date => date.TimeOfDay == TimeSpan.Zero ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        IFormattable number => number.ToString(null, CultureInfo.InvariantCulture).Trim(),
        _ => value.ToString()?.Trim() ?? ""
    };
}
