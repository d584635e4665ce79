using Bunit;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Forms;
using Microsoft.Extensions.DependencyInjection;

namespace Meltedex.Billing.Tests;

/// <summary>
/// The Tools page as ToolsBlazorForm hosts it: ToolsHub with the ToolsActions the firm's container
/// makes, bound to no window as a closed host leaves it. Every card's action opens a dialog or
/// Explorer, so a card is followed only up to the key it hands to the actions.
/// </summary>
[Collection("LicenseRuntime")]
public class ToolsPageTests
{
    [Fact]
    public void The_tools_page_shows_the_firms_backup_and_year_state_and_each_card_hands_a_key_the_actions_run()
    {
        using var books = new TestBooks(configure: ShellTests.RegisterForms, firstYearAgo: 1);
        var actions = books.Get<ToolsActions>();
        actions.Bind(() => null);

        using var ui = ShellTests.Ui(books);
        var page = ui.Render<ToolsHub>(p => p.Add(t => t.Actions, actions));

        Assert.Contains("No backup yet for Test Traders", page.Find(".toolstat").TextContent);
        string lastYear;
        using (var db = books.Db()) lastYear = db.FinancialYears.Single(y => !y.IsCurrent).Label;
        Assert.Equal($"{lastYear} is open for late entries.", page.Find("#tool-yearend .td").TextContent);
        var keys = page.FindAll("[data-tool-key]").Select(b => b.GetAttribute("data-tool-key")!).ToList();
        Assert.Equal(new[] { "backup", "openfolder", "drive", "cloudrestore", "restore", "recovery", "license",
            "lock", "studio", "localai", "addfirm", "yearend", "yearundo", "cloudaccount", "errorlogs", "demo", "reset" },
            keys);
        Assert.All(keys, k => Assert.Contains(k, ToolsActions.SupportedActionKeys));
    }
}
