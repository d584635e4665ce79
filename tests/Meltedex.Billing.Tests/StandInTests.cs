/*
 * Drives the program's cloud, local model, WhatsApp and licence clients against local test
 * servers, each started inside its test and disposed with await using when the test ends. The
 * cloud tests share CloudRig: StartCloudAsync brings the cloud up, LinkAsync signs in and links
 * the open firm, and SyncNowAsync plays the Check now button. NewItem and NewParty save masters
 * and read their ids back by name. SignInToCopyAsync builds the pending activation that the
 * copy-from-cloud test imports, calling the same services and client methods the activation form
 * uses.
 */
using CloudServer;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.Services.LocalAi;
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
    [Fact]
    public async Task Signing_in_to_the_cloud_links_the_open_firm_and_registers_this_PC()
    {
        using var pc = new CloudRig();
        await using var cloud = await pc.StartCloudAsync();

        // LinkAsync signs in and registers the device; its result carries the connection state and
        // the device code, which must equal the code the cloud stored.
        var status = await CloudRig.LinkAsync(pc.Books.Services, cloud);

        Assert.True(status.Success, status.Error);
        Assert.Equal(CloudConnectionState.LinkedSessionReady, status.Value!.State);
        Assert.Equal(cloud.Book.FirmId, pc.Books.Get<CloudFirmLinkService>().Current()!.CloudFirmId);
        // A single device on the cloud side shows the link registered this PC exactly once.
        var device = Assert.Single(cloud.Book.Devices.Values);
        Assert.Equal(status.Value.DeviceCode, device.Code);
    }

    [Fact]
    public async Task The_cloud_owner_signs_in_on_a_linked_PC_with_the_mobile_number_and_cloud_password_and_a_wrong_one_is_refused()
    {
        using var pc = new CloudRig();
        await using var cloud = await pc.StartCloudAsync();
        Assert.True((await CloudRig.LinkAsync(pc.Books.Services, cloud)).Success);
        var (auth, session) = (pc.Books.Get<AuthService>(), pc.Books.Get<AppSession>());
        // With no current user, IsLoggedIn is false, so only a successful sign-in below can set a
        // user.
        session.CurrentUser = null;   // the login loop, after Switch user

        // Login.SignIn's password path: a mobile number refused here is tried as the linked firm's
        // cloud owner, and the sign-in it proves is applied as this PC's owner login.
        async Task<Result<User>> SignInAsync(string password)
        {
            // The local login runs first; on this PC no local user accepts this mobile number and
            // password yet, so the cloud path below is taken.
            var r = auth.Login(CloudRig.OwnerLogin, password);
            var link = pc.Books.Get<CloudFirmLinkService>().Current()!;
            if (!r.Success)
            {
                // The account id already bound to this mobile number for the linked firm, or null
                // if none; a bound id means only that same cloud account is accepted later.
                var boundBefore = auth.BoundCloudOwnerAccount(CloudRig.OwnerLogin, link.CloudOrigin, link.CloudFirmId);
                var signedIn = await pc.Books.Get<CloudLinkService>().SignInForLocalLoginAsync(
                    link.CloudOrigin, CloudRig.OwnerLogin, password, link.CloudFirmId);
                // The cloud owner is applied only when nothing was bound before or the accounts
                // match, and a new local user may be made only on the first binding; any other
                // case returns the cloud's error.
                r = signedIn.Value?.OwnerLogin is { } owner && (boundBefore is null || owner.AccountId == boundBefore)
                    ? auth.ApplyCloudOwnerLogin(owner, link.CloudOrigin, link.CloudFirmId, allowCreate: boundBefore is null, true)
                    : Result<User>.Fail(signedIn.Error);
            }
            // Only a success sets the session user, so a refused attempt leaves the session logged
            // out.
            if (r.Success) session.CurrentUser = r.Value;
            return r;
        }

        // A wrong password fails locally and at the cloud, so no mobile owner login is created.
        var wrong = await SignInAsync("Wrong@2026");
        Assert.False(wrong.Success);
        Assert.StartsWith("That mobile number or password was not accepted.", wrong.Error);
        Assert.False(session.IsLoggedIn);
        Assert.False(auth.HasMobileOwnerLogin());

        var first = await SignInAsync(CloudRig.OwnerPassword);
        Assert.True(first.Success, first.Error);
        // The local user is named with the +91 prefix on the mobile number and is given edit
        // rights on the cloud account screen.
        Assert.Equal("+91" + CloudRig.OwnerLogin, session.CurrentUser!.Username);
        Assert.True(session.Can("CloudAccount", PermissionAction.Edit));
        Assert.Equal(cloud.Book.OwnerId, auth.BoundCloudOwnerAccount(CloudRig.OwnerLogin, cloud.Address.ToString(), cloud.Book.FirmId));
        // The next sign-in finds the owner login this PC now keeps.
        session.CurrentUser = null;
        // Whether the local login now succeeds or the cloud path finds the bound account, the same
        // local user must come back and be set on the session.
        var again = await SignInAsync(CloudRig.OwnerPassword);
        Assert.Equal(first.Value!.Id, again.Value?.Id);
        Assert.Equal(first.Value.Id, session.CurrentUser?.Id);
    }

    [Fact]
    public async Task Check_now_while_the_opening_checkpoint_runs_uploads_it_and_the_firm_goes_live()
    {
        using var pc = new CloudRig();
        await using var cloud = await pc.StartCloudAsync();
        Assert.True((await CloudRig.LinkAsync(pc.Books.Services, cloud)).Success);
        var onboarding = pc.Books.Get<CloudOnboardingService>();
        // Start begins the opening checkpoint; the stage reaches Active only once the checkpoint
        // has been uploaded.
        Assert.True(onboarding.Start().Success);

        // The Cloud Account screen's "Check now", pressed until the checkpoint is up.
        var runner = pc.Books.Get<CloudSyncBackgroundRunner>();
        // At most 20 presses, stopping as soon as the stage is Active, so a checkpoint that never
        // finishes fails the assertion below instead of looping forever.
        for (var press = 0; press < 20 && onboarding.Status().Stage != CloudOnboardingStage.Active; press++)
            await runner.SyncNowAsync();

        Assert.Equal(CloudOnboardingStage.Active, onboarding.Status().Stage);
    }

    [Fact]
    public async Task A_bill_saved_on_one_copy_of_the_firm_is_pushed_to_the_cloud_and_pulled_into_the_other_copy()
    {
        using var first = new CloudRig();
        await using var cloud = await first.StartCloudAsync();
        var item = NewItem(first.Books, "Notebook");
        var customer = NewParty(first.Books, "Asha Stores");
        // The item and customer are saved before going live, so the copy made below holds the same
        // ids.
        await first.GoLiveAsync(cloud);

        // The second copy is a service provider over a copy of the firm file, and it is linked to
        // the same cloud firm.
        using var second = first.CopyToAnotherPc();
        Assert.True((await CloudRig.LinkAsync(second, cloud)).Success);
        // The bill is saved on the first copy only after both are linked, so the second copy can
        // only get it through sync.
        var request = new SalesInvoiceRequest { PartyId = customer, IsCredit = true, InvoiceDate = DateTime.Today };
        request.Lines.Add(new InvoiceLineInput { ItemId = item, Quantity = 2, Rate = 150 });
        var sale = first.Books.Get<InvoiceService>().CreateSalesInvoice(request);
        Assert.True(sale.Success, sale.Error);

        // Order matters: the first copy pushes its event, and only then does the second pull it
        // from the cloud.
        var pushed = await first.Books.Get<CloudSyncBackgroundRunner>().SyncNowAsync();
        var pulled = await second.GetRequiredService<CloudSyncBackgroundRunner>().SyncNowAsync();

        Assert.Equal(0, pushed.Outbound.Failed);
        Assert.Contains(cloud.Book.Events, e => e.CommandType == "sales-invoice.create.v1");
        Assert.Null(pulled.InboundErrorCode);
        using var db = CloudRig.Db(second);
        // The cloud document sync id ties the pulled bill to the original; its number and grand
        // total must match.
        var copy = Assert.Single(db.SalesInvoices.Where(x => x.CloudDocumentSyncId == sale.Value!.CloudDocumentSyncId));
        Assert.Equal(sale.Value!.InvoiceNumber, copy.InvoiceNumber);
        Assert.Equal(sale.Value.GrandTotal, copy.GrandTotal);
    }

    [Fact]
    public async Task Starting_from_the_cloud_copies_the_firm_into_a_new_firm_file_makes_the_cloud_login_its_owner_and_finishes_the_link()
    {
        using var first = new CloudRig();
        // The sale exists only in the local file until the snapshot below is written.
        var request = new SalesInvoiceRequest { PartyId = NewParty(first.Books, "Asha Stores"), IsCredit = true, InvoiceDate = DateTime.Today };
        request.Lines.Add(new InvoiceLineInput { ItemId = NewItem(first.Books, "Notebook"), Quantity = 2, Rate = 150 });
        var sale = first.Books.Get<InvoiceService>().CreateSalesInvoice(request);
        Assert.True(sale.Success, sale.Error);
        // The cloud holds the firm's books as the snapshot archive the snapshot writer makes of them.
        var archive = Path.Combine(first.Books.Folder, "books.ndjson");
        // The cloud is given the archive path before the file exists; the snapshot is written to
        // it just below.
        await using var cloud = await first.StartCloudAsync(archive);
        await using (var file = File.Create(archive))
        await using (var books = first.Books.Db())
            await CloudFirmSnapshotWriter.WriteAsync(books, cloud.Book.FirmId, cloud.Book.Events.Count, DateTimeOffset.UtcNow, file);
        // A new, empty firm file on another PC, so the snapshot is its only source of the sale.
        using var second = first.NewFirmFileOnAnotherPc();
        var (activation, pending) = await SignInToCopyAsync(second, cloud);

        // Program.Main with the pending activation: the copy into the empty file, the seed, the
        // firm opened, the cloud login made the owner of a file with no users, and after that
        // first login the link finished.
        await using (var db = CloudRig.Db(second))
        {
            // The import runs on the empty file before DbSeeder.Seed, and both use the same
            // context.
            var copied = await activation.ImportFirmAsync(pending, db, DateTime.UtcNow);
            Assert.True(copied.Success, copied.Error);
            DbSeeder.Seed(db);
        }
        var companies = second.GetRequiredService<CompanyService>();
        var session = second.GetRequiredService<AppSession>();
        session.CurrentCompany = companies.GetCurrentCompany();
        Assert.Equal("Test Traders", session.CurrentCompany?.Name);
        session.CurrentFinancialYear = companies.GetCurrentFinancialYear(session.CurrentCompany!.Id);
        var auth = second.GetRequiredService<AuthService>();
        // The imported file has no users, which is what lets allowCreate make the cloud login its
        // first user.
        Assert.False(auth.HasAnyUser());
        var owner = auth.ApplyCloudOwnerLogin(pending.OwnerLogin!, pending.CloudOrigin, pending.Firm.FirmId, allowCreate: true);
        Assert.True(owner.Success, owner.Error);
        session.CurrentUser = owner.Value;
        // FinishLink runs only after the owner is on the session, using the tokens, device
        // credential and registration held by the pending activation.
        var linked = second.GetRequiredService<CloudLinkService>().FinishLink(pending.CloudOrigin, pending.Firm, pending.AccountIdentifier,
            pending.Tokens, pending.DeviceId, pending.DeviceCredential!, pending.Registration);

        Assert.True(linked.Success, linked.Error);
        // The financial year came across with the firm: its start date equals the first copy's.
        Assert.Equal(first.Books.Year.StartDate, session.CurrentFinancialYear!.StartDate);
        Assert.Equal("Admin", owner.Value!.Role!.Name);
        // The owner can now also log in locally with the mobile number and cloud password.
        Assert.True(auth.Login(CloudRig.OwnerLogin, CloudRig.OwnerPassword).Success);
        var link = second.GetRequiredService<CloudFirmLinkService>().Current()!;
        Assert.Equal((cloud.Book.FirmId, session.CurrentCompany.Id), (link.CloudFirmId, link.LinkedCompanyId));
        // The cloud's word now rules this PC's licence: its unpaid account leaves the books read-only.
        Assert.Equal(LicenseAccessMode.ReadOnlyGrace, second.GetRequiredService<CloudDesktopAuthority>().Apply(LicenseRuntime.Current).Mode);
        using var copy = CloudRig.Db(second);
        var bill = Assert.Single(copy.SalesInvoices);
        Assert.Equal((sale.Value!.InvoiceNumber, sale.Value.GrandTotal), (bill.InvoiceNumber, bill.GrandTotal));
        Assert.Equal("Asha Stores", copy.Parties.Single(p => p.Id == bill.PartyId).Name);
    }

    [Fact]
    public async Task A_supplier_bill_image_is_read_by_the_local_model_stand_in_into_a_draft_for_review()
    {
        // A fresh folder under the temp path for each run holds the model pack, so runs never
        // share files.
        var pack = Path.Combine(Path.GetTempPath(), "meltedex-tests", Guid.NewGuid().ToString("N"));
        LlamaRig.Install(pack);
        // Not a using declaration: the provider must be disposed asynchronously first, in the
        // finally block below.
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
            // The bill's text is rendered as page image bytes and saved as a PNG, so it reaches
            // the reader as a scanned bill.
            File.WriteAllBytes(bill, LlamaRig.PageWithText("""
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

            // The result carries the inbox entry, the read bill and an error, which is null on
            // success.
            var read = await books.Get<PurchaseBillExtractionService>().ReadFileAsync(bill);

            Assert.Null(read.Error);
            // A read bill is left in the inbox as NeedsReview, a draft to be checked, not a saved
            // purchase.
            Assert.Equal(PurchaseBillInboxStatus.NeedsReview, read.InboxEntry.Status);
            Assert.Equal("Sharma Traders", read.Bill.SupplierName);
            Assert.Equal("27ABCDE1234F1Z5", read.Bill.SupplierGstin);
            Assert.Equal("ST/101", read.Bill.InvoiceNumber);
            Assert.Equal(["Sugar 1kg", "Tea 250g"], read.Bill.Lines.Select(l => l.Description));
            // Quantities and totals come back as the text printed on the page, thousands separator
            // included.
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
                // An IOException, such as a file still held open, is ignored so cleanup never
                // fails the test.
                try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
            }
        }
    }

    [Fact]
    public async Task A_saved_bill_is_sent_on_WhatsApp_through_the_bridge_stand_in()
    {
        // Port 0 lets the bridge take a free port; its Address and token are what the client is
        // set up with.
        await using var bridge = await WhatsAppBridge.BridgeStandIn.StartAsync(new WhatsAppBridge.BridgeOptions(0, "bridge-token", "+919800000001"));
        using var books = new TestBooks(configure: services => services.AddLocalWhatsAppBridge(bridge.Address, "bridge-token"));
        var pdf = Path.Combine(books.Folder, "bill.pdf");
        // A minimal PDF body is enough for the attachment to be sent as application/pdf.
        File.WriteAllBytes(pdf, "%PDF-1.4\n%bill\n%%EOF\n"u8.ToArray());
        var whatsApp = books.Get<WhatsAppMessagingService>();
        // The connection must report Connected before anything is queued.
        Assert.Equal(WhatsAppConnectionState.Connected, (await whatsApp.ConnectAsync()).State);
        // Consent is recorded for the recipient before a message to them is queued.
        Assert.True(whatsApp.RecordConsent("98765 43210", true).Success);

        var queued = whatsApp.Queue(new WhatsAppQueueRequest(Guid.NewGuid(), WhatsAppDocumentType.SalesInvoice, 1, "INV-7", null,
            "98765 43210", "Your bill INV-7 for Rs 1,180 is attached.", WhatsAppAttachmentMode.Pdf, pdf));
        Assert.True(queued.Success, queued.Error);
        // Queue only stores the message in the outbox; DispatchAsync with its id sends it through
        // the bridge.
        var dispatched = await whatsApp.DispatchAsync(queued.Value!.Id);

        Assert.True(dispatched.Success, dispatched.Error);
        var sent = Assert.Single(bridge.Sent);
        // The spaced ten-digit number reaches the bridge as plain digits with the 91 country code
        // in front.
        Assert.Equal("919876543210", sent.RecipientPhone);
        Assert.Equal("Your bill INV-7 for Rs 1,180 is attached.", sent.MessageText);
        Assert.Equal("application/pdf", sent.AttachmentType);
        var message = whatsApp.Outbox().Single();
        // The outbox's own copy of the bill sits in the user's profile.
        if (message.AttachmentPath is { } copy) File.Delete(copy);
        // After dispatch, the outbox entry is marked Sent.
        Assert.Equal(WhatsAppOutboxStatus.Sent, message.Status);
    }

    [Fact]
    public async Task A_trial_request_to_the_licence_stand_in_is_refused_and_no_trial_key_comes_back()
    {
        var folder = Path.Combine(Path.GetTempPath(), "meltedex-tests", Guid.NewGuid().ToString("N"));
        var certificatePath = Path.Combine(folder, "licence.cer");
        // The licence server writes its certificate to this path; TrustAsync trusts it for the
        // client's TLS, and Untrust in the finally block removes it.
        await using var licence = await LicenceServer.LicenceStandIn.StartAsync(certificatePath);
        var certificate = await CloudRig.TrustAsync(certificatePath);
        try
        {
            var origin = licence.Address.ToString();
            using var client = new DesktopTrialClient(origin);

            // The availability check waits at most five seconds.
            var offered = await DesktopTrialClient.IsAvailableAsync(origin, TimeSpan.FromSeconds(5), null);
            var code = await client.RequestCodeAsync(new DesktopTrialCodeRequest("9876543210", "Asha Stores", "PC-1"));
            var key = await client.ConfirmAsync(new DesktopTrialConfirmRequest("token", "123456", "PC-1", false, "desktop-trial-notice-1", "1.0"));

            Assert.False(offered);
            Assert.Null(code.ChallengeToken);
            Assert.Equal("This server offers no trials or licence keys.", code.Error);
            Assert.False(key.Success);
            Assert.Equal("This server offers no trials or licence keys.", key.Error);
            // Three refusals: the availability check, the code request and the confirm each
            // reached the server.
            Assert.Equal(3, licence.Refused);
        }
        finally
        {
            CloudRig.Untrust(certificate);
            // An IOException while deleting the folder is ignored so cleanup never fails the test.
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Saves an item with 20 in opening stock valued at 2000 (100 each) on the year's start date,
    /// using the PCS unit and the 18% IGST slab. Its id is then found by name among the first 100
    /// items, so each name must be unique within a test.
    /// </summary>
    private static int NewItem(TestBooks books, string name)
    {
        var master = books.Get<MasterDataService>();
        var saved = master.SaveItem(new Item
        {
            ItemCode = master.NextItemCode(), ItemName = name, HsnCode = "4820",
            PrimaryUnitId = master.Units().First(u => u.Symbol == "PCS").Id,
            TaxSlabId = master.TaxSlabs().First(t => t.IgstRate == 18).Id,
            PurchaseRate = 100, SaleRate = 150, OpeningStockQty = 20, OpeningStockValue = 2000,
            OpeningStockDate = books.Year.StartDate,
        });
        Assert.True(saved.Success, saved.Error);
        return master.Items(take: 100).First(i => i.ItemName == name).Id;
    }

    /// <summary>
    /// Saves a customer with state code 27 and finds its id by name among the first 100 parties,
    /// the same way.
    /// </summary>
    private static int NewParty(TestBooks books, string name)
    {
        var master = books.Get<MasterDataService>();
        var saved = master.SaveParty(new Party { Name = name, PartyType = PartyType.Customer, StateCode = "27" });
        Assert.True(saved.Success, saved.Error);
        return master.Parties(take: 100).First(p => p.Name == name).Id;
    }

    /// <summary>
    /// CloudActivationForm's steps for a firm whose books have begun, with the copy agreed. The
    /// form's PrepareAsync is refused, as the stand-in's account is unpaid and hands no
    /// certificate, so the registration and firm details it would fetch are fetched here with
    /// the same calls and values, and the activation it would leave pending is made of them.
    /// </summary>
    private static async Task<(CloudActivationService, PendingCloudActivation)> SignInToCopyAsync(IServiceProvider pc, CloudStandIn cloud)
    {
        var identity = pc.GetRequiredService<IDeviceIdentityProvider>();
        var credentials = pc.GetRequiredService<IDeviceCredentialProvider>();
        var activation = new CloudActivationService(identity, credentials, pc.GetRequiredService<DesktopEntitlementKeeper>());
        var address = cloud.Address.ToString();
        var signedIn = await activation.SignInAsync(address, CloudRig.OwnerLogin, CloudRig.OwnerPassword, null);
        Assert.True(signedIn.Success, signedIn.Error);
        var (firm, tokens) = (Assert.Single(signedIn.Value!.Firms), signedIn.Value.Tokens!);
        // PrepareAsync is expected to fail here; the registration and firm details it would have
        // fetched are fetched with the client below.
        Assert.False((await activation.PrepareAsync(address, firm, signedIn.Value.AccountIdentifier!, tokens, fromCloudCopy: true)).Success);

        var client = CloudHttpClientFactory.Create(address, CloudHttpClientFactory.InteractiveTimeout).Value!;
        var deviceId = identity.GetOrCreate().DeviceId;
        // The device credential is kept per firm and device id.
        var credential = credentials.GetOrCreate(firm.FirmId, deviceId).Credential;
        var registration = await client.RegisterDeviceAsync(tokens.AccessToken, new DeviceRegistrationRequest(deviceId,
            Environment.MachineName, credential, "Desktop", true, CloudMachineKey.For(firm.FirmId), null, DeviceCapabilities.ThisBuild), default);
        var details = await client.DesktopFirmAsync(tokens.AccessToken, deviceId, default);
        var profile = details.Value!.Data!;
        // Begun marks books already started, which goes with the FromCloudCopy flag set on the
        // pending activation.
        Assert.Equal("Begun", profile.OpeningState);
        // The address is passed through NormalizeOrigin, and the owner login from the sign-in is
        // carried along for the later ApplyCloudOwnerLogin.
        return (activation, new PendingCloudActivation(CloudFirmLinkService.NormalizeOrigin(address)!, firm,
            signedIn.Value.AccountIdentifier!, tokens, deviceId, credential, registration.Value!, profile)
        { FromCloudCopy = true, OwnerLogin = signedIn.Value.OwnerLogin });
    }
}
