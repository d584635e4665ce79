namespace Meltedex.Billing.Services;

/// <summary>
/// Presentation fact for the local master copy. It is deliberately a pure
/// value (no framework, no connectivity call).
/// </summary>
public sealed record CloudCopyStatus(
    CloudCopyTone Tone,
    string Headline,
    string Detail,
    string Tooltip,
    bool SafeToLoseSinceGoLive,
    DateTime? LiveSinceUtc);
