/*
 * Exercises the desktop's cloud account services: a device identity file kept with a backup copy,
 * the refusals an unlinked firm gets, the messages shown when the cloud does not answer, lease
 * renewal and firm-link checks, and plans read from a cache file. It also covers the firm's
 * details saved through CompanyService, locally and, for a linked firm, after the cloud confirms a
 * GSTIN change. CloudRig supplies a books folder, link helpers and a running test cloud whose
 * record the tests read through cloud.Book. Tests that start a cloud link or take the firm live
 * before making and syncing bills, because the cloud-side checks depend on that synced data.
 */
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
        // The first call creates the identity; later reads of the same file must return it
        // unchanged.
        var first = rig.Books.Get<IDeviceIdentityProvider>().GetOrCreate();

        // Another provider on the same file (the next start of the program) reads the same id.
        var path = Path.Combine(rig.Folder, "device-identity.v1.json");
        // A new provider on the same path acts as the next program start and must read the same
        // id.
        Assert.Equal(first, new FileDeviceIdentityProvider(path).GetOrCreate());
        // A damaged file is restored from its safety copy.
        File.WriteAllText(path, "{ not json");
        // The main file is now unreadable JSON, so the id must come from the ".backup" copy.
        Assert.Equal(first, new FileDeviceIdentityProvider(path).GetOrCreate());
        // Read again to show the restored file holds on a further start.
        Assert.Equal(first, new FileDeviceIdentityProvider(path).GetOrCreate());
        // With both copies damaged, no new identity is made in their place.
        File.WriteAllText(path, "{ not json");
        // The backup now holds a JSON array, so neither copy yields an identity.
        File.WriteAllText(path + ".backup", "[]");
        // The provider throws rather than making a new id.
        Assert.Throws<InvalidOperationException>(() => new FileDeviceIdentityProvider(path).GetOrCreate());
        // The damaged main file is left exactly as written, so nothing replaced it.
        Assert.Equal("{ not json", File.ReadAllText(path));
    }

    [Fact]
    public async Task An_unlinked_firm_shows_not_linked_and_every_cloud_call_answers_with_its_refusal()
    {
        using var books = new TestBooks();

        // With no link, each cloud client gives the same sign-in message, the subscription and
        // sync credential are null, and an inbound pull fails as Unconfigured.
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
        // An origin that does not answer, so every network step below fails.
        var origin = CloudRig.ClosedOrigin();

        // Check and sign-in both fail with the link service's message.
        var check = await rig.Books.Get<CloudLinkService>().CheckAsync(origin);
        Assert.Equal("The cloud could not be reached. Check the internet connection.", check.Error);
        var signIn = await rig.Books.Get<CloudLinkService>().SignInAsync(origin, "9876543210", "Secret@2026");
        Assert.Equal("The cloud could not be reached. Check the internet connection.", signIn.Error);

        // Linking through the rig succeeds even with this origin, so the device list then goes to
        // the network and fails with the devices client's own, differently worded message.
        Assert.True(rig.Link(origin).Success);
        var devices = await rig.Books.Get<CloudDevicesClient>().ListAsync(default);
        Assert.Equal("Could not reach Meltedex Cloud. Check the internet and try again.", devices.Error);
    }

    [Fact]
    public async Task An_offline_lease_a_day_from_its_end_is_renewed_by_the_cloud_for_its_full_length()
    {
        using var pc = new CloudRig();
        // A running test cloud, linked before the lease is touched.
        await using var cloud = await pc.StartCloudAsync();
        Assert.True((await CloudRig.LinkAsync(pc.Books.Services, cloud)).Success);
        using (var db = pc.Books.Db())
        {
            // Moves the local lease expiry to one day from now so renewal is due.
            Assert.Single(db.CloudDeviceRegistrations).OfflineLeaseExpiresAtUtc = DateTime.UtcNow.AddDays(1);
            db.SaveChanges();
        }

        // Renewal runs here; the outcome is Renewed only after the cloud has answered.
        var renewed = await pc.Books.Get<CloudDeviceLeaseRenewal>().RenewIfDueAsync(default);

        Assert.Equal(CloudLeaseRenewalOutcome.Renewed, renewed);
        // The local expiry must match the expiry the cloud recorded for its single device, within
        // one second.
        using (var db = pc.Books.Db())
            Assert.Equal(Assert.Single(cloud.Book.Devices.Values).LeaseExpiresAtUtc.UtcDateTime,
                Assert.Single(db.CloudDeviceRegistrations).OfflineLeaseExpiresAtUtc!.Value, TimeSpan.FromSeconds(1));
    }

    [Fact]
    public void A_link_is_refused_with_nothing_changed_when_the_cloud_answers_for_another_firm_or_this_PC_keeps_another_firms_books()
    {
        using var rig = new CloudRig();
        var origin = CloudRig.ClosedOrigin();
        var accounts = rig.Books.Get<CloudAccountService>();

        // The cloud's lease names a random firm id, so the link is refused and the state stays
        // NotLinked.
        Assert.Equal("The cloud returned a device lease for a different firm. Nothing was linked.",
            rig.Link(origin, answeredFor: Guid.NewGuid()).Error);
        Assert.Equal(CloudConnectionState.NotLinked, accounts.Status().State);

        // A matching link moves the state to LinkedSessionReady.
        Assert.True(rig.Link(origin).Success);
        Assert.Equal(CloudConnectionState.LinkedSessionReady, accounts.Status().State);
        // Linking an account of a different firm is refused because these books already belong to
        // the linked firm, and the stored cloud firm id stays as before.
        Assert.StartsWith("This PC keeps the books of Test Traders Cloud, and that account belongs to a different firm.",
            rig.Link(origin, firm: Guid.NewGuid()).Error);
        Assert.Equal(rig.FirmId, rig.Books.Get<CloudFirmLinkService>().Current()!.CloudFirmId);
    }

    [Fact]
    public void The_plan_catalogue_and_the_current_plan_are_read_from_their_saved_snapshots()
    {
        using var rig = new CloudRig();
        var cache = Path.Combine(rig.Folder, "plans.json");
        // Each call builds a fresh service over the same cache path, so every snapshot is read
        // from disk.
        SubscriptionPlanService Plans() => new(rig.Books.Get<IDbContextFactory<BillingDbContext>>(), null, rig.Books.Get<IExecutionContext>(), cache);

        // Nothing fetched yet: the catalogue shipped with the program, valid as the cloud's would be.
        var shipped = Plans().GetCatalogSnapshot();
        // With no cache file the shipped catalogue is used, and it passes the same validation a
        // cloud catalogue must.
        Assert.Equal(CatalogSource.ShippingFallback, shipped.Source);
        Assert.True(SubscriptionPlanService.ValidateCatalog(shipped.Catalog));
        // A catalogue saved from an earlier fetch is read in its place; a damaged one is not.
        File.WriteAllText(cache, JsonSerializer.Serialize(shipped.Catalog with { CatalogVersion = "cloud-7" }, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        var cached = Plans().GetCatalogSnapshot();
        Assert.Equal((CatalogSource.Cache, "cloud-7"), (cached.Source, cached.Catalog.CatalogVersion));
        // A file holding only a schema version is rejected and the shipped catalogue returns.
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
        // The presentation joins the saved plan info, the current subscription and the catalogue,
        // giving the catalogue's display name for the plan code along with the status and device
        // limit.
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
        // First step: save the edited firm.
        Assert.True(companies.UpdateCompany(edit).Success);
        var account = new PaymentAccount(PaymentAccounts.NewId(), null, "State Bank", "0012 3456 7890", "SBIN0001234", null, "asha@sbi",
            IsDefault: true, AccountName: "Asha Hardware");
        // The choice is keyed by the account's id; CreateLedger makes a new bank ledger with an
        // opening balance of 2,500.
        var linked = companies.SaveLinkedPaymentAccounts(edit.Id, [account],
            new Dictionary<string, CompanyService.BankLedgerChoice> { [account.Id] = new(OpeningBalance: 2500m, CreateLedger: true) });
        Assert.True(linked.Success, linked.Error);
        // The session holds its own company copy, so it is reloaded to see the saved edit.
        session.CurrentCompany = companies.GetCurrentCompany();

        Assert.Equal(("Asha Hardware", "12 MG Road", "Bengaluru", "29"),
            (session.CurrentCompany!.Name, session.CurrentCompany.Address, session.CurrentCompany.City, session.CurrentCompany.StateCode));
        using (var db = books.Db())
        {
            // The saved account returns its ledger's SyncId, which is how the new ledger is found.
            var ledger = db.Ledgers.Include(l => l.LedgerGroup).Single(l => l.SyncId == linked.Value!.Single().LedgerSyncId);
            // The ledger name joins the bank name and the account number's last four digits, filed
            // under Bank Accounts.
            Assert.Equal(("State Bank ···7890", "Bank Accounts", 2500m), (ledger.Name, ledger.LedgerGroup.Name, ledger.OpeningBalance));
        }
        // The next bill is made from the saved firm: its GSTIN, its state (a Maharashtra customer is
        // now inter-state) and its bank and UPI account.
        var sale = books.Get<InvoiceService>().CreateSalesInvoice(Bills.TwoLines(books));
        Assert.True(sale.Success, sale.Error);
        // The bill snapshots the firm's GSTIN when created, and its tax type follows the firm's
        // new state.
        Assert.Equal(("29AAPFU0939F1ZR", TaxType.InterState), (sale.Value!.FirmGstinSnapshot, sale.Value.TaxType));
        // Bank and UPI details for print come from the bill's saved account JSON together with the
        // company's invoice template.
        var printed = PaymentAccounts.ForBill(sale.Value.PaymentAccountJson, session.CurrentCompany.InvoiceTemplateJson);
        Assert.Equal(("0012 3456 7890", "asha@sbi"), (printed?.BankAccount, printed?.UpiId));

        // What UpdateCompany refuses, each with nothing saved.
        Company Edit(Action<Company> change) { var c = companies.GetCurrentCompany()!; change(c); return c; }
        // A GSTIN that is too short.
        Assert.Equal("The GSTIN is not valid: it has 15 characters, like 27ABCDE1234F1Z5.",
            companies.UpdateCompany(Edit(c => c.Gstin = "29AAPFU0939F1")).Error);
        // A GSTIN whose state code differs from the firm's state 29.
        Assert.Equal("The GSTIN starts with 27, which is not the code of the chosen state (29).",
            companies.UpdateCompany(Edit(c => c.Gstin = "27AAPFU0939F1ZV")).Error);
        // A well-formed GSTIN for state 29, refused only because the bill above already printed
        // the current one.
        Assert.StartsWith("This firm has already issued GST documents that print this GSTIN",
            companies.UpdateCompany(Edit(c => c.Gstin = "29AAPFU0939F2ZQ")).Error);
        // The screen dates a scheme change today; today's bill stands in the way.
        Assert.Equal($"Documents already exist on or after {DateTime.Today:dd-MM-yyyy}. A retroactive GST treatment would rewrite their audit period; no changes were saved.",
            companies.UpdateCompany(Edit(c => (c.GstScheme, c.CompositionCategory, c.GstSchemeEffectiveFrom) =
                (GstScheme.Composition, CompositionCategory.Trader, DateTime.Today))).Error);
        // After the four refusals the firm still holds the GSTIN and the Regular scheme saved
        // first.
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
        // The firm goes live on the cloud before any bill is made.
        await rig.GoLiveAsync(cloud);
        // A GST bill, synced: from now on a GSTIN change needs the cloud's confirmation.
        var bill = Bills.TwoLines(rig.Books);
        var first = rig.Books.Get<InvoiceService>().CreateSalesInvoice(bill);
        Assert.True(first.Success, first.Error);
        // Zero failed outbound operations means the bill reached the cloud.
        Assert.Equal(0, (await rig.Books.Get<CloudSyncBackgroundRunner>().SyncNowAsync()).Outbound.Failed);

        // CompanySetup.Save for a cloud firm: the cloud changes the registration, then the rest is saved.
        var gst = rig.Books.Get<CloudGstRegistrationClient>();
        var edit = companies.GetCurrentCompany()!;
        edit.Gstin = "27AAPFU0939F2ZU";
        // The change needs the cloud, so ChangeAsync must succeed before UpdateCompany saves it
        // locally.
        Assert.True(gst.RequiresConfirmation(edit));
        var changed = await gst.ChangeAsync(edit);
        Assert.True(changed.Success, changed.Error);
        Assert.True(companies.UpdateCompany(edit).Success);
        // The session is reloaded so the next bill reads the new GSTIN.
        rig.Books.Get<AppSession>().CurrentCompany = companies.GetCurrentCompany();

        // The cloud profile and the local company now hold the same value.
        Assert.Equal("27AAPFU0939F2ZU", cloud.Book.Profile!.Gstin);
        Assert.Equal("27AAPFU0939F2ZU", companies.GetCurrentCompany()!.Gstin);
        // A second credit bill to the same party and item.
        var next = rig.Books.Get<InvoiceService>().CreateSalesInvoice(new SalesInvoiceRequest
        {
            PartyId = bill.PartyId, InvoiceDate = DateTime.Today, IsCredit = true,
            Lines = [new() { ItemId = bill.Lines[0].ItemId, Quantity = 1, Rate = 100m }],
        });
        Assert.True(next.Success, next.Error);
        Assert.Equal("27AAPFU0939F2ZU", next.Value!.FirmGstinSnapshot);
        using var db = rig.Books.Db();
        // The first bill keeps the GSTIN it was issued with; the change does not rewrite earlier
        // snapshots.
        Assert.Equal("27AAPFU0939F1ZV", db.SalesInvoices.Single(x => x.Id == first.Value!.Id).FirmGstinSnapshot);
    }

    [Fact]
    public async Task A_firm_profile_edited_on_two_PCs_at_once_is_refused_by_the_cloud_for_the_second_and_listed_as_its_sync_problem()
    {
        using var rig = new CloudRig();
        await using var cloud = await rig.StartCloudAsync();
        await rig.GoLiveAsync(cloud);
        // A second PC's services over a copy of the books, linked to the same cloud.
        using var other = rig.CopyToAnotherPc();
        await CloudRig.LinkAsync(other, cloud);

        // Each counter saves a change to the firm's details before either has synced.
        foreach (var (pc, phone) in new[] { (rig.Books.Services, "9822001122"), (other, "9822003344") })
        {
            // Both PCs change the phone number before either syncs, so both edits start from the
            // same earlier profile.
            var companies = pc.GetRequiredService<CompanyService>();
            var edit = companies.GetCurrentCompany()!;
            edit.Phone = phone;
            Assert.True(companies.UpdateCompany(edit).Success);
        }
        // The first PC to sync has its change acknowledged.
        Assert.Equal(1, (await rig.Books.Get<CloudSyncBackgroundRunner>().SyncNowAsync()).Outbound.Acknowledged);
        // The second PC's change is refused as a conflict.
        Assert.Equal(1, (await other.GetRequiredService<CloudSyncBackgroundRunner>().SyncNowAsync()).Outbound.Conflicted);

        // The second PC's problem list shows the conflicted operation with its state, error code
        // and advice.
        var problems = await other.GetRequiredService<CloudSyncProblemService>().LoadAsync();
        var problem = Assert.Single(problems.Outbound);
        Assert.Equal(("Conflict", "sync.operation-conflict"), (problem.State, problem.ErrorCode));
        Assert.Equal("Cloud and this PC disagree. Do not recreate the document; give the operation ID to support.", problem.Advice);
        // The first PC, whose change was accepted, lists no outbound problem.
        Assert.Empty((await rig.Books.Get<CloudSyncProblemService>().LoadAsync()).Outbound);
    }
}
