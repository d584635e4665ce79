using Microsoft.EntityFrameworkCore.Metadata;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Every table the cutover carries (<see cref="Included"/>), the tables the snapshot deliberately does NOT carry
/// (<see cref="Excluded"/>), and the order of each table's columns.
/// </summary>
/// <remarks>
/// <see cref="Excluded"/> is not discarded data. Logins, installation, messaging, sync-state and staging records belong
/// to one installation or to the server, so they are not carried with a cutover.
/// </remarks>
public static class CloudFirmSnapshotTables
{
    /// <summary>A table's columns, ordered by name (ordinal).</summary>
    internal static IReadOnlyList<IProperty> Columns(IEntityType entity) =>
        entity.GetProperties().OrderBy(x => x.Name, StringComparer.Ordinal).ToList();

    /// <summary>Carried as rows, in this order.</summary>
    /// <remarks>
    /// Parents come before children, so a row's foreign keys already exist when it is restored.
    /// </remarks>
    public static readonly IReadOnlyList<Type> Included =
    [
        // The firm's own profile, its periods and the behaviour chosen after them. Read by almost everything else.
        typeof(Company),
        typeof(CompanyGstSchemePeriod),
        typeof(FinancialYear),

        // Books and catalogue.
        typeof(NumberSeries),
        typeof(UnitOfMeasure),
        typeof(ItemCategory),
        typeof(TaxSlab),
        typeof(Item),
        typeof(WholesalePriceTier),
        typeof(ItemBatch),
        typeof(StockTransaction),

        // Accounts. The ledgers go in before their transactions.
        typeof(LedgerGroup),
        typeof(Ledger),
        typeof(LedgerTransaction),

        // Parties, then the documents that reference them, settlements after both sides exist.
        typeof(Party),
        typeof(SalesInvoice),
        typeof(SalesInvoiceItem),
        typeof(PurchaseInvoice),
        typeof(PurchaseInvoiceItem),
        typeof(InvoicePaymentPart),
        typeof(AccountPaymentPart),
        typeof(InvoiceSettlement),
        typeof(ReceiptVoucher),
        typeof(PaymentVoucher),
        typeof(JournalVoucher),
        typeof(JournalVoucherLine),
        typeof(CreditNote),
        typeof(CreditNoteItem),
        typeof(DebitNote),
        typeof(DebitNoteItem),

        // Manufacturing, orders, expenses, input-credit compliance and audit history.
        typeof(ProductionVoucher),
        typeof(ProductionInput),
        typeof(SalesOrder),
        typeof(SalesOrderItem),
        typeof(PurchaseOrder),
        typeof(PurchaseOrderItem),
        typeof(PurchaseOrderReceipt),
        typeof(ExpenseEntry),
        typeof(ExpensePayment),
        typeof(ItcReversalEntry),
        typeof(ItcReversalAllocation),
        typeof(Gstr2bImport),
        typeof(Gstr2bDocument),
        typeof(DocumentAttachment),
        typeof(AuditLog),

        // Last, deliberately. It references Company and FinancialYear, which precede it.
        typeof(CloudCutover),
    ];

    /// <summary>
    /// State deliberately NOT carried by the snapshot, with the reason a successor must see.
    /// </summary>
    public static readonly IReadOnlyDictionary<Type, string> Excluded = new Dictionary<Type, string>
    {
        [typeof(User)] = "Logins are this PC's own; a cloud ERP user has no desktop password.",
        [typeof(Role)] = "Seeded per PC with its logins.",
        [typeof(RolePermission)] = "Seeded per PC with its logins.",
        [typeof(CloudDeviceRegistration)] = "Every other installation's lease; this PC installs its own.",
        [typeof(OfflineDocumentSeries)] = "Every other installation's number series; this PC installs its own.",
        [typeof(CloudFirmLink)] = "Written on this PC when the link commits.",
        [typeof(CloudSyncOutboxMessage)] = "One installation's unsent work.",
        [typeof(CloudSyncInboxReceipt)] = "The server's receipts for applied uploads.",
        [typeof(CloudChangeSequence)] = "The server's feed counter.",
        [typeof(CloudChangeEvent)] = "The server's feed; this PC pulls what follows the snapshot.",
        [typeof(CloudPullCursor)] = "Written fresh for this PC at the snapshot's position.",
        [typeof(CloudInboundAppliedEvent)] = "One installation's pull history.",
        [typeof(CloudInboundFailure)] = "One installation's pull history.",
        [typeof(CloudInboundDeferredEvent)] = "One installation's pull history.",
        [typeof(CloudCutoverPage)] = "Staging used while a cutover arrived.",
        [typeof(CloudCutoverStockRow)] = "Staging used while a cutover arrived.",
        [typeof(CloudCutoverBatchRow)] = "Staging used while a cutover arrived.",
        [typeof(CloudCutoverLedgerRow)] = "Staging used while a cutover arrived.",
        [typeof(CloudCutoverPartyRow)] = "Staging used while a cutover arrived.",
        [typeof(CloudCutoverDocumentRow)] = "Staging used while a cutover arrived.",
        [typeof(CloudCutoverDocumentLineRow)] = "Staging used while a cutover arrived.",
        [typeof(CloudCutoverSeriesRow)] = "Staging used while a cutover arrived.",
        [typeof(CloudCutoverFailure)] = "Diagnostics of a refused cutover.",
        [typeof(WhatsAppConsent)] = "Messaging is set up per PC.",
        [typeof(WhatsAppOutboxMessage)] = "One installation's unsent messages.",
        [typeof(MobileDocumentNumberException)] =
            "The cloud's record of phone number exceptions; no desktop reads it yet (RC1.1).",
        [typeof(PurchaseExtractionJob)] =
            "Cloud readings of supplier bills awaiting review - working state, not books; a saved bill travels as a purchase.",
        [typeof(ItemSerial)] = "Serial numbers are PC-only until they sync; a firm keeping any cannot go live in the cloud yet.",
        [typeof(ItemSerialMovement)] = "Serial numbers are PC-only until they sync; a firm keeping any cannot go live in the cloud yet.",
        [typeof(ImportMigrationPlan)] = "The cloud checklist is read through its own API, not copied into a PC's books. Older PCs must still accept snapshots.",
    };
}
