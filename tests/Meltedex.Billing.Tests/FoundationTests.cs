/*
 * Runs the foundation services through a dependency-injection container that TestBooks builds
 * around a fresh firm. Each test makes its own TestBooks, which supplies the firm, its year, an
 * owner user, the connection string and a folder, and resolves services with Get; some tests add
 * registrations through configure, such as a business clock moved a year ahead or a cloud backup
 * service pointed at a temp folder. Tests that write to the per-user default backup folder or the
 * firm's document folder delete, in finally blocks, only files named after this firm. NewItem
 * builds an unsaved item, and several tests post a cash sale to the walk-in party to see where it
 * lands or whether it is refused.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Meltedex.Billing.Tests;

/// <summary>
/// The foundation jobs: the firm and its years, users and rights, masters, numbering, the audit
/// trail, backup and restore, the automatic protection, Google Drive without its set-up or a
/// sign-in, a firm file whose key is missing, factory reset, the books lock, bulk item entry, the
/// item entry lists and the GST review, each through the container.
/// </summary>
[Collection("LicenseRuntime")]
public sealed class FoundationTests
{
    /// <summary>A business clock a fixed span ahead of the machine's, to reach past the year end.</summary>
    private sealed class ShiftedClock(TimeSpan by) : IBusinessClock
    {
        /// <summary>
        /// All three readings move by the same span, so Today, Now and UtcNow stay in step; 366
        /// days puts today past the end of a one-year financial year.
        /// </summary>
        public DateTime Today => DateTime.Today.Add(by).Date;
        public DateTime Now => DateTime.Now.Add(by);
        public DateTime UtcNow => DateTime.UtcNow.Add(by);
    }

    /// <summary>
    /// Built but not saved. The purchase rate is 70% of the sale rate rounded to two places (40
    /// gives 28.00). The unit and slab are found by symbol and name among the seeded masters, and
    /// First throws if either is missing.
    /// </summary>
    internal static Item NewItem(TestBooks books, string code, string name, decimal rate, decimal stock = 0, string slab = "GST 18%")
    {
        var master = books.Get<MasterDataService>();
        return new Item
        {
            ItemCode = code, ItemName = name, SaleRate = rate, PurchaseRate = Math.Round(rate * 0.7m, 2),
            OpeningStockQty = stock, SalePriceTaxMode = SalePriceTaxMode.Exclusive,
            PrimaryUnitId = master.Units().First(u => u.Symbol == "PCS").Id,
            TaxSlabId = master.TaxSlabs().First(t => t.Name == slab).Id,
        };
    }

    [Fact]
    public void The_firm_has_one_current_year_that_rolls_over_after_its_end()
    {
        using var books = new TestBooks();
        var companies = books.Get<CompanyService>();
        // With the real clock the seeded year is current, rollover has nothing to do, and creating
        // a second company over the same year dates is refused.
        Assert.Equal(books.Year.Id, companies.GetCurrentFinancialYear(books.Company.Id)!.Id);
        Assert.Null(companies.RollOverFinancialYear(books.Company.Id));
        Assert.False(companies.CreateCompany(new Company { Name = "Second", StateCode = "27" },
            new FinancialYear { Label = "x", StartDate = books.Year.StartDate, EndDate = books.Year.EndDate }).Success);

        // A year later the program's start rolls the books into the following year.
        using var later = new TestBooks(configure: s => s.AddSingleton<IBusinessClock>(new ShiftedClock(TimeSpan.FromDays(366))));
        var laterCompanies = later.Get<CompanyService>();
        var rolled = laterCompanies.RollOverFinancialYear(later.Company.Id);
        Assert.NotNull(rolled);
        // The new year starts the day after the old one ends and becomes current; a second call
        // finds nothing to do.
        Assert.Equal(later.Year.EndDate.AddDays(1), rolled!.StartDate);
        Assert.Equal(rolled.Id, laterCompanies.GetCurrentFinancialYear(later.Company.Id)!.Id);
        Assert.Null(laterCompanies.RollOverFinancialYear(later.Company.Id));

        // New bills post into the new year; a late bill still reaches the ended year while it is open.
        later.Get<AppSession>().CurrentFinancialYear = rolled;
        var item = NewItem(later, "LATE", "Late Item", 10m, stock: 5);
        Assert.True(later.Get<MasterDataService>().SaveItem(item).Success);
        // A cash sale of one unit to the walk-in party on the given date, which fails the test
        // with the service's error if refused.
        SalesInvoice Sell(DateTime on)
        {
            var sale = later.Get<InvoiceService>().CreateSalesInvoice(new SalesInvoiceRequest
            {
                PartyId = SalesPurchaseTests.WalkIn(later), InvoiceDate = on, PaymentMode = PaymentMode.Cash,
                Lines = { new InvoiceLineInput { ItemId = item.Id, Quantity = 1, Rate = 10m } },
            });
            Assert.True(sale.Success, sale.Error);
            return sale.Value!;
        }
        // The session was pointed at the new year just before. A bill dated the shifted today
        // lands in the new year, and one dated on the old year's last day still goes to the old
        // year.
        Assert.Equal(rolled.Id, Sell(later.Get<IBusinessClock>().Today).FinancialYearId);
        Assert.Equal(later.Year.Id, Sell(later.Year.EndDate).FinancialYearId);
    }

    [Fact]
    public void A_closed_following_year_is_not_opened_a_second_time_at_the_rollover()
    {
        using var books = new TestBooks(configure: s => s.AddSingleton<IBusinessClock>(new ShiftedClock(TimeSpan.FromDays(366))));
        var start = books.Year.EndDate.AddDays(1);
        using (var db = books.Db())
        {
            // A locked year already sits where the rollover would start, under the label
            // FinancialYearRollover gives that start date; the rollover must not open a second
            // year with the same start.
            db.FinancialYears.Add(new FinancialYear { CompanyId = books.Company.Id, Label = FinancialYearRollover.LabelFor(start),
                StartDate = start, EndDate = start.AddYears(1).AddDays(-1), IsLocked = true, CreatedAt = DateTime.Now });
            db.SaveChanges();
        }
        books.Get<CompanyService>().RollOverFinancialYear(books.Company.Id);
        using (var db = books.Db())
            Assert.Single(db.FinancialYears.Where(y => y.StartDate == start));
    }

    [Fact]
    public void Users_sign_in_by_password_and_quick_pin_and_a_role_gets_the_rights_saved()
    {
        using var books = new TestBooks();
        var auth = books.Get<AuthService>();
        // A wrong password and an unknown user both fail.
        Assert.False(auth.Login("owner", "not-the-password").Success);
        Assert.False(auth.Login("nobody", "Owner@2026pass").Success);

        // SetQuickPin refuses one four-digit PIN and accepts another, and a PIN one digit off
        // answers Wrong.
        Assert.False(auth.SetQuickPin(books.Owner.Id, "1111").Success);
        Assert.True(auth.SetQuickPin(books.Owner.Id, "2580").Success);
        Assert.Equal(AuthService.QuickPinOutcome.Wrong, auth.LoginWithPin("owner", "2581").Outcome);
        var pin = auth.LoginWithPin("owner", "2580");
        Assert.Equal(AuthService.QuickPinOutcome.SignedIn, pin.Outcome);
        Assert.Equal(books.Owner.Id, pin.User!.Id);
        // Five wrong PINs lock the PIN until a password sign-in.
        for (var i = 0; i < AuthService.QuickPinMaximumAttempts - 1; i++)
            Assert.Equal(AuthService.QuickPinOutcome.Wrong, auth.LoginWithPin("owner", "0000").Outcome);
        // After the wrong tries just before, the attempt that reaches QuickPinMaximumAttempts
        // answers Locked, and then even the right PIN is Locked.
        Assert.Equal(AuthService.QuickPinOutcome.Locked, auth.LoginWithPin("owner", "0000").Outcome);
        Assert.Equal(AuthService.QuickPinOutcome.Locked, auth.LoginWithPin("owner", "2580").Outcome);
        // A password sign-in lifts the lock, and the right PIN works again.
        Assert.True(auth.Login("owner", "Owner@2026pass").Success);
        Assert.Equal(AuthService.QuickPinOutcome.SignedIn, auth.LoginWithPin("owner", "2580").Outcome);

        var roles = auth.ListRoles();
        var admin = roles.Single(r => r.Name == "Admin");
        var biller = roles.Single(r => r.Name == "Biller");
        // The Admin role's rights cannot be replaced.
        Assert.False(auth.SavePermissions(admin.Id, new[] { new RolePermission { ModuleKey = "Items" } }).Success);
        Assert.True(auth.SaveUser(new User { Username = "clerk", FullName = "Clerk", RoleId = biller.Id, IsActive = true }, "Clerk#2026").Success);
        Assert.True(auth.SavePermissions(biller.Id, new[] { new RolePermission { ModuleKey = "Items", CanView = true } }).Success);

        // Rights are read from the session's current user, so the clerk is signed in and placed on
        // the session.
        var session = books.Get<AppSession>();
        session.CurrentUser = auth.Login("clerk", "Clerk#2026").Value;
        Assert.True(session.Can("Items", PermissionAction.View));
        Assert.False(session.Can("Items", PermissionAction.Create));
        // After Create is added to the Biller rights, the test signs in again so the session holds
        // a freshly loaded user before checking Create.
        Assert.True(auth.SavePermissions(biller.Id, new[] { new RolePermission { ModuleKey = "Items", CanView = true, CanCreate = true } }).Success);
        Assert.True(auth.GetPermissions(biller.Id).Single(p => p.ModuleKey == "Items").CanCreate);
        session.CurrentUser = auth.Login("clerk", "Clerk#2026").Value;
        Assert.True(session.Can("Items", PermissionAction.Create));
    }

    [Fact]
    public void Masters_are_added_edited_and_found_and_a_duplicate_item_code_is_refused()
    {
        using var books = new TestBooks();
        var master = books.Get<MasterDataService>();
        // Surrounding spaces are trimmed: both calls return the same category id.
        var categoryId = master.EnsureCategory(" Soaps ");
        Assert.Equal(categoryId, master.EnsureCategory("Soaps"));
        Assert.Contains(master.Categories(), c => c.Name == "Soaps");
        Assert.Contains(master.Units(), u => u.Symbol == "KG");

        var soap = NewItem(books, "SOAP1", "Neem Soap", 40m, stock: 10);
        soap.CategoryId = categoryId;
        Assert.True(master.SaveItem(soap).Success);
        // Opening stock becomes current stock on save.
        Assert.Equal(10m, master.GetItem(soap.Id)!.CurrentStockQty);
        // Item codes clash regardless of case, so soap1 is refused next to SOAP1.
        Assert.False(master.SaveItem(NewItem(books, "soap1", "Rose Soap", 45m)).Success);
        Assert.True(master.SaveItem(NewItem(books, "SOAP2", "Rose Soap", 45m)).Success);
        // Search and count ignore case; both soap items match.
        Assert.Equal("Neem Soap", master.SearchItems("neem").First().ItemName);
        Assert.Equal(2, master.CountItems("soap"));

        var edited = master.GetItem(soap.Id)!;
        edited.SaleRate = 42m;
        Assert.True(master.SaveItem(edited).Success);
        Assert.Equal(42m, master.Items("neem").Single().SaleRate);

        var customer = new Party { Name = "Ravi Stores", PartyType = PartyType.Customer, StateCode = "27", Phone = "9876543210" };
        Assert.True(master.SaveParty(customer).Success);
        // A second customer whose phone differs only by a space is refused.
        Assert.False(master.SaveParty(new Party { Name = "Ravi Two", PartyType = PartyType.Customer, Phone = "98765 43210" }).Success);
        Assert.False(master.SaveParty(new Party { Name = "Odd GSTIN", PartyType = PartyType.Supplier, StateCode = "08", Gstin = "21AAPFU0939F1ZV" }).Success);
        Assert.Single(master.Parties("ravi"));
        // An edit made from an older copy of the party is refused rather than overwriting a newer one.
        var stale = master.GetParty(customer.Id)!;
        // Two copies loaded before either is saved; once fresh is saved, saving stale fails and
        // the stored city stays as fresh left it.
        var fresh = master.GetParty(customer.Id)!;
        fresh.City = "Pune";
        Assert.True(master.SaveParty(fresh).Success);
        stale.City = "Nagpur";
        Assert.False(master.SaveParty(stale).Success);
        Assert.Equal("Pune", master.GetParty(customer.Id)!.City);
        // The save filled in the customer's LedgerId, which points at a party ledger.
        Assert.True(master.Ledgers().Single(l => l.Id == customer.LedgerId).IsPartyLedger);

        var expenses = master.LedgerGroups().First(g => g.Name == "Indirect Expenses");
        Assert.True(master.SaveLedger(new Ledger { Name = "Shop Rent", LedgerGroupId = expenses.Id }).Success);
        // A second ledger with the same name in the same group is refused, and includeParty: false
        // still lists the new ledger.
        Assert.False(master.SaveLedger(new Ledger { Name = "Shop Rent", LedgerGroupId = expenses.Id }).Success);
        Assert.Contains(master.Ledgers(includeParty: false), l => l.Name == "Shop Rent");
    }

    [Fact]
    public void A_series_hands_out_the_next_number_only_inside_the_saving_transaction()
    {
        using var books = new TestBooks();
        var numbers = books.Get<NumberSeriesService>();
        using var db = books.Db();
        // Next needs an open transaction on the context it is given and throws without one.
        Assert.Throws<InvalidOperationException>(() => numbers.Next(db, books.Year.Id, VoucherType.Journal, "JV/"));
        using (var tx = db.Database.BeginTransaction())
        {
            // Numbers are the prefix plus a four-digit counter, 0001 and then 0002 within one
            // transaction.
            Assert.Equal("JV/0001", numbers.Next(db, books.Year.Id, VoucherType.Journal, "JV/"));
            Assert.Equal("JV/0002", numbers.Next(db, books.Year.Id, VoucherType.Journal, "JV/"));
            tx.Rollback();
        }
        // A document that rolls back gives its number back: no gap in the series.
        using (var tx = db.Database.BeginTransaction())
        {
            Assert.Equal("JV/0001", numbers.Next(db, books.Year.Id, VoucherType.Journal, "JV/"));
            tx.Commit();
        }
    }

    [Fact]
    public void The_audit_trail_records_an_item_edit_and_finds_it()
    {
        using var books = new TestBooks();
        var master = books.Get<MasterDataService>();
        var item = NewItem(books, "TEA1", "Green Tea", 120m);
        Assert.True(master.SaveItem(item).Success);
        item = master.GetItem(item.Id)!;
        item.SalePriceTaxMode = SalePriceTaxMode.Inclusive;
        Assert.True(master.SaveItem(item).Success);

        // Search takes a date range and text; the code in lower case still finds the edit.
        var found = books.Get<AuditService>().Search(DateTime.Today, DateTime.Today, "tea1");
        // Exactly one of the entries found is an Update, made under the owner's name.
        var edit = Assert.Single(found, a => a.Action == "Update");
        Assert.Equal("owner", edit.Username);
        // A range that ends two days ago finds nothing for today's edit.
        Assert.Empty(books.Get<AuditService>().Search(DateTime.Today.AddDays(-9), DateTime.Today.AddDays(-2), "tea1"));
    }

    [Fact]
    public void A_backup_restores_the_books_as_they_were_saved()
    {
        using var books = new TestBooks();
        var master = books.Get<MasterDataService>();
        var maintenance = books.Get<MaintenanceService>();
        Assert.True(master.SaveItem(NewItem(books, "KEPT", "Kept Item", 10m)).Success);
        var backup = Path.Combine(books.Folder, "saved.bak");
        Assert.True(maintenance.BackupTo(backup).Success);
        // The backup does not start with the plain SQLite header.
        Assert.False(BillingDatabase.HasPlainSqliteHeader(backup));
        Assert.True(master.SaveItem(NewItem(books, "LATER", "Later Item", 10m)).Success);

        // Restore writes one safety copy into the given folder and brings the books back to the
        // backup, so only KEPT remains.
        var restored = maintenance.RestoreFrom(backup, safetyCopyFolder: Path.Combine(books.Folder, "safety"));
        Assert.True(restored.Success, restored.Error);
        Assert.Equal(new[] { "KEPT" }, master.Items().Select(i => i.ItemCode));
        Assert.Single(Directory.GetFiles(Path.Combine(books.Folder, "safety"), "*.bak"));
        // The owner's sign-in still works on the restored file.
        Assert.True(books.Get<AuthService>().Login("owner", "Owner@2026pass").Success);

        // A file that is no backup, or a backup under another firm's key, changes nothing.
        File.WriteAllText(Path.Combine(books.Folder, "junk.bak"), "not a database");
        Assert.False(maintenance.RestoreFrom(Path.Combine(books.Folder, "junk.bak")).Success);
        using (var other = new TestBooks())
        {
            var foreign = Path.Combine(books.Folder, "other.bak");
            Assert.True(other.Get<MaintenanceService>().BackupTo(foreign).Success);
            // A second firm's backup is under another key, so restore answers with the
            // RECOVERY_KEY_REQUIRED prefix.
            Assert.StartsWith("RECOVERY_KEY_REQUIRED:", maintenance.RestoreFrom(foreign).Error);
        }
        // After both refused restores, the one restored item is still there.
        Assert.Single(master.Items());
    }

    [Fact]
    public async Task Google_Drive_backup_and_restore_without_its_set_up_file_or_a_sign_in_answer_with_what_to_do_and_touch_nothing()
    {
        using var books = new TestBooks();
        var maintenance = books.Get<MaintenanceService>();
        var backup = Path.Combine(books.Folder, "today.bak");
        Assert.True(maintenance.BackupTo(backup).Success);

        // The Tools cards Google Drive and Restore from Google Drive: no google_credentials.json beside the program.
        var drive = books.Get<CloudBackupService>();
        // Resolved from the container with no credentials file beside the program, so it is not
        // configured and each call answers with the set-up instructions.
        Assert.False(drive.IsConfigured);
        Assert.Contains(CloudBackupService.SetupInstructions, (await drive.SignInAsync()).Error);
        Assert.Contains(CloudBackupService.SetupInstructions, (await drive.UploadBackupAsync(backup)).Error);
        Assert.Contains(CloudBackupService.SetupInstructions, (await drive.ListBackupsAsync(maintenance.DatabaseName())).Error);

        // Set up but never signed in: the restore's list and download are refused before any call to Google.
        File.WriteAllText(Path.Combine(books.Folder, "google_credentials.json"), "{}");
        // An empty JSON object for credentials and a token folder holding nothing: configured but
        // signed out.
        var unsigned = new CloudBackupService(Path.Combine(books.Folder, "google_credentials.json"), Path.Combine(books.Folder, "token"));
        Assert.Equal("Sign in to Google Drive first.", (await unsigned.ListBackupsAsync(maintenance.DatabaseName())).Error);
        var download = Path.Combine(books.Folder, "download");
        Assert.False((await unsigned.DownloadBackupSetAsync(new CloudBackupEntry("id", Path.GetFileName(backup), DateTime.Now, 1),
            maintenance.DatabaseName(), download)).Success);
        // The download is refused and does not create its target folder.
        Assert.False(Directory.Exists(download));
        // No last cloud backup is reported while signed out.
        Assert.Null(await unsigned.LastCloudBackupAsync(maintenance.DatabaseName()));
    }

    [Fact]
    public void A_firm_file_that_no_longer_opens_is_recovered_from_its_newest_backup()
    {
        using var books = new TestBooks();
        var master = books.Get<MasterDataService>();
        var maintenance = books.Get<MaintenanceService>();
        var name = maintenance.DatabaseName();
        // The default backup folder is per user; only this firm's own names are written and removed there.
        var folder = MaintenanceService.GetDefaultBackupFolder();
        // Builds the program's container on the test's connection string, with the cutover lock
        // file kept in the test folder; with validation on, building it throws for a damaged file,
        // as shown below.
        ServiceProvider Container(bool validate)
        {
            var services = new ServiceCollection().AddBillingServices(books.ConnectionString, validateDatabase: validate);
            return services.AddSingleton(new CloudCutoverLock(Path.Combine(books.Folder, "cloud-cutover.lock.v1.json"))).BuildServiceProvider();
        }
        try
        {
            // A saved backup from yesterday, the day's automatic one, and a newer one of another firm "<name>_2".
            Assert.True(master.SaveItem(NewItem(books, "FIRST", "First Item", 10m)).Success);
            // A manual backup, backdated by a day.
            var older = Path.Combine(folder, $"{name}_Backup_older.bak");
            Assert.True(maintenance.BackupTo(older).Success);
            File.SetLastWriteTime(older, DateTime.Now.AddDays(-1));
            Assert.True(master.SaveItem(NewItem(books, "KEPT", "Kept Item", 10m)).Success);
            var daily = maintenance.AutoBackup();
            Assert.True(daily.Success, daily.Error);
            // A file for a firm whose name is this one's plus _2, dated an hour ahead, so it is
            // the newest file with this firm's name at its start.
            var foreign = Path.Combine(folder, $"{name}_2_Auto_{DateTime.Now:yyyy-MM-dd_HHmm}.bak");
            File.WriteAllText(foreign, "another firm");
            File.SetLastWriteTime(foreign, DateTime.Now.AddHours(1));
            Assert.True(master.SaveItem(NewItem(books, "LATER", "Later Item", 10m)).Success);

            // The firm file is damaged: Program's protected registration refuses it.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            // Pools are cleared so that no open connection holds the file while its first 4096
            // bytes are overwritten with zeros.
            using (var file = File.OpenWrite(CompanyRegistry.FileOf(books.ConnectionString))) file.Write(new byte[4096]);
            Assert.Throws<DatabaseSecurityException>(() => Container(validate: true));

            // StartupRecoveryWorkflow.Run on the unprotected recovery container: the latest backup, restored over the damaged file.
            using (var recovery = Container(validate: false))
            {
                // Resolving CloudBackupService on the recovery container must succeed too.
                recovery.GetRequiredService<CloudBackupService>();
                var latest = recovery.GetRequiredService<MaintenanceService>().LatestRecoveryBackup();
                // The pick is the day's automatic backup: newer than the backdated one, with the
                // other firm's newer file passed over.
                Assert.Equal(daily.Value, latest?.path);
                var restored = recovery.GetRequiredService<MaintenanceService>().RestoreCorruptDatabaseFrom(latest!.Value.path, null);
                Assert.True(restored.Success, restored.Error);
            }
            // Restoring over the damaged file keeps the damaged copy beside it, with .damaged- in
            // its name.
            Assert.Single(Directory.GetFiles(books.Folder, "*.damaged-*"));

            // The restarted program opens the books as the backup saved them.
            using var reopened = Container(validate: true);
            // The reopened books hold FIRST and KEPT but not LATER, which was saved after the
            // automatic backup.
            Assert.Equal(new[] { "FIRST", "KEPT" }, reopened.GetRequiredService<MasterDataService>().Items().Select(i => i.ItemCode).Order());
            Assert.True(reopened.GetRequiredService<AuthService>().Login("owner", "Owner@2026pass").Success);
        }
        finally
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            // The name_* pattern also removes the other firm's _2 file.
            foreach (var file in Directory.GetFiles(folder, name + "_*")) File.Delete(file);
        }
    }

    [Fact]
    public async Task Protection_copies_the_startup_backup_offsite_and_checkpoints_only_a_change_at_shutdown()
    {
        // The OneDrive folder and a Drive set up but never signed in, all in a temp folder.
        var outside = Path.Combine(Path.GetTempPath(), "meltedex-tests", Guid.NewGuid().ToString("N"));
        // Everything offsite goes under a new temp folder; the OneDrive environment variable is
        // pointed inside it and put back in finally.
        var oneDrive = Directory.CreateDirectory(Path.Combine(outside, "OneDrive")).FullName;
        File.WriteAllText(Path.Combine(outside, "google_credentials.json"), "{}");
        // This cloud backup service, with credentials but no token, replaces the default, so Drive
        // is set up but signed out.
        using var books = new TestBooks(configure: s => s.AddSingleton(
            new CloudBackupService(Path.Combine(outside, "google_credentials.json"), Path.Combine(outside, "token"))));
        var maintenance = books.Get<MaintenanceService>();
        // The default backup folder is per user; only this firm's own names are written and removed there.
        var folder = MaintenanceService.GetDefaultBackupFolder();
        // This firm's checkpoint files in the default backup folder.
        string[] Checkpoints() => Directory.GetFiles(folder, maintenance.DatabaseName() + "_Checkpoint_*.bak");
        var previous = Environment.GetEnvironmentVariable("OneDrive");
        Environment.SetEnvironmentVariable("OneDrive", oneDrive);
        try
        {
            // Program.Main: the day's backup, its upload, the runner at the first main window, the backup at exit.
            var daily = maintenance.AutoBackup();
            Assert.True(daily.Success, daily.Error);
            var protection = books.Get<BackupProtectionService>();
            await protection.UploadStartupBackupAsync(daily.Value!);
            // The startup backup is copied into a named folder under OneDrive; the signed-out
            // Drive leaves no warning and nothing in progress.
            Assert.True(File.Exists(Path.Combine(oneDrive, "Meltedex Billing Backups", Path.GetFileName(daily.Value!))));
            Assert.Null(protection.LastWarning);
            Assert.Null(protection.CurrentOperation);

            // Seven empty checkpoints, a day apart and years old, to be pruned.
            for (var day = 1; day <= 7; day++)
            {
                var old = Path.Combine(folder, $"{maintenance.DatabaseName()}_Checkpoint_2020-01-0{day}_0000.bak");
                File.WriteAllText(old, "");
                File.SetLastWriteTimeUtc(old, new DateTime(2020, 1, day));
            }
            protection.Start();
            protection.BackupOnShutdown();
            // With nothing changed since the startup backup, the shutdown backup takes no
            // checkpoint and removes none, so there are still seven.
            Assert.Equal(7, Checkpoints().Length);

            Assert.True(books.Get<MasterDataService>().SaveItem(NewItem(books, "LAST", "Last Item", 10m)).Success);
            protection.BackupOnShutdown();
            var kept = Checkpoints();
            // After a save, the shutdown backup writes one new checkpoint and trims the set to the
            // policy's retention count; the two oldest are among the files removed.
            Assert.Equal(maintenance.CurrentProtectionPolicy().LocalCheckpointRetention, kept.Length);
            Assert.DoesNotContain(kept, f => f.EndsWith("2020-01-01_0000.bak") || f.EndsWith("2020-01-02_0000.bak"));
            var taken = Assert.Single(kept, f => !f.Contains("_2020-"));
            var key = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(books.ConnectionString).Password;
            // The new checkpoint opens read-only with the firm's password through BuildForBackup
            // and holds the item saved just before shutdown.
            using var copy = new Microsoft.Data.Sqlite.SqliteConnection(BillingDatabase.BuildForBackup(taken, key, readOnly: true));
            copy.Open();
            using var read = copy.CreateCommand();
            read.CommandText = "SELECT count(*) FROM Items WHERE ItemCode = 'LAST'";
            Assert.Equal(1L, read.ExecuteScalar());
        }
        finally
        {
            Environment.SetEnvironmentVariable("OneDrive", previous);
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            foreach (var file in Directory.GetFiles(folder, maintenance.DatabaseName() + "_*")) File.Delete(file);
            Directory.Delete(outside, recursive: true);
        }
    }

    [Fact]
    public void Restoring_a_checkpoint_keeps_the_bill_files_added_since_the_daily_backup()
    {
        using var books = new TestBooks();
        var maintenance = books.Get<MaintenanceService>();
        var name = maintenance.DatabaseName();
        // The default backup folder is per user; only this firm's own names are written and removed there.
        var folder = MaintenanceService.GetDefaultBackupFolder();
        // The folder of bill files kept for this firm's name.
        var root = DocumentStorage.FirmRoot(name);
        try
        {
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "early.pdf"), "early");
            Assert.True(maintenance.AutoBackup().Success);
            File.WriteAllText(Path.Combine(root, "later.pdf"), "later");
            // early.pdf exists at the automatic backup and later.pdf only after it; the checkpoint
            // comes after both.
            Assert.True(maintenance.CheckpointBackup(3).Success);
            var checkpoint = Assert.Single(Directory.GetFiles(folder, name + "_Checkpoint_*.bak"));

            var restored = maintenance.RestoreFrom(checkpoint, safetyCopyFolder: Path.Combine(books.Folder, "safety"));
            Assert.True(restored.Success, restored.Error);
            // Restoring the checkpoint leaves later.pdf in place.
            Assert.True(File.Exists(Path.Combine(root, "later.pdf")));
        }
        finally
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            foreach (var file in Directory.GetFiles(folder, name + "_*")) File.Delete(file);
            if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void A_firm_file_whose_key_is_missing_is_found_refused_a_foreign_code_and_set_aside()
    {
        using var books = new TestBooks();
        var file = CompanyRegistry.FileOf(books.ConnectionString);
        var key = Path.Combine(books.Folder, "database-key.v1");
        File.WriteAllText(Path.Combine(books.Folder, "empty.db"), "");
        var orphans = DatabaseKeyRecovery.OrphanedDatabases(books.Folder, key);
        // With no key file at the given path, the firm file is listed as orphaned and the
        // zero-length empty.db is not.
        Assert.Equal(new[] { file }, orphans);
        File.WriteAllText(Path.Combine(books.Folder, "present.key"), "x");
        // When the key file exists, there are no orphans.
        Assert.Empty(DatabaseKeyRecovery.OrphanedDatabases(books.Folder, Path.Combine(books.Folder, "present.key")));

        // Saving a recovered key is Windows-only; a code that opens nothing is refused before it.
        Assert.False(DatabaseKeyRecovery.Unlock("DALROVIO1-AAAAA", orphans, key).Success);
        // A malformed code is refused first. A well-formed code from random bytes opens no orphan
        // and is refused too, and no key file is written.
        var foreign = DatabaseKeyStore.FormatRecoveryCode(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        Assert.False(DatabaseKeyRecovery.Unlock(foreign, orphans, key).Success);
        Assert.False(File.Exists(key));

        var registry = Path.Combine(books.Folder, "companies.json");
        File.WriteAllText(registry, "[]");
        var name = Path.GetFileNameWithoutExtension(file);
        Directory.CreateDirectory(Path.Combine(books.Folder, "docs", name));
        File.WriteAllText(Path.Combine(books.Folder, "docs", name, "bill.pdf"), "pdf");
        // Given an empty registry and a per-firm documents resolver, SetAside moves the firm file,
        // the registry and that firm's documents into one folder, whose path it returns, with the
        // documents under Documents and the firm's name.
        var moved = DatabaseKeyRecovery.SetAside(books.Folder, orphans, registry, firm => Path.Combine(books.Folder, "docs", firm));
        Assert.True(moved.Success, moved.Error);
        Assert.False(File.Exists(file) || File.Exists(registry));
        Assert.True(File.Exists(Path.Combine(moved.Value!, Path.GetFileName(file))));
        Assert.True(File.Exists(Path.Combine(moved.Value!, "companies.json")));
        Assert.True(File.Exists(Path.Combine(moved.Value!, "Documents", name, "bill.pdf")));
        // With the file moved away, nothing orphaned is left.
        Assert.Empty(DatabaseKeyRecovery.OrphanedDatabases(books.Folder, key));
    }

    [Fact]
    public void A_factory_reset_is_scheduled_and_carried_out_at_the_next_start()
    {
        using var books = new TestBooks();
        var marker = Path.Combine(books.Folder, "reset.pending");
        var registry = Path.Combine(books.Folder, "companies.json");
        var file = CompanyRegistry.FileOf(books.ConnectionString);
        // With no marker, ProcessPending succeeds and the firm file stays.
        Assert.True(FactoryResetService.ProcessPending(books.ConnectionString, marker, registry).Success);
        Assert.True(File.Exists(file));

        FactoryResetService.Schedule(marker);
        Assert.True(FactoryResetService.IsPending(marker));
        var reset = FactoryResetService.ProcessPending(books.ConnectionString, marker, registry);
        Assert.True(reset.Success, reset.Error);
        Assert.Equal(1, reset.Value);
        // Schedule writes the marker; the next ProcessPending deletes the firm file, reports 1 and
        // clears the marker.
        Assert.False(File.Exists(file));
        Assert.False(FactoryResetService.IsPending(marker));
    }

    [Fact]
    public void The_books_lock_refuses_a_bill_dated_on_or_before_it_and_cannot_move_back()
    {
        using var books = new TestBooks();
        var companies = books.Get<CompanyService>();
        var master = books.Get<MasterDataService>();
        var item = NewItem(books, "PEN", "Blue Pen", 10m, stock: 20);
        Assert.True(master.SaveItem(item).Success);
        var day = DateTime.Today;
        Assert.True(companies.SetBooksLock(books.Company.Id, day).Success);
        // The lock is set through the service and also copied into the session's company.
        books.Get<AppSession>().CurrentCompany!.BooksLockedUpto = day;

        var sale = books.Get<InvoiceService>().CreateSalesInvoice(new SalesInvoiceRequest
        {
            PartyId = SalesPurchaseTests.WalkIn(books), InvoiceDate = day, PaymentMode = PaymentMode.Cash,
            Lines = { new InvoiceLineInput { ItemId = item.Id, Quantity = 1, Rate = 10m } },
        });
        Assert.False(sale.Success);
        // A bill dated on the lock day itself is refused with an error that mentions the lock.
        Assert.Contains("locked", sale.Error);
        // Moving the lock a day earlier is refused; clearing it with null is allowed and stored.
        Assert.False(companies.SetBooksLock(books.Company.Id, day.AddDays(-1)).Success);
        Assert.True(companies.SetBooksLock(books.Company.Id, null).Success);
        Assert.Null(companies.GetCurrentCompany()!.BooksLockedUpto);
    }

    [Fact]
    public void Bulk_item_entry_saves_every_grid_row_in_one_go_or_none_when_a_row_is_bad()
    {
        using var books = new TestBooks();
        var master = books.Get<MasterDataService>();
        Assert.True(master.SaveItem(NewItem(books, "RICE", "Basmati Rice", 90m)).Success);
        var biz = books.Company.BusinessType;
        // The first built-in category in the entry lists for the firm's business type. Each Row
        // uses PCS, a blank HSN and barcode, a purchase price of 30, GST of 18% included in the
        // selling price and one unit per pack.
        var category = books.Get<ItemEntrySettingsService>().GetLists(biz).Categories.First(c => c.IsBuiltIn).Value;
        // Filled rows as the grid hands them over: numbered by grid row, unit PCS, GST included (Y).
        BulkItemInput Row(int number, string name, decimal selling, decimal opening = 0) => new()
        {
            RowNumber = number, ItemName = name, CategoryName = category, UnitSymbol = "PCS", HsnCode = "", Barcode = "",
            PurchasePrice = 30m, SellingPrice = selling, GstPercent = 18m, GstIncludedInSellingPrice = true,
            OpeningQuantity = opening, UnitsPerPack = 1m,
        };

        // A name already stored and a row without a selling price refuse the whole sheet.
        var refused = master.CreateItemsBulk(new[] { Row(1, "Sugar 1kg", 50m), Row(3, "basmati  rice", 95m), Row(4, "Tea", 0m) }, biz);
        // Row 3 repeats the stored rice name with other case and a doubled space, and row 4 has a
        // zero selling price.
        Assert.False(refused.Success);
        // Errors carry the grid row number and field; row 1 is valid, yet nothing is saved and
        // only the rice remains.
        Assert.Equal(new[] { (3, "ItemName"), (4, "SellingPrice") }, refused.Errors.Select(e => (e.RowNumber, e.Field)));
        Assert.Single(master.Items());

        var saved = master.CreateItemsBulk(new[] { Row(1, "Sugar 1kg", 50m, opening: 5), Row(2, "Tea", 120m) }, biz);
        Assert.True(saved.Success);
        Assert.Equal(2, saved.SavedCount);
        var sugar = master.Items("sugar").Single();
        // The first generated code is ITM0001, the opening quantity of 5 becomes stock, and GST
        // included becomes Inclusive.
        Assert.Equal(("ITM0001", 5m, SalePriceTaxMode.Inclusive), (sugar.ItemCode, sugar.CurrentStockQty, sugar.SalePriceTaxMode));
        // The category is found by its name, and saved names feed the name suggestions.
        Assert.Equal(category, master.Categories().Single(c => c.Id == sugar.CategoryId).Name);
        Assert.Contains("Tea", master.ItemNameSuggestions(biz));
    }

    [Fact]
    public void A_custom_entry_list_value_is_offered_to_item_entry_until_removed_and_only_a_custom_unused_one_goes()
    {
        using var books = new TestBooks();
        var settings = books.Get<ItemEntrySettingsService>();
        var biz = books.Company.BusinessType;
        Assert.True(settings.Add(biz, ItemEntryField.Category, "  Gift   Hampers ").Success);
        Assert.True(settings.Add(biz, ItemEntryField.Category, "gift hampers").Success);
        // Spaces are trimmed and runs of spaces become one; the second add, differing only in
        // case, still leaves a single custom entry that is not built in.
        var added = Assert.Single(settings.GetLists(biz).Categories, c => c.Value.Equals("Gift Hampers", StringComparison.OrdinalIgnoreCase));
        Assert.Equal(("Gift Hampers", true, false), (added.Value, added.IsCustom, added.IsBuiltIn));
        // The added value is also a category in the masters.
        Assert.Contains(books.Get<MasterDataService>().Categories(), c => c.Name == "Gift Hampers");

        // Refused: a list the screen has no card for, a blank value, a built-in value, a value an item uses.
        Assert.False(settings.Add(biz, "Brand", "Acme").Success);
        Assert.False(settings.Add(biz, ItemEntryField.RackLocation, "   ").Success);
        Assert.False(settings.RemoveCustom(biz, ItemEntryField.Category, ItemEntrySettingsService.FallbackCategory).Success);
        Assert.True(settings.Add(biz, ItemEntryField.RackLocation, "Shelf A").Success);
        var shelved = NewItem(books, "JAR", "Glass Jar", 60m);
        shelved.RackLocation = "Shelf A";
        Assert.True(books.Get<MasterDataService>().SaveItem(shelved).Success);
        // A rack location that a saved item uses cannot be removed, even when named in another
        // case.
        Assert.False(settings.RemoveCustom(biz, ItemEntryField.RackLocation, "shelf a").Success);

        // An unused custom value is removed regardless of case and leaves the list.
        Assert.True(settings.RemoveCustom(biz, ItemEntryField.Category, "gift hampers").Success);
        Assert.DoesNotContain(settings.GetLists(biz).Categories, c => c.Value == "Gift Hampers");
    }

    [Fact]
    public void Gst_review_sets_the_chosen_items_tax_inclusive_and_the_next_bill_splits_gst_out_of_the_rate()
    {
        using var books = new TestBooks();
        var master = books.Get<MasterDataService>();
        var biscuit = NewItem(books, "BIS", "Biscuit Box", 118m, stock: 5);
        biscuit.Mrp = 118m;
        biscuit.SalePriceTaxMode = SalePriceTaxMode.Inclusive;
        var pen = NewItem(books, "PEN", "Gel Pen", 20m, stock: 5);
        pen.Mrp = 30m;
        // The biscuit's MRP equals its sale rate and it is inclusive; the pen sells below its MRP
        // and is exclusive.
        Assert.True(master.SaveItem(biscuit).Success && master.SaveItem(pen).Success);
        // An earlier review's "Add GST on top" left the biscuit adding GST over its printed MRP.
        Assert.Equal(1, master.BulkSetSalePriceTaxMode(new[] { biscuit.Id, pen.Id }, SalePriceTaxMode.Exclusive).Value);

        // The review shows the MRP = selling price items; the shopkeeper ticks them and picks "Price includes GST".
        var ticked = master.Items(null, false, 100000).Where(i => i.Mrp > 0 && i.Mrp == i.SaleRate).Select(i => i.Id).ToList();
        // The review's selection is the items whose MRP is above zero and equal to the sale rate,
        // and only the biscuit qualifies.
        Assert.Equal(new[] { biscuit.Id }, ticked);
        // The earlier call returned 1 for two ids, since the pen was already exclusive, so the
        // biscuit is Exclusive here.
        Assert.Equal(SalePriceTaxMode.Exclusive, master.GetItem(biscuit.Id)!.SalePriceTaxMode);
        // Setting the ticked list to Inclusive changes only the biscuit.
        Assert.Equal(1, master.BulkSetSalePriceTaxMode(ticked, SalePriceTaxMode.Inclusive).Value);
        Assert.Equal(SalePriceTaxMode.Inclusive, master.GetItem(biscuit.Id)!.SalePriceTaxMode);
        Assert.Equal(SalePriceTaxMode.Exclusive, master.GetItem(pen.Id)!.SalePriceTaxMode);

        var sale = books.Get<InvoiceService>().CreateSalesInvoice(new SalesInvoiceRequest
        {
            PartyId = SalesPurchaseTests.WalkIn(books), InvoiceDate = DateTime.Today, PaymentMode = PaymentMode.Cash,
            Lines =
            {
                new InvoiceLineInput { ItemId = biscuit.Id, Quantity = 1, Rate = 118m },
                new InvoiceLineInput { ItemId = pen.Id, Quantity = 1, Rate = 20m },
            },
        });
        Assert.True(sale.Success, sale.Error);
        // The biscuit at 118, 18% inclusive, splits into 100 taxable and 18 GST; the pen at 20
        // exclusive is 20 taxable with 3.60 GST on top, for 120 taxable in all.
        Assert.Equal(120m, sale.Value!.TotalTaxable);
        // 18 plus 3.60 gives 21.6, split between CGST and SGST.
        Assert.Equal(21.6m, sale.Value.TotalCgst + sale.Value.TotalSgst);
    }
}
