/*
 * Tests the Core rules for bill numbers, rounding and payment accounts. A typed document number is
 * split against the known series shapes into a prefix with separators dropped, a counter and a
 * suffix, and these parts are compared to find the stored bill. Money rounds halves away from
 * zero. A payment account is normalized before storing, and two accounts are compared on their
 * bank fields alone. Each bill keeps a JSON snapshot of its account, and the firm's current
 * template is used only when a bill has no snapshot.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Tests;

/// Document numbers, money rounding and the payment accounts printed on bills.
public class CoreBillingRulesTests
{
    [Fact]
    public void A_typed_number_lands_on_the_stored_one_whatever_its_separators_and_padding()
    {
        var series = new[] { new DocumentSeriesShape("SO/26/", "") };
        var typed = DocumentNumbering.Split("so-26-0042", series)!;
        var stored = DocumentNumbering.Split("SO/26/00042", series)!;

        // The separators are dropped from the prefix and the padded counter reads as 42.
        Assert.Equal(new DocumentNumberParts("SO26", 42, ""), stored);
        // Shortens matches "0042" to the stored "00042" because the counters are compared as
        // numbers.
        Assert.True(DocumentNumbering.Shortens(typed, stored));
        Assert.False(DocumentNumbering.Shortens(DocumentNumbering.Split("SO-26-0043", series)!, stored));
        // With no series given and no digits, there is no counter, so the split gives null.
        Assert.Null(DocumentNumbering.Split("INV-A"));
    }

    [Fact]
    public void The_longest_series_decides_the_split_and_without_one_a_separator_bounds_the_counter()
    {
        var series = new[] { new DocumentSeriesShape("A/", ""), new DocumentSeriesShape("A/1/", "") };

        // Both shapes fit "A/1/5"; the longer one wins, so the counter is 5.
        Assert.Equal(new DocumentNumberParts("A1", 5, ""), DocumentNumbering.Split("A/1/5", series));
        // With no series, the last separator bounds the counter: 42, not 260042.
        Assert.Equal(new DocumentNumberParts("SO26", 42, ""), DocumentNumbering.Split("SO-26-0042"));
    }

    [Fact]
    public void Money_and_bill_totals_round_halves_away_from_zero()
    {
        Assert.Equal(2.35m, Rounding.Money(2.345m));
        Assert.Equal(-2.35m, Rounding.Money(-2.345m));
        // The second value is the round-off: 1235 − 1234.50 = 0.50.
        Assert.Equal((1235m, 0.50m), Rounding.RoundInvoiceTotal(1234.50m));
        Assert.Equal((1234m, -0.49m), Rounding.RoundInvoiceTotal(1234.49m));
    }

    [Fact]
    public void An_account_is_cleaned_before_storing_and_compared_on_its_bank_details_only()
    {
        var typed = new PaymentAccount("a1", "  ", " State Bank ", "0012 3456", " sbin0001 ", "", null,
            LedgerSyncId: Guid.Empty);

        // Blank fields become null, names are trimmed and the IFSC is upper-cased.
        Assert.Equal(new PaymentAccount("a1", null, "State Bank", "0012 3456", "SBIN0001", null, null),
            typed.Normalized());
        var sameBank = new PaymentAccount("b2", "Main", "state bank", "0012 3456 ", "SBIN0001", null, "", IsDefault: true);
        // The id, label, default flag, and the case and padding of the bank name and account
        // number are ignored.
        Assert.True(typed.SameDetails(sameBank));
        Assert.False(typed.SameDetails(sameBank with { BankAccount = "0012 3457" }));
    }

    [Fact]
    public void Saving_refuses_a_repeated_account_number_and_several_accounts_without_a_default()
    {
        var a = new PaymentAccount("a", null, "SBI", "0012 3456", null, null, null);
        var b = new PaymentAccount("b", null, "HDFC", "9876", null, null, null);

        // Separators are ignored, so "00-123456" repeats "0012 3456".
        Assert.Equal("This bank account number is already on bills.",
            PaymentAccounts.ForSaving([a, b with { BankAccount = "00-123456" }]).Error);
        Assert.Equal("Choose which account bills use by default.", PaymentAccounts.ForSaving([a, b]).Error);
        // The all-blank account is dropped, and the one left becomes the default.
        var lone = PaymentAccounts.ForSaving([a, new PaymentAccount("e", " ", null, null, null, null, " ")]);
        Assert.True(lone.Value.Single().IsDefault);
    }

    [Fact]
    public void A_bill_prints_its_own_account_snapshot_and_not_the_firms_current_one()
    {
        var template = """{"BankName":"SBI","BankAccount":"0012"}""";
        var snapshot = PaymentAccounts.SnapshotJson(new PaymentAccount("h", null, "HDFC", "9876", null, null, null, IsDefault: true));

        Assert.Equal("HDFC", PaymentAccounts.ForBill(snapshot, template)!.BankName);
        // A NoAccount snapshot prints no account, even though the firm has one.
        Assert.Null(PaymentAccounts.ForBill(PaymentAccounts.NoAccount, template));
        Assert.Equal("SBI", PaymentAccounts.ForBill(null, template)!.BankName);
    }
}
