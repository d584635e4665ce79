/*
 * Checks a parsed sheet against one import kind (items, parties, stock, outstanding bills or
 * ledgers) without saving anything. Validate maps each header through the kind's alias table, then
 * through user-confirmed header mappings, and refuses whole files whose column mix is ambiguous or
 * unsupported. It then walks every data row, applying unit folding, matching fixes, per-row edits,
 * token decisions and numeric checks before the kind-specific cross-field rules. Row issues are
 * grouped by field and value in GroupIssues and returned with previews, counts and column profiles
 * in one ImportDryRunResult. GuessEntity, MergeIssueGroups and RowsOfGroups reuse that result to
 * pick a kind, merge later issues and turn chosen groups back into row numbers.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ExcelDataReader;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.Api.Import;

public static partial class ImportDryRunService
{
    /// <summary>
    /// 5 × 1024 × 1024 gives 5,242,880 bytes; the constant is public, so other code can read the
    /// same limit.
    /// </summary>
    public const int MaxFileBytes = 5 * 1024 * 1024;
    private const int MaxRows = 10000;
    private const int MaxColumns = 64;
    private const int MaxCells = 100000;
    private const int MaxCellCharacters = 512;
    /// <summary>
    /// Shared text for a negative or non-numeric value in a numeric field, used both by
    /// UnusualValueIssue and by the numeric check in Validate, so both failures read the same.
    /// </summary>
    const string NumberMessage = "Enter a number, 0 or more.";
    /// <summary>
    /// Caps how many groups GroupIssues returns, how many keys RowsOfGroups accepts, and how many
    /// sample values each unmapped column contributes to the header profiles.
    /// </summary>
    public const int MaxIssueGroups = 100;

    /// <summary>
    /// Returns the distinct target names a kind can map to, i.e. the values of its alias table. Any
    /// entity string that matches none of the named kinds falls back to the party table, so an
    /// unknown kind behaves as parties. Validate uses this set to check user header mappings and to
    /// fill AvailableTargets.
    /// </summary>
    public static IReadOnlySet<string> Targets(string entity)
    {
        var aliases = entity == "items" ? ItemAliases : entity == "stock" ? StockAliases : entity == "outstanding" ? OutstandingAliases : entity == "ledgers" ? LedgerAliases : PartyAliases;
        // Ordinal set, so targets must match case exactly; many aliases share one target and
        // collapse to a single entry here.
        return aliases.Values.ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Builds the lookup key for the alias tables. It applies compatibility normalisation (FormKC,
    /// which turns full-width letters into plain ones), masks anything PrivateHeader matches as
    /// [private], turns runs of hyphens, underscores, Unicode dashes and the minus sign into one
    /// space, then trims, lower-cases and collapses whitespace. For example "Item_Name" becomes
    /// "item name" and "GST–Rate %" becomes "gst rate %". Masking runs before lower-casing, which
    /// is why PrivateHeader carries IgnoreCase.
    /// </summary>
    public static string NormalizeHeader(string value) => Regex.Replace(Regex.Replace(PrivateHeader.Replace(value.Normalize(NormalizationForm.FormKC), "[private]"), @"[-_\u2010-\u2015\u2212]+", " ").Trim().ToLowerInvariant(), @"\s+", " ");

    /// <summary>
    /// Picks the message for a value that is neither a baseline token nor conforming and has no
    /// usable decision. Numeric targets are tested before the switch and always get the shared
    /// number message and code. GSTIN, phone and party type get their own codes, and any other
    /// field gets a generic message with a null code.
    /// </summary>
    static ImportIssue UnusualValueIssue(int row, string target) => ImportTokenRules.IsNumeric(target) ? new ImportIssue(row, target, NumberMessage, "invalid_nonnegative_number") : target switch
    {
        "party.gstin" => new ImportIssue(row, target, "Not a GSTIN. A GSTIN has 15 letters and digits, like 27AAPFU0939F1ZV.", "invalid_gstin"),
        "party.phone" => new ImportIssue(row, target, "Not a phone number.", "invalid_phone"),
        "party.type" => new ImportIssue(row, target, "Write Customer, Supplier or Both.", "invalid_party_type"),
        _ => new ImportIssue(row, target, "This value cannot be used. Type the right one.", null)
    };

    /// <summary>
    /// Reads loosely formatted numbers. Placeholders known to ImportTokenRules count as zero and
    /// come back lower-cased in zeroToken. Otherwise the code strips a leading rupee sign or
    /// "Rs"/"Rs." prefix, one trailing percent sign, every comma and any "/-", then parses with the
    /// invariant culture, allowing only a sign and a decimal point. For example " Rs. 1,250/- " is
    /// reduced to "1250" and parses to 1250, and "18%" parses to 18. "1e3" fails because exponents
    /// are not allowed. Negative numbers do parse, so every caller checks the sign itself.
    /// </summary>
    public static bool TryNumeric(string value, out decimal parsed, out string? zeroToken)
    {
        var trimmed = value.Trim();
        // The placeholder test sees the trimmed text before any currency, percent or comma
        // stripping.
        if (ImportTokenRules.IsPlaceholder(trimmed)) { parsed = 0; zeroToken = trimmed.ToLowerInvariant(); return true; }
        // zeroToken is null for every non-placeholder outcome, whether the parse succeeds or
        // fails.
        zeroToken = null;
        trimmed = Regex.Replace(trimmed, @"^(?:₹|rs\.?\s*)", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Trim();
        if (trimmed.EndsWith('%')) trimmed = trimmed[..^1].Trim();
        trimmed = trimmed.Replace(",", "", StringComparison.Ordinal).Replace("/-", "", StringComparison.Ordinal).Trim();
        return decimal.TryParse(trimmed, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out parsed);
    }

    /// <summary>
    /// Runs the full dry run for one picked sheet. picked holds the sheet name, every row as
    /// (source row number, cells), the header's row number and the kind. decisions, edits (keyed by
    /// row and target), skipped row numbers, matchingFixes (keyed by target and lower-cased raw
    /// value) and headerMappings carry the user's earlier choices. useMrpForZeroPrice turns on the
    /// MRP fallback for missing selling prices. File-level problems throw ImportFileException, and
    /// row-level problems become issues on the returned result.
    /// </summary>
    private static ImportDryRunResult Validate((string Name, List<(int, string[])> Rows, int HeaderRow, string Entity, int Skipped) picked, IReadOnlyList<ImportTokenDecision> decisions, IReadOnlyDictionary<(int Row, string Field), string>? edits, IReadOnlySet<int>? skipped, IReadOnlyDictionary<(string Field, string Raw), string>? matchingFixes, IReadOnlyList<ImportHeaderMapping>? headerMappings, bool useMrpForZeroPrice)
    {
        var aliases = picked.Entity == "items" ? ItemAliases : picked.Entity == "stock" ? StockAliases : picked.Entity == "outstanding" ? OutstandingAliases : picked.Entity == "ledgers" ? LedgerAliases : PartyAliases;
        // Single throws unless exactly one row carries the header row number, so picked must
        // contain its header row once.
        var header = picked.Rows.Single(r => r.Item1 == picked.HeaderRow).Item2;
        // This set is used only to recognise known source layouts by their exact normalised header
        // names.
        var headerSet = header.Select(NormalizeHeader).ToHashSet(StringComparer.Ordinal);
        // Products-layout check, which needs all four headers itemcode, p.rate, m.r.p. and igst.
        // It makes a plain "rate" column the selling price and sets SourceSoftware.
        var isMargProducts = picked.Entity == "items" && new[] { "itemcode", "p.rate", "m.r.p.", "igst" }.All(headerSet.Contains);
        // A second layout check, which needs "item name*" plus one of two unit-conversion headers.
        // It only affects SourceSoftware.
        var isVyaparItems = picked.Entity == "items" && headerSet.Contains("item name*") && (headerSet.Contains("base unit (x)") || headerSet.Contains("conversion rate (n) (x = ny)"));
        // A null mapping list is treated as empty, so a first run relies on the aliases alone.
        headerMappings ??= [];
        // User mappings are refused as a whole if any points outside the header, was made for
        // different header text than the column now holds, names a target this kind lacks, or
        // covers a header the alias table already maps. Duplicate columns, duplicate targets or
        // more than MaxColumns entries also fail. This ties every mapping to the exact layout it
        // was suggested for.
        if (headerMappings.Count > MaxColumns || headerMappings.Any(m => m.SourceColumn < 1 || m.SourceColumn > header.Length || m.NormalizedHeader != NormalizeHeader(header[m.SourceColumn - 1]) || !Targets(picked.Entity).Contains(m.Target) || aliases.ContainsKey(m.NormalizedHeader)) || headerMappings.Select(m => m.SourceColumn).Distinct().Count() != headerMappings.Count || headerMappings.Select(m => m.Target).Distinct(StringComparer.Ordinal).Count() != headerMappings.Count) throw new ImportFileException("header_mapping_invalid", "The suggested columns do not match this file.");
        // Each column gets a 1-based SourceColumn and a target chosen in this order: the
        // products-layout "rate" override, then the alias table, then a user mapping for that
        // column, and otherwise null (unmapped).
        var columns = header.Select((h, i) => new ImportColumn(i + 1, h, NormalizeHeader(h), isMargProducts && NormalizeHeader(h) == "rate" ? "item.sellingPrice" : aliases.GetValueOrDefault(NormalizeHeader(h)) ?? headerMappings.FirstOrDefault(m => m.SourceColumn == i + 1)?.Target)).ToArray();
        // Two columns feeding one target would make a row's value depend on column order, so the
        // file is refused.
        if (columns.Where(c => c.Target != null).GroupBy(c => c.Target!).Any(group => group.Count() > 1)) throw new ImportFileException("headers_ambiguous", "This file has more than one column for the same detail.");
        if (picked.Entity == "items")
        {
            // For items, an unmapped column whose header mentions batch, lot, expiry, pack, loose
            // units, conversion, perishable, manufacture or strip stops the import, but only when
            // some data row has a value in it; an empty column of that kind is ignored. The 100 ms
            // timeout bounds each regex match.
            if (columns.Any(c => c.Target == null && Regex.IsMatch(c.NormalizedHeader, @"\b(batch\w*|lot|expir\w*|pack\w*|loose|conversion|perishable|mfg|manufactur\w*|strip)\b|\bexp date\b|\balternate units\b|\badditional units\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)) && picked.Rows.Any(r => r.Item1 > picked.HeaderRow && r.Item2.Length >= c.SourceColumn && !string.IsNullOrWhiteSpace(r.Item2[c.SourceColumn - 1])))) throw new ImportFileException("pack_batch_not_supported", "This file has pack, batch or expiry details that cannot be added safely yet.");
        }
        // An unmapped "inclusive of tax" column that holds data blocks an items file, because
        // prices are read as given and no tax-mode conversion is done in this code.
        if (picked.Entity == "items" && columns.Any(c => c.Target == null && c.NormalizedHeader == "inclusive of tax" && picked.Rows.Any(r => r.Item1 > picked.HeaderRow && r.Item2.Length >= c.SourceColumn && !string.IsNullOrWhiteSpace(r.Item2[c.SourceColumn - 1]))))
            throw new ImportFileException("tax_mode_not_supported", "This file has tax-inclusive prices that need review before import.");
        // The same data-bearing rule applies to stock files, with a narrower word list.
        if (picked.Entity == "stock" && columns.Any(c => c.Target == null && Regex.IsMatch(c.NormalizedHeader, @"\b(batch\w*|lot|expir\w*|pack\w*|loose|conversion)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)) && picked.Rows.Any(r => r.Item1 > picked.HeaderRow && r.Item2.Length >= c.SourceColumn && !string.IsNullOrWhiteSpace(r.Item2[c.SourceColumn - 1]))))
            throw new ImportFileException("stock_columns_unknown", "This stock file has batch or pack details we cannot read safely.");
        // A ledger file must use either the debit/credit pair or the amount/side pair. The row
        // loop derives ledger.amount and ledger.type from debit and credit, so the two layouts
        // would otherwise compete for the same fields.
        if (picked.Entity == "ledgers" && columns.Any(c => c.Target is "ledger.debit" or "ledger.credit") && columns.Any(c => c.Target is "ledger.amount" or "ledger.type"))
            throw new ImportFileException("ledger_columns_ambiguous", "Use either debit and credit columns, or one amount with its debit/credit side.");
        // If any batch, expiry or batch-MRP column holds data, a batch-number column and some
        // opening-stock column (units, packs or loose) must also be mapped.
        if (picked.Entity == "items" && columns.Any(c => c.Target is "item.batchNumber" or "item.expiry" or "item.batchMrp" && picked.Rows.Any(r => r.Item1 > picked.HeaderRow && r.Item2.Length >= c.SourceColumn && !string.IsNullOrWhiteSpace(r.Item2[c.SourceColumn - 1]))) && (!columns.Any(c => c.Target == "item.batchNumber") || !columns.Any(c => c.Target is "item.stock" or "item.openingPacks" or "item.openingLoose")))
            throw new ImportFileException("batch_columns_missing", "Add batch number and opening stock columns before importing batches.");
        // True only when a pack column actually holds data in some row; pack columns that are
        // mapped but empty leave the file on the plain-unit path.
        var hasPackUnits = picked.Entity == "items" && columns.Any(c => c.Target is "item.packName" or "item.unitsPerPack" or "item.openingPacks" or "item.openingLoose" && picked.Rows.Any(r => r.Item1 > picked.HeaderRow && r.Item2.Length >= c.SourceColumn && !string.IsNullOrWhiteSpace(r.Item2[c.SourceColumn - 1])));
        // Used later to require a unit on every row that has opening stock.
        var hasUnitColumn = picked.Entity == "items" && columns.Any(c => c.Target == "item.unit");
        if (hasPackUnits)
        {
            // Packed items need the loose unit, pack name and units-per-pack columns together, so
            // that stock can be expressed in loose units.
            if (!columns.Any(c => c.Target == "item.packName") || !columns.Any(c => c.Target == "item.unitsPerPack") || !columns.Any(c => c.Target == "item.unit")) throw new ImportFileException("pack_columns_missing", "Add Unit, Pack name and Units per pack columns before importing packs.");
            // Every price column's header must end with "per unit", which the per-unit aliases
            // provide, so a price is never read as a pack price. For example "mrp" fails here
            // while "mrp per unit" passes.
            if (columns.Any(c => c.Target is "item.sellingPrice" or "item.purchasePrice" or "item.mrp" or "item.batchMrp" && !c.NormalizedHeader.EndsWith("per unit", StringComparison.Ordinal))) throw new ImportFileException("pack_prices_ambiguous", "For packed items, label price columns as price per unit.");
            // A stock column must be labelled in units.
            if (columns.Any(c => c.Target == "item.stock" && c.NormalizedHeader is not ("stock in units" or "opening stock in units"))) throw new ImportFileException("pack_stock_ambiguous", "For packed items, use Opening packs and Opening loose qty, or label stock as units.");
            // A units stock column cannot sit beside pack or loose columns, because the row loop
            // computes item.stock from packs and loose only when no stock column exists.
            if (columns.Any(c => c.Target == "item.stock") && columns.Any(c => c.Target is "item.openingPacks" or "item.openingLoose")) throw new ImportFileException("pack_stock_ambiguous", "Use either stock in units or pack and loose quantities, not both.");
        }
        // Gathers every trimmed name and address cell, compared case-insensitively. An unusual
        // value equal to one of these is reported as not eligible in the token profiles.
        var identityValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in columns.Where(c => c.Target is "item.name" or "party.name" or "party.address"))
            foreach (var it in picked.Rows.Where(r => r.Item1 > picked.HeaderRow && r.Item2.Length >= column.SourceColumn)) identityValues.Add(it.Item2[column.SourceColumn - 1].Trim());
        // The fingerprint covers only the kind and the normalised headers in order, so two files
        // with the same layout share it whatever their rows hold. SHA-256 gives 64 lower-case hex
        // characters.
        var fileIdentity = picked.Entity + "\n" + string.Join("\n", columns.Select(c => c.NormalizedHeader));
        var headerFingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fileIdentity))).ToLowerInvariant();
        // issues keeps at most 1500 entries. AllIssues on the result is built from issueGroupParts
        // instead.
        var issues = new List<ImportIssue>();
        var preview = new List<ImportPreviewRow>();
        var attention = new List<ImportPreviewRow>();
        var parsed = new List<ImportPreviewRow>();
        // Counts of baseline tokens that were replaced, keyed by token: numeric targets go to
        // defaults and the others to emptyDefaults.
        var defaults = new Dictionary<string, int>(StringComparer.Ordinal);
        var emptyDefaults = new Dictionary<string, int>(StringComparer.Ordinal);
        // negativeStockDefaults counts item.stock values clamped from below zero to 0.
        // zeroPriceWithMrpRows counts rows whose empty or zero selling price could be filled from
        // MRP, whether or not that option is on.
        var negativeStockDefaults = 0; var zeroPriceWithMrpRows = 0;
        // For each target, how often each non-conforming value appeared, case-insensitively; this
        // feeds the token profiles.
        var unusualValues = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // validRows counts every non-blank data row, skipped ones included, while rowsToImport
        // counts only rows left without issues.
        var validRows = 0;
        var rowsToImport = 0;
        var skippedRows = 0;
        var totalAttentionRows = 0;
        var rowIssues = new List<ImportIssue>();
        // Every Add in the loop is paired with ok = false, so each row with an issue is an
        // attention row. The file-wide list stops growing at 1500 entries, while rowIssues keeps
        // everything for grouping.
        void Add(ImportIssue issue) { rowIssues.Add(issue); if (issues.Count < 1500) issues.Add(issue); }
        var issueGroupParts = new List<(ImportIssue Issue, string Value)>();
        var allParsedRows = new List<ImportPreviewRow>();
        // Used only for outstanding bills, where it holds side:number pairs to catch repeated bill
        // numbers.
        var batchKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Any kind not named here, stock included, uses item.name.
        var nameField = picked.Entity switch { "items" => "item.name", "parties" or "outstanding" => "party.name", "ledgers" => "ledger.name", _ => "item.name" };
        var leftOutRows = new HashSet<int>();
        // Only rows below the header with at least one non-empty cell are processed; rows above
        // the header are never read.
        foreach (var row in picked.Rows.Where(r => r.Item1 > picked.HeaderRow && r.Item2.Any(c => c.Length > 0)))
        {
            // rowIssues is shared across rows, so it must be cleared before each row's checks.
            rowIssues.Clear();
            validRows++;
            // A skipped row is counted and kept in AllRows with its trimmed mapped values, but it
            // gets no checks, issues or preview. The first column for each target wins, and a
            // missing cell becomes an empty string.
            if (skipped != null && skipped.Contains(row.Item1)) { skippedRows++; leftOutRows.Add(row.Item1); allParsedRows.Add(new(row.Item1, columns.Where(c => c.Target != null).GroupBy(c => c.Target!).ToDictionary(g => g.Key, g => g.First().SourceColumn <= row.Item2.Length ? row.Item2[g.First().SourceColumn - 1].Trim() : "", StringComparer.Ordinal))); continue; }
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            var ok = true;
            foreach (var column in columns.Where(c => c.Target != null))
            {
                var target = column.Target!;
                // A short row reads its missing cells as empty text.
                var value = column.SourceColumn <= row.Item2.Length ? row.Item2[column.SourceColumn - 1] : "";
                // Unit synonyms are folded to one code before fixes and edits, so matching fixes
                // see the folded value; for example "pieces" becomes PCS. Unknown units keep their
                // original text and case.
                if (target == "item.unit")
                    value = value.Trim().ToUpperInvariant() switch
                    {
                        "PIECES" or "PCS" => "PCS",
                        "METERS" or "METRES" or "MTR" => "MTR",
                        "PKT" or "PACKS" or "PACKETS" => "PKT",
                        "BOX" or "BOXES" => "BOX",
                        "SQ FT" or "SQUARE FEET" or "SQFT" => "SQFT",
                        _ => value
                    };
                // A matching fix replaces a raw value in every row, keyed by target and
                // lower-cased value. The per-row edit applied next overrides it.
                if (matchingFixes != null && matchingFixes.TryGetValue((target, value.ToLowerInvariant()), out var fix)) value = fix;
                if (edits != null && edits.TryGetValue((row.Item1, target), out var edited)) value = edited.Trim();
                // Negative stock is clamped to 0 and counted rather than reported. This runs after
                // edits, so an edited negative value is clamped too.
                if (target == "item.stock" && TryNumeric(value, out var stockNumber, out _) && stockNumber < 0) { value = "0"; negativeStockDefaults++; }
                // Empty optional pack and MRP cells are stored as empty and skip every later cell
                // check, so a blank here is neither zero nor invalid.
                if (value.Length == 0 && target is "item.unitsPerPack" or "item.openingPacks" or "item.openingLoose" or "item.batchMrp" or "item.mrp") { values[target] = ""; continue; }
                // A baseline token, as judged by ImportTokenRules, is replaced by its baseline
                // value and counted under its token. An "exempt" GST rate also sets the tax
                // treatment to exempt.
                if (ImportTokenRules.TryBaseline(target, value, out var baseline, out var emptyToken))
                {
                    value = baseline;
                    var map = ImportTokenRules.IsNumeric(target) ? defaults : emptyDefaults;
                    map[emptyToken] = map.GetValueOrDefault(emptyToken) + 1;
                    if (emptyToken == "exempt" && target == "item.gstRate") values["item.taxTreatment"] = "exempt";
                }
                else if (!ImportTokenRules.IsConforming(target, value))
                {
                    // A value that is neither baseline nor conforming is counted for the profiles
                    // and then looked up in the decisions by exact target and case-insensitive
                    // text.
                    if (!unusualValues.TryGetValue(target, out var inspected)) unusualValues[target] = inspected = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    inspected[value] = inspected.GetValueOrDefault(value) + 1;
                    var decision = decisions.FirstOrDefault(d => d.Target == target && d.Literal.Equals(value, StringComparison.OrdinalIgnoreCase));
                    var replacement = decision == null ? null : ImportTokenRules.Apply(decision);
                    // Without a usable replacement the raw value stays in the row for display, the
                    // row fails and the rest of this cell's checks are skipped. A flag_for_review
                    // decision gives a softer message than the default.
                    if (replacement == null) { values[target] = value; Add(decision?.Action == "flag_for_review" ? new ImportIssue(row.Item1, target, "This looks unusual. Check it.", null) : UnusualValueIssue(row.Item1, target)); ok = false; continue; }
                    // A replacement then goes through the numeric and party-type checks below like
                    // any other value.
                    value = replacement;
                }
                // Numeric values are rewritten in invariant form, so "Rs. 1,250" is stored as
                // "1250" and the later decimal.TryParse calls with NumberStyles.Number read it
                // back. Negative values fail here.
                if (ImportTokenRules.IsNumeric(target)) { if (!TryNumeric(value, out var numeric, out _) || numeric < 0) { values[target] = value; Add(new(row.Item1, target, NumberMessage, "invalid_nonnegative_number")); ok = false; continue; } value = numeric.ToString(CultureInfo.InvariantCulture); }
                // An empty party type is reported but still stored, and the loop moves on to the
                // next cell.
                if (target == "party.type" && value.Length == 0) { Add(new(row.Item1, target, "Party type needs a value.", null)); ok = false; }
                values[target] = value;
            }
            // Any positive source discount fails the row; a zero or unparsable discount passes.
            if (picked.Entity == "items" && decimal.TryParse(values.GetValueOrDefault("item.sourceDiscount"), NumberStyles.Number, CultureInfo.InvariantCulture, out var sourceDiscount) && sourceDiscount > 0) { Add(new(row.Item1, "item.sourceDiscount", "This source discount cannot be carried over; review the selling price or skip this item.", null)); ok = false; }
            // When MRP is present, use it only if the user asked for that field-specific default.
            if (picked.Entity == "items" && (!decimal.TryParse(values.GetValueOrDefault("item.sellingPrice"), NumberStyles.Number, CultureInfo.InvariantCulture, out var sellingPrice) || sellingPrice <= 0))
            {
                // Reached when the selling price is missing, unparsable or not above zero. The MRP
                // fallback needs the price to be empty or a parsed zero, so a non-numeric price
                // left by a failed check never uses MRP. For example a blank price with MRP 120
                // counts toward zeroPriceWithMrpRows, and with useMrpForZeroPrice the price
                // becomes 120.
                var zeroSellingFromSource = values.GetValueOrDefault("item.sellingPrice", "").Length == 0 || sellingPrice == 0 && decimal.TryParse(values.GetValueOrDefault("item.sellingPrice"), NumberStyles.Number, CultureInfo.InvariantCulture, out _);
                var usableMrp = decimal.TryParse(values.GetValueOrDefault("item.mrp"), NumberStyles.Number, CultureInfo.InvariantCulture, out var mrpValue) && mrpValue > 0;
                if (zeroSellingFromSource && usableMrp) zeroPriceWithMrpRows++;
                if (useMrpForZeroPrice && zeroSellingFromSource && usableMrp) values["item.sellingPrice"] = mrpValue.ToString(CultureInfo.InvariantCulture);
                else { values.TryAdd("item.sellingPrice", ""); if (!rowIssues.Any(issue => issue.Field == "item.sellingPrice")) Add(new(row.Item1, "item.sellingPrice", "Enter a selling price, choose Use MRP, or skip this item.", "selling_price_required")); ok = false; }
            }
            // These are facts about the columns, so they are the same for every row.
            var hasGstRate = columns.Any(c => c.Target == "item.gstRate");
            var hasSourceComponents = columns.Any(c => c.Target == "item.sourceSgst") || columns.Any(c => c.Target == "item.sourceCgst");
            // With SGST or CGST columns but no GST-rate column, the rate is their sum when both
            // parse and are equal; for example 9 and 9 give 18. Having only one of the two columns
            // always leads to the else branch.
            if (picked.Entity == "items" && !hasGstRate && hasSourceComponents)
            {
                decimal sgstComponent = 0, cgstComponent = 0;
                var sgstText = values.GetValueOrDefault("item.sourceSgst", "");
                var cgstText = values.GetValueOrDefault("item.sourceCgst", "");
                if (values.ContainsKey("item.sourceSgst") && values.ContainsKey("item.sourceCgst") && decimal.TryParse(sgstText, NumberStyles.Number, CultureInfo.InvariantCulture, out sgstComponent) && decimal.TryParse(cgstText, NumberStyles.Number, CultureInfo.InvariantCulture, out cgstComponent) && sgstComponent == cgstComponent)
                    values["item.gstRate"] = (sgstComponent + cgstComponent).ToString(CultureInfo.InvariantCulture);
                else
                {
                    var rawRate = sgstText + "|" + cgstText;
                    // A per-row edit wins over a matching fix. The fix key is the lower-cased
                    // joined text, for example "9|6". If neither yields a number of 0 or more, the
                    // joined text is stored and the row fails.
                    var fixedRate = edits?.GetValueOrDefault((row.Item1, "item.gstRate")) ?? matchingFixes?.GetValueOrDefault(("item.gstRate", rawRate.ToLowerInvariant()));
                    if (fixedRate != null && TryNumeric(fixedRate, out var parsedFix, out _) && parsedFix >= 0) values["item.gstRate"] = parsedFix.ToString(CultureInfo.InvariantCulture);
                    else { values["item.gstRate"] = rawRate; Add(new(row.Item1, "item.gstRate", "CGST and SGST must match. Check this item's GST rate.", "gst_split_mismatch")); ok = false; }
                }
            }
            // When a GST-rate column sits beside both components, a sum more than 0.01 away from
            // the rate flags the row. The flag is skipped if the user edited this row's rate or a
            // matching fix is keyed on the rate's invariant text. For example rate 18 with 9 and 6
            // gives |15 − 18| = 3, which is flagged.
            if (picked.Entity == "items" && hasGstRate && decimal.TryParse(values.GetValueOrDefault("item.sourceSgst"), NumberStyles.Number, CultureInfo.InvariantCulture, out var sourceSgst) && decimal.TryParse(values.GetValueOrDefault("item.sourceCgst"), NumberStyles.Number, CultureInfo.InvariantCulture, out var sourceCgst) && decimal.TryParse(values.GetValueOrDefault("item.gstRate"), NumberStyles.Number, CultureInfo.InvariantCulture, out var acceptedRate) && Math.Abs(sourceSgst + sourceCgst - acceptedRate) > 0.01m)
                if (edits?.ContainsKey((row.Item1, "item.gstRate")) != true && matchingFixes?.ContainsKey(("item.gstRate", acceptedRate.ToString(CultureInfo.InvariantCulture))) != true) { Add(new(row.Item1, "item.gstRate", "GST columns disagree. Check the rate to use for this item.", "gst_columns_disagree")); ok = false; }
            // A category over 200 characters or a rack location over 100 characters fails the row.
            // When both are too long, only the category is named.
            if (picked.Entity == "items" && ((values.GetValueOrDefault("item.category", "").Length is > 0 and > 200) || (values.GetValueOrDefault("item.rackLocation", "").Length is > 0 and > 100))) { var field = values.GetValueOrDefault("item.category", "").Length is > 0 and > 200 ? "item.category" : "item.rackLocation"; Add(new(row.Item1, field, "This value is too long.", null)); ok = false; }
            // A purchase price typed for a row whose file has no purchase column comes from edits
            // here, since the cell loop only visits mapped columns. It must parse as a number of 0
            // or more.
            if ((picked.Entity == "items" || picked.Entity == "stock") && !values.ContainsKey("item.purchasePrice") && edits != null && edits.TryGetValue((row.Item1, "item.purchasePrice"), out var purchasePriceEdit))
            {
                if (TryNumeric(purchasePriceEdit, out var parsedPurchase, out _) && parsedPurchase >= 0) values["item.purchasePrice"] = parsedPurchase.ToString(CultureInfo.InvariantCulture);
                else { values["item.purchasePrice"] = purchasePriceEdit; Add(new(row.Item1, "item.purchasePrice", "Enter a valid purchase price.", null)); ok = false; }
            }
            if (picked.Entity == "items" && hasPackUnits)
            {
                // Pack checks run only for rows with some pack detail, so a plain row in a packed
                // file skips them.
                if (values.GetValueOrDefault("item.packName", "").Length > 0 || values.GetValueOrDefault("item.unitsPerPack", "").Length > 0 || values.GetValueOrDefault("item.openingPacks", "").Length > 0 || values.GetValueOrDefault("item.openingLoose", "").Length > 0)
                {
                    var packName = values.GetValueOrDefault("item.packName", "").Trim();
                    // Units per pack must be a whole number from 2 to 1,000,000.
                    var packCountValid = decimal.TryParse(values.GetValueOrDefault("item.unitsPerPack", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var packCount) && packCount >= 2 && packCount <= 1000000 && packCount == decimal.Truncate(packCount);
                    if (packName.Length is 0 or > 30 || !packCountValid) { Add(new(row.Item1, packName.Length is 0 or > 30 ? "item.packName" : "item.unitsPerPack", "Check the pack name and whole units per pack.", null)); ok = false; }
                    if (values.GetValueOrDefault("item.unit", "").Length == 0) { Add(new(row.Item1, "item.unit", "Choose the loose unit used for prices and stock.", null)); ok = false; }
                    var packs = decimal.TryParse(values.GetValueOrDefault("item.openingPacks"), NumberStyles.Number, CultureInfo.InvariantCulture, out var nativePacks) ? nativePacks : 0m;
                    var loose = decimal.TryParse(values.GetValueOrDefault("item.openingLoose"), NumberStyles.Number, CultureInfo.InvariantCulture, out var nativeLoose) ? nativeLoose : 0m;
                    // Opening packs must be whole, and loose units must be fewer than one pack;
                    // with 10 per pack, 3 packs and 12 loose is refused. Unparsable pack or loose
                    // values count as 0.
                    if (packs != decimal.Truncate(packs) || loose >= packCount && packCountValid) { Add(new(row.Item1, packs != decimal.Truncate(packs) ? "item.openingPacks" : "item.openingLoose", "Check the pack and loose quantities.", null)); ok = false; }
                    // With no stock column, stock in loose units is packs × units per pack +
                    // loose; for example 3 packs of 10 plus 4 loose gives 34. Decimal overflow
                    // throws OverflowException, which is reported as an issue.
                    if (packCountValid && !columns.Any(c => c.Target == "item.stock"))
                        try { values["item.stock"] = (packs * packCount + loose).ToString(CultureInfo.InvariantCulture); } catch (OverflowException) { Add(new(row.Item1, "item.openingPacks", "The stock quantity is too large.", null)); ok = false; }
                }
            }
            // Only items read opening stock; every other kind uses 0, so the two checks that
            // follow apply to items alone.
            var openingStock = picked.Entity == "items" && decimal.TryParse(values.GetValueOrDefault("item.stock"), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedStock) ? parsedStock : 0m;
            // Positive opening stock needs a purchase price above zero. An absent field is added
            // as empty so the attention row can show it.
            if (openingStock > 0 && (!decimal.TryParse(values.GetValueOrDefault("item.purchasePrice"), NumberStyles.Number, CultureInfo.InvariantCulture, out var openingCost) || openingCost <= 0)) { values.TryAdd("item.purchasePrice", ""); Add(new(row.Item1, "item.purchasePrice", "Add the purchase price for opening stock.", null)); ok = false; }
            if (hasUnitColumn && openingStock > 0 && values.GetValueOrDefault("item.unit", "").Length == 0) { Add(new(row.Item1, "item.unit", "Choose the unit for this stock quantity.", null)); ok = false; }
            if (picked.Entity == "items")
            {
                var batch = values.GetValueOrDefault("item.batchNumber", "").Trim(); var expiry = values.GetValueOrDefault("item.expiry", "").Trim(); var batchMrp = values.GetValueOrDefault("item.batchMrp", "").Trim();
                // Batch rules apply when a row has a batch number, an expiry, or a batch MRP above
                // zero.
                if (batch.Length > 0 || expiry.Length > 0 || decimal.TryParse(batchMrp, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedMrp) && parsedMrp > 0)
                {
                    // Such a row needs positive opening stock and a batch number of 1 to 50
                    // characters that is not OPENING in any case. Expiry parsing is left to
                    // BulkPurchaseService.TryParseExpiry.
                    if (openingStock <= 0 || batch.Length == 0 || batch.Length > 50 || batch.Equals("OPENING", StringComparison.OrdinalIgnoreCase)) { Add(new(row.Item1, "item.batchNumber", "Add opening stock and its printed batch number.", null)); ok = false; }
                    if (expiry.Length > 0 && !BulkPurchaseService.TryParseExpiry(expiry, out _)) { Add(new(row.Item1, "item.expiry", "Enter a valid expiry date.", null)); ok = false; }
                }
            }
            // Stock rows need a quantity with at most three decimals, and a positive quantity
            // needs a cost above zero with at most four decimals. For example 2.5 units at 40
            // passes, while 1.2345 units fails the quantity rule.
            if (picked.Entity == "stock")
            {
                var stockValueText = values.GetValueOrDefault("item.stock", "");
                var stockQty = decimal.TryParse(stockValueText, NumberStyles.Number, CultureInfo.InvariantCulture, out var stockParsed) ? stockParsed : 0m;
                if (stockValueText.Length == 0 || decimal.Round(stockQty, 3) != stockQty) { Add(new(row.Item1, "item.stock", "Check the stock quantity.", null)); ok = false; }
                var purchasePriceText = values.GetValueOrDefault("item.purchasePrice", "");
                var purchasePrice = decimal.TryParse(purchasePriceText, NumberStyles.Number, CultureInfo.InvariantCulture, out var costParsed) ? costParsed : 0m;
                if (stockQty > 0 && (purchasePrice <= 0 || decimal.Round(purchasePrice, 4) != purchasePrice)) { values.TryAdd("item.purchasePrice", ""); Add(new(row.Item1, "item.purchasePrice", "Add the cost per unit.", null)); ok = false; }
                if (stockQty > 0 && purchasePrice > 0)
                {
                    try
                    {
                        // A stock value, when given, must be within 0.01 of quantity × cost after
                        // Core.Rounding.Money. A product too large for decimal throws
                        // OverflowException and is reported.
                        var valueMoney = Core.Rounding.Money(stockQty * purchasePrice);
                        if (values.TryGetValue("item.stockValue", out var valueText) && decimal.TryParse(valueText, NumberStyles.Number, CultureInfo.InvariantCulture, out var annotation) && Math.Abs(annotation - valueMoney) > 0.01m)
                        { Add(new(row.Item1, "item.stockValue", "Stock value does not match quantity and cost per unit.", null)); ok = false; }
                    }
                    catch (OverflowException) { Add(new(row.Item1, "item.stock", "The quantity and cost are too large.", null)); ok = false; }
                }
                var rawBatch = values.GetValueOrDefault("item.batchNumber", "").Trim();
                var refExpiry = values.GetValueOrDefault("item.expiry", "").Trim();
                var batchMrp = decimal.TryParse(values.GetValueOrDefault("item.batchMrp"), NumberStyles.Number, CultureInfo.InvariantCulture, out var mrpParsed) ? mrpParsed : 0m;
                // The batch number may be empty, but not over 50 characters or OPENING. Batch MRP
                // may have at most four decimals, and an expiry needs a batch number and a
                // parsable date. The issue is placed on expiry only when both texts are present,
                // and on the batch number otherwise.
                if (rawBatch.Length > 50 || rawBatch.Equals("OPENING", StringComparison.OrdinalIgnoreCase) || decimal.Round(batchMrp, 4) != batchMrp || (refExpiry.Length > 0 && (rawBatch.Length == 0 || !BulkPurchaseService.TryParseExpiry(refExpiry, out _)))) { Add(new(row.Item1, refExpiry.Length > 0 && rawBatch.Length > 0 ? "item.expiry" : "item.batchNumber", "Check the batch number and expiry date.", null)); ok = false; }
            }
            if (picked.Entity == "outstanding")
            {
                var requestedType = values.GetValueOrDefault("opening.type", "").Trim().ToLowerInvariant();
                // Side words map to sales or purchase; anything else, including empty, fails the
                // row.
                var type = requestedType switch { "sales" or "sale" or "customer" or "receivable" => "sales", "purchase" or "supplier" or "purchases" or "payable" => "purchase", _ => "" };
                if (type.Length == 0) { Add(new(row.Item1, "opening.type", "Choose customer bill or supplier bill.", null)); ok = false; }
                else values["opening.type"] = type;
                var number = values.GetValueOrDefault("opening.number", "").Trim();
                // A bill number must be 1 to 50 characters with no control characters and unique
                // per side in the file, so a sales bill and a purchase bill may share a number.
                // The pair is recorded only when the side is known.
                if (number.Length is 0 or > 50 || number.Any(char.IsControl) || (type.Length > 0 && !batchKeys.Add(type + ":" + number))) { Add(new(row.Item1, "opening.number", "Add a unique bill number.", null)); ok = false; }
                // Valid dates are rewritten as yyyy-MM-dd. The due date must parse and must not
                // fall before a valid bill date, and an empty due date fails because TryImportDate
                // cannot read it.
                var validBill = TryImportDate(values.GetValueOrDefault("opening.billDate", ""), out var billDate);
                var validDue = TryImportDate(values.GetValueOrDefault("opening.dueDate", ""), out var dueDate);
                if (!validBill) { Add(new(row.Item1, "opening.billDate", "Check the bill date.", null)); ok = false; }
                else values["opening.billDate"] = billDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (!validDue || validBill && dueDate < billDate) { Add(new(row.Item1, "opening.dueDate", "Check the due date.", null)); ok = false; }
                else values["opening.dueDate"] = dueDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // The amount must be above zero with at most two decimals; a missing or unparsable
                // amount counts as 0 and fails.
                var amount = decimal.TryParse(values.GetValueOrDefault("opening.amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedAmount) ? parsedAmount : 0m;
                if (amount <= 0 || decimal.Round(amount, 2) != amount) { Add(new(row.Item1, "opening.amount", "Enter the unpaid amount, more than zero.", null)); ok = false; }
            }
            if (picked.Entity == "ledgers")
            {
                // A side typed by the user for a file with no side column comes from edits, since
                // the cell loop never saw that field.
                if (!values.ContainsKey("ledger.type") && edits != null && edits.TryGetValue((row.Item1, "ledger.type"), out var balanceSideEdit)) values["ledger.type"] = balanceSideEdit.Trim();
                if (columns.Any(c => c.Target is "ledger.debit" or "ledger.credit"))
                {
                    // Debit/credit layout: at most one side may be positive, and both must have at
                    // most two decimals. The amount is their sum, and the side is credit only when
                    // credit is positive; for example debit 0 and credit 500 gives 500 on the
                    // credit side. When both are positive the amount stored is 0.
                    var dr = decimal.TryParse(values.GetValueOrDefault("ledger.debit"), NumberStyles.Number, CultureInfo.InvariantCulture, out var r1) ? r1 : 0m;
                    var cr = decimal.TryParse(values.GetValueOrDefault("ledger.credit"), NumberStyles.Number, CultureInfo.InvariantCulture, out var r2) ? r2 : 0m;
                    if (dr > 0 && cr > 0 || decimal.Round(dr, 2) != dr || decimal.Round(cr, 2) != cr)
                    { Add(new(row.Item1, "ledger.debit", "Use one debit or credit amount, not both.", null)); ok = false; }
                    values["ledger.amount"] = dr > 0 && cr > 0 ? "0" : (dr + cr).ToString(CultureInfo.InvariantCulture);
                    values["ledger.type"] = cr > 0 ? "credit" : "debit";
                }
                else
                {
                    // Amount/side layout: dr/debit and cr/credit are accepted in any case. A
                    // positive amount needs a side, a zero or missing amount defaults to debit,
                    // and a missing amount is stored as 0.
                    var requestedSide = values.GetValueOrDefault("ledger.type", "").Trim().ToLowerInvariant();
                    var side = requestedSide switch { "dr" or "debit" => "debit", "cr" or "credit" => "credit", _ => "" };
                    var amount = decimal.TryParse(values.GetValueOrDefault("ledger.amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedAmount) ? parsedAmount : 0m;
                    if (decimal.Round(amount, 2) != amount) { Add(new(row.Item1, "ledger.amount", "Use an amount with at most two decimal places.", null)); ok = false; }
                    if (side.Length == 0 && amount > 0) { Add(new(row.Item1, "ledger.type", "Choose debit or credit for this amount.", null)); ok = false; }
                    values["ledger.type"] = side.Length > 0 ? side : "debit";
                    values.TryAdd("ledger.amount", "0");
                }
            }
            var displayName = values.GetValueOrDefault(nameField, "").Trim();
            // Every kind needs a name. Items, parties and ledgers must also be unique in the file:
            // items and parties compare keys from Core.NameKeys, and ledgers compare upper-cased
            // text. Stock and outstanding rows may repeat names.
            if (displayName.Length == 0) { Add(new(row.Item1, nameField, "Name is required.", "name_required")); ok = false; }
            else if (picked.Entity is "items" or "parties" or "ledgers" && !names.Add(picked.Entity == "items" ? Core.NameKeys.Item(displayName) : picked.Entity == "parties" ? Core.NameKeys.Party(displayName) : displayName.ToUpperInvariant())) { Add(new(row.Item1, nameField, "Duplicate name in this file.", "duplicate_name")); ok = false; }
            // allParsedRows keeps every processed row, valid or not. Valid rows go to ParsedRows
            // and the first three to the preview. Failing rows go to attention, with only 20 kept,
            // and each of their issues is paired with that field's current value for grouping.
            if (ok) rowsToImport++;
            allParsedRows.Add(new(row.Item1, values));
            if (ok) parsed.Add(new(row.Item1, values));
            else
            {
                totalAttentionRows++;
                if (attention.Count < 20) attention.Add(new(row.Item1, values));
                foreach (var it in rowIssues) issueGroupParts.Add((it, values.GetValueOrDefault(it.Field, "")));
            }
            if (ok && preview.Count < 3) preview.Add(new(row.Item1, values));
        }
        // For each target, the profile lists up to 32 of its most frequent unusual values with
        // their counts. A value is marked eligible only if it is not a name or address from the
        // file and ImportTokenRules.AiEligible returns true.
        var profiles = unusualValues.Select(entry => new ImportTokenProfile(entry.Key, columns.First(c => c.Target == entry.Key).NormalizedHeader, entry.Value.OrderByDescending(x => x.Value).Take(32).Select(x => new ImportTokenOccurrence(x.Key, x.Value, !identityValues.Contains(x.Key.Trim()) && ImportTokenRules.AiEligible(entry.Key, x.Key))).ToArray())).ToArray();
        // Profiles cover unmapped, non-empty headers, using up to MaxIssueGroups non-empty raw
        // cells. They record how many cells parse through TryNumeric (placeholders included), how
        // many contain %, and the shortest and longest length; both lengths are 0 when there is no
        // sample.
        var headerProfiles = columns.Where(c => c.Target == null && c.NormalizedHeader.Length > 0).Select(c =>
        {
            var sample = picked.Rows.Where(r => r.Item1 > picked.HeaderRow && r.Item2.Length >= c.SourceColumn).Select(r => r.Item2[c.SourceColumn - 1]).Where(v => v.Length > 0).Take(MaxIssueGroups).ToArray();
            return new ImportHeaderProfile(c.SourceColumn, c.NormalizedHeader, sample.Length, sample.Count(v => TryNumeric(v, out _, out _)), sample.Count(v => v.Contains('%')), sample.Length == 0 ? 0 : sample.Min(v => v.Length), sample.Length == 0 ? 0 : sample.Max(v => v.Length));
        }).ToArray();
        // EditableSourceColumns are the columns whose header is not in the alias table, which are
        // the only ones a user mapping may cover. AvailableTargets are sorted ordinally so their
        // order is stable.
        return new(picked.Entity, picked.Name, picked.HeaderRow, headerFingerprint, columns, validRows, rowsToImport, defaults, issues, preview)
        {
            EmptyDefaults = emptyDefaults,
            TokenProfiles = profiles,
            NegativeStockDefaults = negativeStockDefaults,
            ZeroPriceWithMrpRows = zeroPriceWithMrpRows,
            IssueGroups = GroupIssues(issueGroupParts),
            AllRows = allParsedRows,
            AllIssues = issueGroupParts.Select(x => x.Issue).ToArray(),
            LeftOutRows = leftOutRows,
            SourceSoftware = isMargProducts ? "Marg ERP" : isVyaparItems ? "Vyapar" : null,
            SkippedRows = skippedRows,
            TotalAttentionRows = totalAttentionRows,
            AttentionRows = attention,
            ParsedRows = parsed,
            HeaderProfiles = headerProfiles,
            AppliedHeaderMappings = headerMappings,
            EditableSourceColumns = columns.Where(c => !aliases.ContainsKey(c.NormalizedHeader)).Select(c => c.SourceColumn).ToArray(),
            AvailableTargets = Targets(picked.Entity).OrderBy(t => t, StringComparer.Ordinal).ToArray()
        };
    }

    /// <summary>
    /// Tries each kind in turn through Run with no earlier choices and counts the columns it
    /// recognised; an ImportFileException drops that kind. The top kind wins only if it recognised
    /// at least one column and strictly beats the runner-up, so a tie or no match returns null. For
    /// example items 5 and stock 3 gives items, while items 3 and stock 3 gives null.
    /// </summary>
    public static string? GuessEntity(byte[] file, string fileName)
    {
        var counts = new List<(string Entity, int Recognized)>();
        foreach (var entity in new[] { "items", "parties", "stock", "outstanding", "ledgers" })
        {
            try
            {
                var result = Run(file, fileName, null, null, null, null, entity, null, false);
                counts.Add((entity, result.Columns.Count(c => c.Target != null)));
            }
            catch (ImportFileException) { }
        }
        var ranked = counts.Where(x => x.Recognized > 0).OrderByDescending(x => x.Recognized).ToArray();
        return ranked.Length > 0 && (ranked.Length == 1 || ranked[0].Recognized != ranked[1].Recognized) ? ranked[0].Entity : null;
    }

    /// <summary>
    /// Groups issues by field and by trimmed, lower-cased value, so "PCS " and "pcs" fall together;
    /// issue codes are not part of the key. Each group's shown value and message come from its
    /// first issue, and its rows are distinct and sorted. Groups are ordered by row count and then
    /// by field name, and at most MaxIssueGroups are kept.
    /// </summary>
    internal static IReadOnlyList<ImportIssueGroup> GroupIssues(IEnumerable<(ImportIssue Issue, string Value)> issues) => issues
        .GroupBy(x => (x.Issue.Field, x.Value.Trim().ToLowerInvariant()))
        .Select(g => new ImportIssueGroup(g.Key.Field, g.First().Value.Trim(), g.First().Issue.Message, g.Select(x => x.Issue.Row).Distinct().Count(), g.Select(x => x.Issue.Row).Distinct().Order().ToArray()))
        .OrderByDescending(g => g.Count).ThenBy(g => g.Field, StringComparer.Ordinal).Take(MaxIssueGroups).ToArray();

    /// <summary>
    /// Adds issues found after the dry run. Existing groups are expanded back into one issue per
    /// row with a null code, and each new issue takes its value from the parsed or attention row
    /// with that number. If the row is in neither list, for example past the first 20 attention
    /// rows, the value is empty. Everything is then regrouped, and with nothing added the original
    /// groups are returned unchanged.
    /// </summary>
    public static IReadOnlyList<ImportIssueGroup> MergeIssueGroups(ImportDryRunResult parsed, IReadOnlyCollection<ImportIssue> added)
    {
        if (added.Count == 0) return parsed.IssueGroups;
        var rows = parsed.ParsedRows.Concat(parsed.AttentionRows).GroupBy(r => r.SourceRow).ToDictionary(g => g.Key, g => g.First());
        var generatedParts = added.Select(issue => (Issue: issue, Value: rows.TryGetValue(issue.Row, out var row) ? row.Values.GetValueOrDefault(issue.Field, "") : ""));
        return GroupIssues(parsed.IssueGroups.SelectMany(g => g.Rows.Select(r => (new ImportIssue(r, g.Field, g.Message, null), g.Value))).Concat(generatedParts));
    }

    /// <summary>
    /// Turns selected group keys back into source row numbers. No keys gives an empty set. More
    /// than MaxIssueGroups keys, or any key that matches no current group by exact field and
    /// case-insensitive trimmed value, gives null, which differs from the empty set.
    /// </summary>
    public static IReadOnlySet<int>? RowsOfGroups(ImportDryRunResult result, IReadOnlyList<ImportIssueGroupKey>? keys)
    {
        if (keys == null || keys.Count == 0) return new HashSet<int>();
        if (keys.Count > MaxIssueGroups) return null;
        var rows = new HashSet<int>();
        foreach (var key in keys)
        {
            var group = result.IssueGroups.FirstOrDefault(g => g.Field == key.Field && g.Value.Equals(key.Value?.Trim() ?? "", StringComparison.OrdinalIgnoreCase));
            if (group == null) return null;
            rows.UnionWith(group.Rows);
        }
        return rows;
    }

    /// <summary>
    /// Tries fixed formats in order, day-first before month-first, so a value readable both ways is
    /// read day-first; only a value whose middle part is above 12 reaches the month-first formats.
    /// Anything else goes to a general invariant-culture parse, which also accepts a time part and
    /// drops it.
    /// </summary>
    static bool TryImportDate(string value, out DateOnly date)
    {
        var text = value.Trim();
        foreach (var format in new[] { "yyyy-MM-dd", "dd-MM-yyyy", "dd/MM/yyyy", "d/M/yyyy", "MM/dd/yyyy", "M/d/yyyy" })
            if (DateOnly.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) return true;
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dateTime)) { date = DateOnly.FromDateTime(dateTime); return true; }
        date = default; return false;
    }

    /// <summary>
    /// Matches text shaped like an email address, a 15-character GSTIN-shaped code, or a standalone
    /// run of exactly ten digits, so that NormalizeHeader masks such text before it reaches alias
    /// keys, profiles or the fingerprint. The regex is compiled, case-insensitive and limited to
    /// 100 ms per match.
    /// </summary>
    static readonly Regex PrivateHeader = new(@"\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b|\b\d{2}[A-Z]{5}\d{4}[A-Z][1-9A-Z]Z[0-9A-Z]\b|(?<!\d)\d{10}(?!\d)", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Keys must already be in NormalizeHeader form (lower case, single spaces, no hyphens or
    /// underscores), because lookups are ordinal. Several keys share a target, but a file with two
    /// of them as columns is refused as ambiguous. The per-unit keys are the headers the
    /// packed-item checks accept.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> ItemAliases = new Dictionary<string, string>(StringComparer.Ordinal) { ["item name"] = "item.name", ["item name*"] = "item.name", ["product name"] = "item.name", ["name"] = "item.name", ["item"] = "item.name", ["stock item name"] = "item.name", ["stock item"] = "item.name", ["product"] = "item.name", ["product description"] = "item.name", ["item description"] = "item.name", ["description"] = "item.name", ["sale price"] = "item.sellingPrice", ["sale rate"] = "item.sellingPrice", ["selling price"] = "item.sellingPrice", ["selling rate"] = "item.sellingPrice", ["sales price"] = "item.sellingPrice", ["sales rate"] = "item.sellingPrice", ["mrp"] = "item.mrp", ["m.r.p."] = "item.mrp", ["maximum retail price"] = "item.mrp", ["stock"] = "item.stock", ["current stock quantity"] = "item.stock", ["opening stock"] = "item.stock", ["opening qty"] = "item.stock", ["opening balance qty"] = "item.stock", ["opening balance quantity"] = "item.stock", ["closing stock"] = "item.stock", ["closing qty"] = "item.stock", ["closing quantity"] = "item.stock", ["purchase price"] = "item.purchasePrice", ["purchase rate"] = "item.purchasePrice", ["cost price"] = "item.purchasePrice", ["buying price"] = "item.purchasePrice", ["p.rate"] = "item.purchasePrice", ["gst"] = "item.gstRate", ["gst rate"] = "item.gstRate", ["gst %"] = "item.gstRate", ["gst rate %"] = "item.gstRate", ["gst rate (%)"] = "item.gstRate", ["tax rate"] = "item.gstRate", ["tax %"] = "item.gstRate", ["igst"] = "item.gstRate", ["sgst"] = "item.sourceSgst", ["cgst"] = "item.sourceCgst", ["hsn"] = "item.hsn", ["hsn code"] = "item.hsn", ["hsncode"] = "item.hsn", ["hsn/sac"] = "item.hsn", ["hsn/sac code"] = "item.hsn", ["hsn sac"] = "item.hsn", ["hsn sac code"] = "item.hsn", ["barcode"] = "item.barcode", ["bar code"] = "item.barcode", ["ean"] = "item.barcode", ["ean code"] = "item.barcode", ["unit"] = "item.unit", ["units"] = "item.unit", ["uom"] = "item.unit", ["base units"] = "item.unit", ["base unit (x)"] = "item.unit", ["unit of measure"] = "item.unit", ["category"] = "item.category", ["minimum stock quantity"] = "item.reorderLevel", ["item location"] = "item.rackLocation", ["sale discount"] = "item.sourceDiscount", ["item code"] = "item.code", ["itemcode"] = "item.code", ["product code"] = "item.code", ["stock item code"] = "item.code", ["batch number"] = "item.batchNumber", ["batch no"] = "item.batchNumber", ["lot number"] = "item.batchNumber", ["lot no"] = "item.batchNumber", ["expiry date"] = "item.expiry", ["exp date"] = "item.expiry", ["batch expiry"] = "item.expiry", ["batch mrp"] = "item.batchMrp", ["batch mrp per unit"] = "item.batchMrp", ["pack name"] = "item.packName", ["pack type"] = "item.packName", ["units per pack"] = "item.unitsPerPack", ["pieces per pack"] = "item.unitsPerPack", ["opening packs"] = "item.openingPacks", ["opening pack qty"] = "item.openingPacks", ["opening loose qty"] = "item.openingLoose", ["opening loose units"] = "item.openingLoose", ["stock in units"] = "item.stock", ["opening stock in units"] = "item.stock", ["sale price per unit"] = "item.sellingPrice", ["selling price per unit"] = "item.sellingPrice", ["purchase price per unit"] = "item.purchasePrice", ["purchase rate per unit"] = "item.purchasePrice", ["mrp per unit"] = "item.mrp" };
    /// <summary>
    /// Also used for any unrecognised kind, through the fallback in Targets and Validate.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> PartyAliases = new Dictionary<string, string>(StringComparer.Ordinal) { ["party name"] = "party.name", ["customer name"] = "party.name", ["supplier name"] = "party.name", ["name"] = "party.name", ["party"] = "party.name", ["gstin"] = "party.gstin", ["gst no"] = "party.gstin", ["phone"] = "party.phone", ["mobile"] = "party.phone", ["party type"] = "party.type", ["type"] = "party.type", ["city"] = "party.city", ["address"] = "party.address" };
    /// <summary>
    /// Only this table maps the bare "quantity" and "qty" headers, and only it maps stock value.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> StockAliases = new Dictionary<string, string>(StringComparer.Ordinal) { ["item name"] = "item.name", ["item name*"] = "item.name", ["product name"] = "item.name", ["stock item name"] = "item.name", ["name"] = "item.name", ["closing stock"] = "item.stock", ["closing quantity"] = "item.stock", ["closing qty"] = "item.stock", ["current stock quantity"] = "item.stock", ["stock"] = "item.stock", ["stock in units"] = "item.stock", ["quantity"] = "item.stock", ["qty"] = "item.stock", ["purchase price"] = "item.purchasePrice", ["purchase rate"] = "item.purchasePrice", ["cost price"] = "item.purchasePrice", ["cost per unit"] = "item.purchasePrice", ["stock value"] = "item.stockValue", ["closing stock value"] = "item.stockValue", ["closing value"] = "item.stockValue", ["batch number"] = "item.batchNumber", ["batch no"] = "item.batchNumber", ["lot number"] = "item.batchNumber", ["lot no"] = "item.batchNumber", ["expiry date"] = "item.expiry", ["exp date"] = "item.expiry", ["batch expiry"] = "item.expiry", ["batch mrp"] = "item.batchMrp", ["item code"] = "item.code", ["product code"] = "item.code", ["barcode"] = "item.barcode", ["bar code"] = "item.barcode" };
    /// <summary>
    /// Here "type" means the bill side, which the row loop reduces to sales or purchase.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> OutstandingAliases = new Dictionary<string, string>(StringComparer.Ordinal) { ["party name"] = "party.name", ["customer name"] = "party.name", ["supplier name"] = "party.name", ["name"] = "party.name", ["type"] = "opening.type", ["bill type"] = "opening.type", ["document type"] = "opening.type", ["receivable or payable"] = "opening.type", ["bill no"] = "opening.number", ["bill number"] = "opening.number", ["invoice no"] = "opening.number", ["invoice number"] = "opening.number", ["document number"] = "opening.number", ["bill date"] = "opening.billDate", ["invoice date"] = "opening.billDate", ["document date"] = "opening.billDate", ["due date"] = "opening.dueDate", ["payment due date"] = "opening.dueDate", ["outstanding"] = "opening.amount", ["outstanding amount"] = "opening.amount", ["unpaid amount"] = "opening.amount", ["balance due"] = "opening.amount" };
    /// <summary>
    /// Holds both ledger layouts, amount with side and separate debit and credit, and Validate
    /// refuses a file that mixes the two.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> LedgerAliases = new Dictionary<string, string>(StringComparer.Ordinal) { ["ledger name"] = "ledger.name", ["account name"] = "ledger.name", ["account"] = "ledger.name", ["ledger"] = "ledger.name", ["name"] = "ledger.name", ["opening balance"] = "ledger.amount", ["opening amount"] = "ledger.amount", ["balance"] = "ledger.amount", ["amount"] = "ledger.amount", ["balance type"] = "ledger.type", ["dr/cr"] = "ledger.type", ["debit or credit"] = "ledger.type", ["type"] = "ledger.type", ["opening debit"] = "ledger.debit", ["debit"] = "ledger.debit", ["dr"] = "ledger.debit", ["opening credit"] = "ledger.credit", ["credit"] = "ledger.credit", ["cr"] = "ledger.credit" };
}
