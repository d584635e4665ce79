/*
 * Builds read-only views of an accounting ledger's money vouchers, where each public call opens
 * its own short-lived context from the factory and shares no other state. RecentMoney picks the
 * payment or receipt table, loads the newest posted vouchers with their bank or cash ledger and
 * split parts, then runs two batched side queries keyed by voucher ID: one for settled invoice
 * numbers and one for the earliest attachment. The static helpers at the end turn payment modes,
 * ledger names and amounts into display text and part lists. BillDetail hands a bill to
 * ReportService as a day-book header built from the bill's own fields.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed class MoneyVoucherContextService
{
    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly ReportService _reports;

    public MoneyVoucherContextService(IDbContextFactory<BillingDbContext> factory, ReportService reports)
    {
        _factory = factory;
        _reports = reports;
    }

    /// <summary>
    /// Only parties with a positive ledger ID are mapped; if two such parties share a ledger,
    /// ToDictionary throws ArgumentException.
    /// </summary>
    public Dictionary<int, PartyType> PartyTypesByLedger()
    {
        using var db = _factory.CreateDbContext();
        return db.Parties
            .AsNoTracking()
            .Where(p => p.LedgerId > 0)
            .Select(p => new { p.LedgerId, p.PartyType })
            .ToDictionary(p => p.LedgerId, p => p.PartyType);
    }

    public List<Party> PartiesByLedgerIds(IEnumerable<int> ledgerIds)
    {
        // Drops non-positive and repeated IDs and keeps at most the first 100, so the Contains
        // list sent to the database stays bounded.
        var ids = ledgerIds.Where(id => id > 0).Distinct().Take(100).ToArray();
        if (ids.Length == 0) return [];
        using var db = _factory.CreateDbContext();
        return db.Parties.AsNoTracking().Where(p => ids.Contains(p.LedgerId) && !p.IsSystem).ToList();
    }

    /// <summary>
    /// Each side returns up to take rows, so take = 20 merges as many as 40 rows and keeps the
    /// newest 20. Ties fall back to voucher number, compared ordinally, then to ID, and then
    /// receipts sort before payments because false orders first.
    /// </summary>
    public List<MoneyVoucherHistoryRow> RecentMoneyBoth(int ledgerId, int take = 20)
        => RecentMoney(ledgerId, false, take)
            .Concat(RecentMoney(ledgerId, true, take))
            .OrderByDescending(x => x.Date)
            .ThenByDescending(x => x.Number, StringComparer.Ordinal)
            .ThenByDescending(x => x.VoucherId)
            .ThenBy(x => x.Outgoing)
            .Take(take)
            .ToList();

    public List<MoneyVoucherHistoryRow> RecentMoney(int ledgerId, bool outgoing, int take = 20)
    {
        if (ledgerId <= 0) return [];
        // A value of 0 becomes 1, and 1000 becomes 501.
        take = Math.Clamp(take, 1, 501);
        using var db = _factory.CreateDbContext();
        if (outgoing)
        {
            // Ordering by ID after date makes Take pick the same rows each time when several
            // vouchers share a date.
            var payments = db.PaymentVouchers.AsNoTracking()
                .Where(v => v.AgainstLedgerId == ledgerId && v.Status == InvoiceStatus.Active)
                .OrderByDescending(v => v.VoucherDate).ThenByDescending(v => v.Id).Take(take)
                .Include(v => v.BankCashLedger).Include(v => v.PaymentParts).ThenInclude(p => p.Ledger)
                .ToList();
            // The entity type string must match the value stored on attachments for payment
            // vouchers, or no proofs are found.
            var proofs = ProofIds(db, "Payment", payments.Select(v => v.Id).ToList());
            var bills = BillNumbers(db, VoucherType.Payment, payments.Select(v => v.Id).ToList());
            // A voucher with no settlement gets a null bill text, and one with no attachment gets
            // proof ID 0 from GetValueOrDefault.
            return payments.Select(v => new MoneyVoucherHistoryRow(
                v.VoucherDate, v.VoucherNumber, v.Id, v.Amount,
                AccountAndMode(v.PaymentMode, v.BankCashLedger?.Name, v.PaymentParts), v.RefNumber, v.Narration,
                bills.GetValueOrDefault(v.Id), proofs.GetValueOrDefault(v.Id), true, v.CloudDocumentSyncId,
                Parts(v.PaymentMode, v.BankCashLedger?.Name, v.Amount, v.PaymentParts))).ToList();
        }

        var receipts = db.ReceiptVouchers.AsNoTracking()
            .Where(v => v.AgainstLedgerId == ledgerId && v.Status == InvoiceStatus.Active)
            .OrderByDescending(v => v.VoucherDate).ThenByDescending(v => v.Id).Take(take)
            .Include(v => v.BankCashLedger).Include(v => v.PaymentParts).ThenInclude(p => p.Ledger)
            .ToList();
        var receiptProofs = ProofIds(db, "Receipt", receipts.Select(v => v.Id).ToList());
        var receiptBills = BillNumbers(db, VoucherType.Receipt, receipts.Select(v => v.Id).ToList());
        return receipts.Select(v => new MoneyVoucherHistoryRow(
            v.VoucherDate, v.VoucherNumber, v.Id, v.Amount,
            AccountAndMode(v.PaymentMode, v.BankCashLedger?.Name, v.PaymentParts), v.RefNumber, v.Narration,
            receiptBills.GetValueOrDefault(v.Id), receiptProofs.GetValueOrDefault(v.Id), false, v.CloudDocumentSyncId,
            Parts(v.PaymentMode, v.BankCashLedger?.Name, v.Amount, v.PaymentParts))).ToList();
    }

    /// <summary>
    /// Payments are matched to purchase invoices and receipts to sales invoices. Each voucher maps
    /// to its invoice numbers joined by " + ", with repeats removed and blank or missing numbers
    /// dropped, so a voucher whose invoices all lack numbers maps to an empty string.
    /// </summary>
    private static Dictionary<int, string> BillNumbers(BillingDbContext db, VoucherType voucherType,
        List<int> voucherIds)
    {
        if (voucherIds.Count == 0) return [];
        var links = db.InvoiceSettlements.AsNoTracking()
            .Where(s => s.SettledByType == voucherType && voucherIds.Contains(s.SettledById))
            .Select(s => new { s.SettledById, s.InvoiceId }).ToList();
        if (links.Count == 0) return [];
        var invoiceIds = links.Select(s => s.InvoiceId).Distinct().ToArray();
        var numbers = voucherType == VoucherType.Payment
            ? db.PurchaseInvoices.AsNoTracking().Where(i => invoiceIds.Contains(i.Id)).Select(i => new { i.Id, i.InvoiceNumber }).ToDictionary(i => i.Id, i => i.InvoiceNumber)
            : db.SalesInvoices.AsNoTracking().Where(i => invoiceIds.Contains(i.Id)).Select(i => new { i.Id, i.InvoiceNumber }).ToDictionary(i => i.Id, i => i.InvoiceNumber);
        return links.GroupBy(s => s.SettledById).ToDictionary(g => g.Key, g => string.Join(" + ",
            g.Select(s => numbers.GetValueOrDefault(s.InvoiceId)).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct()));
    }

    /// <summary>
    /// Grouping runs in memory after ToList, and the lowest attachment ID per voucher counts as its
    /// first proof.
    /// </summary>
    private static Dictionary<int, int> ProofIds(BillingDbContext db, string entityType, List<int> voucherIds)
    {
        if (voucherIds.Count == 0) return [];
        return db.DocumentAttachments.AsNoTracking()
            .Where(x => x.EntityType == entityType && voucherIds.Contains(x.EntityId))
            .Select(x => new { x.Id, x.EntityId }).ToList().GroupBy(x => x.EntityId)
            .ToDictionary(g => g.Key, g => g.OrderBy(x => x.Id).First().Id);
    }

    /// <summary>
    /// Purchase invoices are used when outgoing is true and sales invoices otherwise. The header
    /// sets its two other amounts to zero and its status to Posted.
    /// </summary>
    public DayBookDetail BillDetail(OutstandingRow bill, bool outgoing)
    {
        ArgumentNullException.ThrowIfNull(bill);
        if (bill.InvoiceId <= 0) throw new ArgumentException("The bill has no document ID.", nameof(bill));
        var type = outgoing ? VoucherType.Purchase : VoucherType.SalesInvoice;
        var header = new DayBookEntry(type, bill.InvoiceId, bill.Number, bill.Date, bill.Party, bill.Total, 0, 0,
            DayBookStatus.Posted, null, null, []);
        return _reports.DayBookDetails(header);
    }

    /// <summary>
    /// A single part replaces the voucher's own mode and account. Several parts produce, for
    /// example, "Cash ₹1,500.00 + Bank/NEFT · Main ₹2,500.00", ordered by part ID.
    /// </summary>
    private static string AccountAndMode(PaymentMode mode, string? account, ICollection<AccountPaymentPart> parts)
    {
        if (parts.Count == 1)
        {
            var part = parts.Single();
            return MethodAndAccount(part.PaymentMode, part.Ledger?.Name);
        }
        if (parts.Count > 1)
            return string.Join(" + ", parts.OrderBy(p => p.Id)
                .Select(p => MethodAndAccount(p.PaymentMode, p.Ledger?.Name) + " " + Money(p.Amount)));
        return MethodAndAccount(mode, account);
    }

    /// <summary>
    /// Without parts, the header's mode, account and full amount form the one part.
    /// </summary>
    private static IReadOnlyList<MoneyVoucherPart> Parts(PaymentMode mode, string? account, decimal amount,
        ICollection<AccountPaymentPart> parts) => parts.Count == 0
            ? [new MoneyVoucherPart(mode, account, amount)]
            : parts.OrderBy(p => p.Id).Select(p => new MoneyVoucherPart(p.PaymentMode, p.Ledger?.Name, p.Amount)).ToList();

    /// <summary>
    /// A ledger named "cash" on a Cash voucher shows as just "Cash", because the match ignores
    /// case.
    /// </summary>
    private static string MethodAndAccount(PaymentMode mode, string? account)
    {
        var method = Mode(mode);
        return string.IsNullOrWhiteSpace(account) || string.Equals(account, method, StringComparison.OrdinalIgnoreCase)
            ? method : $"{method} · {account}";
    }

    /// <summary>
    /// Any mode not listed here, including a combined one, is shown as "Split".
    /// </summary>
    private static string Mode(PaymentMode mode) => mode switch
    {
        PaymentMode.Upi => "UPI",
        PaymentMode.Bank => "Bank/NEFT",
        PaymentMode.Cash => "Cash",
        PaymentMode.Cheque => "Cheque",
        PaymentMode.Card => "Card",
        _ => "Split"
    };

    /// <summary>
    /// The en-IN culture uses lakh grouping, so 150000 is shown as "₹1,50,000.00".
    /// </summary>
    private static string Money(decimal amount)
        => $"₹{amount.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("en-IN"))}";
}
