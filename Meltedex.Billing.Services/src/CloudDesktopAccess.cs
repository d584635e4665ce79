namespace Meltedex.Billing.Services;

/// <summary>The desktop's view of the cloud lease: which tier applies and how long it runs.
/// <c>FullAccessUntilUtc</c> is the cloud-stamped deadline reads report;
/// <c>ReadOnlyUntilUtc</c> is the end of the read-only grace window.</summary>
public sealed record CloudDesktopAccess(
    CloudDesktopAccessState State,
    CloudDesktopAccessSource Source,
    DateTime? FullAccessUntilUtc,
    DateTime? ReadOnlyUntilUtc)
{
    /// <summary>Not linked to a cloud firm: nothing is overridden — the local free
    /// tier and the paid-intake gate stand as today.</summary>
    public static readonly CloudDesktopAccess NotCloudLinked
        = new(CloudDesktopAccessState.NotCloudLinked, CloudDesktopAccessSource.None, null, null);
}
