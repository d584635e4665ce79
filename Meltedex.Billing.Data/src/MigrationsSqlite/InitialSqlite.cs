/*
 * Creates the tables as they stood before every later migration: each table of the model except
 * CompanyGstSchemePeriods, CloudFirmLinks and ImportMigrationPlans, which later migrations create,
 * and without the columns and indexes later migrations add. Applied with all the others to a new
 * file, it leaves the schema the model describes. Down drops the tables in reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Meltedex.Billing.Data.MigrationsSqlite
{
    /// <inheritdoc />
    [DbContext(typeof(BillingDbContext))]
    [Migration("20260801000000_InitialSqlite")]
    public partial class InitialSqlite : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // AuditLogs is the first table created and the last one Down drops. Each table in this
            // migration opens the same way: an INTEGER Id marked Sqlite:Autoincrement, so SQLite
            // keeps ids rising and never hands out the id of a deleted row again. Here only Action
            // and Entity are required text; Username, Machine, Reference and Detail may be NULL,
            // as the AuditLog properties allow.
            migrationBuilder.CreateTable(
                name: "AuditLogs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    At = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Username = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Machine = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Action = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    Entity = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    Reference = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Detail = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the whole primary key. IX_AuditLogs_At, created further down, is the
                    // table's only other index and is not unique, so two entries may share one
                    // timestamp.
                    table.PrimaryKey("PK_AuditLogs", x => x.Id);
                });

            // Holds each change with a Sequence and an OperationId, and indexes created later in
            // Up make both unique. The payload itself is not kept, only its SHA-256 text in a
            // 64-character column, which is the length of a SHA-256 hash written as hex.
            migrationBuilder.CreateTable(
                name: "CloudChangeEvents",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    OperationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CommandType = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    AggregateType = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    AggregateId = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    PayloadSha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CloudChangeEvents", x => x.Id);
                });

            // Holds a NextSequence counter per SingletonKey. The unique index on SingletonKey
            // created below lets at most one row hold each key value, so two rows cannot both act
            // as the counter for the same key.
            migrationBuilder.CreateTable(
                name: "CloudChangeSequences",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SingletonKey = table.Column<int>(type: "INTEGER", nullable: false),
                    NextSequence = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CloudChangeSequences", x => x.Id);
                });

            // The cutover tables from here through CloudCutoverStockRows group their rows by
            // SnapshotId. None of them has a foreign key, either to another cutover table or to
            // CloudCutovers, so deleting a cutover header leaves its rows in place, and rows of
            // different snapshots are kept apart only by SnapshotId and the unique indexes that
            // lead with it. Quantity is kept at scale 3 and Mrp and CostBasis at scale 4.
            migrationBuilder.CreateTable(
                name: "CloudCutoverBatchRows",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SnapshotId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BatchSyncId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ItemSyncId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Quantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    ExpiryDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Mrp = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    CostBasis = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false)
                },
                constraints: table =>
                {
                    // The precision and scale on the decimal columns live only in the model. Each
                    // column type is plain TEXT, so SQLite itself stores whatever decimal text it
                    // is given, with no rounding or limit.
                    table.PrimaryKey("PK_CloudCutoverBatchRows", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "CloudCutoverDocumentLineRows",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SnapshotId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DocumentSyncId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LineNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    ItemSyncId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BatchSyncId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Quantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    Rate = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    Taxable = table.Column<decimal>(type: "TEXT", nullable: false),
                    CgstRate = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    SgstRate = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    IgstRate = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    CessRate = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    LineTotal = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CloudCutoverDocumentLineRows", x => x.Id);
                });

            // One row per document per snapshot, carrying GrandTotal, SettledAmount and
            // Outstanding as three separate required columns. The schema does not tie Outstanding
            // to the other two, so how they relate is kept by whatever writes the rows.
            // VoucherType is stored as an integer and DocumentDate as DateOnly text.
            migrationBuilder.CreateTable(
                name: "CloudCutoverDocumentRows",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SnapshotId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DocumentSyncId = table.Column<Guid>(type: "TEXT", nullable: false),
                    VoucherType = table.Column<int>(type: "INTEGER", nullable: false),
                    DocumentNumber = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    DocumentDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    PartySyncId = table.Column<Guid>(type: "TEXT", nullable: false),
                    GrandTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    SettledAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Outstanding = table.Column<decimal>(type: "TEXT", nullable: false),
                    ReturnEligible = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CloudCutoverDocumentRows", x => x.Id);
                });

            // Failures recorded against a snapshot. The index on SnapshotId created below is not
            // unique, so one snapshot can hold any number of failures, each with a required Code
            // of up to 60 and a Detail of up to 400 characters in the model.
            migrationBuilder.CreateTable(
                name: "CloudCutoverFailures",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SnapshotId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    Detail = table.Column<string>(type: "TEXT", maxLength: 400, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CloudCutoverFailures", x => x.Id);
                });

            // LedgerKey, up to 220 characters in the model, identifies each ledger row within a
            // snapshot and is unique together with SnapshotId. SystemLedgerName, UserLedgerName
            // and UserLedgerGroupName are all nullable, so the schema leaves it to the writer
            // which of them a row fills. Debit and Credit are separate required columns.
            migrationBuilder.CreateTable(
                name: "CloudCutoverLedgerRows",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SnapshotId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LedgerKey = table.Column<string>(type: "TEXT", maxLength: 220, nullable: false),
                    SystemLedgerName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    UserLedgerName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    UserLedgerGroupName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Debit = table.Column<decimal>(type: "TEXT", nullable: false),
                    Credit = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CloudCutoverLedgerRows", x => x.Id);
                });

            // A snapshot's pages are identified by PageKind and PageNumber, each with its
            // ContentHash in 64 characters. The unique index on all three columns refuses a second
            // page 2 of one kind in the same snapshot, while page 2 of another kind is allowed.
            migrationBuilder.CreateTable(
                name: "CloudCutoverPages",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SnapshotId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PageKind = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    PageNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    ContentHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CloudCutoverPages", x => x.Id);
                });

            // Receivable and Payable for one party in one snapshot, keyed by the party's sync
            // identity rather than its local Id. The unique index below allows a single row per
            // party per snapshot.
            migrationBuilder.CreateTable(
                name: "CloudCutoverPartyRows",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SnapshotId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PartySyncId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Receivable = table.Column<decimal>(type: "TEXT", nullable: false),
                    Payable = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CloudCutoverPartyRows", x => x.Id);
                });

            // The cutover header, one row per SnapshotId as a unique index enforces, tying a
            // snapshot to a CloudFirmId and a SourceDatabaseId. State is an integer whose values
            // this migration does not define. Of all the cutover tables, only this one has a
            // RowVersion column.
            migrationBuilder.CreateTable(
                name: "CloudCutovers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SnapshotId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CloudFirmId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourceDatabaseId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ContentHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Diagnostics = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "BLOB", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CloudCutovers", x => x.Id);
                });

            // A number series carried in a snapshot, identified by AssignmentId within it.
            // SeriesKey, Prefix and Suffix are all required, so a series without a prefix or
            // suffix has to store an empty string rather than NULL.
            migrationBuilder.CreateTable(
                name: "CloudCutoverSeriesRows",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SnapshotId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AssignmentId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SeriesKey = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Prefix = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Suffix = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CloudCutoverSeriesRows", x => x.Id);
                });

            // Quantity and Value per item sync identity per snapshot. The unique (SnapshotId,
            // ItemSyncId) index below means each item has a single stock row in a snapshot, so all
            // of that item's stock goes into that row.
            migrationBuilder.CreateTable(
                name: "CloudCutoverStockRows",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SnapshotId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ItemSyncId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Quantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    Value = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CloudCutoverStockRows", x => x.Id);
                });

            // A device is known both by DeviceId and by a DeviceCode of up to 12 characters in the
            // model, each unique below, so no two registrations share either one.
            // OfflineDocumentSeries, created later, points here with Restrict, so a registration
            // that still owns any series cannot be deleted.
            migrationBuilder.CreateTable(
                name: "CloudDeviceRegistrations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DeviceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DeviceCode = table.Column<string>(type: "TEXT", maxLength: 12, nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    RegisteredAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSeenAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    OfflineLeaseExpiresAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ModifiedBy = table.Column<string>(type: "TEXT", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "BLOB", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    // RowVersion on this table, as on every table in this migration that has one,
                    // is a nullable BLOB of up to 16 bytes in the model, so a newly inserted row
                    // may start without a value.
                    table.PrimaryKey("PK_CloudDeviceRegistrations", x => x.Id);
                });

            // One row per inbound event already applied. The unique indexes on OperationId and on
            // (CloudFirmId, Sequence) created below make a second insert of the same event fail,
            // so a repeated delivery cannot be recorded as applied twice. Unlike
            // CloudInboundDeferredEvents, this table keeps only the payload hash and not the
            // payload.
            migrationBuilder.CreateTable(
                name: "CloudInboundAppliedEvents",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    OperationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CloudFirmId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    OriginDeviceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CommandType = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    PayloadSha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    AppliedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CloudInboundAppliedEvents", x => x.Id);
                });

            // Carries the same identity columns as CloudInboundAppliedEvents and gets the same
            // pair of unique indexes, but also stores PayloadJson with no length limit, together
            // with the aggregate type and id. AggregateType allows 80 characters here and
            // AggregateId 120.
            migrationBuilder.CreateTable(
                name: "CloudInboundDeferredEvents",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    OperationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CloudFirmId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    OriginDeviceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CommandType = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    AggregateType = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    AggregateId = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    PayloadJson = table.Column<string>(type: "TEXT", nullable: false),
                    PayloadSha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    AppliedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CloudInboundDeferredEvents", x => x.Id);
                });

            // Failures per firm, device and sequence. ResolvedAtUtc is nullable and is the last
            // column of the index below; SQLite sorts NULL before any value in an ascending index,
            // so within one firm and device the rows with no ResolvedAtUtc come first. That index
            // is not unique, so one sequence can be recorded as failed more than once.
            migrationBuilder.CreateTable(
                name: "CloudInboundFailures",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CloudFirmId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DeviceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    OperationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    Detail = table.Column<string>(type: "TEXT", maxLength: 400, nullable: false),
                    FailedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ResolvedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CloudInboundFailures", x => x.Id);
                });

            // One cursor per firm and device pair, made unique below, holding LastAppliedSequence
            // as a 64-bit integer; LastAdvancedAtUtc is nullable, so a cursor can exist before it
            // has ever advanced.
            migrationBuilder.CreateTable(
                name: "CloudPullCursors",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CloudFirmId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DeviceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LastAppliedSequence = table.Column<long>(type: "INTEGER", nullable: false),
                    LastAdvancedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "BLOB", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CloudPullCursors", x => x.Id);
                });

            // One receipt per OperationId, unique below. AggregateId allows 100 characters here,
            // against 120 in CloudChangeEvents and the two inbound event tables. The non-unique
            // (DeviceId, Id) index keeps each device's receipts in Id order.
            migrationBuilder.CreateTable(
                name: "CloudSyncInboxReceipts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    OperationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DeviceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CommandType = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    AggregateType = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    AggregateId = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    PayloadSha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    AcknowledgementStatus = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    ServerVersion = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "BLOB", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CloudSyncInboxReceipts", x => x.Id);
                });

            // Outgoing sync messages with their payload, hash, attempt count and acknowledgement
            // fields. OperationId is unique below, so a second message for the same operation
            // fails at insert. The (Status, NextAttemptAtUtc) index groups messages by status and
            // orders each group by next attempt time, with NULL times first.
            migrationBuilder.CreateTable(
                name: "CloudSyncOutboxMessages",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    OperationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DeviceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CommandType = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    AggregateType = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    AggregateId = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    PayloadJson = table.Column<string>(type: "TEXT", nullable: false),
                    PayloadSha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    AttemptCount = table.Column<int>(type: "INTEGER", nullable: false),
                    NextAttemptAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastAttemptAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastErrorCode = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                    AcknowledgedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    AcknowledgedServerVersion = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ModifiedBy = table.Column<string>(type: "TEXT", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "BLOB", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    // Status is stored as an integer and AttemptCount has no default here, so each
                    // insert must supply both; LastErrorCode, the acknowledgement columns and the
                    // attempt times are all nullable.
                    table.PrimaryKey("PK_CloudSyncOutboxMessages", x => x.Id);
                });

            // Companies has no foreign keys of its own. FinancialYears and Gstr2bImports point
            // here with Cascade, so deleting a company also deletes its years and imports and,
            // through those, their NumberSeries, OfflineDocumentSeries and Gstr2bDocuments rows.
            // StateCode is required and limited to 2 characters in the model, Gstin to 15.
            // SecondaryLanguageCode defaults to "hi-IN" for rows inserted without it, and
            // DefaultOpdFee is a required decimal.
            migrationBuilder.CreateTable(
                name: "Companies",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    StateCode = table.Column<string>(type: "TEXT", maxLength: 2, nullable: false),
                    Gstin = table.Column<string>(type: "TEXT", maxLength: 15, nullable: true),
                    Pan = table.Column<string>(type: "TEXT", nullable: true),
                    Phone = table.Column<string>(type: "TEXT", nullable: true),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    Address = table.Column<string>(type: "TEXT", nullable: true),
                    City = table.Column<string>(type: "TEXT", nullable: true),
                    Pincode = table.Column<string>(type: "TEXT", nullable: true),
                    LogoPath = table.Column<string>(type: "TEXT", nullable: true),
                    BusinessType = table.Column<int>(type: "INTEGER", nullable: false),
                    GstScheme = table.Column<int>(type: "INTEGER", nullable: false),
                    BooksLockedUpto = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SecondaryLanguageCode = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true, defaultValue: "hi-IN"),
                    DefaultItemCategory = table.Column<string>(type: "TEXT", nullable: true),
                    DefaultOpdFee = table.Column<decimal>(type: "TEXT", nullable: false),
                    InvoiceTerms = table.Column<string>(type: "TEXT", nullable: true),
                    InvoiceTemplateJson = table.Column<string>(type: "TEXT", nullable: true),
                    ItemEntryOptionsJson = table.Column<string>(type: "TEXT", nullable: true),
                    WhatsAppSettingsJson = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ModifiedBy = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // InvoiceTemplateJson, ItemEntryOptionsJson and WhatsAppSettingsJson are plain
                    // TEXT, so the database does not check their content; any shape they must have
                    // is kept by the code that reads and writes them.
                    table.PrimaryKey("PK_Companies", x => x.Id);
                });

            // Attachments name their owner by EntityType text and EntityId number, with no foreign
            // key, so any table can own attachments, and deleting the owner leaves its attachment
            // rows behind. The composite index below finds all attachments of one owner. Sha256
            // takes 64 characters and SizeBytes a 64-bit count.
            migrationBuilder.CreateTable(
                name: "DocumentAttachments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EntityType = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    EntityId = table.Column<int>(type: "INTEGER", nullable: false),
                    OriginalFileName = table.Column<string>(type: "TEXT", maxLength: 260, nullable: false),
                    StoredFileName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    ContentType = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    SizeBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    Sha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Note = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DocumentAttachments", x => x.Id);
                });

            // Links an invoice, named by InvoiceType and InvoiceId, to the document that settled
            // it, named by SettledByType and SettledById, with the Amount applied. None of these
            // ids has a foreign key; the two composite indexes below allow lookups from either
            // side, from the invoice or from the settling document.
            migrationBuilder.CreateTable(
                name: "InvoiceSettlements",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    InvoiceType = table.Column<int>(type: "INTEGER", nullable: false),
                    InvoiceId = table.Column<int>(type: "INTEGER", nullable: false),
                    SettledByType = table.Column<int>(type: "INTEGER", nullable: false),
                    SettledById = table.Column<int>(type: "INTEGER", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InvoiceSettlements", x => x.Id);
                });

            // Starts with only Id, Name and CreatedAt. AddItemCategorySyncIdentity later adds
            // SyncId, SyncChangeSequence and SyncRevision. Name has no index here, so this schema
            // accepts two categories with the same name. Items point here with SetNull.
            migrationBuilder.CreateTable(
                name: "ItemCategories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ItemCategories", x => x.Id);
                });

            // Status defaults to 1 for a row inserted without one; PaymentVouchers and
            // ReceiptVouchers get the same default. The voucher's lines live in
            // JournalVoucherLines, which cascade from this table. RowVersion is present here.
            migrationBuilder.CreateTable(
                name: "JournalVouchers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    VoucherNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    VoucherDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FinancialYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    Narration = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ModifiedBy = table.Column<string>(type: "TEXT", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "BLOB", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_JournalVouchers", x => x.Id);
                });

            // Groups form a tree through ParentGroupId, which is nullable so a top-level group has
            // no parent. Nature is an integer whose values this migration does not define.
            migrationBuilder.CreateTable(
                name: "LedgerGroups",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Nature = table.Column<int>(type: "INTEGER", nullable: false),
                    ParentGroupId = table.Column<int>(type: "INTEGER", nullable: true),
                    IsSystem = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LedgerGroups", x => x.Id);
                    // Self-reference with Restrict: a group that still has child groups cannot be
                    // deleted, so a branch has to be removed from its leaves upward. Ledgers point
                    // at groups with Restrict as well, so a group holding ledgers also stays.
                    table.ForeignKey(
                        name: "FK_LedgerGroups_LedgerGroups_ParentGroupId",
                        column: x => x.ParentGroupId,
                        principalTable: "LedgerGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each exception has its own ExceptionId, unique below. The other unique index, on
            // (SeriesAssignmentId, DocumentNumber, RefusedDocumentSyncId, Type), includes a
            // nullable column, and SQLite counts NULLs as distinct in a unique index, so two rows
            // that agree on the other three columns and both have NULL RefusedDocumentSyncId do
            // not collide. FinancialYearId has no foreign key here.
            migrationBuilder.CreateTable(
                name: "MobileDocumentNumberExceptions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ExceptionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DeviceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SeriesAssignmentId = table.Column<Guid>(type: "TEXT", nullable: false),
                    FinancialYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    DocumentType = table.Column<int>(type: "INTEGER", nullable: false),
                    DocumentNumber = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    RefusedDocumentSyncId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    ReplacementDocumentNumber = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    ReasonCode = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    Note = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MobileDocumentNumberExceptions", x => x.Id);
                });

            // JobId is unique. Sha256 is indexed but not unique, so the same file content can
            // start more than one job. State is stored as TEXT rather than an integer, and the
            // (State, CreatedAt) index orders the jobs of one state by creation time.
            migrationBuilder.CreateTable(
                name: "PurchaseExtractionJobs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    JobId = table.Column<Guid>(type: "TEXT", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ContentType = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Sha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    State = table.Column<string>(type: "TEXT", nullable: false),
                    ErrorCode = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PurchaseExtractionJobs", x => x.Id);
                });

            // Role names are unique below. RolePermissions cascade from a role while Users
            // restrict, so a role can be deleted only once no user holds it, and its permission
            // rows then go with it.
            migrationBuilder.CreateTable(
                name: "Roles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    IsSystem = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Roles", x => x.Id);
                });

            // Four rate columns with no precision given. Items point at a slab with Restrict, so a
            // slab used by any item cannot be deleted.
            migrationBuilder.CreateTable(
                name: "TaxSlabs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    CgstRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    SgstRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    IgstRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    CessRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaxSlabs", x => x.Id);
                });

            // Symbol is required and limited to 10 characters in the model, while Name is
            // optional. AddUnitSyncIdentity later adds a unique SyncId. Items point here through
            // PrimaryUnitId with Restrict.
            migrationBuilder.CreateTable(
                name: "Units",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Symbol = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Units", x => x.Id);
                });

            // Created right after the tables with no dependencies because it references Companies.
            // StartDate and EndDate are both required, and IsCurrent and IsLocked are plain flags.
            // AddMasterSyncIdentity later adds SyncId to this table.
            migrationBuilder.CreateTable(
                name: "FinancialYears",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    Label = table.Column<string>(type: "TEXT", nullable: false),
                    StartDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EndDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsCurrent = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsLocked = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ModifiedBy = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FinancialYears", x => x.Id);
                    // Cascade: deleting a company deletes its financial years, and those deletes
                    // in turn remove the years' NumberSeries and OfflineDocumentSeries rows, which
                    // cascade from FinancialYears.
                    table.ForeignKey(
                        name: "FK_FinancialYears_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each import records the source file's SHA-256 and is unique per company on it, so
            // importing the same file again for one company fails at insert, while another company
            // may import the same file. The (CompanyId, ReturnPeriod, IsCurrent) index is not
            // unique. ReturnPeriod is limited to 7 characters in the model.
            migrationBuilder.CreateTable(
                name: "Gstr2bImports",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: false),
                    ReturnPeriod = table.Column<string>(type: "TEXT", maxLength: 7, nullable: false),
                    RecipientGstin = table.Column<string>(type: "TEXT", maxLength: 15, nullable: false),
                    SourceFileName = table.Column<string>(type: "TEXT", maxLength: 260, nullable: false),
                    SourceSha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    PortalVersion = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    PortalGeneratedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ImportedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsCurrent = table.Column<bool>(type: "INTEGER", nullable: false),
                    UnsupportedDocumentCount = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "BLOB", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Gstr2bImports", x => x.Id);
                    // Cascade: deleting a company deletes its imports, and Gstr2bDocuments cascade
                    // from each import in turn.
                    table.ForeignKey(
                        name: "FK_Gstr2bImports_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Name is unique across all ledgers, not per group, so two groups cannot each hold a
            // ledger with the same name. AddLedgerSyncIdentity later adds SyncId and SyncRevision.
            // Many tables below point at a ledger with Restrict, so a ledger in use by any of them
            // cannot be deleted.
            migrationBuilder.CreateTable(
                name: "Ledgers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    LedgerGroupId = table.Column<int>(type: "INTEGER", nullable: false),
                    OpeningBalance = table.Column<decimal>(type: "TEXT", nullable: false),
                    OpeningBalanceType = table.Column<int>(type: "INTEGER", nullable: false),
                    IsBankCash = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsPartyLedger = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsSystem = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ModifiedBy = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Ledgers", x => x.Id);
                    // Restrict: a ledger group that still holds a ledger cannot be deleted.
                    table.ForeignKey(
                        name: "FK_Ledgers_LedgerGroups_LedgerGroupId",
                        column: x => x.LedgerGroupId,
                        principalTable: "LedgerGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // One row per role and module: the unique (RoleId, ModuleKey) index refuses a second
            // row for the same pair, so changing a role's rights in a module means updating its
            // row rather than adding one.
            migrationBuilder.CreateTable(
                name: "RolePermissions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    RoleId = table.Column<int>(type: "INTEGER", nullable: false),
                    ModuleKey = table.Column<string>(type: "TEXT", nullable: false),
                    CanView = table.Column<bool>(type: "INTEGER", nullable: false),
                    CanCreate = table.Column<bool>(type: "INTEGER", nullable: false),
                    CanEdit = table.Column<bool>(type: "INTEGER", nullable: false),
                    CanDelete = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RolePermissions", x => x.Id);
                    // Cascade: deleting a role deletes its permission rows with it.
                    table.ForeignKey(
                        name: "FK_RolePermissions_Roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "Roles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Username is unique below and limited to 50 characters in the model. The User class
            // declares more than is created here, such as QuickPinHash, QuickPinFailedAttempts and
            // the cloud account and owner ids; this table starts without those columns.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Username = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    FullName = table.Column<string>(type: "TEXT", nullable: true),
                    PasswordHash = table.Column<string>(type: "TEXT", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    RoleId = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ModifiedBy = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                    // Restrict: a role cannot be deleted while any user holds it.
                    table.ForeignKey(
                        name: "FK_Users_Roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "Roles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The widest master table. In the model, the rates and Mrp are at scale 4, the stock
            // quantities at scale 3, and MrpDiscountPercent at precision 5 and scale 2;
            // WholesaleRate and OpeningStockValue carry none. AskSecondImei defaults to true for
            // rows inserted without it. AddMasterSyncIdentity later adds SyncId. The table has a
            // RowVersion column, and CategoryId is the only optional master link.
            migrationBuilder.CreateTable(
                name: "Items",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ItemCode = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    ItemName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Barcode = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    SearchAlias = table.Column<string>(type: "TEXT", nullable: true),
                    HsnCode = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true),
                    CategoryId = table.Column<int>(type: "INTEGER", nullable: true),
                    PrimaryUnitId = table.Column<int>(type: "INTEGER", nullable: false),
                    TaxSlabId = table.Column<int>(type: "INTEGER", nullable: false),
                    IsService = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    TrackBatches = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialTracking = table.Column<int>(type: "INTEGER", nullable: false),
                    AskSecondImei = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    PackName = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    UnitsPerPack = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    PurchaseRate = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    SaleRate = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    Mrp = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    WholesaleRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    SalePriceMethod = table.Column<int>(type: "INTEGER", nullable: false),
                    MrpDiscountPercent = table.Column<decimal>(type: "TEXT", precision: 5, scale: 2, nullable: false),
                    SalePriceTaxMode = table.Column<int>(type: "INTEGER", nullable: false),
                    ReorderLevel = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    CurrentStockQty = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    OpeningStockQty = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    OpeningStockValue = table.Column<decimal>(type: "TEXT", nullable: false),
                    OpeningStockDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RackLocation = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    DosageForm = table.Column<string>(type: "TEXT", nullable: true),
                    WarrantyMonths = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ModifiedBy = table.Column<string>(type: "TEXT", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "BLOB", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Items", x => x.Id);
                    // SetNull: deleting a category keeps its items and sets their CategoryId to
                    // NULL, which the nullable column allows.
                    table.ForeignKey(
                        name: "FK_Items_ItemCategories_CategoryId",
                        column: x => x.CategoryId,
                        principalTable: "ItemCategories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // Restrict: a tax slab in use by any item cannot be deleted.
                    table.ForeignKey(
                        name: "FK_Items_TaxSlabs_TaxSlabId",
                        column: x => x.TaxSlabId,
                        principalTable: "TaxSlabs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict on the primary unit, so a unit that any item uses cannot be
                    // deleted.
                    table.ForeignKey(
                        name: "FK_Items_Units_PrimaryUnitId",
                        column: x => x.PrimaryUnitId,
                        principalTable: "Units",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // One series per financial year and series type, unique below. For example, a second
            // row for year 3 with the same SeriesType is refused, while that type in year 4 is
            // allowed. Prefix and Suffix are optional here, unlike in OfflineDocumentSeries.
            migrationBuilder.CreateTable(
                name: "NumberSeries",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FinancialYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    SeriesType = table.Column<int>(type: "INTEGER", nullable: false),
                    Prefix = table.Column<string>(type: "TEXT", nullable: true),
                    Suffix = table.Column<string>(type: "TEXT", nullable: true),
                    NextNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    PadWidth = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NumberSeries", x => x.Id);
                    // Cascade: deleting a financial year deletes its number series.
                    table.ForeignKey(
                        name: "FK_NumberSeries_FinancialYears_FinancialYearId",
                        column: x => x.FinancialYearId,
                        principalTable: "FinancialYears",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Series handed to one device registration. Three unique indexes below: AssignmentId
            // alone, (FinancialYearId, SeriesType, Prefix, Suffix), and (FinancialYearId,
            // SeriesType, SeriesKey), so within one year and type two series can share neither a
            // prefix and suffix pair nor a key. Prefix and Suffix are required, so an empty affix
            // is stored as an empty string, which, unlike NULL, takes full part in the uniqueness
            // check.
            migrationBuilder.CreateTable(
                name: "OfflineDocumentSeries",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AssignmentId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CloudDeviceRegistrationId = table.Column<int>(type: "INTEGER", nullable: false),
                    FinancialYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    SeriesType = table.Column<int>(type: "INTEGER", nullable: false),
                    SeriesKey = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Prefix = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    Suffix = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    PadWidth = table.Column<int>(type: "INTEGER", nullable: false),
                    NextNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    LastAcceptedNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    ValidFromUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ValidUntilUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ModifiedBy = table.Column<string>(type: "TEXT", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "BLOB", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OfflineDocumentSeries", x => x.Id);
                    // Restrict: a device registration cannot be deleted while it still owns a
                    // series.
                    table.ForeignKey(
                        name: "FK_OfflineDocumentSeries_CloudDeviceRegistrations_CloudDeviceRegistrationId",
                        column: x => x.CloudDeviceRegistrationId,
                        principalTable: "CloudDeviceRegistrations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade, the opposite rule to the registration key above: deleting the year
                    // removes its series, while deleting the registration is refused as long as
                    // any remain.
                    table.ForeignKey(
                        name: "FK_OfflineDocumentSeries_FinancialYears_FinancialYearId",
                        column: x => x.FinancialYearId,
                        principalTable: "FinancialYears",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each line carries both DebitAmount and CreditAmount, and both are required. The
            // schema does not check that one of them is zero or that a voucher's lines balance;
            // those rules are kept by whatever writes the lines.
            migrationBuilder.CreateTable(
                name: "JournalVoucherLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    JournalVoucherId = table.Column<int>(type: "INTEGER", nullable: false),
                    LedgerId = table.Column<int>(type: "INTEGER", nullable: false),
                    DebitAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreditAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Narration = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_JournalVoucherLines", x => x.Id);
                    // Cascade: deleting a journal voucher deletes its lines.
                    table.ForeignKey(
                        name: "FK_JournalVoucherLines_JournalVouchers_JournalVoucherId",
                        column: x => x.JournalVoucherId,
                        principalTable: "JournalVouchers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict: a ledger named on any journal line cannot be deleted.
                    table.ForeignKey(
                        name: "FK_JournalVoucherLines_Ledgers_LedgerId",
                        column: x => x.LedgerId,
                        principalTable: "Ledgers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Postings per ledger that point back at their source through VoucherType and
            // VoucherId, with no foreign key, so a source document and its postings are tied only
            // by those two numbers. The (VoucherType, VoucherId) index finds every posting of one
            // voucher, and (LedgerId, TransactionDate) orders one ledger's postings by date.
            migrationBuilder.CreateTable(
                name: "LedgerTransactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LedgerId = table.Column<int>(type: "INTEGER", nullable: false),
                    TransactionDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    VoucherType = table.Column<int>(type: "INTEGER", nullable: false),
                    VoucherId = table.Column<int>(type: "INTEGER", nullable: false),
                    VoucherNumber = table.Column<string>(type: "TEXT", nullable: true),
                    FinancialYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    DebitAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreditAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Narration = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LedgerTransactions", x => x.Id);
                    // Restrict: a ledger with any posting cannot be deleted.
                    table.ForeignKey(
                        name: "FK_LedgerTransactions_Ledgers_LedgerId",
                        column: x => x.LedgerId,
                        principalTable: "Ledgers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Every party must own a ledger: LedgerId is required and unique below, so one ledger
            // cannot back two parties. AddMasterSyncIdentity later adds SyncId. The document
            // tables below point at parties with Restrict, while the two WhatsApp tables use
            // SetNull. RowVersion is present here.
            migrationBuilder.CreateTable(
                name: "Parties",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    PartyType = table.Column<int>(type: "INTEGER", nullable: false),
                    LedgerId = table.Column<int>(type: "INTEGER", nullable: false),
                    ContactPerson = table.Column<string>(type: "TEXT", nullable: true),
                    Phone = table.Column<string>(type: "TEXT", nullable: true),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    Address = table.Column<string>(type: "TEXT", nullable: true),
                    City = table.Column<string>(type: "TEXT", nullable: true),
                    Pincode = table.Column<string>(type: "TEXT", nullable: true),
                    StateCode = table.Column<string>(type: "TEXT", maxLength: 2, nullable: true),
                    Gstin = table.Column<string>(type: "TEXT", maxLength: 15, nullable: true),
                    Pan = table.Column<string>(type: "TEXT", nullable: true),
                    CreditLimit = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreditDays = table.Column<int>(type: "INTEGER", nullable: false),
                    IsWholesale = table.Column<bool>(type: "INTEGER", nullable: false),
                    OpeningBalance = table.Column<decimal>(type: "TEXT", nullable: false),
                    OpeningBalanceType = table.Column<int>(type: "INTEGER", nullable: false),
                    IsSystem = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ModifiedBy = table.Column<string>(type: "TEXT", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "BLOB", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Parties", x => x.Id);
                    // Restrict: a party's ledger cannot be deleted while the party exists.
                    table.ForeignKey(
                        name: "FK_Parties_Ledgers_LedgerId",
                        column: x => x.LedgerId,
                        principalTable: "Ledgers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Only ItemId is bound by a foreign key; CompanyId, StockAdjustmentId, BatchId,
            // JournalVoucherId and CorrectsEntryId are plain nullable integers. StockAdjustmentId
            // is unique only where it is set, through the filtered index below, so a stock
            // adjustment can have at most one reversal while any number of reversals have none.
            migrationBuilder.CreateTable(
                name: "ItcReversals",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompanyId = table.Column<int>(type: "INTEGER", nullable: true),
                    GstRegistration = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    StockAdjustmentId = table.Column<int>(type: "INTEGER", nullable: true),
                    ItemId = table.Column<int>(type: "INTEGER", nullable: false),
                    BatchId = table.Column<int>(type: "INTEGER", nullable: true),
                    Quantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    Reason = table.Column<int>(type: "INTEGER", nullable: false),
                    AdjustmentDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    AvailedStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    IsEstimated = table.Column<bool>(type: "INTEGER", nullable: false),
                    TaxableBasis = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    CgstAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    SgstAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    IgstAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    CessAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ReturnPeriod = table.Column<string>(type: "TEXT", maxLength: 7, nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    JournalVoucherId = table.Column<int>(type: "INTEGER", nullable: true),
                    PostedDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ApprovedBy = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    ApprovedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RejectedBy = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    RejectedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RejectionReason = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    CorrectsEntryId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ModifiedBy = table.Column<string>(type: "TEXT", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "BLOB", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    // Every amount column in this table is at scale 2 in the model, unlike the
                    // rate columns elsewhere at scale 4.
                    table.PrimaryKey("PK_ItcReversals", x => x.Id);
                    // Restrict: an item with any reversal cannot be deleted.
                    table.ForeignKey(
                        name: "FK_ItcReversals_Items_ItemId",
                        column: x => x.ItemId,
                        principalTable: "Items",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Unique on (ItemId, BatchNumber, ExpiryDate): batch B1 of one item may exist with two
            // different expiry dates, but not twice with the same one. ExpiryDate is nullable, and
            // SQLite counts NULLs as distinct in a unique index. AddMasterSyncIdentity later adds
            // SyncId.
            migrationBuilder.CreateTable(
                name: "ItemBatches",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ItemId = table.Column<int>(type: "INTEGER", nullable: false),
                    BatchNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    ExpiryDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Mrp = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    Quantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ItemBatches", x => x.Id);
                    // Restrict: an item that still has batches cannot be deleted.
                    table.ForeignKey(
                        name: "FK_ItemBatches_Items_ItemId",
                        column: x => x.ItemId,
                        principalTable: "Items",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Number is unique per item below, while Number2 is indexed but not unique. Separate
            // single-column indexes on Number and Number2 let a serial be found without knowing
            // its item.
            migrationBuilder.CreateTable(
                name: "ItemSerials",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ItemId = table.Column<int>(type: "INTEGER", nullable: false),
                    Number = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Number2 = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ItemSerials", x => x.Id);
                    // Restrict: an item with serials cannot be deleted; movements cascade from the
                    // serial instead.
                    table.ForeignKey(
                        name: "FK_ItemSerials_Items_ItemId",
                        column: x => x.ItemId,
                        principalTable: "Items",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The output item is bound by Restrict, and the input lines live in ProductionInputs,
            // which cascade from this table. OutputQty is at scale 3 and TotalCost has no
            // precision.
            migrationBuilder.CreateTable(
                name: "ProductionVouchers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    VoucherNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    VoucherDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FinancialYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    OutputItemId = table.Column<int>(type: "INTEGER", nullable: false),
                    OutputQty = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    TotalCost = table.Column<decimal>(type: "TEXT", nullable: false),
                    Narration = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "BLOB", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProductionVouchers", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ProductionVouchers_Items_OutputItemId",
                        column: x => x.OutputItemId,
                        principalTable: "Items",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each row is one movement with separate in and out quantities and values, all
            // required. ReferenceId and ReferenceNumber point at the source voucher with no
            // foreign key. The StockTransaction class declares CloudDocumentSyncId, which is not
            // created here. The (ItemId, TransactionDate) index orders one item's movements by
            // date.
            migrationBuilder.CreateTable(
                name: "StockTransactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ItemId = table.Column<int>(type: "INTEGER", nullable: false),
                    TransactionDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    TransactionType = table.Column<int>(type: "INTEGER", nullable: false),
                    ReferenceId = table.Column<int>(type: "INTEGER", nullable: true),
                    ReferenceNumber = table.Column<string>(type: "TEXT", nullable: true),
                    QtyIn = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    QtyOut = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    Rate = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    ValueIn = table.Column<decimal>(type: "TEXT", nullable: false),
                    ValueOut = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StockTransactions", x => x.Id);
                    // Restrict: an item with any stock movement cannot be deleted.
                    table.ForeignKey(
                        name: "FK_StockTransactions_Items_ItemId",
                        column: x => x.ItemId,
                        principalTable: "Items",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Tiers per item, unique on (ItemId, MinQuantity), so one item cannot have two tiers
            // starting at the same quantity. Mode is an integer whose values this migration does
            // not define.
            migrationBuilder.CreateTable(
                name: "WholesalePriceTiers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ItemId = table.Column<int>(type: "INTEGER", nullable: false),
                    MinQuantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    Mode = table.Column<int>(type: "INTEGER", nullable: false),
                    Value = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WholesalePriceTiers", x => x.Id);
                    // Cascade: deleting an item deletes its tiers, though the Restrict keys from
                    // batches, serials, stock movements and document lines refuse that delete
                    // while any of those rows exist.
                    table.ForeignKey(
                        name: "FK_WholesalePriceTiers_Items_ItemId",
                        column: x => x.ItemId,
                        principalTable: "Items",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // NoteNumber is unique per financial year below. AgainstSalesInvoiceId is a nullable
            // integer with no foreign key, so a note need not name an invoice. Unlike DebitNotes,
            // this table has BillDiscount.
            migrationBuilder.CreateTable(
                name: "CreditNotes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    NoteNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    NoteDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FinancialYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    PartyId = table.Column<int>(type: "INTEGER", nullable: false),
                    AgainstSalesInvoiceId = table.Column<int>(type: "INTEGER", nullable: true),
                    PlaceOfSupplyStateCode = table.Column<string>(type: "TEXT", nullable: true),
                    TaxType = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    BillDiscount = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalTaxable = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalCgst = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalSgst = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalIgst = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalCess = table.Column<decimal>(type: "TEXT", nullable: false),
                    RoundOff = table.Column<decimal>(type: "TEXT", nullable: false),
                    GrandTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    AmountInWords = table.Column<string>(type: "TEXT", nullable: true),
                    Narration = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ModifiedBy = table.Column<string>(type: "TEXT", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "BLOB", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CreditNotes", x => x.Id);
                    // Restrict: a party with any credit note cannot be deleted.
                    table.ForeignKey(
                        name: "FK_CreditNotes_Parties_PartyId",
                        column: x => x.PartyId,
                        principalTable: "Parties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Mirrors CreditNotes with AgainstPurchaseInvoiceId in place of the sales invoice,
            // adds IsInputTaxCreditEligible, and has no BillDiscount. NoteNumber is unique per
            // financial year.
            migrationBuilder.CreateTable(
                name: "DebitNotes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    NoteNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    NoteDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FinancialYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    PartyId = table.Column<int>(type: "INTEGER", nullable: false),
                    AgainstPurchaseInvoiceId = table.Column<int>(type: "INTEGER", nullable: true),
                    PlaceOfSupplyStateCode = table.Column<string>(type: "TEXT", nullable: true),
                    TaxType = table.Column<int>(type: "INTEGER", nullable: false),
                    IsInputTaxCreditEligible = table.Column<bool>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    TotalTaxable = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalCgst = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalSgst = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalIgst = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalCess = table.Column<decimal>(type: "TEXT", nullable: false),
                    RoundOff = table.Column<decimal>(type: "TEXT", nullable: false),
                    GrandTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    AmountInWords = table.Column<string>(type: "TEXT", nullable: true),
                    Narration = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ModifiedBy = table.Column<string>(type: "TEXT", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "BLOB", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DebitNotes", x => x.Id);
                    // Restrict: a party with any debit note cannot be deleted.
                    table.ForeignKey(
                        name: "FK_DebitNotes_Parties_PartyId",
                        column: x => x.PartyId,
                        principalTable: "Parties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Two foreign keys to Ledgers, the required expense ledger and the optional
            // PaidFromLedgerId, and one optional key to Parties, all Restrict. ExpenseNumber is
            // unique per financial year. The (Status, DueDate) index orders the entries of one
            // status by due date, with NULL due dates first.
            migrationBuilder.CreateTable(
                name: "ExpenseEntries",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ExpenseNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    ExpenseDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FinancialYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    ExpenseLedgerId = table.Column<int>(type: "INTEGER", nullable: false),
                    PartyId = table.Column<int>(type: "INTEGER", nullable: true),
                    SupplierBillNumber = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    SupplierBillDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DueDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    TaxType = table.Column<int>(type: "INTEGER", nullable: false),
                    ClaimInputTax = table.Column<bool>(type: "INTEGER", nullable: false),
                    GstRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    TaxableAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CgstAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    SgstAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    IgstAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    PaidNowAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    PaymentMode = table.Column<int>(type: "INTEGER", nullable: false),
                    PaidFromLedgerId = table.Column<int>(type: "INTEGER", nullable: true),
                    Narration = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ModifiedBy = table.Column<string>(type: "TEXT", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "BLOB", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExpenseEntries", x => x.Id);
                    // Restrict on the expense ledger.
                    table.ForeignKey(
                        name: "FK_ExpenseEntries_Ledgers_ExpenseLedgerId",
                        column: x => x.ExpenseLedgerId,
                        principalTable: "Ledgers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict on the optional paying ledger; a NULL PaidFromLedgerId refers to no
                    // ledger and is not checked.
                    table.ForeignKey(
                        name: "FK_ExpenseEntries_Ledgers_PaidFromLedgerId",
                        column: x => x.PaidFromLedgerId,
                        principalTable: "Ledgers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict on the optional party.
                    table.ForeignKey(
                        name: "FK_ExpenseEntries_Parties_PartyId",
                        column: x => x.PartyId,
                        principalTable: "Parties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // BankCashLedgerId and the optional PartyId are foreign keys with Restrict;
            // AgainstLedgerId is a required integer. Status defaults to 1, as in JournalVouchers.
            // Split payments live in AccountPaymentParts, which cascade from this table.
            migrationBuilder.CreateTable(
                name: "PaymentVouchers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    VoucherNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    VoucherDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FinancialYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    PartyId = table.Column<int>(type: "INTEGER", nullable: true),
                    AgainstLedgerId = table.Column<int>(type: "INTEGER", nullable: false),
                    BankCashLedgerId = table.Column<int>(type: "INTEGER", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    PaymentMode = table.Column<int>(type: "INTEGER", nullable: false),
                    RefNumber = table.Column<string>(type: "TEXT", nullable: true),
                    Narration = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ModifiedBy = table.Column<string>(type: "TEXT", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "BLOB", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PaymentVouchers", x => x.Id);
                    // Restrict: a bank or cash ledger used by any payment cannot be deleted.
                    table.ForeignKey(
                        name: "FK_PaymentVouchers_Ledgers_BankCashLedgerId",
                        column: x => x.BankCashLedgerId,
                        principalTable: "Ledgers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict on the optional party.
                    table.ForeignKey(
                        name: "FK_PaymentVouchers_Parties_PartyId",
                        column: x => x.PartyId,
                        principalTable: "Parties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // InvoiceNumber is unique per financial year. CloudDocumentSyncId is nullable yet
            // unique below, so any number of invoices can hold NULL while one cloud id marks one
            // invoice only. ReplacedByPurchaseInvoiceId is indexed but has no foreign key.
            // PaidNowAmount is at scale 2 in the model.
            migrationBuilder.CreateTable(
                name: "PurchaseInvoices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    InvoiceNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    InvoiceDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FinancialYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    PartyId = table.Column<int>(type: "INTEGER", nullable: false),
                    SupplierInvoiceNumber = table.Column<string>(type: "TEXT", nullable: true),
                    SupplierInvoiceDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DeliveryChallanNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    DeliveryChallanDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PlaceOfSupplyStateCode = table.Column<string>(type: "TEXT", nullable: true),
                    TaxType = table.Column<int>(type: "INTEGER", nullable: false),
                    IsInputTaxCreditEligible = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsReverseCharge = table.Column<bool>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    PaymentMode = table.Column<int>(type: "INTEGER", nullable: false),
                    IsCredit = table.Column<bool>(type: "INTEGER", nullable: false),
                    PaidNowAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    TotalTaxable = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalCgst = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalSgst = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalIgst = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalCess = table.Column<decimal>(type: "TEXT", nullable: false),
                    RoundOff = table.Column<decimal>(type: "TEXT", nullable: false),
                    GrandTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    AmountInWords = table.Column<string>(type: "TEXT", nullable: true),
                    Narration = table.Column<string>(type: "TEXT", nullable: true),
                    IsOpeningDocument = table.Column<bool>(type: "INTEGER", nullable: false),
                    ReplacedByPurchaseInvoiceId = table.Column<int>(type: "INTEGER", nullable: true),
                    CloudDocumentSyncId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ModifiedBy = table.Column<string>(type: "TEXT", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "BLOB", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PurchaseInvoices", x => x.Id);
                    // Restrict: a supplier with any purchase invoice cannot be deleted.
                    table.ForeignKey(
                        name: "FK_PurchaseInvoices_Parties_PartyId",
                        column: x => x.PartyId,
                        principalTable: "Parties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Orders with an optional ExpectedDate and a nullable ConvertedPurchaseInvoiceId
            // without a foreign key. The order lines and the receipts against it cascade from this
            // table. OrderNumber has no index in this migration.
            migrationBuilder.CreateTable(
                name: "PurchaseOrders",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    OrderNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    OrderDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ExpectedDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    FinancialYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    PartyId = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ConvertedPurchaseInvoiceId = table.Column<int>(type: "INTEGER", nullable: true),
                    Narration = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ModifiedBy = table.Column<string>(type: "TEXT", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "BLOB", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PurchaseOrders", x => x.Id);
                    // Restrict: a party with any purchase order cannot be deleted.
                    table.ForeignKey(
                        name: "FK_PurchaseOrders_Parties_PartyId",
                        column: x => x.PartyId,
                        principalTable: "Parties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Mirrors PaymentVouchers column for column, with the same Status default of 1 and the
            // same two Restrict keys, to the bank or cash ledger and to the optional party.
            migrationBuilder.CreateTable(
                name: "ReceiptVouchers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    VoucherNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    VoucherDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FinancialYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    PartyId = table.Column<int>(type: "INTEGER", nullable: true),
                    AgainstLedgerId = table.Column<int>(type: "INTEGER", nullable: false),
                    BankCashLedgerId = table.Column<int>(type: "INTEGER", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    PaymentMode = table.Column<int>(type: "INTEGER", nullable: false),
                    RefNumber = table.Column<string>(type: "TEXT", nullable: true),
                    Narration = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ModifiedBy = table.Column<string>(type: "TEXT", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "BLOB", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ReceiptVouchers", x => x.Id);
                    // Restrict: a bank or cash ledger used by any receipt cannot be deleted.
                    table.ForeignKey(
                        name: "FK_ReceiptVouchers_Ledgers_BankCashLedgerId",
                        column: x => x.BankCashLedgerId,
                        principalTable: "Ledgers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict on the optional party.
                    table.ForeignKey(
                        name: "FK_ReceiptVouchers_Parties_PartyId",
                        column: x => x.PartyId,
                        principalTable: "Parties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // InvoiceNumber is unique per financial year, so the same number may repeat in another
            // year. CloudDocumentSyncId is nullable and unique, as in PurchaseInvoices.
            // ReplacedByInvoiceId is indexed with no foreign key. CustomerPhone allows 30
            // characters in the model, CreditDays is optional, and PaidNowAmount is at scale 2.
            migrationBuilder.CreateTable(
                name: "SalesInvoices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    InvoiceNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    InvoiceDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FinancialYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    PartyId = table.Column<int>(type: "INTEGER", nullable: false),
                    CustomerPhone = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    BillingAddress = table.Column<string>(type: "TEXT", nullable: true),
                    ShippingAddress = table.Column<string>(type: "TEXT", nullable: true),
                    PlaceOfSupplyStateCode = table.Column<string>(type: "TEXT", nullable: true),
                    TaxType = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    PaymentMode = table.Column<int>(type: "INTEGER", nullable: false),
                    IsCredit = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreditDays = table.Column<int>(type: "INTEGER", nullable: true),
                    PaidNowAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    BillDiscount = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalTaxable = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalCgst = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalSgst = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalIgst = table.Column<decimal>(type: "TEXT", nullable: false),
                    TotalCess = table.Column<decimal>(type: "TEXT", nullable: false),
                    RoundOff = table.Column<decimal>(type: "TEXT", nullable: false),
                    GrandTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    AmountInWords = table.Column<string>(type: "TEXT", nullable: true),
                    Narration = table.Column<string>(type: "TEXT", nullable: true),
                    IsOpeningDocument = table.Column<bool>(type: "INTEGER", nullable: false),
                    ReplacedByInvoiceId = table.Column<int>(type: "INTEGER", nullable: true),
                    CloudDocumentSyncId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ModifiedBy = table.Column<string>(type: "TEXT", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "BLOB", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SalesInvoices", x => x.Id);
                    // Restrict: a party with any sales invoice cannot be deleted.
                    table.ForeignKey(
                        name: "FK_SalesInvoices_Parties_PartyId",
                        column: x => x.PartyId,
                        principalTable: "Parties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Has a RowVersion column, as SalesOrder derives from TransactionalEntity. Columns the
            // SalesOrder class declares beyond these, such as IsQuotation, ValidUntil,
            // IsDeliveryChallan and VehicleNumber, are not created here. OrderNumber has no index
            // in this migration.
            migrationBuilder.CreateTable(
                name: "SalesOrders",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    OrderNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    OrderDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FinancialYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    PartyId = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    ConvertedInvoiceId = table.Column<int>(type: "INTEGER", nullable: true),
                    Narration = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ModifiedBy = table.Column<string>(type: "TEXT", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "BLOB", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SalesOrders", x => x.Id);
                    // Restrict: a party with any sales order cannot be deleted.
                    table.ForeignKey(
                        name: "FK_SalesOrders_Parties_PartyId",
                        column: x => x.PartyId,
                        principalTable: "Parties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // One consent row per number: NormalizedPhone is unique below and limited to 15
            // characters in the model. PartyId is optional, so a consent can stand for a number
            // with no party.
            migrationBuilder.CreateTable(
                name: "WhatsAppConsents",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    NormalizedPhone = table.Column<string>(type: "TEXT", maxLength: 15, nullable: false),
                    PartyId = table.Column<int>(type: "INTEGER", nullable: true),
                    IsOptedIn = table.Column<bool>(type: "INTEGER", nullable: false),
                    Source = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    ChangedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WhatsAppConsents", x => x.Id);
                    // SetNull: deleting a party keeps its consent rows and clears their PartyId,
                    // so the consent state of the number survives the party.
                    table.ForeignKey(
                        name: "FK_WhatsAppConsents_Parties_PartyId",
                        column: x => x.PartyId,
                        principalTable: "Parties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // RecipientPhone is limited to 15 characters in the model, as NormalizedPhone is. The
            // (DocumentType, DocumentId, RecipientPhone) index is not unique, so one document can
            // be queued to one number more than once; only ClientRequestId is unique. MessageText
            // may be NULL, and AttachmentPath and LastError allow 1000 characters.
            migrationBuilder.CreateTable(
                name: "WhatsAppOutboxMessages",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ClientRequestId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DocumentType = table.Column<int>(type: "INTEGER", nullable: false),
                    DocumentId = table.Column<int>(type: "INTEGER", nullable: false),
                    DocumentNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    PartyId = table.Column<int>(type: "INTEGER", nullable: true),
                    RecipientPhone = table.Column<string>(type: "TEXT", maxLength: 15, nullable: false),
                    MessageText = table.Column<string>(type: "TEXT", nullable: true),
                    AttachmentMode = table.Column<int>(type: "INTEGER", nullable: false),
                    AttachmentPath = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    AttemptCount = table.Column<int>(type: "INTEGER", nullable: false),
                    NextAttemptAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastError = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    ProviderMessageId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    SentAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "BLOB", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WhatsAppOutboxMessages", x => x.Id);
                    // SetNull: deleting a party keeps its queued and sent messages and clears
                    // their PartyId.
                    table.ForeignKey(
                        name: "FK_WhatsAppOutboxMessages_Parties_PartyId",
                        column: x => x.PartyId,
                        principalTable: "Parties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Splits a reversal across its sources. PurchaseInvoiceLineId is nullable with no
            // foreign key, so an allocation may name no purchase line; all amounts are at scale 2
            // and Quantity at scale 3.
            migrationBuilder.CreateTable(
                name: "ItcReversalAllocations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ItcReversalEntryId = table.Column<int>(type: "INTEGER", nullable: false),
                    PurchaseInvoiceLineId = table.Column<int>(type: "INTEGER", nullable: true),
                    SourceType = table.Column<int>(type: "INTEGER", nullable: false),
                    IsEstimated = table.Column<bool>(type: "INTEGER", nullable: false),
                    Quantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    TaxableBasis = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    CgstAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    SgstAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    IgstAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    CessAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ItcReversalAllocations", x => x.Id);
                    // Cascade: deleting a reversal deletes its allocations.
                    table.ForeignKey(
                        name: "FK_ItcReversalAllocations_ItcReversals_ItcReversalEntryId",
                        column: x => x.ItcReversalEntryId,
                        principalTable: "ItcReversals",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Movements of one serial, each with a Kind and optional document and line ids that
            // carry no foreign key. The (Kind, LineId) index finds movements by kind and document
            // line.
            migrationBuilder.CreateTable(
                name: "ItemSerialMovements",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ItemSerialId = table.Column<int>(type: "INTEGER", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Date = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DocumentId = table.Column<int>(type: "INTEGER", nullable: true),
                    LineId = table.Column<int>(type: "INTEGER", nullable: true),
                    DocumentNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    PartyName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ItemSerialMovements", x => x.Id);
                    // Cascade: deleting a serial deletes its movement history.
                    table.ForeignKey(
                        name: "FK_ItemSerialMovements_ItemSerials_ItemSerialId",
                        column: x => x.ItemSerialId,
                        principalTable: "ItemSerials",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Inputs consumed by one production voucher, each naming an item with a quantity at
            // scale 3 and a Rate with no precision.
            migrationBuilder.CreateTable(
                name: "ProductionInputs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProductionVoucherId = table.Column<int>(type: "INTEGER", nullable: false),
                    ItemId = table.Column<int>(type: "INTEGER", nullable: false),
                    Quantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    Rate = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProductionInputs", x => x.Id);
                    // Restrict: an item used as any production input cannot be deleted.
                    table.ForeignKey(
                        name: "FK_ProductionInputs_Items_ItemId",
                        column: x => x.ItemId,
                        principalTable: "Items",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade: deleting the production voucher deletes its inputs.
                    table.ForeignKey(
                        name: "FK_ProductionInputs_ProductionVouchers_ProductionVoucherId",
                        column: x => x.ProductionVoucherId,
                        principalTable: "ProductionVouchers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Lines of a credit note. OriginalSalesInvoiceItemId, BatchId and UnitId are nullable
            // integers with no foreign key; BatchNumber and BatchExpiry are copied onto the line
            // as their own columns. Only the note and the item are bound, by the two keys below.
            migrationBuilder.CreateTable(
                name: "CreditNoteItems",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CreditNoteId = table.Column<int>(type: "INTEGER", nullable: false),
                    ItemId = table.Column<int>(type: "INTEGER", nullable: false),
                    OriginalSalesInvoiceItemId = table.Column<int>(type: "INTEGER", nullable: true),
                    BatchId = table.Column<int>(type: "INTEGER", nullable: true),
                    BatchNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    BatchExpiry = table.Column<DateTime>(type: "TEXT", nullable: true),
                    HsnCode = table.Column<string>(type: "TEXT", nullable: true),
                    Quantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    Rate = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    UnitId = table.Column<int>(type: "INTEGER", nullable: true),
                    DisplayUnit = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    DisplayQuantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    DisplayRate = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    DisplayMrp = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    BaseUnitsPerDisplayUnit = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    SalePriceTaxMode = table.Column<int>(type: "INTEGER", nullable: false),
                    AllocatedBillDiscount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Taxable = table.Column<decimal>(type: "TEXT", nullable: false),
                    CgstRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    SgstRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    IgstRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    CessRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    CgstAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    SgstAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    IgstAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CessAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    LineTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Like SalesInvoiceItems, each line keeps SalePriceTaxMode and
                    // AllocatedBillDiscount, but it has no DiscountPercent or DiscountAmount; here
                    // AllocatedBillDiscount carries no precision.
                    table.PrimaryKey("PK_CreditNoteItems", x => x.Id);
                    // Cascade: deleting a credit note deletes its lines.
                    table.ForeignKey(
                        name: "FK_CreditNoteItems_CreditNotes_CreditNoteId",
                        column: x => x.CreditNoteId,
                        principalTable: "CreditNotes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict: an item on any credit note line cannot be deleted.
                    table.ForeignKey(
                        name: "FK_CreditNoteItems_Items_ItemId",
                        column: x => x.ItemId,
                        principalTable: "Items",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Lines of a debit note with the same layout as CreditNoteItems, minus
            // OriginalSalesInvoiceItemId, SalePriceTaxMode and AllocatedBillDiscount.
            migrationBuilder.CreateTable(
                name: "DebitNoteItems",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DebitNoteId = table.Column<int>(type: "INTEGER", nullable: false),
                    ItemId = table.Column<int>(type: "INTEGER", nullable: false),
                    BatchId = table.Column<int>(type: "INTEGER", nullable: true),
                    BatchNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    BatchExpiry = table.Column<DateTime>(type: "TEXT", nullable: true),
                    HsnCode = table.Column<string>(type: "TEXT", nullable: true),
                    Quantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    Rate = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    UnitId = table.Column<int>(type: "INTEGER", nullable: true),
                    DisplayUnit = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    DisplayQuantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    DisplayRate = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    DisplayMrp = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    BaseUnitsPerDisplayUnit = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    Taxable = table.Column<decimal>(type: "TEXT", nullable: false),
                    CgstRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    SgstRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    IgstRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    CessRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    CgstAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    SgstAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    IgstAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CessAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    LineTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DebitNoteItems", x => x.Id);
                    // Cascade: deleting a debit note deletes its lines.
                    table.ForeignKey(
                        name: "FK_DebitNoteItems_DebitNotes_DebitNoteId",
                        column: x => x.DebitNoteId,
                        principalTable: "DebitNotes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict: an item on any debit note line cannot be deleted.
                    table.ForeignKey(
                        name: "FK_DebitNoteItems_Items_ItemId",
                        column: x => x.ItemId,
                        principalTable: "Items",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Payments made later against one expense entry. PaymentNumber is unique per financial
            // year, and PaidFromLedgerId is required here, while it is optional on the entry
            // itself.
            migrationBuilder.CreateTable(
                name: "ExpensePayments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PaymentNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    PaymentDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FinancialYearId = table.Column<int>(type: "INTEGER", nullable: false),
                    ExpenseEntryId = table.Column<int>(type: "INTEGER", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    PaymentMode = table.Column<int>(type: "INTEGER", nullable: false),
                    PaidFromLedgerId = table.Column<int>(type: "INTEGER", nullable: false),
                    RefNumber = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Narration = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ModifiedBy = table.Column<string>(type: "TEXT", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "BLOB", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExpensePayments", x => x.Id);
                    // Restrict, not Cascade: an expense entry that has any payment cannot be
                    // deleted, whereas its AccountPaymentParts rows cascade from the entry.
                    table.ForeignKey(
                        name: "FK_ExpensePayments_ExpenseEntries_ExpenseEntryId",
                        column: x => x.ExpenseEntryId,
                        principalTable: "ExpenseEntries",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict: a ledger used to pay any expense cannot be deleted.
                    table.ForeignKey(
                        name: "FK_ExpensePayments_Ledgers_PaidFromLedgerId",
                        column: x => x.PaidFromLedgerId,
                        principalTable: "Ledgers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // One document read from an import, with a match status and resolution.
            // PortalItcAvailable is a nullable flag, so it can be true, false or unknown. The
            // (Gstr2bImportId, SupplierGstin, DocumentNumber) index is not unique, so the same
            // supplier document can appear more than once in one import.
            migrationBuilder.CreateTable(
                name: "Gstr2bDocuments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Gstr2bImportId = table.Column<int>(type: "INTEGER", nullable: false),
                    Section = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    DocumentKind = table.Column<int>(type: "INTEGER", nullable: false),
                    SupplierGstin = table.Column<string>(type: "TEXT", maxLength: 15, nullable: false),
                    SupplierName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    DocumentNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    DocumentDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    InvoiceValue = table.Column<decimal>(type: "TEXT", nullable: false),
                    TaxableValue = table.Column<decimal>(type: "TEXT", nullable: false),
                    CgstAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    SgstAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    IgstAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CessAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    PortalItcAvailable = table.Column<bool>(type: "INTEGER", nullable: true),
                    PortalItcReason = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    MatchStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Differences = table.Column<int>(type: "INTEGER", nullable: false),
                    PurchaseInvoiceId = table.Column<int>(type: "INTEGER", nullable: true),
                    Resolution = table.Column<int>(type: "INTEGER", nullable: false),
                    ResolutionNote = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    ResolvedBy = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    ResolvedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    RowVersion = table.Column<byte[]>(type: "BLOB", maxLength: 16, nullable: true)
                },
                constraints: table =>
                {
                    // MatchStatus, Differences and Resolution are integers whose values this
                    // migration does not define; the (MatchStatus, Resolution) index groups
                    // documents by both.
                    table.PrimaryKey("PK_Gstr2bDocuments", x => x.Id);
                    // Cascade: deleting an import deletes its documents.
                    table.ForeignKey(
                        name: "FK_Gstr2bDocuments_Gstr2bImports_Gstr2bImportId",
                        column: x => x.Gstr2bImportId,
                        principalTable: "Gstr2bImports",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // SetNull: deleting a matched purchase invoice keeps the document and clears
                    // its PurchaseInvoiceId.
                    table.ForeignKey(
                        name: "FK_Gstr2bDocuments_PurchaseInvoices_PurchaseInvoiceId",
                        column: x => x.PurchaseInvoiceId,
                        principalTable: "PurchaseInvoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Lines of a purchase invoice. SortOrder is a required integer, a column no other line
            // table here has. BatchId and UnitId have no foreign key, and the batch number and
            // expiry are copied onto the line.
            migrationBuilder.CreateTable(
                name: "PurchaseInvoiceItems",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PurchaseInvoiceId = table.Column<int>(type: "INTEGER", nullable: false),
                    ItemId = table.Column<int>(type: "INTEGER", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    BatchId = table.Column<int>(type: "INTEGER", nullable: true),
                    BatchNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    BatchExpiry = table.Column<DateTime>(type: "TEXT", nullable: true),
                    HsnCode = table.Column<string>(type: "TEXT", nullable: true),
                    Quantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    Rate = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    UnitId = table.Column<int>(type: "INTEGER", nullable: true),
                    DisplayUnit = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    DisplayQuantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    DisplayRate = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    DisplayMrp = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    BaseUnitsPerDisplayUnit = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    DiscountPercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Taxable = table.Column<decimal>(type: "TEXT", nullable: false),
                    CgstRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    SgstRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    IgstRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    CessRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    CgstAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    SgstAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    IgstAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CessAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    LineTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Quantity is at scale 3, Rate and the display rate and Mrp at scale 4; the
                    // tax and total columns carry no precision in the model.
                    table.PrimaryKey("PK_PurchaseInvoiceItems", x => x.Id);
                    // Restrict: an item on any purchase line cannot be deleted.
                    table.ForeignKey(
                        name: "FK_PurchaseInvoiceItems_Items_ItemId",
                        column: x => x.ItemId,
                        principalTable: "Items",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade: deleting a purchase invoice deletes its lines.
                    table.ForeignKey(
                        name: "FK_PurchaseInvoiceItems_PurchaseInvoices_PurchaseInvoiceId",
                        column: x => x.PurchaseInvoiceId,
                        principalTable: "PurchaseInvoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Lines of a purchase order. ReceivedQuantity sits beside Quantity, both at scale 3;
            // the schema does not check that one stays within the other.
            migrationBuilder.CreateTable(
                name: "PurchaseOrderItems",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PurchaseOrderId = table.Column<int>(type: "INTEGER", nullable: false),
                    ItemId = table.Column<int>(type: "INTEGER", nullable: false),
                    Quantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    ReceivedQuantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    Rate = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    DisplayUnit = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    DisplayQuantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    DisplayRate = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    DisplayMrp = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    BaseUnitsPerDisplayUnit = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PurchaseOrderItems", x => x.Id);
                    // Restrict: an item on any purchase order line cannot be deleted.
                    table.ForeignKey(
                        name: "FK_PurchaseOrderItems_Items_ItemId",
                        column: x => x.ItemId,
                        principalTable: "Items",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade: deleting a purchase order deletes its lines.
                    table.ForeignKey(
                        name: "FK_PurchaseOrderItems_PurchaseOrders_PurchaseOrderId",
                        column: x => x.PurchaseOrderId,
                        principalTable: "PurchaseOrders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each receipt ties a purchase order to the purchase invoice that received goods
            // against it, with the quantity received on a date.
            migrationBuilder.CreateTable(
                name: "PurchaseOrderReceipts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PurchaseOrderId = table.Column<int>(type: "INTEGER", nullable: false),
                    PurchaseInvoiceId = table.Column<int>(type: "INTEGER", nullable: false),
                    ReceivedOn = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Quantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PurchaseOrderReceipts", x => x.Id);
                    // Restrict: a purchase invoice named by any receipt cannot be deleted.
                    table.ForeignKey(
                        name: "FK_PurchaseOrderReceipts_PurchaseInvoices_PurchaseInvoiceId",
                        column: x => x.PurchaseInvoiceId,
                        principalTable: "PurchaseInvoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade: deleting a purchase order deletes its receipts, the opposite rule
                    // to the invoice key above.
                    table.ForeignKey(
                        name: "FK_PurchaseOrderReceipts_PurchaseOrders_PurchaseOrderId",
                        column: x => x.PurchaseOrderId,
                        principalTable: "PurchaseOrders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Parts of a split payment on one invoice, either a sales or a purchase invoice, as
            // the check constraint below enforces. Amount is at scale 2 in the model.
            migrationBuilder.CreateTable(
                name: "InvoicePaymentParts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SalesInvoiceId = table.Column<int>(type: "INTEGER", nullable: true),
                    PurchaseInvoiceId = table.Column<int>(type: "INTEGER", nullable: true),
                    PaymentMode = table.Column<int>(type: "INTEGER", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    ReferenceNumber = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InvoicePaymentParts", x => x.Id);
                    // Exactly one of the two invoice ids must be set. For example, SalesInvoiceId
                    // 5 with PurchaseInvoiceId NULL passes; both NULL fails the first branch and
                    // the second, and both set fails both as well.
                    table.CheckConstraint("CK_InvoicePaymentPart_OneInvoice", "(SalesInvoiceId IS NOT NULL AND PurchaseInvoiceId IS NULL) OR (SalesInvoiceId IS NULL AND PurchaseInvoiceId IS NOT NULL)");
                    // Cascade: deleting a purchase invoice deletes its payment parts.
                    table.ForeignKey(
                        name: "FK_InvoicePaymentParts_PurchaseInvoices_PurchaseInvoiceId",
                        column: x => x.PurchaseInvoiceId,
                        principalTable: "PurchaseInvoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade: deleting a sales invoice deletes its payment parts.
                    table.ForeignKey(
                        name: "FK_InvoicePaymentParts_SalesInvoices_SalesInvoiceId",
                        column: x => x.SalesInvoiceId,
                        principalTable: "SalesInvoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Lines of a sales invoice. BatchId and UnitId have no foreign key, and the batch
            // number and expiry are copied onto the line. SalePriceTaxMode is stored per line as
            // an integer.
            migrationBuilder.CreateTable(
                name: "SalesInvoiceItems",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SalesInvoiceId = table.Column<int>(type: "INTEGER", nullable: false),
                    ItemId = table.Column<int>(type: "INTEGER", nullable: false),
                    BatchId = table.Column<int>(type: "INTEGER", nullable: true),
                    BatchNumber = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    BatchExpiry = table.Column<DateTime>(type: "TEXT", nullable: true),
                    HsnCode = table.Column<string>(type: "TEXT", nullable: true),
                    Quantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    Rate = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    UnitId = table.Column<int>(type: "INTEGER", nullable: true),
                    DisplayUnit = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    DisplayQuantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    DisplayRate = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    DisplayMrp = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    BaseUnitsPerDisplayUnit = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    SalePriceTaxMode = table.Column<int>(type: "INTEGER", nullable: false),
                    DiscountPercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    AllocatedBillDiscount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    Taxable = table.Column<decimal>(type: "TEXT", nullable: false),
                    CgstRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    SgstRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    IgstRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    CessRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    CgstAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    SgstAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    IgstAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CessAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    LineTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // AllocatedBillDiscount is at scale 2 here, while on CreditNoteItems it
                    // carries no precision; the discount, tax and total columns carry none.
                    table.PrimaryKey("PK_SalesInvoiceItems", x => x.Id);
                    // Restrict: an item on any sales line cannot be deleted.
                    table.ForeignKey(
                        name: "FK_SalesInvoiceItems_Items_ItemId",
                        column: x => x.ItemId,
                        principalTable: "Items",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade: deleting a sales invoice deletes its lines.
                    table.ForeignKey(
                        name: "FK_SalesInvoiceItems_SalesInvoices_SalesInvoiceId",
                        column: x => x.SalesInvoiceId,
                        principalTable: "SalesInvoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Lines of a sales order, quotation or challan. Rate carries no precision here, unlike
            // DisplayRate at scale 4. The SalesOrderItem class also declares DiscountPercent and
            // DiscountAmount, which are not created here.
            migrationBuilder.CreateTable(
                name: "SalesOrderItems",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SalesOrderId = table.Column<int>(type: "INTEGER", nullable: false),
                    ItemId = table.Column<int>(type: "INTEGER", nullable: false),
                    Quantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    Rate = table.Column<decimal>(type: "TEXT", nullable: false),
                    DisplayUnit = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    DisplayQuantity = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    DisplayRate = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    DisplayMrp = table.Column<decimal>(type: "TEXT", precision: 18, scale: 4, nullable: false),
                    BaseUnitsPerDisplayUnit = table.Column<decimal>(type: "TEXT", precision: 18, scale: 3, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // No BatchId, UnitId or tax columns here: an order line holds only the item,
                    // quantities, rates and display unit.
                    table.PrimaryKey("PK_SalesOrderItems", x => x.Id);
                    // Restrict: an item on any sales order line cannot be deleted.
                    table.ForeignKey(
                        name: "FK_SalesOrderItems_Items_ItemId",
                        column: x => x.ItemId,
                        principalTable: "Items",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade: deleting a sales order deletes its lines.
                    table.ForeignKey(
                        name: "FK_SalesOrderItems_SalesOrders_SalesOrderId",
                        column: x => x.SalesOrderId,
                        principalTable: "SalesOrders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Parts of a split payment whose parent is one of four documents: a receipt voucher, a
            // payment voucher, an expense entry or an expense payment. LedgerId names the ledger
            // each part is paid through and is required.
            migrationBuilder.CreateTable(
                name: "AccountPaymentParts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ReceiptVoucherId = table.Column<int>(type: "INTEGER", nullable: true),
                    PaymentVoucherId = table.Column<int>(type: "INTEGER", nullable: true),
                    ExpenseEntryId = table.Column<int>(type: "INTEGER", nullable: true),
                    ExpensePaymentId = table.Column<int>(type: "INTEGER", nullable: true),
                    LedgerId = table.Column<int>(type: "INTEGER", nullable: false),
                    PaymentMode = table.Column<int>(type: "INTEGER", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AccountPaymentParts", x => x.Id);
                    // Each CASE yields 1 for a set parent id and 0 for NULL, and the sum must be
                    // exactly 1. For example, ReceiptVoucherId 3 with the rest NULL gives 1+0+0+0
                    // = 1 and passes; setting ExpenseEntryId as well gives 2 and fails, and all
                    // four NULL give 0 and fail.
                    table.CheckConstraint("CK_AccountPaymentPart_OneParent", "(CASE WHEN ReceiptVoucherId IS NULL THEN 0 ELSE 1 END + CASE WHEN PaymentVoucherId IS NULL THEN 0 ELSE 1 END + CASE WHEN ExpenseEntryId IS NULL THEN 0 ELSE 1 END + CASE WHEN ExpensePaymentId IS NULL THEN 0 ELSE 1 END) = 1");
                    // Cascade: deleting an expense entry deletes its payment parts.
                    table.ForeignKey(
                        name: "FK_AccountPaymentParts_ExpenseEntries_ExpenseEntryId",
                        column: x => x.ExpenseEntryId,
                        principalTable: "ExpenseEntries",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade: deleting an expense payment deletes its payment parts.
                    table.ForeignKey(
                        name: "FK_AccountPaymentParts_ExpensePayments_ExpensePaymentId",
                        column: x => x.ExpensePaymentId,
                        principalTable: "ExpensePayments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict: a ledger used by any payment part cannot be deleted.
                    table.ForeignKey(
                        name: "FK_AccountPaymentParts_Ledgers_LedgerId",
                        column: x => x.LedgerId,
                        principalTable: "Ledgers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade: deleting a payment voucher deletes its parts.
                    table.ForeignKey(
                        name: "FK_AccountPaymentParts_PaymentVouchers_PaymentVoucherId",
                        column: x => x.PaymentVoucherId,
                        principalTable: "PaymentVouchers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade: deleting a receipt voucher deletes its parts.
                    table.ForeignKey(
                        name: "FK_AccountPaymentParts_ReceiptVouchers_ReceiptVoucherId",
                        column: x => x.ReceiptVoucherId,
                        principalTable: "ReceiptVouchers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The indexes are all created after every table exists. Each of the four parent
            // columns of AccountPaymentParts gets its own non-unique index, so the parts of one
            // document can be found without scanning the table, and a cascading delete from any
            // parent can find its children.
            migrationBuilder.CreateIndex(
                name: "IX_AccountPaymentParts_ExpenseEntryId",
                table: "AccountPaymentParts",
                column: "ExpenseEntryId");

            migrationBuilder.CreateIndex(
                name: "IX_AccountPaymentParts_ExpensePaymentId",
                table: "AccountPaymentParts",
                column: "ExpensePaymentId");

            // Non-unique, so many parts may share one ledger.
            migrationBuilder.CreateIndex(
                name: "IX_AccountPaymentParts_LedgerId",
                table: "AccountPaymentParts",
                column: "LedgerId");

            migrationBuilder.CreateIndex(
                name: "IX_AccountPaymentParts_PaymentVoucherId",
                table: "AccountPaymentParts",
                column: "PaymentVoucherId");

            migrationBuilder.CreateIndex(
                name: "IX_AccountPaymentParts_ReceiptVoucherId",
                table: "AccountPaymentParts",
                column: "ReceiptVoucherId");

            // Orders audit entries by time; not unique, so entries made at the same instant all
            // fit.
            migrationBuilder.CreateIndex(
                name: "IX_AuditLogs_At",
                table: "AuditLogs",
                column: "At");

            // A second insert with a known OperationId fails here, so one operation is recorded as
            // a change once.
            migrationBuilder.CreateIndex(
                name: "IX_CloudChangeEvents_OperationId",
                table: "CloudChangeEvents",
                column: "OperationId",
                unique: true);

            // Unique Sequence: two changes cannot take the same number, so a sequence identifies
            // at most one change.
            migrationBuilder.CreateIndex(
                name: "IX_CloudChangeEvents_Sequence",
                table: "CloudChangeEvents",
                column: "Sequence",
                unique: true);

            // At most one counter row per SingletonKey value.
            migrationBuilder.CreateIndex(
                name: "IX_CloudChangeSequences_SingletonKey",
                table: "CloudChangeSequences",
                column: "SingletonKey",
                unique: true);

            // One row per batch per snapshot: the same BatchSyncId may appear in two snapshots but
            // not twice in one.
            migrationBuilder.CreateIndex(
                name: "IX_CloudCutoverBatchRows_SnapshotId_BatchSyncId",
                table: "CloudCutoverBatchRows",
                columns: new[] { "SnapshotId", "BatchSyncId" },
                unique: true);

            // One line number per document per snapshot.
            migrationBuilder.CreateIndex(
                name: "IX_CloudCutoverDocumentLineRows_SnapshotId_DocumentSyncId_LineNumber",
                table: "CloudCutoverDocumentLineRows",
                columns: new[] { "SnapshotId", "DocumentSyncId", "LineNumber" },
                unique: true);

            // One row per document per snapshot, matching the line index above on its first two
            // columns.
            migrationBuilder.CreateIndex(
                name: "IX_CloudCutoverDocumentRows_SnapshotId_DocumentSyncId",
                table: "CloudCutoverDocumentRows",
                columns: new[] { "SnapshotId", "DocumentSyncId" },
                unique: true);

            // Not unique, so a snapshot can collect any number of failures.
            migrationBuilder.CreateIndex(
                name: "IX_CloudCutoverFailures_SnapshotId",
                table: "CloudCutoverFailures",
                column: "SnapshotId");

            // One row per ledger key per snapshot.
            migrationBuilder.CreateIndex(
                name: "IX_CloudCutoverLedgerRows_SnapshotId_LedgerKey",
                table: "CloudCutoverLedgerRows",
                columns: new[] { "SnapshotId", "LedgerKey" },
                unique: true);

            // One page per kind and number per snapshot.
            migrationBuilder.CreateIndex(
                name: "IX_CloudCutoverPages_SnapshotId_PageKind_PageNumber",
                table: "CloudCutoverPages",
                columns: new[] { "SnapshotId", "PageKind", "PageNumber" },
                unique: true);

            // One balance row per party per snapshot.
            migrationBuilder.CreateIndex(
                name: "IX_CloudCutoverPartyRows_SnapshotId_PartySyncId",
                table: "CloudCutoverPartyRows",
                columns: new[] { "SnapshotId", "PartySyncId" },
                unique: true);

            // Unique SnapshotId: a second cutover for the same snapshot fails at insert.
            migrationBuilder.CreateIndex(
                name: "IX_CloudCutovers_SnapshotId",
                table: "CloudCutovers",
                column: "SnapshotId",
                unique: true);

            // One series row per assignment per snapshot.
            migrationBuilder.CreateIndex(
                name: "IX_CloudCutoverSeriesRows_SnapshotId_AssignmentId",
                table: "CloudCutoverSeriesRows",
                columns: new[] { "SnapshotId", "AssignmentId" },
                unique: true);

            // One stock row per item per snapshot.
            migrationBuilder.CreateIndex(
                name: "IX_CloudCutoverStockRows_SnapshotId_ItemSyncId",
                table: "CloudCutoverStockRows",
                columns: new[] { "SnapshotId", "ItemSyncId" },
                unique: true);

            // DeviceCode is unique, so no two registrations share a code.
            migrationBuilder.CreateIndex(
                name: "IX_CloudDeviceRegistrations_DeviceCode",
                table: "CloudDeviceRegistrations",
                column: "DeviceCode",
                unique: true);

            // DeviceId is unique, so a device has at most one registration row.
            migrationBuilder.CreateIndex(
                name: "IX_CloudDeviceRegistrations_DeviceId",
                table: "CloudDeviceRegistrations",
                column: "DeviceId",
                unique: true);

            // Within one firm a sequence can be applied once; the same sequence number under
            // another firm is allowed.
            migrationBuilder.CreateIndex(
                name: "IX_CloudInboundAppliedEvents_CloudFirmId_Sequence",
                table: "CloudInboundAppliedEvents",
                columns: new[] { "CloudFirmId", "Sequence" },
                unique: true);

            // OperationId is unique across all firms, so an operation already applied is refused
            // even under another sequence.
            migrationBuilder.CreateIndex(
                name: "IX_CloudInboundAppliedEvents_OperationId",
                table: "CloudInboundAppliedEvents",
                column: "OperationId",
                unique: true);

            // Same rule as the applied events: one deferred row per firm and sequence.
            migrationBuilder.CreateIndex(
                name: "IX_CloudInboundDeferredEvents_CloudFirmId_Sequence",
                table: "CloudInboundDeferredEvents",
                columns: new[] { "CloudFirmId", "Sequence" },
                unique: true);

            // One deferred row per operation; the schema keeps this table and the applied table
            // apart, so the same operation could sit in both.
            migrationBuilder.CreateIndex(
                name: "IX_CloudInboundDeferredEvents_OperationId",
                table: "CloudInboundDeferredEvents",
                column: "OperationId",
                unique: true);

            // Not unique: one firm, device and resolution state may hold many failures.
            migrationBuilder.CreateIndex(
                name: "IX_CloudInboundFailures_CloudFirmId_DeviceId_ResolvedAtUtc",
                table: "CloudInboundFailures",
                columns: new[] { "CloudFirmId", "DeviceId", "ResolvedAtUtc" });

            // One pull cursor per firm and device pair.
            migrationBuilder.CreateIndex(
                name: "IX_CloudPullCursors_CloudFirmId_DeviceId",
                table: "CloudPullCursors",
                columns: new[] { "CloudFirmId", "DeviceId" },
                unique: true);

            // Orders one device's receipts by Id; not unique, as Id is already unique on its own.
            migrationBuilder.CreateIndex(
                name: "IX_CloudSyncInboxReceipts_DeviceId_Id",
                table: "CloudSyncInboxReceipts",
                columns: new[] { "DeviceId", "Id" });

            // One receipt per operation.
            migrationBuilder.CreateIndex(
                name: "IX_CloudSyncInboxReceipts_OperationId",
                table: "CloudSyncInboxReceipts",
                column: "OperationId",
                unique: true);

            // One outbox message per operation.
            migrationBuilder.CreateIndex(
                name: "IX_CloudSyncOutboxMessages_OperationId",
                table: "CloudSyncOutboxMessages",
                column: "OperationId",
                unique: true);

            // Groups messages by Status and orders each group by NextAttemptAtUtc, with NULL times
            // sorting first.
            migrationBuilder.CreateIndex(
                name: "IX_CloudSyncOutboxMessages_Status_NextAttemptAtUtc",
                table: "CloudSyncOutboxMessages",
                columns: new[] { "Status", "NextAttemptAtUtc" });

            // Finds a credit note's lines and serves the cascading delete from the note.
            migrationBuilder.CreateIndex(
                name: "IX_CreditNoteItems_CreditNoteId",
                table: "CreditNoteItems",
                column: "CreditNoteId");

            migrationBuilder.CreateIndex(
                name: "IX_CreditNoteItems_ItemId",
                table: "CreditNoteItems",
                column: "ItemId");

            // NoteNumber is unique within a financial year: note 12 in year 3 and note 12 in year
            // 4 may both exist, a second note 12 in year 3 may not.
            migrationBuilder.CreateIndex(
                name: "IX_CreditNotes_FinancialYearId_NoteNumber",
                table: "CreditNotes",
                columns: new[] { "FinancialYearId", "NoteNumber" },
                unique: true);

            // Finds a party's credit notes; also what the Restrict check on a party delete looks
            // up.
            migrationBuilder.CreateIndex(
                name: "IX_CreditNotes_PartyId",
                table: "CreditNotes",
                column: "PartyId");

            // Finds a debit note's lines.
            migrationBuilder.CreateIndex(
                name: "IX_DebitNoteItems_DebitNoteId",
                table: "DebitNoteItems",
                column: "DebitNoteId");

            migrationBuilder.CreateIndex(
                name: "IX_DebitNoteItems_ItemId",
                table: "DebitNoteItems",
                column: "ItemId");

            // NoteNumber is unique per financial year, as for credit notes.
            migrationBuilder.CreateIndex(
                name: "IX_DebitNotes_FinancialYearId_NoteNumber",
                table: "DebitNotes",
                columns: new[] { "FinancialYearId", "NoteNumber" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_DebitNotes_PartyId",
                table: "DebitNotes",
                column: "PartyId");

            // Finds all attachments of one owner by type and id; not unique, so an owner may have
            // many.
            migrationBuilder.CreateIndex(
                name: "IX_DocumentAttachments_EntityType_EntityId",
                table: "DocumentAttachments",
                columns: new[] { "EntityType", "EntityId" });

            // Non-unique index on the expense ledger key.
            migrationBuilder.CreateIndex(
                name: "IX_ExpenseEntries_ExpenseLedgerId",
                table: "ExpenseEntries",
                column: "ExpenseLedgerId");

            // ExpenseNumber is unique within a financial year.
            migrationBuilder.CreateIndex(
                name: "IX_ExpenseEntries_FinancialYearId_ExpenseNumber",
                table: "ExpenseEntries",
                columns: new[] { "FinancialYearId", "ExpenseNumber" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ExpenseEntries_PaidFromLedgerId",
                table: "ExpenseEntries",
                column: "PaidFromLedgerId");

            migrationBuilder.CreateIndex(
                name: "IX_ExpenseEntries_PartyId",
                table: "ExpenseEntries",
                column: "PartyId");

            // Orders the entries of one status by due date, NULL dates first.
            migrationBuilder.CreateIndex(
                name: "IX_ExpenseEntries_Status_DueDate",
                table: "ExpenseEntries",
                columns: new[] { "Status", "DueDate" });

            // Groups one entry's payments by status.
            migrationBuilder.CreateIndex(
                name: "IX_ExpensePayments_ExpenseEntryId_Status",
                table: "ExpensePayments",
                columns: new[] { "ExpenseEntryId", "Status" });

            // PaymentNumber is unique within a financial year.
            migrationBuilder.CreateIndex(
                name: "IX_ExpensePayments_FinancialYearId_PaymentNumber",
                table: "ExpensePayments",
                columns: new[] { "FinancialYearId", "PaymentNumber" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ExpensePayments_PaidFromLedgerId",
                table: "ExpensePayments",
                column: "PaidFromLedgerId");

            // Finds a company's financial years; serves the cascading delete from Companies.
            migrationBuilder.CreateIndex(
                name: "IX_FinancialYears_CompanyId",
                table: "FinancialYears",
                column: "CompanyId");

            // Not unique: a supplier document number may repeat within one import.
            migrationBuilder.CreateIndex(
                name: "IX_Gstr2bDocuments_Gstr2bImportId_SupplierGstin_DocumentNumber",
                table: "Gstr2bDocuments",
                columns: new[] { "Gstr2bImportId", "SupplierGstin", "DocumentNumber" });

            // Groups documents by match status and then resolution.
            migrationBuilder.CreateIndex(
                name: "IX_Gstr2bDocuments_MatchStatus_Resolution",
                table: "Gstr2bDocuments",
                columns: new[] { "MatchStatus", "Resolution" });

            // Finds the documents matched to a purchase invoice; a NULL PurchaseInvoiceId stays in
            // the index too.
            migrationBuilder.CreateIndex(
                name: "IX_Gstr2bDocuments_PurchaseInvoiceId",
                table: "Gstr2bDocuments",
                column: "PurchaseInvoiceId");

            // Not unique, so one company and return period can hold several imports, whatever
            // their IsCurrent flag.
            migrationBuilder.CreateIndex(
                name: "IX_Gstr2bImports_CompanyId_ReturnPeriod_IsCurrent",
                table: "Gstr2bImports",
                columns: new[] { "CompanyId", "ReturnPeriod", "IsCurrent" });

            // The same file, by hash, can be imported once per company.
            migrationBuilder.CreateIndex(
                name: "IX_Gstr2bImports_CompanyId_SourceSha256",
                table: "Gstr2bImports",
                columns: new[] { "CompanyId", "SourceSha256" },
                unique: true);

            // Finds payment parts of a purchase invoice.
            migrationBuilder.CreateIndex(
                name: "IX_InvoicePaymentParts_PurchaseInvoiceId",
                table: "InvoicePaymentParts",
                column: "PurchaseInvoiceId");

            // Finds payment parts of a sales invoice.
            migrationBuilder.CreateIndex(
                name: "IX_InvoicePaymentParts_SalesInvoiceId",
                table: "InvoicePaymentParts",
                column: "SalesInvoiceId");

            // Finds settlements against one invoice.
            migrationBuilder.CreateIndex(
                name: "IX_InvoiceSettlements_InvoiceType_InvoiceId",
                table: "InvoiceSettlements",
                columns: new[] { "InvoiceType", "InvoiceId" });

            // Finds settlements made by one settling document.
            migrationBuilder.CreateIndex(
                name: "IX_InvoiceSettlements_SettledByType_SettledById",
                table: "InvoiceSettlements",
                columns: new[] { "SettledByType", "SettledById" });

            // Finds a reversal's allocations; serves the cascading delete.
            migrationBuilder.CreateIndex(
                name: "IX_ItcReversalAllocations_ItcReversalEntryId",
                table: "ItcReversalAllocations",
                column: "ItcReversalEntryId");

            migrationBuilder.CreateIndex(
                name: "IX_ItcReversals_ItemId",
                table: "ItcReversals",
                column: "ItemId");

            // Groups reversals by status and return period.
            migrationBuilder.CreateIndex(
                name: "IX_ItcReversals_Status_ReturnPeriod",
                table: "ItcReversals",
                columns: new[] { "Status", "ReturnPeriod" });

            // Partial unique index: only rows with a StockAdjustmentId enter it, so each
            // adjustment may be reversed once while rows without one are never compared.
            migrationBuilder.CreateIndex(
                name: "IX_ItcReversals_StockAdjustmentId",
                table: "ItcReversals",
                column: "StockAdjustmentId",
                unique: true,
                filter: "[StockAdjustmentId] IS NOT NULL");

            // The unique rule on batch number and expiry within an item, as described on the
            // table.
            migrationBuilder.CreateIndex(
                name: "IX_ItemBatches_ItemId_BatchNumber_ExpiryDate",
                table: "ItemBatches",
                columns: new[] { "ItemId", "BatchNumber", "ExpiryDate" },
                unique: true);

            // Partial unique index: only items with a Barcode enter it, so set barcodes cannot
            // repeat while any number of items have none.
            migrationBuilder.CreateIndex(
                name: "IX_Items_Barcode",
                table: "Items",
                column: "Barcode",
                unique: true,
                filter: "[Barcode] IS NOT NULL");

            // Finds a category's items; serves the SetNull update when a category is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Items_CategoryId",
                table: "Items",
                column: "CategoryId");

            // ItemCode is unique across all items, with no filter, so every item needs its own
            // code.
            migrationBuilder.CreateIndex(
                name: "IX_Items_ItemCode",
                table: "Items",
                column: "ItemCode",
                unique: true);

            // Finds items by primary unit; also what the Restrict check on a unit delete looks up.
            migrationBuilder.CreateIndex(
                name: "IX_Items_PrimaryUnitId",
                table: "Items",
                column: "PrimaryUnitId");

            // Finds items by tax slab.
            migrationBuilder.CreateIndex(
                name: "IX_Items_TaxSlabId",
                table: "Items",
                column: "TaxSlabId");

            // Finds one serial's movements.
            migrationBuilder.CreateIndex(
                name: "IX_ItemSerialMovements_ItemSerialId",
                table: "ItemSerialMovements",
                column: "ItemSerialId");

            // Finds movements by kind and document line; not unique.
            migrationBuilder.CreateIndex(
                name: "IX_ItemSerialMovements_Kind_LineId",
                table: "ItemSerialMovements",
                columns: new[] { "Kind", "LineId" });

            // Number is unique within an item, so the same number can exist under two items.
            migrationBuilder.CreateIndex(
                name: "IX_ItemSerials_ItemId_Number",
                table: "ItemSerials",
                columns: new[] { "ItemId", "Number" },
                unique: true);

            // Not unique, so Number2 may repeat within an item.
            migrationBuilder.CreateIndex(
                name: "IX_ItemSerials_ItemId_Number2",
                table: "ItemSerials",
                columns: new[] { "ItemId", "Number2" });

            // Finds a serial by Number across all items; not unique, as the same number may exist
            // under two items.
            migrationBuilder.CreateIndex(
                name: "IX_ItemSerials_Number",
                table: "ItemSerials",
                column: "Number");

            // Finds a serial by Number2 across all items.
            migrationBuilder.CreateIndex(
                name: "IX_ItemSerials_Number2",
                table: "ItemSerials",
                column: "Number2");

            // Finds a voucher's lines; serves the cascading delete.
            migrationBuilder.CreateIndex(
                name: "IX_JournalVoucherLines_JournalVoucherId",
                table: "JournalVoucherLines",
                column: "JournalVoucherId");

            // Finds journal lines by ledger.
            migrationBuilder.CreateIndex(
                name: "IX_JournalVoucherLines_LedgerId",
                table: "JournalVoucherLines",
                column: "LedgerId");

            // Finds a group's child groups; also what the Restrict check on a group delete looks
            // up.
            migrationBuilder.CreateIndex(
                name: "IX_LedgerGroups_ParentGroupId",
                table: "LedgerGroups",
                column: "ParentGroupId");

            // Finds a group's ledgers.
            migrationBuilder.CreateIndex(
                name: "IX_Ledgers_LedgerGroupId",
                table: "Ledgers",
                column: "LedgerGroupId");

            // Ledger names are unique across the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_Ledgers_Name",
                table: "Ledgers",
                column: "Name",
                unique: true);

            // Orders one ledger's postings by date.
            migrationBuilder.CreateIndex(
                name: "IX_LedgerTransactions_LedgerId_TransactionDate",
                table: "LedgerTransactions",
                columns: new[] { "LedgerId", "TransactionDate" });

            // Finds all postings of one voucher.
            migrationBuilder.CreateIndex(
                name: "IX_LedgerTransactions_VoucherType_VoucherId",
                table: "LedgerTransactions",
                columns: new[] { "VoucherType", "VoucherId" });

            // One row per ExceptionId.
            migrationBuilder.CreateIndex(
                name: "IX_MobileDocumentNumberExceptions_ExceptionId",
                table: "MobileDocumentNumberExceptions",
                column: "ExceptionId",
                unique: true);

            // Not unique: finds exceptions by year, document type and number.
            migrationBuilder.CreateIndex(
                name: "IX_MobileDocumentNumberExceptions_FinancialYearId_DocumentType_DocumentNumber",
                table: "MobileDocumentNumberExceptions",
                columns: new[] { "FinancialYearId", "DocumentType", "DocumentNumber" });

            // The four-column unique index described on the table, with its nullable
            // RefusedDocumentSyncId.
            migrationBuilder.CreateIndex(
                name: "IX_MobileDocumentNumberExceptions_SeriesAssignmentId_DocumentNumber_RefusedDocumentSyncId_Type",
                table: "MobileDocumentNumberExceptions",
                columns: new[] { "SeriesAssignmentId", "DocumentNumber", "RefusedDocumentSyncId", "Type" },
                unique: true);

            // One series per financial year and series type.
            migrationBuilder.CreateIndex(
                name: "IX_NumberSeries_FinancialYearId_SeriesType",
                table: "NumberSeries",
                columns: new[] { "FinancialYearId", "SeriesType" },
                unique: true);

            // One series row per AssignmentId.
            migrationBuilder.CreateIndex(
                name: "IX_OfflineDocumentSeries_AssignmentId",
                table: "OfflineDocumentSeries",
                column: "AssignmentId",
                unique: true);

            // Finds a registration's series; also what the Restrict check on a registration delete
            // looks up.
            migrationBuilder.CreateIndex(
                name: "IX_OfflineDocumentSeries_CloudDeviceRegistrationId",
                table: "OfflineDocumentSeries",
                column: "CloudDeviceRegistrationId");

            // Within a year and type, no two series share a prefix and suffix pair.
            migrationBuilder.CreateIndex(
                name: "IX_OfflineDocumentSeries_FinancialYearId_SeriesType_Prefix_Suffix",
                table: "OfflineDocumentSeries",
                columns: new[] { "FinancialYearId", "SeriesType", "Prefix", "Suffix" },
                unique: true);

            // Within a year and type, no two series share a key.
            migrationBuilder.CreateIndex(
                name: "IX_OfflineDocumentSeries_FinancialYearId_SeriesType_SeriesKey",
                table: "OfflineDocumentSeries",
                columns: new[] { "FinancialYearId", "SeriesType", "SeriesKey" },
                unique: true);

            // Unique LedgerId: one ledger backs at most one party.
            migrationBuilder.CreateIndex(
                name: "IX_Parties_LedgerId",
                table: "Parties",
                column: "LedgerId",
                unique: true);

            // Finds payments by bank or cash ledger.
            migrationBuilder.CreateIndex(
                name: "IX_PaymentVouchers_BankCashLedgerId",
                table: "PaymentVouchers",
                column: "BankCashLedgerId");

            // Finds a party's payments; a NULL PartyId stays in the index.
            migrationBuilder.CreateIndex(
                name: "IX_PaymentVouchers_PartyId",
                table: "PaymentVouchers",
                column: "PartyId");

            // Finds production inputs by item.
            migrationBuilder.CreateIndex(
                name: "IX_ProductionInputs_ItemId",
                table: "ProductionInputs",
                column: "ItemId");

            // Finds a production voucher's inputs.
            migrationBuilder.CreateIndex(
                name: "IX_ProductionInputs_ProductionVoucherId",
                table: "ProductionInputs",
                column: "ProductionVoucherId");

            // Finds production vouchers by output item.
            migrationBuilder.CreateIndex(
                name: "IX_ProductionVouchers_OutputItemId",
                table: "ProductionVouchers",
                column: "OutputItemId");

            // One job per JobId.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseExtractionJobs_JobId",
                table: "PurchaseExtractionJobs",
                column: "JobId",
                unique: true);

            // Not unique: finds jobs started for the same file content.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseExtractionJobs_Sha256",
                table: "PurchaseExtractionJobs",
                column: "Sha256");

            // Orders the jobs of one state by creation time.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseExtractionJobs_State_CreatedAt",
                table: "PurchaseExtractionJobs",
                columns: new[] { "State", "CreatedAt" });

            // Finds purchase lines by item.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseInvoiceItems_ItemId",
                table: "PurchaseInvoiceItems",
                column: "ItemId");

            // Finds a purchase invoice's lines; serves the cascading delete.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseInvoiceItems_PurchaseInvoiceId",
                table: "PurchaseInvoiceItems",
                column: "PurchaseInvoiceId");

            // Unique without a filter; SQLite counts NULLs as distinct, so invoices with no cloud
            // id all fit while each set id marks one invoice.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseInvoices_CloudDocumentSyncId",
                table: "PurchaseInvoices",
                column: "CloudDocumentSyncId",
                unique: true);

            // InvoiceNumber is unique within a financial year.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseInvoices_FinancialYearId_InvoiceNumber",
                table: "PurchaseInvoices",
                columns: new[] { "FinancialYearId", "InvoiceNumber" },
                unique: true);

            // Finds a supplier's purchase invoices.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseInvoices_PartyId",
                table: "PurchaseInvoices",
                column: "PartyId");

            // Finds invoices by the invoice that replaced them; not unique.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseInvoices_ReplacedByPurchaseInvoiceId",
                table: "PurchaseInvoices",
                column: "ReplacedByPurchaseInvoiceId");

            migrationBuilder.CreateIndex(
                name: "IX_PurchaseOrderItems_ItemId",
                table: "PurchaseOrderItems",
                column: "ItemId");

            // Finds a purchase order's lines.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseOrderItems_PurchaseOrderId",
                table: "PurchaseOrderItems",
                column: "PurchaseOrderId");

            // Finds receipts by purchase invoice.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseOrderReceipts_PurchaseInvoiceId",
                table: "PurchaseOrderReceipts",
                column: "PurchaseInvoiceId");

            // Finds a purchase order's receipts.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseOrderReceipts_PurchaseOrderId",
                table: "PurchaseOrderReceipts",
                column: "PurchaseOrderId");

            // Finds a party's purchase orders.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseOrders_PartyId",
                table: "PurchaseOrders",
                column: "PartyId");

            // Finds receipts by bank or cash ledger.
            migrationBuilder.CreateIndex(
                name: "IX_ReceiptVouchers_BankCashLedgerId",
                table: "ReceiptVouchers",
                column: "BankCashLedgerId");

            // Finds a party's receipts.
            migrationBuilder.CreateIndex(
                name: "IX_ReceiptVouchers_PartyId",
                table: "ReceiptVouchers",
                column: "PartyId");

            // One permission row per role and module.
            migrationBuilder.CreateIndex(
                name: "IX_RolePermissions_RoleId_ModuleKey",
                table: "RolePermissions",
                columns: new[] { "RoleId", "ModuleKey" },
                unique: true);

            // Role names are unique.
            migrationBuilder.CreateIndex(
                name: "IX_Roles_Name",
                table: "Roles",
                column: "Name",
                unique: true);

            // Finds sales lines by item.
            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoiceItems_ItemId",
                table: "SalesInvoiceItems",
                column: "ItemId");

            // Finds a sales invoice's lines; serves the cascading delete.
            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoiceItems_SalesInvoiceId",
                table: "SalesInvoiceItems",
                column: "SalesInvoiceId");

            // Unique and unfiltered; invoices without a cloud id all hold NULL and do not collide.
            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoices_CloudDocumentSyncId",
                table: "SalesInvoices",
                column: "CloudDocumentSyncId",
                unique: true);

            // InvoiceNumber is unique within a financial year, so the same number may repeat in
            // another year.
            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoices_FinancialYearId_InvoiceNumber",
                table: "SalesInvoices",
                columns: new[] { "FinancialYearId", "InvoiceNumber" },
                unique: true);

            // Finds a party's sales invoices.
            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoices_PartyId",
                table: "SalesInvoices",
                column: "PartyId");

            // Finds invoices by the invoice that replaced them.
            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoices_ReplacedByInvoiceId",
                table: "SalesInvoices",
                column: "ReplacedByInvoiceId");

            // Finds sales order lines by item.
            migrationBuilder.CreateIndex(
                name: "IX_SalesOrderItems_ItemId",
                table: "SalesOrderItems",
                column: "ItemId");

            // Finds a sales order's lines.
            migrationBuilder.CreateIndex(
                name: "IX_SalesOrderItems_SalesOrderId",
                table: "SalesOrderItems",
                column: "SalesOrderId");

            // Finds a party's sales orders.
            migrationBuilder.CreateIndex(
                name: "IX_SalesOrders_PartyId",
                table: "SalesOrders",
                column: "PartyId");

            // Orders one item's stock movements by date.
            migrationBuilder.CreateIndex(
                name: "IX_StockTransactions_ItemId_TransactionDate",
                table: "StockTransactions",
                columns: new[] { "ItemId", "TransactionDate" });

            // Finds the users of a role.
            migrationBuilder.CreateIndex(
                name: "IX_Users_RoleId",
                table: "Users",
                column: "RoleId");

            // Usernames are unique.
            migrationBuilder.CreateIndex(
                name: "IX_Users_Username",
                table: "Users",
                column: "Username",
                unique: true);

            // One consent row per normalized number.
            migrationBuilder.CreateIndex(
                name: "IX_WhatsAppConsents_NormalizedPhone",
                table: "WhatsAppConsents",
                column: "NormalizedPhone",
                unique: true);

            // Finds a party's consents.
            migrationBuilder.CreateIndex(
                name: "IX_WhatsAppConsents_PartyId",
                table: "WhatsAppConsents",
                column: "PartyId");

            // One outbox message per ClientRequestId.
            migrationBuilder.CreateIndex(
                name: "IX_WhatsAppOutboxMessages_ClientRequestId",
                table: "WhatsAppOutboxMessages",
                column: "ClientRequestId",
                unique: true);

            // Not unique: finds messages for one document and recipient.
            migrationBuilder.CreateIndex(
                name: "IX_WhatsAppOutboxMessages_DocumentType_DocumentId_RecipientPhone",
                table: "WhatsAppOutboxMessages",
                columns: new[] { "DocumentType", "DocumentId", "RecipientPhone" });

            // Finds a party's messages.
            migrationBuilder.CreateIndex(
                name: "IX_WhatsAppOutboxMessages_PartyId",
                table: "WhatsAppOutboxMessages",
                column: "PartyId");

            // Groups messages by status and orders each group by next attempt, NULL times first.
            migrationBuilder.CreateIndex(
                name: "IX_WhatsAppOutboxMessages_Status_NextAttemptAt",
                table: "WhatsAppOutboxMessages",
                columns: new[] { "Status", "NextAttemptAt" });

            // One tier per item and starting quantity.
            migrationBuilder.CreateIndex(
                name: "IX_WholesalePriceTiers_ItemId_MinQuantity",
                table: "WholesalePriceTiers",
                columns: new[] { "ItemId", "MinQuantity" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops each table after every table that references it and before every table it
            // references, so dependents such as line and payment-part tables go first. Dropping a
            // table also drops its indexes, so no separate DropIndex calls are needed.
            migrationBuilder.DropTable(
                name: "AccountPaymentParts");

            // Sales order lines go before SalesOrders and Items.
            migrationBuilder.DropTable(
                name: "SalesOrderItems");

            migrationBuilder.DropTable(
                name: "SalesInvoiceItems");

            migrationBuilder.DropTable(
                name: "InvoicePaymentParts");

            migrationBuilder.DropTable(
                name: "PurchaseOrderReceipts");

            migrationBuilder.DropTable(
                name: "PurchaseOrderItems");

            migrationBuilder.DropTable(
                name: "PurchaseInvoiceItems");

            // Gstr2bDocuments goes before both tables it references, PurchaseInvoices and
            // Gstr2bImports.
            migrationBuilder.DropTable(
                name: "Gstr2bDocuments");

            // ExpensePayments goes after AccountPaymentParts, which references it, and before
            // ExpenseEntries, which it references.
            migrationBuilder.DropTable(
                name: "ExpensePayments");

            migrationBuilder.DropTable(
                name: "DebitNoteItems");

            migrationBuilder.DropTable(
                name: "CreditNoteItems");

            migrationBuilder.DropTable(
                name: "ProductionInputs");

            migrationBuilder.DropTable(
                name: "ItemSerialMovements");

            migrationBuilder.DropTable(
                name: "ItcReversalAllocations");

            // The WhatsApp tables go before Parties, which both reference.
            migrationBuilder.DropTable(
                name: "WhatsAppOutboxMessages");

            migrationBuilder.DropTable(
                name: "WhatsAppConsents");

            // SalesOrders goes after SalesOrderItems and before Parties.
            migrationBuilder.DropTable(
                name: "SalesOrders");

            migrationBuilder.DropTable(
                name: "SalesInvoices");

            migrationBuilder.DropTable(
                name: "ReceiptVouchers");

            migrationBuilder.DropTable(
                name: "PurchaseOrders");

            migrationBuilder.DropTable(
                name: "PurchaseInvoices");

            migrationBuilder.DropTable(
                name: "PaymentVouchers");

            // ExpenseEntries goes after ExpensePayments and AccountPaymentParts, and before
            // Ledgers and Parties.
            migrationBuilder.DropTable(
                name: "ExpenseEntries");

            migrationBuilder.DropTable(
                name: "DebitNotes");

            migrationBuilder.DropTable(
                name: "CreditNotes");

            migrationBuilder.DropTable(
                name: "WholesalePriceTiers");

            migrationBuilder.DropTable(
                name: "StockTransactions");

            // ProductionVouchers goes after ProductionInputs.
            migrationBuilder.DropTable(
                name: "ProductionVouchers");

            migrationBuilder.DropTable(
                name: "ItemSerials");

            migrationBuilder.DropTable(
                name: "ItemBatches");

            migrationBuilder.DropTable(
                name: "ItcReversals");

            // Parties goes only after every document table that references it, and before Ledgers.
            migrationBuilder.DropTable(
                name: "Parties");

            migrationBuilder.DropTable(
                name: "LedgerTransactions");

            migrationBuilder.DropTable(
                name: "JournalVoucherLines");

            // OfflineDocumentSeries goes before FinancialYears and CloudDeviceRegistrations, which
            // it references.
            migrationBuilder.DropTable(
                name: "OfflineDocumentSeries");

            migrationBuilder.DropTable(
                name: "NumberSeries");

            // Items goes after every table that references it and before Units, TaxSlabs and
            // ItemCategories.
            migrationBuilder.DropTable(
                name: "Items");

            // Users and RolePermissions go before Roles.
            migrationBuilder.DropTable(
                name: "Users");

            migrationBuilder.DropTable(
                name: "RolePermissions");

            // Ledgers goes after Parties, postings, journal lines and payment tables, and before
            // LedgerGroups.
            migrationBuilder.DropTable(
                name: "Ledgers");

            migrationBuilder.DropTable(
                name: "Gstr2bImports");

            // FinancialYears goes after NumberSeries and OfflineDocumentSeries and before
            // Companies.
            migrationBuilder.DropTable(
                name: "FinancialYears");

            migrationBuilder.DropTable(
                name: "Units");

            migrationBuilder.DropTable(
                name: "TaxSlabs");

            // Roles goes once both tables that reference it are gone.
            migrationBuilder.DropTable(
                name: "Roles");

            migrationBuilder.DropTable(
                name: "PurchaseExtractionJobs");

            migrationBuilder.DropTable(
                name: "MobileDocumentNumberExceptions");

            // LedgerGroups goes after Ledgers; its self-reference needs no earlier drop.
            migrationBuilder.DropTable(
                name: "LedgerGroups");

            migrationBuilder.DropTable(
                name: "JournalVouchers");

            migrationBuilder.DropTable(
                name: "ItemCategories");

            migrationBuilder.DropTable(
                name: "InvoiceSettlements");

            migrationBuilder.DropTable(
                name: "DocumentAttachments");

            // Companies goes after FinancialYears and Gstr2bImports.
            migrationBuilder.DropTable(
                name: "Companies");

            migrationBuilder.DropTable(
                name: "CloudSyncOutboxMessages");

            migrationBuilder.DropTable(
                name: "CloudSyncInboxReceipts");

            migrationBuilder.DropTable(
                name: "CloudPullCursors");

            migrationBuilder.DropTable(
                name: "CloudInboundFailures");

            migrationBuilder.DropTable(
                name: "CloudInboundDeferredEvents");

            migrationBuilder.DropTable(
                name: "CloudInboundAppliedEvents");

            // CloudDeviceRegistrations goes after OfflineDocumentSeries.
            migrationBuilder.DropTable(
                name: "CloudDeviceRegistrations");

            // The cutover and cloud tables have no foreign keys between them, so their order among
            // themselves here does not matter.
            migrationBuilder.DropTable(
                name: "CloudCutoverStockRows");

            migrationBuilder.DropTable(
                name: "CloudCutoverSeriesRows");

            migrationBuilder.DropTable(
                name: "CloudCutovers");

            migrationBuilder.DropTable(
                name: "CloudCutoverPartyRows");

            migrationBuilder.DropTable(
                name: "CloudCutoverPages");

            migrationBuilder.DropTable(
                name: "CloudCutoverLedgerRows");

            migrationBuilder.DropTable(
                name: "CloudCutoverFailures");

            migrationBuilder.DropTable(
                name: "CloudCutoverDocumentRows");

            migrationBuilder.DropTable(
                name: "CloudCutoverDocumentLineRows");

            migrationBuilder.DropTable(
                name: "CloudCutoverBatchRows");

            migrationBuilder.DropTable(
                name: "CloudChangeSequences");

            migrationBuilder.DropTable(
                name: "CloudChangeEvents");

            // Last drop, the reverse of AuditLogs being the first table created.
            migrationBuilder.DropTable(
                name: "AuditLogs");
        }
    }
}
