/*
 * Converts an XML master export into UTF-8 CSV bytes, one row per stock item or per customer or
 * supplier ledger. Project reads the document forward with XmlReader, loads each matching
 * STOCKITEM or LEDGER element as an XElement, and passes it to ItemCells or PartyCells. Those
 * return cells, return null to skip the element, or throw ImportFileException to reject the whole
 * file. The shared helpers Text, Clean, Quantity and Rate read child values by case-insensitive
 * local name and normalise numbers. Counts of records and VOUCHER elements are checked only after
 * the loop, so any voucher rejects the file even when it also holds masters.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Meltedex.Billing.Api.Import;

public static class TallyXmlMasterProjector
{
    /// <summary>
    /// Upper bound of 41,943,040 bytes on the raw input, checked in Project before any parsing.
    /// </summary>
    public const int MaxMasterFileBytes = 40 * 1024 * 1024;
    /// <summary>
    /// Only rows actually returned count toward this limit; ledgers skipped with null do not.
    /// </summary>
    private const int MaxRecords = 10000;
    /// <summary>
    /// Column order must match the array built in ItemCells, which always writes an empty GST % and
    /// "0" for Opening Stock.
    /// </summary>
    private const string ItemHeader = "Item Name,Sale Price,Purchase Price,GST %,Opening Stock,Unit,HSN Code,Category,Item Code,Barcode";
    private const string PartyHeader = "Party Name,Party Type,GSTIN,Phone,City,Address";

    /// <summary>
    /// entity must be exactly "items" or "parties" (case-sensitive). Returns a header plus one
    /// LF-terminated row per record, with every cell quoted.
    /// </summary>
    public static byte[] Project(byte[] xml, string entity)
    {
        if (entity is not ("items" or "parties")) throw new ImportFileException("entity_required", "Choose Items or Parties for this XML file.");
        if (xml.Length == 0 || xml.Length > MaxMasterFileBytes) throw new ImportFileException("file_size", "Choose a master XML file up to 40 MB. Transaction files need a separate import.");
        // A cheap check that a '<' appears in the first 100 bytes; real validity is left to the
        // parser.
        var prefix = xml.AsSpan(0, Math.Min(xml.Length, 100));
        if (prefix.IndexOf((byte)'<') < 0) throw new ImportFileException("file_type", "Choose a Tally-compatible master XML file.");
        // DTDs are prohibited and there is no resolver, so a DOCTYPE raises XmlException, which is
        // mapped to file_invalid. Invalid control characters are let through here and stripped
        // later by Clean.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            CheckCharacters = false,
            IgnoreComments = true,
            MaxCharactersInDocument = 60_000_000,
            MaxCharactersFromEntities = 0
        };
        var builder = new StringBuilder(entity == "items" ? ItemHeader : PartyHeader);
        builder.Append('\n');
        // Set only by a root element named ENVELOPE; with any other root every element is skipped
        // and file_type is thrown after the loop.
        var foundEnvelope = false;
        var records = 0;
        var transactions = 0;
        try
        {
            using var ms = new MemoryStream(xml, writable: false);
            using var reader = XmlReader.Create(ms, settings);
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element) continue;
                if (reader.Depth == 0 && reader.LocalName.Equals("ENVELOPE", StringComparison.OrdinalIgnoreCase)) foundEnvelope = true;
                if (!foundEnvelope) continue;
                // Vouchers are only counted; reading goes on through their children, and the file
                // is rejected after the loop.
                if (reader.LocalName.Equals("VOUCHER", StringComparison.OrdinalIgnoreCase)) { transactions++; continue; }
                var expected = entity == "items" ? "STOCKITEM" : "LEDGER";
                if (!reader.LocalName.Equals(expected, StringComparison.OrdinalIgnoreCase)) continue;
                // Loading the subtree consumes the whole element and leaves the outer reader on
                // its end tag, so nested elements of the same name are not visited again.
                using var child = reader.ReadSubtree();
                var element = XElement.Load(child);
                var cells = entity == "items" ? ItemCells(element) : PartyCells(element);
                // Only PartyCells returns null, for ledgers outside the debtor and creditor
                // groups.
                if (cells is null) continue;
                if (++records > MaxRecords) throw new ImportFileException("file_too_large", "This XML has more than 10,000 records of this type.");
                builder.AppendJoin(',', cells.Select(Escape)).Append('\n');
                // Checks the character count during the loop to stop early; the UTF-8 byte count
                // is checked again at the end because non-ASCII text takes more bytes than
                // characters.
                if (builder.Length > 5 * 1024 * 1024) throw new ImportFileException("file_too_large", "This XML expands to too many details to review at once.");
            }
        }
        catch (ImportFileException) { throw; }
        catch (XmlException) { throw new ImportFileException("file_invalid", "This is not a readable Tally XML export."); }
        // Checks run in order: missing envelope, then vouchers, then no records.
        if (!foundEnvelope) throw new ImportFileException("file_type", "Choose a Tally-compatible master XML file.");
        if (transactions > 0) throw new ImportFileException("transactions_separate", "This file contains transactions. Choose a master file; bills need a separate import.");
        if (records == 0) throw new ImportFileException("masters_missing", $"No {(entity == "items" ? "items" : "customer or supplier parties")} were found in this XML.");
        var bytes = Encoding.UTF8.GetBytes(builder.ToString());
        if (bytes.Length > 5 * 1024 * 1024) throw new ImportFileException("file_too_large", "This XML expands to too many details to review at once.");
        return bytes;
    }

    /// <summary>
    /// Rejects the whole file on batch-wise items, allocations that are not the default,
    /// tax-inclusive prices, additional units or a non-zero opening quantity.
    /// </summary>
    private static string[]? ItemCells(XElement item)
    {
        var allocations = item.Descendants().Where(x => Is(x, "BATCHALLOCATIONS.LIST")).ToArray();
        if (Text(item, "ISBATCHWISEON").Equals("Yes", StringComparison.OrdinalIgnoreCase) || allocations.Any(x => !IsDefaultAllocation(x)))
            throw new ImportFileException("batch_not_supported", "This XML contains item batches. They need a batch-aware import.");
        if (Text(item, "INCLUSIVETAX").Equals("Yes", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(Text(item, "ADDITIONALUNITS")))
            throw new ImportFileException("item_details_ambiguous", "This XML contains tax-inclusive or multiple-unit items that need review before import.");
        var unit = Text(item, "BASEUNITS");
        var opening = Quantity(Text(item, "OPENINGBALANCE"), unit);
        // For example, with BASEUNITS "Nos", "0 Nos" becomes "0" and passes. "12 Pcs" is returned
        // unchanged because the units differ, so it throws.
        if (!decimal.TryParse(opening, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var openingValue) || openingValue != 0m) throw new ImportFileException("stock_snapshot_unavailable", "This XML has opening quantities, not current stock. Use a current-stock item export.");
        // A sale price is "" when there is no rate or when there are several distinct rates. Only
        // the purchase price defaults to "0".
        var sale = Rate(item, "STANDARDPRICELIST.LIST", unit);
        var purchase = Rate(item, "STANDARDCOSTLIST.LIST", unit);
        if (purchase.Length == 0) purchase = "0";
        // HSN is taken from any descendant. Two values that differ other than by case throw inside
        // Unique.
        var hsn = Unique(item.Descendants().Where(x => Is(x, "HSNCODE") || Is(x, "HSN")).Select(x => Clean(x.Value)));
        return [
            Name(item), sale, purchase, "", "0", unit, hsn, Text(item, "PARENT"),
            FirstText(item, "PARTNO", "STOCKITEMCODE"), FirstText(item, "BARCODE", "EAN")
        ];
    }

    /// <summary>
    /// The party type comes only from the exact PARENT groups below, compared case-insensitively.
    /// Ledgers in any other group are skipped silently.
    /// </summary>
    private static string[]? PartyCells(XElement ledger)
    {
        var parent = Text(ledger, "PARENT");
        var type = parent.Equals("Sundry Debtors", StringComparison.OrdinalIgnoreCase) ? "customer" :
            parent.Equals("Sundry Creditors", StringComparison.OrdinalIgnoreCase) ? "supplier" : null;
        if (type is null) return null;
        var opening = Text(ledger, "OPENINGBALANCE");
        // Any balance text that is not a parsable zero throws. For example, "0.00 Dr" passes,
        // while "1,500.00 Cr" and unparsable text both reject the file.
        if (opening.Length > 0 && !IsZeroBalance(opening))
            throw new ImportFileException("party_balance_not_supported", "This XML has party opening balances. They need an accounting import before these parties can be added safely.");
        // Collects ADDRESS elements from direct ADDRESS.LIST children, keeps the first four
        // non-empty lines and joins them with ", ".
        var address = ledger.Elements().Where(x => Is(x, "ADDRESS.LIST")).SelectMany(x => x.Descendants().Where(y => Is(y, "ADDRESS"))).Select(x => Clean(x.Value)).Where(x => x.Length > 0).Take(4);
        return [
            Name(ledger), type, FirstText(ledger, "PARTYGSTIN", "GSTIN"),
            FirstText(ledger, "LEDGERMOBILE", "LEDGERPHONE", "MOBILE", "PHONE"), FirstText(ledger, "CITY", "LEDGERCITY"),
            string.Join(", ", address)
        ];
    }

    /// <summary>
    /// An allocation is the default only when its batch is empty or "Primary Batch", its godown is
    /// empty or "Main Location", and it has no non-empty element whose name contains EXPIRY.
    /// </summary>
    private static bool IsDefaultAllocation(XElement allocation)
    {
        var batch = Text(allocation, "BATCHNAME");
        var godown = Text(allocation, "GODOWNNAME");
        return (batch.Length == 0 || batch.Equals("Primary Batch", StringComparison.OrdinalIgnoreCase)) &&
               (godown.Length == 0 || godown.Equals("Main Location", StringComparison.OrdinalIgnoreCase)) &&
               !allocation.Descendants().Any(x => x.Name.LocalName.Contains("EXPIRY", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(x.Value));
    }
    /// <summary>
    /// Reads RATE values from direct children named by list and normalises each through Quantity.
    /// For example, "120/Nos" with unit "Nos" gives "120". Duplicate strings are merged, and "" is
    /// returned unless exactly one value remains.
    /// </summary>
    private static string Rate(XElement item, string list, string unit)
    {
        var values = item.Elements().Where(x => Is(x, list)).SelectMany(x => x.Descendants()).Where(x => Is(x, "RATE")).Select(x => Clean(x.Value)).Where(x => x.Length > 0).Select(x => Quantity(x, unit)).Distinct(StringComparer.Ordinal).ToArray();
        return values.Length == 1 ? values[0] : "";
    }
    /// <summary>
    /// Accepts a number with optional sign and thousands commas, optionally followed by Dr or Cr.
    /// The regex has a 100 ms timeout.
    /// </summary>
    private static bool IsZeroBalance(string text)
    {
        var pieces = Regex.Match(text, @"^\s*([-+]?[0-9,]+(?:\.[0-9]+)?)\s*(?:Dr|Cr)?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        return pieces.Success && decimal.TryParse(pieces.Groups[1].Value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var val) && val == 0m;
    }
    /// <summary>
    /// Empty text counts as zero. Text that does not parse, or whose unit suffix differs from the
    /// base unit after NormalizeUnit, is returned unchanged so callers can detect it. For example,
    /// "5 Boxes" with unit "BOX" gives "5", but "10 Kg" with unit "Nos" stays "10 Kg".
    /// </summary>
    private static string Quantity(string source, string unit)
    {
        if (source.Length == 0) return "0";
        var pieces = Regex.Match(source, @"^\s*([-+]?[0-9,]+(?:\.[0-9]+)?)\s*(.*)$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        if (!pieces.Success || !decimal.TryParse(pieces.Groups[1].Value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var value)) return source;
        var suffix = pieces.Groups[2].Value.Trim();
        if (suffix.StartsWith('/')) suffix = suffix[1..].Trim();
        if (suffix.Length > 0 && !NormalizeUnit(suffix).Equals(NormalizeUnit(unit), StringComparison.OrdinalIgnoreCase)) return source;
        return value.ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Maps common spellings to one code; any other unit is simply upper-cased.
    /// </summary>
    private static string NormalizeUnit(string value) => value.Trim().ToUpperInvariant() switch
    {
        "PIECES" or "PCS" => "PCS", "METERS" or "METRES" or "MTR" => "MTR",
        "PKT" or "PACKS" or "PACKETS" => "PKT", "BOX" or "BOXES" => "BOX", var v => v
    };
    private static string Unique(IEnumerable<string> values)
    {
        // Taking two distinct values is enough to detect a conflict.
        var unique = values.Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(2).ToArray();
        if (unique.Length > 1) throw new ImportFileException("item_details_ambiguous", "This XML has changing item HSN details that need review before import.");
        return unique.FirstOrDefault() ?? "";
    }
    /// <summary>
    /// A NAME attribute takes precedence over a NAME child element.
    /// </summary>
    private static string Name(XElement element) => Clean(element.Attributes().FirstOrDefault(x => x.Name.LocalName.Equals("NAME", StringComparison.OrdinalIgnoreCase))?.Value ?? Text(element, "NAME"));
    /// <summary>
    /// Returns the first non-empty value, trying the names in the order given.
    /// </summary>
    private static string FirstText(XElement element, params string[] names) => names.Select(name => Text(element, name)).FirstOrDefault(x => x.Length > 0) ?? "";
    /// <summary>
    /// Looks only at direct children and uses the first match; a missing element yields "".
    /// </summary>
    private static string Text(XElement element, string name) => Clean(element.Elements().FirstOrDefault(x => Is(x, name))?.Value);
    /// <summary>
    /// Removes control characters except tab, LF and CR, then trims. Every value read passes
    /// through here, so the 512-character limit applies to each cell.
    /// </summary>
    private static string Clean(string? value)
    {
        var cleaned = new string((value ?? "")
            .Where(c => !char.IsControl(c) || c is '\t' or '\n' or '\r').ToArray()).Trim();
        if (cleaned.Length > 512) throw new ImportFileException("cell_too_long", "A detail in this XML is too long to review safely.");
        return cleaned;
    }
    /// <summary>
    /// Always quotes the cell and doubles any embedded quotes, so commas and line breaks stay
    /// inside one cell.
    /// </summary>
    private static string Escape(string value) => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    private static bool Is(XElement element, string name) => element.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase);
}
