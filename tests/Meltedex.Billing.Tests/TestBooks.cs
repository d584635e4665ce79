using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Meltedex.Billing.Tests;

/// <summary>
/// A new firm's books in a temp folder, in a file named for that folder (so the per-firm folders
/// the program derives from the file's name stay apart between books and between runs), opened
/// the way Program opens them: the container from AddBillingServices (unprotected, with the
/// firm's key in the connection string as the code allows, since the installation key store is
/// Windows-only), Migrate, DbSeeder, the firm and its first
/// year (this year, or one some years back, then rolled over into this one as Program's start
/// does; a Composition firm with its category) through CompanyService, the owner through
/// AuthService (or, asked for none, no user at all and nobody signed in, as a firm's first start
/// finds it), and the session filled as the login loop fills it. Tests that use it join the
/// "LicenseRuntime" collection, since the licence status is process-wide; the test sets it to Active here, in test code only.
/// </summary>
public sealed class TestBooks : IDisposable
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "meltedex-tests", Guid.NewGuid().ToString("N"));
    public string ConnectionString { get; }
    public ServiceProvider Services { get; }
    public Company Company { get; private set; } = null!;
    public FinancialYear Year { get; private set; } = null!;
    public User Owner { get; private set; } = null!;

    public TestBooks(string stateCode = "27", GstScheme scheme = GstScheme.Regular, string? gstin = "27AAPFU0939F1ZV",
        BusinessType businessType = BusinessType.Retail, Action<IServiceCollection>? configure = null,
        CompositionCategory category = CompositionCategory.None, int firstYearAgo = 0, bool owner = true)
    {
        Directory.CreateDirectory(Folder);
        ConnectionString = $"Data Source={Path.Combine(Folder, $"firm-{Path.GetFileName(Folder)}.db")};Password={Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))}";
        LicenseRuntime.Update(new LicenseAccessStatus(LicenseAccessMode.Active, null, null, int.MaxValue, null));
        var services = new ServiceCollection();
        services.AddBillingServices(ConnectionString, validateDatabase: false);
        // The cloud handoff lock is a per-user file; each test's books keep their own.
        services.AddSingleton(new CloudCutoverLock(Path.Combine(Folder, "cloud-cutover.lock.v1.json")));
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();
        using (var db = Get<IDbContextFactory<BillingDbContext>>().CreateDbContext())
        {
            db.Database.Migrate();
            DbSeeder.Seed(db);
        }
        var today = DateTime.Today;
        var start = new DateTime(today.Month >= 4 ? today.Year : today.Year - 1, 4, 1).AddYears(-firstYearAgo);
        var company = Get<CompanyService>().CreateCompany(
            new Company { Name = "Test Traders", StateCode = stateCode, GstScheme = scheme, Gstin = gstin, BusinessType = businessType,
                CompositionCategory = category },
            new FinancialYear { Label = $"{start.Year}-{(start.Year + 1) % 100:00}", StartDate = start, EndDate = start.AddYears(1).AddDays(-1) });
        Assert.True(company.Success, company.Error);
        Company = company.Value!;
        if (owner)
        {
            var created = Get<AuthService>().CreateOwner("Test Owner", "owner", "Owner@2026pass");
            Assert.True(created.Success, created.Error);
            var login = Get<AuthService>().Login("owner", "Owner@2026pass");
            Assert.True(login.Success, login.Error);
            Owner = login.Value!;
        }
        var session = Get<AppSession>();
        session.CurrentUser = Owner;
        session.CurrentCompany = Get<CompanyService>().GetCurrentCompany();
        if (firstYearAgo > 0) Get<CompanyService>().RollOverFinancialYear(Company.Id);
        Year = Get<CompanyService>().GetCurrentFinancialYear(Company.Id)!;
        session.CurrentFinancialYear = Year;
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public BillingDbContext Db() => Get<IDbContextFactory<BillingDbContext>>().CreateDbContext();

    public void Dispose()
    {
        Services.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
