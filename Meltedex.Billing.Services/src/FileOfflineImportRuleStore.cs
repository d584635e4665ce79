/*
 * Finds, for the active firm, the saved rule whose entity, header fingerprint and ordered header
 * list all match an import dry run, and turns it into suggestions. Read reloads the whole per-firm
 * JSON file on every lookup, under the lock. A blank or unusable firm name, a missing or oversized
 * file, or a read or parse error all give an empty rule list, so Find returns no suggestions.
 * Decisions are filtered one by one, while mappings are offered all together or not at all.
 * Remember writes a saved run's mappings and decisions back as the newest rule of its key.
 */
using System.Text.Json;
using Meltedex.Billing.Api.Import;

namespace Meltedex.Billing.Services;

/// <summary>
/// Per-firm store of saved offline-import mappings and token decisions. One JSON file
/// per firm (the active firm's name) under %APPDATA%\DalrovioBilling\ImportRules.
/// </summary>
public sealed class FileOfflineImportRuleStore : IOfflineImportRuleStore
{
    /// <summary>
    /// Called on every Read, so a change of firm name switches files without creating a new store.
    /// </summary>
    private Func<string> _firmName;
    private const int MaxRules = 200;
    private readonly object _sync;
    private readonly string _folder;

    public FileOfflineImportRuleStore(Func<string> firmName, string? folder = null)
    {
        _firmName = firmName;
        _sync = new object();
        _folder = folder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DalrovioBilling", "ImportRules");
    }

    /// <summary>
    /// The firm name is read per call from the open database.
    /// </summary>
    public FileOfflineImportRuleStore(BillingDatabase database)
        : this(() => database.Name) { }

    public OfflineImportSuggestions Find(ImportDryRunResult run)
    {
        // Headers are compared in column order, so the same headers in a different order match no
        // rule.
        var headers = run.Columns.Select(c => c.NormalizedHeader).ToArray();
        Rule? rule;
        lock (_sync)
        {
            // If several rules match, the first one in the file wins.
            rule = Read().FirstOrDefault(r =>
                r.Entity == run.Entity
                && r.HeaderFingerprint == run.HeaderFingerprint
                && r.Headers.SequenceEqual(headers, StringComparer.Ordinal));
        }

        if (rule is null) return NoOfflineImportAdvisor.None;

        // Only saved decisions still allowed under the run's token profiles are offered.
        var decisions = rule.Decisions.Where(d => ImportTokenRules.IsAllowed(d, run.TokenProfiles)).ToArray();

        // The saved mappings are offered only when every one names a known target of the entity
        // and matches a still-unmapped column of this run; otherwise none are offered.
        var targets = ImportDryRunService.Targets(run.Entity);
        // For example, if a rule has two mappings and one of its columns already has a Target in
        // this run, no mappings are offered. A rule with no mappings passes this check and offers
        // an empty list.
        var mappings = rule.Mappings.All(m => targets.Contains(m.Target) && run.Columns.Any(c =>
                c.SourceColumn == m.SourceColumn && c.NormalizedHeader == m.NormalizedHeader && c.Target is null))
            ? rule.Mappings
            : Array.Empty<ImportHeaderMapping>();

        return new OfflineImportSuggestions(mappings, decisions);
    }

    /// <summary>
    /// Keeps the saved run's header mappings and token decisions under its exact key, newest
    /// first, replacing an older rule of the same key; the file holds at most MaxRules rules. A
    /// run with neither, or a firm name that cannot name a file, is not stored.
    /// </summary>
    public void Remember(ImportDryRunResult saved)
    {
        if (saved.AppliedHeaderMappings.Count == 0 && saved.AppliedTokenDecisions.Count == 0) return;
        var name = _firmName();
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return;
        var headers = saved.Columns.Select(c => c.NormalizedHeader).ToArray();
        var rule = new Rule(saved.Entity, saved.HeaderFingerprint, headers, saved.AppliedHeaderMappings,
            saved.AppliedTokenDecisions, DateTime.UtcNow);
        lock (_sync)
        {
            var rules = Read().Where(r => !(r.Entity == rule.Entity && r.HeaderFingerprint == rule.HeaderFingerprint
                    && r.Headers.SequenceEqual(headers, StringComparer.Ordinal)))
                .Prepend(rule).Take(MaxRules).ToList();
            try
            {
                Directory.CreateDirectory(_folder);
                var path = PathFor(name);
                File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(rules));
                File.Move(path + ".tmp", path, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Learning is optional: the import itself is already saved.
            }
        }
    }

    private string PathFor(string name) => Path.Combine(_folder, name + ".json");

    // The whole file is read per call.
    private IReadOnlyList<Rule> Read()
    {
        var name = _firmName();
        // A name with characters invalid in a file name yields no rules instead of a path built
        // from it.
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return [];

        try
        {
            var fi = new FileInfo(PathFor(name));
            // A file larger than 2,097,152 bytes is treated as absent.
            if (!fi.Exists || fi.Length > 2_097_152) return [];   // tamper/noise guard (2 MiB)

            // A JSON null gives a null list, which becomes empty.
            var list = JsonSerializer.Deserialize<List<Rule>>(File.ReadAllText(fi.FullName));
            return list?.Where(r => r.Entity is not null && r.HeaderFingerprint is not null
                     && r.Headers is not null && r.Mappings is not null && r.Decisions is not null).ToArray() ?? [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // Any other exception type propagates to Find's caller.
            return [];
        }
    }

    /// <summary>
    /// One saved run's mappings + decisions, the exact key (Entity + HeaderFingerprint +
    /// Headers) for the lookup, and the save time.
    /// </summary>
    public sealed record Rule(
        string Entity,
        string HeaderFingerprint,
        IReadOnlyList<string> Headers,
        IReadOnlyList<ImportHeaderMapping> Mappings,
        IReadOnlyList<ImportTokenDecision> Decisions,
        DateTime SavedAtUtc);
}
