/*
 * Lists linked bank payment accounts by name, and saves ledgers after checking the opening
 * balance, the name and any bank account that bills print. Each public method opens its own
 * short-lived context from _factory. When the cloud opening rule is active and a ledger's signed
 * opening position changes, the linked party's opening balance and a queued cloud posting are
 * written in one transaction, so all of them are kept or none are.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class MasterDataService
{
    /// <summary>
    /// Keys are ledger sync ids. Accounts with no linked ledger are left out, and when two accounts
    /// share one ledger the first account in the effective list gives the name.
    /// </summary>
    public IReadOnlyDictionary<Guid, string> LinkedPaymentAccountNames()
    {
        using var db = _factory.CreateDbContext();

        var state = db.Companies.AsNoTracking()
            .Select(c => new { c.PaymentAccountsJson, c.InvoiceTemplateJson })
            .FirstOrDefault();
        // With no company row there are no accounts, so callers get an empty map instead of null.
        if (state is null) return new Dictionary<Guid, string>();

        return PaymentAccounts.Effective(state.PaymentAccountsJson, state.InvoiceTemplateJson)
            .Where(a => a.LedgerSyncId is not null)
            .GroupBy(a => a.LedgerSyncId!.Value)
            .ToDictionary(g => g.Key, g => g.First().DisplayName);
    }

    public Result SaveLedger(Ledger ledger)
    {
        Ledger saved;

        // Opening balance is a current-position figure; a negative one flips
        // Dr/Cr and half-works as receivable/payable.
        if (ledger.OpeningBalance < 0 || NumericRules.HasMoreThan(ledger.OpeningBalance, 2))
            return Result.Fail("Opening balance must be zero or more, with at most 2 decimal places.\nशुरुआती बाकी सही भरें।");
        if (string.IsNullOrWhiteSpace(ledger.Name))
            return Result.Fail("Ledger name is required.");

        using var db = _factory.CreateDbContext();

        // This only ever sets the flag. A ledger outside these two groups keeps whatever
        // IsBankCash value the caller sent.
        if (db.LedgerGroups.Any(g => g.Id == ledger.LedgerGroupId
                && (g.Name == "Bank Accounts" || g.Name == "Cash-in-Hand")))
            ledger.IsBankCash = true;

        // Read once, before any changes, so the choice between a plain save and a transactional
        // save does not depend on this ledger's own edits.
        var bankRule = _cloudOpening.IsActive(db);
        decimal priorBalance = 0;
        BalanceType priorType = default;
        bool positionChanged;

        if (ledger.Id == 0)
        {
            if (db.Ledgers.Any(l => l.Name == ledger.Name))
                return Result.Fail("A ledger with this name already exists.");
            ledger.CreatedAt = DateTime.Now;
            db.Ledgers.Add(ledger);
            saved = ledger;
            // For a new ledger, priorBalance stays 0 and priorType stays at its default. A balance
            // of 250 therefore counts as a change and is enqueued against a zero prior.
            positionChanged = ledger.OpeningBalance != 0;
        }
        else
        {
            var existing = db.Ledgers.Find(ledger.Id);
            if (existing is null) return Result.Fail("Ledger not found.");
            // A named bank is printed by account, so retiring or reclassifying
            // its ledger takes the account off every bill. Renaming and a
            // position change are unaffected.
            if (PaymentAccounts.Parse(db.Companies.AsNoTracking().Select(c => c.PaymentAccountsJson).FirstOrDefault())
                    .Any(a => a.LedgerSyncId == existing.SyncId)
                && (!ledger.IsActive
                    || !db.LedgerGroups.Any(g => g.Id == ledger.LedgerGroupId && g.Name == "Bank Accounts")))
                return Result.Fail("This bank is printed on bills. Remove it from Company Setup before retiring or moving its ledger.");

            priorBalance = existing.OpeningBalance;
            priorType = existing.OpeningBalanceType;
            // Amounts are compared after Signed combines each balance with its type. Editing the
            // amount or the type only counts as a change if the combined values differ.
            positionChanged =
                CloudOpeningPositionCommand.Signed(existing.OpeningBalance, existing.OpeningBalanceType)
                    != CloudOpeningPositionCommand.Signed(ledger.OpeningBalance, ledger.OpeningBalanceType);
            saved = existing;

            // System ledgers are fixed anchors; renaming one breaks code that
            // looks them up by name.
            if (existing.IsSystem && existing.Name != ledger.Name)
                return Result.Fail("System ledgers cannot be renamed.");
            if (existing.Name != ledger.Name)
            {
                if (db.Ledgers.Any(l => l.Name == ledger.Name && l.Id != ledger.Id))
                    return Result.Fail("A ledger with this name already exists.");
            }
            // These fields are copied onto the tracked entity, so CreatedAt and any other column
            // not listed here are kept.
            existing.Name = ledger.Name;
            existing.LedgerGroupId = ledger.LedgerGroupId;
            existing.OpeningBalance = ledger.OpeningBalance;
            existing.OpeningBalanceType = ledger.OpeningBalanceType;
            existing.IsBankCash = ledger.IsBankCash;
            existing.IsActive = ledger.IsActive;
            existing.ModifiedAt = DateTime.Now;
        }

        // If the rule is off or the position is unchanged, a single save is enough and no party
        // sync or cloud posting happens.
        if (!bankRule || !positionChanged)
        {
            db.SaveChanges();
            return Result.Ok();
        }

        // Party.OpeningBalance is stored independently of the ledger's columns,
        // so it is kept in step here. Keyed on LedgerId, never name/type.
        using var tx = db.Database.BeginTransaction();
        var party = db.Parties.FirstOrDefault(p => p.LedgerId == saved.Id);
        if (party is not null)
        {
            party.OpeningBalance = saved.OpeningBalance;
            party.OpeningBalanceType = saved.OpeningBalanceType;
        }
        // The ledger and party edits are flushed before the enqueue call, so it runs against rows
        // already written in this transaction.
        db.SaveChanges();

        var queued =
            _cloudOpening.EnqueueOpeningBalance(db, saved, priorBalance, priorType);
        // Returning here skips Commit. Disposing the transaction then rolls back the ledger and
        // party writes as well.
        if (!queued.Success) return queued;

        db.SaveChanges();
        tx.Commit();
        return Result.Ok();
    }

    private sealed record ItemKey(
        int Id, string ItemName, string ItemCode, string? Barcode, string? SearchAlias,
        string? RackLocation);
}
