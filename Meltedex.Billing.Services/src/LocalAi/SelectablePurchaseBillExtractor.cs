/*
 * Turns a PDF with selectable text into an extracted purchase bill by geometry and patterns alone.
 * Words are grouped into rows by height, a header row fixes the item table's columns, and each
 * data row becomes a line item until a totals row is met. Each page yields a ParsedPage with
 * header text, totals text, lines and a layout, and the layout carries forward so headerless pages
 * can continue the table. After all pages are read, ParseHeader and ParseTotals scan the joined
 * text, whose cells are separated by " | ", and ApplyPrintedGstRates places line tax by the bill's
 * states. Read then judges completeness, and TryExtract hands out the bill only when it is
 * complete.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Meltedex.Billing.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using WordExtractor = UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace Meltedex.Billing.Services.LocalAi;

// Reads purchase bills from PDFs with selectable text. On each page, the header row that names a
// description column and the most columns sets the table's columns. Words go to columns by one of
// four layouts, and the layout that yields the most well-formed item rows wins:
//   LeftEdges    — the last column whose left edge starts at or before the word.
//   RightAligned — a column whose right edge lies within three points of the word's right edge.
//   Projection   — blocks of touching data words across the table, each owned by the column it
//     overlaps most, else by the nearest column.
//   Midpoints    — splits halfway between adjacent columns' left edges.
// A page without a header reuses the previous page's layout as a continuation.
internal static partial class SelectablePurchaseBillExtractor
{
    /// <summary>
    /// Words whose Y values differ by at most 4 points share a row. A larger value would merge
    /// neighbouring lines; a smaller one would split a row whose words sit at slightly different
    /// heights.
    /// </summary>
    private const double RowTolerance = 4;
    /// <summary>
    /// Header words whose gap is at most 6 points form one phrase in Columns, so "Unit Rate" is
    /// looked up as "unitrate".
    /// </summary>
    private const double PhraseGap = 6;
    /// <summary>
    /// A description-only row may drop at most this many points below the previous item row and
    /// still count as that item's wrapped description.
    /// </summary>
    private const double WrapGap = 14;
    /// <summary>
    /// When Blocks merges data-word spans, a span starting within this distance of the current
    /// block's right edge extends that block.
    /// </summary>
    private const double WordSpace = 3.2;

    /// <summary>
    /// Each compacted spelling maps to one column key. Keys with a leading underscore have no line
    /// field of the same name: Line reads _amount into LineTotal, _gstRate into IgstRate, and
    /// _taxAmount into IgstAmount when no _igst cell exists. "no" and "total" are headings too, for
    /// serial and _amount.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Headings = BuildHeadings(
        new Dictionary<string, string[]>
        {
            ["serial"] = ["#", "sr", "sr.", "srno", "sno", "s.no", "sl", "slno", "no"],
            ["description"] = ["item", "items", "description", "particulars", "product", "itemdescription", "itemname", "productname", "descriptionofgoods", "particularsofgoods", "productdescription"],
            ["hsnSac"] = ["hsn", "sac", "hsn/sac", "hsncode", "hsn/saccode"],
            ["batchNumber"] = ["batch", "batchno", "batchnumber"], ["manufacturingDate"] = ["mfg", "mfgdate"], ["expiryDate"] = ["exp", "expiry", "expdate", "expirydate"],
            ["quantity"] = ["qty", "quantity"], ["freeQuantity"] = ["free", "freeqty"], ["packUnit"] = ["unit", "uom"],
            ["rate"] = ["rate", "unitrate", "price", "unitprice", "rateinclgst", "rateincgst"], ["discountPercent"] = ["disc", "disc%", "discount", "discount%", "dis%"],
            ["taxableValue"] = ["taxable", "taxablevalue", "taxableamt", "taxableamount"],
            ["_gstRate"] = ["gst", "gst%", "gstrate", "tax%", "taxrate"], ["_taxAmount"] = ["gstamt", "gstamount", "taxamt", "taxamount"],
            ["_cgst"] = ["cgst", "cgstamt"], ["_sgst"] = ["sgst", "sgstamt"], ["_igst"] = ["igst", "igstamt"],
            ["_amount"] = ["amount", "amt", "total", "linetotal", "netamount", "netamt"], ["mrp"] = ["mrp"],
        });

    /// <summary>
    /// When a cell in one of these columns holds digits, Score requires it to be a single token. A
    /// layout that drops two numbers into one such cell earns no point for that row.
    /// </summary>
    private static readonly HashSet<string> NumericKeys = ["quantity", "freeQuantity", "rate", "discountPercent", "taxableValue", "_gstRate", "_taxAmount", "_cgst", "_sgst", "_igst", "_amount", "mrp"];

    /// <summary>
    /// Returns null both when reading threw and when Read judged the result incomplete.
    /// </summary>
    public static ExtractedPurchaseBill? TryExtract(byte[] pdf)
    {
        var result = Read(pdf);
        return result is { Complete: true } ? result.Bill : null;
    }

    /// <summary>
    /// Every path here returns a result, so the page statuses are available even when Complete is
    /// false.
    /// </summary>
    public static SelectableReadResult? Read(byte[] pdf)
    {
        try
        {
            using var doc = PdfDocument.Open(pdf);
            var pages = new List<ParsedPage>();
            // Holds the most recent table layout. A page that yields none leaves it unchanged, so
            // a text-only page between two table pages does not break the continuation.
            TableLayout? carried = null;

            foreach (var page in doc.GetPages())
            {
                var parsed = ParsePage(page, carried);
                if (parsed.Layout != null) carried = parsed.Layout;
                pages.Add(parsed);
            }

            // Only pages that yielded table or continuation rows are marked "deterministic";
            // image, empty and no-items pages get "none".
            var statuses = pages.Select(p => new ExtractionPageStatus(p.Number, p.Kind, p.Lines.Count,
                p.Kind is "table" or "continuation" ? "deterministic" : "none")).ToList();

            // With no item lines on any page, no bill is built and the header and totals text is
            // never parsed.
            if (pages.All(p => p.Lines.Count == 0)) return new(null, statuses, false);

            var bill = new BillBuilder();
            foreach (var page in pages) bill.Lines.AddRange(page.Lines);
            // ParseHeader must run before ApplyPrintedGstRates, because that step needs the
            // supplier and place-of-supply state codes set here. ParseTotals reads only the pages'
            // totals text.
            ParseHeader(pages, bill);
            ParseTotals(string.Join('\n', pages.Select(x => x.Totals)), bill);
            ApplyPrintedGstRates(bill);
            var item = Build(bill, statuses);
            // Complete needs three things. No page may be an image. At least 80% of lines, rounded
            // up, must have description, quantity and rate; for 7 lines that is ceiling(5.6) = 6.
            // Finally there must be a supplier name or an invoice number, and a grand total.
            var complete = pages.All(p => p.Kind != "image") &&
                bill.Lines.Count(x => Present(x.Description) && Present(x.Quantity) && Present(x.Rate)) >= Math.Ceiling(bill.Lines.Count * 0.8m) &&
                (Present(bill.SupplierName) || Present(bill.InvoiceNumber)) && Present(bill.GrandTotal);

            return new(item, statuses, complete);
        }
        catch { return new(null, [], false); }
    }

    private static ExtractedPurchaseBill Build(BillBuilder b, IReadOnlyList<ExtractionPageStatus> pages) => new()
    {
        SupplierName = b.SupplierName, SupplierGstin = b.SupplierGstin, SupplierAddress = b.SupplierAddress, SupplierPincode = b.SupplierPincode, SupplierPhone = b.SupplierPhone,
        SupplierStateCode = b.SupplierStateCode, InvoiceNumber = b.InvoiceNumber, InvoiceDate = b.InvoiceDate, PlaceOfSupplyStateCode = b.PlaceOfSupplyStateCode,
        IsReverseCharge = b.IsReverseCharge, Irn = b.Irn, EwayBillNumber = b.EwayBillNumber, TaxableValue = b.TaxableValue, InvoiceDiscount = b.InvoiceDiscount,
        OtherCharges = b.OtherCharges, CgstRate = b.CgstRate, CgstAmount = b.CgstAmount, SgstRate = b.SgstRate, SgstAmount = b.SgstAmount,
        IgstRate = b.IgstRate, IgstAmount = b.IgstAmount, CessAmount = b.CessAmount, RoundOff = b.RoundOff, GrandTotal = b.GrandTotal,
        PrintedItemCount = b.PrintedItemCount, MultipleInvoicesSuspected = b.MultipleInvoices, Pages = pages, Lines = b.Lines, Evidence = b.Evidence,
    };

    /// <summary>
    /// Reads one page. A header row defines a fresh table; otherwise a carried layout is tried;
    /// otherwise the whole page is kept as plain text for the header and totals scans.
    /// </summary>
    private static ParsedPage ParsePage(Page page, TableLayout? carried)
    {
        // Y is the bottom of each word's box, so row grouping follows the text baseline.
        var rows = Rows(page.GetWords(WordExtractor.NearestNeighbourWordExtractor.Instance)
            .Where(x => !string.IsNullOrWhiteSpace(x.Text)).Select(x => new PdfWord(x.BoundingBox.Left, x.BoundingBox.Right, x.BoundingBox.Bottom, x.Text.Trim())));
        var wordCount = rows.Sum(x => x.Words.Count);
        // A page with fewer than 5 words is "image" if it holds images, else "empty". It returns
        // no layout, so the carried one survives, and an "image" page makes Read mark the bill
        // incomplete.
        if (wordCount < 5) return new ParsedPage(page.Number, page.GetImages().Any() ? "image" : "empty", "", "", [], wordCount, null);

        // The header row that names a description and the most columns wins.
        var headerIndex = -1;
        // Columns starts empty, so the first qualifying row needs only 3 columns. The strict
        // greater-than keeps the earliest row when two rows find the same count.
        var columns = new List<Column>();
        for (var i = 0; i < rows.Count; i++)
        {
            var found = Columns(rows[i]);
            if (found.Any(c => c.Key == "description") && found.Count >= 3 && found.Count > columns.Count)
            { headerIndex = i; columns = found; }
        }

        if (headerIndex >= 0)
        {
            // Holds every row below the header, footer included. Score, Blocks and TableLines each
            // stop at the first totals row.
            var dataRows = rows.Skip(headerIndex + 1).ToList();
            // All four layouts share the header columns, and blocks are computed only for
            // Projection. OrderByDescending is stable, so on a score tie the earlier entry in this
            // array wins, with LeftEdges first.
            var layout = new[]
            {
                new TableLayout(columns, Scheme.LeftEdges), new TableLayout(columns, Scheme.RightAligned),
                new TableLayout(columns, Scheme.Projection, Blocks(dataRows, columns)), new TableLayout(columns, Scheme.Midpoints),
            }.OrderByDescending(l => Score(dataRows, l)).First();
            var (lines, totalsAt) = TableLines(dataRows, layout, page.Number);
            // Header text is the rows above the header row, and totals text runs from the first
            // totals row down. With no totals row, totalsAt equals dataRows.Count and the totals
            // text is empty. A "no-items" page still returns its layout, so later pages can
            // continue the table.
            return new ParsedPage(page.Number, lines.Count > 0 ? "table" : "no-items", LayoutRows(rows.Take(headerIndex)), LayoutRows(dataRows.Skip(totalsAt)),
                lines, wordCount, layout, BuyerGstins(rows.Take(headerIndex).ToList()));
        }

        if (carried != null)
        {
            // A headerless page is read with the carried layout starting from its top row.
            var (lines, totalsAt) = TableLines(rows, carried, page.Number);
            if (lines.Count > 0)
            {
                // Finds the row that produced the first item, and rows above it become header
                // text. If that item absorbed a wrapped row, its evidence includes " / " and
                // matches no row, so the header text is empty.
                var hasHeader = rows.FindIndex(r => Joined(r) == lines[0].Evidence[0].ExactText);
                var header = hasHeader >= 0 ? hasHeader : 0;
                return new ParsedPage(page.Number, "continuation", LayoutRows(rows.Take(header)), LayoutRows(rows.Skip(totalsAt)), lines, wordCount, carried);
            }
        }

        // With neither a header nor usable carried rows, the whole page serves as both header and
        // totals text. Both scans therefore see it, and the returned null layout leaves the
        // carried layout unchanged.
        return new ParsedPage(page.Number, "no-items", LayoutRows(rows), LayoutRows(rows), [], wordCount, null, BuyerGstins(rows));
    }

    // Buyer GSTINs: any GSTIN to the right of a buyer-block label ("Buyer", "Party", "Bill to",
    // "Ship to", "Purchased by"); ParseHeader keeps them out of the supplier GSTIN.
    private static HashSet<string> BuyerGstins(List<PdfRow> rows)
    {
        var buyers = new HashSet<string>(StringComparer.Ordinal);
        if (rows.Count == 0) return buyers;
        // The leftmost word start across these rows is the margin against which a label's
        // indentation is measured.
        var left = rows.Min(r => r.Words[0].Left);
        for (var i = 0; i < rows.Count; i++)
        {
            var words = rows[i].Words;
            for (var w = 0; w < words.Count; w++)
            {
                // Trailing colons are trimmed, so "Buyer:" and "Bill to:" match.
                var word = words[w].Text.TrimEnd(':');
                var next = w + 1 < words.Count ? words[w + 1].Text.TrimEnd(':') : "";
                var marker = Regex.IsMatch(word, "(?i)^(buyer|party|recipient|consignee)$")
                    || (Regex.IsMatch(word, "(?i)^(bill|ship)$") && Regex.IsMatch(next, "(?i)^to$"))
                    || Regex.IsMatch(word, "(?i)^purchased$") && Regex.IsMatch(next, "(?i)^by$");
                if (!marker) continue;
                // A label at the header's left margin reads only its own row; an indented panel label
                // reads its own row and every row below, from five points left of the label on.
                var markerLeft = words[w].Left;
                // Example: with the margin at 30, a label starting at 35 (5 < 10) reads only its
                // own row. A label at 300 reads its row and every row below it, taking words that
                // start at 295 or later.
                foreach (var candidateRow in markerLeft - left < 10 ? rows.Skip(i).Take(1) : rows.Skip(i))
                    foreach (var wordOnRow in candidateRow.Words.Where(x => x.Left >= markerLeft - 5))
                    {
                        // Text is uppercased before matching, so a lowercase GSTIN is still
                        // caught. Every match joins the set.
                        var match = GstinPattern().Match(wordOnRow.Text.ToUpperInvariant());
                        if (match.Success) buyers.Add(match.Value);
                    }
            }
        }
        return buyers;
    }

    /// <summary>
    /// Counts rows that would become well-formed items under this layout. This is stricter than
    /// TableLines: quantity and rate must both parse as numbers, not just one of four cells holding
    /// a digit.
    /// </summary>
    private static int Score(List<PdfRow> rows, TableLayout layout)
    {
        var score = 0;
        var serial = layout.Columns.Any(c => c.Key == "serial");
        foreach (var row in rows)
        {
            var joined = Joined(row);
            // Rows from the totals section on never count toward a layout.
            if (TotalsStart().IsMatch(joined)) break;
            var cells = Cells(row, layout);
            // A numeric cell that holds digits must be a single token.
            var numeric = NumericKeys.Where(cells.ContainsKey).All(k => Regex.Matches(cells[k], @"\d").Count == 0 || cells[k].Split(' ', StringSplitOptions.RemoveEmptyEntries).Length == 1);
            // When the layout has a serial column, the serial cell must parse as an integer. An
            // empty serial cell yields null, which fails the parse.
            if (Present(Get(cells, "description")) && IsNumber(Get(cells, "quantity")) && IsNumber(Get(cells, "rate")) && numeric &&
                (!serial || int.TryParse(Get(cells, "serial"), out _))) score++;
        }
        return score;
    }

    /// <summary>
    /// Returns the items and the index of the first totals row, which is rows.Count when no totals
    /// row exists.
    /// </summary>
    private static (List<ExtractedPurchaseLine> Lines, int TotalsAt) TableLines(List<PdfRow> rows, TableLayout layout, int page)
    {
        var lines = new List<ExtractedPurchaseLine>();
        var serial = layout.Columns.Any(c => c.Key == "serial");
        var description = layout.Columns.FindIndex(c => c.Key == "description");
        var totalsAt = rows.Count;
        // Records the row that last produced or extended an item, so only the very next row can be
        // taken as a wrapped description.
        var lastIndex = -1;

        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var joined = Joined(row);
            // The first totals row ends the table, and nothing below it is read as an item.
            if (TotalsStart().IsMatch(joined)) { totalsAt = i; break; }
            var cells = Cells(row, layout);
            var serialNumber = Get(cells, "serial");
            // Counts how many of quantity, rate, _amount and taxableValue hold any digit. One is
            // enough for a row to become an item.
            var numbers = new[] { "quantity", "rate", "_amount", "taxableValue" }.Count(x => HasDigit(Get(cells, x)));

            if (Present(Get(cells, "description")) && numbers >= 1 && (!serial || int.TryParse(serialNumber, out _)))
            {
                lines.Add(Line(cells, page, joined));
                lastIndex = i;
            }
            else if (lines.Count > 0 && lastIndex == i - 1 && cells.Keys.All(k => k == "description") && description >= 0 &&
                     rows[i - 1].Y - row.Y <= WrapGap &&
                     row.Words.All(w => w.Left >= layout.Columns[description].Left - 2 && (description + 1 >= layout.Columns.Count || w.Left < layout.Columns[description + 1].Left)))
            {
                // A row is a wrap only if all of these hold. It follows an item row directly, and
                // all its words land in the description column. It sits at most WrapGap below, and
                // every word starts no more than two points left of that column and before the
                // next column. For example, a previous row at Y 500 and this row at 488 qualify
                // (12 ≤ 14); at 484 they do not.
                var existing = lines[^1];
                // The wrapped text is appended with a space. The single evidence entry becomes the
                // earlier text, " / " and this row, and every other field is kept.
                lines[^1] = Copy(existing, (existing.Description + " " + cells["description"]).Trim(), [new ExtractionEvidence(page, existing.Evidence[0].ExactText + " / " + joined)]);
                lastIndex = i;
            }
        }

        return (lines, totalsAt);
    }

    private static List<PdfRow> Rows(IEnumerable<PdfWord> words)
    {
        var rows = new List<PdfRow>();
        // PDF Y grows upward, so descending Y reads top to bottom. Each word joins the first row
        // whose stored Y is within RowTolerance. That Y is the first word's and never moves: with
        // a row at 700, a word at 697 joins it, but a word at 695 starts a new row.
        foreach (var word in words.OrderByDescending(x => x.Y).ThenBy(x => x.Left))
        {
            var row = rows.FirstOrDefault(x => Math.Abs(x.Y - word.Y) <= RowTolerance);
            if (row == null) rows.Add(new(word.Y, [word]));
            else row.Words.Add(word);
        }
        // Words reach a row in height order, so each row is re-sorted left to right.
        foreach (var row in rows) row.Words.Sort((a, b) => a.Left.CompareTo(b.Left));
        return rows.OrderByDescending(x => x.Y).ToList();
    }

    private static List<Column> Columns(PdfRow row)
    {
        var phrases = new List<List<PdfWord>>();
        foreach (var word in row.Words)
        {
            // A word continues the current phrase when its left edge is within PhraseGap of the
            // previous word's right edge.
            if (phrases.Count > 0 && word.Left - phrases[^1][^1].Right <= PhraseGap) phrases[^1].Add(word);
            else phrases.Add([word]);
        }

        // A whole phrase ("unit rate") maps through Headings first, else each of its words alone;
        // the first occurrence of a key wins.
        var columns = new List<Column>();
        foreach (var phrase in phrases)
        {
            // The whole phrase is compacted first. Its column spans from the first word's left
            // edge to the last word's right edge.
            if (Headings.TryGetValue(Compact(string.Concat(phrase.Select(w => w.Text))), out var key))
            { if (columns.All(c => c.Key != key)) columns.Add(new(key, phrase[0].Left, phrase[^1].Right)); continue; }

            // Example: "HSN" and "Qty" set close together form "hsnqty", which is no heading, so
            // "hsn" and "qty" are each taken alone.
            foreach (var word in phrase)
                if (Headings.TryGetValue(Compact(word.Text), out var single) && columns.All(c => c.Key != single))
                    columns.Add(new(single, word.Left, word.Right));
        }
        // Sorting by left edge keeps column indexes in page order. Midpoints, the left-edge rule
        // and the wrap test in TableLines all compare neighbouring indexes.
        return columns.OrderBy(c => c.Left).ToList();
    }

    /// <summary>
    /// Words of the same column are joined by single spaces in left-to-right order. Columns that
    /// receive no word are absent, so Get returns null for them.
    /// </summary>
    private static Dictionary<string, string> Cells(PdfRow row, TableLayout layout)
    {
        var columns = layout.Columns;
        var groups = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var word in row.Words)
        {
            var assigned = Assign(word, layout);
            var key = columns[assigned].Key;
            if (!groups.TryGetValue(key, out var values)) groups[key] = values = [];
            values.Add(word.Text);
        }
        return groups.ToDictionary(x => x.Key, x => string.Join(' ', x.Value), StringComparer.Ordinal);
    }

    // Merges the data words above the totals into horizontal blocks and gives each block to the
    // column it overlaps most, or to the nearest column when it overlaps none.
    private static List<Block> Blocks(List<PdfRow> rows, List<Column> columns)
    {
        var spans = new List<(double Left, double Right)>();
        foreach (var row in rows)
        {
            // Stopping at the totals row keeps summary figures from widening the blocks.
            if (TotalsStart().IsMatch(Joined(row))) break;
            spans.AddRange(row.Words.Select(w => (w.Left, w.Right)));
        }

        var merged = new List<(double Left, double Right)>();
        // Spans are merged in left-edge order. Example: block 100–140 and span 142–170 give
        // 100–170, but a span starting at 145 begins a new block, since 145 > 143.2.
        foreach (var span in spans.OrderBy(x => x.Left))
        {
            if (merged.Count > 0 && span.Left <= merged[^1].Right + WordSpace) merged[^1] = (merged[^1].Left, Math.Max(merged[^1].Right, span.Right));
            else merged.Add(span);
        }

        return merged.Select(m =>
        {
            // Overlap is negative for disjoint ranges, so a positive best overlap means the block
            // touches that column.
            var best = columns.Select((c, i) => (Index: i, Overlap: Math.Min(m.Right, c.Right) - Math.Max(m.Left, c.Left))).ToList().MaxBy(x => x.Overlap);
            var column = best.Overlap > 0
                ? best.Index
                : columns.Select((c, i) => (Index: i, Gap: Math.Max(0d, Math.Max(c.Left - m.Right, m.Left - c.Right)))).MinBy(x => x.Gap).Index;
            return new Block(m.Left, m.Right, column);
        }).ToList();
    }

    private static int Assign(PdfWord word, TableLayout layout)
    {
        // Each scheme returns as soon as it decides. Under RightAligned, a word matching no right
        // edge falls through to the left-edge rule at the end, and so does a Projection layout
        // without blocks.
        var columns = layout.Columns;
        // A word whose right edge lies within three points of a column's right edge joins that column.
        if (layout.Scheme == Scheme.RightAligned)
            for (var i = 0; i < columns.Count; i++)
                if (Math.Abs(columns[i].Right - word.Right) <= 3)
                    return i;

        // A word joins the column of the block holding its centre, else of the block whose centre
        // is nearest.
        if (layout.Scheme == Scheme.Projection && layout.Blocks is { Count: > 0 } blocks)
        {
            // The block test allows one point of slack on each side of the centre.
            var centre = (word.Left + word.Right) / 2;
            return blocks.FirstOrDefault(b => centre >= b.Left - 1 && centre <= b.Right + 1)?.Column
                ?? blocks.MinBy(b => Math.Abs((b.Left + b.Right) / 2 - centre))!.Column;
        }

        // Each adjacent pair splits halfway between their left edges; a serial column reaches only
        // twelve points past its own left edge.
        if (layout.Scheme == Scheme.Midpoints)
        {
            for (var i = 0; i < columns.Count - 1; i++)
            {
                // Example: columns at 20 (serial), 60 and 200 give boundaries at 32 and 130, so a
                // word starting at 40 goes to column 1 and one at 150 to column 2.
                var boundary = (columns[i].Left + columns[i + 1].Left) / 2;
                if (i == 0 && columns[0].Key == "serial") boundary = columns[0].Left + 12;
                if (word.Left < boundary) return i;
            }
            return columns.Count - 1;
        }

        // Otherwise the last column whose left edge starts no more than two points right of the word.
        var at = 0;
        // Example: with columns at 20 and 60, a word starting at 58 goes to column 1 (60 ≤ 60). A
        // word left of every column falls to column 0.
        for (var i = 0; i < columns.Count; i++) if (columns[i].Left <= word.Left + 2) at = i;
        return at;
    }

    /// <summary>
    /// Get already trims each cell and turns blank or dash-only cells into null.
    /// </summary>
    private static ExtractedPurchaseLine Line(Dictionary<string, string> cells, int page, string evidence)
    {
        var description = Get(cells, "description");
        var hsn = Get(cells, "hsnSac");
        // Only the first four- to eight-digit run counts as the code, and any text after it is
        // dropped. If the cell has no such run, it stays as printed.
        var fused = Hsn().Match(hsn ?? "");
        if (fused.Success && !string.Equals(fused.Value, hsn, StringComparison.Ordinal))
        {
            var prefix = hsn![..fused.Index].Trim();
            if (prefix.Length > 0) description = (description + " " + prefix).Trim();
            hsn = fused.Value;
        }
        // The printed GST rate is held as the IGST rate here; ApplyPrintedGstRates places it by the
        // bill's states.
        return new()
        {
            Serial = Get(cells, "serial"), Description = description, HsnSac = hsn, Quantity = Get(cells, "quantity"), FreeQuantity = Get(cells, "freeQuantity"),
            PackUnit = Get(cells, "packUnit"), Rate = Get(cells, "rate"), DiscountPercent = Get(cells, "discountPercent"), TaxableValue = Get(cells, "taxableValue"),
            BatchNumber = Get(cells, "batchNumber"), ManufacturingDate = Get(cells, "manufacturingDate"), ExpiryDate = Get(cells, "expiryDate"), Mrp = Get(cells, "mrp"),
            LineTotal = Get(cells, "_amount"), CgstAmount = Get(cells, "_cgst"), SgstAmount = Get(cells, "_sgst"), IgstAmount = Get(cells, "_igst") ?? Get(cells, "_taxAmount"),
            IgstRate = Get(cells, "_gstRate")?.Trim().TrimEnd('%'),
            Evidence = [new(page, evidence)],
        };
    }

    private static void ParseHeader(List<ParsedPage> pages, BillBuilder bill)
    {
        // Header fields are searched in every page's header and totals text.
        var text = string.Join('\n', pages.Select(x => x.Header + "\n" + x.Totals));
        // LayoutRows separates cells with "|", so these patterns accept ":" or "|" after a label
        // and find values printed in their own cell.
        bill.InvoiceNumber = InvoiceNumber(text);
        // A bare "date" label counts only when no letter precedes it. The value runs to the next
        // cell or the end of the line.
        bill.InvoiceDate = Match(text, @"(?im)(?:invoice\s*date|bill\s*date|dated|(?<![a-z])date)\s*[:|]\s*([^|\r\n]+?)\s*(?=\||$)");
        // The IRN must be exactly 64 hexadecimal characters after its label.
        bill.Irn = Match(text, @"(?im)\bIRN\s*[:|]\s*([a-f\d]{64})");
        bill.EwayBillNumber = Match(text, @"(?im)\bE-?Way\s+Bill\s+No\.?\s*[:|]\s*([a-z\d-]+)");
        bill.IsReverseCharge = Match(text, @"(?im)\bReverse\s+Charge\s*[:|]\s*([^|\r\n]+)");
        var printedPlace = Match(text, @"(?im)\bPlace\s+of\s+Supply\s*[:|]\s*([^|\r\n]+?)\s*(?=\||$)");
        // A standalone two-digit number is taken when GstStateCodes accepts it as a code.
        // Otherwise the whole value is compared with the state names, ignoring case. In "29-Name",
        // for example, the hyphen is a word boundary, so "29" is tried first.
        if (Present(printedPlace)) { var code = Regex.Match(printedPlace, @"\b\d{2}\b").Value; bill.PlaceOfSupplyStateCode = GstStateCodes.IsValidCode(code) ? code : GstStateCodes.All.FirstOrDefault(x => string.Equals(x.Name, printedPlace.Trim(), StringComparison.OrdinalIgnoreCase))?.Code; }
        // Each page's header is searched separately. More than one distinct invoice number,
        // ignoring case, marks the bill as possibly holding several invoices.
        var invoiceNumbers = pages.Select(p => InvoiceNumber(p.Header)).Where(Present).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        bill.MultipleInvoices = invoiceNumbers > 1;
        var buyers = pages.SelectMany(p => p.BuyerGstins ?? new HashSet<string>()).ToHashSet(StringComparer.Ordinal);
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A labelled supplier ("Sold by", "Supplier", "Seller", "Purchased from") wins; otherwise the
        // first cell that is no document title, supplier note or field label.
        for (var i = 0; i < lines.Length && bill.SupplierName == null; i++)
        {
            var cells = lines[i].Split('|');
            // The label is checked on the first cell, plus the second cell when the line has one,
            // so "Supplier | Name" and "Sold by: Name" both capture the name. A label standing
            // alone takes the first cell of the next line.
            var header = Regex.Match(cells[0].Trim() + (lines[i].Contains('|') ? " | " + cells[1].Trim() : ""), @"(?i)^(?:sold\s+by(?:\s*/\s*supplier)?|supplier|seller|purchased\s+from)\s*[:|]?\s*(?:\|\s*)?(.*)$");
            if (header.Success)
            {
                var value = header.Groups[1].Value.Trim();
                bill.SupplierName = value.Length > 0 ? value : (i + 1 < lines.Length ? lines[i + 1].Split('|')[0].Trim() : null);
            }
        }
        // The fallback is the first line whose first cell has at least two characters and is no
        // title, supplier note or line starting with a field label.
        bill.SupplierName ??= lines.Select(l => l.Split('|')[0].Trim()).FirstOrDefault(cell =>
            cell.Length > 1 && !DocumentTitle().IsMatch(cell) && !SupplierNote().IsMatch(cell) &&
            !Regex.IsMatch(cell, @"(?i)^(irn|ack\b|gstin|state|invoice|bill\s|date|dated)"));

        // The first GSTIN found wins, unless its cell or line starts with a buyer marker or a
        // buyer panel on any page listed it.
        foreach (var line in lines)
            foreach (var cell in line.Split('|'))
            {
                var match = GstinPattern().Match(cell.ToUpperInvariant());
                if (match.Success && !BuyerMarker().IsMatch(cell) && !BuyerMarker().IsMatch(line.Split('|')[0]) && !buyers.Contains(match.Value))
                    bill.SupplierGstin ??= match.Value;
            }
        if (Present(bill.SupplierGstin) && Gstin.IsValidFormat(bill.SupplierGstin)) bill.SupplierStateCode = Gstin.StateCodeOf(bill.SupplierGstin);
        else if (Match(text, @"(?im)^\s*State\s*[:|]\s*[^(\r\n|]*\((\d{2})\)") is { } p) bill.SupplierStateCode = p;

        // The address is the first cell of the line after the one whose first cell equals the
        // supplier name. It is kept only if it holds a six-digit number, and that number becomes
        // the pincode.
        var address = lines.Select(l => l.Split('|')[0].Trim()).SkipWhile(c => c != bill.SupplierName).Skip(1).FirstOrDefault();
        if (address != null && Regex.IsMatch(address, @"\b\d{6}\b") && !Regex.IsMatch(address, "(?i)^(gstin|state)"))
            (bill.SupplierAddress, bill.SupplierPincode) = (address, Regex.Match(address, @"\b\d{6}\b").Value);

        // The evidence quotes the invoice number, else the supplier GSTIN, else the supplier name.
        var quote = bill.InvoiceNumber ?? bill.SupplierGstin ?? bill.SupplierName;
        // The evidence is filed under page 1 whatever page the value came from.
        if (Present(quote))
            bill.Evidence.Add(new(1, quote!));
    }

    /// <summary>
    /// The value stops before a following "date" or "dated" word, a cell bar or the line end, so
    /// "Invoice No: 123 Date: …" yields "123".
    /// </summary>
    private static string? InvoiceNumber(string text) => Match(text, @"(?im)(?:invoice\s*no\.?|bill\s*no\.?|inv\.?\s*no\.?)\s*[:|]\s*(.+?)\s*(?=\s(?:date|dated)\b|\||$)");

    private static void ParseTotals(string totals, BillBuilder bill)
    {
        var charges = new List<string>();
        string? bareTotal = null;
        decimal totalCgst = 0, totalSgst = 0, totalIgst = 0;
        // The label is the first cell and the value the last. One-cell lines carry no value and
        // are skipped.
        foreach (var line in totals.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var columns = line.Split('|', StringSplitOptions.TrimEntries);
            if (columns.Length < 2) continue;
            var label = columns[0];
            var value = columns[^1];
            // A rate-wise summary row has a label like "18%" and at least five cells, with cells 2
            // to 4 read as CGST, SGST and IGST. Example: rows "5% | x | 10 | 10 | 0" and "12% | y
            // | 30 | 30 | 0" sum to CGST 40 and SGST 40. Earlier branches win, so the order of
            // this chain matters.
            if (columns.Length >= 5 && Regex.IsMatch(label, @"^\s*[\d.]+%\s*$") && TryDecimal(columns[2], out var c) && TryDecimal(columns[3], out var s) && TryDecimal(columns[4], out var g)) { totalCgst += c; totalSgst += s; totalIgst += g; }
            else if (Regex.IsMatch(label, @"(?i)^(no\.?\s*of\s*items|total\s*items|items)$")) bill.PrintedItemCount = value;
            else if (Regex.IsMatch(label, @"(?i)^(sub\s*total|taxable\s*(amount|value|amt))$")) bill.TaxableValue = value;
            else if (Regex.IsMatch(label, @"(?i)^(grand\s*total|net\s*payable|net\s*amount|amount\s*payable|bill\s*amount|invoice\s*(total|value))$")) bill.GrandTotal = value;
            // A bare "Total" is held back until the named totals are known.
            else if (Regex.IsMatch(label, @"(?i)^total$")) bareTotal = value;
            else if (label.Contains("discount", StringComparison.OrdinalIgnoreCase)) bill.InvoiceDiscount = value.Trim().TrimStart('-', '+');
            else if (Regex.IsMatch(label, @"(?i)freight|packing|other charges")) charges.Add(value);
            else if (Regex.IsMatch(label, @"(?i)round\s*off|rounding")) bill.RoundOff = value;
            // CGST/SGST/IGST/CESS labels may carry their own rate: "CGST @ 9%".
            else if (Regex.Match(label, @"(?i)^(?:add\s*:?\s*)?(CGST|SGST|IGST|CESS)(?:\s*@\s*([\d.]+)%|\s*amount)?$") is { Success: true } tax)
            {
                // A rate printed with the label fills the bill rate only once, but each later line
                // for the same tax replaces the amount.
                var kind = tax.Groups[1].Value.ToUpperInvariant();
                var rate = tax.Groups[2].Success ? tax.Groups[2].Value : null;
                if (kind == "CGST") { bill.CgstRate ??= rate; bill.CgstAmount = value; }
                else if (kind == "SGST") { bill.SgstRate ??= rate; bill.SgstAmount = value; }
                else if (kind == "IGST") { bill.IgstRate ??= rate; bill.IgstAmount = value; }
                else bill.CessAmount = value;
            }
        }
        // A bare Total stands in for a missing grand total, else for a missing taxable value; the
        // per-rate summary rows fill tax amounts that carry no label of their own.
        if (!Present(bill.GrandTotal)) bill.GrandTotal = bareTotal;
        else if (!Present(bill.TaxableValue)) bill.TaxableValue = bareTotal;
        // Summary sums are written with Money; for example, 40.50 becomes "40.5".
        if (!Present(bill.CgstAmount) && totalCgst > 0) bill.CgstAmount = Money(totalCgst);
        if (!Present(bill.SgstAmount) && totalSgst > 0) bill.SgstAmount = Money(totalSgst);
        if (!Present(bill.IgstAmount) && totalIgst > 0) bill.IgstAmount = Money(totalIgst);
        // A single freight, packing or other-charges line becomes OtherCharges. With two or more,
        // none is set.
        if (charges.Count == 1) bill.OtherCharges = charges[0];
    }

    private static void ApplyPrintedGstRates(BillBuilder bill)
    {
        var stateMatches = Present(bill.SupplierStateCode) && Present(bill.PlaceOfSupplyStateCode) &&
            string.Equals(bill.SupplierStateCode, bill.PlaceOfSupplyStateCode, StringComparison.Ordinal);
        // Inter-state needs both codes known and different. When either code is missing, both
        // flags are false.
        var interState = Present(bill.SupplierStateCode) && Present(bill.PlaceOfSupplyStateCode) && !stateMatches;
        for (var i = 0; i < bill.Lines.Count; i++)
        {
            // Example: a printed rate "18" on an intra-state bill becomes CGST 9 and SGST 9 with
            // no IGST rate, and an amount 25.25 splits into 12.63 (12.625 rounded away from zero)
            // and 12.62. When the rate is zero, unparseable or the states are unknown, all three
            // rates end up null.
            var line = bill.Lines[i];
            // A printed line rate becomes CGST and SGST halves on an intra-state bill, IGST on an
            // inter-state one, and nothing while the states are unknown.
            var igstEvidence = TryDecimal(line.IgstRate, out var igstRate) && igstRate > 0;
            // On an intra-state bill a single tax-amount cell is split into CGST and SGST.
            var legacyTax = Present(line.IgstAmount) && !Present(line.CgstAmount) && stateMatches && TryDecimal(line.IgstAmount, out var legacy) ? legacy : (decimal?)null;
            // CGST takes the rounded half and SGST the rest, so the halves add up to the printed amount.
            bill.Lines[i] = Copy(line,
                cgstRate: igstEvidence && stateMatches ? Money(igstRate / 2) : null,
                sgstRate: igstEvidence && stateMatches ? Money(igstRate / 2) : null,
                igstRate: igstEvidence && interState ? Money(igstRate) : null,
                cgstAmount: legacyTax is { } L ? Money(Math.Round(L / 2, 2, MidpointRounding.AwayFromZero)) : line.CgstAmount,
                sgstAmount: legacyTax is { } L1 ? Money(L1 - Math.Round(L1 / 2, 2, MidpointRounding.AwayFromZero)) : line.SgstAmount,
                igstAmount: legacyTax is null ? line.IgstAmount : null);
        }
    }

    /// <summary>
    /// The "\0" defaults mean "not supplied, keep x's value", so callers can pass null to clear a
    /// tax field. Description and evidence treat null as "keep", so they cannot be cleared here.
    /// </summary>
    private static ExtractedPurchaseLine Copy(ExtractedPurchaseLine x, string? description = null, IReadOnlyList<ExtractionEvidence>? evidence = null,
        string? cgstRate = "\0", string? sgstRate = "\0", string? igstRate = "\0", string? cgstAmount = "\0", string? sgstAmount = "\0", string? igstAmount = "\0") => new()
    {
        Serial = x.Serial, Description = description ?? x.Description, SupplierItemCode = x.SupplierItemCode, HsnSac = x.HsnSac, Quantity = x.Quantity,
        FreeQuantity = x.FreeQuantity, PackQuantity = x.PackQuantity, PackUnit = x.PackUnit, LooseUnit = x.LooseUnit, UnitsPerPack = x.UnitsPerPack, Rate = x.Rate,
        DiscountPercent = x.DiscountPercent, DiscountAmount = x.DiscountAmount, TaxableValue = x.TaxableValue, CgstRate = cgstRate == "\0" ? x.CgstRate : cgstRate,
        CgstAmount = cgstAmount == "\0" ? x.CgstAmount : cgstAmount, SgstRate = sgstRate == "\0" ? x.SgstRate : sgstRate, SgstAmount = sgstAmount == "\0" ? x.SgstAmount : sgstAmount,
        IgstRate = igstRate == "\0" ? x.IgstRate : igstRate, IgstAmount = igstAmount == "\0" ? x.IgstAmount : igstAmount, CessAmount = x.CessAmount, LineTotal = x.LineTotal, BatchNumber = x.BatchNumber,
        ManufacturingDate = x.ManufacturingDate, ExpiryDate = x.ExpiryDate, Mrp = x.Mrp, Evidence = evidence ?? x.Evidence,
    };

    private static IReadOnlyDictionary<string, string> BuildHeadings(Dictionary<string, string[]> source)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // Spellings are compacted before storing, so "s.no" and "sno" share one entry. A spelling
        // listed under two keys goes to the later key.
        foreach (var (key, values) in source) foreach (var value in values) map[Compact(value)] = key;
        return map;
    }

    /// <summary>
    /// Lowercases text and keeps only letters, digits, %, # and /; for example, "Disc. %" becomes
    /// "disc%".
    /// </summary>
    private static string Compact(string text) => Regex.Replace(text.ToLowerInvariant(), "[^a-z0-9%#/]", "");
    /// <summary>
    /// Trims, drops one trailing percent sign and all commas, then parses with invariant culture;
    /// "1,250.50%" gives 1250.50.
    /// </summary>
    private static bool TryDecimal(string? value, out decimal result) => decimal.TryParse(value?.Trim().TrimEnd('%').Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out result);
    private static bool IsNumber(string? value) => TryDecimal(value, out _);
    /// <summary>
    /// Writes at most two decimals without trailing zeros: 9.00 becomes "9" and 12.50 becomes
    /// "12.5".
    /// </summary>
    private static string Money(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    private static string Joined(PdfRow row) => string.Join(' ', row.Words.Select(x => x.Text));
    /// <summary>
    /// Each row becomes one text line in which words within 22 points of the previous word's right
    /// edge share a cell. Cells are joined with " | ", the separator ParseHeader and ParseTotals
    /// split on.
    /// </summary>
    private static string LayoutRows(IEnumerable<PdfRow> rows) => string.Join('\n', rows.Select(row =>
    {
        var phrases = new List<List<string>>();
        double? previous = null;
        foreach (var word in row.Words)
        {
            if (previous != null && word.Left - previous <= 22) phrases[^1].Add(word.Text);
            else phrases.Add([word.Text]);
            previous = word.Right;
        }
        return string.Join(" | ", phrases.Select(x => string.Join(' ', x)));
    }));
    /// <summary>
    /// Returns the trimmed cell, or null when it is missing, blank or made only of hyphens, en
    /// dashes or em dashes.
    /// </summary>
    private static string? Get(IReadOnlyDictionary<string, string> cells, string name) => cells.TryGetValue(name, out var value) && Present(value) && !Regex.IsMatch(value.Trim(), @"^[-–—]+$") ? value.Trim() : null;
    /// <summary>
    /// Returns the first capture group that matched, trimmed, skipping the whole-match group. No
    /// match, or an empty capture, gives null.
    /// </summary>
    private static string? Match(string text, string pattern) => Regex.Match(text, pattern).Groups.Cast<Group>().Skip(1).FirstOrDefault(x => x.Success)?.Value.Trim() is { Length: > 0 } value ? value : null;
    private static bool Present(string? value) => !string.IsNullOrWhiteSpace(value);
    private static bool HasDigit(string? value) => value?.Any(char.IsDigit) == true;

    private enum Scheme { LeftEdges, RightAligned, Projection, Midpoints }
    /// <summary>
    /// Left and Right are box edges and Y is the box bottom, all in PDF points with Y growing
    /// upward.
    /// </summary>
    private sealed record PdfWord(double Left, double Right, double Y, string Text);
    private sealed record PdfRow(double Y, List<PdfWord> Words);
    private sealed record Column(string Key, double Left, double Right);
    /// <summary>
    /// Column is an index into the layout's column list, not a key.
    /// </summary>
    private sealed record Block(double Left, double Right, int Column);
    private sealed record TableLayout(List<Column> Columns, Scheme Scheme, List<Block>? Blocks = null);
    /// <summary>
    /// Kind is one of image, empty, table, continuation or no-items. Header and Totals hold
    /// LayoutRows text.
    /// </summary>
    private sealed record ParsedPage(int Number, string Kind, string Header, string Totals, List<ExtractedPurchaseLine> Lines, int WordCount, TableLayout? Layout, IReadOnlySet<string>? BuyerGstins = null);
    /// <summary>
    /// Holds every field as printed text until Build copies it out. ParseHeader, ParseTotals and
    /// ApplyPrintedGstRates fill it in that order.
    /// </summary>
    private sealed class BillBuilder
    {
        public string? SupplierName, SupplierGstin, SupplierAddress, SupplierPincode, SupplierPhone, SupplierStateCode, InvoiceNumber, InvoiceDate,
            PlaceOfSupplyStateCode, IsReverseCharge, Irn, EwayBillNumber, TaxableValue, InvoiceDiscount, OtherCharges, CgstRate, CgstAmount,
            SgstRate, SgstAmount, IgstRate, IgstAmount, CessAmount, RoundOff, GrandTotal, PrintedItemCount;
        public bool MultipleInvoices;
        public readonly List<ExtractedPurchaseLine> Lines = [];
        public readonly List<ExtractionEvidence> Evidence = [];
    }

    /// <summary>
    /// Matches only at the start of a row's joined text, ignoring case. A row beginning with
    /// "Total" or "Items " therefore ends the item table.
    /// </summary>
    [GeneratedRegex(@"^(sub\s*total|subtotal|less:|add:|add\s+(cgst|sgst|igst)|round\s*off|rounding|grand\s*total|net\s*payable|net\s*amount|taxable\s*amount|tax\s*summary|rate-wise\s*tax|no\.?\s*of\s*items|total\s*items|items\s|total\b)", RegexOptions.IgnoreCase)]
    private static partial Regex TotalsStart();

    // A four- to eight-digit HSN code inside the HSN cell; any text before it belongs to the description.
    [GeneratedRegex(@"\b\d{4,8}\b")]
    private static partial Regex Hsn();
    /// <summary>
    /// A first cell starting with one of these titles is never taken as the supplier name.
    /// </summary>
    [GeneratedRegex(@"(?i)^(tax\s+invoice|bill\s+of\s+supply|invoice|retail\s+invoice|original|duplicate|triplicate|credit\s+memo|cash\s+memo)\b")]
    private static partial Regex DocumentTitle();
    /// <summary>
    /// Unlike TotalsStart, this may match anywhere in a cell, so any cell or line mentioning a
    /// buyer label is skipped as a supplier GSTIN source.
    /// </summary>
    [GeneratedRegex(@"(?i)(bill\s+to|buyer|party\s*:|recipient|purchased\s+by|ship\s+to|consignee)")]
    private static partial Regex BuyerMarker();
    /// <summary>
    /// Matches the fifteen-character shape: two digits, five letters, four digits, a letter, a
    /// non-zero digit or letter, the letter Z, and one digit or letter.
    /// </summary>
    [GeneratedRegex(@"\b\d{2}[A-Z]{5}\d{4}[A-Z][1-9A-Z]Z[0-9A-Z]\b")]
    private static partial Regex GstinPattern();
    /// <summary>
    /// Lines starting with these notes are skipped by the supplier-name fallback.
    /// </summary>
    [GeneratedRegex(@"(?i)^(drug\s+licen[cs]e|d\.?l\.?\s*no|composition taxable|this is a simplified)")]
    private static partial Regex SupplierNote();
}
