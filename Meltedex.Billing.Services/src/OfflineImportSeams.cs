/*
 * The two seams an offline master import consults after its own dry run: an advisor that may
 * suggest column mappings and token decisions for what the run could not place, and a store of
 * the suggestions earlier saved imports taught it. Either one answering nothing leaves the dry run
 * as it is.
 */
using Meltedex.Billing.Api.Import;

namespace Meltedex.Billing.Services;

public interface IOfflineImportAdvisor
{
    Task<OfflineImportSuggestions> SuggestAsync(ImportDryRunResult run, CancellationToken ct = default);
}

public interface IOfflineImportRuleStore
{
    /// <summary>The suggestions stored for a run shaped like <paramref name="run"/>, or none.</summary>
    OfflineImportSuggestions Find(ImportDryRunResult run);

    /// <summary>Learns the mappings and decisions of a run the user saved.</summary>
    void Remember(ImportDryRunResult saved);
}
