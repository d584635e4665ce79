/*
 * Answers feature questions from a licence payload's entitlement map. For builds one
 * case-insensitive dictionary. It is either a copy of the payload's own non-empty list or the base
 * capabilities, each set to "true". The query methods read only that dictionary.
 */
namespace Meltedex.Billing.Core;

/// <summary>
/// The features a signed licence payload has actually granted. The built-in
/// set is the fallback for signed payloads that carry no entitlement list of
/// their own; a payload that carries one grants exactly the strings in it.
/// </summary>
public sealed class LicenseEntitlements
{
    private readonly IReadOnlyDictionary<string, string> _values;

    private static readonly string[] BaseCapabilities =
    [
        "desktop-billing",
        "offline-billing",
        "inventory",
        "accounting-gst",
        "invoice-printing",
        "local-sqlite",
        "local-backup",
    ];

    private LicenseEntitlements(IReadOnlyDictionary<string, string> values) => _values = values;

    public static LicenseEntitlements For(LicensePayload payload)
    {
        // An empty list counts as none, so it falls back to the base set rather than granting
        // nothing.
        if (payload.Entitlements is { Count: > 0 })
        {
            // Copying with a case-insensitive comparer throws if the payload holds two keys that
            // differ only in case.
            return new LicenseEntitlements(new Dictionary<string, string>(
                payload.Entitlements,
                StringComparer.OrdinalIgnoreCase));
        }

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var capability in BaseCapabilities)
        {
            values[capability] = "true";
        }

        return new LicenseEntitlements(values);
    }

    /// <summary>
    /// Any present value other than "false" grants the feature, so "yes" or "" allow it; a missing
    /// key denies it.
    /// </summary>
    public bool Allows(string capability)
        => _values.TryGetValue(capability, out var value)
           && !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing key or a non-numeric value such as "many" gives the fallback. With the trial set,
    /// Number("max-firms", 5) returns 1.
    /// </summary>
    public int Number(string capability, int fallback)
        => _values.TryGetValue(capability, out var value) && int.TryParse(value, out var number)
            ? number
            : fallback;

    public string? Value(string capability)
        => _values.TryGetValue(capability, out var value) ? value : null;

    public IReadOnlyCollection<string> Capabilities => (IReadOnlyCollection<string>)_values.Keys;
}
