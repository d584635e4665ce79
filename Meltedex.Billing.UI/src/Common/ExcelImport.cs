/*
 * Builds two fill-in workbooks, one for goods and one for customers and suppliers, and reads
 * filled workbooks back row by row into MasterDataService. Both importers first load every
 * existing name into a case-insensitive set and skip the header row. A row stops at its first
 * failing check and adds a "Row n" message instead of throwing. Each saved name joins the set, so
 * a later repeat in the same sheet is reported too. The column positions written by each Save
 * method are the ones read by the matching Import method, so the two must change together.
 */
using ClosedXML.Excel;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Meltedex.Billing.UI.Common;

/// <summary>
/// Writes the item and party templates and imports sheets laid out like them.
/// Pack rates and quantities in an item sheet are stored per loose unit.
/// </summary>
public static class ExcelImport
{
    /// <summary>A template the user fills in.</summary>
    public static void SaveItemsTemplate(string path)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Items");
        // The 1-based position of each header is the column number ImportItems reads, so
        // reordering or inserting a header shifts every imported field.
        string[] headers = {
            "Name*", "HSN", "Loose Unit", "GST %",
            "Purchase Rate", "Sale Rate",
            "GST included in Sale Rate? (Yes/No)",
            "MRP", "Wholesale Rate",
            "Barcode", "Rack", "Opening Qty", "Reorder Level",
            "Pack Name (optional)", "Loose units in one pack" };
        for (int c = 0; c < headers.Length; c++)
            ws.Cell(1, c + 1).Value = headers[c];
        ws.Row(1).Style.Font.Bold = true;

        // The sample row is a loose item with no pack columns, and it is imported like any other
        // row unless its name already exists.
        ws.Cell(2, 1).Value = "Ball Pen (Blue)"; ws.Cell(2, 2).Value = "9608";
        ws.Cell(2, 3).Value = "PCS"; ws.Cell(2, 4).Value = 18;
        ws.Cell(2, 5).Value = 8; ws.Cell(2, 6).Value = 12;
        ws.Cell(2, 7).Value = "Yes"; ws.Cell(2, 8).Value = 15;
        ws.Cell(2, 11).Value = "Rack 1-A"; ws.Cell(2, 12).Value = 100; ws.Cell(2, 13).Value = 20;

        // The guide sheet has no effect on import, because ImportItems reads only the first
        // worksheet.
        var guide = wb.Worksheets.Add("Read me");
        guide.Cell(1, 1).Value = "How pack items work"; guide.Cell(1, 1).Style.Font.Bold = true;
        guide.Cell(2, 1).Value = "For pack items, Purchase Rate, Sale Rate, MRP, Wholesale Rate, Opening Qty and Reorder Level are for the full pack.";
        guide.Cell(3, 1).Value = "Example: Pack Name Strip + 10 loose units means Opening Qty 100 = 100 strips; Sale Rate 80 = ₹80 per strip.";
        guide.Cell(4, 1).Value = "The app converts packs to loose units internally. Do not multiply the quantity or divide the rate yourself.";
        guide.Cell(5, 1).Value = "Opening stock value is calculated automatically as Opening Qty × Purchase Rate. Purchase Rate is required when Opening Qty is more than zero.";
        guide.Column(1).Width = 115; guide.Column(1).Style.Alignment.WrapText = true;

        ws.Columns().AdjustToContents();
        wb.SaveAs(path);
    }

    /// <summary>
    /// Trims the cell and compares it case-insensitively. A blank cell takes the business type's
    /// default and still succeeds, and anything but Yes or No, such as "Y", returns false with a
    /// placeholder mode that the caller discards.
    /// </summary>
    private static bool TryParseTaxMode(string text, BusinessType businessType, out SalePriceTaxMode mode)
    {
        text = text.Trim();
        if (text.Length == 0)
        {
            mode = BusinessProfiles.DefaultSalePriceTaxMode(businessType);
            return true;
        }
        switch (text.ToLowerInvariant())
        {
            case "yes":
                mode = SalePriceTaxMode.Inclusive;
                return true;
            case "no":
                mode = SalePriceTaxMode.Exclusive;
                return true;
            default:
                mode = SalePriceTaxMode.Exclusive;
                return false;
        }
    }

    public static (int imported, List<string> problems) ImportItems(
        string path,
        MasterDataService data,
        BusinessType businessType = BusinessType.Retail)
    {
        // Up to 100000 items are fetched for the duplicate check. Names compare ignoring case, so
        // "pen" clashes with "Pen".
        var existing = data.Items(null, false, 100000).Select(i => i.ItemName)
                           .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var units = data.Units();
        var slabs = data.TaxSlabs();
        var problems = new List<string>();
        int imported = 0;

        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheets.First();
        // RowsUsed skips empty rows, so the reported row number comes from RowNumber rather than a
        // loop counter.
        foreach (var row in ws.RowsUsed().Skip(1))
        {
            // Blank or non-numeric cells read as 0, so a missing GST % is treated as 0% and a
            // missing rate as zero.
            decimal D(int col) => row.Cell(col).TryGetValue<decimal>(out var d) ? d : 0m;
            int r = row.RowNumber();

            string name = row.Cell(1).GetString().Trim();
            if (name.Length == 0) continue;
            if (existing.Contains(name)) { problems.Add($"Row {r}: '{name}' already exists"); continue; }

            string unitSym = row.Cell(3).GetString().Trim();
            // A blank or unknown unit symbol falls back to the first unit without adding a
            // problem.
            var unit = units.FirstOrDefault(u => u.Symbol.Equals(unitSym, StringComparison.OrdinalIgnoreCase))
                       ?? units.First();

            decimal gstPct = D(4);
            // The slab must match IgstRate exactly. 18 finds an 18 slab, while 18.5 rejects the
            // row, and so does a blank cell if no 0 slab exists.
            var slab = slabs.FirstOrDefault(t => t.IgstRate == gstPct);
            if (slab == null) { problems.Add($"Row {r}: '{name}' — no GST slab for {gstPct}% (use 0/5/12/18/28)"); continue; }

            if (!TryParseTaxMode(row.Cell(7).GetString(), businessType, out var taxMode))
            {
                problems.Add(
                    $"Row {r}: '{name}' — GST included must be Yes or No.\n"
                    + "GST शामिल है तो Yes, नहीं तो No लिखें।");
                continue;
            }

            string? packName = string.IsNullOrWhiteSpace(row.Cell(14).GetString()) ? null : row.Cell(14).GetString().Trim();
            // factor is the pack size only when a pack name is given and the size is above 1;
            // otherwise values pass through unchanged. Example: Strip with 10 units, Sale Rate 80
            // and Opening Qty 100 gives 8 per unit and 1000 units.
            decimal unitsPerPack = D(15) > 0 ? D(15) : 1m;
            decimal factor = unitsPerPack > 1 && !string.IsNullOrWhiteSpace(packName) ? unitsPerPack : 1m;

            // This check uses the raw sheet values, because the opening stock value below is
            // computed from Purchase Rate.
            if (D(12) > 0 && D(5) <= 0)
            {
                problems.Add($"Row {r}: '{name}' — enter Purchase Rate when Opening Qty is more than zero.");
                continue;
            }

            // Rates are divided by factor and then rounded, while quantities are multiplied
            // without rounding. OpeningStockValue multiplies the pack quantity by the pack rate,
            // which equals the loose quantity times the unrounded loose rate: 100 strips at 80
            // gives 8000 either way.
            var saved = data.SaveItem(new Item
            {
                ItemCode = data.NextItemCode(),
                ItemName = name,
                HsnCode = row.Cell(2).GetString().Trim(),
                PrimaryUnitId = unit.Id, TaxSlabId = slab.Id,
                PurchaseRate = PackUnitService.RoundRate(D(5) / factor),
                SaleRate = PackUnitService.RoundRate(D(6) / factor),
                SalePriceTaxMode = taxMode,
                Mrp = PackUnitService.RoundRate(D(8) / factor),
                WholesaleRate = PackUnitService.RoundRate(D(9) / factor),
                Barcode = string.IsNullOrWhiteSpace(row.Cell(10).GetString()) ? null : row.Cell(10).GetString().Trim(),
                RackLocation = string.IsNullOrWhiteSpace(row.Cell(11).GetString()) ? null : row.Cell(11).GetString().Trim(),
                OpeningStockQty = D(12) * factor,
                OpeningStockValue = Rounding.Money(D(12) * D(5)),
                OpeningStockDate = DateTime.Today,
                ReorderLevel = D(13) * factor,
                PackName = packName,
                UnitsPerPack = unitsPerPack,
                TrackBatches = businessType == BusinessType.Pharmacy,
            });
            // Only a successful save updates the duplicate set. On failure, only the first line of
            // the error is kept, so each row's message stays on one line.
            if (saved.Success) { imported++; existing.Add(name); }
            else problems.Add($"Row {r}: '{name}' — {saved.Error?.Split('\n')[0]}");
        }
        // The imported count includes only saved rows. Rows with a blank name are neither counted
        // nor reported.
        return (imported, problems);
    }

    /// <summary>
    /// The header order fixes the cell numbers ImportParties reads.
    /// </summary>
    public static void SavePartiesTemplate(string path)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Parties");
        string[] headers = {
            "Name*", "Type (Customer/Supplier/Both)", "GSTIN", "State Code",
            "Address", "City", "Phone", "Credit Days", "Credit Limit" };
        for (int c = 0; c < headers.Length; c++)
            ws.Cell(1, c + 1).Value = headers[c];
        ws.Row(1).Style.Font.Bold = true;

        // This sample row is imported as a real party if the user leaves it in the sheet.
        ws.Cell(2, 1).Value = "Sharma Stationers"; ws.Cell(2, 2).Value = "Customer";
        ws.Cell(2, 3).Value = "27AABCU9603R1ZM"; ws.Cell(2, 4).Value = "27";
        ws.Cell(2, 5).Value = "MG Road"; ws.Cell(2, 6).Value = "Mumbai";
        ws.Cell(2, 7).Value = "9812345678"; ws.Cell(2, 8).Value = 15;
        ws.Cell(2, 9).Value = 50000;

        ws.Columns().AdjustToContents();
        wb.SaveAs(path);
    }

    public static (int imported, List<string> problems) ImportParties(
        string path,
        MasterDataService data,
        string companyStateCode)
    {
        // Up to 100000 parties are loaded, and names compare ignoring case.
        var existing = data.Parties(null, null, 100000).Select(p => p.Name)
                           .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var problems = new List<string>();
        int imported = 0;

        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheets.First();
        foreach (var row in ws.RowsUsed().Skip(1))
        {
            int r = row.RowNumber();
            string name = row.Cell(1).GetString().Trim();
            if (name.Length == 0) continue;
            if (existing.Contains(name)) { problems.Add($"Row {r}: '{name}' already exists"); continue; }

            // Any other text, including a blank cell or a typo, becomes Customer without a problem
            // message.
            var type = row.Cell(2).GetString().Trim().ToLowerInvariant() switch
            {
                "supplier" => PartyType.Supplier,
                "both" => PartyType.Both,
                _ => PartyType.Customer,
            };
            string state = row.Cell(4).GetString().Trim();
            // A blank state code takes the company's own state. A filled one is stored as typed.
            if (state.Length == 0) state = companyStateCode;

            // GSTIN is trimmed and uppercased, and a blank cell becomes null. CreditDays and
            // CreditLimit fall back to 0 when the cell is not a number.
            var saved = data.SaveParty(new Party
            {
                Name = name,
                PartyType = type,
                Gstin = string.IsNullOrWhiteSpace(row.Cell(3).GetString()) ? null
                      : row.Cell(3).GetString().Trim().ToUpperInvariant(),
                StateCode = state,
                Address = row.Cell(5).GetString().Trim(),
                City = row.Cell(6).GetString().Trim(),
                Phone = row.Cell(7).GetString().Trim(),
                CreditDays = row.Cell(8).TryGetValue<int>(out var cd) ? cd : 0,
                CreditLimit = row.Cell(9).TryGetValue<decimal>(out var cl) ? cl : 0m,
            });
            // A successful save adds the name to the set, so a repeat further down the sheet is
            // caught as a duplicate.
            if (saved.Success) { imported++; existing.Add(name); }
            else problems.Add($"Row {r}: '{name}' — {saved.Error?.Split('\n')[0]}");
        }
        return (imported, problems);
    }
}
