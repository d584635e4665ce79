namespace Meltedex.Billing.Contracts;

/// <summary>
/// Posting-time numbering for V2: the series assignment and the confirmed <c>DocumentNumber</c>.
/// </summary>
public sealed record MobilePostingNumberV2(Guid SeriesAssignmentId, string DocumentNumber);
