/*
 * Maps the string entitlement codes of a subscription onto two access flags and back again. From
 * folds any list of codes into a CloudProductAccess, and ToProducts turns the flags back into a
 * list that holds only the single-product codes.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// Stable identifiers for paid cloud product entitlements.
/// </summary>
public static class CloudProductEntitlements
{
    public const string Mobile = "mobile";

    public const string DesktopCloud = "desktop-cloud";

    public const string MobileAndDesktop = "mobile-and-desktop";

    /// <summary>
    /// Lists every known code, including the combined one that From expands into both flags.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Mobile,
        DesktopCloud,
        MobileAndDesktop,
    ];
}

public sealed record CloudProductAccess(bool Mobile, bool DesktopCloud)
{
    public static readonly CloudProductAccess None = new(false, false);

    public static CloudProductAccess From(IEnumerable<string>? entitlements)
    {
        var hasMobile = false;
        var hasDesktopCloud = false;

        // A null list counts as empty and yields no access, and unknown or repeated codes change
        // nothing.
        foreach (var entitlement in entitlements ?? [])
        {
            switch (entitlement)
            {
                case CloudProductEntitlements.Mobile:
                    hasMobile = true;
                    break;

                case CloudProductEntitlements.DesktopCloud:
                    hasDesktopCloud = true;
                    break;

                case CloudProductEntitlements.MobileAndDesktop:
                    hasMobile = true;
                    hasDesktopCloud = true;
                    break;
            }
        }

        return new CloudProductAccess(hasMobile, hasDesktopCloud);
    }

    /// <summary>
    /// Never returns the combined code: access built from mobile-and-desktop gives mobile then
    /// desktop-cloud, and None gives an empty list.
    /// </summary>
    public IReadOnlyList<string> ToProducts()
    {
        var products = new List<string>(2);
        if (Mobile)
        {
            products.Add(CloudProductEntitlements.Mobile);
        }

        if (DesktopCloud)
        {
            products.Add(CloudProductEntitlements.DesktopCloud);
        }

        return products;
    }
}
