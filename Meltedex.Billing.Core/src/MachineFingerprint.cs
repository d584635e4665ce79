/*
 * Derives a short machine identifier by collecting registry values on Windows, or the host name
 * when none are found, and hashing the sorted, normalized set with SHA-256. Current gathers the
 * inputs, and FromComponents turns any set into the same dashed hexadecimal form, so equal inputs
 * in any order give the same identifier.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Meltedex.Billing.Core;

public static class MachineFingerprint
{
    public static string Current()
    {
        var components = new List<string>();
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var cryptography = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // Each component carries a source prefix, so the same text read from different
                // values still yields different components.
                if (cryptography?.GetValue("MachineGuid") is string machineGuid)
                {
                    components.Add("MG:" + machineGuid);
                }

                using var bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                foreach (var name in new[] { "SystemManufacturer", "SystemProductName", "BaseBoardManufacturer", "BaseBoardProduct" })
                {
                    if (bios?.GetValue(name) is string value && !string.IsNullOrWhiteSpace(value))
                    {
                        components.Add(name + ":" + value.Trim());
                    }
                }
            }
        }
        catch
        {
            // A missing registry value is not fatal; the fallback keeps the
            // application usable on restricted systems.
        }

        // The host name is used only when no registry value was collected, for example on
        // non-Windows systems or when reading failed before anything was added.
        if (components.Count == 0)
        {
            components.Add("HOST:" + Environment.MachineName);
        }

        return FromComponents(components);
    }

    public static string FromComponents(IEnumerable<string> components)
    {
        // Blank entries are dropped, then trimming, uppercasing and sorting make the result
        // independent of case, surrounding spaces and input order.
        var normalized = string.Join(
            "\n",
            components
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim().ToUpperInvariant())
                .Order());
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));

        // Uppercase hexadecimal in groups of four keeps the customer-visible
        // identifier short enough to read over the phone.
        var compact = Convert.ToHexString(hash.AsSpan(0, 10));
        // The first 10 hash bytes give 20 hex characters, cut into five groups of four shaped
        // XXXX-XXXX-XXXX-XXXX-XXXX.
        return string.Join('-', Enumerable.Range(0, 5).Select(i => compact.Substring(i * 4, 4)));
    }
}
