/*
 * The sets of the document, register and messaging tables that BillingDbContext.ModelConfiguration.cs maps and the
 * services query: returns to suppliers, expenses and their payments, orders and their receipts,
 * production, attachments, the ITC reversal register, GSTR-2B imports, WhatsApp consent and
 * outbox, and the audit log.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Data;

public partial class BillingDbContext
{
    public DbSet<DebitNote> DebitNotes => Set<DebitNote>();
    public DbSet<DebitNoteItem> DebitNoteItems => Set<DebitNoteItem>();
    public DbSet<ExpenseEntry> ExpenseEntries => Set<ExpenseEntry>();
    public DbSet<ExpensePayment> ExpensePayments => Set<ExpensePayment>();
    public DbSet<SalesOrder> SalesOrders => Set<SalesOrder>();
    public DbSet<SalesOrderItem> SalesOrderItems => Set<SalesOrderItem>();
    public DbSet<PurchaseOrder> PurchaseOrders => Set<PurchaseOrder>();
    public DbSet<PurchaseOrderItem> PurchaseOrderItems => Set<PurchaseOrderItem>();
    public DbSet<PurchaseOrderReceipt> PurchaseOrderReceipts => Set<PurchaseOrderReceipt>();
    public DbSet<ProductionVoucher> ProductionVouchers => Set<ProductionVoucher>();
    public DbSet<ProductionInput> ProductionInputs => Set<ProductionInput>();
    public DbSet<DocumentAttachment> DocumentAttachments => Set<DocumentAttachment>();
    public DbSet<ItcReversalEntry> ItcReversals => Set<ItcReversalEntry>();
    public DbSet<ItcReversalAllocation> ItcReversalAllocations => Set<ItcReversalAllocation>();
    public DbSet<Gstr2bImport> Gstr2bImports => Set<Gstr2bImport>();
    public DbSet<Gstr2bDocument> Gstr2bDocuments => Set<Gstr2bDocument>();
    public DbSet<WhatsAppConsent> WhatsAppConsents => Set<WhatsAppConsent>();
    public DbSet<WhatsAppOutboxMessage> WhatsAppOutboxMessages => Set<WhatsAppOutboxMessage>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
}
