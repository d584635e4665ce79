using System.Security.Cryptography.X509Certificates;
using CloudServer;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.Services.LocalAi;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Meltedex.Billing.Tests;

/// <summary>
/// The cloud, local model, WhatsApp and trial jobs run through the program's own clients against
/// the stand-ins in stubs/, each reached on this machine through the setting the client reads: the
/// cloud address, the AI pack's folder, the bridge address, the licensing address.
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
        Assert.Equal(cloud.Book.FirmId, pc.Get<CloudFirmLinkService>().Current()!.CloudFirmId);
        var device = Assert.Single(cloud.Book.Devices.Values);
        Assert.Equal(status.Value.DeviceCode, device.Code);
    }

    [Fact]
    public async Task A_bill_saved_on_one_copy_of_the_firm_is_pushed_to_the_cloud_and_pulled_into_the_other_copy()
    {
        using var first = new CloudPc();
        await using var cloud = await first.StartCloudAsync();
        var item = NewItem(first, "Notebook");
        var customer = NewParty(first, "Asha Stores");
        Assert.True((await first.LinkAsync(cloud)).Success);
        await first.GoLiveAsync();

        using var second = first.CopyToAnotherPc();
        Assert.True((await second.LinkAsync(cloud)).Success);
        var request = new SalesInvoiceRequest { PartyId = customer, IsCredit = true, InvoiceDate = DateTime.Today };
        request.Lines.Add(new InvoiceLineInput { ItemId = item, Quantity = 2, Rate = 150 });
        var sale = first.Get<InvoiceService>().CreateSalesInvoice(request);
        Assert.True(sale.Success, sale.Error);

        var pushed = await first.Get<CloudSyncBackgroundRunner>().SyncNowAsync();
        var pulled = await second.Get<CloudSyncBackgroundRunner>().SyncNowAsync();

        Assert.Equal(0, pushed.Outbound.Failed);
        Assert.Contains(cloud.Book.Events, e => e.CommandType == "sales-invoice.create.v1");
        Assert.Null(pulled.InboundErrorCode);
        using var db = second.Db();
        var copy = Assert.Single(db.SalesInvoices.Where(x => x.CloudDocumentSyncId == sale.Value!.CloudDocumentSyncId));
        Assert.Equal(sale.Value!.InvoiceNumber, copy.InvoiceNumber);
        Assert.Equal(sale.Value.GrandTotal, copy.GrandTotal);
    }

    [Fact]
    public async Task Starting_from_the_cloud_copies_the_firm_into_a_new_firm_file_makes_the_cloud_login_its_owner_and_finishes_the_link()
    {
        using var first = new CloudPc();
        var request = new SalesInvoiceRequest { PartyId = NewParty(first, "Asha Stores"), IsCredit = true, InvoiceDate = DateTime.Today };
        request.Lines.Add(new InvoiceLineInput { ItemId = NewItem(first, "Notebook"), Quantity = 2, Rate = 150 });
        var sale = first.Get<InvoiceService>().CreateSalesInvoice(request);
        Assert.True(sale.Success, sale.Error);
        // The cloud holds the firm's books as the snapshot archive the snapshot writer makes of them.
        var archive = Path.Combine(first.Books.Folder, "books.ndjson");
        await using var cloud = await first.StartCloudAsync(archive);
        await using (var file = File.Create(archive))
        await using (var books = first.Db())
            await CloudFirmSnapshotWriter.WriteAsync(books, cloud.Book.FirmId, cloud.Book.Events.Count, DateTimeOffset.UtcNow, file);
        using var second = CloudPc.NewFirmFile();
        var (activation, pending) = await second.SignInToCopyAsync(cloud);

        // Program.Main with the pending activation: the copy into the empty file, the seed, the
        // firm opened, the cloud login made the owner of a file with no users, and after that
        // first login the link finished.
        await using (var db = second.Db())
        {
            var copied = await activation.ImportFirmAsync(pending, db, DateTime.UtcNow);
            Assert.True(copied.Success, copied.Error);
            DbSeeder.Seed(db);
        }
        var companies = second.Get<CompanyService>();
        var session = second.Get<AppSession>();
        session.CurrentCompany = companies.GetCurrentCompany();
        Assert.Equal("Test Traders", session.CurrentCompany?.Name);
        session.CurrentFinancialYear = companies.GetCurrentFinancialYear(session.CurrentCompany!.Id);
        var auth = second.Get<AuthService>();
        Assert.False(auth.HasAnyUser());
        var owner = auth.ApplyCloudOwnerLogin(pending.OwnerLogin!, pending.CloudOrigin, pending.Firm.FirmId, allowCreate: true);
        Assert.True(owner.Success, owner.Error);
        session.CurrentUser = owner.Value;
        var linked = second.Get<CloudLinkService>().FinishLink(pending.CloudOrigin, pending.Firm, pending.AccountIdentifier,
            pending.Tokens, pending.DeviceId, pending.DeviceCredential!, pending.Registration);

        Assert.True(linked.Success, linked.Error);
        Assert.Equal(first.Books.Year.StartDate, session.CurrentFinancialYear!.StartDate);
        Assert.Equal("Admin", owner.Value!.Role!.Name);
        Assert.True(auth.Login(OwnerPhone, OwnerPassword).Success);
        var link = second.Get<CloudFirmLinkService>().Current()!;
        Assert.Equal((cloud.Book.FirmId, session.CurrentCompany.Id), (link.CloudFirmId, link.LinkedCompanyId));
        // The cloud's word now rules this PC's licence: its unpaid account leaves the books read-only.
        Assert.Equal(LicenseAccessMode.ReadOnlyGrace, second.Get<CloudDesktopAuthority>().Apply(LicenseRuntime.Current).Mode);
        using var copy = second.Db();
        var bill = Assert.Single(copy.SalesInvoices);
        Assert.Equal((sale.Value!.InvoiceNumber, sale.Value.GrandTotal), (bill.InvoiceNumber, bill.GrandTotal));
        Assert.Equal("Asha Stores", copy.Parties.Single(p => p.Id == bill.PartyId).Name);
    }

    [Fact]
    public async Task A_supplier_bill_image_is_read_by_the_local_model_stand_in_into_a_draft_for_review()
    {
        var pack = Path.Combine(Path.GetTempPath(), "meltedex-tests", Guid.NewGuid().ToString("N"));
        InstallLlamaServer(pack);
        var books = new TestBooks(configure: services =>
        {
            services.AddSingleton(new LocalAiInstallationLayout(pack));
            services.AddSingleton<ILocalAiBackendCache>(new FileLocalAiBackendCache(Path.Combine(pack, "backend.json")));
        });
        // The inbox keeps its files in the firm's document folder under the user's profile.
        var inbox = Path.GetDirectoryName(Path.GetDirectoryName(books.Get<PurchaseBillInboxService>().SourceFolderPath))!;
        try
        {
            var bill = Path.Combine(pack, "supplier-bill.png");
            File.WriteAllBytes(bill, PageWithText("""
                Sold By: Sharma Traders
                GSTIN: 27ABCDE1234F1Z5
                Bill To: Test Traders
                GSTIN: 27AAPFU0939F1ZV
                Invoice No: ST/101
                Sr  Description  HSN  Qty  Rate  Amount
                1  Sugar 1kg  1701  10  42.00  420.00
                2  Tea 250g  0902  5  120.00  600.00

                Taxable Value: 1,020.00
                CGST @ 2.5%: 25.50
                SGST @ 2.5%: 25.50
                Grand Total: 1,071.00
                """));

            var read = await books.Get<PurchaseBillExtractionService>().ReadFileAsync(bill);

            Assert.Null(read.Error);
            Assert.Equal(PurchaseBillInboxStatus.NeedsReview, read.InboxEntry.Status);
            Assert.Equal("Sharma Traders", read.Bill.SupplierName);
            Assert.Equal("27ABCDE1234F1Z5", read.Bill.SupplierGstin);
            Assert.Equal("ST/101", read.Bill.InvoiceNumber);
            Assert.Equal(["Sugar 1kg", "Tea 250g"], read.Bill.Lines.Select(l => l.Description));
            Assert.Equal(["10", "5"], read.Bill.Lines.Select(l => l.Quantity));
            Assert.Equal("1,071.00", read.Bill.GrandTotal);
        }
        finally
        {
            // The runtime manager stops the model server; it only disposes asynchronously.
            await books.Services.DisposeAsync();
            books.Dispose();
            foreach (var folder in new[] { pack, inbox })
            {
                try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
            }
        }
    }

    [Fact]
    public async Task A_saved_bill_is_sent_on_WhatsApp_through_the_bridge_stand_in()
    {
        await using var bridge = await WhatsAppBridge.BridgeStandIn.StartAsync(new WhatsAppBridge.BridgeOptions(0, "bridge-token", "+919800000001"));
        using var books = new TestBooks(configure: services => services.AddLocalWhatsAppBridge(bridge.Address, "bridge-token"));
        var pdf = Path.Combine(books.Folder, "bill.pdf");
        File.WriteAllBytes(pdf, "%PDF-1.4\n%bill\n%%EOF\n"u8.ToArray());
        var whatsApp = books.Get<WhatsAppMessagingService>();
        Assert.Equal(WhatsAppConnectionState.Connected, (await whatsApp.ConnectAsync()).State);
        Assert.True(whatsApp.RecordConsent("98765 43210", true).Success);

        var queued = whatsApp.Queue(new WhatsAppQueueRequest(Guid.NewGuid(), WhatsAppDocumentType.SalesInvoice, 1, "INV-7", null,
            "98765 43210", "Your bill INV-7 for Rs 1,180 is attached.", WhatsAppAttachmentMode.Pdf, pdf));
        Assert.True(queued.Success, queued.Error);
        var dispatched = await whatsApp.DispatchAsync(queued.Value!.Id);

        Assert.True(dispatched.Success, dispatched.Error);
        var sent = Assert.Single(bridge.Sent);
        Assert.Equal("919876543210", sent.RecipientPhone);
        Assert.Equal("Your bill INV-7 for Rs 1,180 is attached.", sent.MessageText);
        Assert.Equal("application/pdf", sent.AttachmentType);
        var message = whatsApp.Outbox().Single();
        // The outbox's own copy of the bill sits in the user's profile.
        if (message.AttachmentPath is { } copy) File.Delete(copy);
        Assert.Equal(WhatsAppOutboxStatus.Sent, message.Status);
    }

    [Fact]
    public async Task A_trial_request_to_the_licence_stand_in_is_refused_and_no_trial_key_comes_back()
    {
        var folder = Path.Combine(Path.GetTempPath(), "meltedex-tests", Guid.NewGuid().ToString("N"));
        var certificatePath = Path.Combine(folder, "licence.cer");
        await using var licence = await LicenceServer.LicenceStandIn.StartAsync(certificatePath);
        using var certificate = X509CertificateLoader.LoadCertificateFromFile(certificatePath);
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
        try
        {
            var origin = licence.Address.ToString();
            using var client = new DesktopTrialClient(origin);

            var offered = await DesktopTrialClient.IsAvailableAsync(origin, TimeSpan.FromSeconds(5), null);
            var code = await client.RequestCodeAsync(new DesktopTrialCodeRequest("9876543210", "Asha Stores", "PC-1"));
            var key = await client.ConfirmAsync(new DesktopTrialConfirmRequest("token", "123456", "PC-1", false, "desktop-trial-notice-1", "1.0"));

            Assert.False(offered);
            Assert.Null(code.ChallengeToken);
            Assert.Equal("This server offers no trials or licence keys.", code.Error);
            Assert.False(key.Success);
            Assert.Equal("This server offers no trials or licence keys.", key.Error);
            Assert.Equal(3, licence.Refused);
        }
        finally
        {
            store.Remove(certificate);
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Puts the llama-server stand-in where the AI pack keeps the CPU engine, under the name the
    /// launch plan starts.
    /// </summary>
    private static void InstallLlamaServer(string pack)
    {
        var runtime = Path.Combine(pack, "runtime", "cpu");
        Directory.CreateDirectory(runtime);
        var built = AppContext.BaseDirectory;
        foreach (var file in new[] { "llama-server.dll", "llama-server.runtimeconfig.json", "llama-server.deps.json" })
            File.Copy(Path.Combine(built, file), Path.Combine(runtime, file));
        var host = Path.Combine(built, OperatingSystem.IsWindows() ? "llama-server.exe" : "llama-server");
        File.Copy(host, Path.Combine(runtime, "llama-server.exe"));
    }

    /// <summary>A one-pixel PNG page carrying its printed text as a text chunk, as a scanner's text layer does.</summary>
    private static byte[] PageWithText(string text)
    {
        static byte[] Chunk(string type, byte[] data)
        {
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            var crc = 0xFFFFFFFFu;
            foreach (var b in body)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
            }
            static byte[] BigEndian(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
            return [.. BigEndian((uint)data.Length), .. body, .. BigEndian(~crc)];
        }
        using var pixels = new MemoryStream();
        using (var zlib = new System.IO.Compression.ZLibStream(pixels, System.IO.Compression.CompressionLevel.Optimal))
            zlib.Write([0, 255, 255, 255]);
        return [137, 80, 78, 71, 13, 10, 26, 10,
            .. Chunk("IHDR", [0, 0, 0, 1, 0, 0, 0, 1, 8, 2, 0, 0, 0]),
            .. Chunk("tEXt", [.. "Description"u8, 0, .. System.Text.Encoding.Latin1.GetBytes(text)]),
            .. Chunk("IDAT", pixels.ToArray()),
            .. Chunk("IEND", [])];
    }

    private static int NewItem(CloudPc pc, string name)
    {
        var master = pc.Get<MasterDataService>();
        var saved = master.SaveItem(new Item
        {
            ItemCode = master.NextItemCode(), ItemName = name, HsnCode = "4820",
            PrimaryUnitId = master.Units().First(u => u.Symbol == "PCS").Id,
            TaxSlabId = master.TaxSlabs().First(t => t.IgstRate == 18).Id,
            PurchaseRate = 100, SaleRate = 150, OpeningStockQty = 20, OpeningStockValue = 2000,
            OpeningStockDate = pc.Books.Year.StartDate,
        });
        Assert.True(saved.Success, saved.Error);
        return master.Items(take: 100).First(i => i.ItemName == name).Id;
    }

    private static int NewParty(CloudPc pc, string name)
    {
        var master = pc.Get<MasterDataService>();
        var saved = master.SaveParty(new Party { Name = name, PartyType = PartyType.Customer, StateCode = "27" });
        Assert.True(saved.Success, saved.Error);
        return master.Parties(take: 100).First(p => p.Name == name).Id;
    }

    /// <summary>
    /// A firm's books on one PC: new books, or a copy of another PC's. The Windows-only stores of
    /// the device key and the cloud session (DPAPI) are kept in memory, the device identity,
    /// subscription and cut-over lock files sit in the PC's own folder, and the cloud stand-in's
    /// certificate is trusted for the test.
    /// </summary>
    private sealed class CloudPc : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "meltedex-tests", Guid.NewGuid().ToString("N"));
        private readonly List<X509Certificate2> _trusted = [];
        private readonly TestBooks? _books;
        private readonly ServiceProvider? _copy;
        private readonly string? _copyFolder;

        public CloudPc()
        {
            Directory.CreateDirectory(_folder);
            _books = new TestBooks(configure: Machine);
        }

        /// <summary>Opens a firm file already on disk (or a new one), as Program opens it, with nobody signed in.</summary>
        private CloudPc(string connectionString, string copyFolder)
        {
            Directory.CreateDirectory(_folder);
            _copyFolder = copyFolder;
            var services = new ServiceCollection();
            services.AddBillingServices(connectionString, validateDatabase: false);
            Machine(services);
            _copy = services.BuildServiceProvider();
        }

        /// <summary>
        /// A new, empty firm file on another PC, as Program has it when a start from the cloud
        /// reaches the copy: migrated, not yet seeded, with no firm and no users.
        /// </summary>
        public static CloudPc NewFirmFile()
        {
            var folder = Path.Combine(Path.GetTempPath(), "meltedex-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var pc = new CloudPc($"Data Source={Path.Combine(folder, $"firm-{Path.GetFileName(folder)}.db")};Password="
                + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)), folder);
            using var db = pc.Db();
            db.Database.Migrate();
            return pc;
        }

        public TestBooks Books => _books ?? throw new InvalidOperationException("A copied PC has no test books of its own.");

        public T Get<T>() where T : notnull => _copy is null ? Books.Get<T>() : _copy.GetRequiredService<T>();

        public BillingDbContext Db() => Get<IDbContextFactory<BillingDbContext>>().CreateDbContext();

        private void Machine(IServiceCollection services)
        {
            services.AddSingleton<IDeviceIdentityProvider>(new FileDeviceIdentityProvider(Path.Combine(_folder, "device.json")));
            services.AddSingleton<IDeviceCredentialProvider, MemoryDeviceCredentials>();
            services.AddSingleton<ICloudSessionStore, MemorySessionStore>();
            services.AddSingleton<ICloudSubscriptionSnapshotStore>(new FileCloudSubscriptionSnapshotStore(_folder));
            services.AddSingleton(new CloudCutoverLock(Path.Combine(_folder, "cutover.lock")));
            services.AddSingleton<ICloudSyncTransport, LinkedUploadTransport>();
        }

        /// <summary>The firm's books copied, file for file, to another PC with its own device identity, the owner signed in.</summary>
        public CloudPc CopyToAnotherPc()
        {
            SqliteConnection.ClearAllPools();
            var copy = Path.Combine(Path.GetTempPath(), "meltedex-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(copy);
            foreach (var file in Directory.GetFiles(Books.Folder, Path.GetFileName(CompanyRegistry.FileOf(Books.ConnectionString)) + "*"))
                File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
            var pc = new CloudPc(Books.ConnectionString.Replace(Books.Folder, copy), copy);
            var owner = pc.Get<AuthService>().Login("owner", "Owner@2026pass");
            Assert.True(owner.Success, owner.Error);
            var session = pc.Get<AppSession>();
            session.CurrentUser = owner.Value!;
            session.CurrentCompany = pc.Get<CompanyService>().GetCurrentCompany();
            session.CurrentFinancialYear = pc.Get<CompanyService>().GetCurrentFinancialYear(Books.Company.Id);
            return pc;
        }

        public async Task<CloudStandIn> StartCloudAsync(string? snapshotPath = null)
        {
            var certificate = Path.Combine(_folder, "cloud.cer");
            var cloud = await CloudStandIn.StartAsync(new CloudStandInOptions
            {
                OwnerLogin = OwnerPhone,
                OwnerPassword = OwnerPassword,
                YearStart = DateOnly.FromDateTime(Books.Year.StartDate),
                CertificatePath = certificate,
                SnapshotPath = snapshotPath,
            });
            Trust(certificate);
            return cloud;
        }

        public void Trust(string certificatePath)
        {
            var certificate = X509CertificateLoader.LoadCertificateFromFile(certificatePath);
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            _trusted.Add(certificate);
        }

        public async Task<Result<CloudAccountStatus>> LinkAsync(CloudStandIn cloud)
        {
            var link = Get<CloudLinkService>();
            var address = cloud.Address.ToString();
            var signedIn = await link.SignInAsync(address, OwnerPhone, OwnerPassword);
            Assert.True(signedIn.Success, signedIn.Error);
            var firm = Assert.Single(signedIn.Value!.Firms);
            return await link.CompleteLinkAsync(address, firm, signedIn.Value.AccountIdentifier!, signedIn.Value.Tokens!);
        }

        /// <summary>
        /// CloudActivationForm's steps for a firm whose books have begun, with the copy agreed. The
        /// form's PrepareAsync is refused, as the stand-in's account is unpaid and hands no
        /// certificate, so the registration and firm details it would fetch are fetched here with
        /// the same calls and values, and the activation it would leave pending is made of them.
        /// </summary>
        public async Task<(CloudActivationService, PendingCloudActivation)> SignInToCopyAsync(CloudStandIn cloud)
        {
            var identity = Get<IDeviceIdentityProvider>();
            var credentials = Get<IDeviceCredentialProvider>();
            var activation = new CloudActivationService(identity, credentials, Get<DesktopEntitlementKeeper>());
            var address = cloud.Address.ToString();
            var signedIn = await activation.SignInAsync(address, OwnerPhone, OwnerPassword, null);
            Assert.True(signedIn.Success, signedIn.Error);
            var (firm, tokens) = (Assert.Single(signedIn.Value!.Firms), signedIn.Value.Tokens!);
            Assert.False((await activation.PrepareAsync(address, firm, signedIn.Value.AccountIdentifier!, tokens, fromCloudCopy: true)).Success);

            var client = CloudHttpClientFactory.Create(address, CloudHttpClientFactory.InteractiveTimeout).Value!;
            var deviceId = identity.GetOrCreate().DeviceId;
            var credential = credentials.GetOrCreate(firm.FirmId, deviceId).Credential;
            var registration = await client.RegisterDeviceAsync(tokens.AccessToken, new DeviceRegistrationRequest(deviceId,
                Environment.MachineName, credential, "Desktop", true, CloudMachineKey.For(firm.FirmId), null, DeviceCapabilities.ThisBuild), default);
            var details = await client.DesktopFirmAsync(tokens.AccessToken, deviceId, default);
            var profile = details.Value!.Data!;
            Assert.Equal("Begun", profile.OpeningState);
            return (activation, new PendingCloudActivation(CloudFirmLinkService.NormalizeOrigin(address)!, firm,
                signedIn.Value.AccountIdentifier!, tokens, deviceId, credential, registration.Value!, profile)
            { FromCloudCopy = true, OwnerLogin = signedIn.Value.OwnerLogin });
        }

        /// <summary>
        /// Starts the opening checkpoint and lets the background sync upload it, as the Cloud
        /// Account screen does, until the firm is live on the cloud.
        /// </summary>
        public async Task GoLiveAsync()
        {
            var onboarding = Get<CloudOnboardingService>();
            var started = onboarding.Start();
            Assert.True(started.Success, started.Error);
            var runner = Get<CloudSyncBackgroundRunner>();
            runner.Start();
            runner.QueueChanged();
            for (var wait = 0; wait < 300 && onboarding.Status().Stage != CloudOnboardingStage.Active; wait++)
                await Task.Delay(100);
            await runner.StopAsync();
            Assert.Equal(CloudOnboardingStage.Active, onboarding.Status().Stage);
        }

        public void Dispose()
        {
            _books?.Dispose();
            _copy?.Dispose();
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                foreach (var certificate in _trusted)
                {
                    store.Remove(certificate);
                    certificate.Dispose();
                }
            }
            SqliteConnection.ClearAllPools();
            foreach (var folder in new[] { _folder, _copyFolder })
            {
                try { if (folder is not null) Directory.Delete(folder, recursive: true); } catch (IOException) { }
            }
        }
    }

    /// <summary>
    /// The program's HTTPS upload transport pointed at the linked origin, as DesktopCloudSyncTransport
    /// points it. That class checks its upload path with Uri.TryCreate(..., UriKind.Absolute), which
    /// on Linux reads "/sync/commands" as a file path and refuses it, so here the same transport is
    /// built for the link directly.
    /// </summary>
    private sealed class LinkedUploadTransport(CloudFirmLinkService links, ICloudSyncCredentialSource credentials)
        : ICloudSyncTransport, IDisposable
    {
        private readonly HttpClient _http = new(HttpCloudSyncTransport.CreateHandler());

        public Task<CloudSyncUploadResult> UploadAsync(CloudSyncUploadBatch batch, CancellationToken cancellationToken) =>
            links.Current() is { } binding
                ? new HttpCloudSyncTransport(_http, credentials,
                    new CloudSyncTransportOptions { BaseAddress = new Uri(binding.CloudOrigin + "/") }).UploadAsync(batch, cancellationToken)
                : Task.FromResult(CloudSyncUploadResult.Failed(CloudSyncTransportFailure.Unconfigured));

        public void Dispose() => _http.Dispose();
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
