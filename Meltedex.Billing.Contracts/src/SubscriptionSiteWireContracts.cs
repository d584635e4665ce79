using System.Collections.Generic;

namespace Meltedex.Billing.Contracts;

/// <summary>Measured devices a plan can be priced by, one price per kind.</summary>
public static class SubscriptionDeviceKinds
{
    /// A Windows computer: one machine a firm holds its books on.
    public const string Desktop = "desktop";
    /// A phone or tablet. Sold only alongside a cloud subscription.
    public const string Mobile = "mobile";

    /// <summary>Every device kind, in the order a prices screen shows them.</summary>
    public static readonly IReadOnlyList<string> All = [Desktop, Mobile];
}

/// <summary>How often a plan bills.</summary>
public static class SubscriptionBillingPeriods
{
    /// Charged once a year. The long-running prices on this site.
    public const string Annual = "annual";
    /// Charged once a month. Used by an introductory offer.
    public const string Monthly = "monthly";

    /// <summary>Every billing period a catalogue and a licence may name.</summary>
    public static readonly IReadOnlyList<string> All = [Annual, Monthly];
}

/// <summary>
/// One measured price inside one billing period. A plan carries one per kind of device it
/// is priced by, and may carry the same kind at more than one period: a monthly introductory
/// price and the annual price are two rows, not a rewrite of one.
/// </summary>
/// <param name="DeviceKind">Desktop or mobile.</param>
/// <param name="BillingPeriod">Annual or monthly.</param>
/// <param name="FirstDevicePaise">What the first device of this kind costs, and the whole
/// price of a single-device plan. Always above zero.</param>
/// <param name="AdditionalDevicePaise">What each device above the first costs, at the same
/// period. Null when the plan covers only one device of this kind. Never above the first
/// device's price: an extra device is a discount, not a surcharge.</param>
/// <param name="AvailableForNewSales">Whether NEW sales may use this measured price. Renewals
/// keep paying what their row said, so an introductory price can retire without changing what
/// current customers owe. Checked before a quote is given or a purchase is signed.</param>
public sealed record SubscriptionDevicePriceResponse(
    string DeviceKind,
    string BillingPeriod,
    long FirstDevicePaise,
    long? AdditionalDevicePaise,
    bool AvailableForNewSales);

/// <summary>
/// What a block of firms costs at one period. A plan carries one per period, mirroring its
/// device prices.
/// </summary>
/// <param name="BillingPeriod">Annual or monthly.</param>
/// <param name="AdditionalFirmPaise">What each firm the plan adds to its included ones costs,
/// at this period. Set on the plan's annual row only when the plan may be bought for several
/// firms. Always above zero: an included allowance already tops out at MaximumFirms, so a plan
/// that lets a firm be added must add its cost too.</param>
/// <param name="AvailableForNewSales">As on a device price.</param>
public sealed record SubscriptionFirmPriceResponse(
    string BillingPeriod,
    long AdditionalFirmPaise,
    bool AvailableForNewSales);
