/*
 * Imports a GSTR-2B file through the Gstr2bReconciliation component and checks that portal entries
 * are paired with the purchase bills already recorded. It also checks that a decision saved on a
 * mismatch is read back by a fresh render. The test records two supplier bills and writes a portal
 * file in which one bill agrees and one differs. It hands the file's path through the bridge's
 * PickGstr2bJson, then reads the row classes and the saved fields.
 */
using Bunit;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;

namespace Meltedex.Billing.Tests;

/// <summary>
/// The GSTR-2B reconciliation as Gstr2bReconciliationBlazorForm hosts it: the component from the
/// firm's container with a bridge whose file picker answers with the portal JSON the user chose.
/// </summary>
[Collection("LicenseRuntime")]
public class Gstr2bScreenTests
{
    [Fact]
    public void A_portal_file_imported_from_the_screen_shows_a_matched_and_a_mismatched_bill_and_the_decision_saved_on_the_mismatch_stays()
    {
        using var books = new TestBooks();
        var master = books.Get<MasterDataService>();
        var pen = new Item { ItemCode = "PEN", ItemName = "Pen", PurchaseRate = 100, SaleRate = 150,
            PrimaryUnitId = master.Units().First(u => u.Symbol == "PCS").Id, TaxSlabId = master.TaxSlabs().First(t => t.Name == "GST 18%").Id };
        Assert.True(master.SaveItem(pen).Success);
        var bharat = new Party { Name = "Bharat Supplies", PartyType = PartyType.Supplier, StateCode = "29", Gstin = "29AAGCB7383J1Z4" };
        Assert.True(master.SaveParty(bharat).Success);
        // BS-1 is 20 × 100 = 2000 taxable, with 18% = 360 tax and 2360 in total, matching its
        // portal entry. BS-2 is 5 × 100 = 500 taxable, with 90 tax and 590 in total. The portal
        // gives 450 taxable with the same 90 and 590, so only the taxable value differs.
        foreach (var (number, qty) in new[] { ("BS-1", 20), ("BS-2", 5) })
        {
            var bill = new PurchaseInvoiceRequest { PartyId = bharat.Id, IsCredit = true, InvoiceDate = DateTime.Today,
                SupplierInvoiceNumber = number, SupplierInvoiceDate = DateTime.Today };
            bill.Lines.Add(new InvoiceLineInput { ItemId = pen.Id, Quantity = qty, Rate = 100 });
            Assert.True(books.Get<InvoiceService>().CreatePurchaseInvoice(bill).Success);
        }
        // The $$ raw string keeps the single braces as literal JSON and interpolates only inside
        // the doubled braces. All of the tax goes in igst, and the date is today's, so it falls
        // within the period.
        string Doc(string number, decimal value, decimal taxable, decimal igst) =>
            $$"""{"inum":"{{number}}","dt":"{{DateTime.Today:dd-MM-yyyy}}","val":{{value}},"txval":{{taxable}},"igst":{{igst}},"cgst":0,"sgst":0,"cess":0,"itcavl":"Y"}""";
        var path = Path.Combine(books.Folder, "gstr2b.json");
        // The return period is today's month and year, so the import lands in the period that the
        // second render selects.
        File.WriteAllText(path, "{\"data\":{\"gstin\":\"27AAPFU0939F1ZV\",\"rtnprd\":\"" + DateTime.Today.ToString("MMyyyy")
            + "\",\"docdata\":{\"b2b\":[{\"ctin\":\"29AAGCB7383J1Z4\",\"trdnm\":\"Bharat Supplies\",\"inv\":["
            + Doc("BS-1", 2360, 2000, 360) + "," + Doc("BS-2", 590, 450, 90) + "]}]}}}");

        using var ui = ShellTests.Ui(books);
        var host = new BlazorHostBridge { PickGstr2bJson = () => path };
        var page = ui.Render<Gstr2bReconciliation>(p => p.Add(c => c.Host, host));
        page.Find("#gstr2bImport").Click();

        page.WaitForAssertion(() => Assert.Contains("Exact match", page.Find("tr.row-exact").TextContent));
        var mismatch = page.Find("tr.row-partial").TextContent;
        Assert.Contains("BS-2", mismatch);
        Assert.Contains("Differs: taxable value", mismatch);
        page.Find("tr.row-partial select").Change(nameof(Gstr2bResolution.AskSupplierToAmend));
        page.Find("tr.row-partial input.note").Change("Portal shows taxable 450");
        page.Find("tr.row-partial button.save").Click();
        Assert.Contains("Decision saved for BS-2", page.Markup);

        // The second render gets a bridge with no file picker. Choosing the period loads the rows
        // from the books, so the saved decision and note must have been stored.
        var again = ui.Render<Gstr2bReconciliation>(p => p.Add(c => c.Host, new BlazorHostBridge()));
        again.Find("#gstr2bPeriod").Change(DateTime.Today.ToString("yyyy-MM"));
        Assert.Equal("Ask supplier to amend", again.Find("tr.row-partial option[selected]").TextContent);
        Assert.Equal("Portal shows taxable 450", again.Find("tr.row-partial input.note").GetAttribute("value"));
    }
}
