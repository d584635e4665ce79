/*
 * The outcome of one permission check over a whole plan: one entry per step, in plan order, with
 * the modules it lacked and the measures dropped for the login, and whether the compose may run.
 */
namespace Meltedex.Billing.Services.Ask;

/// <summary>How far one step may run for this login.</summary>
public enum AskStepAccess
{
    Allowed,
    AllowedWithRestrictions,
    Denied,
    NotRunDependsOnDenied,
}

/// <summary>One step's share of the plan's permission.</summary>
public sealed record AskStepPermission(
    string StepId,
    AskStepAccess Access,
    IReadOnlyList<string> Missing,
    IReadOnlyList<string> Dropped);

/// <summary>The permission for a whole plan.</summary>
public sealed record AskPlanPermission(
    IReadOnlyList<AskStepPermission> Steps,
    bool ComposeAllowed);
