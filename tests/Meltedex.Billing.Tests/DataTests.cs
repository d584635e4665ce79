/*
 * Checks the data layer against an encrypted SQLite firm file made afresh for each test. The
 * constructor builds the connection string with a password, sets the process-wide LicenseRuntime
 * to Active and seeds through BillingDbContext; Dispose sets it back to Blocked, clears the
 * connection pools and deletes the folder. Every context comes from Context, which wires in the
 * licence write authorization, a cutover gate (open unless one is given) and an optional write
 * hook, and the tests push saves through it to see which writes are let through, what gets stamped
 * on the way and when the hook is told. Helpers order entity types so that principals are saved
 * first, fill rows with sample values and dump a file's schema as sorted text.
 */
using System.Reflection;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Meltedex.Billing.Tests;

/// <summary>The tests that set the process-wide licence status share this collection, so they never run at once.</summary>
[CollectionDefinition("LicenseRuntime", DisableParallelization = true)]
public sealed class LicenseRuntimeCollection;

/// <summary>
/// A new firm's encrypted database file, created, migrated and seeded the way the program does it,
/// and the rules every save through the context follows.
/// </summary>
[Collection("LicenseRuntime")]
public sealed class DataTests : IDisposable
{
    /// <summary>
    /// Statuses pushed into the shared LicenseRuntime; with Blocked in place saves are refused, as
    /// the licence test shows, so Active is set before the constructor seeds.
    /// </summary>
    private static readonly LicenseAccessStatus Active = new(LicenseAccessMode.Active, null, null, 365, null);
    private static readonly LicenseAccessStatus Blocked = new(LicenseAccessMode.Blocked, null, null, 0, "Activation is required.");

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and firm file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("books-").FullName;
    private readonly string _connection;

    public DataTests()
    {
        // The password encrypts the file, which the first test checks by opening it without one;
        // foreign keys are enforced, so the row test has to supply every required parent.
        _connection = $"Data Source={Path.Combine(_folder, "firm.db")};Password=firm-secret;Foreign Keys=True";
        LicenseRuntime.Update(Active);
        using var db = Context();
        // After this no migration is left pending, as the first test checks.
        DbSeeder.Seed(db);
    }

    public void Dispose()
    {
        LicenseRuntime.Update(Blocked);
        // Pooled connections keep the file open; clearing them lets the folder be deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// With no gate given, the context gets an open one, so only the licence decides; the hook may
    /// stay null.
    /// </summary>
    private BillingDbContext Context(ICutoverWriteGate? gate = null, IMasterDeltaWriteHook? hook = null) =>
        new(new DbContextOptionsBuilder<BillingDbContext>().UseSqlite(_connection).Options,
            new LicenceBillingWriteAuthorization(), gate ?? new OpenCutoverWriteGate(), hook);

    [Fact]
    public void A_new_firm_file_is_migrated_to_the_model_schema_and_seeded()
    {
        using var db = Context();
        Assert.Empty(db.Database.GetPendingMigrations());
        // The file was migrated from the first migration on.
        Assert.Equal(db.Database.GetMigrations().First(), db.Database.GetAppliedMigrations().First());

        // The same model created directly gives the schema the migrations must have reached.
        var modelFile = $"Data Source={Path.Combine(_folder, "model.db")}";
        // This file has no password, authorization, gate or hook; EnsureCreated builds it straight
        // from the model.
        using (var model = new BillingDbContext(new DbContextOptionsBuilder<BillingDbContext>().UseSqlite(modelFile).Options))
            model.Database.EnsureCreated();
        // Both files are read the same way, so any column, created index or foreign key that
        // differs between the migrations and the model fails here.
        Assert.Equal(Schema(modelFile), Schema(_connection));

        // Without the password the file can't be read.
        using (var open = new SqliteConnection($"Data Source={Path.Combine(_folder, "firm.db")}"))
        {
            // Opening succeeds without the password; only the first read of a table throws.
            open.Open();
            using var read = open.CreateCommand();
            read.CommandText = "SELECT count(*) FROM Units";
            Assert.Throws<SqliteException>(() => read.ExecuteScalar());
        }

        Assert.Contains(db.Units, u => u.Symbol == "PCS");
        Assert.Equal(5, db.TaxSlabs.Count());
        Assert.Equal(LedgerNature.Asset, db.LedgerGroups.Single(g => g.Name == "Sundry Debtors").Nature);
        Assert.True(db.Ledgers.Single(l => l.Name == DbSeeder.LedgerCash).IsBankCash);
        var admin = db.Roles.Include(r => r.Permissions).Single(r => r.Name == "Admin");
        Assert.Contains(admin.Permissions, p => p.ModuleKey == "AccountsReports" && p.CanView);
        // The walk-in customer is a system party on a party ledger and already carries a sync
        // identity.
        var walkIn = db.Parties.Include(p => p.Ledger).Single(p => p.Name == DbSeeder.WalkInCustomerName);
        Assert.True(walkIn.IsSystem);
        Assert.True(walkIn.Ledger!.IsPartyLedger);
        Assert.NotEqual(Guid.Empty, walkIn.SyncId);
        // The singleton sequence row, keyed 1, stands at 2 after seeding, and every seeded unit
        // has a sync identity.
        Assert.Equal(2, db.CloudChangeSequences.Single(s => s.SingletonKey == 1).NextSequence);
        Assert.DoesNotContain(db.Units.ToList(), u => u.SyncId == Guid.Empty);

        // Seeding again on every start adds nothing.
        var ledgers = db.Ledgers.Count();
        // SeedReferences runs again on a seeded file, and the ledger count before and after is the
        // same.
        DbSeeder.SeedReferences(db);
        Assert.Equal(ledgers, db.Ledgers.Count());
    }

    [Fact]
    public void Every_set_writes_a_row_and_reads_it_back()
    {
        // Each DbSet<T> property gives one entity type; the next assert shows the model has no
        // entity type without a set, so the loop covers the whole model.
        var sets = typeof(BillingDbContext).GetProperties()
            .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
            .Select(p => p.PropertyType.GetGenericArguments()[0]).ToList();
        using var db = Context();
        var entityTypes = sets.Select(t => db.Model.FindEntityType(t)!).ToList();
        Assert.Equal(db.Model.GetEntityTypes().Count(), entityTypes.Count);

        var saved = new Dictionary<Type, object>();
        var stamp = 0;
        // Ordered puts principals first, so saved already holds a parent row by the time a child
        // needs its key.
        foreach (var type in Ordered(entityTypes))
        {
            var row = Activator.CreateInstance(type.ClrType)!;
            // Only properties with a writable CLR property are filled; shadow properties have no
            // PropertyInfo and are skipped.
            foreach (var property in type.GetProperties().Where(p => p.PropertyInfo?.CanWrite == true))
            {
                // A key that is not also a foreign key keeps its default and gets no sample value.
                if (property.IsPrimaryKey() && !property.IsForeignKey()) continue;
                var fk = property.GetContainingForeignKeys().FirstOrDefault();
                if (fk is not null)
                {
                    // Required foreign keys, and the one parent a payment part must name, take the
                    // saved principal's key; any other optional foreign key stays null, so no
                    // extra parent is needed.
                    if (!property.IsNullable || OneParentOf(type.ClrType) == property.Name)
                        property.PropertyInfo!.SetValue(row, Key(db, saved[fk.PrincipalEntityType.ClrType]));
                    continue;
                }
                // stamp goes up by one for each filled property, so columns get different values
                // unless a short maximum length cuts them down.
                var value = Sample(property, ++stamp);
                if (value is not null) property.PropertyInfo!.SetValue(row, value);
            }
            db.Add(row);
            // Each row is saved on its own, so its generated key is set before a dependent reads
            // it through Key.
            db.SaveChanges();
            saved[type.ClrType] = row;
        }

        // A second context starts with an empty change tracker, so Find reads from the file and
        // does not hand back the tracked instance.
        using var fresh = Context();
        foreach (var (clrType, row) in saved)
        {
            var type = db.Model.FindEntityType(clrType)!;
            // Key values come from the saved instance, where SaveChanges wrote back any generated
            // key.
            var keys = type.FindPrimaryKey()!.Properties.Select(p => p.PropertyInfo!.GetValue(row)).ToArray();
            var back = fresh.Find(clrType, keys);
            Assert.NotNull(back);
            // Only string columns are compared after the round trip.
            foreach (var property in type.GetProperties().Where(p => p.ClrType == typeof(string) && p.PropertyInfo is not null))
                Assert.Equal(property.PropertyInfo!.GetValue(row), property.PropertyInfo.GetValue(back));
        }
    }

    [Fact]
    public void A_save_is_refused_while_the_licence_says_no()
    {
        // Set before the context exists; the saves below are judged by this shared status.
        LicenseRuntime.Update(Blocked);
        using var db = Context();
        var unit = new UnitOfMeasure { Name = "Reams", Symbol = "RM" };
        db.Units.Add(unit);
        var refused = Assert.Throws<InvalidOperationException>(() => db.SaveChanges());
        Assert.Equal(new LicenceBillingWriteAuthorization().DenialMessage, refused.Message);
        // The refused save throws the authorization's denial message and leaves the unit with no
        // sync identity.
        Assert.Equal(Guid.Empty, unit.SyncId);

        // Linking the firm to the cloud is still allowed, on its own.
        db.ChangeTracker.Clear();
        // The refused unit was cleared from the tracker, so this save carries only the link.
        db.CloudFirmLinks.Add(new CloudFirmLink { CloudFirmId = Guid.NewGuid(), CloudOrigin = "https://cloud.test", CloudDisplayName = "Firm", LinkedByUsername = "admin" });
        db.SaveChanges();

        LicenseRuntime.Update(Active);
        using var check = Context();
        // Read again with Active: no unit from the refused save, and one link.
        Assert.DoesNotContain(check.Units, u => u.Symbol == "RM");
        Assert.Single(check.CloudFirmLinks);
    }

    [Fact]
    public void A_save_is_refused_while_the_cutover_window_is_closed()
    {
        // Blocks business writes, but opens cutover writes the same way the open gate does.
        var gate = new ClosedGate();
        using (var db = Context(gate))
        {
            db.Parties.Add(new Party { Name = "Sharma Traders", LedgerId = CashLedger(db) });
            Assert.Throws<InvalidOperationException>(() => db.SaveChanges());

            // The cutover's own rows still go through, but not beside a business row.
            db.ChangeTracker.Clear();
            // The refused party was cleared, so this save holds only the cutover row.
            db.CloudCutovers.Add(new CloudCutover { SnapshotId = Guid.NewGuid(), SourceDatabaseId = "db", ContentHash = "h" });
            db.SaveChanges();
        }

        // A context built without a gate reads the process-wide window.
        CutoverWindow.Use(gate);
        // CutoverWindow.Use has swapped the process-wide gate; the finally block resets it so
        // later contexts are not left blocked.
        try
        {
            // Built with two arguments, so no gate is passed in.
            using var plain = new BillingDbContext(new DbContextOptionsBuilder<BillingDbContext>().UseSqlite(_connection).Options,
                new LicenceBillingWriteAuthorization());
            plain.Units.Add(new UnitOfMeasure { Name = "Reams", Symbol = "RM" });
            Assert.Throws<InvalidOperationException>(() => plain.SaveChanges());
        }
        finally
        {
            CutoverWindow.Reset();
        }

        // The refused party is absent and only the one cutover row was stored.
        using var check = Context();
        Assert.DoesNotContain(check.Parties, p => p.Name == "Sharma Traders");
        Assert.Single(check.CloudCutovers);
    }

    [Fact]
    public async Task Sync_identities_are_stamped_on_save_and_the_hook_hears_of_committed_outbox_rows()
    {
        // Records the sync identities of added rows before each save and counts commit wakes.
        var hook = new RecordingHook();
        using var db = Context(hook: hook);

        // A new master gets an identity; one that brings its own keeps it.
        var kept = Guid.NewGuid();
        var party = new Party { Name = "Gupta Stores", Ledger = new Ledger { Name = "Gupta Stores", LedgerGroupId = Debtors(db) } };
        db.Parties.AddRange(party, new Party { Name = "Verma Agencies", SyncId = kept, Ledger = new Ledger { Name = "Verma Agencies", LedgerGroupId = Debtors(db) } });
        db.SaveChanges();
        Assert.NotEqual(Guid.Empty, party.SyncId);
        Assert.Contains(party.SyncId, hook.SeenSyncIds);
        // The hook saw the party's stamped identity and no empty one among the added rows, so
        // identities are stamped before BeforeSave is called.
        Assert.DoesNotContain(Guid.Empty, hook.SeenSyncIds);
        Assert.Contains(db.Parties.AsNoTracking(), p => p.SyncId == kept);

        // A stored row's identity can't be changed by a save.
        var original = party.SyncId;
        // Both the stored row and the tracked entity end up with the original identity, so the
        // save puts the old value back on the entity as well.
        party.SyncId = Guid.NewGuid();
        party.City = "Indore";
        await db.SaveChangesAsync();
        Assert.Equal(original, db.Parties.AsNoTracking().Single(p => p.Id == party.Id).SyncId);
        Assert.Equal(original, party.SyncId);

        // Once linked to a cloud firm, a category's identity follows the firm and its name; a
        // second category of that name gets its own.
        var firm = Guid.NewGuid();
        db.CloudFirmLinks.Add(new CloudFirmLink { CloudFirmId = firm, CloudOrigin = "https://cloud.test", CloudDisplayName = "Firm", LinkedByUsername = "admin" });
        db.SaveChanges();
        var tea = new ItemCategory { Name = "Tea" };
        db.ItemCategories.Add(tea);
        db.SaveChanges();
        // With a firm link present, the category's identity is ItemCategoryIdentity.For the firm
        // id and the name.
        Assert.Equal(ItemCategoryIdentity.For(firm, "Tea"), tea.SyncId);
        // This name differs from Tea only in case and spaces, yet the next assert shows it gets a
        // different identity.
        var again = new ItemCategory { Name = " tea " };
        db.ItemCategories.Add(again);
        db.SaveChanges();
        Assert.NotEqual(tea.SyncId, again.SyncId);

        // A transactional row gets a fresh concurrency token on every save.
        var before = party.RowVersion!;
        // before keeps the old token; the save assigns a new one to the property.
        party.Phone = "9800000000";
        db.SaveChanges();
        Assert.NotEqual(before, party.RowVersion);

        // An outbox row saved on its own wakes the hook at once; inside a transaction the wake
        // waits for the commit, and a rollback sends none.
        db.CloudSyncOutboxMessages.Add(Outbox());
        // One save outside any transaction gives one wake; the two saves inside the next
        // transaction give a single wake at commit, not one each.
        db.SaveChanges();
        Assert.Equal(1, hook.Wakes);
        using (var tx = db.Database.BeginTransaction())
        {
            db.CloudSyncOutboxMessages.Add(Outbox());
            db.SaveChanges();
            db.CloudSyncOutboxMessages.Add(Outbox());
            db.SaveChanges();
            Assert.Equal(1, hook.Wakes);
            tx.Commit();
        }
        Assert.Equal(2, hook.Wakes);
        using (var tx = db.Database.BeginTransaction())
        {
            db.CloudSyncOutboxMessages.Add(Outbox());
            db.SaveChanges();
            // A rolled-back transaction leaves the count where it was.
            tx.Rollback();
        }
        Assert.Equal(2, hook.Wakes);
    }

    private static int CashLedger(BillingDbContext db) => db.Ledgers.Single(l => l.Name == DbSeeder.LedgerCash).Id;

    private static int Debtors(BillingDbContext db) => db.LedgerGroups.Single(g => g.Name == "Sundry Debtors").Id;

    private static CloudSyncOutboxMessage Outbox() => new()
    {
        OperationId = Guid.NewGuid(), CommandType = "master.party.delta.v1", AggregateType = "Party",
        AggregateId = "p", PayloadJson = "{}", PayloadSha256 = new string('0', 64)
    };

    /// <summary>Principals before their dependents, following every required foreign key.</summary>
    private static IEnumerable<IEntityType> Ordered(List<IEntityType> types)
    {
        // Depth first: a type is marked done on entry, then its required parents (and the one
        // parent of a payment part) are visited, and then it is appended; self-references are not
        // followed, and a type reached twice is added once.
        var done = new HashSet<IEntityType>();
        var order = new List<IEntityType>();
        void Visit(IEntityType type)
        {
            if (!done.Add(type)) return;
            foreach (var fk in type.GetForeignKeys())
                if (fk.PrincipalEntityType != type && (fk.IsRequired || OneParentOf(type.ClrType) == fk.Properties[0].Name))
                    Visit(fk.PrincipalEntityType);
            order.Add(type);
        }
        types.ForEach(Visit);
        return order;
    }

    /// <summary>The one parent a payment part must name, by its check constraint.</summary>
    private static string? OneParentOf(Type type) =>
        type == typeof(AccountPaymentPart) ? nameof(AccountPaymentPart.ReceiptVoucherId)
        : type == typeof(InvoicePaymentPart) ? nameof(InvoicePaymentPart.SalesInvoiceId) : null;

    /// <summary>
    /// Reads the first primary key property of the saved principal; a foreign key set from it gets
    /// that one value.
    /// </summary>
    private static object Key(BillingDbContext db, object principal) =>
        db.Entry(principal).Metadata.FindPrimaryKey()!.Properties[0].PropertyInfo!.GetValue(principal)!;

    private static object? Sample(IProperty property, int stamp)
    {
        var type = Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType;
        if (type == typeof(string))
        {
            // For example, stamp 12 gives "V12", cut to "V1" when the column allows two
            // characters.
            var text = "V" + stamp;
            return property.GetMaxLength() is int max && max < text.Length ? text[..max] : text;
        }
        if (type == typeof(int)) return stamp;
        if (type == typeof(long)) return (long)stamp;
        // Stamp 7 gives 7.5.
        if (type == typeof(decimal)) return stamp + 0.5m;
        if (type == typeof(bool)) return true;
        if (type == typeof(Guid)) return Guid.NewGuid();
        // Dates move forward from a fixed start by stamp days.
        if (type == typeof(DateTime)) return new DateTime(2026, 4, 1).AddDays(stamp);
        if (type == typeof(DateOnly)) return new DateOnly(2026, 4, 1).AddDays(stamp);
        // Byte arrays are left unset.
        if (type == typeof(byte[])) return null;
        // The first value in the order Enum.GetValues returns.
        if (type.IsEnum) return Enum.GetValues(type).GetValue(0);
        // A property type with no case here fails the test and names the property.
        throw new InvalidOperationException($"No sample value for {property.DeclaringType.DisplayName()}.{property.Name}");
    }

    /// <summary>Each table's columns and indexes, as the file reports them.</summary>
    private static string Schema(string connection)
    {
        // Opens with the connection string it is given, so the firm file is read with its
        // password.
        using var sqlite = new SqliteConnection(connection);
        sqlite.Open();
        var lines = new List<string>();
        var tables = new List<string>();
        using (var list = sqlite.CreateCommand())
        {
            // Leaves out SQLite's internal tables and the migrations history table, which only the
            // migrated file has, since EnsureCreated writes none.
            list.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' AND name NOT LIKE '__EFMigrations%'";
            using var reader = list.ExecuteReader();
            while (reader.Read()) tables.Add(reader.GetString(0));
        }
        foreach (var table in tables)
        {
            Read($"SELECT name, type, \"notnull\", pk FROM pragma_table_info('{table}')", r => $"{table}.{r.GetString(0)} {r.GetString(1)} nn={r.GetInt64(2)} pk={r.GetInt64(3)}");
            // origin = 'c' keeps indexes made by CREATE INDEX and leaves out the automatic ones
            // behind primary keys and UNIQUE constraints.
            Read($"SELECT il.name, il.\"unique\", (SELECT group_concat(name) FROM pragma_index_info(il.name)) FROM pragma_index_list('{table}') il WHERE il.origin = 'c'",
                r => $"{table} index {r.GetString(0)} unique={r.GetInt64(1)} ({r.GetString(2)})");
            Read($"SELECT \"table\", \"from\", \"to\", on_delete FROM pragma_foreign_key_list('{table}')", r => $"{table} fk {r.GetString(1)} -> {r.GetString(0)}.{r.GetString(2)} {r.GetString(3)}");
        }
        // Sorted ordinally, so the order of tables and columns in the file doesn't affect the
        // comparison.
        lines.Sort(StringComparer.Ordinal);
        return string.Join("\n", lines);

        // Adds one formatted line to lines for each row the query returns.
        void Read(string sql, Func<SqliteDataReader, string> line)
        {
            using var command = sqlite.CreateCommand();
            command.CommandText = sql;
            using var reader = command.ExecuteReader();
            while (reader.Read()) lines.Add(line(reader));
        }
    }

    private sealed class ClosedGate : ICutoverWriteGate
    {
        public bool BlocksBusinessWrites => true;
        public IDisposable AllowCutoverWrites() => new OpenCutoverWriteGate().AllowCutoverWrites();
    }

    private sealed class RecordingHook : IMasterDeltaWriteHook
    {
        public List<Guid> SeenSyncIds { get; } = new();
        public int Wakes { get; private set; }

        /// <summary>
        /// Runs before each save and collects the SyncId of every added row that implements
        /// ISyncIdentified.
        /// </summary>
        public void BeforeSave(BillingDbContext db) =>
            SeenSyncIds.AddRange(db.ChangeTracker.Entries<ISyncIdentified>()
                .Where(e => e.State == EntityState.Added).Select(e => e.Entity.SyncId));

        public void OutboxCommitted() => Wakes++;
    }
}
