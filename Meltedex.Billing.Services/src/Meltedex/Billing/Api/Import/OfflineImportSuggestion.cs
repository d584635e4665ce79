/*
 * Turns an import dry run into a capped suggestion request and checks incoming requests against
 * the same caps. For keeps only eligible token literals, blanks every column's source header and
 * returns null when there is nothing to ask about. IsValid rejects null, oversized or
 * unknown-entity requests, then checks each column, header profile and token against the entity's
 * targets and length limits. The count caps in For match those in IsValid, so a built request
 * always passes the count checks.
 */
using System.Security.Cryptography;
using System.Text;

namespace Meltedex.Billing.Api.Import;

/// <summary>
/// Bounded unknown-only suggestion request. Raw rows, amounts, dates, file
/// names or source headers of resolved columns are not carried.
/// </summary>
public sealed record OfflineImportSuggestRequest(
    string ActivationKey,
    string MachineId,
    string Entity,
    IReadOnlyList<ImportColumn> Columns,
    IReadOnlyList<ImportHeaderProfile> Unknown,
    IReadOnlyList<ImportTokenProfile> Tokens);

/// <summary>Bounded server reply.</summary>
public sealed record OfflineImportSuggestions(
    IReadOnlyList<ImportHeaderMapping> Mappings,
    IReadOnlyList<ImportTokenDecision> Decisions);

/// <summary>
/// Extraction and validation of the suggestion request.
/// </summary>
public static class OfflineImportSuggestion
{
    /// <summary>
    /// Contains uses default string equality, so an entity spelled with different case fails
    /// validation.
    /// </summary>
    private static readonly string[] Entities =
        ["items", "parties", "stock", "outstanding", "ledgers"];

    /// <summary>
    /// Body-size ceiling.
    /// </summary>
    public const int MaxRequestBytes = 262_144;

    public static OfflineImportSuggestRequest? For(ImportDryRunResult run,
        string activationKey, string machineId)
    {
        // Profiles emptied by the filter are dropped before Take(32), so they never use one of the
        // 32 slots.
        ImportTokenProfile[] tokens = run.TokenProfiles
            .Select(p => p with
            {
                Tokens = p.Tokens
                    .Where(t => t.AiEligible && ImportTokenRules.AiEligible(p.Target, t.Literal))
                    .Take(64).ToArray()
            })
            .Where(p => p.Tokens.Count > 0)
            .Take(32).ToArray();
        // Null here means no request is built and nothing leaves the device.
        if (run.HeaderProfiles.Count == 0 && tokens.Length == 0) return null;
        // Clearing SourceHeader to an empty string is required, because IsValid accepts only
        // Length 0.
        return new OfflineImportSuggestRequest(activationKey.Trim(), machineId, run.Entity,
            run.Columns.Select(c => c with { SourceHeader = "" })
                .Take(64).ToArray(),
            run.HeaderProfiles.Take(64).ToArray(), tokens);
    }

    public static bool IsValid(OfflineImportSuggestRequest? request)
    {
        // Null lists are rejected here, before the per-item checks below enumerate them.
        if (request is null || string.IsNullOrWhiteSpace(request.ActivationKey)
            || request.ActivationKey.Length > 4096 || string.IsNullOrWhiteSpace(request.MachineId)
            || request.MachineId.Length > 200 || !Entities.Contains(request.Entity)
            || request.Columns is null || request.Unknown is null || request.Tokens is null
            || request.Columns.Count > 64
            || request.Unknown.Count > 64
            || request.Tokens.Count > 32) return false;
        // A column whose Target is null counts as unmapped and passes, but every token profile
        // needs a listed target.
        var targets = ImportDryRunService.Targets(request.Entity);
        // SourceColumn must lie within 1..64, so 0 fails, while a token Count of zero is accepted.
        return request.Columns.All(c => c.NormalizedHeader is { Length: <= 128 }
                && (c.Target is null || targets.Contains(c.Target))
                && c.SourceHeader is { Length: 0 })
            && request.Unknown.All(p => p.NormalizedHeader is { Length: > 0 and <= 128 }
                && p.SourceColumn is > 0 and <= 64)
            && request.Tokens.All(p => targets.Contains(p.Target)
                && p.NormalizedHeader is { Length: <= 128 }
                && p.Tokens is { Count: > 0 and <= 64 }
                && p.Tokens.All(t => t.Literal is { Length: > 0 and <= 64 }
                    && t.Count >= 0));
    }

    /// <summary>
    /// Stable across every client of the same committed license, since the
    /// limit is per licence and not per device or install.
    /// </summary>
    public static Guid AllowanceId(string licenseId)
        => new(SHA256.HashData(Encoding.UTF8.GetBytes($"offline-import:{licenseId}"))[..16]);
}
