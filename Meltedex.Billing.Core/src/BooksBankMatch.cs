/*
 * Picks the single ledger account whose name carries both the last four digits of a statement's
 * account number and the first word of its bank name; Certain stops after two hits and returns
 * null unless exactly one qualifies.
 */
using System.Linq;

namespace Meltedex.Billing.Core;

/// Matches an incoming statement's bank account to a ledger account. A statement row carries only the bank's
/// name and account number, so we compare what we can read reliably: the account digits and the bank's name.
/// Matching is deliberately strict - a spurious match would file a payment against the wrong ledger account.
public static class BooksBankMatch
{
    /// The single ledger account that certainly matches the statement's bank account.
    /// Null when no single book is certain - a wrong account table costs more than one extra click.
    public static T? Certain<T>(
        IEnumerable<T> booksBanks,
        Func<T, string> name,
        string bankName,
        string? accountNumber) where T : class =>
        booksBanks.Where(b => IsCertain(name(b), bankName, accountNumber)).Take(2).ToList() is [var only]
            ? only
            : null;

    /// <summary>
    /// Example: account 12-3456-7890 gives digits 1234567890 and key 7890, bank ABC Bank gives ABC,
    /// and ledger name ABC Current 7890 is certain.
    /// </summary>
    public static bool IsCertain(string? ledgerName, string? bankName, string? accountNumber)
    {
        var digits = new string((accountNumber ?? "").Where(char.IsAsciiDigit).ToArray());
        if (digits.Length < 4 || (bankName ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() is not { Length: >= 2 } bank) return false;

        // The account's last four digits and the bank's name - the way a human checks an account at a glance
        var name = new string((ledgerName ?? "").Where(char.IsAsciiDigit).ToArray());
        // Ledger digits are joined first, so 78-90 in the name still holds 7890.
        return name.Contains(digits[^4..], StringComparison.Ordinal) && (ledgerName ?? "").Contains(bank, StringComparison.OrdinalIgnoreCase);
    }
}
