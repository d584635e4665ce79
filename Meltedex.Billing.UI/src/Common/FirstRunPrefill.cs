/*
 * Carries the shop name given when a free trial was started over to the first-run company setup
 * of the same run, so the owner does not type it twice. The name is taken once: setup reads it and
 * it is gone.
 */
namespace Meltedex.Billing.UI.Common;

public static class FirstRunPrefill
{
    private static string? _trialShopName;

    /// <summary>A blank name clears what was remembered.</summary>
    public static void RememberTrialShopName(string? name) =>
        _trialShopName = string.IsNullOrWhiteSpace(name) ? null : name.Trim();

    public static string? TakeTrialShopName()
    {
        var name = _trialShopName;
        _trialShopName = null;
        return name;
    }
}
