/*
 * Defines the offline trial: its plan, edition, length and fixed entitlements. Create builds a
 * trial payload, and ShapeError and IssuedInFuture check one that has been read back. Create and
 * ShapeError share the end-date rule and the Entitlements map, so the two must change together.
 */
using System.Linq;

namespace Meltedex.Billing.Core;

/// <summary>
/// What distinguishes the offline trial from every other activation key.
///
/// A trial is minted without the application ever running, so nothing in the
/// activation alone says it is one — a hand-written entitlement list must not
/// be able to lengthen it or unlock more than the trial grants.
/// </summary>
public static class OfflineTrialTerms
{
    /// <summary>
    /// Counted in calendar days including the issue day, so the end date is the issue date plus 29.
    /// </summary>
    public const int Days = 30;

    /// <summary>The signed planCode that names a trial key.</summary>
    public const string PlanCode = "desktop-offline-trial";

    /// <summary>The signed edition a trial runs under.</summary>
    public const string Edition = "Trial";

    /// <summary>
    /// The one shape a trial key is allowed to have: version 2, this plan and
    /// edition, a real end date no later than 30 days from the issue date,
    /// and the fixed minimal entitlement set. Checked after the signature
    /// only — an edited key fails the signature.
    /// </summary>
    public static string? ShapeError(LicensePayload payload)
    {
        if (payload.Version != 2
            || !string.Equals(payload.PlanCode, PlanCode, StringComparison.Ordinal)
            || !string.Equals(payload.Edition, Edition, StringComparison.Ordinal))
        {
            return "This trial key is not a Desktop Offline trial.";
        }

        // Only a four-digit year and two-digit month and day are accepted; a value with a time
        // part or any other layout fails.
        if (string.IsNullOrWhiteSpace(payload.ExpiresOn)
            || !DateOnly.TryParseExact(payload.ExpiresOn, "yyyy-MM-dd", out var expiresOn))
        {
            return "This trial key has no valid end date.";
        }

        // A Local time is converted; Utc and Unspecified times are read as UTC already.
        var issuedUtc = payload.IssuedUtc.Kind == DateTimeKind.Local
            ? payload.IssuedUtc.ToUniversalTime()
            : payload.IssuedUtc;
        // Issued on day D, a key may end on D + 29 at most, and D + 30 is refused. An earlier end
        // date is accepted.
        if (expiresOn > DateOnly.FromDateTime(issuedUtc).AddDays(Days - 1))
        {
            return $"This trial key is longer than {Days} days.";
        }

        var entitlements = payload.Entitlements;
        // The granted map must equal the trial set: the same count, every key known, and values
        // equal ignoring case. "TRUE" matches "true", but max-firms set to "5" fails.
        if (entitlements is null
            || entitlements.Count != Entitlements.Count
            || entitlements.Any(pair => !Entitlements.TryGetValue(pair.Key, out var value)
                                        || !string.Equals(value, pair.Value, StringComparison.OrdinalIgnoreCase)))
        {
            return "This trial key grants more than a trial.";
        }

        return null;
    }

    /// <summary>How far ahead of the present a key's issue time may lie:
    /// ordinary clock skew between machines sits well inside it.</summary>
    public static readonly TimeSpan IssuedInFutureTolerance = TimeSpan.FromDays(1);

    /// <summary>Whether a key was issued further ahead of the present than
    /// the tolerance allows. The present is the later of this PC's clock and
    /// the newest UTC time any caller has trusted, so a clock wound back
    /// after a key was trusted does not reject that key.</summary>
    public static bool IssuedInFuture(LicensePayload payload, DateTime utcNow, DateTime? lastTrustedUtc)
    {
        // Local times are converted; Utc and Unspecified times are taken as UTC.
        var current = utcNow.Kind == DateTimeKind.Local ? utcNow.ToUniversalTime() : utcNow;
        if (lastTrustedUtc is { } trusted)
        {
            var asUtc = trusted.Kind == DateTimeKind.Local ? trusted.ToUniversalTime() : trusted;
            // Only a later trusted time moves the present forward; an earlier one is ignored.
            if (asUtc > current)
            {
                current = asUtc;
            }
        }

        var issued = payload.IssuedUtc.Kind == DateTimeKind.Local
            ? payload.IssuedUtc.ToUniversalTime()
            : payload.IssuedUtc;
        // With the present at time T, a key issued at T plus 23 hours passes and one issued at T
        // plus 25 hours is reported. Exactly one day ahead still passes, because the test is
        // strictly greater.
        return issued > current + IssuedInFutureTolerance;
    }

    public static LicensePayload Create(string machineId, string customer, string licenseId, DateTime issuedUtc)
    {
        // Whitespace-only values count as missing.
        if (string.IsNullOrWhiteSpace(machineId) || string.IsNullOrWhiteSpace(customer) || string.IsNullOrWhiteSpace(licenseId))
        {
            throw new ArgumentException("Machine ID, customer and licence ID are required.");
        }

        // 20 hex characters is the Machine ID's whole shape, checked after
        // normalisation rather than by truncating whatever was handed in.
        var normalizedMachineId = OfflineLicense.NormalizeMachineId(machineId);
        if (normalizedMachineId.Length != 20
            || normalizedMachineId.Any(c => !Uri.IsHexDigit(c)))
        {
            throw new ArgumentException("Use the 20-character Machine ID shown by Meltedex on this PC.", nameof(machineId));
        }

        // Any time not marked Utc goes through ToUniversalTime, so an Unspecified time is treated
        // as local here.
        var issued = issuedUtc.Kind == DateTimeKind.Utc ? issuedUtc : issuedUtc.ToUniversalTime();
        // The end date comes from the UTC issue date, matching the bound ShapeError enforces. The
        // entitlements are a fresh copy, so the shared Entitlements map is never handed out.
        return new LicensePayload(
            2,
            licenseId,
            normalizedMachineId,
            customer.Trim(),
            Edition,
            issued,
            DateOnly.FromDateTime(issued).AddDays(Days - 1).ToString("yyyy-MM-dd"),
            null,
            PlanCode,
            null,
            new Dictionary<string, string>(Entitlements, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The base capabilities plus max-firms capped at 1; ShapeError demands exactly this map.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Entitlements { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["desktop-billing"] = "true",
        ["offline-billing"] = "true",
        ["inventory"] = "true",
        ["accounting-gst"] = "true",
        ["invoice-printing"] = "true",
        ["local-sqlite"] = "true",
        ["local-backup"] = "true",
        ["max-firms"] = "1",
    };
}

/// <summary>
/// One line of the trial ledger, pinned to the key it records.
/// </summary>
public sealed record OfflineTrialIssueRecord(LicenseIssueAudit Audit, string? AgainReason);
