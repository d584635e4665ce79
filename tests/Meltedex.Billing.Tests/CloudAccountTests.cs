using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using CloudServer;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Meltedex.Billing.Tests;

/// The cloud account jobs: this PC's device identity, an unlinked firm's cloud state and refusals,
/// sign-in and device listing with the cloud not answering, linking, and the plans read offline;
/// Company Setup's save of the firm's details, locally and, for a cloud firm, through the cloud;
/// and the sync problems the Cloud Account screen lists.
[Collection("LicenseRuntime")]
public class CloudAccountTests
{
    [Fact]
    public void This_PCs_device_identity_is_made_once_and_read_back_the_same_and_a_damaged_pair_is_never_replaced()
    {
        using var rig = new CloudRig();
        var first = rig.Books.Get<IDeviceIdentityProvider>().GetOrCreate();

        // Another provider on the same file (the next start of the program) reads the same id.
        var path = Path.Combine(rig.Folder, "device-identity.v1.json");
        Assert.Equal(first, new FileDeviceIdentityProvider(path).GetOrCreate());
        // A damaged file is restored from its safety copy.
        File.WriteAllText(path, "{ not json");
        Assert.Equal(first, new FileDeviceIdentityProvider(path).GetOrCreate());
        Assert.Equal(first, new FileDeviceIdentityProvider(path).GetOrCreate());
        // With both copies damaged, no new identity is made in their place.
        File.WriteAllText(path, "{ not json");
        File.WriteAllText(path + ".backup", "[]");
        Assert.Throws<InvalidOperationException>(() => new FileDeviceIdentityProvider(path).GetOrCreate());
        Assert.Equal("{ not json", File.ReadAllText(path));
    }

    [Fact]
    public async Task An_unlinked_firm_shows_not_linked_and_every_cloud_call_answers_with_its_refusal()
    {
        using var books = new TestBooks();

        Assert.Equal(CloudConnectionState.NotLinked, books.Get<CloudAccountService>().Status().State);
        const string signIn = "Sign in to Meltedex Cloud on this PC first (Tools → Cloud Account).";
        Assert.Equal(signIn, (await books.Get<CloudDevicesClient>().ListAsync(default)).Error);
        Assert.Equal(signIn, (await books.Get<ICloudStaffAdminClient>().AccessAsync(default)).Error);
        Assert.Null(books.Get<CurrentSubscriptionReader>().Current());
        Assert.Null(await books.Get<ICloudSyncCredentialSource>().CurrentAsync(default));
        var pull = await books.Get<CloudInboundSyncService>().PullOnceAsync();
        Assert.Equal(CloudApiFailure.Unconfigured, pull.Failure);
    }

    [Fact]
    public async Task Checking_signing_in_and_listing_devices_with_the_cloud_not_answering_end_in_the_offline_message()
    {
        using var rig = new CloudRig();
        var origin = CloudRig.ClosedOrigin();

        var check = await rig.Books.Get<CloudLinkService>().CheckAsync(origin);
        Assert.Equal("The cloud could not be reached. Check the internet connection.", check.Error);
        var signIn = await rig.Books.Get<CloudLinkService>().SignInAsync(origin, "9876543210", "Secret@2026");
        Assert.Equal("The cloud could not be reached. Check the internet connection.", signIn.Error);

        Assert.True(rig.Link(origin).Success);
        var devices = await rig.Books.Get<CloudDevicesClient>().ListAsync(default);
        Assert.Equal("Could not reach Meltedex Cloud. Check the internet and try again.", devices.Error);
    }

    [Fact]
    public void A_link_is_refused_with_nothing_changed_when_the_cloud_answers_for_another_firm_or_this_PC_keeps_another_firms_books()
    {
        using var rig = new CloudRig();
        var origin = CloudRig.ClosedOrigin();
        var accounts = rig.Books.Get<CloudAccountService>();

        Assert.Equal("The cloud returned a device lease for a different firm. Nothing was linked.",
            rig.Link(origin, answeredFor: Guid.NewGuid()).Error);
        Assert.Equal(CloudConnectionState.NotLinked, accounts.Status().State);

        Assert.True(rig.Link(origin).Success);
        Assert.Equal(CloudConnectionState.LinkedSessionReady, accounts.Status().State);
        Assert.StartsWith("This PC keeps the books of Test Traders Cloud, and that account belongs to a different firm.",
            rig.Link(origin, firm: Guid.NewGuid()).Error);
        Assert.Equal(rig.FirmId, rig.Books.Get<CloudFirmLinkService>().Current()!.CloudFirmId);
    }

    [Fact]
    public void The_plan_catalogue_and_the_current_plan_are_read_from_their_saved_snapshots()
    {
        using var rig = new CloudRig();
        var cache = Path.Combine(rig.Folder, "plans.json");
        SubscriptionPlanService Plans() => new(rig.Books.Get<IDbContextFactory<BillingDbContext>>(), null, rig.Books.Get<IExecutionContext>(), cache);

        // Nothing fetched yet: the catalogue shipped with the program, valid as the cloud's would be.
        var shipped = Plans().GetCatalogSnapshot();
        Assert.Equal(CatalogSource.ShippingFallback, shipped.Source);
        Assert.True(SubscriptionPlanService.ValidateCatalog(shipped.Catalog));
        // A catalogue saved from an earlier fetch is read in its place; a damaged one is not.
        File.WriteAllText(cache, JsonSerializer.Serialize(shipped.Catalog with { CatalogVersion = "cloud-7" }, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        var cached = Plans().GetCatalogSnapshot();
        Assert.Equal((CatalogSource.Cache, "cloud-7"), (cached.Source, cached.Catalog.CatalogVersion));
        File.WriteAllText(cache, "{\"schemaVersion\": 2}");
        Assert.Equal(CatalogSource.ShippingFallback, Plans().GetCatalogSnapshot().Source);

        // The plan the cloud named at sign-in is kept and shown as the current plan.
        var linked = rig.Link(CloudRig.ClosedOrigin(), new CloudTokenResponse
        {
            AccessToken = "access-token", AccessTokenExpiresAtUtc = DateTimeOffset.UtcNow.AddHours(1),
            RefreshToken = "refresh-token", RefreshTokenExpiresAtUtc = DateTimeOffset.UtcNow.AddDays(30),
            SubscriptionAccess = "Full", SubscriptionStatus = "Active", SubscriptionPlanCode = "desktop-cloud",
            SubscriptionMaximumDevices = 3, SubscriptionEndsAtUtc = DateTimeOffset.UtcNow.AddDays(200),
        });
        Assert.True(linked.Success, linked.Error);
        var current = rig.Books.Get<CurrentSubscriptionReader>().Current();
        Assert.Equal(("desktop-cloud", "9876543210"), (current?.PlanCode, current?.AccountIdentifier));
        var plans = Plans();
        var shown = CurrentSubscriptionPresentation.Create(plans.GetCurrentPlanInfo(), current, plans.GetCatalog(), DateTime.UtcNow);
        Assert.Equal(("Desktop + Cloud", "Active", 3), (shown.Name, shown.Status, shown.MaximumDevices));
    }

    [Fact]
    public void Company_setup_saves_the_firms_details_and_bank_account_for_the_next_bill_and_refuses_a_bad_GSTIN_or_a_change_over_issued_bills()
    {
        using var books = new TestBooks();
        var companies = books.Get<CompanyService>();
        var session = books.Get<AppSession>();

        // Save as CompanySetup.Save does: the edited copy of the firm, then the bill accounts with
        // the screen's ledger choice (a new bank ledger for a new account), then the session re-read.
        var edit = companies.GetCurrentCompany()!;
        (edit.Name, edit.Address, edit.City, edit.StateCode, edit.Gstin) = ("Asha Hardware", "12 MG Road", "Bengaluru", "29", "29AAPFU0939F1ZR");
        Assert.True(companies.UpdateCompany(edit).Success);
        var account = new PaymentAccount(PaymentAccounts.NewId(), null, "State Bank", "0012 3456 7890", "SBIN0001234", null, "asha@sbi",
            IsDefault: true, AccountName: "Asha Hardware");
        var linked = companies.SaveLinkedPaymentAccounts(edit.Id, [account],
            new Dictionary<string, CompanyService.BankLedgerChoice> { [account.Id] = new(OpeningBalance: 2500m, CreateLedger: true) });
        Assert.True(linked.Success, linked.Error);
        session.CurrentCompany = companies.GetCurrentCompany();

        Assert.Equal(("Asha Hardware", "12 MG Road", "Bengaluru", "29"),
            (session.CurrentCompany!.Name, session.CurrentCompany.Address, session.CurrentCompany.City, session.CurrentCompany.StateCode));
        using (var db = books.Db())
        {
            var ledger = db.Ledgers.Include(l => l.LedgerGroup).Single(l => l.SyncId == linked.Value!.Single().LedgerSyncId);
            Assert.Equal(("State Bank ···7890", "Bank Accounts", 2500m), (ledger.Name, ledger.LedgerGroup.Name, ledger.OpeningBalance));
        }
        // The next bill is made from the saved firm: its GSTIN, its state (a Maharashtra customer is
        // now inter-state) and its bank and UPI account.
        var sale = books.Get<InvoiceService>().CreateSalesInvoice(Bills.TwoLines(books));
        Assert.True(sale.Success, sale.Error);
        Assert.Equal(("29AAPFU0939F1ZR", TaxType.InterState), (sale.Value!.FirmGstinSnapshot, sale.Value.TaxType));
        var printed = PaymentAccounts.ForBill(sale.Value.PaymentAccountJson, session.CurrentCompany.InvoiceTemplateJson);
        Assert.Equal(("0012 3456 7890", "asha@sbi"), (printed?.BankAccount, printed?.UpiId));

        // What UpdateCompany refuses, each with nothing saved.
        Company Edit(Action<Company> change) { var c = companies.GetCurrentCompany()!; change(c); return c; }
        Assert.Equal("The GSTIN is not valid: it has 15 characters, like 27ABCDE1234F1Z5.",
            companies.UpdateCompany(Edit(c => c.Gstin = "29AAPFU0939F1")).Error);
        Assert.Equal("The GSTIN starts with 27, which is not the code of the chosen state (29).",
            companies.UpdateCompany(Edit(c => c.Gstin = "27AAPFU0939F1ZV")).Error);
        Assert.StartsWith("This firm has already issued GST documents that print this GSTIN",
            companies.UpdateCompany(Edit(c => c.Gstin = "29AAPFU0939F2ZQ")).Error);
        // The screen dates a scheme change today; today's bill stands in the way.
        Assert.Equal($"Documents already exist on or after {DateTime.Today:dd-MM-yyyy}. A retroactive GST treatment would rewrite their audit period; no changes were saved.",
            companies.UpdateCompany(Edit(c => (c.GstScheme, c.CompositionCategory, c.GstSchemeEffectiveFrom) =
                (GstScheme.Composition, CompositionCategory.Trader, DateTime.Today))).Error);
        var kept = companies.GetCurrentCompany()!;
        Assert.Equal(("29AAPFU0939F1ZR", GstScheme.Regular), (kept.Gstin, kept.GstScheme));
    }

    [Fact]
    public async Task A_cloud_firms_GSTIN_change_is_confirmed_by_the_cloud_which_then_holds_it_and_the_next_bill_prints_it()
    {
        using var rig = new CloudRig();
        var companies = rig.Books.Get<CompanyService>();
        // The firm as Company Setup first saves it, with its default item category, which the
        // cloud's profile must carry.
        Assert.True(companies.UpdateCompany(companies.GetCurrentCompany()!).Success);
        await using var cloud = await rig.StartCloudAsync();
        await rig.GoLiveAsync(cloud);
        // A GST bill, synced: from now on a GSTIN change needs the cloud's confirmation.
        var bill = Bills.TwoLines(rig.Books);
        var first = rig.Books.Get<InvoiceService>().CreateSalesInvoice(bill);
        Assert.True(first.Success, first.Error);
        Assert.Equal(0, (await rig.Books.Get<CloudSyncBackgroundRunner>().SyncNowAsync()).Outbound.Failed);

        // CompanySetup.Save for a cloud firm: the cloud changes the registration, then the rest is saved.
        var gst = rig.Books.Get<CloudGstRegistrationClient>();
        var edit = companies.GetCurrentCompany()!;
        edit.Gstin = "27AAPFU0939F2ZU";
        Assert.True(gst.RequiresConfirmation(edit));
        var changed = await gst.ChangeAsync(edit);
        Assert.True(changed.Success, changed.Error);
        Assert.True(companies.UpdateCompany(edit).Success);
        rig.Books.Get<AppSession>().CurrentCompany = companies.GetCurrentCompany();

        Assert.Equal("27AAPFU0939F2ZU", cloud.Book.Profile!.Gstin);
        Assert.Equal("27AAPFU0939F2ZU", companies.GetCurrentCompany()!.Gstin);
        var next = rig.Books.Get<InvoiceService>().CreateSalesInvoice(new SalesInvoiceRequest
        {
            PartyId = bill.PartyId, InvoiceDate = DateTime.Today, IsCredit = true,
            Lines = [new() { ItemId = bill.Lines[0].ItemId, Quantity = 1, Rate = 100m }],
        });
        Assert.True(next.Success, next.Error);
        Assert.Equal("27AAPFU0939F2ZU", next.Value!.FirmGstinSnapshot);
        using var db = rig.Books.Db();
        Assert.Equal("27AAPFU0939F1ZV", db.SalesInvoices.Single(x => x.Id == first.Value!.Id).FirmGstinSnapshot);
    }

    [Fact]
    public async Task A_firm_profile_edited_on_two_PCs_at_once_is_refused_by_the_cloud_for_the_second_and_listed_as_its_sync_problem()
    {
        using var rig = new CloudRig();
        await using var cloud = await rig.StartCloudAsync();
        await rig.GoLiveAsync(cloud);
        using var other = rig.CopyToAnotherPc();
        await CloudRig.LinkAsync(other, cloud);

        // Each counter saves a change to the firm's details before either has synced.
        foreach (var (pc, phone) in new[] { (rig.Books.Services, "9822001122"), (other, "9822003344") })
        {
            var companies = pc.GetRequiredService<CompanyService>();
            var edit = companies.GetCurrentCompany()!;
            edit.Phone = phone;
            Assert.True(companies.UpdateCompany(edit).Success);
        }
        Assert.Equal(1, (await rig.Books.Get<CloudSyncBackgroundRunner>().SyncNowAsync()).Outbound.Acknowledged);
        Assert.Equal(1, (await other.GetRequiredService<CloudSyncBackgroundRunner>().SyncNowAsync()).Outbound.Conflicted);

        var problems = await other.GetRequiredService<CloudSyncProblemService>().LoadAsync();
        var problem = Assert.Single(problems.Outbound);
        Assert.Equal(("Conflict", "sync.operation-conflict"), (problem.State, problem.ErrorCode));
        Assert.Equal("Cloud and this PC disagree. Do not recreate the document; give the operation ID to support.", problem.Advice);
        Assert.Empty((await rig.Books.Get<CloudSyncProblemService>().LoadAsync()).Outbound);
    }
}

/// A firm's books with the two Windows-only cloud stores (the DPAPI-sealed session and device
/// credential) held in memory, and the device identity and plan snapshot files in a temp folder.
/// Link plays the cloud's side of a sign-in: it hands CloudLinkService.FinishLink the tokens and
/// device registration a cloud would send, as Program does after activation. StartCloudAsync runs
/// the cloud stand-in instead, its certificate trusted (TrustAsync) until the rig is disposed, for
/// LinkAsync and GoLiveAsync; CopyToAnotherPc and NewFirmFileOnAnotherPc open these books' file, or
/// a new one, on another PC with its own stores.
internal sealed class CloudRig : IDisposable
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "meltedex-tests", "cloud-" + Guid.NewGuid().ToString("N"));
    public TestBooks Books { get; }
    public Guid FirmId { get; } = Guid.NewGuid();
    public Guid AssignmentId { get; } = Guid.NewGuid();

    readonly List<X509Certificate2> _trusted = [];

    public CloudRig(Action<IServiceCollection>? configure = null)
    {
        Directory.CreateDirectory(Folder);
        Books = new TestBooks(configure: s =>
        {
            Machine(s, Folder);
            configure?.Invoke(s);
        });
    }

    /// This PC's own stores: the device identity and plan snapshot files in its folder, the
    /// DPAPI-sealed session and device credential in memory.
    static void Machine(IServiceCollection s, string folder)
    {
        s.AddSingleton<IDeviceIdentityProvider>(new FileDeviceIdentityProvider(Path.Combine(folder, "device-identity.v1.json")));
        s.AddSingleton<ICloudSubscriptionSnapshotStore>(new FileCloudSubscriptionSnapshotStore(Path.Combine(folder, "CloudSubscription")));
        s.AddSingleton<ICloudSessionStore, MemorySessionStore>();
        s.AddSingleton<IDeviceCredentialProvider, MemoryDeviceCredentials>();
    }

    public const string OwnerLogin = "9876543210", OwnerPassword = "Stand-in@2026";

    /// The cloud stand-in on this machine for this firm's year (serving <paramref name="snapshotPath"/>
    /// as the firm's snapshot, if given), its certificate trusted until the rig is disposed.
    public async Task<CloudStandIn> StartCloudAsync(string? snapshotPath = null)
    {
        var certificate = Path.Combine(Folder, "cloud.cer");
        var cloud = await CloudStandIn.StartAsync(new CloudStandInOptions
        {
            OwnerLogin = OwnerLogin, OwnerPassword = OwnerPassword, CertificatePath = certificate,
            YearStart = DateOnly.FromDateTime(Books.Year.StartDate), SnapshotPath = snapshotPath,
        });
        _trusted.Add(await TrustAsync(certificate));
        return cloud;
    }

    /// Adds a stand-in's certificate to the current user's root store and waits until it is
    /// trusted, as a client's connection will check it: the store is read from a cache refreshed
    /// every few seconds. Untrust removes it.
    public static async Task<X509Certificate2> TrustAsync(string certificatePath)
    {
        var certificate = X509CertificateLoader.LoadCertificateFromFile(certificatePath);
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
        }
        for (var wait = 0; wait < 100 && !Trusted(certificate); wait++)
            await Task.Delay(100);
        return certificate;
    }

    static bool Trusted(X509Certificate2 certificate)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(certificate);
    }

    public static void Untrust(X509Certificate2 certificate)
    {
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(certificate);
        }
        certificate.Dispose();
    }

    /// The owner signs in to the stand-in and links these books (or a copy's) to its firm, as the Cloud Account screen does.
    public static async Task<Result<CloudAccountStatus>> LinkAsync(IServiceProvider pc, CloudStandIn cloud)
    {
        var link = pc.GetRequiredService<CloudLinkService>();
        var origin = cloud.Address.ToString();
        var owner = await link.SignInAsync(origin, OwnerLogin, OwnerPassword);
        Assert.True(owner.Success, owner.Error);
        var linked = await link.CompleteLinkAsync(origin, Assert.Single(owner.Value!.Firms), owner.Value.AccountIdentifier!, owner.Value.Tokens!);
        Assert.True(linked.Success, linked.Error);
        return linked;
    }

    /// Links to the stand-in and lets the background sync upload the opening checkpoint until the
    /// firm is live on the cloud.
    public async Task GoLiveAsync(CloudStandIn cloud)
    {
        await LinkAsync(Books.Services, cloud);
        var onboarding = Books.Get<CloudOnboardingService>();
        var started = onboarding.Start();
        Assert.True(started.Success, started.Error);
        var runner = Books.Get<CloudSyncBackgroundRunner>();
        runner.Start();
        runner.QueueChanged();
        for (var wait = 0; wait < 300 && onboarding.Status().Stage != CloudOnboardingStage.Active; wait++)
            await Task.Delay(100);
        await runner.StopAsync();
        Assert.Equal(CloudOnboardingStage.Active, onboarding.Status().Stage);
    }

    /// These books copied file for file to another PC with its own stores and device identity,
    /// opened as Program opens them with the owner signed in. The caller disposes it.
    public ServiceProvider CopyToAnotherPc()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        var other = Path.Combine(Folder, "other-pc");
        Directory.CreateDirectory(other);
        foreach (var file in Directory.GetFiles(Books.Folder, Path.GetFileName(CompanyRegistry.FileOf(Books.ConnectionString)) + "*"))
            File.Copy(file, Path.Combine(other, Path.GetFileName(file)));
        var pc = AnotherPc(Books.ConnectionString.Replace(Books.Folder, other), other);
        var owner = pc.GetRequiredService<AuthService>().Login("owner", "Owner@2026pass");
        Assert.True(owner.Success, owner.Error);
        var session = pc.GetRequiredService<AppSession>();
        session.CurrentUser = owner.Value!;
        session.CurrentCompany = pc.GetRequiredService<CompanyService>().GetCurrentCompany();
        session.CurrentFinancialYear = pc.GetRequiredService<CompanyService>().GetCurrentFinancialYear(session.CurrentCompany!.Id);
        return pc;
    }

    /// A new, empty firm file on another PC, as Program has it when a start from the cloud reaches
    /// the copy: migrated, not yet seeded, with no firm and no users. The caller disposes it.
    public ServiceProvider NewFirmFileOnAnotherPc()
    {
        var other = Path.Combine(Folder, "new-pc");
        Directory.CreateDirectory(other);
        var pc = AnotherPc($"Data Source={Path.Combine(other, $"firm-{Guid.NewGuid():N}.db")};Password="
            + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)), other);
        using var db = Db(pc);
        db.Database.Migrate();
        return pc;
    }

    /// A firm file in <paramref name="folder"/> opened as Program opens it, with that PC's own stores and nobody signed in.
    static ServiceProvider AnotherPc(string connectionString, string folder)
    {
        var services = new ServiceCollection();
        services.AddBillingServices(connectionString, validateDatabase: false);
        services.AddSingleton(new CloudCutoverLock(Path.Combine(folder, "cloud-cutover.lock.v1.json")));
        Machine(services, folder);
        return services.BuildServiceProvider();
    }

    public static BillingDbContext Db(IServiceProvider pc) => pc.GetRequiredService<IDbContextFactory<BillingDbContext>>().CreateDbContext();

    /// An https origin on this machine where nothing listens.
    public static string ClosedOrigin()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"https://127.0.0.1:{port}";
    }

    /// Links to FirmId, or to <paramref name="firm"/>; <paramref name="answeredFor"/> is the firm the
    /// cloud's device registration names.
    public Result<CloudAccountStatus> Link(string origin, CloudTokenResponse? tokens = null, Guid? firm = null, Guid? answeredFor = null)
    {
        var device = Books.Get<IDeviceIdentityProvider>().GetOrCreate().DeviceId;
        var now = DateTimeOffset.UtcNow;
        var year = Books.Year;
        var lease = new DocumentSeriesLease(AssignmentId, year.Label, DateOnly.FromDateTime(year.StartDate),
            DateOnly.FromDateTime(year.EndDate), nameof(VoucherType.SalesInvoice), "sales-d101", "D101/", "", 4, 1,
            now.AddMinutes(-1), now.AddDays(7));
        tokens ??= new CloudTokenResponse
        {
            AccessToken = "access-token", AccessTokenExpiresAtUtc = now.AddHours(1),
            RefreshToken = "refresh-token", RefreshTokenExpiresAtUtc = now.AddDays(30),
        };
        return Books.Get<CloudLinkService>().FinishLink(origin, new CloudFirmChoice(firm ?? FirmId, "Test Traders Cloud", "Owner"),
            "9876543210", tokens, device, "device-credential",
            new DeviceRegistrationResponse(answeredFor ?? firm ?? FirmId, device, "D101", now, now.AddDays(7), [lease]));
    }

    /// A firm linked to a cloud at an address where nothing answers, past its opening handoff
    /// (the cloud has acknowledged the cutover.complete command), so its work goes to the cloud.
    public static CloudRig Live(Action<IServiceCollection>? configure = null)
    {
        var rig = new CloudRig(configure);
        var linked = rig.Link(ClosedOrigin());
        Assert.True(linked.Success, linked.Error);
        using var db = rig.Books.Db();
        db.CloudSyncOutboxMessages.Add(new CloudSyncOutboxMessage
        {
            OperationId = Guid.NewGuid(), DeviceId = rig.Books.Get<IDeviceIdentityProvider>().GetOrCreate().DeviceId,
            CommandType = "cutover.complete", AggregateType = "Cutover", AggregateId = rig.FirmId.ToString("N"),
            PayloadJson = "{}", PayloadSha256 = "", Status = CloudSyncOutboxStatus.Acknowledged,
            CreatedAt = DateTime.UtcNow, AcknowledgedAtUtc = DateTime.UtcNow,
        });
        db.SaveChanges();
        return rig;
    }

    public void Dispose()
    {
        Books.Dispose();
        _trusted.ForEach(Untrust);
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }

    sealed class MemorySessionStore : ICloudSessionStore
    {
        readonly Dictionary<(string, Guid, Guid), CloudStoredSession> _sessions = new();
        public IDisposable AcquireRefreshLock(string cloudOrigin, Guid cloudFirmId, Guid deviceId, CancellationToken cancellationToken) => new MemoryStream();
        public CloudSessionLookup Read(string cloudOrigin, Guid cloudFirmId, Guid deviceId) =>
            _sessions.TryGetValue((cloudOrigin, cloudFirmId, deviceId), out var s) ? new(CloudSessionState.Available, s) : new(CloudSessionState.None, null);
        public void MarkRefreshUncertain(string cloudOrigin, Guid cloudFirmId, Guid deviceId) { }
        public void Save(CloudStoredSession session) => _sessions[(session.CloudOrigin, session.CloudFirmId, session.DeviceId)] = session;
        public void Clear(string cloudOrigin, Guid cloudFirmId, Guid deviceId) => _sessions.Remove((cloudOrigin, cloudFirmId, deviceId));
    }

    sealed class MemoryDeviceCredentials : IDeviceCredentialProvider
    {
        public DeviceCredential GetOrCreate(Guid firmId, Guid deviceId) => new(firmId, deviceId, "device-credential", DateTime.UtcNow);
    }
}
