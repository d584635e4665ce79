/*
 * Guards and prepares every save made through this context before Entity Framework writes to
 * SQLite. Each save first checks the licence gate and the cutover gate, and either one throws
 * before any tracked value is touched. It then stamps sync identities, lets the optional
 * master-delta hook see the pending changes, and refreshes row-version tokens. After a successful
 * save it reports the affected count and sends the outbox wake. The wake goes out at once, or is
 * deferred through _syncRowsAwaitCommit until OutboxCommitInterceptor reports that the enclosing
 * transaction has ended.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
namespace Meltedex.Billing.Data;

public partial class BillingDbContext : DbContext
{
    /// <summary>
    /// Null only with the tooling constructor; EnsureLicenceAllowsWrites then falls back to
    /// LicenseRuntime.CanWrite.
    /// </summary>
    private readonly IBillingWriteAuthorization? _writeAuthorization;
    /// <summary>
    /// Optional even under DI; when null no pre-save callback runs and QueuesSyncRows always
    /// reports false, so no outbox wake is ever sent.
    /// </summary>
    private readonly IMasterDeltaWriteHook? _masterDeltaHook;
    /// <summary>
    /// When null, EnsureCutoverWindowAllowsWrites reads CutoverWindow.Current instead.
    /// </summary>
    private readonly ICutoverWriteGate? _cutoverGate;
    // Set when outbox rows were saved inside an open transaction on this context;
    // the wake waits until that transaction ends.
    private bool _syncRowsAwaitCommit;

    //this overload for EF tooling
    public BillingDbContext(DbContextOptions<BillingDbContext> options) : base(options)
    {
    }


    /// <summary>
    /// Leaves the cutover gate and master-delta hook null, so the global cutover window and no
    /// outbox wakes apply.
    /// </summary>
    public BillingDbContext(DbContextOptions<BillingDbContext> options, IBillingWriteAuthorization writeAuthorization) : base(options)
    {
        _writeAuthorization = writeAuthorization;
    }

    public BillingDbContext(DbContextOptions<BillingDbContext> options, IBillingWriteAuthorization writeAuthorization, ICutoverWriteGate cutoverGate) : base(options)
    {
        _writeAuthorization = writeAuthorization;
        _cutoverGate = cutoverGate;
    }

    // DI picks this one.
    [ActivatorUtilitiesConstructor]
    public BillingDbContext(DbContextOptions<BillingDbContext> options, IBillingWriteAuthorization writeAuthorization, ICutoverWriteGate cutoverGate, IMasterDeltaWriteHook? masterDeltaHook) : base(options)
    {
        _writeAuthorization = writeAuthorization;
        _cutoverGate = cutoverGate;
        _masterDeltaHook = masterDeltaHook;
    }
    
    /// <summary>
    /// The order matters: both gates run before stamping, so a refused save leaves tracked values
    /// untouched, and the hook sees identities already stamped.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        EnsureLicenceAllowsWrites();
        EnsureCutoverWindowAllowsWrites();
        StampSyncIdentities();
        _masterDeltaHook?.BeforeSave(this);
        RefreshConcurrencyTokens();
        // Capture before the save: the Added states are gone once it has run.
        bool syncRowsQueued = QueuesSyncRows();
        var result = base.SaveChanges(acceptAllChangesOnSuccess);
        // Receives the affected row count after every successful save, even one inside a
        // transaction that has not yet committed.
        CommittedDataActivity.MarkCommitted(result);
        if (syncRowsQueued) SyncRowsSaved();      
        return result;
    }

    /// <summary>
    /// Mirrors SaveChanges, except that SyncId restoration reads the store asynchronously.
    /// </summary>
    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        EnsureLicenceAllowsWrites();
        EnsureCutoverWindowAllowsWrites();
        await StampSyncIdentitiesAsync(cancellationToken);
        _masterDeltaHook?.BeforeSave(this);
        RefreshConcurrencyTokens();
        // Same capture-before-save reason as the synchronous path.
        bool queued = QueuesSyncRows();
        var result = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        CommittedDataActivity.MarkCommitted(result);
        if (queued) SyncRowsSaved();
        return result;
    }

    // Whether the save about to run queues CloudSyncOutboxMessage rows.
    private bool QueuesSyncRows()
    {
        // With no hook there is nothing to wake, so the tracker scan is skipped.
        if (_masterDeltaHook is null) return false;
        return ChangeTracker.Entries<CloudSyncOutboxMessage>()
            .Any(e => e.State == EntityState.Added);
    }

    // Wakes go out only once the rows exist: now, when no transaction is open
    // (the save committed itself), else when this save's enclosing transaction
    // ends — TransactionEnded below.
    private void SyncRowsSaved()
    {
        // With an open transaction the rows are not yet visible to other connections, so the wake
        // waits for TransactionEnded.
        if (Database.CurrentTransaction is null)
            _masterDeltaHook?.OutboxCommitted();
        else
            _syncRowsAwaitCommit = true;
    }

    // Called from OutboxCommitInterceptor when a transaction on this context ends.
    internal void TransactionEnded(bool committed)
    {
        // Several saves inside one transaction set the same flag, so they produce a single wake
        // when it ends.
        if (!_syncRowsAwaitCommit) return;
        // Cleared before the hook is called, so a rollback, or a hook that throws, cannot carry a
        // stale wake into the next transaction.
        _syncRowsAwaitCommit = false;
        if (committed) _masterDeltaHook?.OutboxCommitted();
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // The interceptor is what calls TransactionEnded, so deferred wakes depend on this
        // registration.
        optionsBuilder.AddInterceptors(OutboxCommitInterceptor.Instance);
    }
    
    // Added rows get a SyncId when they lack one. A modified row keeps the identity
    // it already carries; the database only says what it was under when this
    // context last read it.
    private void StampSyncIdentities()
    {
        // ToList takes a snapshot, so the loop is not enumerating the tracker while
        // NewCategoryIdentity queries the database and scans tracked categories.
        foreach (var entry in ChangeTracker.Entries<ISyncIdentified>().ToList())
        {
            var syncIdProperty = entry.Property("SyncId");

            if (entry.State == EntityState.Added)
            {
                // Guid.Empty means no identity yet; a SyncId the caller already set on a new row
                // is kept as it is.
                if ((Guid)syncIdProperty.CurrentValue! == Guid.Empty)
                    syncIdProperty.CurrentValue = entry.Entity is ItemCategory category
                        ? NewCategoryIdentity(category)
                        : Guid.NewGuid();

                continue;
            }

            if (entry.State != EntityState.Modified) continue;

            var current = (Guid)syncIdProperty.CurrentValue!;
            // An untouched, non-empty identity needs no work. The rows that go on are those whose
            // SyncId was changed, or that still have none.
            if (!syncIdProperty.IsModified && current != Guid.Empty) continue;

            // A changed identity on a stored row goes back to the one it was read with.
            if (syncIdProperty.OriginalValue is Guid original && original != Guid.Empty
                && original != current)
            {
                syncIdProperty.CurrentValue = original;
                syncIdProperty.IsModified = false;
                continue;
            }

            // Reached when the original is empty or equals current; the store decides, at the cost
            // of one query for each such row.
            RestoreSyncIdentityFromStore(syncIdProperty, current, entry.GetDatabaseValues());
        }
    }

    /// <summary>
    /// Gives a new category a SyncId derived from the linked cloud firm and its name, or a random
    /// one when that is not possible.
    /// </summary>
    private Guid NewCategoryIdentity(ItemCategory category)
    {
        // A blank name has no stable meaning to derive from, so it gets a random identity.
        if (String.IsNullOrWhiteSpace(category.Name)) return Guid.NewGuid();

        // Takes whichever firm link the query returns first; with no link, or an empty firm id,
        // the identity is random.
        var cloudFirmId = CloudFirmLinks.AsNoTracking().Select(x => (Guid?)x.CloudFirmId).FirstOrDefault();
        if (cloudFirmId is null || cloudFirmId.Value == Guid.Empty) return Guid.NewGuid();

        // Derived identity (same owning firm + same name => same SyncId on every machine).
        // Fall back to a fresh Guid only when that derived identity already belongs to a
        // *different* category on this machine, or is pending in another tracked category
        // in this same save — never clobber an unrelated row's identity.
        var derived = ItemCategoryIdentity.For(cloudFirmId.Value, category.Name);
        // Example: two new categories named Tea in one save. The first gets the derived value,
        // because the second is still empty. The second then finds the first holding it in the
        // tracker and gets a random Guid.
        bool occupied =
            ItemCategories.AsNoTracking().Any(x => x.SyncId == derived) ||
            ChangeTracker.Entries<ItemCategory>()
                .Any(x => !ReferenceEquals(x.Entity, category) && x.Entity.SyncId == derived);
        return occupied ? Guid.NewGuid() : derived;
    }

    /// <summary>
    /// Async twin of StampSyncIdentities; NewCategoryIdentity still runs its queries synchronously.
    /// </summary>
    private async Task StampSyncIdentitiesAsync(CancellationToken cancellationToken)
    {
        foreach (var entry in ChangeTracker.Entries<ISyncIdentified>().ToList())
        {
            var property = entry.Property("SyncId");

            if (entry.State == EntityState.Added)
            {
                if ((Guid)property.CurrentValue! == Guid.Empty)
                    property.CurrentValue = entry.Entity is ItemCategory category
                        ? NewCategoryIdentity(category)
                        : Guid.NewGuid();
                continue;
            }

            if (entry.State != EntityState.Modified) continue;

            var current = (Guid)property.CurrentValue!;
            if (!property.IsModified && current != Guid.Empty) continue;

            // See the sync twin.
            if (property.OriginalValue is Guid original && original != Guid.Empty
                && original != current)
            {
                property.CurrentValue = original;
                property.IsModified = false;
                continue;
            }

            var storeValues = await entry.GetDatabaseValuesAsync(cancellationToken);
            RestoreSyncIdentityFromStore(property, current, storeValues);
        }
    }

    /// <summary>
    /// Settles a modified row's SyncId against the value read from the store just now.
    /// </summary>
    private static void RestoreSyncIdentityFromStore(PropertyEntry property, Guid proposed, PropertyValues? storeValues)
    {
        // Null means the row is no longer in the store; the column is left out of the update and
        // the UPDATE itself decides the outcome.
        if (storeValues is null)
        {
            property.IsModified = false;
            return;
        }

        // Both the original and current values are set, so the tracker agrees with the store and
        // the column is not written.
        var storeValue = (Guid)storeValues["SyncId"]!;
        if (storeValue != Guid.Empty)
        {
            property.OriginalValue = storeValue;
            property.CurrentValue = storeValue;
            property.IsModified = false;
            return;
        }

        // The store has no identity either, so the proposed one is written, or a fresh one when
        // that is empty too.
        property.CurrentValue = proposed == Guid.Empty ? Guid.NewGuid() : proposed;
        property.IsModified = true;
    }
    
    // A transactional row that is ADDED or MODIFIED gets a fresh concurrency token.
    private void RefreshConcurrencyTokens()
    {
        // Only added and modified transactional rows get a new token; deleted ones keep the
        // original token for Entity Framework's concurrency check.
        foreach (var entry in ChangeTracker.Entries<TransactionalEntity>()
                                           .Where(e => e.State is EntityState.Added or EntityState.Modified))
        {
            // Entity types whose RowVersion is not configured as a concurrency token are skipped.
            if (entry.Metadata.FindProperty(nameof(TransactionalEntity.RowVersion))?.IsConcurrencyToken == true)
                entry.Property(nameof(TransactionalEntity.RowVersion)).CurrentValue = Guid.NewGuid().ToByteArray();
        }
    }

    // While a cutover blocks business writes, only the cutover, sync and firm-link
    // rows may be saved.
    private void EnsureCutoverWindowAllowsWrites()
    {
        // The injected gate wins; only contexts built without one read the global window.
        var cutoverGate = _cutoverGate ?? CutoverWindow.Current;
        if (!cutoverGate.BlocksBusinessWrites) return;
        // HasChanges runs change detection, so an unchanged context saves normally even during a
        // cutover.
        if (!ChangeTracker.HasChanges()) return;

        // Any added, modified or deleted entity outside this list of cutover, sync and firm-link
        // types refuses the whole save, including the listed rows.
        var blocked = ChangeTracker
            .Entries()
            .Where(x =>
                x.State == EntityState.Added ||
                x.State == EntityState.Modified ||
                x.State == EntityState.Deleted)
            .Select(x => x.Entity)
            .Any(x =>
                x is not CloudCutover &&
                x is not CloudCutoverPage &&
                x is not CloudCutoverStockRow &&
                x is not CloudCutoverBatchRow &&
                x is not CloudCutoverLedgerRow &&
                x is not CloudCutoverPartyRow &&
                x is not CloudCutoverDocumentRow &&
                x is not CloudCutoverDocumentLineRow &&
                x is not CloudCutoverSeriesRow &&
                x is not CloudCutoverFailure &&
                x is not CloudSyncOutboxMessage &&
                x is not CloudSyncInboxReceipt &&
                x is not CloudFirmLink);

        if (blocked)
            throw new InvalidOperationException(
                "A cloud cutover is in progress on this PC. Billing and other changes resume once it finishes, or once it is cancelled from the Cloud Account screen.");
    }
    
    private void EnsureLicenceAllowsWrites()
    {
        // Resolve the effective gate once: the injected provider, else the
        // assembly-global seam.
        if ((_writeAuthorization is not null
                ? _writeAuthorization.CanWrite
                : LicenseRuntime.CanWrite)
            || !ChangeTracker.HasChanges()) return;

        // Device registration, offline document series and firm-link rows may still be saved
        // without a licence; any other pending change blocks the save.
        var anySalesEntry = ChangeTracker.Entries()
            .Any(entry =>
                (entry.State == EntityState.Added
                 || entry.State == EntityState.Modified
                 || entry.State == EntityState.Deleted)
                && entry.Entity is not CloudDeviceRegistration
                && entry.Entity is not Domain.OfflineDocumentSeries
                && entry.Entity is not CloudFirmLink);

        if (!anySalesEntry) return;

        // Uses the provider's own message when one is injected and supplies a non-null message.
        throw new InvalidOperationException(
            _writeAuthorization?.DenialMessage ??
            "Cannot save new entries. Check your licence. A valid expired key still lets you view and export your books.");
    }
    
    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every access and exposes the context's shared set for
    /// that type; CloudFirmLinks and ItemCategories are also queried during SyncId stamping.
    /// </summary>
    public DbSet<Company> Companies => Set<Company>();
    public DbSet<ImportMigrationPlan> ImportMigrationPlans => Set<ImportMigrationPlan>();
    public DbSet<CompanyGstSchemePeriod> CompanyGstSchemePeriods => Set<CompanyGstSchemePeriod>();
    public DbSet<FinancialYear> FinancialYears => Set<FinancialYear>();
    public DbSet<NumberSeries> NumberSeries => Set<NumberSeries>();
    public DbSet<CloudDeviceRegistration> CloudDeviceRegistrations => Set<CloudDeviceRegistration>();
    public DbSet<OfflineDocumentSeries> OfflineDocumentSeries => Set<OfflineDocumentSeries>();
    public DbSet<CloudSyncOutboxMessage> CloudSyncOutboxMessages => Set<CloudSyncOutboxMessage>();
    public DbSet<CloudSyncInboxReceipt> CloudSyncInboxReceipts => Set<CloudSyncInboxReceipt>();
    public DbSet<CloudFirmLink> CloudFirmLinks => Set<CloudFirmLink>();
    public DbSet<CloudCutover> CloudCutovers => Set<CloudCutover>();
    public DbSet<CloudCutoverPage> CloudCutoverPages => Set<CloudCutoverPage>();
    public DbSet<CloudCutoverStockRow> CloudCutoverStockRows => Set<CloudCutoverStockRow>();
    public DbSet<CloudCutoverBatchRow> CloudCutoverBatchRows => Set<CloudCutoverBatchRow>();
    public DbSet<CloudCutoverLedgerRow> CloudCutoverLedgerRows => Set<CloudCutoverLedgerRow>();
    public DbSet<CloudCutoverPartyRow> CloudCutoverPartyRows => Set<CloudCutoverPartyRow>();
    public DbSet<CloudCutoverDocumentRow> CloudCutoverDocumentRows => Set<CloudCutoverDocumentRow>();
    public DbSet<CloudCutoverDocumentLineRow> CloudCutoverDocumentLineRows => Set<CloudCutoverDocumentLineRow>();
    public DbSet<CloudCutoverSeriesRow> CloudCutoverSeriesRows => Set<CloudCutoverSeriesRow>();
    public DbSet<CloudCutoverFailure> CloudCutoverFailures => Set<CloudCutoverFailure>();
    public DbSet<CloudChangeSequence> CloudChangeSequences => Set<CloudChangeSequence>();
    public DbSet<CloudChangeEvent> CloudChangeEvents => Set<CloudChangeEvent>();
    public DbSet<CloudPullCursor> CloudPullCursors => Set<CloudPullCursor>();
    public DbSet<CloudInboundAppliedEvent> CloudInboundAppliedEvents => Set<CloudInboundAppliedEvent>();
    public DbSet<CloudInboundFailure> CloudInboundFailures => Set<CloudInboundFailure>();
    public DbSet<CloudInboundDeferredEvent> CloudInboundDeferredEvents => Set<CloudInboundDeferredEvent>();
    public DbSet<MobileDocumentNumberException> MobileDocumentNumberExceptions => Set<MobileDocumentNumberException>();
    public DbSet<PurchaseExtractionJob> PurchaseExtractionJobs => Set<PurchaseExtractionJob>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<User> Users => Set<User>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<UnitOfMeasure> Units => Set<UnitOfMeasure>();
    public DbSet<ItemCategory> ItemCategories => Set<ItemCategory>();
    public DbSet<TaxSlab> TaxSlabs => Set<TaxSlab>();
    public DbSet<Item> Items => Set<Item>();
    public DbSet<WholesalePriceTier> WholesalePriceTiers => Set<WholesalePriceTier>();
    public DbSet<StockTransaction> StockTransactions => Set<StockTransaction>();
    public DbSet<Party> Parties => Set<Party>();
    public DbSet<LedgerGroup> LedgerGroups => Set<LedgerGroup>();
    public DbSet<Ledger> Ledgers => Set<Ledger>();
    public DbSet<LedgerTransaction> LedgerTransactions => Set<LedgerTransaction>();
    public DbSet<ItemBatch> ItemBatches => Set<ItemBatch>();
    public DbSet<ItemSerial> ItemSerials => Set<ItemSerial>();
    public DbSet<ItemSerialMovement> ItemSerialMovements => Set<ItemSerialMovement>();
    public DbSet<SalesInvoice> SalesInvoices => Set<SalesInvoice>();
    public DbSet<SalesInvoiceItem> SalesInvoiceItems => Set<SalesInvoiceItem>();
    public DbSet<PurchaseInvoice> PurchaseInvoices => Set<PurchaseInvoice>();
    public DbSet<PurchaseInvoiceItem> PurchaseInvoiceItems => Set<PurchaseInvoiceItem>();
    public DbSet<InvoicePaymentPart> InvoicePaymentParts => Set<InvoicePaymentPart>();
    public DbSet<AccountPaymentPart> AccountPaymentParts => Set<AccountPaymentPart>();
    public DbSet<PaymentVoucher> PaymentVouchers => Set<PaymentVoucher>();
    public DbSet<ReceiptVoucher> ReceiptVouchers => Set<ReceiptVoucher>();
    public DbSet<JournalVoucher> JournalVouchers => Set<JournalVoucher>();
    public DbSet<JournalVoucherLine> JournalVoucherLines => Set<JournalVoucherLine>();
    public DbSet<InvoiceSettlement> InvoiceSettlements => Set<InvoiceSettlement>();
    public DbSet<CreditNote> CreditNotes => Set<CreditNote>();
    public DbSet<CreditNoteItem> CreditNoteItems => Set<CreditNoteItem>();
}
