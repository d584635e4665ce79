/*
 * Checks how a paid amount is split across cash and bank ledgers. Resolve builds a part list
 * either from the requested parts or from a single legacy ledger and mode, then always calls
 * Validate with system-mode checking on. Validate rounds the amounts and checks modes, duplicates
 * and the total before querying the ledgers to confirm they are usable bank or cash accounts.
 * SummaryMode reduces a part list to one PaymentMode.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed class AccountPaymentPartInput
{
    public int LedgerId { get; set; }
    public PaymentMode PaymentMode { get; set; }
    public decimal Amount { get; set; }
}

internal static class AccountPaymentResolver
{
    /// <summary>
    /// Other is not listed, so a single part can never itself be a split.
    /// </summary>
    private static readonly PaymentMode[] AllowedModes = [PaymentMode.Cash, PaymentMode.Upi, PaymentMode.Card, PaymentMode.Cheque, PaymentMode.Bank];

    /// <summary>
    /// A null requested list takes the legacy path, where a zero or negative amount returns an
    /// empty list. An empty but non-null list with a positive amount fails in Validate.
    /// </summary>
    public static Result<List<AccountPaymentPartInput>> Resolve(BillingDbContext db, IReadOnlyCollection<AccountPaymentPartInput>? requested,
        int? legacyLedgerId, PaymentMode legacyMode, decimal expectedAmount, bool newEntry = false, bool allowRetired = false)
    {
        // Rounded first so the exact total comparison in Validate uses the same precision as the
        // parts.
        expectedAmount = Rounding.Money(expectedAmount);
        if (requested is null)
        {
            if (expectedAmount <= 0m) return Result<List<AccountPaymentPartInput>>.Ok([]);
            if (!legacyLedgerId.HasValue) return Result<List<AccountPaymentPartInput>>.Fail("Choose the cash or bank account used for this payment.");
            return Validate(db, [new() { LedgerId = legacyLedgerId.Value, PaymentMode = legacyMode, Amount = expectedAmount }], expectedAmount, true, newEntry, allowRetired);
        }
        return Validate(db, requested, expectedAmount, true, newEntry, allowRetired);
    }

    private static Result<List<AccountPaymentPartInput>> Validate(BillingDbContext db, IReadOnlyCollection<AccountPaymentPartInput> requested, decimal expectedAmount,
        bool enforceSystemMode, bool newEntry, bool allowRetired)
    {
        // Copies each part with a rounded amount, leaving the caller's objects untouched.
        var rows = requested.Select(x => new AccountPaymentPartInput
        {
            LedgerId = x.LedgerId,
            PaymentMode = x.PaymentMode,
            Amount = Rounding.Money(x.Amount)
        }).ToList();
        // When nothing is paid, only an empty split is accepted.
        if (expectedAmount <= 0m)
            return rows.Count == 0 ? Result<List<AccountPaymentPartInput>>.Ok(rows) : Result<List<AccountPaymentPartInput>>.Fail("Payment accounts cannot be entered when the paid amount is zero.");
        if (rows.Count == 0) return Result<List<AccountPaymentPartInput>>.Fail("Split payment does not contain any amount.\nभुगतान बाँटने में कोई रकम नहीं है।");
        if (rows.Any(x => x.Amount <= 0m)) return Result<List<AccountPaymentPartInput>>.Fail("Every used payment account must have an amount greater than zero.");
        if (rows.Any(x => !AllowedModes.Contains(x.PaymentMode))) return Result<List<AccountPaymentPartInput>>.Fail("Split payment supports Cash, UPI, Card, Cheque or Bank only.");
        // The same ledger twice is rejected even when the two parts use different modes.
        if (rows.GroupBy(x => x.LedgerId).Any(g => g.Count() > 1)) return Result<List<AccountPaymentPartInput>>.Fail("The same payment account cannot appear twice.");
        // The rounded sum must equal the amount exactly. For example, 333.33 + 333.33 + 333.34
        // matches 1000.00.
        if (Rounding.Money(rows.Sum(x => x.Amount)) != expectedAmount)
            return Result<List<AccountPaymentPartInput>>.Fail($"Split total must equal ₹{expectedAmount:N2}.");

        var ledgerIds = rows.Select(x => x.LedgerId).ToHashSet();
        // A single query loads the ledgers. A ledger missing from the result was not found, is
        // inactive while retired ledgers are not allowed, or is not a bank or cash account.
        var ledgers = db.Ledgers.Include(x => x.LedgerGroup)
            .Where(x => ledgerIds.Contains(x.Id) && (allowRetired || x.IsActive) && x.IsBankCash)
            .ToDictionary(x => x.Id);
        if (ledgers.Count != ledgerIds.Count)
            return Result<List<AccountPaymentPartInput>>.Fail("One of the selected Cash/Bank/UPI/Card accounts is invalid or inactive.");
        foreach (var row in rows)
        {
            var name = ledgers[row.LedgerId].Name;
            // The required mode is fixed only for these exact system ledger names; the error
            // message shows the part of the name before " · ".
            PaymentMode? required = name == "Cash" ? PaymentMode.Cash :
                name == "UPI Collection · यूपीआई" ? PaymentMode.Upi :
                name == "Card Collection · कार्ड" ? PaymentMode.Card :
                null;
            // For new entries, any other ledger that VoucherService.IsCashAccount accepts also
            // requires Cash.
            if (newEntry && required is null && VoucherService.IsCashAccount(ledgers[row.LedgerId])) required = PaymentMode.Cash;
            if (enforceSystemMode && required is not null && row.PaymentMode != required.Value)
                return Result<List<AccountPaymentPartInput>>.Fail($"{ModeWords(row.PaymentMode)} can't be recorded in {name.Split(" · ")[0]}. Choose the account the money really went through.");
        }
        return Result<List<AccountPaymentPartInput>>.Ok(rows);
    }

    private static string ModeWords(PaymentMode mode) => mode switch
    {
        PaymentMode.Cash => "Cash", PaymentMode.Cheque => "A cheque", PaymentMode.Bank => "A bank transfer",
        PaymentMode.Upi => "A UPI payment", PaymentMode.Card => "A card payment", _ => "This payment"
    };

    /// <summary>
    /// One part gives its own mode, several give Other, and none gives the fallback.
    /// </summary>
    public static PaymentMode SummaryMode(IReadOnlyCollection<AccountPaymentPartInput> parts, PaymentMode fallback) =>
        parts.Count == 1 ? parts.Single().PaymentMode : parts.Count > 1 ? PaymentMode.Other : fallback;
}
