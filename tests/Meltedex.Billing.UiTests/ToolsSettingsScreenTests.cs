/*
 * Renders three settings screens with bUnit against each test's own TestBooks services, then
 * checks the result where it lands: imported rows in the database, a preferences file read back
 * through SidebarPreferenceStore, and a price quote built from a catalogue file. The preferences
 * and plans tests write real files, and their finally blocks restore or delete them even when an
 * assertion fails.
 */
using System.Text.Json;
using Bunit;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Data;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Meltedex.Billing.Tests;

/// <summary>
/// The settings screens as their windows host them: Move from old software as
/// MigrationChecklistBlazorForm hosts it for a firm with no cloud link (MoveData with the offline
/// plan and import clients and a close callback), Application Preferences with the shell's Saved
/// handler, and Plans &amp; Pricing with the window's renewal and cloud account requests.
/// </summary>
[Collection("LicenseRuntime")]
public class ToolsSettingsScreenTests
{
    [Fact]
    public async Task Unpaid_bills_chosen_before_their_parties_file_wait_for_it_and_come_in_once_Continue_is_pressed()
    {
        using var books = new TestBooks(configure: ShellTests.RegisterForms);
        using var ui = ShellTests.Ui(books);
        var page = ui.Render<MoveData>(p => p.Add(m => m.Plan, books.Get<OfflineMigrationPlanClient>())
            .Add(m => m.Import, books.Get<OfflineMasterImportClient>()).Add(m => m.CloseScreen, () => { }));
        page.WaitForElement(".mv-drop");

        // Both files go up in one batch with the outstanding bills first, so the bills card must
        // hold until the customers from parties.csv exist.
        page.FindComponent<InputFile>().UploadFiles(
            InputFileContent.CreateFromText("Party Name,Type,Bill No,Bill Date,Due Date,Outstanding Amount\n"
                + "Gupta Medical,Receivable,S-101,01-11-2026,30-11-2026,1500\n", "outstanding.csv"),
            InputFileContent.CreateFromText("Party Name,Type,Phone\nGupta Medical,Customer,9822012345\n", "parties.csv"));
        page.WaitForAssertion(() => Assert.Contains("After customers", page.Find("article.mv-card.waiting").TextContent));
        // Continue starts the import, which finishes asynchronously.
        await page.Find(".mv-foot .mv-solid").ClickAsync(new());

        // Waiting for the done heading keeps the database from being read before the import has
        // written it.
        page.WaitForElement(".mv-done-head");
        using var db = books.Db();
        // The single receivable row of 1500 becomes exactly one opening sales invoice.
        Assert.Equal(1500m, db.SalesInvoices.Single(s => s.IsOpeningDocument).GrandTotal);
    }

    [Fact]
    public void Preferences_chosen_and_saved_are_kept_for_the_signed_in_login_and_the_shell_is_told()
    {
        using var books = new TestBooks(configure: ShellTests.RegisterForms);
        // This is the user's real application-data folder, not a temp path, so any existing
        // content is captured first.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalrovioBilling", "ui-preferences.json");
        var before = File.Exists(file) ? File.ReadAllText(file) : null;
        try
        {
            using var ui = ShellTests.Ui(books);
            var saved = 0;
            var page = ui.Render<ApplicationPreferences>(p => p.Add(a => a.Saved, () => saved++));
            page.Find("#prefEssentials").Change(true);
            page.Find("#prefSidebarCompact").Change(true);
            page.Find("#saveApplicationPreferences").Click();

            // The store is read back under the login name "owner".
            var kept = SidebarPreferenceStore.Load("owner");
            // Comparing one tuple checks the feature mode, the sidebar mode and a single Saved
            // callback together.
            Assert.Equal((NavigationFeatureMode.Essentials, SidebarDisplayMode.Compact, 1), (kept.FeatureMode, kept.Mode, saved));
            Assert.Contains("Preferences saved for this login.", page.Find("[role=status]").TextContent);
        }
        finally
        {
            // Puts the file back as found, or removes it if the test created it.
            if (before is null) File.Delete(file); else File.WriteAllText(file, before);
        }
    }

    [Fact]
    public void Plans_and_pricing_prices_an_extra_PC_from_the_saved_catalogue_and_hands_Enter_activation_key_to_the_window()
    {
        // A fresh GUID file name keeps each run's catalogue apart from any other.
        var cache = Path.Combine(Path.GetTempPath(), "meltedex-tests", Guid.NewGuid().ToString("N") + "-plans.json");
        var shipped = SubscriptionPlanService.ShippingFallback;
        Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
        // The shipped fallback catalogue is written with only the desktop-cloud plan repriced.
        // Amounts are in paise: 600_000 is ₹6,000 for the base desktop, and 400_000 is ₹4,000 for
        // each extra device.
        File.WriteAllText(cache, JsonSerializer.Serialize(shipped with
        {
            CatalogVersion = "cloud-7",
            Plans = shipped.Plans.Select(p => p.Code != "desktop-cloud" ? p : p with
            {
                Prices = [new("annual", 600_000, false)],
                DevicePrices = [new("desktop", "annual", 600_000, 400_000, true)],
            }).ToList(),
        }, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        // The service gets both the cache path and this origin, so the page prices from the temp
        // file.
        var origin = CloudRig.ClosedOrigin();
        using var books = new TestBooks(configure: s => s.AddSingleton(p => new SubscriptionPlanService(
            p.GetRequiredService<IDbContextFactory<BillingDbContext>>(), null, p.GetRequiredService<IExecutionContext>(), cache, origin)));
        try
        {
            using var ui = ShellTests.Ui(books);
            var renewals = 0;
            var page = ui.Render<PlansPricing>(p => p.Add(x => x.OnRenewLicenseRequested, () => renewals++)
                .Add(x => x.OnCloudAccountRequested, () => { }));

            // Once drawn, the page asks the cloud for fresher prices; with no answer it keeps the saved ones.
            page.WaitForState(() => page.RenderCount > 1);
            // Choosing Desktop + Cloud and pressing More PCs once gives one extra PC. That adds
            // ₹4,000 to the ₹6,000 base, and the quote states its total as ₹11,800.
            page.FindAll("#ppCalculator .pp-choice button").Single(b => b.TextContent == "Desktop + Cloud").Click();
            page.Find("[aria-label='More PCs']").Click();
            var quote = page.Find("#ppQuote").TextContent;
            Assert.Contains("1 extra PC × ₹4,000", quote);
            Assert.Contains("₹11,800", quote);

            // The key button does no activation itself; it only raises OnRenewLicenseRequested.
            page.Find("#ppEnterKey").Click();
            Assert.Equal(1, renewals);
        }
        finally
        {
            // Only the file is removed; the shared meltedex-tests folder stays.
            File.Delete(cache);
        }
    }
}
