/*
 * The kinds and states that every part names for a document: the voucher type a posting, stock
 * movement or number series belongs to, a bill's and an order's state, how it was paid, which
 * side a party stands on, which side an opening balance sits on, and why goods left on a challan.
 * They live here, beside the shared helpers, because those helpers and the wire layer label and
 * check them too. The numbers are stored in the books, so a member keeps its number once there.
 */
namespace Meltedex.Billing.Core;

/// <summary>
/// The kind of voucher a ledger posting, stock movement, settlement or number series belongs to.
/// Opening stock is 0, a sales bill 1 and a purchase bill 2; the stored rows and the repair
/// migrations rely on those three.
/// </summary>
public enum VoucherType
{
    OpeningStock = 0,
    SalesInvoice = 1,
    Purchase = 2,
    Receipt = 3,
    Payment = 4,
    Journal = 5,
    CreditNote = 6,
    DebitNote = 7,
    Expense = 8,
    ExpensePayment = 9,
    StockAdjustment = 10,
    Production = 11,
    ItcReversal = 12,
    Order = 13,
    Quotation = 14,
    DeliveryChallan = 15,
    PurchaseOrder = 16,
    /// <summary>The mirror stock row written when a document is cancelled.</summary>
    Cancelled = 17,
    Contra = 18,
    PettyCash = 19,
    LabourPayment = 20,
    AccruedExpense = 21,
    PrepaidExpense = 22,
    ProvisionExpense = 23,
    InterUnitTransfer = 24,
    DepreciationVoucher = 25,
    WriteOffVoucher = 26,
    AssetDisposalVoucher = 27,
    /// <summary>Sales document series a cloud lease may carry beside the sales bill's own.</summary>
    TaxInvoice = 28,
    BillOfSupply = 29,
    RetailReceipt = 30,
    ProformaInvoice = 31
}

/// <summary>
/// The state of a bill, note, voucher or expense. A live document is Active (1); a draft is one
/// not yet posted, such as a bill read from a supplier's file and awaiting review.
/// </summary>
public enum InvoiceStatus
{
    Draft = 0,
    Active = 1,
    Cancelled = 2
}

/// <summary>The state of a sales or purchase order.</summary>
public enum OrderStatus
{
    Pending = 0,
    Converted = 1,
    Cancelled = 2,
    PartiallyReceived = 3
}

/// <summary>
/// How money moved. Other stands for a bill settled in several parts at once, each part then
/// carrying its own mode.
/// </summary>
public enum PaymentMode
{
    Cash = 0,
    Upi = 1,
    Card = 2,
    Cheque = 3,
    Bank = 4,
    Credit = 5,
    Other = 6
}

/// <summary>Which side of the business a party stands on.</summary>
public enum PartyType
{
    Customer = 0,
    Supplier = 1,
    Both = 2
}

/// <summary>Which side an opening balance sits on.</summary>
public enum BalanceType
{
    Debit = 0,
    Credit = 1
}

/// <summary>Why goods left on a delivery challan.</summary>
public enum DeliveryChallanReason
{
    JobWork = 0,
    OnApproval = 1,
    Other = 2
}
