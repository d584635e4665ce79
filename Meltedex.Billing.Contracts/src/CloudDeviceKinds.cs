/*
 * Fixed device kind names, with an exact, case-sensitive membership check.
 */
namespace Meltedex.Billing.Contracts;

public static class CloudDeviceKinds
{
    public const string Desktop = "Desktop";
    public const string Mobile = "Mobile";

    public static readonly IReadOnlyList<string> All =
    [
        Desktop,
        Mobile,
    ];

    public static bool IsKnown(string? value)
    {
        // Null counts as known, while "desktop" fails because ordinal comparison is
        // case-sensitive.
        return value is null || All.Contains(value, StringComparer.Ordinal);
    }
}
