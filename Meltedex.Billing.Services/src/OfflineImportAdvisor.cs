/*
 * Supplies optional import suggestions for a dry run. The no-op advisor and the rule store always
 * answer with one shared empty set. The HTTP advisor sends the stored licence token and the
 * machine id to the cloud service. It falls back to that same empty set whenever the token,
 * request, client or response is missing, invalid or unsuccessful, so callers never handle a
 * failure.
 */
using Meltedex.Billing.Api.Import;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>
/// Neutral no-op advisor that never suggests anything.
/// </summary>
public sealed class NoOfflineImportAdvisor : IOfflineImportAdvisor
{
    /// <summary>
    /// One shared instance with empty mapping and token arrays; every class here returns it to mean
    /// no suggestions.
    /// </summary>
    public static readonly OfflineImportSuggestions None = new(
        Array.Empty<ImportHeaderMapping>(), Array.Empty<ImportTokenDecision>());

    public Task<OfflineImportSuggestions> SuggestAsync(
        ImportDryRunResult run, CancellationToken ct = default)
    {
        return Task.FromResult(None);
    }
}

/// <summary>
/// Requests suggestions from the cloud service using the stored licence token.
/// Any failure leaves the local dry run as it is by returning no suggestions.
/// </summary>
public sealed class HttpOfflineImportAdvisor : IOfflineImportAdvisor
{
    /// <summary>
    /// Passed to the client factory as the time limit for the cloud request.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
    private readonly string _origin;
    private readonly string _licensePath;
    private readonly Func<string> _machineId;

    /// <summary>
    /// Uses the fixed cloud origin, the licence file under the user's application-data folder and
    /// the current machine fingerprint.
    /// </summary>
    public HttpOfflineImportAdvisor()
        : this("https://api.billing-cloud.example",
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "DalrovioBilling", "license.key"),
            MachineFingerprint.Current)
    {
    }

    public HttpOfflineImportAdvisor(string origin, string licensePath, Func<string> machineId)
    {
        _origin = origin;
        _licensePath = licensePath;
        _machineId = machineId;
    }

    public async Task<OfflineImportSuggestions> SuggestAsync(
        ImportDryRunResult run, CancellationToken ct = default)
    {
        // The catch filter lets an OperationCanceledException escape only when ct was actually
        // cancelled. Other cancellations and every other exception end as no suggestions.
        try
        {
            // Without a licence file, no request is sent at all.
            if (!File.Exists(_licensePath)) return NoOfflineImportAdvisor.None;
            var dryRun = run;
            var token = await File.ReadAllTextAsync(_licensePath, ct);
            // The machine id delegate is invoked anew on every call.
            var request = OfflineImportSuggestion.For(dryRun, token, _machineId());
            if (request == null || !OfflineImportSuggestion.IsValid(request))
            {
                return NoOfflineImportAdvisor.None;
            }

            var client = CloudHttpClientFactory.Create(_origin, Timeout);
            if (!client.Success || client.Value == null) return NoOfflineImportAdvisor.None;
            var response = await client.Value.SuggestOfflineImportAsync(request, ct);
            return response.Success && response.Value != null
                ? response.Value : NoOfflineImportAdvisor.None;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return NoOfflineImportAdvisor.None;
        }
    }
}

/// <summary>
/// Rule store that keeps nothing and never finds a stored suggestion.
/// </summary>
public sealed class NoOfflineImportRuleStore : IOfflineImportRuleStore
{
    public OfflineImportSuggestions Find(ImportDryRunResult run) => NoOfflineImportAdvisor.None;

    /// <summary>
    /// Saved runs are discarded, so Find never returns anything learned from them.
    /// </summary>
    public void Remember(ImportDryRunResult saved)
    {
        // No cached suggestions.
    }
}
