/*
 * Defines the states a session lookup can report, the stored session record, and a lookup result
 * pairing a state with an optional session. ToString prints only the firm id.
 */
namespace Meltedex.Billing.Services;

public enum CloudSessionState { None, Available, Expired, Uncertain, Damaged }
public sealed record CloudStoredSession(string CloudOrigin, Guid CloudFirmId, Guid DeviceId, string RefreshToken, DateTime RefreshTokenExpiresAtUtc, string AccountIdentifier)
{
    /// <summary>The refresh-token family the last refresh reported; kept in memory only.</summary>
    public string? SessionFamilyId { get; init; }
    public override string ToString() => $"{nameof(CloudStoredSession)}({CloudFirmId})";
}
public sealed record CloudSessionLookup(CloudSessionState State, CloudStoredSession? Session);
