/*
 * The entries of the bundled product catalogue: plain, unbranded everyday goods, each with the
 * business types that stock it, its category, pack, GST unit code and the four-digit HSN heading
 * it falls under. Tax rates, MRPs and branded names are left out on purpose: the user confirms
 * those on the item form.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

internal static class CatalogueData
{
    internal sealed record Entry(BusinessType[] For, CatalogueSuggestion Item);

    private static readonly BusinessType[] Pharmacy = [BusinessType.Pharmacy];
    private static readonly BusinessType[] Kirana = [BusinessType.Kirana];
    private static readonly BusinessType[] Stationery = [BusinessType.Stationery];
    private static readonly BusinessType[] Hardware = [BusinessType.Hardware];
    private static readonly BusinessType[] Electronics = [BusinessType.Electronics];

    internal static readonly IReadOnlyList<Entry> Entries =
    [
        E(Pharmacy, "ph-paracetamol-500", "Paracetamol 500 mg Tablet", "Paracetamol", "Medicines", 10, "Tablet", "TBS", "3004", "strip of 10"),
        E(Pharmacy, "ph-cetirizine-10", "Cetirizine 10 mg Tablet", "Cetirizine", "Medicines", 10, "Tablet", "TBS", "3004", "strip of 10"),
        E(Pharmacy, "ph-amoxicillin-500", "Amoxicillin 500 mg Capsule", "Amoxicillin", "Medicines", 10, "Capsule", "CAP", "3004", "strip of 10"),
        E(Pharmacy, "ph-cough-syrup-100", "Cough Syrup 100 ml", null, "OTC", 100, "Syrup", "BTL", "3004", "bottle of 100 ml"),
        E(Pharmacy, "ph-ors-sachet", "ORS Powder Sachet", "Oral Rehydration Salts", "OTC", 1, "Sachet", "NOS", "3004", null),
        E(Pharmacy, "ph-bandage-roll", "Cotton Bandage Roll", null, "Surgical", 1, "Roll", "NOS", "3005", null),
        E(Pharmacy, "ph-absorbent-cotton", "Absorbent Cotton 100 g", null, "First Aid", 100, "g", "PAC", "3005", null),
        E(Kirana, "kr-basmati-rice-1kg", "Basmati Rice 1 kg", "Rice", "Atta-Rice-Dal", 1, "kg", "KGS", "1006", null),
        E(Kirana, "kr-toor-dal-1kg", "Toor Dal 1 kg", "Pigeon Peas", "Atta-Rice-Dal", 1, "kg", "KGS", "0713", null),
        E(Kirana, "kr-wheat-atta-5kg", "Wheat Atta 5 kg", "Wheat Flour", "Atta-Rice-Dal", 5, "kg", "KGS", "1101", null),
        E(Kirana, "kr-sugar-1kg", "Sugar 1 kg", null, "Atta-Rice-Dal", 1, "kg", "KGS", "1701", null),
        E(Kirana, "kr-sunflower-oil-1l", "Sunflower Oil 1 L", null, "Oil-Ghee", 1, "L", "LTR", "1512", null),
        E(Kirana, "kr-iodised-salt-1kg", "Iodised Salt 1 kg", "Salt", "Masale", 1, "kg", "KGS", "2501", null),
        E(Kirana, "kr-tea-250g", "Tea Powder 250 g", "Tea", "Masale", 250, "g", "PAC", "0902", null),
        E(Kirana, "kr-bath-soap-100g", "Bath Soap 100 g", "Soap", "Personal Care", 100, "g", "NOS", "3401", null),
        E(Kirana, "kr-toothpaste-100g", "Toothpaste 100 g", null, "Personal Care", 100, "g", "NOS", "3306", null),
        E(Kirana, "kr-detergent-1kg", "Detergent Powder 1 kg", "Detergent", "Cleaning", 1, "kg", "PAC", "3402", null),
        E(Stationery, "st-ball-pen-blue", "Ball Pen Blue", "Ball Pen", "Pens-Pencils", 1, "Piece", "PCS", "9608", null),
        E(Stationery, "st-pencil-hb", "Pencil HB", "Pencil", "Pens-Pencils", 1, "Piece", "PCS", "9609", null),
        E(Stationery, "st-a4-paper-500", "A4 Paper Ream 500 Sheets", "Copier Paper", "Paper-Registers", 500, "Sheet", "PAC", "4802", null),
        E(Stationery, "st-notebook-172", "Notebook 172 Pages", "Exercise Book", "Paper-Registers", 1, "Piece", "PCS", "4820", null),
        E(Hardware, "hw-pvc-pipe-1in", "PVC Pipe 1 inch", "PVC Pipe", "Pipes-Fittings", 1, "Piece", "PCS", "3917", null),
        E(Hardware, "hw-wood-screw-1in", "Wood Screw 1 inch", "Screw", "Fasteners", 1, "Piece", "NOS", "7318", null),
        E(Hardware, "hw-led-bulb-9w", "LED Bulb 9 W", "LED Lamp", "Electrical", 1, "Piece", "PCS", "8539", null),
        E(Electronics, "el-aa-battery", "AA Battery", "Battery", "Batteries", 1, "Piece", "PCS", "8506", null),
        E(Electronics, "el-usb-cable", "USB Charging Cable", "USB Cable", "Accessories", 1, "Piece", "PCS", "8544", null),
    ];

    private static Entry E(BusinessType[] types, string id, string name, string? generic, string category,
        decimal packQuantity, string packUnit, string uqc, string hsn, string? packLabel) =>
        new(types, new CatalogueSuggestion(id, name, generic, null, null, category, null, packQuantity, packUnit, uqc, hsn,
            null, null, null, RequiresMrpConfirmation: true, RequiresTaxConfirmation: true, RequiresLicensedData: false,
            SearchText: generic, Notes: packLabel));
}
