/*
 * Builds a fixed list of generic hardware and electrical placeholder items. Each name tells staff
 * which details they still need to fill in. Each item falls under the shared source
 * "generic-template". Its id is the uppercase hex SHA-256 of the name's UTF-8 bytes, so the same
 * name always gives the same 64-character id on every run.
 */
using System.Security.Cryptography;
using System.Text;

namespace Meltedex.Billing.Services.CatalogLookup;

public static class CatalogTemplateGenerator
{
    public static IReadOnlyList<CatalogLookupItem> Generate()
    {
        var names = new List<string>();
        foreach (var size in new[] { "0.75", "1", "1.5", "2.5", "4", "6", "10" })
        {
            names.Add($"Electrical wire {size} sqmm — specify material and length");
        }
        // Every amp rating is paired with every pole option, which gives 7 × 4 = 28 breaker names.
        foreach (var amps in new[] { 6, 10, 16, 20, 32, 40, 63 })
        {
            foreach (var poles in new[] { "SP", "DP", "TP", "TPN" })
            {
                names.Add($"MCB {amps}A {poles} — specify curve and breaking capacity");
            }
        }
        foreach (var watt in new[] { 5, 9, 12, 18, 24 })
        {
            names.Add($"LED light {watt}W — specify fitting and colour");
        }
        // Each size adds two names, one pipe and one screw.
        foreach (var size in new[] { "0.5", "0.75", "1", "1.5", "2" })
        {
            names.Add($"PVC pipe {size} inch — specify length and pressure class");
            names.Add($"Screw {size} inch — specify diameter, material and head");
        }
        foreach (var item in new[] { "Ceiling fan", "Spanner", "Drill", "Padlock", "Inverter", "Battery", "Keyboard", "Socket" })
        {
            names.Add($"{item} — specify brand and specifications");
        }
        return names.Select(name => new CatalogLookupItem(
            "generic-template",
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name))),
            name,
            null)).ToArray();
    }
}
