/*
 * Represents one successful owner sign-in to the cloud for a single firm, keeping the account,
 * firm, normalized origin, identifier, display name and a hash of the password. The constructor is
 * private, so FromResponse is the only way to build one, and it returns null for any response that
 * is not a plain single-firm Owner login. Matches accepts a later origin and firm only while the
 * proof has not been consumed. Consume marks it spent for good, because nothing sets the flag
 * back.
 */
using System;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;
public sealed class CloudOwnerLoginProof
{
    public Guid AccountId { get; }
    public Guid FirmId { get; }
    public string Origin { get; }
    public string Identifier { get; }
    public string DisplayName { get; }
    internal object Gate { get; } = new();
    internal bool IsCurrent => !_consumed;
    internal string PasswordHash { get; }
    bool _consumed;

    internal void Consume() => _consumed = true;

    CloudOwnerLoginProof(Guid accountId, CloudFirmChoice firm, string origin, string identifier, string displayName, string password)
    {
        AccountId = accountId;
        FirmId = firm.FirmId;
        Origin = origin;
        Identifier = identifier;
        DisplayName = displayName;
        // Only the hash from LocalPasswordVerifier.HashCloudOwner is kept, never the plain
        // password.
        PasswordHash = LocalPasswordVerifier.HashCloudOwner(password);
    }

    internal static CloudOwnerLoginProof? FromResponse(
        CloudLoginResponse login, string origin, string identifier, string password)
    {
        // Any pending firm choice, forced password change, missing tokens, empty account or firm
        // id, non-Owner role, blank password, or identifier shorter than 3 or longer than 50
        // characters gives null.
        if (login.RequiresFirmSelection || login.PasswordChangeRequired || login.Tokens is null
            || login.OwnerAccountId is not { } accountId || accountId == Guid.Empty
            || login.Firms.Count != 1 || login.Firms[0].Role != "Owner" || login.Firms[0].FirmId == Guid.Empty
            || string.IsNullOrWhiteSpace(password)
            || identifier.Length is < 3 or > 50)
        {
            return null;
        }
        // An origin that NormalizeOrigin rejects also gives null.
        var normalized = CloudFirmLinkService.NormalizeOrigin(origin);
        return normalized is null ? null : new CloudOwnerLoginProof(
            accountId, login.Firms[0], normalized, identifier,
            string.IsNullOrWhiteSpace(login.OwnerDisplayName) ? identifier : login.OwnerDisplayName.Trim(), password);
    }

    /// <summary>
    /// The incoming origin is normalized the same way before an ordinal, case-insensitive compare.
    /// </summary>
    public bool Matches(string origin, Guid firmId)
        => IsCurrent && FirmId == firmId &&
           string.Equals(Origin, CloudFirmLinkService.NormalizeOrigin(origin), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns only the type name, so string formatting never writes the ids or the hash.
    /// </summary>
    public override string ToString() => nameof(CloudOwnerLoginProof);
}
