/*
 * Checks a catalogue before it is published and collects every problem as a readable message
 * rather than stopping at the first one. Validate runs the catalogue-wide checks first (versions,
 * currency, tax, day counts, support contacts). It then registers every feature code, and only
 * after that walks the plans, because each plan's feature list is checked against those registered
 * codes. For each plan it hands device and firm prices to DevicePrices and FirmPrices, which add
 * to the same error list. The small Code, Text and Range helpers share that list and never throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Meltedex.Billing.Contracts;

/// <summary>Checks whether a catalogue JSON document can be promoted.</summary>
public static class SubscriptionPlanCatalogValidator
{
    /// <summary>
    /// Accepts lowercase letters and digits in runs joined by single hyphens: "cloud-sync" passes,
    /// while "Cloud", "cloud--sync" and "-sync" fail. There is no IgnoreCase option, so codes must
    /// be lowercase even though the sets below compare without case.
    /// </summary>
    private static readonly Regex CodePattern = new("^[a-z0-9]+(?:-[a-z0-9]+)*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly HashSet<string> Editions = new(StringComparer.OrdinalIgnoreCase) { "offline", "cloud-linked" };
    private static readonly HashSet<string> PurchaseModes = new(StringComparer.OrdinalIgnoreCase) { "contact", "self-service", "coming-soon" };
    private static readonly HashSet<string> BillingPeriods = new(StringComparer.OrdinalIgnoreCase) { "annual" };

    /// <summary>Returns every material problem without mutating the document.</summary>
    public static IReadOnlyList<string> Validate(SubscriptionPlanCatalogResponse catalog)
    {
        // Every check appends to this list, so a caller sees all problems in one pass. An empty
        // list means the catalogue passed.
        var errors = new List<string>();
        if (catalog is null)
        {
            errors.Add("The catalogue is missing.");
            // Returns at once because every later check reads a member of the catalogue.
            return errors;
        }

        if (catalog.SchemaVersion != 1) errors.Add("SchemaVersion must be 1.");
        Text(catalog.CatalogVersion, 64, "CatalogVersion", errors);
        // The comparison is ordinal, so "inr" is rejected, unlike the codes and periods, which
        // ignore case.
        if (!string.Equals(catalog.Currency, "INR", StringComparison.Ordinal)) errors.Add("Currency must be INR.");
        // Basis points are hundredths of a percent, so 1800 is 18% and 10000 is the ceiling of
        // 100%.
        if (catalog.TaxRateBasisPoints is < 0 or > 10_000) errors.Add("TaxRateBasisPoints must be between 0 and 10000.");
        if (!BillingPeriods.Contains(catalog.DefaultBillingPeriod)) errors.Add("DefaultBillingPeriod is not supported.");
        Range(catalog.TrialDays, 0, 365, "TrialDays", errors);
        Range(catalog.GraceDays, 0, 90, "GraceDays", errors);
        Range(catalog.OfflineLeaseDays, 1, 30, "OfflineLeaseDays", errors);
        Text(catalog.SupportContactLabel, 80, "SupportContactLabel", errors);
        var support = catalog.Support;
        if (support is not null)
        {
            // Pairs each link with its name so one loop can report which link failed. A null link
            // is skipped, which makes every link optional.
            foreach (var (name, value) in new[]
            {
                ("WebsiteUrl", support.WebsiteUrl),
                ("PricingUrl", support.PricingUrl),
                ("YouTubeUrl", support.YouTubeUrl)
            })
            {
                if (value is not null && !SupportLinkPolicy.IsAllowedWebUrl(value))
                    errors.Add($"Support {name} must be an HTTPS URL without credentials.");
            }
            if (support.RemoteSupportDownloadUrl is not null
                && !SupportLinkPolicy.IsAllowedAnyDeskDownloadUrl(support.RemoteSupportDownloadUrl))
                errors.Add("Support RemoteSupportDownloadUrl must be an official AnyDesk HTTPS page.");
            // Phone numbers shown in the app are international. A local placeholder would be
            // "published" on a screen that can place the call, which is worse than saying nothing.
            foreach (var (name, value) in new[]
            {
                ("Phone", support.Phone),
                ("WhatsApp", support.WhatsApp)
            })
            {
                if (value is not null && !IsE164(value))
                    errors.Add($"Support {name} must be an international number such as +911234567890.");
            }
            // A null email is allowed. A present one fails if it is over 120 characters, has no
            // '@', starts or ends with '@', or contains whitespace. "a@b" passes; "@b" and "a@"
            // fail.
            if (support.Email is not null
                && (support.Email.Length > 120 || support.Email.IndexOf('@') < 1
                    || support.Email.IndexOf('@') == support.Email.Length - 1
                    || support.Email.Any(char.IsWhiteSpace)))
                errors.Add("Support Email must be a plain email address.");
        }

        if (catalog.Features.Count == 0) errors.Add("At least one feature is required.");
        if (catalog.Plans.Count == 0) errors.Add("At least one plan is required.");

        var featureCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var feature in catalog.Features)
        {
            Code(feature.Code, "Feature code", errors);
            if (!featureCodes.Add(feature.Code)) errors.Add($"Duplicate feature code '{feature.Code}'.");
            Text(feature.DisplayName, 100, $"Feature '{feature.Code}' display name", errors);
            Text(feature.Description, 300, $"Feature '{feature.Code}' description", errors);
        }

        var planCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Two plans sharing a SortOrder are reported even when everything else about them differs.
        var sortOrders = new HashSet<int>();
        foreach (var plan in catalog.Plans)
        {
            Code(plan.Code, "Plan code", errors);
            if (!planCodes.Add(plan.Code)) errors.Add($"Duplicate plan code '{plan.Code}'.");
            if (!sortOrders.Add(plan.SortOrder)) errors.Add($"Duplicate plan SortOrder '{plan.SortOrder}'.");
            if (!Editions.Contains(plan.Edition)) errors.Add($"Plan '{plan.Code}' has an unsupported edition.");
            if (!PurchaseModes.Contains(plan.PurchaseMode)) errors.Add($"Plan '{plan.Code}' has an unsupported PurchaseMode.");
            Text(plan.DisplayName, 100, $"Plan '{plan.Code}' display name", errors);
            Text(plan.Tagline, 160, $"Plan '{plan.Code}' tagline", errors);
            Text(plan.Description, 500, $"Plan '{plan.Code}' description", errors);
            Text(plan.CallToActionLabel, 80, $"Plan '{plan.Code}' call to action", errors);
            if (plan.Badge is not null && plan.Badge.Length > 60)
                errors.Add($"Plan '{plan.Code}' badge is too long.");
            Range(plan.MaximumDevices, 1, 100, $"Plan '{plan.Code}' MaximumDevices", errors);
            Range(plan.MaximumFirms, 1, 100, $"Plan '{plan.Code}' MaximumFirms", errors);
            // A coming-soon plan may still be listed, but it must not be marked as open to new
            // sales.
            if (plan.AvailableForNewSales && string.Equals(plan.PurchaseMode, "coming-soon", StringComparison.OrdinalIgnoreCase))
                errors.Add($"Plan '{plan.Code}' cannot be available while its PurchaseMode is coming-soon.");
            // Edition and flag must agree both ways. An "offline" plan with RequiresCloudAccount
            // true fails, and so does a "cloud-linked" plan with it false.
            if (plan.RequiresCloudAccount != string.Equals(plan.Edition, "cloud-linked", StringComparison.OrdinalIgnoreCase))
                errors.Add($"Plan '{plan.Code}' edition and RequiresCloudAccount disagree.");

            // Built per plan, so two plans may each carry an annual row. Only a repeat inside one
            // plan is reported.
            var billingPeriods = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var price in plan.Prices)
            {
                if (!BillingPeriods.Contains(price.BillingPeriod)) errors.Add($"Plan '{plan.Code}' has an unsupported billing period.");
                if (!billingPeriods.Add(price.BillingPeriod)) errors.Add($"Plan '{plan.Code}' repeats billing period '{price.BillingPeriod}'.");
                if (price.AmountPaise is < 0) errors.Add($"Plan '{plan.Code}' has a negative price.");
                if (price.AmountPaise is null && !price.ContactForPrice) errors.Add($"Plan '{plan.Code}' must mark a missing price as ContactForPrice.");
                if (price.AmountPaise is not null && price.ContactForPrice) errors.Add($"Plan '{plan.Code}' cannot publish a price and ContactForPrice together.");
            }
            // The default period must appear among this plan's rows. With a default of "annual", a
            // plan without an annual row fails.
            if (!billingPeriods.Contains(catalog.DefaultBillingPeriod))
                errors.Add($"Plan '{plan.Code}' has no default billing-period price.");

            var included = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var featureCode in plan.FeatureCodes)
            {
                if (!included.Add(featureCode)) errors.Add($"Plan '{plan.Code}' repeats feature '{featureCode}'.");
                if (!featureCodes.Contains(featureCode)) errors.Add($"Plan '{plan.Code}' references unknown feature '{featureCode}'.");
            }
            if (plan.RequiresCloudAccount && !included.Contains("cloud-sync"))
                errors.Add($"Cloud plan '{plan.Code}' must include cloud-sync.");
            if (!plan.RequiresCloudAccount && included.Contains("cloud-sync"))
                errors.Add($"Offline plan '{plan.Code}' cannot include cloud-sync.");

            var products = plan.ProductEntitlements ?? Array.Empty<string>();
            foreach (var product in products)
            {
                if (!CloudProductEntitlements.All.Contains(product))
                    errors.Add($"Plan '{plan.Code}' names unknown product entitlement '{product}'.");
            }
            // Reported separately from unknown names, so a list with two valid products still
            // fails here.
            if (products.Count > 1)
                errors.Add($"Plan '{plan.Code}' must name one cloud product: mobile, desktop-cloud or mobile-and-desktop.");
            if (!plan.RequiresCloudAccount && products.Count > 0)
                errors.Add($"Offline plan '{plan.Code}' cannot carry a cloud product entitlement.");
            // Receives the already-defaulted product list so it can match priced devices against
            // the single product.
            DevicePrices(plan, catalog.DefaultBillingPeriod, products, errors);
            FirmPrices(plan, errors);

            if (plan.AnnualAiFeePaise is < 0) errors.Add($"Plan '{plan.Code}' has a negative AnnualAiFeePaise.");
            // A null or zero AI fee skips this check, since a lifted null > 0 is false. With a fee
            // of 1, any monthly device or firm row is reported.
            if (plan.AnnualAiFeePaise > 0 && ((plan.DevicePrices ?? Array.Empty<SubscriptionDevicePriceResponse>())
                    .Any(x => string.Equals(x.BillingPeriod, "monthly", StringComparison.OrdinalIgnoreCase))
                || (plan.AdditionalFirmPrices ?? Array.Empty<SubscriptionFirmPriceResponse>())
                    .Any(x => string.Equals(x.BillingPeriod, "monthly", StringComparison.OrdinalIgnoreCase))))
                errors.Add($"AI plan '{plan.Code}' cannot offer monthly pricing.");
        }

        return errors;
    }

    /// <summary>
    /// Runs the full validation and discards the messages, so it costs as much as Validate.
    /// </summary>
    public static bool IsValid(SubscriptionPlanCatalogResponse catalog) => Validate(catalog).Count == 0;

    /// <summary>
    /// Applies the same length and pattern test as Code, but as a yes/no answer with no message.
    /// </summary>
    public static bool IsWellFormedCode(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 64 && CodePattern.IsMatch(value);

    private static void DevicePrices(SubscriptionPlanResponse plan, string defaultPeriod,
        IReadOnlyList<string> products, ICollection<string> errors)
    {
        // A null list is treated the same as an empty one.
        var prices = plan.DevicePrices ?? Array.Empty<SubscriptionDevicePriceResponse>();
        // A plan with no device prices sells no seat at all: the wire contract treats the field
        // as optional precisely so an older build can still read a newer catalogue.
        if (prices.Count == 0) return;

        // Keys are "kind/period", for example "desktop/annual". The comparer ignores case, so
        // "Desktop/Annual" counts as a repeat.
        var pairs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var kinds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var price in prices)
        {
            // Only supported kinds enter the kinds set, so a row with an unknown kind is reported
            // once here. It is then skipped by the default-period and product checks.
            if (!SubscriptionDeviceKinds.All.Contains(price.DeviceKind))
                errors.Add($"Plan '{plan.Code}' prices an unsupported device kind '{price.DeviceKind}'.");
            else kinds.Add(price.DeviceKind);
            if (!SubscriptionBillingPeriods.All.Contains(price.BillingPeriod))
                errors.Add($"Plan '{plan.Code}' prices an unsupported billing period '{price.BillingPeriod}'.");
            if (!pairs.Add(price.DeviceKind + "/" + price.BillingPeriod))
                errors.Add($"Plan '{plan.Code}' repeats the {price.DeviceKind} {price.BillingPeriod} price.");
            // Zero counts as failing, just like a negative amount.
            if (price.FirstDevicePaise <= 0)
                errors.Add($"Plan '{plan.Code}' {price.DeviceKind} {price.BillingPeriod} price must be above zero.");
            // Only an extra device is discounted, and never for more than the first device costs:
            // a "discount" that can exceed the full price would be a reverse sale.
            if (price.AdditionalDevicePaise is { } additional
                && (additional <= 0 || additional > price.FirstDevicePaise))
                errors.Add($"Plan '{plan.Code}' extra-{price.DeviceKind} price must be above zero and no more "
                    + "than the first device's.");
            // With MaximumDevices 3, every row needs an extra-device price. With MaximumDevices 1,
            // the extra price may be left out.
            if (price.AdditionalDevicePaise is null && plan.MaximumDevices > 1)
                errors.Add($"Plan '{plan.Code}' covers more than one device, so its {price.DeviceKind} "
                    + $"{price.BillingPeriod} price needs an extra-device price.");
        }
        // Each kind that is priced at some period also needs a default-period row. A plan with
        // only a monthly desktop row and an "annual" default fails.
        foreach (var kind in kinds)
        {
            if (!prices.Any(x => string.Equals(x.DeviceKind, kind, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.BillingPeriod, defaultPeriod, StringComparison.OrdinalIgnoreCase)))
                errors.Add($"Plan '{plan.Code}' has no {defaultPeriod} {kind} price.");
        }

        if (!plan.RequiresCloudAccount)
        {
            if (kinds.Contains(SubscriptionDeviceKinds.Mobile))
                errors.Add($"Offline plan '{plan.Code}' cannot sell phones: the phone app works from cloud books.");
            // Offline plans stop here, so the product-matching check below applies only to cloud
            // plans.
            return;
        }
        // For one product the kinds priced must equal the kinds it grants. A mobile-only plan that
        // also sold desktop seats, or a both-products plan that forgot the phone price, would be
        // selling seats that cannot do what the plan says.
        if (products.Count != 1 || !CloudProductEntitlements.All.Contains(products[0])) return;
        // Reached only with exactly one known product, so the lookup always reads a recognised
        // entitlement.
        var access = CloudProductAccess.From(products);
        // Fails if the product's access grants mobile but no mobile row is priced, or if a desktop
        // row is priced without desktop-cloud access.
        if (access.Mobile != kinds.Contains(SubscriptionDeviceKinds.Mobile)
            || access.DesktopCloud != kinds.Contains(SubscriptionDeviceKinds.Desktop))
            errors.Add($"Plan '{plan.Code}' must price exactly the devices its product '{products[0]}' grants.");
    }

    private static void FirmPrices(SubscriptionPlanResponse plan, ICollection<string> errors)
    {
        // A null IncludedFirms skips this check. With MaximumFirms 5, values from 1 to 5 pass and
        // 0 or 6 fail.
        if (plan.IncludedFirms is { } included && (included < 1 || included > plan.MaximumFirms))
            errors.Add($"Plan '{plan.Code}' IncludedFirms must be between 1 and its MaximumFirms.");
        var prices = plan.AdditionalFirmPrices ?? Array.Empty<SubscriptionFirmPriceResponse>();
        var periods = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var price in prices)
        {
            if (!SubscriptionBillingPeriods.All.Contains(price.BillingPeriod))
                errors.Add($"Plan '{plan.Code}' prices extra firms for an unsupported billing period.");
            // The comparer ignores case, so "annual" and "Annual" count as the same period.
            if (!periods.Add(price.BillingPeriod))
                errors.Add($"Plan '{plan.Code}' repeats the {price.BillingPeriod} extra-firm price.");
            if (price.AdditionalFirmPaise <= 0)
                errors.Add($"Plan '{plan.Code}' extra-firm price must be above zero.");
        }
        // An extra-firm price only makes sense while there is a firm above the included count.
        if (prices.Count > 0 && (plan.IncludedFirms ?? 1) >= plan.MaximumFirms)
            errors.Add($"Plan '{plan.Code}' prices extra firms but already includes its maximum.");
    }

    /// <summary>
    /// A null or blank value is reported with empty quotes inside the message.
    /// </summary>
    private static void Code(string? value, string label, ICollection<string> errors)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 64 || !CodePattern.IsMatch(value))
            errors.Add($"{label} '{value}' must be a lowercase kebab-case value up to 64 characters.");
    }

    /// <summary>An international number in E.164 form: a plus sign and 8 to 15 digits.</summary>
    public static bool IsE164(string value) =>
        Regex.IsMatch(value, "^\\+[1-9][0-9]{7,14}$");

    /// <summary>
    /// Whitespace-only text counts as missing. The maximum is inclusive: a 100-character name
    /// passes a limit of 100.
    /// </summary>
    private static void Text(string? value, int maximum, string label, ICollection<string> errors)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximum)
            errors.Add($"{label} is required and cannot exceed {maximum} characters.");
    }

    /// <summary>
    /// Both bounds are inclusive, so OfflineLeaseDays of 1 and 30 pass while 0 and 31 fail.
    /// </summary>
    private static void Range(int value, int minimum, int maximum, string label, ICollection<string> errors)
    {
        if (value < minimum || value > maximum) errors.Add($"{label} must be between {minimum} and {maximum}.");
    }
}
