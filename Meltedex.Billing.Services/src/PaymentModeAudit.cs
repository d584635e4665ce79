/*
 * Builds the audit in two stages. First it maps each cash, UPI or card account to the one mode it
 * implies. Then it pulls every single-account record and every split-payment part that touches
 * those accounts. Each candidate goes through the local Check, which compares the recorded mode
 * with the account's mode and adds a row when they differ. All queries are no-tracking, so the
 * context is never changed.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services;

/// <summary>
/// Read-only check that every settled voucher records the payment mode of the account it was settled through.
/// The cash / UPI / card accounts map 1:1 to modes, so a voucher on one of those accounts must carry that mode.
/// Accounts that map to no mode (e.g. a bank account) are not checked.
/// </summary>
public static class PaymentModeAudit
{
    /// <summary>
    /// Every settled voucher whose payment mode disagrees with its cash / UPI / card account.
    /// Includes cancelled vouchers, flagged as such.
    /// </summary>
    public static List<PaymentModeMismatch> Find(BillingDbContext db)
    {
        // ToList runs the ledger query before the projection, so IsCashAccount runs in memory on
        // loaded entities. Ledgers that get no mode are dropped, so the dictionary keys are
        // exactly the checkable accounts.
        var system = db.Ledgers.AsNoTracking()
            .Include(l => l.LedgerGroup)
            .Where(l => l.IsBankCash)
            .ToList()
            .Select(l => new
            {
                l.Id,
                l.Name,
                Mode = VoucherService.IsCashAccount(l) ? (PaymentMode?)PaymentMode.Cash
                     : l.Name == "UPI Collection · यूपीआई" ? (PaymentMode?)PaymentMode.Upi
                     : l.Name == "Card Collection · कार्ड" ? (PaymentMode?)PaymentMode.Card
                     : null,
            })
            .Where(l => l.Mode.HasValue)
            .ToDictionary(l => l.Id, l => (l.Name, Mode: l.Mode!.Value));

        // The key list is what the later Contains filters test against. If no ledger qualifies it
        // is empty, every query returns nothing and the result is an empty list.
        var ids = system.Keys.ToList();
        var found = new List<PaymentModeMismatch>();

        // Records with payment parts are left out here because their parts are checked one by one
        // below. This way a split settlement is never compared against only its header account.
        var receipts = db.ReceiptVouchers.AsNoTracking()
            .Where(x => ids.Contains(x.BankCashLedgerId) && !x.PaymentParts.Any())
            .Select(x => new { x.VoucherNumber, x.VoucherDate, x.BankCashLedgerId, x.PaymentMode, x.Status });
        foreach (var r in receipts.ToList())
        {
            Check("Money In", r.VoucherNumber, r.VoucherDate, r.BankCashLedgerId, r.PaymentMode, r.Status == InvoiceStatus.Cancelled);
        }

        var payments = db.PaymentVouchers.AsNoTracking()
            .Where(x => ids.Contains(x.BankCashLedgerId) && !x.PaymentParts.Any())
            .Select(x => new { x.VoucherNumber, x.VoucherDate, x.BankCashLedgerId, x.PaymentMode, x.Status });
        foreach (var p in payments.ToList())
        {
            Check("Money Out", p.VoucherNumber, p.VoucherDate, p.BankCashLedgerId, p.PaymentMode, p.Status == InvoiceStatus.Cancelled);
        }

        // Expenses with no paid-from account are skipped. The Value read in the projection is
        // reached only after the null test has passed.
        var expenses = db.ExpenseEntries.AsNoTracking()
            .Where(x => x.PaidFromLedgerId != null && ids.Contains(x.PaidFromLedgerId.Value) && !x.PaymentParts.Any())
            .Select(x => new
            {
                x.ExpenseNumber,
                x.ExpenseDate,
                PaidFromLedgerId = x.PaidFromLedgerId!.Value,
                x.PaymentMode,
                x.Status,
            });
        foreach (var e in expenses.ToList())
        {
            Check("Expense", e.ExpenseNumber, e.ExpenseDate, e.PaidFromLedgerId, e.PaymentMode, e.Status == InvoiceStatus.Cancelled);
        }

        // Expense payments settled from a single account.
        var expensePayments = db.ExpensePayments.AsNoTracking()
            .Where(x => ids.Contains(x.PaidFromLedgerId) && !x.PaymentParts.Any())
            .Select(x => new { x.PaymentNumber, x.PaymentDate, x.PaidFromLedgerId, x.PaymentMode, x.Status });
        foreach (var p in expensePayments.ToList())
        {
            Check("Expense payment", p.PaymentNumber, p.PaymentDate, p.PaidFromLedgerId, p.PaymentMode, p.Status == InvoiceStatus.Cancelled);
        }

        // Split settlements: each part is checked against its own account.
        var parts = db.AccountPaymentParts.AsNoTracking()
            .Where(x => ids.Contains(x.LedgerId))
            .Select(x => new
            {
                x.LedgerId,
                x.PaymentMode,
                Receipt = x.ReceiptVoucher == null ? null : new { x.ReceiptVoucher.VoucherNumber, x.ReceiptVoucher.VoucherDate, x.ReceiptVoucher.Status },
                Payment = x.PaymentVoucher == null ? null : new { x.PaymentVoucher.VoucherNumber, x.PaymentVoucher.VoucherDate, x.PaymentVoucher.Status },
                Expense = x.ExpenseEntry == null ? null : new { x.ExpenseEntry.ExpenseNumber, x.ExpenseEntry.ExpenseDate, x.ExpenseEntry.Status },
                Later = x.ExpensePayment == null ? null : new { x.ExpensePayment.PaymentNumber, x.ExpensePayment.PaymentDate, x.ExpensePayment.Status },
            });
        // Parts are filtered by their own account, not their parent's. A parent with two
        // mismatched parts yields two rows with the same number. The parent links are tried in
        // order, and a part with none of them set is ignored.
        foreach (var x in parts.ToList())
        {
            if (x.Receipt != null)
            {
                Check("Money In", x.Receipt.VoucherNumber, x.Receipt.VoucherDate, x.LedgerId, x.PaymentMode, x.Receipt.Status == InvoiceStatus.Cancelled);
            }
            else if (x.Payment != null)
            {
                Check("Money Out", x.Payment.VoucherNumber, x.Payment.VoucherDate, x.LedgerId, x.PaymentMode, x.Payment.Status == InvoiceStatus.Cancelled);
            }
            else if (x.Expense != null)
            {
                Check("Expense", x.Expense.ExpenseNumber, x.Expense.ExpenseDate, x.LedgerId, x.PaymentMode, x.Expense.Status == InvoiceStatus.Cancelled);
            }
            else if (x.Later != null)
            {
                Check("Expense payment", x.Later.PaymentNumber, x.Later.PaymentDate, x.LedgerId, x.PaymentMode, x.Later.Status == InvoiceStatus.Cancelled);
            }
        }

        // The number comparison is ordinal, character by character. So on the same date "R-10"
        // sorts before "R-9", because '1' is less than '9'.
        return found.OrderBy(x => x.Date).ThenBy(x => x.Number, StringComparer.Ordinal).ToList();

        // This local function shares the account map and the result list with the queries above.
        // TryGetValue also guards any ledger id that is not in the map.
        void Check(string kind, string number, DateTime date, int bankCashLedgerId, PaymentMode mode, bool cancelled)
        {
            if (system.TryGetValue(bankCashLedgerId, out var account) && mode != account.Mode)
            {
                // Only the text before the first " · " is kept. So "Card Collection · कार्ड" is
                // reported as "Card Collection", and a name without the separator is kept whole.
                found.Add(new PaymentModeMismatch(kind, number, date, mode, account.Name.Split(" · ")[0], cancelled));
            }
        }
    }
}
