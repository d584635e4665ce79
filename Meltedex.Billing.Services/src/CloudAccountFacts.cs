using System.Linq;

namespace Meltedex.Billing.Services;

/// <summary>
/// What the account card's triage reads. Fed by the UI, from reads it already
/// holds; CloudAccountView performs no I/O.
/// </summary>
public sealed record CloudAccountFacts(
    CloudConnectionState? State,
    bool NeedsSignIn,
    bool StaffPasswordOwed,
    CloudOnboardingStage Onboarding,
    int Refused,
    string? InboundFailureCode,
    int Outstanding,
    bool UpToDate,
    string? LastErrorCode,
    CloudDesktopAccessState? Access,
    System.DateTime? LeaseEndsUtc,
    bool YearEndDue,
    System.DateTime NowUtc);
