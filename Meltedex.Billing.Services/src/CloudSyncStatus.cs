/*
 * Holds one immutable snapshot of outgoing queue counts, incoming pull state and credential flags,
 * and derives the display flags from them. The checks are layered: Outstanding adds the three
 * queue counts, EverythingSent requires that sum to be zero with no run active and NeedsAttention
 * false, and UpToDate adds the credential and pull conditions on top of EverythingSent. The
 * inbound and connection parameters have defaults, so a caller that knows only the outgoing state
 * can still build a snapshot that reports nothing wrong on the incoming side. Being a record,
 * equality compares every field.
 */
namespace Meltedex.Billing.Services;

/// <summary>
/// Write-side outbox + inbound-changefeed status. Surfaced via
/// ISettingsService so Settings can show "Cloud sync: 4 pending ·
/// 1 conflict".
///
/// Pending and conflicted counts derive from <see cref="SyncQueueEntity"/>;
/// InFlight, LastSuccessfulContactUtc, and LastErrorCode mirror what
/// <see cref="CloudSyncSettings"/> persists. RunActive and PausedForSignIn
/// are preload-or-timer state — the sync loop sets them in memory and
/// the port surfaces them.
///
/// NeedsAttention = failed or conflicted items OR paused-for-sign-in
/// OR an inbound failure.
/// The Settings row flips to the warning state when this is true; the
/// detail line uses the same numbers as the chip.
/// </summary>
public sealed record CloudSyncStatus(
    int Pending,
    int Retrying,
    int InFlight,
    int Conflicted,
    int Failed,
    DateTime? LastSuccessfulContactUtc,
    string? LastErrorCode,
    bool RunActive,
    bool PausedForSignIn,
    long InboundSequence = 0,
    DateTime? InboundLastPullAtUtc = null,
    bool InboundHasMore = false,
    string? InboundFailureCode = null,
    string? InboundFailureDetail = null,
    long? InboundFailureSequence = null,
    int InboundWaitingForUpdate = 0,
    bool Unreachable = false,
    bool NoCredentials = false)
{
    /// <summary>
    /// A snapshot with every count at zero and every flag off, spelled out in full even where the
    /// defaults already match. Tracing it through the properties gives Outstanding 0,
    /// NeedsAttention false and EverythingSent true. UpToDate is still false because
    /// InboundLastPullAtUtc is null, so an empty snapshot never claims the machine has pulled.
    /// </summary>
    public static readonly CloudSyncStatus Empty = new(
        Pending: 0,
        Retrying: 0,
        InFlight: 0,
        Conflicted: 0,
        Failed: 0,
        LastSuccessfulContactUtc: null,
        LastErrorCode: null,
        RunActive: false,
        PausedForSignIn: false,
        InboundSequence: 0,
        InboundLastPullAtUtc: null,
        InboundHasMore: false,
        InboundFailureCode: null,
        InboundFailureDetail: null,
        InboundFailureSequence: null,
        InboundWaitingForUpdate: 0,
        Unreachable: false,
        NoCredentials: false);

    /// <summary>Outbox rows pending, retrying, or in flight.</summary>
    public int Outstanding => Pending + Retrying + InFlight;

    /// <summary>
    /// True when something on this PC needs the user's attention (a
    /// conflicted or failed write, or the changefeed stopped because
    /// sign-in expired). A pull that is merely taking a while is not an
    /// attention item; a pull that hit an error is.
    /// </summary>
    public bool NeedsAttention => Conflicted > 0 || Failed > 0 || PausedForSignIn || InboundFailureCode != null;

    /// <summary>
    /// True when this PC has sent everything: nothing outstanding, no
    /// processing run in flight, no problem to surface. Says nothing
    /// about what the cloud has sent back — a usually-closed PC reads
    /// this immediately on open, before its first pull. This is the
    /// plain "all pushed" check; the Settings row uses <see cref="UpToDate"/>.
    /// </summary>
    public bool EverythingSent => Outstanding == 0 && !RunActive && !NeedsAttention;

    /// <summary>
    /// True when this PC holds everything it has been sent: everything
    /// it sent is through, credentials are present, AND it has completed
    /// a pull, received what the cloud has, and has nothing left waiting
    /// on something not here yet.
    /// </summary>
    public bool UpToDate => EverythingSent && !NoCredentials
                            && InboundLastPullAtUtc.HasValue && !InboundHasMore
                            && InboundWaitingForUpdate == 0;
}
