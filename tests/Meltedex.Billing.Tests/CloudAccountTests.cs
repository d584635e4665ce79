using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Meltedex.Billing.Tests;

/// The cloud account jobs: this PC's device identity, an unlinked firm's cloud state and refusals,
/// sign-in and device listing with the cloud not answering, linking, and the plans read offline.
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
}

/// A firm's books with the two Windows-only cloud stores (the DPAPI-sealed session and device
/// credential) held in memory, and the device identity and plan snapshot files in a temp folder.
/// Link plays the cloud's side of a sign-in: it hands CloudLinkService.FinishLink the tokens and
/// device registration a cloud would send, as Program does after activation.
internal sealed class CloudRig : IDisposable
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "meltedex-tests", "cloud-" + Guid.NewGuid().ToString("N"));
    public TestBooks Books { get; }
    public Guid FirmId { get; } = Guid.NewGuid();
    public Guid AssignmentId { get; } = Guid.NewGuid();

    public CloudRig(Action<IServiceCollection>? configure = null)
    {
        Directory.CreateDirectory(Folder);
        Books = new TestBooks(configure: s =>
        {
            s.AddSingleton<IDeviceIdentityProvider>(new FileDeviceIdentityProvider(Path.Combine(Folder, "device-identity.v1.json")));
            s.AddSingleton<ICloudSubscriptionSnapshotStore>(new FileCloudSubscriptionSnapshotStore(Path.Combine(Folder, "CloudSubscription")));
            s.AddSingleton<ICloudSessionStore, MemorySessionStore>();
            s.AddSingleton<IDeviceCredentialProvider, MemoryDeviceCredentials>();
            configure?.Invoke(s);
        });
    }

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
