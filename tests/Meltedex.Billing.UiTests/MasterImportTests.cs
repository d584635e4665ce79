/*
 * Saves the blank item and party templates with ExcelImport, fills them with ClosedXML and imports
 * them into the firm's MasterDataService. The test then checks the imported count, the problem
 * messages and every stored field. Row 2 of each template is cleared before the test's own rows
 * are written in the template's column order.
 */
using ClosedXML.Excel;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.Tests;

/// <summary>
/// The Excel import behind "Import" on Item Master and Party Master, taken as MasterImportDialogs
/// takes it once the file dialogs have answered: the blank template saved, filled in its own
/// columns, and read back into the firm's MasterDataService. The message boxes and file dialogs
/// around it are windows and are not created; ExcelImport itself opens none.
/// </summary>
[Collection("LicenseRuntime")]
public class MasterImportTests
{
    [Fact]
    public void A_filled_items_template_adds_its_good_row_per_loose_unit_and_names_the_repeated_row_and_a_parties_template_adds_its_party()
    {
        using var books = new TestBooks();
        var data = books.Get<MasterDataService>();
        var session = books.Get<AppSession>();

        var items = Path.Combine(books.Folder, "Items_Template.xlsx");
        ExcelImport.SaveItemsTemplate(items);
        using (var wb = new XLWorkbook(items))
        {
            var ws = wb.Worksheets.First();
            // Whatever the saved template holds in row 2 is removed, so only the rows written here
            // are read.
            ws.Row(2).Clear();
            // The prices are per pack of 10 ("Strip", 10), and the import stores them per piece.
            // Purchase 200 becomes 20, sale 300 becomes 30, MRP 350 becomes 35 and wholesale 250
            // becomes 25. Opening stock of 5 packs becomes 50 pieces worth 50 × 20 = 1000, and
            // reorder level 2 becomes 20.
            object[] good = { "Paracetamol 500", "3004", "PCS", 12, 200, 300, "No", 350, 250, "8901234567890", "Rack 2", 5, 2, "Strip", 10 };
            for (int c = 0; c < good.Length; c++) ws.Cell(2, c + 1).Value = XLCellValue.FromObject(good[c]);
            // Row 3 repeats the name in capitals, so it is reported by row number as already
            // existing and is not added. This leaves the imported count at 1.
            ws.Cell(3, 1).Value = "PARACETAMOL 500"; ws.Cell(3, 3).Value = "PCS"; ws.Cell(3, 4).Value = 12; ws.Cell(3, 6).Value = 30;
            wb.Save();
        }
        // Retail is used when no company is current.
        var (imported, problems) = ExcelImport.ImportItems(items, data, session.CurrentCompany?.BusinessType ?? BusinessType.Retail);

        Assert.Equal(1, imported);
        Assert.Equal(new[] { "Row 3: 'PARACETAMOL 500' already exists" }, problems);
        var item = data.Items("Paracetamol 500").Single();
        Assert.Equal(("3004", "PCS", "GST 12%"), (item.HsnCode, data.Units().Single(u => u.Id == item.PrimaryUnitId).Symbol,
            data.TaxSlabs().Single(t => t.Id == item.TaxSlabId).Name));
        Assert.Equal((20m, 30m, 35m, 25m, SalePriceTaxMode.Exclusive),
            (item.PurchaseRate, item.SaleRate, item.Mrp, item.WholesaleRate, item.SalePriceTaxMode));
        Assert.Equal(("8901234567890", "Rack 2", "Strip", 10m), (item.Barcode, item.RackLocation, item.PackName, item.UnitsPerPack));
        Assert.Equal((50m, 1000m, 20m), (item.OpeningStockQty, item.OpeningStockValue, item.ReorderLevel));

        var parties = Path.Combine(books.Folder, "Parties_Template.xlsx");
        ExcelImport.SavePartiesTemplate(parties);
        using (var wb = new XLWorkbook(parties))
        {
            var ws = wb.Worksheets.First();
            ws.Row(2).Clear();
            // The GSTIN is written in lower case and is stored upper-cased. The fourth column is
            // left empty.
            object[] row = { "Gupta Medical Agencies", "Supplier", "27aabcu9603r1zm", "", "Station Road", "Pune", "9822012345", 30, 75000 };
            for (int c = 0; c < row.Length; c++) ws.Cell(2, c + 1).Value = XLCellValue.FromObject(row[c]);
            wb.Save();
        }
        var partyResult = ExcelImport.ImportParties(parties, data, session.CurrentCompany?.StateCode ?? "27");

        Assert.Equal((1, 0), (partyResult.imported, partyResult.problems.Count));
        var party = data.Parties("Gupta Medical Agencies").Single();
        Assert.Equal((PartyType.Supplier, "27AABCU9603R1ZM", "27", "Station Road", "Pune", "9822012345", 30, 75000m),
            (party.PartyType, party.Gstin, party.StateCode, party.Address, party.City, party.Phone, party.CreditDays, party.CreditLimit));
    }
}
