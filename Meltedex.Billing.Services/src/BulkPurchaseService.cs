/*
 * Validates a whole sheet of party rows against the active parties and against each other. It then
 * returns per-row errors, returns similar-name warnings, or inserts every row with its own ledger,
 * all inside one serializable transaction. Lookup sets are built once at the start and extended as
 * rows are read, so a clash between two sheet rows is caught the same way as a clash with saved
 * data. Ledgers and parties are saved before any cloud opening postings are queued and before the
 * caller's extra step, and the audit entry is written only after commit. The purchase types below
 * only carry input and results; the success check is their only logic.
 */
using System.Data;
using System.Net.Mail;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed class BulkPartyService
{
    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly AuditService _audit;
    private readonly ICloudOpeningPosting _cloudOpening;

    public BulkPartyService(
        IDbContextFactory<BillingDbContext> factory,
        AuditService audit,
        ICloudOpeningPosting? cloudOpening = null)
    {
        _factory = factory;
        _audit = audit;
        // _cloudOpening is never null after construction, because a standalone implementation is
        // used when none is injected.
        _cloudOpening = cloudOpening ?? new StandaloneOpeningPosting();
    }

    /// <param name="afterSaveInTransaction">
    /// Optional step that runs with the same <c>BillingDbContext</c> and same
    /// commit/rollback as the party inserts.
    /// </param>
    public BulkPartyOutcome Create(BulkPartyRequest request, Action<BillingDbContext>? afterSaveInTransaction = null)
    {
        // An empty sheet fails before any database work and is reported as row 0, since no row
        // exists.
        if (request.Rows.Count == 0)
            return Error(0, "Name", "Enter at least one party. · कम से कम एक पार्टी लिखें।");

        using var db = _factory.CreateDbContext();
        // Because of short-circuiting, IsActive is consulted only when at least one row has a
        // non-zero opening balance, and the answer is fixed here before the transaction begins.
        var anyOpening = request.Rows.Any(r => r.OpeningBalance != 0);
        var cloudAccounting = anyOpening && _cloudOpening.IsActive(db);

        // Serializable isolation keeps the duplicate checks, which read existing parties and
        // ledgers, consistent with the inserts made later in the same transaction.
        using var tx = db.Database.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            var errors = new List<BulkPartyRowIssue>();
            var warnings = new List<BulkPartyRowIssue>();
            // Only active parties take part in the GSTIN, name, phone and similarity checks, so a
            // deactivated party never blocks a new row.
            var parties = db.Parties.AsNoTracking().Where(p => p.IsActive).ToList();
            // ToDictionary throws if two active parties share a trimmed GSTIN, ignoring case, and
            // the catch block then reports the whole sheet as unsaved.
            var gstins = parties
                .Where(p => !string.IsNullOrWhiteSpace(p.Gstin))
                .ToDictionary(p => p.Gstin!.Trim(), StringComparer.OrdinalIgnoreCase);
            var seenGstins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var supplierNames = parties
                .Where(p => p.PartyType is PartyType.Supplier or PartyType.Both)
                .Select(p => Canonical(p.Name))
                .ToHashSet(StringComparer.Ordinal);
            var seenSupplierNames = new HashSet<string>(StringComparer.Ordinal);
            // Blank or digit-free phones canonicalise to an empty string and are dropped here, so
            // they never count as duplicates.
            var customerPhones = parties
                .Where(p => p.PartyType is PartyType.Customer or PartyType.Both)
                .Select(p => CanonicalPhone(p.Phone))
                .Where(p => p.Length > 0)
                .ToHashSet(StringComparer.Ordinal);
            var seenCustomerPhones = new HashSet<string>(StringComparer.Ordinal);
            var similarityNames = parties
                .Select(p => new ProductSuggestion(p.Name, IsSaved: true))
                .ToList();
            var records = new List<(BulkPartyInput Input, Party Party)>();
            var rowPosition = 0;

            foreach (var input in request.Rows)
            {
                rowPosition++;
                // A row without a positive RowNumber is labelled with its position in the sheet;
                // for example, the third row becomes 3.
                var rowNumber = input.RowNumber > 0 ? input.RowNumber : rowPosition;
                var name = Clean(input.Name) ?? "";
                var state = Clean(input.StateCode) ?? "";
                var gstin = Clean(input.Gstin)?.ToUpperInvariant();
                var phone = Clean(input.Phone);
                var canonicalName = Canonical(name);
                var canonicalPhone = CanonicalPhone(phone);
                var isSupplier = input.PartyType is PartyType.Supplier or PartyType.Both;
                var isCustomer = input.PartyType is PartyType.Customer or PartyType.Both;
                // The error count before this row is kept so the row can later tell whether it
                // added any errors.
                var before = errors.Count;

                if (name.Length == 0 || canonicalName.Length == 0)
                    errors.Add(new(rowNumber, "Name", "Party name is required. · पार्टी का नाम ज़रूरी है।"));
                if (!Enum.IsDefined(input.PartyType))
                    errors.Add(new(rowNumber, "PartyType", "Use Customer, Supplier or Both. · ग्राहक, सप्लायर या दोनों चुनें।"));
                if (!GstStateCodes.IsValidCode(state))
                    errors.Add(new(rowNumber, "State", "Choose a valid state. · सही राज्य चुनें।"));
                var gstResult = Gstin.ValidateAgainstState(gstin, state);
                if (!gstResult.Success)
                    errors.Add(new(rowNumber, "Gstin", gstResult.Error!));
                if (gstin is not null)
                {
                    // HashSet.Add runs first, so only the first occurrence is checked against
                    // existing parties, and every later occurrence gets the in-sheet duplicate
                    // message instead.
                    if (!seenGstins.Add(gstin))
                        errors.Add(new(rowNumber, "Gstin", "This GSTIN appears twice in the sheet. · यह GSTIN शीट में दो बार है।"));
                    else if (gstins.ContainsKey(gstin))
                        errors.Add(new(rowNumber, "Gstin", "This GSTIN already belongs to another party. · यह GSTIN पहले से मौजूद है।"));
                }
                if (isSupplier)
                {
                    // Add runs before Contains, so the name is recorded even when it already
                    // exists; Customer rows skip this check, which leaves customer names free to
                    // repeat.
                    if (!seenSupplierNames.Add(canonicalName) || supplierNames.Contains(canonicalName))
                        errors.Add(new(rowNumber, "Name", "A supplier with this name already exists. · इस नाम का सप्लायर पहले से है।"));
                }
                // Only Customer and Both rows with a non-empty canonical phone are checked,
                // against saved customers and earlier sheet rows alike.
                if (isCustomer && canonicalPhone.Length > 0 &&
                    (!seenCustomerPhones.Add(canonicalPhone) || customerPhones.Contains(canonicalPhone)))
                {
                    errors.Add(new(rowNumber, "Phone", "A customer with this phone already exists. · इस मोबाइल का ग्राहक पहले से है।"));
                }

                if (input.CreditLimit < 0)
                    errors.Add(new(rowNumber, "CreditLimit", "Credit limit cannot be negative. · उधार सीमा शून्य से कम नहीं हो सकती।"));
                if (NumericRules.HasMoreThan(input.CreditLimit, 2))
                    errors.Add(new(rowNumber, "CreditLimit", "Credit limit can have at most 2 decimal places."));
                if (input.CreditDays < 0)
                    errors.Add(new(rowNumber, "CreditDays", "Credit days cannot be negative. · उधार के दिन शून्य से कम नहीं हो सकते।"));
                if (input.OpeningBalance < 0)
                    errors.Add(new(rowNumber, "OpeningBalance", "Opening balance cannot be negative. · शुरुआती बाकी शून्य से कम नहीं हो सकती।"));
                if (NumericRules.HasMoreThan(input.OpeningBalance, 2))
                    errors.Add(new(rowNumber, "OpeningBalance", "Opening balance can have at most 2 decimal places."));
                if (!string.IsNullOrWhiteSpace(input.Pincode) &&
                    (input.Pincode.Trim().Length != 6 || !input.Pincode.Trim().All(char.IsDigit)))
                {
                    errors.Add(new(rowNumber, "Pincode", "Pincode must contain 6 digits. · पिनकोड 6 अंकों का लिखें।"));
                }
                if (!string.IsNullOrWhiteSpace(input.Email) && !MailAddress.TryCreate(input.Email.Trim(), out _))
                    errors.Add(new(rowNumber, "Email", "Enter a valid email or leave it blank. · सही ईमेल लिखें या खाली छोड़ें।"));

                // Every check above runs before this test, so a bad row reports all its failing
                // fields at once. It is then neither similarity-checked nor queued for saving, and
                // the remaining rows are still validated.
                if (errors.Count > before)
                    continue;

                // Names shorter than four characters, and sheets sent with AllowSimilarNames, skip
                // the fuzzy search; only a match scoring at least 950 raises a warning.
                if (!request.AllowSimilarNames && name.Length >= 4)
                {
                    var similar = ProductSuggestionEngine.Search(similarityNames, name, 3)
                        .FirstOrDefault(s => s.Score >= 950);
                    if (similar is not null)
                    {
                        warnings.Add(new(rowNumber, "Name",
                            $"Similar party exists: {similar.Name}. Check before saving. · मिलती-जुलती पार्टी जाँचें।"));
                    }
                }

                records.Add((input, new Party
                {
                    Name = name,
                    PartyType = input.PartyType,
                    StateCode = state,
                    Gstin = gstin,
                    Pan = Clean(input.Pan)?.ToUpperInvariant(),
                    Phone = phone,
                    ContactPerson = Clean(input.ContactPerson),
                    Address = Clean(input.Address),
                    City = Clean(input.City),
                    Pincode = Clean(input.Pincode),
                    Email = Clean(input.Email),
                    CreditLimit = input.CreditLimit,
                    CreditDays = input.CreditDays,
                    OpeningBalance = input.OpeningBalance,
                    OpeningBalanceType = input.OpeningBalanceType,
                    IsWholesale = input.IsWholesale,
                    IsActive = true,
                    IsSystem = false,
                    CreatedAt = DateTime.Now,
                }));
                // The accepted name joins the search list, so a later sheet row close to this one
                // is also warned about.
                similarityNames.Add(new ProductSuggestion(name, IsSaved: true));
            }

            // Errors take priority: a sheet with both errors and warnings returns only the errors,
            // and nothing is written.
            if (errors.Count > 0)
            {
                tx.Rollback();
                return new BulkPartyOutcome { Errors = errors };
            }
            // Warnings stop the save without an error, so the caller can show them and resend the
            // sheet with AllowSimilarNames set, which turns the similarity search off.
            if (warnings.Count > 0 && !request.AllowSimilarNames)
            {
                tx.Rollback();
                return new BulkPartyOutcome { Warnings = warnings };
            }

            // Single throws if either group is missing or duplicated, which ends in the catch
            // block's generic save failure.
            var debtors = db.LedgerGroups.Single(g => g.Name == "Sundry Debtors");
            var creditors = db.LedgerGroups.Single(g => g.Name == "Sundry Creditors");
            // All ledger names go into a case-insensitive set, so UniqueName avoids both existing
            // ledgers and ledgers created earlier in this loop.
            var usedLedgerNames = db.Ledgers.Select(l => l.Name).ToList()
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var record in records)
            {
                var party = record.Party;
                var ledgerName = UniqueName(usedLedgerNames, party.Name);
                var ledger = new Ledger
                {
                    Name = ledgerName,
                    LedgerGroupId = party.PartyType == PartyType.Supplier ? creditors.Id : debtors.Id,
                    IsPartyLedger = true,
                    OpeningBalance = party.OpeningBalance,
                    OpeningBalanceType = party.OpeningBalanceType,
                    CreatedAt = DateTime.Now,
                };
                db.Ledgers.Add(ledger);
                party.Ledger = ledger;
                db.Parties.Add(party);
            }
            // This save writes the ledgers and parties inside the still-open transaction, before
            // any opening balance is queued against their ledgers.
            db.SaveChanges();

            if (cloudAccounting)
            {
                // Each party with a non-zero opening balance is queued in turn, and the first
                // failure rolls back every party in the sheet and returns that error as row 0.
                foreach (var posted in records.Where(p => p.Party.OpeningBalance != 0))
                {
                    var queue = _cloudOpening.EnqueueOpeningBalance(
                        db, posted.Party.Ledger!, 0m, BalanceType.Debit);
                    if (!queue.Success)
                    {
                        tx.Rollback();
                        return Error(0, "OpeningBalance", queue.Error!);
                    }
                }
                db.SaveChanges();
            }

            // The caller's step sees the saved parties in the same context and is committed or
            // rolled back with them; an exception it throws lands in the catch block.
            if (afterSaveInTransaction is not null)
                afterSaveInTransaction(db);

            if (afterSaveInTransaction is not null)
                db.SaveChanges();

            tx.Commit();
            // The audit text lists at most 15 names; with 20 parties it shows the first 15
            // followed by ", …(+5 more)".
            var names = string.Join(", ", records.Select(r => r.Party.Name).Take(15));
            if (records.Count > 15) names += $", …(+{records.Count - 15} more)";
            _audit.Log("Create", "Party", $"{records.Count} parties", $"Bulk party entry: {records.Count} party(s): {names}");
            return new BulkPartyOutcome { SavedCount = records.Count };
        }
        catch (Exception ex)
        {
            // Rollback is attempted inside its own guard, so a failure there cannot replace the
            // original exception message returned to the caller.
            try { tx.Rollback(); } catch { }
            return Error(0, "Save", "Could not save the sheet: " + ex.Message);
        }
    }

    /// <summary>
    /// Turns blank or whitespace-only input into null and trims the rest, so optional fields are
    /// stored as null rather than as empty text.
    /// </summary>
    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string Canonical(string value) => NameKeys.Party(value);

    /// <summary>
    /// Keeps only the digits and strips a leading 91 from 12-digit numbers; for example, "+91 90000
    /// 00001" gives "919000000001", which becomes "9000000001", so both forms match.
    /// </summary>
    private static string CanonicalPhone(string? value)
    {
        var digits = new string((value ?? "").Where(char.IsDigit).ToArray());
        return digits.Length == 12 && digits.StartsWith("91", StringComparison.Ordinal)
            ? digits[2..]
            : digits;
    }

    /// <summary>
    /// Tries the base name first and then numbered suffixes starting at 2, adding the winner to the
    /// set; for example, if "Ram Traders" is taken, the result is "Ram Traders (2)", and a second
    /// clash gives "Ram Traders (3)".
    /// </summary>
    private static string UniqueName(HashSet<string> used, string baseName)
    {
        var candidate = baseName;
        var number = 1;
        while (!used.Add(candidate))
            candidate = $"{baseName} ({++number})";
        return candidate;
    }

    /// <summary>
    /// Wraps a single issue into an outcome, used for sheet-level failures that belong to no
    /// particular row.
    /// </summary>
    private static BulkPartyOutcome Error(int row, string field, string message) =>
        new() { Errors = [new BulkPartyRowIssue(row, field, message)] };
}

/// <summary>
/// Holds one line of a bulk purchase sheet as entered, with the line's RowNumber alongside the
/// item, quantity, rate and batch details.
/// </summary>
public sealed class BulkPurchaseRowInput
{
    public int RowNumber { get; set; }
    public int ItemId { get; set; }
    public string ItemReference { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal Rate { get; set; }
    public decimal DiscountPercent { get; set; }
    public string? BatchNumber { get; set; }
    public string? ExpiryText { get; set; }
    public decimal? Mrp { get; set; }
    public decimal? SellingPrice { get; set; }
    /// <summary>
    /// HSN/SAC for this row's product.
    /// </summary>
    public string? HsnCode { get; set; }
    public BulkPurchaseNewItemInput? NewItem { get; set; }
}

public sealed class BulkPurchaseNewItemInput
{
    public string CategoryName { get; set; }="";
    public string UnitSymbol { get; set; } = "";
    /// <summary>
    /// UnitsPerPack defaults to 1 rather than 0, and SellingPrice is required here while the row's
    /// own SellingPrice is optional.
    /// </summary>
    public decimal UnitsPerPack { get; set; } = 1;
    public string? PackName { get; set; }
    public string? HsnCode { get; set; }
    public decimal? GstPercent { get; set; }
    public decimal SellingPrice { get; set; }
    public string? Barcode { get; set; }
    public string? RackLocation { get; set; }
    public decimal ReorderLevel { get; set; }
}

public sealed class BulkPurchaseRequest
{
    public int PartyId { get; set; }
    /// <summary>
    /// InvoiceDate defaults to today's date at local midnight, and IsCredit defaults to true.
    /// </summary>
    public DateTime InvoiceDate { get; set; } = DateTime.Today;
    public DateTime? SupplierInvoiceDate { get; set; }
    public string? SupplierInvoiceNumber { get; set; }
    public bool IsCredit { get; set; } = true;
    public bool IsReverseCharge { get; set; }
    public PaymentMode PaymentMode { get; set; }
    public decimal? PaidNowAmount { get; set; }
    public List<PaymentPartInput> PaymentParts { get; set; }
    public string? Narration { get; set; }
    public List<BulkPurchaseRowInput> Rows { get; set; } = new();
}

public sealed record BulkPurchaseRowError(int RowNumber, string Field, string Message);

public sealed class BulkPurchaseOutcome
{
    public PurchaseInvoice? Invoice { get; init; }
    public IReadOnlyList<BulkPurchaseRowError> Errors { get; init; } = Array.Empty<BulkPurchaseRowError>();
    public int NewItemsCreated { get; init; }
    /// <summary>
    /// Success needs both a created invoice and an empty error list, so an outcome that has an
    /// invoice but still carries errors counts as failed.
    /// </summary>
    public bool Success => Invoice is not null && Errors.Count == 0;
}
