/*
 * Defines the allowed subscription operation names and the record that asks for one on a firm,
 * carrying an expected version and a dry-run flag.
 */
namespace Meltedex.Billing.Contracts;

public static class CloudAdminSubscriptionOperations
{
    public const string ConvertToPaid = "convert-to-paid";
    public const string Renew = "renew";
    public const string ChangePlan = "change-plan";
    public const string ChangeDeviceLimit = "change-devices";
    public const string Suspend = "suspend";
    public const string Reactivate = "reactivate";

    /// <summary>
    /// Gathers every operation constant in one list, so an incoming Operation string can be checked
    /// against it.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        ConvertToPaid,
        Renew,
        ChangePlan,
        ChangeDeviceLimit,
        Suspend,
        Reactivate
    ];
}

/// <summary>
/// The trailing optional fields default to null, so a request can omit the ones its operation does
/// not use.
/// </summary>
public sealed record CloudAdminSubscriptionRequest(
    Guid FirmId,
    string Operation,
    string Reason,
    ulong ExpectedVersion,
    bool DryRun,
    string? PlanCode = null,
    DateOnly? EndsOn = null,
    int? MaximumDevices = null);
