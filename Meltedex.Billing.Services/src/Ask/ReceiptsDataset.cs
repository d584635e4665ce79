/*
 * Builds the party-wise customer receipts dataset by overriding four MoneyFlowDataset queries that
 * each project rows into MoneyRow over the half-open range from (inclusive) to end (exclusive),
 * plus a document-number lookup. Voucher money comes from the header only when the voucher has no
 * parts, otherwise from its parts, so each voucher is counted once. Bill money likewise comes from
 * parts, or from the paid-now amount when a bill has none.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Data;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services.Ask;

/// <summary>Receipts report, party-wise. Money in comes from receipt vouchers (header-only vouchers, or one row per
/// voucher part), from bill payment parts, and from the header amount of active sales bills that have no parts.
/// Draft vouchers are excluded; cancelled vouchers stay but are flagged <c>Cancelled</c>.</summary>
public sealed class ReceiptsDataset : MoneyFlowDataset
{
    public ReceiptsDataset() : base("party", AskEntityKind.Customer) { }

    public override string Name => "receipts";

    /// <summary>
    /// A voucher dated exactly at end falls outside the range and belongs to the next one. Amount
    /// is the header total, and the payment mode and account come from the header.
    /// </summary>
    protected override IQueryable<MoneyRow> VoucherHeaders(BillingDbContext db, DateTime from, DateTime end) =>
        // Vouchers without any payment part count as a whole; vouchers with parts are counted per part in VoucherParts.
        db.ReceiptVouchers
            .Where(v => v.VoucherDate >= from && v.VoucherDate < end
                        && v.Status != InvoiceStatus.Draft
                        && !db.AccountPaymentParts.Any(p => p.ReceiptVoucherId == v.Id))
            .Select(v => new MoneyRow
            {
                IsVoucher = true, DocumentId = v.Id, Date = v.VoucherDate, PartyId = v.PartyId,
                Mode = v.PaymentMode, AccountId = v.BankCashLedgerId, Amount = v.Amount,
                Cancelled = v.Status == InvoiceStatus.Cancelled
            });

    /// <summary>
    /// One row per part, with mode and ledger taken from the part rather than the header, so a
    /// voucher split 300 cash and 200 bank gives two rows totalling 500. The null check drops parts
    /// that belong to no receipt voucher.
    /// </summary>
    protected override IQueryable<MoneyRow> VoucherParts(BillingDbContext db, DateTime from, DateTime end) =>
        // Parts keyed on the voucher date; cancelled vouchers stay, flagged (see VoucherHeaders).
        db.AccountPaymentParts
            .Where(p => p.ReceiptVoucherId != null
                        && p.ReceiptVoucher!.VoucherDate >= from && p.ReceiptVoucher!.VoucherDate < end
                        && p.ReceiptVoucher!.Status != InvoiceStatus.Draft)
            .Select(p => new MoneyRow
            {
                IsVoucher = true, DocumentId = p.ReceiptVoucherId!.Value, Date = p.ReceiptVoucher!.VoucherDate,
                PartyId = p.ReceiptVoucher!.PartyId, Mode = p.PaymentMode, AccountId = p.LedgerId, Amount = p.Amount,
                Cancelled = p.ReceiptVoucher!.Status == InvoiceStatus.Cancelled
            });

    /// <summary>
    /// IsVoucher stays false, which marks these rows as bill money. A part with no ledger gets
    /// account 0. Cancelled, non-active and opening bills are skipped.
    /// </summary>
    protected override IQueryable<MoneyRow> BillParts(BillingDbContext db, DateTime from, DateTime end) =>
        // Bill-leg parts are keyed on the bill's date.
        db.InvoicePaymentParts
            .Where(p => p.SalesInvoiceId != null
                        && p.SalesInvoice!.InvoiceDate >= from && p.SalesInvoice!.InvoiceDate < end
                        && p.SalesInvoice!.Status == InvoiceStatus.Active
                        && !p.SalesInvoice!.IsOpeningDocument)
            .Select(p => new MoneyRow { DocumentId = p.SalesInvoiceId!.Value, Date = p.SalesInvoice!.InvoiceDate,
                PartyId = p.SalesInvoice!.PartyId, Mode = p.PaymentMode, AccountId = p.LedgerId ?? 0, Amount = p.Amount });

    /// <summary>
    /// Amount is PaidNowAmount rather than the bill total, so a fully credit bill yields a
    /// zero-amount row. AccountId is never set here.
    /// </summary>
    protected override IQueryable<MoneyRow> BillsWithoutParts(BillingDbContext db, DateTime from, DateTime end) =>
        // Bills with any payment part are covered by BillParts; emitting them here would double-count.
        db.SalesInvoices
            .Where(i => i.InvoiceDate >= from && i.InvoiceDate < end
                        && i.Status == InvoiceStatus.Active
                        && !i.IsOpeningDocument
                        && !i.PaymentParts.Any())
            .Select(i => new MoneyRow { DocumentId = i.Id, Date = i.InvoiceDate, PartyId = i.PartyId,
                Mode = i.PaymentMode, Amount = i.PaidNowAmount });

    /// <summary>
    /// Voucher numbers are looked up under the "v:" prefix and invoice numbers under "b:", with
    /// OnBill passed only for invoices, and the two maps are merged. Each lookup loads the matching
    /// ids and numbers with ToList before building tuples in memory.
    /// </summary>
    protected override IReadOnlyDictionary<string, (string Name, IReadOnlyList<string> Units)> Documents(
        BillingDbContext db, IReadOnlyCollection<string> keys) =>
        AskLabels.Merge(
            AskLabels.Vouchers(keys, ids => db.ReceiptVouchers.AsNoTracking().Where(v => ids.Contains(v.Id))
                .Select(v => new { v.Id, v.VoucherNumber }).ToList().Select(v => (v.Id, (string?)v.VoucherNumber)), "v:", null),
            AskLabels.Vouchers(keys, ids => db.SalesInvoices.AsNoTracking().Where(v => ids.Contains(v.Id))
                .Select(v => new { v.Id, v.InvoiceNumber }).ToList().Select(v => (v.Id, (string?)v.InvoiceNumber)), "b:",
                MoneyFlowDataset.OnBill));
}
