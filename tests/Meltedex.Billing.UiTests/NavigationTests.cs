/*
 * Tests the shell's two ways of choosing a screen, rendered as bUnit components with no window
 * created. The first test drives the sidebar menu through a SidebarBridge: it publishes a
 * snapshot, clicks rows and the fold button, and records what the bridge's delegates receive. The
 * second types into the command search and reads back the keys raised on a CommandPaletteBridge.
 * It then checks that MainForm.DrillDownTargetType maps those keys to the list forms. The palette
 * test also checks the document attached to a picked bill.
 */
using Bunit;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms;
using Meltedex.Billing.UI.Forms.Transactions;

namespace Meltedex.Billing.Tests;

/// <summary>
/// The shell's ways to a screen, as components: the sidebar menu fed through its bridge the way
/// the main window publishes it, and the search palette its dialog hosts, each handing the key the
/// main window opens. No window is created.
/// </summary>
[Collection("LicenseRuntime")]
public class NavigationTests
{
    [Fact]
    public void A_clicked_sidebar_row_hands_its_key_to_the_shell_and_a_fold_draws_the_icon_strip()
    {
        using var ui = new BunitContext();
        // Loose mode gives any JavaScript call the menu makes a default result instead of failing
        // the render.
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        var bridge = new SidebarBridge();
        var activated = new List<string>();
        var folds = 0;
        // The bridge's two delegates act as the shell: activations are collected in click order,
        // folds are only counted.
        bridge.Activate = activated.Add;
        bridge.Fold = () => folds++;
        var menu = ui.Render<SidebarMenu>(p => p.Add(m => m.Bridge, bridge));

        static SidebarRow Row(string key, string caption) => new() { Key = key, Label = caption, Caption = caption };
        // Both snapshots carry the same rows and texts and differ only in the compact flag, so the
        // later checks see that flag's effect alone.
        SidebarSnapshot Menu(bool compact) => new(compact, "home", null!, "Test Traders", "Owner", "2025-26", 1.0,
            "Quick Work", "Modules", "Search screens, items, bills", "Fold to icons", "Open the full menu",
            [Row("home", "Home · होम"), Row("stocksummary", "Stock Summary · स्टॉक सारांश")],
            [
                new SidebarModule { Key = "sales", Title = "Sales & Money · बिक्री/पैसा", Rows = [Row("saleslist", "Sales List · बिक्री सूची")] },
                new SidebarModule { Key = "toolbox", Title = "Tools · टूल्स", Rows = [Row("toolshub", "Backup & Tools")] },
            ],
            [Row("support", "Help & Support")]);
        // The menu draws its rows from the published snapshot; the four keys clicked below come
        // from its quick-work list, its two modules and its footer list.
        bridge.Publish(Menu(compact: false));

        foreach (var key in new[] { "stocksummary", "saleslist", "toolshub", "support" })
            menu.Find($"button[data-key='{key}']").Click();
        // Equality on the list checks both that every click reached Activate and that the keys
        // arrived in click order.
        Assert.Equal(new[] { "stocksummary", "saleslist", "toolshub", "support" }, activated);

        // The fold click is only reported through the bridge; the compact look is checked after
        // the shell's compact snapshot is published.
        menu.Find(".sb-fold").Click();
        Assert.Equal(1, folds);
        bridge.Publish(Menu(compact: true));
        // WaitForAssertion retries until the re-render that follows Publish has landed.
        menu.WaitForAssertion(() => Assert.Contains("mini", menu.Find(".sb-root").ClassList));
        // In compact mode the fold button's title is the snapshot's "Open the full menu" text
        // rather than "Fold to icons".
        Assert.Equal("Open the full menu", menu.Find(".sb-fold").GetAttribute("title"));
    }

    [Fact]
    public void The_palette_hands_the_shell_a_typed_screen_and_a_bill_with_its_document()
    {
        using var books = new TestBooks();
        var sale = ShellTests.SaveCashSale(books, 100m);

        using var ui = ShellTests.Ui(books);
        // Every key the palette hands out is appended to picked, so picked[0] and picked[1] are
        // the first and second choices.
        var host = new CommandPaletteBridge();
        var picked = new List<string>();
        host.Selected += picked.Add;
        // StartInAskMode is false so typed text is a search, not a question.
        var palette = ui.Render<CommandSearch>(p => p.Add(c => c.Host, host).Add(c => c.StartInAskMode, false));

        palette.Find("#globalSearch").Input("purchase list");
        // Enter takes the top match for "purchase list" without clicking a row; Single proves
        // exactly one key was raised.
        palette.Find(".palette").KeyDown(Key.Enter);
        Assert.Equal("purchases", Assert.Single(picked));
        Assert.Equal(typeof(PurchaseListBlazorForm), MainForm.DrillDownTargetType(picked[0]));

        palette.Find("#globalSearch").Input(sale.InvoiceNumber);
        // The bill's row is found by its invoice number, so the test does not depend on where the
        // row sits among the results.
        palette.FindAll(".palrow").Single(r => r.TextContent.Contains(sale.InvoiceNumber)).Click();
        Assert.Equal("sales", picked[1]);
        Assert.Equal(typeof(SalesListBlazorForm), MainForm.DrillDownTargetType(picked[1]));
        // Besides the list key, a picked bill sets SelectedDocument so the opened list can land on
        // that invoice.
        Assert.Equal((DocumentKind.SalesInvoice, sale.Id), (host.SelectedDocument!.Kind, host.SelectedDocument.Id));
    }
}
