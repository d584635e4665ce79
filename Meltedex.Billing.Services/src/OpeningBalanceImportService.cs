/*
 * Imports opening balances for a batch of ledgers. It validates the whole batch first, then
 * re-reads the shop and financial year before changing anything. Changed ledgers and any party
 * linked to them are written, optional cloud postings are queued, and a caller hook runs, all
 * inside one database transaction. It returns how many ledgers actually changed.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed class OpeningBalanceImportService
{
    private readonly IDbContextFactory<BillingDbContext> factory;
    private readonly IExecutionContext session;
    private readonly IBusinessClock clock;
    private readonly ICloudOpeningPosting cloudOpening;
    public OpeningBalanceImportService(IDbContextFactory<BillingDbContext> factory, IExecutionContext session, IBusinessClock clock, ICloudOpeningPosting cloudOpening)
    {
        this.factory = factory; this.session = session; this.clock = clock; this.cloudOpening = cloudOpening;
    }

    public Result<int> Save(DateOnly migrationStartDate, IReadOnlyList<LedgerOpeningInput> rows,
        Action<BillingDbContext>? afterSaveInTransaction = null)
    {
        if (rows.Count is < 1 or > 5000) return Result<int>.Fail("Choose 1 to 5,000 opening balances at a time.");
        if (session.CurrentCompany is null || session.CurrentFinancialYear is null)
            return Result<int>.Fail("Open the shop and its financial year first.");
        // Rejects the whole batch if any row is bad. The duplicate test compares counts, so ledger
        // ids [5, 5] give one distinct id against two rows and fail.
        if (rows.Any(x => x.LedgerId <= 0 || x.Amount < 0m || NumericRules.HasMoreThan(x.Amount, 2)
            || !Enum.IsDefined(x.Type)) || rows.Select(x => x.LedgerId).Distinct().Count() != rows.Count)
            return Result<int>.Fail("An opening balance is invalid or the same account appears twice.");

        using var db = factory.CreateDbContext();
        // Reloads the company instead of trusting the session copy, so the lock date passed to
        // FyGuard is the stored one.
        var company = db.Companies.AsNoTracking().SingleOrDefault(x => x.Id == session.CurrentCompany!.Id);
        if (company is null) return Result<int>.Fail("The open shop has changed. Reopen it and try again.");
        var year = FyGuard.Check(db.FinancialYears.AsNoTracking().SingleOrDefault(
                x => x.Id == session.CurrentFinancialYear!.Id && x.CompanyId == company.Id),
            migrationStartDate.ToDateTime(TimeOnly.MinValue), company.BooksLockedUpto, clock.Today);
        if (!year.Success) return Result<int>.Fail(year.Error!);

        // Returning before Commit leaves the transaction uncommitted, so disposing it rolls back
        // any SaveChanges already made.
        using var tx = db.Database.BeginTransaction();
        try
        {
            var ids = rows.Select(x => x.LedgerId).ToArray();
            var ledgers = db.Ledgers.Where(x => ids.Contains(x.Id)).ToDictionary(x => x.Id);
            // The ids are known to be distinct, so a smaller dictionary means some ledger was not
            // found.
            if (ledgers.Count != rows.Count) return Result<int>.Fail("One of these accounts is no longer in the shop.");
            var parties = db.Parties.Where(x => ids.Contains(x.LedgerId)).ToDictionary(x => x.LedgerId);
            // Stores each ledger's previous amount and type before it is overwritten, because the
            // cloud posting is given the old position alongside the updated ledger.
            var saved = new List<(Ledger OldLedger, decimal OldAmount, BalanceType OldType)>();
            foreach (var row in rows)
            {
                var ledger = ledgers[row.LedgerId];
                // Skips rows whose signed position is unchanged, so they are neither saved, queued
                // nor counted.
                if (CloudOpeningPositionCommand.Signed(ledger.OpeningBalance, ledger.OpeningBalanceType)
                    == CloudOpeningPositionCommand.Signed(row.Amount, row.Type)) continue;
                saved.Add((ledger, ledger.OpeningBalance, ledger.OpeningBalanceType));
                ledger.OpeningBalance = row.Amount;
                ledger.OpeningBalanceType = row.Type;
                ledger.ModifiedAt = DateTime.UtcNow;
                // A party linked to the ledger is kept equal to its ledger's new opening balance.
                if (parties.TryGetValue(row.LedgerId, out var party))
                {
                    party.OpeningBalance = row.Amount;
                    party.OpeningBalanceType = row.Type;
                }
            }
            db.SaveChanges();
            // Queues a cloud posting only for changed ledgers, and only when cloud posting is
            // active.
            if (cloudOpening.IsActive(db))
            {
                foreach (var (ledger, oldAmount, oldType) in saved)
                {
                    var queued = cloudOpening.EnqueueOpeningBalance(db, ledger, oldAmount, oldType);
                    if (!queued.Success) return Result<int>.Fail(queued.Error!);
                }
                db.SaveChanges();
            }
            afterSaveInTransaction?.Invoke(db);
            // Saves whatever the hook changed, in the same transaction.
            if (afterSaveInTransaction is not null) db.SaveChanges();
            tx.Commit();
            return Result<int>.Ok(saved.Count);
        }
        catch (DbUpdateException)
        {
            // Only update conflicts become a failed result; other exceptions propagate.
            return Result<int>.Fail("An opening balance changed while saving. Review the file and try again.");
        }
    }
}
