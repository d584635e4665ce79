using Bunit;
using System.Reflection;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Meltedex.Billing.Tests;

/// <summary>
/// The screens Program's start passes through, as the components their windows host: the welcome
/// screen's choices (StartChoiceForm), the first-run shop setup (CompanySetupBlazorForm), the login
/// (LoginBlazorForm) and the lock screen (LockScreenForm), each with the bridge or model its window hands it. The windows themselves
/// are not created; a test stops at the callback the window closes on.
/// </summary>
[Collection("LicenseRuntime")]
public class StartLoginTests
{
    [Fact]
    public void The_welcome_screen_shows_the_shipped_plans_and_hands_each_pick_to_the_licence_gate()
    {
        // As StartChoiceForm builds it: its own model on the shipped catalogue, Finish reporting the pick.
        var model = new StartPlansModel();
        var picked = new List<StartChoice>();
        model.Finish = picked.Add;
        using var ui = new BunitContext();
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        var page = ui.Render<StartPlans>(p => p.Add(s => s.Model, model));

        var cards = page.FindAll("article.sp-plan");
        Assert.Equal(new[] { "Desktop", "Desktop + Cloud", "Desktop + Cloud + Phone" }, cards.Select(c => c.QuerySelector("h2")!.TextContent));
        Assert.Contains("Price on request", cards[0].TextContent);
        page.FindAll("article.sp-plan button.primary")[0].Click();
        page.FindAll("article.sp-plan button.primary")[2].Click();
        page.FindAll("footer.sp-actions button").Single(b => b.TextContent == "I have an activation key").Click();
        page.FindAll("footer.sp-actions button").Single(b => b.TextContent == "Sign in to Meltedex Cloud").Click();
        page.Find(".sp-page").KeyDown(new KeyboardEventArgs { Key = "Escape" });
        Assert.Equal(new[] { StartChoice.OfflineTrial, StartChoice.CloudTrial, StartChoice.ActivationKey, StartChoice.Cloud, StartChoice.Exit }, picked);
    }

    [Fact]
    public void On_a_new_PC_the_first_run_setup_saves_the_firm_its_year_and_owner_and_closes_as_complete()
    {
        // A firm file with no firm yet, as Program.EnsureCompany finds it before the login loop.
        var folder = Path.Combine(Path.GetTempPath(), "meltedex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        LicenseRuntime.Update(new LicenseAccessStatus(LicenseAccessMode.Active, null, null, int.MaxValue, null));
        var services = new ServiceCollection();
        services.AddBillingServices($"Data Source={Path.Combine(folder, $"firm-{Path.GetFileName(folder)}.db")};Password={Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))}", validateDatabase: false);
        services.AddSingleton(new CloudCutoverLock(Path.Combine(folder, "cloud-cutover.lock.v1.json")));
        using var firm = services.BuildServiceProvider();
        using (var db = firm.GetRequiredService<IDbContextFactory<BillingDbContext>>().CreateDbContext()) { db.Database.Migrate(); DbSeeder.Seed(db); }

        // As CompanySetupBlazorForm.StartFirstRun hosts it: the page with the window's bridge.
        using var ui = new BunitContext();
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        ui.Services.AddFallbackServiceProvider(firm);
        var host = new BlazorHostBridge();
        var closedWith = new List<string>();
        host.NavigateRequested += closedWith.Add;
        var page = ui.Render<CompanySetup>(p => p.Add(c => c.Host, host));
        page.Find("#companyName").Input("Sharma Stores");
        page.Find("#companyState").Change("27");
        page.Find("#companyScheme").Change(((int)GstScheme.Regular).ToString());
        page.Find("#companyGstin").Input("27AAPFU0939F1ZV");
        page.Find("#companyPrintA4").Change(true);
        page.Find("#ownerName").Input("Suresh Sharma");
        page.Find("#ownerUsername").Input("suresh");
        page.Find("#ownerPassword").Input("Shop@2026pass");
        page.Find("#ownerConfirm").Input("Shop@2026pass");
        page.Find("#companySave").Click();

        Assert.Equal(new[] { "company-setup-complete" }, closedWith);
        var companies = firm.GetRequiredService<CompanyService>();
        var saved = companies.GetCurrentCompany()!;
        Assert.Equal(("Sharma Stores", "27", GstScheme.Regular, "27AAPFU0939F1ZV"), (saved.Name, saved.StateCode, saved.GstScheme, saved.Gstin));
        var start = new DateTime(DateTime.Today.Month >= 4 ? DateTime.Today.Year : DateTime.Today.Year - 1, 4, 1);
        Assert.Equal(start, companies.GetCurrentFinancialYear(saved.Id)!.StartDate);
        Assert.True(firm.GetRequiredService<AuthService>().Login("suresh", "Shop@2026pass").Success);
    }

    [Fact]
    public void The_login_signs_the_owner_in_with_the_password_and_a_wrong_one_is_refused_with_nobody_signed_in()
    {
        using var books = new TestBooks();
        var session = books.Get<AppSession>();
        session.CurrentUser = null;   // as the login loop leaves it before the login window
        using var ui = ShellTests.Ui(books);
        var bridge = new LoginBridge();
        var succeeded = 0;
        bridge.Succeeded += () => succeeded++;
        var page = ui.Render<Login>(p => p.Add(l => l.Host, bridge));
        Assert.Contains("Test Traders", page.Find(".loginfirm").TextContent);

        page.Find("#loginUser").Input("owner");
        page.Find("#loginPassword").Input("Owner@2026wrong");
        page.Find("button.loginbtn").Click();
        Assert.StartsWith("Wrong username or password.", page.Find(".loginerror").TextContent);
        Assert.Equal(0, succeeded);
        Assert.Null(session.CurrentUser);

        page.Find("#loginPassword").Input("Owner@2026pass");
        page.Find("button.loginbtn").Click();
        Assert.Equal(1, succeeded);
        Assert.Equal(books.Owner.Id, session.CurrentUser?.Id);
        Assert.False(session.SignedInWithPin);
    }

    [Fact]
    public void On_a_new_firms_first_start_the_default_admin_must_choose_a_new_password_before_the_sign_in_completes()
    {
        using var books = new TestBooks(owner: false);
        var auth = books.Get<AuthService>();
        var session = books.Get<AppSession>();
        if (!auth.HasAnyUser()) auth.EnsureDefaultAdmin();   // as Program.Main does before the login loop
        using var ui = ShellTests.Ui(books);
        var bridge = new LoginBridge();
        var succeeded = 0;
        bridge.Succeeded += () => succeeded++;
        var page = ui.Render<Login>(p => p.Add(l => l.Host, bridge));
        Assert.Contains("admin / admin", page.Find(".firstlogin").TextContent);

        page.Find("#loginUser").Input("admin");
        page.Find("#loginPassword").Input("admin");
        page.Find("button.loginbtn").Click();
        Assert.Equal(0, succeeded);
        Assert.Null(session.CurrentUser);

        page.Find("#loginNewPassword").Input("Shop@2026new");
        page.FindAll("input[type=password]")[1].Input("Shop@2026new");
        page.Find("button.loginbtn").Click();
        Assert.Equal(1, succeeded);
        Assert.Equal("admin", session.CurrentUser?.Username);
        Assert.False(auth.Login("admin", "admin").Success);
        Assert.True(auth.Login("admin", "Shop@2026new").Success);
    }

    [Fact]
    public async Task The_lock_screen_unlocks_with_the_owners_quick_PIN_and_refuses_a_wrong_one()
    {
        using var books = new TestBooks();
        var auth = books.Get<AuthService>();
        Assert.True(auth.SetQuickPin(books.Owner.Id, "4826").Success);
        using var ui = ShellTests.Ui(books);
        // As MainForm.LockScreen fills the bridge for the signed-in owner.
        var bridge = new LockBridge
        {
            Username = books.Owner.Username, Name = books.Owner.FullName, Firm = books.Company.Name,
            HasPin = auth.QuickPinUsernames().Contains(books.Owner.Username),
        };
        var unlocked = 0;
        bridge.Unlocked += () => unlocked++;
        var page = ui.Render<LockScreen>(p => p.Add(l => l.Host, bridge));

        await page.Find("#lockPin").InputAsync(new ChangeEventArgs { Value = "4827" });
        Assert.Equal("Wrong PIN. 4 tries left.", page.Find(".lk-error").TextContent);
        Assert.Equal(0, unlocked);

        await page.Find("#lockPin").InputAsync(new ChangeEventArgs { Value = "4826" });
        Assert.Equal(1, unlocked);
        Assert.True(books.Get<AppSession>().SignedInWithPin);
    }

    [Fact]
    public async Task A_staff_member_sets_up_a_new_PC_with_the_owners_invite_and_Program_finishes_it_as_their_linked_PC()
    {
        using var pc = new CloudRig();
        var sale = ShellTests.SaveCashSale(pc.Books, 1000m);
        // The cloud holds the firm's books as the snapshot archive the snapshot writer makes of them.
        var archive = Path.Combine(pc.Books.Folder, "books.ndjson");
        await using var cloud = await pc.StartCloudAsync(archive);
        await using (var file = File.Create(archive))
        await using (var books = pc.Books.Db())
            await CloudFirmSnapshotWriter.WriteAsync(books, cloud.Book.FirmId, cloud.Book.Events.Count, DateTimeOffset.UtcNow, file);
        // The owner adds the cashier with a first password and makes an invite, as Cloud Account's staff card does.
        Assert.True((await CloudRig.LinkAsync(pc.Books.Services, cloud)).Success);
        var admin = pc.Books.Get<ICloudStaffAdminClient>();
        Assert.True((await admin.AddAsync(new CloudAddStaffRequest("cashier1", "Counter One", "Cashier", "Temp#pass22"), default)).Success);
        var invite = await admin.CreateInviteAsync(Assert.Single((await admin.ListAsync(default)).Value!).UserId, default);
        Assert.True(invite.Success, invite.Error);

        // On a new PC, CloudActivationForm's "Set up with a staff invite" in its order: enrol with the
        // invite, sign in, choose an own password for the one the owner gave, sign in with it.
        using var other = pc.NewFirmFileOnAnotherPc();
        var address = cloud.Address.ToString();
        var staff = other.GetRequiredService<DesktopCloudStaffService>();
        var prepared = await staff.PrepareEnrollmentAsync(address, invite.Value!.Code, "cashier1", "Temp#pass22", Environment.MachineName);
        Assert.True(prepared.Success, prepared.Error);
        var enrolled = await staff.CompleteEnrollmentAsync(address, prepared.Value!);
        Assert.True(enrolled.Success, enrolled.Error);
        var first = await staff.SignInAsync(address, enrolled.Value!.FirmId, "cashier1", "Temp#pass22");
        Assert.True(first.Success, first.Error);
        Assert.True((await staff.ChangePasswordAsync(address, first.Value!.PasswordChangeProof!, "Temp#pass22", "Mine#own2026")).Success);
        var signedIn = (await staff.SignInAsync(address, enrolled.Value.FirmId, "cashier1", "Mine#own2026")).Value!;
        Assert.False(signedIn.PasswordChangeRequired);
        var identity = other.GetRequiredService<IDeviceIdentityProvider>();
        var credentials = other.GetRequiredService<IDeviceCredentialProvider>();
        var activation = new CloudActivationService(identity, credentials, other.GetRequiredService<DesktopEntitlementKeeper>());
        var step = await activation.PrepareFromStaffEnrollmentAsync(address, signedIn, "cashier1", enrolled.Value.Registration);
        // The stand-in's account has no paid plan, so the plan check refuses the desktop; the pending
        // activation is made from the cloud's own answers instead, as that step makes it.
        Assert.Equal("This shop's Meltedex Cloud plan does not include the desktop app. Nothing was changed on this PC.", step.Error);
        var client = CloudHttpClientFactory.Create(address, CloudHttpClientFactory.InteractiveTimeout).Value!;
        var profile = (await client.DesktopFirmAsync(signedIn.Tokens.AccessToken, signedIn.DeviceId, default)).Value!.Data!;
        var pending = new PendingCloudActivation(CloudFirmLinkService.NormalizeOrigin(address)!, signedIn.Firm,
            DesktopCloudStaffService.AccountIdentifierFor("cashier1"), signedIn.Tokens, signedIn.DeviceId,
            credentials.GetOrCreate(signedIn.FirmId, signedIn.DeviceId).Credential, enrolled.Value.Registration, profile)
        { FromCloudCopy = profile.OpeningState != "AwaitingOpening" };

        // Program.Main with the pending activation: the copy into the new file, the seed, the firm
        // opened, no owner login to apply, so the file's default admin signs in, and after that first
        // login the link finished and the staff password step asked for.
        var handoff = typeof(Program).Assembly.GetType("Meltedex.Billing.UI.Common.CloudActivationSession")!.GetProperty("Pending")!;
        object? Run(string method, params object[] args) =>
            typeof(Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);
        var before = Program.Services;
        Program.UseServices(other);
        handoff.SetValue(null, pending);
        var authority = other.GetRequiredService<CloudDesktopAuthority>();
        LicenseGate.FirmAuthority = authority.Apply;
        try
        {
            var factory = other.GetRequiredService<IDbContextFactory<BillingDbContext>>();
            var copied = (Result<CloudFirmSnapshotImport>)Run("CopyFirmFromCloud", pending, factory)!;
            Assert.True(copied.Success, copied.Error);
            using (var db = factory.CreateDbContext()) DbSeeder.Seed(db);
            var companies = other.GetRequiredService<CompanyService>();
            var session = other.GetRequiredService<AppSession>();
            session.CurrentCompany = companies.GetCurrentCompany();
            session.CurrentFinancialYear = companies.GetCurrentFinancialYear(session.CurrentCompany!.Id);
            var auth = other.GetRequiredService<AuthService>();
            Assert.False(auth.HasAnyUser());
            auth.EnsureDefaultAdmin();
            session.CurrentUser = auth.Login("admin", "admin").Value;

            Assert.True((bool)Run("CompleteCloudActivation", pending)!);
            Assert.True((bool)Run("OfferPendingStaffPassword")!);

            Assert.Null(handoff.GetValue(null));
            var link = other.GetRequiredService<CloudFirmLinkService>().Current()!;
            Assert.Equal((cloud.Book.FirmId, session.CurrentCompany.Id), (link.CloudFirmId, link.LinkedCompanyId));
            Assert.Equal("staff:cashier1", other.GetRequiredService<CloudSessionManager>().AccountIdentifier(link.CloudOrigin, link.CloudFirmId, signedIn.DeviceId));
            Assert.Equal(Environment.MachineName, cloud.Book.Devices[signedIn.DeviceId].DisplayName);
            // The cloud's word rules this PC's licence: its unpaid account leaves the books read-only.
            Assert.Equal(LicenseAccessMode.ReadOnlyGrace, LicenseRuntime.Current.Mode);
            using (var copy = CloudRig.Db(other))
            {
                var bill = Assert.Single(copy.SalesInvoices);
                Assert.Equal((sale.InvoiceNumber, sale.GrandTotal), (bill.InvoiceNumber, bill.GrandTotal));
            }
            // The staff member signs in on this PC with their own password; the owner's first one is spent.
            Assert.False((await staff.SignInAsync(link.CloudOrigin, link.CloudFirmId, "cashier1", "Temp#pass22")).Success);
            var again = await staff.SignInAsync(link.CloudOrigin, link.CloudFirmId, "cashier1", "Mine#own2026");
            Assert.True(again.Success, again.Error);
            Assert.Equal(("Cashier", false), (again.Value!.Firm.Role, again.Value.PasswordChangeRequired));
        }
        finally
        {
            LicenseGate.FirmAuthority = null;
            handoff.SetValue(null, null);
            typeof(Program).GetProperty(nameof(Program.Services))!.SetValue(null, before);
        }
    }
}
