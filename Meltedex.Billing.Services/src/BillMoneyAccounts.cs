/*
 * Works out which bank or cash ledger takes a bill's payment, and maps ledgers between devices by
 * sync id. For sales and purchases, an operator's explicit pick goes through Chosen, which accepts
 * only a Bank Accounts ledger. Without a pick, a sale follows its printed account snapshot and a
 * purchase follows the default account, and Linked turns either one into a local id. A null id
 * means no specific bank is named. SyncIds turns local ledger ids into sync ids for sending, and
 * Resolve turns a received sync id back into a local ledger or a refusal.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>Which ledger takes the money on a bill. The operator may name one per bill; absent
/// that, a UPI bill credits the cashier's printed account, so a bill stamped for "North" no longer lands in
/// "Main". Three callers resolve this question — sales, purchase and on-open validation — and all three must
/// agree, or validation refuses against a master the post would not use.</summary>
internal static class BillMoneyAccounts
{
    /// <summary>Main never stands in silently when the operator has not named a different bank.</summary>
    public const string ChooseBankMessage = "Choose a bank account for the UPI payment.";

    /// <summary>The savable account a sale's UPI payment settles, on the server's word.
    /// <param name="chosen">The operator's pick for this bill, if any.</param>
    /// <param name="printedSnapshotJson">Frozen onto the bill the first time it settles; a later choice
    /// replaces it.</param>
    /// <param name="accountsJson">The current list — where the printed name now points.</param></summary>
    public static Result<int?> ForSale(BillingDbContext db, int? chosen, string printedSnapshotJson, string accountsJson)
    {
        // An explicit choice wins outright, and its failure is returned as is, with no fallback to
        // the printed account.
        if (chosen.HasValue)
            return Chosen(db, chosen.Value);
        var printed = PaymentAccounts.FromSnapshot(printedSnapshotJson);
        // A missing snapshot or a blank id gives Ok(null), meaning no named bank.
        if (printed is null || string.IsNullOrWhiteSpace(printed.Id))  // A bill with none stamped keeps Main
            return Result<int?>.Ok(null);
        // Matching by the snapshot's id, not its name, follows the account into the current list;
        // if it has since been removed, current is null and the result is Ok(null).
        var current = PaymentAccounts.Parse(accountsJson).FirstOrDefault(a => a.Id == printed.Id);
        return Result<int?>.Ok(Linked(db, current?.LedgerSyncId));
    }

    /// <summary>Purchase takes no account field; the supplier's bill paid in cash is still cash.</summary>
    public static Result<int?> ForPurchase(BillingDbContext db, int? chosen, string accountsJson)
    {
        if (chosen.HasValue)
            return Chosen(db, chosen.Value);
        // If the parsed list gives no default, account is null and the result is Ok(null).
        var account = PaymentAccounts.Default(PaymentAccounts.Parse(accountsJson));  // The default, not the first in the file
        return Result<int?>.Ok(Linked(db, account?.LedgerSyncId));
    }

    /// <summary>The account a kept UPI payment already settled to: the part's own ledger, else the
    /// UPI collection account; null when the bill has no UPI part.</summary>
    public static int? KeptUpiAccount(BillingDbContext db, int? salesInvoiceId = null, int? purchaseInvoiceId = null)
    {
        // Only the first UPI part is read, and its LedgerId may be null when the part has no
        // ledger tag; the filter uses the sales id when one is given, otherwise the purchase id.
        var keptUpi = db.InvoicePaymentParts.AsNoTracking()
            .Where(p => (int)p.PaymentMode == (int)PaymentMode.Upi
                        && (salesInvoiceId != null
                            ? p.SalesInvoiceId == salesInvoiceId
                            : p.PurchaseInvoiceId == purchaseInvoiceId))
            .Select(p => new { p.LedgerId })
            .FirstOrDefault();
        // No UPI part gives null; a UPI part without its own ledger falls back to the UPI
        // collection ledger, looked up by name.
        return keptUpi is not null
            ? keptUpi.LedgerId ?? ByName(db, "UPI Collection · यूपीआई")
            : null;
    }

    /// <summary>The ledger a settlement credits — the part's own tag if one was written, else what
    /// the bill's mode earns.</summary>
    public static int LedgerFor(BillingDbContext db, PaymentMode mode, int? storedLedgerId)
        => storedLedgerId ?? ModeLedger(db, mode);

    /// <summary>What the bill's mode earns when nothing else tells us: a UPI transfer into UPI Collection,
    /// a card into Card Collection, anything else into Cash.</summary>
    public static int ModeLedger(BillingDbContext db, PaymentMode mode) => mode switch
    {
        PaymentMode.Upi => ByName(db, "UPI Collection · यूपीआई"),
        PaymentMode.Card => ByName(db, "Card Collection · कार्ड"),
        _ => ByName(db, "Cash")
    };

    /// <summary>Which account a part is stamped as belonging to. Only a UPI part carries a bank; every
    /// other mode carries none.</summary>
    public static int? ForPart(PaymentMode mode, int? upiBank) => mode == PaymentMode.Upi ? upiBank : null;

    /// <summary>Local account id -> its friend-sync id, for stamping settlements across a device boundary.
    /// A key that cannot be traced means there is no map at all to give the other device.</summary>
    public static IReadOnlyDictionary<int, Guid>? SyncIds(
        BillingDbContext db, IEnumerable<InvoicePaymentPart> parts)
    {
        // Parts without a ledger need no mapping, and Distinct makes the count comparable with the
        // rows found below, e.g. parts tagged 7, 7, 9 give ids [7, 9].
        var ids = parts.Where(p => p.LedgerId != null).Select(p => p.LedgerId!.Value).Distinct().ToList();
        // No tagged parts gives an empty map rather than null, so "nothing to map" stays distinct
        // from "cannot map".
        if (ids.Count == 0)
            return new Dictionary<int, Guid>();
        var found = db.Ledgers.AsNoTracking().Where(l => ids.Contains(l.Id))
            .Select(l => new { l.Id, l.SyncId })
            .ToList();
        // One untraceable id voids the whole map: ids [7, 9] with only 7 found gives 1 row against
        // 2 ids, so null; an empty sync id does the same.
        if (found.Count != ids.Count || found.Any(x => x.SyncId == Guid.Empty))
            return null;
        return found.ToDictionary(x => x.Id, x => x.SyncId);
    }

    /// <summary>Friend-sync id -> local account id on the receiving device. Fails when the named account
    /// has not arrived, so the caller can refuse to guess and leave the bill unsold — the same shape as
    /// the missing-ACCODE refusal.</summary>
    public static (CloudPostingRefusal Refusal, string? Message, int? LedgerId) Resolve(
        BillingDbContext db, Guid? ledgerSyncId)
    {
        // A bill with no sync id is not refused; it simply names no bank.
        if (ledgerSyncId is not { } id)
            return (CloudPostingRefusal.None, null, null);
        var account = db.Ledgers.AsNoTracking()
            .Where(l => l.SyncId == id)
            .Select(l => new { l.Id, l.IsBankCash, l.IsPartyLedger })
            .FirstOrDefault();
        // A missing master gives MasterUnknown, so the bill can wait for that ledger instead of
        // posting to a guess.
        if (account is null)
            return (CloudPostingRefusal.MasterUnknown, $"The bank on this bill has not arrived here yet.", null);
        // A ledger that exists but is a party ledger, or is not bank/cash, is Malformed instead.
        if (!account.IsBankCash || account.IsPartyLedger)
            return (CloudPostingRefusal.Malformed, "The bank on this bill is not a cash or bank account.", null);
        return (CloudPostingRefusal.None, null, account.Id);
    }

    private static Result<int?> Chosen(BillingDbContext db, int ledgerId)
    {
        // Include loads the group so that its name can be checked below.
        var ledger = db.Ledgers.AsNoTracking().Include(l => l.LedgerGroup).FirstOrDefault(l => l.Id == ledgerId);
        // All conditions must hold: a customer ledger, or a bank/cash ledger outside the Bank
        // Accounts group, fails with the choose-bank message.
        if (ledger is null || !ledger.IsBankCash || ledger.IsPartyLedger || ledger.LedgerGroup?.Name != "Bank Accounts")
            return Result<int?>.Fail(ChooseBankMessage);  // A client-supplied id must name a bank account, not a customer ledger
        // A system bank ledger comes back as null, the same result as naming no bank.
        return Result<int?>.Ok(ledger.IsSystem ? null : ledger.Id);
    }

    private static int? Linked(BillingDbContext db, Guid? ledgerSyncId)
    {
        if (ledgerSyncId is not { } id)
            return null;
        // Only a non-system bank/cash ledger qualifies; an unknown sync id or a system ledger
        // gives null through FirstOrDefault.
        return db.Ledgers.AsNoTracking()
            .Where(l => l.SyncId == id && l.IsBankCash && !l.IsSystem)
            .Select(l => (int?)l.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// First throws when no ledger has exactly this name, so the cash and collection ledgers must
    /// exist; unlike the other queries, this one is tracked.
    /// </summary>
    private static int ByName(BillingDbContext db, string name) =>
        db.Ledgers.Where(l => l.Name == name).Select(l => l.Id).First();
}

/// <summary>A named bank a UPI payment can settle to. "IsDefault" marks the one a bill pre-selects.</summary>
public sealed record UpiBank(int LedgerId, string Name, bool IsDefault);

/// <summary>What the editor is offered for a bill's UPI payment.
/// NeedsSwitchOn drives the grayed notice.</summary>
public sealed record BillAccountChoice(
    IReadOnlyList<PaymentAccount> Accounts, bool Offered, bool NeedsSwitchOn)
{
    /// <summary>A bill with no current account to name never offers one — there is nothing honest to pick.</summary>
    public static BillAccountChoice None { get; } = new(Array.Empty<PaymentAccount>(), false, false);

    /// <summary>The account the dropdown opens on.</summary>
    public PaymentAccount? Default => PaymentAccounts.Default(Accounts);
}
