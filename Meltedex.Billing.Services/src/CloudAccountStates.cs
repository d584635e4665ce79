/*
 * The states the Cloud Account screen and its notices read: how this PC stands with its cloud
 * firm, how far the opening copy has got, what billing access the cloud grants, which problem
 * leads the account card, and the trial and licence stages a notice is raised for.
 */
namespace Meltedex.Billing.Services;

/// <summary>How this PC stands with the cloud firm it keeps the books of.</summary>
public enum CloudConnectionState
{
    /// <summary>No cloud firm, not even a half-finished link.</summary>
    NotLinked,
    /// <summary>A link was begun but never confirmed.</summary>
    SetupIncomplete,
    /// <summary>Linked, but the stored sign-in is gone, expired or unreadable.</summary>
    SessionExpired,
    /// <summary>Linked and holding a live access token.</summary>
    LinkedSessionReady,
    /// <summary>Linked and signed in, with no contact since this app started.</summary>
    LinkedNotChecked,
    /// <summary>The status itself could not be read on this PC.</summary>
    Unavailable,
}

/// <summary>How far the firm's opening copy into the cloud has got.</summary>
public enum CloudOnboardingStage
{
    NotLinked,
    /// <summary>Linked, no opening checkpoint started.</summary>
    NotStarted,
    /// <summary>The checkpoint's commands are on their way and none was refused.</summary>
    Uploading,
    /// <summary>Some checkpoint commands were refused or failed.</summary>
    NeedsAttention,
    /// <summary>The firm is live in the cloud.</summary>
    Active,
}

/// <summary>What billing access the cloud grants this PC right now.</summary>
public enum CloudDesktopAccessState
{
    NotCloudLinked,
    /// <summary>Access has not been checked yet.</summary>
    Unknown,
    Full,
    ReadOnly,
    Expired,
}

/// <summary>Which record the access decision came from.</summary>
public enum CloudDesktopAccessSource
{
    None,
    Entitlement,
    Lease,
    Subscription,
}

/// <summary>The problem the account card leads with; the order of the list is in CloudAccountView.</summary>
public enum CloudAccountLead
{
    NotConnected,
    SetupIncomplete,
    StaffPassword,
    SignIn,
    Opening,
    Refused,
    ReceivingStopped,
    Offline,
    Access,
    YearEnd,
    Waiting,
    UpToDate,
    Linked,
}

/// <summary>The stage of a cloud trial a notice is raised for.</summary>
public enum CloudTrialStage
{
    None,
    EndingSoon,
    ReadOnly,
    Closed,
}

/// <summary>The stage of this PC's cloud licence a notice is raised for.</summary>
public enum CloudLeaseStage
{
    None,
    EndingSoon,
    ReadOnly,
    Expired,
}
