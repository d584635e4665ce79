/*
 * Keeps the one company row of the billing database together with its financial years, its GST
 * scheme periods and the bank accounts printed on bills. Every public method opens and disposes
 * its own context from the factory, except StageCompanyUpdate, which stages edits on a context the
 * caller owns and leaves saving to that caller. CreateCompany must run first, because the other
 * methods find the company by id or take the first row. Saving bill accounts resolves or creates
 * one bank ledger per account inside a transaction, then writes the accounts back as JSON. Profile
 * saves check issued documents, the books lock, cloud links and scheduled periods before they
 * rewrite the GST period list.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Holds no state beyond the three injected services. Audit stamps such as CreatedAt and ModifiedAt
/// use DateTime.Now, while GST period boundaries and the business date come from the injected
/// clock.
/// </summary>
public class CompanyService
{
    private readonly IDbContextFactory<BillingDbContext> _factory;
    /// <summary>
    /// Supplies Today, Now and UtcNow. Period boundaries, the date check on a confirmed change, and
    /// the choice of the active and future periods all read this clock rather than the system time.
    /// </summary>
    private readonly IBusinessClock _clock;
    /// <summary>
    /// Queues opening balances for bank ledgers created during a linked-accounts save. It runs only
    /// after the first SaveChanges and only when IsActive reports true for the context.
    /// </summary>
    private readonly ICloudOpeningPosting _cloudOpening;

    public CompanyService(
        IDbContextFactory<BillingDbContext> factory,
        IBusinessClock clock,
        ICloudOpeningPosting? cloudOpening = null)
    {
        _factory = factory;
        _clock = clock;
        // When no posting service is injected, a StandaloneOpeningPosting is created, so
        // _cloudOpening is never null in later calls.
        _cloudOpening = cloudOpening ?? new StandaloneOpeningPosting();
    }

    /// <summary>
    /// Takes the first company row with its years and periods loaded. The context is disposed on
    /// return, so the returned entity is no longer tracked. Any edit to it has to go back through
    /// UpdateCompany or StageCompanyUpdate to be saved.
    /// </summary>
    public Company? GetCurrentCompany()
    {
        using var db = _factory.CreateDbContext();
        var company = db.Companies
            .Include(c => c.FinancialYears)
            .Include(c => c.GstSchemePeriods)
            .FirstOrDefault();
        // GST periods may begin in the future; apply the treatment in force today.
        if (company != null) GstSchemePeriodPolicy.ApplyCurrentTreatment(company, _clock.Today);
        return company;
    }

    /// <summary>
    /// Sets (or clears, when null) the books' lock date. Bills and vouchers dated
    /// on/before this date can no longer be edited or deleted — the tally for a
    /// period that has been handed to the CA / filed.
    /// </summary>
    public Result SetBooksLock(int companyId, DateTime? lockedUpto)
    {
        using var db = _factory.CreateDbContext();
        var company = db.Companies.Find(companyId);
        if (company == null) return Result.Fail("Company not found.");
        // Only a request to move an existing lock earlier is refused; a first lock, the same date
        // or a later date is accepted. Example: with a lock through 31-03, a request for 28-02
        // fails and a request for 30-06 succeeds.
        if (lockedUpto is { } requestedLock)
        {
            if (company.BooksLockedUpto is { } existingLock &&
                requestedLock.Date < existingLock.Date)
            {
                return Result.Fail($"Books are already locked through {existingLock:dd-MM-yyyy}. Use the separate Unlock Books action after review; filing cannot move the lock backwards.");
            }
        }

        // A null argument skips the backwards check above and clears the lock. Storing only the
        // date part means the time of day never changes later comparisons against the lock.
        company.BooksLockedUpto = lockedUpto?.Date;
        company.ModifiedAt = DateTime.Now;
        db.SaveChanges();
        return Result.Ok();
    }

    /// <summary>
    /// Advances the current year to an open following year without posting
    /// an already-complete planned opening voucher.
    /// </summary>
    public FinancialYear? RollOverFinancialYear(int companyId)
    {
        using var db = _factory.CreateDbContext();

        // Only a firm that is not linked to Cloud prepares the following
        // year locally.
        bool planAhead = !db.CloudFirmLinks.Any();

        FinancialYear? rolled = null;
        // Terminal years can be more than one completed period behind, so
        // roll forward up to three years.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (planAhead)
                FinancialYearRollover.PrepareFollowing(db, companyId, _clock.Today, _clock.Now);

            // Both steps only create the following year (not current); the books move into it
            // below, so the session and new documents post there while the ended year stays
            // open for late entries.
            FinancialYearRollover.ApplyAsync(db, companyId, _clock.Today).GetAwaiter().GetResult();
            var applied = AdvanceToFollowing(db, companyId);
            if (applied is null) break;
            rolled = applied;
        }
        return rolled;
    }

    /// <summary>
    /// Marks the year that follows an ended current year as current; null when the current year
    /// has not ended or no following year exists.
    /// </summary>
    private FinancialYear? AdvanceToFollowing(BillingDbContext db, int companyId)
    {
        var years = db.FinancialYears.Where(x => x.CompanyId == companyId).ToList();
        var current = years.Where(x => x.IsCurrent && !x.IsLocked).ToList();
        if (current.Count != 1 || _clock.Today <= current[0].EndDate.Date) return null;
        var following = FinancialYearRollover.Following(years, current[0]);
        if (following is null) return null;
        current[0].IsCurrent = false;
        following.IsCurrent = true;
        db.SaveChanges();
        return following;
    }

    /// <summary>
    /// Returns the year marked as current, else the year with the latest start.
    /// </summary>
    public FinancialYear? GetCurrentFinancialYear(int companyId)
    {
        using var db = _factory.CreateDbContext();
        // In descending order, IsCurrent true sorts before false, and ties are broken by the
        // latest StartDate. StageCompanyUpdate uses the same order when it falls back to a year's
        // start date.
        return db.FinancialYears
            .Where(f => f.CompanyId == companyId)
            .OrderByDescending(f => f.IsCurrent)
            .ThenByDescending(f => f.StartDate)
            .FirstOrDefault();
    }

    public Result<Company> CreateCompany(Company company, FinancialYear firstYear)
    {
        // Normalising first clears the GSTIN and category that do not fit the chosen scheme,
        // before validation and before the first period copies them. When no effective date is
        // given, it defaults to the start of the first year.
        NormalizeGstChoice(company);
        company.GstSchemeEffectiveFrom ??= firstYear.StartDate.Date;

        var validation = ValidateCompany(company);
        // Both validations run before any context is opened, so invalid input never touches the
        // database.
        if (!validation.Success) return Result<Company>.Fail(validation.Error);
        if (firstYear.EndDate.Date < firstYear.StartDate.Date)
            return Result<Company>.Fail("Financial year end date cannot be before its start date.");

        using var db = _factory.CreateDbContext();
        // Only one company may exist; every other method relies on that when it takes the first
        // row.
        if (db.Companies.Any()) return Result<Company>.Fail("A company already exists.");
        if (company.GstScheme == GstScheme.Unregistered) company.Gstin = null;

        // The first year is always marked current, so GetCurrentFinancialYear returns it until a
        // rollover marks another.
        firstYear.IsCurrent = true;
        firstYear.CreatedAt = DateTime.Now;
        company.CreatedAt = DateTime.Now;
        company.FinancialYears.Add(firstYear);
        // Seeds one open-ended scheme period from the effective date, with no GSTIN set on it. The
        // confirmed-change path in StageCompanyUpdate later fills such null period GSTINs from the
        // firm's current one.
        company.GstSchemePeriods.Add(new CompanyGstSchemePeriod
        {
            EffectiveFrom = company.GstSchemeEffectiveFrom!.Value.Date,
            GstScheme = company.GstScheme,
            CompositionCategory = company.CompositionCategory,
            CreatedAt = DateTime.Now
        });

        db.Companies.Add(company);
        // A single SaveChanges inserts the company, its first year and its first period together.
        db.SaveChanges();
        return Result<Company>.Ok(company);
    }

    public Result SaveInvoiceTemplateJson(int companyId, string json)
    {
        using var db = _factory.CreateDbContext();
        var company = db.Companies.Find(companyId);
        if (company == null) return Result.Fail("Company not found.");
        // The template text goes in the second argument and null in the third, the reverse of the
        // payment-account saves. A null template is passed on as an empty string.
        FirmProfileSync.ApplyPaymentDetails(company, json ?? string.Empty, null);
        company.ModifiedAt = DateTime.Now;
        db.SaveChanges();
        return Result.Ok();
    }

    public Result SavePaymentAccounts(
        int companyId,
        IReadOnlyList<PaymentAccount> accounts)
    {
        // Validates before a context is opened. This path stores the accounts only: it never looks
        // up, creates or retires a bank ledger.
        var saved = PaymentAccounts.ForSaving(accounts);
        if (!saved.Success)
            return Result.Fail(saved.Error);

        using var db = _factory.CreateDbContext();
        var company = db.Companies.Find(companyId);
        if (company == null) return Result.Fail("Company not found.");

        FirmProfileSync.ApplyPaymentDetails(
            company,
            null,
            PaymentAccounts.Serialize(saved.Value) ?? string.Empty);
        company.ModifiedAt = DateTime.Now;
        db.SaveChanges();
        return Result.Ok();
    }

    /// <summary>Explicit account-and-book decision from the shopkeeper.</summary>
    public sealed record BankLedgerChoice(
        Guid? ExistingLedgerSyncId = null,
        bool SameAccountNumberCorrection = false,
        decimal OpeningBalance = 0,
        bool DifferentAccountConfirmed = false,
        bool CreateLedger = false);

    /// <summary>Save bill-account settings and keep their bank book links atomic.</summary>
    public Result<IReadOnlyList<PaymentAccount>> SaveLinkedPaymentAccounts(
        int companyId,
        IReadOnlyList<PaymentAccount> accounts,
        IReadOnlyDictionary<string, BankLedgerChoice> choices)
    {
        // The choices are keyed by account Id. An account with no entry gets a null choice, so
        // every choice flag below reads as false or null.
        var validated = PaymentAccounts.ForSaving(accounts);
        if (!validated.Success)
            return Result<IReadOnlyList<PaymentAccount>>.Fail(validated.Error);

        using var db = _factory.CreateDbContext();
        // One transaction spans both SaveChanges calls. Returning before Commit disposes the
        // transaction uncommitted, so a failed cloud opening rolls back the ledgers and account
        // JSON that were already saved.
        using var transaction = db.Database.BeginTransaction();
        var company = db.Companies.Find(companyId);
        if (company == null)
            return Result<IReadOnlyList<PaymentAccount>>.Fail("Company not found.");

        // Earlier accounts, read from the payment JSON with the template as fallback, keyed by Id
        // with ordinal comparison. They drive the reuse, correction and retirement decisions
        // below.
        var previous = PaymentAccounts.Effective(
            company.PaymentAccountsJson, company.InvoiceTemplateJson)
            .ToDictionary(a => a.Id, StringComparer.Ordinal);
        // The check counts cloud links whose LinkState is 1, or any non-system ledger in the Bank
        // Accounts or Cash-in-Hand groups.
        var cloudFirm = db.CloudFirmLinks.Any(l => (int)l.LinkState == 1) ||
            ShopKeepsOwnBankOrCash(db);
        // Single throws when the Bank Accounts group is missing or duplicated. Every ledger
        // created below is placed in this group.
        var bankGroup = db.LedgerGroups.Single(g => g.Name == "Bank Accounts");
        var result = new List<PaymentAccount>();
        var createdLedgers = new List<Ledger>();
        // Collects the ledger SyncIds assigned during this save, so two accounts on bills can
        // never end up sharing one ledger.
        var linkedIds = new HashSet<Guid>();
        foreach (var account in validated.Value)
        {
            // An account with no bank account number drops any ledger link it had and takes no
            // part in ledger checks.
            if (string.IsNullOrWhiteSpace(account.BankAccount))
            {
                result.Add(account with { LedgerSyncId = null });
                continue;
            }
            previous.TryGetValue(account.Id, out var priorAccount);
            choices.TryGetValue(account.Id, out var choice);
            // When the firm is linked to Cloud or keeps its own bank/cash
            // ledgers, an account saved earlier without a ledger link stays
            // unlinked until the shopkeeper chooses or creates a ledger.
            if (cloudFirm && priorAccount != null &&
                priorAccount.LedgerSyncId == null &&
                !string.IsNullOrWhiteSpace(priorAccount.BankAccount) &&
                choice?.ExistingLedgerSyncId == null &&
                choice?.CreateLedger != true)
            {
                result.Add(account with { LedgerSyncId = null });
                continue;
            }
            var accountedLedgerId = priorAccount?.LedgerSyncId;
            // The flag is true only when the account was linked before and its number has changed,
            // ignoring case and surrounding spaces. Example: linked to L1 with number 1234, now
            // 5678, gives true.
            var priorBank = accountedLedgerId != null &&
                !string.Equals(priorAccount!.BankAccount?.Trim(),
                    account.BankAccount?.Trim(), StringComparison.OrdinalIgnoreCase);
            // Because && binds tighter than ||, an explicit correction flag always wins. Without
            // it, the accounts count as the same bank unless a different account was confirmed, in
            // which case SameBank decides. Example: IFSC ABCD0001 becoming ABCD0002, with no
            // choice, keeps the prior ledger.
            var sameBank = priorBank && (choice?.SameAccountNumberCorrection == true ||
                choice?.DifferentAccountConfirmed != true && SameBank(priorAccount!, account));
            // An explicit ledger choice always wins. Otherwise, a changed number keeps the prior
            // ledger only for the same bank and gets null, meaning a new ledger, for a different
            // bank. An unchanged number keeps the account's own link, or else the prior one.
            var requestedId = choice?.ExistingLedgerSyncId ??
                (priorBank ? (sameBank ? priorAccount!.LedgerSyncId : null)
                           : account.LedgerSyncId ?? priorAccount?.LedgerSyncId);
            // True for any explicit choice that differs from the prior link, including when there
            // was no prior link at all.
            var repointsAccountedLedger = choice?.ExistingLedgerSyncId is { } selectedLedger &&
                selectedLedger != priorAccount?.LedgerSyncId;
            Ledger? ledger;
            if (requestedId is { } existingId)
            {
                // Two cases are refused: a ledger that was linked to a different account before,
                // and an explicit choice that puts a changed number at another bank back on its
                // old ledger.
                var lockedAccountLinkChanged = previous.Values
                    .Any(a => a.Id != account.Id && a.LedgerSyncId == existingId);
                var correctingAccountedLedger = priorBank && !sameBank &&
                    accountedLedgerId == existingId;
                if (lockedAccountLinkChanged || correctingAccountedLedger)
                {
                    return Result<IReadOnlyList<PaymentAccount>>.Fail(
                        "This bank ledger belongs to a different account on bills. " +
                        "Choose another ledger or create one.");
                }

                ledger = db.Ledgers.Include(l => l.LedgerGroup)
                    .SingleOrDefault(l => l.SyncId == existingId);
                // The link is kept without a ledger row only when the id came from earlier links
                // rather than a fresh explicit choice. In that case no ledger is touched or
                // renamed.
                if (ledger == null && !repointsAccountedLedger)
                {
                    // A paired ledger can arrive later through book sync;
                    // keep the link to it.
                    if (!linkedIds.Add(existingId))
                        return Result<IReadOnlyList<PaymentAccount>>.Fail(
                            "Each account on bills needs its own bank ledger.");

                    result.Add(account with { LedgerSyncId = existingId });
                    continue;
                }
                if (ledger == null)
                    return Result<IReadOnlyList<PaymentAccount>>.Fail(
                        "The chosen bank ledger is no longer available.");

                if (repointsAccountedLedger)
                {
                    // An explicitly chosen ledger must be active, non-system, in the Bank Accounts
                    // group and not a party ledger.
                    if (!ledger.IsActive || ledger.IsSystem ||
                        ledger.LedgerGroup?.Name != "Bank Accounts" ||
                        ledger.IsPartyLedger)
                        return Result<IReadOnlyList<PaymentAccount>>.Fail(
                            "Choose an active bank ledger in books.");
                }
                if (repointsAccountedLedger) ledger.IsBankCash = true;
                // The ledger is renamed to match the account only when it was newly chosen or the
                // number was corrected at the same bank. Passing the ledger's own Id lets it keep
                // a name it already holds.
                if (repointsAccountedLedger || sameBank)
                    ledger.Name = UniqueLedgerNameExcept(
                        db, BankLedgerName(account), ledger.Id);
            }
            else
            {
                // A null choice gives a zero balance and passes. The balance is also refused when
                // NumericRules.HasMoreThan reports it for 2.
                if (choice?.OpeningBalance is < 0 or > 999_999_999_999m ||
                    NumericRules.HasMoreThan(choice?.OpeningBalance ?? 0, 2))
                    return Result<IReadOnlyList<PaymentAccount>>.Fail(
                        "Enter a valid opening bank balance.");

                ledger = new Ledger
                {
                    Name = UniqueLedgerNameExcept(db, BankLedgerName(account), 0),
                    LedgerGroupId = bankGroup.Id,
                    IsBankCash = true,
                    IsActive = true,
                    OpeningBalance = choice?.OpeningBalance ?? 0,
                    OpeningBalanceType = BalanceType.Debit
                };
                db.Ledgers.Add(ledger);
                // The SyncId is set through the tracked entry right after Add. That way the
                // duplicate check and the account link below already see a fresh Guid.
                db.Entry(ledger).Property(l => l.SyncId).CurrentValue = Guid.NewGuid();
                // The list is kept for the cloud opening step, which runs only after the first
                // save.
                createdLedgers.Add(ledger);
            }

            if (!linkedIds.Add(ledger.SyncId))
                return Result<IReadOnlyList<PaymentAccount>>.Fail(
                    "Each account on bills needs its own bank ledger.");

            // The review flag is forced on for a newly created ledger with a zero opening balance;
            // otherwise the account's flag is kept. Example: links created with empty choices all
            // get the reminder, which DismissBankOpeningBalanceReminder later clears.
            result.Add(account with
            {
                LedgerSyncId = ledger.SyncId,
                OpeningBalanceReviewNeeded = requestedId == null &&
                    ledger.OpeningBalance == 0
                        ? true : account.OpeningBalanceReviewNeeded
            });
        }

        // Retire an unused bank ledger whose account is no longer on bills.
        foreach (var removed in previous.Values.Where(a =>
            a.LedgerSyncId is { } removedId &&
            !result.Any(current => current.LedgerSyncId == removedId)))
        {
            // A ledger that is no longer linked is deactivated only when it is non-system, has a
            // zero opening balance and has no transactions. Otherwise it stays active with its
            // history.
            var removedLedger = db.Ledgers.SingleOrDefault(l => l.SyncId == removed.LedgerSyncId);
            if (removedLedger != null && !removedLedger.IsSystem && removedLedger.OpeningBalance == 0 &&
                !db.LedgerTransactions.Any(t => t.LedgerId == removedLedger.Id))
                removedLedger.IsActive = false;
        }

        FirmProfileSync.ApplyPaymentDetails(company, null,
            PaymentAccounts.Serialize(result) ?? string.Empty);
        company.ModifiedAt = DateTime.Now;
        // Saving here gives new ledgers their database keys before they are handed to the
        // opening-balance queue.
        db.SaveChanges();

        if (_cloudOpening.IsActive(db))
        {
            // Only ledgers created in this save with a non-zero opening balance are queued. A
            // second save stores what the queue staged, still inside the transaction.
            foreach (var ledger in createdLedgers.Where(l => l.OpeningBalance != 0))
            {
                var opening = _cloudOpening.EnqueueOpeningBalance(
                    db, ledger, 0, BalanceType.Debit);
                if (!opening.Success)
                    return Result<IReadOnlyList<PaymentAccount>>.Fail(opening.Error);
            }
            db.SaveChanges();
        }

        transaction.Commit();
        return Result<IReadOnlyList<PaymentAccount>>.Ok(result);
    }

    /// <summary>
    /// Links the bank accounts on bills of a firm that is not linked to Cloud
    /// to bank ledgers once, unless the firm already keeps its own bank or
    /// cash ledgers.
    /// </summary>
    public Result EnsureStandaloneBankLinks()
    {
        using var db = _factory.CreateDbContext();
        // Firms with a LinkState 1 cloud link are skipped, and so are databases that have no
        // company.
        if (db.CloudFirmLinks.Any(l => (int)l.LinkState == 1)) return Result.Ok();
        var company = db.Companies.FirstOrDefault();
        if (company == null) return Result.Ok();
        // An account with the Id "legacy" gets a fresh Id. It then matches no earlier account, so
        // SaveLinkedPaymentAccounts treats it as having no prior link.
        var saved = PaymentAccounts.Effective(
            company.PaymentAccountsJson, company.InvoiceTemplateJson)
            .Select(a => a.Id == "legacy" ? a with { Id = PaymentAccounts.NewId() } : a)
            .ToList();
        // Stops unless at least one account has a bank number but no ledger link.
        if (!saved.Any(a => !string.IsNullOrWhiteSpace(a.BankAccount) &&
                            !a.LedgerSyncId.HasValue))
            return Result.Ok();

        // After the first successful run, the new ledgers sit in Bank Accounts, so this check
        // stops any second run.
        if (ShopKeepsOwnBankOrCash(db)) return Result.Ok();
        // With empty choices, each unlinked account with a number gets a new zero-balance ledger
        // and the opening-balance reminder. Accounts that were already linked keep their ledgers.
        var saved2 = SaveLinkedPaymentAccounts(company.Id, saved,
            new Dictionary<string, BankLedgerChoice>());
        return saved2.Success ? Result.Ok() : Result.Fail(saved2.Error);
    }

    public Result DismissBankOpeningBalanceReminder(
        int companyId, string accountId)
    {
        using var db = _factory.CreateDbContext();
        var company = db.Companies.Find(companyId);
        if (company == null) return Result.Fail("Company not found.");

        // Reads only the payment JSON, with no template fallback. An unknown Id, or a reminder
        // already cleared, returns Ok without saving.
        var accounts = PaymentAccounts.Parse(company.PaymentAccountsJson);
        if (!accounts.Any(a => a.Id == accountId &&
                               a.OpeningBalanceReviewNeeded == true))
            return Result.Ok();

        var updated = accounts.Select(a => a.Id == accountId
            ? a with { OpeningBalanceReviewNeeded = false }
            : a).ToList();
        FirmProfileSync.ApplyPaymentDetails(company, null,
            PaymentAccounts.Serialize(updated) ?? string.Empty);
        company.ModifiedAt = DateTime.Now;
        db.SaveChanges();
        return Result.Ok();
    }

    /// <summary>
    /// Any non-system ledger in the Bank Accounts or Cash-in-Hand groups counts as the shop keeping
    /// its own books.
    /// </summary>
    private static bool ShopKeepsOwnBankOrCash(BillingDbContext db) =>
        db.Ledgers.Include(l => l.LedgerGroup).Any(l => !l.IsSystem &&
            (l.LedgerGroup.Name == "Bank Accounts" || l.LedgerGroup.Name == "Cash-in-Hand"));

    /// <summary>
    /// Example: ABCD0001 and ABCD0002 share the code ABCD, so they count as the same bank. When
    /// either IFSC is too short, the bank names decide, and a blank name on either side also counts
    /// as a match.
    /// </summary>
    internal static bool SameBank(PaymentAccount before, PaymentAccount after)
    {
        // When both accounts carry an IFSC, its bank code decides.
        if (IfscBankCode(before.BankIfsc) is { } oldBank &&
            IfscBankCode(after.BankIfsc) is { } nextBank)
            return oldBank == nextBank;

        // Otherwise compare bank names; a missing name counts as the same bank.
        var previousBank = before.BankName?.Trim();
        var nextBankName = after.BankName?.Trim();
        return string.IsNullOrEmpty(previousBank) || string.IsNullOrEmpty(nextBankName) ||
               string.Equals(previousBank, nextBankName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The trimmed bank name, or "Bank" when it is blank, is followed by the distinguisher and
    /// trimmed again. Example: a blank name with distinguisher 1234 gives "Bank 1234".
    /// </summary>
    internal static string BankLedgerName(PaymentAccount account) =>
        ((string.IsNullOrWhiteSpace(account.BankName)
            ? "Bank"
            : account.BankName.Trim()) + " " + account.Distinguisher).Trim();

    private static string UniqueLedgerNameExcept(
        BillingDbContext db, string baseName, int exceptId)
    {
        // Checks both saved rows and tracked entries, so ledgers added earlier in the same save
        // also count. Suffixes start at 2. Example: when "Bank 1234" is taken, the result is "Bank
        // 1234 (2)", then "(3)". An exceptId of 0 excludes nothing.
        var name = baseName;
        var n = 1;
        while (db.Ledgers.Any(l => l.Name == name && l.Id != exceptId) ||
               db.ChangeTracker.Entries<Ledger>().Any(e => e.State != EntityState.Deleted &&
                   (exceptId == 0 || e.Entity.Id != exceptId) && e.Entity.Name == name))
            name = $"{baseName} ({++n})";
        return name;
    }

    /// <summary>Safe legacy wrapper: a GST-categorisation change must use
    /// StageCompanyUpdate(..., serverConfirmedGstChange: true).</summary>
    public Result UpdateCompany(Company company)
    {
        // Runs the stage on its own context with both confirmation flags false, and saves only
        // when staging succeeds.
        using var db = _factory.CreateDbContext();
        var staged = StageCompanyUpdate(db, company);
        if (staged.Success) db.SaveChanges();
        return staged;
    }

    /// <summary>Stages one company profile save on a caller-owned context and
    /// tracker. The UoW uses this so a same-save GSTIN/snapshot repair saves
    /// atomically with other draft edits.</summary>
    public Result StageCompanyUpdate(
        BillingDbContext db, Company company, bool serverConfirmedGstChange = false,
        bool allowDocumentedGstinChange = false)
    {
        // The company and its periods are loaded tracked on the caller's context. Nothing in this
        // method calls SaveChanges, so the caller decides whether the staged edits persist.
        var existing = db.Companies
            .Include(c => c.GstSchemePeriods)
            .SingleOrDefault(c => c.Id == company.Id);
        if (existing == null) return Result.Fail("Company not found.");

        // A firm without a GSTIN that changes only its business type saves
        // just that change.
        if (string.IsNullOrWhiteSpace(existing.Gstin) &&
            string.IsNullOrWhiteSpace(company.Gstin) &&
            existing.BusinessType != company.BusinessType &&
            Enum.IsDefined(company.BusinessType))
        {
            var snapshotName = existing.Name;
            var snapshotAddress = existing.Address;
            var snapshotCity = existing.City;
            var snapshotPincode = existing.Pincode;
            var snapshotState = existing.StateCode;
            var snapshotPan = existing.Pan;
            var snapshotEmail = existing.Email;
            var snapshotPhone = existing.Phone;
            var snapshotTerms = existing.InvoiceTerms;
            var snapshotScheme = existing.GstScheme;
            var snapshotCategory = existing.CompositionCategory;
            var snapshotEffectiveFrom = existing.GstSchemeEffectiveFrom;
            var snapshotOpdFee = existing.DefaultOpdFee;
            var snapshotLanguage = existing.SecondaryLanguageCode;
            if (snapshotName == company.Name &&
                snapshotAddress == company.Address &&
                snapshotCity == company.City &&
                snapshotPincode == company.Pincode &&
                snapshotState == company.StateCode &&
                snapshotPan == company.Pan &&
                snapshotEmail == company.Email &&
                snapshotPhone == company.Phone &&
                snapshotTerms == company.InvoiceTerms &&
                snapshotScheme == company.GstScheme &&
                snapshotCategory == company.CompositionCategory &&
                snapshotEffectiveFrom == company.GstSchemeEffectiveFrom &&
                snapshotOpdFee == company.DefaultOpdFee &&
                snapshotLanguage == company.SecondaryLanguageCode)
            {
                existing.BusinessType = company.BusinessType;
                existing.DefaultItemCategory = string.IsNullOrWhiteSpace(company.DefaultItemCategory)
                    ? "General · सामान्य" : company.DefaultItemCategory.Trim();
                existing.ModifiedAt = DateTime.Now;
                return Result.Ok();
            }
        }

        var today = _clock.Today;
        // Bring the stored treatment up to today before evaluating the
        // requested change.
        GstSchemePeriodPolicy.ApplyCurrentTreatment(existing, today);
        NormalizeGstChoice(company);
        // The effective date falls back in this order: the date given with the request, the stored
        // one, the start of the current year, then today. So validation below always sees a date.
        company.GstSchemeEffectiveFrom ??= existing.GstSchemeEffectiveFrom
            ?? db.FinancialYears
                .Where(f => f.CompanyId == existing.Id)
                .OrderByDescending(f => f.IsCurrent)
                .ThenByDescending(f => f.StartDate)
                .Select(f => (DateTime?)f.StartDate)
                .FirstOrDefault()
            ?? today;

        // Every profile save, not only a GST-registration correction,
        // must retain a valid registration type, state code, and GSTIN.
        var validation = ValidateCompany(company);
        if (!validation.Success) return validation;

        // Removal means going from a registered scheme to Unregistered. A GSTIN change is judged
        // on trimmed values, ignoring case.
        var removingGstin = existing.GstScheme != GstScheme.Unregistered &&
            company.GstScheme == GstScheme.Unregistered;
        var changingGstin = !string.Equals(
            existing.Gstin?.Trim(), company.Gstin?.Trim(),
            StringComparison.OrdinalIgnoreCase);

        // A server-confirmed GSTIN change needs this to be the only device
        // that can still send bills.
        if (serverConfirmedGstChange && !allowDocumentedGstinChange &&
            RequiresGstinDeviceClearance(db, existing, company.Gstin))
        {
            return Result.Fail(
                "A different GSTIN requires this to be the only device that can still send " +
                "bills. Finish syncing first, then review PCs and phones. No changes were saved.");
        }

        // Once anything is printed with this GSTIN, the firm may retire or
        // correct the number only on a documented return/correction workflow.
        // Never update the one firm row that every old document display reads.
        if (!serverConfirmedGstChange && (removingGstin || changingGstin) &&
            HasRegisteredGstDocuments(db))
        {
            return Result.Fail(
                removingGstin
                    ? "This firm has already issued GST documents, and a reprint of them would " +
                      "lose the GSTIN they were issued under. Deregistration cannot be recorded " +
                      "here yet — contact support.\n" +
                      "पुराने GST बिल दोबारा छापने पर GSTIN गायब हो जाएगा।"
                    : "This firm has already issued GST documents that print this GSTIN, so " +
                      "changing it would reprint them with the new number. Correct it with " +
                      "support instead; no changes were saved.\n" +
                      "पुराने बिलों का GSTIN बदल जाएगा — सहायता से संपर्क करें।");
        }

        // These flags decide which branch below rewrites the periods. A GSTIN-only edit sets
        // neither flag.
        var registrationChanged =
            existing.GstScheme != company.GstScheme ||
            existing.CompositionCategory != company.CompositionCategory;
        var effectiveFromChanged =
            existing.GstSchemeEffectiveFrom?.Date !=
            company.GstSchemeEffectiveFrom?.Date;
        // While a cloud link is active, applying a registration change only
        // locally would let the next sync hand every device the old server
        // state, silently undoing the shopkeeper's edit.
        if ((registrationChanged || effectiveFromChanged) &&
            CloudWriteSafety.IsOperationalCloudFirm(db) &&
            !serverConfirmedGstChange)
        {
            return Result.Fail(
                "GST registration changes are temporarily unavailable after Cloud " +
                "cutover because they do not synchronize yet. No changes were saved. " +
                "Complete this change before cutover or use the standalone edition.");
        }

        // The effective date checked here is the filled-in one. So even a GSTIN-only change whose
        // effective date is on or before the lock is refused. Example: with a lock through 31-03,
        // 31-03 fails and 01-04 passes.
        if ((registrationChanged || effectiveFromChanged || changingGstin) &&
            existing.BooksLockedUpto is { } booksLock &&
            company.GstSchemeEffectiveFrom!.Value.Date <= booksLock.Date)
        {
            return Result.Fail(
                $"The GST change date must be after the books lock " +
                $"({booksLock:dd-MM-yyyy}). Unlock/review the filed period first.");
        }

        // The active period is the one covering today, with the latest start winning. The future
        // period is the earliest one starting after today.
        var activePeriod = existing.GstSchemePeriods
            .Where(p => p.EffectiveFrom.Date <= today &&
                (p.EffectiveTo == null || p.EffectiveTo.Value.Date >= today))
            .OrderByDescending(p => p.EffectiveFrom)
            .FirstOrDefault();
        var futurePeriod = existing.GstSchemePeriods
            .Where(p => p.EffectiveFrom.Date > today)
            .OrderBy(p => p.EffectiveFrom)
            .FirstOrDefault();
        var scheduledFutureChange = false;
        var applyingConfirmedChange = serverConfirmedGstChange &&
            (registrationChanged || changingGstin);

        if (applyingConfirmedChange)
        {
            if (futurePeriod != null)
            {
                return Result.Fail(
                    "A GST change is already scheduled. Review it before making another change.");
            }

            // New sales use this timestamp as the boundary between the old
            // and the new period, so it must lie after the current period's start.
            var now = _clock.Now;
            // The timestamp is truncated to a whole microsecond, that is ten ticks. If it does not
            // fall after the active start, it becomes that start plus ten ticks. The date check
            // then refuses a boundary that has moved off today.
            var periodBoundary = new DateTime(now.Ticks / 10 * 10, DateTimeKind.Unspecified);
            if (activePeriod != null && periodBoundary <= activePeriod.EffectiveFrom)
            {
                now = activePeriod.EffectiveFrom;
                periodBoundary = now.AddTicks(10);
            }
            if (periodBoundary.Date != today)
                return Result.Fail("The business date changed. Refresh Store Profile and try again.");

            // When no period rows exist at all, a period is first built from the stored,
            // earliest-year or today's start. That start must come before the boundary.
            if (activePeriod == null && existing.GstSchemePeriods.Count == 0)
            {
                var start = existing.GstSchemeEffectiveFrom ??
                    db.FinancialYears.Where(f => f.CompanyId == existing.Id)
                        .OrderBy(f => f.StartDate).Select(f => (DateTime?)f.StartDate).FirstOrDefault()
                    ?? today;
                if (start >= periodBoundary)
                    return Result.Fail("The recorded GST start must be reviewed before this change.");
                activePeriod = new CompanyGstSchemePeriod
                {
                    CompanyId = existing.Id,
                    EffectiveFrom = start,
                    GstScheme = existing.GstScheme,
                    CompositionCategory = existing.CompositionCategory,
                    Gstin = existing.GstScheme == GstScheme.Unregistered ? "" : existing.Gstin,
                    CreatedAt = _clock.UtcNow
                };
                existing.GstSchemePeriods.Add(activePeriod);
            }

            // Periods saved without a GSTIN take the firm's current one.
            FirmGstIdentity.StageLegacySnapshots(db, existing);
            foreach (var partial in existing.GstSchemePeriods.Where(p => p.Gstin == null))
                partial.Gstin = partial.GstScheme == GstScheme.Unregistered ? "" : existing.Gstin ?? "";

            // The old period closes ten ticks before the new one begins, so the two neither
            // overlap nor leave a gap at microsecond resolution.
            if (activePeriod != null)
                activePeriod.EffectiveTo = periodBoundary.AddTicks(-10);
            existing.GstSchemePeriods.Add(new CompanyGstSchemePeriod
            {
                CompanyId = existing.Id,
                EffectiveFrom = periodBoundary,
                GstScheme = company.GstScheme,
                CompositionCategory = company.CompositionCategory,
                Gstin = company.GstScheme == GstScheme.Unregistered ? "" : company.Gstin,
                CreatedAt = _clock.UtcNow
            });
            // The exact boundary, time included, is stored as the firm's effective date later on,
            // without truncating it to a date.
            company.GstSchemeEffectiveFrom = periodBoundary;
        }
        else if (registrationChanged)
        {
            // Without server confirmation, a scheme change takes one of three branches: scheduling
            // a future date, editing the active period in place when it starts on the same date,
            // or opening a new period from a later date.
            var effectiveFrom = company.GstSchemeEffectiveFrom!.Value.Date;
            if (effectiveFrom > today)
            {
                if (futurePeriod != null)
                {
                    return Result.Fail(
                        $"A GST change is already scheduled for {futurePeriod.EffectiveFrom:dd-MM-yyyy}. " +
                        "Edit it after it becomes current, or ask support to cancel the schedule.");
                }
                if (existing.GstScheme == GstScheme.Unregistered ||
                    company.GstScheme == GstScheme.Unregistered)
                {
                    return Result.Fail(
                        "A future change to or from Unregistered needs its GSTIN history recorded " +
                        "with the period. Apply it on its effective date instead; no changes were saved.");
                }
                if (activePeriod == null)
                {
                    return Result.Fail(
                        "The current GST period is missing. Review Company Setup before scheduling a change.");
                }
                if (!string.Equals(existing.Gstin?.Trim(), company.Gstin?.Trim(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    return Result.Fail(
                        "Save the GSTIN correction first, then schedule the GST scheme change. " +
                        "Combining them would lose the GSTIN edit; no changes were saved.");
                }

                // The current period ends the day before the scheduled start. The new period
                // carries no GSTIN, and the firm's stored scheme and GSTIN stay unchanged below.
                activePeriod.EffectiveTo = effectiveFrom.AddDays(-1);
                activePeriod.ModifiedAt = DateTime.Now;
                existing.GstSchemePeriods.Add(new CompanyGstSchemePeriod
                {
                    CompanyId = existing.Id,
                    EffectiveFrom = effectiveFrom,
                    GstScheme = company.GstScheme,
                    CompositionCategory = company.CompositionCategory,
                    CreatedAt = DateTime.Now
                });
                scheduledFutureChange = true;
            }
            else
            {
            if (activePeriod != null &&
                effectiveFrom == activePeriod.EffectiveFrom.Date)
            {
                // An in-place edit is allowed only while no document is dated on or after the
                // period start.
                if (HasAccountingDocumentOnOrAfter(db, effectiveFrom))
                {
                    return Result.Fail(
                        $"The current GST treatment started on {effectiveFrom:dd-MM-yyyy} and documents " +
                        "already exist in it. Use a new effective date; accounting documents keep their original GST treatment.");
                }
                activePeriod.GstScheme = company.GstScheme;
                activePeriod.CompositionCategory = company.CompositionCategory;
                activePeriod.ModifiedAt = DateTime.Now;
            }
            else
            {
            // Example: active from 01-04, a change effective 01-10 with today 15-10 and no
            // documents from 01-10. The active period then ends 30-09 and a new open-ended period
            // starts 01-10.
            if (activePeriod != null &&
                effectiveFrom < activePeriod.EffectiveFrom.Date)
            {
                return Result.Fail(
                    $"The new GST treatment must start after the current period " +
                    $"({activePeriod.EffectiveFrom:dd-MM-yyyy}). Correct the existing start date " +
                    "instead of overlapping periods.");
            }
            if (futurePeriod != null)
            {
                return Result.Fail(
                    $"A GST change is already scheduled for {futurePeriod.EffectiveFrom:dd-MM-yyyy}. " +
                    "Do not insert another period before it.");
            }
            if (activePeriod != null && HasAccountingDocumentOnOrAfter(db, effectiveFrom))
            {
                return Result.Fail(
                    $"Documents already exist on or after {effectiveFrom:dd-MM-yyyy}. " +
                    "A retroactive GST treatment would rewrite their audit period; no changes were saved.");
            }
            if (activePeriod != null)
            {
                activePeriod.EffectiveTo = effectiveFrom.AddDays(-1);
                activePeriod.ModifiedAt = DateTime.Now;
            }
            existing.GstSchemePeriods.Add(new CompanyGstSchemePeriod
            {
                CompanyId = existing.Id,
                EffectiveFrom = effectiveFrom,
                GstScheme = company.GstScheme,
                CompositionCategory = company.CompositionCategory,
                CreatedAt = DateTime.Now
            });
            }
            }
        }
        else if (effectiveFromChanged && activePeriod != null)
        {
            // Moving the start alone, without a scheme change, is limited to today or earlier, and
            // is refused while a future period exists.
            if (company.GstSchemeEffectiveFrom!.Value.Date > today)
                return Result.Fail("Choose a different GST treatment before scheduling a future effective date.");
            if (futurePeriod != null)
            {
                return Result.Fail(
                    $"A GST change is already scheduled for {futurePeriod.EffectiveFrom:dd-MM-yyyy}. " +
                    "Do not move the current period around it.");
            }

            // The latest end among the other periods, or null when none has ended.
            var previousEnd = existing.GstSchemePeriods
                .Where(p => p.Id != activePeriod.Id && p.EffectiveTo != null)
                .Max(p => p.EffectiveTo);
            var newStart = company.GstSchemeEffectiveFrom!.Value.Date;
            var currentStart = activePeriod.EffectiveFrom.Date;
            // These lines give the range of days that would change period. Example: a current
            // start of 01-04 moved to 01-06 checks 01-04 to 31-05; moved to 01-02, it checks 01-02
            // to 31-03.
            var editedBoundary = newStart < currentStart ? newStart : currentStart;
            var editedStart = newStart > currentStart ? newStart.AddDays(-1) : currentStart.AddDays(-1);
            if (editedStart >= editedBoundary &&
                HasAccountingDocumentBetween(db, editedBoundary, editedStart.AddDays(1).AddTicks(-1)))
            {
                return Result.Fail(
                    $"Documents already exist between {editedBoundary:dd-MM-yyyy} and {editedStart:dd-MM-yyyy}. " +
                    "The GST period start cannot be moved across them; no changes were saved.");
            }
            if (previousEnd != null && newStart <= previousEnd.Value.Date)
            {
                return Result.Fail(
                    $"The GST period must start after the previous period ends ({previousEnd:dd-MM-yyyy}).");
            }

            activePeriod.EffectiveFrom = newStart;
            activePeriod.ModifiedAt = DateTime.Now;
        }

        if (!applyingConfirmedChange && changingGstin)
        {
            // A wholly new firm (nothing issued yet) may still be setting up
            // its brand-new separate GSTIN. No old document exists to defend,
            // so keep the historical rows aligned with the singleton.
            if (!HasRegisteredGstDocuments(db))
                foreach (var period in existing.GstSchemePeriods)
                    period.Gstin = period.GstScheme == GstScheme.Unregistered ? "" : company.Gstin;
        }

        existing.Name = company.Name;
        existing.Address = company.Address;
        existing.City = company.City;
        existing.Pincode = company.Pincode;
        existing.StateCode = company.StateCode;
        // A scheduled change keeps the current GSTIN, and Unregistered stores null. Otherwise the
        // requested GSTIN is copied.
        existing.Gstin = scheduledFutureChange
            ? existing.Gstin
            : company.GstScheme == GstScheme.Unregistered ? null : company.Gstin;
        existing.Pan = company.Pan;
        existing.Email = company.Email;
        existing.Phone = company.Phone;
        existing.InvoiceTerms = company.InvoiceTerms;
        if (!scheduledFutureChange)
        {
            existing.GstScheme = company.GstScheme;
            existing.CompositionCategory = company.CompositionCategory;
            // A confirmed change stores the boundary with its time. A scheme or date change stores
            // the date only. Any other save keeps the stored date.
            existing.GstSchemeEffectiveFrom = applyingConfirmedChange
                ? company.GstSchemeEffectiveFrom
                : registrationChanged || effectiveFromChanged
                    ? company.GstSchemeEffectiveFrom!.Value.Date
                    : existing.GstSchemeEffectiveFrom;
        }
        existing.BusinessType = company.BusinessType;
        existing.DefaultOpdFee = company.DefaultOpdFee;
        // A blank language falls back to hi-IN and a blank category to the fixed default, both at
        // this final copy.
        existing.SecondaryLanguageCode =
            string.IsNullOrWhiteSpace(company.SecondaryLanguageCode)
                ? "hi-IN"
                : company.SecondaryLanguageCode;
        existing.DefaultItemCategory =
            string.IsNullOrWhiteSpace(company.DefaultItemCategory)
                ? "General · सामान्य" : company.DefaultItemCategory.Trim();
        existing.ModifiedAt = DateTime.Now;

        return Result.Ok();
    }

    private static Result ValidateCompany(Company company)
    {
        // Checks run in order and the first failure is returned. An Unregistered firm passes null
        // as the GSTIN to the state check.
        if (!Enum.IsDefined(company.GstScheme)) return Result.Fail("Choose a valid GST registration type.");
        if (!Enum.IsDefined(company.CompositionCategory)) return Result.Fail("Choose a valid Composition category.");
        if (string.IsNullOrWhiteSpace(company.Name)) return Result.Fail("Company name is required.");
        if (!GstStateCodes.IsValidCode(company.StateCode)) return Result.Fail("Please select a valid state.");
        if (company.GstScheme != GstScheme.Unregistered && string.IsNullOrWhiteSpace(company.Gstin))
            return Result.Fail("GSTIN is required for a Regular or Composition registered firm.");
        if (company.GstScheme == GstScheme.Composition &&
            company.CompositionCategory == CompositionCategory.None)
            return Result.Fail("Choose the Composition category shown on the firm's GST registration.");
        if (company.GstSchemeEffectiveFrom == null)
            return Result.Fail("Enter the date from which this GST scheme applies.");
        return Gstin.ValidateAgainstState(
            company.GstScheme == GstScheme.Unregistered ? null : company.Gstin,
            company.StateCode);
    }

    private static void NormalizeGstChoice(Company company)
    {
        // Clears fields that cannot apply: the GSTIN when Unregistered, and the Composition
        // category for any scheme other than Composition.
        if (company.GstScheme == GstScheme.Unregistered) company.Gstin = null;
        if (company.GstScheme != GstScheme.Composition)
            company.CompositionCategory = CompositionCategory.None;
    }

    /// <summary>
    /// Checks all five document types against one cutoff. Callers pass a date at midnight, so
    /// documents from that whole day onward are included.
    /// </summary>
    private static bool HasAccountingDocumentOnOrAfter(BillingDbContext db, DateTime from) =>
        db.SalesInvoices.Any(x => x.InvoiceDate >= from) ||
        db.PurchaseInvoices.Any(x => x.InvoiceDate >= from) ||
        db.CreditNotes.Any(x => x.NoteDate >= from) ||
        db.DebitNotes.Any(x => x.NoteDate >= from) ||
        db.ExpenseEntries.Any(x => x.ExpenseDate >= from);

    /// <summary>
    /// True when a firm with registered GST documents would take a GSTIN
    /// that differs from one it or its documents already carry.
    /// </summary>
    public static bool RequiresGstinDeviceClearance(
        BillingDbContext db, Company existing, string? proposedGstin)
    {
        // A blank proposal, or a firm with no registered documents, needs no clearance, and
        // neither does a GSTIN equal to the firm's current one. Otherwise any known non-blank
        // GSTIN that differs makes this true. Example: documents under A, firm now A, proposing B
        // gives true.
        var proposed = proposedGstin?.Trim();
        // A deregistration, or a firm with no registered documents, needs no clearance.
        if (string.IsNullOrEmpty(proposed) || !HasRegisteredGstDocuments(db)) return false;
        if (string.Equals(existing.Gstin?.Trim(), proposed, StringComparison.OrdinalIgnoreCase))
            return false;

        // Period GSTINs are held in memory, so each snapshot query runs on its own as a distinct
        // select, and the comparison happens in memory.
        var knownPrintedGstins = existing.GstSchemePeriods
            .Select(p => p.Gstin)
            .Concat(new[] { existing.Gstin })
            .Concat(db.SalesInvoices.Select(x => x.FirmGstinSnapshot).Distinct())
            .Concat(db.PurchaseInvoices.Select(x => x.FirmGstinSnapshot).Distinct())
            .Concat(db.CreditNotes.Select(x => x.FirmGstinSnapshot).Distinct())
            .Concat(db.DebitNotes.Select(x => x.FirmGstinSnapshot).Distinct())
            .Concat(db.ExpenseEntries.Select(x => x.FirmGstinSnapshot).Distinct())
            .Where(x => !string.IsNullOrWhiteSpace(x));
        return knownPrintedGstins.Any(x =>
            !string.Equals(x!.Trim(), proposed, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Any document whose snapshot scheme is not Unregistered counts, and so does any GSTR-2B
    /// import row at all.
    /// </summary>
    internal static bool HasRegisteredGstDocuments(BillingDbContext db) =>
        db.SalesInvoices.Any(x => x.GstSchemeSnapshot != GstScheme.Unregistered) ||
        db.CreditNotes.Any(x => x.GstSchemeSnapshot != GstScheme.Unregistered) ||
        db.PurchaseInvoices.Any(x => x.GstSchemeSnapshot != GstScheme.Unregistered) ||
        db.DebitNotes.Any(x => x.GstSchemeSnapshot != GstScheme.Unregistered) ||
        db.ExpenseEntries.Any(x => x.GstSchemeSnapshot != GstScheme.Unregistered) ||
        db.Gstr2bImports.Any();

    /// <summary>
    /// Both ends are inclusive. Callers make sure the start is not after the end before asking.
    /// </summary>
    private static bool HasAccountingDocumentBetween(BillingDbContext db, DateTime from, DateTime to) =>
        db.SalesInvoices.Any(x => x.InvoiceDate >= from && x.InvoiceDate <= to) ||
        db.PurchaseInvoices.Any(x => x.InvoiceDate >= from && x.InvoiceDate <= to) ||
        db.CreditNotes.Any(x => x.NoteDate >= from && x.NoteDate <= to) ||
        db.DebitNotes.Any(x => x.NoteDate >= from && x.NoteDate <= to) ||
        db.ExpenseEntries.Any(x => x.ExpenseDate >= from && x.ExpenseDate <= to);

    /// <summary>
    /// The bank code of an IFSC: its first four characters, upper-cased.
    /// </summary>
    internal static string? IfscBankCode(string? ifsc)
    {
        // A null, or a value shorter than four characters after trimming, gives null, which sends
        // SameBank to compare bank names. Example: " abcd0123 " gives "ABCD".
        var value = ifsc?.Trim();
        return value == null || value.Length < 4 ? null : value[..4].ToUpperInvariant();
    }
}
