/*
 * Builds the debit and credit rows for one voucher and adds them to the context's
 * `LedgerTransactions` without saving them. Every row copies the voucher fields fixed in the
 * constructor. Callers post all their legs and then call `AssertBalanced` before saving, because
 * the running totals only see what this instance added.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Collects DR/CR legs for one voucher.
/// Guarantees every posting service produces balanced, FY-stamped rows.
/// </summary>
internal class LedgerPoster
{
    private readonly BillingDbContext _db;
    private readonly VoucherType _type;
    private readonly int _voucherId;
    private readonly string _voucherNumber;
    private readonly DateTime _date;
    private readonly int _financialYearId;
    /// <summary>
    /// Running sums of every amount passed to `Debit` and `Credit`. Zero amounts are never counted
    /// and never create a row.
    /// </summary>
    private decimal _dr, _cr;

    public LedgerPoster(BillingDbContext db, VoucherType type, int voucherId,
        string voucherNumber, DateTime date, int financialYearId)
    {
        _db = db; _type = type; _voucherId = voucherId;
        _voucherNumber = voucherNumber; _date = date; _financialYearId = financialYearId;
    }

    public void Debit(int ledgerId, decimal amount, string? narration = null)
    {
        if (amount == 0) return;
        Add(ledgerId, amount, 0, narration);
        _dr += amount;
    }

    public void Credit(int ledgerId, decimal amount, string? narration = null)
    {
        if (amount == 0) return;
        Add(ledgerId, 0, amount, narration);
        _cr += amount;
    }

    /// <summary>
    /// A positive delta becomes a credit and a negative one a debit of its absolute value. Example:
    /// 0.30 credits 0.30, and -0.20 debits 0.20, both narrated "Round Off".
    /// </summary>
    public void RoundOff(int ledgerId, decimal delta)
    {
        if (delta == 0) return;
        if (delta > 0) Credit(ledgerId, delta, "Round Off");
        else Debit(ledgerId, -delta, "Round Off");
    }

    private void Add(int ledgerId, decimal dr, decimal cr, string? narration)
    {
        _db.LedgerTransactions.Add(new LedgerTransaction
        {
            LedgerId = ledgerId, VoucherType = _type, VoucherId = _voucherId,
            VoucherNumber = _voucherNumber, TransactionDate = _date,
            DebitAmount = dr, CreditAmount = cr, Narration = narration,
            FinancialYearId = _financialYearId, CreatedAt = DateTime.Now
        });
    }

    public void AssertBalanced()
    {
        // Both totals go through `Rounding.Money` before they are compared. Throwing leaves the
        // added rows in the context, so the caller must not save after a failure.
        if (Rounding.Money(_dr) != Rounding.Money(_cr))
            throw new InvalidOperationException(
                $"Voucher not balanced: Dr {_dr} != Cr {_cr}.");
    }
}
