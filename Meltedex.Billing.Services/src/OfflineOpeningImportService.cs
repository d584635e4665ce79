/*
 * Checks an already-parsed import file against the signed-in user, write permission, the open shop
 * and its migration plan. It then turns the file's rows into inputs for the stock, opening-bill or
 * ledger-balance service, chosen by the file's entity. Each path builds its input list row by row
 * and stops at the first bad row, with a message naming that row's source number. Every save path
 * gets a callback that checks the migration plan again through the writing context and records the
 * file against it. Save turns an InvalidOperationException from that check into a failed result.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Api.Import;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Puts a reviewed stock, bill, or ledger list into the opening of the current
/// shop. The file must be a migration file, and the migration must still be
/// awaiting its checks.
/// </summary>
public sealed class OfflineOpeningImportService
{
    /// <summary>
    /// Each save path opens its own short-lived context from this factory; the context in Save is
    /// used only for the checks made before saving.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly IExecutionContext _session;
    /// <summary>
    /// Today feeds the start-date check, and UtcNow is the time stored when a file is recorded.
    /// </summary>
    private readonly IBusinessClock _clock;
    private readonly StockCountService _stock;
    private readonly OpeningDocumentImportService _documents;
    private readonly OpeningBalanceImportService _balances;
    private readonly IBillingWriteAuthorization _writes;

    public OfflineOpeningImportService(
        IDbContextFactory<BillingDbContext> factory, IExecutionContext session,
        IBusinessClock clock, StockCountService stock,
        OpeningDocumentImportService documents, OpeningBalanceImportService balances,
        IBillingWriteAuthorization writes)
    {
        _factory = factory;
        _session = session;
        _clock = clock;
        _stock = stock;
        _documents = documents;
        _balances = balances;
        _writes = writes;
    }

    /// <summary>
    /// Checks run in order and return at the first failure; on success the result carries the count
    /// reported by the chosen service.
    /// </summary>
    public Result<int> Save(ImportDryRunResult parsed)
    {
        // Only an active user whose role is the system role named "Admin" passes; a null user or a
        // role that doesn't match the pattern fails.
        if (_session.CurrentUser?.IsActive != true || _session.CurrentUser.Role is not { IsSystem: true, Name: "Admin" })
            return Result<int>.Fail("Sign in as administrator to move this shop's data.");
        if (!_writes.CanWrite) return Result<int>.Fail(_writes.DenialMessage);
        // Any entity other than these three is rejected here, which is why the switch below can
        // send every remaining case to the balance path.
        if (parsed.Entity is not ("stock" or "outstanding" or "ledgers") || !parsed.ValidForImport)
            return Result<int>.Fail("Check the highlighted rows before adding this file.");
        if (_session.CurrentCompany == null || _session.CurrentFinancialYear == null)
            return Result<int>.Fail("Open the shop and its financial year first.");

        using var db = _factory.CreateDbContext();
        // Shops that are operational cloud firms, or that any cloud firm link points to, are
        // refused here.
        if (CloudWriteSafety.IsOperationalCloudFirm(db) || db.CloudFirmLinks.AsNoTracking()
                .Any(x => x.LinkedCompanyId == _session.CurrentCompany.Id))
            return Result<int>.Fail("Use the cloud migration screen for this shop.");

        var companyId = _session.CurrentCompany.Id;
        var plan = db.ImportMigrationPlans.AsNoTracking().SingleOrDefault(x => x.CompanyId == companyId);
        if (plan == null) return Result<int>.Fail("Choose the migration start date first.");
        // A plan whose totals have been checked is closed to further files.
        if (plan.TotalsCheckedAtUtc != null)
            return Result<int>.Fail("This migration has already been checked. No more files can be added.");

        // The plan must still pass this check for the business clock's current day, and its error
        // text is returned unchanged.
        var startCheck = ImportMigrationPlanService.CheckStartStillOpen(db, plan, _clock.Today);
        if (!startCheck.Success) return Result<int>.Fail(startCheck.Error);

        // The plan's start date, with its time dropped, becomes the opening date for every row.
        var startDate = DateOnly.FromDateTime(plan.StartDate);
        try
        {
            // Each branch gets the same Mark callback, bound to this company, the plan read above
            // and the entity name.
            return parsed.Entity switch
            {
                "stock" => SaveStock(parsed.ParsedRows, startDate, writing =>
                    Mark(writing, companyId, plan, parsed.Entity)),
                "outstanding" => SaveDocuments(parsed.ParsedRows, startDate, writing =>
                    Mark(writing, companyId, plan, parsed.Entity)),
                _ => SaveBalances(parsed.ParsedRows, startDate, writing =>
                    Mark(writing, companyId, plan, parsed.Entity))
            };
        }
        catch (InvalidOperationException ex)
        {
            // Mark reports a failed recheck by throwing InvalidOperationException; if that
            // exception surfaces here, its message becomes the failure text, while other exception
            // types are not caught.
            return Result<int>.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Reads the plan again through the context it is given rather than trusting Save's copy, so a
    /// start date moved to another day or a check finished in between stops the save before
    /// MarkSaved runs.
    /// </summary>
    private void Mark(BillingDbContext writing, int companyId, ImportMigrationPlan plan, string entity)
    {
        var current = writing.ImportMigrationPlans.AsNoTracking().SingleOrDefault(x => x.CompanyId == companyId);
        if (current == null || current.StartDate.Date != plan.StartDate.Date)
            throw new InvalidOperationException("The migration start date changed. Reopen the checklist.");
        if (current.TotalsCheckedAtUtc != null)
            throw new InvalidOperationException("This migration has already been checked. No more files can be added.");
        var startCheck = ImportMigrationPlanService.CheckStartStillOpen(writing, current, _clock.Today);
        if (!startCheck.Success) throw new InvalidOperationException(startCheck.Error);
        ImportMigrationPlanService.MarkSaved(writing, companyId, entity, _clock.UtcNow);
    }

    private Result<int> SaveStock(
        IReadOnlyList<ImportPreviewRow> rows, DateOnly startDate,
        Action<BillingDbContext>? mark)
    {
        var input = new List<StockCountRowInput>();
        foreach (var row in rows)
        {
            if (!TryNumber(row, "item.stock", out var quantity)
                || !TryOptionalNumber(row, "item.batchMrp", out var mrp)
                || !TryOptionalNumber(row, "item.purchasePrice", out var cost))
                return Result<int>.Fail($"Check the stock figures in row {row.SourceRow}.");
            // Zero-quantity rows are skipped without error, so a file holding only zeros reaches
            // the empty-input failure below.
            if (quantity == 0) continue;
            var expiryText = Value(row, "item.expiry");
            DateTime? expiry = null;
            // A blank expiry means no expiry, but a non-blank one must parse to a date or the
            // whole file fails; the else belongs to the inner if.
            if (expiryText.Length > 0)
                if (!BulkPurchaseService.TryParseExpiry(expiryText, out var date) || date == null)
                    return Result<int>.Fail($"Check the expiry in row {row.SourceRow}.");
                else expiry = date;

            // The item code is used when given, otherwise the item name. A factor of 1 treats
            // quantity and prices as entered per display unit, and a blank MRP or cost arrives as
            // 0 from TryOptionalNumber.
            input.Add(new StockCountRowInput
            {
                RowNumber = row.SourceRow,
                ItemReference = EmptyToNull(Value(row, "item.code")) ?? Value(row, "item.name"),
                BatchNumber = EmptyToNull(Value(row, "item.batchNumber")),
                BatchExpiry = expiryText.Length > 0 ? expiry : null,
                CountedQuantity = quantity,
                QuantityDisplayFactor = 1m,
                MrpPerDisplayUnit = mrp,
                CostPerDisplayUnit = cost
            });
        }
        if (input.Count == 0) return Result<int>.Fail("This stock summary has no positive opening quantities.");
        // The opening date is passed as midnight of the start date.
        var result = _stock.PostOpeningStock(input, startDate.ToDateTime(TimeOnly.MinValue), mark, true);
        // On failure, only the first error message reaches the caller.
        return result.Success
            ? Result<int>.Ok(result.AdjustedCount)
            : Result<int>.Fail(result.Errors.FirstOrDefault()?.Message ?? "Check this stock summary.");
    }

    private Result<int> SaveDocuments(
        IReadOnlyList<ImportPreviewRow> rows, DateOnly startDate,
        Action<BillingDbContext>? mark)
    {
        using var db = _factory.CreateDbContext();
        // All active parties are loaded once and matched in memory, so inactive parties can never
        // match.
        var parties = db.Parties.AsNoTracking().Where(x => x.IsActive).ToList();
        var input = new List<OpeningDocumentInput>(rows.Count);
        foreach (var row in rows)
        {
            var name = Value(row, "party.name");
            var type = Value(row, "opening.type");
            if (type is not ("sales" or "purchase")
                || !TryNumber(row, "opening.amount", out var amount))
                return Result<int>.Fail($"Check the bill type or amount in row {row.SourceRow}.");
            // Names match ignoring case, and the party must fit the bill side: sales needs
            // Customer or Both, purchase needs Supplier or Both. Take(2) is enough to tell one
            // match from many, so two active customers with the same name fail the row, as does no
            // match.
            var matches = parties.Where(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                && (type == "sales" ? x.PartyType is PartyType.Customer or PartyType.Both
                    : x.PartyType is PartyType.Supplier or PartyType.Both)).Take(2).ToArray();
            if (matches.Length != 1)
                return Result<int>.Fail($"Check the customer or supplier in row {row.SourceRow}.");
            // Both dates must be exact year-month-day with dashes; any other layout fails the row.
            if (!DateOnly.TryParseExact(Value(row, "opening.billDate"), "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var billDate)
                || !DateOnly.TryParseExact(Value(row, "opening.dueDate"), "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var dueDate))
                return Result<int>.Fail($"Check the dates in row {row.SourceRow}.");
            // Sales bills are passed as 1 and purchase bills as 2; the bill number is the trimmed
            // cell text and may be empty.
            input.Add(new OpeningDocumentInput(
                matches[0].Id, type == "sales" ? 1 : 2, Value(row, "opening.number"),
                billDate, dueDate, amount));
        }
        return _documents.Save(startDate, input, mark);
    }

    private Result<int> SaveBalances(
        IReadOnlyList<ImportPreviewRow> rows, DateOnly startDate,
        Action<BillingDbContext>? mark)
    {
        using var db = _factory.CreateDbContext();
        // Ledgers are matched by name only, ignoring case, with the same rule that exactly one
        // active match is needed.
        var ledgers = db.Ledgers.AsNoTracking().Where(x => x.IsActive).ToList();
        var input = new List<LedgerOpeningInput>(rows.Count);
        foreach (var row in rows)
        {
            var name = Value(row, "ledger.name");
            var type = Value(row, "ledger.type");
            if (type is not ("credit" or "debit") || !TryNumber(row, "ledger.amount", out var amount))
                return Result<int>.Fail($"Check the amount or side in row {row.SourceRow}.");
            var matches = ledgers.Where(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                .Take(2).ToArray();
            if (matches.Length != 1) return Result<int>.Fail($"Check the account in row {row.SourceRow}.");
            // Only credit or debit survive the check above, so anything that isn't credit is
            // debit.
            input.Add(new LedgerOpeningInput(matches[0].Id, amount,
                type == "credit" ? BalanceType.Credit : BalanceType.Debit));
        }
        return _balances.Save(startDate, input, mark);
    }

    /// <summary>
    /// A missing key gives an empty string and present values are trimmed, so a cell of only spaces
    /// counts as blank.
    /// </summary>
    private static string Value(ImportPreviewRow row, string key)
        => row.Values.TryGetValue(key, out var value) ? value.Trim() : "";

    /// <summary>
    /// Accepts a sign, a decimal point and thousands separators in invariant form, so "1,250.50"
    /// parses as 1250.50; a currency symbol fails.
    /// </summary>
    private static bool TryNumber(ImportPreviewRow row, string key, out decimal number)
        => decimal.TryParse(Value(row, key), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out number);

    /// <summary>
    /// A blank cell gives 0 and success, while a non-blank cell must parse as a number.
    /// </summary>
    private static bool TryOptionalNumber(ImportPreviewRow row, string key, out decimal number)
    {
        if (Value(row, key).Length == 0) { number = 0; return true; }
        return TryNumber(row, key, out number);
    }

    private static string? EmptyToNull(string value) => value.Length == 0 ? null : value;
}

/// <summary>
/// Carries one ledger's opening amount and side to the balance service.
/// </summary>
public sealed record LedgerOpeningInput(int LedgerId, decimal Amount, BalanceType Type);
