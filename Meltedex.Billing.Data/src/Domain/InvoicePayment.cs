/*
 * How a bill was paid: the parts of a sales or purchase bill's payment (exactly one bill per
 * part), and the settlements that later receipts, payments and notes make against a bill.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Domain;

public class InvoicePaymentPart
{
    public int Id { get; set; }
    public int? SalesInvoiceId { get; set; }
    public SalesInvoice? SalesInvoice { get; set; }
    public int? PurchaseInvoiceId { get; set; }
    public PurchaseInvoice? PurchaseInvoice { get; set; }
    public PaymentMode PaymentMode { get; set; }
    public decimal Amount { get; set; }
    /// <summary>The bank, cash or UPI ledger the money went through.</summary>
    public int? LedgerId { get; set; }
    public string? ReferenceNumber { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>An amount of one bill settled by one later document; both sides are type plus id.</summary>
public class InvoiceSettlement
{
    public int Id { get; set; }
    public VoucherType InvoiceType { get; set; }
    public int InvoiceId { get; set; }
    public VoucherType SettledByType { get; set; }
    public int SettledById { get; set; }
    public decimal Amount { get; set; }
    public DateTime CreatedAt { get; set; }
}
