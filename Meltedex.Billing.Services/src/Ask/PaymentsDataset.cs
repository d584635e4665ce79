/*
 * Lists outgoing supplier money for the half-open range [from, end) as MoneyRow queries from four
 * sources: non-draft payment vouchers with no parts, the parts of split non-draft vouchers,
 * payment parts of posted non-opening purchase bills, and posted non-opening bills with no parts.
 * Each header query and its parts query exclude each other through the Any check, so a voucher or
 * bill is never reported twice. Cancelled vouchers still yield rows, flagged Cancelled. Documents
 * then maps keys to display numbers, with vouchers under "v:" and bills under "b:".
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Data;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services.Ask;

/// <summary>Money moved OUT — voucher payments (their parts, WHO on the voucher) and bill payments (dated by the
/// bill), REFs resolved via AskLabels.</summary>
public sealed class PaymentsDataset : MoneyFlowDataset
{
  public PaymentsDataset() : base("supplier", AskEntityKind.Supplier) { }

  public override string Name => "payments";

  /// <summary>
  /// Rows here carry the whole voucher Amount, and AccountId is the voucher's bank/cash ledger.
  /// </summary>
  protected override IQueryable<MoneyRow> VoucherHeaders(BillingDbContext db, DateTime from, DateTime end)
    => db.PaymentVouchers
      .Where(v => v.VoucherDate >= from && v.VoucherDate < end && (int)v.Status != (int)InvoiceStatus.Draft
                  && !db.AccountPaymentParts.Any(p => p.PaymentVoucherId == v.Id)) // multi-detail vouchers come from their parts, never double counted
      .Select(v => new MoneyRow
      {
        IsVoucher = true,
        DocumentId = v.Id,
        Date = v.VoucherDate,
        PartyId = v.PartyId,
        Mode = v.PaymentMode,
        AccountId = v.BankCashLedgerId,
        Amount = v.Amount,
        Cancelled = (int)v.Status == (int)InvoiceStatus.Cancelled,
      });

  /// <summary>
  /// Each part becomes its own row with the parent voucher's date, party and cancelled flag but its
  /// own mode, ledger and amount. A voucher split 300 cash and 700 bank yields two rows.
  /// </summary>
  protected override IQueryable<MoneyRow> VoucherParts(BillingDbContext db, DateTime from, DateTime end)
    => db.AccountPaymentParts
      .Where(p => p.PaymentVoucherId != null && p.PaymentVoucher!.VoucherDate >= from && p.PaymentVoucher!.VoucherDate < end
                  && (int)p.PaymentVoucher!.Status != (int)InvoiceStatus.Draft)
      .Select(p => new MoneyRow
      {
        IsVoucher = true,
        DocumentId = p.PaymentVoucherId!.Value,
        Date = p.PaymentVoucher!.VoucherDate,
        PartyId = p.PaymentVoucher!.PartyId,
        Mode = p.PaymentMode,
        AccountId = p.LedgerId,
        Amount = p.Amount,
        Cancelled = (int)p.PaymentVoucher!.Status == (int)InvoiceStatus.Cancelled,
      });

  /// <summary>
  /// IsVoucher stays false, and a null LedgerId becomes 0.
  /// </summary>
  protected override IQueryable<MoneyRow> BillParts(BillingDbContext db, DateTime from, DateTime end)
    => db.InvoicePaymentParts
      .Where(p => p.PurchaseInvoiceId != null && p.PurchaseInvoice!.InvoiceDate >= from && p.PurchaseInvoice!.InvoiceDate < end
                  && (int)p.PurchaseInvoice!.Status == (int)InvoiceStatus.Active && !p.PurchaseInvoice!.IsOpeningDocument)
      .Select(p => new MoneyRow
      {
        DocumentId = p.PurchaseInvoiceId!.Value,
        Date = p.PurchaseInvoice!.InvoiceDate,
        PartyId = p.PurchaseInvoice!.PartyId,
        Mode = p.PaymentMode,
        AccountId = p.LedgerId ?? 0,
        Amount = p.Amount,
      });

  /// <summary>
  /// A bill with no parts reports its PaidNowAmount as a single row. AccountId keeps its default.
  /// </summary>
  protected override IQueryable<MoneyRow> BillsWithoutParts(BillingDbContext db, DateTime from, DateTime end)
    => db.PurchaseInvoices
      .Where(i => i.InvoiceDate >= from && i.InvoiceDate < end && (int)i.Status == (int)InvoiceStatus.Active
                  && !i.IsOpeningDocument && !i.PaymentParts.Any())
      .Select(i => new MoneyRow
      {
        DocumentId = i.Id,
        Date = i.InvoiceDate,
        PartyId = i.PartyId,
        Mode = i.PaymentMode,
        Amount = i.PaidNowAmount,
      });

  /// <summary>
  /// Runs one query per prefix and turns each result into (Id, number) pairs before merging them
  /// into one map. Bill lookups also pass OnBill.
  /// </summary>
  protected override IReadOnlyDictionary<string, (string Name, IReadOnlyList<string> Units)> Documents(
    BillingDbContext db, IReadOnlyCollection<string> keys)
    => AskLabels.Merge(
      AskLabels.Vouchers(keys, ids => db.PaymentVouchers.AsNoTracking().Where(v => ids.Contains(v.Id)).Select(v => new { v.Id, v.VoucherNumber }).ToList().Select(v => (v.Id, v.VoucherNumber)), "v:"),
      AskLabels.Vouchers(keys, ids => db.PurchaseInvoices.AsNoTracking().Where(v => ids.Contains(v.Id)).Select(v => new { v.Id, v.InvoiceNumber }).ToList().Select(v => (v.Id, v.InvoiceNumber)), "b:", OnBill));
}
