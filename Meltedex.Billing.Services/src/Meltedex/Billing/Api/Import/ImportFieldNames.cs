/*
 * Turns mapping field keys into short display labels for the import screen. Label compares against
 * the exact key text, case-sensitive, so any key not listed, including a differently cased one,
 * falls back to the Unknown text rather than failing.
 */
namespace Meltedex.Billing.Api.Import;

/// <summary>
/// Driver-facing names for every mapping field an import can ask for.
/// </summary>
public static class ImportFieldNames
{
    /// <summary>
    /// The label for a field key that has no name of its own.
    /// </summary>
    public const string Unknown = "Other detail";

    /// <summary>
    /// Several keys can share one label: item.name and party.name both give Name, so a label alone
    /// does not show which field it came from. For example, Label("item.gstRate") returns "GST %",
    /// while Label("item.gstrate") or Label("") returns Unknown. A null field also reaches the
    /// discard arm, because null matches none of the constant string patterns, so the switch
    /// returns Unknown instead of throwing.
    /// </summary>
    public static string Label(string field) => field switch
    {
        "item.name" or "party.name" => "Name",
        "ledger.name"               => "Account",
        "item.sellingPrice"         => "Sell price",
        "item.purchasePrice"        => "Purchase",
        "item.gstRate"              => "GST %",
        "item.stock"                => "Stock",
        "item.stockValue"           => "Stock value",
        "item.mrp"                  => "MRP",
        "item.hsn"                  => "HSN",
        "item.code"                 => "Code",
        "item.barcode"              => "Barcode",
        "item.unit"                 => "Unit",
        "item.unitsPerPack"         => "In a pack",
        "item.packName"             => "Pack",
        "item.category"             => "Category",
        "item.sourceSgst"           => "SGST",
        "item.sourceCgst"           => "CGST",
        "item.sourceDiscount"       => "Discount",
        "item.taxTreatment"         => "Tax type",
        "item.openingPacks"         => "Opening packs",
        "item.openingLoose"         => "Opening loose",
        "item.batchNumber"          => "Batch",
        "item.expiry"               => "Expiry",
        "item.batchMrp"             => "Batch MRP",
        "item.reorderLevel"         => "Reorder at",
        "item.rackLocation"         => "Rack",
        "party.gstin"               => "GSTIN",
        "party.phone"               => "Phone",
        "party.type"                => "Type",
        "party.city"                => "City",
        "party.address"             => "Address",
        "opening.type"              => "Bill of",
        "opening.number"            => "Bill no.",
        "opening.billDate"          => "Bill date",
        "opening.dueDate"           => "Due",
        "opening.amount"            => "Unpaid",
        "ledger.amount"             => "Opening",
        "ledger.type"               => "Dr / Cr",
        "ledger.debit"              => "Debit",
        "ledger.credit"             => "Credit",
        _                           => Unknown,
    };
}
