/*
 * The steps and outcomes of the cloud account workflows: a lease renewal attempt, a check of the
 * signed desktop entitlement, the password reset by text message, the phone sign-up, and the
 * action a plan card offers.
 */
namespace Meltedex.Billing.Services;

/// <summary>What one RenewIfDueAsync call did.</summary>
public enum CloudLeaseRenewalOutcome
{
    NotLinked,
    NotDue,
    Throttled,
    SignInRequired,
    Failed,
    Renewed,
}

/// <summary>What a signed desktop entitlement allows.</summary>
public enum DesktopEntitlementState
{
    /// <summary>No entitlement is held.</summary>
    None,
    /// <summary>The envelope failed a signature, binding or time check.</summary>
    Invalid,
    Full,
    ReadOnly,
    /// <summary>The cloud issued it without full access: the subscription itself is not active.</summary>
    Subscription,
    Expired,
}

public enum CloudPasswordResetStep
{
    Closed,
    RequestCode,
    ConfirmCode,
}

/// <summary>Where the phone sign-up stands.</summary>
public enum NativeSignupStep
{
    MobileNumber,
    ConfirmSms,
    BusinessProfile,
    SigningUp,
    Ready,
    NeedsSupport,
}

/// <summary>The button a plan card offers.</summary>
public enum PlanActionKind
{
    CurrentPlan,
    RenewLicense,
    ComingSoon,
    ContactSupport,
    LinkCloud,
}
