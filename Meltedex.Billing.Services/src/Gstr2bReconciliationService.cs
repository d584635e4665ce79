/*
 * Turns a downloaded statement JSON into a stored import for the active firm, links each portal
 * invoice to at most one recorded purchase, and later builds a report and records per-row
 * decisions. ImportFile reads and hashes the file and hands the text to ImportJson. ImportJson
 * parses it through Parse, ParseSection and ParseDocument, checks the recipient GSTIN against the
 * firm's filing identity for the month, and scores candidates with ApplyBestMatch and Differences.
 * Latest reads the newest current import back and adds unmatched eligible purchases, and Resolve
 * lets a reviewer relink a row and set its outcome. Each public call opens its own short-lived
 * context from the factory.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Holds no per-call state; the firm and user are read from the execution context on every call, so
/// results follow whichever firm is active at that moment.
/// </summary>
public sealed class Gstr2bReconciliationService
{
/// <summary>
/// Section names are compared after lowercasing, so keys in any case match.
/// </summary>
private static readonly string[] SupportedSections = ["b2b", "b2ba", "cdnr", "cdnra"];
/// <summary>
/// Sections here are only counted, never stored, so the import can record how many documents were
/// left out.
/// </summary>
private static readonly string[] KnownUnsupportedSections = ["isd", "isda", "impg", "impgsez", "imps", "eco", "ecoa"];
/// <summary>
/// 50 × 1024 × 1024 bytes, checked against the file length and again against the UTF-8 size of the
/// text.
/// </summary>
private const int MaxJsonBytes = 52_428_800;

private readonly IDbContextFactory<BillingDbContext> _factory;
private readonly IExecutionContext _session;
private readonly AuditService _audit;

public Gstr2bReconciliationService(IDbContextFactory<BillingDbContext> factory, IExecutionContext session, AuditService audit)
{
    _factory = factory;
    _session = session;
    _audit = audit;
}

/// <summary>
/// Returns a failure result instead of throwing for missing, empty, oversized, non-.json or
/// unreadable files; exceptions other than I/O and access errors still propagate.
/// </summary>
public Result<Gstr2bImportResult> ImportFile(string path)
{
    try
    {
        // Normalizing first means the existence, size and extension checks and the stored name all
        // refer to the same absolute path.
        path = Path.GetFullPath(path);
        if (!File.Exists(path)) return Result<Gstr2bImportResult>.Fail("The selected GSTR-2B JSON file was not found.");
        var info = new FileInfo(path);
        if (info.Length <= 0 || info.Length > MaxJsonBytes)
            return Result<Gstr2bImportResult>.Fail("Choose a non-empty GSTR-2B JSON file up to 50 MB.");
        if (!string.Equals(info.Extension, ".json", StringComparison.OrdinalIgnoreCase))
            return Result<Gstr2bImportResult>.Fail("Choose the JSON downloaded from the GST portal.");
        // Bytes are read once so the hash covers exactly the file content, letting a re-import of
        // the same file be recognized as a duplicate.
        var bytes = File.ReadAllBytes(path);
        return ImportJson(System.Text.Encoding.UTF8.GetString(bytes), info.Name, Convert.ToHexString(SHA256.HashData(bytes)));
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
        return Result<Gstr2bImportResult>.Fail("The GSTR-2B file could not be read: " + ex.Message);
    }
}

/// <summary>
/// The order of checks matters: the file must parse, its GSTIN must equal the firm's recorded GSTIN
/// for that month, and the firm must be on Regular GST then, all before anything is written. Format
/// errors from parsing become failure results carrying the parser's message.
/// </summary>
public Result<Gstr2bImportResult> ImportJson(string json, string sourceFileName, string sourceSha256 = null)
{
    ParsedFile parsed;
    var company = _session.CurrentCompany;
    if (company is null) return Result<Gstr2bImportResult>.Fail("No active firm.");
    // Applied here too because callers can pass text directly without going through ImportFile.
    if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxJsonBytes)
        return Result<Gstr2bImportResult>.Fail("The GSTR-2B JSON exceeds the 50 MB safety limit.");
    try { parsed = Parse(json); }
    catch (System.Text.Json.JsonException ex) { return Result<Gstr2bImportResult>.Fail("Invalid GSTR-2B JSON: " + ex.Message); }
    catch (FormatException ex) { return Result<Gstr2bImportResult>.Fail(ex.Message); }

    // ReturnPeriod is already normalized to yyyy-MM by Parse, so this exact parse succeeds; the
    // range passed on runs from the first to the last day of that month, so a February in a leap
    // year ends on the 29th.
    var periodStart = DateTime.ParseExact(parsed.ReturnPeriod, "yyyy-MM", CultureInfo.InvariantCulture);
    var filingIdentity = new GstFilingIdentity(GstScheme.Regular, parsed.RecipientGstin);
    var regularGst = GstFilingIdentity.Resolve(company, periodStart, periodStart.AddMonths(1).AddDays(-1), filingIdentity, out var regularGstError);
    if (regularGst is null) return Result<Gstr2bImportResult>.Fail(regularGstError);
    var periodGstin = regularGst.Value.Gstin;
    if (!Meltedex.Billing.Core.Gstin.IsValidFormat(periodGstin))
        return Result<Gstr2bImportResult>.Fail("No valid firm GSTIN is recorded for this return period. Review the GST history before importing GSTR-2B.");
    if (!string.Equals(parsed.RecipientGstin, periodGstin, StringComparison.OrdinalIgnoreCase))
        return Result<Gstr2bImportResult>.Fail($"This file belongs to GSTIN {parsed.RecipientGstin}, not the firm's GSTIN {periodGstin} for this period.");
    // Checked after the GSTIN comparison, so a file for another firm reports the GSTIN mismatch
    // first.
    if (regularGst.Value.GstScheme != GstScheme.Regular)
        return Result<Gstr2bImportResult>.Fail("GSTR-2B reconciliation is available only for a period the firm was on Regular GST; in " + parsed.ReturnPeriod + " it was not.");
    // A file holding only unsupported sections is still imported so that its count is recorded.
    if (parsed.Documents.Count == 0 && parsed.UnsupportedCount == 0)
        return Result<Gstr2bImportResult>.Fail("No GSTR-2B documents were found in the selected JSON.");
    // Without a caller-supplied hash, the UTF-8 bytes of the text are hashed.
    sourceSha256 ??= Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json)));

    using var db = _factory.CreateDbContext();
    // Duplicates are detected per firm by content hash alone, regardless of period; the earlier
    // import is returned flagged as duplicate and nothing new is written.
    var duplicate = db.Gstr2bImports.AsNoTracking().FirstOrDefault(x => x.CompanyId == company.Id && x.SourceSha256 == sourceSha256);
    if (duplicate is not null) return Result<Gstr2bImportResult>.Ok(ResultOf(db, duplicate, duplicate: true));
    using var transaction = db.Database.BeginTransaction();
    // Only one import per firm, period and recipient GSTIN stays current; older ones are demoted
    // in the same transaction that adds the new one, so a failed save leaves the previous current
    // import in place.
    foreach (var old in db.Gstr2bImports.Where(x => x.CompanyId == company.Id && x.ReturnPeriod == parsed.ReturnPeriod && x.RecipientGstin == parsed.RecipientGstin && x.IsCurrent))
        old.IsCurrent = false;
    var import = new Gstr2bImport
    {
        CompanyId = company.Id,
        ReturnPeriod = parsed.ReturnPeriod,
        RecipientGstin = parsed.RecipientGstin,
        SourceFileName = Path.GetFileName(sourceFileName),
        SourceSha256 = sourceSha256,
        PortalVersion = parsed.Version,
        PortalGeneratedAt = parsed.GeneratedAt,
        ImportedAt = DateTime.Now,
        CreatedAt = DateTime.Now,
        CreatedBy = _session.CurrentUser?.Username,
        IsCurrent = true,
        UnsupportedDocumentCount = parsed.UnsupportedCount,
    };
    // The candidate pool is loaded once for all documents: active, not replaced, under the same
    // filing identity and with a supplier GSTIN. It is not limited to the return month.
    var purchases = GstFilingIdentity.Filter(db.PurchaseInvoices, filingIdentity, company)
        .AsNoTracking().Include(x => x.Party)
        .Where(x => x.Status == InvoiceStatus.Active && x.ReplacedByPurchaseInvoiceId == null && x.Party != null && x.Party.Gstin != null)
        .ToList();
    // Each document is scored against the whole pool independently, so two portal rows can link to
    // the same purchase.
    foreach (var item in parsed.Documents)
    {
        var document = item.ToEntity();
        ApplyBestMatch(document, purchases);
        import.Documents.Add(document);
    }
    db.Gstr2bImports.Add(import);
    db.SaveChanges();
    transaction.Commit();
    // Logged only after commit; the first 12 hex characters of the hash identify the file in the
    // audit text.
    _audit.Log("Gstr2bImported", "Gstr2bImport", import.Id.ToString(CultureInfo.InvariantCulture), $"{import.ReturnPeriod}; {import.Documents.Count} supported; {import.UnsupportedDocumentCount} unsupported; {import.SourceSha256[..12]}");
    return Result<Gstr2bImportResult>.Ok(ResultOf(db, import, duplicate: false));
}

/// <summary>
/// Returns null when no firm is active or no current import exists, and an unparseable period
/// throws FormatException from NormalizePeriod. A null GSTIN accepts any recipient and takes the
/// newest current import.
/// </summary>
public Gstr2bReconciliationReport Latest(string returnPeriod, string recipientGstin = null)
{
    var company = _session.CurrentCompany;
    if (company is null) return null;
    returnPeriod = NormalizePeriod(returnPeriod);
    using var db = _factory.CreateDbContext();
    var import = db.Gstr2bImports.AsNoTracking()
        .Include(x => x.Documents)
        .ThenInclude(x => x.PurchaseInvoice)
        .ThenInclude(x => x.Party)
        .Where(x => x.CompanyId == company.Id && x.ReturnPeriod == returnPeriod && x.IsCurrent && (recipientGstin == null || x.RecipientGstin == recipientGstin))
        .OrderByDescending(x => x.ImportedAt)
        .FirstOrDefault();
    if (import is null) return null;
    var rows = import.Documents.Select(ToRow).ToList();
    // For a period ending in -04, from is the 1st and to is the 30th of April, both at midnight.
    var from = DateTime.ParseExact(returnPeriod + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture);
    var to = from.AddMonths(1).AddDays(-1);
    // Purchases linked by any row of this import, including links set later by Resolve, are kept
    // out of the book-only list.
    var matchedIds = import.Documents
        .Where(x => x.PurchaseInvoiceId.HasValue)
        .Select(x => x.PurchaseInvoiceId.Value)
        .ToHashSet();
    // Book-only rows are ITC-eligible active purchases that no portal row points to and that are
    // dated in the month, using the supplier date and falling back to the purchase's own invoice
    // date. Unlike import matching, a supplier GSTIN is not required here.
    var bookOnly = GstFilingIdentity.Filter(db.PurchaseInvoices, new GstFilingIdentity(GstScheme.Regular, import.RecipientGstin), company).AsNoTracking()
        .Include(x => x.Party)
        .Where(x => x.Status == InvoiceStatus.Active && x.ReplacedByPurchaseInvoiceId == null && x.IsInputTaxCreditEligible
            && ((x.SupplierInvoiceDate ?? x.InvoiceDate) >= from && (x.SupplierInvoiceDate ?? x.InvoiceDate) <= to)
            && !matchedIds.Contains(x.Id))
        .ToList();
    rows.AddRange(bookOnly.Select(BookOnlyRow));
    // Portal and book-only rows are merged and sorted by supplier name, then by document date.
    return new Gstr2bReconciliationReport(
        import.Id,
        import.ReturnPeriod,
        import.ImportedAt,
        import.SourceFileName,
        import.UnsupportedDocumentCount,
        rows.OrderBy(x => x.SupplierName).ThenBy(x => x.DocumentDate).ToList());
}

/// <summary>
/// Records a reviewer's decision on one portal row. A note is required only for AskSupplierToAmend.
/// Passing a purchase id relinks the row and recomputes its differences, while passing null keeps
/// the existing link.
/// </summary>
public Result Resolve(int portalDocumentId, int? purchaseInvoiceId, Gstr2bResolution resolution, string note)
{
    if (resolution == Gstr2bResolution.None) return Result.Fail("Choose a reconciliation decision.");
    if (resolution == Gstr2bResolution.AskSupplierToAmend && string.IsNullOrWhiteSpace(note))
        return Result.Fail("Add a note describing what the supplier must correct.");
    using var db = _factory.CreateDbContext();
    var document = db.Gstr2bDocuments.Include(x => x.Import).FirstOrDefault(x => x.Id == portalDocumentId);
    // A row that belongs to another firm is reported as not found.
    if (document is null || document.Import?.CompanyId != _session.CurrentCompany?.Id)
        return Result.Fail("The selected GSTR-2B row was not found for this firm.");
    if (purchaseInvoiceId.HasValue)
    {
        // The purchase must be active, fall under the import's filing identity and have the same
        // supplier GSTIN, compared ignoring case.
        var purchase = GstFilingIdentity.Filter(db.PurchaseInvoices, new GstFilingIdentity(GstScheme.Regular, document.Import.RecipientGstin), _session.CurrentCompany).Include(x => x.Party)
            .FirstOrDefault(x => x.Id == purchaseInvoiceId && x.Status == InvoiceStatus.Active);
        if (purchase is null || purchase.Party?.Gstin is null || !string.Equals(purchase.Party.Gstin, document.SupplierGstin, StringComparison.OrdinalIgnoreCase))
            return Result.Fail("The selected purchase does not belong to the same supplier GSTIN.");
        document.PurchaseInvoiceId = purchase.Id;
        document.Differences = Differences(document, purchase);
    }
    document.Resolution = resolution;
    document.ResolutionNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
    document.ResolvedAt = DateTime.Now;
    document.ResolvedBy = _session.CurrentUser?.Username;
    // Only acceptance and provisional block change the match status; other decisions keep the
    // status from matching, so an Ambiguous row marked AskSupplierToAmend stays Ambiguous.
    document.MatchStatus = resolution switch
    {
        Gstr2bResolution.AcceptedInGstr3b => Gstr2bMatchStatus.Confirmed,
        Gstr2bResolution.ProvisionalBlock => Gstr2bMatchStatus.Ignored,
        _ => document.MatchStatus,
    };
    db.SaveChanges();
    _audit.Log("Gstr2bResolved", "Gstr2bDocument", document.Id.ToString(CultureInfo.InvariantCulture), $"{resolution}; purchase {document.PurchaseInvoiceId?.ToString() ?? "none"}; {document.ResolutionNote}");
    return Result.Ok();
}

/// <summary>
/// A freshly built import carries its documents in memory. A duplicate loaded without them has an
/// empty collection, so its statuses are read from the database instead. The total counts every
/// status, so rows in statuses not broken out here still add to it.
/// </summary>
private static Gstr2bImportResult ResultOf(BillingDbContext db, Gstr2bImport import, bool duplicate)
{
    var statuses = import.Documents.Count > 0
        ? import.Documents.Select(x => x.MatchStatus).ToList()
        : db.Gstr2bDocuments.AsNoTracking().Where(x => x.Gstr2bImportId == import.Id).Select(x => x.MatchStatus).ToList();
    return new Gstr2bImportResult(
        import.Id, import.ReturnPeriod, statuses.Count,
        statuses.Count(x => x == Gstr2bMatchStatus.Exact),
        statuses.Count(x => x == Gstr2bMatchStatus.DirectoryMatch),
        statuses.Count(x => x == Gstr2bMatchStatus.NoBookMatch),
        statuses.Count(x => x == Gstr2bMatchStatus.Ambiguous),
        import.UnsupportedDocumentCount,
        duplicate,
        import.RecipientGstin);
}

/// <summary>
/// Only invoices are auto-matched; credit and debit notes are always left as NoBookMatch without a
/// link. Ranking counts the differences other than ITC availability, and the lowest purchase id
/// breaks ordering ties.
/// </summary>
private static void ApplyBestMatch(Gstr2bDocument document, IReadOnlyList<PurchaseInvoice> purchases)
{
    if (document.DocumentKind is not Gstr2bDocumentKind.Invoice)
    {
        document.MatchStatus = Gstr2bMatchStatus.NoBookMatch;
        return;
    }
    var scored = purchases
        .Where(x => string.Equals(x.Party.Gstin, document.SupplierGstin, StringComparison.OrdinalIgnoreCase))
        .Select(x => new { Purchase = x, Differences = Differences(document, x), Rank = OfficialDifferenceCount(Differences(document, x)) })
        .OrderBy(x => x.Rank).ThenBy(x => x.Purchase.Id)
        .ToList();
    if (scored.Count == 0)
    {
        document.MatchStatus = Gstr2bMatchStatus.NoBookMatch;
        return;
    }
    // Suppose one purchase differs only by date (rank 1) and another by number and value (rank 2).
    // That gives a unique best at rank 1, which is linked as DirectoryMatch.
    var bestScore = scored[0].Rank;
    var best = scored.Where(x => x.Rank == bestScore).ToList();
    // More than one differing field counts as no match at all, and no link or differences are
    // stored.
    if (bestScore > 1)
    {
        document.MatchStatus = Gstr2bMatchStatus.NoBookMatch;
        return;
    }
    // Ties at rank 0 or 1 are not linked; the differences of the lowest-id candidate are kept for
    // display.
    if (best.Count > 1)
    {
        document.MatchStatus = Gstr2bMatchStatus.Ambiguous;
        document.Differences = best[0].Differences;
        return;
    }
    document.PurchaseInvoiceId = best[0].Purchase.Id;
    document.Differences = best[0].Differences;
    // Exact means no counted difference, so an ITC availability mismatch can still be set on an
    // Exact row.
    document.MatchStatus = bestScore == 0 ? Gstr2bMatchStatus.Exact : Gstr2bMatchStatus.DirectoryMatch;
}

/// <summary>
/// Clears the ITC availability flag and counts the remaining set bits, so binary 1011 gives 3.
/// </summary>
private static int OfficialDifferenceCount(Gstr2bDifference difference)
{
    difference &= ~Gstr2bDifference.ItcAvailability;
    var value = (int)difference;
    var count = 0;
    while (value != 0) { count += value & 1; value >>= 1; }
    return count;
}

/// <summary>
/// Builds a flags value with one flag for each field that disagrees between the portal document and
/// a purchase.
/// </summary>
private static Gstr2bDifference Differences(Gstr2bDocument portal, PurchaseInvoice books)
{
    var value = Gstr2bDifference.None;
    // Numbers match after trimming and ignoring case; any other formatting difference still
    // counts.
    if (!string.Equals(CleanNumber(portal.DocumentNumber), CleanNumber(books.SupplierInvoiceNumber), StringComparison.OrdinalIgnoreCase))
        value |= Gstr2bDifference.DocumentNumber;
    // Compares dates only; the purchase's supplier invoice date is used when present, otherwise
    // its own invoice date.
    if (portal.DocumentDate.Date != (books.SupplierInvoiceDate ?? books.InvoiceDate).Date)
        value |= Gstr2bDifference.DocumentDate;
    if (!MoneyEqual(portal.InvoiceValue, books.GrandTotal))
        value |= Gstr2bDifference.InvoiceValue;
    if (!MoneyEqual(portal.TaxableValue, books.TotalTaxable))
        value |= Gstr2bDifference.TaxableValue;
    // Total tax and per-head tax are tested separately. Portal CGST 9 plus SGST 9 against book
    // IGST 18 gives equal totals, so only TaxRateOrHead is set.
    var portalTax = portal.CgstAmount + portal.SgstAmount + portal.IgstAmount + portal.CessAmount;
    var bookTax = books.TotalCgst + books.TotalSgst + books.TotalIgst + books.TotalCess;
    if (!MoneyEqual(portalTax, bookTax)) value |= Gstr2bDifference.TaxAmount;
    if (!MoneyEqual(portal.CgstAmount, books.TotalCgst) || !MoneyEqual(portal.SgstAmount, books.TotalSgst)
        || !MoneyEqual(portal.IgstAmount, books.TotalIgst) || !MoneyEqual(portal.CessAmount, books.TotalCess))
        value |= Gstr2bDifference.TaxRateOrHead;
    // Flagged only when the portal stated availability; a missing or unrecognized value never
    // counts.
    if (portal.PortalItcAvailable.HasValue && portal.PortalItcAvailable.Value != books.IsInputTaxCreditEligible)
        value |= Gstr2bDifference.ItcAvailability;
    return value;
}

/// <summary>
/// Tolerance is 0.01 either way: 100.00 and 100.01 are equal, but 100.00 and 100.02 are not.
/// </summary>
private static bool MoneyEqual(decimal left, decimal right) => Math.Abs(left - right) <= 0.01m;
private static string CleanNumber(string value) => (value ?? string.Empty).Trim();

/// <summary>
/// Book-side amounts are zero and book ITC is false when the row has no linked purchase. The
/// supplier name falls back to the purchase party's name.
/// </summary>
private static Gstr2bReconciliationRow ToRow(Gstr2bDocument x)
{
    var p = x.PurchaseInvoice;
    return new Gstr2bReconciliationRow(
        x.Id, p?.Id, x.DocumentKind, x.SupplierGstin, x.SupplierName ?? p?.Party?.Name ?? "Unknown supplier",
        x.DocumentNumber, x.DocumentDate, x.TaxableValue, p?.TotalTaxable ?? 0,
        x.CgstAmount + x.SgstAmount + x.IgstAmount + x.CessAmount,
        p is null ? 0 : p.TotalCgst + p.TotalSgst + p.TotalIgst + p.TotalCess,
        x.PortalItcAvailable, p?.IsInputTaxCreditEligible ?? false, x.MatchStatus,
        x.Differences, x.Resolution, x.ResolutionNote);
}

/// <summary>
/// Book-only rows have no portal id, zero portal amounts and no portal ITC flag. The number falls
/// back to the purchase's own invoice number when no supplier number is recorded.
/// </summary>
private static Gstr2bReconciliationRow BookOnlyRow(PurchaseInvoice p) => new(null, p.Id, Gstr2bDocumentKind.Invoice, p.Party?.Gstin ?? "", p.Party?.Name ?? "Unknown supplier",
    p.SupplierInvoiceNumber ?? p.InvoiceNumber, p.SupplierInvoiceDate ?? p.InvoiceDate, 0, p.TotalTaxable, 0, p.TotalCgst + p.TotalSgst + p.TotalIgst + p.TotalCess,
    null, p.IsInputTaxCreditEligible, Gstr2bMatchStatus.BooksOnly, 0, Gstr2bResolution.None, null);

/// <summary>
/// Header fields are looked up at the root, then under data, then under its basic_data, and the
/// first one found is taken; each wrapper falls back to its parent when absent. Document rows are
/// found by walking the whole tree, and all incomplete rows are collected before a single
/// FormatException names the first five.
/// </summary>
private static ParsedFile Parse(string json)
{
    // MaxDepth is raised above the default so that deeply wrapped files still parse.
    using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 128 });
    var root = document.RootElement;
    var data = Property(root, "data") ?? root;
    var basic = Property(data, "basic_data") ?? data;
    var gstin = Text(root, "gstin") ?? Text(data, "gstin") ?? Text(basic, "gstin");
    if (!Meltedex.Billing.Core.Gstin.IsValidFormat(gstin)) throw new FormatException("The GSTR-2B JSON has no valid recipient GSTIN.");
    var period = NormalizePeriod(Text(root, "rtnprd") ?? Text(data, "rtnprd") ?? Text(basic, "rtnprd"));
    var version = Text(root, "version") ?? Text(root, "ver") ?? Text(data, "version");
    var generated = ParseOptionalDate(Text(root, "gen_dt") ?? Text(data, "gen_dt") ?? Text(basic, "gen_dt"));
    var parsed = new List<ParsedDocument>();
    var errors = new List<string>();
    var unsupported = 0;
    var fingerprints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    ParseKnownSections(root);
    // Eight bad rows, for example, list five and end with "and 3 more".
    if (errors.Count > 0) throw new FormatException("GSTR-2B contains incomplete document rows: " + string.Join("; ", errors.Take(5)) + (errors.Count > 5 ? $"; and {errors.Count - 5} more" : ""));
    return new ParsedFile(gstin.ToUpperInvariant(), period, version, generated, parsed, unsupported);

    // A recursive walk: a supported key is parsed and not descended further, a known unsupported
    // key is counted, and any other object or array is searched in turn, so sections can sit at
    // any depth.
    void ParseKnownSections(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                var section = property.Name.ToLowerInvariant();
                if (SupportedSections.Contains(section)) ParseSection(section, property.Value, parsed, errors, fingerprints);
                else if (KnownUnsupportedSections.Contains(section)) unsupported += CountDocuments(property.Value);
                else ParseKnownSections(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray()) ParseKnownSections(item);
        }
    }
}

/// <summary>
/// Each array entry is either a supplier group whose nested list holds documents that inherit its
/// GSTIN and name, or a flat document. A section that is not an array is ignored.
/// </summary>
private static void ParseSection(string section, JsonElement value, List<ParsedDocument> documents, List<string> errors, HashSet<string> fingerprints)
{
    if (value.ValueKind != JsonValueKind.Array) return;
    foreach (var entry in value.EnumerateArray())
    {
        var supplierGstin = Text(entry, "ctin") ?? Text(entry, "stin") ?? Text(entry, "supplier_gstin");
        var supplierName = Text(entry, "trdnm") ?? Text(entry, "trade_name") ?? Text(entry, "legal_name");
        var list = ArrayProperty(entry, "inv", "invoices", "nt", "notes", "docs");
        if (list is { } nested)
            foreach (var nestedEntry in nested.EnumerateArray()) ParseDocument(section, nestedEntry, supplierGstin, supplierName, documents, errors, fingerprints);
        else ParseDocument(section, entry, supplierGstin, supplierName, documents, errors, fingerprints);
    }
}

private static void ParseDocument(string section, JsonElement entry, string inheritedGstin, string inheritedName,
    List<ParsedDocument> documents, List<string> errors, HashSet<string> fingerprints)
{
    // A GSTIN on the document itself overrides the one inherited from its group.
    var gstin = Text(entry, "ctin") ?? Text(entry, "stin") ?? inheritedGstin;
    var number = Text(entry, "inum") ?? Text(entry, "inv_num") ?? Text(entry, "nt_num") ?? Text(entry, "doc_num") ?? Text(entry, "document_number");
    var dateText = Text(entry, "dt") ?? Text(entry, "idt") ?? Text(entry, "inv_date") ?? Text(entry, "nt_dt") ?? Text(entry, "doc_date") ?? Text(entry, "document_date");
    // A row missing a valid supplier GSTIN, a number or a parseable date is recorded as an error
    // rather than skipped silently.
    if (!Meltedex.Billing.Core.Gstin.IsValidFormat(gstin) || string.IsNullOrWhiteSpace(number) || !TryDate(dateText, out var date))
    {
        errors.Add(section.ToUpperInvariant() + " " + (number ?? "(number missing)"));
        return;
    }
    // Section names arrive lowercased, so cdnr and cdnra become notes. A note type starting with D
    // is a debit note, and anything else, including no type at all, is a credit note.
    var kind = section.StartsWith("cdn", StringComparison.Ordinal)
        ? (Text(entry, "ntty")?.StartsWith("D", StringComparison.OrdinalIgnoreCase) == true ? Gstr2bDocumentKind.DebitNote : Gstr2bDocumentKind.CreditNote)
        : Gstr2bDocumentKind.Invoice;
    var value = Decimal(entry, "val", "inv_value", "invoice_value", "nt_val");
    var taxable = DecimalOrItems(entry, ["txval", "taxable_value"], ["txval", "taxable_value"]);
    var cgst = DecimalOrItems(entry, ["cgst", "camt", "cgst_amount"], ["cgst", "camt", "cgst_amount"]);
    var sgst = DecimalOrItems(entry, ["sgst", "samt", "sgst_amount"], ["sgst", "samt", "sgst_amount"]);
    var igst = DecimalOrItems(entry, ["igst", "iamt", "igst_amount"], ["igst", "iamt", "igst_amount"]);
    var cess = DecimalOrItems(entry, ["cess", "csamt", "cess_amount"], ["cess", "csamt", "cess_amount"]);
    var itcText = (Text(entry, "itcavl") ?? Text(entry, "itc_available") ?? Text(entry, "itc_avl"))?.Trim().ToUpperInvariant();
    // Only Y, YES, N and NO are recognized, after trimming and uppercasing; anything else leaves
    // availability unknown.
    bool? itcAvailable = itcText switch { "Y" or "YES" => true, "N" or "NO" => false, _ => null };
    var reason = Text(entry, "rsn") ?? Text(entry, "reason");
    // Identical rows in the same section are kept once. The same document in two sections, or with
    // any amount differing, is kept twice.
    var fingerprint = $"{section}|{gstin}|{number}|{date:yyyyMMdd}|{value:0.00}|{taxable:0.00}|{cgst:0.00}|{sgst:0.00}|{igst:0.00}|{cess:0.00}";
    if (!fingerprints.Add(fingerprint)) return;
    documents.Add(new ParsedDocument(section.ToUpperInvariant(), kind, gstin.ToUpperInvariant(), inheritedName, number.Trim(), date, value, taxable, cgst, sgst, igst, cess, itcAvailable, reason));
}

/// <summary>
/// An entry with a nested list counts that list's length, and any other entry counts one, so
/// [{inv:[a,b,c]},{x}] gives 4.
/// </summary>
private static int CountDocuments(JsonElement value)
{
    if (value.ValueKind != JsonValueKind.Array) return 0;
    var count = 0;
    foreach (var entry in value.EnumerateArray())
        count += ArrayProperty(entry, "inv", "invoices", "nt", "notes", "docs")?.GetArrayLength() ?? 1;
    return count;
}

/// <summary>
/// Accepts MMyyyy, yyyyMM or yyyy-MM and returns yyyy-MM. Six-digit text is tried as MMyyyy first;
/// when its first two digits are not a valid month, it falls through to yyyyMM.
/// </summary>
private static string NormalizePeriod(string raw)
{
    raw = raw?.Trim();
    if (string.IsNullOrWhiteSpace(raw)) throw new FormatException("The GSTR-2B JSON has no return period.");
    if (DateTime.TryParseExact(raw, ["MMyyyy", "yyyyMM", "yyyy-MM"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var value))
        return value.ToString("yyyy-MM", CultureInfo.InvariantCulture);
    throw new FormatException("The GSTR-2B return period '" + raw + "' is invalid.");
}

/// <summary>
/// Property names match ignoring case; the first match wins, and a non-object yields null.
/// </summary>
private static JsonElement? Property(JsonElement element, string name)
{
    if (element.ValueKind != JsonValueKind.Object) return null;
    foreach (var property in element.EnumerateObject())
        if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return property.Value;
    return null;
}

/// <summary>
/// Returns the first named property that holds an array, skipping names that are present with
/// another kind of value.
/// </summary>
private static JsonElement? ArrayProperty(JsonElement element, params string[] names)
{
    foreach (var name in names)
        if (Property(element, name) is { ValueKind: JsonValueKind.Array } value) return value;
    return null;
}

/// <summary>
/// Returns null for a missing or JSON-null property. Numbers and other non-strings come back as
/// their raw JSON text, so a numeric value still reads as text.
/// </summary>
private static string Text(JsonElement element, string name)
{
    var value = Property(element, name);
    if (value is null || value.Value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return null;
    return value.Value.ValueKind == JsonValueKind.String ? value.Value.GetString() : value.Value.ToString();
}

/// <summary>
/// Tries the names in order and returns the first one that converts; a name that is present but
/// unparseable falls through to the next. String values such as "1,234.50" parse because
/// NumberStyles.Number allows group separators. Returns 0 when nothing converts.
/// </summary>
private static decimal Decimal(JsonElement element, params string[] names)
{
    foreach (var name in names)
        if (Property(element, name) is { } value)
        {
            if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var exact)) return exact;
            if (decimal.TryParse(value.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out exact)) return exact;
        }
    return 0m;
}

/// <summary>
/// A direct value is used if it is non-zero or if any direct key exists, even one holding zero.
/// Only when no direct key exists are item amounts summed; items with itm_det txval 100 and a bare
/// txval 50 give 150.
/// </summary>
private static decimal DecimalOrItems(JsonElement entry, string[] directNames, string[] itemNames)
{
    var direct = Decimal(entry, directNames);
    if (direct != 0m || directNames.Any(name => Property(entry, name) is not null)) return direct;
    if (ArrayProperty(entry, "items", "itms") is not { } items) return 0m;
    decimal value = 0;
    foreach (var item in items.EnumerateArray())
    {
        var detail = Property(item, "itm_det") ?? Property(item, "item_details") ?? item;
        value += Decimal(detail, itemNames);
    }
    return value;
}

/// <summary>
/// Day-first formats are tried before ISO, so 05-04 followed by a four-digit year is the 5th of
/// April; null or unmatched text returns false.
/// </summary>
private static bool TryDate(string text, out DateTime date)
    => DateTime.TryParseExact(text?.Trim(), ["dd-MM-yyyy", "dd/MM/yyyy", "yyyy-MM-dd", "dd-MM-yy", "dd/MM/yy"],
        CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

private static DateTime? ParseOptionalDate(string text) => TryDate(text, out var value) ? value : null;

/// <summary>
/// Parse uppercases RecipientGstin and normalizes ReturnPeriod to yyyy-MM.
/// </summary>
private sealed record ParsedFile(string RecipientGstin, string ReturnPeriod, string Version, DateTime? GeneratedAt, List<ParsedDocument> Documents, int UnsupportedCount);
private sealed record ParsedDocument(string Section, Gstr2bDocumentKind Kind, string SupplierGstin, string SupplierName, string Number, DateTime Date,
    decimal InvoiceValue, decimal Taxable, decimal Cgst, decimal Sgst, decimal Igst, decimal Cess, bool? ItcAvailable, string ItcReason)
{
    /// <summary>
    /// MatchStatus, the purchase link and the differences are left for ApplyBestMatch to set.
    /// </summary>
    public Gstr2bDocument ToEntity() => new()
    {
        Section = Section, DocumentKind = Kind, SupplierGstin = SupplierGstin, SupplierName = SupplierName,
        DocumentNumber = Number, DocumentDate = Date, InvoiceValue = InvoiceValue, TaxableValue = Taxable,
        CgstAmount = Cgst, SgstAmount = Sgst, IgstAmount = Igst, CessAmount = Cess,
        PortalItcAvailable = ItcAvailable, PortalItcReason = ItcReason, Resolution = Gstr2bResolution.None,
        CreatedAt = DateTime.Now,
    };
}
}
