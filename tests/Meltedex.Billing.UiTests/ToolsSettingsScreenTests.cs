using Bunit;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Microsoft.AspNetCore.Components.Forms;

namespace Meltedex.Billing.Tests;

/// <summary>
/// Move from old software as MigrationChecklistBlazorForm hosts it for a firm with no cloud link:
/// MoveData with the offline plan and import clients and a close callback.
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

        page.FindComponent<InputFile>().UploadFiles(
            InputFileContent.CreateFromText("Party Name,Type,Bill No,Bill Date,Due Date,Outstanding Amount\n"
                + "Gupta Medical,Receivable,S-101,01-11-2026,30-11-2026,1500\n", "outstanding.csv"),
            InputFileContent.CreateFromText("Party Name,Type,Phone\nGupta Medical,Customer,9822012345\n", "parties.csv"));
        page.WaitForAssertion(() => Assert.Contains("After customers", page.Find("article.mv-card.waiting").TextContent));
        await page.Find(".mv-foot .mv-solid").ClickAsync(new());

        page.WaitForElement(".mv-done-head");
        using var db = books.Db();
        Assert.Equal(1500m, db.SalesInvoices.Single(s => s.IsOpeningDocument).GrandTotal);
    }
}
