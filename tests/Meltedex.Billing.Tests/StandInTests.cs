using System.Security.Cryptography.X509Certificates;
using CloudServer;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Meltedex.Billing.Tests;

/// <summary>
/// The cloud, local model and WhatsApp jobs run through the program's own clients against the
/// stand-ins in stubs/, each reached on this machine through the setting the client reads: the
/// cloud address, the AI pack's folder, the bridge address.
/// </summary>
[Collection("LicenseRuntime")]
public sealed class StandInTests
{
    private const string OwnerPhone = "9876543210";
    private const string OwnerPassword = "Stand-in@2026";

    [Fact]
    public async Task Signing_in_to_the_cloud_links_the_open_firm_and_registers_this_PC()
    {
        using var pc = new CloudPc();
        await using var cloud = await pc.StartCloudAsync();

        var status = await pc.LinkAsync(cloud);

        Assert.True(status.Success, status.Error);
        Assert.Equal(CloudConnectionState.LinkedSessionReady, status.Value!.State);
        Assert.Equal(cloud.Book.FirmId, pc.Books.Get<CloudFirmLinkService>().Current()!.CloudFirmId);
        var device = Assert.Single(cloud.Book.Devices.Values);
        Assert.Equal(status.Value.DeviceCode, device.Code);
    }

    /// <summary>
    /// A firm's books on one PC, with the Windows-only stores of the device key and the cloud
    /// session (DPAPI) kept in memory, and the cloud stand-in's certificate trusted for the test.
    /// </summary>
    private sealed class CloudPc : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "meltedex-tests", Guid.NewGuid().ToString("N"));
        private X509Certificate2? _trusted;
        private TestBooks? _books;

        public TestBooks Books => _books ??= new TestBooks(configure: services =>
        {
            Directory.CreateDirectory(_folder);
            services.AddSingleton<IDeviceIdentityProvider>(new FileDeviceIdentityProvider(Path.Combine(_folder, "device.json")));
            services.AddSingleton<IDeviceCredentialProvider, MemoryDeviceCredentials>();
            services.AddSingleton<ICloudSessionStore, MemorySessionStore>();
            services.AddSingleton<ICloudSubscriptionSnapshotStore>(new FileCloudSubscriptionSnapshotStore(_folder));
        });

        public async Task<CloudStandIn> StartCloudAsync()
        {
            var certificate = Path.Combine(_folder, "cloud.cer");
            Directory.CreateDirectory(_folder);
            var cloud = await CloudStandIn.StartAsync(new CloudStandInOptions
            {
                OwnerLogin = OwnerPhone,
                OwnerPassword = OwnerPassword,
                YearStart = DateOnly.FromDateTime(Books.Year.StartDate),
                CertificatePath = certificate,
            });
            Trust(certificate);
            return cloud;
        }

        public void Trust(string certificatePath)
        {
            _trusted = X509CertificateLoader.LoadCertificateFromFile(certificatePath);
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(_trusted);
        }

        public async Task<Result<CloudAccountStatus>> LinkAsync(CloudStandIn cloud)
        {
            var link = Books.Get<CloudLinkService>();
            var address = cloud.Address.ToString();
            var signedIn = await link.SignInAsync(address, OwnerPhone, OwnerPassword);
            Assert.True(signedIn.Success, signedIn.Error);
            var firm = Assert.Single(signedIn.Value!.Firms);
            return await link.CompleteLinkAsync(address, firm, signedIn.Value.AccountIdentifier!, signedIn.Value.Tokens!);
        }

        public void Dispose()
        {
            _books?.Dispose();
            if (_trusted is not null)
            {
                using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                store.Remove(_trusted);
                _trusted.Dispose();
            }
            try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>This PC's device key per firm, kept in memory instead of the DPAPI-sealed file.</summary>
    private sealed class MemoryDeviceCredentials : IDeviceCredentialProvider
    {
        private readonly Dictionary<(Guid, Guid), DeviceCredential> _held = new();

        public DeviceCredential GetOrCreate(Guid firmId, Guid deviceId)
        {
            lock (_held)
            {
                return _held.TryGetValue((firmId, deviceId), out var held)
                    ? held
                    : _held[(firmId, deviceId)] = new DeviceCredential(firmId, deviceId,
                        Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)), DateTime.UtcNow);
            }
        }
    }

    /// <summary>The stored cloud session, kept in memory instead of the DPAPI-sealed file.</summary>
    private sealed class MemorySessionStore : ICloudSessionStore
    {
        private readonly Dictionary<(string, Guid, Guid), CloudStoredSession> _held = new();

        public IDisposable AcquireRefreshLock(string cloudOrigin, Guid cloudFirmId, Guid deviceId, CancellationToken cancellationToken)
            => new MemoryStream();

        public CloudSessionLookup Read(string cloudOrigin, Guid cloudFirmId, Guid deviceId)
        {
            lock (_held)
            {
                return _held.TryGetValue((cloudOrigin, cloudFirmId, deviceId), out var session)
                    ? new CloudSessionLookup(CloudSessionState.Available, session)
                    : new CloudSessionLookup(CloudSessionState.None, null);
            }
        }

        public void MarkRefreshUncertain(string cloudOrigin, Guid cloudFirmId, Guid deviceId) { }

        public void Save(CloudStoredSession session)
        {
            lock (_held) _held[(session.CloudOrigin, session.CloudFirmId, session.DeviceId)] = session;
        }

        public void Clear(string cloudOrigin, Guid cloudFirmId, Guid deviceId)
        {
            lock (_held) _held.Remove((cloudOrigin, cloudFirmId, deviceId));
        }
    }
}
