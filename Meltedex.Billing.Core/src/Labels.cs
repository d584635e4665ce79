/*
 * The words screens, reports and the audit trail show for stored codes: voucher and document
 * types, audit actions and the records they touched, permission areas, the GST-in-price setting,
 * and the names, icons and item captions that follow a shop's business type. Codes with no word
 * of their own are shown with their parts spaced out, so "LoginFailed" reads "Login failed".
 */
using System.Text.RegularExpressions;

namespace Meltedex.Billing.Core;

public static class Labels
{
    public static string Voucher(VoucherType type) => type switch
    {
        VoucherType.SalesInvoice => "Sale",
        VoucherType.Purchase => "Purchase",
        VoucherType.Receipt => "Money in",
        VoucherType.Payment => "Money out",
        VoucherType.CreditNote => "Sales return",
        VoucherType.DebitNote => "Purchase return",
        VoucherType.OpeningStock => "Opening stock",
        VoucherType.StockAdjustment => "Stock adjustment",
        _ => Words(type.ToString()),
    };

    /// <summary>A type or status stored as text; a voucher type name reads as that type does.</summary>
    public static string Voucher(string? type) =>
        Enum.TryParse<VoucherType>(type, out var known) && !int.TryParse(type, out _) ? Voucher(known) : Words(type);

    public static string Action(string? action) => action switch
    {
        "Create" or "Add" => "Added",
        "Update" or "Edit" => "Changed",
        "Delete" or "Remove" => "Removed",
        "Cancel" => "Cancelled",
        "Post" => "Saved",
        "Correct" => "Corrected",
        "Login" => "Signed in",
        "Logout" => "Signed out",
        _ => Words(action),
    };

    public static string Entity(string? entity) => entity switch
    {
        "SalesInvoice" => "Sale bill",
        "PurchaseInvoice" => "Purchase bill",
        "CreditNote" => "Sales return",
        "DebitNote" => "Purchase return",
        "Receipt" => "Money in",
        "Payment" => "Money out",
        _ => Words(entity),
    };

    public static string PermissionModule(string? module) => module switch
    {
        "SalesInvoice" => "Sales · बिक्री",
        "PurchaseInvoice" => "Purchases · खरीद",
        "Vouchers" => "Money in / out · पैसा",
        "Items" => "Items and stock · माल / स्टॉक",
        "Parties" => "Parties · पार्टी",
        "Reports" => "Reports · रिपोर्ट",
        "AccountsReports" => "Accounts reports · खाते की रिपोर्ट",
        "Ledgers" => "Ledgers · खाते",
        "CompanySetup" => "Company and settings · कंपनी",
        "Users" => "Users · यूज़र",
        _ => Words(module),
    };

    /// <summary>The same words the GST-in-price review offers as its two choices.</summary>
    public static string TaxModeLabel(SalePriceTaxMode mode) =>
        mode == SalePriceTaxMode.Inclusive ? "Price includes GST" : "Add GST on top";

    public static string BusinessShort(BusinessType type) => type switch
    {
        BusinessType.Garment => "Garments",
        _ => type.ToString(),
    };

    public static string BusinessIcon(BusinessType type) => type switch
    {
        BusinessType.Pharmacy => "💊",
        BusinessType.Kirana => "🛒",
        BusinessType.Stationery => "✏️",
        BusinessType.Hardware => "🔧",
        BusinessType.Garment => "👕",
        BusinessType.Electronics => "📱",
        _ => "🏬",
    };

    /// <summary>The sidebar caption of the item master.</summary>
    public static string ItemsShort(BusinessType type) => type switch
    {
        BusinessType.Pharmacy => "Medicines · दवाइयाँ",
        BusinessType.Garment => "Garments · कपड़े",
        BusinessType.Electronics => "Products · उत्पाद",
        _ => "Items · माल",
    };

    /// <summary>The item master's own title.</summary>
    public static string ItemsTitle(BusinessType type) => type switch
    {
        BusinessType.Pharmacy => "Medicine Master · दवा मास्टर",
        BusinessType.Garment => "Garment Master · कपड़ा मास्टर",
        BusinessType.Electronics => "Product Master · उत्पाद मास्टर",
        _ => "Item Master · माल मास्टर",
    };

    /// <summary>The barcode field's caption, English and Hindi on two lines.</summary>
    public static string BarcodeLabel(BusinessType type) => type switch
    {
        BusinessType.Electronics => "Barcode / Model No.\nबारकोड / मॉडल नं.",
        BusinessType.Garment => "Barcode / Style\nबारकोड / स्टाइल",
        _ => "Barcode\nबारकोड",
    };

    /// <summary>"PurchaseOrder" gives "Purchase order"; null or blank gives "".</summary>
    private static string Words(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return "";
        var spaced = Regex.Replace(code.Trim(), "(?<=[a-z0-9])(?=[A-Z])", " ");
        return spaced[..1].ToUpperInvariant() + spaced[1..].ToLowerInvariant();
    }
}
