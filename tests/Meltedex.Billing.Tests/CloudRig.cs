using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using CloudServer;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Meltedex.Billing.Tests;

/// A firm's books with the two Windows-only cloud stores (the DPAPI-sealed session and device
/// credential) held in memory, and the device identity and plan snapshot files in a temp folder.
/// Link plays the cloud's side of a sign-in: it hands CloudLinkService.FinishLink the tokens and
/// device registration a cloud would send, as Program does after activation. StartCloudAsync runs
/// the cloud stand-in instead, with the run's one trusted certificate (TrustAsync), for LinkAsync
/// and GoLiveAsync; CopyToAnotherPc and NewFirmFileOnAnotherPc open these books' file, or
/// a new one, on another PC with its own stores.
internal sealed class CloudRig : IDisposable
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "meltedex-tests", "cloud-" + Guid.NewGuid().ToString("N"));
    public TestBooks Books { get; }
    public Guid FirmId { get; } = Guid.NewGuid();
    public Guid AssignmentId { get; } = Guid.NewGuid();

    /// One certificate serves every cloud stand-in of a test run, trusted once and removed when the
    /// run ends. Its name is the run's own: a chain is built from the root certificate found by
    /// name, so another run's certificate of the same name, in the store at the same time, would
    /// leave this one untrusted.
    static readonly Lazy<Task<X509Certificate2>> StandInCertificate = new(async () =>
    {
        var name = "Meltedex Cloud stand-in " + Guid.NewGuid().ToString("N");
        var path = Path.Combine(Path.GetTempPath(), "meltedex-tests", name + ".cer");
        // The cloud stand-in's own maker (the licence stand-in holds one of the same name).
        var certificate = (X509Certificate2)typeof(CloudStandIn).Assembly.GetType("CloudServer.LoopbackCertificate")!
            .GetMethod("Create")!.Invoke(null, [name, path])!;
        var trusted = await TrustAsync(path);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Untrust(trusted);
        return certificate;
    });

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
    /// as the firm's snapshot, if given), answering with the run's trusted certificate.
    public async Task<CloudStandIn> StartCloudAsync(string? snapshotPath = null) =>
        await CloudStandIn.StartAsync(new CloudStandInOptions
        {
            OwnerLogin = OwnerLogin, OwnerPassword = OwnerPassword, Certificate = await StandInCertificate.Value,
            YearStart = DateOnly.FromDateTime(Books.Year.StartDate), SnapshotPath = snapshotPath,
        });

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
