/*
 * Stands in for the model's transcription of one supplier-bill page: from the page's printed text
 * it copies "Label: value" lines into the bill fields the desktop's prompt names (the supplier's
 * only until a "Bill To" party begins), and the rows under a printed column heading into lines,
 * each value by its heading. Nothing is calculated or filled in; absent fields are left out, and
 * every value is a string, as the prompt asks.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LlamaServer;

public static partial class BillTranscriber
{
    /// <summary>
    /// Transcribe walks the text line by line and keeps two pieces of state: the column keys of the
    /// current table, which last until a line with a different cell count, and whether a buyer
    /// block has begun, which blocks supplier fields until a supplier label or a new table heading
    /// resets it. A line whose cells map to at least three known headings starts a table. Otherwise
    /// the text before the first colon is matched against party names, then tax labels, then the
    /// label table. Set keeps only the first non-empty value for each field.
    /// </summary>
    private static readonly Dictionary<string, string> Labels = new(StringComparer.Ordinal)
    {
        ["gstin"] = "supplierGstin", ["gst no"] = "supplierGstin", ["pan"] = "supplierPan", ["address"] = "supplierAddress",
        ["city"] = "supplierCity", ["pincode"] = "supplierPincode", ["pin"] = "supplierPincode",
        ["contact"] = "supplierContactPerson", ["contact person"] = "supplierContactPerson",
        ["phone"] = "supplierPhone", ["mobile"] = "supplierPhone", ["ph"] = "supplierPhone", ["email"] = "supplierEmail",
        ["state code"] = "supplierStateCode",
        ["invoice no"] = "invoiceNumber", ["invoice number"] = "invoiceNumber", ["bill no"] = "invoiceNumber", ["inv no"] = "invoiceNumber",
        ["invoice date"] = "invoiceDate", ["date"] = "invoiceDate", ["bill date"] = "invoiceDate", ["due date"] = "dueDate",
        ["place of supply"] = "placeOfSupplyStateCode", ["reverse charge"] = "isReverseCharge",
        ["taxable value"] = "taxableValue", ["taxable amount"] = "taxableValue", ["sub total"] = "taxableValue", ["subtotal"] = "taxableValue",
        ["discount"] = "invoiceDiscount", ["other charges"] = "otherCharges", ["freight"] = "otherCharges",
        ["cess"] = "cessAmount", ["round off"] = "roundOff",
        ["grand total"] = "grandTotal", ["invoice total"] = "grandTotal", ["total amount"] = "grandTotal", ["net amount"] = "grandTotal",
        ["total"] = "grandTotal", ["irn"] = "irn", ["e way bill"] = "ewayBillNumber", ["eway bill"] = "ewayBillNumber",
    };

    private static readonly HashSet<string> SupplierNames = ["sold by", "supplier", "seller", "from", "purchased from", "vendor"];
    private static readonly HashSet<string> BuyerNames = ["bill to", "billed to", "ship to", "buyer", "consignee", "purchased by"];

    private static readonly Dictionary<string, string> Headings = new(StringComparer.Ordinal)
    {
        ["sr"] = "serial", ["sl"] = "serial", ["sno"] = "serial", ["sr no"] = "serial", ["sl no"] = "serial", ["no"] = "serial", ["#"] = "serial",
        ["description"] = "description", ["item"] = "description", ["item name"] = "description", ["particulars"] = "description",
        ["product"] = "description", ["goods"] = "description", ["code"] = "supplierItemCode", ["item code"] = "supplierItemCode",
        ["hsn"] = "hsnSac", ["hsn sac"] = "hsnSac", ["hsn code"] = "hsnSac", ["sac"] = "hsnSac",
        ["qty"] = "quantity", ["quantity"] = "quantity", ["free"] = "freeQuantity", ["free qty"] = "freeQuantity",
        ["unit"] = "looseUnit", ["uom"] = "looseUnit", ["pack"] = "packUnit",
        ["rate"] = "rate", ["price"] = "rate", ["unit price"] = "rate",
        ["disc %"] = "discountPercent", ["disc"] = "discountPercent", ["discount %"] = "discountPercent",
        ["disc amt"] = "discountAmount", ["discount amount"] = "discountAmount",
        ["taxable"] = "taxableValue", ["taxable value"] = "taxableValue", ["taxable amt"] = "taxableValue",
        ["cgst %"] = "cgstRate", ["cgst rate"] = "cgstRate", ["cgst"] = "cgstAmount", ["cgst amt"] = "cgstAmount",
        ["sgst %"] = "sgstRate", ["sgst rate"] = "sgstRate", ["sgst"] = "sgstAmount", ["sgst amt"] = "sgstAmount",
        ["igst %"] = "igstRate", ["igst rate"] = "igstRate", ["igst"] = "igstAmount", ["igst amt"] = "igstAmount",
        ["cess"] = "cessAmount", ["amount"] = "lineTotal", ["amt"] = "lineTotal", ["total"] = "lineTotal", ["line total"] = "lineTotal",
        ["batch"] = "batchNumber", ["batch no"] = "batchNumber", ["exp"] = "expiryDate", ["expiry"] = "expiryDate",
        ["exp date"] = "expiryDate", ["mfg"] = "manufacturingDate", ["mfg date"] = "manufacturingDate", ["mrp"] = "mrp",
    };

    [GeneratedRegex(@"^(cgst|sgst|utgst|igst)\b(?:.*?(\d+(?:\.\d+)?)\s*%)?")]
    private static partial Regex TaxLabel();

    public static string Transcribe(string text)
    {
        var bill = new JsonObject();
        var lines = new JsonArray();
        var invoices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string?[]? columns = null;
        var buyer = false;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            var cells = Cells(line);
            if (columns is not null)
            {
                if (cells.Length == columns.Length)
                {
                    var row = new JsonObject();
                    for (var i = 0; i < cells.Length; i++)
                    {
                        if (columns[i] is { } key && cells[i].Length > 0) row[key] = Value(key, cells[i]);
                    }
                    lines.Add(row);
                    continue;
                }
                columns = null;
            }
            if (cells.Length >= 3 && cells.Select(c => Headings.GetValueOrDefault(Normalize(c))).ToArray() is var keys
                && keys.Count(k => k is not null) >= 3)
            {
                columns = keys;
                buyer = false;
                continue;
            }

            var colon = line.IndexOf(':');
            var label = Normalize(colon > 0 ? line[..colon] : line);
            var value = colon > 0 ? line[(colon + 1)..].Trim() : "";
            if (BuyerNames.Contains(label)) { buyer = true; continue; }
            if (SupplierNames.Contains(label)) { buyer = false; Set(bill, "supplierName", value); continue; }
            if (colon <= 0 || value.Length == 0) continue;
            if (TaxLabel().Match(line[..colon].Trim().ToLowerInvariant()) is { Success: true } tax)
            {
                var part = tax.Groups[1].Value == "utgst" ? "sgst" : tax.Groups[1].Value;
                Set(bill, part + "Amount", Money(value));
                if (tax.Groups[2].Success) Set(bill, part + "Rate", tax.Groups[2].Value);
                continue;
            }
            if (!Labels.TryGetValue(label, out var field) || (buyer && field.StartsWith("supplier", StringComparison.Ordinal))) continue;
            if (field == "invoiceNumber") invoices.Add(value);
            Set(bill, field, Value(field, value));
        }
        if (lines.Count > 0) bill["lines"] = lines;
        // Invoice numbers are counted case-insensitively, so "A1" and "a1" count once; two
        // different numbers raise the flag, though the bill keeps only the first.
        if (invoices.Count > 1) bill["multipleInvoicesSuspected"] = "true";
        return bill.ToJsonString();
    }

    /// <summary>A table row's cells: split on '|', on tabs, or on runs of two or more spaces.</summary>
    private static string[] Cells(string line) =>
        (line.Contains('|') ? line.Trim('|').Split('|') : line.Contains('\t') ? line.Split('\t') : Regex.Split(line, @"\s{2,}"))
        .Select(c => c.Trim()).ToArray();

    private static string Normalize(string label) =>
        Regex.Replace(label.ToLowerInvariant().Replace('.', ' ').Replace('-', ' ').Replace('/', ' '), @"\s+", " ").Trim();

    /// <summary>Amounts lose a printed currency mark; every other value stays as printed.</summary>
    private static string Value(string field, string value) =>
        field is "rate" or "mrp" or "lineTotal" or "taxableValue" or "grandTotal" or "invoiceDiscount" or "otherCharges"
            or "roundOff" or "discountAmount" or "cessAmount" || field.EndsWith("Amount", StringComparison.Ordinal)
            ? Money(value)
            : value;

    private static string Money(string value) => Regex.Replace(value, @"^(₹|rs\.?|inr)\s*", "", RegexOptions.IgnoreCase).Trim();

    private static void Set(JsonObject bill, string field, string value)
    {
        if (value.Length > 0 && !bill.ContainsKey(field)) bill[field] = value;
    }
}
