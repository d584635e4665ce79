using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;

namespace Meltedex.Billing.Tests;

[Collection("LicenseRuntime")]
public sealed class StartTests
{
    [Fact]
    public void A_new_firm_opens_as_Program_opens_it_with_the_owner_signed_in()
    {
        using var books = new TestBooks();
        var session = books.Get<AppSession>();
        Assert.True(session.IsLoggedIn);
        Assert.Equal("Test Traders", session.CurrentCompany!.Name);
        Assert.True(session.CurrentFinancialYear!.IsCurrent);
    }

    [Fact]
    public void A_firm_file_left_by_an_older_version_is_backed_up_then_upgraded_with_its_rows_kept()
    {
        var folder = Path.Combine(Path.GetTempPath(), "meltedex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var password = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        var cs = $"Data Source={Path.Combine(folder, $"firm-{Path.GetFileName(folder)}.db")};Password={password}";
        const string oldVersion = "20260801000000_InitialSqlite";
        var start = new DateTime(2025, 4, 1);
        // The file as the first schema and its seeder left it: the change counter, the firm and its year.
        using (var old = new BillingDbContext(new DbContextOptionsBuilder<BillingDbContext>().UseSqlite(cs).Options))
        {
            old.GetService<IMigrator>().Migrate(oldVersion);
            old.Database.ExecuteSql($"INSERT INTO CloudChangeSequences (SingletonKey, NextSequence, CreatedAt) VALUES ({1}, {2L}, {start})");
            old.Database.ExecuteSql($"INSERT INTO Companies (Name, StateCode, BusinessType, GstScheme, DefaultOpdFee, CreatedAt) VALUES ({"Old Traders"}, {"27"}, {0}, {0}, {0m}, {start})");
            old.Database.ExecuteSql($"INSERT INTO FinancialYears (CompanyId, Label, StartDate, EndDate, IsCurrent, IsLocked, CreatedAt) VALUES ({1}, {"2025-26"}, {start}, {start.AddYears(1).AddDays(-1)}, {true}, {false}, {start})");
        }
        SqliteConnection.ClearAllPools();

        LicenseRuntime.Update(new LicenseAccessStatus(LicenseAccessMode.Active, null, null, int.MaxValue, null));
        var services = new ServiceCollection();
        services.AddBillingServices(cs, validateDatabase: true);
        services.AddSingleton(new CloudCutoverLock(Path.Combine(folder, "cloud-cutover.lock.v1.json")));
        using var provider = services.BuildServiceProvider();
        var maintenance = provider.GetRequiredService<MaintenanceService>();
        var backups = () => Directory.Exists(MaintenanceService.GetDefaultBackupFolder())
            ? Directory.GetFiles(MaintenanceService.GetDefaultBackupFolder(), maintenance.DatabaseName() + "_PreUpgrade_*.bak") : [];
        try
        {
            // Program.Main's database step.
            var factory = provider.GetRequiredService<IDbContextFactory<BillingDbContext>>();
            using (var db = factory.CreateDbContext())
            {
                var baseline = maintenance.BackupBeforeUpgrade();
                Assert.True(baseline.Success, baseline.Error);
                db.Database.Migrate();
                DbSeeder.Seed(db);
            }

            // The safety copy holds the file as it was before the upgrade.
            using (var copy = new SqliteConnection(BillingDatabase.BuildForBackup(Assert.Single(backups()), password, readOnly: true)))
            {
                copy.Open();
                using var read = copy.CreateCommand();
                read.CommandText = "SELECT group_concat(MigrationId) FROM __EFMigrationsHistory; SELECT Name FROM Companies;";
                using var reader = read.ExecuteReader();
                Assert.True(reader.Read());
                Assert.Equal(oldVersion, reader.GetString(0));
                Assert.True(reader.NextResult() && reader.Read());
                Assert.Equal("Old Traders", reader.GetString(0));
            }

            using var upgraded = factory.CreateDbContext();
            Assert.Empty(upgraded.Database.GetPendingMigrations());
            var company = Assert.Single(upgraded.Companies.AsNoTracking());
            Assert.Equal("Old Traders", company.Name);
            Assert.Equal(start, company.GstSchemeEffectiveFrom);
            var year = Assert.Single(upgraded.FinancialYears.AsNoTracking());
            Assert.Equal("2025-26", year.Label);
            // The identity the upgrade gave the year finds it again, as cloud sync looks it up.
            Assert.True(upgraded.FinancialYears.Any(f => f.SyncId == year.SyncId));
            Assert.Contains(upgraded.Units, u => u.Symbol == "PCS");
        }
        finally
        {
            foreach (var file in backups()) File.Delete(file);
            SqliteConnection.ClearAllPools();
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
        }
    }

    [Fact]
    public void The_picker_names_a_new_firm_s_file_from_its_name_and_the_licence_limits_how_many_firms_are_added()
    {
        // The registry itself is the user's own file with no other place to point it, so only the
        // name and the limit the picker applies are tried here.
        Assert.Equal("DalrovioBilling_ABCo", CompanyRegistry.SanitizeDbName("A&B Co."));
        Assert.Equal("DalrovioBilling_Firm", CompanyRegistry.SanitizeDbName(" & "));
        Assert.Equal("DalrovioBilling_" + new string('x', 40), CompanyRegistry.SanitizeDbName(new string('x', 50)));

        LicenseAccessStatus Covering(string firms, LicenseAuthority authority = LicenseAuthority.OfflineLicence) => new(
            LicenseAccessMode.Active, new LicensePayload(2, "L-1", "PC-1", "Shop", "Standard", DateTime.UtcNow, "2099-12-31",
                Entitlements: new Dictionary<string, string> { [LicenseFirmPolicy.Capability] = firms }), null, 100, null, Authority: authority);
        Assert.Null(LicenseFirmPolicy.RefuseAddFirm(1, Covering("2")));
        Assert.Contains("covers 2 firms on this PC, and it already has 2", LicenseFirmPolicy.RefuseAddFirm(2, Covering("2")));
        Assert.Contains("covers one firm", LicenseFirmPolicy.RefuseAddFirm(1, Covering("1")));
        Assert.Null(LicenseFirmPolicy.RefuseAddFirm(5, Covering("1", LicenseAuthority.Cloud)));
        Assert.Null(LicenseFirmPolicy.RefuseAddFirm(5, Covering("0")));
    }

    [Fact]
    public void After_a_password_sign_in_a_quick_PIN_is_offered_to_an_active_local_user_who_has_none()
    {
        // The login loop also asks LastLoginStore (UI) whether this firm file and user were offered
        // one already; that store is a fixed file in the user's profile, so only the rule the loop
        // asks of AuthService, and what the offer's dialog saves, are tried here.
        using var books = new TestBooks();
        var auth = books.Get<AuthService>();
        var owner = books.Owner.Id;
        Assert.True(auth.CanOfferQuickPin(owner));
        Assert.True(auth.SetQuickPin(owner, "4826").Success);
        Assert.False(auth.CanOfferQuickPin(owner));
        Assert.True(auth.ClearQuickPin(owner).Success);
        Assert.True(auth.CanOfferQuickPin(owner));

        // A turned-off login and a cloud staff login are offered none and can be given none.
        int[] others;
        using (var db = books.Db())
        {
            var role = db.Roles.Single(r => r.Name == "Biller").Id;
            var users = new[]
            {
                new User { Username = "leftshop", RoleId = role, IsActive = false, CreatedAt = DateTime.Now },
                new User { Username = "cashier1", RoleId = role, CloudUserAccountId = Guid.NewGuid(), CreatedAt = DateTime.Now },
            };
            db.Users.AddRange(users);
            db.SaveChanges();
            others = [.. users.Select(u => u.Id), 999];
        }
        foreach (var id in others)
        {
            Assert.False(auth.CanOfferQuickPin(id));
            Assert.False(auth.SetQuickPin(id, "4826").Success);
        }
    }

    [Fact]
    public async Task A_cloud_staff_member_on_a_temporary_password_must_choose_their_own_before_billing_opens()
    {
        var marks = Path.Combine(Path.GetTempPath(), "meltedex-tests", Guid.NewGuid().ToString("N"));
        using var rig = new CloudRig(s => s.AddSingleton<ICloudStaffPasswordPendingStore>(new FileCloudStaffPasswordPendingStore(marks)));
        await using var cloud = await rig.StartCloudAsync();
        try
        {
            var link = rig.Books.Get<CloudLinkService>();
            await CloudRig.LinkAsync(rig.Books.Services, cloud);
            // A cashier the owner added with a temporary password from Staff management, and the owner
            // signed out of the cloud on this PC.
            var added = await rig.Books.Get<ICloudStaffAdminClient>().AddAsync(
                new CloudAddStaffRequest("cashier1", "Counter One", "Cashier", "Temp#pass22"), CancellationToken.None);
            Assert.True(added.Success, added.Error);
            await link.SignOutAsync();

            // The Cloud Account screen's staff sign-in keeps the owed change, as CloudAccount.StaffSignIn does.
            var pending = rig.Books.Get<ICloudStaffPasswordPendingStore>();
            var binding = rig.Books.Get<CloudFirmLinkService>().Current()!;
            var staff = rig.Books.Get<DesktopCloudStaffService>();
            var first = await staff.SignInAsync(binding.CloudOrigin, binding.CloudFirmId, "cashier1", "Temp#pass22");
            Assert.True(first.Success, first.Error);
            Assert.True(first.Value!.PasswordChangeRequired);
            pending.Save(new CloudStaffPasswordChangeMarker(first.Value.FirmId, first.Value.DeviceId, "cashier1"));

            // StaffPasswordQuarantine.Enforce's question, at login and before every screen.
            var sessions = rig.Books.Get<CloudSessionManager>();
            CloudStaffPasswordStep? Owed() => CloudStaffPasswordGate.PendingAtStartup(pending,
                rig.Books.Get<CloudFirmLinkService>().Current, rig.Books.Get<IDeviceIdentityProvider>(),
                (l, device) => sessions.StateOf(l.CloudOrigin, l.CloudFirmId, device));
            var step = Owed();
            Assert.NotNull(step);
            Assert.Equal("cashier1", step.Marker.Username);

            // The password page with no proof from the host (the start): sign in for a proof, change,
            // sign in with the new password; then CloudStaffPasswordForm links the PC as the staff member.
            var again = await staff.SignInAsync(step.Link.CloudOrigin, step.Marker.FirmId, step.Marker.Username, "Temp#pass22");
            Assert.False((await staff.ChangePasswordAsync(step.Link.CloudOrigin, again.Value!.PasswordChangeProof!, "Temp#pass22", "Temp#pass22")).Success);
            Assert.True((await staff.ChangePasswordAsync(step.Link.CloudOrigin, again.Value.PasswordChangeProof!, "Temp#pass22", "Mine#own2026")).Success);
            var signedIn = await staff.SignInAsync(step.Link.CloudOrigin, step.Marker.FirmId, step.Marker.Username, "Mine#own2026");
            Assert.True(signedIn.Success, signedIn.Error);
            Assert.False(signedIn.Value!.PasswordChangeRequired);
            var linked = await link.CompleteLinkAsync(step.Link.CloudOrigin, signedIn.Value.Firm,
                DesktopCloudStaffService.AccountIdentifierFor(step.Marker.Username), signedIn.Value.Tokens);
            Assert.True(linked.Success, linked.Error);
            // The staff member's own session now stands, so nothing is owed even before the form clears the mark.
            Assert.Null(Owed());
            pending.Clear();
            Assert.Equal("staff:cashier1", sessions.AccountIdentifier(binding.CloudOrigin, binding.CloudFirmId, first.Value.DeviceId));
        }
        finally
        {
            try { Directory.Delete(marks, recursive: true); } catch (IOException) { }
        }
    }
}
