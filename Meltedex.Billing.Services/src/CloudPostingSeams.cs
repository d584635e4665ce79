/*
 * The posting seams between the local services and the cloud outbox. Each service asks IsActive
 * first; when the firm is live in the cloud it reserves the document number from this device's
 * lease (NextNumber), saves the document, and queues the matching cloud command inside the same
 * transaction (Enqueue...). The Standalone* implementations are the defaults for a desktop with no
 * cloud link; the Cloud* implementations replace them on a linked desktop.
 */
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>Sales bills, sales returns and their cancellations and corrections.</summary>
public interface ICloudSalesPosting
{
    bool IsActive(BillingDbContext db);

    Result<CloudSalesNumberReservation> NextNumber(BillingDbContext db, FinancialYear year);

    Result Enqueue(BillingDbContext db, SalesInvoice invoice, Company company, FinancialYear year,
        CloudSalesNumberReservation reservation);

    Result EnqueueCancellation(BillingDbContext db, SalesInvoice invoice, DateOnly cancelledOn, string? reason);

    Result EnqueueReplacement(BillingDbContext db, SalesInvoice original, SalesInvoice replacement,
        Company company, FinancialYear year, CloudSalesNumberReservation reservation);

    /// <summary>A correction that also moves receipts from the original bill to the replacement.</summary>
    Result EnqueueReplacementV2(BillingDbContext db, SalesInvoice original, SalesInvoice replacement,
        Company company, FinancialYear year, CloudSalesNumberReservation reservation,
        IReadOnlyList<ReceiptMoveV1> receiptMoves);

    Result<CloudReturnNumberReservation> NextCreditNoteNumber(BillingDbContext db, FinancialYear year);

    Result EnqueueReturn(BillingDbContext db, CreditNote note, RefundMode refundMode, FinancialYear year,
        CloudReturnNumberReservation reservation);

    Result EnqueueReturnCancellation(BillingDbContext db, CreditNote note, DateOnly cancelledOn, string? reason);
}

/// <summary>Purchase bills, purchase returns and their cancellations and corrections.</summary>
public interface ICloudPurchasePosting
{
    bool IsActive(BillingDbContext db);

    Result<CloudPurchaseNumberReservation> NextNumber(BillingDbContext db, FinancialYear year);

    Result Enqueue(BillingDbContext db, PurchaseInvoice invoice, FinancialYear year,
        CloudPurchaseNumberReservation reservation);

    Result EnqueueCancellation(BillingDbContext db, PurchaseInvoice invoice, DateOnly cancelledOn, string? reason);

    Result EnqueueReplacement(BillingDbContext db, PurchaseInvoice original, PurchaseInvoice replacement,
        FinancialYear year, CloudPurchaseNumberReservation reservation);

    Result<CloudPurchaseReturnNumberReservation> NextDebitNoteNumber(BillingDbContext db, FinancialYear year);

    Result EnqueueReturn(BillingDbContext db, DebitNote note, RefundMode refundMode, FinancialYear year,
        CloudPurchaseReturnNumberReservation reservation);

    Result EnqueueReturnCancellation(BillingDbContext db, DebitNote note, DateOnly cancelledOn, string? reason);
}

/// <summary>Receipt, payment and journal vouchers and their cancellations.</summary>
public interface ICloudSettlementPosting
{
    bool IsActive(BillingDbContext db);

    Result<CloudSettlementNumberReservation> NextNumber(BillingDbContext db, FinancialYear year, VoucherType type);

    Result EnqueueReceipt(BillingDbContext db, ReceiptVoucher voucher, FinancialYear year,
        CloudSettlementNumberReservation reservation);

    Result EnqueuePayment(BillingDbContext db, PaymentVoucher voucher, FinancialYear year,
        CloudSettlementNumberReservation reservation);

    Result EnqueueJournal(BillingDbContext db, JournalVoucher voucher, FinancialYear year,
        CloudSettlementNumberReservation reservation);

    Result EnqueueCancellation(BillingDbContext db, Guid voucherSyncId, string voucherNumber, VoucherType type,
        DateOnly cancelledOn, string? reason);
}

/// <summary>Stock adjustments.</summary>
public interface ICloudStockPosting
{
    bool IsActive(BillingDbContext db);

    Result EnqueueAdjustment(BillingDbContext db, StockTransaction movement, Guid itemSyncId, Guid? batchSyncId,
        string reason, StockAdjustmentReason reversalReason, bool treatedAsScheduleISupply);
}

/// <summary>Physical stock counts.</summary>
public interface ICloudStockCountPosting
{
    bool IsActive(BillingDbContext db);

    Result EnqueueStockCount(BillingDbContext db, Guid countSyncId, DateOnly countDate, string reason,
        IReadOnlyList<(StockTransaction Movement, Item Item, ItemBatch? Batch, decimal Delta, decimal Rate)> lines);
}

/// <summary>Direct expenses, their later payments and the cancellation of either.</summary>
public interface ICloudExpensePosting
{
    bool IsActive(BillingDbContext db);

    Result EnqueueExpenseCreate(BillingDbContext db, ExpenseEntry entry, IReadOnlyList<AccountPaymentPart> paymentParts);

    Result EnqueueExpensePayment(BillingDbContext db, ExpensePayment payment, IReadOnlyList<AccountPaymentPart> paymentParts);

    Result EnqueueExpenseCancel(BillingDbContext db, ExpenseEntry entry, string? reason, DateTime cancelledOn);

    Result EnqueueExpensePaymentCancel(BillingDbContext db, ExpensePayment payment, string? reason, DateTime cancelledOn);
}

/// <summary>Opening stock, opening ledger balances and opening bills.</summary>
public interface ICloudOpeningPosting
{
    bool IsActive(BillingDbContext db);

    Result EnqueueOpeningStock(BillingDbContext db, Item item, DateTime asOfDate,
        IReadOnlyList<(StockTransaction Transaction, ItemBatch? Batch)> lines);

    /// <summary>The ledger already holds the new balance; the previous one lets the cloud spot a clash.</summary>
    Result EnqueueOpeningBalance(BillingDbContext db, Ledger ledger, decimal previousAmount, BalanceType previousType);

    Result EnqueueOpeningDocument(BillingDbContext db, Guid documentSyncId, Party party, FinancialYear year,
        int documentType, string? number, DateOnly documentDate, DateOnly dueDate, DateOnly migrationStartDate,
        decimal outstandingAmount);
}

/// <summary>Sales orders, quotations and delivery challans, sent whole as snapshots.</summary>
public interface ICloudSalesOrderSync
{
    bool IsActive(BillingDbContext db);

    Result<CloudOrderNumberReservation> NextNumber(BillingDbContext db, FinancialYear year, VoucherType documentType);

    Result EnqueueSnapshot(BillingDbContext db, SalesOrder order, FinancialYear year, long expectedRevision,
        CloudOrderNumberReservation? reservation = null);
}
