/*
 * Prices one quote against a published catalogue and returns either a priced response or a coded
 * problem, never both. Quote runs its checks in a fixed order: plan, period, device counts, each
 * device kind's rate, then firms. The first failing check ends the quote. After that it builds the
 * lines: one first device, additional devices, extra firms and the per-firm AI fee. It sums them
 * into a subtotal, then applies tax either unwound from the subtotal or added onto it.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// Prices a quote from the published catalogue, using the exact numbers on the plan's
/// price page. No fallback is synthesised here: a row the page does not carry makes that
/// combination unavailable, so the checkout can never charge something the page did not show.
/// </summary>
public static class SubscriptionQuoteCalculator
{
    public static SubscriptionQuoteResult Quote(
        SubscriptionPlanCatalogResponse catalog,
        SubscriptionQuoteRequest request)
    {
        // The requested code is trimmed and matched without regard to case, and the first matching
        // plan wins.
        var plan = catalog.Plans.FirstOrDefault(x => string.Equals(
            x.Code,
            request.PlanCode?.Trim(),
            StringComparison.OrdinalIgnoreCase));
        if (plan is null)
        {
            return Fail("unknown_plan", "There is no plan with that code.");
        }

        if (!plan.AvailableForNewSales)
        {
            return Fail("plan_not_for_sale", "This plan is not on sale.");
        }

        // The period is lowered, so "Annual" matches, and a missing period becomes empty before
        // the set check.
        var period = request.BillingPeriod?.Trim().ToLowerInvariant() ?? string.Empty;
        if (!SubscriptionBillingPeriods.All.Contains(period))
        {
            return Fail("unknown_period", "The billing period must be annual or monthly.");
        }

        // AI is sold yearly only.
        if (plan.AnnualAiFeePaise is > 0 && period == "monthly")
        {
            return Fail("period_not_available", "AI plans are not sold monthly.");
        }

        if (request.Desktops < 0 || request.Phones < 0)
        {
            return Fail("invalid_quantity", "Device counts cannot be negative.");
        }

        // One product covers desktops and phones alike, so a device is either.
        long devices = (long)request.Desktops + request.Phones;
        // The counts are summed as long so that two large ints cannot overflow, and a zero here
        // means both counts are zero.
        if (devices == 0)
        {
            return Fail("no_devices", "Choose at least one desktop or phone.");
        }

        if (devices > plan.MaximumDevices)
        {
            return Fail(
                "too_many_devices",
                $"This plan covers up to {plan.MaximumDevices} device(s). For more, contact Meltedex.");
        }

        var prices = plan.DevicePrices ?? [];
        var chosen = new List<(string Kind, int Quantity, SubscriptionDevicePriceResponse Price)>();
        // Desktops are checked before phones, so a request failing on both reports the desktop
        // problem, and desktop rows come first in the lines.
        foreach (var (kind, quantity) in new[]
        {
            ("desktop", request.Desktops),
            ("mobile", request.Phones),
        })
        {
            if (quantity == 0)
            {
                continue;
            }

            // A kind missing from the plan altogether gets its own error, separate from a kind
            // that exists but has no row for this period.
            if (!prices.Any(x => string.Equals(x.DeviceKind, kind, StringComparison.OrdinalIgnoreCase)))
            {
                return Fail(
                    "device_kind_not_in_plan",
                    kind == "desktop"
                        ? "This plan has no desktops."
                        : "This plan has no phones.");
            }

            var rate = prices.FirstOrDefault(x =>
                string.Equals(x.DeviceKind, kind, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.BillingPeriod, period, StringComparison.OrdinalIgnoreCase));
            if (rate is null)
            {
                return Fail("period_not_available",
                    $"This plan is not sold {Named(period)}.");
            }

            if (!rate.AvailableForNewSales)
            {
                return Fail(
                    "period_not_on_sale",
                    $"{Capital(Named(period))} billing is not on sale yet.");
            }

            chosen.Add((kind, quantity, rate));
        }

        // A plan that does not state its included firms is treated as including one.
        var firmIncluded = plan.IncludedFirms ?? 1;
        if (request.Firms < 1 || request.Firms > plan.MaximumFirms)
        {
            return Fail("firms_out_of_range", $"This plan covers 1 to {plan.MaximumFirms} firm(s).");
        }

        // With 3 firms requested and 1 included, 2 extra firms are charged. A request within the
        // included count charges none and needs no firm rate.
        var extraFirms = Math.Max(0, request.Firms - firmIncluded);
        SubscriptionFirmPriceResponse? firmRate = null;
        if (extraFirms > 0)
        {
            firmRate = plan.AdditionalFirmPrices?.FirstOrDefault(x =>
                string.Equals(x.BillingPeriod, period, StringComparison.OrdinalIgnoreCase));
            if (firmRate is null)
            {
                return Fail("period_not_available",
                    $"Extra firms are not sold {Named(period)}.");
            }

            if (!firmRate.AvailableForNewSales)
            {
                return Fail(
                    "period_not_on_sale",
                    $"{Capital(Named(period))} billing is not on sale yet.");
            }
        }

        // The kind with the biggest first-device rate carries the first device.
        var biggestRate = chosen
            .OrderByDescending(x => x.Price.FirstDevicePaise)
            .ThenBy(x => x.Kind == "desktop" ? 0 : 1)
            .First().Kind;
        var lines = new List<SubscriptionQuoteLine>();
        long devicesTotal = 0;
        foreach (var (kind, quantity, price) in chosen)
        {
            var remaining = quantity;
            // Only the kind chosen above gets a "first" line. Every device of the other kind is
            // charged at its additional rate, and ties favour desktop.
            if (kind == biggestRate)
            {
                lines.Add(new SubscriptionQuoteLine(
                    kind,
                    "first",
                    1,
                    price.FirstDevicePaise,
                    price.FirstDevicePaise));
                remaining -= 1;
            }

            if (remaining > 0)
            {
                // Only a plan documented to allow many of a kind carries this rate.
                if (price.AdditionalDevicePaise is not { } additionalRate)
                {
                    // A kind with no additional rate allows exactly one device of that kind on the
                    // first-device line. Two phones there, or one phone on a plan whose desktop
                    // carries the first-device line, fail here.
                    return Fail(
                        "too_many_devices",
                        $"This plan does not sell more than one {(kind == "desktop" ? "desktop" : "phone")}.");
                }

                lines.Add(new SubscriptionQuoteLine(
                    kind,
                    "additional",
                    remaining,
                    additionalRate,
                    additionalRate * remaining));
            }

            // This prices every device at its first-device rate, so the figure passed on is that
            // amount minus the device lines. For 3 desktops at 1000 first and 600 additional, that
            // is 3000 - 2200 = 800.
            devicesTotal += price.FirstDevicePaise * quantity;
        }

        // This is taken before the firm and AI lines are added, so it covers devices only.
        var devicesLineTotal = lines.Sum(x => x.AmountPaise);
        if (firmRate is not null)
        {
            lines.Add(new SubscriptionQuoteLine(
                "firm",
                "additional",
                extraFirms,
                firmRate.AdditionalFirmPaise,
                firmRate.AdditionalFirmPaise * extraFirms));
        }

        // AI is part of the plan: it is priced per firm on an "included" line.
        if (plan.AnnualAiFeePaise is > 0)
        {
            // The fee counts every requested firm, included ones too, so 3 firms at 500 gives
            // 1500.
            lines.Add(new SubscriptionQuoteLine(
                "ai",
                "included",
                request.Firms,
                plan.AnnualAiFeePaise.Value,
                plan.AnnualAiFeePaise.Value * request.Firms));
        }

        // The page prices the plus-VAT figure and derives the inclusive one by adding
        // VAT, so an inclusive-price catalogue unwinds the number it actually charges
        // back to the plus-VAT figure.
        var subtotal = lines.Sum(x => x.AmountPaise);
        // The rate is in basis points, so it is divided against 10000.
        var taxRate = catalog.TaxRateBasisPoints;
        long totalPlusTax;
        long totalInclusive;
        long tax;
        if (catalog.PriceIncludesTax)
        {
            totalInclusive = subtotal;
            // With a subtotal of 11800 and a rate of 1800, the plus-tax figure is 11800 × 10000 /
            // 11800 = 10000 and the tax is 1800. Tax is taken as the difference, so the two parts
            // always add back to the subtotal.
            totalPlusTax = (long)Math.Round(
                subtotal * 10000m / (10000m + taxRate),
                MidpointRounding.AwayFromZero);
            tax = totalInclusive - totalPlusTax;
        }
        else
        {
            totalPlusTax = subtotal;
            // With a subtotal of 10000 and a rate of 1800, the tax is 1800 and the inclusive total
            // is 11800.
            tax = (long)Math.Round(
                subtotal * taxRate / 10000m,
                MidpointRounding.AwayFromZero);
            totalInclusive = totalPlusTax + tax;
        }

        // The same /12 the page quotes against the inclusive total.
        var monthlyInclusive = period == "annual"
            ? (long)Math.Round(totalInclusive / 12m, MidpointRounding.AwayFromZero)
            : totalInclusive;

        var response = new SubscriptionQuoteResponse(
            catalog.CatalogVersion,
            plan.Code,
            period,
            request.Desktops,
            request.Phones,
            request.Firms,
            lines,
            subtotal,
            devicesTotal - devicesLineTotal,
            catalog.PriceIncludesTax,
            taxRate,
            totalPlusTax,
            tax,
            totalInclusive,
            monthlyInclusive);

        return new SubscriptionQuoteResult(response, null);
    }

    /// <summary>
    /// Every early return goes through here, so a failed result carries a problem and no response.
    /// </summary>
    private static SubscriptionQuoteResult Fail(string code, string message) =>
        new(null, new SubscriptionQuoteProblem(code, message));

    /// <summary>
    /// Any period other than monthly is worded as "yearly".
    /// </summary>
    private static string Named(string period) =>
        period == "monthly" ? "monthly" : "yearly";

    private static string Capital(string text) => char.ToUpperInvariant(text[0]) + text[1..];
}
