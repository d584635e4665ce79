/*
 * Checks that screens show English text from UiLocalizer rather than raw resource keys. Markup is
 * scanned with one regex for words like Reports_GroupSales. One test renders reports, accounts,
 * dashboard, company setup and each item-master tracking mode. Another checks that a missed
 * caption still shows while the missing-translations file is locked, and is recorded after the
 * lock is released. The last clicks through every question in the Ask panel.
 */
using System.Text.RegularExpressions;
using Bunit;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms.Reports;
using Microsoft.AspNetCore.Components.Web;

namespace Meltedex.Billing.Tests;

/// <summary>
/// The screens whose text UiLocalizer looks up by key, rendered from the firm's container with the
/// bridge their windows hand them (the Ask panel as the palette dialog hosts it): each shows its
/// English text, never a key such as Reports_GroupSales.
/// </summary>
[Collection("LicenseRuntime")]
public class ScreenTextTests
{
    [Fact]
    public void Reports_ledgers_item_master_company_setup_and_the_dashboard_show_english_text_not_keys()
    {
        using var books = new TestBooks();
        ShellTests.SaveCashSale(books, 100m);

        using var ui = ShellTests.Ui(books);
        // The regex matches a capitalised word, an underscore, then a capitalised word. Distinct
        // lists each leftover key once in a failure.
        static void NoKeys(string markup) =>
            Assert.Empty(Regex.Matches(markup, @"\b[A-Z][A-Za-z]+_[A-Z][A-Za-z0-9]+\b").Select(m => m.Value).Distinct());

        var menu = ("saleslist returnlist outstanding purchaselist purchasereturnlist orderlist stocksummary stockledger expiry "
            + "daybook cashbook accounts pnl trialbalance balancesheet gstsummary gstr2b itcreversal audit").Split(' ');
        NoKeys(ui.Render<ReportsHub>(p => p.Add(r => r.Host, new ReportsBridge { Menu = menu.Select(k => new ReportsMenuRow(k, k)).ToList() })).Markup);
        NoKeys(ui.Render<Accounts>(p => p.Add(a => a.Host, new BlazorHostBridge())).Markup);
        NoKeys(ui.Render<HomeDashboard>(p => p.Add(d => d.Host, new BlazorHostBridge())).Markup);
        NoKeys(ui.Render<CompanySetup>(p => p.Add(c => c.Host, new BlazorHostBridge())).Markup);

        var items = ui.Render<ItemMaster>(p => p.Add(i => i.Host, new BlazorHostBridge()));
        // Ctrl+N opens a new item, so the tracking options and barcode controls are rendered.
        items.Find(".itemmasterapp").KeyDown(new KeyboardEventArgs { Key = "n", CtrlKey = true });
        // Each tracking mode shows different fields, so the markup is checked after every click.
        foreach (var track in new[] { "batch", "serial", "imei", "none" })
        {
            items.Find($"#itemTrack-{track}").Click();
            NoKeys(items.Markup);
        }
        items.Find("#barcodeScanPieces").Click();
        NoKeys(items.Markup);
    }

    [Fact]
    public void Text_shows_while_the_missing_translations_report_is_open_elsewhere_and_its_row_is_written_once_it_is_closed()
    {
        // A first miss makes the report with its header; the sheet program then holds it.
        UiLocalizer.ReviewUserText("Unlisted caption " + Guid.NewGuid().ToString("N"));
        var text = "Unlisted caption " + Guid.NewGuid().ToString("N");
        // FileShare.None holds the report exclusively, so any write to it fails while the text is
        // still returned unchanged.
        using (new FileStream(UiLocalizer.MissingReportPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Equal(text, UiLocalizer.ReviewUserText(text));

        // With the lock released, the same text is looked up again and its row appears in the
        // report.
        Assert.Equal(text, UiLocalizer.ReviewUserText(text));
        Assert.Contains(text, File.ReadAllText(UiLocalizer.MissingReportPath));
    }

    [Fact]
    public void Each_question_the_ask_panel_lists_and_its_answer_are_named_in_words()
    {
        using var books = new TestBooks();
        using var ui = ShellTests.Ui(books);
        var ask = ui.Render<CommandSearch>(p => p.Add(c => c.Host, new CommandPaletteBridge()).Add(c => c.StartInAskMode, true));
        ask.Find(".askbrowse").Click();
        // The questions are found anew on every pass. Each run re-renders the panel, and the count
        // is re-read at every step.
        for (var i = 0; i < ask.FindAll(".askgrid .askquestion").Count; i++)
        {
            ask.FindAll(".askgrid .askquestion")[i].Click();
            ask.Find(".askrun").Click();
            // Both the question grid and the shown answer are checked for leftover keys.
            Assert.DoesNotMatch(@"\b[A-Z][A-Za-z]+_[A-Z][A-Za-z0-9]+\b", ask.Find(".askgrid").TextContent + ask.Find("section.askanswer").TextContent);
        }
    }
}
