/*
 * Verifies entitlement envelopes through DesktopEntitlementVerifier, using this device's
 * credential hash and a map of public roots. Keep checks an envelope against the server's time and
 * saves it only if it is not Invalid. Verify checks without saving. Check re-verifies whatever the
 * store holds, so a stored envelope is verified again on every read rather than trusted.
 * DesktopEntitlementRoots supplies a built-in map for callers to pass in.
 */
using System.Security.Cryptography;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;

/// <summary>
/// Trusts, persists and reads one device-bound cloud entitlement envelope.
/// It proves signer, credential, time and scope through the verifier, and never
/// mutates an accepted envelope.
/// </summary>
public sealed class DesktopEntitlementKeeper
{
    private readonly IDesktopEntitlementStore _store;
    /// <summary>
    /// Passed unchanged to the verifier on every call; it is null when the caller supplies no map.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string>? _roots;

    public DesktopEntitlementKeeper(IDesktopEntitlementStore store, IReadOnlyDictionary<string, string>? roots = null)
    {
        _store = store;
        _roots = roots;
    }

    /// <summary>
    /// Hashes the decoded credential bytes, not the base64 text. The result is 64 uppercase hex
    /// characters, or null for blank or non-base64 input.
    /// </summary>
    public static string? CredentialSha256(string deviceCredential)
    {
        if (string.IsNullOrWhiteSpace(deviceCredential))
        {
            return null;
        }

        // A malformed credential matches no entitlement; there is no fallback.
        try
        {
            return Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(deviceCredential)));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public DesktopEntitlementCheck Keep(
        string cloudOrigin, Guid cloudFirmId, Guid deviceId, string deviceCredential,
        DesktopEntitlementEnvelope envelope, DateTimeOffset serverUtc)
    {
        // Verification comes first, so a rejected envelope never overwrites the last stored
        // decision.
        var check = Verify(cloudFirmId, deviceId, deviceCredential, envelope, serverUtc);
        // Only the Invalid state stops the save; every other state is stored and then returned.
        if (check.State == DesktopEntitlementState.Invalid)
        {
            return check;
        }

        try
        {
            _store.Save(cloudOrigin, cloudFirmId, deviceId, envelope);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed write reports Invalid with reason not-saved, even though the envelope
            // itself passed verification.
            return new DesktopEntitlementCheck(DesktopEntitlementState.Invalid, "not-saved");
        }
        return check;
    }

    /// <summary>
    /// Verifies a credential-bound response without persisting it. Only a response
    /// from a confirmed requester may replace the last accepted local decision.
    /// </summary>
    public DesktopEntitlementCheck Verify(
        Guid cloudFirmId, Guid deviceId, string deviceCredential,
        DesktopEntitlementEnvelope? envelope, DateTimeOffset trustedNow)
    {
        // A null envelope is refused here with reason missing, without calling the verifier.
        return envelope is null
            ? new DesktopEntitlementCheck(DesktopEntitlementState.Invalid, "missing")
            : DesktopEntitlementVerifier.Verify(
                envelope, cloudFirmId, deviceId, CredentialSha256(deviceCredential), trustedNow, _roots);
    }

    public DesktopEntitlementCheck Check(string cloudOrigin, Guid cloudFirmId, Guid deviceId, string deviceCredential, DateTimeOffset trustedNow)
    {
        // Unlike Verify, a missing or unreadable stored file reaches the verifier as null instead
        // of being refused here.
        return DesktopEntitlementVerifier.Verify(
            _store.Read(cloudOrigin, cloudFirmId, deviceId), cloudFirmId, deviceId,
            CredentialSha256(deviceCredential), trustedNow, _roots);
    }
}

/// <summary>
/// The outcome of every check: a state, a short reason code, and the entitlement when the verifier
/// supplies one.
/// </summary>
public sealed record DesktopEntitlementCheck(
    DesktopEntitlementState State,
    string Reason,
    DesktopEntitlementV1? Entitlement = null);

/// <summary>
/// Built-in public verification roots required by offline cloud entitlements.
/// Private signing PEM values, shop/device data and cloud credentials must never be
/// added here; a deployment may inject a different public-key map for tests or rotation.
/// </summary>
public static class DesktopEntitlementRoots
{
    /// <summary>
    /// The keys use an ordinal comparer, so key identifiers must match exactly, including letter
    /// case.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Trusted { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["root-v1"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEzfJ0fy1VteUQ9kaVchIizzXGD2ruh3VoRLiudzPV8yB9v0ywnqPZjyO6Qg5lTswTGQA0LeCN6Sup1T8bh3EcbA==",
        ["root-v2"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEFqsqLmfahteG4lYIN1y4OmK3FGVyUG19sf6vpOe8w36aAtvf1SRTG2UTbg3rA4W+JvQuKwBf2k90Ed0LSR6JlQ=="
    };
}
