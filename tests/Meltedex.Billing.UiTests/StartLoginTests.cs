using Bunit;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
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
}
