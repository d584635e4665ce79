/*
 * Renders each screen with bUnit in the context ShellTests.Ui builds over a fresh TestBooks firm.
 * Each screen is driven through its element ids, CSS classes and data attributes. The tests then
 * check both the markup and the rows the services read back. Each test gets its own firm in a temp
 * folder, so saved parties and items do not carry between tests.
 */
using Bunit;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;

namespace Meltedex.Billing.Tests;

/// <summary>
/// The masters screens and the home dashboard as their windows host them: each component from
/// the firm's container with the bridge its window hands it, driven as a user drives it.
/// </summary>
[Collection("LicenseRuntime")]
public class BulkMastersScreenTests
{
    [Fact]
    public void A_party_opened_in_the_party_master_saves_a_second_edit_without_a_conflict()
    {
        using var books = new TestBooks();
        // The party is saved through the service before the screen opens, so the master's list
        // shows it.
        Assert.True(books.Get<MasterDataService>().SaveParty(new Party { Name = "Asha Stores", PartyType = PartyType.Customer, StateCode = "27" }).Success);

        using var ui = ShellTests.Ui(books);
        var page = ui.Render<PartyMaster>(p => p.Add(c => c.Host, new BlazorHostBridge()));
        page.FindAll(".li").First(e => e.TextContent.Contains("Asha")).Click();
        page.FindAll("input").First(i => i.GetAttribute("value") == "Asha Stores").Input("Asha General Stores");
        page.FindAll("button").First(b => b.TextContent.Contains("Save")).Click();
        // Editing and saving again on the same open record is the case under test; the second Save
        // must succeed rather than report a conflict.
        page.FindAll("input").First(i => i.GetAttribute("value") == "Asha General Stores").Input("Asha Stores Pune");
        page.FindAll("button").First(b => b.TextContent.Contains("Save")).Click();

        Assert.Contains("Asha Stores Pune saved", page.Markup);
        // Exactly one party must carry the final name.
        Assert.Single(books.Get<MasterDataService>().Parties("Asha Stores Pune"));
    }

    [Fact]
    public void A_dosage_form_picked_for_a_new_medicine_is_saved_with_it_and_still_shown_after_the_save()
    {
        // The firm is a Pharmacy, the business type under which this test finds the dosage form
        // field.
        using var books = new TestBooks(businessType: BusinessType.Pharmacy);

        using var ui = ShellTests.Ui(books);
        var page = ui.Render<ItemMaster>(p => p.Add(c => c.Host, new BlazorHostBridge()));
        page.Find("#itemNew").Click();
        page.Find("#itemName").Input("Paracetamol 500");
        // Change takes the option's value, here the full bilingual label, and that same text is
        // what the item must store.
        page.Find("#itemDosageForm").Change("Syrup · सिरप");
        // The tax select's values are slab ids, so the GST 12% slab's id is passed as text.
        page.Find("#itemTax").Change(books.Get<MasterDataService>().TaxSlabs().First(t => t.Name == "GST 12%").Id.ToString());
        page.Find("#itemPurchaseRate").Input("20");
        page.Find("#itemSaleRate").Input("30");
        page.Find(".itemacts .primary").Click();

        Assert.Contains("Paracetamol 500 saved", page.Find(".notify").TextContent);
        // After the save the select must still show the chosen form rather than fall back to
        // empty.
        Assert.Equal("Syrup · सिरप", page.Find("#itemDosageForm").GetAttribute("value"));
        using var db = books.Db();
        // Single also proves the firm had no items before and the save added just one.
        Assert.Equal("Syrup · सिरप", Assert.Single(db.Items).DosageForm);
    }

    [Fact]
    public void A_unit_stored_without_a_name_is_still_offered_in_the_new_item_form()
    {
        using var books = new TestBooks();
        // Clears the PCS unit's name directly in the database, bypassing the service's rules.
        using (var db = books.Db()) { db.Units.Single(u => u.Symbol == "PCS").Name = null; db.SaveChanges(); }

        using var ui = ShellTests.Ui(books);
        var page = ui.Render<ItemMaster>(p => p.Add(c => c.Host, new BlazorHostBridge()));
        page.Find("#itemNew").Click();

        // The option text only has to start with the symbol, so a blank name still yields an
        // entry.
        Assert.Contains(page.FindAll("#itemUnit option"), o => o.TextContent.StartsWith("PCS"));
    }

    [Fact]
    public void A_supplier_typed_into_the_bulk_party_sheet_is_saved_with_the_balance_owed_to_him()
    {
        using var books = new TestBooks();

        using var ui = ShellTests.Ui(books);
        var page = ui.Render<BulkPartyEntry>(p => p.Add(c => c.Host, new BlazorHostBridge()));
        // Cells are found by their row index and field name; row 0 is the sheet's first row.
        page.Find("input[data-row='0'][data-field='Name']").Input("Ramesh Traders");
        page.Find("input[data-row='0'][data-field='PartyType']").Input("Supplier");
        page.Find("input[data-row='0'][data-field='OpeningBalance']").Input("1500");
        page.Find("#bulkPartySave").Click();

        // WaitForAssertion retries the check on each new render, since the saved message may
        // appear after Click returns.
        page.WaitForAssertion(() => Assert.Contains("1 parties saved", page.Markup));
        var ramesh = Assert.Single(books.Get<MasterDataService>().Parties("Ramesh Traders"));
        // No state was typed, yet 27 is expected, the state TestBooks gives the firm; a supplier's
        // opening 1500 is expected as a credit balance.
        Assert.Equal((PartyType.Supplier, "27", 1500m, BalanceType.Credit),
            (ramesh.PartyType, ramesh.StateCode, ramesh.OpeningBalance, ramesh.OpeningBalanceType));
    }
}
