/*
 * Builds the Entity Framework Core model for the billing database by declaring, per entity, column
 * lengths, decimal precisions, required flags, database defaults, unique and lookup indexes,
 * relationships with their delete rules, and check constraints. EF Core calls OnModelCreating when
 * it builds the model for this context, so every table's shape follows from this one method. Many
 * document entities share the same patterns: a RowVersion concurrency token, a document number
 * unique within a financial year, and a unique CloudDocumentSyncId. Cascade rules decide which
 * child rows go with a parent, and Restrict rules block deleting master data that is still
 * referenced. Three indexes get a null-excluding filter only when the configured provider is
 * SQLite.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Microsoft.EntityFrameworkCore;

namespace Meltedex.Billing.Data;

public partial class BillingDbContext : DbContext
{
    /// <summary>
    /// The calls here mostly configure independent properties and indexes, so their order rarely
    /// matters. A second call on the same property merges into the earlier one instead of replacing
    /// the whole configuration. The Database.IsSqlite() checks read the provider this context
    /// instance was configured with at the moment the model is built.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder b)
    {
        // Marking RowVersion as a concurrency token makes EF add its original value to the WHERE
        // clause of every UPDATE and DELETE for these entities. If another writer has changed the
        // stored value, zero rows match and SaveChanges throws DbUpdateConcurrencyException
        // instead of overwriting their work. Nothing in this method generates a new value, so the
        // check only catches a conflict when the saving code assigns a fresh RowVersion. The
        // stored value is capped at 16 bytes.
        b.Entity<Item>().Property(e => e.RowVersion).IsConcurrencyToken().HasMaxLength(16);
        b.Entity<Party>().Property(e => e.RowVersion).IsConcurrencyToken().HasMaxLength(16);
        b.Entity<SalesInvoice>().Property(e => e.RowVersion).IsConcurrencyToken().HasMaxLength(16);
        b.Entity<PurchaseInvoice>().Property(e => e.RowVersion).IsConcurrencyToken().HasMaxLength(16);
        b.Entity<CreditNote>().Property(e => e.RowVersion).IsConcurrencyToken().HasMaxLength(16);
        b.Entity<DebitNote>().Property(e => e.RowVersion).IsConcurrencyToken().HasMaxLength(16);
        b.Entity<PaymentVoucher>().Property(e => e.RowVersion).IsConcurrencyToken().HasMaxLength(16);
        b.Entity<ReceiptVoucher>().Property(e => e.RowVersion).IsConcurrencyToken().HasMaxLength(16);
        b.Entity<JournalVoucher>().Property(e => e.RowVersion).IsConcurrencyToken().HasMaxLength(16);
        b.Entity<ProductionVoucher>().Property(e => e.RowVersion).IsConcurrencyToken().HasMaxLength(16);
        b.Entity<SalesOrder>().Property(e => e.RowVersion).IsConcurrencyToken().HasMaxLength(16);
        b.Entity<PurchaseOrder>().Property(e => e.RowVersion).IsConcurrencyToken().HasMaxLength(16);
        b.Entity<ExpenseEntry>().Property(e => e.RowVersion).IsConcurrencyToken().HasMaxLength(16);
        b.Entity<ExpensePayment>().Property(e => e.RowVersion).IsConcurrencyToken().HasMaxLength(16);
        b.Entity<ItcReversalEntry>().Property(e => e.RowVersion).IsConcurrencyToken().HasMaxLength(16);
        b.Entity<Gstr2bImport>().Property(e => e.RowVersion).IsConcurrencyToken().HasMaxLength(16);
        b.Entity<Gstr2bDocument>().Property(e => e.RowVersion).IsConcurrencyToken().HasMaxLength(16);
        b.Entity<WhatsAppOutboxMessage>().Property(e => e.RowVersion).IsConcurrencyToken().HasMaxLength(16);
        b.Entity<CloudDeviceRegistration>().Property(e => e.RowVersion).IsConcurrencyToken().HasMaxLength(16);
        b.Entity<OfflineDocumentSeries>().Property(e => e.RowVersion).IsConcurrencyToken().HasMaxLength(16);
        b.Entity<CloudSyncOutboxMessage>().Property(e => e.RowVersion).IsConcurrencyToken().HasMaxLength(16);
        b.Entity<CloudSyncInboxReceipt>().Property(e => e.RowVersion).IsConcurrencyToken().HasMaxLength(16);
        b.Entity<CloudFirmLink>().Property(e => e.RowVersion).IsConcurrencyToken().HasMaxLength(16);
        b.Entity<CloudCutover>().Property(e => e.RowVersion).IsConcurrencyToken().HasMaxLength(16);
        b.Entity<CloudPullCursor>().Property(e => e.RowVersion).IsConcurrencyToken().HasMaxLength(16);

        // A GSTIN is 15 characters, so each document's snapshot of the firm's GSTIN is capped at
        // that length. The same cap is used for Company.Gstin, Party.Gstin, the scheme-period
        // Gstin and the cutover document rows, so one value always fits in any of these columns.
        b.Entity<SalesInvoice>().Property(x => x.FirmGstinSnapshot).HasMaxLength(15);
        b.Entity<PurchaseInvoice>().Property(x => x.FirmGstinSnapshot).HasMaxLength(15);
        b.Entity<CreditNote>().Property(x => x.FirmGstinSnapshot).HasMaxLength(15);
        b.Entity<DebitNote>().Property(x => x.FirmGstinSnapshot).HasMaxLength(15);
        b.Entity<ExpenseEntry>().Property(x => x.FirmGstinSnapshot).HasMaxLength(15);

        // Multi-company layer. A company's profile + list of financial years.
        // Scoped: a firm's GSTIN history (compliance; the bill copy reads the
        // committed GSTIN for the issue date from here).
        b.Entity<CompanyGstSchemePeriod>()
            .HasOne(x => x.Company)
            .WithMany(x => x.GstSchemePeriods)
            .HasForeignKey(x => x.CompanyId)
            .OnDelete(DeleteBehavior.Cascade);
        // A company can't have two GST scheme periods starting on the same date. For example, a
        // second period for company 3 with EffectiveFrom equal to an existing row's start date is
        // rejected by the database. This index does not stop two periods from overlapping.
        b.Entity<CompanyGstSchemePeriod>()
            .HasIndex(x => new { x.CompanyId, x.EffectiveFrom })
            .IsUnique();
        // This non-unique index on company and end date supports finding the period in force for a
        // date without scanning the company's whole history.
        b.Entity<CompanyGstSchemePeriod>()
            .HasIndex(x => new { x.CompanyId, x.EffectiveTo });
        b.Entity<CompanyGstSchemePeriod>().Property(x => x.Gstin).HasMaxLength(15);

        // StateCode holds the two-character GST state code, and it is required for every company.
        b.Entity<Company>().Property(x => x.Name).HasMaxLength(200).IsRequired();
        b.Entity<Company>().Property(x => x.StateCode).HasMaxLength(2).IsRequired();
        b.Entity<Company>().Property(x => x.Gstin).HasMaxLength(15);
        // Second-language code; database default "hi-IN".
        b.Entity<Company>().Property(x => x.SecondaryLanguageCode).HasMaxLength(10).HasDefaultValue("hi-IN");
        b.Entity<Company>().Property(x => x.ItemEntryOptionsJson);
        b.Entity<Company>().Property(x => x.WhatsAppSettingsJson);
        // Because of the database default, EF leaves this column out of the INSERT when the
        // property still holds the CLR default 0, and the row gets 1. A new company created with
        // ProfileRevision 0 is stored as 1, and one created with 5 is stored as 5. As a result, an
        // insert can never store 0.
        b.Entity<Company>().Property(x => x.ProfileRevision).IsRequired().HasDefaultValue(1L);

        // The plan uses CompanyId as its own primary key, so each company has at most one import
        // migration plan.
        b.Entity<ImportMigrationPlan>().HasKey(x => x.CompanyId);
        // This one-to-one link has no navigation on either side. Deleting the company deletes its
        // plan with it.
        b.Entity<ImportMigrationPlan>()
            .HasOne<Company>()
            .WithOne()
            .HasForeignKey<ImportMigrationPlan>(x => x.CompanyId)
            .OnDelete(DeleteBehavior.Cascade);
        // StartDate and StartedAtUtc are both non-null columns, so a plan row can't be saved until
        // both are set.
        b.Entity<ImportMigrationPlan>().Property(x => x.StartDate).IsRequired();
        b.Entity<ImportMigrationPlan>().Property(x => x.StartedAtUtc).IsRequired();

        // Deleting a Company cascades to its financial years and from them to their NumberSeries
        // and OfflineDocumentSeries rows. The same delete also removes its GST scheme periods, its
        // import plan, and its GSTR-2B imports together with their documents.
        b.Entity<FinancialYear>()
            .HasOne(x => x.Company)
            .WithMany(x => x.FinancialYears)
            .HasForeignKey(x => x.CompanyId)
            .OnDelete(DeleteBehavior.Cascade);
        b.Entity<NumberSeries>()
            .HasOne(x => x.FinancialYear)
            .WithMany()
            .HasForeignKey(x => x.FinancialYearId)
            .OnDelete(DeleteBehavior.Cascade);
        // Each financial year holds at most one NumberSeries per SeriesType. Adding a second
        // series of the same type to the same year fails on this index.
        b.Entity<NumberSeries>()
            .HasIndex(x => new { x.FinancialYearId, x.SeriesType })
            .IsUnique();
        // A device registration needs a code of at most 12 characters and a display name. Both
        // DeviceId and DeviceCode are unique, so one device can't be registered twice under either
        // identifier.
        b.Entity<CloudDeviceRegistration>().Property(x => x.DeviceCode).HasMaxLength(12).IsRequired();
        b.Entity<CloudDeviceRegistration>().Property(x => x.DisplayName).HasMaxLength(100).IsRequired();
        b.Entity<CloudDeviceRegistration>().HasIndex(x => x.DeviceId).IsUnique();
        b.Entity<CloudDeviceRegistration>().HasIndex(x => x.DeviceCode).IsUnique();
        // Within one financial year and series type, every series key is unique, and so is every
        // prefix and suffix pair. For example, if one device already holds prefix "M1-" with
        // suffix "-A" for a document type in year 7, assigning that same pair to another device
        // for that type and year fails. That prevents two devices from numbering the same kind of
        // document identically. AssignmentId is unique across all rows.
        b.Entity<OfflineDocumentSeries>().Property(x => x.SeriesKey).HasMaxLength(40).IsRequired();
        b.Entity<OfflineDocumentSeries>().Property(x => x.Prefix).HasMaxLength(16).IsRequired();
        b.Entity<OfflineDocumentSeries>().Property(x => x.Suffix).HasMaxLength(16).IsRequired();
        b.Entity<OfflineDocumentSeries>().HasIndex(x => x.AssignmentId).IsUnique();
        b.Entity<OfflineDocumentSeries>().HasIndex(x => new { x.FinancialYearId, x.SeriesType, x.SeriesKey }).IsUnique();
        b.Entity<OfflineDocumentSeries>().HasIndex(x => new { x.FinancialYearId, x.SeriesType, x.Prefix, x.Suffix }).IsUnique();
        // With Restrict, deleting a device registration that still owns document series fails
        // until those series rows are removed. Deleting the financial year (below) does remove
        // them, because that relationship cascades.
        b.Entity<OfflineDocumentSeries>()
            .HasOne(x => x.CloudDeviceRegistration)
            .WithMany(x => x.DocumentSeries)
            .HasForeignKey(x => x.CloudDeviceRegistrationId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<OfflineDocumentSeries>()
            .HasOne(x => x.FinancialYear)
            .WithMany()
            .HasForeignKey(x => x.FinancialYearId)
            .OnDelete(DeleteBehavior.Cascade);
        // The outbox row records a command, its target aggregate, the JSON payload, and a
        // 64-character hex SHA-256 of that payload. The unique OperationId means the same
        // operation can't be queued twice. The (Status, NextAttemptAtUtc) index serves lookups of
        // messages in a given state that are due by a given time.
        b.Entity<CloudSyncOutboxMessage>().Property(x => x.CommandType).HasMaxLength(80).IsRequired();
        b.Entity<CloudSyncOutboxMessage>().Property(x => x.AggregateType).HasMaxLength(80).IsRequired();
        b.Entity<CloudSyncOutboxMessage>().Property(x => x.AggregateId).HasMaxLength(100).IsRequired();
        b.Entity<CloudSyncOutboxMessage>().Property(x => x.PayloadJson).IsRequired();
        b.Entity<CloudSyncOutboxMessage>().Property(x => x.PayloadSha256).HasMaxLength(64).IsRequired();
        b.Entity<CloudSyncOutboxMessage>().Property(x => x.AcknowledgedServerVersion).HasMaxLength(256);
        b.Entity<CloudSyncOutboxMessage>().Property(x => x.LastErrorCode).HasMaxLength(80);
        b.Entity<CloudSyncOutboxMessage>().HasIndex(x => x.OperationId).IsUnique();
        b.Entity<CloudSyncOutboxMessage>().HasIndex(x => new { x.Status, x.NextAttemptAtUtc });
        // Each synced master table gets the same four settings: a required SyncId that is unique
        // across the table, and SyncChangeSequence and SyncRevision columns that default to 1. As
        // with ProfileRevision, a new row left at 0 in either counter is stored as 1. The
        // non-unique index on SyncChangeSequence lets rows be read in change-sequence order. The
        // same block repeats for Party, ItemCategory, Item, ItemBatch, FinancialYear and Ledger.
        b.Entity<UnitOfMeasure>().Property(x => x.SyncId).IsRequired();
        b.Entity<UnitOfMeasure>().Property(x => x.SyncChangeSequence).IsRequired().HasDefaultValue(1L);
        b.Entity<UnitOfMeasure>().Property(x => x.SyncRevision).IsRequired().HasDefaultValue(1L);
        b.Entity<UnitOfMeasure>().HasIndex(x => x.SyncId).IsUnique();
        b.Entity<UnitOfMeasure>().HasIndex(x => x.SyncChangeSequence);
        b.Entity<Party>().Property(x => x.SyncId).IsRequired();
        b.Entity<Party>().Property(x => x.SyncChangeSequence).IsRequired().HasDefaultValue(1L);
        b.Entity<Party>().Property(x => x.SyncRevision).IsRequired().HasDefaultValue(1L);
        b.Entity<Party>().HasIndex(x => x.SyncId).IsUnique();
        b.Entity<Party>().HasIndex(x => x.SyncChangeSequence);
        b.Entity<ItemCategory>().Property(x => x.SyncId).IsRequired();
        b.Entity<ItemCategory>().Property(x => x.SyncChangeSequence).IsRequired().HasDefaultValue(1L);
        b.Entity<ItemCategory>().Property(x => x.SyncRevision).IsRequired().HasDefaultValue(1L);
        b.Entity<ItemCategory>().HasIndex(x => x.SyncId).IsUnique();
        b.Entity<ItemCategory>().HasIndex(x => x.SyncChangeSequence);
        b.Entity<Item>().Property(x => x.SyncId).IsRequired();
        b.Entity<Item>().Property(x => x.SyncChangeSequence).IsRequired().HasDefaultValue(1L);
        b.Entity<Item>().Property(x => x.SyncRevision).IsRequired().HasDefaultValue(1L);
        b.Entity<Item>().HasIndex(x => x.SyncId).IsUnique();
        b.Entity<Item>().HasIndex(x => x.SyncChangeSequence);
        b.Entity<ItemBatch>().Property(x => x.SyncId).IsRequired();
        b.Entity<ItemBatch>().Property(x => x.SyncChangeSequence).IsRequired().HasDefaultValue(1L);
        b.Entity<ItemBatch>().Property(x => x.SyncRevision).IsRequired().HasDefaultValue(1L);
        b.Entity<ItemBatch>().HasIndex(x => x.SyncId).IsUnique();
        b.Entity<ItemBatch>().HasIndex(x => x.SyncChangeSequence);
        b.Entity<FinancialYear>().Property(x => x.SyncId).IsRequired();
        b.Entity<FinancialYear>().Property(x => x.SyncChangeSequence).IsRequired().HasDefaultValue(1L);
        b.Entity<FinancialYear>().Property(x => x.SyncRevision).IsRequired().HasDefaultValue(1L);
        b.Entity<FinancialYear>().HasIndex(x => x.SyncId).IsUnique();
        b.Entity<FinancialYear>().HasIndex(x => x.SyncChangeSequence);
        b.Entity<Ledger>().Property(x => x.SyncId).IsRequired();
        b.Entity<Ledger>().Property(x => x.SyncChangeSequence).IsRequired().HasDefaultValue(1L);
        b.Entity<Ledger>().Property(x => x.SyncRevision).IsRequired().HasDefaultValue(1L);
        b.Entity<Ledger>().HasIndex(x => x.SyncId).IsUnique();
        b.Entity<Ledger>().HasIndex(x => x.SyncChangeSequence);
        // The cutover header is unique per SnapshotId, and each row table below is unique on
        // SnapshotId plus its own natural key. Within one snapshot, therefore, each item, batch,
        // ledger, party, document, document line and series assignment can appear only once. A
        // repeated row for the same snapshot fails on insert.
        b.Entity<CloudCutover>().Property(x => x.SourceDatabaseId).HasMaxLength(200).IsRequired();
        b.Entity<CloudCutover>().Property(x => x.ContentHash).HasMaxLength(64).IsRequired();
        b.Entity<CloudCutover>().Property(x => x.Diagnostics).HasMaxLength(400);
        b.Entity<CloudCutover>().HasIndex(x => x.SnapshotId).IsUnique();
        // A snapshot's pages are unique by kind and page number. Storing page 2 of the same kind
        // twice for one snapshot is rejected.
        b.Entity<CloudCutoverPage>().Property(x => x.PageKind).HasMaxLength(40).IsRequired();
        b.Entity<CloudCutoverPage>().Property(x => x.ContentHash).HasMaxLength(64).IsRequired();
        b.Entity<CloudCutoverPage>().HasIndex(x => new { x.SnapshotId, x.PageKind, x.PageNumber }).IsUnique();
        b.Entity<CloudCutoverStockRow>().HasIndex(x => new { x.SnapshotId, x.ItemSyncId }).IsUnique();
        // Cutover quantities use the same (18,3) scale as item and invoice quantities, and MRP and
        // cost basis use the same (18,4) scale as item rates. Values copied between those tables
        // therefore share one declared scale.
        b.Entity<CloudCutoverStockRow>().Property(x => x.Quantity).HasPrecision(18, 3);
        b.Entity<CloudCutoverBatchRow>().HasIndex(x => new { x.SnapshotId, x.BatchSyncId }).IsUnique();
        b.Entity<CloudCutoverBatchRow>().Property(x => x.Quantity).HasPrecision(18, 3);
        b.Entity<CloudCutoverBatchRow>().Property(x => x.Mrp).HasPrecision(18, 4);
        b.Entity<CloudCutoverBatchRow>().Property(x => x.CostBasis).HasPrecision(18, 4);
        // LedgerKey is required and unique within a snapshot. The three optional name columns are
        // each capped at 100 characters.
        b.Entity<CloudCutoverLedgerRow>().Property(x => x.LedgerKey).HasMaxLength(220).IsRequired();
        b.Entity<CloudCutoverLedgerRow>().Property(x => x.SystemLedgerName).HasMaxLength(100);
        b.Entity<CloudCutoverLedgerRow>().Property(x => x.UserLedgerName).HasMaxLength(100);
        b.Entity<CloudCutoverLedgerRow>().Property(x => x.UserLedgerGroupName).HasMaxLength(100);
        b.Entity<CloudCutoverLedgerRow>().HasIndex(x => new { x.SnapshotId, x.LedgerKey }).IsUnique();
        b.Entity<CloudCutoverPartyRow>().HasIndex(x => new { x.SnapshotId, x.PartySyncId }).IsUnique();
        // Document rows keep the document number, up to 60 characters, and the same 15-character
        // GSTIN snapshot used on live documents.
        b.Entity<CloudCutoverDocumentRow>().Property(x => x.DocumentNumber).HasMaxLength(60).IsRequired();
        b.Entity<CloudCutoverDocumentRow>().Property(x => x.FirmGstinSnapshot).HasMaxLength(15);
        b.Entity<CloudCutoverDocumentRow>().HasIndex(x => new { x.SnapshotId, x.DocumentSyncId }).IsUnique();
        b.Entity<CloudCutoverDocumentLineRow>().HasIndex(x => new { x.SnapshotId, x.DocumentSyncId, x.LineNumber }).IsUnique();
        b.Entity<CloudCutoverDocumentLineRow>().Property(x => x.Quantity).HasPrecision(18, 3);
        b.Entity<CloudCutoverDocumentLineRow>().Property(x => x.Rate).HasPrecision(18, 4);
        b.Entity<CloudCutoverDocumentLineRow>().Property(x => x.CgstRate).HasPrecision(18, 4);
        b.Entity<CloudCutoverDocumentLineRow>().Property(x => x.SgstRate).HasPrecision(18, 4);
        b.Entity<CloudCutoverDocumentLineRow>().Property(x => x.IgstRate).HasPrecision(18, 4);
        b.Entity<CloudCutoverDocumentLineRow>().Property(x => x.CessRate).HasPrecision(18, 4);
        // The snapshot's series rows allow longer keys, prefixes and suffixes (100, 20 and 20
        // characters) than the live OfflineDocumentSeries columns (40, 16 and 16). Each assignment
        // appears once per snapshot.
        b.Entity<CloudCutoverSeriesRow>().Property(x => x.SeriesKey).HasMaxLength(100).IsRequired();
        b.Entity<CloudCutoverSeriesRow>().Property(x => x.Prefix).HasMaxLength(20).IsRequired();
        b.Entity<CloudCutoverSeriesRow>().Property(x => x.Suffix).HasMaxLength(20).IsRequired();
        b.Entity<CloudCutoverSeriesRow>().HasIndex(x => new { x.SnapshotId, x.AssignmentId }).IsUnique();
        // Cutover failures need a code and a detail of up to 400 characters. They are indexed by
        // snapshot, so all failures of one snapshot can be listed without a scan.
        b.Entity<CloudCutoverFailure>().Property(x => x.Code).HasMaxLength(60).IsRequired();
        b.Entity<CloudCutoverFailure>().Property(x => x.Detail).HasMaxLength(400).IsRequired();
        b.Entity<CloudCutoverFailure>().HasIndex(x => x.SnapshotId);
        // The unique SingletonKey allows at most one sequence row per key value.
        b.Entity<CloudChangeSequence>().HasIndex(x => x.SingletonKey).IsUnique();
        // Each change event has a unique sequence number and a unique operation id. Recording the
        // same operation a second time, or reusing a sequence number, fails on insert.
        b.Entity<CloudChangeEvent>().HasIndex(x => x.Sequence).IsUnique();
        b.Entity<CloudChangeEvent>().HasIndex(x => x.OperationId).IsUnique();
        b.Entity<CloudChangeEvent>().Property(x => x.CommandType).HasMaxLength(80).IsRequired();
        b.Entity<CloudChangeEvent>().Property(x => x.AggregateType).HasMaxLength(60).IsRequired();
        b.Entity<CloudChangeEvent>().Property(x => x.AggregateId).HasMaxLength(120).IsRequired();
        b.Entity<CloudChangeEvent>().Property(x => x.PayloadSha256).HasMaxLength(64).IsRequired();
        // There is one pull cursor per cloud firm and device pair.
        b.Entity<CloudPullCursor>().HasIndex(x => new { x.CloudFirmId, x.DeviceId }).IsUnique();
        // An inbound event counts as applied at most once, whether matched by operation id or by
        // its (firm, sequence) position. Inserting a second applied record for the same event is
        // rejected.
        b.Entity<CloudInboundAppliedEvent>().HasIndex(x => x.OperationId).IsUnique();
        b.Entity<CloudInboundAppliedEvent>().HasIndex(x => new { x.CloudFirmId, x.Sequence }).IsUnique();
        b.Entity<CloudInboundAppliedEvent>().Property(x => x.CommandType).HasMaxLength(80).IsRequired();
        b.Entity<CloudInboundAppliedEvent>().Property(x => x.PayloadSha256).HasMaxLength(64).IsRequired();
        // Deferred events carry the full JSON payload and use the same two unique keys as applied
        // events, so one event can be deferred only once per firm and sequence.
        b.Entity<CloudInboundDeferredEvent>().HasIndex(x => x.OperationId).IsUnique();
        b.Entity<CloudInboundDeferredEvent>().HasIndex(x => new { x.CloudFirmId, x.Sequence }).IsUnique();
        b.Entity<CloudInboundDeferredEvent>().Property(x => x.CommandType).HasMaxLength(80).IsRequired();
        b.Entity<CloudInboundDeferredEvent>().Property(x => x.AggregateType).HasMaxLength(80).IsRequired();
        b.Entity<CloudInboundDeferredEvent>().Property(x => x.AggregateId).HasMaxLength(120).IsRequired();
        b.Entity<CloudInboundDeferredEvent>().Property(x => x.PayloadSha256).HasMaxLength(64).IsRequired();
        b.Entity<CloudInboundDeferredEvent>().Property(x => x.PayloadJson).IsRequired();
        // The (firm, device, ResolvedAtUtc) index serves lookups of one device's failures filtered
        // by their resolution time.
        b.Entity<CloudInboundFailure>().Property(x => x.Code).HasMaxLength(60).IsRequired();
        b.Entity<CloudInboundFailure>().Property(x => x.Detail).HasMaxLength(400).IsRequired();
        b.Entity<CloudInboundFailure>().HasIndex(x => new { x.CloudFirmId, x.DeviceId, x.ResolvedAtUtc });
        // Each extraction job has a unique JobId. The Sha256 index is not unique, so the same file
        // content can belong to several jobs. The (State, CreatedAt) index supports picking jobs
        // in a given state by creation time.
        b.Entity<PurchaseExtractionJob>().HasIndex(x => x.JobId).IsUnique();
        b.Entity<PurchaseExtractionJob>().HasIndex(x => new { x.State, x.CreatedAt });
        b.Entity<PurchaseExtractionJob>().HasIndex(x => x.Sha256);
        b.Entity<PurchaseExtractionJob>().Property(x => x.FileName).HasMaxLength(200).IsRequired();
        b.Entity<PurchaseExtractionJob>().Property(x => x.ContentType).HasMaxLength(64).IsRequired();
        b.Entity<PurchaseExtractionJob>().Property(x => x.Sha256).HasMaxLength(64).IsRequired();
        b.Entity<PurchaseExtractionJob>().Property(x => x.ErrorCode).HasMaxLength(60);
        // The four-column unique index records each refusal once: the same number under the same
        // series assignment, for the same refused document, with the same exception type. The
        // non-unique (year, type, number) index finds every exception raised for a given document
        // number.
        b.Entity<MobileDocumentNumberException>().HasIndex(x => x.ExceptionId).IsUnique();
        b.Entity<MobileDocumentNumberException>().HasIndex(x => new { x.SeriesAssignmentId, x.DocumentNumber, x.RefusedDocumentSyncId, x.Type }).IsUnique();
        b.Entity<MobileDocumentNumberException>().HasIndex(x => new { x.FinancialYearId, x.DocumentType, x.DocumentNumber });
        b.Entity<MobileDocumentNumberException>().Property(x => x.DocumentNumber).HasMaxLength(40).IsRequired();
        b.Entity<MobileDocumentNumberException>().Property(x => x.ReplacementDocumentNumber).HasMaxLength(40);
        b.Entity<MobileDocumentNumberException>().Property(x => x.ReasonCode).HasMaxLength(60).IsRequired();
        b.Entity<MobileDocumentNumberException>().Property(x => x.Note).HasMaxLength(300);
        // HasFilter(null) leaves these unique indexes without any filter, so every row takes part
        // in the uniqueness check on CloudDocumentSyncId.
        b.Entity<SalesInvoice>().HasIndex(x => x.CloudDocumentSyncId).IsUnique().HasFilter(null);
        b.Entity<PurchaseInvoice>().HasIndex(x => x.CloudDocumentSyncId).IsUnique().HasFilter(null);
        // LinkState is stored as its integer value, so renumbering that enum's members would
        // change the meaning of rows already saved. The unique SingletonKey and unique CloudFirmId
        // allow one link row per key and per cloud firm.
        b.Entity<CloudFirmLink>().Property(x => x.CloudOrigin).HasMaxLength(200).IsRequired();
        b.Entity<CloudFirmLink>().Property(x => x.CloudDisplayName).HasMaxLength(200).IsRequired();
        b.Entity<CloudFirmLink>().Property(x => x.LinkedByUsername).HasMaxLength(100).IsRequired();
        b.Entity<CloudFirmLink>().Property(x => x.LinkState).HasConversion<int>();
        b.Entity<CloudFirmLink>().HasIndex(x => x.SingletonKey).IsUnique();
        b.Entity<CloudFirmLink>().HasIndex(x => x.CloudFirmId).IsUnique();
        // Each inbox receipt is unique by OperationId, so a replayed operation can't be receipted
        // twice. The (DeviceId, Id) index returns one device's receipts in insertion order.
        b.Entity<CloudSyncInboxReceipt>().Property(x => x.CommandType).HasMaxLength(80).IsRequired();
        b.Entity<CloudSyncInboxReceipt>().Property(x => x.AggregateType).HasMaxLength(80).IsRequired();
        b.Entity<CloudSyncInboxReceipt>().Property(x => x.AggregateId).HasMaxLength(100).IsRequired();
        b.Entity<CloudSyncInboxReceipt>().Property(x => x.PayloadSha256).HasMaxLength(64).IsRequired();
        b.Entity<CloudSyncInboxReceipt>().Property(x => x.AcknowledgementStatus).HasMaxLength(40).IsRequired();
        b.Entity<CloudSyncInboxReceipt>().Property(x => x.ServerVersion).HasMaxLength(200);
        b.Entity<CloudSyncInboxReceipt>().HasIndex(x => x.OperationId).IsUnique();
        b.Entity<CloudSyncInboxReceipt>().HasIndex(x => new { x.DeviceId, x.Id });

        // Role names and usernames are each unique and capped at 50 characters.
        b.Entity<Role>().Property(x => x.Name).HasMaxLength(50).IsRequired();
        b.Entity<Role>().HasIndex(x => x.Name).IsUnique();
        b.Entity<User>().Property(x => x.Username).HasMaxLength(50).IsRequired();
        b.Entity<User>().HasIndex(x => x.Username).IsUnique();
        // One machine-local account can be linked to one cloud identity;
        // dozens of ordinary local users simply leave it null.
        var cloudUserIndex = b.Entity<User>().HasIndex(x => x.CloudUserAccountId).IsUnique();
        // The filter is added only on SQLite, where this unique index then skips rows whose
        // CloudUserAccountId is null. On other providers this method leaves the index without a
        // filter.
        if (Database.IsSqlite())
            cloudUserIndex.HasFilter("[CloudUserAccountId] IS NOT NULL");
        // QuickPinHash is capped at 100 characters and CloudOwnerOrigin at 300.
        b.Entity<User>().Property(x => x.QuickPinHash).HasMaxLength(100);
        b.Entity<User>().Property(x => x.CloudOwnerOrigin).HasMaxLength(300);
        // A role that still has users can't be deleted, because Restrict makes the database refuse
        // the delete.
        b.Entity<User>()
            .HasOne(x => x.Role).WithMany(x => x.Users).HasForeignKey(x => x.RoleId)
            .OnDelete(DeleteBehavior.Restrict);

        // Deleting a role removes its permission rows. A role holds at most one permission row per
        // ModuleKey.
        b.Entity<RolePermission>()
            .HasOne(x => x.Role).WithMany(x => x.Permissions).HasForeignKey(x => x.RoleId)
            .OnDelete(DeleteBehavior.Cascade);
        b.Entity<RolePermission>()
            .HasIndex(x => new { x.RoleId, x.ModuleKey }).IsUnique();

        b.Entity<UnitOfMeasure>().Property(x => x.Symbol).HasMaxLength(10).IsRequired();

        b.Entity<TaxSlab>().Property(x => x.Name).HasMaxLength(50).IsRequired();

        // ItemCode is required and unique across all items. VariantGroupId is indexed but not
        // unique, so many variants can share one group.
        b.Entity<Item>().Property(x => x.ItemCode).HasMaxLength(50).IsRequired();
        b.Entity<Item>().HasIndex(x => x.ItemCode).IsUnique();
        b.Entity<Item>().Property(x => x.ItemName).HasMaxLength(200).IsRequired();
        b.Entity<Item>().Property(x => x.PackName).HasMaxLength(30);
        b.Entity<Item>().Property(x => x.VariantAttributes).HasMaxLength(600);
        b.Entity<Item>().HasIndex(x => x.VariantGroupId);
        // UnitsPerPack uses the (18,3) quantity scale, like the stock and opening quantities
        // below.
        b.Entity<Item>().Property(x => x.UnitsPerPack).HasPrecision(18, 3);
        b.Entity<Item>().Property(x => x.HsnCode).HasMaxLength(10);

        b.Entity<Item>().Property(x => x.OpeningStockQty).HasPrecision(18, 3);
        b.Entity<Item>().Property(x => x.PurchaseRate).HasPrecision(18, 4);
        b.Entity<Item>().Property(x => x.SaleRate).HasPrecision(18, 4);
        b.Entity<Item>().Property(x => x.Mrp).HasPrecision(18, 4);
        // The discount percentage is declared with five digits, two of them after the point.
        b.Entity<Item>().Property(x => x.MrpDiscountPercent).HasPrecision(5, 2);
        b.Entity<Item>().Property(x => x.ReorderLevel).HasPrecision(18, 3);
        b.Entity<Item>().Property(x => x.CurrentStockQty).HasPrecision(18, 3);
        // Deleting a category clears CategoryId on its items instead of deleting them. Deleting a
        // unit or tax slab that any item still uses is refused.
        b.Entity<Item>()
            .HasOne(x => x.Category).WithMany().HasForeignKey(x => x.CategoryId)
            .OnDelete(DeleteBehavior.SetNull);

        b.Entity<Item>()
            .HasOne(x => x.PrimaryUnit).WithMany().HasForeignKey(x => x.PrimaryUnitId)
            .OnDelete(DeleteBehavior.Restrict);

        b.Entity<Item>()
            .HasOne(x => x.TaxSlab).WithMany().HasForeignKey(x => x.TaxSlabId)
            .OnDelete(DeleteBehavior.Restrict);

        // Wholesale tiers are owned by their item and go with it when it is deleted. Each item can
        // have only one tier per minimum quantity: tiers at 10 and 50 can coexist, but a second
        // tier at 10 is rejected.
        b.Entity<Item>()
            .HasMany(x => x.WholesalePriceTiers).WithOne(x => x.Item).HasForeignKey(x => x.ItemId)
            .OnDelete(DeleteBehavior.Cascade);
        b.Entity<WholesalePriceTier>().Property(x => x.MinQuantity).HasPrecision(18, 3);
        b.Entity<WholesalePriceTier>().HasIndex(x => new { x.ItemId, x.MinQuantity }).IsUnique();

        // Stock movements keep separate in and out quantities. Their item can't be deleted while
        // they exist. The (ItemId, TransactionDate) index serves per-item date ranges, and
        // CloudDocumentSyncId is unique here as on the synced documents.
        b.Entity<StockTransaction>().Property(x => x.QtyIn).HasPrecision(18, 3);
        b.Entity<StockTransaction>().Property(x => x.QtyOut).HasPrecision(18, 3);
        b.Entity<StockTransaction>().Property(x => x.Rate).HasPrecision(18, 4);
        b.Entity<StockTransaction>()
            .HasOne(x => x.Item).WithMany().HasForeignKey(x => x.ItemId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<StockTransaction>()
            .HasIndex(x => new { x.ItemId, x.TransactionDate });
        b.Entity<StockTransaction>()
            .HasIndex(x => x.CloudDocumentSyncId).IsUnique();

        b.Entity<LedgerGroup>().Property(x => x.Name).HasMaxLength(100).IsRequired();
        // Ledger groups form a tree through ParentGroupId. With Restrict, a group that still has
        // child groups can't be deleted.
        b.Entity<LedgerGroup>()
            .HasOne(x => x.ParentGroup).WithMany(x => x.Children).HasForeignKey(x => x.ParentGroupId)
            .OnDelete(DeleteBehavior.Restrict);

        // Ledger names are unique across the whole table, whatever group they belong to, so two
        // ledgers named the same in different groups are rejected. A group that still holds
        // ledgers can't be deleted.
        b.Entity<Ledger>().Property(x => x.Name).HasMaxLength(150).IsRequired();
        b.Entity<Ledger>().HasIndex(x => x.Name).IsUnique();
        b.Entity<Ledger>()
            .HasOne(x => x.LedgerGroup).WithMany(x => x.Ledgers).HasForeignKey(x => x.LedgerGroupId)
            .OnDelete(DeleteBehavior.Restrict);

        // A ledger with postings can't be deleted. The (VoucherType, VoucherId) index finds every
        // posting made by one voucher, which is needed when that voucher is changed or removed.
        b.Entity<LedgerTransaction>()
            .HasOne(x => x.Ledger).WithMany(x => x.Transactions).HasForeignKey(x => x.LedgerId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<LedgerTransaction>()
            .HasIndex(x => new { x.LedgerId, x.TransactionDate });
        b.Entity<LedgerTransaction>()
            .HasIndex(x => new { x.VoucherType, x.VoucherId });

        b.Entity<Party>().Property(x => x.Name).HasMaxLength(200).IsRequired();
        b.Entity<Party>().Property(x => x.Gstin).HasMaxLength(15);
        b.Entity<Party>().Property(x => x.StateCode).HasMaxLength(2);
        // Because this is one-to-one with the key on Party, EF makes Party.LedgerId a unique
        // index, so two parties can't share one ledger. A ledger still linked to a party can't be
        // deleted.
        b.Entity<Party>()
            .HasOne(x => x.Ledger).WithOne().HasForeignKey<Party>(x => x.LedgerId)
            .OnDelete(DeleteBehavior.Restrict);

        // A batch is unique by item, batch number and expiry date. The same batch number may
        // repeat for one item only with a different expiry.
        b.Entity<ItemBatch>().Property(x => x.BatchNumber).HasMaxLength(50).IsRequired();
        b.Entity<ItemBatch>().Property(x => x.Mrp).HasPrecision(18, 4);
        b.Entity<ItemBatch>().Property(x => x.Quantity).HasPrecision(18, 3);
        b.Entity<ItemBatch>()
            .HasOne(x => x.Item).WithMany().HasForeignKey(x => x.ItemId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<ItemBatch>()
            .HasIndex(x => new { x.ItemId, x.BatchNumber, x.ExpiryDate }).IsUnique();

        // Serial / IMEI
        b.Entity<Item>().Property(x => x.AskSecondImei).HasDefaultValue(true);

        // PendingSerials is excluded from the model on all four line types, so it is never saved
        // or loaded and exists only on the object in memory.
        b.Entity<SalesInvoiceItem>().Ignore(x => x.PendingSerials);
        b.Entity<PurchaseInvoiceItem>().Ignore(x => x.PendingSerials);
        b.Entity<CreditNoteItem>().Ignore(x => x.PendingSerials);
        b.Entity<DebitNoteItem>().Ignore(x => x.PendingSerials);

        // A serial number is unique within its item but may repeat across items. Number2 is
        // indexed but not unique. The single-column indexes on Number and Number2 serve searches
        // that don't know the item.
        b.Entity<ItemSerial>().Property(x => x.Number).HasMaxLength(40).IsRequired();
        b.Entity<ItemSerial>().Property(x => x.Number2).HasMaxLength(40);
        b.Entity<ItemSerial>()
            .HasOne(x => x.Item).WithMany().HasForeignKey(x => x.ItemId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<ItemSerial>()
            .HasIndex(x => new { x.ItemId, x.Number }).IsUnique();
        b.Entity<ItemSerial>()
            .HasIndex(x => new { x.ItemId, x.Number2 });
        b.Entity<ItemSerial>()
            .HasIndex(x => x.Number);
        b.Entity<ItemSerial>()
            .HasIndex(x => x.Number2);

        b.Entity<ItemSerialMovement>().Property(x => x.DocumentNumber).HasMaxLength(50);
        b.Entity<ItemSerialMovement>().Property(x => x.PartyName).HasMaxLength(200);
        // Serial movements are deleted with their serial. The (Kind, LineId) index finds the
        // movements created by one document line.
        b.Entity<ItemSerialMovement>()
            .HasOne(x => x.ItemSerial).WithMany().HasForeignKey(x => x.ItemSerialId)
            .OnDelete(DeleteBehavior.Cascade);
        b.Entity<ItemSerialMovement>()
            .HasIndex(x => new { x.Kind, x.LineId });

        // Invoice numbers are unique only within a financial year. For example, a number used in
        // year 4 can be used again in year 5, but a second invoice with the same number in year 4
        // fails. ReplacedByInvoiceId is indexed so the invoice that replaced another can be found
        // quickly.
        b.Entity<SalesInvoice>().Property(x => x.InvoiceNumber).HasMaxLength(50).IsRequired();
        b.Entity<SalesInvoice>().Property(x => x.CustomerPhone).HasMaxLength(30);
        // PaidNowAmount is money and is kept at two decimals, while line rates below use four.
        b.Entity<SalesInvoice>().Property(x => x.PaidNowAmount).HasPrecision(18, 2);
        b.Entity<SalesInvoice>().HasIndex(x => new { x.FinancialYearId, x.InvoiceNumber }).IsUnique();
        b.Entity<SalesInvoice>().HasIndex(x => x.ReplacedByInvoiceId);
        // A party with sales invoices can't be deleted. Deleting an invoice removes its lines and
        // payment parts with it.
        b.Entity<SalesInvoice>()
            .HasOne(x => x.Party).WithMany().HasForeignKey(x => x.PartyId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<SalesInvoice>()
            .HasMany(x => x.Items).WithOne(x => x.SalesInvoice).HasForeignKey(x => x.SalesInvoiceId)
            .OnDelete(DeleteBehavior.Cascade);
        b.Entity<SalesInvoice>().HasMany(x => x.PaymentParts).WithOne(x => x.SalesInvoice).HasForeignKey(x => x.SalesInvoiceId).OnDelete(DeleteBehavior.Cascade);

        // On lines, quantities and BaseUnitsPerDisplayUnit use three decimals, while rates and MRP
        // use four. AllocatedBillDiscount is stored at two decimals as a money amount.
        b.Entity<SalesInvoiceItem>().Property(x => x.Quantity).HasPrecision(18, 3);
        b.Entity<SalesInvoiceItem>().Property(x => x.Rate).HasPrecision(18, 4);
        b.Entity<SalesInvoiceItem>().Property(x => x.DisplayQuantity).HasPrecision(18, 3);
        b.Entity<SalesInvoiceItem>().Property(x => x.DisplayRate).HasPrecision(18, 4);
        b.Entity<SalesInvoiceItem>().Property(x => x.DisplayMrp).HasPrecision(18, 4);
        b.Entity<SalesInvoiceItem>().Property(x => x.BaseUnitsPerDisplayUnit).HasPrecision(18, 3);
        b.Entity<SalesInvoiceItem>().Property(x => x.DisplayUnit).HasMaxLength(30);
        b.Entity<SalesInvoiceItem>().Property(x => x.BatchNumber).HasMaxLength(50);
        b.Entity<SalesInvoiceItem>().Property(x => x.AllocatedBillDiscount).HasPrecision(18, 2);
        // An item that appears on any sales line can't be deleted. The same Restrict rule protects
        // items on purchase, credit note, debit note, order and production lines.
        b.Entity<SalesInvoiceItem>()
            .HasOne(x => x.Item).WithMany().HasForeignKey(x => x.ItemId)
            .OnDelete(DeleteBehavior.Restrict);

        // Purchase invoices follow the sales pattern: the number is unique per financial year, the
        // party can't be deleted while invoices point to it, and lines and payment parts cascade
        // with the invoice.
        b.Entity<PurchaseInvoice>().Property(x => x.InvoiceNumber).HasMaxLength(50).IsRequired();
        b.Entity<PurchaseInvoice>().Property(x => x.DeliveryChallanNumber).HasMaxLength(50);
        b.Entity<PurchaseInvoice>().Property(x => x.PaidNowAmount).HasPrecision(18, 2);
        b.Entity<PurchaseInvoice>().HasIndex(x => new { x.FinancialYearId, x.InvoiceNumber }).IsUnique();
        b.Entity<PurchaseInvoice>().HasIndex(x => x.ReplacedByPurchaseInvoiceId);
        b.Entity<PurchaseInvoice>()
            .HasOne(x => x.Party).WithMany().HasForeignKey(x => x.PartyId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<PurchaseInvoice>()
            .HasMany(x => x.Items).WithOne(x => x.PurchaseInvoice).HasForeignKey(x => x.PurchaseInvoiceId)
            .OnDelete(DeleteBehavior.Cascade);
        b.Entity<PurchaseInvoice>().HasMany(x => x.PaymentParts).WithOne(x => x.PurchaseInvoice).HasForeignKey(x => x.PurchaseInvoiceId).OnDelete(DeleteBehavior.Cascade);
        b.Entity<InvoicePaymentPart>().Property(x => x.Amount).HasPrecision(18, 2);
        b.Entity<InvoicePaymentPart>().HasIndex(x => x.SalesInvoiceId);
        b.Entity<InvoicePaymentPart>().HasIndex(x => x.PurchaseInvoiceId);
        // Each payment part belongs to exactly one invoice. SalesInvoiceId 5 with
        // PurchaseInvoiceId null passes the check. Setting both ids, or leaving both null, makes
        // the database reject the row.
        b.Entity<InvoicePaymentPart>().ToTable(t => t.HasCheckConstraint("CK_InvoicePaymentPart_OneInvoice", "(SalesInvoiceId IS NOT NULL AND PurchaseInvoiceId IS NULL) OR (SalesInvoiceId IS NULL AND PurchaseInvoiceId IS NOT NULL)"));

        b.Entity<PurchaseInvoiceItem>().Property(x => x.Quantity).HasPrecision(18, 3);
        b.Entity<PurchaseInvoiceItem>().Property(x => x.Rate).HasPrecision(18, 4);
        b.Entity<PurchaseInvoiceItem>().Property(x => x.DisplayQuantity).HasPrecision(18, 3);
        b.Entity<PurchaseInvoiceItem>().Property(x => x.DisplayRate).HasPrecision(18, 4);
        b.Entity<PurchaseInvoiceItem>().Property(x => x.DisplayMrp).HasPrecision(18, 4);
        b.Entity<PurchaseInvoiceItem>().Property(x => x.BaseUnitsPerDisplayUnit).HasPrecision(18, 3);
        b.Entity<PurchaseInvoiceItem>().Property(x => x.DisplayUnit).HasMaxLength(30);
        b.Entity<PurchaseInvoiceItem>().Property(x => x.BatchNumber).HasMaxLength(50);
        b.Entity<PurchaseInvoiceItem>()
            .HasOne(x => x.Item).WithMany().HasForeignKey(x => x.ItemId)
            .OnDelete(DeleteBehavior.Restrict);

        // Payment and receipt vouchers share one shape: number unique per year, unique
        // CloudDocumentSyncId, bank or cash ledger and party both protected by Restrict, and
        // payment parts deleted with the voucher.
        b.Entity<PaymentVoucher>().Property(x => x.VoucherNumber).HasMaxLength(50).IsRequired();
        b.Entity<PaymentVoucher>().HasIndex(x => new { x.FinancialYearId, x.VoucherNumber }).IsUnique();
        b.Entity<PaymentVoucher>().HasIndex(x => x.CloudDocumentSyncId).IsUnique();
        b.Entity<PaymentVoucher>()
            .HasOne(x => x.BankCashLedger).WithMany().HasForeignKey(x => x.BankCashLedgerId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<PaymentVoucher>()
            .HasOne(x => x.Party).WithMany().HasForeignKey(x => x.PartyId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<PaymentVoucher>()
            .HasMany(x => x.PaymentParts).WithOne(x => x.PaymentVoucher).HasForeignKey(x => x.PaymentVoucherId)
            .OnDelete(DeleteBehavior.Cascade);

        b.Entity<ReceiptVoucher>().Property(x => x.VoucherNumber).HasMaxLength(50).IsRequired();
        b.Entity<ReceiptVoucher>().HasIndex(x => new { x.FinancialYearId, x.VoucherNumber }).IsUnique();
        b.Entity<ReceiptVoucher>().HasIndex(x => x.CloudDocumentSyncId).IsUnique();
        b.Entity<ReceiptVoucher>()
            .HasOne(x => x.BankCashLedger).WithMany().HasForeignKey(x => x.BankCashLedgerId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<ReceiptVoucher>()
            .HasOne(x => x.Party).WithMany().HasForeignKey(x => x.PartyId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<ReceiptVoucher>()
            .HasMany(x => x.PaymentParts).WithOne(x => x.ReceiptVoucher).HasForeignKey(x => x.ReceiptVoucherId)
            .OnDelete(DeleteBehavior.Cascade);

        // Journal lines are removed with their voucher, but a ledger used on any journal line
        // can't be deleted.
        b.Entity<JournalVoucher>().Property(x => x.VoucherNumber).HasMaxLength(50).IsRequired();
        b.Entity<JournalVoucher>().HasIndex(x => new { x.FinancialYearId, x.VoucherNumber }).IsUnique();
        b.Entity<JournalVoucher>().HasIndex(x => x.CloudDocumentSyncId).IsUnique();
        b.Entity<JournalVoucher>()
            .HasMany(x => x.Lines).WithOne(x => x.JournalVoucher).HasForeignKey(x => x.JournalVoucherId)
            .OnDelete(DeleteBehavior.Cascade);
        b.Entity<JournalVoucherLine>()
            .HasOne(x => x.Ledger).WithMany().HasForeignKey(x => x.LedgerId)
            .OnDelete(DeleteBehavior.Restrict);

        // The expense number is unique per year. The (Status, DueDate) index serves listings of
        // entries in a given state by due date.
        b.Entity<ExpenseEntry>().Property(x => x.ExpenseNumber).HasMaxLength(50).IsRequired();
        b.Entity<ExpenseEntry>().Property(x => x.SupplierBillNumber).HasMaxLength(100);
        b.Entity<ExpenseEntry>().Property(x => x.Narration).HasMaxLength(500);
        b.Entity<ExpenseEntry>().HasIndex(x => new { x.FinancialYearId, x.ExpenseNumber }).IsUnique();
        b.Entity<ExpenseEntry>().HasIndex(x => new { x.Status, x.DueDate });
        b.Entity<ExpenseEntry>().HasIndex(x => x.CloudDocumentSyncId).IsUnique();
        b.Entity<ExpenseEntry>()
            .HasOne(x => x.ExpenseLedger).WithMany().HasForeignKey(x => x.ExpenseLedgerId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<ExpenseEntry>()
            .HasOne(x => x.Party).WithMany().HasForeignKey(x => x.PartyId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<ExpenseEntry>()
            .HasOne(x => x.PaidFromLedger).WithMany().HasForeignKey(x => x.PaidFromLedgerId)
            .OnDelete(DeleteBehavior.Restrict);
        // The delete rules differ here on purpose within the schema: an expense entry that still
        // has ExpensePayment rows can't be deleted, while its own payment parts would cascade. The
        // payments have to be removed first.
        b.Entity<ExpenseEntry>()
            .HasMany(x => x.Payments).WithOne(x => x.ExpenseEntry).HasForeignKey(x => x.ExpenseEntryId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<ExpenseEntry>()
            .HasMany(x => x.PaymentParts).WithOne(x => x.ExpenseEntry).HasForeignKey(x => x.ExpenseEntryId)
            .OnDelete(DeleteBehavior.Cascade);

        // Expense payments are numbered uniquely per year. They are indexed by (entry, status) so
        // one entry's payments in a given state can be listed.
        b.Entity<ExpensePayment>().Property(x => x.PaymentNumber).HasMaxLength(50).IsRequired();
        b.Entity<ExpensePayment>().Property(x => x.RefNumber).HasMaxLength(100);
        b.Entity<ExpensePayment>().Property(x => x.Narration).HasMaxLength(500);
        b.Entity<ExpensePayment>().HasIndex(x => new { x.FinancialYearId, x.PaymentNumber }).IsUnique();
        b.Entity<ExpensePayment>().HasIndex(x => new { x.ExpenseEntryId, x.Status });
        b.Entity<ExpensePayment>().HasIndex(x => x.CloudDocumentSyncId).IsUnique();
        b.Entity<ExpensePayment>()
            .HasOne(x => x.PaidFromLedger).WithMany().HasForeignKey(x => x.PaidFromLedgerId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<ExpensePayment>()
            .HasMany(x => x.PaymentParts).WithOne(x => x.ExpensePayment).HasForeignKey(x => x.ExpensePaymentId)
            .OnDelete(DeleteBehavior.Cascade);

        // Payment parts are indexed on each of their four possible parents. A ledger used on a
        // part can't be deleted. Under the constraint below, a part with both ReceiptVoucherId and
        // ExpenseEntryId set sums to 2 and is rejected, and a part with no parent sums to 0 and is
        // rejected too.
        b.Entity<AccountPaymentPart>().Property(x => x.Amount).HasPrecision(18, 2);
        b.Entity<AccountPaymentPart>()
            .HasOne(x => x.Ledger).WithMany().HasForeignKey(x => x.LedgerId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<AccountPaymentPart>().HasIndex(x => x.ReceiptVoucherId);
        b.Entity<AccountPaymentPart>().HasIndex(x => x.PaymentVoucherId);
        b.Entity<AccountPaymentPart>().HasIndex(x => x.ExpenseEntryId);
        b.Entity<AccountPaymentPart>().HasIndex(x => x.ExpensePaymentId);
        // Exactly one parent per part: receipt, payment, expense entry or expense payment.
        b.Entity<AccountPaymentPart>().ToTable(t => t.HasCheckConstraint("CK_AccountPaymentPart_OneParent", "(CASE WHEN ReceiptVoucherId IS NULL THEN 0 ELSE 1 END + CASE WHEN PaymentVoucherId IS NULL THEN 0 ELSE 1 END + CASE WHEN ExpenseEntryId IS NULL THEN 0 ELSE 1 END + CASE WHEN ExpensePaymentId IS NULL THEN 0 ELSE 1 END) = 1"));
        // These two pairs are type-plus-id references with no foreign key configured. The indexes
        // let settlements be found from either the invoice side or the settling document side.
        b.Entity<InvoiceSettlement>().HasIndex(x => new { x.InvoiceType, x.InvoiceId });
        b.Entity<InvoiceSettlement>().HasIndex(x => new { x.SettledByType, x.SettledById });

        b.Entity<CreditNote>().Property(x => x.RowVersion).IsConcurrencyToken();
        b.Entity<CreditNote>().Property(x => x.NoteNumber).HasMaxLength(50).IsRequired();
        b.Entity<CreditNote>().HasIndex(x => new { x.FinancialYearId, x.NoteNumber }).IsUnique();
        b.Entity<CreditNote>().HasIndex(x => x.CloudDocumentSyncId).IsUnique();
        b.Entity<CreditNote>()
            .HasOne(x => x.Party).WithMany().HasForeignKey(x => x.PartyId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<CreditNote>()
            .HasMany(x => x.Items).WithOne(x => x.CreditNote).HasForeignKey(x => x.CreditNoteId)
            .OnDelete(DeleteBehavior.Cascade);

        b.Entity<CreditNoteItem>().Property(x => x.Quantity).HasPrecision(18, 3);
        b.Entity<CreditNoteItem>().Property(x => x.Rate).HasPrecision(18, 4);
        b.Entity<CreditNoteItem>().Property(x => x.DisplayQuantity).HasPrecision(18, 3);
        b.Entity<CreditNoteItem>().Property(x => x.DisplayRate).HasPrecision(18, 4);
        b.Entity<CreditNoteItem>().Property(x => x.DisplayMrp).HasPrecision(18, 4);
        b.Entity<CreditNoteItem>().Property(x => x.BaseUnitsPerDisplayUnit).HasPrecision(18, 3);
        b.Entity<CreditNoteItem>().Property(x => x.DisplayUnit).HasMaxLength(30);
        b.Entity<CreditNoteItem>().Property(x => x.BatchNumber).HasMaxLength(50);
        b.Entity<CreditNoteItem>()
            .HasOne(x => x.Item).WithMany().HasForeignKey(x => x.ItemId)
            .OnDelete(DeleteBehavior.Restrict);

        // Debit notes mirror credit notes: number unique per year, unique sync id, party
        // protected, lines cascading. OriginalPurchaseInvoiceItemId is indexed so the notes raised
        // against one purchase line can be found.
        b.Entity<DebitNote>().Property(x => x.RowVersion).IsConcurrencyToken();
        b.Entity<DebitNote>().Property(x => x.NoteNumber).HasMaxLength(50).IsRequired();
        b.Entity<DebitNote>().HasIndex(x => new { x.FinancialYearId, x.NoteNumber }).IsUnique();
        b.Entity<DebitNote>().HasIndex(x => x.CloudDocumentSyncId).IsUnique();
        b.Entity<DebitNote>()
            .HasOne(x => x.Party).WithMany().HasForeignKey(x => x.PartyId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<DebitNote>()
            .HasMany(x => x.Items).WithOne(x => x.DebitNote).HasForeignKey(x => x.DebitNoteId)
            .OnDelete(DeleteBehavior.Cascade);

        b.Entity<DebitNoteItem>().Property(x => x.Quantity).HasPrecision(18, 3);
        b.Entity<DebitNoteItem>().Property(x => x.Rate).HasPrecision(18, 4);
        b.Entity<DebitNoteItem>().Property(x => x.DisplayQuantity).HasPrecision(18, 3);
        b.Entity<DebitNoteItem>().Property(x => x.DisplayRate).HasPrecision(18, 4);
        b.Entity<DebitNoteItem>().Property(x => x.DisplayMrp).HasPrecision(18, 4);
        b.Entity<DebitNoteItem>().Property(x => x.BaseUnitsPerDisplayUnit).HasPrecision(18, 3);
        b.Entity<DebitNoteItem>().Property(x => x.DisplayUnit).HasMaxLength(30);
        b.Entity<DebitNoteItem>().Property(x => x.BatchNumber).HasMaxLength(50);
        b.Entity<DebitNoteItem>()
            .HasOne(x => x.Item).WithMany().HasForeignKey(x => x.ItemId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<DebitNoteItem>().HasIndex(x => x.OriginalPurchaseInvoiceItemId);

        // Status default + sentinel.
        // Sentinel is -1 rather than the enum's zero value, so a zero status is still
        // written explicitly and only a value left at -1 takes the database default.
        b.Entity<ReceiptVoucher>().Property(x => x.Status)
            .HasDefaultValue(InvoiceStatus.Active)
            .HasSentinel((InvoiceStatus)(-1));
        b.Entity<PaymentVoucher>().Property(x => x.Status)
            .HasDefaultValue(InvoiceStatus.Active)
            .HasSentinel((InvoiceStatus)(-1));
        b.Entity<JournalVoucher>().Property(x => x.Status)
            .HasDefaultValue(InvoiceStatus.Active)
            .HasSentinel((InvoiceStatus)(-1));

        // Audit rows need an action and an entity name. The index on At supports reading the log
        // by time.
        b.Entity<AuditLog>().Property(x => x.Action).HasMaxLength(50).IsRequired();
        b.Entity<AuditLog>().Property(x => x.Entity).HasMaxLength(50).IsRequired();
        b.Entity<AuditLog>().Property(x => x.Username).HasMaxLength(100);
        b.Entity<AuditLog>().Property(x => x.Reference).HasMaxLength(100);
        b.Entity<AuditLog>().Property(x => x.Machine).HasMaxLength(100);
        b.Entity<AuditLog>().HasIndex(x => x.At);

        b.Entity<Item>().Property(x => x.Barcode).HasMaxLength(50);
        // As with CloudUserAccountId, the null-excluding filter is added only on SQLite, where
        // barcode uniqueness then applies only to items that have a barcode.
        var barcodeIndex = b.Entity<Item>().HasIndex(x => x.Barcode)
            .IsUnique();
        if (Database.IsSqlite())
            barcodeIndex.HasFilter("[Barcode] IS NOT NULL");
        b.Entity<Item>().Property(x => x.RackLocation).HasMaxLength(100);

        // ProductionVoucher + inputs.
        b.Entity<ProductionVoucher>().Property(x => x.RowVersion).IsConcurrencyToken();
        // Production vouchers are numbered uniquely per year. The output item can't be deleted
        // while a voucher uses it, inputs are removed with their voucher, and input items are
        // protected by Restrict.
        b.Entity<ProductionVoucher>().Property(x => x.VoucherNumber).HasMaxLength(50).IsRequired();
        b.Entity<ProductionVoucher>().HasIndex(x => new { x.FinancialYearId, x.VoucherNumber }).IsUnique();
        b.Entity<ProductionVoucher>()
            .HasOne(x => x.OutputItem).WithMany().HasForeignKey(x => x.OutputItemId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<ProductionVoucher>()
            .HasMany(x => x.Inputs).WithOne(x => x.ProductionVoucher).HasForeignKey(x => x.ProductionVoucherId)
            .OnDelete(DeleteBehavior.Cascade);
        b.Entity<ProductionVoucher>().Property(x => x.OutputQty).HasPrecision(18, 3);

        b.Entity<ProductionInput>().Property(x => x.Quantity).HasPrecision(18, 3);
        b.Entity<ProductionInput>()
            .HasOne(x => x.Item).WithMany().HasForeignKey(x => x.ItemId)
            .OnDelete(DeleteBehavior.Restrict);

        // SalesOrder + items.
        b.Entity<SalesOrder>().Property(x => x.RowVersion).IsConcurrencyToken();
        // Sales orders follow the document pattern. Line discounts are kept at four decimals, both
        // as a percent and as an amount.
        b.Entity<SalesOrder>().Property(x => x.OrderNumber).HasMaxLength(50).IsRequired();
        b.Entity<SalesOrder>().HasIndex(x => new { x.FinancialYearId, x.OrderNumber }).IsUnique();
        b.Entity<SalesOrder>().HasIndex(x => x.CloudDocumentSyncId).IsUnique();
        b.Entity<SalesOrder>()
            .HasOne(x => x.Party).WithMany().HasForeignKey(x => x.PartyId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<SalesOrder>()
            .HasMany(x => x.Items).WithOne(x => x.SalesOrder).HasForeignKey(x => x.SalesOrderId)
            .OnDelete(DeleteBehavior.Cascade);

        b.Entity<SalesOrderItem>().Property(x => x.Quantity).HasPrecision(18, 3);
        b.Entity<SalesOrderItem>().Property(x => x.DisplayQuantity).HasPrecision(18, 3);
        b.Entity<SalesOrderItem>().Property(x => x.DisplayRate).HasPrecision(18, 4);
        b.Entity<SalesOrderItem>().Property(x => x.DisplayMrp).HasPrecision(18, 4);
        b.Entity<SalesOrderItem>().Property(x => x.BaseUnitsPerDisplayUnit).HasPrecision(18, 3);
        b.Entity<SalesOrderItem>().Property(x => x.DisplayUnit).HasMaxLength(30);
        b.Entity<SalesOrderItem>().Property(x => x.DiscountPercent).HasPrecision(18, 4);
        b.Entity<SalesOrderItem>().Property(x => x.DiscountAmount).HasPrecision(18, 4);
        b.Entity<SalesOrderItem>()
            .HasOne(x => x.Item).WithMany().HasForeignKey(x => x.ItemId)
            .OnDelete(DeleteBehavior.Restrict);

        // PurchaseOrder + items + receipts. Receipt lines are NOT invoice lines;
        // they reference a pre-existing PurchaseInvoice.
        b.Entity<PurchaseOrder>().Property(x => x.RowVersion).IsConcurrencyToken();
        b.Entity<PurchaseOrder>().Property(x => x.OrderNumber).HasMaxLength(50).IsRequired();
        b.Entity<PurchaseOrder>().HasIndex(x => new { x.FinancialYearId, x.OrderNumber }).IsUnique();
        b.Entity<PurchaseOrder>().HasIndex(x => x.CloudDocumentSyncId).IsUnique();
        b.Entity<PurchaseOrder>()
            .HasOne(x => x.Party).WithMany().HasForeignKey(x => x.PartyId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<PurchaseOrder>()
            .HasMany(x => x.Items).WithOne(x => x.PurchaseOrder).HasForeignKey(x => x.PurchaseOrderId)
            .OnDelete(DeleteBehavior.Cascade);
        // Deleting an order removes its lines and receipt rows. A purchase invoice that any
        // receipt row points to can't be deleted.
        b.Entity<PurchaseOrder>()
            .HasMany(x => x.Receipts).WithOne(x => x.PurchaseOrder).HasForeignKey(x => x.PurchaseOrderId)
            .OnDelete(DeleteBehavior.Cascade);

        b.Entity<PurchaseOrderReceipt>()
            .HasOne(x => x.PurchaseInvoice).WithMany().HasForeignKey(x => x.PurchaseInvoiceId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<PurchaseOrderReceipt>().Property(x => x.Quantity).HasPrecision(18, 3);
        // Non-unique index: several receipt rows may reference one bill.
        b.Entity<PurchaseOrderReceipt>().HasIndex(x => x.PurchaseInvoiceId);

        b.Entity<PurchaseOrderItem>().Property(x => x.Quantity).HasPrecision(18, 3);
        // ReceivedQuantity shares Quantity's (18,3) scale, so ordered and received amounts compare
        // on the same terms.
        b.Entity<PurchaseOrderItem>().Property(x => x.ReceivedQuantity).HasPrecision(18, 3);
        b.Entity<PurchaseOrderItem>().Property(x => x.Rate).HasPrecision(18, 4);
        b.Entity<PurchaseOrderItem>().Property(x => x.DisplayQuantity).HasPrecision(18, 3);
        b.Entity<PurchaseOrderItem>().Property(x => x.DisplayRate).HasPrecision(18, 4);
        b.Entity<PurchaseOrderItem>().Property(x => x.DisplayMrp).HasPrecision(18, 4);
        b.Entity<PurchaseOrderItem>().Property(x => x.BaseUnitsPerDisplayUnit).HasPrecision(18, 3);
        b.Entity<PurchaseOrderItem>().Property(x => x.DisplayUnit).HasMaxLength(30);
        b.Entity<PurchaseOrderItem>()
            .HasOne(x => x.Item).WithMany().HasForeignKey(x => x.ItemId)
            .OnDelete(DeleteBehavior.Restrict);

        // Supporting-document attachments. One row per file;
        // EntityType + EntityId form a polymorphic reference.
        b.Entity<DocumentAttachment>().Property(x => x.EntityType).HasMaxLength(50).IsRequired();
        // Because EntityType and EntityId have no foreign key, the database itself does not remove
        // attachment rows when the referenced record is deleted. The Sha256 index is not unique,
        // so the same file can be attached to several records. CloudAttachmentId is unique.
        b.Entity<DocumentAttachment>().Property(x => x.OriginalFileName).HasMaxLength(260).IsRequired();
        b.Entity<DocumentAttachment>().Property(x => x.StoredFileName).HasMaxLength(100).IsRequired();
        b.Entity<DocumentAttachment>().Property(x => x.ContentType).HasMaxLength(100).IsRequired();
        b.Entity<DocumentAttachment>().Property(x => x.Sha256).HasMaxLength(64).IsRequired();
        b.Entity<DocumentAttachment>().Property(x => x.Note).HasMaxLength(500);
        b.Entity<DocumentAttachment>().HasIndex(x => new { x.EntityType, x.EntityId });
        b.Entity<DocumentAttachment>().Property(x => x.CloudLastErrorCode).HasMaxLength(64);
        b.Entity<DocumentAttachment>().HasIndex(x => x.CloudAttachmentId).IsUnique();
        b.Entity<DocumentAttachment>().HasIndex(x => x.Sha256);

        // ITC reversal register. Concurrency token, (18,2) on every amount,
        // notes up to 500 and a unique index — one entry per stock adjustment.
        b.Entity<ItcReversalEntry>().Property(x => x.RowVersion).IsConcurrencyToken();
        // The return period is at most seven characters, and approval and rejection names at most
        // 100.
        b.Entity<ItcReversalEntry>().Property(x => x.GstRegistration).HasMaxLength(20);
        b.Entity<ItcReversalEntry>().Property(x => x.ReturnPeriod).HasMaxLength(7);
        b.Entity<ItcReversalEntry>().Property(x => x.RejectionReason).HasMaxLength(500);
        b.Entity<ItcReversalEntry>().Property(x => x.Notes).HasMaxLength(500);
        b.Entity<ItcReversalEntry>().Property(x => x.ApprovedBy).HasMaxLength(100);
        b.Entity<ItcReversalEntry>().Property(x => x.RejectedBy).HasMaxLength(100);
        b.Entity<ItcReversalEntry>().Property(x => x.Quantity).HasPrecision(18, 3);
        b.Entity<ItcReversalEntry>().Property(x => x.TaxableBasis).HasPrecision(18, 2);
        b.Entity<ItcReversalEntry>().Property(x => x.CgstAmount).HasPrecision(18, 2);
        b.Entity<ItcReversalEntry>().Property(x => x.SgstAmount).HasPrecision(18, 2);
        b.Entity<ItcReversalEntry>().Property(x => x.IgstAmount).HasPrecision(18, 2);
        b.Entity<ItcReversalEntry>().Property(x => x.CessAmount).HasPrecision(18, 2);
        // On SQLite, entries with no StockAdjustmentId are left out of this unique index, so only
        // linked entries are limited to one per adjustment. The (Status, ReturnPeriod) index
        // serves listings by period and state.
        var stockAdjustmentIndex = b.Entity<ItcReversalEntry>().HasIndex(x => x.StockAdjustmentId).IsUnique();
        if (Database.IsSqlite())
            stockAdjustmentIndex.HasFilter("[StockAdjustmentId] IS NOT NULL");
        b.Entity<ItcReversalEntry>().HasIndex(x => new { x.Status, x.ReturnPeriod });
        // An item with reversal entries can't be deleted. An entry's allocations are deleted with
        // the entry.
        b.Entity<ItcReversalEntry>()
            .HasOne(x => x.Item).WithMany().HasForeignKey(x => x.ItemId)
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<ItcReversalEntry>()
            .HasMany(x => x.Allocations).WithOne(x => x.Entry).HasForeignKey(x => x.ItcReversalEntryId)
            .OnDelete(DeleteBehavior.Cascade);

        // Allocations use the same scales as their entry, three decimals for quantity and two for
        // amounts, so allocated values add up in the same precision.
        b.Entity<ItcReversalAllocation>().Property(x => x.Quantity).HasPrecision(18, 3);
        b.Entity<ItcReversalAllocation>().Property(x => x.TaxableBasis).HasPrecision(18, 2);
        b.Entity<ItcReversalAllocation>().Property(x => x.CgstAmount).HasPrecision(18, 2);
        b.Entity<ItcReversalAllocation>().Property(x => x.SgstAmount).HasPrecision(18, 2);
        b.Entity<ItcReversalAllocation>().Property(x => x.IgstAmount).HasPrecision(18, 2);
        b.Entity<ItcReversalAllocation>().Property(x => x.CessAmount).HasPrecision(18, 2);

        // GSTR-2B reconciliation. Documents hang off the import and are
        // deleted with it.
        b.Entity<Gstr2bImport>().Property(x => x.RowVersion).IsConcurrencyToken();
        // The unique (CompanyId, SourceSha256) index stops the same file, judged by its hash, from
        // being imported twice for one company. The (company, period, IsCurrent) index finds the
        // current import for a return period.
        b.Entity<Gstr2bImport>().Property(x => x.ReturnPeriod).HasMaxLength(7).IsRequired();
        b.Entity<Gstr2bImport>().Property(x => x.RecipientGstin).HasMaxLength(15).IsRequired();
        b.Entity<Gstr2bImport>().Property(x => x.SourceFileName).HasMaxLength(260).IsRequired();
        b.Entity<Gstr2bImport>().Property(x => x.SourceSha256).HasMaxLength(64).IsRequired();
        b.Entity<Gstr2bImport>().Property(x => x.PortalVersion).HasMaxLength(30);
        b.Entity<Gstr2bImport>().HasIndex(x => new { x.CompanyId, x.SourceSha256 }).IsUnique();
        b.Entity<Gstr2bImport>().HasIndex(x => new { x.CompanyId, x.ReturnPeriod, x.IsCurrent });
        b.Entity<Gstr2bImport>()
            .HasOne(x => x.Company).WithMany().HasForeignKey(x => x.CompanyId)
            .OnDelete(DeleteBehavior.Cascade);
        b.Entity<Gstr2bImport>()
            .HasMany(x => x.Documents).WithOne(x => x.Import).HasForeignKey(x => x.Gstr2bImportId)
            .OnDelete(DeleteBehavior.Cascade);

        b.Entity<Gstr2bDocument>().Property(x => x.RowVersion).IsConcurrencyToken();
        // Documents are indexed by import, supplier GSTIN and number for matching, but not
        // uniquely, so the same pair may appear more than once within one import.
        b.Entity<Gstr2bDocument>().Property(x => x.Section).HasMaxLength(20).IsRequired();
        b.Entity<Gstr2bDocument>().Property(x => x.SupplierGstin).HasMaxLength(15).IsRequired();
        b.Entity<Gstr2bDocument>().Property(x => x.SupplierName).HasMaxLength(200);
        b.Entity<Gstr2bDocument>().Property(x => x.DocumentNumber).HasMaxLength(50).IsRequired();
        b.Entity<Gstr2bDocument>().Property(x => x.PortalItcReason).HasMaxLength(500);
        b.Entity<Gstr2bDocument>().Property(x => x.ResolutionNote).HasMaxLength(500);
        b.Entity<Gstr2bDocument>().Property(x => x.ResolvedBy).HasMaxLength(100);
        b.Entity<Gstr2bDocument>().HasIndex(x => new { x.Gstr2bImportId, x.SupplierGstin, x.DocumentNumber });
        b.Entity<Gstr2bDocument>().HasIndex(x => new { x.MatchStatus, x.Resolution });
        // Deleting a matched purchase invoice only clears PurchaseInvoiceId on the 2B document,
        // which keeps the portal record.
        b.Entity<Gstr2bDocument>()
            .HasOne(x => x.PurchaseInvoice).WithMany().HasForeignKey(x => x.PurchaseInvoiceId)
            .OnDelete(DeleteBehavior.SetNull);

        // WhatsApp delivery. Consent is stored separately from message success/failure.
        b.Entity<WhatsAppConsent>().Property(x => x.NormalizedPhone).HasMaxLength(15).IsRequired();
        b.Entity<WhatsAppConsent>().Property(x => x.Source).HasMaxLength(50).IsRequired();
        b.Entity<WhatsAppConsent>().HasIndex(x => x.NormalizedPhone).IsUnique();
        b.Entity<WhatsAppConsent>()
            .HasOne(x => x.Party)
            .WithMany()
            .HasForeignKey(x => x.PartyId)
            .OnDelete(DeleteBehavior.SetNull);

        // The unique ClientRequestId means a repeated send request can't enqueue a second message.
        // The (Status, NextAttemptAt) index finds messages due for delivery, and the (type, id,
        // phone) index finds what was sent for one document to one number.
        b.Entity<WhatsAppOutboxMessage>().Property(x => x.DocumentNumber).HasMaxLength(50).IsRequired();
        b.Entity<WhatsAppOutboxMessage>().Property(x => x.RecipientPhone).HasMaxLength(15).IsRequired();
        b.Entity<WhatsAppOutboxMessage>().Property(x => x.AttachmentPath).HasMaxLength(1000);
        b.Entity<WhatsAppOutboxMessage>().Property(x => x.ProviderMessageId).HasMaxLength(200);
        b.Entity<WhatsAppOutboxMessage>().Property(x => x.LastError).HasMaxLength(1000);
        b.Entity<WhatsAppOutboxMessage>().HasIndex(x => x.ClientRequestId).IsUnique();
        b.Entity<WhatsAppOutboxMessage>().HasIndex(x => new { x.Status, x.NextAttemptAt });
        b.Entity<WhatsAppOutboxMessage>().HasIndex(x => new { x.DocumentType, x.DocumentId, x.RecipientPhone });
        // Deleting a party keeps its outbox messages and clears their PartyId.
        b.Entity<WhatsAppOutboxMessage>()
            .HasOne(x => x.Party)
            .WithMany()
            .HasForeignKey(x => x.PartyId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
